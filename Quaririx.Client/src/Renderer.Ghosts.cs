/*
 * Draws box-and-orb creature bodies, ground markers, piece outlines and translucent "ghost"
 * previews for the renderer. Every shape is a unit primitive placed by a matrix product, and with
 * System.Numerics row vectors the leftmost factor applies first: scale, then local offset or
 * rotation, then the caller's world matrix. Ghost previews share state with other drawing code
 * through _ghosting, _worldAlpha, the alpha uniform and GL blending, all set by BeginGhost. So
 * each ghost draw must sit between BeginGhost and a matching EndGhost. Ground-placed helpers take
 * world X/Z and sample WorldGen.Height at a single point for their base height.
 */
using System.Numerics;
using Silk.NET.OpenGL;
using Silk.NET.Maths;
using Quaririx.Shared;

namespace Quaririx.Client;

public sealed unsafe partial class Renderer : IDisposable
{
    /// <summary>
    /// Builds the flat flying body at height y, with two orbs on its front edge, two wing segments
    /// per side and a four-box tail toward -Z.
    /// </summary>
    private void DrawNetherRayBody(Matrix4x4 world, Vector3 body, Vector3 head,
        Vector3 boots, float flap, bool dead)
    {
        // A dead body rests lower, at 0.30 instead of 0.80.
        float y = dead ? 0.30f : 0.80f;
        Draw(_box, Matrix4x4.CreateScale(0.44f, 0.24f, 0.66f) * Matrix4x4.CreateTranslation(0f, y, 0f) * world, body);
        Draw(_box, Matrix4x4.CreateScale(0.30f, 0.20f, 0.34f) * Matrix4x4.CreateTranslation(0f, y, 0.5f) * world, body * 0.9f);
        Draw(_orb, Matrix4x4.CreateScale(0.09f) * Matrix4x4.CreateTranslation(-0.16f, y + 0.06f, 0.66f) * world, head);
        Draw(_orb, Matrix4x4.CreateScale(0.09f) * Matrix4x4.CreateTranslation(0.16f, y + 0.06f, 0.66f) * world, head);
        // side runs -1 then +1, because the step of 2 skips zero, so each wing is mirrored across
        // X.
        for (int side = -1; side <= 1; side += 2)
        {
            for (int seg = 0; seg < 2; seg++)
            {
                // along is 0.5 for the inner segment and 1.0 for the outer one. The outer flap
                // phase lags by 1.1 rad, and the amplitude is 0.20 rad.
                float along = 0.5f + seg * 0.5f;
                float drop = MathF.Sin(flap + seg * 1.1f) * 0.20f;
                // The roll is multiplied by side so both wings flap as mirror images. For seg 1
                // the box is 0.60 deep, sits at x = ±1.0, 0.08 below y and 0.07 forward, and is
                // tinted at 85%.
                Draw(_box,
                    Matrix4x4.CreateScale(0.60f, 0.07f, 0.90f - seg * 0.30f)
                    * Matrix4x4.CreateRotationZ(side * (drop + along * 0.08f))
                    * Matrix4x4.CreateTranslation(side * along, y - 0.04f - seg * 0.04f, -0.05f + seg * 0.12f)
                    * world, body * (seg == 0 ? 1f : 0.85f));
            }
        }
        // Tail boxes are each 0.42 long and start at z -0.60, -0.90, -1.20 and -1.50. Each one
        // dips 0.02 lower and has tints of 1, 0.85, 0.70 and 0.55.
        for (int seg = 0; seg < 4; seg++)
        {
            Draw(_box, Matrix4x4.CreateScale(0.05f, 0.05f, 0.42f)
                 * Matrix4x4.CreateTranslation(0f, y - 0.02f * seg, -0.60f - seg * 0.30f) * world,
                 body * (1f - seg * 0.15f));
        }
    }

    /// <summary>
    /// The skeleton's legs counter-swing (stride and -stride) and its arms swing opposite each
    /// other. The attack arc is added only to the right arm, and the blade is given that same arm
    /// angle.
    /// </summary>
    private void DrawSkeletonActor(Matrix4x4 world, byte[] colors, Vector3 body, Vector3 head, Vector3 legs,
        Vector3 boots, Vector3 weapon, float stride, bool casting, float attack, bool dead,
        float time, byte kind, float phase, float gait)
    {
        // Applied before world, so every part drops 0.33 along the actor's own up axis. The zombie
        // does the same.
        world = Matrix4x4.CreateTranslation(0f, -0.33f, 0f) * world;
        Vector3 bone = Slot(colors, 4, head);
        Vector3 rag  = Slot(colors, 5, body * 0.6f);
        // Casting overrides attacking: swing becomes zero and both arms lock at -1.25 rad.
        float swing = casting ? 0f : AttackArc(attack);
        float loS = stride;
        float roS = -stride;
        float lArmS = casting ? -1.25f : -stride * 0.8f;
        float rArmS = casting ? -1.25f : stride * 0.8f + swing;
        // Legs pivot at height 1.02, at x ±0.16, and hang 0.56 down from there.
        DrawLimb(world, -0.16f, 1.02f, 0f, 0.11f, 0.56f, 0.11f, loS, bone * 0.9f);
        DrawLimb(world,  0.16f, 1.02f, 0f, 0.11f, 0.56f, 0.11f, roS, bone * 0.9f);
        Draw(_box, Matrix4x4.CreateScale(0.20f, 0.62f, 0.18f) * Matrix4x4.CreateTranslation(0f, 1.16f, 0f) * world, bone);
        // For r = 0..3 the ribs sit at 1.38, 1.25, 1.12 and 0.99, narrowing from 0.44 to 0.38.
        // Their tint alternates between full and 92%.
        for (int r = 0; r < 4; r++)
        {
            float ry = 1.38f - r * 0.13f;
            Draw(_box, Matrix4x4.CreateScale(0.44f - r * 0.02f, 0.05f, 0.24f) * Matrix4x4.CreateTranslation(0f, ry, 0f) * world,
                 bone * (r % 2 == 0 ? 1f : 0.92f));
        }
        Draw(_box, Matrix4x4.CreateScale(0.50f, 0.16f, 0.32f) * Matrix4x4.CreateTranslation(0f, 1.48f, 0.02f) * world, rag);
        DrawSkullHead(world, bone, head);
        DrawLimb(world, -0.5f, 1.42f, 0f, 0.09f, 0.5f, 0.09f, lArmS, bone * 0.92f);
        DrawLimb(world,  0.5f, 1.42f, 0f, 0.09f, 0.5f, 0.09f, rArmS, bone * 0.92f);
        // The blade gets the right shoulder's x and rArmS, so its angle matches the right arm.
        DrawBlade(world, 0.5f, rArmS, bone * 0.8f, 0.62f, 0.06f);
    }

    /// <summary>
    /// The zombie's torso, shoulder lump and head hang from the hunched frame hc. Its legs and arms
    /// use the plain world frame, so they do not sway with the torso.
    /// </summary>
    private void DrawZombieActor(Matrix4x4 world, byte[] colors, Vector3 body, Vector3 head, Vector3 legs,
        Vector3 boots, Vector3 weapon, float stride, bool casting, float attack, bool dead,
        float time, byte kind, float phase, float gait)
    {
        world = Matrix4x4.CreateTranslation(0f, -0.33f, 0f) * world;
        Vector3 decay = Slot(colors, 0, head);
        Vector3 rot   = Slot(colors, 1, body);
        // The sway is ±0.08 rad of roll. phase offsets it so actors drawn together do not sway in
        // step.
        float sway = MathF.Sin(time * 1.6f + phase) * 0.08f;
        // Uneven strides (0.7 forward, 0.6 back) give the two legs different swing amplitudes.
        float l = stride * 0.7f;
        float r = -stride * 0.6f;
        DrawLeg(world, -0.17f, l, rot * 0.8f, rot * 0.5f, 0.92f);
        DrawLeg(world,  0.17f, r, rot * 0.8f, rot * 0.5f, 0.92f);
        // Pitch -0.16 is applied first and sway roll second, then the result is placed in the
        // world.
        var hc = Matrix4x4.CreateRotationX(-0.16f) * Matrix4x4.CreateRotationZ(sway) * world;
        Draw(_box, Matrix4x4.CreateScale(0.56f, 0.68f, 0.34f) * Matrix4x4.CreateTranslation(0f, 1.16f, 0.06f) * hc, rot);
        Draw(_box, Matrix4x4.CreateScale(0.20f, 0.14f, 0.18f) * Matrix4x4.CreateTranslation(-0.2f, 1.42f, 0.05f) * hc, rot * 0.82f);
        Vector3 headC = new Vector3(0f, 1.66f, 0.14f);
        // The head rolls 0.16 about its own centre before it moves to headC. The two eye boxes are
        // built on hh, so they tilt with it.
        var hh = Matrix4x4.CreateRotationZ(0.16f) * Matrix4x4.CreateTranslation(headC.X, headC.Y, headC.Z) * hc;
        Draw(_box, Matrix4x4.CreateScale(0.32f, 0.32f, 0.32f) * hh, decay);
        Draw(_box, Matrix4x4.CreateScale(0.07f, 0.05f, 0.07f) * Matrix4x4.CreateTranslation(-0.08f, 0.02f, 0.15f) * hh, new Vector3(0.7f, 0.75f, 0.3f));
        Draw(_box, Matrix4x4.CreateScale(0.07f, 0.05f, 0.07f) * Matrix4x4.CreateTranslation(0.08f, -0.01f, 0.15f) * hh, new Vector3(0.6f, 0.65f, 0.28f));
        // With stride and attack at zero, arm is -1.0 rad and the left arm gets 85% of that,
        // -0.85. Casting fixes arm at -1.15.
        float arm = casting ? -1.15f : -1.0f + stride * 0.4f + AttackArc(attack) * 0.7f;
        DrawLimb(world, -0.58f, 1.4f, 0f, 0.14f, 0.52f, 0.14f, arm * 0.85f, rot * 0.76f);
        DrawLimb(world,  0.58f, 1.4f, 0f, 0.14f, 0.52f, 0.14f, arm, rot * 0.82f);
        DrawBlade(world, 0.58f, arm, weapon, 0.5f, 0.08f);
    }

    /// <summary>
    /// The wraith has no legs. Five boxes stacked from 1.36 down to 0.14 shrink and darken toward
    /// the bottom, under two arms, a hood, a dark face box, a glowing orb and a blade.
    /// </summary>
    private void DrawWraithActor(Matrix4x4 world, byte[] colors, Vector3 body, Vector3 head, Vector3 weapon,
        float stride, bool casting, float attack, bool dead, float time, float phase, float gait)
    {
        // bob ranges from 0.23 to 0.33, so the net lift of bob - 0.33 ranges from -0.10 to 0. Sway
        // uses a different frequency (1.1 against 1.4), so tilt and bob drift apart over time.
        float bob = 0.28f + MathF.Sin(time * 1.4f + phase) * 0.05f;
        float sw = MathF.Sin(time * 1.1f + phase) * 0.05f;
        Vector3 spirit = Slot(colors, 1, body);
        Vector3 glow   = Slot(colors, 6, head * 1.2f);
        // The roll is applied before the lift, so the figure tilts about its own base.
        world = Matrix4x4.CreateRotationZ(sw) * Matrix4x4.CreateTranslation(0f, bob - 0.33f, 0f) * world;
        Draw(_box, Matrix4x4.CreateScale(0.50f, 0.50f, 0.40f) * Matrix4x4.CreateTranslation(0f, 1.36f, 0f) * world, spirit);
        Draw(_box, Matrix4x4.CreateScale(0.42f, 0.42f, 0.36f) * Matrix4x4.CreateTranslation(0f, 0.98f, 0f) * world, spirit * 0.92f);
        Draw(_box, Matrix4x4.CreateScale(0.32f, 0.36f, 0.30f) * Matrix4x4.CreateTranslation(0f, 0.64f, 0f) * world, spirit * 0.84f);
        Draw(_box, Matrix4x4.CreateScale(0.20f, 0.30f, 0.20f) * Matrix4x4.CreateTranslation(0f, 0.34f, 0f) * world, spirit * 0.72f);
        Draw(_box, Matrix4x4.CreateScale(0.10f, 0.18f, 0.10f) * Matrix4x4.CreateTranslation(0f, 0.14f, 0f) * world, spirit * 0.6f);
        float arm = casting ? -1.10f : -0.85f + stride * 0.4f + AttackArc(attack) * 0.7f;
        DrawLimb(world, -0.44f, 1.50f, 0f, 0.12f, 0.46f, 0.12f, arm, spirit * 0.86f);
        DrawLimb(world,  0.44f, 1.50f, 0f, 0.12f, 0.46f, 0.12f, arm, spirit * 0.86f);
        Draw(_box, Matrix4x4.CreateScale(0.34f, 0.32f, 0.34f) * Matrix4x4.CreateTranslation(0f, 1.74f, 0f) * world, spirit * 0.7f);
        Draw(_box, Matrix4x4.CreateScale(0.20f, 0.18f, 0.10f) * Matrix4x4.CreateTranslation(0f, 1.74f, 0.16f) * world, new Vector3(0.02f, 0.02f, 0.05f));
        Glow(() => Draw(_orb, Matrix4x4.CreateScale(0.11f) * Matrix4x4.CreateTranslation(0f, 1.76f, 0.16f) * world, glow), 0.5f, additive: false);
        DrawBlade(world, 0.44f, arm, glow, 0.6f, 0.05f);
    }

    /// <summary>
    /// The cranium is at 1.70, with a darker jaw 0.16 below it. Two dark eye sockets sit at x ±0.08
    /// and a nose sits at 1.62, all near the front face at z 0.16–0.17.
    /// </summary>
    private void DrawSkullHead(Matrix4x4 world, Vector3 bone, Vector3 head)
    {
        Draw(_box, Matrix4x4.CreateScale(0.34f, 0.32f, 0.34f) * Matrix4x4.CreateTranslation(0f, 1.70f, 0f) * world, bone);
        Draw(_box, Matrix4x4.CreateScale(0.30f, 0.10f, 0.32f) * Matrix4x4.CreateTranslation(0f, 1.54f, 0.04f) * world, bone * 0.86f);
        Draw(_box, Matrix4x4.CreateScale(0.08f, 0.09f, 0.06f) * Matrix4x4.CreateTranslation(-0.08f, 1.70f, 0.16f) * world, new Vector3(0.04f, 0.03f, 0.03f));
        Draw(_box, Matrix4x4.CreateScale(0.08f, 0.09f, 0.06f) * Matrix4x4.CreateTranslation(0.08f, 1.70f, 0.16f) * world, new Vector3(0.04f, 0.03f, 0.03f));
        Draw(_box, Matrix4x4.CreateScale(0.05f, 0.06f, 0.05f) * Matrix4x4.CreateTranslation(0f, 1.62f, 0.17f) * world, new Vector3(0.06f, 0.05f, 0.04f));
    }

    private void DrawArchetypeHead(Matrix4x4 world, string archetype, byte[] colors, Vector3 head, float size, float y)
    {
        // The string match is exact and case-sensitive. A null or unknown archetype falls to
        // default and draws a plain cube.
        switch (archetype)
        {
            case "caster":
                Draw(_box, Matrix4x4.CreateScale(size, size, size) * Matrix4x4.CreateTranslation(0f, y, 0f) * world, head);
                // The hood is a top cap, a back panel at z -0.17 and two side flaps at x ±0.17,
                // all in one colour.
                Vector3 hood = Slot(colors, 1, head * 0.6f) * 0.7f;
                Draw(_box, Matrix4x4.CreateScale(size + 0.10f, 0.09f, size + 0.08f) * Matrix4x4.CreateTranslation(0f, y + 0.20f, -0.02f) * world, hood);
                Draw(_box, Matrix4x4.CreateScale(size + 0.06f, 0.30f, 0.10f) * Matrix4x4.CreateTranslation(0f, y - 0.01f, -0.17f) * world, hood);
                Draw(_box, Matrix4x4.CreateScale(0.07f, 0.22f, 0.18f) * Matrix4x4.CreateTranslation(-0.17f, y - 0.05f, -0.03f) * world, hood);
                Draw(_box, Matrix4x4.CreateScale(0.07f, 0.22f, 0.18f) * Matrix4x4.CreateTranslation(0.17f, y - 0.05f, -0.03f) * world, hood);
                break;
            case "golem":
                Vector3 stone = Slot(colors, 1, head);
                Draw(_box, Matrix4x4.CreateScale(size + 0.06f, size + 0.04f, size + 0.05f) * Matrix4x4.CreateTranslation(0f, y, 0f) * world, stone);
                // This is a thin bar pushed forward by size * 0.6. Colour slot 6 is used, with
                // amber as the fallback passed in.
                Draw(_box, Matrix4x4.CreateScale(0.16f, 0.05f, 0.05f) * Matrix4x4.CreateTranslation(0f, y + 0.02f, size * 0.6f) * world,
                     Slot(colors, 6, new Vector3(0.75f, 0.50f, 0.15f)));
                break;
            case "brute":
                Vector3 skin = Slot(colors, 1, head);
                Draw(_box, Matrix4x4.CreateScale(size + 0.08f, size + 0.02f, size + 0.06f) * Matrix4x4.CreateTranslation(0f, y, 0.02f) * world, head);
                Draw(_box, Matrix4x4.CreateScale(size + 0.10f, 0.08f, size + 0.06f) * Matrix4x4.CreateTranslation(0f, y + 0.14f, 0.03f) * world, skin * 0.85f);
                // Two short limbs pivot at brow height, x ±0.20, tilted -0.6 rad.
                DrawLimb(world, -0.20f, y + 0.14f, 0.02f, 0.06f, 0.24f, 0.06f, -0.6f, skin * 0.8f);
                DrawLimb(world,  0.20f, y + 0.14f, 0.02f, 0.06f, 0.24f, 0.06f, -0.6f, skin * 0.8f);
                break;
            default:
                Draw(_box, Matrix4x4.CreateScale(size, size, size) * Matrix4x4.CreateTranslation(0f, y, 0f) * world, head);
                break;
        }
    }

    /// <summary>
    /// The box is scaled, then shifted down by half its height so its top sits at the origin.
    /// Rotating about X then swings it about that upper end before it is moved to the pivot (x, y,
    /// z).
    /// </summary>
    private void DrawLimb(Matrix4x4 world, float x, float y, float z, float sx, float sy, float sz,
        float swing, Vector3 tint)
    {
        var m = Matrix4x4.CreateScale(sx, sy, sz)
              * Matrix4x4.CreateTranslation(0f, -sy * 0.5f, 0f)
              * Matrix4x4.CreateRotationX(swing)
              * Matrix4x4.CreateTranslation(x, y, z)
              * world;
        Draw(_box, m, tint);
    }

    public void DrawRing(float x, float z, Vector3 color, float lift = 0f)
    {
        // The ring is in world coordinates with no rotation. It sits 0.08 above the terrain, plus
        // lift, and is scaled 1.3 on X and Z.
        float ground = WorldGen.Height(x, z) + 0.08f + lift;
        Draw(_disc, Matrix4x4.CreateScale(1.3f, 1f, 1.3f) * Matrix4x4.CreateTranslation(x, ground, z), color);
    }

    public void DrawFootprint(float x, float z, float yaw, float w, float d, Vector3 color)
    {
        // This is a thin slab 0.2 above the terrain height sampled at its centre. Width and depth
        // are clamped to at least 0.3, so zero or negative sizes still show.
        float ground = WorldGen.Height(x, z) + 0.2f;
        var m = Matrix4x4.CreateRotationY(yaw) * Matrix4x4.CreateTranslation(x, ground, z);
        Draw(_box, Matrix4x4.CreateScale(MathF.Max(0.3f, w), 0.06f, MathF.Max(0.3f, d)) * m, color);
    }

    public void DrawDiscFootprint(float x, float z, float radius, Vector3 color)
    {
        float ground = WorldGen.Height(x, z) + 0.2f;
        // The diameter is radius * 2, clamped to 0.3. A radius of 0.1 therefore still draws at 0.3
        // across.
        var m = Matrix4x4.CreateScale(MathF.Max(0.3f, radius * 2f), 1f, MathF.Max(0.3f, radius * 2f))
              * Matrix4x4.CreateTranslation(x, ground, z);
        Draw(_disc, m, color);
    }

    public void DrawStripFootprint(float x1, float z1, float x2, float z2, float width, Vector3 color)
    {
        float dx = x2 - x1;
        float dz = z2 - z1;
        float len = MathF.Sqrt(dx * dx + dz * dz);
        // Under 0.05 apart, the strip becomes a disc at the end point with diameter width.
        if (len < 0.05f) { DrawDiscFootprint(x2, z2, width * 0.5f, color); return; }
        float mx = (x1 + x2) * 0.5f;
        float mz = (z1 + z2) * 0.5f;
        // Atan2(dx, dz) turns local +Z onto the segment. From (0,0) to (3,4): len 5, midpoint
        // (1.5, 2), yaw ≈ 0.64 rad. The length is not clamped, and only the width has the 0.3
        // floor.
        float yaw = MathF.Atan2(dx, dz);
        float ground = WorldGen.Height(mx, mz) + 0.2f;
        var m = Matrix4x4.CreateRotationY(yaw) * Matrix4x4.CreateTranslation(mx, ground, mz);
        Draw(_box, Matrix4x4.CreateScale(MathF.Max(0.3f, width), 0.06f, len) * m, color);
    }

    public void DrawGizmoBox(Vector3 center, Vector3 size, Vector3 color)
    {
        // Each axis is floored at 0.01, so a zero size never yields a zero scale.
        var m = Matrix4x4.CreateScale(MathF.Max(0.01f, size.X), MathF.Max(0.01f, size.Y), MathF.Max(0.01f, size.Z))
              * Matrix4x4.CreateTranslation(center);
        Draw(_box, m, color);
    }

    /// <summary>
    /// Outlines every matching piece, not just the first, and returns true if any matched. The
    /// piece name (case-insensitive) and the building flag must match. Buildings are then matched
    /// by X/Z within 0.05 and props by PropId, so propId is ignored for buildings and x/z for
    /// props.
    /// </summary>
    public bool DrawPieceOutline(bool building, string propId, float x, float z, string piece,
        Vector3 color, float inflate = 0.04f)
    {
        bool found = false;
        foreach (var p in _pieces)
        {
            if (!p.Piece.Equals(piece, StringComparison.OrdinalIgnoreCase)) continue;
            if (p.Building != building) continue;
            if (building)
            {
                if (MathF.Abs(p.X - x) > 0.05f || MathF.Abs(p.Z - z) > 0.05f) continue;
            }
            else
            {
                if (!p.PropId.Equals(propId, StringComparison.OrdinalIgnoreCase)) continue;
            }
            // The uniform scale is applied in the piece's local space. The default inflate of 0.04
            // makes the outline 8% larger than the piece.
            var m = Matrix4x4.CreateScale(1f + inflate * 2f) * p.Model;
            DrawBoxEdges(m, color);
            found = true;
        }
        return found;
    }

    /// <summary>
    /// Draws the 12 edges of a unit cube spanning ±0.5: four along each axis. They are 0.03 thick
    /// in model space, so the thickness scales with the model.
    /// </summary>
    private void DrawBoxEdges(Matrix4x4 model, Vector3 color)
    {
        (float ox, float oy, float oz, float sx, float sy, float sz)[] edges =
        {
            (0f, -0.5f, -0.5f, 1f, 0.03f, 0.03f),
            (0f, -0.5f,  0.5f, 1f, 0.03f, 0.03f),
            (0f,  0.5f, -0.5f, 1f, 0.03f, 0.03f),
            (0f,  0.5f,  0.5f, 1f, 0.03f, 0.03f),
            (-0.5f, 0f, -0.5f, 0.03f, 1f, 0.03f),
            (-0.5f, 0f,  0.5f, 0.03f, 1f, 0.03f),
            (0.5f,  0f, -0.5f, 0.03f, 1f, 0.03f),
            (0.5f,  0f,  0.5f, 0.03f, 1f, 0.03f),
            (-0.5f, -0.5f, 0f, 0.03f, 0.03f, 1f),
            (-0.5f, 0.5f,  0f, 0.03f, 0.03f, 1f),
            (0.5f, -0.5f, 0f, 0.03f, 0.03f, 1f),
            (0.5f,  0.5f, 0f, 0.03f, 0.03f, 1f),
        };
        foreach (var e in edges)
        {
            var m = Matrix4x4.CreateScale(e.sx, e.sy, e.sz)
                  * Matrix4x4.CreateTranslation(e.ox, e.oy, e.oz)
                  * model;
            Draw(_box, m, color);
        }
    }

    public void DrawWallGhost(float x, float z, float yaw, float length, float thick, float height,
        Vector3 color, float lift = 0f)
    {
        // The base is at terrain height plus lift. The box centre is raised by height/2, so the
        // wall stands on that base, and it turns by -yaw.
        float ground = WorldGen.Height(x, z) + lift;
        var m = Matrix4x4.CreateRotationY(-yaw)
              * Matrix4x4.CreateTranslation(x, ground + height * 0.5f, z);
        BeginGhost();
        uint saved = _activeSkin;
        // The skin is zeroed only for this box and restored straight after. Length is floored at
        // 1; height and thickness are not.
        _activeSkin = 0;
        Draw(_box, Matrix4x4.CreateScale(MathF.Max(1f, length), height, thick) * m, color);
        _activeSkin = saved;
        EndGhost();
    }

    public void DrawPropGhost(PropDef prop)
    {
        // While _ghosting is set, code that checks it, such as DrawPortalPad, can leave out
        // animated extras.
        BeginGhost();
        DrawProp(prop);
        EndGhost();
    }

    public void DrawBuildingGhost(BuildingDef building)
    {
        BeginGhost();
        DrawBuilding(building);
        EndGhost();
    }

    /// <summary>
    /// Switches to standard alpha blending, src·a + dst·(1-a), at alpha 0.78. It also sets the flag
    /// and the uniform that later draws read.
    /// </summary>
    private void BeginGhost()
    {
        _ghosting = true;
        _worldAlpha = 0.78f;
        _glContext.Enable(EnableCap.Blend);
        _glContext.BlendFunc(BlendingFactor.SrcAlpha, BlendingFactor.OneMinusSrcAlpha);
        _glContext.Uniform1(_uAlpha, 0.78f);
    }

    private void EndGhost()
    {
        _ghosting = false;
        _worldAlpha = 1f;
        _glContext.Uniform1(_uAlpha, 1f);
        // Blending is switched off here, not restored to whatever it was before BeginGhost.
        _glContext.Disable(EnableCap.Blend);
    }

    /// <summary>
    /// The result equals 0.5625·tint + 0.6875·GhostWash, i.e. a 55% blend toward the wash then
    /// brightened by 1.25.
    /// </summary>
    private Vector3 GhostTint(Vector3 tint) => Vector3.Lerp(tint, GhostWash, 0.55f) * 1.25f;
    public void DrawGatherGhost(GatherDef node)
    {
        BeginGhost();
        // _objSolid is swapped for the wash colour only during DrawGather. finally restores it
        // even if drawing throws.
        var saved = _objSolid;
        _objSolid = GhostWash;
        try   { DrawGather(node, spark: false); }
        finally { _objSolid = saved; }
        EndGhost();
    }

    public void DrawGather(GatherDef node, bool spark)
    {
        // node.Y is an offset above the terrain height sampled at the node's X/Z.
        float ground = WorldGen.Height(node.X, node.Z) + node.Y;
        var world = Matrix4x4.CreateRotationY(node.Yaw) * Matrix4x4.CreateTranslation(node.X, ground, node.Z);
        DrawGatherModel(node.Kind, world);
        if (!spark) return;
        // The three sparks are in world space, so they ignore node.Yaw. Each one circles at radius
        // 0.18 and rises from 0.20 to 1.05 over 1/0.45 ≈ 2.2 Time units, offset by a third of a
        // cycle from the others.
        for (int i = 0; i < 3; i++)
        {
            float cycle = (Time * 0.45f + i * 0.33f) % 1f;
            float ang = i * 2.1f + Time * 1.4f;
            float rise = 0.20f + cycle * 0.85f;
            Draw(_box, Matrix4x4.CreateScale(0.05f)
                * Matrix4x4.CreateTranslation(node.X + MathF.Cos(ang) * 0.18f, ground + rise, node.Z + MathF.Sin(ang) * 0.18f),
                new Vector3(1f, 0.92f, 0.40f));
        }
    }

    private void DrawPortalPad(Matrix4x4 world)
    {
        Vector3 stone = new(0.46f, 0.44f, 0.40f);
        Vector3 dark  = new(0.18f, 0.16f, 0.20f);
        Draw(_disc, Matrix4x4.CreateScale(2.7f, 1f, 2.7f) * Matrix4x4.CreateTranslation(0f, 0.02f, 0f) * world, stone);
        // The inner dark disc sits 0.02 above the outer one so it draws over it instead of
        // competing with it at the same depth.
        Draw(_disc, Matrix4x4.CreateScale(1.85f, 1f, 1.85f) * Matrix4x4.CreateTranslation(0f, 0.04f, 0f) * world, dark);
        // Twelve blocks sit on a 1.2 circle, 30° apart, each turned by -angle to follow the ring.
        for (int seg = 0; seg < 12; seg++)
        {
            float angle = seg / 12f * MathF.PI * 2f;
            Draw(_box, Matrix4x4.CreateScale(0.26f, 0.14f, 0.22f) * Matrix4x4.CreateRotationY(-angle)
                * Matrix4x4.CreateTranslation(MathF.Cos(angle) * 1.2f, 0.08f, MathF.Sin(angle) * 1.2f) * world,
                stone * 1.12f);
        }
        // A ghosted pad keeps only the static stone base.
        if (_ghosting) return;

        // Glow strength oscillates between 0.45 and 0.73, with a period of 2π/2.4 ≈ 2.6 Time
        // units.
        float breathe = 0.45f + 0.28f * (0.5f + 0.5f * MathF.Sin(Time * 2.4f));
        Glow(() =>
        {
            Draw(_box, Matrix4x4.CreateScale(0.85f, 1.70f, 0.85f) * Matrix4x4.CreateTranslation(0f, 0.9f, 0f) * world,
                 new Vector3(0.35f, 0.62f, 1.00f));
            Draw(_cone, Matrix4x4.CreateScale(0.55f, 2.20f, 0.55f) * Matrix4x4.CreateTranslation(0f, 1.15f, 0f) * world,
                 new Vector3(0.72f, 0.90f, 1.00f));
        }, breathe, additive: false);

        // Five motes are staggered by a fifth of a cycle. Each one orbits at radius 0.32 and rises
        // from 0.25 to 2.05 in the pad's frame. ang and rise are declared inside the loop, so each
        // lambda captures its own values.
        for (int i = 0; i < 5; i++)
        {
            float cycle = (Time * 0.4f + i * 0.2f) % 1f;
            float ang = i * 1.25f + Time * 0.8f;
            float rise = 0.25f + cycle * 1.8f;
            Glow(() => Draw(_orb, Matrix4x4.CreateScale(0.08f) * Matrix4x4.CreateTranslation(
                    MathF.Cos(ang) * 0.32f, rise, MathF.Sin(ang) * 0.32f) * world,
                new Vector3(0.80f, 0.92f, 1.00f)), 0.85f, additive: false);
        }
    }
}
