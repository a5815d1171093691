/*
 * Intercepts the spawn action's ExecuteAction when the recall action index of a limited pet's book
 * is pressed. Instead of the normal action, it tries to possess the holder's first owned pet of
 * that class through TryPossessPet. Every other case returns true so the vanilla method runs. A
 * half-second window measured with Time.time drops repeated presses.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace NecromancerTome
{
    /// <summary>
    /// Prefix on ExecuteAction: the book's second action (index 1) possesses the owned pet
    /// right away instead of running the vanilla action.
    /// </summary>
    [HarmonyPatch(typeof(ItemActionSpawnEntity), nameof(ItemActionSpawnEntity.ExecuteAction))]
    public static class Patch_ItemActionSpawnEntity_ExecuteAction_InstantRecall
    {
        // Guard against double issues: a second press within this window is swallowed.
        public static float lastRecallTime = 0f;
        public const float RepeatGuardSeconds = 0.5f;

        public static bool Prefix(ItemActionSpawnEntity __instance, ItemActionData _actionData, bool _bReleased)
        {
            // Release events pass through to vanilla; only the press triggers possession.
            if (_bReleased || _actionData == null || _actionData.indexInEntityOfAction != Patch_ItemActionSpawnEntity_Spawn_PetLimit.RecallActionIndex)
            {
                return true;
            }
            if (!Patch_ItemActionSpawnEntity_Spawn_PetLimit.LimitedPets.TryGetValue(__instance.entityToSpawn, out Patch_ItemActionSpawnEntity_Spawn_PetLimit.PetInfo petInfo))
            {
                return true;
            }
            EntityAlive holder = _actionData.invData != null ? _actionData.invData.holdingEntity : null;
            if (holder == null || holder.world == null)
            {
                return true;
            }
            // Inside the window the press is consumed (false) rather than passed on. Example:
            // presses at 10.0 and 10.3 s differ by 0.3, which is under 0.5, so the second is
            // dropped.
            if (Time.time - lastRecallTime < RepeatGuardSeconds)
            {
                return false;
            }
            int classId = EntityClass.GetId(__instance.entityToSpawn);
            if (classId == -1)
            {
                return true;
            }
            // The timestamp is updated only after the class resolves, so a failed lookup does not
            // start the window.
            lastRecallTime = Time.time;
            List<OwnedEntityData> owned = holder.GetOwnedEntities(classId);
            Patch_ItemActionSpawnEntity_Spawn_PetLimit.TryPossessPet(holder, owned, petInfo);
            return false;
        }
    }
}
