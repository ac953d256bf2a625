// Stand-in for the Unity engine's immediate-mode GUI (UnityEngine): GUI, GUIStyle, GUIUtility, Screen. Plain:
// nothing is drawn; GUI.Drawn keeps the texts drawn during the current OnGUI frame (the "screen").
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }

    public enum FontStyle { Normal, Bold }
    public enum TextAnchor { MiddleLeft = 3, MiddleCenter = 4 }
    public enum TextClipping { Overflow, Clip }

    public class GUIStyle
    {
        internal GUIStyle() { }
        public GUIStyle(GUIStyle other) => (fontSize, fontStyle, alignment, font, clipping) = (other.fontSize, other.fontStyle, other.alignment, other.font, other.clipping);
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public Font font { get; set; }
        public TextClipping clipping { get; set; }
    }

    public sealed class GUISkin
    {
        public GUIStyle box { get; } = new();
        public GUIStyle label { get; } = new();
    }

    public static class GUI
    {
        /// <summary>Stand-in's own (not Unity API): texts of GUI.Label and GUI.Box drawn in the current OnGUI frame.</summary>
        public static readonly List<string> Drawn = new();
        public static GUISkin skin { get; } = new();
        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; }
        public static int depth { get; set; }
        public static void Label(Rect position, string text) => Drawn.Add(text);
        public static void Label(Rect position, string text, GUIStyle style) => Drawn.Add(text);
        public static void Box(Rect position, string text) => Drawn.Add(text);
        public static void Box(Rect position, string text, GUIStyle style) => Drawn.Add(text);
        public static void DrawTexture(Rect position, Texture image) { }
    }

    public static class GUIUtility
    {
        public static string systemCopyBuffer { get; set; } = "";
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint) { }
    }
}
