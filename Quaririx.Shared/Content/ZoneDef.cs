using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Quaririx.Shared;

/// <summary>A map: the overworld in zone.json, or a dungeon's own. Coordinates run 0..Size in x and z.</summary>
public partial class ZoneDef
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public int Size { get; set; } = 256;
    public int Seed { get; set; }
    /// <summary>Indoor maps have no sky weather; bare ones grow no scatter.</summary>
    public bool Indoor { get; set; }
    public bool Bare { get; set; }
    public float SpawnX { get; set; }
    public float SpawnZ { get; set; }
    /// <summary>Counts edits the lists' counts would miss.</summary>
    public long EditSequence { get; set; }
    [JsonIgnore] public int PropRevision { get; set; }
    public List<BiomeDef> Biomes { get; set; } = new();
    public List<TownDef> Towns { get; set; } = new();
    public List<PathStamp> Paths { get; set; } = new();
    public List<WaterBody> Waters { get; set; } = new();
    public List<FlatStamp> Flats { get; set; } = new();
    public List<TerrainEdit> Terrain { get; set; } = new();
    public List<BuildingDef> Buildings { get; set; } = new();
    public List<PropDef> Props { get; set; } = new();
    public List<GatherDef> Gathers { get; set; } = new();
    public List<ProfessionNodeDef> ProfessionNodes { get; set; } = new();
    public List<WorkstationDef> Workstations { get; set; } = new();
    public List<SpawnerDef> Spawners { get; set; } = new();
    public List<TextureDef> Textures { get; set; } = new();
}

/// <summary>A named band of land around a centre; Kind picks its ground.</summary>
public partial class BiomeDef
{
    public string Name { get; set; } = "";
    public string Kind { get; set; } = "";
    public float X { get; set; }
    public float Z { get; set; }
    public float Radius { get; set; }
}

/// <summary>A named area: a circle (X, Z, Radius) or, with three or more corners, a shape (Points as x,z pairs).</summary>
public partial class TownDef
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public float X { get; set; }
    public float Z { get; set; }
    public float Radius { get; set; }
    public List<float> Points { get; set; } = new();
    public bool Pvp { get; set; }
    /// <summary>rain, snow, fog, storm; empty for clear.</summary>
    public string Weather { get; set; } = "";
    public WeatherMode WeatherMode { get; set; }
    public int WeatherDurationMinutes { get; set; }
    public List<DayOfWeek> WeatherDays { get; set; } = new();

    [JsonIgnore] public bool Shaped => Points.Count >= 6;

    public bool Contains(float x, float z)
    {
        if (!Shaped)
        {
            float dx = x - X, dz = z - Z;
            return dx * dx + dz * dz <= Radius * Radius;
        }
        // Even-odd rule over the closed outline.
        bool inside = false;
        int n = Points.Count / 2;
        for (int i = 0, j = n - 1; i < n; j = i++)
        {
            float xi = Points[i * 2], zi = Points[i * 2 + 1], xj = Points[j * 2], zj = Points[j * 2 + 1];
            if ((zi > z) != (zj > z) && x < (xj - xi) * (z - zi) / (zj - zi) + xi) inside = !inside;
        }
        return inside;
    }

    /// <summary>The area a list of x,z corner pairs encloses.</summary>
    public static float AreaOf(List<float> points)
    {
        int n = points.Count / 2;
        float twice = 0f;
        for (int i = 0, j = n - 1; i < n; j = i++)
            twice += points[j * 2] * points[i * 2 + 1] - points[i * 2] * points[j * 2 + 1];
        return Math.Abs(twice) * 0.5f;
    }
}

/// <summary>A road or track: a strip Length long and W wide, centred on X, Z, turned by Yaw.</summary>
public partial class PathStamp
{
    public string Kind { get; set; } = "road";
    public float X { get; set; }
    public float Z { get; set; }
    public float W { get; set; } = 4f;
    public float Length { get; set; }
    public float Yaw { get; set; }
}

/// <summary>A box of water W by D, turned by Yaw; the surface runs from Surface0 to Surface1 along its length.</summary>
public partial class WaterBody
{
    public string Kind { get; set; } = "lake";
    public float X { get; set; }
    public float Z { get; set; }
    public float W { get; set; }
    public float D { get; set; }
    public float Yaw { get; set; }
    public float Surface0 { get; set; }
    public float Surface1 { get; set; }
    public float Depth { get; set; }
}

/// <summary>Ground levelled to Height over a W by D box; a higher Order is applied later.</summary>
public partial class FlatStamp
{
    public float X { get; set; }
    public float Z { get; set; }
    public float W { get; set; }
    public float D { get; set; }
    public float Yaw { get; set; }
    public float Height { get; set; }
    public int Order { get; set; }
}

/// <summary>A terrain brush stroke: a ground kind painted, or the height raised, lowered or set toward Target.</summary>
public partial class TerrainEdit
{
    public string Kind { get; set; } = "";
    /// <summary>Empty for a disc; "box", or "line" from X, Z to X2, Z2.</summary>
    public string Shape { get; set; } = "";
    public float X { get; set; }
    public float Z { get; set; }
    public float X2 { get; set; }
    public float Z2 { get; set; }
    public float Radius { get; set; }
    public float Yaw { get; set; }
    public float Amount { get; set; }
    public float Target { get; set; }
    public float Opacity { get; set; } = 1f;
    public int Order { get; set; }
    /// <summary>Marks a place without colouring the ground.</summary>
    public bool Marker { get; set; }
}

public partial class BuildingDef
{
    public string Id { get; set; } = "";
    public string Kind { get; set; } = "";
    public float X { get; set; }
    public float Y { get; set; }
    public float Z { get; set; }
    public float W { get; set; }
    public float D { get; set; }
    public float H { get; set; }
    public float Yaw { get; set; }
    public float[] Color { get; set; } = Array.Empty<float>();
    public float[] Roof { get; set; } = Array.Empty<float>();
    public string Texture { get; set; } = "";
    public string ModelPath { get; set; } = "";
    /// <summary>Piece name to texture id.</summary>
    public Dictionary<string, string> Pieces { get; set; } = new();
    public Dictionary<string, float[]> PieceTints { get; set; } = new();
}

/// <summary>A placed object: a kit (tree, lamp, sign, portal, dungeon_entrance ...) or a model file.</summary>
public partial class PropDef
{
    public string Id { get; set; } = "";
    public string Kind { get; set; } = "";
    public float X { get; set; }
    public float Y { get; set; }
    public float Z { get; set; }
    public float Yaw { get; set; }
    public float Scale { get; set; } = 1f;
    public float Sx { get; set; } = 1f;
    public float Sy { get; set; } = 1f;
    public float Sz { get; set; } = 1f;
    public float Bright { get; set; }
    public float[] Tint { get; set; } = Array.Empty<float>();
    public string Texture { get; set; } = "";
    public string ModelPath { get; set; } = "";
    public Dictionary<string, string> Pieces { get; set; } = new();
    public Dictionary<string, float[]> PieceTints { get; set; } = new();
    public string SignFront { get; set; } = "";
    public string SignBack { get; set; } = "";
    public string SignLeft { get; set; } = "";
    public string SignRight { get; set; } = "";
}

/// <summary>A gathering node (herb, ore, wood ...) giving ItemId, back after Respawn seconds.</summary>
public partial class GatherDef
{
    public string Id { get; set; } = "";
    public string Kind { get; set; } = "";
    public string ItemId { get; set; } = "";
    public float X { get; set; }
    public float Y { get; set; }
    public float Z { get; set; }
    public float Yaw { get; set; }
    public float Respawn { get; set; } = 60f;
}

public partial class WorkstationDef
{
    public string Id { get; set; } = "";
    public string Kind { get; set; } = "";
    public float X { get; set; }
    public float Y { get; set; }
    public float Z { get; set; }
    public float Yaw { get; set; }
    public float Radius { get; set; } = 3f;
}

/// <summary>A node a profession works (a vein, a herb bed), needing SkillReq.</summary>
public partial class ProfessionNodeDef
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Kind { get; set; } = "";
    public string Profession { get; set; } = "";
    public string ItemId { get; set; } = "";
    public int SkillReq { get; set; }
    public int YieldMin { get; set; } = 1;
    public int YieldMax { get; set; } = 1;
    public int Xp { get; set; }
    public float Respawn { get; set; } = 60f;
    public float X { get; set; }
    public float Y { get; set; }
    public float Z { get; set; }
    public float Yaw { get; set; }
}

/// <summary>Where Count creatures of Template live, within Radius, back after Respawn seconds.</summary>
public partial class SpawnerDef
{
    public string Id { get; set; } = "";
    public string Template { get; set; } = "";
    public float X { get; set; }
    public float Z { get; set; }
    public int Count { get; set; } = 1;
    public float Radius { get; set; } = 8f;
    public int Level { get; set; } = 1;
    public float Respawn { get; set; } = 30f;
    public int Xp { get; set; }
    public bool Enabled { get; set; } = true;
}

/// <summary>A 32x32 skin of 0xRRGGBB pixels.</summary>
public partial class TextureDef
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public int[] Pixels { get; set; } = Array.Empty<int>();
}

/// <summary>A prop built from boxes and cones; FootW and FootD are its footprint.</summary>
public partial class KitDef
{
    public KitPart[] Parts { get; set; } = Array.Empty<KitPart>();
    public bool Oriented { get; set; }
    public float FootW { get; set; }
    public float FootD { get; set; }
}

public partial class KitPart
{
    /// <summary>0 box, 1 cone.</summary>
    public int Shape { get; set; }
    public float X { get; set; }
    public float Y { get; set; }
    public float Z { get; set; }
    public float Sx { get; set; } = 1f;
    public float Sy { get; set; } = 1f;
    public float Sz { get; set; } = 1f;
    public float Rx { get; set; }
    public float Ry { get; set; }
    public float Rz { get; set; }
    public float R { get; set; }
    public float G { get; set; }
    public float B { get; set; }
}
