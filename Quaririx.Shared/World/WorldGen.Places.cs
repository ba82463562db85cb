using System;
using System.Numerics;
using Quaririx.Shared.Worldgen;

namespace Quaririx.Shared;

public static partial class WorldGen
{
    // ------------------------------------------------------------------ water

    /// <summary>The highest water surface over a point; 0 where there is none.</summary>
    public static float WaterSurfaceAt(float x, float z)
    {
        float best = 0f;
        foreach (WaterBody w in Zone.Waters) best = Math.Max(best, SurfaceOf(w, x, z));
        return best;
    }

    /// <summary>Water standing above the ground at a point: its surface, the floor under it and the depth between.</summary>
    public static bool TryWater(float x, float z, ref float surface, ref float floor, ref float depth)
    {
        float s = float.MinValue;
        foreach (WaterBody w in Zone.Waters) s = Math.Max(s, SurfaceOf(w, x, z));
        if (s == float.MinValue) return false;
        float ground = Height(x, z);
        if (s <= ground) return false;
        surface = s; floor = ground; depth = s - ground;
        return true;
    }

    /// <summary>True when a point lies in water, between the floor and the surface.</summary>
    public static bool InWater3D(float x, float y, float z, out float waterY)
    {
        float surface = 0f, floor = 0f, depth = 0f;
        bool wet = TryWater(x, z, ref surface, ref floor, ref depth);
        waterY = wet ? surface : 0f;
        return wet && y < surface && y >= floor - 0.05f;
    }

    private static float SurfaceOf(WaterBody w, float x, float z)
    {
        if (w.W <= 0f || w.D <= 0f) return float.MinValue;
        Heightfield.Local(x - w.X, z - w.Z, w.Yaw, out float u, out float v);
        if (Math.Abs(u) > w.W * 0.5f + 0.01f || Math.Abs(v) > w.D * 0.5f + 0.01f) return float.MinValue;
        return Heightfield.Surface(w, v);
    }

    // -------------------------------------------------------------- buildings

    /// <summary>
    /// Nothing may be placed here: inside a building's footprint (grown by radius) below its top,
    /// in water, or where a "clear" stamp keeps the ground open. Lift is the height above the ground.
    /// </summary>
    public static bool Blocked(float x, float z, float radius, float lift)
    {
        foreach (BuildingDef b in Zone.Buildings)
        {
            bool wall = b.Kind == "wall";
            float outside = Heightfield.BoxOutside(x - b.X, z - b.Z, wall ? -b.Yaw : b.Yaw, b.W, wall ? Math.Max(0.45f, b.D) : b.D);
            if (outside < radius && lift < b.Y + b.H) return true;
        }
        if (WaterSurfaceAt(x, z) > Height(x, z)) return true;
        foreach (TerrainEdit e in Zone.Terrain)
            if (e.Kind == "clear" && Cover(x, z, e) > 0.5f) return true;
        return false;
    }

    /// <summary>True where a camera point would sit under the ground or inside a wall or roof.</summary>
    public static bool CameraBlocked(float x, float z, float y)
    {
        if (y < Height(x, z) + 0.2f) return true;
        foreach (BuildingDef b in Zone.Buildings)
        {
            float baseY = Height(b.X, b.Z) + b.Y, top = baseY + b.H;
            if (y < baseY || y > top + 0.4f) continue;
            if (y <= top && InWalls(b, x, z, 0.1f)) return true;
            if (y >= top - 0.05f && b.Kind is not ("wall" or "ruin")
                && Heightfield.BoxOutside(x - b.X, z - b.Z, b.Yaw, b.W + 0.7f, b.D + 0.7f) <= 0f) return true;
        }
        return false;
    }

    /// <summary>A body of the given radius with its feet at feetY would stand inside a wall.</summary>
    internal static bool Solid(float x, float z, float feetY, float radius)
    {
        foreach (BuildingDef b in Zone.Buildings)
        {
            float dx = x - b.X, dz = z - b.Z, reach = (b.W + b.D) * 0.5f + radius + 1f;
            if (dx * dx + dz * dz > reach * reach) continue;
            float baseY = Height(b.X, b.Z) + b.Y;
            if (feetY < baseY + b.H - 0.05f && feetY + 1.8f > baseY && InWalls(b, x, z, radius)) return true;
        }
        return false;
    }

    /// <summary>The walls a building is drawn with: three sides and a front either side of the door
    /// (open for a shop), a broken shell for a ruin, one slab for a wall.</summary>
    private static bool InWalls(BuildingDef b, float x, float z, float pad)
    {
        if (b.Kind == "wall")
            return Heightfield.BoxOutside(x - b.X, z - b.Z, -b.Yaw, b.W, Math.Max(0.45f, b.D)) < pad;
        Heightfield.Local(x - b.X, z - b.Z, b.Yaw, out float lx, out float lz);
        float w = b.W * 0.5f, d = b.D * 0.5f;
        if (b.Kind == "ruin")
            return Slab(lx, lz, -w + 0.16f, -0.3f, 0.16f, b.D * 0.36f, pad) || Slab(lx, lz, -0.3f, -d + 0.16f, b.W * 0.4f, 0.16f, pad);
        if (Slab(lx, lz, -w + 0.16f, 0f, 0.16f, d, pad) || Slab(lx, lz, w - 0.16f, 0f, 0.16f, d, pad)
            || Slab(lx, lz, 0f, -d + 0.16f, w, 0.16f, pad)) return true;
        if (b.Kind == "shop") return false;
        const float door = 1.15f;
        float seg = Math.Max(0.4f, w - door);
        return Slab(Math.Abs(lx), lz, door + seg * 0.5f, d - 0.16f, seg * 0.5f, 0.16f, pad);
    }

    private static bool Slab(float lx, float lz, float cx, float cz, float hx, float hz, float pad) =>
        Math.Abs(lx - cx) < hx + pad && Math.Abs(lz - cz) < hz + pad;

    // ----------------------------------------------------------------- biomes

    /// <summary>The biome whose centre is nearest, measured in its own radius; null for a zone without biomes.</summary>
    public static BiomeDef BiomeAt(float x, float z)
    {
        BiomeDef best = null;
        float bestQ = float.MaxValue;
        foreach (BiomeDef b in Zone.Biomes)
        {
            float q = Reach(b, x, z);
            if (q < bestQ) { bestQ = q; best = b; }
        }
        return best;
    }

    public static string BiomeKind(float x, float z)
    {
        BiomeDef b = BiomeAt(x, z);
        return b != null && b.Kind.Length > 0 ? b.Kind : "grassland";
    }

    /// <summary>The ground kind a biome kind is covered with.</summary>
    public static string BiomeGroundKind(float x, float z) => GroundOf(BiomeKind(x, z));

    /// <summary>Ground colour: the biomes' ground colours blended near their borders, with a faint mottle.</summary>
    public static Vector3 BiomeColor(float x, float z)
    {
        Vector3 sum = Vector3.Zero;
        float total = 0f;
        foreach (BiomeDef b in Zone.Biomes)
        {
            float w = Weight(b, x, z);
            sum += TerrainKinds.Color(GroundOf(b.Kind)) * w;
            total += w;
        }
        Vector3 col = total > 0f ? sum / total : TerrainKinds.Color(GroundOf(""));
        return col * (0.97f + 0.06f * ValueNoise.At(Zone.Seed + 77, x / 23f, z / 23f));
    }

    /// <summary>How tall the hills of the biomes around a point run (1 plain).</summary>
    internal static float BiomeAmplitude(ZoneDef zone, float x, float z)
    {
        float sum = 0f, total = 0f;
        foreach (BiomeDef b in zone.Biomes)
        {
            float w = Weight(b, x, z);
            sum += AmplitudeOf(b.Kind) * w;
            total += w;
        }
        return total > 0f ? sum / total : 1f;
    }

    private static float Reach(BiomeDef b, float x, float z)
    {
        float dx = x - b.X, dz = z - b.Z;
        return WorldMath.Sqrt(dx * dx + dz * dz) / (b.Radius > 0f ? b.Radius : 120f);
    }

    private static float Weight(BiomeDef b, float x, float z)
    {
        float q = Reach(b, x, z);
        float k = q * q + 0.0001f;
        return 1f / (k * k);
    }

    private static string GroundOf(string biome) => biome switch
    {
        "forest" or "darkwood" => "moss",
        "swamp" => "mud",
        "frozen" => "snow",
        "mountain" => "stone",
        "volcanic" => "ash",
        "ruins" => "dirt",
        "coast" or "desert" => "sand",
        _ => "grass",
    };

    private static float AmplitudeOf(string biome) => biome switch
    {
        "mountain" => 1.8f,
        "volcanic" => 1.4f,
        "frozen" => 1.3f,
        "darkwood" => 1.1f,
        "ruins" => 0.9f,
        "desert" => 0.7f,
        "coast" => 0.45f,
        "swamp" => 0.3f,
        _ => 1f,
    };

    // ------------------------------------------------------------------ areas

    /// <summary>The smallest named area holding a point, the way the region map picks one.</summary>
    private static TownDef AreaAt(float x, float z)
    {
        TownDef best = null;
        float smallest = float.MaxValue;
        foreach (TownDef t in Zone.Towns)
        {
            if (!t.Contains(x, z)) continue;
            float area = t.Shaped ? TownDef.AreaOf(t.Points) : t.Radius * t.Radius;
            if (area < smallest) { smallest = area; best = t; }
        }
        return best;
    }

    /// <summary>The area's name, else the biome's, else the zone's.</summary>
    public static string AreaName(float x, float z)
    {
        TownDef t = AreaAt(x, z);
        if (t != null && t.Name.Length > 0) return t.Name;
        BiomeDef b = BiomeAt(x, z);
        return b != null && b.Name.Length > 0 ? b.Name : Zone.Name;
    }

    public static bool PvpAt(float x, float z) => AreaAt(x, z)?.Pvp ?? false;

    /// <summary>The weather of the area at a point, now.</summary>
    public static string WeatherAt(float x, float z) => WeatherAt(x, z, DateTime.UtcNow);

    /// <summary>
    /// The area's weather when its mode lets it blow at that time: always, on its days (UTC), or
    /// in random spells of its duration, the same on every machine; "" for clear.
    /// </summary>
    public static string WeatherAt(float x, float z, DateTime utc)
    {
        TownDef t = Zone.Indoor ? null : AreaAt(x, z);
        if (t == null || t.Weather.Length == 0) return "";
        switch (t.WeatherMode)
        {
            case WeatherMode.Always: return t.Weather;
            case WeatherMode.Daily: return t.WeatherDays.Contains(utc.DayOfWeek) ? t.Weather : "";
            case WeatherMode.Random:
                int minutes = t.WeatherDurationMinutes > 0 ? t.WeatherDurationMinutes : 15;
                long spell = (long)((utc - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMinutes / minutes);
                uint id = 2166136261u;
                foreach (char c in t.Id) id = unchecked((id ^ c) * 16777619u);
                return ValueNoise.Hash(unchecked((int)id), (int)spell, (int)(spell >> 32)) < 0.5f ? t.Weather : "";
            default: return "";
        }
    }
}
