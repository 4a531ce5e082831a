// The example plays the Unity editor: it loads the project's editor scripts, runs the window's menu
// item, and shows the window that opened.
using System;
using System.Linq;
using System.Reflection;
using UnityEditor;

Assembly.Load("MA2VRCF");
EditorApplication.ExecuteMenuItem("Atelier LORRARIA/SELRETOR (Scene Clone)");
var window = EditorHost.Windows.Single();
window.Repaint();
Console.WriteLine($"Opened window \"{window.titleContent.text}\", min size {window.minSize}");
