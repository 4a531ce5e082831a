using System.Collections.Generic;
using System.Linq;
using PriroTec.MA2VRCF;
using UnityEditor;
using UnityEngine;
using Xunit;

// The editor's state is global, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MA2VRCF.Tests
{
    /// <summary>What the user does at the editor, through the menu item and the window's GUI.</summary>
    static class Host
    {
        public const string Menu = "Atelier LORRARIA/SELRETOR (Scene Clone)";

        /// <summary>A new editor session with the window opened from its menu item and drawn once.</summary>
        public static SELRETOR_ConverterWindow Open()
        {
            EditorHost.Reset();
            EditorApplication.ExecuteMenuItem(Menu);
            var window = EditorHost.Windows.OfType<SELRETOR_ConverterWindow>().Single();
            window.Repaint();
            return window;
        }

        /// <summary>The pass that takes the pending input, then the repaint that shows its result.</summary>
        public static void Apply(EditorWindow window)
        {
            window.Repaint();
            window.Repaint();
        }

        /// <summary>Puts exactly these sources in the list and presses the convert button; returns the selected clone.</summary>
        public static GameObject Convert(EditorWindow window, params GameObject[] sources)
        {
            EditorHost.Press("Clear All");
            window.Repaint();
            EditorHost.Drop(window, sources);
            EditorHost.Press($"Create clone in scene and convert to VRCFury ({sources.Length} items)");
            window.Repaint();
            return (GameObject)Selection.activeObject;
        }

        public static GameObject Child(GameObject parent, string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            return go;
        }

        /// <summary>The features held by the VRCFury components on this object.</summary>
        public static List<T> Features<T>(GameObject go) => go.GetComponents<VF.Model.VRCFury>().Select(v => v.content).OfType<T>().ToList();
    }
}
