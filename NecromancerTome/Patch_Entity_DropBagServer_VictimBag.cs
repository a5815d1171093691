using HarmonyLib;
using UnityEngine;

namespace NecromancerTome
{
    /// <summary>
    /// Victim entity loot-bag guarantee. When a dying EntityAlive carries buffNecroVictim,
    /// this prefix spawns an 'EntityLootContainerVictim' slightly above the corpse position
    /// on the server, then returns false to skip the original DropBagServer (which would
    /// otherwise spawn the vanilla bag). If the container class is missing, the vanilla
    /// drop runs instead.
    /// </summary>
    [HarmonyPatch(typeof(Entity), "DropBagServer")]
    public static class Patch_Entity_DropBagServer_VictimBag
    {
        public const string VictimBuffName = "buffNecroVictim";
        public const string VictimContainerClassName = "EntityLootContainerVictim";

        /// <summary>
        /// Returning true runs the original DropBagServer; returning false skips it.
        /// </summary>
        public static bool Prefix(global::Entity __instance)
        {
            // Entities that are not EntityAlive, or lack the victim buff, keep the vanilla drop.
            if (!(__instance is global::EntityAlive victim) || victim.Buffs == null || !victim.Buffs.HasBuff(VictimBuffName))
                return true;
            // Only the server spawns the bag, so clients keep the original path. Loot containers
            // also pass through, so a container never spawns another victim bag.
            if (!ConnectionManager.Instance.IsServer || __instance is global::EntityLootContainer)
                return true;
            int containerClassId = global::EntityClass.GetId(VictimContainerClassName);
            // An unknown class name gives -1. The vanilla drop then runs, so the victim's loot is
            // not lost.
            if (containerClassId == -1)
            {
                Debug.LogWarning("[NecromancerTome] VictimPatch: entity class 'EntityLootContainerVictim' not found, falling back to normal loot");
                return true;
            }
            Vector3 corpsePosition = __instance.GetPosition();
            // The bag spawns 0.9 units above the corpse; a corpse at y = 10 gives a bag at y =
            // 10.9.
            corpsePosition.y += 0.9f;
            global::EntityLootContainer victimBag = global::EntityFactory.CreateEntity(containerClassId, corpsePosition, Vector3.zero) as global::EntityLootContainer;
            if (victimBag != null)
            {
                global::GameManager.Instance.World.SpawnEntityInWorld(victimBag);
                Debug.LogFormat("[NecromancerTome] VictimPatch: {0} (victim) dropped guaranteed loot bag {1}", __instance.entityId, victimBag.entityId);
            }
            else
                Debug.LogWarning("[NecromancerTome] VictimPatch: created entity for 'EntityLootContainerVictim' wasn't an EntityLootContainer");
            // Skip the original (vanilla bag).
            return false;
        }
    }
}
