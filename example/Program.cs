// The example plays the Unity editor: it loads the project's editor scripts, runs the window's menu
// item, builds a small avatar in the scene, drops it on the window, presses the convert button, and
// prints what the window made: the clone with its components, and the saved menu and parameter assets.
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using nadena.dev.modular_avatar.core;
using UnityEditor;
using UnityEngine;
using VRC.SDK3.Avatars.ScriptableObjects;
using VRC.SDKBase;
using Control = VRC.SDK3.Avatars.ScriptableObjects.VRCExpressionsMenu.Control;
using ControlType = VRC.SDK3.Avatars.ScriptableObjects.VRCExpressionsMenu.Control.ControlType;

Assembly.Load("MA2VRCF");
EditorApplication.ExecuteMenuItem("Atelier LORRARIA/SELRETOR (Scene Clone)");
var window = EditorHost.Windows.Single();
window.Repaint();
Console.WriteLine($"Opened window \"{window.titleContent.text}\", min size {window.minSize}");

// The scene: a stage, rotated and scaled, holding an avatar with an armature and an outfit.
var stage = new GameObject("Stage");
stage.transform.rotation = Quaternion.Euler(0, 90, 0);
stage.transform.localScale = new Vector3(2, 2, 2);
var avatar = Child(stage, "Avatar");
avatar.AddComponent<VRC_AvatarDescriptor>();
avatar.transform.localPosition = new Vector3(1, 0, 0);
var hips = Child(Child(avatar, "Armature"), "Hips");
Child(hips, "Head").transform.localPosition = new Vector3(0, 0.5f, 0);
var outfit = Child(avatar, "Outfit");
var fx = outfit.AddComponent<ModularAvatarMergeAnimator>();
fx.animator = new RuntimeAnimatorController { name = "Outfit FX" };
Child(stage, "Light");

// The outfit's armature merges into the avatar's, a hat follows the head bone, the outfit's body
// follows the avatar body's blendshapes, and the outfit's bounds are set.
Child(avatar, "Body").AddComponent<SkinnedMeshRenderer>();
Child(outfit, "Armature").AddComponent<ModularAvatarMergeArmature>().mergeTarget.referencePath = "Armature";
var proxy = Child(outfit, "Hat").AddComponent<ModularAvatarBoneProxy>();
proxy.boneReference = HumanBodyBones.Head;
proxy.attachmentMode = BoneProxyAttachmentMode.AsChildKeepWorldPose;
var outfitBody = Child(outfit, "Body");
outfitBody.AddComponent<SkinnedMeshRenderer>();
outfitBody.AddComponent<ModularAvatarBlendshapeSync>().Bindings.Add(new BlendshapeBinding
{
    ReferenceMesh = new AvatarObjectReference { referencePath = "Body" }, Blendshape = "Smile", LocalBlendshape = "Grin",
});
outfit.AddComponent<ModularAvatarMeshSettings>().InheritBounds = ModularAvatarMeshSettings.InheritMode.Set;

// A menu: a submenu built from its children, holding a toggle and a radial puppet; parameter rules
// with a remap and a prefix.
var menu = Child(avatar, "Menu").AddComponent<ModularAvatarMenuItem>();
menu.label = "Outfit";
menu.Control.type = ControlType.SubMenu;
var hat = Child(menu.gameObject, "Hat").AddComponent<ModularAvatarMenuItem>();
hat.Control = new Control { type = ControlType.Toggle, value = 1, parameter = new Control.Parameter { name = "Hat" } };
var hue = Child(menu.gameObject, "Hue").AddComponent<ModularAvatarMenuItem>();
hue.Control = new Control { type = ControlType.RadialPuppet, subParameters = new[] { new Control.Parameter { name = "Outfit/Hue" } } };
avatar.AddComponent<ModularAvatarParameters>().parameters.AddRange(new[]
{
    new ParameterConfig { nameOrPrefix = "Hat", remapTo = "Outfit_Hat", syncType = ParameterSyncType.Bool, saved = true, HasDefaultValue = true, defaultValue = 1 },
    new ParameterConfig { nameOrPrefix = "Outfit/", remapTo = "Clothes/", isPrefix = true, syncType = ParameterSyncType.Float },
});

EditorHost.Drop(window, avatar);
EditorHost.Press("Create clone in scene and convert to VRCFury (1 items)");
window.Repaint();

var clone = (GameObject)Selection.activeObject;
Console.WriteLine($"\nStage children: {string.Join(", ", Enumerable.Range(0, stage.transform.childCount).Select(i => stage.transform.GetChild(i).gameObject.name))}");
Print(clone.transform, "");

Console.WriteLine("\nSaved assets:");
foreach (var path in AssetDatabase.FindAssets("t:VRCExpressionsMenu").Select(AssetDatabase.GUIDToAssetPath))
{
    Console.WriteLine($"  {path}");
    foreach (var c in AssetDatabase.LoadAssetAtPath<VRCExpressionsMenu>(path).controls)
        Console.WriteLine($"    {c.type} \"{c.name}\" parameter \"{c.parameter?.name}\" sub [{string.Join(", ", c.subParameters?.Select(p => p.name) ?? new string[0])}]{(c.subMenu ? " -> " + c.subMenu.name : "")}");
}
foreach (var path in AssetDatabase.FindAssets("t:VRCExpressionParameters").Select(AssetDatabase.GUIDToAssetPath))
{
    Console.WriteLine($"  {path}");
    foreach (var p in AssetDatabase.LoadAssetAtPath<VRCExpressionParameters>(path).parameters)
        Console.WriteLine($"    {p.name}: {p.valueType}, saved {p.saved}, synced {p.isNetworkSynced}, default {p.defaultValue}");
}

static GameObject Child(GameObject parent, string name)
{
    var go = new GameObject(name);
    go.transform.SetParent(parent.transform, false);
    return go;
}

// Each object with its world pose and components; VRCFury components with their content.
static void Print(Transform t, string indent)
{
    Console.WriteLine($"{indent}{t.gameObject.name}  position {t.position} scale {t.lossyScale}");
    foreach (var c in t.GetComponents<Component>().Where(c => !(c is Transform)))
    {
        Console.WriteLine($"{indent}  [{c.GetType().Name}]");
        if (c is VF.Model.VRCFury vrcf) Dump(vrcf.content, indent + "    ");
    }
    for (int i = 0; i < t.childCount; i++) Print(t.GetChild(i), indent + "  ");
}

static void Dump(object o, string indent)
{
    Console.WriteLine($"{indent}{o.GetType().Name}");
    foreach (var f in o.GetType().GetFields())
    {
        var v = f.GetValue(o);
        if (v is IList list)
        {
            Console.WriteLine($"{indent}  {f.Name}: {list.Count}");
            foreach (var e in list) Dump(e, indent + "    ");
        }
        else if (v == null || v is string || v.GetType().IsPrimitive || v.GetType().IsEnum || v is UnityEngine.Object)
            Console.WriteLine($"{indent}  {f.Name} = {(v is UnityEngine.Object u ? (u ? u.name : "null") : v ?? "null")}");
        else
            Dump(v, indent + "  ");
    }
}
