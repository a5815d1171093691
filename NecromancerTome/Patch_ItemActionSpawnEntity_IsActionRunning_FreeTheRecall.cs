using HarmonyLib;

namespace NecromancerTome
{
    /// <summary>
    /// Postfix on IsActionRunning: for limited pet books, an action data in the freeable
    /// state no longer counts as running, so the book can be used again.
    /// </summary>
    [HarmonyPatch(typeof(ItemActionSpawnEntity), nameof(ItemActionSpawnEntity.IsActionRunning))]
    public static class Patch_ItemActionSpawnEntity_IsActionRunning_FreeTheRecall
    {
        /// <summary>
        /// Raw value of the spawn action data's state that is treated as finished.
        /// </summary>
        private const int FreeableState = 3;

        public static void Postfix(ItemActionSpawnEntity __instance, ItemActionData _actionData, ref bool __result)
        {
            if (!__result || _actionData == null)
            {
                return;
            }
            if (!Patch_ItemActionSpawnEntity_Spawn_PetLimit.LimitedPets.ContainsKey(__instance.entityToSpawn))
            {
                return;
            }
            // Without this, a book left in that state would keep reporting as running and block
            // the next use.
            if (_actionData is ItemActionSpawnEntity.ItemActionDataSpawnEntity spawnData
                && (int)spawnData.state == FreeableState)
            {
                __result = false;
            }
        }
    }
}
