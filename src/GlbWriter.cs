/*
 * Collects triangle meshes and materials and writes them as one GLB file. Callers first register
 * each material through Material, then pass its index to Add. Add converts each mesh and appends
 * it to the batch that matches its material and its set of attributes. Save turns every batch into
 * buffer views, accessors and one primitive, and adds the materials with their embedded textures.
 * It then writes the header, the JSON chunk and the binary chunk. All state lives in the writer's
 * lists, and Save does not clear them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Pritanex.Revit;

/// <summary>One surface as the writer gets it: colour, opacity, roughness and colour texture.</summary>
public class PbrMaterial
{
    public string Name = "Default";
    /// <summary>The library id when the material comes from the vr-tecture library.</summary>
    public string? Library, ColorTexture;
    /// <summary>
    /// The default is a light grey, fully opaque, fully rough surface. Save writes R, G, B and
    /// Opacity as the base colour factor and switches to blended alpha when Opacity is below 1.
    /// </summary>
    public double R = 0.8, G = 0.8, B = 0.8, Opacity = 1, Roughness = 1;
    /// <summary>Real-world size of one texture tile, in the same units as the UVs.</summary>
    public double ScaleU = 1, ScaleV = 1;
}

/// <summary>
/// Writes glTF 2.0 binary (GLB). Revit's feet with Z up become metres with Y up:
/// (x, y, z) → (x, z, -y) × 0.3048. Triangles are grouped by material into the primitives of one mesh.
/// </summary>
public class GlbWriter
{
    /// <summary>
    /// One foot is 0.3048 m. Add applies this factor to positions only; normals are scaled to unit
    /// length instead.
    /// </summary>
    public const double Metres = 0.3048;

    class Batch
    {
        public int Material;
        public bool Normals, Uvs;
        public readonly List<float> P = new(), N = new(), T = new();
        public readonly List<uint> I = new();
    }

    readonly string generator;
    readonly List<PbrMaterial> materials = new();
    readonly List<string> names = new();
    readonly Dictionary<string, int> byKey = new();
    readonly List<Batch> batches = new();

    public int Triangles { get; private set; }
    /// <summary>Material name in the file → library id, for the library materials.</summary>
    public Dictionary<string, string> Finishes { get; } = new();

    public GlbWriter(string generator) { this.generator = generator; }

    /// <summary>The material's index; a key seen before gives the same index.</summary>
    public int Material(string key, PbrMaterial pbr)
    {
        if (byKey.TryGetValue(key, out int at)) return at;
        string name = pbr.Name;
        // A repeated name gets a counter that starts at 2: with "Wood" and "Wood (2)" already
        // taken, a third "Wood" becomes "Wood (3)".
        for (int n = 2; names.Contains(name); n++) name = pbr.Name + " (" + n + ")";
        names.Add(name);
        materials.Add(pbr);
        if (pbr.Library != null) Finishes[name] = pbr.Library;
        // The index is the material's position in materials, which Save writes in the same order,
        // so it is also the material's index in the file.
        return byKey[key] = materials.Count - 1;
    }

    /// <summary>
    /// Adds triangles in model coordinates. UVs are divided by the tile size; flip reverses the
    /// winding of a mirrored instance.
    /// </summary>
    public void Add(int material, List<double[]> vs, List<double[]>? ns, List<double[]>? uvs, List<int[]> faces,
        double scaleU, double scaleV, bool flip)
    {
        var b = batches.Find(x => x.Material == material && x.Normals == (ns != null) && x.Uvs == (uvs != null));
        if (b == null) batches.Add(b = new Batch { Material = material, Normals = ns != null, Uvs = uvs != null });
        // This is where this mesh's vertices start in the batch. With 30 floats already in P there
        // are 10 vertices, so face index 0 of this mesh becomes 10. Face indices are therefore
        // relative to vs.
        uint at = (uint)(b.P.Count / 3);
        foreach (var v in vs) Axes(b.P, v, Metres);
        if (ns != null)
            foreach (var n in ns)
            {
                double len = Math.Sqrt(n[0] * n[0] + n[1] * n[1] + n[2] * n[2]);
                Axes(b.N, n, len > 0 ? 1 / len : 0);
            }
        if (uvs != null)
            foreach (var t in uvs) { b.T.Add((float)(t[0] / scaleU)); b.T.Add((float)(1 - t[1] / scaleV)); }
        foreach (var f in faces)
        {
            b.I.Add(at + (uint)f[0]);
            // Swapping the second and third corners reverses the winding: face (0, 1, 2) is stored
            // as (0, 2, 1), so a mirrored mesh still faces outwards.
            b.I.Add(at + (uint)(flip ? f[2] : f[1]));
            b.I.Add(at + (uint)(flip ? f[1] : f[2]));
        }
        Triangles += faces.Count;
    }

    static void Axes(List<float> to, double[] v, double scale)
    { to.Add((float)(v[0] * scale)); to.Add((float)(v[2] * scale)); to.Add((float)(-v[1] * scale)); }

    /// <summary>A camera pose in the file's axes: position in metres times scale, unit direction, name when given.</summary>
    public static Dictionary<string, object>? Pose(double[] eye, double[] forward, string? name, double scale)
    {
        double len = Math.Sqrt(forward[0] * forward[0] + forward[1] * forward[1] + forward[2] * forward[2]);
        // A forward vector too short to normalise gives no pose at all. Unlike in Add, the
        // position is scaled by the caller's factor, not by Metres.
        if (len < 1e-9) return null;
        var pose = new Dictionary<string, object>
        {
            ["position"] = new List<object> { eye[0] * scale, eye[2] * scale, -eye[1] * scale },
            ["direction"] = new List<object> { forward[0] / len, forward[2] / len, -forward[1] / len },
        };
        if (!string.IsNullOrEmpty(name)) pose["name"] = name!;
        return pose;
    }

    /// <summary>Writes the file and returns its length in bytes.</summary>
    public long Save(string path, string title)
    {
        var bin = new MemoryStream();
        var views = new List<object>();
        var accessors = new List<object>();
        var images = new List<object>();
        var textures = new List<object>();
        var imageOf = new Dictionary<string, int>();

        // Pads the binary chunk to a multiple of 4 before each view, so every byteOffset is
        // aligned as glTF requires for float and uint data. Target 34962 marks vertex data and
        // 34963 index data; images get no target.
        int View(byte[] data, int? target)
        {
            while (bin.Length % 4 != 0) bin.WriteByte(0);
            var view = new Dictionary<string, object> { ["buffer"] = 0, ["byteOffset"] = bin.Length, ["byteLength"] = data.Length };
            if (target != null) view["target"] = target;
            bin.Write(data, 0, data.Length);
            views.Add(view);
            return views.Count - 1;
        }
        // Builds one FLOAT accessor (5126) whose count is in elements, not floats: 30 values of
        // size 3 give 10. When bounds is set, min and max are found per component, which glTF
        // requires for POSITION.
        int Floats(List<float> values, int size, string type, bool bounds)
        {
            var data = new byte[values.Count * 4];
            Buffer.BlockCopy(values.ToArray(), 0, data, 0, data.Length);
            var acc = new Dictionary<string, object>
            {
                ["bufferView"] = View(data, 34962), ["componentType"] = 5126, ["count"] = values.Count / size, ["type"] = type,
            };
            if (bounds)
            {
                var min = new List<object>(); var max = new List<object>();
                for (int c = 0; c < size; c++)
                {
                    double lo = double.MaxValue, hi = double.MinValue;
                    for (int i = c; i < values.Count; i += size) { lo = Math.Min(lo, values[i]); hi = Math.Max(hi, values[i]); }
                    min.Add(lo); max.Add(hi);
                }
                acc["min"] = min; acc["max"] = max;
            }
            accessors.Add(acc);
            return accessors.Count - 1;
        }

        var primitives = new List<object>();
        foreach (var b in batches)
        {
            var attributes = new Dictionary<string, object> { ["POSITION"] = Floats(b.P, 3, "VEC3", true) };
            if (b.Normals) attributes["NORMAL"] = Floats(b.N, 3, "VEC3", false);
            if (b.Uvs) attributes["TEXCOORD_0"] = Floats(b.T, 2, "VEC2", false);
            // Indices are stored as 32-bit UNSIGNED_INT (5125). Their accessor is added right
            // after the batch's attribute accessors, so accessors.Count - 1 points at it.
            var data = new byte[b.I.Count * 4];
            Buffer.BlockCopy(b.I.ToArray(), 0, data, 0, data.Length);
            accessors.Add(new Dictionary<string, object>
            {
                ["bufferView"] = View(data, 34963), ["componentType"] = 5125, ["count"] = b.I.Count, ["type"] = "SCALAR",
            });
            primitives.Add(new Dictionary<string, object>
            {
                ["attributes"] = attributes, ["indices"] = accessors.Count - 1, ["material"] = b.Material, ["mode"] = 4,
            });
        }

        var mats = new List<object>();
        for (int i = 0; i < materials.Count; i++)
        {
            PbrMaterial m = materials[i];
            var pbr = new Dictionary<string, object>
            {
                ["baseColorFactor"] = new List<object> { m.R, m.G, m.B, m.Opacity },
                ["metallicFactor"] = 0, ["roughnessFactor"] = m.Roughness,
            };
            if (m.ColorTexture != null)
            {
                // Each image goes into the file once, however many materials use it.
                if (!imageOf.TryGetValue(m.ColorTexture, out int tex))
                {
                    images.Add(new Dictionary<string, object>
                    {
                        ["bufferView"] = View(File.ReadAllBytes(m.ColorTexture), null), ["mimeType"] = "image/png",
                        ["name"] = Path.GetFileNameWithoutExtension(m.ColorTexture),
                    });
                    // Sampler 0 is the single sampler added below. Its wrap mode 10497 (REPEAT) on
                    // both axes makes UVs outside 0 to 1 tile the image.
                    textures.Add(new Dictionary<string, object> { ["source"] = images.Count - 1, ["sampler"] = 0 });
                    imageOf[m.ColorTexture] = tex = textures.Count - 1;
                }
                pbr["baseColorTexture"] = new Dictionary<string, object> { ["index"] = tex };
            }
            var mat = new Dictionary<string, object> { ["name"] = names[i], ["pbrMetallicRoughness"] = pbr, ["doubleSided"] = true };
            if (m.Opacity < 1) mat["alphaMode"] = "BLEND";
            mats.Add(mat);
        }
        while (bin.Length % 4 != 0) bin.WriteByte(0);

        // The file holds one scene with one node and one mesh, which carries every batch as a
        // primitive. The buffer has no uri, so it refers to the binary chunk of the GLB.
        var gltf = new Dictionary<string, object>
        {
            ["asset"] = new Dictionary<string, object> { ["version"] = "2.0", ["generator"] = generator },
            ["scene"] = 0,
            ["scenes"] = new List<object> { new Dictionary<string, object> { ["name"] = title, ["nodes"] = new List<object> { 0 } } },
            ["nodes"] = new List<object> { new Dictionary<string, object> { ["name"] = title, ["mesh"] = 0 } },
            ["meshes"] = new List<object> { new Dictionary<string, object> { ["name"] = title, ["primitives"] = primitives } },
            ["materials"] = mats,
            ["accessors"] = accessors,
            ["bufferViews"] = views,
            ["buffers"] = new List<object> { new Dictionary<string, object> { ["byteLength"] = bin.Length } },
        };
        if (images.Count > 0)
        {
            gltf["images"] = images;
            gltf["textures"] = textures;
            gltf["samplers"] = new List<object> { new Dictionary<string, object> { ["wrapS"] = 10497, ["wrapT"] = 10497 } };
        }

        var json = new List<byte>(Encoding.UTF8.GetBytes(Json.Write(gltf)));
        while (json.Count % 4 != 0) json.Add((byte)' ');
        using (var w = new BinaryWriter(File.Create(path)))
        {
            w.Write(0x46546C67u);                       // "glTF"
            w.Write(2u);
            // The total length is the 12-byte header, plus two 8-byte chunk headers, plus both
            // chunks. For example, 1000 bytes of JSON and 5000 bytes of binary give 6028.
            w.Write((uint)(12 + 8 + json.Count + 8 + bin.Length));
            w.Write((uint)json.Count); w.Write(0x4E4F534Au);   // "JSON"
            w.Write(json.ToArray());
            w.Write((uint)bin.Length); w.Write(0x004E4942u);   // "BIN"
            bin.WriteTo(w.BaseStream);
        }
        return new FileInfo(path).Length;
    }
}
