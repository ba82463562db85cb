using System;
using Quaririx.Shared.Worldgen;

namespace Quaririx.Shared;

/// <summary>Where a mover is: X, Z, facing Yaw, feet Air above <see cref="WorldGen.Stand"/> (below
/// it while diving), vertical speed, time off the ground and the highest feet height of this fall.</summary>
public struct MoveState
{
    public float X { get; set; }
    public float Z { get; set; }
    public float Yaw { get; set; }
    public float Air { get; set; }
    public float AirVel { get; set; }
    public float AirTime { get; set; }
    public float ApexY { get; set; }
}

/// <summary>One tick's input: Forward and Strafe (-1..1, up to 2 flying) along Yaw, and the buttons.</summary>
public struct MoveInput
{
    public float Forward { get; set; }
    public float Strafe { get; set; }
    public float Yaw { get; set; }
    public bool Jump { get; set; }
    public bool Fly { get; set; }
    public bool Dive { get; set; }
    public bool Sprint { get; set; }
}

/// <summary>
/// The one movement rule: the client predicts with it and the server acknowledges with it, so both
/// land on the same spot from the same inputs.
/// </summary>
public static partial class MovementMotor
{
    public const float Gravity = 22f, JumpSpeed = 7.5f, MountJumpSpeed = 8.5f;
    public const float Radius = 0.35f, TurnRate = 14f, SwimFactor = 0.6f, DiveSpeed = 3f, RiseSpeed = 2f;
    /// <summary>A step up a grounded mover takes: this much plus SlopeRise per metre travelled.</summary>
    public const float StepUp = 0.35f, SlopeRise = 1.2f;
    /// <summary>Movers stay this far inside the zone's edge.</summary>
    public const float Edge = 4f;

    public static void Step(ref MoveState s, ref MoveInput input, float dt, float speed, bool mounted)
    {
        float stand = WorldGen.Stand(s.X, s.Z);
        float feet = stand + s.Air;
        bool grounded = s.Air <= 0f && s.AirVel <= 0f;
        bool swimming = !input.Fly && InDeepWater(s.X, s.Z);

        // Input along the view yaw: forward is (sin, cos), strafe (cos, -sin); diagonals don't add up.
        float f = input.Forward, st = input.Strafe, limit = input.Fly ? 2f : 1f;
        float mag = WorldMath.Sqrt(f * f + st * st);
        if (mag > limit) { f *= limit / mag; st *= limit / mag; }
        float sy = WorldMath.Sin(input.Yaw), cy = WorldMath.Cos(input.Yaw);
        float vx = sy * f + cy * st, vz = cy * f - sy * st;
        float pace = speed * (swimming ? SwimFactor : 1f) * dt;

        if (vx * vx + vz * vz > 1e-6f)
        {
            float nx = s.X + vx * pace, nz = s.Z + vz * pace;
            float size = WorldGen.Zone.Size;
            if (size > Edge * 2f)
            {
                nx = WorldMath.Clamp(nx, Edge, size - Edge);
                nz = WorldMath.Clamp(nz, Edge, size - Edge);
            }
            // Blocked outright, try each axis alone so walls are slid along.
            if (!input.Fly && !CanEnter(s.X, s.Z, nx, nz, feet, grounded))
            {
                if (CanEnter(s.X, s.Z, nx, s.Z, feet, grounded)) nz = s.Z;
                else if (CanEnter(s.X, s.Z, s.X, nz, feet, grounded)) nx = s.X;
                else { nx = s.X; nz = s.Z; }
            }
            s.X = nx; s.Z = nz;
            s.Yaw = TurnToward(s.Yaw, (float)Math.Atan2(vx, vz), TurnRate * dt);
        }

        float ground = WorldGen.Stand(s.X, s.Z);
        if (input.Fly)
        {
            s.Air = 0f; s.AirVel = 0f; s.AirTime = 0f; s.ApexY = ground;
            return;
        }
        s.Air = feet - ground;
        swimming = InDeepWater(s.X, s.Z);
        // Walking downhill keeps the feet on the ground rather than hopping off every slope.
        if (grounded && s.Air > 0f && s.Air <= StepUp + SlopeRise * pace) s.Air = 0f;

        if (input.Jump && s.Air <= 0f && s.AirVel <= 0f)
        {
            s.AirVel = mounted ? MountJumpSpeed : JumpSpeed;
            s.ApexY = ground + Math.Max(0f, s.Air);
            input.Jump = false;
        }

        if (s.Air > 0f || s.AirVel > 0f)
        {
            s.Air += (s.AirVel - 0.5f * Gravity * dt) * dt;
            s.AirVel -= Gravity * dt;
            s.AirTime += dt;
            s.ApexY = Math.Max(s.ApexY, ground + s.Air);
            if (s.Air <= 0f && s.AirVel <= 0f) { s.AirVel = 0f; s.AirTime = 0f; if (!swimming) s.Air = 0f; }
        }
        else if (swimming && s.Air <= 0f)
        {
            // Diving sinks toward the floor; letting go floats back up to swimming depth.
            float floor = WorldGen.Height(s.X, s.Z) - ground;
            s.Air = input.Dive && !mounted ? Math.Max(floor, s.Air - DiveSpeed * dt) : Math.Min(0f, s.Air + RiseSpeed * dt);
            s.AirVel = 0f; s.AirTime = 0f;
        }
        else
        {
            s.Air = 0f; s.AirVel = 0f; s.AirTime = 0f;
        }
        if (s.Air <= 0f && s.AirVel <= 0f) s.ApexY = ground + s.Air;
    }

    /// <summary>No walking into a wall, up a ledge steeper than a slope, or (in the air) into ground above a step.</summary>
    private static bool CanEnter(float x, float z, float nx, float nz, float feet, bool grounded)
    {
        if (WorldGen.Solid(nx, nz, feet, Radius)) return false;
        if (InDeepWater(nx, nz)) return true;
        float dx = nx - x, dz = nz - z;
        return WorldGen.Stand(nx, nz) - feet <= StepUp + (grounded ? SlopeRise * WorldMath.Sqrt(dx * dx + dz * dz) : 0f);
    }

    private static bool InDeepWater(float x, float z) => WorldGen.WaterSurfaceAt(x, z) > WorldGen.Height(x, z) + WorldGen.SwimDepth;

    /// <summary>Turns an angle toward a target by at most step, the short way round.</summary>
    public static float TurnToward(float from, float to, float step)
    {
        float d = (to - from) % (2f * (float)Math.PI);
        if (d > Math.PI) d -= 2f * (float)Math.PI;
        else if (d < -Math.PI) d += 2f * (float)Math.PI;
        return Math.Abs(d) <= step ? to : from + Math.Sign(d) * step;
    }
}
