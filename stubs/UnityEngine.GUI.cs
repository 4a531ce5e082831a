// Stand-in for UnityEngine's immediate-mode GUI (GUI, GUILayout, Event), not Unity's renderer: nothing
// is drawn. Controls are laid out one below the other, report themselves to EditorHost, and answer
// with the input the host gave them for this OnGUI pass.
using UnityEditor;

namespace UnityEngine
{
    public enum EventType { Repaint, DragUpdated, DragPerform, Used }

    public class Event
    {
        public static Event current { get; set; }
        public EventType type { get; set; }
        public Vector2 mousePosition { get; set; }
        public void Use() => type = EventType.Used;
    }

    public class GUIContent
    {
        public string text;
        public GUIContent(string text) => this.text = text;
    }

    public class GUIStyle { }

    public sealed class GUILayoutOption { }

    public static class GUI
    {
        /// <summary>False inside an EditorGUI.DisabledScope: controls there do not react.</summary>
        public static bool enabled { get; set; } = true;
        public static void Box(Rect position, string text, GUIStyle style) => EditorHost.Boxes[text] = position;
    }

    public static class GUILayout
    {
        public static bool Button(string text, params GUILayoutOption[] options)
        {
            EditorHost.Layout(20);
            return EditorHost.Click(text);
        }
        public static GUILayoutOption Width(float width) => new GUILayoutOption();
        public static GUILayoutOption Height(float height) => new GUILayoutOption();
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption();
    }

    public static class GUILayoutUtility
    {
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) => EditorHost.Layout(height);
    }
}
