/*
 * WorldGen is checked against in-code zones: the height field, stamps and lakes, the sky and
 * clock, the movement motor and the shipped content zone. Each test calls SetZone, then adds
 * flats, edits, waters or buildings to that same zone object and expects the next query to see
 * them. Since WorldGen keeps one zone for the whole process, the collection attribute keeps these
 * tests from interleaving.
 */
using System.Collections.Generic;
using System.IO;
using Quaririx.Shared;
using Xunit;

namespace Quaririx.Tests;

/// <summary>WorldGen holds one zone for the process, so these run one at a time.</summary>
[Collection("WorldGen")]
public class WorldTests
{
    /// <summary>
    /// A fresh outdoor zone with a fixed seed, so that heights sampled before and after a stamp can
    /// be compared.
    /// </summary>
    private static ZoneDef Hills() => new() { Size = 256, Seed = 99 };

    [Fact]
    public void FlatPlotLevelsTheGroundAndBlendsAtItsRim()
    {
        var zone = Hills();
        WorldGen.SetZone(zone);
        float before = WorldGen.Height(104f, 100f);
        // The flat is set 3 above the ground sampled at (104, 100), so it is visibly different
        // from the unstamped height there.
        zone.Flats.Add(new FlatStamp { X = 100, Z = 100, W = 12, D = 8, Yaw = 0.4f, Height = before + 3f });
        Assert.Equal(before + 3f, WorldGen.Height(100f, 100f), 3);
        // (104, 100) lies 4 units from the plot centre, and the test expects it to still fall on
        // the level part despite the 0.4 yaw.
        Assert.Equal(before + 3f, WorldGen.Height(104f, 100f), 3);
        // Far outside the plot the hills are untouched.
        Assert.NotEqual(before + 3f, WorldGen.Height(160f, 40f), 1);
    }

    [Fact]
    public void RaiseStampLiftsByItsAmountAndPaintDoesNot()
    {
        var zone = Hills();
        WorldGen.SetZone(zone);
        // The three samples sit 0, 3 and 8 units from the stamp centre: the centre, half the
        // radius of 6, and beyond it.
        float centre = WorldGen.Height(50f, 60f), flank = WorldGen.Height(53f, 60f), outside = WorldGen.Height(58f, 60f);
        zone.Terrain.Add(new TerrainEdit { Kind = "dirt", X = 50, Z = 60, Radius = 6 });
        Assert.Equal(centre, WorldGen.Height(50f, 60f), 4);
        zone.Terrain.Add(new TerrainEdit { Kind = "raise", X = 50, Z = 60, Radius = 6, Amount = 2.5f, Order = 1 });
        Assert.Equal(centre + 2.5f, WorldGen.Height(50f, 60f), 3);
        Assert.Equal(outside, WorldGen.Height(58f, 60f), 4);
        // Halfway out the stamp lifts half its amount.
        Assert.Equal(flank + 1.25f, WorldGen.Height(53f, 60f), 3);
        // The list is seeded with 42 to show that TerrainNear replaces its contents rather than
        // appending, leaving only the indices 0 and 1 of both edits.
        var near = new List<int> { 42 };
        WorldGen.TerrainNear(40f, 50f, 60f, 70f, near);
        Assert.Equal(new[] { 0, 1 }, near);
    }

    [Fact]
    public void LakeHoldsWaterOverADugBed()
    {
        var zone = Hills();
        WorldGen.SetZone(zone);
        float surface = WorldGen.Height(128f, 128f);
        zone.Waters.Add(new WaterBody { X = 128, Z = 128, W = 40, D = 30, Surface0 = surface, Surface1 = surface, Depth = 5 });
        Assert.Equal(surface, WorldGen.WaterSurfaceAt(128f, 128f), 4);
        Assert.Equal(surface - 5f, WorldGen.Height(128f, 128f), 3);
        Assert.True(WorldGen.WaterSurfaceAt(128f, 170f) <= 0f);
        // The out value reports the surface height when the point is under water.
        Assert.True(WorldGen.InWater3D(128f, surface - 1f, 128f, out float y) && y == surface);
        Assert.False(WorldGen.InWater3D(128f, surface + 0.5f, 128f, out _));
        // In deep water a standing body sinks SwimDepth below the surface instead of resting on
        // the dug bed.
        Assert.Equal(surface - WorldGen.SwimDepth, WorldGen.Stand(128f, 128f), 3);
        float s = 0, floor = 0, depth = 0;
        Assert.True(WorldGen.TryWater(128f, 128f, ref s, ref floor, ref depth));
        Assert.Equal(5f, depth, 3);
    }

    [Fact]
    public void SkyIsBrightByDayDarkByNightAndTheClockRunsSixToSix()
    {
        var noon = WorldGen.SampleSky(10 * 60f, 20f, 12f, 3f);
        var midnight = WorldGen.SampleSky(26 * 60f, 20f, 12f, 3f);
        Assert.True(noon.Sun > 0.95f && midnight.Sun < 0.15f);
        Assert.True(noon.Color.Length() > midnight.Color.Length() * 3f);
        Assert.True(noon.Light.Y > 0.9f);
        // With these day arguments, 0 s reads 6:00, 600 s reads 13:00 and 1200 s reads 20:00, so
        // every 600 s moves the clock 7 hours.
        Assert.Equal((6, 0), WorldGen.ClockTime(0f, 20f, 12f, 3f));
        Assert.Equal((13, 0), WorldGen.ClockTime(10 * 60f, 20f, 12f, 3f));
        Assert.Equal((20, 0), WorldGen.ClockTime(20 * 60f, 20f, 12f, 3f));
        // Dusk lies between the two.
        float dusk = WorldGen.SampleSky(20 * 60f, 20f, 12f, 3f).Sun;
        Assert.True(dusk > midnight.Sun && dusk < noon.Sun);
    }

    [Fact]
    public void MoverWalksAlongItsYawJumpsLandsAndStopsAtAWall()
    {
        // Indoor is set so the walk and the jump run without terrain getting in the way.
        var zone = new ZoneDef { Size = 256, Indoor = true };
        WorldGen.SetZone(zone);
        var st = new MoveState { X = 100, Z = 100 };
        var walk = new MoveInput { Forward = 1 };
        // Twenty 0.05 s steps at speed 5 make one second, which moves the mover 5 units along +Z
        // at yaw zero.
        for (int i = 0; i < 20; i++) MovementMotor.Step(ref st, ref walk, 0.05f, 5f, false);
        Assert.Equal(100f, st.X, 3);
        Assert.Equal(105f, st.Z, 3);
        Assert.Equal(0f, st.Air);

        var jump = new MoveInput { Jump = true };
        float top = 0f;
        int ticks = 0;
        // The 100-tick cap stops the loop from spinning forever if the mover never lands.
        do { MovementMotor.Step(ref st, ref jump, 0.05f, 5f, false); top = System.Math.Max(top, st.Air); ticks++; }
        while (st.Air > 0f && ticks < 100);
        Assert.InRange(top, 1.1f, 1.4f);
        Assert.InRange(ticks, 10, 20);
        Assert.Equal(0f, st.AirVel);
        // Step takes the input by ref and clears Jump, so the jump fires once.
        Assert.False(jump.Jump);

        zone.Buildings.Add(new BuildingDef { Kind = "wall", X = 100, Z = 110, W = 8, D = 0.5f, H = 3 });
        // Without the wall, forty more steps would carry the mover to Z 115; the wall's near face
        // at 109.75 stops it.
        for (int i = 0; i < 40; i++) MovementMotor.Step(ref st, ref walk, 0.05f, 5f, false);
        Assert.InRange(st.Z, 105f, 109.75f);
    }

    [Fact]
    public void ContentZoneHasHillsATownRoadsAndALake()
    {
        string dir = null;
        // The content folder is found by climbing from the test binary's directory toward the
        // root.
        for (var d = new DirectoryInfo(System.AppContext.BaseDirectory); d != null && dir == null; d = d.Parent)
            if (File.Exists(Path.Combine(d.FullName, "content", ContentDb.ZoneFile))) dir = Path.Combine(d.FullName, "content");
        Assert.NotNull(dir);
        var zone = ContentDb.Load(dir).Zone;
        WorldGen.SetZone(zone);
        float lo = float.MaxValue, hi = float.MinValue;
        for (int x = 8; x < zone.Size; x += 8)
            for (int z = 8; z < zone.Size; z += 8)
            {
                float h = WorldGen.Height(x, z);
                lo = System.Math.Min(lo, h); hi = System.Math.Max(hi, h);
            }
        Assert.True(hi - lo > 5f);
        Assert.Contains(zone.Waters, w => WorldGen.WaterSurfaceAt(w.X, w.Z) > WorldGen.Height(w.X, w.Z));
        Assert.Contains(zone.Towns, t => WorldGen.AreaName(t.X, t.Z) == t.Name);
        Assert.Contains(zone.Paths, p => WorldGen.RoadDistance(p.X, p.Z) < 7f);
    }
}
