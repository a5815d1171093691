/*
 * Drives a possessed wolf each frame. When the leap input is held, Tick picks the foe closest to
 * the camera's aim inside a narrow cone and launches the wolf at it. It then tracks that leap
 * until the wolf lands or touches the target, the target dies, or two seconds pass, and knocks the
 * target down only if the wolf ends within LeapHit of it. BloodTick runs on every Tick but scans
 * only once a second: it marks nearby foes below half health with a nav object and unmarks them
 * once they recover, move beyond the drop range or vanish. All leap and mark state sits in static
 * fields, so one wolf is tracked at a time, and Clear removes the marks and the pending leap.
 */
using System.Collections.Generic;
using UnityEngine;

namespace NecromancerTome
{
    // Волк: бросок на жертву по взгляду (кнопка leap), голод до крови - метка над ранеными врагами.
    public static class WolfControl
    {
        public const string WolfClass = "necroZombieWolf";
        public const float LeapRange = 10f;
        public const float LeapMin = 2f;
        /// <summary>
        /// Target starts its best angle at this value, so a foe exactly at 10 degrees or more off
        /// the camera's forward line is never picked.
        /// </summary>
        public const float LeapConeDeg = 10f;
        public const float LeapCooldown = 3f;
        /// <summary>
        /// Compared squared against the wolf-to-target distance at the end of a leap: 2.5 * 2.5 =
        /// 6.25.
        /// </summary>
        public const float LeapHit = 2.5f;
        public const float LeapStun = 2.5f;
        /// <summary>
        /// Fraction of max health; for example, a foe with 200 max health is marked once it drops
        /// below 100.
        /// </summary>
        public const float BloodHealth = 0.5f;
        /// <summary>
        /// BloodRange adds marks and the larger BloodDropRange removes them. A marked foe at 170 m
        /// keeps its mark, but an unmarked foe at 170 m gets none.
        /// </summary>
        public const float BloodRange = 150f;
        public const float BloodDropRange = 200f;
        /// <summary>
        /// Ids of entities that carry the "zombie" nav object added here; HashSet.Add returns false
        /// on a duplicate, so each entity gets the nav object once.
        /// </summary>
        private static readonly HashSet<int> _blood = new HashSet<int>();
        /// <summary>
        /// Non-null while a leap is in flight; Tick will not start another leap until it is
        /// cleared.
        /// </summary>
        private static EntityAlive _leapTarget;
        private static float _leapUntil;
        private static float _leapStart;
        private static float _nextLeap;
        /// <summary>
        /// Countdown in seconds to the next blood scan; it starts at 0, so the first Tick scans at
        /// once.
        /// </summary>
        private static float _bloodCheck;

        /// <summary>
        /// False for a null entity or a class id missing from EntityClass.list; otherwise compares
        /// the class name with WolfClass.
        /// </summary>
        public static bool Is(EntityAlive _e)
        {
            return _e != null && EntityClass.list.TryGetValue(_e.entityClass, out EntityClass ec) &&
                   ec != null && ec.entityClassName == WolfClass;
        }

        /// <summary>
        /// _bodyYaw is passed by ref so the caller's body yaw follows the leap direction set here.
        /// A leap starts only with no leap pending, the cooldown over, and the wolf on the ground
        /// and not already jumping.
        /// </summary>
        public static void Tick(World _world, EntityPlayerLocal _player, EntityAlive _wolf, bool _leap, ref float _bodyYaw)
        {
            if (_leap && _leapTarget == null && Time.time >= _nextLeap && _wolf.onGround && !_wolf.Jumping)
            {
                EntityAlive target = Target(_world, _player, _wolf);
                if (target != null)
                {
                    // Example: a target 3 m east, 4 m north and 1 m up gives d = (3, 0, 4), a jump
                    // distance of 5, a height of max(0.5, 1.5) = 1.5, and a yaw of atan2(3, 4) ≈
                    // 36.9 degrees.
                    Vector3 dp = target.position - _wolf.position;
                    Vector3 d = new Vector3(dp.x, 0, dp.z);
                    // Jumping (бросок) НЕ крутит волка к цели сам - поворот задаём здесь.
                    _bodyYaw = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
                    _wolf.SetRotation(new Vector3(0, _bodyYaw, 0));
                    _wolf.Jumping = true;
                    // Height is at least 0.5 even when the target stands lower than the wolf.
                    _wolf.SetJumpDistance(d.magnitude, Mathf.Max(0.5f, dp.y + 0.5f));
                    _leapTarget = target;
                    _leapStart = Time.time;
                    _leapUntil = Time.time + 2f;
                    // The cooldown runs from takeoff, so flight time counts toward it.
                    _nextLeap = Time.time + LeapCooldown;
                    Debug.Log("[NecromancerTome] WolfControl: бросок на " + target.EntityName + " (" + target.entityId + "), " + d.magnitude.ToString("F1") + " м");
                }
            }

            if (_leapTarget != null)
            {
                // The 0.3 s delay keeps the wolf, which can still read as grounded in the first
                // moments after takeoff, from being taken as already landed.
                bool settled = Time.time - _leapStart > 0.3f && _wolf.onGround && !_wolf.Jumping;
                // Death or timeout drops the leap with no hit.
                if (_leapTarget.IsDead() || Time.time > _leapUntil)
                {
                    _leapTarget = null;
                }
                else if (settled || (_leapTarget.getChestPosition() - _wolf.getHeadPosition()).sqrMagnitude < 3.125f)
                {
                    // A leap that ends short of the target just clears it without a knockdown.
                    if ((_leapTarget.position - _wolf.position).sqrMagnitude < LeapHit * LeapHit)
                        KnockDown(_leapTarget, _wolf);
                    _leapTarget = null;
                }
            }

            BloodTick(_world, _wolf);
        }

        // удар в конце прыжка: цель сбита с ног
        private static void KnockDown(EntityAlive _target, EntityAlive _wolf)
        {
            _wolf.emodel?.avatarController?.StartAnimationAttack();
            // Only a target that is not already stunned and has an avatar controller is stunned;
            // the wolf's attack animation plays either way.
            if (_target.bodyDamage.CurrentStun == EnumEntityStunType.None && _target.emodel?.avatarController != null)
            {
                _target.emodel.avatarController.BeginStun(EnumEntityStunType.Kneel, EnumBodyPartHit.Torso, global::Utils.EnumHitDirection.Front, false, 0.5f);
                _target.SetStun(EnumEntityStunType.Kneel);
                // Set after SetStun, so the kneel lasts LeapStun seconds.
                _target.bodyDamage.StunDuration = LeapStun;
            }
            Debug.Log("[NecromancerTome] WolfControl: " + _target.EntityName + " сбит с ног");
        }

        private static EntityAlive Target(World _world, EntityPlayerLocal _player, EntityAlive _wolf)
        {
            Transform cam = _player.cameraTransform;
            if (cam == null)
                return null;
            // Adds Origin.position to put the camera position in the same coordinates as entity
            // positions.
            Vector3 eye = cam.position + Origin.position;
            EntityAlive best = null;
            float bestAngle = LeapConeDeg;
            for (int i = 0; i < _world.EntityAlives.Count; i++)
            {
                EntityAlive e = _world.EntityAlives[i];
                if (!SnakeControl.IsFoe(e, _wolf))
                    continue;
                // Range is measured from the wolf while the angle uses the player's camera, so the
                // player aims and the wolf must be within 2 to 10 m.
                float dist = (e.position - _wolf.position).magnitude;
                if (dist > LeapRange || dist < LeapMin)
                    continue;
                float angle = Vector3.Angle(cam.forward, e.getChestPosition() - eye);
                if (angle < bestAngle)
                {
                    bestAngle = angle;
                    best = e;
                }
            }
            return best;
        }

        // голод до крови: враги, раненые до половины, помечаются метками
        private static void BloodTick(World _world, EntityAlive _wolf)
        {
            // Counts down by frame time; reaching zero rescans and rearms the timer for one
            // second.
            _bloodCheck -= Time.deltaTime;
            if (_bloodCheck > 0f)
                return;
            _bloodCheck = 1f;
            for (int i = 0; i < _world.EntityAlives.Count; i++)
            {
                EntityAlive e = _world.EntityAlives[i];
                if (e == null)
                    continue;
                float dist2 = (e.position - _wolf.position).sqrMagnitude;
                // A foe counts as blooded only below BloodHealth of its max health; entities
                // rejected by SnakeControl.IsFoe never count.
                bool bloodedHere = SnakeControl.IsFoe(e, _wolf) && e.Health < e.GetMaxHealth() * BloodHealth;
                if (bloodedHere && dist2 < BloodRange * BloodRange)
                {
                    if (_blood.Add(e.entityId))
                        e.AddNavObject("zombie", null, null);
                }
                else if (_blood.Contains(e.entityId))
                {
                    // Marked entities lose the mark once healed above half, no longer foes, or
                    // beyond BloodDropRange.
                    if (!bloodedHere || dist2 > BloodDropRange * BloodDropRange)
                    {
                        e.RemoveNavObject("zombie");
                        _blood.Remove(e.entityId);
                    }
                }
            }
            // Drops ids whose entity no longer exists in the world, after the loop has handled the
            // living ones.
            _blood.RemoveWhere(id => _world.GetEntity(id) == null);
        }

        public static void Clear()
        {
            // Without a world the set is still emptied, but no nav objects are removed.
            World world = GameManager.Instance?.World;
            if (world != null)
            {
                foreach (int id in _blood)
                    (world.GetEntity(id) as EntityAlive)?.RemoveNavObject("zombie");
            }
            _blood.Clear();
            _bloodCheck = 0f;
            _leapTarget = null;
        }
    }
}
