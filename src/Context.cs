/*
 * Receives callbacks from a Revit custom exporter walking a view and turns each polymesh into
 * world-space vertex, normal, UV and triangle lists handed to a GlbWriter, while counting
 * materials and textures into an ExportResult. Instance and link callbacks push composed
 * transforms onto a stack, and links also push the linked document, and the matching end callbacks
 * pop them, so each mesh is placed by the transform on top. OnMaterial sets the writer material
 * index and texture scale that the following OnPolymesh calls use, and it creates each distinct
 * material only once. Each texture file is found and sized once per path and then reused.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;

namespace Pritanex.Revit;

/// <summary>
/// Context fills Materials, LibraryMaterials, TexturesScaled and MissingTextures; Exporter fills
/// Triangles, Bytes, Finishes, ViewName, FileName, Start and Stops after the walk.
/// </summary>
public class ExportResult
{
    public long Bytes;
    public int Triangles, Materials, LibraryMaterials, TexturesScaled;
    public Dictionary<string, string> Finishes = new();
    public Dictionary<string, object>? Start;
    public List<object> Stops = new();
    /// <summary>
    /// Holds bare file names, each listed once, for images that Textures.Find could not locate.
    /// </summary>
    public List<string> MissingTextures = new();
    public string ViewName = "", FileName = "model.glb";
}

/// <summary>Walks the drawn geometry and collects textures on the way.</summary>
class Context : IExportContext
{
    public readonly ExportResult Result = new();
    /// <summary>
    /// IsCanceled calls this, so a caller can replace it to stop the walk part way.
    /// </summary>
    public Func<bool> Cancelled = () => false;

    readonly Document doc;
    readonly GlbWriter writer;
    readonly ICollection<string> libraryIds;
    readonly int textureLimit;
    readonly string tmpDir;

    /// <summary>
    /// The constructor seeds both stacks with the identity and the host document, so Peek always
    /// has an entry at the top level.
    /// </summary>
    readonly Stack<Transform> transforms = new();
    readonly Stack<Document> docs = new();
    /// <summary>
    /// Both dictionaries share the key built in OnMaterial; described keeps each material's texture
    /// scale for cache hits.
    /// </summary>
    readonly Dictionary<string, int> materialOf = new();
    readonly Dictionary<string, PbrMaterial> described = new();
    readonly Dictionary<string, string> textures = new();   // path → file already sized
    /// <summary>
    /// A value of -1 means no material has been seen yet; OnPolymesh then creates a fallback.
    /// </summary>
    int current = -1;
    double scaleU = 1, scaleV = 1;

    public Context(Document doc, GlbWriter writer, ICollection<string> libraryIds, int textureLimit, string tmpDir)
    {
        this.doc = doc;
        this.writer = writer;
        this.libraryIds = libraryIds;
        this.textureLimit = textureLimit;
        this.tmpDir = tmpDir;
        transforms.Push(Transform.Identity);
        docs.Push(doc);
    }

    public bool Start() => true;
    public void Finish() { }
    public bool IsCanceled() => Cancelled();

    public RenderNodeAction OnViewBegin(ViewNode node)
    {
        node.LevelOfDetail = 6;      // finest the model reached
        return RenderNodeAction.Proceed;
    }
    public void OnViewEnd(ElementId elementId) { }
    public RenderNodeAction OnElementBegin(ElementId elementId) => RenderNodeAction.Proceed;
    public void OnElementEnd(ElementId elementId) { }
    public RenderNodeAction OnFaceBegin(FaceNode node) => RenderNodeAction.Proceed;
    public void OnFaceEnd(FaceNode node) { }
    public void OnRPC(RPCNode node) { }
    public void OnLight(LightNode node) { }

    public RenderNodeAction OnInstanceBegin(InstanceNode node)
    {
        // The parent's accumulated transform is multiplied by the node's own, so nested instances
        // compose down to world space.
        transforms.Push(transforms.Peek().Multiply(node.GetTransform()));
        return RenderNodeAction.Proceed;
    }
    public void OnInstanceEnd(InstanceNode node) => transforms.Pop();

    public RenderNodeAction OnLinkBegin(LinkNode node)
    {
        transforms.Push(transforms.Peek().Multiply(node.GetTransform()));
        Document? linked = null;
        // If the linked document cannot be read, the parent document stays in effect, which still
        // keeps the push and pop in OnLinkEnd balanced.
        try { linked = node.GetDocument(); } catch (Exception) { }
        docs.Push(linked ?? docs.Peek());
        return RenderNodeAction.Proceed;
    }
    public void OnLinkEnd(LinkNode node)
    {
        transforms.Pop();
        docs.Pop();
    }

    /// <summary>
    /// A new surface starts. Finish describing it while the document is still
    /// there, because the next surface may come from a different file.
    /// </summary>
    public void OnMaterial(MaterialNode node)
    {
        Document? d = docs.Peek();
        // The colour and transparency are part of the key, so an overridden colour on the same
        // material gives its own entry; for example, document "Tower", id 12345, RGB 200,180,150
        // and transparency 0.5 give "Tower/12345/200.180.150/0.50".
        string key = (d == null ? "?" : d.Title) + "/" + node.MaterialId + "/" +
            node.Color.Red + "." + node.Color.Green + "." + node.Color.Blue + "/" + node.Transparency.ToString("0.00");

        if (!materialOf.TryGetValue(key, out int mat))
        {
            PbrMaterial pbr = Describe(node, d!);
            described[key] = pbr;
            mat = writer.Material(key, pbr);
            materialOf[key] = mat;
            Result.Materials++;
            if (pbr.Library != null) Result.LibraryMaterials++;
        }
        current = mat;
        // The scale is read from described so that a cache hit restores the texture scale of that
        // surface as well.
        scaleU = described[key].ScaleU;
        scaleV = described[key].ScaleV;
    }

    /// <summary>Describes a surface for the writer: colour, opacity, roughness and colour texture.</summary>
    PbrMaterial Describe(MaterialNode node, Document d)
    {
        var pbr = new PbrMaterial
        {
            R = node.Color.Red / 255d, G = node.Color.Green / 255d, B = node.Color.Blue / 255d,
            Opacity = 1 - 0.85 * Math.Max(0, Math.Min(1, node.Transparency)),
        };
        // Smoothness is clamped to 0..100 and maps to roughness 1..0.1; for example, 50 gives 1 -
        // 0.5 * 0.9 = 0.55.
        try { pbr.Roughness = 1 - Math.Max(0, Math.Min(100, node.Smoothness)) / 100d * 0.9; }
        catch (Exception) { }

        Material? material = null;
        try
        {
            material = node.MaterialId == ElementId.InvalidElementId ? null : d?.GetElement(node.MaterialId) as Material;
        }
        catch (Exception) { }

        pbr.Name = material?.Name ?? "Default";
        pbr.Library = LibraryName.IdOf(pbr.Name, libraryIds);
        // Appearance assets are read only for project materials that do not match a library id.
        if (pbr.Library != null || material == null)
            return pbr;   // the library finish stands on its own

        try
        {
            var asset = d!.GetElement(material.AppearanceAssetId) as AppearanceAssetElement;
            Asset? a = asset?.GetRenderingAsset();
            if (a != null) ReadAppearance(a, pbr);
        }
        catch (Exception) { }
        return pbr;
    }

    void ReadAppearance(Asset a, PbrMaterial m)
    {
        for (int i = 0; i < a.Size; i++)
        {
            AssetProperty p = a.Get(i);
            string name = p.Name ?? "";
            // Only properties whose names mark a colour slot are checked for a connected bitmap.
            bool color = name.EndsWith("_diffuse", StringComparison.OrdinalIgnoreCase)
                || name.EndsWith("_color", StringComparison.OrdinalIgnoreCase)
                || name.EndsWith("_albedo", StringComparison.OrdinalIgnoreCase)
                || name.Equals("opaque_albedo", StringComparison.OrdinalIgnoreCase)
                || name.EndsWith("_color_by_object", StringComparison.OrdinalIgnoreCase);
            if (!color || p.NumberOfConnectedProperties == 0) continue;

            // The first connected bitmap with a usable image wins, and the return ends the scan so
            // that later slots cannot replace it.
            foreach (AssetProperty c in p.GetAllConnectedProperties())
            {
                if (c is not Asset bitmap) continue;
                var pathProp = bitmap.FindByName("unifiedbitmap_Bitmap") as AssetPropertyString;
                if (pathProp == null || string.IsNullOrEmpty(pathProp.Value)) continue;

                string? found = Textures.Find(pathProp.Value);
                if (found == null)
                {
                    if (!Result.MissingTextures.Contains(Path.GetFileName(pathProp.Value)))
                        Result.MissingTextures.Add(Path.GetFileName(pathProp.Value));
                    continue;
                }
                if (!textures.TryGetValue(found, out string? ready))
                {
                    ready = Textures.Ready(found, tmpDir, textureLimit, out bool shrunk);
                    // A null result is cached too, so an image that cannot be used is not
                    // processed again.
                    textures[found] = ready!;
                    if (shrunk) Result.TexturesScaled++;
                }
                if (ready == null) continue;     // not an image we carry over

                m.ColorTexture = ready;
                m.ScaleU = Distance(bitmap, "texture_RealWorldScaleX", 1);
                m.ScaleV = Distance(bitmap, "texture_RealWorldScaleY", 1);
                return;
            }
        }
    }

    static double Distance(Asset a, string name, double fallback)
    {
        try
        {
            var p = a.FindByName(name) as AssetPropertyDistance;
            if (p == null) return fallback;
            // The value is converted to internal units (feet); a zero, negative or tiny value
            // falls back to 1.
            double feet = UnitUtils.ConvertToInternalUnits(p.Value, p.GetUnitTypeId());   // → feet (3D export scale)
            return feet > 1e-6 ? feet : fallback;
        }
        catch (Exception) { return fallback; }
    }

    public void OnPolymesh(PolymeshTopology node)
    {
        // Meshes that arrive before any material share a single "Default" material, because
        // current stays set afterwards.
        if (current < 0) current = writer.Material("?", new PbrMaterial { Name = "Default" });

        Transform t = transforms.Peek();
        IList<XYZ> points = node.GetPoints();
        var vs = new List<double[]>(points.Count);
        foreach (XYZ p in points)
        {
            XYZ w = t.OfPoint(p);
            vs.Add(new double[] { w.X, w.Y, w.Z });
        }
        // normals are carried only when given for each point
        List<double[]>? ns = null;
        // Other normal distributions give no normals to the writer.
        if (node.DistributionOfNormals == DistributionOfNormals.AtEachPoint)
        {
            ns = new List<double[]>(points.Count);
            foreach (XYZ n in node.GetNormals())
            {
                XYZ w = t.OfVector(n);
                ns.Add(new double[] { w.X, w.Y, w.Z });
            }
        }
        List<double[]>? uvs = null;
        IList<UV> uv = node.GetUVs();
        // UVs are kept only when there is exactly one per point, so the indices line up with the
        // vertices.
        if (uv != null && uv.Count == points.Count)
        {
            uvs = new List<double[]>(uv.Count);
            foreach (UV u in uv) uvs.Add(new double[] { u.U, u.V });
        }
        var faces = new List<int[]>(node.NumberOfFacets);
        foreach (PolymeshFacet f in node.GetFacets()) faces.Add(new int[] { f.V1, f.V2, f.V3 });

        // The last argument is true when the transform mirrors the geometry (negative
        // determinant), which reverses the facet winding.
        writer.Add(current, vs, ns, uvs, faces, scaleU, scaleV, t.Determinant < 0);
    }
}
