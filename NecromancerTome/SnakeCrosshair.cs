/*
 * Draws a four-bar crosshair in the snake-vision colour at screen centre with IMGUI, only while a
 * snake is being controlled and no modal window is open. Create makes the single instance, and
 * OnGUI draws it each repaint.
 */
using UnityEngine;

namespace NecromancerTome
{
    /// <summary>Прицел духа змеи: крестик цвета змеиного зрения в центре экрана, пока змея под
    /// управлением.</summary>
    public class SnakeCrosshair : MonoBehaviour
    {
        static SnakeCrosshair _instance;

        public static void Create()
        {
            // один на игру: повторный вызов второго прицела не создаёт
            if (_instance != null) return;
            GameObject go = new GameObject("NecroSnakeCrosshair");
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<SnakeCrosshair>();
        }

        void OnGUI()
        {
            // OnGUI runs for several events per frame; drawing only on Repaint draws the bars
            // once.
            if (!SnakeControl.Controlling || Event.current.type != EventType.Repaint) return;
            EntityPlayerLocal p = GameManager.Instance?.World?.GetPrimaryPlayer();
            if (p == null || (p.PlayerUI != null && p.PlayerUI.windowManager.IsModalWindowOpen())) return;
            // размеры - от высоты экрана
            float k = Screen.height / 1080f, len = 12f * k, w = Mathf.Max(1f, 2f * k), gap = 5f * k;
            float cx = Screen.width * 0.5f, cy = Screen.height * 0.5f;
            Color old = GUI.color;
            Color c = SnakeVision.DefaultColor;
            GUI.color = new Color(c.r, c.g, c.b, 0.85f);
            GUI.DrawTexture(new Rect(cx - gap - len, cy - w * 0.5f, len, w), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(cx + gap, cy - w * 0.5f, len, w), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(cx - w * 0.5f, cy - gap - len, w, len), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(cx - w * 0.5f, cy + gap, w, len), Texture2D.whiteTexture);
            GUI.color = old;
        }
    }
}
