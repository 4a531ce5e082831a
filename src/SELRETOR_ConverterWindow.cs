/*
 * Clones Modular Avatar–based GameObjects into the scene and rebuilds their setup on the clone as
 * VRCFury components. The user lists sources in an editor window, and the convert button runs
 * ConvertAllAndCloneInScene. That method checks the Unity version, resets two content-hash caches
 * and fills them from the project's existing menu and parameter assets, then calls
 * ConvertAndCloneOne for each source. Per source, the steps are: snapshot the transforms, clone,
 * build a FullController object by reflection, fill its controllers, menus, parameters and path
 * rewrite rule, attach it to a VRCFury component, add separate VRCFury features for bone,
 * armature, blendshape and mesh components, remove the Modular Avatar components, and restore the
 * poses. All VRCFury types and members are found by reflection from lists of candidate names.
 * Generated menu and parameter assets are matched by SHA-256 content hash, so identical content
 * reuses one asset.
 */
using UnityEngine;
using UnityEditor;
using System;
using System.Collections;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using VRC.SDK3.Avatars.ScriptableObjects;

namespace PriroTec.MA2VRCF
{
    //────────────────── Main window ──────────────────
    public class SELRETOR_ConverterWindow : EditorWindow
    {
        /// <summary>
        /// Sources to convert, in the order they are processed. Null slots are allowed: conversion
        /// skips them and the button's item count leaves them out.
        /// </summary>
        [SerializeField] private List<GameObject> sourceObjects = new List<GameObject>();

        /// <summary>
        /// clonePrefix is prepended to the clone's name, and that full name then becomes the path
        /// rewrite prefix. If it is null, InstantiateCloneInScene falls back to "VRCF_".
        /// </summary>
        [Header("Clone Settings")]
        [SerializeField] private string clonePrefix   = "VRCF_";
        /// <summary>
        /// When true, the clone is parented with worldPositionStays and then given the source
        /// root's world position, rotation and lossy scale. When false, the source's local
        /// position, rotation and scale are copied instead.
        /// </summary>
        [SerializeField] private bool keepWorldTransform = true;
        /// <summary>
        /// Has an effect only when the source root has a parent; a root-level source's clone stays
        /// wherever Instantiate put it.
        /// </summary>
        [SerializeField] private bool placeNextToSource = true;
        /// <summary>
        /// Passed straight to SetActive, so the clone's active state ignores the source's own
        /// active state.
        /// </summary>
        [SerializeField] private bool activateClone     = true;

        /// <summary>
        /// Each of these three flags gates one step in ConvertAndCloneOne. The FullController and
        /// the VRCFury component holding it are created whichever flags are set.
        /// </summary>
        [Header("Conversion Targets")]
        [SerializeField] private bool convertMergeAnimator   = true;
        [SerializeField] private bool convertMenus           = true;
        [SerializeField] private bool convertParameters      = true;

        /// <summary>
        /// Each of these four flags runs a converter that adds a separate VRCFury component, one
        /// per feature, on each GameObject carrying the matching Modular Avatar component.
        /// </summary>
        [SerializeField] private bool convertBoneProxy       = true;
        [SerializeField] private bool convertMergeArmature   = true;
        [SerializeField] private bool convertBlendshapeSync  = true;
        [SerializeField] private bool convertMeshSettings    = true;

        /// <summary>
        /// includeInactive is passed to most GetComponentsInChildren lookups and to
        /// CollectDirectMenuItemsUnder. The transform snapshot, StripMAComponents and
        /// InferTypeFromMenus always include inactive objects regardless.
        /// </summary>
        [Header("Options")]
        [SerializeField] private bool includeInactive        = true;
        /// <summary>
        /// Stripping runs after every converter, because the converters read their data from the
        /// Modular Avatar components that this step removes.
        /// </summary>
        [SerializeField] private bool stripMAComponentsInClone = true; // MAはクローン側のみ削除（デフォON）

        /// <summary>
        /// Project-relative folder. It is used only when it exists and starts with "Assets/";
        /// otherwise ResolveRoot falls back to a per-avatar folder.
        /// </summary>
        [Header("Output base folder (defaults to Assets/MA2VRCF/Generated/<AvatarName>)")]
        [SerializeField] private string outputRootFolder     = "";

        // 重複排除用キャッシュ（内容ハッシュ）
        private Dictionary<string, VRCExpressionsMenu> _menuHashToAsset;
        /// <summary>
        /// Both caches map a SHA-256 hex content hash to the first asset seen with that content.
        /// They are created fresh in ConvertAllAndCloneInScene, and every generate and unify method
        /// reads them, so those methods must only run after that reset.
        /// </summary>
        private Dictionary<string, VRCExpressionParameters> _paramsHashToAsset;

        /// <summary>
        /// Scroll position, carried between OnGUI calls.
        /// </summary>
        private Vector2 _scroll;


        //====AssignControllers_Strict : 最小構成で適用====
        void AssignControllers_Strict(GameObject root, object fullCtrl)
        {
            // Builds one FullController controller entry per MergeAnimator component that has an
            // animator. Unity's bool operator on m drops destroyed components before the null
            // check on the animator field.
            var maControllers = root.GetComponentsInChildren<nadena.dev.modular_avatar.core.ModularAvatarMergeAnimator>(includeInactive)
                .Where(m => m && m.animator != null)
                .ToList();
            if (maControllers.Count == 0) return; // 無ければ既定（結合前controllers）を使う

            // The entry type is the FullController nested type whose name contains "Controller" or
            // "Anim". "ControllerEntry" is preferred, then "Controller", then "AnimLayer", and
            // otherwise the first filtered type.
            var entryType = FindNestedType(fullCtrl.GetType(),
                                        new[] { "ControllerEntry", "Controller", "AnimLayer" },
                                        new[] { "Controller", "Anim" });
            // Picks the list or array member holding those entries, preferring names like
            // "controllers". A null member is replaced with an empty list or array as a side
            // effect.
            var seq = GetBestSequenceTarget(fullCtrl, entryType, new[] { "controllers", "controller", "animators", "layers" });
            if (entryType == null || seq == null) return;

            // Drops entries that reference no asset, so blank default slots do not sit beside the
            // new ones.
            RemoveEmptyEntries(fullCtrl, seq, new[] { "controller", "animator", "file", "asset" });

            // Entries follow component order in the hierarchy; two components pointing at the same
            // controller produce two entries.
            foreach (var ma in maControllers)
            {
                // The entry type needs a parameterless constructor. If it lacks one, the exception
                // reaches ConvertAllAndCloneInScene's catch and is shown in a dialog.
                var entry = Activator.CreateInstance(entryType);
                // Puts the animator either into an Object-typed member on the entry or into a new
                // wrapper object that carries the reference, GUID and path.
                AssignObjectIntoEntry(entry, ma.animator, new[] { "controller", "animator", "file", "asset" });
                // The layer type is copied as-is when the entry has a member of the same enum
                // type; otherwise it is parsed by name into an enum member named like "type" or
                // "layer".
                AssignLayerTypeIntoEntry(entry, ma.layerType); // Base/Gesture... を入れる
                // If the first pass left the entry with no reference, it tries again with "file"
                // ranked first. That second pass can select a different wrapper member.
                if (IsEntryEmpty(entry, new[] { "controller", "animator", "file", "asset", "guid", "path" }))
                    AssignObjectIntoEntry(entry, ma.animator, new[] { "file", "controller", "animator", "asset" });

                // Arrays are replaced by a copy one element longer, while growable lists are
                // appended in place.
                AppendToSequence(fullCtrl, seq, entry);
            }
        }

        // BlendshapeSync → BlendShapeLink（機能別にVRCFuryを追加）
        void ConvertBlendshapeSyncsToBlendShapeLinks(GameObject root)
        {
            // One BlendshapeSync can yield several features, one per target mesh. Each is placed
            // in its own new VRCFury component on the sync's GameObject, because a VRCFury
            // component's content holds a single feature.
            var comps = root.GetComponentsInChildren<nadena.dev.modular_avatar.core.ModularAvatarBlendshapeSync>(includeInactive) ?? Array.Empty<nadena.dev.modular_avatar.core.ModularAvatarBlendshapeSync>();
            if (comps.Length == 0) return;

            foreach (var bss in comps)
            {
                if (!bss) continue;
                var featureModels = CreateBlendShapeLinksFromSync(bss);
                // Null comes back when the VRCFury types cannot be found or no binding resolves.
                // An empty list comes back when no target has a SkinnedMeshRenderer. Both cases
                // are logged and skipped.
                if (featureModels == null || featureModels.Count == 0)
                {
                    Debug.LogWarning($"[SELRETOR] Skipped BlendshapeSync -> BlendShapeLink conversion: {bss.gameObject.name}");
                    continue;
                }

                // ここで複数個をそれぞれ独立したVRCFuryに入れる
                foreach (var item in featureModels)
                {
                    // Returns null when no VRCFury type is loaded, in which case nothing is added
                    // for this feature.
                    var vrcf = AddVRCFuryWithContent(bss.gameObject, item);
                    // Asks VRCFury to refresh the component if it exposes such a method, then
                    // marks it dirty so the editor saves the change.
                    if (vrcf != null) { TryCallVRCFuryMarkDirty(vrcf); EditorUtility.SetDirty(vrcf); }
                }
            }
        }
        /// <summary>
        /// Groups the sync's bindings by target mesh and builds one BlendShapeLink feature per
        /// group. Each feature gets one LinkSkin pointing at that mesh's renderer and one Include
        /// per binding.
        /// </summary>
        List<object> CreateBlendShapeLinksFromSync(nadena.dev.modular_avatar.core.ModularAvatarBlendshapeSync bss)
        {
            // Tries two full type names, then any type with this short name in any loaded
            // assembly.
            var blsType = FindType("VF.Model.Feature.BlendShapeLink")
                        ?? FindType("VF.Feature.BlendShapeLink")
                        ?? FindTypeShort("BlendShapeLink");
            if (blsType == null) return null;

            // ネスト型探し（環境差を避けて緩く）
            var linkSkinType = blsType.GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(t => t.Name.IndexOf("LinkSkin", StringComparison.OrdinalIgnoreCase) >= 0);
            // Finds the first nested type whose name contains "Include", ignoring case. Both
            // nested types are required, or the conversion yields null.
            var includeType  = blsType.GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(t => t.Name.IndexOf("Include", StringComparison.OrdinalIgnoreCase) >= 0);
            if (linkSkinType == null || includeType == null) return null;

            // 同じメッシュターゲットごとに1つのFeatureにまとめる
            var map = new Dictionary<GameObject, List<nadena.dev.modular_avatar.core.BlendshapeBinding>>();
            // Bindings are grouped by the GameObject they resolve to. For example, two bindings on
            // Body and one on Face give two groups and so two features.
            foreach (var bind in bss.Bindings)
            {
                if (bind.ReferenceMesh == null) continue;
                // Resolves the reference relative to the sync component; unresolved references are
                // skipped.
                var go = bind.ReferenceMesh.Get(bss);
                if (go == null) continue;
                if (!map.ContainsKey(go)) map[go] = new List<nadena.dev.modular_avatar.core.BlendshapeBinding>();
                map[go].Add(bind);
            }
            // All bindings unresolved means no feature, and the caller logs a warning.
            if (map.Count == 0) return null;

            var result = new List<object>();

            foreach (var kv in map)
            {
                var targetGo = kv.Key;
                var bindings = kv.Value;

                // The feature is created before the renderer check, so a target without a renderer
                // simply drops it.
                var feature = Activator.CreateInstance(blsType);
                var skinned = targetGo.GetComponent<SkinnedMeshRenderer>();
                // A target without a SkinnedMeshRenderer is skipped without a warning.
                if (skinned == null) continue;

                // Features[0] : linkSkins = [ LinkSkin(renderer = skinned) ]
                IList linkSkins = null;
                {
                    // Tries the field first and the property second. The list must already exist
                    // on the fresh instance, because nothing here creates it; without it the
                    // feature gets no LinkSkin.
                    var f = blsType.GetField("linkSkins", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (f != null && typeof(IList).IsAssignableFrom(f.FieldType)) linkSkins = f.GetValue(feature) as IList;
                    if (linkSkins == null)
                    {
                        var p = blsType.GetProperty("linkSkins", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                        if (p != null && typeof(IList).IsAssignableFrom(p.PropertyType)) linkSkins = p.GetValue(feature) as IList;
                    }
                }
                if (linkSkins != null)
                {
                    // Cleared first so the feature ends up with exactly one LinkSkin.
                    linkSkins.Clear();
                    var ls = Activator.CreateInstance(linkSkinType);
                    TrySetFieldOrProp(ls, "renderer", skinned);
                    linkSkins.Add(ls);
                }

                // 基本フラグ（安全寄り）
                TrySetFieldOrProp(feature, "includeAll", false);
                // The feature is limited to the listed shapes, with exact name matching.
                TrySetFieldOrProp(feature, "exactMatch", true);

                // includes = [ Include { nameOnBase, nameOnLinked } ... ]
                IList includes = null;
                {
                    // Same field-then-property lookup as linkSkins; a missing list leaves the
                    // feature with no Include entries.
                    var f = blsType.GetField("includes", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (f != null && typeof(IList).IsAssignableFrom(f.FieldType)) includes = f.GetValue(feature) as IList;
                    if (includes == null)
                    {
                        var p = blsType.GetProperty("includes", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                        if (p != null && typeof(IList).IsAssignableFrom(p.PropertyType)) includes = p.GetValue(feature) as IList;
                    }
                }

                if (includes != null)
                {
                    // One Include per binding, with existing defaults removed first.
                    includes.Clear();
                    foreach (var b in bindings)
                    {
                        var inc = Activator.CreateInstance(includeType);
                        // The local name is used when present. For example, Blendshape "Smile"
                        // with LocalBlendshape "" gives "Smile"/"Smile"; with LocalBlendshape
                        // "mouth_smile" it gives "mouth_smile"/"Smile".
                        var nameOnBase = string.IsNullOrWhiteSpace(b.LocalBlendshape) ? b.Blendshape : b.LocalBlendshape;
                        TrySetFieldOrProp(inc, "nameOnBase", nameOnBase);
                        TrySetFieldOrProp(inc, "nameOnLinked", b.Blendshape);
                        includes.Add(inc);
                    }
                }

                // The feature is added even when its linkSkins or includes list could not be
                // reached.
                result.Add(feature);
            }

            return result;
        }

        // BoneProxy → ArmatureLink
        void ConvertBoneProxiesToArmatureLinks(GameObject root)
        {
            // Each BoneProxy gets its own new VRCFury component holding one ArmatureLink. A failed
            // conversion is skipped silently, unlike MergeArmature, which logs.
            var comps = root.GetComponentsInChildren<nadena.dev.modular_avatar.core.ModularAvatarBoneProxy>(includeInactive) ?? Array.Empty<nadena.dev.modular_avatar.core.ModularAvatarBoneProxy>();
            if (comps.Length == 0) return;

            foreach (var bp in comps)
            {
                if (!bp) continue;
                var featureModel = CreateArmatureLinkFromBoneProxy(bp);
                if (featureModel == null) continue;

                var vrcf = AddVRCFuryWithContent(bp.gameObject, featureModel);
                if (vrcf != null) { TryCallVRCFuryMarkDirty(vrcf); EditorUtility.SetDirty(vrcf); }
            }
        }
        /// <summary>
        /// Builds an ArmatureLink feature for one BoneProxy. It links the proxy object to a
        /// humanoid bone plus a sub-path, or to a plain path when no bone is set, and derives
        /// position and rotation alignment from the attachment mode.
        /// </summary>
        object CreateArmatureLinkFromBoneProxy(nadena.dev.modular_avatar.core.ModularAvatarBoneProxy bp)
        {
            // Same three-step type lookup as the other features: two full names, then a short-name
            // scan across assemblies.
            var alType = FindType("VF.Model.Feature.ArmatureLink") ?? FindType("VF.Feature.ArmatureLink") ?? FindTypeShort("ArmatureLink");
            if (alType == null) return null;

            // The target type is the first nested type whose name contains "LinkTo", ignoring
            // case.
            var linkToType = alType.GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic)
                                   .FirstOrDefault(t => t.Name.IndexOf("LinkTo", StringComparison.OrdinalIgnoreCase) >= 0);
            if (linkToType == null) return null;

            var feature = Activator.CreateInstance(alType);
            // Unlike the Try variant, a type mismatch here throws, and the exception propagates up
            // to the conversion's error dialog.
            SetFieldOrProp(feature, "propBone", bp.gameObject); // MA設計どおり

            // linkTo[0] を取得
            IList linkToList = null;
            {
                // Field first, then property. The list must already exist on the new instance, or
                // the BoneProxy is skipped.
                var f = alType.GetField("linkTo", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (f != null && typeof(IList).IsAssignableFrom(f.FieldType)) linkToList = f.GetValue(feature) as IList;
                if (linkToList == null)
                {
                    var p = alType.GetProperty("linkTo", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (p != null && typeof(IList).IsAssignableFrom(p.PropertyType)) linkToList = p.GetValue(feature) as IList;
                }
            }
            if (linkToList == null) return null;

            var linkTo = Activator.CreateInstance(linkToType);

            // HumanBodyBones.LastBone serves as the "no bone chosen" value in the checks below.
            var hbb = bp.boneReference; // UnityEngine.HumanBodyBones
            // A null or whitespace sub-path becomes "", so the offset is never null.
            var subPath = string.IsNullOrWhiteSpace(bp.subPath) ? "" : bp.subPath;

            // VRCFury.LinkTo の設計に合わせる：
            // - hbb が指定されている場合：bone にMAの HumanBodyBones、offset は subPath をそのまま
            // - hbb が未指定の場合：useBone=false、offset に走査文字列を入れる（$$AVATAR は空にする）
            TrySetFieldOrProp(linkTo, "useBone", hbb != HumanBodyBones.LastBone);
            TrySetFieldOrProp(linkTo, "useObj", false);

            if (hbb != HumanBodyBones.LastBone)
            {
                TrySetFieldOrProp(linkTo, "bone", hbb);
                TrySetFieldOrProp(linkTo, "offset", subPath);
            }
            else
            {
                var offset = (subPath == "$$AVATAR") ? "" : subPath;
                TrySetFieldOrProp(linkTo, "offset", offset);
            }

            // linkTo配列に適用
            linkToList.Clear();
            // The link always ends up with exactly one target.
            linkToList.Add(linkTo);

            // レイアウト系の既定（MA Generated準拠）
            TrySetFieldOrProp(feature, "recursive", false);
            // Non-recursive link with constraint removal on. The merged-name and suffix options
            // are set to empty strings.
            TrySetFieldOrProp(feature, "removeParentConstraints", true);
            TrySetFieldOrProp(feature, "forceMergedName", "");
            TrySetFieldOrProp(feature, "forceOneWorldScale", false);
            TrySetFieldOrProp(feature, "removeBoneSuffix", "");

            bool alignPosition = true, alignRotation = true;
            // Maps the attachment mode to alignment flags. For example, AsChildKeepRotation aligns
            // position but not rotation, and AsChildKeepWorldPose aligns neither. Unset,
            // AsChildAtRoot and any other value align both.
            switch (bp.attachmentMode)
            {
                case nadena.dev.modular_avatar.core.BoneProxyAttachmentMode.AsChildKeepWorldPose:
                    alignPosition = false; alignRotation = false; break;
                case nadena.dev.modular_avatar.core.BoneProxyAttachmentMode.AsChildKeepRotation:
                    alignPosition = true;  alignRotation = false; break;
                case nadena.dev.modular_avatar.core.BoneProxyAttachmentMode.AsChildKeepPosition:
                    alignPosition = false; alignRotation = true; break;
                case nadena.dev.modular_avatar.core.BoneProxyAttachmentMode.Unset:
                case nadena.dev.modular_avatar.core.BoneProxyAttachmentMode.AsChildAtRoot:
                default:
                    alignPosition = true;  alignRotation = true; break;
            }

            TrySetFieldOrProp(feature, "alignPosition", alignPosition);
            TrySetFieldOrProp(feature, "alignRotation", alignRotation);
            TrySetFieldOrProp(feature, "alignScale", false); // BoneProxyにスケールの概念は無い
            // Automatic scaling is off, with a fixed rewrite factor of 1.
            TrySetFieldOrProp(feature, "autoScaleFactor", false);
            TrySetFieldOrProp(feature, "scalingFactorPowersOf10Only", true);
            TrySetFieldOrProp(feature, "skinRewriteScalingFactor", 1f);

            return feature;
        }

        // MergeArmature → ArmatureLink
        void ConvertMergeArmaturesToArmatureLinks(GameObject root)
        {
            // Each MergeArmature gets its own new VRCFury component with one ArmatureLink;
            // failures are logged and skipped.
            var comps = root.GetComponentsInChildren<nadena.dev.modular_avatar.core.ModularAvatarMergeArmature>(includeInactive) ?? Array.Empty<nadena.dev.modular_avatar.core.ModularAvatarMergeArmature>();
            if (comps.Length == 0) return;

            foreach (var ma in comps)
            {
                if (!ma) continue;
                var featureModel = CreateArmatureLinkFromMergeArmature(ma);
                if (featureModel == null) { Debug.LogWarning($"[SELRETOR] Skipped MergeArmature -> ArmatureLink conversion: {ma.gameObject.name}"); continue; }

                var vrcf = AddVRCFuryWithContent(ma.gameObject, featureModel);
                if (vrcf != null) { TryCallVRCFuryMarkDirty(vrcf); EditorUtility.SetDirty(vrcf); }
            }
        }
        /// <summary>
        /// Builds an ArmatureLink feature that merges this armature into its merge target. The
        /// target is linked as an object when the reference resolves, and as a path otherwise. The
        /// link is recursive, strips the configured bone suffix, and aligns position, rotation and
        /// scale.
        /// </summary>
        object CreateArmatureLinkFromMergeArmature(nadena.dev.modular_avatar.core.ModularAvatarMergeArmature ma)
        {
            var alType = FindType("VF.Model.Feature.ArmatureLink") ?? FindType("VF.Feature.ArmatureLink") ?? FindTypeShort("ArmatureLink");
            if (alType == null) return null;

            var linkToType = alType.GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic)
                                .FirstOrDefault(t => t.Name.IndexOf("LinkTo", StringComparison.OrdinalIgnoreCase) >= 0);
            if (linkToType == null) return null;

            var feature = Activator.CreateInstance(alType);
            // As with BoneProxy, a type mismatch on propBone throws instead of being ignored.
            SetFieldOrProp(feature, "propBone", ma.gameObject);

            IList linkToList = null;
            {
                var f = alType.GetField("linkTo", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (f != null && typeof(IList).IsAssignableFrom(f.FieldType)) linkToList = f.GetValue(feature) as IList;
                if (linkToList == null)
                {
                    var p = alType.GetProperty("linkTo", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (p != null && typeof(IList).IsAssignableFrom(p.PropertyType)) linkToList = p.GetValue(feature) as IList;
                }
            }
            if (linkToList == null) return null;

            var linkTo = Activator.CreateInstance(linkToType);

            // MA.mergeTarget を VRCFury.LinkTo に写像（参照解決仕様に準拠）
            var mergeTargetObj = ma.mergeTargetObject;

            // A resolved target is linked directly as an object with an empty offset; the bone
            // option is turned off.
            if (mergeTargetObj != null)
            {
                TrySetFieldOrProp(linkTo, "useBone", false);
                TrySetFieldOrProp(linkTo, "useObj", true);
                TrySetFieldOrProp(linkTo, "obj", mergeTargetObj);
                TrySetFieldOrProp(linkTo, "offset", "");
            }
            else
            {
                // With no resolved object, the raw path is read by reflection from the reference
                // under three candidate names. Only string-typed members are accepted.
                var raw = GetField<string>(ma.mergeTarget, "referencePath", "path", "Path");
                if (!string.IsNullOrEmpty(raw))
                {
                    TrySetFieldOrProp(linkTo, "useBone", false);
                    TrySetFieldOrProp(linkTo, "useObj", false);
                    // The path is passed through unchanged as the offset, with both the bone and
                    // object options off.
                    TrySetFieldOrProp(linkTo, "offset", raw);
                }
                else
                {
                    // Neither an object nor a path was found, so the component is skipped; the
                    // caller logs a second warning.
                    Debug.LogWarning($"[SELRETOR] Could not resolve MergeArmature mergeTarget: {ma.gameObject.name}");
                    return null;
                }
            }

            linkToList.Clear();
            linkToList.Add(linkTo);

            // Recursive, unlike BoneProxy, so the whole bone subtree under the merged object takes
            // part.
            TrySetFieldOrProp(feature, "recursive", true);
            // A null suffix becomes "", and that suffix is stripped from bone names.
            var suffix = ma.suffix ?? "";
            TrySetFieldOrProp(feature, "removeBoneSuffix", suffix);
            TrySetFieldOrProp(feature, "removeParentConstraints", true);
            TrySetFieldOrProp(feature, "forceMergedName", "");
            TrySetFieldOrProp(feature, "forceOneWorldScale", false);

            // Aligns position, rotation and scale, with automatic scaling limited to powers of ten
            // and a rewrite factor of 1.
            TrySetFieldOrProp(feature, "alignPosition", true);
            TrySetFieldOrProp(feature, "alignRotation", true);
            TrySetFieldOrProp(feature, "alignScale", true);
            TrySetFieldOrProp(feature, "autoScaleFactor", true);
            TrySetFieldOrProp(feature, "scalingFactorPowersOf10Only", true);
            TrySetFieldOrProp(feature, "skinRewriteScalingFactor", 1f);

            return feature;
        }

        // 汎用：対象にVRCFuryコンポーネントを追加し content を差し込む
        UnityEngine.Component AddVRCFuryWithContent(GameObject host, object featureModel)
        {
            // Always adds a new component and never reuses an existing one; EnsureVRCFuryComponent
            // handles reuse for the main component.
            var vrcfType = FindType("VF.Model.VRCFury") ?? FindType("VF.Feature.VRCFury") ?? FindTypeShort("VRCFury");
            if (vrcfType == null) return null;

            var comp = host.AddComponent(vrcfType);
            // A failed add is caught by Unity's bool check, and null is returned to the caller.
            if (!comp) return null;

            // The content member must accept the feature's type; otherwise SetFieldOrProp throws.
            SetFieldOrProp(comp, "content", featureModel);
            return comp;
        }

        /// <summary>
        /// Menu command that opens the window. The version gate runs here and again when conversion
        /// starts.
        /// </summary>
        [MenuItem("Atelier LORRARIA/SELRETOR (Scene Clone)")]
        static void Open()
        {
            if (!PassVersionGate()) return;
            var w = GetWindow<SELRETOR_ConverterWindow>("SELRETOR");
            // Minimum size that keeps all sections usable.
            w.minSize = new Vector2(820, 700);
            w.Show();
        }

        //============================ GUI ============================

        void OnGUI()
        {
            // The using declaration disposes the scope at the end of OnGUI, so every section below
            // is drawn inside the scroll view.
            using var scroll = new EditorGUILayout.ScrollViewScope(_scroll);
            // The new scroll position is stored so the next repaint keeps it.
            _scroll = scroll.scrollPosition;

            DrawSourcesSection();

            EditorGUILayout.Space(8);
            EditorGUILayout.LabelField("Clone Settings", EditorStyles.boldLabel);
            using (new EditorGUILayout.VerticalScope("box"))
            {
                // Edits are written straight into the serialized fields; no Undo entry is
                // recorded.
                clonePrefix = EditorGUILayout.TextField("Clone Name Prefix", clonePrefix);
                keepWorldTransform = EditorGUILayout.ToggleLeft("Keep world transform", keepWorldTransform);
                placeNextToSource  = EditorGUILayout.ToggleLeft("Place next to source", placeNextToSource);
                activateClone      = EditorGUILayout.ToggleLeft("Set clone active", activateClone);
            }

            EditorGUILayout.Space(6);
            EditorGUILayout.LabelField("Conversion Targets", EditorStyles.boldLabel);
            using (new EditorGUILayout.VerticalScope("box"))
            {
                // The labels name the FullController members that each flag fills.
                convertMergeAnimator = EditorGUILayout.ToggleLeft("Merge Animator → FullController.controllers", convertMergeAnimator);
                convertMenus         = EditorGUILayout.ToggleLeft("Menu Installer / Menu Item → FullController.menus", convertMenus);
                convertParameters    = EditorGUILayout.ToggleLeft("Parameters → FullController.prms", convertParameters);

                convertBoneProxy     = EditorGUILayout.ToggleLeft("Bone Proxy -> Armature Link (adds VRCFury to each target)", convertBoneProxy);
                convertMergeArmature = EditorGUILayout.ToggleLeft("Merge Armature -> Armature Link (adds VRCFury to each target)", convertMergeArmature);
                convertBlendshapeSync= EditorGUILayout.ToggleLeft("Blendshape Sync -> Blendshape Link (adds VRCFury to each target)", convertBlendshapeSync);
                convertMeshSettings  = EditorGUILayout.ToggleLeft("Mesh Settings -> Bounding Box Fix (adds VRCFury to each target)", convertMeshSettings);
            }

            EditorGUILayout.Space(6);
            EditorGUILayout.LabelField("Options", EditorStyles.boldLabel);
            using (new EditorGUILayout.VerticalScope("box"))
            {
                includeInactive            = EditorGUILayout.ToggleLeft("Include inactive objects", includeInactive);
                // Removal runs only on the clone; the source is never modified by conversion.
                stripMAComponentsInClone   = EditorGUILayout.ToggleLeft("Remove MA components from clone (default ON)", stripMAComponentsInClone);
            }

            // 保存先フォルダ（Menu/Params が自動作成してここに入る）
            EditorGUILayout.Space(6);
            EditorGUILayout.LabelField("Output base folder (auto-creates Menus / Parameters here)", EditorStyles.boldLabel);
            using (new EditorGUILayout.VerticalScope("box"))
            {
                // Passing the field by ref lets the Select and Create buttons overwrite it.
                DrawFolderField("Base Folder", ref outputRootFolder);
                EditorGUILayout.HelpBox("- Auto-creates Menus and Parameters directly under the selected folder and saves assets there.。\n- If Not set / invalid,『Assets/MA2VRCF/Generated/<AvatarName>』will be used。", MessageType.None);
            }

            EditorGUILayout.Space(12);
            // The button is enabled only when at least one slot is non-null, and the count shows
            // just the non-null slots.
            var hasSource = sourceObjects != null && sourceObjects.Any(go => go != null);
            int count = sourceObjects?.Where(go => go != null).Count() ?? 0;

            using (new EditorGUI.DisabledScope(!hasSource))
            {
                if (GUILayout.Button($"Create clone in scene and convert to VRCFury ({count} items)", GUILayout.Height(44)))
                {
                    // Runs synchronously inside the click handler, so the editor waits until every
                    // source is done.
                    ConvertAllAndCloneInScene();
                }
            }

            EditorGUILayout.Space(8);
            EditorGUILayout.HelpBox(
                "- Deduplicates identical VRCMENU / VRCParameter assets by content hash, even if names differ.\n" +
                "・Ensures Controller / Menu / Parameters are connected to VRCFury\n" +
                "・Automatically adds the clone name prefix to Path Rewrite Rules\n" +
                "・Automatically converts Bone Proxy to Armature Link",
                MessageType.Info);
        }

        void DrawSourcesSection()
        {
            EditorGUILayout.Space(6);
            EditorGUILayout.LabelField("Source (Prefab or scene GameObject)", EditorStyles.boldLabel);
            using (new EditorGUILayout.VerticalScope("box"))
            {
                // After removing an item, i is decremented so the item that moved into that slot
                // still gets drawn. For example, removing index 1 of three sets i to 0, and the
                // loop then draws the former index 2 at index 1.
                for (int i = 0; i < sourceObjects.Count; i++)
                {
                    using (new EditorGUILayout.HorizontalScope())
                    {
                        // allowSceneObjects is true, so both prefab assets and scene objects can
                        // be assigned.
                        sourceObjects[i] = (GameObject)EditorGUILayout.ObjectField($"Source {i + 1}", sourceObjects[i], typeof(GameObject), true);
                        if (GUILayout.Button("×", GUILayout.Width(24)))
                        {
                            sourceObjects.RemoveAt(i);
                            i--;
                        }
                    }
                }

                using (new EditorGUILayout.HorizontalScope())
                {
                    if (GUILayout.Button("+ Add", GUILayout.Width(100)))
                        sourceObjects.Add(null);
                    if (GUILayout.Button("Clear All", GUILayout.Width(100)))
                        sourceObjects.Clear();
                }

                // Reserves a full-width, 48-pixel strip as the drop target.
                var dropRect = GUILayoutUtility.GetRect(0, 48, GUILayout.ExpandWidth(true));
                GUI.Box(dropRect, "Drag and drop GameObjects here (multiple allowed)", EditorStyles.helpBox);
                var evt = Event.current;
                // DragUpdated only sets the copy cursor; DragPerform accepts the drop. The event
                // is consumed only while the pointer is inside the strip.
                if (evt.type == EventType.DragUpdated || evt.type == EventType.DragPerform)
                {
                    if (dropRect.Contains(evt.mousePosition))
                    {
                        DragAndDrop.visualMode = DragAndDropVisualMode.Copy;
                        if (evt.type == EventType.DragPerform)
                        {
                            DragAndDrop.AcceptDrag();
                            // Non-GameObject items in the drag are ignored. Nothing prevents the
                            // same object from being added twice.
                            foreach (var obj in DragAndDrop.objectReferences)
                                if (obj is GameObject go)
                                    sourceObjects.Add(go);
                        }
                        Event.current.Use();
                    }
                }
            }
        }

        void DrawFolderField(string label, ref string folderField)
        {
            using (new EditorGUILayout.HorizontalScope())
            {
                folderField = EditorGUILayout.TextField(label, folderField);

                if (GUILayout.Button("Select", GUILayout.Width(64)))
                {
                    // The folder picker opens at the project's Assets folder when the field is
                    // empty; otherwise it opens at the field's absolute path.
                    var start = string.IsNullOrEmpty(folderField) ? Application.dataPath : AbsPathFromProjectRelative(folderField);
                    var picked = EditorUtility.OpenFolderPanel(label, start, "");
                    // A cancelled picker or a folder outside this project yields null, which
                    // leaves the field unchanged.
                    var proj = ProjectRelativeFromAbsolute(picked);
                    if (!string.IsNullOrEmpty(proj))
                        folderField = proj;
                }

                if (GUILayout.Button("Create", GUILayout.Width(64)))
                {
                    // Sets the field to the fixed generated folder, creating it if needed.
                    CreateDefaultRoot(ref folderField);
                }
            }

            if (!string.IsNullOrEmpty(folderField))
            {
                // The folder must exist and start with "Assets/", so plain "Assets" counts as
                // invalid.
                bool valid = AssetDatabase.IsValidFolder(folderField) && folderField.StartsWith("Assets/");
                EditorGUILayout.HelpBox(valid ? ("OK: " + folderField) : "Invalid path. Please choose a folder directly under Assets/.", valid ? MessageType.Info : MessageType.Warning);
            }
        }

        /// <summary>
        /// Converts "Assets/..." to an absolute path by joining it onto the parent of
        /// Application.dataPath. For example, with dataPath "/P/Assets", "Assets/Out" becomes
        /// "/P/Assets/Out". Any other input falls back to dataPath.
        /// </summary>
        static string AbsPathFromProjectRelative(string projectRelative)
        {
            if (string.IsNullOrEmpty(projectRelative) || !projectRelative.StartsWith("Assets/"))
                return Application.dataPath;
            var full = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Application.dataPath) ?? "", projectRelative);
            return System.IO.Path.GetFullPath(full);
        }
        /// <summary>
        /// Turns an absolute path back into a project path. For example, "C:\P\Assets\Out" becomes
        /// "C:/P/Assets/Out", and with dataPath "C:/P/Assets" the result is "Assets/Out". Null or
        /// empty input returns null.
        /// </summary>
        static string ProjectRelativeFromAbsolute(string absPath)
        {
            if (string.IsNullOrEmpty(absPath)) return null;
            absPath = absPath.Replace('\\', '/');
            var projectAssets = Application.dataPath.Replace('\\', '/');
            if (absPath.StartsWith(projectAssets))
                return "Assets" + absPath.Substring(projectAssets.Length);
            return null; // プロジェクト外は非対応
        }
        void CreateDefaultRoot(ref string field)
        {
            // Creates each missing segment of the fixed folder, then stores that path in the
            // field.
            EnsureFolderPath("Assets/MA2VRCF/Generated");
            field = "Assets/MA2VRCF/Generated";
            EditorUtility.DisplayDialog("Createしました", "フォルダをCreate/Selectしました:\n" + field, "OK");
        }

        //============================ Convert + Clone in Scene ============================

        void ConvertAllAndCloneInScene()
        {
            // Checked again here so conversion never runs on an unsupported editor, even if the
            // window was left open.
            if (!PassVersionGate()) return;

            try
            {
                // Fresh caches each run, so assets deleted since the last run are never handed
                // back.
                _menuHashToAsset   = new Dictionary<string, VRCExpressionsMenu>();
                _paramsHashToAsset = new Dictionary<string, VRCExpressionParameters>();

                // プロジェクト内に既存のメニュー/パラメータを先に集約（重複排除の素）
                WarmCachesFromProject();

                // Sources are converted in list order. Assets generated for one clone enter the
                // shared caches, so a later source with identical menu or parameter content reuses
                // them.
                int count = 0;
                foreach (var src in sourceObjects)
                {
                    if (!src) continue;
                    // An exception from one source ends the loop. Clones already made stay in the
                    // scene, and the error is shown in the dialog below.
                    ConvertAndCloneOne(src);
                    count++;
                }

                // The count covers only the non-null sources that finished.
                ShowNotification(new GUIContent($"Done: {count} items"));
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                EditorUtility.DisplayDialog("SELRETOR Conversion Error", e.Message, "OK");
            }
        }

        /// <summary>
        /// Order matters: transforms are snapshotted before cloning, VRCFury content is set before
        /// the per-feature converters run, Modular Avatar components are stripped after every
        /// converter has read them, and poses are restored last.
        /// </summary>
        void ConvertAndCloneOne(GameObject source)
        {
            // === 元オブジェクトの「パス一式＋姿勢」を保存（MAが階層を変える前に保存） ===
            var srcAll = source.GetComponentsInChildren<Transform>(true);
            // Paths are relative to the source root. The arrays keep GetComponentsInChildren
            // order, which lets RestoreTransforms pair same-named siblings by position in a queue.
            var srcPaths = new string[srcAll.Length];
            var srcSnapshots = new (Vector3 pos, Quaternion rot, Vector3 lossy)[srcAll.Length];
            for (int i = 0; i < srcAll.Length; i++)
            {
                srcPaths[i] = AnimationUtility.CalculateTransformPath(srcAll[i], source.transform);
                // Stores world position, rotation and lossy scale rather than local values, so
                // poses can be restored even if parents change.
                srcSnapshots[i] = (srcAll[i].position, srcAll[i].rotation, srcAll[i].lossyScale);
            }

            // === クローンを生成していったん親に配置（MAはクローン側階層を動かす） ===
            var clone = InstantiateCloneInScene(source, clonePrefix, keepWorldTransform, placeNextToSource, activateClone);

            // === MA から “根メニュー” と “使われているパラメータ名” を抽出 ===
            //  - ModularAvatarMenuInstaller の menuToAppend（単一）を最優先
            //  - Installer 無しの場合は、直下にある MenuItem を収集し、クローン専用の VRCMENU を自動生成
            List<VRCExpressionsMenu> rootMenusFromInstaller = new List<VRCExpressionsMenu>();
            // Candidate root menus: every installer's menu to append, then every SubMenu item
            // below that points at a menu asset.
            foreach (var inst in clone.GetComponentsInChildren<nadena.dev.modular_avatar.core.ModularAvatarMenuInstaller>(includeInactive))
            {
                if (inst && inst.menuToAppend) rootMenusFromInstaller.Add(inst.menuToAppend);
            }

            // MenuItem（メニューアセットを参照する SubMenu）
            foreach (var mi in clone.GetComponentsInChildren<nadena.dev.modular_avatar.core.ModularAvatarMenuItem>(includeInactive))
            {
                if (!mi) continue;
                // Only SubMenu items whose source is a menu asset and whose submenu is set are
                // collected; items that build their menu from children are handled by generation
                // instead.
                if (mi.Control != null && mi.Control.type == VRCExpressionsMenu.Control.ControlType.SubMenu &&
                    mi.MenuSource == nadena.dev.modular_avatar.core.SubmenuSource.MenuAsset &&
                    mi.Control.subMenu != null)
                {
                    rootMenusFromInstaller.Add(mi.Control.subMenu);
                }
            }

            // === VRCFury を同梱して FullController を作る（常に実施。機能ON/OFFでも土台化） ===
            var vrcfury = EnsureVRCFuryComponent(clone, out _);
            // Without VRCFury the clone has already been created, and the exception leaves it in
            // the scene.
            if (!vrcfury) throw new Exception("VRCFury was not found.");
            var fullCtrl = CreateFullController_BuilderPreferred();
            // The controller object is built in memory first and attached to the component only
            // after it is filled.
            if (fullCtrl == null) throw new Exception("FullController 型をCreateできません。");

            // True when the type's full name contains ".Model.", as in
            // "VF.Model.Feature.FullController". In that case menus and parameters must be saved
            // assets before they can be attached.
            bool isModel = (fullCtrl.GetType().FullName?.Contains(".Model.") == true);

            // FullController 側の未初期化要素を消す
            ClearAllEmptySlots(fullCtrl);

            // --- MergeAnimator → controllers（最小構成で適用：配列はnull/長さ0）
            if (convertMergeAnimator)
            {
                // Leaves the controllers list untouched when no MergeAnimator component is
                // present.
                AssignControllers_Strict(clone, fullCtrl);
            }

            // --- menus（MA側のメニューを正規化・重複排除のうえ差し替え）
            if (convertMenus)
            {
                VRCExpressionsMenu rootForFury = null;
                // The candidate with the most controls wins; null menus count as zero.
                // OrderByDescending is stable, so ties keep the first candidate collected.
                if (rootMenusFromInstaller.Count > 0)
                {
                    // Installer が複数あっても、最も要素が多いものを採用（企画の意図に沿って）
                    var best = rootMenusFromInstaller.OrderByDescending(m => (m && m.controls != null) ? m.controls.Count : 0).FirstOrDefault();
                    // プロジェクト内の同内容に差し替え（無ければそのまま採用）
                    rootForFury = UnifyExistingMenuAsset(best) ?? best;
                }
                else
                {
                    // Installer 無し：MA.MenuItem を集約して同内容メニューを prefab名 で Asset 化
                    rootForFury = GenerateMenuAssetFromMA_UsingCache(clone, outputRootFolder);
                }

                // prefab名の VRCMENU を作成し、取得したメニューへのボタンを追加
                rootForFury = WrapMenuIntoPrefabNamedVRCMENU(source, clone, rootForFury, outputRootFolder);

                // Adds exactly one menu entry: the prefab-named wrapper.
                AssignSingleMenu(fullCtrl, rootForFury, isModel);
            }

            // --- params（重複排除）
            if (convertParameters)
            {
                // 既存の descriptor からの VRCParameters があるならそれを優先（内容ハッシュで正規化）
                var unified = GetDescriptorExpressionParameters(clone.GetComponentInParent<VRC.SDKBase.VRC_AvatarDescriptor>(true));
                // GetComponentInParent searches the clone root and its ancestors, including
                // inactive ones, for a descriptor.
                if (unified)
                {
                    // A project asset with the same content is used in place of the descriptor's
                    // asset when one exists.
                    unified = UnifyExistingParamsAsset(unified);
                }
                else
                {
                    // Descriptor に無いなら、Menus + ModularAvatarParameters から生成（同内容があれば再利用）
                    var rootMenuForParams = ExtractFirstMenu(fullCtrl) ?? GenerateMenuAssetFromMA_UsingCache(clone, outputRootFolder);
                    // Parameter names are gathered from the menu just attached to the controller.
                    // If there is none, they come from a menu generated from the Modular Avatar
                    // items.
                    unified = GenerateParametersAssetFromMA_UsingCache(clone, rootMenuForParams, outputRootFolder);
                }
                // Drops empty parameter entries and appends one that points at the chosen asset.
                AssignParams_Strict(fullCtrl, unified, isModel);
            }

            // --- pathRewriteRules（クローン名プレフィックスを追記）
            TryAddPathRewriteFromPrefix(fullCtrl, clone.name);

            // --- 不足対策フラグ（安全策として）
            TrySetField(fullCtrl, "allowMissingAssets", true);
            // TrySetField writes fields only, and silently does nothing when a field is absent.
            TrySetField(fullCtrl, "allNonsyncedAreGlobal", true);

            // VRCFury.content
            SetFieldOrProp(vrcfury, "content", fullCtrl);
            // The content is assigned before the converters below add further VRCFury components.
            TryCallVRCFuryMarkDirty(vrcfury);

            // --- コンポーネント変換（VRCFury 設定後・クローン世界での変更）
            if (convertBoneProxy)
            {
                // These converters add new components on the clone's objects and never touch the
                // main VRCFury component.
                ConvertBoneProxiesToArmatureLinks(clone);
            }
            if (convertMergeArmature)
            {
                ConvertMergeArmaturesToArmatureLinks(clone);
            }
            if (convertBlendshapeSync)
            {
                ConvertBlendshapeSyncsToBlendShapeLinks(clone);
            }
            if (convertMeshSettings)
            {
                ConvertMeshSettingsToBoundingBoxFix(clone);
            }

            // 変更を確定
            EditorUtility.SetDirty(clone);
            // Marks both objects dirty so the scene records the changes.
            EditorUtility.SetDirty(vrcfury);

            // MA をクローン側から削除（デフォON）
            if (stripMAComponentsInClone) StripMAComponents(clone);

            // === “元オブジェクトの姿勢”だけを厳密復元（構成はクローン優先のまま） ===
            RestoreTransforms(clone, srcPaths, srcSnapshots);

            // Selects and highlights the new clone in the Hierarchy.
            Selection.activeObject = clone;
            EditorGUIUtility.PingObject(clone);
        }

        /// <summary>
        /// Returns a scene copy of the source named with the prefix. Its transform mode, position
        /// among siblings and active state follow the window options.
        /// </summary>
        GameObject InstantiateCloneInScene(GameObject source, string prefix, bool keepWorld, bool nextToSource, bool setActive)
        {
            GameObject sourceRoot = source;
            // A prefab asset is first instantiated into the scene, falling back to a plain
            // Instantiate. That intermediate instance stays in the scene next to the clone.
            if (PrefabUtility.IsPartOfPrefabAsset(source))
            {
                var inst = PrefabUtility.InstantiatePrefab(source) as GameObject;
                sourceRoot = inst ? inst : UnityEngine.Object.Instantiate(source);
            }

            // The parent and world pose are captured before the copy is made.
            var parent = sourceRoot.transform.parent;
            var sPos   = sourceRoot.transform.position;
            var sRot   = sourceRoot.transform.rotation;
            var sLossy = sourceRoot.transform.lossyScale;

            // The copy is made from the scene object, so even a prefab-asset source is cloned from
            // its scene instance.
            var cloneGo = UnityEngine.Object.Instantiate(sourceRoot);
            // The copy's default name is replaced. For example, prefix "VRCF_" and source "Avatar"
            // give "VRCF_Avatar".
            cloneGo.name = (prefix ?? "VRCF_") + sourceRoot.name;

            // The copy starts at scene root. SetParent moves it under the source's parent as its
            // last child, keeping world space only when keepWorld is set.
            cloneGo.transform.SetParent(parent, keepWorld);
            if (keepWorld)
            {
                cloneGo.transform.SetPositionAndRotation(sPos, sRot);
                // Lossy scale is rebuilt by dividing by the parent's lossy scale, since localScale
                // alone would compound with the parent.
                SetLossyScale(cloneGo.transform, sLossy);
            }
            else
            {
                cloneGo.transform.localPosition = sourceRoot.transform.localPosition;
                cloneGo.transform.localRotation = sourceRoot.transform.localRotation;
                cloneGo.transform.localScale    = sourceRoot.transform.localScale;
            }

            if (nextToSource && parent)
            {
                var idx = sourceRoot.transform.GetSiblingIndex();
                // The copy was appended last, so it moves right after the source. For example,
                // with three children and the source at index 1, the parent now has four, and
                // Min(2, 3) = 2 places the copy directly after the source.
                cloneGo.transform.SetSiblingIndex(Mathf.Min(idx + 1, parent.childCount - 1));
            }

            // Applied last, so the clone is laid out before it is enabled or disabled.
            cloneGo.SetActive(setActive);
            return cloneGo;
        }

        /// <summary>
        /// Sets localScale so the world scale approximates the target, per axis and ignoring
        /// rotation or skew. For example, parent lossy (2, 0.5, 0) with target (1, 1, 1) gives
        /// (0.5, 2, 0); a zero parent axis yields 0 rather than dividing by zero.
        /// </summary>
        void SetLossyScale(Transform t, Vector3 lossy)
        {
            if (!t.parent)
            {
                t.localScale = lossy;
                return;
            }
            var pl = t.parent.lossyScale;
            t.localScale = new Vector3(
                Mathf.Approximately(pl.x, 0f) ? 0f : lossy.x / pl.x,
                Mathf.Approximately(pl.y, 0f) ? 0f : lossy.y / pl.y,
                Mathf.Approximately(pl.z, 0f) ? 0f : lossy.z / pl.z
            );
        }

        // 出力ルート決定：UI指定がAssets配下なら最優先、無ければ Assets/MA2VRCF/Generated/<Avatar>
        static string ResolveRoot(string preferredRoot, string avatarName)
        {
            // The chosen folder wins only when it exists and starts with "Assets/"; a missing or
            // outside folder falls back.
            if (!string.IsNullOrEmpty(preferredRoot) && AssetDatabase.IsValidFolder(preferredRoot) && preferredRoot.StartsWith("Assets/"))
                return preferredRoot;
            // The avatar name is sanitized for the folder name. For example, "A/B" becomes "A_B",
            // giving "Assets/MA2VRCF/Generated/A_B".
            var fallback = $"Assets/MA2VRCF/Generated/{Sanitize(avatarName)}";
            EnsureFolderPath(fallback);
            return fallback;
        }

        /// <summary>
        /// Appends a leaf folder to the resolved root and creates it. For example, root
        /// "Assets/Out" with leaf "Menus" gives "Assets/Out/Menus".
        /// </summary>
        static string ResolveOutputDir(string preferredRoot, string avatarName, string leaf)
        {
            var root = ResolveRoot(preferredRoot, avatarName);
            var dir = $"{root}/{leaf}";
            EnsureFolderPath(dir);
            return dir;
        }

        /// <summary>
        /// Creates every missing folder along an Assets-rooted path, one segment at a time. For
        /// example, "Assets/A/B" creates A, then B. Empty segments from doubled slashes are
        /// skipped, and paths that do not start with Assets are ignored.
        /// </summary>
        static void EnsureFolderPath(string projectRelativePath)
        {
            if (string.IsNullOrEmpty(projectRelativePath)) return;
            var parts = projectRelativePath.Replace('\\', '/').Split('/', StringSplitOptions.None);
            if (parts.Length == 0 || parts[0] != "Assets") return;

            var cur = "Assets";
            for (int i = 1; i < parts.Length; i++)
            {
                var next = parts[i];
                if (string.IsNullOrEmpty(next)) continue;
                var nextPath = cur + "/" + next;
                if (!AssetDatabase.IsValidFolder(nextPath))
                    AssetDatabase.CreateFolder(cur, next);
                cur = nextPath;
            }
        }

        static string Sanitize(string s)
        {
            // Every character that the platform rejects in file names becomes '_'.
            foreach (var c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
            return s;
        }

        // ============ ここから重複排除・キャッシュ・生成系（ハッシュ＝内容ベース） =================

        void WarmCachesFromProject()
        {
            // 1) 既存の VRCMENU アセットを内容ハッシュ→アセット に
            foreach (var guid in AssetDatabase.FindAssets("t:VRCExpressionsMenu"))
            {
                // Hashes every menu asset in the project by content. The first asset found for a
                // hash is kept, so later duplicates resolve to it.
                var path = AssetDatabase.GUIDToAssetPath(guid);
                var vrcm = AssetDatabase.LoadAssetAtPath<VRCExpressionsMenu>(path);
                if (!vrcm) continue;
                var h = ComputeMenuHash(vrcm);
                if (!_menuHashToAsset.ContainsKey(h)) _menuHashToAsset[h] = vrcm;
            }

            // 2) 既存の VRCParameters アセットを内容ハッシュ→アセット に
            foreach (var guid in AssetDatabase.FindAssets("t:VRCExpressionParameters"))
            {
                // Does the same for parameter assets, so generation and unification can hand back
                // an existing file instead of writing a new one.
                var path = AssetDatabase.GUIDToAssetPath(guid);
                var vrcp = AssetDatabase.LoadAssetAtPath<VRCExpressionParameters>(path);
                if (!vrcp) continue;
                var h = ComputeParamsHash(vrcp);
                if (!_paramsHashToAsset.ContainsKey(h)) _paramsHashToAsset[h] = vrcp;
            }
        }

        /// <summary>
        /// Removes Modular Avatar components from the clone in two passes: first the listed types,
        /// then any remaining component whose type name starts with the Modular Avatar namespace.
        /// </summary>
        void StripMAComponents(GameObject root)
        {
            Type[] toRemove = {
                typeof(nadena.dev.modular_avatar.core.ModularAvatarMergeAnimator),
                typeof(nadena.dev.modular_avatar.core.ModularAvatarParameters),
                typeof(nadena.dev.modular_avatar.core.ModularAvatarMenuItem),
                typeof(nadena.dev.modular_avatar.core.ModularAvatarMenuInstaller),
                typeof(nadena.dev.modular_avatar.core.ModularAvatarMergeArmature),
                typeof(nadena.dev.modular_avatar.core.ModularAvatarBlendshapeSync),
                typeof(nadena.dev.modular_avatar.core.ModularAvatarMeshSettings),
                typeof(nadena.dev.modular_avatar.core.ModularAvatarBoneProxy),
            };
            foreach (var t in toRemove)
            {
                if (t == null) continue;
                // Inactive children are included, and DestroyImmediate is allowed to destroy
                // assets.
                foreach (var c in root.GetComponentsInChildren(t, true))
                    DestroyImmediate(c, true);
            }
            // The second pass catches Modular Avatar component types not named in the list.
            foreach (var tr in root.GetComponentsInChildren<Transform>(true))
            {
                foreach (var c in tr.GetComponents<Component>())
                {
                    // Components whose script is missing come back as null and are skipped.
                    if (c == null) continue;
                    var ns = c.GetType().FullName;
                    if (ns != null && ns.StartsWith("nadena.dev.modular_avatar"))
                        DestroyImmediate(c, true);
                }
            }
        }

        // cloneを「クローンの階層構成」を保ったまま、元オブジェクトの姿勢だけに戻す
        void RestoreTransforms(GameObject clone, string[] srcPaths, (Vector3 pos, Quaternion rot, Vector3 lossy)[] snapshots)
        {
            // Clone transforms are visited in hierarchy order, parents before children, so each
            // child's lossy scale is computed against its already restored parent.
            var all = clone.GetComponentsInChildren<Transform>(true);
            var map = new Dictionary<string, Queue<(Vector3, Quaternion, Vector3)>>();
            // Duplicate sibling names give duplicate paths; their snapshots are queued in order, so
            // each same-named transform receives its own snapshot.
            for (int i = 0; i < srcPaths.Length; i++)
            {
                if (!map.TryGetValue(srcPaths[i], out var q)) map[srcPaths[i]] = q = new Queue<(Vector3, Quaternion, Vector3)>();
                q.Enqueue(snapshots[i]);
            }

            foreach (var tr in all)
            {
                if (!tr) continue;
                // A clone transform whose path did not exist in the source keeps its current pose,
                // as do extra same-named transforms once their queue is empty.
                var p = AnimationUtility.CalculateTransformPath(tr, clone.transform);
                if (map.TryGetValue(p, out var q) && q.Count > 0)
                {
                    var s = q.Dequeue();
                    // World position and rotation are set directly, while scale goes through
                    // SetLossyScale.
                    tr.position = s.Item1;
                    tr.rotation = s.Item2;
                    SetLossyScale(tr, s.Item3);
                }
            }
        }

        // === 汎用ユーティリティ ===
        static bool PassVersionGate()
        {
            // Assembly-CSharp 側の VersionChecker 型を探す（別アセンブリ対策）
            Type vCheck = null;
            // Searches every loaded assembly for the checker type by full name and stops at the
            // first match.
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                vCheck = asm.GetType("PriroTec.MA2VRCF.DALTATRO_UnityVersionChecker");
                if (vCheck != null) break;
            }

            // Without the checker class, the tool refuses to run and explains why in a dialog.
            if (vCheck == null)
            {
                EditorUtility.DisplayDialog(
                    "Version Checker Missing",
                    "The Unity version checker script was not found, so、This tool cannot run。\n" +
                    "Required file missing: DALTATRO_UnityVersionChecker.cs。",
                    "OK");
                return false;
            }

            // 静的メソッド IsSupported() を呼ぶ（リフレクション）
            var miIsSupported = vCheck.GetMethod("IsSupported", BindingFlags.Public | BindingFlags.Static);
            // The checker must expose a public static IsSupported method; otherwise the tool does
            // not run.
            if (miIsSupported == null)
            {
                EditorUtility.DisplayDialog(
                    "Version Checker Missing",
                    "Unity バージョン判定スクリプトの IsSupported メソッドwas not found。\n" +
                    "ファイルが破損している可能性があります。",
                    "OK");
                return false;
            }

            // The return value is cast to bool, so a method returning anything else throws here.
            bool ok = (bool)miIsSupported.Invoke(null, null);
            if (!ok)
            {
                // できれば対応バージョン文字列も表示してあげる（あれば）
                var spProp = vCheck.GetProperty("SupportedVersion", BindingFlags.Public | BindingFlags.Static);
                // Both version properties are optional. "Unknown" and the running editor version
                // fill in when they are missing.
                var cvProp = vCheck.GetProperty("CurrentVersion", BindingFlags.Public | BindingFlags.Static);
                string sv = (spProp?.GetValue(null) as string) ?? "Unknown";
                string cv = (cvProp?.GetValue(null) as string) ?? Application.unityVersion;

                EditorUtility.DisplayDialog(
                    "Unsupported Unity Version",
                    $"This tool can only be used with Unity {sv}.。\n" +
                    $"現在の Unity: {cv}\n\n" +
                    $"指定バージョンの Unity で使用してください。",
                    "OK");
                return false;
            }
            return true; // 指定バージョンならそのまま実行へ
        }

        object CreateFullController_BuilderPreferred()
        {
            // Tries VF.Feature first, then VF.Model, then a short-name scan. The type chosen here
            // determines the isModel flag in ConvertAndCloneOne.
            var t = FindType("VF.Feature.FullController") ?? FindType("VF.Model.Feature.FullController") ?? FindTypeShort("FullController");
            if (t != null) return Activator.CreateInstance(t);
            return null;
        }

        /// <summary>
        /// Strips entries without an asset reference from the controllers, menus and parameters
        /// sequences. As a side effect, GetBestSequenceTarget creates empty lists for any that are
        /// null.
        /// </summary>
        void ClearAllEmptySlots(object fullCtrl)
        {
            // controllers/menus/prms
            var entryType = FindNestedType(fullCtrl.GetType(), new[] { "ControllerEntry", "Controller", "AnimLayer" }, new[] { "Controller", "Anim" });
            // Each pass finds the entry type by name, then the sequence member holding that type,
            // then removes empty entries using that sequence's content names.
            var cSeq = GetBestSequenceTarget(fullCtrl, entryType, new[] { "controllers", "controller", "animators", "layers" });
            RemoveEmptyEntries(fullCtrl, cSeq, new[] { "controller", "animator", "file", "asset" });

            var menuType = FindNestedType(fullCtrl.GetType(), new[] { "MenuEntry", "Menu" }, new[] { "Menu" });
            var mSeq = GetBestSequenceTarget(fullCtrl, menuType, new[] { "menus", "menu" });
            RemoveEmptyEntries(fullCtrl, mSeq, new[] { "menu", "file", "asset", "subMenu" });

            var paramType = FindNestedType(fullCtrl.GetType(), new[] { "ParamsEntry", "ParametersEntry", "Params", "Parameters" }, new[] { "Param" });
            var pSeq = GetBestSequenceTarget(fullCtrl, paramType, new[] { "prms", "params", "parameters" });
            RemoveEmptyEntries(fullCtrl, pSeq, new[] { "parameters", "file", "asset", "expressionParameters" });
        }

        // リスト型として差し込む（優先名一致 → 互換探索）
        class SequenceTarget
        {
            /// <summary>
            /// The live sequence value. For arrays it is replaced whenever an append or removal
            /// builds a new array, and member is used to write that array back to the owner.
            /// </summary>
            public IList list;
            public MemberInfo member; // list を保持している場所
            public Type sequenceType; // List<T> or T[]
            /// <summary>
            /// The element type read from the member's declared type. It sizes the new arrays built
            /// by AppendToSequence and RemoveEmptyEntries.
            /// </summary>
            public Type elementType;
            /// <summary>
            /// True for array members, which must be rebuilt rather than changed in place.
            /// </summary>
            public bool isArray;
        }

        /// <summary>
        /// Finds an IList member of owner whose element type is compatible with elementType. The
        /// first member whose name contains a preferred token wins; otherwise the first compatible
        /// member is used. Null members are filled with an empty array or list on the way, even
        /// when they are not chosen.
        /// </summary>
        SequenceTarget GetBestSequenceTarget(object owner, Type elementType, string[] preferNames)
        {
            // A null element type means the entry type could not be found, so there is no target.
            if (owner == null || elementType == null) return null;
            // Covers instance fields and writable properties, public or not.
            var members = GetWritableMembers(owner.GetType()).Where(m => typeof(IList).IsAssignableFrom(GetMemberType(m))).ToList();

            SequenceTarget fallback = null;

            foreach (var m in members)
            {
                var seqType = GetMemberType(m);
                bool isArray = seqType.IsArray;
                // Arrays use their element type, and generic lists use their single type argument.
                // Non-generic lists have no element type and are skipped.
                var elemType = isArray ? seqType.GetElementType() : TryGetListElementType(seqType);
                if (elemType == null) continue;

                // Compatibility is checked in either direction, so an object-typed list also
                // matches.
                if (!elemType.IsAssignableFrom(elementType) && !elementType.IsAssignableFrom(elemType)) continue;

                var list = GetMemberValue(owner, m) as IList;
                if (list == null)
                {
                    if (isArray)
                    {
                        // A null array becomes an empty array, written back so later appends can
                        // replace it.
                        var empty = Array.CreateInstance(elemType, 0);
                        SetMemberValue(owner, m, empty);
                        list = empty;
                    }
                    else
                    {
                        // A list type without a parameterless constructor is skipped.
                        try { list = (IList)Activator.CreateInstance(seqType); SetMemberValue(owner, m, list); }
                        catch { continue; }
                    }
                }

                var cand = new SequenceTarget { list = list, member = m, sequenceType = seqType, elementType = elemType, isArray = isArray };

                // NameLike is a case-insensitive substring test, so "controllers" also matches the
                // token "controller".
                if (preferNames != null && preferNames.Any(n => NameLike(m, n)))
                    return cand;

                if (fallback == null) fallback = cand;
            }

            return fallback;
        }

        /// <summary>
        /// Appends one item, rebuilding fixed-size sequences. For example, an array of two becomes
        /// a new array of three with the item at index 2, and that array is written back to the
        /// owner.
        /// </summary>
        void AppendToSequence(object owner, SequenceTarget seq, object item)
        {
            if (seq == null || seq.list == null) return;
            if (seq.list.IsFixedSize || seq.isArray)
            {
                var len = (seq.list is Array arr) ? arr.Length : seq.list.Count;
                var newArr = Array.CreateInstance(seq.elementType, len + 1);
                if (seq.list is Array src)
                    Array.Copy(src, newArr, len);
                else
                    for (int i = 0; i < len; i++) newArr.SetValue(seq.list[i], i);
                newArr.SetValue(item, len);
                SetMemberValue(owner, seq.member, newArr);
                // Updated so that later appends and removals in the same run see the new array.
                seq.list = newArr;
            }
            else
            {
                // Growable lists are changed in place, so the owner already holds the result.
                seq.list.Add(item);
            }
        }

        /// <summary>
        /// Keeps only entries that reference something, preserving their order. Arrays are rebuilt
        /// and written back; lists are cleared and refilled in place.
        /// </summary>
        void RemoveEmptyEntries(object owner, SequenceTarget seq, string[] contentTokens)
        {
            if (seq == null || seq.list == null) return;

            var kept = new List<object>();
            foreach (var e in seq.list)
            {
                if (!IsEntryEmpty(e, contentTokens)) kept.Add(e);
            }

            // Nothing removed means nothing is written back.
            if (kept.Count == seq.list.Count) return;

            if (seq.isArray || seq.list.IsFixedSize)
            {
                var arr = Array.CreateInstance(seq.elementType, kept.Count);
                for (int i = 0; i < kept.Count; i++) arr.SetValue(kept[i], i);
                SetMemberValue(owner, seq.member, arr);
                seq.list = arr;
            }
            else
            {
                seq.list.Clear();
                foreach (var k in kept) seq.list.Add(k);
            }
        }

        // “空”判定：ラッパ内部に有効な参照（Guid/Path/Asset/GUID）が1つでもあれば「空ではない」
        bool IsEntryEmpty(object entry, string[] contentTokens)
        {
            // A null entry counts as empty.
            if (entry == null) return true;
            var t = entry.GetType();

            // The entry is non-empty if any member holds a live Unity object or a class-typed
            // wrapper that is itself non-empty. Strings and value types directly on the entry are
            // ignored here.
            var members = GetWritableMembers(t);
            foreach (var m in members)
            {
                var mt = GetMemberType(m);
                var v = GetMemberValue(entry, m);
                // The "as" cast in a bool context applies Unity's check for destroyed objects.
                if (typeof(UnityEngine.Object).IsAssignableFrom(mt) && v as UnityEngine.Object) return false;
                if (mt.IsClass && !typeof(UnityEngine.Object).IsAssignableFrom(mt) && v != null)
                {
                    if (!IsWrapperEmpty(v, contentTokens)) return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Decides whether a wrapper holds a reference. A live Unity object, a non-empty string in
        /// a member named like guid, path or a content token, a non-empty System.Guid, or a
        /// non-empty UnityEditor.GUID counts; nested class members are checked recursively.
        /// </summary>
        bool IsWrapperEmpty(object wrapper, string[] contentTokens)
        {
            var t = wrapper.GetType();
            foreach (var m in GetWritableMembers(t))
            {
                var mt = GetMemberType(m);
                var v = GetMemberValue(wrapper, m);
                if (v == null) continue;

                if (typeof(UnityEngine.Object).IsAssignableFrom(mt) && v as UnityEngine.Object) return false;
                if (mt == typeof(string))
                {
                    var s = (string)v;
                    if (string.IsNullOrEmpty(s)) continue;
                    // GuidLike/PathLike を優先、もしくは既知のノイズ名は無視
                    if (NameLike(m, "guid") || NameLike(m, "path") || HasAnyToken(m, contentTokens)) return false;
                    continue;
                }
                if (mt == typeof(System.Guid))
                {
                    if (!object.Equals(v, System.Guid.Empty)) return false;
                    continue;
                }
                if (mt.FullName == "UnityEditor.GUID")
                {
                    // UnityEditor.GUID is compared against its static Empty property; if that
                    // property is missing, comparison against null means any value counts as set.
                    var pEmpty = mt.GetProperty("Empty", BindingFlags.Static | BindingFlags.Public);
                    var empty = pEmpty != null ? pEmpty.GetValue(null) : null;
                    if (!object.Equals(v, empty)) return false;
                    continue;
                }
                if (mt.IsClass && !typeof(UnityEngine.Object).IsAssignableFrom(mt))
                {
                    // 再帰
                    if (!IsWrapperEmpty(v, contentTokens)) return false;
                }
            }
            return true;
        }

        /// <summary>
        /// True when the member's name contains any token, ignoring case; null tokens give false.
        /// </summary>
        bool HasAnyToken(MemberInfo m, string[] tokens)
        {
            if (tokens == null) return false;
            foreach (var tk in tokens) if (NameLike(m, tk)) return true;
            return false;
        }

        /// <summary>
        /// VRCMenu エントリの重複を guid（GuidLike）で除去。sequence は list/array どちらも対応。
        /// </summary>
        void RemoveDuplicateMenuEntries(object owner, SequenceTarget seq)
        {
            // Removes later entries whose asset identifier repeats an earlier one. For example,
            // entries A(g1), B(g1), C(none) become A, C, because entries without an identifier are
            // always kept.
            if (seq == null || seq.list == null) return;

            var kept = new List<object>();
            // Identifiers are compared ignoring case.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var e in seq.list)
            {
                var guid = ExtractGuidLike(e);
                if (!string.IsNullOrEmpty(guid))
                {
                    if (seen.Contains(guid)) continue;
                    seen.Add(guid);
                }
                kept.Add(e);
            }

            // Nothing removed means nothing is written back.
            if (kept.Count == seq.list.Count) return;

            if (seq.isArray || seq.list.IsFixedSize)
            {
                var arr = Array.CreateInstance(seq.elementType, kept.Count);
                for (int i = 0; i < kept.Count; i++) arr.SetValue(kept[i], i);
                SetMemberValue(owner, seq.member, arr);
                seq.list = arr;
            }
            else
            {
                seq.list.Clear();
                foreach (var k in kept) seq.list.Add(k);
            }
        }

        /// <summary>
        /// Returns the first identifier found by scanning members in declaration order, fields
        /// before properties: a string member named like guid, any System.Guid or UnityEditor.GUID,
        /// the GUID of a referenced asset, or the same search inside a nested wrapper.
        /// </summary>
        string ExtractGuidLike(object entryOrWrapper)
        {
            if (entryOrWrapper == null) return null;
            var t = entryOrWrapper.GetType();
            foreach (var m in GetWritableMembers(t))
            {
                var mt = GetMemberType(m);
                var v = GetMemberValue(entryOrWrapper, m);
                if (v == null) continue;

                // An empty string is returned as-is; callers treat it as no identifier.
                if (mt == typeof(string) && NameLike(m, "guid")) return (string)v;
                if (mt == typeof(System.Guid)) return ((System.Guid)v).ToString();
                if (mt.FullName == "UnityEditor.GUID") return v.ToString();
                if (typeof(UnityEngine.Object).IsAssignableFrom(mt))
                {
                    // An object not saved as an asset has no path, so the scan moves on to later
                    // members.
                    var p = AssetDatabase.GetAssetPath(v as UnityEngine.Object);
                    if (!string.IsNullOrEmpty(p)) return AssetDatabase.AssetPathToGUID(p);
                }
                if (mt.IsClass && !typeof(UnityEngine.Object).IsAssignableFrom(mt))
                {
                    var s = ExtractGuidLike(v);
                    if (!string.IsNullOrEmpty(s)) return s;
                }
            }
            return null;
        }

        // メンバーを名前で選ぶ（優先名に一致するものがあればそちらを優先）
        MemberInfo PickByName(List<MemberInfo> candidates, string[] preferredNames)
        {
            // For each preferred name in order, an exact ordinal match is tried before a
            // case-insensitive substring match; the first name with any hit decides. For example,
            // with members {menuFile, menu} and the name "menu", the exact "menu" wins.
            if (candidates == null || candidates.Count == 0) return null;
            if (preferredNames != null && preferredNames.Length > 0)
            {
                foreach (var nm in preferredNames)
                {
                    var exact = candidates.FirstOrDefault(m => string.Equals(m.Name, nm, StringComparison.Ordinal));
                    if (exact != null) return exact;
                    var like = candidates.FirstOrDefault(m => m.Name.IndexOf(nm, StringComparison.OrdinalIgnoreCase) >= 0);
                    if (like != null) return like;
                }
            }
            // When nothing matches, the first candidate is used, so any member of a suitable kind
            // still receives the value.
            return candidates.First();
        }
        /// <summary>
        /// Stores a Unity object in an entry. It goes directly into an Object-typed member when one
        /// exists; otherwise a new wrapper instance is created and filled with the object and its
        /// asset GUID and path. The value must fit the chosen member's type, because SetMemberValue
        /// does no conversion.
        /// </summary>
        void AssignObjectIntoEntry(object entry, UnityEngine.Object obj, string[] preferredNames)
        {
            var t = entry.GetType();
            // 1) エントリ直下に UnityEngine.Object が持てる
            var directCandidates = GetWritableMembers(t).Where(m => typeof(UnityEngine.Object).IsAssignableFrom(GetMemberType(m))).ToList();
            // Prefers the member named like one of preferredNames among the Object-typed members.
            var directMember = PickByName(directCandidates, preferredNames);
            if (directMember != null) { SetMemberValue(entry, directMember, obj); return; }

            // 2) ラッパを生やして Object/GUID/Path/Name を丁寧に埋める
            var wrapperCandidates = GetWritableMembers(t).Where(m => {
                var mt = GetMemberType(m);
                return mt.IsClass && !typeof(UnityEngine.Object).IsAssignableFrom(mt);
            }).ToList();

            // The wrapper is picked among class-typed members that are not Unity objects, again by
            // preferred name.
            var wrapperMember = PickByName(wrapperCandidates, preferredNames);
            if (wrapperMember == null) return;

            var wType = GetMemberType(wrapperMember);
            // A new wrapper is built each time, replacing whatever the member held.
            var wrapper = Activator.CreateInstance(wType);
            bool set = false;

            // 1) ラッパ内の UnityEngine.Object 直持ち
            foreach (var m in GetWritableMembers(wType))
            {
                var mt = GetMemberType(m);
                // Every Object-typed member inside the wrapper receives the object.
                if (typeof(UnityEngine.Object).IsAssignableFrom(mt))
                {
                    SetMemberValue(wrapper, m, obj);
                    set = true;
                }
            }

            // 2) GUID / Path のテキスト系
            var path = AssetDatabase.GetAssetPath(obj);
            // An unsaved object has no path, so guid stays null and only direct references are
            // filled.
            var guid = string.IsNullOrEmpty(path) ? null : AssetDatabase.AssetPathToGUID(path);

            foreach (var m in GetWritableMembers(wType))
            {
                var mt = GetMemberType(m);

                if (mt == typeof(string))
                {
                    // String members named like guid get the GUID, and those named like path get
                    // the asset path.
                    if (!string.IsNullOrEmpty(guid) && NameLike(m, "guid")) { SetMemberValue(wrapper, m, guid); set = true; }
                    if (!string.IsNullOrEmpty(path) && NameLike(m, "path")) { SetMemberValue(wrapper, m, path); set = true; }
                }
                else if (mt == typeof(System.Guid) && !string.IsNullOrEmpty(guid))
                {
                    // Guid.TryParse accepts a Unity GUID's 32 hex digits, since that is the "N"
                    // format.
                    if (Guid.TryParse(guid, out var g)) { SetMemberValue(wrapper, m, g); set = true; }
                }
                else if (mt.FullName == "UnityEditor.GUID" && !string.IsNullOrEmpty(guid))
                {
                    // A UnityEditor.GUID is built through a string constructor or a static Parse
                    // method; any failure leaves the member unset.
                    try
                    {
                        var ctor = mt.GetConstructor(new[] { typeof(string) });
                        if (ctor != null)
                        {
                            var gv = ctor.Invoke(new object[] { guid });
                            SetMemberValue(wrapper, m, gv); set = true;
                        }
                        else
                        {
                            var parse = mt.GetMethod("Parse", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(string) }, null);
                            if (parse != null)
                            {
                                var gv = parse.Invoke(null, new object[] { guid });
                                SetMemberValue(wrapper, m, gv); set = true;
                            }
                        }
                    }
                    catch { }
                }
            }

            // The wrapper is attached only if something was filled, so the entry otherwise stays
            // empty and callers can detect that.
            if (set) SetMemberValue(entry, wrapperMember, wrapper);
        }
        /// <summary>
        /// Copies a layer type enum into the entry. A member of the same enum type receives it
        /// directly; otherwise the value's name is parsed into an enum member named like "type" or
        /// "layer". For example, a value named FX sets a member that has an FX constant.
        /// </summary>
        void AssignLayerTypeIntoEntry(object entry, object maLayerType)
        {
            if (maLayerType == null) return;
            // 同名 enum 直挿し
            foreach (var m in GetWritableMembers(entry.GetType()))
            {
                var mt = GetMemberType(m);
                // The first member of the exact same enum type receives the value as-is.
                if (mt.IsEnum && mt == maLayerType.GetType())
                {
                    SetMemberValue(entry, m, maLayerType);
                    return;
                }
            }

            // 型名 enum を名前一致探索
            foreach (var m in GetWritableMembers(entry.GetType()))
            {
                var mt = GetMemberType(m);
                if (!mt.IsEnum) continue;
                // Enum.Parse is case-sensitive; a name missing from the target enum throws, and
                // the next candidate member is tried.
                if (NameLike(m, "type") || NameLike(m, "layer"))
                {
                    try
                    {
                        var parsedEnum = Enum.Parse(mt, maLayerType.ToString());
                        SetMemberValue(entry, m, parsedEnum); return;
                    }
                    catch { }
                }
            }
        }

        // ========== pathRewriteRules にクローン名を追記する ==========
        void TryAddPathRewriteFromPrefix(object fullCtrl, string cloneRootName)
        {
            // A null controller or empty clone name adds no rule.
            if (string.IsNullOrEmpty(cloneRootName) || fullCtrl == null) return;

            // ルール型を特定（ネスト型を優先、次に名前一致）
            var ruleType = FindNestedType(fullCtrl.GetType(),
                                        new[] { "PathRewriteRule", "PathRewrite", "RewritePathRule", "PathRule" },
                                        new[] { "Path", "Rewrite" });
            // The rule type is the nested type whose name contains "Path" or "Rewrite", preferring
            // "PathRewriteRule".
            if (ruleType == null) return;

            // FullController側の配列/リストを特定
            var seq = GetBestSequenceTarget(fullCtrl, ruleType,
                        new[] { "pathRewriteRules", "rewritePaths", "pathRewrites", "rewriteRules", "rules" });
            // If no list or array of rules exists, nothing is added.
            if (seq == null) return;

            // 既に同じルールがあれば二重付与しない
            if (ContainsRuleWithPrefix(seq, cloneRootName)) return;

            // The rule type needs a parameterless constructor.
            var rule = Activator.CreateInstance(ruleType);

            // クローン名で始まるパスの接頭辞を取り除くルールを追記
            var fromKeys = new[] { "ifAnimatedPathHasThisPrefix", "ifPathHasThisPrefix", "oldPrefix", "fromPrefix", "srcPrefix", "from", "prefix", "searchPrefix" };
            var toKeys = new[] { "replaceWithThisPrefix", "newPrefix", "toPrefix", "rewriteTo", "to", "destPrefix" };

            // The clone name goes into the first string member, in member order, whose name
            // contains any of the keys. For example, a rule with a field
            // "ifAnimatedPathHasThisPrefix" receives "VRCF_Avatar".
            bool setFrom = TrySetStringLike(rule, fromKeys, cloneRootName);
            TrySetStringLike(rule, toKeys, ""); // 変換先は空のまま
            // When no direct member matches, nested objects are searched, and created if null,
            // until a match is found.
            if (!setFrom) TrySetStringLike_Deep(rule, fromKeys, cloneRootName);
            TrySetStringLike_Deep(rule, toKeys, ""); // 変換先は空のまま

            // The rule is appended after any existing rules.
            AppendToSequence(fullCtrl, seq, rule);
        }

        /// <summary>
        /// True when any rule's source prefix equals the clone name exactly. This makes running
        /// twice on the same controller add the rule only once.
        /// </summary>
        bool ContainsRuleWithPrefix(SequenceTarget seq, string prefix)
        {
            if (seq == null || seq.list == null) return false;
            foreach (var r in seq.list)
            {
                // The direct lookup is tried first, then the nested one, because a rule may hold
                // its strings in a sub-object.
                var p = GetStringLike(r, new[] { "ifAnimatedPathHasThisPrefix", "ifPathHasThisPrefix", "oldPrefix", "fromPrefix", "srcPrefix", "from", "prefix", "searchPrefix" });
                if (p == prefix) return true;
                p = GetStringLike_Deep(r, new[] { "ifAnimatedPathHasThisPrefix", "ifPathHasThisPrefix", "oldPrefix", "fromPrefix", "srcPrefix", "from", "prefix", "searchPrefix" });
                if (p == prefix) return true;
            }
            return false;
        }

        // ========== プリセット／生成とハッシュ ==========

        // 既存アセットと同内容なら再利用、なければ採用して返す
        VRCExpressionsMenu UnifyExistingMenuAsset(VRCExpressionsMenu asset)
        {
            // Null stays null, so the caller's fallback applies.
            if (!asset) return null;
            var hash = ComputeMenuHash(asset);
            // Returns the asset already registered for this content, which can be a different file
            // with the same controls; otherwise registers this asset for later matches.
            if (_menuHashToAsset.TryGetValue(hash, out var existing))
                return existing;
            _menuHashToAsset[hash] = asset;
            return asset;
        }

        // prefab名の VRCMENU（ルートに1ボタン）で包む。名称はプレハブ名準拠。
        VRCExpressionsMenu WrapMenuIntoPrefabNamedVRCMENU(GameObject source,
                                                        GameObject clone,
                                                        VRCExpressionsMenu currentMenu,
                                                        string preferredRootFolder)
        {
            // Nothing to wrap, or no clone to name the wrapper after, returns the menu unchanged.
            if (!currentMenu || !clone) return currentMenu;

            // --- prefab の基底名を取得（バリアント対策） ---
            string baseName = ResolvePrefabBaseName(source, clone);

            // 望む保存名
            string desiredName = baseName + "_VRCMENU";

            // 既に同名で、かつ先頭が「自分を指す SubMenu」なら二重包装しない
            // （保存済みアセットでも OK）
            if (currentMenu.name == desiredName &&
                currentMenu.controls != null && currentMenu.controls.Count == 1)
            {
                // A menu already carrying the wrapper name with a single SubMenu control is
                // returned without being wrapped again.
                var top = currentMenu.controls[0];
                if (top != null &&
                    top.type == VRCExpressionsMenu.Control.ControlType.SubMenu &&
                    top.subMenu)
                {
                    return currentMenu; // 正しい包装が既に完了
                }
            }

            // --- アセット保存先（outputRootFolder を尊重） ---
            string outDir = ResolveOutputDir(preferredRootFolder, clone.name, "Menus");
            // For example, base name "Avatar" gives "<root>/Menus/Avatar_VRCMENU.asset".
            string assetPath = $"{outDir}/{Sanitize(desiredName)}.asset";

            // 既存があれば上書きせず流用（無ければ新規）
            var rootSave = AssetDatabase.LoadAssetAtPath<VRCExpressionsMenu>(assetPath);
            // A new wrapper asset is created with an empty control list.
            if (!rootSave)
            {
                rootSave = ScriptableObject.CreateInstance<VRCExpressionsMenu>();
                rootSave.name = desiredName;
                rootSave.controls = new List<VRCExpressionsMenu.Control>();
                AssetDatabase.CreateAsset(rootSave, assetPath);
            }
            else
            {
                // An existing file at that path is reused, and its controls are replaced below, so
                // a rerun overwrites the earlier wrapper's button.
                rootSave.name = desiredName;
                if (rootSave.controls == null) rootSave.controls = new List<VRCExpressionsMenu.Control>();
            }

            // 子メニュー（SubMenu ボタン）をプレハブ名で包む
            var control = new VRCExpressionsMenu.Control
            {
                name        = baseName,  // ラベルはプレハブ名
                type        = VRCExpressionsMenu.Control.ControlType.SubMenu,
                subMenu     = currentMenu,           // 子は上で得たメニュー
                value       = 0f,
                icon        = null,
                parameter   = new VRCExpressionsMenu.Control.Parameter { name = "" },
                subParameters = Array.Empty<VRCExpressionsMenu.Control.Parameter>(),
                labels      = Array.Empty<VRCExpressionsMenu.Control.Label>(),
                style       = VRCExpressionsMenu.Control.Style.Style1
            };

            // The wrapper always holds exactly one SubMenu button, labelled with the base name and
            // opening currentMenu.
            rootSave.controls = new List<VRCExpressionsMenu.Control> { control };

            EditorUtility.SetDirty(rootSave);
            // Saved immediately so the Model variant sees an asset path when the menu is attached.
            AssetDatabase.SaveAssets();
            return rootSave;
        }
        /// <summary>
        /// Picks a display name for the wrapper. The first step that yields an object wins, in this
        /// order: the prefab asset's own name, the clone's source prefab, the source's prefab, and
        /// finally the plain name of the source, the clone or "Avatar".
        /// </summary>
        static string ResolvePrefabBaseName(GameObject source, GameObject clone)
        {
            // 1) 入力が Prefab アセットならそのファイル名を使う（最も確実）
            if (source && PrefabUtility.IsPartOfPrefabAsset(source))
                return source.name;

            // 2) クローンから Prefab Asset をたどる（入力が Prefab インスタンスのはずなので対応が取れる）
            if (clone)
            {
                var assetRoot = PrefabUtility.GetCorrespondingObjectFromSource(clone);
                if (assetRoot) return assetRoot.name;

                // 念のため Original 参照も試す
                assetRoot = PrefabUtility.GetCorrespondingObjectFromOriginalSource(clone);
                if (assetRoot) return assetRoot.name;
            }

            // 3) それでも取れなければ source 経由
            if (source)
            {
                var assetRoot = PrefabUtility.GetCorrespondingObjectFromSource(source);
                if (assetRoot) return assetRoot.name;

                assetRoot = PrefabUtility.GetCorrespondingObjectFromOriginalSource(source);
                if (assetRoot) return assetRoot.name;

                // ここまでシーンインスタンスだけ来ていた場合のフォールバック
                return source.name;
            }

            // どうしても見つからなければ適当に
            return clone ? clone.name : "Avatar";
        }

        // MA の Installer / MenuItem からメニューを生成（同内容があれば再利用）。
        //   新規分は preferredRootFolder を反映した場所へ保存（Assets外は自動回避）。
        VRCExpressionsMenu GenerateMenuAssetFromMA_UsingCache(GameObject root, string preferredRootFolder)
        {
            // 初回構築（この時点では Asset を作らない）
            var created = new List<VRCExpressionsMenu>();

            // For example, a clone named "VRCF_Avatar" gives "VRCF_Avatar_Menu_Generated".
            var baseName = root.name + "_Menu_Generated";
            // Builds the menu tree in memory only. created receives every menu instance made, so
            // unused ones can be destroyed later.
            var rootMenu = BuildMenuFromMA_NoAsset(root, baseName, created);

            // DAG→Tree を正規化（同内容のサブメニューを1つに畳む）
            // The out list holds the unique menus of the normalized tree, which are the ones saved
            // below.
            var normalizedRoot = CanonicalizeMenuTree(rootMenu, out var uniqueMenus);

            // この時点でハッシュ計算（すべての VRCExpressionsMenu.Control に対する再帰）
            string hash = ComputeMenuHash(normalizedRoot);

            // When a menu with the same content is already known, the in-memory menus that are not
            // part of the tree's canonical set and have no asset path are destroyed.
            if (_menuHashToAsset.TryGetValue(hash, out var existing))
            {
                // 作りかけでキャッシュに載っていないメニューは破棄（＝鏡像/重複を残さない）
                //   normalizedRoot から到達できた canonical 群以外が created に残っていれば削除。
                foreach (var m in created)
                {
                    if (!uniqueMenus.Contains(m) && string.IsNullOrEmpty(AssetDatabase.GetAssetPath(m)))
                        UnityEngine.Object.DestroyImmediate(m, true);
                }
                return existing; // 同内容がプロジェクト or キャッシュにあり
            }

            // 保存先を厳密に解決（prefab 名のフォルダ配下）
            string outDir = ResolveOutputDir(preferredRootFolder, root.name, "Menus");

            // この時点で“必ず保存”して dangling を排除（ただし normalizedRoot から参照されたキャノニカルだけ）
            //    → normalizedRoot 以下の重複子は一つに畳まれているので、未参照の幽霊は残らない
            int idx = 0;
            // Each new canonical menu gets a running index in its file name, so menus with the
            // same name do not collide; a path already taken by an earlier file gets a unique one.
            foreach (var m in uniqueMenus)
            {
                // Only canonical menus not yet saved become assets; menus replaced by existing
                // project assets are already on disk.
                if (m && string.IsNullOrEmpty(AssetDatabase.GetAssetPath(m)))
                {
                    // For example, two menus named "Hat_Menu" become "Hat_Menu_0.asset" and
                    // "Hat_Menu_1.asset", and GenerateUniqueAssetPath appends a number when a file
                    // exists.
                    var path = AssetDatabase.GenerateUniqueAssetPath($"{outDir}/{Sanitize(m.name)}_{idx++}.asset");
                    AssetDatabase.CreateAsset(m, path);
                }
            }
            // Saved and refreshed before caching, so the cached root has an asset path.
            AssetDatabase.SaveAssets();
            AssetDatabase.Refresh();

            // Cache 登録（保存後）
            _menuHashToAsset[hash] = normalizedRoot;
            // Returns the in-memory root, which after saving is now a project asset.
            return normalizedRoot;
        }

        /// <summary>
        /// Control ツリー全体を走査し、VRCExpressionsMenu のノード単位で同値シグネチャにより重複を統合。
        /// SubMenu の参照も正規化済み canonical に差し替える。
        /// 返り値: 正規化後のルート（uniqueMenus には「ツリー内のユニーク VRCExpressionsMenu 群」を返す）
        /// </summary>
        VRCExpressionsMenu CanonicalizeMenuTree(VRCExpressionsMenu root, out List<VRCExpressionsMenu> uniqueMenus)
        {
            // Maps a content signature to the first menu seen with that signature in this tree.
            var canonicalLocal = new Dictionary<string, VRCExpressionsMenu>();  // signature -> canonical menu instance

            // Maps each menu visited to the menu that replaces it.
            var visited = new Dictionary<VRCExpressionsMenu, VRCExpressionsMenu>();  // menu -> its canonical menu

            // Post-order walk: submenus are canonicalized first, then the node itself becomes a
            // project asset with the same hash, an earlier identical node in this tree, or a new
            // canonical entry.
            VRCExpressionsMenu Walk(VRCExpressionsMenu m)
            {
                // Already visited menus return their canonical menu; one still being walked returns
                // itself, which stops cycles.
                if (!m) return m;
                if (visited.TryGetValue(m, out var seen)) return seen;
                // The node is registered as its own replacement before its children are walked,
                // which is what stops cycles.
                visited[m] = m;

                // 子(SubMenu)を先に正規化
                foreach (var c in (m.controls ?? new List<VRCExpressionsMenu.Control>()))
                {
                    // Submenu references are rewritten in place on the menus being walked.
                    if (c != null && c.subMenu)
                        c.subMenu = Walk(c.subMenu);
                }

                // このノードのシグネチャを計算
                string sig = ComputeMenuHash(m);

                // 1) プロジェクトにすでに在るなら、それを採用
                if (_menuHashToAsset.TryGetValue(sig, out var existing))
                    return visited[m] = existing;

                // 2) この木の中ですでに canonical が在るならそれを採用（鏡像・相互参照の畳み込み）
                if (canonicalLocal.TryGetValue(sig, out var canon))
                    return visited[m] = canon;

                // 3) 初出ノードを canonical 登録
                canonicalLocal[sig] = m;
                // First occurrence of its signature, so it is kept.
                return m;
            }

            var newRoot = Walk(root);
            // Only locally canonical menus are listed. For example, a tree with two identical
            // submenus A and B lists A and the root, and B's parent control now points at A.
            uniqueMenus = canonicalLocal.Values.ToList();
            return newRoot;
        }

        /// <summary>
        /// Builds an unsaved menu from the clone. The root receives copies of every installer
        /// menu's top-level controls, followed by one control per Modular Avatar menu item directly
        /// under the root; item submenus are built recursively from child items.
        /// </summary>
        VRCExpressionsMenu BuildMenuFromMA_NoAsset(GameObject root, string baseName, List<VRCExpressionsMenu> createdOut)
        {
            // 子トランスフォーム→メニュー のキャッシュで共有
            var cache = new Dictionary<Transform, VRCExpressionsMenu>();
            // A null output list is allowed; the menus are then tracked only locally.
            var created = createdOut ?? new List<VRCExpressionsMenu>();

            // Transform 配下の MenuItem から in-memory のサブメニューを再帰的に作る
            VRCExpressionsMenu BuildUnder(Transform t)
            {
                // The cache is keyed by transform, so the same transform reached twice shares one
                // submenu.
                if (cache.TryGetValue(t, out var m)) return m;
                var submenu = ScriptableObject.CreateInstance<VRCExpressionsMenu>();
                // For example, a transform "Hats" produces a submenu named "Hats_Menu".
                submenu.name = t.name + "_Menu";
                created.Add(submenu);
                // Cached before the children are built, so an item pointing back at an ancestor
                // gets the menu under construction and recursion stops.
                cache[t] = submenu;

                foreach (var child in CollectDirectMenuItemsUnder(t, includeInactive))
                {
                    var childCtrl = CreateControlFromMenuItem(child, BuildUnder);
                    // Items that produce no control are left out.
                    if (childCtrl != null) submenu.controls.Add(childCtrl);
                }
                return submenu;
            }

            var rootMenu = ScriptableObject.CreateInstance<VRCExpressionsMenu>();
            rootMenu.name = baseName;
            // Recorded so the caller can destroy the root if it is discarded.
            created.Add(rootMenu); // 作ったことだけ記録

            // 1) MenuInstaller の appendMenu を末尾に追加（重複参照は VRCExpressionsMenu の SubMenu として参照される仕様）
            foreach (var inst in root.GetComponentsInChildren<nadena.dev.modular_avatar.core.ModularAvatarMenuInstaller>(includeInactive))
            {
                if (inst && inst.menuToAppend)
                {
                    // Controls are copied individually, while their submenus stay shared
                    // references to the installer menu's assets.
                    foreach (var c in inst.menuToAppend.controls)
                        rootMenu.controls.Add(CloneControl(c));
                }
            }

            // 2) 直下の MenuItem → その MenuItem の childen が menu になる
            foreach (var mi in CollectDirectMenuItemsUnder(root.transform, includeInactive))
            {
                // Only items directly under the root are read here; deeper items are reached
                // through submenu recursion.
                var ctrl = CreateControlFromMenuItem(mi, BuildUnder);

                if (ctrl != null) rootMenu.controls.Add(ctrl);
            }

            return rootMenu;
        }

        /// <summary>
        /// Returns the menu item components on immediate children only, in child order. With
        /// incInactive false, children that are inactive in the hierarchy are skipped.
        /// </summary>
        static List<nadena.dev.modular_avatar.core.ModularAvatarMenuItem> CollectDirectMenuItemsUnder(Transform t, bool incInactive)
        {
            var list = new List<nadena.dev.modular_avatar.core.ModularAvatarMenuItem>();
            for (int i = 0; i < t.childCount; i++)
            {
                var child = t.GetChild(i);
                if (!incInactive && !child.gameObject.activeInHierarchy) continue;
                var mi = child.GetComponent<nadena.dev.modular_avatar.core.ModularAvatarMenuItem>();
                if (mi != null) list.Add(mi);
            }
            return list;
        }

        /// <summary>
        /// Converts one Modular Avatar menu item into a VRChat menu control by reading its portable
        /// control reflectively. Missing pieces become defaults: no icon, Toggle type, value 0 and
        /// empty parameter names.
        /// </summary>
        VRCExpressionsMenu.Control CreateControlFromMenuItem(nadena.dev.modular_avatar.core.ModularAvatarMenuItem item, Func<Transform, VRCExpressionsMenu> buildUnder)
        {
            // portable control を吸い上げる（リフレクションで安全に読む）
            var pc = GetPortableControl(item); // "PortableControl" / "portableControl" / "Control"...
            // The label wins over the GameObject name when it is non-empty.
            var ctrl = new VRCExpressionsMenu.Control {
                name       = string.IsNullOrEmpty(item.label) ? item.gameObject.name : item.label,
                icon       = GetField<Texture2D>(pc, "Icon", "icon"),
                type       = ToVRCType(pc),
                value      = GetFieldFloat(pc, "Value", "value"),
                parameter  = new VRCExpressionsMenu.Control.Parameter { name = Safe(GetField<string>(pc,"Parameter","parameter")) },
                subParameters = (GetEnumerable<string>(pc,"SubParameters","subParameters") ?? Array.Empty<string>())
                                .Select(s => new VRCExpressionsMenu.Control.Parameter{ name=Safe(s) })
                                .ToArray(),
                labels     = (GetEnumerable(pc,"Labels","labels") ?? Array.Empty<object>())
                                .Cast<object>()
                                .Select(l => new VRCExpressionsMenu.Control.Label{
                                    name = Safe(GetField<string>(l, "Name", "name")),
                                    icon = GetField<Texture2D>(l, "Icon", "icon")
                                }).ToArray()
            };

            // Only SubMenu controls get a submenu; all other types keep subMenu null.
            if (ctrl.type == VRCExpressionsMenu.Control.ControlType.SubMenu)
            {
                // MenuSource/VRChatSubMenu は文字列名で取る（ModularAvatarの内部列挙にも依存しない）
                var srcStr = (GetField(item, "MenuSource", "menuSource")?.ToString()) ?? "";
                // The menu source is compared by its enum name, so no compiled dependency on that
                // enum is needed.
                if (srcStr.Contains("MenuAsset"))
                {
                    // VRCのVRCExpressionsMenu参照をそのまま子メニューにする
                    ctrl.subMenu = GetField<VRCExpressionsMenu>(pc, "VRChatSubMenu", "SubMenu", "subMenu");
                }
                else
                {
                    // Child items come from the configured other object when that holds a
                    // GameObject, and from the item's own children otherwise. For example, "Hats"
                    // with children "Cap" and "Beanie" yields a submenu with two controls.
                    var other = GetField<UnityEngine.Object>(item, "menuSource_otherObjectChildren") as GameObject;
                    var childrenRoot = other ? other.transform : item.transform;
                    ctrl.subMenu = buildUnder(childrenRoot); // ← Asset化しない
                }
            }

            return ctrl;
        }

        /// <summary>
        /// Copies parameters and labels into new objects while sharing the submenu reference. A
        /// null parameter becomes an empty name.
        /// </summary>
        static VRCExpressionsMenu.Control CloneControl(VRCExpressionsMenu.Control c)
        {
            return new VRCExpressionsMenu.Control {
                name        = c.name,
                icon        = c.icon,
                type        = c.type,
                value       = c.value,
                parameter   = new VRCExpressionsMenu.Control.Parameter { name = c.parameter?.name ?? string.Empty },
                subParameters = (c.subParameters ?? Array.Empty<VRCExpressionsMenu.Control.Parameter>())
                                .Select(p => new VRCExpressionsMenu.Control.Parameter { name = p.name }).ToArray(),
                labels        = (c.labels ?? Array.Empty<VRCExpressionsMenu.Control.Label>())
                                .Select(l => new VRCExpressionsMenu.Control.Label { name = l.name, icon = l.icon }).ToArray(),
                subMenu     = c.subMenu // 共有参照にしておく（必要ならハッシュで結局マージされる）
            };
        }

        /// <summary>
        /// Reads the type's name and returns the first match among Button, Toggle, SubMenu,
        /// TwoAxis, FourAxis and Radial, in that order and case-sensitively. For example,
        /// "RadialPuppet" gives RadialPuppet.
        /// </summary>
        static VRCExpressionsMenu.Control.ControlType ToVRCType(object portableControl)
        {
            // PortableControl.Type を雑に解釈
            var s = GetField(portableControl, "Type", "type")?.ToString() ?? "";
            if (s.Contains("Button"))    return VRCExpressionsMenu.Control.ControlType.Button;
            if (s.Contains("Toggle"))    return VRCExpressionsMenu.Control.ControlType.Toggle;
            if (s.Contains("SubMenu"))   return VRCExpressionsMenu.Control.ControlType.SubMenu;
            if (s.Contains("TwoAxis"))   return VRCExpressionsMenu.Control.ControlType.TwoAxisPuppet;
            if (s.Contains("FourAxis"))  return VRCExpressionsMenu.Control.ControlType.FourAxisPuppet;
            if (s.Contains("Radial"))    return VRCExpressionsMenu.Control.ControlType.RadialPuppet;
            // 不明時はToggle寄り（VRCFuryで既存ASOをそのまま使う運用ならASO側が完全正だが、最低維持重視）
            return VRCExpressionsMenu.Control.ControlType.Toggle;
        }

        /// <summary>
        /// Null becomes an empty string, so names stored in controls are never null.
        /// </summary>
        static string Safe(string s) => string.IsNullOrEmpty(s) ? string.Empty : s;

        // 正規化前＝“アセット化前”でも安定比較できるハッシュ
        string ComputeMenuHash(VRCExpressionsMenu menu)
        {
            // A missing menu hashes to the literal "null" without SHA-256, so it matches only
            // other missing menus.
            if (!menu) return "null";

            var signature = new StringBuilder();
            // Menus already written in this call are remembered.
            var visitedSig = new HashSet<VRCExpressionsMenu>();

            void Walk(VRCExpressionsMenu m)
            {
                if (!m) { signature.Append("|NULL|"); return; }
                // Any menu met again, through a cycle or through a second reference, writes
                // "|CYCLE|" in place of its contents.
                if (visitedSig.Contains(m)) { signature.Append("|CYCLE|"); return; }
                visitedSig.Add(m);

                var controls = m.controls ?? new List<VRCExpressionsMenu.Control>();
                // The signature covers the control count, then each control's name, type, value,
                // parameter, sub-parameters and icon, with submenu contents written inline, so
                // menu names do not affect the hash.
                signature.Append("|MENU#C").Append(controls.Count);
                foreach (var c in controls)
                {
                    signature.Append("|CTRL:")
                            .Append(c?.name ?? "")
                            .Append(":")
                            .Append(c != null ? (int)c.type : 0)
                            .Append(":")
                            .Append(c != null ? c.value : 0f)
                            .Append(":")
                            .Append(c?.parameter?.name ?? "");
                    if (c?.subParameters != null)
                        foreach (var p in c.subParameters) signature.Append(":SP=").Append(p?.name ?? "");
                    // Icons are identified by asset GUID; an icon with no asset path contributes
                    // an empty value, the same as no icon.
                    var iconPath = c?.icon ? AssetDatabase.GetAssetPath(c.icon) : "";
                    signature.Append(":I=").Append(string.IsNullOrEmpty(iconPath) ? "" : AssetDatabase.AssetPathToGUID(iconPath));
                    // Inlining submenus means two differently named menu files with identical
                    // trees produce the same hash.
                    if (c?.subMenu) Walk(c.subMenu);
                }
                signature.Append("|END");
            }

            Walk(menu);
            // The signature is reduced to a 64-character hex SHA-256 so it can serve as a
            // dictionary key.
            return Sha256Hex(signature.ToString());
        }

        void AssignSingleMenu(object fullCtrl, VRCExpressionsMenu menu, bool isModel)
        {
            // A missing menu leaves the controller's menus untouched.
            if (!menu) return;
            var menuEntryType = FindNestedType(fullCtrl.GetType(), new[] { "MenuEntry", "Menu" }, new[] { "Menu" });
            var menuSeq = GetBestSequenceTarget(fullCtrl, menuEntryType, new[] { "menus", "menu" });
            // Without a menu entry type or a sequence to hold it, nothing is assigned.
            if (menuEntryType == null || menuSeq == null) return;

            // The Model variant stores menus as asset references, so an unsaved menu is skipped
            // with a warning.
            if (isModel && string.IsNullOrEmpty(AssetDatabase.GetAssetPath(menu)))
            {
                Debug.LogWarning("[SELRETOR] Skipped menu conversion because Model variants require menu assets.");
                return;
            }

            // Existing entries that are empty or repeat an asset are removed before the new one is
            // appended.
            RemoveEmptyEntries(fullCtrl, menuSeq, new[] { "menu", "file", "asset", "subMenu" });
            RemoveDuplicateMenuEntries(fullCtrl, menuSeq);

            var e = Activator.CreateInstance(menuEntryType);
            // Uses the same preferred member names as ClearAllEmptySlots, so the new entry is
            // recognised as non-empty there.
            AssignObjectIntoEntry(e, menu, new[] { "menu", "file", "asset", "subMenu" });

            // Set to empty only where such a member exists; otherwise this is ignored.
            TrySetFieldOrProp(e, "prefix", "");

            // 常に差し込む（存在/不在・内容の比較は行わない）
            AppendToSequence(fullCtrl, menuSeq, e);
        }

        /// <summary>
        /// Returns the first menu held by a controller menu entry, found by depth-first search of
        /// each entry; null when the controller has none.
        /// </summary>
        VRCExpressionsMenu ExtractFirstMenu(object fullCtrl)
        {
            var menuEntryType = FindNestedType(fullCtrl.GetType(),
                            new[] { "MenuEntry", "Menu" },
                            new[] { "Menu" });
            var menuSeq = GetBestSequenceTarget(fullCtrl, menuEntryType, new[] { "menus", "menu" });
            if (menuSeq == null || menuSeq.list == null) return null;

            foreach (var item in menuSeq.list)
            {
                // The first non-null Unity object found in the entry is taken, so anything other
                // than a menu is passed over.
                var obj = ExtractUnityObject(item);
                if (obj is VRCExpressionsMenu menu && menu) return menu;
            }
            return null;
        }

        // MeshSettings → BoundingBoxFix（機能別にVRCFuryを追加）
        void ConvertMeshSettingsToBoundingBoxFix(GameObject root)
        {
            // The feature type is resolved once for all components on the clone.
            var comps = root.GetComponentsInChildren<nadena.dev.modular_avatar.core.ModularAvatarMeshSettings>(includeInactive) ?? Array.Empty<nadena.dev.modular_avatar.core.ModularAvatarMeshSettings>();
            if (comps.Length == 0) return;

            // VRCF: VF.Model.Feature.BoundingBoxFix2（VRCF 1.2xx系）
            var bbfType = FindType("VF.Model.Feature.BoundingBoxFix2")
                         ?? FindType("VF.Model.Feature.BoundingBoxFix")
                         ?? FindTypeShort("BoundingBoxFix2")
                         ?? FindTypeShort("BoundingBoxFix");
            // Without a bounding-box feature type, no mesh settings are converted and one warning
            // is logged.
            if (bbfType == null) { Debug.LogWarning("[SELRETOR] BoundingBoxFix 型was not found。"); return; }

            foreach (var ms in comps)
            {
                if (!ms) continue;
                // InheritBounds が Set / SetOrInherit の場合のみ、MA と等価な「機能」を1つ立てる
                // （fix2/3 の内部表現は VRCF 側の実装依存のため、安全にデフォルト値で Attach する）
                if (ms.InheritBounds == nadena.dev.modular_avatar.core.ModularAvatarMeshSettings.InheritMode.Set ||
                    ms.InheritBounds == nadena.dev.modular_avatar.core.ModularAvatarMeshSettings.InheritMode.SetOrInherit)
                {
                    // A feature is added only when InheritBounds is Set or SetOrInherit; other
                    // modes are ignored.
                    var feature = Activator.CreateInstance(bbfType); // UIの既定に任せる
                    var vrcf = AddVRCFuryWithContent(ms.gameObject, feature);
                    if (vrcf != null) { TryCallVRCFuryMarkDirty(vrcf); EditorUtility.SetDirty(vrcf); }
                }
            }
        }

        /// <summary>
        /// Same lookup-or-register step as UnifyExistingMenuAsset, applied to parameter assets.
        /// </summary>
        VRCExpressionParameters UnifyExistingParamsAsset(VRCExpressionParameters asset)
        {
            if (!asset) return null;
            var hash = ComputeParamsHash(asset);
            if (_paramsHashToAsset.TryGetValue(hash, out var existing))
                return existing;
            _paramsHashToAsset[hash] = asset;
            return asset;
        }

        // outputRootFolder を尊重して Parameters フォルダへ。prefab 名でフォルダを分けるのは outputRootFolder 側で行う。
        VRCExpressionParameters GenerateParametersAssetFromMA_UsingCache(GameObject root, VRCExpressionsMenu menu, string preferredRootFolder)
        {
            // The asset is built in memory first so its hash can be checked before anything is
            // written.
            var inMem = GenerateParametersAssetFromMA_InMemory(root, menu);
            string hash = ComputeParamsHash(inMem);

            if (_paramsHashToAsset.TryGetValue(hash, out var existing))
            {
                // On a hash hit the unsaved instance is destroyed and the known asset is returned.
                UnityEngine.Object.DestroyImmediate(inMem, true);
                return existing;
            }

            // Saved in the resolved root's Parameters folder.
            string outDir = ResolveOutputDir(preferredRootFolder, root.name, "Parameters");
            // File name per clone name; a rerun with different content gets a unique path beside the
            // earlier file.
            var path = AssetDatabase.GenerateUniqueAssetPath($"{outDir}/{Sanitize(root.name)}_Parameters_Generated.asset");
            // For example, a clone "VRCF_Avatar" saves as
            // "VRCF_Avatar_Parameters_Generated.asset", or as a numbered variant if that name is
            // taken.
            AssetDatabase.CreateAsset(inMem, path);
            AssetDatabase.SaveAssets(); AssetDatabase.Refresh();

            // Registered so later sources with the same parameters reuse this file.
            _paramsHashToAsset[hash] = inMem;
            return inMem;
        }

        /// <summary>
        /// Builds an unsaved parameters asset. It starts with every parameter name the menu tree
        /// uses, mapped through the best-matching Modular Avatar config, then adds every non-prefix
        /// config, which replaces any entry with the same final name.
        /// </summary>
        VRCExpressionParameters GenerateParametersAssetFromMA_InMemory(GameObject root, VRCExpressionsMenu menu)
        {
            // 1) Menu が参照している生パラメータ名を走査
            var set = new HashSet<string>(StringComparer.Ordinal);
            // Collects main and sub-parameter names from every menu reachable from the root.
            CollectParamsFromMenu(menu, set);

            // 2) MA の設定群
            var maCfgs = new List<object>();
            // Reads the config list of every Modular Avatar parameters component by reflection
            // under three candidate names.
            foreach (var pcomp in root.GetComponentsInChildren<nadena.dev.modular_avatar.core.ModularAvatarParameters>(includeInactive) ?? Array.Empty<nadena.dev.modular_avatar.core.ModularAvatarParameters>())
            { 
                var enumerable = GetEnumerable(pcomp, "parameters", "Parameters", "m_Parameters");
                if (enumerable == null) { continue; }
                foreach (var cfg in enumerable)
                    if (cfg != null) maCfgs.Add(cfg);
            }

            // 3) パラメータ定義を作る（リネーム/プレフィックス/デフォルト/保存/ExNet/同期）
            var paramsDict = new Dictionary<string, VRCExpressionParameters.Parameter>(StringComparer.Ordinal);
            // Entries are keyed by final name, so two raw names remapped to one name collapse into
            // a single entry, and the later one wins.
            foreach (var raw in set)
            {
                var p = BuildParamDefFromRaw(root, raw, maCfgs);
                if (p != null) paramsDict[p.name] = p; // remap 後の名前で集約
            }

            // 4) MA に設定はあるが Menu で未参照のもの（プレフィックス指定以外）も追加
            foreach (var cfg in maCfgs)
            {
                // Prefix configs are skipped here, because they only rename names that the menu
                // already uses.
                var isPrefix = GetFieldBool(cfg, "isPrefix", "IsPrefix", null, null, false);
                if (isPrefix) continue;

                // pattern
                var rawPattern = Safe(GetField<string>(cfg, "nameOrPrefix", "NameOrPrefix", "name"));
                if (string.IsNullOrEmpty(rawPattern)) continue;

                var remapTo  = GetField<string>(cfg, "remapTo", "RemapTo");

                // For example, a config "Hat" with no remap adds "Hat" even when no menu control
                // uses it.
                string final = !string.IsNullOrEmpty(remapTo) ? remapTo : rawPattern;

                ParseMASyncType(GetField<object>(cfg, "syncType", "SyncType"), out var vtype, out bool isNetworkSynced);
                // Saved defaults to true when the config has no such member.
                bool saved = GetFieldBool(cfg, "saved", "Saved", null, null, true);
                float def  = GetDefaultValue(cfg);

                // Overwrites any entry with the same final name from the menu pass, so config
                // values win.
                var vp = new VRCExpressionParameters.Parameter { name = final, valueType = vtype, saved = saved, defaultValue = def };
                SetVRCParamSynced(vp, isNetworkSynced);
                paramsDict[final] = vp;
            }

            // 5) Parameters アセットに詰め直す
            var paramsAsset = ScriptableObject.CreateInstance<VRCExpressionParameters>();
            // Entry order does not matter to the hash, which sorts by name.
            paramsAsset.parameters = paramsDict.Values.ToArray();

            return paramsAsset;
        }

        /// <summary>
        /// Adds every non-empty parameter and sub-parameter name found in the menu and its submenus
        /// to the set.
        /// </summary>
        void CollectParamsFromMenu(VRCExpressionsMenu menu, HashSet<string> set, HashSet<VRCExpressionsMenu> visited = null)
        {
            // Menus already walked are skipped, which stops submenus that link back to an ancestor.
            visited ??= new HashSet<VRCExpressionsMenu>();
            // A null menu or one already in visited ends this branch.
            if (!menu || !visited.Add(menu)) return;
            // Assumes controls is non-null on every reachable menu.
            foreach (var c in menu.controls)
            {
                if (c == null) continue;
                if (!string.IsNullOrEmpty(c.parameter?.name)) set.Add(c.parameter.name);
                if (c.subParameters != null) foreach (var sp in c.subParameters) if (!string.IsNullOrEmpty(sp?.name)) set.Add(sp.name);
                if (c.subMenu != null) CollectParamsFromMenu(c.subMenu, set, visited);
            }
        }

        // =============== Param def from raw param ===============
        static VRCExpressionParameters.Parameter BuildParamDefFromRaw(GameObject root, string rawName, List<object> maCfgs)
        {
            // 一致するMA設定を探す
            object matched = null;
            // best holds the length of the longest matching prefix; -1 means none yet, and an
            // exact match sets it to the maximum.
            int best = -1;
            string final = rawName;

            // An exact non-prefix match ends the search at once; among prefix configs the longest
            // match wins. For example, with prefix "Hat" remapped to "Cap" and prefix "HatC" not
            // remapped, "HatColor" stays "HatColor" and "HatSize" becomes "CapSize".
            foreach (var cfg in maCfgs)
            {
                var pattern = GetField<string>(cfg, "nameOrPrefix", "NameOrPrefix", "name");
                if (string.IsNullOrEmpty(pattern)) continue;
                var isPrefix = GetFieldBool(cfg, "isPrefix", "IsPrefix", null, null, false);
                var remapTo  = GetField<string>(cfg, "remapTo", "RemapTo");

                if (!isPrefix)
                {
                    if (string.Equals(pattern, rawName, StringComparison.Ordinal))
                    {
                        // An exact match uses the remap name if one is set, otherwise the raw
                        // name.
                        final = !string.IsNullOrEmpty(remapTo) ? remapTo : rawName;
                        matched = cfg;
                        best = int.MaxValue;
                        break;
                    }
                }
                else
                {
                    if (rawName.StartsWith(pattern, StringComparison.Ordinal))
                    {
                        if (pattern.Length > best)
                        {
                            matched = cfg;
                            best = pattern.Length;
                            // A remapped prefix keeps the rest of the name: "Cap" + "Size" from
                            // "HatSize".
                            final = !string.IsNullOrEmpty(remapTo)
                                    ? (remapTo + rawName.Substring(pattern.Length))
                                    : rawName;
                        }
                    }
                }
            }

            // デフォルト：同期あり / 保存あり / 0
            VRCExpressionParameters.ValueType vtype;
            // With no matching config the parameter is synced, saved and defaults to 0, and its
            // type is guessed from menu use.
            bool isNetworkSynced = true;
            bool saved = true;
            float def = 0f;

            if (matched != null)
            {
                // syncType を文字列化して分類（ローカル/同期も isNetworkSynced に反映）
                ParseMASyncType(GetField<object>(matched, "syncType", "SyncType"), out vtype, out isNetworkSynced);
                // saved / hasDefaultValue / defaultValue
                saved = GetFieldBool(matched, "saved", "Saved", null, null, true);
                // The default applies only when the config's has-default flag is set.
                def   = GetDefaultValue(matched);
            }
            else
            {
                // 見つからなければ、menu側の用途から推測（軽量版）
                vtype = InferTypeFromMenus(root, rawName);
            }

            var paramDef = new VRCExpressionParameters.Parameter {
                name = final,
                valueType = vtype,
                saved = saved,
                defaultValue = def
            };
            // Sync is set by reflection because the member's name is looked up among candidates.
            SetVRCParamSynced(paramDef, isNetworkSynced);
            return paramDef;
        }


        /// <summary>
        /// Menu 側から、そのパラメータの用途を推測（Radial/Two/FourAxis→Float、それ以外は値から Bool/Int/Float）
        /// </summary>
        static VRCExpressionParameters.ValueType InferTypeFromMenus(GameObject root, string param)
        {
            // Always includes inactive items, regardless of the window option.
            var items = root.GetComponentsInChildren<nadena.dev.modular_avatar.core.ModularAvatarMenuItem>(true)
                        ?? Array.Empty<nadena.dev.modular_avatar.core.ModularAvatarMenuItem>();

            foreach (var it in items)
            {
                var pc = GetPortableControl(it);
                // root param
                var p = GetField<string>(pc, "Parameter", "parameter");
                // The first item whose main parameter matches decides the type.
                if (string.Equals(p, param, StringComparison.Ordinal))
                {
                    var t = GetField(pc, "Type", "type")?.ToString() ?? "";
                    // Puppet controls always give Float.
                    if (t.Contains("TwoAxis") || t.Contains("FourAxis") || t.Contains("Radial"))
                        return VRCExpressionParameters.ValueType.Float;

                    var v = GetFieldFloat(pc, "Value", "value");
                    // For example, value 3 gives Int, 0.5 or -1 gives Float, and 0 or 1 gives
                    // Bool.
                    if (v > 1f) return VRCExpressionParameters.ValueType.Int;         // 多状態Toggle/点数
                    if (v < 0f || Mathf.Abs(v - Mathf.Round(v)) > 0.001f)
                        return VRCExpressionParameters.ValueType.Float;               // 0..1 連続値など
                    return VRCExpressionParameters.ValueType.Bool;                    // 単純Toggle
                }
            }

            // A second pass over sub-parameters: any item listing the name makes it Float.
            foreach (var it in items)
            {
                // sub-param
                var subs = GetEnumerable<string>(GetPortableControl(it), "SubParameters", "subParameters");
                if (subs != null && subs.Any(s => string.Equals(s, param, StringComparison.Ordinal)))
                    return VRCExpressionParameters.ValueType.Float; // 2D/4Dは基本Float
            }
            // A name that no item references defaults to Bool.
            return VRCExpressionParameters.ValueType.Bool;
        }

        /// <summary>
        /// Returns the config's default only when one of four flag names is true. For example, a
        /// default of 1 with the flag unset or missing gives 0.
        /// </summary>
        static float GetDefaultValue(object cfg)
        {
            var has = GetFieldBool(cfg, "HasDefaultValue", "hasDefaultValue", "UseDefaultValue", "useDefaultValue", false);
            if (!has) return 0f;
            return GetFieldFloat(cfg, "defaultValue", "DefaultValue");
        }

        // ========== ユーティリティ：型/値の吸い出し・ハッシュ・差し込み ==========

        /// <summary>
        /// ModularAvatarパラメータの syncType から VRChat のパラメータ値型へ正規化。
        /// - BOOL => Bool
        /// - FLOAT => Float
        /// - INT => Int
        /// - NOTSYNCED / NOT SYNCED / LOCAL ... => ローカル(Not Synced)
        /// </summary>
        static void ParseMASyncType(object syncObj, out VRCExpressionParameters.ValueType valueType, out bool isNetworkSynced)
        {
            // Classification is done on the value's text, so any enum or string value works.
            string s = syncObj?.ToString() ?? "";

            // ざっくり判断
            bool notSynced = ContainsAny(s, "NotSynced", "Not Synced", "Not_Synced", "Local", "LocalOnly", "Unsynced", "NonSynced", "Non-Synced");

            // Any not-synced marker, matched ignoring case, makes the parameter local.
            isNetworkSynced = !notSynced;

            // Bool, then Float, then Int is tested, ignoring case. For example, "Bool" gives Bool
            // and synced, while "NotSynced" contains none of the three and gives Int and not
            // synced.
            if (s.IndexOf("Bool", StringComparison.OrdinalIgnoreCase) >= 0)  { valueType = VRCExpressionParameters.ValueType.Bool;  return; }
            if (s.IndexOf("Float", StringComparison.OrdinalIgnoreCase) >= 0) { valueType = VRCExpressionParameters.ValueType.Float; return; }
            if (s.IndexOf("Int", StringComparison.OrdinalIgnoreCase) >= 0)   { valueType = VRCExpressionParameters.ValueType.Int;   return; }

            // 不明時は Int 既定（多くの Toggle/Puppet 値は Int or Float）
            valueType = VRCExpressionParameters.ValueType.Int;
        }

        /// <summary>
        /// True when any non-empty needle occurs in s, ignoring case; empty or null input gives
        /// false.
        /// </summary>
        static bool ContainsAny(string s, params string[] needles)
        {
            if (string.IsNullOrEmpty(s) || needles == null) return false;
            return needles.Any(n => !string.IsNullOrEmpty(n) &&
                                    s.IndexOf(n, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        // VRC パラメータの isNetworkSynced を安全に触る（見当違いなら何もしない）
        static void SetVRCParamSynced(VRCExpressionParameters.Parameter p, bool synced)
        {
            // For each candidate name the field is tried before the property; the first bool
            // member found is set and the others are left alone.
            if (p == null) return;
            var pt = typeof(VRCExpressionParameters.Parameter);
            string[] candidates = { "isNetworkSynced", "networkSynced", "synced" };
            foreach (var n in candidates)
            {
                var fi = pt.GetField(n, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (fi != null && fi.FieldType == typeof(bool)) { fi.SetValue(p, synced); return; }
                var pi = pt.GetProperty(n, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (pi != null && pi.CanWrite && pi.PropertyType == typeof(bool)) { pi.SetValue(p, synced, null); return; }
            }
        }

        /// <summary>
        /// Reads the same member that SetVRCParamSynced would write. When no such member exists the
        /// default applies, so the hash treats the flag as synced.
        /// </summary>
        static bool GetVRCParamSynced(VRCExpressionParameters.Parameter p, bool defaultValue = true)
        {
            if (p == null) return defaultValue;
            var pt = typeof(VRCExpressionParameters.Parameter);
            string[] candidates = { "isNetworkSynced", "networkSynced", "synced" };
            foreach (var n in candidates)
            {
                var fi = pt.GetField(n, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (fi != null && fi.FieldType == typeof(bool)) return (bool)fi.GetValue(p);
                var pi = pt.GetProperty(n, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (pi != null && pi.CanRead && pi.PropertyType == typeof(bool)) return (bool)pi.GetValue(p, null);
            }
            return defaultValue;
        }

        // === インポート/同期 のコンパクトさ優先（内容のみで一致判定） ===
        string ComputeParamsHash(VRCExpressionParameters p)
        {
            // A missing asset hashes to the literal "null".
            if (!p) return "null";
            // A copy is sorted, so the asset's own order is left alone.
            var list = (p.parameters ?? Array.Empty<VRCExpressionParameters.Parameter>()).ToList();
            // Sorting by name makes the hash independent of order. For example, [B, A] and [A, B]
            // with equal fields hash alike.
            list.Sort((a, b) => string.Compare(a.name, b.name, StringComparison.Ordinal));

            var sb = new StringBuilder();
            // Each parameter contributes its name, type number, saved flag, sync flag and default
            // value.
            foreach (var it in list)
                sb.Append("|P:")
                .Append(it.name ?? "").Append(":")
                .Append((int)it.valueType).Append(":")         // VRCのパラメータ値型（Bool/Int/Float）
                .Append(it.saved ? "1" : "0").Append(":")      // VRCのsaved
                .Append(GetVRCParamSynced(it, true) ? "1" : "0").Append(":") // VRCのisNetworkSynced
                .Append(it.defaultValue);                      // VRCのdefaultValue

            return Sha256Hex(sb.ToString());
        }

        /// <summary>
        /// Hashes the UTF-8 bytes of the string into a 32-byte digest, written as 64 lowercase hex
        /// characters. Null input hashes as an empty string.
        /// </summary>
        static string Sha256Hex(string s)
        {
            using (var sha = SHA256.Create())
            {
                var bytes = Encoding.UTF8.GetBytes(s ?? "");
                var hash  = sha.ComputeHash(bytes);
                var sb = new StringBuilder(hash.Length * 2);
                foreach (var b in hash) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        void AssignParams_Strict(object fullCtrl, VRCExpressionParameters vep, bool isModel)
        {
            // Null parameters leave the controller's list untouched.
            if (!vep) return;
            // As with menus, the Model variant needs a saved parameters asset.
            if (isModel && string.IsNullOrEmpty(AssetDatabase.GetAssetPath(vep)))
            {
                Debug.LogWarning("[SELRETOR] Skipped parameter conversion because Model variants require parameter assets.");
                return;
            }

            var prmEntryType = FindNestedType(
                fullCtrl.GetType(),
                new[] { "ParamsEntry", "ParametersEntry", "Params", "Parameters" },
                new[] { "Param" });

            var prmSeq = GetBestSequenceTarget(
                fullCtrl, prmEntryType,
                new[] { "prms", "params", "parameters" });

            // Without an entry type or a sequence to hold it, nothing is assigned.
            if (prmEntryType == null || prmSeq == null) return;

            // Empty entries are removed before the new one is added, leaving the new asset's entry
            // after any real ones.
            RemoveEmptyEntries(fullCtrl, prmSeq, new[] { "parameters", "file", "asset", "expressionParameters" });

            var e = Activator.CreateInstance(prmEntryType);
            AssignObjectIntoEntry(e, vep, new[] { "parameters", "file", "asset", "expressionParameters" });

            AppendToSequence(fullCtrl, prmSeq, e);
        }

        /// <summary>
        /// Reads the descriptor's expression parameters by reflection from candidate member names.
        /// The first name with a compatible type decides, even when its value is null, and null
        /// then sends the caller to generation.
        /// </summary>
        VRCExpressionParameters GetDescriptorExpressionParameters(VRC.SDKBase.VRC_AvatarDescriptor desc)
        {
            if (!desc) return null;
            string[] names = new[] { "expressionParameters", "ExpressionParameters", "exprParameters", "expressionsParameters" };
            foreach (var n in names)
            {
                var fi = typeof(VRC.SDKBase.VRC_AvatarDescriptor).GetField(n, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (fi != null && typeof(VRCExpressionParameters).IsAssignableFrom(fi.FieldType))
                    return fi.GetValue(desc) as VRCExpressionParameters;

                var pi = typeof(VRC.SDKBase.VRC_AvatarDescriptor).GetProperty(n, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (pi != null && pi.CanRead && typeof(VRCExpressionParameters).IsAssignableFrom(pi.PropertyType))
                    return pi.GetValue(desc, null) as VRCExpressionParameters;
            }
            return null;
        }

        // =============== MA reflection helpers ===============

        // PortableControl を 1エントリ吸い上げる（PascalCase/camelCase/ラッパー両対応）
        static object GetPortableControl(nadena.dev.modular_avatar.core.ModularAvatarMenuItem item)
        {
            // GetField は object を返す。必要に応じてキャストして使う。
            return GetField(item, "PortableControl", "portableControl", "Control", "control");
        }

        // 文字列値の取得系も GetField() を流用
        static T GetField<T>(object obj, params string[] names) where T : class
        {
            // A null object yields null, so chained lookups on missing portable controls are
            // allowed.
            if (obj == null) return null;
            var t = obj.GetType();
            // Names are tried in order, property before field for each one. A member whose type
            // does not fit T is passed over, and the next name is tried.
            foreach (var n in names)
            {
                var pi = t.GetProperty(n, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (pi != null && typeof(T).IsAssignableFrom(pi.PropertyType))
                    return pi.GetValue(obj) as T;

                var fi = t.GetField(n, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (fi != null && typeof(T).IsAssignableFrom(fi.FieldType))
                    return fi.GetValue(obj) as T;
            }
            return null;
        }

        /// <summary>
        /// Returns the value of the first property or field found under any of the names, with no
        /// type check. A null value is returned as-is without trying later names.
        /// </summary>
        static object GetField(object obj, params string[] names)
        {
            if (obj == null) return null;
            var t = obj.GetType();
            foreach (var n in names)
            {
                var pi = t.GetProperty(n, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (pi != null) return pi.GetValue(obj);

                var fi = t.GetField(n, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (fi != null) return fi.GetValue(obj);
            }
            return null;
        }

        /// <summary>
        /// Converts the first found value to float. Numbers are cast, other values are parsed from
        /// text, and anything else gives 0. For example, the string "0.5" gives 0.5.
        /// </summary>
        static float GetFieldFloat(object obj, params string[] names)
        {
            var v = GetField(obj, names);
            if (v == null) return 0f;
            if (v is float f) return f;
            if (v is double d) return (float)d;
            if (v is int i) return i;
            if (float.TryParse(v.ToString(), out var p)) return p;
            return 0f;
        }

        /// <summary>
        /// The first non-null value among up to four names decides. A bool is used as-is, an int is
        /// true when non-zero, and text is parsed as "True" or "False"; otherwise defaultValue
        /// applies.
        /// </summary>
        static bool GetFieldBool(object obj, string name1, string name2 = null, string name3 = null, string name4 = null, bool defaultValue = false)
        {
            foreach (var n in new[] { name1, name2, name3, name4 })
            {
                if (n == null) continue;
                var v = GetField(obj, n);
                if (v != null)
                {
                    if (v is bool b) return b;
                    if (v is int i) return i != 0;
                    if (bool.TryParse(v.ToString(), out var p)) return p;
                }
            }
            return defaultValue;
        }

        /// <summary>
        /// Any enumerable value, including a string, is returned as an IEnumerable.
        /// </summary>
        static IEnumerable GetEnumerable(object obj, params string[] names)
        {
            return GetField(obj, names) as IEnumerable;
        }
        /// <summary>
        /// Copies items of type T and skips nulls. When T is string, other items are converted with
        /// ToString; any other mismatched item is dropped.
        /// </summary>
        static IEnumerable<T> GetEnumerable<T>(object obj, params string[] names)
        {
            var e = GetEnumerable(obj, names); if (e == null) return null;
            var list = new List<T>();
            foreach (var it in e)
            {
                if (it == null) continue;
                if (it is T t) list.Add(t);
                else if (typeof(T) == typeof(string)) list.Add((T)(object)it.ToString());
            }
            return list;
        }

        /// <summary>
        /// Filters outer's nested types to those whose names contain any required token, ignoring
        /// case. It then returns the first exact or substring match for the preferred names in
        /// order, and falls back to the first filtered type.
        /// </summary>
        Type FindNestedType(Type outer, string[] preferNames, string[] mustContainAny)
        {
            if (outer == null) return null;
            IEnumerable<Type> nested = outer.GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic);
            if (mustContainAny != null && mustContainAny.Length > 0)
                nested = nested.Where(t => mustContainAny.Any(k => t.Name.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0));
            var cand = nested.ToList(); if (cand.Count == 0) return null;
            if (preferNames != null)
            {
                foreach (var nn in preferNames)
                {
                    var match = cand.FirstOrDefault(t => string.Equals(t.Name, nn, StringComparison.Ordinal))
                              ?? cand.FirstOrDefault(t => t.Name.IndexOf(nn, StringComparison.OrdinalIgnoreCase) >= 0);
                    if (match != null) return match;
                }
            }
            return cand.First();
        }

        /// <summary>
        /// Looks up a full type name in every loaded assembly; errors from an assembly are ignored
        /// and the next one is tried.
        /// </summary>
        Type FindType(string fullName)
        {
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                try { var t = asm.GetType(fullName, false); if (t != null) return t; } catch {}
            }
            return null;
        }

        /// <summary>
        /// Scans every type in every loaded assembly for a matching short name, so the first
        /// assembly in load order wins. Assemblies whose types cannot be loaded are skipped.
        /// </summary>
        Type FindTypeShort(string name)
        {
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    var t = asm.GetTypes().FirstOrDefault(x => x.Name == name);
                    if (t != null) return t;
                }
                catch {}
            }
            return null;
        }

        /// <summary>
        /// ジェネリックなシーケンス型（List<X>）から X を取り出す
        /// </summary>
        static Type TryGetListElementType(Type listType)
        {
            // Any generic type with exactly one argument counts as a list here, and that argument
            // is returned.
            if (!listType.IsGenericType) return null;
            var args = listType.GetGenericArguments();
            if (args.Length != 1) return null;
            return args[0];
        }

        // 既存の VRCFury コンポーネントを取得、無ければ追加
        UnityEngine.Component EnsureVRCFuryComponent(GameObject go, out Type vrcfType)
        {
            // Unlike AddVRCFuryWithContent this reuses an existing component on the root, but only
            // one that holds no feature yet, so a copied feature is kept.
            vrcfType = FindType("VF.Model.VRCFury") ?? FindType("VF.Feature.VRCFury") ?? FindType("VRCFury");
            // Without a VRCFury type no component is returned, and the caller throws.
            if (vrcfType == null) return null;

            var comp = go.GetComponent(vrcfType);
            // Only the first VRCFury component on the root is checked; if it already holds
            // content, a new one is added.
            if (!comp || GetField(comp, "content") != null) comp = go.AddComponent(vrcfType);
            return comp;
        }

        // VRCFury 側の更新処理を呼ぶ（無ければ何もしない）
        void TryCallVRCFuryMarkDirty(UnityEngine.Component vrcfComp)
        {
            // Tries a public static MarkDirty that takes the component, then a public Refresh,
            // then a non-public OnValidate. Any exception, such as a signature mismatch, is
            // ignored.
            try
            {
                var t = vrcfComp.GetType();
                var mi = t.GetMethod("MarkDirty", BindingFlags.Public | BindingFlags.Static);
                if (mi != null)
                {
                    mi.Invoke(null, new object[] { vrcfComp });
                    return;
                }
                mi = t.GetMethod("Refresh", BindingFlags.Instance | BindingFlags.Public)
                     ?? t.GetMethod("OnValidate", BindingFlags.Instance | BindingFlags.NonPublic);
                mi?.Invoke(vrcfComp, null);
            }
            catch {}
        }

        // === 汎用リフレクション：GetWritableMembers/GetMemberValue/SetMemberValue ===
        IEnumerable<MemberInfo> GetWritableMembers(Type t)
        {
            // fields
            foreach (var f in t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                yield return f;
            // properties
            foreach (var p in t.GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                if (p.CanWrite) yield return p;
        }

        /// <summary>
        /// Members that are neither fields nor properties report void, which never matches the type
        /// checks above.
        /// </summary>
        static Type GetMemberType(MemberInfo m)
        {
            if (m is FieldInfo f) return f.FieldType;
            if (m is PropertyInfo p) return p.PropertyType;
            return typeof(void);
        }

        /// <summary>
        /// Case-insensitive substring test. For example, the token "to" matches "toPrefix" and
        /// "rewriteTo".
        /// </summary>
        static bool NameLike(MemberInfo m, string token)
            => m.Name.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>
        /// Members that are neither fields nor properties read as null.
        /// </summary>
        object GetMemberValue(object o, MemberInfo m)
        {
            if (m is FieldInfo f) return f.GetValue(o);
            if (m is PropertyInfo p) return p.GetValue(o);
            return null;
        }

        /// <summary>
        /// Values are not converted; a value of the wrong type makes reflection throw.
        /// </summary>
        void SetMemberValue(object o, MemberInfo m, object v)
        {
            if (m is FieldInfo f) { f.SetValue(o, v); return; }
            if (m is PropertyInfo p) { p.SetValue(o, v); return; }
        }

        /// <summary>
        /// Looks at fields only, so a property with this name is left unchanged.
        /// </summary>
        void TrySetField(object o, string name, object v)
        {
            var f = o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (f != null) f.SetValue(o, v);
        }

        /// <summary>
        /// The field is tried first, then a writable property. A missing name is ignored, while a
        /// value of the wrong type throws.
        /// </summary>
        void SetFieldOrProp(object o, string name, object v)
        {
            var f = o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (f != null) { f.SetValue(o, v); return; }
            var p = o.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (p != null && p.CanWrite) p.SetValue(o, v);
        }

        /// <summary>
        /// Same lookup, but any exception is swallowed, so a mismatched value is dropped without
        /// notice.
        /// </summary>
        void TrySetFieldOrProp(object o, string name, object v)
        {
            try { SetFieldOrProp(o, name, v); } catch {}
        }

        /// <summary>
        /// Depth-first search for the first non-null Unity object in an entry or its nested
        /// wrappers, checking fields before properties.
        /// </summary>
        UnityEngine.Object ExtractUnityObject(object entryOrWrapper)
        {
            if (entryOrWrapper == null) return null;
            var t = entryOrWrapper.GetType();
            foreach (var m in GetWritableMembers(t))
            {
                var mt = GetMemberType(m);
                var v  = GetMemberValue(entryOrWrapper, m);
                if (v == null) continue;

                // A Unity-typed member with a value ends the search, even if that object has been
                // destroyed; callers check the result.
                if (typeof(UnityEngine.Object).IsAssignableFrom(mt))
                    return v as UnityEngine.Object;

                if (mt.IsClass && !typeof(UnityEngine.Object).IsAssignableFrom(mt))
                {
                    var o = ExtractUnityObject(v);
                    if (o) return o;
                }
            }
            return null;
        }

        // “文字列フィールド優先”な Set/Get（MAの reference がGuidだけだったり、Pathだけだったり環境差を吸収）
        bool TrySetStringLike(object obj, string[] names, string value)
        {
            // The first string member in declaration order whose name contains any key receives
            // the value, so member order rather than key order decides the target.
            if (obj == null) return false;
            foreach (var m in GetWritableMembers(obj.GetType()))
            {
                var mt = GetMemberType(m);
                if (mt != typeof(string)) continue;
                if (names.Any(n => NameLike(m, n)))
                {
                    SetMemberValue(obj, m, value);
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Tries the object's own string members, then descends into nested class members, skipping
        /// Unity objects and strings. A null nested member is created and assigned, and it stays
        /// assigned even when nothing inside matches.
        /// </summary>
        bool TrySetStringLike_Deep(object obj, string[] names, string value)
        {
            if (obj == null) return false;
            if (TrySetStringLike(obj, names, value)) return true;
            foreach (var m in GetWritableMembers(obj.GetType()))
            {
                var mt = GetMemberType(m);
                if (typeof(UnityEngine.Object).IsAssignableFrom(mt)) continue;
                if (mt.IsClass && mt != typeof(string))
                {
                    var child = GetMemberValue(obj, m);
                    if (child == null)
                    {
                        // A nested type without a parameterless constructor is skipped.
                        try { child = Activator.CreateInstance(mt); SetMemberValue(obj, m, child); } catch { continue; }
                    }
                    if (TrySetStringLike_Deep(child, names, value)) return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Returns the value of the first matching string member, even when that value is null.
        /// </summary>
        string GetStringLike(object obj, string[] names)
        {
            if (obj == null) return null;
            foreach (var m in GetWritableMembers(obj.GetType()))
            {
                var mt = GetMemberType(m);
                if (mt != typeof(string)) continue;
                if (names.Any(n => NameLike(m, n)))
                    return GetMemberValue(obj, m) as string;
            }
            return null;
        }
        /// <summary>
        /// Reads the object's own string members first, then searches nested class members without
        /// creating any. A null child ends that branch with null.
        /// </summary>
        string GetStringLike_Deep(object obj, string[] names)
        {
            if (obj == null) return null;
            var s = GetStringLike(obj, names); if (s != null) return s;
            foreach (var m in GetWritableMembers(obj.GetType()))
            {
                var mt = GetMemberType(m);
                if (typeof(UnityEngine.Object).IsAssignableFrom(mt)) continue;
                if (mt.IsClass && mt != typeof(string))
                {
                    var child = GetMemberValue(obj, m);
                    var got = GetStringLike_Deep(child, names);
                    if (got != null) return got;
                }
            }
            return null;
        }
    }
}
