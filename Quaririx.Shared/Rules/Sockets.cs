using System;
using System.Collections.Generic;
using System.Numerics;

namespace Quaririx.Shared;

/// <summary>
/// Attachment points on a model: names, defaults and transform maths. Rotations are Euler
/// degrees (X, then Y, then Z, in System.Numerics row-vector order).
/// </summary>
public static partial class Sockets
{
    /// <summary>The sockets gear looks for, in shelf order: main hand, off hand, helm, chest, legs, boots.</summary>
    public static readonly (string name, string hint)[] Canonical =
    {
        ("LeftHand", "main hand"), ("RightHand", "off hand"), ("Head", "helm"),
        ("Chest", "chest piece"), ("Legs", "leggings"), ("Boots", "boots"),
    };

    private const string ImportPrefix = "socket_";

    /// <summary>Where a socket sits on the stock body (facing +Z, feet at 0) before it is moved.</summary>
    public static Vector3 DefaultPosition(string name) => (name ?? "").ToLowerInvariant() switch
    {
        "lefthand" => new Vector3(0.64f, 0.78f, 0.12f),
        "righthand" => new Vector3(-0.64f, 0.78f, 0.12f),
        "head" => new Vector3(0f, 1.78f, 0f),
        "chest" => new Vector3(0f, 1.16f, 0.02f),
        "legs" => new Vector3(0f, 0.6f, 0f),
        "boots" => new Vector3(0f, 0.1f, 0f),
        _ => Vector3.Zero,
    };

    /// <summary>Whether a model node marks a socket: its name starts with "socket_" (any case).</summary>
    public static bool IsImportName(string nodeName) =>
        nodeName != null && nodeName.Length > ImportPrefix.Length && nodeName.StartsWith(ImportPrefix, StringComparison.OrdinalIgnoreCase);

    /// <summary>The socket name a marked node carries: "socket_LeftHand" gives "LeftHand".</summary>
    public static string Strip(string nodeName) =>
        IsImportName(nodeName) ? nodeName.Substring(ImportPrefix.Length).Trim() : (nodeName ?? "").Trim();

    /// <summary>The rotation of Euler degrees (missing entries count 0).</summary>
    public static Matrix4x4 Rotation(float[] degrees)
    {
        float x = At(degrees, 0), y = At(degrees, 1), z = At(degrees, 2);
        return Matrix4x4.CreateRotationX(Rad(x)) * Matrix4x4.CreateRotationY(Rad(y)) * Matrix4x4.CreateRotationZ(Rad(z));
    }

    /// <summary>The Euler degrees of a rotation (any scale removed), so Rotation(Degrees(m)) turns as m does.</summary>
    public static Vector3 Degrees(Matrix4x4 m)
    {
        var r0 = Unit(new Vector3(m.M11, m.M12, m.M13));
        var r1 = Unit(new Vector3(m.M21, m.M22, m.M23));
        var r2 = Unit(new Vector3(m.M31, m.M32, m.M33));
        double sy = Math.Max(-1.0, Math.Min(1.0, -r0.Z));
        double y = Math.Asin(sy), x, z;
        if (Math.Abs(sy) < 0.9999)
        {
            x = Math.Atan2(r1.Z, r2.Z);
            z = Math.Atan2(r0.Y, r0.X);
        }
        else
        {
            // Gimbal lock: only X + Z (or X - Z) is known; Z is taken as 0.
            x = Math.Atan2(-r2.Y, r1.Y);
            z = 0;
        }
        return new Vector3(Deg(x), Deg(y), Deg(z));
    }

    /// <summary>A transform's local axis (0 X, 1 Y, 2 Z) in the space it maps to, unit length.</summary>
    public static Vector3 LocalAxis(Matrix4x4 m, int axis) => Unit(axis switch
    {
        0 => new Vector3(m.M11, m.M12, m.M13),
        1 => new Vector3(m.M21, m.M22, m.M23),
        _ => new Vector3(m.M31, m.M32, m.M33),
    });

    /// <summary>Splits a transform into position, Euler degrees and scale.</summary>
    public static void Split(Matrix4x4 m, out Vector3 position, out Vector3 rotation, out Vector3 scale)
    {
        position = m.Translation;
        scale = new Vector3(
            new Vector3(m.M11, m.M12, m.M13).Length(),
            new Vector3(m.M21, m.M22, m.M23).Length(),
            new Vector3(m.M31, m.M32, m.M33).Length());
        rotation = Degrees(m);
    }

    internal static float At(float[] v, int i, float fallback = 0f) => v != null && v.Length > i ? v[i] : fallback;

    private static float Rad(float degrees) => (float)(degrees * Math.PI / 180.0);

    private static float Deg(double radians) => (float)(radians * 180.0 / Math.PI);

    private static Vector3 Unit(Vector3 v)
    {
        float len = v.Length();
        return len > 1e-8f ? v / len : Vector3.Zero;
    }
}

/// <summary>One socket: where it sits on the model, how it turns (Euler degrees) and scales.</summary>
public partial class SocketDef
{
    public string Name { get; set; } = "";
    public float[] Position { get; set; } = new float[3];
    public float[] Rotation { get; set; } = new float[3];
    public float[] Scale { get; set; } = { 1f, 1f, 1f };

    /// <summary>Scale, then rotation, then position; a short Scale counts 1 on the missing axes.</summary>
    public Matrix4x4 Matrix() =>
        Matrix4x4.CreateScale(Sockets.At(Scale, 0, 1f), Sockets.At(Scale, 1, 1f), Sockets.At(Scale, 2, 1f))
        * Sockets.Rotation(Rotation)
        * Matrix4x4.CreateTranslation(Sockets.At(Position, 0), Sockets.At(Position, 1), Sockets.At(Position, 2));

    public SocketDef Clone() => new()
    {
        Name = Name,
        Position = (float[])(Position ?? new float[3]).Clone(),
        Rotation = (float[])(Rotation ?? new float[3]).Clone(),
        Scale = (float[])(Scale ?? new[] { 1f, 1f, 1f }).Clone(),
    };
}

/// <summary>A model's sockets by name (case-insensitive): a sidecar file or a saved override.</summary>
public partial class SocketSet
{
    public string Model { get; set; } = "";
    public Dictionary<string, SocketDef> Sockets { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A clean copy: the model path trimmed with forward slashes; each socket keyed by its own
    /// name (a blank name takes the key), blank and null entries dropped, and every transform
    /// three numbers long (position and rotation 0, scale 1 where missing).
    /// </summary>
    public SocketSet Normalized()
    {
        var set = new SocketSet { Model = (Model ?? "").Trim().Replace('\\', '/') };
        if (Sockets == null) return set;
        foreach (var pair in Sockets)
        {
            if (pair.Value == null) continue;
            var name = string.IsNullOrWhiteSpace(pair.Value.Name) ? (pair.Key ?? "").Trim() : pair.Value.Name.Trim();
            if (name.Length == 0) continue;
            var p = pair.Value;
            set.Sockets[name] = new SocketDef
            {
                Name = name,
                Position = Triple(p.Position, 0f),
                Rotation = Triple(p.Rotation, 0f),
                Scale = Triple(p.Scale, 1f),
            };
        }
        return set;
    }

    private static float[] Triple(float[] v, float fallback) =>
        new[] { global::Quaririx.Shared.Sockets.At(v, 0, fallback), global::Quaririx.Shared.Sockets.At(v, 1, fallback), global::Quaririx.Shared.Sockets.At(v, 2, fallback) };
}

/// <summary>The world's saved socket overrides, and the models whose overrides were removed.</summary>
public partial class SocketCatalog
{
    public List<SocketSet> Sets { get; set; } = new();
    public List<string> Removed { get; set; } = new();
}
