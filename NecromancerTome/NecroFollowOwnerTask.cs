using UnityEngine;

namespace NecromancerTome
{
    // Formation around the owner: pets keep to a ring of slots two meters away.
    // Stuck handling is three levels deep:
    // 1. Walking around an obstacle via pathfinding.
    // 2. If no progress accumulates, walk to the next point in the ring - the spot has an
    //    obstacle, but maybe not on the way of another one.
    // 3. Exhausted the ring - phase through (clip) toward the slot without collision,
    //    so stepping out of a bunker always works.
    // On top of that - a hard safety line: if the pet has fallen near the bottom of the world,
    // badly below the player or too far from the owner, it snaps back to the ring right away,
    // skipping the ring and the phasing. Failsafe for the whole thing derailing.
    public class NecroFollowOwnerTask : EAIBase
    {
        // Distance from the owner to the pet's slot.
        public const float DefaultSlotDistance = 2f;   // m from owner
        /// <summary>
        /// Squared distance: 1.2 m squared is 1.44, compared against sqrMagnitude to avoid a square
        /// root.
        /// </summary>
        public const float ArrivedDistSq = 1.44f;      // 1.2 m
        /// <summary>
        /// Measured by adding executeDelay per update, so at 0.1 s per update this is about 30
        /// updates without getting closer.
        /// </summary>
        public const float NoProgressSeconds = 3f;     // without getting closer - to next slot
        public const float PhaseSpeed = 3.5f;          // m/s of clipping toward the slot
        public const float PhaseTimeout = 4f;
        /// <summary>
        /// Compared as a square too: 32 times 32 is 1024 square meters.
        /// </summary>
        public const float LeashDistance = 32f;        // pet farther from owner - snap to it
        public const float MaxDropBelowOwner = 6f;     // pet below the owner by this much - snap
        /// <summary>
        /// An absolute world height, not relative to the owner.
        /// </summary>
        public const float WorldFloorGuard = 5f;       // pet below this height - also a snap

        // Angles (relative to the owner's facing) in order of obstacle-avoidance attempts
        public static readonly float[] SlotAngles = { 135f, 112f, 158f, 90f, 180f };

        public float SlotDistance = DefaultSlotDistance;
        public int OwnerEntityId = -1;

        public Vector3 seekPos;
        public int slotIndex;
        public float noProgressTime;
        public float lastDistSq;
        public bool phasing;
        public float phaseTime;
        public int pathRecalculateTicks;

        public override void Init(EntityAlive _theEntity)
        {
            base.Init(_theEntity);
            // Mutex bits keep this task from running alongside other tasks that claim the same
            // bits.
            MutexBits = 3;
            // Also the time step used for the no-progress and phase timers, so changing it changes
            // their real durations.
            executeDelay = 0.1f;
        }

        // Owner is resolved by entity id on every call.
        public EntityAlive Owner()
        {
            if (OwnerEntityId < 0 || theEntity == null || theEntity.world == null)
            {
                return null;
            }
            return theEntity.world.GetEntity(OwnerEntityId) as EntityAlive;
        }

        public Vector3 SlotPosition(EntityAlive _owner, int _slot)
        {
            return SlotPosition(_owner, _slot, theEntity.world, SlotDistance);
        }

        public static Vector3 SlotPosition(EntityAlive _owner, int _slot, World _world, float _slotDistance = DefaultSlotDistance)
        {
            // The modulo keeps any slot index inside the angle table.
            float angle = SlotAngles[_slot % SlotAngles.Length];
            // The angle is turned by the owner's rotation, so slots follow his facing; 135 degrees
            // puts slot 0 behind and to one side.
            Vector3 direction = _owner.qrotation * (Quaternion.Euler(0f, angle, 0f) * Vector3.forward);
            Vector3 pos = _owner.position + direction * _slotDistance;
            // Drops the point onto supporting ground so the pet does not aim at a spot in the air.
            return _world.FindSupportingBlockPos(pos);
        }

        public override bool CanExecute()
        {
            // A pet with an attack target is left to the combat tasks.
            if (theEntity.GetAttackTarget() != null)
            {
                return false;
            }
            if (theEntity.IsDead() || theEntity.IsSleeping)
            {
                return false;
            }
            EntityAlive owner = Owner();
            if (owner == null)
            {
                return false;
            }
            seekPos = SlotPosition(owner, slotIndex);
            // Runs only while the pet is farther than 1.2 m from its slot.
            return (seekPos - theEntity.position).sqrMagnitude > ArrivedDistSq;
        }

        public override void Start()
        {
            noProgressTime = 0f;
            // MaxValue makes the first distance sample always count as progress.
            lastDistSq = float.MaxValue;
            phasing = false;
            phaseTime = 0f;
            pathRecalculateTicks = 0;
        }

        public override bool Continue()
        {
            if (theEntity.GetAttackTarget() != null)
            {
                return false;
            }
            EntityAlive owner = Owner();
            if (owner == null)
            {
                return false; // owner left the world
            }
            seekPos = SlotPosition(owner, slotIndex);
            return (seekPos - theEntity.position).sqrMagnitude > ArrivedDistSq;
        }

        public override void Update()
        {
            EntityAlive owner = Owner();
            if (owner == null)
            {
                return;
            }

            // Safety line first: a pet near the bottom of the world or far below the
            // owner means something went very wrong. Snap it back to the ring.
            if (theEntity.position.y < WorldFloorGuard || theEntity.position.y < owner.position.y - MaxDropBelowOwner)
            {
                SnapToOwner(owner, $"падение (высота {theEntity.position.y.ToCultureInvariantString("0.0")})");
                return;
            }

            // Looks at the owner's upper body rather than his feet.
            Vector3 pos = owner.position;
            pos.y += 0.8f;
            theEntity.SetLookPosition(pos);

            if (phasing)
            {
                UpdatePhase();
                return;
            }

            float distSq = (seekPos - theEntity.position).sqrMagnitude;
            // Leash distance is measured to the owner, not to the slot.
            bool leashBroken = (owner.position - theEntity.position).sqrMagnitude > LeashDistance * LeashDistance;

            // The 0.05 margin keeps tiny jitter from counting as progress.
            if (distSq < lastDistSq - 0.05f)
            {
                noProgressTime = 0f;
            }
            else
            {
                noProgressTime += executeDelay;
            }
            // Stored every update, so progress is judged against the previous update only.
            lastDistSq = distSq;

            if (leashBroken)
            {
                SnapToOwner(owner, $"хозяин дальше {LeashDistance} м");
                return;
            }
            if (noProgressTime >= NoProgressSeconds)
            {
                noProgressTime = 0f;
                lastDistSq = float.MaxValue;
                // The ring is exhausted only after the last angle; the index resets so the next
                // try starts again from slot 0.
                if (slotIndex >= SlotAngles.Length - 1)
                {
                    slotIndex = 0;
                    BeginPhase(); // gave up on the ring - through
                    return;
                }
                slotIndex++;
                seekPos = SlotPosition(owner, slotIndex);
                pathRecalculateTicks = 0;
            }

            if (theEntity.navigator.getPath() != null)
            {
                theEntity.moveHelper.CalcIfUnreachablePos();
            }
            // Counts down once per update; at zero or below a new path is requested.
            if (--pathRecalculateTicks <= 0)
            {
                UpdatePath();
            }
        }

        public void UpdatePath()
        {
            // While a path for this entity is still being computed, the counter stays at zero or
            // below and the request is retried next update.
            if (GamePath.PathFinderThread.Instance.IsCalculatingPath(theEntity.entityId))
            {
                return;
            }
            // Next recalculation - in about a second, with jitter, so that a swarm of pets
            // doesn't recalculate on the same tick.
            pathRecalculateTicks = 8 + GetRandom(6);
            theEntity.FindPath(seekPos, theEntity.GetMoveSpeedAggro(), false, this);
        }

        public void BeginPhase()
        {
            phasing = true;
            phaseTime = 0f;
            theEntity.moveHelper.Stop();
            theEntity.IsStuck = true; // drops collision with geometry out in EntityAlive.updatePhysics
        }

        public void EndPhase()
        {
            phasing = false;
            phaseTime = 0f;
            theEntity.IsStuck = false;
            // Don't wait for the falling loop to find the floor - put it on the supporting ground right away
            theEntity.SetPosition(theEntity.world.FindSupportingBlockPos(theEntity.position));
            // Reset progress tracking so the walk after phasing starts fresh instead of counting
            // old stalls.
            lastDistSq = float.MaxValue;
            noProgressTime = 0f;
            pathRecalculateTicks = 0;
        }

        public void UpdatePhase()
        {
            phaseTime += executeDelay;
            // Clearing motion stops physics from adding its own movement while the pet is placed
            // step by step.
            theEntity.motion = Vector3.zero;
            // At 3.5 m/s and 0.1 s per update the pet moves at most 0.35 m per update.
            Vector3 target = Vector3.MoveTowards(theEntity.position, seekPos, PhaseSpeed * executeDelay);
            if (target.y < seekPos.y)
            {
                target.y = seekPos.y; // don't dive below the support level
            }
            theEntity.SetPosition(target);
            // Ends when the slot is reached or after 4 s, whichever comes first.
            if (phaseTime >= PhaseTimeout || (target - seekPos).sqrMagnitude <= ArrivedDistSq)
            {
                EndPhase();
            }
        }

        // Tears the pet out of a failed position and returns it to the ring around the owner:
        // it is moved to slot 0, and owner-follow steers from there. Collision stays enabled -
        // otherwise a teleport at the side of a hill would put the pet inside the rock.
        public void SnapToOwner(EntityAlive _owner, string _why)
        {
            // Drops phasing without EndPhase, since the pet is placed on the ring right below
            // anyway.
            if (phasing)
            {
                phasing = false;
                phaseTime = 0f;
            }
            theEntity.IsStuck = false;
            theEntity.motion = Vector3.zero;
            theEntity.moveHelper.Stop();
            slotIndex = 0;
            lastDistSq = float.MaxValue;
            noProgressTime = 0f;
            pathRecalculateTicks = 0;
            // Slot 0 is on the ring around the owner (135 degrees from his facing, SlotDistance away).
            Vector3 target = SlotPosition(_owner, 0);
            // Slot 0 is used regardless of the slot the pet was trying, so snapped pets always
            // land in the same place.
            theEntity.SetPosition(target, true);
            Debug.Log($"[NecromancerTome] NecroFollowOwnerTask: pet {theEntity.entityId} snapped back to owner {_owner.entityId} - {_why}");
        }

        public override void Reset()
        {
            // Leaving the task mid-phase must restore collision and put the pet on the ground.
            if (phasing)
            {
                EndPhase();
            }
            theEntity.IsStuck = false;
            theEntity.moveHelper.Stop();
            // A zero look position clears the look-at target set in Update.
            theEntity.SetLookPosition(Vector3.zero);
        }

        public override string ToString()
        {
            return string.Format("{0}, slot{1}{2} dist{3}", base.ToString(), slotIndex, (phasing ? " PHASING" : ""),
                (theEntity.position - seekPos).magnitude.ToCultureInvariantString());
        }
    }
}
