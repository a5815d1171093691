/*
 * Runs an out-of-body mode: at night and outside a blood moon, the local player spends 95% of max
 * health to spawn an entity of SnakeSpirit class nearby while their body lies ragdolled. Enter
 * (reached from radial command 1) checks the conditions, Spawn creates the entity and BeginLocal
 * applies the cost and sets the flags. OnUnityUpdate then places the entity once, hands per-frame
 * control to SnakeControl, keeps the body down, and exits on morning, blood tide, death, a
 * vanished entity or Reload. Static fields carry this state between frames. On the server, a sweep
 * every two seconds deletes snake entities whose owner is gone.
 */
using HarmonyLib;
using InControl;
using System.Collections.Generic;
using UnityEngine;

namespace NecromancerTome
{
    public static class SnakeMode
    {
        public const string KnifeName = "necroWpnBladeNecroKnife";
        public const string SnakeClassName = "necroSnakeSpirit";
        public const float HealthCost = 0.95f;
        public const float Gap = 1f;
        public const float PlayerRadius = 0.4f;
        public const float RagdollDelay = 0.25f;

        /// <summary>
        /// Set only by BeginLocal and cleared by Exit, death, world shutdown or a missing world;
        /// Enter and the HasRadial patch refuse to act while it is true.
        /// </summary>
        public static bool Active = false;

        private static EntityAlive _localSnake = null;
        /// <summary>
        /// Snake-to-owner map that SweepStraySnakes uses to find orphans; filled by Spawn only
        /// after the entity is confirmed in the world.
        /// </summary>
        private static readonly Dictionary<EntityAlive, EntityPlayer> _owners =
            new Dictionary<EntityAlive, EntityPlayer>();
        private static float _sweepTimer = 0f;
        /// <summary>
        /// Time at which the body drops into ragdoll; 0 means no delayed drop is pending, and
        /// OnUnityUpdate switches to re-ragdolling whenever the body is up.
        /// </summary>
        private static float _ragdollAt = 0f;
        private static bool _placeSnake = false;
        private static Vector3 _snakeDir = Vector3.forward;
        private static bool _waitStandUp = false;
        private static float _standUpDeadline = 0f;
        public const string DayIcon = "ui_game_symbol_clock";
        /// <summary>
        /// When it has a value, IsBloodTide returns it instead of checking world time.
        /// </summary>
        public static bool? ForceTide = null;
        /// <summary>
        /// Starts far in the past so the first hint is shown at once.
        /// </summary>
        private static float _bloodTideHintAt = -100f;
        public const float BloodTideHintPeriod = 2f;
        public const int GripThreadIdx = 3;

        public static void Init()
        {
            ModEvents.UnityUpdate.RegisterHandler(OnUnityUpdate);
            ModEvents.WorldShuttingDown.RegisterHandler(OnWorldShuttingDown);
            SnakeCrosshair.Create();
            NecroBurst.OnBurst += SnakeControl.OnBurst;
        }

        public static bool IsNight()
        {
            World world = GameManager.Instance?.World;
            return world != null && world.IsDark();
        }

        public static bool IsBloodTide()
        {
            if (ForceTide.HasValue) return ForceTide.Value;
            World world = GameManager.Instance?.World;
            return world != null &&
                GameUtils.IsBloodMoonTime(world.worldTime,
                    (world.DuskHour, world.DawnHour),
                    GameStats.GetInt(EnumGameStats.BloodMoonDay));
        }

        public static void BloodTideHint(EntityPlayerLocal _player)
        {
            // Throttle: with the 2 s period, a hint at t=10 blocks further hints until t=12.
            if (_player == null || Time.time - _bloodTideHintAt < BloodTideHintPeriod) return;
            _bloodTideHintAt = Time.time;
            GameManager.ShowTooltip(_player, Localization.Get("necroBloodTide"), false, false, 0f);
        }

        public static bool IsKnife(ItemClass _item)
        {
            return _item != null && _item.Name == KnifeName;
        }

        public static void Enter(EntityPlayerLocal _player)
        {
            // Only one mode may run at a time, and a dead, missing or mounted player cannot leave
            // the body.
            if (Active || MindPalace.Active) return;
            if (_player == null || _player.IsDead() || _player.AttachedToEntity != null) return;

            if (!IsNight())
            {
                Debug.Log("[NecromancerTome] SnakeMode: днём дух змеи недоступен");
                return;
            }

            if (IsBloodTide())
            {
                BloodTideHint(_player);
                Debug.Log("[NecromancerTome] SnakeMode: кровавый прилив - дух не покидает тело");
                return;
            }

            World world = _player.world;
            // When MpGate.Blocked is true, the snake is not spawned here; the request goes through
            // SnakeNetwork instead.
            if (MpGate.Blocked(world))
            {
                SnakeNetwork.Request(_player);
                return;
            }

            EntityAlive snake = Spawn(world, _player, out _snakeDir);
            if (snake != null) BeginLocal(_player, snake);
        }

        internal static EntityAlive Spawn(World world, EntityPlayer owner, out Vector3 direction)
        {
            direction = Vector3.forward;
            int classId = EntityClass.GetId(SnakeClassName);
            if (classId == -1)
            {
                Debug.LogWarning($"[NecromancerTome] SnakeMode: класс '{SnakeClassName}' не найден");
                return null;
            }
            Vector3 pos = FindFreeSpot(world, owner, out direction);
            float yaw = Quaternion.LookRotation(direction).eulerAngles.y;
            EntityAlive snake = EntityFactory.CreateEntity(classId, pos, new Vector3(0f, yaw, 0f)) as EntityAlive;
            if (snake == null)
            {
                return null;
            }

            world.SpawnEntityInWorld(snake);
            // The spawn counts only if the world now returns this same instance for its id;
            // otherwise null is returned and no owner is registered.
            if (world.GetEntity(snake.entityId) != snake)
            {
                return null;
            }
            _owners.Add(snake, owner);
            return snake;
        }

        // Локальная часть входа - общая для кинжала и для стороны гостя
        internal static bool BeginLocal(EntityPlayerLocal _player, EntityAlive snake)
        {
            // The guest side did not run Spawn, so the direction is rebuilt from the snake's yaw
            // and the snake is placed immediately. A failed placement aborts before any health is
            // taken.
            if (SnakeNetwork.Guest)
            {
                _snakeDir = Quaternion.Euler(0f, snake.rotation.y, 0f) * Vector3.forward;
                if (!PlaceSnake(_player, snake))
                {
                    return false;
                }
            }
            _localSnake = snake;

            // 95% макс. здоровья, но здоровье не ниже 1
            int cost = Mathf.CeilToInt(_player.GetMaxHealth() * HealthCost);
            _player.Health = Mathf.Max(1, _player.Health - cost);

            // On the host, placement waits for OnUnityUpdate, because PlaceSnake fails until the
            // model has renderers.
            _placeSnake = !SnakeNetwork.Guest;
            _player.SetFirstPersonView(false, true);
            _ragdollAt = Time.time + RagdollDelay;
            _waitStandUp = false;
            Active = true;
            if (SnakeNetwork.Guest) SnakeControl.Begin(_player, snake);
            Debug.Log(
                $"[NecromancerTome] SnakeMode: вход, здоровье {_player.Health}, змея {snake.entityId}");
            return true;
        }

        // Ближайшая клетка перед игроком, куда влезает змея (два блока).
        private static Vector3 FindFreeSpot(World _world, EntityPlayer _player, out Vector3 _dir)
        {
            float yaw = _player.rotation.y;
            Vector3 origin = _player.position;
            for (int i = 0; i < 8; i++)
            {
                // Sweeps directions outward from straight ahead: i=0..7 gives offsets 0, +1, -1,
                // +2, -2, +3, -3, +4, i.e. 0°, ±45°, ±90°, ±135° and finally 180°.
                int nearness = (i + 1) / 2 * (i % 2 == 0 ? -1 : 1);
                Vector3 forward = Quaternion.Euler(0f, yaw + nearness * 45f, 0f) * Vector3.forward;
                // Tries 1.5, 2.5 and 3.5 m along each direction; the midpoint toward the player
                // must also be free, so the path is not blocked by a wall.
                for (float dist = 1.5f; dist <= 3.5f; dist += 1f)
                {
                    Vector3 pos = origin + forward * dist;
                    if (IsFree(_world, pos) && IsFree(_world, (origin + pos) * 0.5f))
                    {
                        _dir = forward;
                        return pos;
                    }
                }
            }
            // No free spot found: fall back to 1.5 m straight ahead without checking.
            _dir = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
            return origin + _dir * 1.5f;
        }

        private static bool IsFree(World _world, Vector3 _pos)
        {
            Vector3i bot = World.worldToBlockPos(_pos);
            // A position is free when neither the block it is in nor the one above blocks
            // movement.
            return !_world.GetBlock(bot).Block.IsCollideMovement &&
                !_world.GetBlock(bot + Vector3i.up).Block.IsCollideMovement;
        }

        // Сдвигает змею по направлению так, чтобы между её моделью и игроком остался зазор Gap
        private static bool PlaceSnake(EntityPlayerLocal _player, EntityAlive _snake)
        {
            Transform model = _snake.emodel != null ? _snake.emodel.GetModelTransform() : null;
            Renderer[] renderers = model != null ? model.GetComponentsInChildren<Renderer>() : null;
            if (renderers == null || renderers.Length == 0)
            {
                return false;
            }
            Bounds bounds = renderers[0].bounds;
            for (int i = 1; i < renderers.Length; i++) bounds.Encapsulate(renderers[i].bounds);

            // The player position is shifted by Origin.position so it can be compared with the
            // renderer bounds.
            Vector3 fromPlayer = _player.position - Origin.position;
            Vector3 edge = bounds.ClosestPoint(new Vector3(fromPlayer.x, bounds.center.y, fromPlayer.z));
            // Horizontal distance from the player to the nearest edge of the model, minus the
            // player's radius. Example: edge 0.8 m away gives gap 0.4, so the snake moves 0.6 m
            // forward; edge 2 m away gives 1.6, so it moves 0.6 m back.
            float gap = new Vector2(edge.x - fromPlayer.x, edge.z - fromPlayer.z).magnitude - PlayerRadius;
            Vector3 pos = _snake.position + _snakeDir * (Gap - gap);
            // The move is skipped when the target is blocked, yet the method still returns true,
            // so placement is not retried.
            if (IsFree(GameManager.Instance.World, pos)) _snake.SetPosition(pos, true);
            Debug.Log($"[NecromancerTome] SnakeMode: змея {bounds.size:F2}, зазор был {gap:F2} м, сдвиг {(Gap - gap):F2} м");
            return true;
        }

        public static void Exit(EntityPlayerLocal _player)
        {
            // The snake is removed while Active is still set.
            RemoveSnake();
            Active = false;
            if (_player == null || _player.IsDead()) return;

            // Тело встаёт из рэгдолла отдельным проходом (_waitStandUp в OnUnityUpdate)
            _ragdollAt = 0f;
            // Any pending delayed drop is cancelled above, and the ragdoll timer is set to its
            // duration.
            _player.emodel.ragdollTime = _player.emodel.ragdollDuration;
            _waitStandUp = true;
            // The stand-up wait gives up after 5 s, and first-person view is then restored
            // regardless.
            _standUpDeadline = Time.time + 5f;
            Debug.Log("[NecromancerTome] SnakeMode: выход");
        }

        public static EntityAlive Snake(World _world)
        {
            // Returns null when the world no longer maps the stored id to this same instance.
            if (_localSnake == null || _world?.GetEntity(_localSnake.entityId) != _localSnake) return null;
            return _localSnake;
        }

        private static void RemoveSnake()
        {
            SnakeControl.End();
            World world = GameManager.Instance.World;
            // Resolved before _localSnake is cleared, since Snake reads that field.
            EntityAlive snake = Snake(world);
            if (_localSnake != null) _owners.Remove(_localSnake);
            _localSnake = null;
            // A guest leaves through SnakeNetwork rather than removing the entity itself.
            if (SnakeNetwork.Guest)
            {
                SnakeNetwork.Leave();
                return;
            }
            if (snake != null) world.RemoveEntity(snake.entityId, EnumRemoveEntityReason.Unloaded);
        }

        internal static void Forget(EntityAlive snake) { _owners.Remove(snake); }
        internal static bool HasOwner(EntityAlive snake) { return _owners.ContainsKey(snake); }

        private static void OnWorldShuttingDown(ref ModEvents.SWorldShuttingDownData _data)
        {
            SnakeNetwork.Reset();
            if (Active) SnakeControl.End();
            Active = false;
            _localSnake = null;
            _owners.Clear();
            _waitStandUp = false;
            _sweepTimer = 0f;
        }

        private static void OnUnityUpdate(ref ModEvents.SUnityUpdateData _data)
        {
            World world = GameManager.Instance?.World;
            // No world means no game: all state is dropped so that nothing carries into the next
            // world.
            if (world == null)
            {
                Active = false;
                _localSnake = null;
                _owners.Clear();
                SnakeNetwork.Reset();
                SnakeControl.End();
                return;
            }
            EntityPlayerLocal player = world.GetPrimaryPlayer();
            SnakeNetwork.Tick(world, player);
            SweepStraySnakes(world);

            if (!Active)
            {
                // Restores first-person view once the body stops ragdolling or the 5 s deadline
                // from Exit passes.
                if (_waitStandUp && player != null &&
                    (!player.emodel.IsRagdollActive || Time.time > _standUpDeadline))
                {
                    _waitStandUp = false;
                    player.SetFirstPersonView(true, true);
                }
                return;
            }

            // Exit(null) removes the snake and clears Active, then returns before the stand-up
            // step.
            if (player == null) { Exit(null); return; }

            if (player.IsDead())
            {
                // On death the snake is removed without scheduling a stand-up.
                RemoveSnake();
                Active = false;
                Debug.Log("[NecromancerTome] SnakeMode: тело убито, режим снят");
                return;
            }

            EntityAlive snake = Snake(world);
            if (snake == null) { Exit(player); return; }
            // Snake health is refilled every frame.
            snake.Health = snake.GetMaxHealth();

            if (!IsNight())
            {
                Debug.Log("[NecromancerTome] SnakeMode: наступило утро - обратно в тело");
                Exit(player);
                return;
            }

            if (IsBloodTide())
            {
                BloodTideHint(player);
                Debug.Log("[NecromancerTome] SnakeMode: кровавый прилив - дух выброшен в тело");
                Exit(player);
                return;
            }

            // One-time host placement; while PlaceSnake fails for lack of renderers, it is retried
            // each frame and SnakeControl is not started.
            if (_placeSnake && PlaceSnake(player, snake))
            {
                _placeSnake = false;
                SnakeControl.Begin(player, snake);
            }

            // A true result from SnakeControl.Update ends the mode.
            if (SnakeControl.Update(player, snake)) { Exit(player); return; }

            if (_ragdollAt > 0f)
            {
                if (Time.time >= _ragdollAt)
                {
                    _ragdollAt = 0f;
                    // Drops the body after the RagdollDelay of 0.25 s; 999999 is the stun duration
                    // passed to DoRagdoll.
                    player.emodel.DoRagdoll(EModelBase.RagdollMode.Default, 999999f, EnumBodyPartHit.None,
                        Vector3.zero, Vector3.zero, false);
                    Debug.Log($"[NecromancerTome] SnakeMode: тело упало, рэгдолл {player.emodel.IsRagdollActive}");
                }
            }
            else if (!player.emodel.IsRagdollActive)
            {
                // After the first drop, the body is knocked down again whenever it gets up.
                player.emodel.DoRagdoll(EModelBase.RagdollMode.Default, 999999f, EnumBodyPartHit.None,
                    Vector3.zero, Vector3.zero, false);
            }

            PlayerActionsLocal input = player.playerInput;
            // Reload ends the mode, but only after the initial drop has happened and while the
            // body is ragdolled.
            if (_ragdollAt <= 0f && player.emodel.IsRagdollActive && input != null &&
                (input.Reload.WasPressed || input.PermanentActions.Reload.WasPressed))
            {
                Exit(player);
            }
        }

        // Змеи без живого владельца убираются сервером
        private static void SweepStraySnakes(World _world)
        {
            // Accumulates frame time so the sweep runs about every 2 s, and only on the server.
            _sweepTimer += Time.deltaTime;
            if (_sweepTimer < 2f) return;
            _sweepTimer = 0f;
            if (!ConnectionManager.Instance.IsServer) return;

            int classId = EntityClass.FromString(SnakeClassName);
            // Iterates from the end, so entries removed during the loop do not shift the ones
            // still to be visited.
            for (int i = _world.Entities.list.Count - 1; i >= 0; i--)
            {
                Entity entity = _world.Entities.list[i];
                // While the mode is inactive, the snake-sight buff is stripped from every living
                // entity, whatever its class.
                if (!Active && entity is EntityAlive stale && stale.Buffs != null &&
                    stale.Buffs.HasBuff("buffNecroSnakeSight"))
                    stale.Buffs.RemoveBuff("buffNecroSnakeSight");

                if (!(entity is EntityAlive snake) || entity.entityClass != classId)
                    continue;
                // A snake is deleted when it has no owner entry, the owner is null, the world
                // holds another instance under the owner's id, or the owner is dead.
                if (!_owners.TryGetValue(snake, out EntityPlayer owner) ||
                    owner == null ||
                    _world.GetEntity(owner.entityId) != owner ||
                    owner.IsDead())
                {
                    _owners.Remove(snake);
                    _world.RemoveEntity(entity.entityId, EnumRemoveEntityReason.Unloaded);
                }
            }
        }

        public static void OnRadialCommand(XUiC_Radial _sender, int _commandIndex, XUiC_Radial.RadialContextAbs _context)
        {
            EntityPlayerLocal player = _sender.xui.playerUI.entityPlayer;
            // Command 3 converts the held knife to the thread variant. Command 0 converts back
            // only when the thread knife is held; otherwise it does nothing here. Commands 1 and 2
            // start this mode or MindPalace.
            if (_commandIndex == GripThreadIdx)
            {
                CinerariumThreads.Convert(player, "necroWpnBladeNecroKnifeThread");
                return;
            }

            if (_commandIndex == 0 && CinerariumThreads.IsThreadKnife(
                    player?.inventory?.holdingItem))
            {
                CinerariumThreads.Convert(player, KnifeName);
                return;
            }

            if (_commandIndex == 1)
            {
                Enter(_sender.xui.playerUI.entityPlayer);
            }
            else if (_commandIndex == 2)
            {
                MindPalace.Enter(_sender.xui.playerUI.entityPlayer);
            }
        }
    }
}
