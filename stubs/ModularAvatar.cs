// Stand-in for Modular Avatar's components (nadena.dev.modular_avatar.core): the fields the converter
// reads, and the object reference that resolves a path from the avatar root.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VRC.SDK3.Avatars.ScriptableObjects;
using VRC.SDKBase;

namespace nadena.dev.modular_avatar.core
{
    /// <summary>A path from the avatar root: the nearest parent holding a VRC_AvatarDescriptor.</summary>
    [Serializable]
    public class AvatarObjectReference
    {
        public string referencePath;

        /// <summary>The referenced object, or null when the container has no avatar above it or the path does not resolve.</summary>
        public GameObject Get(Component container)
        {
            var avatar = container.gameObject.GetComponentInParent<VRC_AvatarDescriptor>(true);
            if (!avatar || referencePath == null) return null;
            if (referencePath == "$$AVATAR") return avatar.gameObject;
            var t = avatar.transform.Find(referencePath);
            return t ? t.gameObject : null;
        }
    }

    public class ModularAvatarMergeAnimator : MonoBehaviour
    {
        public RuntimeAnimatorController animator;
        public VRC_AvatarDescriptor.AnimLayerType layerType = VRC_AvatarDescriptor.AnimLayerType.FX;
    }

    public class ModularAvatarMenuInstaller : MonoBehaviour
    {
        public VRCExpressionsMenu menuToAppend;
    }

    public enum SubmenuSource { MenuAsset, Children }

    public class ModularAvatarMenuItem : MonoBehaviour
    {
        public VRCExpressionsMenu.Control Control = new VRCExpressionsMenu.Control();
        public SubmenuSource MenuSource = SubmenuSource.Children;
        public GameObject menuSource_otherObjectChildren;
        public string label;

        public PortableControl PortableControl => new PortableControl(Control);
    }

    /// <summary>A menu item's control read in plain values: names for parameters, the submenu asset apart.</summary>
    public class PortableControl
    {
        readonly VRCExpressionsMenu.Control control;
        public PortableControl(VRCExpressionsMenu.Control control) => this.control = control;

        public VRCExpressionsMenu.Control.ControlType Type => control.type;
        public float Value => control.value;
        public string Parameter => control.parameter?.name;
        public IEnumerable<string> SubParameters => control.subParameters?.Select(p => p?.name);
        public IEnumerable<VRCExpressionsMenu.Control.Label> Labels => control.labels;
        public Texture2D Icon => control.icon;
        public VRCExpressionsMenu VRChatSubMenu => control.subMenu;
    }

    public enum ParameterSyncType { NotSynced, Int, Float, Bool }

    [Serializable]
    public struct ParameterConfig
    {
        public string nameOrPrefix;
        public string remapTo;
        public bool isPrefix;
        public ParameterSyncType syncType;
        public bool saved;
        public bool HasDefaultValue;
        public float defaultValue;
    }

    public class ModularAvatarParameters : MonoBehaviour
    {
        public List<ParameterConfig> parameters = new List<ParameterConfig>();
    }

    public enum BoneProxyAttachmentMode { Unset, AsChildAtRoot, AsChildKeepWorldPose, AsChildKeepRotation, AsChildKeepPosition }

    public class ModularAvatarBoneProxy : MonoBehaviour
    {
        public HumanBodyBones boneReference = HumanBodyBones.LastBone;
        public string subPath;
        public BoneProxyAttachmentMode attachmentMode;
    }

    public class ModularAvatarMergeArmature : MonoBehaviour
    {
        public AvatarObjectReference mergeTarget = new AvatarObjectReference();
        public string suffix;
        public GameObject mergeTargetObject => mergeTarget.Get(this);
    }

    [Serializable]
    public struct BlendshapeBinding
    {
        public AvatarObjectReference ReferenceMesh;
        public string Blendshape;
        public string LocalBlendshape;
    }

    public class ModularAvatarBlendshapeSync : MonoBehaviour
    {
        public List<BlendshapeBinding> Bindings = new List<BlendshapeBinding>();
    }

    public class ModularAvatarMeshSettings : MonoBehaviour
    {
        public enum InheritMode { Inherit, Set, DontSet, SetOrInherit }
        public InheritMode InheritBounds;
    }
}
