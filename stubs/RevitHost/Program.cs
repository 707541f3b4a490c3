// Stand-in for Revit itself: loads the add-ins of a manifest, lists their ribbon and runs each button's command on a model file.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

/// <summary>
/// Starts each Application add-in of the manifest, opens the optional model, runs every push
/// button's command once and exits 1 if any failed; Revit instead runs a command only when its
/// button is clicked.
/// </summary>
static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        if (args.Length < 1) { Console.Error.WriteLine("usage: mono RevitHost.exe <manifest.addin> [model.json]"); return 2; }
        string manifest = Path.GetFullPath(args[0]);
        var apps = XDocument.Load(manifest).Descendants("AddIn").Where(a => (string)a.Attribute("Type") == "Application").Select(a =>
        {
            string dll = Path.Combine(Path.GetDirectoryName(manifest), (string)a.Element("Assembly")), cls = (string)a.Element("FullClassName");
            Console.WriteLine($"Add-in: {(string)a.Element("Name")}, {cls} in {dll}");
            return (IExternalApplication)Assembly.LoadFrom(dll).CreateInstance(cls);
        }).ToList();
        var ui = new UIControlledApplication();
        foreach (var app in apps) Console.WriteLine("OnStartup: " + app.OnStartup(ui));
        var uiApp = new UIApplication(new Application());
        if (args.Length > 1) uiApp.OpenAndActivateDocument(args[1]);
        bool ok = true;
        foreach (var panel in ui.GetRibbonPanels())
        {
            Console.WriteLine("Panel: " + panel.Name);
            foreach (var b in panel.GetItems().OfType<PushButton>())
            {
                Console.WriteLine($"  Button: {b.ItemText}\n  Tooltip: {b.ToolTip}\n  Description: {b.LongDescription}\n" +
                    $"  Help: {b.GetContextualHelp()?.HelpPath}\n  Assembly: {b.AssemblyName}\n  Class: {b.ClassName}");
                // Clicked, as Revit runs it: a new instance by assembly path and full class name.
                var cmd = (IExternalCommand)Assembly.LoadFrom(b.AssemblyName).CreateInstance(b.ClassName);
                string message = "";
                var r = cmd.Execute(new ExternalCommandData(uiApp), ref message, new ElementSet());
                Console.WriteLine("Result: " + r + (string.IsNullOrEmpty(message) ? "" : "\nMessage: " + message));
                ok &= r != Result.Failed;
            }
        }
        foreach (var app in apps) Console.WriteLine("OnShutdown: " + app.OnShutdown(ui));
        return ok ? 0 : 1;
    }
}
