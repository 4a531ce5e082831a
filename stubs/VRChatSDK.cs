// Stand-in for the VRChat SDK's expression menu and parameter assets and the avatar descriptor:
// data only, with the members the converter reads and writes.
using System;
using System.Collections.Generic;
using UnityEngine;
using VRC.SDK3.Avatars.ScriptableObjects;

namespace VRC.SDK3.Avatars.ScriptableObjects
{
    public class VRCExpressionsMenu : ScriptableObject
    {
        public List<Control> controls = new List<Control>();

        [Serializable]
        public class Control
        {
            public string name;
            public Texture2D icon;
            public ControlType type;
            public float value;
            public Parameter parameter;
            public Parameter[] subParameters;
            public Label[] labels;
            public VRCExpressionsMenu subMenu;
            public Style style;

            /// <summary>
            /// These members are numbered from zero here, unlike the VRChat SDK, where Button,
            /// Toggle and SubMenu start at 101 and the puppet types at 201.
            /// </summary>
            public enum ControlType { Button, Toggle, SubMenu, TwoAxisPuppet, FourAxisPuppet, RadialPuppet }
            public enum Style { Style1 }

            [Serializable]
            public class Parameter
            {
                public string name;
            }

            [Serializable]
            public struct Label
            {
                public string name;
                public Texture2D icon;
            }
        }
    }

    public class VRCExpressionParameters : ScriptableObject
    {
        public Parameter[] parameters;

        public enum ValueType { Int, Float, Bool }

        [Serializable]
        public class Parameter
        {
            public string name;
            public ValueType valueType;
            public bool saved;
            public float defaultValue;
            public bool isNetworkSynced = true;
        }
    }
}

namespace VRC.SDKBase
{
    public class VRC_AvatarDescriptor : MonoBehaviour
    {
        public VRCExpressionParameters expressionParameters;

        /// <summary>The avatar's playable layers, which a merged animator is put on.</summary>
        public enum AnimLayerType { Gesture, FX }
    }
}
