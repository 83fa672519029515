// Stand-in for UnityEngine's immediate-mode GUI (GUI, GUIStyle, GUISkin, Event, Screen): GUI.Box,
// GUI.Label and the like record their text and rectangle during the Repaint pass, so the host can
// print what the screen shows.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum EventType { MouseDown, MouseUp, MouseMove, MouseDrag, KeyDown, KeyUp, ScrollWheel, Repaint, Layout }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public class Event
    {
        public EventType type { get; set; }
        public static Event current { get; set; } = new() { type = EventType.Repaint };
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.white;
        public Texture2D background { get; set; }
    }

    public class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            alignment = other.alignment; fontSize = other.fontSize; richText = other.richText;
            normal = new GUIStyleState { textColor = other.normal.textColor, background = other.normal.background };
        }
        public TextAnchor alignment { get; set; }
        public int fontSize { get; set; }
        public bool richText { get; set; } = true;
        public GUIStyleState normal { get; set; } = new();
    }

    public class GUISkin
    {
        public GUIStyle box { get; } = new() { alignment = TextAnchor.UpperCenter };
    }

    public static class GUI
    {
        /// <summary>What this frame's Repaint pass drew: rectangle, text, colour and the client that drew it.</summary>
        public static readonly List<(Rect Rect, string Text, Color Color, object Client)> Drawn = new();
        public static GUISkin skin { get; } = new();
        public static Color color { get; set; } = Color.white;
        internal static void BeginFrame() { Drawn.Clear(); color = Color.white; }
        private static void Record(Rect rect, string text, GUIStyle style)
        {
            if (Event.current?.type == EventType.Repaint)
                Drawn.Add((rect, text ?? "", color * (style?.normal.textColor ?? Color.white), Engine.CurrentClient?.Invoke()));
        }
        public static void Box(Rect position, string text) => Record(position, text, skin.box);
        public static void Box(Rect position, string text, GUIStyle style) => Record(position, text, style);
    }
}
