using System;
using System.Collections.Generic;
using Quaririx.Shared.Worldgen;

namespace Quaririx.Shared;

/// <summary>
/// The ground of a zone: seeded hills (flat indoors) levelled under circular towns, then the
/// sculpt stamps and flat plots in Order, lakes dug out, and a level pad under every building.
/// </summary>
public static partial class Heightfield
{
    /// <summary>How far a flat plot blends into the ground around it.</summary>
    public const float FlatRim = 2f;
    /// <summary>A water body with no depth set is this deep in its middle.</summary>
    public const float DefaultDepth = 6f;

    public static float Sample(ZoneDef zone, float x, float z)
    {
        float h = Ground(zone, x, z);
        foreach (BuildingDef b in zone.Buildings)
        {
            if (b.Kind == "wall" || b.W <= 0f || b.D <= 0f) continue;
            float outside = BoxOutside(x - b.X, z - b.Z, b.Yaw, b.W, b.D);
            if (outside >= 1.5f) continue;
            // The pad is the ground at the building's centre, so its base (Height + Y) is level.
            float pad = Ground(zone, b.X, b.Z);
            h = WorldMath.Lerp(h, pad, 1f - WorldMath.SmoothStep(0f, 1.5f, outside));
        }
        return h;
    }

    /// <summary>Hills and towns, before any stamp.</summary>
    public static float Base(ZoneDef zone, float x, float z)
    {
        if (zone.Indoor) return 1f;
        float h = Hills(zone, x, z);
        foreach (TownDef t in zone.Towns)
        {
            if (t.Shaped || t.Radius <= 0f) continue;
            float dx = x - t.X, dz = z - t.Z, reach = t.Radius + 2f;
            if (dx * dx + dz * dz >= reach * reach) continue;
            float w = 1f - WorldMath.SmoothStep(t.Radius * 0.6f, reach, WorldMath.Sqrt(dx * dx + dz * dz));
            h = WorldMath.Lerp(h, Hills(zone, t.X, t.Z), w);
        }
        return h;
    }

    private static float Hills(ZoneDef zone, float x, float z)
    {
        float n = ValueNoise.Fbm(zone.Seed, x / 150f, z / 150f, 4);
        return 1.5f + WorldGen.BiomeAmplitude(zone, x, z) * 24f * (float)Math.Pow(n, 1.6);
    }

    /// <summary>Everything but the building pads.</summary>
    private static float Ground(ZoneDef zone, float x, float z)
    {
        var sculpt = SculptIndex(zone.Terrain);
        float h = Shaped(zone, sculpt, x, z, sculpt.Length, zone.Flats.Count, true);
        foreach (WaterBody w in zone.Waters) h = Math.Min(h, Bed(w, x, z));
        return h;
    }

    /// <summary>
    /// Base ground with the first <paramref name="endS"/> sculpt stamps and <paramref name="endF"/>
    /// flats applied, merged by Order (a stamp goes first on a tie).
    /// </summary>
    private static float Shaped(ZoneDef zone, int[] sculpt, float x, float z, int endS, int endF, bool smooth)
    {
        float h = Base(zone, x, z);
        List<TerrainEdit> terrain = zone.Terrain;
        List<FlatStamp> flats = zone.Flats;
        int i = 0, j = 0;
        while (i < endS || j < endF)
        {
            if (j >= endF || (i < endS && terrain[sculpt[i]].Order <= flats[j].Order))
            {
                TerrainEdit e = terrain[sculpt[i]];
                float w = Weight(e, x, z);
                if (w > 0f)
                {
                    if (e.Kind == "raise") h += e.Amount * w;
                    else if (e.Kind == "lower") h -= e.Amount * w;
                    else if (smooth)
                    {
                        // Smooth pulls toward the mean of the ground around it, as it stood before.
                        float k = Math.Max(1f, e.Radius * 0.5f), sum = h;
                        sum += Shaped(zone, sculpt, x + k, z, i, j, false) + Shaped(zone, sculpt, x - k, z, i, j, false);
                        sum += Shaped(zone, sculpt, x, z + k, i, j, false) + Shaped(zone, sculpt, x, z - k, i, j, false);
                        float strength = e.Amount > 0f ? Math.Min(1f, e.Amount) : 1f;
                        h = WorldMath.Lerp(h, sum / 5f, w * strength);
                    }
                }
                i++;
            }
            else
            {
                FlatStamp f = flats[j++];
                float outside = BoxOutside(x - f.X, z - f.Z, f.Yaw, f.W, f.D);
                if (outside < FlatRim) h = WorldMath.Lerp(h, f.Height, 1f - WorldMath.SmoothStep(0f, FlatRim, outside));
            }
        }
        return h;
    }

    /// <summary>How strongly a sculpt stamp moves the ground at a point: 1 at its core, 0 past its radius.</summary>
    public static float Weight(TerrainEdit e, float x, float z)
    {
        float r = Math.Max(0.4f, e.Radius);
        if (e.Shape == "line") return WorldMath.Bell(WorldGen.DistToSegment(x, z, e.X, e.Z, e.X2, e.Z2) / r);
        float dx = x - e.X, dz = z - e.Z;
        if (e.Shape == "box")
        {
            float t = BoxNorm(dx, dz, e.Yaw) / r;
            return t <= 0.6f ? 1f : WorldMath.Bell((t - 0.6f) / 0.4f);
        }
        float d2 = dx * dx + dz * dz;
        return d2 >= r * r ? 0f : WorldMath.Bell(WorldMath.Sqrt(d2) / r);
    }

    /// <summary>The bed under a water body: Depth below the surface in its middle, shelving up to its
    /// edge and a bank rising past it; +infinity where it does not reach.</summary>
    public static float Bed(WaterBody w, float x, float z)
    {
        if (w.W <= 0f || w.D <= 0f) return float.MaxValue;
        Local(x - w.X, z - w.Z, w.Yaw, out float u, out float v);
        float inset = Math.Min(w.W * 0.5f - Math.Abs(u), w.D * 0.5f - Math.Abs(v));
        if (inset < -FlatRim) return float.MaxValue;
        float surface = Surface(w, v);
        float depth = w.Depth > 0.1f ? w.Depth : DefaultDepth;
        if (inset < 0f) return surface - 0.4f - inset * 0.7f;
        float ramp = WorldMath.Clamp(Math.Min(w.W, w.D) * 0.25f, 1f, 8f);
        return surface - 0.4f - (depth - 0.4f) * WorldMath.SmoothStep(0f, ramp, inset);
    }

    /// <summary>The water line at local depth offset v: Surface0 at one end, Surface1 at the other.</summary>
    public static float Surface(WaterBody w, float v) =>
        w.Surface0 + (w.Surface1 - w.Surface0) * WorldMath.Clamp(v / w.D + 0.5f, 0f, 1f);

    /// <summary>World offset to a footprint's own axes, the way the renderer turns boxes by yaw.</summary>
    public static void Local(float dx, float dz, float yaw, out float lx, out float lz)
    {
        float c = WorldMath.Cos(yaw), s = WorldMath.Sin(yaw);
        lx = dx * c - dz * s;
        lz = dx * s + dz * c;
    }

    /// <summary>How far a point lies outside a turned W by D box (negative inside).</summary>
    public static float BoxOutside(float dx, float dz, float yaw, float w, float d)
    {
        Local(dx, dz, yaw, out float lx, out float lz);
        return Math.Max(Math.Abs(lx) - w * 0.5f, Math.Abs(lz) - d * 0.5f);
    }

    private static float BoxNorm(float dx, float dz, float yaw)
    {
        Local(dx, dz, yaw, out float lx, out float lz);
        return Math.Max(Math.Abs(lx), Math.Abs(lz));
    }

    private sealed class SculptCache
    {
        public List<TerrainEdit> List;
        public int Count;
        public TerrainEdit First, Last;
        public int[] Index;
    }

    private static SculptCache _sculpt;

    /// <summary>
    /// Indices of the stamps that move the ground (most stamps only paint); rebuilt whenever the
    /// list, its length or its end rows change.
    /// </summary>
    private static int[] SculptIndex(List<TerrainEdit> terrain)
    {
        int n = terrain.Count;
        SculptCache c = _sculpt;
        if (c != null && c.List == terrain && c.Count == n
            && (n == 0 || (c.First == terrain[0] && c.Last == terrain[n - 1])))
            return c.Index;
        var index = new List<int>();
        for (int i = 0; i < n; i++)
            if (!terrain[i].Marker && terrain[i].Kind is "raise" or "lower" or "smooth") index.Add(i);
        _sculpt = new SculptCache
        {
            List = terrain, Count = n, First = n > 0 ? terrain[0] : null, Last = n > 0 ? terrain[n - 1] : null,
            Index = index.ToArray(),
        };
        return _sculpt.Index;
    }
}
