/*
 * Runs a free-roaming spirit for the local player while the body stays put. Begin stores the start
 * point and view. Update turns mouse and movement input into capsule-checked motion and gravity
 * each frame. PlaceCamera puts the camera at the spirit's eyes and sets HasFocus when a
 * BlockNecroMemoryBook is in view. All of these share static state (_feet, _yaw, _pitch, _vy,
 * _grounded, _camY), which Begin resets and Update ignores while Controlling is false. Positions
 * are kept in world coordinates, and Origin.position is subtracted before each physics query and
 * added back to each hit.
 */
using UnityEngine;
using InControl;

namespace NecromancerTome
{
    /// <summary>
    /// Одержимость книгой: тело игрока стоит, а дух бродит свободно - его капсула
    /// сталкивается с коллайдерами мира, камера ставится в глаза духа. Во взгляде книга -
    /// её можно открыть. На время одержимости включаются эффекты сна.
    /// </summary>
    public static class MindControl
    {
        public const float EyeHeight = 1.6f;
        public const float Radius = 0.3f;
        public const float Height = 1.75f;
        public const float WalkSpeed = 2.2f;
        public const float RunSpeed = 3.6f;
        public const float Gravity = 20f;
        public const float JumpSpeed = 6f;    // ~1м
        /// <summary>
        /// TryMove climbs in quarters of this value: 0.15, 0.3, 0.45 and 0.6 m.
        /// </summary>
        public const float StepUp = 0.6f;
        public const float ReachDistance = 3f;

        public static bool Controlling;
        static Vector3 _feet;       // мировая позиция ног
        /// <summary>
        /// Used for fall recovery: dropping more than 3 m below this point sends the spirit back
        /// here.
        /// </summary>
        static Vector3 _spawn;      // точка одержимости - в пропасть падать не дадим
        static float _yaw, _pitch;
        static float _vy;           // вертикальная скорость
        static float _camY;         // сглаженная высота ног для камеры
        public const float CamSmooth = 18f;   // скорость сглаживания, 1/с
        static bool _grounded;
        /// <summary>
        /// Written by each PlaceCamera call, and read by Update to allow opening the book and by
        /// MindHud to draw the prompt.
        /// </summary>
        public static bool HasFocus;   // во взгляде книга
        static EntityPlayerLocal _player;

        public static Vector3 FeetPos => _feet;

        /// <summary>одержимость: дух встаёт в точку _at с поворотом _atYaw.</summary>
        public static void Begin(EntityPlayerLocal _p, Vector3 _at, float _atYaw)
        {
            _player = _p;
            _feet = _at;
            _spawn = _at;
            // Starting _camY at the feet keeps PlaceCamera from smoothing the camera in from a
            // height left over from an earlier possession.
            _camY = _at.y;
            _yaw = _atYaw;
            _pitch = 0f;
            _vy = 0f;
            _grounded = false;
            HasFocus = false;
            Controlling = true;
            // дух не стреляет и не лезет в инвентарь
            _p.PlayerUI?.windowManager.Close("toolbelt");
            Dream(_p, true);
            Debug.Log($"[NecromancerTome] MindControl: дух в чертогах, {_at}");
        }

        public static void End(EntityPlayerLocal _p)
        {
            // End can be called repeatedly; once Controlling is false it returns without touching
            // the screen effects.
            if (!Controlling) return;
            Controlling = false;
            HasFocus = false;
            // When no player is passed in, the effects are cleared on the player stored by Begin.
            Dream(_p ?? _player, false);
            _player = null;
        }

        /// <summary>сила эффектов сна: жар, размытие, опьянение</summary>
        public static float Hot = 0.45f, Blur = 0.25f, Drunk = 0.15f;

        public static void Dream(EntityPlayerLocal _p, bool _on)
        {
            // Without a screen effect manager nothing is applied. The third argument is 2 when
            // turning on and 0.5 when turning off.
            if (_p?.ScreenEffectManager == null) return;
            _p.ScreenEffectManager.SetScreenEffect("Hot", _on ? Hot : 0f, _on ? 2f : 0.5f);
            _p.ScreenEffectManager.SetScreenEffect("Blur", _on ? Blur : 0f, _on ? 2f : 0.5f);
            _p.ScreenEffectManager.SetScreenEffect("Drunk", _on ? Drunk : 0f, _on ? 2f : 0.5f);
        }

        // слои, о которые упирается капсула духа
        const int _mask = 1073807360;
        // слой пола для лучей вниз
        const int _floorMask = 65536;

        // капсула как коллайдер игрока: низ чуть выше щиколоток, верх под лоб
        static bool Blocked(Vector3 _p)
        {
            // The bottom sphere's centre sits Radius + 0.05 above the feet, so the capsule starts
            // 0.05 m above them and its top reaches Height (1.75 m). Because of that gap, flat
            // floor under the feet does not count as blocking.
            Vector3 bottom = _p + Vector3.up * (Radius + 0.05f) - Origin.position;
            Vector3 top = _p + Vector3.up * (Height - Radius) - Origin.position;
            return Physics.CheckCapsule(bottom, top, Radius, _mask, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// Throttles LogBlocker to one message every 2 seconds of game time.
        /// </summary>
        static float _blockLogAt;

        static void LogBlocker(Vector3 _p)
        {
            if (Time.time < _blockLogAt) return;
            _blockLogAt = Time.time + 2f;
            Vector3 bottom = _p + Vector3.up * (Radius + 0.05f) - Origin.position;
            Vector3 top = _p + Vector3.up * (Height - Radius) - Origin.position;
            System.Collections.Generic.List<string> msg = new System.Collections.Generic.List<string>();
            foreach (Collider c in Physics.OverlapCapsule(bottom, top, Radius, _mask, QueryTriggerInteraction.Ignore))
            {
                Transform root = c.transform.root;
                msg.Add($"{c.name}@{(root != null ? root.name : "?")} {c.bounds.min.y:0.00}..{c.bounds.max.y:0.00}");
            }
            Debug.Log($"[NecromancerTome] MindControl: упёрся у {_p} (ноги {_p.y - Origin.position.y:0.00}): {string.Join(", ", msg)}");
        }

        // упёрлись - на земле пробуем шагнуть на уступ не выше StepUp
        static bool TryMove(Vector3 _d)
        {
            // Tries the straight move first. If that is blocked and the spirit is grounded, it
            // raises the target by each quarter step and takes the first height that clears. It
            // then casts down from 0.05 above that point over up + 0.05 to snap the feet onto the
            // ledge surface, so a ledge 0.2 m high, first cleared at 0.3, lands at 0.2.
            Vector3 to = _feet + _d;
            if (!Blocked(to)) { _feet = to; return true; }
            if (_grounded)
                for (float up = StepUp / 4f; up <= StepUp + 0.001f; up += StepUp / 4f)
                    if (!Blocked(to + Vector3.up * up)) { Vector3 stepped = to + Vector3.up * up;
                        if (Physics.Raycast(stepped + Vector3.up * 0.05f - Origin.position, Vector3.down, out RaycastHit h, up + 0.05f, _floorMask, QueryTriggerInteraction.Ignore))
                            stepped.y = h.point.y + Origin.position.y;
                        _feet = stepped; return true; }
            // Reached only when every option failed, so the colliders that blocked the move get
            // logged.
            LogBlocker(to);
            return false;
        }

        public static void Update(EntityPlayerLocal _p)
        {
            if (!Controlling) return;
            float dt = Time.deltaTime;
            // While a modal window is open, look and move input are ignored, but gravity and the
            // floor check below still run.
            bool modal = _p.PlayerUI != null && _p.PlayerUI.windowManager.IsModalWindowOpen();
            PlayerActionsLocal pa = _p.playerInput;
            Vector2 move = Vector2.zero;
            bool run = false, jump = false;

            if (!modal && pa != null)
            {
                PlayerMoveController pmc = PlayerMoveController.Instance;
                Vector2 sensi = pmc != null ? pmc.mouseLookSensitivity : Vector2.one * 5f;
                // A nonzero invertMouse setting is used directly as the pitch multiplier;
                // otherwise the multiplier is 1.
                int inv = pmc != null && pmc.invertMouse != 0 ? pmc.invertMouse : 1;
                _yaw += Input.GetAxis("Mouse X") * sensi.x;
                _pitch = Mathf.Clamp(_pitch + Input.GetAxis("Mouse Y") * sensi.y * inv, -85f, 85f);
                move = new Vector2(pa.Move.X, pa.Move.Y);
                run = pa.Run.IsPressed;
                jump = pa.Jump.WasPressed;
                // Activation only works when the previous PlaceCamera found the book in view.
                if (HasFocus && (pa.Activate.WasPressed || pa.PermanentActions.Activate.WasPressed))
                    BlockNecroMemoryBook.Open(_p);
            }

            // Input is turned by yaw only, so looking up or down does not change walking speed.
            // Diagonal input longer than 1 is normalized.
            Vector3 dir = Quaternion.Euler(0f, _yaw, 0f) * new Vector3(move.x, 0f, move.y);
            if (dir.sqrMagnitude > 1f) dir.Normalize();
            if (dir.sqrMagnitude > 0.0001f)
            {
                Vector3 travel = dir * (run ? RunSpeed : WalkSpeed) * dt;
                // шагами не длиннее 0.1м - быстрый бег длинными шажками ступни просаживал ниже пола
                int n = Mathf.Max(1, Mathf.CeilToInt(travel.magnitude / 0.1f));
                Vector3 sub = travel / n;
                for (int k = 0; k < n; k++)
                    if (!TryMove(sub) && !TryMove(new Vector3(sub.x, 0f, 0f)) && !TryMove(new Vector3(0f, 0f, sub.z)))
                        break;
            }

            if (_grounded && jump) { _vy = JumpSpeed; _grounded = false; }
            _vy -= Gravity * dt;
            float dy = _vy * dt;
            // Upward motion that would push the capsule into a ceiling is cancelled.
            if (dy > 0f && Blocked(_feet + Vector3.up * dy)) { _vy = 0f; dy = 0f; }     // в потолок
            // A grounded spirit that is not rising looks StepUp further down, so it follows stairs
            // down instead of going airborne on each step.
            float stepWin = _grounded && _vy <= 0f ? StepUp : 0f;
            // The ray starts 0.5 above the feet and reaches 0.05 past this frame's drop. Example:
            // grounded with dt 0.02 gives vy -0.4 and dy -0.008, so the ray length is 1.158 and it
            // probes 0.658 m below the feet. The dy <= 0 test keeps a rising jump from snapping
            // back to the floor.
            if (Physics.Raycast(_feet + Vector3.up * 0.5f - Origin.position, Vector3.down, out RaycastHit hit, 0.5f - dy + 0.05f + stepWin, _floorMask, QueryTriggerInteraction.Ignore) && dy <= 0f)
            { _feet.y = hit.point.y + Origin.position.y; _vy = 0f; _grounded = true; }
            else { _feet.y += dy; _grounded = false; }
            // провалился - назад на точку одержимости
            if (_feet.y < _spawn.y - 3f)
            {
                Debug.Log("[NecromancerTome] MindControl: дух провалился - назад на точку появления");
                // The spirit is put back Radius above the spawn point and its vertical speed is
                // zeroed. _grounded is left as the floor check above set it.
                _feet = _spawn + Vector3.up * Radius;
                _vy = 0f;
            }
        }

        /// <summary>ставит камеру в глаза духа и ищет книгу во взгляде</summary>
        public static void PlaceCamera(Transform _camera)
        {
            // резкий скачок высоты - сразу, иначе плавно догоняем
            _camY = Mathf.Abs(_feet.y - _camY) > 1.2f ? _feet.y : Mathf.Lerp(_camY, _feet.y, 1f - Mathf.Exp(-CamSmooth * Time.deltaTime));
            Vector3 eye = new Vector3(_feet.x, _camY, _feet.z) + Vector3.up * EyeHeight - Origin.position;
            // Pitch is negated because mouse-up raises _pitch, while a positive Euler x tilts the
            // view down.
            Quaternion rot = Quaternion.Euler(-_pitch, _yaw, 0f);
            _camera.SetPositionAndRotation(eye, rot);
            // FindBook works in world coordinates, so Origin.position is added back to the camera
            // position.
            HasFocus = FindBook(_camera.position + Origin.position, _camera.forward);
        }

        // луч из глаз по блокам: книга - фокус, сплошной блок заслоняет
        static bool FindBook(Vector3 _from, Vector3 _dir)
        {
            World w = GameManager.Instance?.World;
            if (w == null) return false;
            // Starting with an impossible cell makes sure the first sampled block is always
            // examined.
            Vector3i last = new Vector3i(int.MinValue, 0, 0);
            // Marches from 0.1 to ReachDistance in 0.05 m steps and checks each new block cell
            // once. The first book found gives focus. A non-terrain solid cube that blocks
            // movement ends the search first, while other blocks are looked through.
            for (float d = 0.1f; d <= ReachDistance; d += 0.05f)
            {
                Vector3i bp = World.worldToBlockPos(_from + _dir * d);
                if (bp == last) continue;
                last = bp;
                Block b = w.GetBlock(bp).Block;
                if (b is BlockNecroMemoryBook) return true;
                if (b != null && b.IsCollideMovement && !b.shape.IsTerrain() && b.shape.IsSolidCube) return false;
            }
            return false;
        }
    }
}
