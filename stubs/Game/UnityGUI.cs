// Part of the stand-in for the host game's engine (immediate-mode GUI, screen, events): not the real thing; nothing is drawn.
namespace UnityEngine
{
    public static class Screen
    {
        /// <summary>
        /// Always 1920 by 1080 in this stub, unlike Unity, which reports the current window size.
        /// </summary>
        public static int width { get { return 1920; } }
        public static int height { get { return 1080; } }
    }

    /// <summary>OnGUI runs once a frame, as the repaint pass.</summary>
    public class Event
    {
        public static Event current = new Event();
        /// <summary>
        /// Always Repaint here, while Unity also sends Layout and input events to OnGUI.
        /// </summary>
        public EventType type = EventType.Repaint;
    }
    public enum EventType { Repaint = 7 }

    public static class GUI
    {
        public static Color color = Color.white;
        public static GUISkin skin = new GUISkin();
        public static void DrawTexture(Rect _position, Texture _image) { }
        public static void DrawTextureWithTexCoords(Rect _position, Texture _image, Rect _texCoords) { }
        public static void Label(Rect _position, string _text, GUIStyle _style) { }
    }
    public class GUISkin : Object { public GUIStyle label = new GUIStyle(); }
    public class GUIStyleState { public Color textColor; }
    public partial class GUIStyle
    {
        public TextAnchor alignment;
        public FontStyle fontStyle;
        public TextClipping clipping;
        public int fontSize;
        public GUIStyleState normal = new GUIStyleState();
        public GUIStyle() { }
        public GUIStyle(GUIStyle _other)
        {
            alignment = _other.alignment; fontStyle = _other.fontStyle; clipping = _other.clipping; fontSize = _other.fontSize;
            normal.textColor = _other.normal.textColor;
        }
    }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter }
    public enum FontStyle { Normal, Bold }
    public enum TextAlignment { Left, Center }
    public enum TextClipping { Overflow, Clip }
}
