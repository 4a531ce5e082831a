/*
 * Checks each converter that turns a component in the source into a VRCFury feature on the
 * matching clone object, finding clone objects by path and reading their features back with
 * Features. Avatar builds a root with an avatar descriptor and an Armature/Hips chain that the
 * path and bone cases resolve against. Each test converts once with default settings and checks
 * features and printed warnings; the last one then turns four converters off and converts again.
 */
using System.Linq;
using nadena.dev.modular_avatar.core;
using UnityEditor;
using UnityEngine;
using VF.Model.Feature;
using VRC.SDKBase;
using Xunit;
using static MA2VRCF.Tests.Host;
using InheritMode = nadena.dev.modular_avatar.core.ModularAvatarMeshSettings.InheritMode;

namespace MA2VRCF.Tests
{
    public class FeatureTests
    {
        static GameObject Avatar()
        {
            var avatar = new GameObject("Avatar");
            avatar.AddComponent<VRC_AvatarDescriptor>();
            Child(Child(avatar, "Armature"), "Hips");
            return avatar;
        }

        /// <summary>
        /// Fails with a NullReferenceException when the path is not under root, because
        /// Transform.Find then gives null.
        /// </summary>
        static GameObject Find(GameObject root, string path) => root.transform.Find(path).gameObject;

        [Fact]
        public void BoneProxiesBecomeArmatureLinksAlignedByAttachmentMode()
        {
            var window = Open();
            var avatar = Avatar();
            void Proxy(string name, HumanBodyBones bone, string subPath, BoneProxyAttachmentMode mode)
            {
                var p = Child(avatar, name).AddComponent<ModularAvatarBoneProxy>();
                (p.boneReference, p.subPath, p.attachmentMode) = (bone, subPath, mode);
            }
            // Traced from the expected tuples below: a bone with a sub path links to that bone and
            // keeps the path as offset; LastBone means no bone, so the link goes by path, with
            // $$AVATAR giving an empty offset; a null sub path becomes an empty offset.
            Proxy("Hat", HumanBodyBones.Head, "Hat", BoneProxyAttachmentMode.AsChildKeepRotation);
            Proxy("Belt", HumanBodyBones.LastBone, "Armature/Hips", BoneProxyAttachmentMode.AsChildKeepPosition);
            Proxy("Aura", HumanBodyBones.LastBone, "$$AVATAR", BoneProxyAttachmentMode.AsChildKeepWorldPose);
            Proxy("Ring", HumanBodyBones.LeftHand, null, BoneProxyAttachmentMode.Unset);

            var clone = Convert(window, avatar);
            // Each proxy's link is read from the clone object of the same name and must be the
            // only ArmatureLink there.
            var links = new[] { "Hat", "Belt", "Aura", "Ring" }.Select(n => (go: Find(clone, n), link: Features<ArmatureLink>(Find(clone, n)).Single())).ToList();
            Assert.All(links, l => Assert.Same(l.go, l.link.propBone));
            Assert.All(links, l => Assert.False(l.link.recursive || l.link.alignScale));
            // Keep rotation aligns position only, keep position aligns rotation only, keep world
            // pose aligns neither and Unset aligns both; where useBone is false the bone reads
            // Hips, value 0 of HumanBodyBones and the field's default.
            Assert.Equal(new[]
            {
                (true, HumanBodyBones.Head, "Hat", true, false),
                (false, HumanBodyBones.Hips, "Armature/Hips", false, true),
                (false, HumanBodyBones.Hips, "", false, false),
                (true, HumanBodyBones.LeftHand, "", true, true),
            }, links.Select(l => (l.link.linkTo.Single().useBone, l.link.linkTo[0].bone, l.link.linkTo[0].offset, l.link.alignPosition, l.link.alignRotation)));
        }

        [Fact]
        public void MergeArmaturesLinkToTheTargetOrItsPath()
        {
            var window = Open();
            var avatar = Avatar();
            var outfit = Child(avatar, "Outfit");
            var merge = Child(outfit, "Armature").AddComponent<ModularAvatarMergeArmature>();
            (merge.mergeTarget.referencePath, merge.suffix) = ("Armature", ".outfit");
            // Armature/Tail does not exist in the avatar, so the link falls back to the path, kept
            // as offset, with neither bone nor object used.
            Child(outfit, "Missing").AddComponent<ModularAvatarMergeArmature>().mergeTarget.referencePath = "Armature/Tail";
            // With no target at all, the converter warns twice and adds no link.
            Child(outfit, "Unset").AddComponent<ModularAvatarMergeArmature>();

            var clone = Convert(window, avatar);
            var link = Features<ArmatureLink>(Find(clone, "Outfit/Armature")).Single();
            Assert.Same(Find(clone, "Outfit/Armature"), link.propBone);
            Assert.Equal((false, true, Find(clone, "Armature"), ""), (link.linkTo.Single().useBone, link.linkTo[0].useObj, link.linkTo[0].obj, link.linkTo[0].offset));
            Assert.Equal(".outfit", link.removeBoneSuffix);
            // A resolved merge links the whole chain and aligns position, rotation and scale with
            // an automatic scale factor, unlike the bone proxies above.
            Assert.True(link.recursive && link.alignPosition && link.alignRotation && link.alignScale && link.autoScaleFactor);

            var byPath = Features<ArmatureLink>(Find(clone, "Outfit/Missing")).Single().linkTo.Single();
            Assert.Equal((false, false, "Armature/Tail"), (byPath.useBone, byPath.useObj, byPath.offset));

            Assert.Empty(Features<ArmatureLink>(Find(clone, "Outfit/Unset")));
            Assert.Contains("Warning: [SELRETOR] Could not resolve MergeArmature mergeTarget: Unset", EditorHost.Printed);
            Assert.Contains("Warning: [SELRETOR] Skipped MergeArmature -> ArmatureLink conversion: Unset", EditorHost.Printed);
        }

        [Fact]
        public void BlendshapeSyncsBecomeOneBlendShapeLinkPerMesh()
        {
            var window = Open();
            var avatar = Avatar();
            // Only Body and Face have skinned meshes; Armature exists but has none, and Nowhere
            // does not exist.
            Child(avatar, "Body").AddComponent<SkinnedMeshRenderer>();
            Child(avatar, "Face").AddComponent<SkinnedMeshRenderer>();
            BlendshapeBinding Bind(string mesh, string shape, string local = null) =>
                new BlendshapeBinding { ReferenceMesh = new AvatarObjectReference { referencePath = mesh }, Blendshape = shape, LocalBlendshape = local };
            // Bindings are grouped per resolved mesh in order of first use, Body then Face; the
            // Nowhere and Armature bindings resolve to no mesh and are dropped.
            Child(avatar, "Shirt").AddComponent<ModularAvatarBlendshapeSync>().Bindings.AddRange(new[]
            {
                Bind("Body", "Chest", "Shirt_Chest"), Bind("Face", "Smile"), Bind("Body", "Waist"), Bind("Nowhere", "Smile"), Bind("Armature", "Smile"),
            });
            // A sync whose only binding fails gets no link, and a warning names its object.
            Child(avatar, "Lost").AddComponent<ModularAvatarBlendshapeSync>().Bindings.Add(Bind("Nowhere", "Smile"));

            var clone = Convert(window, avatar);
            var links = Features<BlendShapeLink>(Find(clone, "Shirt"));
            Assert.Equal(new[] { Find(clone, "Body"), Find(clone, "Face") }, links.Select(l => l.linkSkins.Single().renderer.gameObject));
            // nameOnBase takes the local blendshape when one is given, Shirt_Chest here, and
            // otherwise the referenced name, so Waist maps to Waist; in each case nameOnLinked is
            // the referenced mesh's name.
            Assert.Equal(new[] { ("Shirt_Chest", "Chest"), ("Waist", "Waist") }, links[0].includes.Select(i => (i.nameOnBase, i.nameOnLinked)));
            Assert.Equal(new[] { ("Smile", "Smile") }, links[1].includes.Select(i => (i.nameOnBase, i.nameOnLinked)));
            Assert.All(links, l => Assert.True(l.exactMatch && !l.includeAll));

            Assert.Empty(Features<BlendShapeLink>(Find(clone, "Lost")));
            Assert.Contains("Warning: [SELRETOR] Skipped BlendshapeSync -> BlendShapeLink conversion: Lost", EditorHost.Printed);
        }

        [Fact]
        public void MeshSettingsThatSetBoundsBecomeBoundingBoxFixes()
        {
            var window = Open();
            var avatar = Avatar();
            foreach (var mode in new[] { InheritMode.Inherit, InheritMode.Set, InheritMode.DontSet, InheritMode.SetOrInherit })
                Child(avatar, mode.ToString()).AddComponent<ModularAvatarMeshSettings>().InheritBounds = mode;

            var clone = Convert(window, avatar);
            // Only Set and SetOrInherit add a BoundingBoxFix2; Inherit and DontSet add none.
            Assert.Equal(new[] { 0, 1, 0, 1 }, new[] { "Inherit", "Set", "DontSet", "SetOrInherit" }.Select(n => Features<BoundingBoxFix2>(Find(clone, n)).Count));
        }

        [Fact]
        public void ConvertersTurnedOffAddNoFeatures()
        {
            var window = Open();
            var avatar = Avatar();
            Child(avatar, "Body").AddComponent<SkinnedMeshRenderer>();
            var outfit = Child(avatar, "Outfit");
            outfit.AddComponent<ModularAvatarMergeArmature>().mergeTarget.referencePath = "Armature";
            outfit.AddComponent<ModularAvatarBoneProxy>().boneReference = HumanBodyBones.Head;
            outfit.AddComponent<ModularAvatarMeshSettings>().InheritBounds = InheritMode.Set;
            outfit.AddComponent<ModularAvatarBlendshapeSync>().Bindings.Add(new BlendshapeBinding { ReferenceMesh = new AvatarObjectReference { referencePath = "Body" }, Blendshape = "Smile" });
            // All four components sit on Outfit and Features<object> counts features of any type,
            // so four means each converter added one there.
            Assert.Equal(4, Features<object>(Find(Convert(window, avatar), "Outfit")).Count);

            // The labels must match the settings exactly, arrow and parenthesis included.
            EditorHost.Set("Bone Proxy -> Armature Link (adds VRCFury to each target)", false);
            EditorHost.Set("Merge Armature -> Armature Link (adds VRCFury to each target)", false);
            EditorHost.Set("Blendshape Sync -> Blendshape Link (adds VRCFury to each target)", false);
            EditorHost.Set("Mesh Settings -> Bounding Box Fix (adds VRCFury to each target)", false);
            Assert.Empty(Features<object>(Find(Convert(window, avatar), "Outfit")));
        }
    }
}
