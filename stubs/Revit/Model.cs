// Stand-in's model reader: Application.OpenDocumentFile reads a model file in a plain JSON format of the stand-in's own.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Autodesk.Revit.DB.Visual;

namespace Autodesk.Revit.DB;

static class Model
{
    static object G(object o, string k) => o is Dictionary<string, object> d && d.TryGetValue(k, out var v) ? v : null;
    static object[] A(object o, string k) => G(o, k) as object[] ?? new object[0];
    static double[] D(object o) => (o as object[] ?? new object[3]).Select(Convert.ToDouble).ToArray();
    static ElementId I(object o) => new(Convert.ToInt64(o));
    static string S(object o, string k) => G(o, k) as string;
    static List<T> L<T>(object o, string k, Func<double[], T> f) => A(o, k).Select(x => f(D(x))).ToList();
    static XYZ P(double[] a, int i = 0) => new(a[i], a[i + 1], a[i + 2]);
    static XYZ P(object o) => P(D(o));
    static Transform T(object o) => o is object[] && D(o) is var a ? new(P(a), P(a, 3), P(a, 6), P(a, 9)) : null; // BasisX, BasisY, BasisZ, Origin

    internal static Document Read(string path)
    {
        path = Path.GetFullPath(path);
        string dir = Path.GetDirectoryName(path);
        var j = new JavaScriptSerializer().DeserializeObject(File.ReadAllText(path));
        var d = new Document { Title = S(j, "title") ?? Path.GetFileName(path), PathName = path };
        foreach (var m in A(j, "materials"))
        {
            var c = D(G(m, "color") ?? new object[] { 128, 128, 128 });
            d.Elements.Add(new Material { Id = I(G(m, "id")), Name = S(m, "name"), Color = new((byte)c[0], (byte)c[1], (byte)c[2]),
                Tr = Convert.ToDouble(G(m, "transparency")), Sm = Convert.ToInt32(G(m, "smoothness") ?? 50) });
        }
        foreach (var v in A(j, "views"))
            d.Elements.Add(new View3D { Id = I(G(v, "id")), Name = S(v, "name"), IsPerspective = G(v, "perspective") is true, IsTemplate = G(v, "template") is true,
                O = new(P(G(v, "eye")), P(G(v, "forward"))), Box = G(v, "box") is object b ? new(P(G(b, "min")), P(G(b, "max"))) : null });
        foreach (var e in A(j, "elements"))
        {
            var p = new Part { Id = I(G(e, "id")), T = T(G(e, "transform")) };
            foreach (var m in A(e, "meshes"))
            {
                var pts = L(m, "points", a => P(a)); var ns = L(m, "normals", a => P(a));
                // Normals are kept only when there is exactly one per point; otherwise this stub
                // leaves them empty. Revit's PolymeshTopology can also give normals on each facet
                // or one for the whole face, as its DistributionOfNormals reports, so per-facet
                // normals never reach the code under test.
                p.Meshes.Add((G(m, "material") is object id ? I(id) : ElementId.InvalidElementId, new PolymeshTopology { P = pts, N = ns.Count == pts.Count ? ns : new(),
                    U = L(m, "uvs", a => new UV(a[0], a[1])), F = L(m, "facets", a => new PolymeshFacet((int)a[0], (int)a[1], (int)a[2])) }));
            }
            d.Elements.Add(p);
        }
        d.ActiveView = d.GetElement(I(G(j, "active") ?? -1)) as View;
        // A texture: an appearance asset whose "generic_diffuse" is connected to a bitmap asset holding the absolute path and the real-world size in metres.
        foreach (var m in A(j, "materials").Where(m => S(m, "texture") != null))
        {
            var bmp = new Asset { P = { new AssetPropertyString { Name = "unifiedbitmap_Bitmap", Value = Path.GetFullPath(Path.Combine(dir, S(m, "texture"))) } } };
            var s = A(m, "size");
            for (int i = 0; i < s.Length && i < 2; i++) bmp.P.Add(new AssetPropertyDistance { Name = "texture_RealWorldScale" + "XY"[i], Value = Convert.ToDouble(s[i]) });
            var ae = new AppearanceAssetElement { Name = S(m, "name"), A = new() { P = { new AssetProperty { Name = "generic_diffuse", C = { bmp } } } } };
            d.Add(ae); ((Material)d.GetElement(I(G(m, "id")))).AppearanceAssetId = ae.Id;
        }
        foreach (var l in A(j, "links")) d.Links.Add((T(G(l, "transform")) ?? Transform.Identity, Read(Path.Combine(dir, S(l, "file")))));
        return d;
    }
}
