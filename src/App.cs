using System;
using System.Reflection;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Pritanex.Revit;

/// <summary>
/// Adds the vr-tecture panel to the ribbon. The panel itself opens with the
/// command; Revit only needs a place for the button to live.
/// </summary>
public class App : IExternalApplication
{
    /// <summary>
    /// The one-argument CreateRibbonPanel puts a panel named after this string on the Add-Ins tab.
    /// </summary>
    public Result OnStartup(UIControlledApplication app)
    {
        try
        {
            var panel = app.CreateRibbonPanel("vr-tecture");
            // Revit loads the command by assembly path and full class name, so renaming or moving
            // OpenCommand must keep this in step.
            var data = new PushButtonData("pritanex_open", "vr-tecture", Assembly.GetExecutingAssembly().Location,
                typeof(OpenCommand).FullName!)
            {
                ToolTip = "Publish what the 3D view shows as a walkable client tour",
                LongDescription = "Connects to your vr-tecture account, publishes the open 3D view as a " +
                    "tour your client opens with a link, and brings the vr-tecture material library into the project.",
            };
            data.SetContextualHelp(new ContextualHelp(ContextualHelpType.Url, "https://help.example/en/revit/"));
            panel.AddItem(data);
        }
        catch (Exception)
        {
        }
        // Startup reports success even if the button could not be added, so the add-in still loads
        // without a button.
        return Result.Succeeded;
    }

    public Result OnShutdown(UIControlledApplication app) => Result.Succeeded;
}

/// <summary>The ribbon button: opens the panel for the view that is open.</summary>
[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
public class OpenCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
    {
        UIDocument? ui = data.Application.ActiveUIDocument;
        // No active document, such as when only the start page is open, cancels with a message.
        if (ui == null)
        {
            message = "Open a project first.";
            return Result.Cancelled;
        }
        // Set before the form opens so the host label is in place for anything the form does.
        Api.Host = "Revit " + data.Application.Application.VersionNumber;
        using var form = new PanelForm(ui.Document, ui.ActiveView);
        form.ShowDialog();
        return Result.Succeeded;
    }
}
