using System;
using System.Collections.Generic;
using System.Numerics;
using Quaririx.Shared.Worldgen;

namespace Quaririx.Shared;

/// <summary>A lit prop kind's flame: its colour, default brightness and reach, whether it flickers,
/// and where it burns in the prop's own frame.</summary>
public struct LightKind
{
    public float R { get; set; }
    public float G { get; set; }
    public float B { get; set; }
    public float Bright { get; set; }
    public float Range { get; set; }
    public bool Flicker { get; set; }
    public float X { get; set; }
    public float Y { get; set; }
    public float Z { get; set; }
}

/// <summary>The prop kinds that give light, and what one placed prop gives.</summary>
public static partial class Lights
{
    private static LightKind Kind(float r, float g, float b, float bright, float range, bool flicker, float y) =>
        new() { R = r, G = g, B = b, Bright = bright, Range = range, Flicker = flicker, Y = y };

    private static readonly Dictionary<string, LightKind> Kinds = new(StringComparer.Ordinal)
    {
        ["lantern"] = Kind(1f, 0.78f, 0.42f, 1f, 10f, true, 1.55f),
        ["lamp"] = Kind(1f, 0.88f, 0.6f, 1.1f, 12f, false, 2.15f),
        ["candle"] = Kind(1f, 0.7f, 0.35f, 0.6f, 5f, true, 0.34f),
        ["campfire"] = Kind(1f, 0.55f, 0.22f, 1.3f, 14f, true, 0.35f),
        ["firepit"] = Kind(1f, 0.55f, 0.22f, 1.3f, 14f, true, 0.35f),
    };

    public static bool TryGet(string kind, out LightKind light)
    {
        if (kind != null && Kinds.TryGetValue(kind, out light)) return true;
        light = default;
        return false;
    }

    public static bool Known(string kind) => kind != null && Kinds.ContainsKey(kind);

    /// <summary>The flame's world position, placed the way the prop is drawn (scaled, turned, on the ground).</summary>
    public static Vector3 FlameAt(PropDef prop, LightKind kind)
    {
        PropAxes.Of(prop, out float sx, out float sy, out float sz);
        Matrix4x4 world = Matrix4x4.CreateScale(sx, sy, sz) * Matrix4x4.CreateRotationY(prop.Yaw)
            * Matrix4x4.CreateTranslation(prop.X, WorldGen.Height(prop.X, prop.Z) + prop.Y, prop.Z);
        return Vector3.Transform(new Vector3(kind.X, kind.Y, kind.Z), world);
    }

    /// <summary>The prop's own range when set, else the kind's.</summary>
    public static float RangeOf(PropDef prop, LightKind kind) => prop.Range > 0.01f ? prop.Range : kind.Range;

    /// <summary>The prop's brightness (its own when set, else the kind's), flickering over time.</summary>
    public static float BrightOf(PropDef prop, LightKind kind, float time)
    {
        float bright = prop.Bright > 0.01f ? prop.Bright : kind.Bright;
        return kind.Flicker ? bright * (0.88f + 0.12f * WorldMath.Sin(time * 9f + prop.X)) : bright;
    }
}

/// <summary>A prop's drawn scale on each axis: Scale (unset below 0.2) times Sx, Sy, Sz (unset below 0.05).</summary>
public static partial class PropAxes
{
    public static void Of(PropDef prop, out float x, out float y, out float z)
    {
        float s = prop.Scale < 0.2f ? 1f : prop.Scale;
        x = s * (prop.Sx < 0.05f ? 1f : prop.Sx);
        y = s * (prop.Sy < 0.05f ? 1f : prop.Sy);
        z = s * (prop.Sz < 0.05f ? 1f : prop.Sz);
    }
}

/// <summary>What the player can use in the world, and from how far.</summary>
public static partial class Interactables
{
    public const float GatherReach = 4f;
    public const float ProfessionNodeReach = 4f;

    public static bool IsPropKind(string kind) => kind is "mailbox" or "portal" or "dungeon_entrance" or "dungeon_return";

    /// <summary>A prop is used from within its scaled radius plus slack, the distance past which the
    /// client closes a gate's window again.</summary>
    public static float PropReach(PropDef prop)
    {
        float size = prop.Scale < 0.25f ? 1f : prop.Scale;
        return size * 1.35f + 1.6f;
    }

    /// <summary>A station is worked from inside its radius (3 when unset).</summary>
    public static float WorkstationReach(float radius) => radius > 0f ? radius : 3f;
}

/// <summary>World targets are written "kind:id" (prop:, gather:, prof:, station:).</summary>
public static partial class InteractTargets
{
    /// <summary>Splits a target into its kind, colon kept ("prop:"), and its id.</summary>
    public static bool TrySplit(string target, out string kind, out string id)
    {
        kind = ""; id = "";
        int colon = string.IsNullOrEmpty(target) ? -1 : target.IndexOf(':');
        if (colon <= 0 || colon == target.Length - 1) return false;
        kind = target.Substring(0, colon + 1);
        id = target.Substring(colon + 1);
        return true;
    }
}
