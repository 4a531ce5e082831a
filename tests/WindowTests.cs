/*
 * Tests drive the converter window the way a user would: pressing buttons and setting fields
 * through EditorHost, then reading back its recorded buttons, fields, help boxes and printed
 * dialogs. They check that the window opens only on a supported Unity version. They check that the
 * convert button's count and enabled state follow drops, slot removal, added slots and Clear All.
 * They also check that Base Folder is validated when typed, picked through the folder panel, or
 * created.
 */
using System.Linq;
using PriroTec.MA2VRCF;
using UnityEditor;
using UnityEngine;
using Xunit;

namespace MA2VRCF.Tests
{
    public class WindowTests
    {
        [Fact]
        public void MenuItemOpensTheWindowOnlyOnUnity2022_3()
        {
            var window = Host.Open();
            Assert.Equal("SELRETOR", window.titleContent.text);
            Assert.Equal((820f, 700f), (window.minSize.x, window.minSize.y));
            Assert.Contains(EditorHost.Buttons, b => b.text == "+ Add");

            EditorHost.Reset();
            // The version 2022.30.1f1 begins with the text 2022.3 but has minor version 30, so the
            // checker must compare version parts rather than a string prefix.
            Application.unityVersion = "2022.30.1f1";
            Assert.False(DALTATRO_UnityVersionChecker.IsSupported());
            // The menu item still runs, but instead of a window it shows a dialog naming the
            // required and the current version.
            Assert.True(EditorApplication.ExecuteMenuItem(Host.Menu));
            Assert.Empty(EditorHost.Windows);
            var dialog = Assert.Single(EditorHost.Printed);
            Assert.StartsWith("Dialog: Unsupported Unity Version", dialog);
            Assert.Contains("Unity 2022.3.x", dialog);
            Assert.Contains("2022.30.1f1", dialog);
        }
    

        /// <summary>
        /// Finds the one button whose label starts with Create clone and returns its label and
        /// enabled state.
        /// </summary>
        static (string text, bool enabled) ConvertButton() => EditorHost.Buttons.Single(b => b.text.StartsWith("Create clone"));

        [Fact]
        public void SourceListFollowsDropsSlotsAndClear()
        {
            var window = Host.Open();
            Assert.Equal(("Create clone in scene and convert to VRCFury (0 items)", false), ConvertButton());

            GameObject a = new GameObject("A"), b = new GameObject("B"), c = new GameObject("C");
            EditorHost.Drop(window, a, b);
            Assert.Equal(("Create clone in scene and convert to VRCFury (2 items)", true), ConvertButton());

            // Removing slot 0 shifts B up to Source 1 and leaves no second slot.
            EditorHost.Press("×", 0);
            Host.Apply(window);
            Assert.Same(b, EditorHost.Fields["Source 1"]);
            Assert.False(EditorHost.Fields.ContainsKey("Source 2"));

            EditorHost.Press("+ Add");
            Host.Apply(window);
            // The added slot starts empty, and empty slots are not counted in the button's item
            // total.
            Assert.Null(EditorHost.Fields["Source 2"]);
            Assert.Equal("Create clone in scene and convert to VRCFury (1 items)", ConvertButton().text);
            EditorHost.Set("Source 2", c);
            Host.Apply(window);
            Assert.Same(c, EditorHost.Fields["Source 2"]);
            Assert.Equal("Create clone in scene and convert to VRCFury (2 items)", ConvertButton().text);

            EditorHost.Press("Clear All");
            Host.Apply(window);
            Assert.False(EditorHost.Fields.ContainsKey("Source 1"));
            // Pressing the button while it is disabled must do nothing: no dialog is printed and
            // nothing is selected.
            EditorHost.Press("Create clone in scene and convert to VRCFury (0 items)");
            Host.Apply(window);
            Assert.Equal(("Create clone in scene and convert to VRCFury (0 items)", false), ConvertButton());
            Assert.Empty(EditorHost.Printed);
            Assert.Null(Selection.activeObject);
        }

        [Fact]
        public void BaseFolderIsTypedPickedOrCreatedAndChecked()
        {
            var window = Host.Open();
            Assert.DoesNotContain(EditorHost.HelpBoxes, h => h.StartsWith("OK:") || h.StartsWith("Invalid"));

            // A path under Assets is still reported as invalid until the folder exists.
            EditorHost.Set("Base Folder", "Assets/Out");
            Host.Apply(window);
            Assert.Contains("Invalid path. Please choose a folder directly under Assets/.", EditorHost.HelpBoxes);
            AssetDatabase.CreateFolder("Assets", "Out");
            Host.Apply(window);
            Assert.Contains("OK: Assets/Out", EditorHost.HelpBoxes);

            AssetDatabase.CreateFolder("Assets/Out", "Picked");
            // The folder panel returns an absolute path under Application.dataPath, which the
            // field shows as an Assets-relative path.
            EditorHost.FolderPanelAnswer = Application.dataPath + "/Out/Picked";
            EditorHost.Press("Select");
            Host.Apply(window);
            Assert.Equal("Assets/Out/Picked", EditorHost.Fields["Base Folder"]);
            Assert.Contains("OK: Assets/Out/Picked", EditorHost.HelpBoxes);

            // A folder outside the project is rejected, and the field keeps its previous value.
            EditorHost.FolderPanelAnswer = "/elsewhere/Folder";
            EditorHost.Press("Select");
            Host.Apply(window);
            Assert.Equal("Assets/Out/Picked", EditorHost.Fields["Base Folder"]);

            EditorHost.Press("Create");
            Host.Apply(window);
            Assert.True(AssetDatabase.IsValidFolder("Assets/MA2VRCF/Generated"));
            Assert.Equal("Assets/MA2VRCF/Generated", EditorHost.Fields["Base Folder"]);
            Assert.Contains("OK: Assets/MA2VRCF/Generated", EditorHost.HelpBoxes);
            Assert.Contains(EditorHost.Printed, l => l.StartsWith("Dialog: Createしました") && l.EndsWith("Assets/MA2VRCF/Generated"));
        }
    }
}
