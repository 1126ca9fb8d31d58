// Stand-in for Unity's immediate-mode GUI (GUI, GUILayout, GUISkin, GUIStyle, GUIContent): records what is drawn each frame.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class GUI
    {
        // Stand-in only: what was drawn this frame, one line per label or box with its rect; Frame.Step clears it.
        public static readonly List<string> Drawn = new List<string>();

        public static GUISkin skin { get; } = new GUISkin();
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;

        public static void Label(Rect position, string text)
        {
            Drawn.Add("Label " + position + ": " + text);
        }

        public static void Box(Rect position, GUIContent content)
        {
            Drawn.Add("Box " + position + ": " + content.text);
        }
    }

    public static class GUILayout
    {
        private const float LineHeight = 20f;
        private static readonly Stack<Rect> areas = new Stack<Rect>();
        private static float nextLineY;

        public static void BeginArea(Rect screenRect, GUIStyle style)
        {
            areas.Push(screenRect);
            nextLineY = screenRect.y;
            GUI.Drawn.Add("Area " + screenRect + (style != null ? " (" + style.name + ")" : ""));
        }

        public static void EndArea()
        {
            if (areas.Count > 0)
            {
                areas.Pop();
            }
        }

        // Labels stack downwards in the current area, one line each.
        public static void Label(string text)
        {
            Rect area = areas.Count > 0 ? areas.Peek() : new Rect(0f, 0f, Screen.width, Screen.height);
            var line = new Rect(area.x, nextLineY, area.width, LineHeight);
            nextLineY += LineHeight;
            GUI.Drawn.Add("Label " + line + ": " + text);
        }
    }

    public sealed class GUISkin
    {
        public GUIStyle box { get; } = new GUIStyle { name = "box" };
    }

    public sealed class GUIStyle
    {
        public string name { get; set; } = "";
    }

    public sealed class GUIContent
    {
        public static GUIContent none => new GUIContent();

        public string text { get; set; } = "";
    }
}
