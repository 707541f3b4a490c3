using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Autodesk.Revit.DB;

namespace Pritanex.Revit;

/// <summary>
/// Runs the export. The Revit exporter walks what the active view draws — its
/// crop, its detail level, the elements the view hides do not appear — and it
/// traverses linked models as well as the host elements. What comes out is the
/// replica of the view the architect is looking at, so that is what gets
/// published. Empty and oversized results are refused.
/// </summary>
public static class Exporter
{
    /// <summary>Largest model file accepted for publishing.</summary>
    public const long MaxBytes = 40L * 1024 * 1024;

    /// <summary>The view to show: the one open in Revit if it is a 3D view, otherwise an orthographic 3D view, otherwise any 3D view.</summary>
    public static View3D? ViewOf(Document doc, View? active)
    {
        // The active 3D view wins even if it is a perspective view; templates are never chosen.
        if (active is View3D v3 && !active.IsTemplate) return v3;
        foreach (Element e in new FilteredElementCollector(doc).OfClass(typeof(View3D)))
        {
            if (e is View3D v && !v.IsTemplate && !v.IsPerspective) return v;
        }
        foreach (Element e in new FilteredElementCollector(doc).OfClass(typeof(View3D)))
            if (e is View3D v && !v.IsTemplate) return v;
        return null;
    }

    public static ExportResult Export(Document doc, View3D view, string path, string tmpDir,
        int textureLimit, ICollection<string> libraryIds, string host)
    {
        if (view == null) throw new InvalidOperationException("no_view");

        var writer = new GlbWriter("vr-tecture for Revit (" + host + ")");
        var ctx = new Context(doc, writer, libraryIds, textureLimit, tmpDir);

        using (var exporter = new CustomExporter(doc, ctx))
        {
            // Only polymeshes are used, so the per-face geometric objects are not requested.
            exporter.IncludeGeometricObjects = false;
            // An error on one element skips that element instead of ending the whole export.
            exporter.ShouldStopOnError = false;
            try { exporter.Export(view); }
            catch (Autodesk.Revit.Exceptions.ApplicationException e) { throw new InvalidOperationException("export:" + e.GetType().Name); }
        }
        if (writer.Triangles == 0) throw new InvalidOperationException("empty");

        ExportResult res = ctx.Result;
        res.Triangles = writer.Triangles;
        string title = string.IsNullOrEmpty(doc.Title) ? "model" : Path.GetFileNameWithoutExtension(doc.Title);
        // The size is checked after Save, so a refused file has already been written at path.
        // MaxBytes is 41,943,040 bytes.
        res.Bytes = writer.Save(path, title);
        if (res.Bytes > MaxBytes) throw new InvalidOperationException("size");

        foreach (var kv in writer.Finishes) res.Finishes[kv.Key] = kv.Value;
        res.ViewName = view.Name ?? "";
        res.FileName = Ascii(title) + ".glb";

        // Camera: a perspective view gives the starting point of view; an
        // orthographic one has no eye, so the tour gets no start pose.
        BoundingBoxXYZ? box = null;
        try { box = view.get_BoundingBox(null); } catch (Exception) { }
        // Only X and Y are tested. With no box, every stop passes.
        Func<XYZ, bool> insideCrop = p => box == null
            || (p.X >= box.Min.X && p.X <= box.Max.X && p.Y >= box.Min.Y && p.Y <= box.Max.Y);

        if (view.IsPerspective)
        {
            ViewOrientation3D orient = view.GetOrientation();
            // GlbWriter.Metres converts Revit feet to metres.
            res.Start = GlbWriter.Pose(new[] { orient.EyePosition.X, orient.EyePosition.Y, orient.EyePosition.Z },
                new[] { orient.ForwardDirection.X, orient.ForwardDirection.Y, orient.ForwardDirection.Z },
                null, GlbWriter.Metres);
        }

        // Other perspective views inside the box become stops, at most 20, by name.
        var others = new List<View3D>();
        foreach (Element e in new FilteredElementCollector(doc).OfClass(typeof(View3D)))
            if (e is View3D v && !v.IsTemplate && v.IsPerspective && v.Id != view.Id) others.Add(v);
        // The ordinal sort makes the stop order and the 20-stop cut the same on every run. The cut
        // counts only views that pass the crop test.
        others.Sort((a, b) => string.CompareOrdinal(a.Name, b.Name));
        foreach (View3D v in others)
        {
            if (res.Stops.Count >= 20) break;
            ViewOrientation3D orient = v.GetOrientation();
            if (!insideCrop(orient.EyePosition)) continue;
            Dictionary<string, object>? st = GlbWriter.Pose(new[] { orient.EyePosition.X, orient.EyePosition.Y, orient.EyePosition.Z },
                new[] { orient.ForwardDirection.X, orient.ForwardDirection.Y, orient.ForwardDirection.Z },
                v.Name, GlbWriter.Metres);
            if (st != null) res.Stops.Add(st);
        }
        return res;
    }

    /// <summary>File-name safe ASCII: letters, digits, dashes, underscores and spaces; everything else is dropped.</summary>
    static string Ascii(string s)
    {
        var sb = new StringBuilder();
        // Example: "Café Plan" becomes "Caf Plan", and a title with no usable characters becomes
        // "model".
        foreach (char c in s) if (c < 128 && (char.IsLetterOrDigit(c) || c == '-' || c == '_' || c == ' ')) sb.Append(c);
        string r = sb.ToString().Trim();
        return r.Length > 0 ? r : "model";
    }

    /// <summary>
    /// Creates a project material named for a library id and coloured with its
    /// average colour. Returns false if the project already has a material for
    /// that id.
    /// </summary>
    public static bool CreateLibraryMaterial(Document doc, string label, string id, string avgHex)
    {
        string name = LibraryName.Make(label, id);
        // Any material whose name carries this id counts as existing. The check runs before the
        // transaction, so nothing is created in that case.
        foreach (Element e in new FilteredElementCollector(doc).OfClass(typeof(Material)))
            if (LibraryName.IdOf(e.Name, null) == id) return false;

        using (var tx = new Transaction(doc, "vr-tecture: " + label))
        {
            tx.Start();
            var m = doc.GetElement(Material.Create(doc, name)) as Material;
            // The colour stays grey 200 unless avgHex looks like "#a1b2c3" (161, 178, 195). If a
            // later pair fails to parse, the channels read before it keep their parsed values.
            byte rr = 200, gg = 200, bb = 200;
            if (avgHex != null && avgHex.Length == 7 && avgHex[0] == '#')
            {
                try
                {
                    rr = Convert.ToByte(avgHex.Substring(1, 2), 16);
                    gg = Convert.ToByte(avgHex.Substring(3, 2), 16);
                    bb = Convert.ToByte(avgHex.Substring(5, 2), 16);
                }
                catch (FormatException) { }
            }
            // If the created material cannot be fetched, it stays in the project without a colour,
            // and the method still returns true.
            if (m != null) m.Color = new Color(rr, gg, bb);
            tx.Commit();
        }
        return true;
    }
}
