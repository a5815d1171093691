/*
 * After the game creates an entity, looks its class up in LimitedPets and, for a limited pet,
 * picks an owner, hands the entity to that owner and wires up following. The owner is the player
 * whose id equals MpSignalOwnerEntityId when MpSignalSpawn is set, otherwise the player nearest
 * the new entity. Ownership is added before RemoveOrphans runs, so the new pet is already in the
 * owner's owned list when orphans are swept. AttachFollowTask takes the same PetInfo and is
 * public, so it can also be called on its own.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace NecromancerTome
{
    /// <summary>
    /// Postfix on EntityFactory.CreateEntity(int _et, Vector3 _position, Vector3 _rotation) —
    /// gives a freshly created limited pet to its caster (the signal's caster for a multiplayer
    /// signal spawn, otherwise the nearest player), registers it for following and attaches
    /// the follow task.
    /// </summary>
    [HarmonyPatch(typeof(EntityFactory), nameof(EntityFactory.CreateEntity),
        new[] { typeof(int), typeof(Vector3), typeof(Vector3) })]
    public static class Patch_EntityFactory_CreateEntity_PetOwnership
    {
        public static void Postfix(int _et, Entity __result)
        {
            if (__result == null)
            {
                return;
            }
            Patch_ItemActionSpawnEntity_Spawn_PetLimit.PetInfo petInfo = null;
            // Maps the numeric class id back to a pet entry by resolving each key's name to an id.
            // The first matching entry wins, and a key whose class is unknown resolves to -1.
            foreach (KeyValuePair<string, Patch_ItemActionSpawnEntity_Spawn_PetLimit.PetInfo> entry in Patch_ItemActionSpawnEntity_Spawn_PetLimit.LimitedPets)
            {
                if (EntityClass.GetId(entry.Key) == _et)
                {
                    petInfo = entry.Value;
                    break;
                }
            }
            if (petInfo == null)
            {
                return;
            }
            Debug.Log("[NecromancerTome] SummonPatch: CreateEntity postfix, entity=" + __result.entityId + " et=" + _et);

            World world = GameManager.Instance != null ? GameManager.Instance.World : null;
            if (world == null || world.Players == null || world.Players.list == null)
            {
                return;
            }

            EntityPlayer owner = null;
            // For a signal spawn the owner must be the signal's caster. If that id isn't among the
            // current players, owner stays null and the nearest-player search below takes over.
            if (Patch_ItemActionSpawnEntity_Spawn_PetLimit.MpSignalSpawn)
            {
                foreach (EntityPlayer player in world.Players.list)
                {
                    if (player != null && player.entityId == Patch_ItemActionSpawnEntity_Spawn_PetLimit.MpSignalOwnerEntityId)
                    {
                        owner = player;
                        break;
                    }
                }
                if (owner == null)
                {
                    Debug.LogWarning("[NecromancerTome] SummonPatch: signal caster not among players, falling back to nearest");
                }
            }

            // Compares squared distances, so no square roots are needed. Because the test is
            // strictly less-than, a tie keeps the first player found. Example: players 3 m and 5 m
            // away give 9 and 25, so the 3 m player wins.
            float bestDistSq = float.MaxValue;
            if (owner == null)
            {
                foreach (EntityPlayer player in world.Players.list)
                {
                    if (player == null)
                    {
                        continue;
                    }
                    float distSq = (player.position - __result.position).sqrMagnitude;
                    if (distSq < bestDistSq)
                    {
                        bestDistSq = distSq;
                        owner = player;
                    }
                }
            }
            if (owner == null)
            {
                Debug.LogWarning("[NecromancerTome] SummonPatch: no player found to own " + __result.entityId);
                return;
            }

            // Recorded before RemoveOrphans so the new pet's id is in this player's owned list and
            // is not itself swept as an orphan.
            owner.AddOwnedEntity(__result);
            Patch_ItemActionSpawnEntity_Spawn_PetLimit.RemoveOrphans(owner);
            // The held item is taken only for ConsumesBook species, and not on a signal spawn or
            // while a possession is active. One unit is taken from whatever the owner is holding
            // at that moment.
            if (petInfo.ConsumesBook && !Patch_ItemActionSpawnEntity_Spawn_PetLimit.MpSignalSpawn && !Possession.Active && owner.inventory != null)
            {
                owner.inventory.DecHoldingItem(1);
            }
            // Whether collision with the owner is ignored is handed on to Register together with
            // the species flags from petInfo.
            bool ignoresCollision = PetFollowPatch.TryIgnoreCollisionWithOwner(owner, __result);
            PetFollowPatch.Register(owner, __result, petInfo.UsesFollowTask, ignoresCollision, petInfo.LitEyes, petInfo.FlyingHomeRadius, petInfo.Guards);
            AttachFollowTask(owner, __result, petInfo);
            // Only recallable species (non-null RecalledKey) show the recall hint, and only to a
            // local player.
            if (petInfo.RecalledKey != null)
            {
                if (owner is EntityPlayerLocal localPlayer)
                {
                    GameManager.ShowTooltip(localPlayer, "necroPetRecallHint", false, false, 0f);
                }
            }
            Debug.Log("[NecromancerTome] SummonPatch: owner=" + owner.entityId + " now owns pet " + __result.entityId);
        }

        // Adds a NecroFollowOwnerTask bound to the owner's id to the pet's AI task list when the
        // species uses it. A pet without an AI manager or task list is logged and left without the
        // task.
        public static void AttachFollowTask(EntityPlayer owner, Entity pet, Patch_ItemActionSpawnEntity_Spawn_PetLimit.PetInfo petInfo)
        {
            if (!petInfo.UsesFollowTask)
            {
                return;
            }
            EntityAlive petAlive = pet as EntityAlive;
            if (petAlive == null || petAlive.aiManager == null || petAlive.aiManager.tasks == null)
            {
                Debug.LogWarning("[NecromancerTome] SummonPatch: pet " + pet.entityId + " has no aiManager - follow task NOT attached");
                return;
            }
            NecroFollowOwnerTask followTask = new NecroFollowOwnerTask { OwnerEntityId = owner.entityId };
            // A FollowDistance of 0, the PetInfo default, keeps the task's own SlotDistance. Of
            // the listed species, only the bear and the wolf set it, to 3.
            if (petInfo.FollowDistance > 0f)
            {
                followTask.SlotDistance = petInfo.FollowDistance;
            }
            followTask.Init(petAlive);
            petAlive.aiManager.tasks.AddTask(3, followTask);
            Debug.Log("[NecromancerTome] SummonPatch: follow task attached to pet " + pet.entityId + " (owner " + owner.entityId + ")");
        }
    }
}
