/*
 * Keeps the list of summoned pets and looks after each one once per second from the Unity update.
 * Register adds entries, while Unregister and world shutdown remove them. OnUnityUpdate walks the
 * list: it drops dead pets along with the owner's ownership record, makes pet and owner colliders
 * ignore each other, and runs Guard for guarding, own-follow or flying pets. It also keeps flying
 * pets' home on the owner, lights eyes, feeds and rescues pets with their own follow task, and
 * teleports the rest back when they stray too far. PetAttackCommand records orders through
 * NoteOrder and looks up owners through FindOwnerOfPet.
 */
using System.Collections.Generic;
using UnityEngine;
namespace NecromancerTome
{
    public static class PetFollowPatch
    {
        /// <summary>
        /// One entry per registration. Nothing stops the same pet being added twice: Unregister and
        /// NoteOrder act on every match, while FindOwnerOfPet returns the first.
        /// </summary>
        public class TrackedPet
        {
            public int OwnerEntityId;
            public int PetEntityId;
            /// <summary>
            /// Class id at registration. OnUnityUpdate ignores an entity with this id whose class
            /// differs, so that entity is neither treated as the pet nor marked dead.
            /// </summary>
            public int PetClassId;
            /// <summary>
            /// Set once the pet entity is found dead. The entry stays until the owner player can be
            /// found, then it is removed together with the ownership record.
            /// </summary>
            public bool PermanentlyRemoved;
            public bool OwnFollowTask;
            /// <summary>
            /// Becomes true once collision ignoring succeeds; until then it is retried every tick.
            /// </summary>
            public bool CollisionIgnored;
            public bool EyesLit;
            public bool WantsLitEyes;
            public int FlyingHomeRadius;
            // охрана: сам нападает на ближайших врагов возле хозяина.
            public bool Guards;
            /// <summary>
            /// Set by Guard when the pet is beyond GuardLeash from its owner, and cleared only once
            /// the pet is back within GuardRange.
            /// </summary>
            public bool Returning;
            /// <summary>
            /// -1 means no order. Guard keeps the ordered target, and clears this id once the pet
            /// holds any other target or none.
            /// </summary>
            public int OrderedTargetId = -1;
        }
        public static readonly List<TrackedPet> TrackedPets = new List<TrackedPet>();
        public const float LeashDistance = 32f;
        /// <summary>
        /// Equals 1024; it is compared with squared distances so no square root is needed.
        /// </summary>
        public const float LeashDistanceSq = LeashDistance * LeashDistance;
        public const float CheckInterval = 1f;
        /// <summary>
        /// Seconds accumulated since the last tick. It is reset to zero rather than reduced, so
        /// time past CheckInterval is dropped; for example, a frame reaching 1.03 s starts the next
        /// second at 0.
        /// </summary>
        public static float timer = 0f;
        public const float GuardRange = 20f;
        /// <summary>
        /// GuardLeash is twice GuardRange: a pet turns back past 40 m and keeps returning until it
        /// is within 20 m, so at 30 m on the way back it still drops targets.
        /// </summary>
        public const float GuardLeash = 40f;
        /// <summary>
        /// Equals 2.5 m squared.
        /// </summary>
        public const float FeedRangeSq = 6.25f;
        /// <summary>
        /// Applied once per tick, so about 5 health per second.
        /// </summary>
        public const int FeedHealthPerSecond = 5;
        // Цель выше питомца больше чем на столько - считается недостижимой.
        public const float UnreachableBelowTarget = 10f;
        public static void Init()
        {
            ModEvents.UnityUpdate.RegisterHandler(OnUnityUpdate);
            ModEvents.WorldShuttingDown.RegisterHandler(OnWorldShuttingDown);
        }
        public static void OnWorldShuttingDown(ref ModEvents.SWorldShuttingDownData _data)
        {
            // Смена мира не чистит TrackedPets сама.
            if (TrackedPets.Count > 0)
                Debug.Log($"[NecromancerTome] PetFollowPatch: world shutting down, forgetting {TrackedPets.Count} tracked pet(s)");
            // Resetting the timer makes the first tick in the next world wait a full
            // CheckInterval.
            TrackedPets.Clear();
            timer = 0f;
        }
        public static void Register(EntityAlive owner, Entity pet, bool ownFollowTask, bool collisionIgnored, bool wantsLitEyes, int flyingHomeRadius, bool guards)
            => TrackedPets.Add(new TrackedPet { OwnerEntityId = owner.entityId, PetEntityId = pet.entityId, PetClassId = pet.entityClass, OwnFollowTask = ownFollowTask, CollisionIgnored = collisionIgnored, WantsLitEyes = wantsLitEyes, FlyingHomeRadius = flyingHomeRadius, Guards = guards });
        /// <summary>
        /// Ignores every owner-pet collider pair, inactive colliders included. Returns true if at
        /// least one pair was set; OnUnityUpdate stores that result in CollisionIgnored.
        /// </summary>
        public static bool TryIgnoreCollisionWithOwner(EntityAlive owner, Entity pet)
        {
            if (owner == null || pet == null) return false;
            Collider[] ownerColliders = owner.GetComponentsInChildren<Collider>(true);
            Collider[] petColliders = pet.GetComponentsInChildren<Collider>(true);
            if (ownerColliders == null || petColliders == null || ownerColliders.Length == 0 || petColliders.Length == 0) return false;
            int count = 0;
            foreach (Collider ownerCollider in ownerColliders)
            {
                if (ownerCollider == null) continue;
                foreach (Collider petCollider in petColliders)
                {
                    if (petCollider == null || petCollider == ownerCollider) continue;
                    Physics.IgnoreCollision(ownerCollider, petCollider, true);
                    count++;
                }
            }
            if (count > 0) Debug.Log($"[NecromancerTome] PetFollowPatch: pet {pet.entityId} passes through owner {owner.entityId} now ({ownerColliders.Length}x{petColliders.Length} collider pairs ignored)");
            return count > 0;
        }
        public static void Unregister(int petEntityId)
        { for (int i = TrackedPets.Count - 1; i >= 0; i--) if (TrackedPets[i].PetEntityId == petEntityId) TrackedPets.RemoveAt(i); }
        // Только пометка приказа - сам приказ выдаёт PetAttackCommand.
        public static void NoteOrder(int petEntityId, int targetEntityId)
        {
            // Updates every entry for this pet; an untracked pet leaves the list untouched.
            for (int i = 0; i < TrackedPets.Count; i++)
                if (TrackedPets[i].PetEntityId == petEntityId)
                {
                    TrackedPets[i].OrderedTargetId = targetEntityId;
                    TrackedPets[i].Returning = false;
                }
        }
        // Ближайший враг в радиусе; null - никого.
        public static EntityAlive NearestFoe(World world, Vector3 center, float range)
        {
            EntityAlive best = null;
            // Starting from range squared means only foes strictly inside the range count; with
            // range 20, a foe at exactly 20 m is skipped.
            float bestMag = range * range;
            for (int i = 0; i < world.EntityAlives.Count; i++)
            {
                EntityAlive e = world.EntityAlives[i];
                if (!SnakeControl.IsFoe(e, null)) continue;
                if (e.IsSleeping) continue; // если не тревожат - не трогаем
                float mag = (e.position - center).sqrMagnitude;
                if (mag < bestMag) { bestMag = mag; best = e; }
            }
            return best;
        }
        // Охрана и возврат к хозяину, раз в секунду.
        public static void Guard(TrackedPet tracked, EntityAlive pet, EntityAlive owner, World world)
        {
            // A dead owner leaves the pet's target and flags untouched.
            if (owner.IsDead()) return;
            float distSq = (pet.position - owner.position).sqrMagnitude;
            EntityAlive current = pet.GetAttackTarget();
            if (tracked.Returning)
            {
                // While returning, any target is dropped each tick until the pet is within
                // GuardRange.
                if (distSq > GuardRange*GuardRange)
                {
                    if (current != null) { pet.SetRevengeTarget(null); pet.SetAttackTarget(null, 0); }
                    return;
                }
                tracked.Returning = false;
                Debug.Log($"[NecromancerTome] PetFollowPatch: pet {pet.entityId} вернулся к хозяину");
            }
            else if (distSq > GuardLeash*GuardLeash)
            {
                // Ушёл далеко от хозяина - цель снимаем, возвращается.
                tracked.Returning = true;
                tracked.OrderedTargetId = -1;
                pet.SetRevengeTarget(null);
                pet.SetAttackTarget(null, 0);
                Debug.Log($"[NecromancerTome] PetFollowPatch: pet {pet.entityId} ушёл на {Mathf.Sqrt(distSq).ToCultureInvariantString("0")} м от хозяина - цель снята, возвращается");
                return;
            }
            // Pets without Guards get only the leash handling above.
            if (!tracked.Guards) return;
            bool haveTarget = current != null && !current.IsDead();
            // Цель, указанную приказом, не трогаем.
            if (haveTarget && current.entityId == tracked.OrderedTargetId) return;
            // Reached only when the pet holds no live ordered target, so the order is forgotten
            // and the pet falls back to guarding.
            tracked.OrderedTargetId = -1;
            if (haveTarget && SnakeControl.IsFoe(current, null))
            {
                // Враг и так рядом с хозяином - пусть добивает.
                if ((current.position - owner.position).sqrMagnitude <= GuardRange*GuardRange) return;
            }
            // Searches around the owner, not the pet. If nothing is found, the current target is
            // kept, whatever it is.
            EntityAlive foe = NearestFoe(world, owner.position, GuardRange);
            if (foe == null || foe == current) return;
            pet.SetRevengeTarget(null);
            // Same duration as PetAttackCommand.OrderTicks.
            pet.SetAttackTarget(foe, 6000);
            Debug.Log($"[NecromancerTome] PetFollowPatch: охрана - pet {pet.entityId} идёт на {foe.entityId} ({foe.EntityClass.entityClassName}), до хозяина {(foe.position - owner.position).magnitude.ToCultureInvariantString("0.0")} м");
        }
        // Застрял - возвращаем к хозяину: либо выпал из мира, либо цель
        // недостижимо выше него.
        public static void RescueFallen(EntityAlive pet, EntityAlive owner)
        {
            if (pet == null || owner == null || pet.world == null) return;
            // A pet below NecroFollowOwnerTask.WorldFloorGuard counts as fallen. Otherwise it
            // counts as stuck if its live target is more than UnreachableBelowTarget higher; for
            // example, a pet at y 40 with a target at y 55 gives 40 < 45.
            bool fell = pet.position.y < NecroFollowOwnerTask.WorldFloorGuard;
            EntityAlive target = pet.GetAttackTarget();
            bool stuck = !fell && target != null && !target.IsDead()
                         && pet.position.y < target.position.y - UnreachableBelowTarget;
            if (!fell && !stuck) return;
            // The stuck flag, motion and move helper are reset before the teleport. The target is
            // dropped only when it was unreachable.
            pet.IsStuck = false;
            pet.motion = Vector3.zero;
            if (pet.moveHelper != null) pet.moveHelper.Stop();
            if (stuck) pet.SetAttackTarget(null, 0);
            // Places the pet at follow slot 0, at NecroFollowOwnerTask.DefaultSlotDistance from
            // the owner.
            pet.SetPosition(NecroFollowOwnerTask.SlotPosition(owner, 0, pet.world, NecroFollowOwnerTask.DefaultSlotDistance), true);
            Debug.Log($"[NecromancerTome] PetFollowPatch: pet {pet.entityId} rescued to owner {owner.entityId} - " +
                      (fell ? $"выпал из мира (высота {pet.position.y.ToCultureInvariantString("0.0")})"
                            : $"цель недостижима, она выше на {(target.position.y - pet.position.y).ToCultureInvariantString("0.0")} м"));
        }
        /// <summary>
        /// Returns the owner of the first matching entry if that owner is an EntityPlayer in the
        /// current world, otherwise null.
        /// </summary>
        public static EntityPlayer FindOwnerOfPet(int petEntityId)
        {
            World world = GameManager.Instance != null ? GameManager.Instance.World : null;
            if (world == null) return null;
            for (int i = 0; i < TrackedPets.Count; i++)
                if (TrackedPets[i].PetEntityId == petEntityId)
                    return world.GetEntity(TrackedPets[i].OwnerEntityId) as EntityPlayer;
            return null;
        }
        public static void FeedOnCorpse(EntityAlive pet)
        {
            EntityAlive target = pet.GetAttackTarget();
            // Feeding only happens on a target that is already dead and within 2.5 m.
            if (target == null || !target.IsDead()) return;
            if ((target.position - pet.position).sqrMagnitude > FeedRangeSq) return;
            int before = pet.Health;
            pet.AddHealth(FeedHealthPerSecond);
            // Logged only when health actually changed.
            if (pet.Health != before)
                Debug.Log($"[NecromancerTome] PetFollowPatch: pet {pet.entityId} fed on corpse {target.entityId}, health {before} -> {pet.Health}");
        }
        public static void OnUnityUpdate(ref ModEvents.SUnityUpdateData _data)
        {
            timer += Time.deltaTime;
            if (timer < CheckInterval) return;
            timer = 0f;
            World world = GameManager.Instance != null ? GameManager.Instance.World : null;
            if (world == null) return;
            // Runs every tick, even when no pets are tracked.
            CorpseLoot.RetryPendingTints(world);
            if (TrackedPets.Count == 0) return;
            // Walks backwards so that RemoveAt inside the loop skips no entries.
            for (int i = TrackedPets.Count - 1; i >= 0; i--)
            {
                TrackedPet tracked = TrackedPets[i];
                if (world.GetEntity(tracked.PetEntityId) is EntityAlive deadPet
                    && deadPet.entityClass == tracked.PetClassId && deadPet.IsDead()) tracked.PermanentlyRemoved = true;
                if (tracked.PermanentlyRemoved)
                {
                    // If the owner is not a player in the world, the entry is kept and retried
                    // next tick. The ownership record is removed only when its class matches too.
                    if (world.GetEntity(tracked.OwnerEntityId) is EntityPlayer ownerPlayer)
                    {
                        if (ownerPlayer.GetOwnedEntity(tracked.PetEntityId)?.ClassId == tracked.PetClassId)
                            ownerPlayer.RemoveOwnedEntity(tracked.PetEntityId);
                        TrackedPets.RemoveAt(i);
                    }
                    continue;
                }
                // A missing pet, or one whose owner no longer lists it, is skipped this tick but
                // stays tracked.
                if (!(world.GetEntity(tracked.PetEntityId) is EntityAlive petEntity) || petEntity.entityClass != tracked.PetClassId) continue;
                if (!(world.GetEntity(tracked.OwnerEntityId) is EntityAlive owner) || !owner.HasOwnedEntity(tracked.PetEntityId)) continue;
                // Swarm pets let go of any target that already carries buffNecroDeviatorCharm.
                if (petEntity.entityClass == Patch_EntityAlive_SetAttackTarget_SwarmRetarget.SwarmOnlyClassId())
                {
                    EntityAlive petTarget = petEntity.GetAttackTarget();
                    if (petTarget != null && petTarget.Buffs != null && petTarget.Buffs.HasBuff("buffNecroDeviatorCharm"))
                    {
                        petEntity.SetAttackTarget(null, 0);
                        Debug.Log($"[NecromancerTome] PetFollowPatch: swarm {petEntity.entityId} dropped already-charmed target {petTarget.entityId}");
                    }
                }
                if (!tracked.CollisionIgnored) tracked.CollisionIgnored = TryIgnoreCollisionWithOwner(owner, petEntity);
                // Possessed pets still get the collision handling above, but skip guarding, home
                // anchoring, eyes, feeding and teleporting.
                if (Possession.IsPossessed(petEntity)) continue;
                if ((tracked.Guards || tracked.OwnFollowTask || tracked.FlyingHomeRadius > 0))
                    Guard(tracked, petEntity, owner, world);
                if (tracked.FlyingHomeRadius > 0)
                {
                    // Во время погони home снимаем, чтобы радиус дома не мешал
                    // долететь до цели; после погони - снова привязываем к хозяину.
                    if (petEntity.GetAttackTarget() != null)
                    {
                        if (petEntity.hasHome())
                        {
                            petEntity.detachHome();
                            Debug.Log($"[NecromancerTome] PetFollowPatch: flying pet {petEntity.entityId} is on a target - home detached for the chase");
                        }
                    }
                    else
                    {
                        if (!petEntity.hasHome()) Debug.Log($"[NecromancerTome] PetFollowPatch: flying pet {petEntity.entityId} finished the chase - home re-anchored to owner {owner.entityId}");
                        // Re-anchored every tick once the chase is over, so the home follows the
                        // owner's current block position.
                        petEntity.setHomeArea(new Vector3i(owner.position), tracked.FlyingHomeRadius);
                    }
                }
                if (tracked.WantsLitEyes && !tracked.EyesLit)
                {
                    // Дамп - до подсветки, чтобы в нём были исходные значения материалов.
                    PetEyeGlow.DumpMaterialsOnce(petEntity, EntityClass.list[petEntity.entityClass]?.entityClassName);
                    tracked.EyesLit = PetEyeGlow.TryLightEyes(petEntity);
                }
                // Pets with their own follow task are fed and rescued here, and never reach the
                // teleport leash below.
                if (tracked.OwnFollowTask)
                {
                    FeedOnCorpse(petEntity);
                    RescueFallen(petEntity, owner);
                    continue;
                }
                // Pets holding a target are not teleported.
                if (petEntity.GetAttackTarget() != null)
                    continue;
                // Swarm pets are left alone while a possession with a zombie is active.
                if (Possession.Active && Possession.Zombie != null && petEntity.entityClass == Patch_EntityAlive_SetAttackTarget_SwarmRetarget.SwarmOnlyClassId())
                    continue;
                if ((petEntity.position - owner.position).sqrMagnitude <= LeashDistanceSq) continue;
                // Places the pet 2 units ahead of the owner along the owner's rotation; facing +z,
                // the pet lands at owner + (0, 0, 2).
                Vector3 standPoint = owner.position + (owner.qrotation * new Vector3(0f, 0f, 2f));
                petEntity.SetPosition(standPoint, true);
                Debug.Log($"[NecromancerTome] PetFollowPatch: teleported pet {petEntity.entityId} back to owner {owner.entityId}");
            }
        }
    }
}
