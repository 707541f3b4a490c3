/*
 * Loads the service catalog into the panel and checks its filtering, adding a library material
 * once, exporting finishes from the cached catalog, reading a colour from hex, and finding the
 * library id that a material name carries in brackets.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Xunit;
using static Pritanex.Revit.Tests.Harness;

namespace Pritanex.Revit.Tests;

[Collection("service")]
public class LibraryTests
{
    /// <summary>
    /// The list boxes hold objects, so each item is compared through its ToString text.
    /// </summary>
    static string[] Labels(System.Collections.IList items) => items.Cast<object>().Select(i => i.ToString()!).ToArray();

    static Material? Named(Document doc, string name)
        => new FilteredElementCollector(doc).OfClass(typeof(Material)).Cast<Material>().FirstOrDefault(m => m.Name == name);

    /// <summary>
    /// The material's name already ends in a bracketed catalog id, so it counts as a library
    /// material whatever its display name.
    /// </summary>
    const string Plain = "{'active':1,'views':[{'id':1,'name':'3D'}],'materials':[{'id':10,'name':'Stone [terrazzo-01]'}],"
        + "'elements':[{'id':5,'meshes':[{'material':10,'points':[[0,0,0],[1,0,0],[0,1,0]],'facets':[[0,1,2]]}]}]}";

    [Fact]
    public async Task Load_library_lists_categories_and_items_that_a_category_or_a_word_in_either_language_narrows()
    {
        using var form = Panel(Sample());
        await SignIn(form);
        await Run(form, "LoadLibrary");
        var cat = Field<ComboBox>(form, "cat");
        var list = Field<ListBox>(form, "list");
        // The first category is the localised "all" entry, and the whole catalog is expected to
        // give seven items.
        Assert.Equal(new[] { Strings.T("all"), "Wood", "Stone", "Paint" }, Labels(cat.Items));
        Assert.Equal(7, list.Items.Count);
        Assert.True(File.Exists(Store.Cache("catalog.json")));
        cat.SelectedIndex = 1;
        Assert.Equal(new[] { "Oak parquet", "Walnut veneer" }, Labels(list.Items));
        // A search word in the catalog's other language narrows the Wood items to the same single
        // oak item.
        Field<TextBox>(form, "find").Text = "بلوط";
        Assert.Equal(new[] { "Oak parquet" }, Labels(list.Items));
        cat.SelectedIndex = 0;
        // The upper-case id still matches, which shows the search also covers ids and ignores
        // case.
        Field<TextBox>(form, "find").Text = "TERRAZZO-01";
        list.SelectedIndex = 0;
        Assert.Equal(Strings.T("repeat", 0.6), Field<Label>(form, "itemInfo").Text);
    }

    [Fact]
    public async Task Add_creates_the_library_material_once_and_a_later_export_sends_it_as_a_finish_from_the_cache()
    {
        var doc = Sample();
        using (var form = Panel(doc))
        {
            await SignIn(form);
            await Run(form, "LoadLibrary");
            Field<TextBox>(form, "find").Text = "oak-01";
            Field<ListBox>(form, "list").SelectedIndex = 0;
            Call(form, "UseItem");
            Assert.Equal(Strings.T("applied", "Oak parquet"), Note(form));
            // A second UseItem on the same item reports it as existing and does not add a second
            // material.
            Call(form, "UseItem");
            Assert.Equal(Strings.T("exists", "Oak parquet"), Note(form));
        }
        var oak = Named(doc, "Oak parquet [oak-01]")!;
        // The new material is named "name [id]" and takes its colour from the catalog item.
        Assert.Equal((167, 121, 76), (oak.Color.Red, oak.Color.Green, oak.Color.Blue));
        // A new panel has no catalog loaded: the ids come from the cached one.
        using var later = Panel(Model(Plain));
        string dir = Path.Combine(Temp, "later");
        Directory.CreateDirectory(dir);
        // Export is private and is reached by reflection, with a separate folder so this output
        // does not touch earlier files.
        var r = (ExportResult)Call(later, "Export", dir)!;
        Assert.Equal(1, r.LibraryMaterials);
        Assert.Equal("terrazzo-01", r.Finishes["Stone [terrazzo-01]"]);
    }

    [Fact]
    public void The_average_colour_is_read_pair_by_pair_and_a_material_carrying_the_id_counts_as_existing()
    {
        var doc = Model(Plain);
        // Refused because "Stone [terrazzo-01]" already carries the id, even though its name
        // differs.
        Assert.False(Exporter.CreateLibraryMaterial(doc, "Terrazzo", "terrazzo-01", "#000000"));
        Assert.True(Exporter.CreateLibraryMaterial(doc, "A", "a", "#a1b2c3"));
        // Pairs are read left to right: a1 gives 161, zz is not hex, so that channel and every
        // later one keep 200, even the valid 00.
        Assert.True(Exporter.CreateLibraryMaterial(doc, "B", "b", "#a1zz00"));
        // Without a leading '#', no pair is read and the colour stays (200,200,200).
        Assert.True(Exporter.CreateLibraryMaterial(doc, "C", "c", "a1b2c3"));
        var colours = new[] { "A [a]", "B [b]", "C [c]" }.Select(n => Named(doc, n)!.Color).Select(c => (c.Red, c.Green, c.Blue));
        Assert.Equal(new[] { ((byte)161, (byte)178, (byte)195), ((byte)161, (byte)200, (byte)200), ((byte)200, (byte)200, (byte)200) }, colours);
    }

    [Fact]
    public void IdOf_reads_the_trailing_id_and_checks_it_against_the_catalog_when_given()
    {
        Assert.Equal("Oak floor [oak-01]", LibraryName.Make("Oak floor", "oak-01"));
        Assert.Equal("oak-01", LibraryName.IdOf("Oak floor [oak-01]", null));
        // When catalog ids are given, the trailing id must be one of them.
        Assert.Equal("oak-01", LibraryName.IdOf("Oak floor [oak-01]", new[] { "oak-01" }));
        Assert.Null(LibraryName.IdOf("Oak floor [oak-01]", new[] { "walnut-01" }));
        // The bracketed id has to end the name, so any text after it gives null.
        Assert.Null(LibraryName.IdOf("Oak floor [oak-01] copy", null));
        Assert.Null(LibraryName.IdOf("Oak floor", null));
    }
}
