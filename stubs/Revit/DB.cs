// Stand-in for the Revit API (Autodesk.Revit.DB and friends): only the members the add-in calls. Not Autodesk's code.
#pragma warning disable CS9113
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Visual;

namespace System.Runtime.CompilerServices { static class IsExternalInit { } }
namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual }
    public enum RegenerationOption { Manual }
    public class TransactionAttribute(TransactionMode _) : Attribute { }
    public class RegenerationAttribute(RegenerationOption _) : Attribute { }
}
namespace Autodesk.Revit.Exceptions
{
    public class ApplicationException(string m, Exception e = null) : Exception(m, e) { }
    public class InvalidOperationException(string m, Exception e = null) : ApplicationException(m, e) { }
}
namespace Autodesk.Revit.ApplicationServices
{
    /// <summary>
    /// VersionNumber is fixed at "2025" in this stub, whereas Revit returns the version of the
    /// running application.
    /// </summary>
    public class Application { public string VersionNumber => "2025"; public DB.Document OpenDocumentFile(string path) => DB.Model.Read(path); }
}
namespace Autodesk.Revit.DB.Visual
{
    public class AssetProperty
    {
        internal List<AssetProperty> C = new(); public string Name { get; internal set; }
        public int NumberOfConnectedProperties => C.Count; public IList<AssetProperty> GetAllConnectedProperties() => C;
    }
    public class Asset : AssetProperty
    {
        internal List<AssetProperty> P = new();
        public int Size => P.Count; public AssetProperty Get(int i) => P[i]; public AssetProperty FindByName(string n) => P.Find(p => p.Name == n);
    }
    public class AssetPropertyString : AssetProperty { public string Value { get; internal set; } }
    /// <summary>
    /// GetUnitTypeId always reports metres in this stub, whereas Revit reports the unit the
    /// distance is actually stored in.
    /// </summary>
    public class AssetPropertyDistance : AssetProperty { public double Value { get; internal set; } public ForgeTypeId GetUnitTypeId() => UnitTypeId.Meters; }
}
namespace Autodesk.Revit.DB
{
    public record ElementId(long Value) { public static ElementId InvalidElementId { get; } = new(-1); public override string ToString() => Value.ToString(); }
    public record XYZ(double X, double Y, double Z);
    public record UV(double U, double V);
    public record Color(byte Red, byte Green, byte Blue);
    public record BoundingBoxXYZ(XYZ Min, XYZ Max);
    public class ElementSet { }
    public record Transform(XYZ BasisX, XYZ BasisY, XYZ BasisZ, XYZ Origin)
    {
        public static Transform Identity => new(new(1, 0, 0), new(0, 1, 0), new(0, 0, 1), new(0, 0, 0));
        public XYZ OfVector(XYZ v) { XYZ a = BasisX, b = BasisY, c = BasisZ; return new(a.X * v.X + b.X * v.Y + c.X * v.Z, a.Y * v.X + b.Y * v.Y + c.Y * v.Z, a.Z * v.X + b.Z * v.Y + c.Z * v.Z); }
        public XYZ OfPoint(XYZ p) { var v = OfVector(p); return new(v.X + Origin.X, v.Y + Origin.Y, v.Z + Origin.Z); }
        public Transform Multiply(Transform r) => new(OfVector(r.BasisX), OfVector(r.BasisY), OfVector(r.BasisZ), OfPoint(r.Origin));
        public double Determinant { get { XYZ a = BasisX, b = BasisY, c = BasisZ; return a.X * (b.Y * c.Z - b.Z * c.Y) + a.Y * (b.Z * c.X - b.X * c.Z) + a.Z * (b.X * c.Y - b.Y * c.X); } }
    }
    public class Document
    {
        public string Title { get; internal set; } public string PathName { get; internal set; } public View ActiveView { get; internal set; }
        public Element GetElement(ElementId id) => Elements.FirstOrDefault(e => e.Id == id);
        internal List<Element> Elements = new(); internal List<(Transform, Document)> Links = new(); internal bool InTx;
        internal void Add(Element e) { e.Id = new(Elements.Max(x => (long?)x.Id.Value) + 1 ?? 1); Elements.Add(e); }
    }
    public class Element { public ElementId Id { get; internal set; } public string Name { get; internal set; } }
    public class View : Element { public bool IsTemplate { get; internal set; } }
    public class View3D : View
    {
        public bool IsPerspective { get; internal set; } internal ViewOrientation3D O; internal BoundingBoxXYZ Box;
        public ViewOrientation3D GetOrientation() => O; public BoundingBoxXYZ get_BoundingBox(View v) => Box;
    }
    public record ViewOrientation3D(XYZ EyePosition, XYZ ForwardDirection);
    public class AppearanceAssetElement : Element { internal Asset A; public Asset GetRenderingAsset() => A; }
    public class Material : Element
    {
        public Color Color { get; set; } public ElementId AppearanceAssetId { get; internal set; } = ElementId.InvalidElementId; internal double Tr; internal int Sm = 50;
        /// <summary>
        /// This stub accepts a duplicate name, unlike Revit's Material.Create, which throws an
        /// ArgumentException when the name is already used by another material.
        /// </summary>
        public static ElementId Create(Document d, string name)
        {
            if (!d.InTx) throw new Exceptions.InvalidOperationException("Modifying the document is forbidden outside a transaction.");
            var m = new Material { Name = name, Color = new(128, 128, 128) }; d.Add(m); return m.Id;
        }
    }
    // The stand-in's element with meshes (T: instance transform).
    class Part : Element { internal Transform T; internal List<(ElementId, PolymeshTopology)> Meshes = new(); }
    public class FilteredElementCollector(Document d) : IEnumerable<Element>
    {
        Type t = typeof(Element);
        public FilteredElementCollector OfClass(Type t) { this.t = t; return this; }
        /// <summary>
        /// With no OfClass call this stub yields every element, whereas Revit throws when a
        /// collector without a filter is iterated.
        /// </summary>
        public IEnumerator<Element> GetEnumerator() => d.Elements.Where(t.IsInstanceOfType).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
    public class Transaction(Document d, string name) : IDisposable
    {
        /// <summary>
        /// Dispose commits in this stub, whereas Revit rolls back a transaction still open when it
        /// is disposed. In Revit, Start and Commit also return a status instead of nothing.
        /// </summary>
        public void Start() => d.InTx = true; public void Commit() => d.InTx = false; public void Dispose() => Commit();
    }
    public class ForgeTypeId { }
    public static class UnitTypeId { public static ForgeTypeId Meters { get; } = new(); }
    public static class UnitUtils { public static double ConvertToInternalUnits(double v, ForgeTypeId u) => v / 0.3048; } // metres: the only unit

    public enum RenderNodeAction { Proceed, Skip }
    public enum DistributionOfNormals { AtEachPoint, OnEachFacet, OnePerFace }
    public class ViewNode { public int LevelOfDetail { get; set; } }
    public class GroupNode { internal Transform T; public Transform GetTransform() => T; }
    public class InstanceNode : GroupNode { }
    public class LinkNode : GroupNode { internal Document D; public Document GetDocument() => D; }
    public class FaceNode { } public class RPCNode { } public class LightNode { }
    public record MaterialNode(ElementId MaterialId, Color Color, double Transparency, int Smoothness);
    public record PolymeshFacet(int V1, int V2, int V3);
    public class PolymeshTopology
    {
        internal List<XYZ> P, N; internal List<UV> U; internal List<PolymeshFacet> F;
        public IList<XYZ> GetPoints() => P; public IList<XYZ> GetNormals() => N; public IList<UV> GetUVs() => U; public IList<PolymeshFacet> GetFacets() => F;
        public int NumberOfFacets => F.Count;
        /// <summary>
        /// When normals are not given per point, this stub returns an empty normal list, whereas
        /// Revit's OnEachFacet topology gives one normal per facet.
        /// </summary>
        public DistributionOfNormals DistributionOfNormals => N.Count > 0 ? DistributionOfNormals.AtEachPoint : DistributionOfNormals.OnEachFacet;
    }
    public interface IExportContext
    {
        bool Start(); void Finish(); bool IsCanceled();
        RenderNodeAction OnViewBegin(ViewNode n); void OnViewEnd(ElementId id);
        RenderNodeAction OnElementBegin(ElementId id); void OnElementEnd(ElementId id);
        RenderNodeAction OnInstanceBegin(InstanceNode n); void OnInstanceEnd(InstanceNode n);
        RenderNodeAction OnLinkBegin(LinkNode n); void OnLinkEnd(LinkNode n);
        RenderNodeAction OnFaceBegin(FaceNode n); void OnFaceEnd(FaceNode n);
        void OnRPC(RPCNode n); void OnLight(LightNode n); void OnMaterial(MaterialNode n); void OnPolymesh(PolymeshTopology n);
    }
    // Walks all elements and links in Revit's order (no view visibility); every Begin that returned gets its End.
    public class CustomExporter(Document d, IExportContext c) : IDisposable
    {
        const RenderNodeAction Go = RenderNodeAction.Proceed;
        public bool IncludeGeometricObjects { get; set; } public bool ShouldStopOnError { get; set; } = true;
        public void Dispose() { }
        public void Export(View3D view)
        {
            if (!c.Start()) return;
            try { var a = c.OnViewBegin(new()); try { if (a == Go) Walk(d); } finally { c.OnViewEnd(view.Id); } } finally { c.Finish(); }
        }
        bool Walk(Document doc) // false: cancelled
        {
            foreach (var p in doc.Elements.OfType<Part>().ToList())
            {
                if (c.IsCanceled()) return false;
                try { var a = c.OnElementBegin(p.Id); try { if (a == Go) Draw(doc, p); } finally { c.OnElementEnd(p.Id); } }
                catch (Exception e) { if (ShouldStopOnError) throw new Exceptions.InvalidOperationException("Export failed on element " + p.Id, e); }
            }
            foreach (var (t, ld) in doc.Links)
            {
                if (c.IsCanceled()) return false;
                var n = new LinkNode { T = t, D = ld }; var a = c.OnLinkBegin(n);
                try { if (a == Go && !Walk(ld)) return false; } finally { c.OnLinkEnd(n); }
            }
            return true;
        }
        void Draw(Document doc, Part p)
        {
            var n = p.T == null ? null : new InstanceNode { T = p.T };
            var a = n == null ? Go : c.OnInstanceBegin(n);
            try
            {
                if (a == Go) foreach (var (id, mesh) in p.Meshes)
                {
                    var m = doc.GetElement(id) as Material;
                    c.OnMaterial(new(m?.Id ?? ElementId.InvalidElementId, m?.Color ?? new(128, 128, 128), m?.Tr ?? 0, m?.Sm ?? 50));
                    c.OnPolymesh(mesh);
                }
            }
            finally { if (n != null) c.OnInstanceEnd(n); }
        }
    }
}
