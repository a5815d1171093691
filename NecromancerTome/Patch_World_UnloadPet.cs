/*
 * Before the server world unloads an entity for a despawn, unload or undefined reason, marks every
 * tracked pet with that entity's id and class as permanently removed.
 */
using HarmonyLib;

namespace NecromancerTome
{
    [HarmonyPatch(typeof(World), "unloadEntity")]
    internal static class Patch_World_UnloadPet
    {
        private static void Prefix(World __instance, Entity _e, EnumRemoveEntityReason _reason)
        {
            if (_reason != EnumRemoveEntityReason.Despawned
                && _reason != EnumRemoveEntityReason.Unloaded
                && _reason != EnumRemoveEntityReason.Undef)
            {
                return;
            }

            // Clients are skipped, as is an entity whose id the world now maps to a different
            // object.
            if (_e == null || __instance.IsRemote() || __instance.GetEntity(_e.entityId) != _e)
            {
                return;
            }

            foreach (PetFollowPatch.TrackedPet pet in PetFollowPatch.TrackedPets)
            {
                if (pet.PetEntityId == _e.entityId && pet.PetClassId == _e.entityClass)
                {
                    pet.PermanentlyRemoved = true;
                }
            }
        }
    }
}
