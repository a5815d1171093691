/*
 * Draws the possession HUD with Unity's immediate-mode GUI on an object that survives scene loads:
 * a small centre dot, plus a key prompt when the book is in view. It draws only while
 * MindControl.Controlling is set and no modal window is open. It reads MindControl.HasFocus, which
 * PlaceCamera refreshes each frame, to pick the dot's colour and decide whether to show the
 * prompt.
 */
using UnityEngine;

namespace NecromancerTome
{
    /// <summary>HUD одержимости: точка прицела - слабая, ярче когда во
    /// взгляде книга; под ней подсказка с клавишей.</summary>
    public class MindHud : MonoBehaviour
    {
        public static void Create()
        {
            GameObject go = new GameObject("NecroMindHud");
            DontDestroyOnLoad(go);
            go.AddComponent<MindHud>();
        }

        static GUIStyle _style;

        void OnGUI()
        {
            // Drawing only on the Repaint event avoids doing the work again for layout and input
            // events.
            if (!MindControl.Controlling || Event.current.type != EventType.Repaint) return;
            EntityPlayerLocal p = GameManager.Instance?.World?.GetPrimaryPlayer();
            if (p == null || (p.PlayerUI != null && p.PlayerUI.windowManager.IsModalWindowOpen())) return;
            // размеры - от высоты экрана
            float size = 4f * Screen.height / 1080f;
            Color old = GUI.color;
            GUI.color = MindControl.HasFocus ? new Color(1f, 0.85f, 0.5f, 1f) : new Color(1f, 0.95f, 0.85f, 0.7f);
            GUI.DrawTexture(new Rect(Screen.width * 0.5f - size * 0.5f, Screen.height * 0.5f - size * 0.5f, size, size), Texture2D.whiteTexture);
            if (MindControl.HasFocus)
            {
                // The style is created lazily inside OnGUI because GUI.skin can only be used
                // there.
                if (_style == null) _style = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
                _style.fontSize = Mathf.RoundToInt(26f * Screen.height / 1080f);
                // клавиша: сперва постоянный Activate, затем обычный
                string key = KeyName(p.playerInput?.PermanentActions?.Activate) ?? KeyName(p.playerInput?.Activate) ?? "E";
                // The localized text is expected to contain a {0} placeholder for the key name.
                string text = string.Format(Localization.Get("necroMemoryBookPrompt", false), key);
                Rect r = new Rect(0f, Screen.height * 0.5f + 30f * Screen.height / 1080f, Screen.width, 40f * Screen.height / 1080f);
                GUI.color = new Color(0f, 0f, 0f, 0.8f);
                // A black copy offset by 2 px is drawn first, so the lighter label on top gets a
                // drop shadow.
                GUI.Label(new Rect(r.x + 2f, r.y + 2f, r.width, r.height), text, _style);
                GUI.color = new Color(1f, 0.9f, 0.7f, 1f);
                GUI.Label(r, text, _style);
            }
            GUI.color = old;
        }

        // имя привязки действия; null, если привязки нет
        static string KeyName(InControl.PlayerAction action)
        {
            // Returns null both when the action has no bindings and when the binding text is
            // empty, so callers can fall back with ??.
            if (action == null || action.Bindings.Count == 0) return null;
            string s = action.GetBindingString(false);
            if (!string.IsNullOrEmpty(s)) return s;
            return null;
        }
    }
}
