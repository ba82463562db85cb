using System;
using System.Collections.Generic;
using System.Numerics;
using Quaririx.Shared.Worldgen;

namespace Quaririx.Shared;

/// <summary>
/// The kinds a terrain stamp can carry: solid ground paints with their colours, dressing scattered
/// on the ground, and shapes that move the ground ("clear" keeps trees off it).
/// </summary>
public static partial class TerrainKinds
{
    private static readonly Dictionary<string, Vector3> Solids = new(StringComparer.Ordinal)
    {
        ["grass"] = new(0.33f, 0.52f, 0.21f),
        ["moss"] = new(0.22f, 0.40f, 0.17f),
        ["dirt"] = new(0.47f, 0.36f, 0.23f),
        ["road"] = new(0.50f, 0.43f, 0.32f),
        ["sand"] = new(0.80f, 0.72f, 0.50f),
        ["stone"] = new(0.50f, 0.49f, 0.46f),
        ["snow"] = new(0.88f, 0.90f, 0.93f),
        ["mud"] = new(0.33f, 0.27f, 0.18f),
        ["ash"] = new(0.26f, 0.23f, 0.22f),
    };

    private static readonly string[] Dressings = { "weeds", "turf", "flowers", "gravel", "cobble" };
    private static readonly string[] Shapes = { "raise", "lower", "smooth", "clear" };

    public static bool IsSolid(string kind) => kind != null && Solids.ContainsKey(kind);
    public static bool IsDressing(string kind) => Array.IndexOf(Dressings, kind) >= 0;
    public static bool IsShape(string kind) => Array.IndexOf(Shapes, kind) >= 0;
    public static bool IsTerrainKind(string kind) => IsSolid(kind) || IsDressing(kind) || IsShape(kind);

    /// <summary>A solid kind's colour; anything else reads as dirt.</summary>
    public static Vector3 Color(string kind) => kind != null && Solids.TryGetValue(kind, out var c) ? c : Solids["dirt"];

    /// <summary>The solid kind whose colour is nearest, or "" when none is close.</summary>
    public static string KindForColor(Vector3 color)
    {
        string best = "";
        float bestD = 0.06f * 0.06f;
        foreach (var pair in Solids)
        {
            float d = Vector3.DistanceSquared(pair.Value, color);
            if (d < bestD) { bestD = d; best = pair.Key; }
        }
        return best;
    }

    public static string Label(string kind) => string.IsNullOrEmpty(kind) ? "" : char.ToUpperInvariant(kind[0]) + kind.Substring(1);
}

/// <summary>Ground paints drawn with a pattern over their colour: road cobbles, stone flags.</summary>
public static partial class TerrainPattern
{
    public static bool Has(string kind) => kind is "road" or "stone";

    /// <summary>The painted colour at a world point, with the kind's joints and stones marked in.</summary>
    public static Vector3 Surface(string kind, float x, float z, Vector3 color)
    {
        if (kind == "road")
        {
            // Half-metre setts in offset rows, with darker joints.
            float row = (float)Math.Floor(z / 0.5f);
            float u = x / 0.5f + (((int)row & 1) == 0 ? 0f : 0.5f);
            float fu = u - (float)Math.Floor(u), fv = z / 0.5f - row;
            bool joint = fu < 0.08f || fv < 0.1f;
            float tone = 0.9f + 0.2f * ValueNoise.Hash(11, (int)Math.Floor(u), (int)row);
            return color * (joint ? 0.72f : tone);
        }
        if (kind == "stone")
        {
            // Irregular 1.2 m flags: a jittered grid, each flag its own shade.
            float gx = x / 1.2f + 0.25f * ValueNoise.At(5, x * 0.4f, z * 0.4f);
            float gz = z / 1.2f + 0.25f * ValueNoise.At(6, x * 0.4f, z * 0.4f);
            float fx = gx - (float)Math.Floor(gx), fz = gz - (float)Math.Floor(gz);
            bool joint = fx < 0.05f || fz < 0.05f;
            float tone = 0.86f + 0.26f * ValueNoise.Hash(7, (int)Math.Floor(gx), (int)Math.Floor(gz));
            return color * (joint ? 0.65f : tone);
        }
        return color;
    }
}
