/*
 * Exports small JSON-described models to GLB and reads the written file back to check counts, the
 * view choice, feet-to-metre and Z-up to Y-up placement, winding under mirroring, texture scaling
 * and sharing, UV scaling, and the start view and stops taken from perspective views.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Xunit;
using static Pritanex.Revit.Tests.Harness;

namespace Pritanex.Revit.Tests;

[Collection("service")]
public class ExportTests
{
    /// <summary>
    /// One triangle with three corners in the XY plane, in feet, spliced into the model JSON of
    /// several tests as the smallest drawable mesh.
    /// </summary>
    const string Triangle = "'points':[[0,0,0],[1,0,0],[0,1,0]],'facets':[[0,1,2]]";

    /// <summary>
    /// Writes out.glb next to the model file, where Written reads it back; defaults to a 2048
    /// texture limit and no library ids.
    /// </summary>
    static ExportResult Export(Document doc, View3D view, int limit = 2048, ICollection<string>? ids = null)
        => Exporter.Export(doc, view, Path.Combine(Path.GetDirectoryName(doc.PathName)!, "out.glb"), Path.GetDirectoryName(doc.PathName)!,
            limit, ids ?? new List<string>(), "Revit 2025");

    static (Dictionary<string, object> gltf, byte[] bin) Written(Document doc) => Glb(Path.Combine(Path.GetDirectoryName(doc.PathName)!, "out.glb"));

    static List<object> Primitives(Dictionary<string, object> gltf) => Json.Arr(Json.Get(Json.Arr(gltf["meshes"])[0], "primitives"));

    static double[] Round(float[] values) => values.Select(v => Math.Round(v, 4)).ToArray();

    [Fact]
    public void Check_writes_the_sample_view_to_a_valid_glb_with_its_counts()
    {
        var doc = Sample();
        string path = Path.Combine(Temp, "house.glb");
        var r = Exporter.Export(doc, Exporter.ViewOf(doc, doc.ActiveView)!, path, Temp, 2048, new[] { "terrazzo-01" }, "Revit 2025");
        var (gltf, bin) = Glb(path);
        Assert.Equal(r.Bytes, new FileInfo(path).Length);
        // Triangles are counted as the index accessors' counts summed over all primitives and
        // divided by 3, e.g. two primitives of 3 indices each give 6 / 3 = 2.
        Assert.Equal(r.Triangles, Primitives(gltf).Sum(p => (int)Json.Num(Json.Arr(gltf["accessors"])[(int)Json.Num(p, "indices", 0)], "count", 0)) / 3);
        Assert.Equal(r.Materials, Json.Arr(gltf["materials"]).Count);
        Assert.Equal(1, r.LibraryMaterials);
        Assert.Equal("terrazzo-01", r.Finishes["Terrazzo [terrazzo-01]"]);
        Assert.Equal(new[] { "missing.png" }, r.MissingTextures);
        Assert.Single(Json.Arr(gltf["images"]));
        Assert.Equal("{3D}", r.ViewName);
        Assert.Equal("House.glb", r.FileName);
        Assert.Null(r.Start);
        Assert.Equal(new[] { "Entrance", "Living room" }, r.Stops.Select(s => Json.Str(s, "name")));
    }

    [Fact]
    public void ViewOf_takes_the_active_3D_view_else_an_orthographic_one_else_any_never_a_template()
    {
        // T is a template, P a perspective 3D view and O an orthographic one, so each call below
        // shows one step of the fallback.
        var doc = Model("{'views':[{'id':1,'name':'T','template':true},{'id':2,'name':'P','perspective':true},{'id':3,'name':'O'}]}");
        View Named(Document d, string n) => new FilteredElementCollector(d).OfClass(typeof(View3D)).Cast<View>().First(v => v.Name == n);
        // An active non-template 3D view is taken as it is, even when it is perspective.
        Assert.Equal("P", Exporter.ViewOf(doc, Named(doc, "P"))!.Name);
        // A template passed as the active view is passed over, and the orthographic view is
        // preferred.
        Assert.Equal("O", Exporter.ViewOf(doc, Named(doc, "T"))!.Name);
        Assert.Equal("O", Exporter.ViewOf(doc, null)!.Name);
        // With only a template and a perspective view, the perspective one is the fallback; with
        // only a template, the result is null.
        Assert.Equal("P", Exporter.ViewOf(Model("{'views':[{'id':1,'template':true},{'id':2,'name':'P','perspective':true}]}"), null)!.Name);
        Assert.Null(Exporter.ViewOf(Model("{'views':[{'id':1,'template':true}]}"), null));
    }

    [Fact]
    public void A_mirrored_instance_and_a_link_are_placed_by_their_transforms_and_the_mirror_reverses_the_winding()
    {
        // The element's transform negates X and moves 10 ft along X, which mirrors it; the link's
        // transform only moves 10 ft along Z.
        var doc = Model("{'active':1,'views':[{'id':1,'name':'3D'}],'materials':[{'id':10,'name':'A'}],"
            + "'elements':[{'id':5,'transform':[-1,0,0,0,1,0,0,0,1,10,0,0],'meshes':[{'material':10," + Triangle + "}]}],"
            + "'links':[{'file':'link.json','transform':[1,0,0,0,1,0,0,0,1,0,0,10]}]}",
            "{'title':'Annex','materials':[{'id':10,'name':'B'}],'elements':[{'id':5,'meshes':[{'material':10," + Triangle + "}]}]}");
        var r = Export(doc, (View3D)doc.ActiveView!);
        var (gltf, bin) = Written(doc);
        var prims = Primitives(gltf);
        Assert.Equal(2, r.Triangles);
        float[] Positions(int i) => Values<float>(gltf, bin, (int)Json.Num(Json.Get(prims[i], "attributes"), "POSITION", 0));
        uint[] Indices(int i) => Values<uint>(gltf, bin, (int)Json.Num(prims[i], "indices", 0));
        // Feet and Z up become metres and Y up: (x, y, z) → (x, z, -y) × 0.3048.
        Assert.Equal(new[] { 3.048, 0, 0, 2.7432, 0, 0, 3.048, 0, -0.3048 }, Round(Positions(0)));
        // A mirror flips the facing of every triangle, so the indices are reversed from 0,1,2 to
        // 0,2,1 to keep the face pointing outward.
        Assert.Equal(new uint[] { 0, 2, 1 }, Indices(0));
        // The link's 10 ft move along Z becomes 3.048 m along Y, and its triangle keeps its
        // winding because nothing is mirrored.
        Assert.Equal(new[] { 0, 3.048, 0, 0.3048, 3.048, 0, 0, 3.048, -0.3048 }, Round(Positions(1)));
        Assert.Equal(new uint[] { 0, 1, 2 }, Indices(1));
    }

    [Fact]
    public void A_texture_is_found_downscaled_to_the_limit_and_embedded_once_and_a_missing_one_is_listed()
    {
        // Wide has a 2 by 1 ft tile, Same reuses wide.png, Gone names a file that is not there,
        // and Text names model.json, which exists but is not an image.
        var doc = Model("{'active':1,'views':[{'id':1,'name':'3D'}],'materials':["
            + "{'id':10,'name':'Wide','texture':'wide.png','size':[0.6096,0.3048]},{'id':11,'name':'Same','texture':'wide.png','color':[1,2,3]},"
            + "{'id':12,'name':'Gone','texture':'missing.png'},{'id':13,'name':'Text','texture':'model.json'}],'elements':["
            + "{'id':5,'meshes':[{'material':10," + Triangle + ",'uvs':[[0,0],[2,0],[0,1]]},{'material':11," + Triangle + "},"
            + "{'material':12," + Triangle + "},{'material':13," + Triangle + "}]}]}");
        // 1500 px is wider than the 1024 limit below, so this image has to be scaled, and it is
        // the only one that is.
        using (var wide = new Bitmap(1500, 100)) wide.Save(Path.Combine(Path.GetDirectoryName(doc.PathName)!, "wide.png"), ImageFormat.Png);
        var r = Export(doc, (View3D)doc.ActiveView!, 1024);
        Assert.Equal(1, r.TexturesScaled);
        Assert.Equal(new[] { "missing.png" }, r.MissingTextures);
        var (gltf, bin) = Written(doc);
        // Two materials use wide.png but the file is embedded once; model.json gives no texture
        // yet is not listed as missing.
        var image = Assert.Single(Json.Arr(gltf["images"]));
        var view = Json.Arr(gltf["bufferViews"])[(int)Json.Num(image, "bufferView", 0)];
        using (var png = Image.FromStream(new MemoryStream(bin, (int)Json.Num(view, "byteOffset", 0), (int)Json.Num(view, "byteLength", 0))))
            Assert.Equal(1024, png.Width);
        var materials = Json.Arr(gltf["materials"]);
        Assert.Equal(2, materials.Count(m => Json.Get(Json.Get(m, "pbrMetallicRoughness"), "baseColorTexture") != null));
        // UVs in feet over the tile size (2 by 1 ft), V flipped.
        var uv = Values<float>(gltf, bin, (int)Json.Num(Json.Get(Primitives(gltf)[0], "attributes"), "TEXCOORD_0", 0));
        // Traced: the UV (2,0) ft over a 2 by 1 ft tile gives (1,0), and the V flip 1 - 0 gives
        // (1,1); (0,1) gives (0,1) and then (0,0).
        Assert.Equal(new[] { 0.0, 1, 1, 1, 0, 0 }, Round(uv));
    }

    [Fact]
    public void A_perspective_view_gives_the_start_and_the_other_perspective_views_inside_its_box_the_stops()
    {
        // A is the active perspective view with a box; C and B sit inside it; Z lies outside; D
        // has a zero forward; T is a template and O is not perspective.
        var doc = Model("{'active':1,'views':[{'id':1,'name':'A','perspective':true,'eye':[1,2,3],'forward':[0,2,0],'box':{'min':[0,0,0],'max':[10,10,10]}},"
            + "{'id':2,'name':'C','perspective':true,'eye':[5,5,5],'forward':[1,0,0]},{'id':3,'name':'B','perspective':true,'eye':[6,6,6],'forward':[1,0,0]},"
            + "{'id':4,'name':'Z','perspective':true,'eye':[50,5,5],'forward':[1,0,0]},{'id':5,'name':'D','perspective':true,'eye':[5,5,5],'forward':[0,0,0]},"
            + "{'id':6,'name':'T','perspective':true,'template':true,'eye':[5,5,5],'forward':[1,0,0]},{'id':7,'name':'O','eye':[5,5,5],'forward':[1,0,0]}],"
            + "'elements':[{'id':9,'meshes':[{" + Triangle + "}]}]}");
        var r = Export(doc, (View3D)doc.ActiveView!);
        // The eye (1,2,3) ft becomes (1,3,-2) × 0.3048 = (0.3048, 0.9144, -0.6096), and the
        // forward (0,2,0) becomes the unit direction (0,0,-1).
        Assert.Equal(new[] { 0.3048, 0.9144, -0.6096 }, Json.Arr(Json.Get(r.Start, "position")).Select(v => Math.Round((double)v, 4)));
        Assert.Equal(new[] { 0.0, 0, -1 }, Json.Arr(Json.Get(r.Start, "direction")).Select(v => (double)v));
        Assert.Null(Json.Get(r.Start, "name"));
        // Only B and C qualify, and they come out sorted by name even though C is listed before B.
        Assert.Equal(new[] { "B", "C" }, r.Stops.Select(s => Json.Str(s, "name")));
    }

    [Fact]
    public void A_view_with_nothing_to_draw_is_refused_as_empty()
    {
        // The view has no elements, so the export throws with the message "empty" instead of
        // writing a file.
        var doc = Model("{'active':1,'views':[{'id':1,'name':'3D'}]}");
        Assert.Equal("empty", Assert.Throws<InvalidOperationException>(() => Export(doc, (View3D)doc.ActiveView!)).Message);
    }
}
