/*
 * Publishes the sample through the panel to the local service and checks new tours, new spaces,
 * replacing a chosen style, the request body built from the target's rules, and the service
 * refusing an upload that is not a GLB.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;
using static Pritanex.Revit.Tests.Harness;

namespace Pritanex.Revit.Tests;

[Collection("service")]
public class PublishTests
{
    /// <summary>
    /// The form keeps the last publish result in a private field "last", read here for its share,
    /// tour and style values.
    /// </summary>
    static Dictionary<string, object> Last(PanelForm form) => Field<Dictionary<string, object>>(form, "last");

    static void Choose(PanelForm form, string box, string id)
    {
        var c = Field<ComboBox>(form, box);
        // Items are objects with a public Id field, read by reflection; if several match, the last
        // match stays selected.
        for (int i = 0; i < c.Items.Count; i++) if ((string)c.Items[i].GetType().GetField("Id")!.GetValue(c.Items[i]) == id) c.SelectedIndex = i;
    }

    [Fact]
    public async Task Publish_as_a_new_tour_shares_it_and_remembers_it_for_this_document()
    {
        var doc = Sample();
        using var form = Panel(doc);
        await SignIn(form);
        Field<RadioButton>(form, "rNew").Checked = true;
        Field<TextBox>(form, "title").Text = "Villa Sample";
        // Not awaited yet, so the checks that follow see the form while the upload is still in
        // flight.
        var upload = Run(form, "Publish");
        // A refresh during the upload would clear the busy state and allow a second publish.
        Assert.False(Field<Button>(form, "refresh").Enabled);
        await upload;
        Assert.StartsWith(Strings.T("published"), Note(form));
        string share = Json.Str(Last(form), "share");
        Assert.StartsWith(Base + "/t/", share);
        Assert.True(Field<FlowLayoutPanel>(form, "done").Visible);
        // The share page is served without a token and lists the tour title.
        Assert.Contains("Villa Sample", new WebClient { Encoding = System.Text.Encoding.UTF8 }.DownloadString(share));
        // The new tour is preselected, and a reopened panel still offers its link.
        Assert.True(Field<RadioButton>(form, "rOld").Checked);
        Assert.Equal("Villa Sample", Field<ComboBox>(form, "tour").Text);
        // A new panel on the same document reads back the same share link, so the last result is
        // kept per document.
        using var again = Panel(doc);
        Assert.Equal(share, Json.Str(Last(again), "share"));
    }

    [Fact]
    public async Task Publish_into_an_existing_tour_makes_a_new_space_then_replaces_the_chosen_style()
    {
        using var form = Panel(Sample());
        await SignIn(form);
        Field<TextBox>(form, "title").Text = "Existing";
        Field<RadioButton>(form, "rNew").Checked = true;
        await Run(form, "Publish");
        string tour = Json.Str(Last(form), "tour");
        // "+" is the new-space entry, the same marker the service reads as "create".
        Choose(form, "space", "+");
        Field<TextBox>(form, "spaceName").Text = "Kitchen";
        Field<TextBox>(form, "styleName").Text = "Warm";
        await Run(form, "Publish");
        Assert.Equal(tour, Json.Str(Last(form), "tour"));
        string style = Json.Str(Last(form), "style");
        // The remembered target selects the new space and style: publishing again replaces it.
        Assert.Equal("Kitchen", Field<ComboBox>(form, "space").Text);
        Assert.Equal("Warm", Field<ComboBox>(form, "style").Text);
        Assert.True(Field<Label>(form, "replaces").Visible);
        await Run(form, "Publish");
        // The same style id comes back, so the service overwrote that style's model instead of
        // adding one.
        Assert.Equal(style, Json.Str(Last(form), "style"));
        await Run(form, "LoadTours", false);
        // Reloading the tours keeps the remembered style selected.
        Assert.Equal("Warm", Field<ComboBox>(form, "style").Text);
    }

    [Fact]
    public void The_body_names_new_tours_spaces_and_styles_by_the_rules()
    {
        var finishes = new Dictionary<string, string>();
        var start = new Dictionary<string, object> { ["position"] = 0 };
        var stops = new List<object> { start };
        // The blank title falls back to the "Untitled" argument, and start and stops are put in
        // the body as the same objects, not copies.
        var blank = new PublishTarget { Title = "  ", SpaceTitle = "Hall", UseStart = true, UseStops = true }.Body("en", finishes, start, stops, "Untitled");
        Assert.Equal("Untitled", blank["title"]);
        Assert.Equal("Hall", blank["space_title"]);
        Assert.Same(start, blank["start"]);
        Assert.Same(stops, blank["stops"]);
        // A new space ("+") forces a new style even though y2 is set, matching the service rule
        // that a new space always takes a new style.
        var newSpace = new PublishTarget { Existing = true, Tour = "t1", Space = "+", Style = "y2", SpaceTitle = "Hall", StyleTitle = "Dark" }
            .Body("fa", finishes, start, stops, "Untitled");
        Assert.Equal("+", newSpace["style"]);
        Assert.Equal("Dark", newSpace["style_title"]);
        // An existing tour sends no title, and without UseStart and UseStops the body has no start
        // or stops.
        Assert.False(newSpace.ContainsKey("title") || newSpace.ContainsKey("start") || newSpace.ContainsKey("stops"));
        var chosen = new PublishTarget { Existing = true, Tour = "t1", Space = "s1", Style = "y2", StyleTitle = "Dark" }.Body("en", finishes, null, stops, "");
        Assert.Equal("y2", chosen["style"]);
        // Replacing a chosen style sends no names, so StyleTitle is dropped and the style keeps
        // its name.
        Assert.False(chosen.ContainsKey("space_title") || chosen.ContainsKey("style_title"));
    }

    [Fact]
    public async Task An_upload_that_is_not_a_glb_is_refused()
    {
        using var form = Panel(Sample());
        await SignIn(form);
        string path = Path.Combine(Temp, "model.txt");
        // Plain text fails the service's glTF header check, which answers bad_file with HTTP 415.
        File.WriteAllText(path, "not a model");
        var res = await Api.UploadAndPublish(path, "model.glb", new Dictionary<string, object> { ["title"] = "x", ["finishes"] = new Dictionary<string, object>() });
        Assert.Equal("bad_file", Json.Str(res, "code"));
    }
}
