/*
 * Harmony postfix that makes ItemAction.HasRadial report true for the plain or thread knife while
 * neither SnakeMode nor MindPalace is active, unless the original already did.
 */
using HarmonyLib;

namespace NecromancerTome
{
    [HarmonyPatch(typeof(ItemAction), nameof(ItemAction.HasRadial))]
    public static class Patch_ItemAction_HasRadial_SnakeKnife
    {
        public static void Postfix(ItemAction __instance, ref bool __result)
        {
            if (!__result && !SnakeMode.Active && !MindPalace.Active &&
                (SnakeMode.IsKnife(__instance.item) || CinerariumThreads.IsThreadKnife(__instance.item)))
            {
                __result = true;
            }
        }
    }
}
