// Stand-in for VRCFury's model types, which the converter finds by name through reflection: data
// only, with the member names the converter looks for.
using System;
using System.Collections.Generic;
using UnityEngine;
using VRC.SDK3.Avatars.ScriptableObjects;
using VRC.SDKBase;

namespace VF.Model
{
    public class VRCFury : MonoBehaviour
    {
        /// <summary>The one feature this component holds.</summary>
        public object content;
    }
}

namespace VF.Model.Feature
{
    [Serializable]
    public class FullController
    {
        public List<ControllerEntry> controllers = new List<ControllerEntry>();
        public List<MenuEntry> menus = new List<MenuEntry>();
        public List<ParamsEntry> prms = new List<ParamsEntry>();
        public List<PathRewriteRule> pathRewriteRules = new List<PathRewriteRule>();
        public bool allowMissingAssets;
        public bool allNonsyncedAreGlobal;

        [Serializable]
        public class ControllerEntry
        {
            public RuntimeAnimatorController controller;
            public VRC_AvatarDescriptor.AnimLayerType type;
        }

        [Serializable]
        public class MenuEntry
        {
            public VRCExpressionsMenu menu;
            public string prefix;
        }

        [Serializable]
        public class ParamsEntry
        {
            public VRCExpressionParameters parameters;
        }

        [Serializable]
        public class PathRewriteRule
        {
            public string ifAnimatedPathHasThisPrefix;
            public string replaceWithThisPrefix;
        }
    }

    [Serializable]
    public class ArmatureLink
    {
        public GameObject propBone;
        public List<LinkTo> linkTo = new List<LinkTo>();
        public bool recursive;
        public bool removeParentConstraints;
        public string forceMergedName;
        public bool forceOneWorldScale;
        public string removeBoneSuffix;
        public bool alignPosition;
        public bool alignRotation;
        public bool alignScale;
        public bool autoScaleFactor;
        public bool scalingFactorPowersOf10Only;
        public float skinRewriteScalingFactor;

        [Serializable]
        public class LinkTo
        {
            public bool useBone;
            public HumanBodyBones bone;
            public bool useObj;
            public GameObject obj;
            public string offset;
        }
    }

    [Serializable]
    public class BlendShapeLink
    {
        public List<LinkSkin> linkSkins = new List<LinkSkin>();
        public bool includeAll;
        public bool exactMatch;
        public List<Include> includes = new List<Include>();

        [Serializable]
        public class LinkSkin
        {
            public SkinnedMeshRenderer renderer;
        }

        [Serializable]
        public class Include
        {
            public string nameOnBase;
            public string nameOnLinked;
        }
    }

    [Serializable]
    public class BoundingBoxFix2 { }
}
