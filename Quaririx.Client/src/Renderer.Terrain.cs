using System.Numerics;
using Silk.NET.OpenGL;
using Quaririx.Shared;

namespace Quaririx.Client;

public sealed partial class Renderer : IDisposable
{
    /// <summary>
    /// Count must not exceed the lengths of points, colors or _nearLights. Slot i of the uniform
    /// arrays takes light i, with range in w and alpha fixed at 1.
    /// </summary>
    private void UploadPoints(uint program, int countLoc, int[] points, int[] colors, int count)
    {
        _glContext.UseProgram(program);
        _glContext.Uniform1(countLoc, count);
        for (int i = 0; i < count; i++)
        {
            var (_, pos, range, col) = _nearLights[i];
            _glContext.Uniform4(points[i], pos.X, pos.Y, pos.Z, range);
            _glContext.Uniform4(colors[i], col.X, col.Y, col.Z, 1f);
        }
    }

    /// <summary>Rain, snow and storm streaks falling around the eye.</summary>
    public void DrawWeather(Vector3 eye)
    {
        if (_weather is not ("rain" or "snow" or "storm")) return;
        _skinBind = false;
        _glContext.Enable(EnableCap.Blend);
        _glContext.BlendFunc(BlendingFactor.SrcAlpha, BlendingFactor.OneMinusSrcAlpha);
        // Depth writes are off so translucent streaks don't hide each other. Blend, depth mask and
        // alpha are all restored at the end, and later draws rely on that.
        _glContext.DepthMask(false);
        bool snow = _weather == "snow";
        var tint = snow ? new Vector3(0.92f, 0.94f, 0.96f) : new Vector3(0.62f, 0.7f, 0.78f);
        _glContext.Uniform1(_uAlpha, snow ? 0.85f : 0.45f);
        int count = _weather == "storm" ? 70 : 46;
        for (int i = 0; i < count; i++)
        {
            float box = 28f;
            // Offsets fall in [-14, 14] around the eye. Hashing the index keeps each particle in
            // the same column from frame to frame.
            float ox = Hash(i * 17 + 3) * box - box * 0.5f;
            float oz = Hash(i * 29 + 9) * box - box * 0.5f;
            float speed = snow ? 2.2f : 14f;
            // The modulo keeps fall in [0, 18), so each particle drops from 16 above the eye to 2
            // below it, then wraps. The hashed phase offset stops all particles wrapping on the
            // same frame.
            float fall = (Time * speed + Hash(i * 13 + 1) * 18f) % 18f;
            float sway = snow ? MathF.Sin(Time * 0.6f + i) * 0.8f : -1.2f;
            float x = eye.X + ox + sway, z = eye.Z + oz;
            float y = eye.Y + 16f - fall;
            var m = Matrix4x4.CreateScale(snow ? 0.08f : 0.035f, snow ? 0.08f : 0.55f, snow ? 0.08f : 0.035f)
                  * Matrix4x4.CreateTranslation(x, y, z);
            Draw(_box, m, tint);
        }
        _glContext.Uniform1(_uAlpha, 1f);
        _glContext.DepthMask(true);
        _glContext.Disable(EnableCap.Blend);
    }

    /// <summary>
    /// Integer mixing hash mapped to [0, 1]. The low 24 bits are divided by 0xFFFFFF, so both 0 and
    /// 1 can come out. Multiplications are meant to wrap, which is why the block is unchecked.
    /// </summary>
    private static float Hash(int n)
    {
        unchecked
        {
            uint k = (uint)n * 747796405u + 2891336453u;
            k = ((k >> 16) ^ k) * 0x7feb352du;
            k = ((k >> 15) ^ k) * 0x846ca68bu;
            k = (k >> 16) ^ k;
            return (k & 0xFFFFFF) / (float)0xFFFFFF;
        }
    }

    /// <summary>A brief surface ring when something hits the water.</summary>
    public void SpawnWaterSplash(float x, float y, float z)
    {
        _splashes.Add(new WaterSplash(new Vector3(x, y, z), Time));
        // Keeps at most 40 splashes by dropping the oldest, since Add appends in spawn order.
        if (_splashes.Count > 40) _splashes.RemoveAt(0);
    }

    /// <summary>Splashes render as expanding rings + droplet particles readily fading.</summary>
    public void DrawSplashes()
    {
        if (_splashes.Count == 0) return;
        _glContext.Enable(EnableCap.Blend);
        _glContext.BlendFunc(BlendingFactor.SrcAlpha, BlendingFactor.OneMinusSrcAlpha);
        _glContext.DepthMask(false);
        // Walks backwards so RemoveAt doesn't skip the next entry.
        for (int i = _splashes.Count - 1; i >= 0; i--)
        {
            var s = _splashes[i];
            float age = Time - s.Time;
            if (age >= 0.8f) { _splashes.RemoveAt(i); continue; }
            // Normalised age in [0, 1). For example, age 0.4 gives p 0.5, a ring radius of 1.6 and
            // alpha 0.5.
            float p = age / 0.8f;
            DrawSplashBurst(s.Pos, p);
        }
        _glContext.DepthMask(true);
        _glContext.Disable(EnableCap.Blend);
    }

    private void DrawSplashBurst(Vector3 pos, float progress)
    {
        float radius = 0.5f + progress * 2.2f;
        float alpha = 1f - progress;
        var col = new Vector3(0.85f, 0.95f, 1f);
        // expanding ring (scale disc) + droplets
        var ring = Matrix4x4.CreateScale(radius, 0.05f, radius) * Matrix4x4.CreateTranslation(pos.X, pos.Y + 0.03f, pos.Z);
        Draw(_disc, ring, col * alpha);
        // a few bright droplets arcing upward then settling
        for (int i = 0; i < 6; i++)
        {
            // Six droplets spaced 60 degrees apart.
            float angle = i * MathF.PI / 3f;
            float rr = progress * 0.8f;
            float x = pos.X + MathF.Cos(angle) * rr;
            float z = pos.Z + MathF.Sin(angle) * rr;
            // Height follows sin(progress*pi), so droplets rise to 0.6 at mid-life and are back at
            // the surface by the end.
            float y = pos.Y + MathF.Sin(progress * MathF.PI) * 0.6f;
            var dm = Matrix4x4.CreateScale(0.12f * (1f - progress))
                   * Matrix4x4.CreateTranslation(x, y, z);
            Draw(_orb, dm, col * alpha);
        }
    }

    // ---------------------------------------------------------- ground chunks

    /// <summary>A stable signature of all water bodies, so the mesh knows when to rebuild.</summary>
    private string WaterKey()
    {
        var sb = new System.Text.StringBuilder();
        foreach (var w in WorldGen.Zone.Waters)
            sb.Append(w.X).Append(',').Append(w.Z).Append(',').Append(w.W).Append(',')
              .Append(w.D).Append(',').Append(w.Yaw).Append(',').Append(w.Surface0).Append(',')
              .Append(w.Surface1).Append(',').Append(w.Depth).Append(',')
              .Append(w.Kind).Append(';');
        return sb.ToString();
    }

    /// <summary>A single mesh for every water body: each body is a grid of quads
    /// roughly 8m apart, following the water surface and tinted by its kind.</summary>
    private Mesh BuildWaterMesh()
    {
        var verts = new List<float>();
        var idx = new List<uint>();
        foreach (var wb in WorldGen.Zone.Waters)
        {
            float cyaw = MathF.Cos(wb.Yaw), syaw = MathF.Sin(wb.Yaw);
            // Nine floats per vertex (position, normal, tint), so this is the index of this body's
            // first vertex in the shared buffer.
            uint b = (uint)(verts.Count / 9);
            // Cells are about 8 units wide, clamped to 4..96 per axis. For example, W 20 gives
            // ceil(2.5) = 3, which clamps to 4, so 5 vertices across.
            int nx = Math.Clamp((int)MathF.Ceiling(wb.W / 8f), 4, 96);
            int nz = Math.Clamp((int)MathF.Ceiling(wb.D / 8f), 4, 96);
            Vector3 tint = wb.Kind switch
            {
                "swamp" => new Vector3(0.35f, 0.55f, 0.30f),
                "river" => new Vector3(0.45f, 0.72f, 0.85f),
                "ocean" => new Vector3(0.25f, 0.55f, 0.85f),
                _       => new Vector3(0.55f, 0.78f, 0.90f),
            };
            for (int j = 0; j <= nz; j++)
            {
                float v = j / (float)nz;
                float side = (v - 0.5f) * wb.D;
                for (int k = 0; k <= nx; k++)
                {
                    float u = k / (float)nx;
                    float along = (u - 0.5f) * wb.W;
                    // Rotates the local (along, side) offset by the body's yaw, using the same
                    // sign convention as ScatterPoint's box case.
                    float wx = wb.X + along * cyaw + side * syaw;
                    float wz = wb.Z - along * syaw + side * cyaw;
                    float wy = WorldGen.WaterSurfaceAt(wx, wz);
                    // Where the sampled surface is at or below 0.001, the height is interpolated
                    // from Surface0 to Surface1 across the body's depth.
                    if (wy <= 0.001f) wy = wb.Surface0 + (wb.Surface1 - wb.Surface0) * v;
                    verts.Add(wx); verts.Add(wy); verts.Add(wz);
                    verts.Add(0f); verts.Add(1f); verts.Add(0f);
                    verts.Add(tint.X); verts.Add(tint.Y); verts.Add(tint.Z);
                }
            }
            int row = nx + 1;
            for (int j = 0; j < nz; j++)
                for (int k = 0; k < nx; k++)
                {
                    uint aIdx = b + (uint)(j * row + k);
                    // Two triangles per cell. Row stride is nx+1 because each row has one more
                    // vertex than it has cells.
                    idx.Add(aIdx); idx.Add(aIdx + (uint)row); idx.Add(aIdx + 1);
                    idx.Add(aIdx + 1); idx.Add(aIdx + (uint)row); idx.Add(aIdx + (uint)row + 1);
                }
        }
        return Mesh.Build(_glContext, (verts.ToArray(), idx.ToArray()));
    }

    // ---------------------------------------------------------- scenery scatter

    /// <summary>Ground dressing near the camera — weeds, flowers, gravel and
    /// cobbles — as simple geometry.</summary>
    private void DrawTurf(float camX, float camZ)
    {
        var greenMat = new Vector3(0.22f, 0.55f, 0.18f);
        var flowMat = new Vector3(0.45f, 0.55f, 0.16f);
        WorldGen.TerrainNear(camX - 106f, camZ - 106f, camX + 106f, camZ + 106f, _turfStamps);
        foreach (int pi in _turfStamps)
        {
            var p = WorldGen.Zone.Terrain[pi];
            if (!TerrainKinds.IsDressing(p.Kind)) continue;
            float reach = p.Shape == "line" ? p.X2 : p.X;
            float reachZ = p.Shape == "line" ? p.Z2 : p.Z;
            // Stamps whose nearest point is more than 70 past their radius are skipped. A non-line
            // stamp is treated as a zero-length segment at its centre.
            if (WorldGen.DistToSegment(camX, camZ, p.X, p.Z, reach, reachZ) > 70f + p.Radius) continue;
            float len = p.Shape == "line"
                ? MathF.Sqrt((p.X2 - p.X) * (p.X2 - p.X) + (p.Z2 - p.Z) * (p.Z2 - p.Z))
                : p.Radius * 2f;
            // Between 6 and 40 pieces per stamp. For example, a 20-unit line gives 16 weeds but
            // only 7 cobbles.
            int count = (int)Math.Clamp(p.Kind == "cobble" ? len * 0.35f : len * 0.8f, 6f, 40f);
            // The seed comes from the stamp's position and kind, so the scatter stays fixed while
            // the camera moves. string.GetHashCode is randomised per process in .NET, so the
            // layout is only stable within one run.
            int seed = unchecked((int)(p.X * 17f) * 73856093 ^ (int)(p.Z * 19f) * 19349663
                                 ^ p.Kind.GetHashCode());
            for (int i = 0; i < count; i++)
            {
                // spread along a line's length and across its corridor, through its
                // own heading
                ScatterPoint(p, seed, i, out float ox, out float oz);
                float x = ox;
                float z = oz;
                float y = WorldGen.Height(x, z);
                float r = Hash01(seed + i * 7);
                switch (p.Kind)
                {
                    case "gravel":
                    // paths are flat gravel and worn-stone patches
                    case "cobble":
                    {
                        bool worn = p.Kind == "cobble";
                        float h = worn ? 0.22f + r * 0.18f : 0.08f + r * 0.06f;
                        var tone = Vector3.Lerp(new Vector3(0.42f, 0.40f, 0.36f), new Vector3(0.62f, 0.60f, 0.55f),
                            Hash01(seed + i));
                        var rm = Matrix4x4.CreateScale(h * 1.4f, h * (worn ? 0.7f : 0.45f), h)
                               * Matrix4x4.CreateRotationY(r * MathF.PI * 2f)
                               * Matrix4x4.CreateTranslation(x, y + h * 0.2f, z);
                        Draw(_box, rm, tone);
                        break;
                    }
                    default:
                    {
                        float h = (p.Kind == "weeds" ? 0.16f : 0.28f) + r * 0.4f;
                        float lean = (Hash01(seed + i * 3) - 0.5f) * 0.5f;
                        var tint = p.Kind == "flowers"
                            ? (r > 0.66f ? new Vector3(0.75f, 0.28f, 0.38f)
                                : r > 0.33f ? new Vector3(0.85f, 0.72f, 0.28f)
                                : new Vector3(0.55f, 0.35f, 0.70f))
                            : (r > 0.72f ? flowMat : greenMat);
                        var m = Matrix4x4.CreateScale(p.Kind == "flowers" ? 0.05f : 0.07f, h, 0.07f)
                              * Matrix4x4.CreateRotationZ(lean)
                              * Matrix4x4.CreateTranslation(x, y + h * 0.45f, z);
                        Draw(_cone, m, p.Kind == "flowers" ? greenMat : tint);
                        if (p.Kind == "flowers")
                            Draw(_box, Matrix4x4.CreateScale(0.08f, 0.06f, 0.08f)
                                       * Matrix4x4.CreateTranslation(x, y + h, z), tint);
                        break;
                    }
                }
            }
        }
    }
    /// <summary>Scatters where the brush put them: line stamps spread along
    /// themselves and across their corridor, boxes through their own heading, and
    /// circles fill the disc.</summary>
    private static void ScatterPoint(TerrainEdit edit, int seed, int i, out float x, out float z)
    {
        float a = Hash01(seed + i * 13);
        float b = Hash01(seed + i * 29 + 4);
        if (edit.Shape == "line")
        {
            float dx = edit.X2 - edit.X, dz = edit.Z2 - edit.Z;
            float len = MathF.Sqrt(dx * dx + dz * dz);
            // Span is at least the diameter, so short lines still scatter over a round-ish patch.
            float span = MathF.Max(edit.Radius * 2f, len);
            // For a degenerate line, direction comes from Yaw, since Atan2 has no meaningful
            // heading at zero length.
            float head = len < 0.001f ? edit.Yaw : MathF.Atan2(dx, dz);
            float c = MathF.Cos(head), s = MathF.Sin(head);
            float side = (b - 0.5f) * edit.Radius * 2f * 0.92f;
            float along = (a - 0.5f) * span * 0.92f;
            float cx = (edit.X + edit.X2) * 0.5f, cz = (edit.Z + edit.Z2) * 0.5f;
            x = cx + side * c + along * s;
            z = cz - side * s + along * c;
        }
        else if (edit.Shape == "box")
        {
            float c = MathF.Cos(edit.Yaw), s = MathF.Sin(edit.Yaw);
            float px = (a - 0.5f) * 2f * edit.Radius * 0.9f;
            float pz = (b - 0.5f) * 2f * edit.Radius * 0.9f;
            x = edit.X + px * c + pz * s;
            z = edit.Z - px * s + pz * c;
        }
        else
        {
            float an = b * MathF.PI * 2f;
            // Taking sqrt of the radius fraction spreads points evenly over the disc's area
            // instead of bunching them at the centre. The 0.92 factor keeps them inside the rim.
            float rr = MathF.Sqrt(a) * edit.Radius * 0.92f;
            x = edit.X + MathF.Cos(an) * rr;
            z = edit.Z + MathF.Sin(an) * rr;
        }
    }

    /// <summary>
    /// A second integer hash into [0, 1]. Masking with int.MaxValue clears the sign bit after the
    /// wrapping multiply, so the result is never negative.
    /// </summary>
    private static float Hash01(int n)
    {
        unchecked
        {
            n = (n << 13) ^ n;
            return (n * (n * n * 15731 + 789221) + 1376312589 & int.MaxValue) / 2147483647f;
        }
    }

    // ----------------------------------------------------- incremental updates

    /// <summary>Everything changed at once (a fresh world, or a structural
    /// edit): drop the water mesh and the whole chunk table so both are rebuilt.</summary>
    public void InvalidateTerrain()
    {
        _waterKey = "";
        _water?.Dispose(_glContext); _water = null;
        foreach (var c in _chunks.Values) c.Dispose(_glContext);
        _chunks.Clear();
        _meshDirty.Clear();
        // Both tables are emptied, so every chunk is built again from nothing.
        _terrainPending = 1; _terrainBuilt = 0;
    }

    /// <summary>Re-synchronises the renderer with a terrain table that just
    /// changed underneath it. Only what the change can reach gets rebuilt: a
    /// stamp resculpts or repaints the chunks inside its margin-grown bounds;
    /// the rest keep their meshes.</summary>
    public void SyncGround(List<TerrainEdit> oldTerrain, List<WaterBody> oldWaters, List<FlatStamp> oldFlats)
    {
        var paint = new HashSet<(int, int)>();
        var mesh = new HashSet<(int, int)>();
        // Stamps added or removed mark their own reach. A moved stamp counts as both, so its old
        // and new areas both refresh.
        DiffStamps(oldTerrain, WorldGen.Zone.Terrain, paint, mesh);
        if (!SameWater(oldWaters, WorldGen.Zone.Waters))
        {
            _waterKey = "";
            // Old and new footprints are both marked, so ground under a moved or removed body is
            // rebuilt too.
            foreach (var w in oldWaters) MarkPad(w.X, w.Z, Math.Max(w.W, w.D), mesh);
            foreach (var w in WorldGen.Zone.Waters) MarkPad(w.X, w.Z, Math.Max(w.W, w.D), mesh);
        }
        if (!SameFlat(oldFlats, WorldGen.Zone.Flats))
        {
            foreach (var p in oldFlats) MarkPad(p.X, p.Z, Math.Max(p.W, p.D), mesh);
            foreach (var p in WorldGen.Zone.Flats) MarkPad(p.X, p.Z, Math.Max(p.W, p.D), mesh);
        }
        // paint chunks repaint in place; mesh chunks are queued for a rebuild.
        foreach (var (cx, cz) in paint)
            if (_chunks.TryGetValue((cx, cz), out var c)) c.PaintDirty = true;
        foreach (var (cx, cz) in mesh) _meshDirty.Add((cx, cz));
    }

    /// <summary>Keeps the ground aligned with the loaded towns: the chunks under
    /// every circular town, old and new, are queued for a mesh rebuild.</summary>
    public void SyncTowns(List<TownDef> oldTowns)
    {
        var mesh = new HashSet<(int, int)>();
        foreach (var t in oldTowns)
            if (!t.Shaped) MarkDisc(t.X, t.Z, t.Radius + 2f, mesh);
        foreach (var t in WorldGen.Zone.Towns)
            if (!t.Shaped) MarkDisc(t.X, t.Z, t.Radius + 2f, mesh);
        foreach (var (cx, cz) in mesh) _meshDirty.Add((cx, cz));
    }

    /// <summary>Marks the chunks a circle's bounding box touches into a set.</summary>
    private static void MarkDisc(float x, float z, float radius,
                                 HashSet<(int, int)> into) => MarkBox(
        x - radius, z - radius, x + radius, z + radius, into);

    /// <summary>Repaints the chunks around a stamped circle and, when sculpting,
    /// queues their meshes for a rebuild.</summary>
    public void InvalidateGroundAt(float x, float z, float radius, bool sculpt = true)
    {
        var paint = new HashSet<(int, int)>();
        // The margin is at least 1 plus a fixed fringe of 3.92. For example, radius 3 gives 6.92
        // on each side.
        float margin = Math.Max(1f, radius) + 1.92f + 2f;
        MarkBox(x - margin, z - margin, x + margin, z + margin, paint);
        var ground = new HashSet<(int, int)>();
        foreach (var (cx, cz) in paint)
        {
            // Only chunks that already exist get a paint flag. Mesh rebuilds are queued even for
            // chunks not yet built.
            if (_chunks.TryGetValue((cx, cz), out var c)) c.PaintDirty = true;
            if (sculpt) ground.Add((cx, cz));
        }
        foreach (var (cx, cz) in ground) _meshDirty.Add((cx, cz));
    }

    /// <summary>The water bodies changed: drops the water mesh so it is rebuilt.</summary>
    public void InvalidateWater()
    {
        _waterKey = "";
        _water?.Dispose(_glContext); _water = null;
    }

    /// <summary>One stamp just went into the terrain table: marks only the
    /// chunks that stamp can reach, once.</summary>
    public void AddTerrainStamp(TerrainEdit edit)
    {
        var paint = new HashSet<(int, int)>();
        var mesh = new HashSet<(int, int)>();
        TouchStamp(edit, paint, mesh);
        foreach (var (cx, cz) in paint)
            if (_chunks.TryGetValue((cx, cz), out var c)) c.PaintDirty = true;
        foreach (var (cx, cz) in mesh) _meshDirty.Add((cx, cz));
    }

    /// <summary>Finds the stamps that are only in one of the two tables, marking
    /// each one's chunks. A stamp matches its old twin only if none of its
    /// numbers moved.</summary>
    private static void DiffStamps(List<TerrainEdit> oldStamps, List<TerrainEdit> next,
                                   HashSet<(int, int)> paint, HashSet<(int, int)> mesh)
    {
        // Greedy one-to-one matching. Each old stamp can pair once, so duplicates cancel pairwise
        // and any surplus is marked. Cost is old count times new count.
        var used = new bool[oldStamps.Count];
        foreach (var e in next)
        {
            int match = -1;
            for (int i = 0; i < oldStamps.Count; i++)
                if (!used[i] && SameStamp(oldStamps[i], e)) { used[i] = true; match = i; break; }
            if (match < 0) TouchStamp(e, paint, mesh);
        }
        for (int i = 0; i < oldStamps.Count; i++)
            if (!used[i]) TouchStamp(oldStamps[i], paint, mesh);
    }

    private static bool SameStamp(TerrainEdit a, TerrainEdit b) => a.Kind == b.Kind && a.Shape == b.Shape
        && Near(a.X, b.X) && Near(a.Z, b.Z) && Near(a.X2, b.X2) && Near(a.Z2, b.Z2) && Near(a.Yaw, b.Yaw)
        && Near(a.Radius, b.Radius) && Near(a.Amount, b.Amount) && Near(a.Target, b.Target);

    /// <summary>
    /// The tolerance is 0.02, so smaller shifts count as unchanged and mark nothing.
    /// </summary>
    private static bool Near(float a, float b) => MathF.Abs(a - b) < 0.02f;

    /// <summary>Marks the chunks one sculpting stamp or one ground tint reaches:
    /// sculpt kinds into the mesh set, tints into the paint set. Dressing and
    /// water touch neither.</summary>
    private static void TouchStamp(TerrainEdit edit, HashSet<(int, int)> paint, HashSet<(int, int)> mesh)
    {
        bool sculpt = TerrainKinds.IsShape(edit.Kind);
        // A tint is whatever is neither dressing, shape nor water. Each stamp marks only one of
        // the two sets.
        bool tint = !TerrainKinds.IsDressing(edit.Kind) && !sculpt && edit.Kind != "water";
        if (!sculpt && !tint) return;
        StampReach(edit, out float minX, out float maxX, out float minZ, out float maxZ);
        MarkBox(minX, minZ, maxX, maxZ, sculpt ? mesh : paint);
    }

    /// <summary>The box a stamp can touch: its radius plus a fixed fringe past
    /// its edge, widened for rotated boxes.</summary>
    private static void StampReach(TerrainEdit edit, out float minX, out float maxX,
                                   out float minZ, out float maxZ)
    {
        float margin = Math.Max(0.4f, edit.Radius) + 1.5f;
        if (edit.Shape == "line")
        {
            minX = MathF.Min(edit.X, edit.X2) - margin; maxX = MathF.Max(edit.X, edit.X2) + margin;
            minZ = MathF.Min(edit.Z, edit.Z2) - margin; maxZ = MathF.Max(edit.Z, edit.Z2) + margin;
        }
        else
        {
            // A factor of 1.42 is about sqrt 2, enough to cover a square's corners at any yaw. For
            // example, radius 2 gives margin 3.5 and half-reach about 4.97.
            float halfReach = edit.Shape == "box" ? margin * 1.42f : margin;
            minX = edit.X - halfReach; maxX = edit.X + halfReach;
            minZ = edit.Z - halfReach; maxZ = edit.Z + halfReach;
        }
    }

    /// <summary>A water body or a flatten pad reshapes the ground around itself
    /// for its whole footprint plus a rim.</summary>
    private static void MarkPad(float x, float z, float span, HashSet<(int, int)> into)
    {
        // The footprint is at least 4 wide. The 1.42 factor covers the corners at any yaw, so
        // span 10 gives 7.1 + 2 = 9.1 on each side.
        float margin = Math.Max(4f, span) * 0.5f * 1.42f + 2f;
        MarkBox(x - margin, z - margin, x + margin, z + margin, into);
    }

    /// <summary>The chunks a world-space box overlaps, by key.</summary>
    private static void MarkBox(float minX, float minZ, float maxX, float maxZ, HashSet<(int, int)> into)
    {
        // Chunks are 32 units square. Floor keeps negative coordinates correct, so -1 lands in
        // chunk -1 rather than 0. Edges are inclusive.
        int cx0 = (int)MathF.Floor(minX / 32f), cx1 = (int)MathF.Floor(maxX / 32f);
        int cz0 = (int)MathF.Floor(minZ / 32f), cz1 = (int)MathF.Floor(maxZ / 32f);
        for (int cz = cz0; cz <= cz1; cz++)
            for (int cx = cx0; cx <= cx1; cx++)
                into.Add((cx, cz));
    }

    /// <summary>
    /// Compares by index, so reordering the same bodies counts as a change.
    /// </summary>
    private static bool SameWater(List<WaterBody> oldBodies, List<WaterBody> next)
    {
        if (oldBodies.Count != next.Count) return false;
        for (int i = 0; i < oldBodies.Count; i++)
        {
            var a = oldBodies[i]; var b = next[i];
            if (!Near(a.X, b.X) || !Near(a.Z, b.Z) || !Near(a.W, b.W) || !Near(a.D, b.D)
                || !Near(a.Yaw, b.Yaw) || !Near(a.Surface0, b.Surface0) || !Near(a.Surface1, b.Surface1))
                return false;
        }
        return true;
    }

    private static bool SameFlat(List<FlatStamp> oldPads, List<FlatStamp> next)
    {
        if (oldPads.Count != next.Count) return false;
        for (int i = 0; i < oldPads.Count; i++)
        {
            var a = oldPads[i]; var b = next[i];
            if (!Near(a.X, b.X) || !Near(a.Z, b.Z) || !Near(a.W, b.W) || !Near(a.D, b.D)
                || !Near(a.Yaw, b.Yaw) || !Near(a.Height, b.Height))
                return false;
        }
        return true;
    }

    /// <summary>Rebuilds one chunk's mesh and props in place, disposing the old
    /// mesh.</summary>
    private void RebuildChunkMesh(Chunk chunk, int cx, int cz)
    {
        // The new chunk is built before the old mesh is disposed, so the old one is never freed
        // without a replacement.
        var fresh = Chunk.Build(_glContext, cx, cz);
        chunk.Mesh.Dispose(_glContext);
        chunk.Mesh = fresh.Mesh;
        chunk.Props = fresh.Props;
    }

    // ------------------------------------------------------------ ground coat

    /// <summary>Binds a paint texture to unit 0 along with the world origin it covers.</summary>
    private void BindCoat(uint tex, float originX, float originZ)
    {
        // Setting unit 0 active here changes GL state that later texture binds depend on.
        _glContext.ActiveTexture(TextureUnit.Texture0);
        _glContext.BindTexture(TextureTarget.Texture2D, tex);
        _glContext.Uniform2(_uPaintOrigin, originX, originZ);
    }

    /// <summary>Binds the pass-through texture for a chunk without paint.</summary>
    private void BindCoatFlat()
    {
        BindCoat(_paintFlat, 0f, 0f);
    }

    /// <summary>Composites every ground tint near a chunk into its paint texture:
    /// colour in rgb, the share of bare ground left showing in alpha. A chunk
    /// that nothing paints drops its texture.</summary>
    private unsafe void WriteCoat(Chunk chunk, int cx, int cz)
    {
        const int texels = PaintRes * PaintRes;
        Array.Clear(_coatR, 0, texels);
        Array.Clear(_coatG, 0, texels);
        Array.Clear(_coatB, 0, texels);
        // Keep starts at 1, meaning all bare ground shows. Each tint multiplies it down, so two
        // covers of 0.5 leave 0.25.
        Array.Fill(_coatKeep, 1f);
        float ox = cx * 32f, oz = cz * 32f;
        const float cell = 32f / PaintRes;
        bool painted = false;
        WorldGen.TerrainNear(ox, oz, ox + 32f, oz + 32f, _nearStamps);
        foreach (int si in _nearStamps)
        {
            var edit = WorldGen.Zone.Terrain[si];
            if (edit.Marker || !CoatColor(edit.Kind, out var color)) continue;
            StampReach(edit, out float minX, out float maxX, out float minZ, out float maxZ);
            if (maxX < ox || minX > ox + 32f || maxZ < oz || minZ > oz + 32f) continue;
            // Lower bounds are clamped to PaintRes-1 and upper bounds to PaintRes, because the
            // loops below stop before the upper bound.
            int x0 = Math.Clamp((int)MathF.Floor((minX - ox) / cell), 0, PaintRes - 1);
            int x1 = Math.Clamp((int)MathF.Ceiling((maxX - ox) / cell), 0, PaintRes);
            int z0 = Math.Clamp((int)MathF.Floor((minZ - oz) / cell), 0, PaintRes - 1);
            int z1 = Math.Clamp((int)MathF.Ceiling((maxZ - oz) / cell), 0, PaintRes);
            for (int tz = z0; tz < z1; tz++)
                for (int tx = x0; tx < x1; tx++)
                {
                    // Each texel is sampled at its centre.
                    float wx = ox + (tx + 0.5f) * cell;
                    float wz = oz + (tz + 0.5f) * cell;
                    float cover = WorldGen.Cover(wx, wz, edit) * WorldGen.PaintOpacity(edit);
                    // Near-zero coverage is skipped, so a chunk touched only faintly counts as
                    // unpainted.
                    if (cover <= 0.004f) continue;
                    painted = true;
                    int at = tz * PaintRes + tx;
                    var surface = TerrainPattern.Has(edit.Kind)
                        ? TerrainPattern.Surface(edit.Kind, wx, wz, color)
                        : color;
                    float keep = 1f - cover;
                    // Standard over compositing, applied in stamp order. Later stamps cover
                    // earlier ones.
                    _coatR[at] = _coatR[at] * keep + surface.X * cover;
                    _coatG[at] = _coatG[at] * keep + surface.Y * cover;
                    _coatB[at] = _coatB[at] * keep + surface.Z * cover;
                    _coatKeep[at] *= keep;
                }
        }
        if (!painted)
        {
            if (chunk.Paint != 0u)
            {
                _glContext.DeleteTexture(chunk.Paint);
                chunk.Paint = 0u;
            }
            return;
        }
        for (int i = 0; i < texels; i++)
        {
            int o = i * 4;
            // Adding 0.5 rounds to the nearest byte instead of truncating.
            _coatBytes[o] = (byte)Math.Clamp((int)(_coatR[i] * 255f + 0.5f), 0, 255);
            _coatBytes[o + 1] = (byte)Math.Clamp((int)(_coatG[i] * 255f + 0.5f), 0, 255);
            _coatBytes[o + 2] = (byte)Math.Clamp((int)(_coatB[i] * 255f + 0.5f), 0, 255);
            _coatBytes[o + 3] = (byte)Math.Clamp((int)(_coatKeep[i] * 255f + 0.5f), 0, 255);
        }
        _glContext.ActiveTexture(TextureUnit.Texture0);
        fixed (byte* pixels = _coatBytes)
        {
            // The first upload allocates storage. Later ones reuse it with TexSubImage2D, which
            // relies on PaintRes staying constant.
            if (chunk.Paint == 0u)
            {
                chunk.Paint = _glContext.GenTexture();
                _glContext.BindTexture(TextureTarget.Texture2D, chunk.Paint);
                _glContext.TexImage2D(TextureTarget.Texture2D, 0, InternalFormat.Rgba, (uint)PaintRes, (uint)PaintRes, 0,
                    PixelFormat.Rgba, PixelType.UnsignedByte, pixels);
                _glContext.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)GLEnum.Linear);
                _glContext.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)GLEnum.Linear);
                // Clamping the edges stops linear filtering from sampling the opposite edge of the
                // chunk.
                _glContext.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)GLEnum.ClampToEdge);
                _glContext.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)GLEnum.ClampToEdge);
            }
            else
            {
                _glContext.BindTexture(TextureTarget.Texture2D, chunk.Paint);
                _glContext.TexSubImage2D(TextureTarget.Texture2D, 0, 0, 0, (uint)PaintRes, (uint)PaintRes,
                    PixelFormat.Rgba, PixelType.UnsignedByte, pixels);
            }
        }
    }

    /// <summary>The paint colour of a ground tint kind; dressing, sculpt shapes
    /// and water paint nothing.</summary>
    private static bool CoatColor(string kind, out Vector3 color)
    {
        if (TerrainKinds.IsDressing(kind) || TerrainKinds.IsShape(kind) || kind == "water")
        {
            color = default;
            return false;
        }
        color = TerrainKinds.Color(kind);
        return true;
    }

    /// <summary>A flat disc lying on the ground at (x, z).</summary>
    public void DrawDisc(float x, float z, float radius, Vector3 color)
    {
        // Lifted 0.15 above the ground to stay clear of the terrain surface. The radius has a
        // minimum of 0.2.
        float y = WorldGen.Height(x, z) + 0.15f;
        float r = Math.Max(0.2f, radius);
        Draw(_disc, Matrix4x4.CreateScale(r * 2f, 1f, r * 2f) * Matrix4x4.CreateTranslation(x, y, z), color);
    }
}
