// Stand-in for the person at the Unity editor and for its screen: not part of Unity's API. The host
// (the example or a test) gives input here (a button press by its text, a value typed, ticked or
// picked into a control by its label, a drop on the drop box, the folder picker's answer); it
// reaches the controls in the window's next OnGUI pass. What the editor shows is kept here too:
// open windows, the last pass's buttons, help boxes, boxes and field values, and every printed dialog,
// notification and log line.
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace UnityEditor
{
    public static class EditorHost
    {
        public const string DefaultUnityVersion = "2022.3.22f1";
        public const string ProjectPath = "/UnityProject";

        public static readonly List<EditorWindow> Windows = new List<EditorWindow>();
        public static readonly List<string> Printed = new List<string>();

        // What the last OnGUI pass showed.
        public static readonly List<(string text, bool enabled)> Buttons = new List<(string, bool)>();
        public static readonly List<string> HelpBoxes = new List<string>();
        public static readonly Dictionary<string, object> Fields = new Dictionary<string, object>();
        public static readonly Dictionary<string, Rect> Boxes = new Dictionary<string, Rect>();

        /// <summary>The absolute folder the user picks in the folder picker; null or "" is a cancel.</summary>
        public static string FolderPanelAnswer;

        static readonly List<(string text, int occurrence)> presses = new List<(string, int)>();
        static readonly Dictionary<string, object> inputs = new Dictionary<string, object>();
        static readonly Dictionary<string, int> seen = new Dictionary<string, int>();
        static float cursor;

        /// <summary>A new editor session: an empty project and scene, no windows, the default Unity version.</summary>
        public static void Reset()
        {
            Windows.Clear();
            Printed.Clear();
            presses.Clear();
            inputs.Clear();
            FolderPanelAnswer = null;
            Application.unityVersion = DefaultUnityVersion;
            Selection.activeObject = null;
            DragAndDrop.objectReferences = new Object[0];
            AssetDatabase.Reset();
            PrefabUtility.Reset();
        }

        /// <summary>Presses the button with this text (the n-th of that text, from 0) in the next pass.</summary>
        public static void Press(string text, int occurrence = 0) => presses.Add((text, occurrence));

        /// <summary>Types, ticks or picks a value into the control with this label in the next pass.</summary>
        public static void Set(string label, object value) => inputs[label] = value;

        /// <summary>Drags the objects onto the window's drop box and lets go.</summary>
        public static void Drop(EditorWindow window, params Object[] objects)
        {
            window.Repaint();
            DragAndDrop.objectReferences = objects;
            var box = Boxes["Drag and drop GameObjects here (multiple allowed)"];
            window.SendEvent(new Event { type = EventType.DragPerform, mousePosition = box.center });
        }

        internal static void Print(string line)
        {
            Console.WriteLine(line);
            Printed.Add(line);
        }

        internal static void BeginPass()
        {
            Buttons.Clear();
            HelpBoxes.Clear();
            Fields.Clear();
            Boxes.Clear();
            seen.Clear();
            cursor = 0;
            GUI.enabled = true;
        }

        internal static void EndPass()
        {
            presses.Clear();
            inputs.Clear();
        }

        internal static Rect Layout(float height)
        {
            var r = new Rect(0, cursor, 800, height);
            cursor += height;
            return r;
        }

        internal static bool Click(string text)
        {
            seen.TryGetValue(text, out var n);
            seen[text] = n + 1;
            Buttons.Add((text, GUI.enabled));
            return GUI.enabled && presses.Remove((text, n));
        }

        internal static T Input<T>(string label, T current)
        {
            if (GUI.enabled && inputs.Remove(label, out var v)) current = (T)v;
            Fields[label] = current;
            return current;
        }
    }
}
