/*
 * Turns using a blue or black portal stone into a ten-second channel: the eat action is
 * intercepted, a buff and channel vision start, and an on-screen timer runs. When the timer
 * reaches full time, the blue stone teleports the local player to their bedroll, and the black
 * stone asks for confirmation before handing over to FinalSlides. Closing the timer early removes
 * the buff and ends the vision. The timer carries ChannelMarker so the timer-update patch can tell
 * this channel apart from other timers.
 */
using HarmonyLib;
using UnityEngine;

namespace NecromancerTome
{
    [HarmonyPatch(typeof(ItemActionEat), nameof(ItemActionEat.ExecuteAction))]
    public static class Patch_ItemActionEat_ExecuteAction_PortalStones
    {
        public const string BlueStoneName = "thrownStonePortalBlue";

        public const string BlackStoneName = "thrownStonePortalBlack";

        public const float ChannelSeconds = 10f;

        public const string ChannelBuffName = "buffNecroPortalChannel";

        // Tag for our timer in XUiC_Timer.eventData.Data - the Update Postfix recognizes our timer by it.
        public static readonly object ChannelMarker = new object();

        /// <summary>
        /// Returning false skips ItemActionEat.ExecuteAction, so using a stone starts the channel
        /// instead of running the normal eat action.
        /// </summary>
        public static bool Prefix(ItemActionData _actionData, bool _bReleased)
        {
            // Only the release of the use button starts the channel; the press goes to the
            // original action unchanged.
            if (!_bReleased)
            {
                return true;
            }
            string itemName = _actionData?.invData?.itemValue?.ItemClass?.Name;
            if (itemName != BlueStoneName && itemName != BlackStoneName)
            {
                return true;
            }

            // No null checks are needed here: itemName matched a stone name, so every link of the
            // chain above was non-null.
            EntityAlive holdingEntity = _actionData.invData.holdingEntity;
            EntityPlayerLocal player = holdingEntity as EntityPlayerLocal;
            if (player == null)
            {
                return true;
            }

            Debug.Log($"[NecromancerTome] PortalStonePatch: channel started for {itemName}, owner={player.entityId}");
            player.PlayOneShot("swoosh");
            player.Buffs.AddBuff(ChannelBuffName, -1, true, false, -1f);
            ChannelVision.Begin(player);
            TimerEventData timer = new TimerEventData
            {
                CloseOnHit = true,
                CancelWithActivateButton = true,
                Data = ChannelMarker
            };
            // The lambdas capture player and itemName, so the completion and cancel handlers act
            // on the player and stone that started this channel.
            timer.FullTimeFinishEvent += (_ => OnChannelComplete(player, itemName));
            timer.CloseEvent += (_ =>
            {
                Debug.Log($"[NecromancerTome] PortalStonePatch: channel cancelled for {itemName}, owner={player.entityId}");
                player.Buffs.RemoveBuff(ChannelBuffName);
                ChannelVision.End(player);
            });

            string label = itemName == BlueStoneName ? "thrownStonePortalBlueChanneling" : "thrownStonePortalBlackChanneling";
            XUiC_Timer.OpenTimer(LocalPlayerUI.GetUIForPlayer(player).xui, ChannelSeconds, timer, -1f, Localization.Get(label), true);
            return false;
        }

        /// <summary>
        /// Clears the channel buff and vision before acting on the stone, then branches: the black
        /// stone asks for confirmation, and any other stone name goes to the bedroll teleport.
        /// </summary>
        public static void OnChannelComplete(EntityPlayerLocal player, string itemName)
        {
            Debug.Log($"[NecromancerTome] PortalStonePatch: channel completed for {itemName}, owner={player.entityId}");
            player.Buffs.RemoveBuff(ChannelBuffName);
            ChannelVision.End(player);
            if (itemName == BlackStoneName)
            {
                ShowBlackPortalConfirmation(player);
            }
            else
            {
                TeleportToBedroll(player);
            }
        }

        public static void ShowBlackPortalConfirmation(EntityPlayerLocal player)
        {
            XUiC_MessageBoxWindowGroup.ShowCustom(LocalPlayerUI.GetUIForPlayer(player).xui,
                Localization.Get("thrownStonePortalBlackConfirmTitle"),
                Localization.Get("thrownStonePortalBlackConfirmText"),
                "", mb =>
                {
                    // Button 0 confirms and starts the black portal; button 2 cancels with no
                    // action.
                    mb.Buttons[0].DefaultConfirm("xuiYes", () => ActivateBlackPortal(player), true);
                    mb.Buttons[2].DefaultCancel("xuiNo", null, true);
                }, false, true, -1, 2);
        }

        public static void ActivateBlackPortal(EntityPlayerLocal player)
        {
            Debug.Log($"[NecromancerTome] PortalStonePatch: black portal confirmed by owner={player.entityId}, handing over to FinalSlides");
            FinalSlides.Begin(player);
        }

        public static void TeleportToBedroll(EntityPlayerLocal player)
        {
            PersistentPlayerData persistentPlayerData = player.PersistentPlayerData;
            // Without a saved bedroll position the player only gets a tooltip and a warning log,
            // and is not moved.
            if (persistentPlayerData == null || !persistentPlayerData.HasBedrollPos)
            {
                GameManager.ShowTooltip(player, "thrownStonePortalBlueNoBedroll");
                Debug.LogWarning($"[NecromancerTome] PortalStonePatch: owner={player.entityId} has no bedroll set, can't teleport");
                return;
            }

            Vector3i bedroll = persistentPlayerData.BedrollPos;
            // Centers the destination on the bedroll block and lifts it one block: a bedroll at
            // (10, 20, -3) gives (10.5, 21, -2.5).
            Vector3 destination = new Vector3(bedroll.x + 0.5f, bedroll.y + 1f, bedroll.z + 0.5f);
            // The teleport package is processed directly against the local world rather than sent
            // over the network.
            NetPackageManager.GetPackage<NetPackageTeleportPlayer>()
                .Setup(destination)
                .ProcessPackage(GameManager.Instance.World, GameManager.Instance);
            player.PlayOneShot("spawnInStinger");
            Debug.Log($"[NecromancerTome] PortalStonePatch: owner={player.entityId} teleported to bedroll {bedroll}");
        }
    }
}
