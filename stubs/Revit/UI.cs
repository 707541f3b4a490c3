// Stand-in for the Revit UI API (Autodesk.Revit.UI): ribbon, commands, UI application. Not Autodesk's code.
using System;
using System.Collections.Generic;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI;

public enum Result { Failed = -1, Succeeded, Cancelled }
public interface IExternalApplication { Result OnStartup(UIControlledApplication a); Result OnShutdown(UIControlledApplication a); }
public interface IExternalCommand { Result Execute(ExternalCommandData data, ref string message, ElementSet elements); }
public class UIControlledApplication
{
    readonly List<RibbonPanel> panels = new();
    public List<RibbonPanel> GetRibbonPanels() => panels;
    public RibbonPanel CreateRibbonPanel(string name)
    {
        if (panels.Exists(p => p.Name == name)) throw new ArgumentException("A panel with this name already exists.");
        var r = new RibbonPanel { Name = name }; panels.Add(r); return r;
    }
}
public class RibbonPanel
{
    readonly List<RibbonItem> items = new();
    public string Name { get; internal set; }
    public IList<RibbonItem> GetItems() => items;
    public RibbonItem AddItem(RibbonItemData d) { var r = new PushButton((PushButtonData)d); items.Add(r); return r; } // push buttons only
}
public class RibbonItemData
{
    public string Name { get; internal set; } public string Text { get; set; } public string ToolTip { get; set; } public string LongDescription { get; set; }
    internal ContextualHelp H; public void SetContextualHelp(ContextualHelp h) => H = h;
}
public class PushButtonData : RibbonItemData
{
    public PushButtonData(string name, string text, string assemblyName, string className) { Name = name; Text = text; AssemblyName = assemblyName; ClassName = className; }
    public string AssemblyName { get; set; } public string ClassName { get; set; }
}
public class RibbonItem(RibbonItemData d)
{
    public string Name => d.Name; public string ItemText => d.Text; public string ToolTip => d.ToolTip; public string LongDescription => d.LongDescription;
    public ContextualHelp GetContextualHelp() => d.H;
}
public class PushButton(PushButtonData d) : RibbonItem(d) { public string AssemblyName => d.AssemblyName; public string ClassName => d.ClassName; }
public enum ContextualHelpType { Url = 2 }
public record ContextualHelp(ContextualHelpType HelpType, string HelpPath);
public class ExternalCommandData(UIApplication app) { public UIApplication Application => app; }
public class UIApplication(Application app)
{
    public Application Application => app;
    public UIDocument ActiveUIDocument { get; private set; }
    public UIDocument OpenAndActivateDocument(string path) => ActiveUIDocument = new(Application.OpenDocumentFile(path));
}
/// <summary>
/// ActiveView is read-only in this stub and follows the document, whereas Revit's
/// UIDocument.ActiveView can also be set to switch the active view.
/// </summary>
public class UIDocument(Document d) { public Document Document => d; public View ActiveView => d.ActiveView; }
