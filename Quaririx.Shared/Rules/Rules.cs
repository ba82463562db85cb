using System;
using System.Globalization;
using System.Numerics;

namespace Quaririx.Shared;

/// <summary>Small shared game rules: bank prices and facing maths (yaw 0 faces +Z, forward is (sin, cos)).</summary>
public static partial class Rules
{
    /// <summary>Bank bag prices in copper, indexed by the bags already owned (the first bag is free).</summary>
    public static readonly int[] BankBagCosts = { 0, 1000, 5000, 25000, 100000 };

    /// <summary>An angle brought into (-pi, pi].</summary>
    public static float WrapAngle(float a)
    {
        const double TwoPi = Math.PI * 2;
        double r = Math.IEEERemainder(a, TwoPi);
        if (r <= -Math.PI) r += TwoPi;
        return (float)r;
    }

    /// <summary>Turns from one yaw toward another the short way round, by at most maxStep radians.</summary>
    public static float TurnToward(float from, float to, float maxStep)
    {
        float delta = WrapAngle(to - from);
        if (Math.Abs(delta) <= maxStep) return WrapAngle(to);
        return WrapAngle(from + Math.Sign(delta) * maxStep);
    }

    /// <summary>
    /// The yaw a body moves along for camera yaw and input: forward along (sin yaw, cos yaw),
    /// strafe (positive left) along (cos yaw, -sin yaw).
    /// </summary>
    public static float MoveYaw(float yaw, float forward, float strafe)
    {
        double s = Math.Sin(yaw), c = Math.Cos(yaw);
        double dx = s * forward + c * strafe;
        double dz = c * forward - s * strafe;
        if (dx * dx + dz * dz < 1e-8) return yaw;
        return (float)Math.Atan2(dx, dz);
    }
}

/// <summary>Colour text helpers.</summary>
public static partial class GameColors
{
    /// <summary>"rrggbb" (a leading # allowed) as 0..1 channels; anything else gives the fallback.</summary>
    public static Vector3 Hex(string hex, Vector3 fallback)
    {
        var t = (hex ?? "").Trim().TrimStart('#');
        if (t.Length != 6 || !int.TryParse(t, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int v)) return fallback;
        return new Vector3(((v >> 16) & 255) / 255f, ((v >> 8) & 255) / 255f, (v & 255) / 255f);
    }
}
