/*
 * Harmony prefix that intercepts placing skull items as blocks: mode 0 cancels placement and shows
 * a throttled hint, while other modes swap the placed block to a back or centre variant before the
 * original method runs.
 */
using HarmonyLib;
using UnityEngine;

namespace NecromancerTome
{
    [HarmonyPatch(typeof(ItemActionPlaceAsBlock), "ExecuteAction")]
    public static class Patch_ItemActionPlaceAsBlock_ExecuteAction_SkullDecor
    {
        /// <summary>
        /// Time of the last hint, shared by all calls, so the tooltip appears at most once every
        /// two seconds.
        /// </summary>
        private static float _hintAt;

        public static bool Prefix(ItemActionPlaceAsBlock __instance, ItemActionData _actionData, bool _bReleased)
        {
            // Non-skull items pass through to the original method untouched.
            if (!SkullDecorPlace.IsSkull(__instance.item)) return true;
            EntityAlive holder = _actionData?.invData?.holdingEntity;
            int mode = SkullDecorPlace.Mode(holder);
            if (mode == 0)
            {
                if (_bReleased && holder is EntityPlayerLocal epl && Time.time - _hintAt > 2f)
                {
                    _hintAt = Time.time;
                    GameManager.ShowTooltip(epl, Localization.Get("necroSkullDecorHint"));
                }
                // Returning false skips the original ExecuteAction, so nothing is placed.
                return false;
            }
            BlockValue bv = Block.GetBlockValue(mode == 2 ? "necroSkullDecorBack" : "necroSkullDecorCenter");
            // An air result leaves the existing blockToPlace unchanged.
            if (!bv.isair) __instance.blockToPlace = bv;
            return true;
        }
    }
}
