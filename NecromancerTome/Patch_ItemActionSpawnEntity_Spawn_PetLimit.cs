/*
 * Limits each owner to one active limited pet and reroutes the spawn book's uses. Prefix decides
 * each cast: signals in multiplayer-blocked worlds, possession on the recall index, an attack
 * order or a refusal when a pet of this class is already owned, and otherwise a recall of the
 * other companions before vanilla Spawn runs. The static flag summonAllowedThisCall carries that
 * decision from Prefix to Postfix, which clears attack targets the fresh pet picked up. The
 * recall, orphan-removal and item-return helpers are public and shared with the CreateEntity,
 * ExecuteAction and recall-key patches, and LimitedPets is the table they all read.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace NecromancerTome
{
    /// <summary>
    /// Prefix/Postfix on ItemActionSpawnEntity.Spawn — one active companion per owner.
    /// Casting a companion's own book while it is out orders it to attack (or shows
    /// the "already active" tooltip); casting another companion's book recalls the others.
    /// The recall action index possesses the pet instead of spawning.
    /// </summary>
    [HarmonyPatch(typeof(ItemActionSpawnEntity), nameof(ItemActionSpawnEntity.Spawn),
        new[] { typeof(ItemActionData) })]
    public static class Patch_ItemActionSpawnEntity_Spawn_PetLimit
    {
        // In a blocked multiplayer world, a cast of this class becomes a buff signal instead of a
        // spawn.
        public const string SwarmEntityName = "necroInsectSwarm";
        public const string SwarmSignalBuffName = "buffNecroSwarmSignal";
        public const int RecallActionIndex = 1;
        // set by the Prefix when this cast is allowed through; Postfix reads + clears
        public static bool summonAllowedThisCall = false;
        // set when a multiplayer signal triggers the spawn: CreateEntity resolves the owner
        // from MpSignalOwnerEntityId instead of the nearest player
        public static bool MpSignalSpawn = false;
        // Id of the signal's caster; it is read together with MpSignalSpawn.
        public static int MpSignalOwnerEntityId = 0;
        // a swarm signal is refused if the same caster sent one within this many seconds
        public const float SwarmSignalWindowSeconds = 2f;

        // Returning true lets vanilla Spawn run and false skips it. summonAllowedThisCall is reset
        // first, so an early return never leaves Postfix acting on a stale true.
        public static bool Prefix(ItemActionSpawnEntity __instance, ItemActionData _actionData)
        {
            summonAllowedThisCall = false;
            // While the holder is possessed, the limits are bypassed and vanilla spawning runs
            // unchanged.
            if (Possession.IsPossessed(_actionData?.invData?.holdingEntity))
            {
                return true;
            }
            if (!LimitedPets.TryGetValue(__instance.entityToSpawn, out PetInfo petInfo))
            {
                return true;
            }
            EntityAlive caster = _actionData?.invData?.holdingEntity;
            if (caster == null)
            {
                return true;
            }
            // When MpGate.Blocked is true for the caster's world, nothing spawns here. Swarm casts
            // become a signal, other primary casts go through PetSignals.UseBook for a local
            // player, and the recall index is swallowed.
            if (MpGate.Blocked(caster.world))
            {
                if (__instance.entityToSpawn == SwarmEntityName)
                {
                    return SendSwarmSignal(__instance, caster, petInfo);
                }
                if (_actionData.indexInEntityOfAction != RecallActionIndex)
                {
                    if (caster is EntityPlayerLocal localPlayer)
                    {
                        PetSignals.UseBook(localPlayer, __instance, petInfo);
                    }
                }
                return false;
            }
            // An unknown class name falls back to vanilla behaviour.
            int classId = EntityClass.GetId(__instance.entityToSpawn);
            if (classId == -1)
            {
                Debug.LogWarning("[NecromancerTome] SummonPatch: entity class '" + __instance.entityToSpawn + "' not found");
                return true;
            }
            List<OwnedEntityData> owned = caster.GetOwnedEntities(classId);
            Debug.Log("[NecromancerTome] SummonPatch: Spawn prefix for " + __instance.entityToSpawn
                + ", action index=" + _actionData.indexInEntityOfAction
                + ", owned count=" + owned.Count);
            if (_actionData.indexInEntityOfAction == RecallActionIndex)
            {
                TryPossessPet(caster, owned, petInfo);
                return false;
            }
            // A pet of this class already exists. Attack-capable species are ordered to attack and
            // show the no-target tooltip when no order is given; others show the already-active
            // tooltip. Either way vanilla Spawn is skipped, so no second one spawns on this path.
            if (owned.Count > 0)
            {
                if (petInfo.CommandsAttack)
                {
                    // Only the first owned entry receives the order.
                    EntityAlive pet = caster.world != null ? caster.world.GetEntity(owned[0].Id) as EntityAlive : null;
                    if (!PetAttackCommand.TryOrderAttack(caster, pet) && caster.world != null)
                    {
                        GameManager.ShowTooltip(GameManager.Instance.World.GetPrimaryPlayer(), petInfo.NoTargetKey, false, false, 0f);
                    }
                    return false;
                }
                if (caster.world != null)
                {
                    GameManager.ShowTooltip(GameManager.Instance.World.GetPrimaryPlayer(), petInfo.AlreadyActiveKey, false, false, 0f);
                }
                return false;
            }
            // Reaching here means nothing of this class is owned, so other recallable companions
            // are recalled before vanilla spawns the new one.
            RecallOtherCompanions(caster, __instance.entityToSpawn, petInfo);
            summonAllowedThisCall = true;
            return true;
        }

        // Recalls every owned pet of every other recallable class. Species with a null
        // RecalledKey, such as the swarm, neither trigger this sweep nor are recalled by it. The
        // tooltip key is passed only for a local player, and no item is returned because
        // summonItemName is null.
        public static void RecallOtherCompanions(EntityAlive _owner, string _summoned, PetInfo _summonedInfo)
        {
            if (_summonedInfo.RecalledKey == null)
            {
                return;
            }
            foreach (KeyValuePair<string, PetInfo> entry in LimitedPets)
            {
                if (entry.Key == _summoned || entry.Value.RecalledKey == null)
                {
                    continue;
                }
                int classId = EntityClass.GetId(entry.Key);
                if (classId == -1)
                {
                    continue;
                }
                List<OwnedEntityData> owned = _owner.GetOwnedEntities(classId);
                // Walks from the end so the loop stays valid if RecallPet's RemoveOwnedEntity
                // shrinks this list.
                for (int i = owned.Count - 1; i >= 0; i--)
                {
                    Debug.Log("[NecromancerTome] SummonPatch: один питомец за раз - " + entry.Key + " " + owned[i].Id + " отозван ради " + _summoned);
                    RecallPet(_owner, owned[i].Id, _owner is EntityPlayerLocal ? entry.Value.RecalledKey : null, null);
                }
            }
        }

        // Runs its work only when Prefix let vanilla Spawn through, and clears the flag at once.
        // For follow-task species it clears the attack target of every live entity of this class
        // that the holder owns.
        public static void Postfix(ItemActionSpawnEntity __instance, ItemActionData _actionData)
        {
            if (!summonAllowedThisCall)
            {
                return;
            }
            summonAllowedThisCall = false;
            if (!LimitedPets.TryGetValue(__instance.entityToSpawn, out PetInfo petInfo) || !petInfo.UsesFollowTask)
            {
                return;
            }
            World world = GameManager.Instance != null ? GameManager.Instance.World : null;
            if (world == null || world.EntityAlives == null)
            {
                return;
            }
            int classId = EntityClass.GetId(__instance.entityToSpawn);
            // Walks EntityAlives from the end and matches on class id, an existing target and
            // ownership by the holding entity.
            for (int i = world.EntityAlives.Count - 1; i >= 0; i--)
            {
                EntityAlive entity = world.EntityAlives[i];
                if (entity != null
                    && entity.entityClass == classId
                    && entity.GetAttackTarget() != null
                    && _actionData.invData.holdingEntity.HasOwnedEntity(entity.entityId))
                {
                    entity.SetAttackTarget(null, 0);
                    Debug.Log("[NecromancerTome] SummonPatch: cleared the target vanilla Spawn handed to fresh pet " + entity.entityId + " (this species never attacks on its own)");
                }
            }
        }

        // Its return value is what Prefix returns. That is false for every outcome except an
        // unknown swarm class, which lets vanilla run, and an invalid attack state returns false
        // silently. It refuses when the caster already owns a swarm or sent a signal less than
        // SwarmSignalWindowSeconds ago by unscaled time. Example: signals at 10.0 and 11.5 s are
        // 1.5 apart, under 2, so the second shows the already-active tooltip.
        public static bool SendSwarmSignal(ItemActionSpawnEntity _spawnAction, EntityAlive _caster, PetInfo _petInfo)
        {
            if (!_caster.IsAttackValid())
            {
                return false;
            }
            int swarmClassId = EntityClass.GetId(SwarmEntityName);
            if (swarmClassId == -1)
            {
                Debug.LogWarning("[NecromancerTome] SummonPatch: entity class 'necroInsectSwarm' not found");
                return true;
            }
            float now = Time.unscaledTime;
            // The per-caster map is wiped once it holds more than 64 entries, which bounds its
            // size at the cost of forgetting recent timestamps.
            if (_lastSwarmSignal.Count > 64)
            {
                _lastSwarmSignal.Clear();
            }
            if (_caster.GetOwnedEntities(swarmClassId).Count > 0
                || (_lastSwarmSignal.TryGetValue(_caster.entityId, out float lastSent) && now - lastSent < SwarmSignalWindowSeconds))
            {
                GameManager.ShowTooltip(GameManager.Instance.World.GetPrimaryPlayer(), _petInfo.AlreadyActiveKey, false, false, 0f);
                return false;
            }
            // On acceptance the timestamp is stored, the signal buff is added, one held item is
            // taken and the attack sound plays. No entity is spawned here.
            _lastSwarmSignal[_caster.entityId] = now;
            _caster.Buffs.AddBuff(SwarmSignalBuffName, -1, true, false, -1f);
            if (_caster.inventory != null)
            {
                _caster.inventory.DecHoldingItem(1);
            }
            _caster.PlayOneShot(_spawnAction.soundAttack, false, false, false, null, 1f);
            Debug.Log("[NecromancerTome] SummonPatch: swarm signal sent to server, owner=" + _caster.entityId);
            return false;
        }

        // Possesses the first owned pet for a local player holding a recallable species. A missing
        // or dead pet shows the nothing-to-possess tooltip, and a refusal from Possession.EnterPet
        // is only logged.
        public static void TryPossessPet(EntityAlive holdingEntity, List<OwnedEntityData> owned, PetInfo petInfo)
        {
            EntityPlayerLocal player = holdingEntity as EntityPlayerLocal;
            if (player == null || petInfo.RecalledKey == null)
            {
                return;
            }
            EntityAlive pet = owned.Count > 0 && holdingEntity.world != null
                ? holdingEntity.world.GetEntity(owned[0].Id) as EntityAlive
                : null;
            if (pet == null || pet.IsDead())
            {
                GameManager.ShowTooltip(player, "necroPetNothingToPossess", false, false, 0f);
                return;
            }
            if (!Possession.EnterPet(player, pet))
            {
                Debug.Log("[NecromancerTome] SummonPatch: вселиться в питомца " + pet.entityId + " нельзя (змея, чертоги, транспорт или уже одержимость)");
            }
        }

        // In a blocked multiplayer world, a local player sends PetSignals.Recall instead.
        // Otherwise the first owned pet is recalled, with its book given back when ConsumesBook is
        // set. With nothing owned, leftover orphans are removed and the recalled tooltip is shown;
        // if there are none, the nothing-to-recall tooltip is shown.
        public static void RecallHeldBookPet(EntityAlive holdingEntity, string entityToSpawn, PetInfo petInfo)
        {
            int classId = EntityClass.GetId(entityToSpawn);
            if (classId == -1)
            {
                return;
            }
            List<OwnedEntityData> owned = holdingEntity.GetOwnedEntities(classId);
            if (MpGate.Blocked(holdingEntity.world))
            {
                if (holdingEntity is EntityPlayerLocal localPlayer)
                {
                    PetSignals.Recall(localPlayer, owned);
                    return;
                }
            }
            if (owned.Count > 0)
            {
                RecallPet(holdingEntity, owned[0].Id, petInfo.RecalledKey, petInfo.ConsumesBook ? petInfo.SummonItemName : null);
                return;
            }
            if (holdingEntity.world != null && RemoveOrphans(holdingEntity) > 0)
            {
                GameManager.ShowTooltip(GameManager.Instance.World.GetPrimaryPlayer(), petInfo.RecalledKey, false, false, 0f);
                return;
            }
            if (holdingEntity.world != null)
            {
                GameManager.ShowTooltip(GameManager.Instance.World.GetPrimaryPlayer(), petInfo.NothingToRecallKey, false, false, 0f);
            }
        }

        // Despawns limited-pet entities that no player owns and returns how many were removed. It
        // works only on the server, for a player the world holds under that id, and returns 0 if
        // any player's ownedEntities is null. Ids owned by any player or tracked for other owners
        // are protected, as are possessed entities. In a solo game every other living limited pet
        // counts as the requester's; otherwise only those PetFollowPatch tracks for this requester
        // with a matching class.
        public static int RemoveOrphans(EntityAlive requester)
        {
            EntityPlayer player = requester as EntityPlayer;
            if (player == null || player.world == null || !SingletonMonoBehaviour<ConnectionManager>.Instance.IsServer)
            {
                return 0;
            }
            World world = player.world;
            if (world.GetEntity(player.entityId) != player)
            {
                return 0;
            }
            PersistentPlayerList persistentPlayers = GameManager.Instance.persistentPlayers;
            // Solo means a local, non-dedicated, single-player session with exactly one loaded
            // player and one persistent record, and that record belongs to this entity.
            bool soloGame = player is EntityPlayerLocal
                && !GameManager.IsDedicatedServer
                && SingletonMonoBehaviour<ConnectionManager>.Instance.IsSinglePlayer
                && world.Players.list.Count == 1
                && persistentPlayers != null
                && persistentPlayers.Players.Count == 1
                && persistentPlayers.GetPlayerDataFromEntityID(player.entityId) != null;

            HashSet<int> ownedIds = new HashSet<int>();
            foreach (EntityPlayer other in world.Players.list)
            {
                if (other == null || other.ownedEntities == null)
                {
                    return 0;
                }
                foreach (OwnedEntityData ownedData in other.ownedEntities)
                {
                    ownedIds.Add(ownedData.Id);
                }
            }

            Dictionary<int, int> trackedForRequester = new Dictionary<int, int>();
            foreach (PetFollowPatch.TrackedPet tracked in PetFollowPatch.TrackedPets)
            {
                if (tracked.OwnerEntityId == player.entityId)
                {
                    trackedForRequester[tracked.PetEntityId] = tracked.PetClassId;
                }
                else
                {
                    // Pets tracked for other owners join the protected set even if no player lists
                    // them.
                    ownedIds.Add(tracked.PetEntityId);
                }
            }
            if (!soloGame && trackedForRequester.Count == 0)
            {
                return 0;
            }

            int removed = 0;
            for (int i = world.EntityAlives.Count - 1; i >= 0; i--)
            {
                EntityAlive entity = world.EntityAlives[i];
                if (entity == null || entity.IsDead() || ownedIds.Contains(entity.entityId))
                {
                    continue;
                }
                // Outside solo play both the tracked id and its class must match, so an id now
                // held by an entity of another class is skipped.
                bool belongsToRequester = soloGame
                    || (trackedForRequester.TryGetValue(entity.entityId, out int trackedClassId) && trackedClassId == entity.entityClass);
                if (!belongsToRequester)
                {
                    continue;
                }
                if (LimitedPets.ContainsKey(entity.EntityClass.entityClassName) && !Possession.IsPossessed(entity))
                {
                    world.RemoveEntity(entity.entityId, EnumRemoveEntityReason.Despawned);
                    PetFollowPatch.Unregister(entity.entityId);
                    Debug.Log("[NecromancerTome] SummonPatch: removed orphan " + entity.entityId + " on request of " + player.entityId);
                    removed++;
                }
            }
            return removed;
        }

        // Despawns one owned pet and drops it from the owner's records. It returns false with no
        // changes if the owner doesn't list the pet, the world is missing, the live entity's class
        // differs from the recorded one or isn't limited, or another player also lists it. A pet
        // already gone from the world is still removed from the owner's list. An active possession
        // of it ends first, and WolfBag.DropFrom runs before the despawn.
        public static bool RecallPet(EntityAlive owner, int petEntityId, string recalledTooltipKey, string summonItemName)
        {
            World world = owner != null ? owner.world : null;
            OwnedEntityData ownedData = owner != null ? owner.GetOwnedEntity(petEntityId) : null;
            Entity pet = world != null ? world.GetEntity(petEntityId) : null;
            if (ownedData == null || world == null
                || (pet != null && (pet.entityClass != ownedData.ClassId || !LimitedPets.ContainsKey(pet.EntityClass.entityClassName))))
            {
                return false;
            }
            foreach (EntityPlayer other in world.Players.list)
            {
                if (other != null && other != owner && other.HasOwnedEntity(petEntityId))
                {
                    return false;
                }
            }
            if (Possession.Active && Possession.Zombie != null && Possession.Zombie.entityId == petEntityId)
            {
                Possession.Exit("питомец отозван");
            }
            if (pet != null)
            {
                WolfBag.DropFrom(pet as EntityAlive, "отозван");
                world.RemoveEntity(petEntityId, EnumRemoveEntityReason.Despawned);
            }
            owner.RemoveOwnedEntity(petEntityId);
            // Follow tracking is dropped only when the entity was found in the world.
            if (pet != null)
            {
                PetFollowPatch.Unregister(petEntityId);
            }
            RemoveOrphans(owner);
            if (summonItemName != null)
            {
                GiveBackSummonItem(owner, summonItemName);
            }
            if (world != null && recalledTooltipKey != null)
            {
                GameManager.ShowTooltip(GameManager.Instance.World.GetPrimaryPlayer(), recalledTooltipKey, false, false, 0f);
            }
            Debug.Log("[NecromancerTome] SummonPatch: owner=" + owner.entityId + " recalled pet " + petEntityId);
            return true;
        }

        // Adds one of the named item to the owner's inventory, then to a player's bag if that
        // fails. An unresolvable name, or an item type of 0 or less, is logged. An item that fits
        // nowhere is logged and not handed out.
        public static void GiveBackSummonItem(EntityAlive owner, string itemName)
        {
            ItemValue itemValue = ItemClass.GetItem(itemName, false);
            if (itemValue == null || itemValue.type <= 0)
            {
                Debug.LogWarning("[NecromancerTome] SummonPatch: could not resolve item '" + itemName + "' to give back on recall");
                return;
            }
            ItemStack stack = new ItemStack(itemValue, 1);
            bool added = owner.inventory != null && owner.inventory.AddItem(stack, out int _);
            if (!added)
            {
                if (owner is EntityPlayer player && player.bag != null)
                {
                    added = player.bag.AddItem(stack);
                }
            }
            if (!added)
            {
                Debug.LogWarning("[NecromancerTome] SummonPatch: " + itemName + " didn't fit back into " + owner.entityId + "'s inventory on recall (full?)");
            }
        }

        // Keyed by entity class name; only species listed here are limited. Fields left out of an
        // initializer keep their defaults (false, 0 or null). So the griffin has UsesFollowTask
        // false and gets no follow task, and only the bear and the wolf set a FollowDistance.
        public static readonly Dictionary<string, PetInfo> LimitedPets = new Dictionary<string, PetInfo>
        {
            {
                "necroZombieDog", new PetInfo
                {
                    AlreadyActiveKey = "necroZombieDogAlreadyActive",
                    RecalledKey = "necroZombieDogRecalled",
                    NothingToRecallKey = "necroZombieDogNothingToRecall",
                    SummonItemName = "bookSummonZombieDog",
                    ConsumesBook = false,
                    LitEyes = true,
                    CommandsAttack = true,
                    NoTargetKey = "necroPetNoTarget",
                    Guards = true,
                    UsesFollowTask = true
                }
            },
            {
                "necroInsectSwarm", new PetInfo
                {
                    AlreadyActiveKey = "necroInsectSwarmAlreadyActive",
                    RecalledKey = null,
                    NothingToRecallKey = null,
                    SummonItemName = "bookSummonInsectSwarm",
                    ConsumesBook = true
                }
            },
            {
                "necroZombieGriffin", new PetInfo
                {
                    AlreadyActiveKey = "necroZombieGriffinAlreadyActive",
                    RecalledKey = "necroZombieGriffinRecalled",
                    NothingToRecallKey = "necroZombieGriffinNothingToRecall",
                    SummonItemName = "bookSummonZombieGriffin",
                    ConsumesBook = false,
                    FlyingHomeRadius = 15,
                    CommandsAttack = true,
                    NoTargetKey = "necroPetNoTarget",
                    Guards = true
                }
            },
            {
                "necroZombieBear", new PetInfo
                {
                    AlreadyActiveKey = "necroZombieBearAlreadyActive",
                    RecalledKey = "necroZombieBearRecalled",
                    NothingToRecallKey = "necroZombieBearNothingToRecall",
                    SummonItemName = "bookSummonZombieBear",
                    ConsumesBook = false,
                    FollowDistance = 3f,
                    CommandsAttack = true,
                    NoTargetKey = "necroPetNoTarget",
                    Guards = true,
                    UsesFollowTask = true
                }
            },
            {
                "necroZombieWolf", new PetInfo
                {
                    AlreadyActiveKey = "necroZombieWolfAlreadyActive",
                    RecalledKey = "necroZombieWolfRecalled",
                    NothingToRecallKey = "necroZombieWolfNothingToRecall",
                    SummonItemName = "bookSummonZombieWolf",
                    ConsumesBook = false,
                    FollowDistance = 3f,
                    CommandsAttack = true,
                    NoTargetKey = "necroPetNoTarget",
                    Guards = true,
                    UsesFollowTask = true
                }
            },
            {
                "necroRatSpirit", new PetInfo
                {
                    AlreadyActiveKey = null,
                    RecalledKey = "necroRatSpiritRecalled",
                    NothingToRecallKey = "necroRatSpiritNothingToRecall",
                    SummonItemName = "bookSummonRatSpirit",
                    ConsumesBook = false,
                    CommandsAttack = true,
                    NoTargetKey = "necroPetNoTarget",
                    UsesFollowTask = true
                }
            }
        };

        // Time of each caster's last accepted swarm signal, keyed by entity id, in
        // Time.unscaledTime seconds.
        private static readonly Dictionary<int, float> _lastSwarmSignal = new Dictionary<int, float>();

        // Per-species settings. A null RecalledKey marks a species that can't be recalled or
        // possessed and is left out of the one-companion sweep.
        public class PetInfo
        {
            public string AlreadyActiveKey;
            public string RecalledKey;
            public string NothingToRecallKey;
            public string SummonItemName;
            public bool ConsumesBook;
            public bool CommandsAttack;
            public string NoTargetKey;
            public int FlyingHomeRadius;
            public bool LitEyes;
            public float FollowDistance;
            public bool UsesFollowTask;
            public bool Guards;
        }
    }
}
