/*
 * Turns the interact key into a recall for limited pet books after vanilla interaction handling.
 * It acts only on activation, when nothing is labelled under the crosshair and no possession is
 * active, for a living local player not attached to an entity. The held item's first action must
 * spawn a recallable limited pet, and then RecallHeldBookPet runs. The action's warn sound plays
 * whether or not anything was recalled.
 */
using HarmonyLib;

namespace NecromancerTome
{
    /// <summary>
    /// Postfix on PlayerMoveController.HandleInteraction — the recall key: pressing
    /// interact while holding a limited pet's book (and pointing at nothing) recalls that pet.
    /// </summary>
    [HarmonyPatch(typeof(PlayerMoveController), "HandleInteraction")]
    public static class Patch_PlayerMoveController_HandleInteraction_PetRecallKey
    {
        public static void Postfix(PlayerMoveController __instance, bool _activate)
        {
            if (!_activate || Possession.Active || !string.IsNullOrEmpty(__instance.strTextLabelPointingTo))
            {
                return;
            }
            EntityPlayerLocal player = __instance.entityPlayerLocal;
            if (player == null || player.AttachedToEntity != null || player.IsDead() || player.inventory == null)
            {
                return;
            }
            ItemClass holdingItem = player.inventory.holdingItem;
            if (holdingItem?.Actions == null || holdingItem.Actions.Length == 0)
            {
                return;
            }
            // Only the held item's first action is checked for a spawn action.
            ItemActionSpawnEntity spawnAction = holdingItem.Actions[0] as ItemActionSpawnEntity;
            if (spawnAction == null
                || !Patch_ItemActionSpawnEntity_Spawn_PetLimit.LimitedPets.TryGetValue(spawnAction.entityToSpawn, out Patch_ItemActionSpawnEntity_Spawn_PetLimit.PetInfo petInfo)
                || petInfo.RecalledKey == null)
            {
                return;
            }
            Patch_ItemActionSpawnEntity_Spawn_PetLimit.RecallHeldBookPet(player, spawnAction.entityToSpawn, petInfo);
            player.PlayOneShot(spawnAction.soundWarn, false, false, false, null, 1f);
        }
    }
}
