/*
 * Parses a Wavefront OBJ text file into a ModelData with one material and one mesh per g/o group.
 * Positions, normals and uvs accumulate across the whole file. Each face corner is resolved,
 * deduplicated through a per-mesh lookup and fan-split into triangles. The local Flush packs the
 * pending corners into flat arrays whenever a g/o line or the end of the file closes a group.
 */
using System.Globalization;
using System.Numerics;

namespace Quaririx.Client.Assets;

/// <summary>
/// Wavefront OBJ reader. Quads and n-gons fan-triangulate, faces split into one mesh
/// per g/o group, and position/normal/uv indices dedupe into a single interleaved
/// vertex stream per mesh. Face corner order is kept as authored.
/// </summary>
public static class ObjLoader
{
    public static ModelData Load(string path)
    {
        var positions = new List<Vector3>();
        var normals = new List<Vector3>();
        var uvs = new List<System.Numerics.Vector2>();
        var model = new ModelData { Path = path };
        // Every mesh below uses material index 0, which is this single material.
        model.Materials.Add(new MaterialData { Name = "obj" });
        // Unique corners grow in face order.
        var verts = new List<Corner>();
        // Maps a corner to its slot in verts. Corner is a record struct, so equal index triples
        // share one vertex.
        var lookup = new Dictionary<Corner, uint>();
        var indices = new List<uint>();
        // Faces that appear before any g/o line get the file name, without extension, as their
        // mesh name.
        var currentName = Path.GetFileNameWithoutExtension(path);

        void Flush()
        {
            // Nothing is emitted for a group with no faces, such as a g line followed directly by
            // another g line.
            if (indices.Count == 0)
            {
                return;
            }
            var pos = new float[verts.Count * 3];
            var nrm = new float[verts.Count * 3];
            var uv = new float[verts.Count * 2];
            for (var i = 0; i < verts.Count; i++)
            {
                var (p, n, t) = verts[i];
                // Corner indices outside the lists, including -1 for a missing field, fall back to
                // a zero position, an up normal and a zero uv instead of throwing.
                var position = p >= 0 && p < positions.Count ? positions[p] : Vector3.Zero;
                var normal = n >= 0 && n < normals.Count ? normals[n] : Vector3.UnitY;
                var uvv = t >= 0 && t < uvs.Count ? uvs[t] : System.Numerics.Vector2.Zero;
                pos[i * 3] = position.X; pos[i * 3 + 1] = position.Y; pos[i * 3 + 2] = position.Z;
                nrm[i * 3] = normal.X; nrm[i * 3 + 1] = normal.Y; nrm[i * 3 + 2] = normal.Z;
                uv[i * 2] = uvv.X; uv[i * 2 + 1] = uvv.Y;
            }
            model.Meshes.Add(new MeshData
            {
                Name = currentName,
                Positions = pos,
                Normals = nrm,
                Uvs = uv,
                Indices = indices.ToArray(),
                Material = 0,
            });
            // Only per-mesh state is reset. Positions, normals and uvs stay because OBJ indices
            // count across the whole file. A corner shared by two groups is therefore stored once
            // in each mesh.
            verts.Clear();
            lookup.Clear();
            indices.Clear();
        }

        foreach (var raw in File.ReadLines(path))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line[0] == '#')
            {
                continue;
            }
            // A null separator splits on any whitespace, so tabs and repeated spaces separate
            // tokens alike.
            var parts = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
            {
                continue;
            }
            switch (parts[0])
            {
                // Short v, vn or vt lines and other keywords such as usemtl match no case and are
                // ignored.
                case "v" when parts.Length >= 4:
                    positions.Add(new Vector3(Parse(parts[1]), Parse(parts[2]), Parse(parts[3])));
                    break;
                case "vn" when parts.Length >= 4:
                    normals.Add(new Vector3(Parse(parts[1]), Parse(parts[2]), Parse(parts[3])));
                    break;
                case "vt" when parts.Length >= 3:
                    uvs.Add(new System.Numerics.Vector2(Parse(parts[1]), Parse(parts[2])));
                    break;
                case "g":
                case "o":
                    // Closes the previous group under its own name before the new name takes
                    // effect.
                    Flush();
                    if (parts.Length >= 2)
                    {
                        currentName = string.Join(' ', parts.Skip(1));
                    }
                    break;
                case "f" when parts.Length >= 4:
                    var face = new List<uint>(parts.Length - 1);
                    for (var i = 1; i < parts.Length; i++)
                    {
                        // The current list counts are passed so negative indices resolve against
                        // what has been read so far.
                        var corner = ParseCorner(parts[i], positions.Count, uvs.Count, normals.Count);
                        if (!lookup.TryGetValue(corner, out var index))
                        {
                            index = (uint)verts.Count;
                            verts.Add(corner);
                            lookup[corner] = index;
                        }
                        face.Add(index);
                    }
                    // Fans out from the first corner. A pentagon with corners 0..4 yields the
                    // triangles (0,1,2), (0,2,3) and (0,3,4).
                    for (var i = 1; i + 1 < face.Count; i++)
                    {
                        indices.Add(face[0]);
                        indices.Add(face[i]);
                        indices.Add(face[i + 1]);
                    }
                    break;
            }
        }
        // Emits the last group, which no g/o line closes.
        Flush();
        return model;
    }

    /// <summary>
    /// Unparsable numbers read as 0 instead of failing. The invariant culture keeps '.' as the
    /// decimal point.
    /// </summary>
    private static float Parse(string text) =>
        float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0f;

    private static Corner ParseCorner(string corner, int positions, int uvs, int normals)
    {
        // Fields are ordered v/vt/vn. A "v//vn" corner leaves the uv field empty, and a bare "v"
        // leaves both uv and normal missing, so each resolves to -1.
        var fields = corner.Split('/');
        return new Corner(
            Resolve(fields.ElementAtOrDefault(0), positions),
            Resolve(fields.ElementAtOrDefault(2), normals),
            Resolve(fields.ElementAtOrDefault(1), uvs));
    }

    // Positive OBJ indices are 1-based; negative ones count back from the list end.
    private static int Resolve(string? text, int size)
    {
        if (string.IsNullOrEmpty(text))
        {
            return -1;
        }
        if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i))
        {
            return -1;
        }
        // With 8 positions, -1 gives 7. An index of 0 gives size, which Flush treats as out of
        // range.
        return i > 0 ? i - 1 : size + i;
    }

    private readonly record struct Corner(int Position, int Normal, int Uv);
}
