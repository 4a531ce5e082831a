/*
 * Tests that converting a scene object turns its Modular Avatar menu installers, menu items and
 * parameter configs into one VRCFury FullController whose menus and parameters are saved as
 * assets. Each test opens a fresh editor session and builds a small GameObject hierarchy carrying
 * menu components. It then runs Convert through the window and inspects the FullController on the
 * selected clone. WrapperMenu is the shared check on the controller's menu shape and hands back
 * the converted root. Several tests also count or locate assets in the AssetDatabase to check
 * where files land and that reruns reuse them instead of adding copies.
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
using Control = VRC.SDK3.Avatars.ScriptableObjects.VRCExpressionsMenu.Control;
using ControlType = VRC.SDK3.Avatars.ScriptableObjects.VRCExpressionsMenu.Control.ControlType;
using ValueType = VRC.SDK3.Avatars.ScriptableObjects.VRCExpressionParameters.ValueType;

namespace MA2VRCF.Tests
{
    public class MenuParameterTests
    {
        /// <summary>
        /// The value defaults to 1, so a plain toggle sets its parameter to 1. The Color test
        /// passes 3, and that toggle is expected to produce an Int parameter.
        /// </summary>
        static Control Toggle(string name, string parameter, float value = 1) =>
            new Control { name = name, type = ControlType.Toggle, value = value, parameter = new Control.Parameter { name = parameter } };

        /// <summary>
        /// The menu exists only in memory unless a test saves it with CreateAsset, as the first
        /// test does.
        /// </summary>
        static VRCExpressionsMenu Menu(params Control[] controls)
        {
            var menu = ScriptableObject.CreateInstance<VRCExpressionsMenu>();
            menu.controls.AddRange(controls);
            return menu;
        }

        /// <summary>
        /// Each item sits on its own child GameObject, and the tests expect the converted controls
        /// in the order these children are created.
        /// </summary>
        static ModularAvatarMenuItem Item(GameObject parent, string name, Control control)
        {
            var item = Child(parent, name).AddComponent<ModularAvatarMenuItem>();
            item.Control = control;
            return item;
        }

        /// <summary>
        /// The controller must hold exactly one menu entry with an empty prefix, which installs it
        /// at the menu root. That entry's menu is a wrapper whose single SubMenu button leads to
        /// the converted controls, and that submenu is what this returns.
        /// </summary>
        static VRCExpressionsMenu WrapperMenu(GameObject clone)
        {
            var entry = Assert.Single(Features<FullController>(clone).Single().menus);
            Assert.Equal("", entry.prefix);
            var wrapper = entry.menu;
            var button = Assert.Single(wrapper.controls);
            Assert.Equal(ControlType.SubMenu, button.type);
            return button.subMenu;
        }

        /// <summary>
        /// The installer's menu has one toggle, while the MenuAsset-sourced submenu has two toggles
        /// with the same content as the saved asset. The wrapper is expected to point at that
        /// existing saved asset rather than at a new copy.
        /// </summary>
        [Fact]
        public void LargestInstalledMenuIsWrappedUnderThePrefabName()
        {
            var window = Open();
            // The folder is created before Base Folder is set, because the window only accepts a
            // path that already exists.
            AssetDatabase.CreateFolder("Assets", "Out");
            var saved = Menu(Toggle("A", "A"), Toggle("B", "B"));
            AssetDatabase.CreateAsset(saved, "Assets/Out/Saved.asset");
            var avatar = new GameObject("Avatar");
            avatar.AddComponent<ModularAvatarMenuInstaller>().menuToAppend = Menu(Toggle("A", "A"));
            var item = Item(avatar, "Sub", new Control { type = ControlType.SubMenu, subMenu = Menu(Toggle("A", "A"), Toggle("B", "B")) });
            // MenuAsset makes the item take its control's subMenu as its contents instead of its
            // child objects.
            item.MenuSource = SubmenuSource.MenuAsset;
            EditorHost.Set("Base Folder", "Assets/Out");

            var clone = Convert(window, avatar);
            Assert.Same(saved, WrapperMenu(clone));
            var wrapper = Features<FullController>(clone)[0].menus[0].menu;
            // With Base Folder set, the wrapper is saved under that folder's Menus subfolder and
            // named after the source object, and its button carries the same name.
            Assert.Equal("Assets/Out/Menus/Avatar_VRCMENU.asset", AssetDatabase.GetAssetPath(wrapper));
            Assert.Equal("Avatar", wrapper.controls[0].name);
        }

        [Fact]
        public void MenuItemsBuildASavedTreeWithIdenticalSubmenusFolded()
        {
            var window = Open();
            var avatar = new GameObject("Avatar");
            var tops = Item(avatar, "Tops", new Control { type = ControlType.SubMenu });
            Item(tops.gameObject, "Shirt", Toggle("Shirt", "Shirt"));
            var more = Item(avatar, "More", new Control { type = ControlType.SubMenu });
            // The label, not the GameObject name, is expected as the control's name.
            more.label = "More tops";
            // The submenu's entries come from the children of Extras. Extras itself carries no
            // menu item, so the root still lists only three controls.
            more.menuSource_otherObjectChildren = Child(avatar, "Extras");
            Item(more.menuSource_otherObjectChildren, "Wave", new Control { type = ControlType.Button, parameter = new Control.Parameter { name = "Wave" } });
            Item(more.menuSource_otherObjectChildren, "Look", new Control { type = ControlType.TwoAxisPuppet, subParameters = new[] { new Control.Parameter { name = "LookX" }, new Control.Parameter { name = "LookY" } } });
            // Copy gets a single Shirt toggle exactly like Tops, so its submenu has equal content
            // and should fold into the same asset.
            Item(Item(avatar, "Copy", new Control { type = ControlType.SubMenu }).gameObject, "Shirt", Toggle("Shirt", "Shirt"));

            var root = WrapperMenu(Convert(window, avatar));
            Assert.Equal(new[] { ("Tops", ControlType.SubMenu), ("More tops", ControlType.SubMenu), ("Copy", ControlType.SubMenu) },
                root.controls.Select(c => (c.name, c.type)));
            var topsMenu = root.controls[0].subMenu;
            Assert.Same(topsMenu, root.controls[2].subMenu);
            Assert.Equal(new[] { ("Shirt", ControlType.Toggle, "Shirt", 1f) }, topsMenu.controls.Select(c => (c.name, c.type, c.parameter.name, c.value)));
            var extras = root.controls[1].subMenu;
            Assert.Equal(new[] { ("Wave", ControlType.Button), ("Look", ControlType.TwoAxisPuppet) }, extras.controls.Select(c => (c.name, c.type)));
            Assert.Equal(new[] { "LookX", "LookY" }, extras.controls[1].subParameters.Select(p => p.name));

            var menus = AssetDatabase.FindAssets("t:VRCExpressionsMenu").Select(AssetDatabase.GUIDToAssetPath).ToList();
            // Four menus are expected: the wrapper, the root, the one menu shared by Tops and
            // Copy, and Extras. A fifth would mean the equal submenus were not folded.
            Assert.Equal(4, menus.Count);
            // With no Base Folder set, the output goes under the default Generated folder, in a
            // VRCF_ subfolder named after the avatar.
            Assert.All(menus, p => Assert.StartsWith("Assets/MA2VRCF/Generated/VRCF_Avatar/Menus/", p));
            Assert.All(new[] { root, topsMenu, extras }, m => Assert.Contains(AssetDatabase.GetAssetPath(m), menus));
        }

        [Fact]
        public void SubmenuLinkingBackToItsParentEndsAndItsParametersAreCollected()
        {
            var window = Open();
            var avatar = new GameObject("Avatar");
            var tops = Item(avatar, "Tops", new Control { type = ControlType.SubMenu });
            Item(tops.gameObject, "Shirt", Toggle("Shirt", "Shirt"));
            // Back draws its contents from Tops itself, which forms a cycle. Conversion must stop
            // and point Back's submenu at the Tops menu already being built.
            Item(tops.gameObject, "Back", new Control { type = ControlType.SubMenu }).menuSource_otherObjectChildren = tops.gameObject;

            var clone = Convert(window, avatar);
            var topsMenu = WrapperMenu(clone).controls[0].subMenu;
            Assert.Same(topsMenu, topsMenu.controls[1].subMenu);
            // Only Shirt is expected: the cyclic Back link adds no parameter and does not collect
            // Shirt a second time.
            Assert.Equal(new[] { "Shirt" }, Features<FullController>(clone).Single().prms.Single().parameters.parameters.Select(p => p.name));
        }

        [Fact]
        public void ParametersOfTheAvatarDescriptorAboveTheCloneAreUsed()
        {
            var window = Open();
            var avatar = new GameObject("Avatar");
            var parameters = ScriptableObject.CreateInstance<VRCExpressionParameters>();
            parameters.parameters = new[] { new VRCExpressionParameters.Parameter { name = "Hat", valueType = ValueType.Bool } };
            AssetDatabase.CreateAsset(parameters, "Assets/Params.asset");
            avatar.AddComponent<VRC_AvatarDescriptor>().expressionParameters = parameters;
            var outfit = Child(avatar, "Outfit");
            Item(outfit, "Shirt", Toggle("Shirt", "Shirt"));

            // The outfit has no parameters of its own, so the descriptor's expressionParameters
            // asset on the parent is used as is.
            var entry = Assert.Single(Features<FullController>(Convert(window, outfit)).Single().prms);
            Assert.Same(parameters, entry.parameters);

            var identical = ScriptableObject.CreateInstance<VRCExpressionParameters>();
            identical.parameters = new[] { new VRCExpressionParameters.Parameter { name = "Hat", valueType = ValueType.Bool } };
            AssetDatabase.CreateAsset(identical, "Assets/Another.asset");
            // Once a second asset with equal content exists at another path, the next conversion
            // is expected to return that asset.
            Assert.Same(identical, Features<FullController>(Convert(window, outfit)).Single().prms[0].parameters);
        }

        [Fact]
        public void ParametersAreGeneratedFromMenuNamesAndRules()
        {
            var window = Open();
            var avatar = new GameObject("Avatar");
            Item(avatar, "Hat", Toggle("Hat", "Hat"));
            Item(avatar, "Color", Toggle("Color", "Color", 3));
            Item(avatar, "Glow", new Control { type = ControlType.RadialPuppet, parameter = new Control.Parameter { name = "Glow" } });
            Item(avatar, "Hue", new Control { type = ControlType.RadialPuppet, subParameters = new[] { new Control.Parameter { name = "Outfit/Hue" } } });
            Item(avatar, "Size", Toggle("Size", "Outfit/Size"));
            // These rules are expected to produce the following results. The Hat toggle is renamed
            // by its exact rule to Outfit_Hat, as a saved Bool with default 1, because
            // HasDefaultValue is set. Outfit/Size keeps its name under its exact Int rule rather
            // than being remapped by the Outfit/ prefix. Outfit/Hue falls under the Outfit/H rule,
            // so it is not synced, not saved, and keeps default 0, since HasDefaultValue is unset.
            // Extra has no menu item but still becomes a Float with default 0.5.
            avatar.AddComponent<ModularAvatarParameters>().parameters.AddRange(new[]
            {
                new ParameterConfig { nameOrPrefix = "Outfit/H", isPrefix = true, syncType = ParameterSyncType.NotSynced, defaultValue = 0.7f },
                new ParameterConfig { nameOrPrefix = "Outfit/", remapTo = "Clothes/", isPrefix = true, syncType = ParameterSyncType.Float },
                new ParameterConfig { nameOrPrefix = "Outfit/Size", syncType = ParameterSyncType.Int, saved = true },
                new ParameterConfig { nameOrPrefix = "Hat", remapTo = "Outfit_Hat", syncType = ParameterSyncType.Bool, saved = true, HasDefaultValue = true, defaultValue = 1 },
                new ParameterConfig { nameOrPrefix = "Extra", syncType = ParameterSyncType.Float, HasDefaultValue = true, defaultValue = 0.5f },
            });

            var generated = Features<FullController>(Convert(window, avatar)).Single().prms.Single().parameters;
            Assert.Equal("Assets/MA2VRCF/Generated/VRCF_Avatar/Parameters/VRCF_Avatar_Parameters_Generated.asset", AssetDatabase.GetAssetPath(generated));
            // With no rule, Color's toggle value 3 makes an Int and the radial Glow makes a Float.
            // Both are saved and synced with default 0.
            Assert.Equal(new[]
            {
                ("Color", ValueType.Int, true, true, 0f),
                ("Extra", ValueType.Float, false, true, 0.5f),
                ("Glow", ValueType.Float, true, true, 0f),
                ("Outfit/Hue", ValueType.Int, false, false, 0f),
                ("Outfit/Size", ValueType.Int, true, true, 0f),
                ("Outfit_Hat", ValueType.Bool, true, true, 1f),
            }, generated.parameters.Select(p => (p.name, p.valueType, p.saved, p.isNetworkSynced, p.defaultValue)).OrderBy(p => p.name, System.StringComparer.Ordinal));
        }

        [Fact]
        public void SecondRunReusesTheAssetsAlreadyMade()
        {
            var window = Open();
            GameObject Avatar(string name)
            {
                var avatar = new GameObject(name);
                Item(Item(avatar, "Tops", new Control { type = ControlType.SubMenu }).gameObject, "Shirt", Toggle("Shirt", "Shirt"));
                return avatar;
            }
            var first = Features<FullController>(Convert(window, Avatar("Avatar"))).Single();
            // This counts every ScriptableObject asset in the project, menus and parameter assets
            // alike, as a baseline.
            var count = AssetDatabase.FindAssets("t:ScriptableObject").Length;

            // Converting an equal avatar with the same name must return the same assets and add
            // none.
            var again = Features<FullController>(Convert(window, Avatar("Avatar"))).Single();
            Assert.Same(first.menus[0].menu, again.menus[0].menu);
            Assert.Same(first.prms[0].parameters, again.prms[0].parameters);
            Assert.Equal(count, AssetDatabase.FindAssets("t:ScriptableObject").Length);

            // With only the name changed, the Tops submenu and the parameters are shared, and
            // exactly one new asset is expected.
            var other = Features<FullController>(Convert(window, Avatar("Other"))).Single();
            Assert.Same(first.menus[0].menu.controls[0].subMenu, other.menus[0].menu.controls[0].subMenu);
            Assert.Same(first.prms[0].parameters, other.prms[0].parameters);
            Assert.Equal(count + 1, AssetDatabase.FindAssets("t:ScriptableObject").Length);
        }

        [Fact]
        public void RerunWithOtherContentKeepsTheAssetsOfTheFirstRun()
        {
            var window = Open();
            GameObject Avatar(string toggle)
            {
                var avatar = new GameObject("Avatar");
                Item(Item(avatar, "Tops", new Control { type = ControlType.SubMenu }).gameObject, toggle, Toggle(toggle, toggle));
                return avatar;
            }
            var clone = Convert(window, Avatar("Shirt"));
            var root = WrapperMenu(clone);
            var parameters = Features<FullController>(clone).Single().prms[0].parameters;

            Convert(window, Avatar("Pants"));
            // A rerun with different content under the same name must leave the first run's assets
            // in place. Each must still have a path and keep its Shirt content rather than being
            // overwritten.
            Assert.All(new UnityEngine.Object[] { root, root.controls[0].subMenu, parameters }, a => Assert.NotEqual("", AssetDatabase.GetAssetPath(a)));
            Assert.Equal("Shirt", root.controls[0].subMenu.controls[0].name);
            Assert.Equal("Shirt", parameters.parameters.Single().name);
        }
    }
}
