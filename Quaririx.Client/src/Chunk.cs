/*
 * Builds one square of terrain for the renderer: a height-sampled, vertex-colored ground mesh
 * uploaded through Mesh.Build, plus a deterministic scatter of tree props. Build first picks the
 * grid resolution from nearby terrain edits and flat stamps. It then samples a (C+1)×(C+1) height
 * grid from WorldGen and turns each sample into a position, normal and color. Two triangles are
 * indexed per cell. Tree placement reads WorldGen's zone, biome, road, town and blocking queries.
 * Dispose frees the mesh and, when one was made, the paint texture.
 */
using System.Numerics;
using Silk.NET.OpenGL;
using Quaririx.Shared;

namespace Quaririx.Client;

/// <summary>One world chunk: patchy, colored ground plus its scenery.</summary>
internal sealed class Chunk
{
    /// <summary>
    /// World units per chunk side, so chunk (cx, cz) spans x from cx*32 to cx*32+32, and likewise
    /// for z.
    /// </summary>
    public const float Size = 32;
    public Mesh Mesh;

    /// <summary>Terrain-editor paint texture, rebuilt when the layout changes.</summary>
    public uint Paint;

    /// <summary>Scenery placed on the ground plane.</summary>
    public List<Prop> Props = new();

    /// <summary>Set when the ground changed or the paint texture should exist.</summary>
    public bool PaintDirty = true;

    /// <summary>
    /// Shared scratch list that WorldGen.TerrainNear fills with indices into Zone.Terrain; every
    /// Build call reuses this one instance.
    /// </summary>
    private static readonly List<int> NearStamps = new List<int>();
    public static Chunk Build(GL gl, int cx, int cz)
    {
        // Terrain edits and flat plots close to one chunk give it a 64x64 mesh.
        bool NeedsFineHeight(int cx, int cz)
        {
            // The chunk's world-space bounds, which each edit's and stamp's box is tested against.
            float x0 = cx * Size, z0 = cz * Size;
            float x1 = x0 + Size, z1 = z0 + Size;
            WorldGen.TerrainNear(x0, z0, x1, z1, NearStamps);
            foreach (int i in NearStamps)
            {
                TerrainEdit t = WorldGen.Zone.Terrain[i];
                if (t.Kind is "raise" or "lower" or "smooth")
                {
                    // The radius is floored at 0.4 so tiny edits still have an extent. Box shapes
                    // are padded by 1.42 (about √2) so a square's corner reach is covered; a box
                    // of radius 5 pads by 7.1.
                    float pr = Math.Max(0.4f, t.Radius);
                    float pad = t.Shape == "box" ? pr * 1.42f : pr;
                    // Line edits span both endpoints; other shapes use only X and Z, so the min
                    // and max collapse to one point before padding.
                    float hx0 = Math.Min(t.X, t.Shape == "line" ? t.X2 : t.X) - pad;
                    float hx1 = Math.Max(t.X, t.Shape == "line" ? t.X2 : t.X) + pad;
                    float hz0 = Math.Min(t.Z, t.Shape == "line" ? t.Z2 : t.Z) - pad;
                    float hz1 = Math.Max(t.Z, t.Shape == "line" ? t.Z2 : t.Z) + pad;
                    // Inclusive overlap test, so an edit whose box only touches the chunk edge
                    // still forces the fine mesh.
                    if (hx0 <= x1 && hx1 >= x0 && hz0 <= z1 && hz1 >= z0) return true;
                }
            }
            foreach (FlatStamp s in WorldGen.Zone.Flats)
            {
                // Half the stamp's diagonal, which bounds it at any rotation; a 6×8 stamp reaches
                // 5 units from its centre.
                float reach = MathF.Sqrt(s.W * s.W + s.D * s.D) * 0.5f;
                if (s.X - reach <= x1 && s.X + reach >= x0 && s.Z - reach <= z1 && s.Z + reach >= z0)
                    return true;
            }
            return false;
        }

        // C is the number of cells per side: 64 gives 0.5-unit spacing, 32 gives 1-unit spacing.
        int C = NeedsFineHeight(cx, cz) ? 64 : 32;
        float originX = cx * Size, originZ = cz * Size;
        // One more vertex than cells, so the last row sits at origin+Size and lands on the same
        // world positions as the neighbouring chunk's first row.
        int verts = C + 1;

        // Heights are indexed [x step, z step] and read back below, both for the vertex Y and for
        // the neighbours used in the normal.
        float[,] h = new float[verts, verts];
        for (int dz = 0; dz < verts; dz++)
        for (int dq = 0; dq < verts; dq++)
            h[dq, dz] = WorldGen.Height(originX + dq * (Size / C), originZ + dz * (Size / C));

        var vbuf = new List<float>();
        var ibuf = new List<uint>();

        for (int dz = 0; dz < verts; dz++)
        for (int dq = 0; dq < verts; dq++)
        {
            float wx = originX + dq * (Size / C);
            float wz = originZ + dz * (Size / C);
            float y = h[dq, dz];
            // Neighbour samples are clamped to the grid, so edge vertices use a one-sided
            // difference instead of reading outside the array.
            float hl = h[Math.Max(0, dq - 1), dz], hr = h[Math.Min(C, dq + 1), dz];
            float hd = h[dq, Math.Max(0, dz - 1)], hu = h[dq, Math.Min(C, dz + 1)];
            // The Y term is fixed at 4 at both resolutions, so equal height differences give equal
            // tilt. Flat ground yields (0,1,0), and hl-hr = 4 gives a 45° normal.
            var n = Vector3.Normalize(new Vector3(hl - hr, 4.0f, hd - hu));

            float slope = n.Y;
            var rock = new Vector3(0.48f, 0.44f, 0.24f);
            var grass = new Vector3(0.48f, 0.47f, 0.44f);
            // The biome color is blended toward rock by height: y=14 gives halfway, and y≥28 gives
            // full rock. The result is then blended toward grass by 1-n.Y, so steeper faces take
            // more of it.
            var col = Vector3.Lerp(Vector3.Lerp(WorldGen.BiomeColor(wx, wz), rock,
                Math.Clamp(y / 28.0f, 0, 1)), grass, Math.Clamp(1 - slope, 0, 1));
            // Within 7 units of a road the fixed road color replaces the blend; trees use 8 below,
            // which leaves a 1-unit margin.
            if (WorldGen.RoadDistance(wx, wz) < 7)
                col = new Vector3(0.46f, 0.38f, 0.24f);

            // Nine floats per vertex, in the position, normal, color order that Mesh.Build's
            // attributes 0, 1 and 2 expect.
            vbuf.Add(wx); vbuf.Add(y); vbuf.Add(wz);
            vbuf.Add(n.X); vbuf.Add(n.Y); vbuf.Add(n.Z);
            vbuf.Add(col.X); vbuf.Add(col.Y); vbuf.Add(col.Z);
        }

        for (int dz = 0; dz < C; dz++)
        for (int dq = 0; dq < C; dq++)
        {
            // Vertices are stored row-major. With C=32 (33 per row), cell dq=1, dz=2 has i0=67 and
            // emits the triangles (67,68,100) and (68,101,100).
            uint i0 = (uint)(dz * verts + dq);
            ibuf.Add(i0); ibuf.Add(i0 + 1); ibuf.Add(i0 + (uint)verts);
            ibuf.Add(i0 + 1); ibuf.Add(i0 + (uint)verts + 1); ibuf.Add(i0 + (uint)verts);
        }

        var chunk = new Chunk { Mesh = Mesh.Build(gl, (vbuf.ToArray(), ibuf.ToArray())) };

        // Indoor and bare zones get no trees.
        if (WorldGen.Zone.Indoor || WorldGen.Zone.Bare) return chunk;

        // Seeded from the chunk coordinates and the zone seed, so rebuilding the same chunk places
        // the same trees; chunk (1,2) with seed 5 gives 70034.
        var rng = new Random(cx * 10007 + cz * 30011 + WorldGen.Zone.Seed);

        // The biome is sampled once at the chunk centre (Size/2 = 16) and applies to every tree
        // here.
        string biome = WorldGen.BiomeKind(originX + 16, originZ + 16);

        int count = biome switch
        {
            "darkwood" => 3,
            "forest" => 2,
            "swamp" => 2,
            _ => 1,
        };
        for (int i = 0; i < count; i++)
        {
            // Cluster centres stay 2 units inside the chunk edges.
            float cxp = originX + 2 + rng.NextSingle() * (Size - 4);
            float czp = originZ + 2 + rng.NextSingle() * (Size - 4);
            // The upper bound of Next is exclusive, so darkwood yields 3–6 trees and volcanic
            // yields 0 or 1.
            int trees = biome switch
            {
                "darkwood" => rng.Next(3, 7),
                "forest" => rng.Next(2, 6),
                "swamp" => rng.Next(2, 5),
                "frozen" => rng.Next(1, 4),
                "mountain" => rng.Next(1, 3),
                "volcanic" => rng.Next(0, 2),
                "ruins" => rng.Next(1, 3),
                "coast" => rng.Next(1, 3),
                _ => rng.Next(1, 4),
            };
            for (int t = 0; t < trees; t++)
            {
                // Trees spread ±5.5 units around the cluster centre. Candidates are then dropped
                // within 1 unit of the chunk edge, near roads, inside towns or on blocked ground.
                float px = cxp + (rng.NextSingle() - 0.5f) * 11;
                float pz = czp + (rng.NextSingle() - 0.5f) * 11;
                if (px < originX + 1 || pz < originZ + 1 || px > originX + Size - 1 || pz > originZ + Size - 1) continue;
                if (WorldGen.RoadDistance(px, pz) < 8) continue;
                bool inTown = false;
                foreach (var t2 in WorldGen.Zone.Towns) if (t2.Contains(px, pz)) { inTown = true; break; }
                if (inTown) continue;
                if (WorldGen.Blocked(px, pz, 0, 0)) continue;
                bool pine = rng.NextDouble() > 0.5;
                // Scale falls between 0.8 and 1.5. Rejected candidates skip these random draws.
                chunk.Props.Add(new Prop(px, pz, 0.8f + rng.NextSingle() * 0.7f, pine, Renderer.TreeModel(biome, pine)));
            }
        }

        return chunk;
    }

    public void Dispose(GL gl)
    {
        Mesh.Dispose(gl);
        // A Paint value of 0 means no texture was created, so nothing is deleted.
        if (Paint != 0) gl.DeleteTexture(Paint);
    }
}

/// <summary>
/// Placed scenery: world X and Z, a size multiplier, a pine flag, and the model name from
/// Renderer.TreeModel.
/// </summary>
internal readonly record struct Prop(float X, float Z, float Scale, bool Pine, string Model);
