using System;
using System.Collections.Generic;
using Quaririx.Shared.Worldgen;

namespace Quaririx.Shared;

/// <summary>
/// The loaded zone's world: ground height, what stands on it, water, paint, roads, biomes, areas
/// and sky. Everything is computed from the zone's data, so client and server agree.
/// </summary>
public static partial class WorldGen
{
    /// <summary>Deep water floats a swimmer with the feet this far under the surface.</summary>
    public const float SwimDepth = 1.3f;

    public static ZoneDef Zone { get; private set; } = new ZoneDef();

    public static void SetZone(ZoneDef zone) => Zone = zone ?? new ZoneDef();

    /// <summary>Ground queries read the zone's lists as they stand, so pointing at the zone again is
    /// all a changed layout needs.</summary>
    public static void Use(ZoneDef zone) => SetZone(zone);

    public static float Height(float x, float z) => Heightfield.Sample(Zone, x, z);

    /// <summary>Where feet rest: the ground, a building's floor, or the swimming level in deep water.</summary>
    public static float Stand(float x, float z)
    {
        float h = Height(x, z);
        foreach (WaterBody w in Zone.Waters)
        {
            float s = SurfaceOf(w, x, z);
            if (s > h + SwimDepth) h = s - SwimDepth;
        }
        foreach (BuildingDef b in Zone.Buildings)
            if (b.Kind != "wall" && Heightfield.BoxOutside(x - b.X, z - b.Z, b.Yaw, b.W, b.D) <= 0f)
                h = Math.Max(h, Height(b.X, b.Z) + b.Y + 0.08f);
        return h;
    }

    /// <summary>
    /// The indices of the zone's terrain stamps whose reach touches a box, in the order they apply
    /// (by Order, then by position in the list). The list is cleared first.
    /// </summary>
    public static void TerrainNear(float x0, float z0, float x1, float z1, List<int> into)
    {
        into.Clear();
        List<TerrainEdit> terrain = Zone.Terrain;
        for (int i = 0; i < terrain.Count; i++)
        {
            TerrainEdit e = terrain[i];
            float m = Math.Max(0.4f, e.Radius) + 1.5f;
            float minX, maxX, minZ, maxZ;
            if (e.Shape == "line")
            {
                minX = Math.Min(e.X, e.X2) - m; maxX = Math.Max(e.X, e.X2) + m;
                minZ = Math.Min(e.Z, e.Z2) - m; maxZ = Math.Max(e.Z, e.Z2) + m;
            }
            else
            {
                if (e.Shape == "box") m *= 1.42f;
                minX = e.X - m; maxX = e.X + m; minZ = e.Z - m; maxZ = e.Z + m;
            }
            if (maxX >= x0 && minX <= x1 && maxZ >= z0 && minZ <= z1) into.Add(i);
        }
        // Insertion sort keeps equal Orders in list order.
        for (int i = 1; i < into.Count; i++)
        {
            int v = into[i], k = i - 1;
            while (k >= 0 && terrain[into[k]].Order > terrain[v].Order) { into[k + 1] = into[k]; k--; }
            into[k + 1] = v;
        }
    }

    /// <summary>How much of a point a stamp's paint covers, 0..1, with a soft rim at its edge.</summary>
    public static float Cover(float x, float z, TerrainEdit edit)
    {
        float r = Math.Max(0.4f, edit.Radius);
        float d;
        if (edit.Shape == "line") d = DistToSegment(x, z, edit.X, edit.Z, edit.X2, edit.Z2);
        else if (edit.Shape == "box")
        {
            Heightfield.Local(x - edit.X, z - edit.Z, edit.Yaw, out float lx, out float lz);
            d = Math.Max(Math.Abs(lx), Math.Abs(lz));
        }
        else
        {
            float dx = x - edit.X, dz = z - edit.Z;
            d = WorldMath.Sqrt(dx * dx + dz * dz);
        }
        float feather = Math.Min(0.75f, r * 0.5f);
        return 1f - WorldMath.SmoothStep(r - feather, r + feather, d);
    }

    /// <summary>A stamp's opacity, 0..1; an unset (zero) opacity paints fully.</summary>
    public static float PaintOpacity(TerrainEdit edit) => edit.Opacity <= 0f ? 1f : Math.Min(1f, edit.Opacity);

    /// <summary>The topmost ground paint that shows at a point.</summary>
    public static bool TopPaintAt(float x, float z, out TerrainEdit edit)
    {
        edit = null;
        var near = new List<int>();
        TerrainNear(x, z, x, z, near);
        foreach (int i in near)
        {
            TerrainEdit e = Zone.Terrain[i];
            if (e.Marker || e.Kind == "water" || TerrainKinds.IsDressing(e.Kind) || TerrainKinds.IsShape(e.Kind)) continue;
            if (Cover(x, z, e) * PaintOpacity(e) > 0.25f) edit = e;
        }
        return edit != null;
    }

    /// <summary>Distance from a point to the segment a-b (to a itself when a and b meet).</summary>
    public static float DistToSegment(float px, float pz, float ax, float az, float bx, float bz)
    {
        float dx = bx - ax, dz = bz - az;
        float len2 = dx * dx + dz * dz;
        float t = len2 < 1e-8f ? 0f : WorldMath.Clamp(((px - ax) * dx + (pz - az) * dz) / len2, 0f, 1f);
        float ex = px - (ax + dx * t), ez = pz - (az + dz * t);
        return WorldMath.Sqrt(ex * ex + ez * ez);
    }

    /// <summary>
    /// Metres to the centre line of the nearest path, shifted by its half width so that 7 is always
    /// the path's edge (a 14 m road reads true); float.MaxValue with no paths.
    /// </summary>
    public static float RoadDistance(float x, float z)
    {
        float best = float.MaxValue;
        foreach (PathStamp p in Zone.Paths)
        {
            float hx = WorldMath.Sin(p.Yaw) * p.Length * 0.5f, hz = WorldMath.Cos(p.Yaw) * p.Length * 0.5f;
            float d = DistToSegment(x, z, p.X - hx, p.Z - hz, p.X + hx, p.Z + hz) - p.W * 0.5f + 7f;
            if (d < best) best = d;
        }
        return best;
    }
}
