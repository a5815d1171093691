/*
 * Lets the local player leave their body at night and move a separate view through MindControl
 * while the body stays still. Enter refuses if another mode is running, the player is dead or
 * attached, or it is day. Otherwise it starts MindControl at the body's position and yaw, creates
 * the HUD and spawns a persistent Driver object. Each frame the Driver either advances MindControl
 * or calls Leave. While Active is set, a Harmony prefix skips PlayerMoveController.Update.
 */
using HarmonyLib;
using UnityEngine;

namespace NecromancerTome
{
    /// <summary>
    /// Чертоги разума (пункт радиала ножа, только ночью): тело стоит, дух бродит (MindControl),
    /// точка прицела - MindHud. Выход: Reload, утро, смерть или конец одержимости.
    /// </summary>
    public static class MindPalace
    {
        // то же нажатие Reload, что открыло радиал, не выводит сразу
        public const float ReloadGrace = 0.5f;
        public const string HudName = "NecroMindHud";

        public static bool Active;
        private static EntityPlayerLocal _player;
        private static GameObject _driver;
        private static float _since;

        public static void Enter(EntityPlayerLocal _p)
        {
            // Snake mode, possession and snake guest sessions also take over input and the camera,
            // so entry is refused while any of them is active.
            if (Active || SnakeMode.Active || Possession.Active || SnakeNetwork.Guest) return;
            if (_p == null || _p.IsDead() || _p.AttachedToEntity != null) return;
            if (!SnakeMode.IsNight())
            {
                Debug.Log("[NecromancerTome] MindPalace: днём чертоги закрыты");
                return;
            }
            _player = _p;
            _since = Time.time;
            Active = true;
            // дух выходит из тела там, где оно стоит
            MindControl.Begin(_p, _p.position, _p.rotation.y);
            MindHud.Create();
            _driver = new GameObject("NecroMindPalace");
            // The driver survives scene loads; only Leave destroys it, so Update keeps running
            // until an exit condition fires.
            Object.DontDestroyOnLoad(_driver);
            _driver.AddComponent<Driver>();
            NecroChallenges.Award(NecroChallenges.MindPalace);
            Debug.Log("[NecromancerTome] MindPalace: вход");
        }

        private static void Leave()
        {
            // Clearing Active first lets PlayerMoveController.Update run again and stops
            // LateUpdate from placing the camera.
            Active = false;
            // End снимает эффекты сна
            MindControl.End(_player);
            // тулбелт, закрытый на входе, возвращается
            _player?.PlayerUI?.windowManager.Open("toolbelt", false, false, false);
            // The HUD is found by its object name, not kept in a field; if none exists, nothing is
            // destroyed.
            GameObject hud = GameObject.Find(HudName);
            if (hud != null) Object.Destroy(hud);
            if (_driver != null) Object.Destroy(_driver);
            _driver = null;
            _player = null;
            Debug.Log("[NecromancerTome] MindPalace: дух вернулся в тело");
        }

        private class Driver : MonoBehaviour
        {
            void Update()
            {
                EntityPlayerLocal p = _player;
                PlayerActionsLocal pa = p != null ? p.playerInput : null;
                // Reload counts only once the grace period has passed and no modal window is open;
                // either Reload binding may trigger it.
                bool reload = pa != null && Time.time - _since > ReloadGrace &&
                    (p.PlayerUI == null || !p.PlayerUI.windowManager.IsModalWindowOpen()) &&
                    (pa.Reload.WasPressed || pa.PermanentActions.Reload.WasPressed);
                // Leave runs if MindControl stopped controlling, the player is gone or dead, is no
                // longer the primary player, or it turns day, or on reload.
                if (!MindControl.Controlling || p == null || p.IsDead() ||
                    p != GameManager.Instance?.World?.GetPrimaryPlayer() || !SnakeMode.IsNight() || reload)
                {
                    Leave();
                    return;
                }
                MindControl.Update(p);
            }

            void LateUpdate()
            {
                // In LateUpdate the camera pose is set after the frame's updates, so this
                // placement is the one that is shown.
                if (Active && _player != null && _player.cameraTransform != null)
                    MindControl.PlaceCamera(_player.cameraTransform);
            }
        }

        // тело стоит: ввод идёт духу
        [HarmonyPatch(typeof(PlayerMoveController), "Update")]
        private static class HoldBody
        {
            /// <summary>
            /// Returning false skips the original Update, so the body gets no movement input while
            /// the mind palace is active.
            /// </summary>
            private static bool Prefix() { return !Active; }
        }
    }
}
