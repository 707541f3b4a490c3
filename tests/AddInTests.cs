/*
 * Checks that startup registers exactly one ribbon button whose command can be loaded by assembly
 * path and class name, and that the command cancels with a message when no project is open.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

namespace Pritanex.Revit.Tests;

[Collection("service")]
public class AddInTests
{
    [Fact]
    public void Startup_adds_one_button_that_names_the_command_by_path_and_class()
    {
        var ui = new UIControlledApplication();
        Assert.Equal(Result.Succeeded, new App().OnStartup(ui));
        var panel = Assert.Single(ui.GetRibbonPanels());
        Assert.Equal("vr-tecture", panel.Name);
        var button = Assert.IsType<PushButton>(Assert.Single(panel.GetItems()));
        Assert.Equal("Pritanex.Revit.OpenCommand", button.ClassName);
        // Must equal the test assembly's file path because a host creates the command by loading
        // that path and the class name.
        Assert.Equal(typeof(OpenCommand).Assembly.Location, button.AssemblyName);
        Assert.StartsWith("https://", button.GetContextualHelp().HelpPath);
    }

    [Fact]
    public void The_command_without_a_document_cancels_with_its_message()
    {
        string message = "";
        // No document was ever opened on this UIApplication, so the command has no active project
        // to work on.
        var result = new OpenCommand().Execute(new ExternalCommandData(new UIApplication(new Application())), ref message, new ElementSet());
        Assert.Equal(Result.Cancelled, result);
        Assert.Equal("Open a project first.", message);
    }
}
