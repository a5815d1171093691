/*
 * Turns a buff signal into a server-side insect swarm spawn, redirects two summoned species from
 * player targets to the nearest zombie, reshapes the third-person pose of players holding a thread
 * tool, and swallows exceptions from toolbelt analytics. The swarm spawn raises a flag on the
 * pet-limit patch only for the duration of entity creation. ThreadKnifeBody.TpHold picks between
 * two mutually exclusive modes. At zero, LateUpdate bends the left wrist and moves the held item.
 * Above zero, the animator and hand patches force the hold type and the gun joint offset indexed
 * by TpHold.
 */
using System;
using UnityEngine;
using UnityEngine.Scripting;
using HarmonyLib;
using System.Linq;
using System.Collections.Generic;

namespace NecromancerTome
{
    /// <summary>
    /// Postfix on the AddBuff overload taking a name, position, int, two bools and a float; the
    /// signal buff is only a trigger and is taken off again once it lands.
    /// </summary>
    [HarmonyPatch(typeof(EntityBuffs), "AddBuff", typeof(string), typeof(Vector3i),
                  typeof(int), typeof(bool), typeof(bool), typeof(float))]
    public static class Patch_EntityBuffs_AddBuff_SwarmSignal
    {
        // Повтор сигнала в пределах двух секунд глушится.
        static readonly Dictionary<int, float> _lastSignal = new Dictionary<int, float>();

        /// <summary>
        /// Runs after every buff add, so the name and Added status filter comes first; every path
        /// past the server check removes the signal buff, and only the last path spawns.
        /// </summary>
        public static void Postfix(EntityBuffs __instance, string _name, EntityBuffs.BuffStatus __result)
        {
            if (_name != "buffNecroSwarmSignal" || __result != EntityBuffs.BuffStatus.Added)
                return;
            EntityAlive alive = __instance != null ? __instance.parent as EntityAlive : null;
            World world = alive != null ? alive.world : null;
            if (world == null)
                return;
            // Clients and a disabled MpGate return before touching the buff, so the spawn happens
            // only where the world is not remote.
            if (world.IsRemote() || !MpGate.Enabled)
                return;
            float now = Time.unscaledTime;
            float last;
            // A repeat signal from the same entity within 2 seconds of unscaled time is ignored,
            // so a buff re-added on consecutive frames spawns one swarm. The buff still goes, so a
            // later signal is Added again.
            if (_lastSignal.TryGetValue(alive.entityId, out last) && now - last < 2f)
            {
                alive.Buffs.RemoveBuff("buffNecroSwarmSignal", -1, true);
                return;
            }
            // Past 64 tracked entities the map is emptied rather than pruned, so a cooldown in
            // progress can be forgotten.
            if (_lastSignal.Count > 64)
                _lastSignal.Clear();
            // The timestamp is stored before the class and ownership checks, so even a refused
            // signal opens a new 2-second window.
            _lastSignal[alive.entityId] = now;
            alive.Buffs.RemoveBuff("buffNecroSwarmSignal", -1, true);
            int classId = EntityClass.GetId("necroInsectSwarm");
            if (classId == -1)
            {
                UnityEngine.Debug.LogWarning("[NecromancerTome] SummonPatch: swarm signal dropped - entity class 'necroInsectSwarm' not found");
                return;
            }
            // One swarm per owner: a signal while one already exists spawns nothing.
            if (alive.GetOwnedEntities(classId).Count > 0)
            {
                UnityEngine.Debug.Log("[NecromancerTome] SummonPatch: swarm signal refused server-side - owner "
                    + alive.entityId + " already has a swarm");
                return;
            }
            // The offset stays zero unless the swarm is registered in LimitedPets and its summon
            // item's first action is an ItemActionSpawnEntity, in which case that action's
            // entityOffset is used.
            Vector3 offset = Vector3.zero;
            Patch_ItemActionSpawnEntity_Spawn_PetLimit.PetInfo entry;
            if (Patch_ItemActionSpawnEntity_Spawn_PetLimit.LimitedPets.TryGetValue(
                    "necroInsectSwarm", out entry))
            {
                ItemClass def = ItemClass.GetItemClass(entry.SummonItemName, false);
                if (def?.Actions != null && def.Actions.Length > 0 &&
                    def.Actions[0] is ItemActionSpawnEntity spawnAction)
                    offset = spawnAction.entityOffset;
            }
            UnityEngine.Debug.Log("[NecromancerTome] SummonPatch: swarm signal received server-side, owner=" + alive.entityId);
            SpawnForOwner(alive, classId, offset, true);
        }

        /// <summary>
        /// Spawns one entity of classId near the caster's head, turned to the caster's yaw only;
        /// inheritTarget decides whether the caster's current attack target is handed over.
        /// </summary>
        internal static void SpawnForOwner(EntityAlive caster, int classId, Vector3 entityOffset, bool inheritTarget)
        {
            Vector3 pos = caster.getHeadPosition();
            // The offset is rotated by the caster's orientation, so (0, 0, 1) lands one unit ahead
            // of the head in the facing direction.
            pos += caster.qrotation * entityOffset;
            // The flag and owner id mark this creation as signal-driven for the pet-limit patch;
            // the finally block clears the flag even if creation or spawning throws, while the
            // owner id is left as set.
            Patch_ItemActionSpawnEntity_Spawn_PetLimit.MpSignalSpawn = true;
            Patch_ItemActionSpawnEntity_Spawn_PetLimit.MpSignalOwnerEntityId = caster.entityId;
            try
            {
                Entity created = EntityFactory.CreateEntity(classId, pos,
                    new Vector3(0f, caster.rotation.y, 0f));
                created.SetSpawnerSource(EnumSpawnerSource.Dynamic);
                caster.world.SpawnEntityInWorld(created);
                // With inheritTarget false the new entity gets a null target and 0; otherwise it
                // gets the caster's target and 600.
                if (created is EntityAlive alive)
                    alive.SetAttackTarget(inheritTarget ? caster.GetAttackTarget() : null,
                        inheritTarget ? 600 : 0);
            }
            finally
            {
                Patch_ItemActionSpawnEntity_Spawn_PetLimit.MpSignalSpawn = false;
            }
        }
    }

    /// <summary>
    /// Prefix on SetAttackTarget that rewrites a player target for the species listed in
    /// SpeciesByName.
    /// </summary>
    [HarmonyPatch(typeof(EntityAlive), "SetAttackTarget", typeof(EntityAlive), typeof(int))]
    public static class Patch_EntityAlive_SetAttackTarget_SwarmRetarget
    {
        /// <summary>
        /// Per-species setting: swarms skip zombies already carrying buffNecroDeviatorCharm,
        /// griffins do not.
        /// </summary>
        public static readonly Dictionary<string, VultureBasedPetInfo> SpeciesByName =
            new Dictionary<string, VultureBasedPetInfo>
            {
                { "necroInsectSwarm", new VultureBasedPetInfo { SkipAlreadyCharmedZombies = true } },
                { "necroZombieGriffin", new VultureBasedPetInfo { SkipAlreadyCharmedZombies = false } },
            };
        /// <summary>
        /// Filled lazily by ClassIds and keyed by entity class id.
        /// </summary>
        public static readonly Dictionary<int, VultureBasedPetInfo> cachedClassIds =
            new Dictionary<int, VultureBasedPetInfo>();

        public class VultureBasedPetInfo
        {
            public bool SkipAlreadyCharmedZombies;
        }
        public static int cachedSwarmOnlyClassId = -1;

        /// <summary>
        /// The cache counts as complete once it has as many entries as SpeciesByName; until then,
        /// names whose class was not found are tried again on each call. Entries are matched by
        /// settings-object reference, so a species already resolved is not looked up again.
        /// </summary>
        public static Dictionary<int, VultureBasedPetInfo> ClassIds()
        {
            if (cachedClassIds.Count >= SpeciesByName.Count)
                return cachedClassIds;
            foreach (KeyValuePair<string, VultureBasedPetInfo> pair in SpeciesByName)
            {
                bool exists = false;
                foreach (KeyValuePair<int, VultureBasedPetInfo> kv in cachedClassIds)
                    if (kv.Value == pair.Value) exists = true;
                if (exists) continue;
                int classId = EntityClass.GetId(pair.Key);
                if (classId != -1)
                    cachedClassIds[classId] = pair.Value;
            }
            return cachedClassIds;
        }

        /// <summary>
        /// -1 doubles as "not resolved", so a missing class is looked up again on every call.
        /// </summary>
        public static int SwarmOnlyClassId()
        {
            if (cachedSwarmOnlyClassId == -1)
                cachedSwarmOnlyClassId = EntityClass.GetId("necroInsectSwarm");
            return cachedSwarmOnlyClassId;
        }

        /// <summary>
        /// Only player targets on listed species change; with no zombie in range the target becomes
        /// null, so the pet drops the player rather than keeping them.
        /// </summary>
        public static void Prefix(EntityAlive __instance, ref EntityAlive _attackTarget)
        {
            if (__instance == null || !(_attackTarget is EntityPlayer))
                return;
            VultureBasedPetInfo info;
            if (!ClassIds().TryGetValue(__instance.entityClass, out info))
                return;
            EntityAlive zombie = FindNearestZombie(__instance, info.SkipAlreadyCharmedZombies);
            UnityEngine.Debug.Log("[NecromancerTome] SwarmTargetPatch: redirected " + __instance.entityId
                + " from player " + _attackTarget.entityId + " to "
                + (zombie != null ? zombie.entityId.ToString() : "nothing nearby"));
            _attackTarget = zombie;
        }

        /// <summary>
        /// Searches an 80-unit cube centred on the pet, 40 each way, skips dead, possessed and
        /// optionally charmed zombies, and returns the closest one; null if none qualifies or the
        /// pet has no world.
        /// </summary>
        public static EntityAlive FindNearestZombie(EntityAlive swarm, bool skipAlreadyCharmed)
        {
            World world = swarm.world;
            if (world == null)
                return null;
            List<Entity> found = new List<Entity>();
            Bounds b = new Bounds(swarm.position, new Vector3(80f, 80f, 80f));
            world.GetEntitiesInBounds(typeof(EntityZombie), b, found);
            EntityAlive best = null;
            float bestSqr = float.MaxValue;
            foreach (Entity e in found)
            {
                EntityAlive z = e as EntityAlive;
                if (z == null || z.IsDead() || Possession.IsPossessed(z))
                    continue;
                if (skipAlreadyCharmed && z.Buffs != null
                    && z.Buffs.HasBuff("buffNecroDeviatorCharm"))
                    continue;
                // Squared distance keeps the order of real distance without a square root; on a
                // tie the zombie found first is kept.
                float sqr = (z.position - swarm.position).sqrMagnitude;
                if (sqr < bestSqr)
                {
                    bestSqr = sqr;
                    best = z;
                }
            }
            return best;
        }
    }

    public static class ThreadKnifeBody
    {
        /// <summary>
        /// Zero selects the LateUpdate wrist bend. Any positive value enables the animator and gun
        /// joint patches and indexes AnimationDelay and AnimationGunjointOffset, so it must be a
        /// valid index in both.
        /// </summary>
        public static int TpHold = 0;
        public static float WristBend = 20f;
        public static Vector3 ItemPos = new Vector3(0.03f, -0.04f, -0.02f);
        static readonly Dictionary<Animator, Transform> _leftHand =
            new Dictionary<Animator, Transform>();

        /// <summary>
        /// Adjusts bones after animation for every player holding a thread tool, skipping the local
        /// player's own first-person view; it does nothing while TpHold is above 0.
        /// </summary>
        public static void LateUpdate()
        {
            World w = GameManager.Instance?.World;
            if (w?.Players?.list == null || TpHold > 0)
                return;
            foreach (EntityPlayer ep in w.Players.list)
            {
                if (ep == null)
                    continue;
                if (!CinerariumThreads.IsThreadToolName(ep.inventory?.holdingItem?.Name))
                    continue;
                if (ep.emodel == null || ep.emodel.IsFPV && !ep.isEntityRemote)
                    continue;
                AvatarCharacterController cc = ep.emodel.avatarController as AvatarCharacterController;
                Animator anim = cc?.CharacterBody?.Animator;
                if (anim == null)
                    continue;
                // Left hand bones are cached per Animator; a cached null or destroyed hand
                // triggers a fresh search of the hierarchy.
                if (!_leftHand.TryGetValue(anim, out Transform hand) || hand == null)
                {
                    hand = null;
                    foreach (Transform t in anim.GetComponentsInChildren<Transform>(true))
                        if (t.name == "LeftHand") { hand = t; break; }
                    // Above 16 entries the cache is emptied instead of pruned.
                    if (_leftHand.Count > 16)
                        _leftHand.Clear();
                    _leftHand[anim] = hand;
                }
                // The bend is multiplied onto the current local rotation: WristBend 20 turns the
                // hand a further 20 degrees about its local Z.
                if (hand != null)
                    hand.localRotation *= Quaternion.Euler(0f, 0f, WristBend);
                // The held item is moved only when NecroBody.ItemPos has no value.
                if (cc.heldItemTransform != null && !NecroBody.ItemPos.HasValue)
                    cc.heldItemTransform.localPosition = ItemPos;
            }
        }

        /// <summary>
        /// True only in the positive TpHold mode with a thread tool in hand.
        /// </summary>
        public static bool Applies(EntityAlive _e)
        {
            return TpHold > 0 && _e != null &&
                   CinerariumThreads.IsThreadToolName(_e.inventory?.holdingItem?.Name);
        }
    }

    [HarmonyPatch(typeof(AvatarMultiBodyController), "_setInt", typeof(int), typeof(int), typeof(bool))]
    public static class Patch_AvatarMultiBodyController_setInt_ThreadKnife
    {
        /// <summary>
        /// Intercepts only the weapon hold type and carry integers. For thread tools it writes them
        /// itself and returns false, so the original setter does not run. First-person arms get the
        /// requested value; every other body gets TpHold, or the carry value from AnimationDelay at
        /// TpHold.
        /// </summary>
        public static bool Prefix(AvatarMultiBodyController __instance, int _propertyHash, int _value)
        {
            bool hold = _propertyHash == AvatarController.weaponHoldTypeHash;
            if (!hold && _propertyHash != AvatarController.weaponCarryHash)
                return true;
            if (!ThreadKnifeBody.Applies(__instance.Entity))
                return true;
            BodyAnimator fpsArms = (__instance as AvatarLocalPlayerController)?.FPSArms;
            int forcedValue = hold
                ? ThreadKnifeBody.TpHold
                : AnimationDelayData.AnimationDelay[ThreadKnifeBody.TpHold].Carry;
            foreach (BodyAnimator ba in __instance.BodyAnimators)
            {
                Animator animator = ba.Animator;
                int v = ba == fpsArms ? _value : forcedValue;
                // Writing only on change avoids setting the animator parameter again when it
                // already holds the value.
                if (animator != null && animator.GetInteger(_propertyHash) != v)
                    animator.SetInteger(_propertyHash, v);
            }
            return false;
        }
    }

    [HarmonyPatch(typeof(AvatarMultiBodyController), "SetInRightHand")]
    public static class Patch_AvatarMultiBodyController_SetInRightHand_ThreadKnife
    {
        /// <summary>
        /// After an item is placed in the right hand, replaces its local pose with the gun joint
        /// offset for TpHold; the local first-person view is skipped so the viewmodel keeps its own
        /// placement.
        /// </summary>
        public static void Postfix(AvatarMultiBodyController __instance, Transform _transform)
        {
            EntityAlive entity = __instance.Entity;
            if (_transform == null || !ThreadKnifeBody.Applies(entity)
                || entity.emodel.IsFPV && !entity.isEntityRemote)
                return;
            var off = AnimationGunjointOffsetData.AnimationGunjointOffset[ThreadKnifeBody.TpHold];
            _transform.localPosition = off.position;
            _transform.localRotation = Quaternion.Euler(off.rotation);
        }
    }

    [HarmonyPatch(typeof(AvatarMultiBodyController), "SwitchModelAndView")]
    public static class Patch_AvatarMultiBodyController_SwitchModelAndView_ThreadKnife
    {
        /// <summary>
        /// Applies the same TpHold offset after a switch to third person, so the pose is set there
        /// as well as in SetInRightHand.
        /// </summary>
        public static void Postfix(AvatarMultiBodyController __instance, bool _bFPV)
        {
            Transform heldItem = __instance.heldItemTransform;
            if (heldItem == null || _bFPV || !ThreadKnifeBody.Applies(__instance.Entity))
                return;
            var off = AnimationGunjointOffsetData.AnimationGunjointOffset[ThreadKnifeBody.TpHold];
            heldItem.localPosition = off.position;
            heldItem.localEulerAngles = off.rotation;
        }
    }

    // Сбой игровой аналитики пояса инструментов гасится, предупреждение пишется один раз.
    [HarmonyPatch(typeof(Inventory), "LogToolBeltUsageEvent")]
    public static class Patch_Inventory_LogToolBeltUsageEvent_Guard
    {
        static bool _warned;

        /// <summary>
        /// Harmony finalizer: returning null swallows any exception thrown by the method, and
        /// _warned limits the log to the first failure.
        /// </summary>
        public static Exception Finalizer(Exception __exception)
        {
            if (__exception != null && !_warned)
            {
                _warned = true;
                UnityEngine.Debug.LogWarning("[NecromancerTome] ToolBeltAnalyticsGuard: game analytics failed in Inventory.LogToolBeltUsageEvent, ignored: "
                    + __exception.Message);
            }
            return null;
        }
    }
}
