// Stand-in for UnityEditor, the Unity editor's scripting API (the editor is a host and is not rebuilt
// here): windows and their OnGUI passes, menu items, the editor GUI controls, an in-memory
// AssetDatabase with folders, assets and GUIDs, prefab assets and their instances, dialogs and the
// folder picker. What the user does and sees goes through EditorHost.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using UnityEngine;
using Object = UnityEngine.Object;

namespace UnityEditor
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class MenuItem : Attribute
    {
        public readonly string menuItem;
        public MenuItem(string itemName) => menuItem = itemName;
    }

    public static class EditorApplication
    {
        /// <summary>Runs the static method carrying [MenuItem(path)] in the loaded assemblies that use the editor API.</summary>
        public static bool ExecuteMenuItem(string menuItemPath)
        {
            // Unity runs any menu item by its path, including the editor's own menus. This stub
            // only searches static methods carrying the attribute, by reflection, in assemblies
            // that reference this API's assembly, and invokes the first match with no arguments.
            var api = typeof(MenuItem).Assembly.GetName().Name;
            var method = AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => a.GetReferencedAssemblies().Any(r => r.Name == api))
                .SelectMany(a => a.GetTypes())
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                .FirstOrDefault(m => m.GetCustomAttribute<MenuItem>()?.menuItem == menuItemPath);
            method?.Invoke(null, null);
            return method != null;
        }
    }

    public class EditorWindow : ScriptableObject
    {
        public GUIContent titleContent { get; set; }
        public Vector2 minSize { get; set; }

        public static T GetWindow<T>(string title) where T : EditorWindow
        {
            var w = EditorHost.Windows.OfType<T>().FirstOrDefault() ?? CreateInstance<T>();
            w.titleContent = new GUIContent(title);
            w.Show();
            return w;
        }

        public void Show()
        {
            if (!EditorHost.Windows.Contains(this)) EditorHost.Windows.Add(this);
        }

        public void ShowNotification(GUIContent notification) => EditorHost.Print("Notification: " + notification.text);

        /// <summary>Runs one OnGUI pass with this event as Event.current; the host's pending input is used up by it.</summary>
        public bool SendEvent(Event e)
        {
            Event.current = e;
            EditorHost.BeginPass();
            try
            {
                GetType().GetMethod("OnGUI", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
            }
            catch (TargetInvocationException x)
            {
                ExceptionDispatchInfo.Capture(x.InnerException).Throw();
            }
            finally
            {
                EditorHost.EndPass();
            }
            return e.type == EventType.Used;
        }

        /// <summary>
        /// Runs OnGUI at once with a Repaint event, while Unity's Repaint only schedules a redraw
        /// for later.
        /// </summary>
        public void Repaint() => SendEvent(new Event { type = EventType.Repaint });
    }

    public enum MessageType { None, Info, Warning }

    public static class EditorStyles
    {
        public static readonly GUIStyle boldLabel = new GUIStyle();
        public static readonly GUIStyle helpBox = new GUIStyle();
    }

    public static class EditorGUILayout
    {
        public class ScrollViewScope : IDisposable
        {
            /// <summary>
            /// The scope keeps the scroll position it was given and begins no scroll view, unlike
            /// Unity's, which wraps the controls in one.
            /// </summary>
            public ScrollViewScope(Vector2 scrollPosition) => this.scrollPosition = scrollPosition;
            public Vector2 scrollPosition { get; }
            public void Dispose() { }
        }

        public class VerticalScope : IDisposable
        {
            public VerticalScope(string style) { }
            public void Dispose() { }
        }

        public class HorizontalScope : IDisposable
        {
            public void Dispose() { }
        }

        public static void Space(float width) => EditorHost.Layout(width);
        public static void LabelField(string label, GUIStyle style) => EditorHost.Layout(20);

        public static string TextField(string label, string text)
        {
            EditorHost.Layout(20);
            return EditorHost.Input(label, text);
        }

        public static bool ToggleLeft(string label, bool value)
        {
            EditorHost.Layout(20);
            return EditorHost.Input(label, value);
        }

        public static Object ObjectField(string label, Object obj, Type objType, bool allowSceneObjects)
        {
            EditorHost.Layout(20);
            // The stub ignores objType and allowSceneObjects, so it returns whatever object the
            // host sets. Unity limits picks and drops to that type and, when allowSceneObjects is
            // false, to assets.
            return EditorHost.Input(label, obj);
        }

        public static void HelpBox(string message, MessageType type)
        {
            EditorHost.Layout(40);
            EditorHost.HelpBoxes.Add(message);
        }
    }

    public static class EditorGUI
    {
        public struct DisabledScope : IDisposable
        {
            readonly bool wasEnabled;
            public DisabledScope(bool disabled)
            {
                wasEnabled = GUI.enabled;
                GUI.enabled = wasEnabled && !disabled;
            }
            public void Dispose() => GUI.enabled = wasEnabled;
        }
    }

    public enum DragAndDropVisualMode { Copy }

    public static class DragAndDrop
    {
        public static Object[] objectReferences { get; set; } = new Object[0];
        public static DragAndDropVisualMode visualMode { get; set; }
        /// <summary>
        /// Empty in this stub; in Unity it accepts the drag operation.
        /// </summary>
        public static void AcceptDrag() { }
    }

    public static class EditorUtility
    {
        public static bool DisplayDialog(string title, string message, string ok)
        {
            EditorHost.Print($"Dialog: {title}: {message}");
            return true;
        }

        /// <summary>The folder picker: answers with EditorHost.FolderPanelAnswer ("" when the user cancels).</summary>
        public static string OpenFolderPanel(string title, string folder, string defaultName) => EditorHost.FolderPanelAnswer ?? "";

        /// <summary>
        /// Empty in this stub; Unity marks the object so the editor saves its changes.
        /// </summary>
        public static void SetDirty(Object target) { }
    }

    public static class EditorGUIUtility
    {
        /// <summary>
        /// Empty here; Unity highlights the object in the Project or Hierarchy window.
        /// </summary>
        public static void PingObject(Object obj) { }
    }

    public static class Selection
    {
        public static Object activeObject { get; set; }
    }

    public static class AnimationUtility
    {
        /// <summary>Names from below root down to target, joined by '/'; empty for root itself.</summary>
        public static string CalculateTransformPath(Transform targetTransform, Transform root)
        {
            var names = new List<string>();
            for (var t = targetTransform; t && t != root; t = t.parent) names.Insert(0, t.gameObject.name);
            return string.Join("/", names);
        }
    }

    /// <summary>Assets live in memory by project path ("Assets/..."), each with its GUID.</summary>
    public static class AssetDatabase
    {
        static readonly HashSet<string> folders = new HashSet<string> { "Assets" };
        static readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();
        static readonly Dictionary<string, string> guids = new Dictionary<string, string>();

        internal static void Reset()
        {
            folders.Clear();
            folders.Add("Assets");
            assets.Clear();
            guids.Clear();
        }

        internal static void Forget(Object asset)
        {
            var path = GetAssetPath(asset);
            if (path != "") assets.Remove(path);
        }

        static string Guid(string path)
        {
            if (!guids.TryGetValue(path, out var g)) guids[path] = g = System.Guid.NewGuid().ToString("N");
            return g;
        }

        public static bool IsValidFolder(string path) => folders.Contains(path);

        public static string CreateFolder(string parentFolder, string newFolderName)
        {
            if (!IsValidFolder(parentFolder)) return "";
            var path = parentFolder + "/" + newFolderName;
            folders.Add(path);
            return Guid(path);
        }

        /// <summary>Takes a "t:TypeName" filter; the GUIDs come in path order.</summary>
        public static string[] FindAssets(string filter)
        {
            // Unlike Unity, any filter is read as a type name, so searches by name, label or
            // folder find nothing useful.
            var typeName = filter.StartsWith("t:") ? filter.Substring(2) : filter;
            bool IsOfType(Type t) => t != null && (t.Name == typeName || IsOfType(t.BaseType));
            return assets.Where(a => IsOfType(a.Value.GetType())).Select(a => a.Key)
                .OrderBy(p => p, StringComparer.Ordinal).Select(Guid).ToArray();
        }

        public static string GUIDToAssetPath(string guid) => guids.FirstOrDefault(g => g.Value == guid && assets.ContainsKey(g.Key)).Key ?? "";
        public static string AssetPathToGUID(string path) => assets.ContainsKey(path) ? Guid(path) : "";
        public static T LoadAssetAtPath<T>(string assetPath) where T : Object => assets.TryGetValue(assetPath, out var a) ? a as T : null;
        public static string GetAssetPath(Object assetObject) => assets.FirstOrDefault(a => ReferenceEquals(a.Value, assetObject)).Key ?? "";

        /// <summary>Saves the object at the path (its folder must exist), replacing what stood there; the object takes the file's name.</summary>
        public static void CreateAsset(Object asset, string path)
        {
            var folder = Path.GetDirectoryName(path)?.Replace('\\', '/');
            if (!IsValidFolder(folder)) throw new ArgumentException($"Folder does not exist: {folder}");
            asset.name = Path.GetFileNameWithoutExtension(path);
            assets[path] = asset;
            Guid(path);
        }

        /// <summary>The path itself when nothing stands there, else the first free one with " N" after the file name.</summary>
        public static string GenerateUniqueAssetPath(string path)
        {
            var extension = Path.GetExtension(path);
            var unique = path;
            for (int n = 1; assets.ContainsKey(unique) || folders.Contains(unique); n++)
                unique = $"{path.Substring(0, path.Length - extension.Length)} {n}{extension}";
            return unique;
        }

        /// <summary>
        /// Both are empty because assets live only in memory here; Unity writes changed assets to
        /// disk and reimports changed files.
        /// </summary>
        public static void SaveAssets() { }
        public static void Refresh() { }
    }

    public static class PrefabUtility
    {
        // Objects of a prefab instance -> the prefab asset's objects they came from.
        static readonly Dictionary<Object, Object> sources = new Dictionary<Object, Object>();

        internal static void Reset() => sources.Clear();

        /// <summary>Saves a copy of the hierarchy as a prefab asset at the path and returns that asset.</summary>
        public static GameObject SaveAsPrefabAsset(GameObject instanceRoot, string assetPath)
        {
            var asset = Object.Instantiate(instanceRoot);
            AssetDatabase.CreateAsset(asset, assetPath);
            return asset;
        }

        public static bool IsPartOfPrefabAsset(Object componentOrGameObject)
        {
            var t = (componentOrGameObject as GameObject)?.transform ?? (componentOrGameObject as Component)?.transform;
            while (t && t.parent) t = t.parent;
            return t && AssetDatabase.GetAssetPath(t.gameObject) != "";
        }

        public static Object InstantiatePrefab(Object assetComponentOrGameObject)
        {
            var map = new Dictionary<Object, Object>();
            var instance = GameObject.Copy((GameObject)assetComponentOrGameObject, map);
            foreach (var pair in map) sources[pair.Value] = pair.Key;
            return instance;
        }

        public static T GetCorrespondingObjectFromSource<T>(T componentOrGameObject) where T : Object =>
            sources.TryGetValue(componentOrGameObject, out var s) ? (T)s : null;

        public static T GetCorrespondingObjectFromOriginalSource<T>(T componentOrGameObject) where T : Object
        {
            var s = GetCorrespondingObjectFromSource(componentOrGameObject);
            for (var next = s; next; next = GetCorrespondingObjectFromSource(next)) s = next;
            return s;
        }
    }
}
