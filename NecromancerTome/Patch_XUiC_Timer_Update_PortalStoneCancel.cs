/*
 * Lets the secondary (power attack) action or the right mouse button cancel a portal-stone channel
 * by closing its timer window; other timers are told apart by ChannelMarker and left alone.
 */
using HarmonyLib;
using UnityEngine;

namespace NecromancerTome
{
    [HarmonyPatch(typeof(XUiC_Timer), nameof(XUiC_Timer.Update))]
    public static class Patch_XUiC_Timer_Update_PortalStoneCancel
    {
        public static void Postfix(XUiC_Timer __instance)
        {
            if (__instance == null || __instance.eventData == null || __instance.eventData.Data != Patch_ItemActionEat_ExecuteAction_PortalStones.ChannelMarker)
            {
                return;
            }

            PlayerActionsLocal playerInput = __instance.xui?.playerUI?.playerInput;
            // && binds tighter than ||, so a right click closes the timer even when no player
            // input is found.
            if (playerInput != null && playerInput.Secondary.WasPressed || Input.GetMouseButtonDown(1))
            {
                Debug.Log("[NecromancerTome] PortalStonePatch: channel cancelled via power attack");
                __instance.xui.playerUI.windowManager.Close(__instance.windowGroup);
            }
        }
    }
}
