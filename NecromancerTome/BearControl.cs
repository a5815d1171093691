/*
 * Static helpers for a possessed bear. Roar and RearUp scan World.EntityAlives around the bear,
 * are rate-limited by static next-use times compared with Time.time, and report a localized
 * tooltip to Possession.Player. Roar turns zombies that are no one's pet onto the bear, and RearUp
 * shoves and stuns foes picked by SnakeControl.IsFoe. Smash casts a ray from the player's camera
 * and damages the block it hits near the bear's head. A Harmony prefix on EntityAlive.DamageEntity
 * scales the damage a possessed bear takes.
 */
using HarmonyLib;
using UnityEngine;

namespace NecromancerTome
{
    // Possessed bear: half damage, fist smash, rearing up and the roar - every
    // zombie within 15 m abandons its target for the bear.
    public static class BearControl
    {
        public const string BearClass = "necroZombieBear";
        public const float RoarRange = 15f;
        public const float RoarCooldown = 8f;
        public const int RoarTicks = 400; // about 20 s of attention
        public const string RoarSound = "bearalert";
        public const int SmashDamage = 300; // game block damage
        public const float SmashReach = 2.6f;
        public const float SkinFactor = 0.5f; // incoming damage multiplier

        /// <summary>
        /// Time.time at which Roar is next allowed. It is static, so one cooldown is shared by
        /// every bear, and its start value of 0 lets the first roar through.
        /// </summary>
        private static float _nextRoar;

        public const float RearRange = 3.5f;
        public const float RearStun = 2f;        // стан 2 секунды
        public const float RearCooldown = 6f;
        public const float RearPush = 0.5f;
        public const string RearSound = "bearattack";
        private static float _nextRear;

        /// <summary>
        /// Matches by class name: the entity's class id is looked up in EntityClass.list, and a
        /// null entity or an id missing from the list gives false.
        /// </summary>
        public static bool Is(EntityAlive _e) =>
            _e != null && EntityClass.list.TryGetValue(_e.entityClass, out var ec)
            && ec is not null && ec.entityClassName == BearClass;

        public static void Roar(World _world, EntityAlive _bear)
        {
            // The remaining cooldown is rounded up for display, so 2.3 s left shows as 3.
            if (Time.time < _nextRoar)
            {
                Tip(string.Format(Localization.Get("necroBearRoarCooldown", false), Mathf.CeilToInt(_nextRoar - Time.time)));
                return;
            }
            // The cooldown is set before the scan, so a roar that rallies no zombie still uses it
            // up.
            _nextRoar = Time.time + RoarCooldown;
            _bear.PlayOneShot(RoarSound);
            _bear.emodel?.avatarController?.StartAnimationAttack();
            var rally = 0;
            for (var i = 0; i < _world.EntityAlives.Count; i++)
            {
                var e = _world.EntityAlives[i];
                // Only live EntityZombie instances with an AI manager qualify, and the bear itself
                // is skipped.
                if (e == null || e == _bear || e.IsDead() || e is not EntityZombie || e.aiManager == null)
                    continue;
                if (PetFollowPatch.FindOwnerOfPet(e.entityId) != null)
                    continue; // own summons are not enemies
                var d = e.position - _bear.position;
                // Squared distances avoid a square root: 15 m becomes 225, so a zombie 12 m away
                // (144) is rallied and one 16 m away (256) is not.
                if (d.sqrMagnitude > RoarRange * RoarRange)
                    continue;
                if (e.IsSleeping)
                    e.ConditionalTriggerSleeperWakeUp();
                Possession.AllowZombieTarget(e, _bear);
                e.SetAttackTarget(_bear, RoarTicks);
                rally++;
            }
            Debug.Log("[NecromancerTome] BearControl: рёв - на медведя идут " + rally);
            Tip(string.Format(Localization.Get("necroBearRoarResult", false), rally));
        }

        private static void Tip(string _text)
        {
            var player = Possession.Player;
            if (player != null)
                GameManager.ShowTooltip(player, _text, true);
        }

        /// <summary>
        /// Unlike Roar, targets are chosen by SnakeControl.IsFoe, and the cooldown is again spent
        /// before the scan.
        /// </summary>
        public static void RearUp(World _world, EntityAlive _bear)
        {
            if (Time.time < _nextRear)
            {
                Tip(string.Format(Localization.Get("necroBearRearCooldown", false), Mathf.CeilToInt(_nextRear - Time.time)));
                return;
            }
            _nextRear = Time.time + RearCooldown;
            _bear.PlayOneShot(RearSound);
            _bear.emodel?.avatarController?.StartAnimationAttack();
            var hit = 0;
            for (var i = 0; i < _world.EntityAlives.Count; i++)
            {
                var e = _world.EntityAlives[i];
                if (!SnakeControl.IsFoe(e, _bear))
                    continue;
                if ((e.position - _bear.position).sqrMagnitude > RearRange * RearRange)
                    continue;
                // The push is horizontal and away from the bear. A foe within 0.1 m horizontally
                // (squared 0.01) is pushed along the bear's forward vector instead, so a near-zero
                // vector is never normalized. A foe 2 m due east gets 0.5 east plus 0.15 up added
                // to its motion.
                var away = e.position - _bear.position;
                away.y = 0f;
                away = away.sqrMagnitude > 0.01f ? away.normalized : _bear.GetForwardVector();
                e.motion = e.motion + away * RearPush + Vector3.up * 0.15f;
                // Foes that are already stunned keep their current stun, but they are still pushed
                // and counted in hit.
                if (e.bodyDamage.CurrentStun == EnumEntityStunType.None && e.emodel?.avatarController != null)
                {
                    e.emodel.avatarController.BeginStun(EnumEntityStunType.Kneel, EnumBodyPartHit.Torso, Utils.EnumHitDirection.Back, false, 0.5f);
                    e.SetStun(EnumEntityStunType.Kneel);
                    e.bodyDamage.StunDuration = RearStun;
                }
                hit++;
            }
            Tip(string.Format(Localization.Get("necroBearRearResult", false), hit));
            Debug.Log("[NecromancerTome] BearControl: на дыбы - сбиты с ног " + hit);
        }

        /// <summary>
        /// The ray starts at the camera in world space (camera transform plus Origin.position). It
        /// reaches past the bear's head by the reach plus 1, so with the head 3 m away maxDist is
        /// 6.6.
        /// </summary>
        public static void Smash(World _world, EntityPlayerLocal _player, EntityAlive _bear)
        {
            var cam = _player.playerCamera;
            if (cam == null)
                return;
            var headPos = _bear.getHeadPosition();
            var rayOrigin = cam.transform.position + Origin.position;
            var ray = new Ray(rayOrigin, cam.transform.forward);
            var maxDist = Vector3.Distance(rayOrigin, headPos) + SmashReach + 1f;
            if (!Voxel.Raycast(_world, ray, maxDist, -555528221, 69, 0.0f))
                return;
            var info = Voxel.voxelRayHitInfo;
            // A hit on an entity's collider ends the smash rather than damaging a block behind it.
            if (info.transform != null)
            {
                var root = GameUtils.GetHitRootTransform(info.tag, info.transform);
                if (root?.GetComponent<Entity>() != null)
                    return;
            }
            if ((info.hit.pos - headPos).sqrMagnitude > SmashReach * SmashReach)
                return;
            var blockPos = info.hit.blockPos;
            var blockValue = _world.GetBlock(blockPos);
            if (blockValue.isair || blockValue.Block == null)
                return;
            blockValue.Block.DamageBlock(_world, new BlockValueRef(blockPos), blockValue,
                SmashDamage, _bear.entityId, null);
            // Durability comes from blockValue, which was read before DamageBlock, so the log
            // shows the block's state before this hit.
            Debug.Log("[NecromancerTome] BearControl: лапой по " + blockValue.Block.GetBlockName()
                + " " + blockPos + " - " + SmashDamage + " (прочность "
                + (blockValue.Block.MaxDamage - blockValue.damage) + " из " + blockValue.Block.MaxDamage + ")");
        }
    }

    [HarmonyPatch(typeof(EntityAlive), nameof(EntityAlive.DamageEntity))]
    public static class Patch_EntityAlive_DamageEntity_BearSkin
    {
        // The bear's thick skin - hits count for half, but never drop to zero.
        public static void Prefix(EntityAlive __instance, ref int _strength)
        {
            // A strength of 1 or less passes unchanged. Otherwise it is halved and rounded with a
            // floor of 1, so 40 becomes 20 and 2 becomes 1.
            if (_strength > 1 && Possession.IsPossessed(__instance) && BearControl.Is(__instance))
                _strength = Mathf.Max(1, Mathf.RoundToInt(_strength * BearControl.SkinFactor));
        }
    }
}
