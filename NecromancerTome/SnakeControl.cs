using System.Collections.Generic;
using UnityEngine;

namespace NecromancerTome
{
    /// <summary>
    /// Дух змеи под управлением: ввод и мышь игрока ведут змею, камера смотрит из-за неё, укус
    /// убивает врага чёрным разрывом. Здесь же - кто свой (necro…) и кто враг.
    /// </summary>
    public static class SnakeControl
    {
        public const float Speed = 3f;
        // ниже 14.5 м/с, которые сервер даёт гостю
        public const float RunSpeed = 7f;
        public const float FallSpeed = 8f;
        // дальше от тела дух теряется
        public const float MaxDistance = 100f;
        public const float BiteRange = 2.5f;
        public const float BiteCone = 30f;
        public const float BiteCooldown = 1f;
        public const float SightRange = 30f;
        public const string SightBuff = "buffNecroSnakeSight";
        public const float CamBack = 3f, CamUp = 1.2f;

        /// <summary>A local snake is being driven (from Begin to End).</summary>
        public static bool Controlling;
        static EntityPlayerLocal _player;
        static EntityAlive _snake;
        // своя позиция змеи: эхо сервера у гостя её не дёргает
        static Vector3 _pos;
        static float _yaw, _pitch, _nextBite, _nextSight;
        static GameObject _rig;
        static readonly HashSet<int> _sighted = new HashSet<int>();

        /// <summary>One of the mod's own creatures: its entity class name starts with "necro".</summary>
        public static bool IsNecroEntity(EntityAlive _e)
        {
            string name = _e?.EntityClass?.entityClassName;
            return name != null && name.StartsWith("necro", System.StringComparison.Ordinal);
        }

        /// <summary>A living hostile the snake and the pets may attack: not self, not a necro creature, not the possessed body.</summary>
        public static bool IsFoe(EntityAlive _e, EntityAlive _self)
        {
            return _e is EntityEnemy && _e != _self && !_e.IsDead() && !IsNecroEntity(_e) && !Possession.IsPossessed(_e);
        }

        public static void Begin(EntityPlayerLocal _p, EntityAlive _s)
        {
            _player = _p;
            _snake = _s;
            _pos = _s.position;
            _yaw = _s.rotation.y;
            _pitch = 0f;
            // как у духа гостя на сервере: позицию ставит управление, не физика
            _s.IsFlyMode.Value = true;
            _s.IsNoCollisionMode.Value = true;
            Controlling = true;
            SnakeVision.On(_p);
            _rig = new GameObject("NecroSnakeCamera");
            Object.DontDestroyOnLoad(_rig);
            _rig.AddComponent<Rig>();
            Debug.Log($"[NecromancerTome] SnakeControl: змея {_s.entityId} под управлением");
        }

        public static void End()
        {
            // зовётся и каждый кадр без мира - без управления ничего не делает
            if (!Controlling) return;
            Controlling = false;
            World world = GameManager.Instance?.World;
            foreach (int id in _sighted) (world?.GetEntity(id) as EntityAlive)?.Buffs?.RemoveBuff(SightBuff);
            _sighted.Clear();
            SnakeVision.Off(_player);
            if (_rig != null) Object.Destroy(_rig);
            _rig = null;
            _snake = null;
            _player = null;
            Debug.Log("[NecromancerTome] SnakeControl: управление снято");
        }

        /// <summary>One frame of control; true means the spirit is lost and the mode must end.</summary>
        public static bool Update(EntityPlayerLocal _p, EntityAlive _s)
        {
            // хост ещё не поставил змею - ждём
            if (!Controlling) return false;
            if (_s == null || _s != _snake || _s.IsDead())
            {
                Debug.Log("[NecromancerTome] SnakeControl: дух змеи погиб");
                return true;
            }
            World world = _p.world;
            float dt = Time.deltaTime;
            PlayerActionsLocal pa = _p.playerInput;
            Vector2 move = Vector2.zero;
            bool run = false, bite = false;
            if (pa != null && (_p.PlayerUI == null || !_p.PlayerUI.windowManager.IsModalWindowOpen()))
            {
                PlayerMoveController pmc = PlayerMoveController.Instance;
                Vector2 sensi = pmc != null ? pmc.mouseLookSensitivity : Vector2.one * 5f;
                int inv = pmc != null && pmc.invertMouse != 0 ? pmc.invertMouse : 1;
                _yaw = Mathf.Repeat(_yaw + Input.GetAxis("Mouse X") * sensi.x, 360f);
                _pitch = Mathf.Clamp(_pitch + Input.GetAxis("Mouse Y") * sensi.y * inv, -60f, 60f);
                move = new Vector2(pa.Move.X, pa.Move.Y);
                run = pa.Run.IsPressed;
                bite = pa.Primary.WasPressed;
            }

            Vector3 dir = Quaternion.Euler(0f, _yaw, 0f) * new Vector3(move.x, 0f, move.y);
            if (dir.sqrMagnitude > 1f) dir.Normalize();
            Vector3 d = dir * (run ? RunSpeed : Speed) * dt;
            // упёрлись - скользим вдоль стены по одной оси
            if (d.sqrMagnitude > 0f && !Step(world, d) && !Step(world, new Vector3(d.x, 0f, 0f)))
                Step(world, new Vector3(0f, 0f, d.z));
            // падение до опоры
            float y = _pos.y - FallSpeed * dt;
            Vector3i below = World.worldToBlockPos(new Vector3(_pos.x, y, _pos.z));
            _pos.y = Solid(world, below) ? Mathf.Max(y, below.y + 1f) : y;

            _s.SetPosition(_pos, true);
            _s.SetRotation(new Vector3(0f, _yaw, 0f));
            _s.motion = Vector3.zero;
            _s.moveDirection = Vector3.zero;
            // Guest: the server moves its spirit from these poses; they also keep the session alive.
            if (SnakeNetwork.Guest)
            {
                SnakeNetwork.SendPose(_pos, _yaw);
            }
            else
            {
                if (bite && Time.time >= _nextBite) Bite(world, _s);
                Sight(world);
            }

            if (_pos.y < 1f || (_pos - _p.position).sqrMagnitude > MaxDistance * MaxDistance)
            {
                Debug.Log($"[NecromancerTome] SnakeControl: дух змеи потерян у {_pos}");
                return true;
            }
            return false;
        }

        // шаг в свободную клетку или на блок выше
        static bool Step(World _world, Vector3 _d)
        {
            Vector3 to = _pos + _d;
            if (!Free(_world, to)) to = new Vector3(to.x, Mathf.Floor(to.y) + 1f, to.z);
            if (!Free(_world, to)) return false;
            _pos = to;
            return true;
        }

        // змее нужны две клетки по высоте в загруженном чанке
        static bool Free(World _world, Vector3 _at)
        {
            Vector3i b = World.worldToBlockPos(_at);
            return _world.GetChunkFromWorldPos(b) != null && !Solid(_world, b) && !Solid(_world, b + Vector3i.up);
        }

        static bool Solid(World _world, Vector3i _b)
        {
            BlockValue bv = _world.GetBlock(_b);
            return !bv.isair && bv.Block.IsCollideMovement;
        }

        // укус по взгляду: ближайший по углу враг у пасти исчезает в чёрном разрыве
        static void Bite(World _world, EntityAlive _s)
        {
            _nextBite = Time.time + BiteCooldown;
            Vector3 look = Quaternion.Euler(-_pitch, _yaw, 0f) * Vector3.forward;
            Vector3 mouth = _pos + Vector3.up * 0.5f;
            EntityAlive best = null;
            float bestAngle = BiteCone;
            foreach (EntityAlive e in _world.EntityAlives)
            {
                if (!IsFoe(e, _s) || (e.position - _pos).sqrMagnitude > BiteRange * BiteRange) continue;
                float angle = Vector3.Angle(look, e.getChestPosition() - mouth);
                if (angle < bestAngle) { bestAngle = angle; best = e; }
            }
            _s.emodel?.avatarController?.StartAnimationAttack();
            if (best == null) return;
            Debug.Log($"[NecromancerTome] SnakeControl: укус {best.EntityName} ({best.entityId})");
            NecroBurst.Pending.Add(best.entityId);
            best.DamageEntity(new DamageSourceEntity(EnumDamageSource.External, EnumDamageTypes.Piercing, _s.entityId), 99999, false);
        }

        // змеиное зрение: враги рядом со змеёй несут бафф, дальние его теряют (раз в секунду)
        static void Sight(World _world)
        {
            if (Time.time < _nextSight) return;
            _nextSight = Time.time + 1f;
            foreach (EntityAlive e in _world.EntityAlives)
            {
                if (IsFoe(e, _snake) && (e.position - _pos).sqrMagnitude < SightRange * SightRange)
                {
                    _sighted.Add(e.entityId);
                    if (e.Buffs != null && !e.Buffs.HasBuff(SightBuff)) e.Buffs.AddBuff(SightBuff);
                }
                else if (_sighted.Remove(e.entityId))
                {
                    e.Buffs?.RemoveBuff(SightBuff);
                }
            }
        }

        /// <summary>NecroBurst hook: a foe burst by the local snake's bite counts as a snake kill.</summary>
        public static void OnBurst(EntityAlive _victim, Transform _fx)
        {
            if (!Controlling || _victim == null || _victim.entityThatKilledMe != _snake) return;
            NecroChallenges.Award(NecroChallenges.SnakeKill);
            Debug.Log($"[NecromancerTome] SnakeControl: {_victim.EntityName} съеден, разрыв {(_fx != null ? "есть" : "без эффекта")}");
        }

        // камера за змеёй, после камеры игрока
        private class Rig : MonoBehaviour
        {
            void LateUpdate()
            {
                Transform cam = _player != null ? _player.cameraTransform : null;
                if (!Controlling || cam == null) return;
                Quaternion rot = Quaternion.Euler(-_pitch, _yaw, 0f);
                cam.SetPositionAndRotation(_pos + Vector3.up * CamUp - rot * Vector3.forward * CamBack - Origin.position, rot);
            }
        }
    }
}
