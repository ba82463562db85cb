using System;

namespace Quaririx.Shared.Worldgen;

/// <summary>Seeded value noise: the same seed and point give the same number on every machine.</summary>
public static class ValueNoise
{
    /// <summary>A lattice value in [0, 1).</summary>
    public static float Hash(int seed, int x, int z)
    {
        unchecked
        {
            uint h = (uint)seed * 0x9E3779B1u ^ (uint)x * 0x85EBCA77u ^ (uint)z * 0xC2B2AE3Du;
            h ^= h >> 15; h *= 0x2C1B3C6Du;
            h ^= h >> 12; h *= 0x297A2D39u;
            h ^= h >> 15;
            return (h & 0xFFFFFF) / 16777216f;
        }
    }

    /// <summary>Smoothly interpolated lattice noise in [0, 1].</summary>
    public static float At(int seed, float x, float z)
    {
        int x0 = (int)Math.Floor(x), z0 = (int)Math.Floor(z);
        float fx = WorldMath.Smooth(x - x0), fz = WorldMath.Smooth(z - z0);
        float a = WorldMath.Lerp(Hash(seed, x0, z0), Hash(seed, x0 + 1, z0), fx);
        float b = WorldMath.Lerp(Hash(seed, x0, z0 + 1), Hash(seed, x0 + 1, z0 + 1), fx);
        return WorldMath.Lerp(a, b, fz);
    }

    /// <summary>Octaves of <see cref="At"/>, each twice as fine and half as strong, kept in [0, 1].</summary>
    public static float Fbm(int seed, float x, float z, int octaves)
    {
        float sum = 0f, amp = 0.5f, norm = 0f;
        for (int o = 0; o < octaves; o++)
        {
            sum += At(seed + o * 1013, x, z) * amp;
            norm += amp;
            x *= 2f; z *= 2f; amp *= 0.5f;
        }
        return norm > 0f ? sum / norm : 0f;
    }
}

internal static class WorldMath
{
    public static float Clamp(float v, float lo, float hi) => v < lo ? lo : v > hi ? hi : v;
    public static float Lerp(float a, float b, float t) => a + (b - a) * t;
    public static float Smooth(float t) => t * t * (3f - 2f * t);
    public static float SmoothStep(float e0, float e1, float v) => Smooth(Clamp((v - e0) / (e1 - e0), 0f, 1f));
    /// <summary>1 at t = 0 falling to 0 at t = 1 along a cosine, flat at both ends.</summary>
    public static float Bell(float t) => t >= 1f ? 0f : t <= 0f ? 1f : 0.5f + 0.5f * (float)Math.Cos(Math.PI * t);
    public static float Sin(float a) => (float)Math.Sin(a);
    public static float Cos(float a) => (float)Math.Cos(a);
    public static float Sqrt(float a) => (float)Math.Sqrt(a);
}
