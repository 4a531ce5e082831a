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
            Application.unityVersion = "2022.30.1f1";
            Assert.False(DALTATRO_UnityVersionChecker.IsSupported());
            Assert.True(EditorApplication.ExecuteMenuItem(Host.Menu));
            Assert.Empty(EditorHost.Windows);
            var dialog = Assert.Single(EditorHost.Printed);
            Assert.StartsWith("Dialog: Unsupported Unity Version", dialog);
            Assert.Contains("Unity 2022.3.x", dialog);
            Assert.Contains("2022.30.1f1", dialog);
        }
    }
}
