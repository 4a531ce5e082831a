/*
 * Drives the converter end to end on hand-built hierarchies. Open gives a window, Convert runs it
 * on a source and returns the clone, EditorHost.Set changes a setting by its exact label, and
 * EditorHost.Printed collects the printed lines. Several tests convert once with default settings,
 * then change settings and convert the same source again, so the later assertions rely on settings
 * set earlier in the same test still holding.
 */
using System.Linq;
using nadena.dev.modular_avatar.core;
using UnityEditor;
using UnityEngine;
using VF.Model.Feature;
using VRC.SDK3.Avatars.ScriptableObjects;
using VRC.SDKBase;
using Xunit;
using static MA2VRCF.Tests.Host;
using LayerType = VRC.SDKBase.VRC_AvatarDescriptor.AnimLayerType;

namespace MA2VRCF.Tests
{
    public class ConvertTests
    {
        /// <summary>
        /// Pairs transforms by index in the order GetComponentsInChildren returns them, inactive
        /// objects included, so a clone whose children come out in another order fails even if
        /// every pose matches.
        /// </summary>
        static void AssertSamePoses(GameObject source, GameObject clone)
        {
            var src = source.GetComponentsInChildren<Transform>(true);
            var dst = clone.GetComponentsInChildren<Transform>(true);
            // The roots are left out of the name check because the clone's root is renamed, for
            // example Avatar becomes VRCF_Avatar; the pose loop still starts at index 0, so the
            // roots must share a world pose too.
            Assert.Equal(src.Skip(1).Select(t => t.gameObject.name), dst.Skip(1).Select(t => t.gameObject.name));
            for (int i = 0; i < src.Length; i++)
            {
                // Unity's Vector3 and Quaternion equality allow a small tolerance, so world values
                // rebuilt through a chain of parents still compare equal after rounding.
                Assert.True(src[i].position == dst[i].position, $"{dst[i].gameObject.name} position {dst[i].position}");
                Assert.True(src[i].rotation == dst[i].rotation, $"{dst[i].gameObject.name} rotation {dst[i].rotation}");
                Assert.True(src[i].lossyScale == dst[i].lossyScale, $"{dst[i].gameObject.name} scale {dst[i].lossyScale}");
            }
        }

        [Fact]
        public void CloneSitsBesideTheSourceWithItsPosesAndSettings()
        {
            var window = Open();
            var stage = new GameObject("Stage");
            // The stage is moved, turned and scaled, and Arm gets a non-uniform scale, so that
            // world positions, rotations and lossyScale differ from the local values.
            stage.transform.SetPositionAndRotation(new Vector3(3, 1, 0), Quaternion.Euler(0, 90, 30));
            stage.transform.localScale = new Vector3(2, 2, 2);
            var avatar = Child(stage, "Avatar");
            avatar.transform.localPosition = new Vector3(1, 2, 0);
            avatar.transform.localRotation = Quaternion.Euler(10, 0, 0);
            var arm = Child(Child(avatar, "Armature"), "Arm");
            arm.transform.localPosition = new Vector3(0, 1, 0.5f);
            arm.transform.localRotation = Quaternion.Euler(0, 45, 0);
            arm.transform.localScale = new Vector3(1, 3, 1);
            Child(stage, "Light");

            var clone = Convert(window, avatar);
            Assert.Equal("VRCF_Avatar", clone.name);
            Assert.Same(stage.transform, clone.transform.parent);
            // The clone is inserted right after the source, at sibling index 1, ahead of Light.
            Assert.Equal(new[] { "Avatar", "VRCF_Avatar", "Light" }, Enumerable.Range(0, 3).Select(i => stage.transform.GetChild(i).gameObject.name));
            Assert.True(clone.activeSelf);
            AssertSamePoses(avatar, clone);
            Assert.Contains("Notification: Done: 1 items", EditorHost.Printed);

            // These settings stay for the rest of the test and change every later Convert call.
            EditorHost.Set("Clone Name Prefix", "Copy_");
            EditorHost.Set("Place next to source", false);
            EditorHost.Set("Keep world transform", false);
            EditorHost.Set("Set clone active", false);
            clone = Convert(window, avatar);
            Assert.Equal("Copy_Avatar", clone.name);
            // With placing next to the source turned off, the clone goes to the end of the stage's
            // children.
            Assert.Same(clone.transform, stage.transform.GetChild(stage.transform.childCount - 1));
            Assert.False(clone.activeSelf);
            // The poses still match because the clone has the same parent, so equal local values
            // give equal world values even without keeping the world transform.
            AssertSamePoses(avatar, clone);
        }

        [Fact]
        public void PrefabAssetSourceIsInstantiatedAndLeftAsItWas()
        {
            var window = Open();
            var outfit = new GameObject("Outfit");
            outfit.transform.localScale = new Vector3(0.5f, 0.5f, 0.5f);
            Child(outfit, "Skirt").AddComponent<ModularAvatarMergeAnimator>().animator = new RuntimeAnimatorController();
            // The saved prefab asset, not the scene object, is passed as the source.
            var prefab = PrefabUtility.SaveAsPrefabAsset(outfit, "Assets/Outfit.prefab");

            var clone = Convert(window, prefab);
            Assert.Equal("VRCF_Outfit", clone.name);
            Assert.False(PrefabUtility.IsPartOfPrefabAsset(clone));
            Assert.Single(Features<FullController>(clone)[0].controllers);
            AssertSamePoses(prefab, clone);
            // The asset still holds its merge animator and has no VRCFury component, so conversion
            // wrote nothing back into it.
            Assert.Single(prefab.GetComponentsInChildren<ModularAvatarMergeAnimator>(true));
            Assert.Empty(prefab.GetComponentsInChildren<VF.Model.VRCFury>(true));
        }

        [Fact]
        public void MergeAnimatorsBecomeControllersWithTheRewriteRuleAndFlags()
        {
            var window = Open();
            var avatar = new GameObject("Avatar");
            var fx = new RuntimeAnimatorController { name = "FX" };
            var gesture = new RuntimeAnimatorController { name = "Gesture" };
            Child(avatar, "Body").AddComponent<ModularAvatarMergeAnimator>().animator = fx;
            var hat = Child(avatar, "Hat");
            hat.SetActive(false);
            var hatAnimator = hat.AddComponent<ModularAvatarMergeAnimator>();
            hatAnimator.animator = gesture;
            hatAnimator.layerType = LayerType.Gesture;
            // A merge animator with no animator assigned adds no controller, which is why only two
            // entries are expected below.
            Child(avatar, "Empty").AddComponent<ModularAvatarMergeAnimator>();

            var fc = Assert.Single(Features<FullController>(Convert(window, avatar)));
            // Controllers keep the hierarchy order Body then Hat; Body's component was given no
            // layer type and comes out as FX.
            Assert.Equal(new[] { (fx, LayerType.FX), (gesture, LayerType.Gesture) }, fc.controllers.Select(c => (c.controller, c.type)));
            var rule = Assert.Single(fc.pathRewriteRules);
            Assert.Equal(("VRCF_Avatar", ""), (rule.ifAnimatedPathHasThisPrefix, rule.replaceWithThisPrefix));
            Assert.True(fc.allowMissingAssets && fc.allNonsyncedAreGlobal);

            // Leaving out inactive objects drops Hat, deactivated above, and its Gesture
            // controller.
            EditorHost.Set("Include inactive objects", false);
            fc = Features<FullController>(Convert(window, avatar)).Single();
            Assert.Equal(new[] { fx }, fc.controllers.Select(c => c.controller));

            // With this converter off the FullController is still added, but with no controllers.
            EditorHost.Set("Merge Animator → FullController.controllers", false);
            Assert.Empty(Features<FullController>(Convert(window, avatar)).Single().controllers);
        }

        [Fact]
        public void ModularAvatarComponentsAreRemovedFromTheCloneOnly()
        {
            var window = Open();
            var avatar = new GameObject("Avatar");
            avatar.AddComponent<ModularAvatarParameters>();
            var outfit = Child(avatar, "Outfit");
            outfit.AddComponent<ModularAvatarMergeArmature>();
            outfit.AddComponent<SkinnedMeshRenderer>();
            Child(outfit, "Item").AddComponent<ModularAvatarMenuItem>();

            var clone = Convert(window, avatar);
            // Components are matched by namespace, so any type of that library counts: here
            // Parameters, MergeArmature and MenuItem, while the SkinnedMeshRenderer beside the
            // MergeArmature stays.
            Assert.DoesNotContain(clone.GetComponentsInChildren<Component>(true), c => c.GetType().Namespace == "nadena.dev.modular_avatar.core");
            Assert.Single(clone.GetComponentsInChildren<SkinnedMeshRenderer>(true));
            Assert.Equal(3, avatar.GetComponentsInChildren<Component>(true).Count(c => c.GetType().Namespace == "nadena.dev.modular_avatar.core"));

            EditorHost.Set("Remove MA components from clone (default ON)", false);
            clone = Convert(window, avatar);
            Assert.Equal(3, clone.GetComponentsInChildren<Component>(true).Count(c => c.GetType().Namespace == "nadena.dev.modular_avatar.core"));
        }

        [Fact]
        public void ConversionErrorShowsTheDialog()
        {
            var window = Open();
            var avatar = new GameObject("Avatar");
            var parameters = ScriptableObject.CreateInstance<VRCExpressionParameters>();
            // A parameter array holding a null entry makes the conversion throw a
            // NullReferenceException.
            parameters.parameters = new VRCExpressionParameters.Parameter[] { null };
            avatar.AddComponent<VRC_AvatarDescriptor>().expressionParameters = parameters;

            Convert(window, avatar);
            // The exception is printed and its standard .NET message is shown in a dialog; the
            // success notification never appears.
            Assert.Contains(EditorHost.Printed, l => l.StartsWith("Exception: System.NullReferenceException"));
            Assert.Contains("Dialog: SELRETOR Conversion Error: Object reference not set to an instance of an object.", EditorHost.Printed);
            Assert.DoesNotContain(EditorHost.Printed, l => l.StartsWith("Notification: Done"));
        }
    }
}
