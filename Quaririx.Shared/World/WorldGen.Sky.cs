using System;
using System.Numerics;
using Quaririx.Shared.Worldgen;

namespace Quaririx.Shared;

public static partial class WorldGen
{
    /// <summary>One moment's light: Sun 0..1 (how bright), Light the direction light comes from, the
    /// fog colour and density, and the sky's clear colour.</summary>
    public struct Sky
    {
        public float Sun { get; set; }
        public Vector3 Light { get; set; }
        public Vector3 Fog { get; set; }
        public float FogDensity { get; set; }
        public Vector3 Color { get; set; }
    }

    private static readonly Vector3 DaySky = new(0.53f, 0.66f, 0.82f), NightSky = new(0.04f, 0.05f, 0.11f),
        DuskSky = new(0.86f, 0.56f, 0.38f);

    /// <summary>
    /// The clock (seconds) inside one day of dayMinutes of daylight then nightMinutes of dark:
    /// where it is, and how light it is (1 day, 0 night), fading over fadeMinutes at dusk and dawn.
    /// </summary>
    private static float Daylight(float clock, float dayMinutes, float nightMinutes, float fadeMinutes,
        out float t, out float day, out float night)
    {
        day = Math.Max(0.1f, dayMinutes) * 60f;
        night = Math.Max(0.1f, nightMinutes) * 60f;
        float cycle = day + night;
        t = clock % cycle;
        if (t < 0f) t += cycle;
        float half = Math.Min(Math.Max(0f, fadeMinutes) * 30f, Math.Min(day, night) * 0.5f);
        if (half <= 0f) return t < day ? 1f : 0f;
        // Dusk fades across the end of day, dawn across the turn of the cycle.
        if (Math.Abs(t - day) < half) return WorldMath.SmoothStep(day + half, day - half, t);
        if (t < half) return WorldMath.SmoothStep(-half, half, t);
        if (cycle - t < half) return WorldMath.SmoothStep(-half, half, t - cycle);
        return t < day ? 1f : 0f;
    }

    /// <summary>The town clock: daylight runs 06:00 to 20:00, the night 20:00 to 06:00.</summary>
    public static (int Hour, int Minute) ClockTime(float clock, float dayMinutes, float nightMinutes, float fadeMinutes)
    {
        Daylight(clock, dayMinutes, nightMinutes, fadeMinutes, out float t, out float day, out float night);
        float hours = t < day ? 6f + 14f * t / day : 20f + 10f * (t - day) / night;
        int total = (int)Math.Floor(hours * 60f) % (24 * 60);
        return (total / 60, total % 60);
    }

    /// <summary>The sky at a clock time: the sun crosses by day, the moon by night, dusk and dawn glow.</summary>
    public static Sky SampleSky(float clock, float dayMinutes, float nightMinutes, float fadeMinutes)
    {
        float light = Daylight(clock, dayMinutes, nightMinutes, fadeMinutes, out float t, out float day, out float night);
        float sunArc = (float)Math.PI * WorldMath.Clamp(t / day, 0f, 1f);
        float moonArc = (float)Math.PI * WorldMath.Clamp((t - day) / night, 0f, 1f);
        var sun = new Vector3(WorldMath.Cos(sunArc) * 0.9f, WorldMath.Sin(sunArc) * 0.82f + 0.12f, 0.28f);
        var moon = new Vector3(WorldMath.Cos(moonArc) * 0.6f, WorldMath.Sin(moonArc) * 0.7f + 0.3f, -0.3f);
        float glow = 4f * light * (1f - light);
        Vector3 sky = Vector3.Lerp(Vector3.Lerp(NightSky, DaySky, light), DuskSky, glow * 0.6f);
        return new Sky
        {
            Sun = WorldMath.Lerp(0.1f, 1f, light),
            Light = Vector3.Normalize(Vector3.Lerp(moon, sun, light)),
            Fog = sky,
            FogDensity = WorldMath.Lerp(0.007f, 0.0045f, light),
            Color = sky,
        };
    }

    /// <summary>A dungeon's fixed light: level 0..1, its tint, and its fog density (0 for the default).</summary>
    public static Sky Interior(float level, Vector3 color, float fog)
    {
        float lit = WorldMath.Clamp(level, 0f, 1f);
        Vector3 haze = color * (0.2f + 0.4f * lit);
        return new Sky
        {
            Sun = lit,
            Light = Vector3.Normalize(new Vector3(0.3f, 1f, 0.2f)),
            Fog = haze,
            FogDensity = fog > 0f ? fog : 0.012f,
            Color = haze * 0.6f,
        };
    }
}
