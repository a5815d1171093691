/*
 * Runs after each player movement update and, when Reload is pressed while a Logist item is held,
 * logs the states that could claim that key: a held block, a gun or dynamic melee weapon, hand
 * switching, an open radial menu and an open modal window.
 */
using HarmonyLib;
using InControl;
using UnityEngine;
using XMLData.Item;

namespace NecromancerTome
{
    [HarmonyPatch(typeof(PlayerMoveController), "Update")]
    public static class Patch_PlayerMoveController_Update_LogistFormDiag
    {
        public static void Postfix(PlayerMoveController __instance)
        {
            var ep = __instance.entityPlayerLocal;
            var input = __instance.playerInput;
            // Any missing player, inventory or input makes the frame a no-op.
            if (ep == null || ep.inventory == null || input == null)
                return;
            if (!CinerariumLogistForm.IsLogistItem(ep.inventory.holdingItem))
                return;
            // Either Reload binding counts, so both the normal and the permanent action sets are
            // checked.
            bool reload = input.Reload.WasPressed || input.PermanentActions.Reload.WasPressed;
            if (!reload)
                return;
            var radial = __instance.playerUI?.xui?.RadialWindow;
            Debug.Log("[NecromancerTome] LogistForm: R - " + ep.inventory.holdingItem.Name
                + ", блок " + (ep.inventory.GetHoldingBlock() != null).ToString()
                + ", оружие " + ep.inventory.IsHoldingGun().ToString() + "/" + ep.inventory.IsHoldingDynamicMelee().ToString()
                + ", смена руки " + ep.inventory.IsHandSwitching().ToString()
                + ", меню " + ((radial != null && radial.IsOpen)).ToString()
                + ", модальное " + (__instance.playerUI?.windowManager?.IsModalWindowOpen() == true).ToString());
        }
    }
}
