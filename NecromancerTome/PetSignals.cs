/*
 * Carries the book's summon, attack order and recall from a client to the server as short-lived
 * buffs on the player. The client side (UseBook, Recall, Send) packs the held item type, pet id
 * and target id into the buff's Vector3i, adds the buff and removes it at once. The server's
 * ProcessPackage prefix reads those values as x, y and z, swallows the package and acts on it.
 * Both sides pass summon and recall through Ready, a two-second per-player cooldown kept in a weak
 * table keyed on the player object.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace NecromancerTome
{
    // In multiplayer the book's summon, order and recall gestures travel from the player's client
    // to the server as signal buffs on the player; the server handles them here instead of the buff.
    [HarmonyPatch(typeof(NetPackageAddRemoveBuff), nameof(NetPackageAddRemoveBuff.ProcessPackage))]
    internal static partial class PetSignals
    {
        private const string Summon = "buffNecroPetSummonSignal";
        private const string Order = "buffNecroPetOrderSignal";
        private const string RecallSignal = "buffNecroPetRecallSignal";

        // Anti-flood: per-player cooldowns, so that repeated signals don't repeat the action.
        private sealed class Cooldowns
        {
            public float NextSummon;
            public float NextRecall;
        }

        /// <summary>
        /// ConditionalWeakTable keys on the player object itself, so an entry disappears with the
        /// player and needs no cleanup.
        /// </summary>
        private static readonly ConditionalWeakTable<EntityPlayer, Cooldowns> cooldowns
            = new ConditionalWeakTable<EntityPlayer, Cooldowns>();

        /// <summary>
        /// Returns true only when the cooldown allowed the signal and AddBuff reported Added;
        /// removing the buff right away leaves no lasting buff on the player.
        /// </summary>
        private static bool Send(EntityPlayerLocal player, string signal, int petId = -1, int targetId = -1)
        {
            if (!Ready(player, signal))
            {
                return false;
            }
            // x is the held item's type, which the server compares with what the player is holding
            // at that moment; y and z default to -1 when unused.
            Vector3i signalData = new Vector3i(player.inventory.holdingItemItemValue.type, petId, targetId);
            if (player.Buffs.AddBuff(signal, signalData, player.entityId) != EntityBuffs.BuffStatus.Added)
            {
                return false;
            }
            player.Buffs.RemoveBuff(signal, -1, false);
            return true;
        }

        internal static void UseBook(EntityPlayerLocal player, ItemActionSpawnEntity book, Patch_ItemActionSpawnEntity_Spawn_PetLimit.PetInfo info)
        {
            if (!player.IsAttackValid())
            {
                return;
            }
            int classId = EntityClass.GetId(book.entityToSpawn);
            if (classId == -1)
            {
                return;
            }

            // With no owned entity of the book's class, using the book means summon; otherwise it
            // is an attack order for the first owned entity.
            List<OwnedEntityData> owned = player.GetOwnedEntities(classId);
            if (owned.Count == 0)
            {
                // The attack sound plays only if the signal went out, so a use swallowed by the
                // cooldown stays silent.
                if (Send(player, PetSignals.Summon))
                {
                    player.PlayOneShot(book.soundAttack);
                }
                return;
            }

            // Target under the crosshair, as in single player.
            EntityAlive target = PetAttackCommand.TargetUnderCrosshair(player);
            if (target != null)
            {
                // The order is sent without checking CommandsAttack; the server checks it and does
                // nothing for books that do not allow attacks.
                Send(player, PetSignals.Order, owned[0].Id, target.entityId);
            }
            else
            {
                GameManager.ShowTooltip(player, info.NoTargetKey, false, false, 0f);
            }
        }

        internal static void Recall(EntityPlayerLocal player, List<OwnedEntityData> owned)
        {
            // A y of -1 tells the server the client saw no pet, which selects the orphan-cleanup
            // branch there.
            Send(player, PetSignals.RecallSignal, owned.Count == 0 ? -1 : owned[0].Id);
        }

        /// <summary>
        /// Returning false keeps the original ProcessPackage from applying any of the three signal
        /// buffs, whether or not the signal is acted on; other buffs pass through.
        /// </summary>
        private static bool Prefix(NetPackageAddRemoveBuff __instance, World _world, string ___buffName, bool ___adding, int ___entityId, Vector3i ___instigatorPos)
        {
            if (___buffName != Summon && ___buffName != Order && ___buffName != RecallSignal)
            {
                return true;
            }
            // Handled only on the server and only when sent by the player's own client;
            // otherwise the signal is dropped.
            if (!___adding || _world == null || _world.IsRemote() || !MpGate.Enabled
                || __instance.Sender == null || __instance.Sender.entityId != ___entityId)
            {
                return false;
            }
            EntityPlayer player = _world.GetEntity(___entityId) as EntityPlayer;
            ItemClass heldItem = player?.inventory?.holdingItem;
            ItemActionSpawnEntity book;
            Patch_ItemActionSpawnEntity_Spawn_PetLimit.PetInfo info;
            // The signal is honoured only while the player still holds an item of the type sent in
            // x, whose first action spawns a limited pet that has a RecalledKey.
            if (heldItem?.Actions == null || heldItem.Actions.Length == 0
                || player.inventory.holdingItemItemValue.type != ___instigatorPos.x
                || (book = heldItem.Actions[0] as ItemActionSpawnEntity) == null
                || !Patch_ItemActionSpawnEntity_Spawn_PetLimit.LimitedPets.TryGetValue(book.entityToSpawn, out info)
                || info.RecalledKey == null || player.IsDead())
            {
                return false;
            }
            int classId = EntityClass.GetId(book.entityToSpawn);
            if (classId == -1)
            {
                return false;
            }
            List<OwnedEntityData> owned = player.GetOwnedEntities(classId);

            if (___buffName == PetSignals.Summon)
            {
                // The spawn happens on the server, for the sending player; the book's other
                // companions are recalled.
                if (owned.Count == 0 && player.IsAttackValid() && Ready(player, PetSignals.Summon))
                {
                    Patch_EntityBuffs_AddBuff_SwarmSignal.SpawnForOwner(player, classId, book.entityOffset, !info.UsesFollowTask);
                    Patch_ItemActionSpawnEntity_Spawn_PetLimit.RecallOtherCompanions(player, book.entityToSpawn, info);
                    GameManager.ShowTooltipMP(player, "necroPetRecallHint", "");
                }
                return false;
            }

            // A y of -1 means the client had no pet; the recall then removes orphans and reports
            // whether any were removed.
            if (___buffName == PetSignals.RecallSignal && ___instigatorPos.y == -1)
            {
                if (owned.Count == 0 && Ready(player, PetSignals.RecallSignal))
                {
                    bool recalled = Patch_ItemActionSpawnEntity_Spawn_PetLimit.RemoveOrphans(player) > 0;
                    GameManager.ShowTooltipMP(player, recalled ? info.RecalledKey : info.NothingToRecallKey, "");
                }
                return false;
            }

            // From here on the signal must name the first owned pet as the server sees it; a stale
            // or different id is dropped.
            if (owned.Count == 0 || owned[0].Id != ___instigatorPos.y)
            {
                return false;
            }
            int petId = owned[0].Id;
            if (___buffName == PetSignals.RecallSignal && Ready(player, PetSignals.RecallSignal))
            {
                bool recalled = Patch_ItemActionSpawnEntity_Spawn_PetLimit.RecallPet(player, petId, null, null);
                GameManager.ShowTooltipMP(player, recalled ? info.RecalledKey : info.NothingToRecallKey, "");
            }
            else if (___buffName == PetSignals.Order && info.CommandsAttack && player.IsAttackValid())
            {
                EntityAlive pet = _world.GetEntity(petId) as EntityAlive;
                if (pet != null && !pet.IsDead())
                {
                    EntityAlive target = ServerTarget(player);
                    // The client's target id in z is accepted only if the server's own ray from
                    // the player's view hits the same entity.
                    if (target != null && target.entityId == ___instigatorPos.z)
                    {
                        PetAttackCommand.OrderTarget(pet, target);
                    }
                    else
                    {
                        GameManager.ShowTooltipMP(player, info.NoTargetKey, "");
                    }
                }
            }
            return false;
        }

        private static EntityAlive ServerTarget(EntityPlayer owner)
        {
            // The ray starts 0.1 m along its direction and reaches at least 30 m, or farther if
            // the dig/build or collect distance is greater.
            Ray ray = owner.GetLookRay();
            ray.origin += ray.direction.normalized * 0.1f;
            float distance = Mathf.Max(30f, Mathf.Max(Constants.cDigAndBuildDistance, Constants.cCollectItemDistance));
            if (!Voxel.Raycast(owner.world, ray, distance, -555528221, 69, 0f))
            {
                return null;
            }
            WorldRayHitInfo hit = Voxel.voxelRayHitInfo;
            Transform hitRoot = GameUtils.GetHitRootTransform(hit.tag, hit.transform);
            EntityAlive alive = hitRoot != null ? hitRoot.GetComponent<EntityAlive>() : null;
            // A dead entity hit by the first cast is kept; otherwise a second cast with the other
            // mask is made, and TargetFromHit reads the hit from whichever cast ran last in
            // Voxel.voxelRayHitInfo.
            if (alive == null || !alive.IsDead())
            {
                if (!Voxel.Raycast(owner.world, ray, distance, -555266077, 69, 0f))
                {
                    return null;
                }
            }
            return PetAttackCommand.TargetFromHit(owner, Voxel.voxelRayHitInfo);
        }

        /// <summary>
        /// True when the player may send or have handled this signal now; a summon or recall from
        /// the same player within 2 seconds of the last one is ignored. Orders are not throttled.
        /// </summary>
        private static bool Ready(EntityPlayer player, string signal)
        {
            if (player == null)
            {
                return false;
            }
            if (signal != Summon && signal != RecallSignal)
            {
                return true;
            }
            // Example: a summon accepted at t = 10 sets NextSummon to 12; one at 11.5 is refused,
            // and one at 12 passes because the check is strict. Unscaled time keeps the time scale
            // from stretching the window.
            Cooldowns cd = cooldowns.GetValue(player, _ => new Cooldowns());
            float now = Time.unscaledTime;
            float next = signal == Summon ? cd.NextSummon : cd.NextRecall;
            if (now < next)
            {
                return false;
            }
            if (signal == Summon)
            {
                cd.NextSummon = now + 2f;
            }
            else
            {
                cd.NextRecall = now + 2f;
            }
            return true;
        }
    }
}
