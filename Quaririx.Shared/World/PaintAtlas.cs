using System;
using System.Collections.Generic;

namespace Quaririx.Shared;

/// <summary>A rectangle of the 64x48 item paint canvas, and the box face it is worn on (255: none,
/// drawn by name instead; 0..5 are +X, -X, +Y, -Y, +Z, -Z).</summary>
public struct PaintPatch
{
    public string Name { get; set; }
    public int X { get; set; }
    public int Y { get; set; }
    public int W { get; set; }
    public int H { get; set; }
    public int Face { get; set; }

    public PaintPatch(string name, int x, int y, int w, int h, int face)
    {
        Name = name; X = x; Y = y; W = w; H = h; Face = face;
    }

    public bool Contains(int x, int y) => x >= X && y >= Y && x < X + W && y < Y + H;
}

/// <summary>
/// How an item's 64x48 paint canvas is cut up: the net of a box (the "cross": four 16-cell faces
/// in the middle band, top above and bottom below the front), with spare corners for the parts
/// drawn by name: a chest plate's shoulders, a staff's shaft and base.
/// </summary>
public static partial class PaintAtlas
{
    public const int Width = 64, Height = 48;

    private static PaintPatch[] Cross(params PaintPatch[] extra)
    {
        var list = new List<PaintPatch>
        {
            new("Top", 16, 0, 16, 16, 2),
            new("Left", 0, 16, 16, 16, 1),
            new("Front", 16, 16, 16, 16, 4),
            new("Right", 32, 16, 16, 16, 0),
            new("Back", 48, 16, 16, 16, 5),
            new("Bottom", 16, 32, 16, 16, 3),
        };
        list.AddRange(extra);
        return list.ToArray();
    }

    private static readonly PaintPatch[] Plain = Cross();
    private static readonly PaintPatch[] Chest = Cross(new PaintPatch("L.Shoulder", 0, 0, 16, 16, 255),
        new PaintPatch("R.Shoulder", 32, 0, 16, 16, 255));
    private static readonly PaintPatch[] Staff = Cross(new PaintPatch("Shaft", 0, 32, 16, 16, 255),
        new PaintPatch("Base", 32, 32, 16, 16, 255));

    /// <summary>The patches of a slot's canvas for a shape (the staff has its own; any other shape
    /// of a slot shares the slot's layout).</summary>
    public static PaintPatch[] For(string slot, string shape)
    {
        if (slot == "chest") return Chest;
        if (shape == "staff") return Staff;
        return Plain;
    }

    /// <summary>The patch worn on the front face.</summary>
    public static PaintPatch FrontOf(string slot, string shape)
    {
        foreach (var p in For(slot, shape)) if (p.Face == 4) return p;
        return default;
    }

    /// <summary>The patch holding a canvas cell (row * 64 + column).</summary>
    public static bool TryHit(string slot, string shape, int index, out PaintPatch patch)
    {
        patch = default;
        if (index < 0 || index >= Width * Height) return false;
        foreach (var p in For(slot, shape))
            if (p.Contains(index % Width, index / Width)) { patch = p; return true; }
        return false;
    }

    /// <summary>The patch's rectangle in texture space: (u0, v0, u1, v1), v0 at its top row.</summary>
    public static (float, float, float, float) Uv(PaintPatch patch) =>
        (patch.X / (float)Width, patch.Y / (float)Height, (patch.X + patch.W) / (float)Width, (patch.Y + patch.H) / (float)Height);

    /// <summary>True when any cell is painted.</summary>
    public static bool HasInk(int[] paint)
    {
        if (paint == null) return false;
        foreach (int c in paint) if (c != 0) return true;
        return false;
    }

    /// <summary>The mesh layout a painted item of a slot is worn on: cross, chest, legs, weapon or staff.</summary>
    public static string Family(string slot, string icon) => slot switch
    {
        "chest" => "chest",
        "legs" or "boots" => "legs",
        "mainhand" or "offhand" => icon == "staff" ? "staff" : "weapon",
        _ => "cross",
    };
}
