using System;
using System.Numerics;
using Silk.NET.OpenGL;

namespace Quaririx.Client;

/// <summary>
/// Enemy bodies built from boxes and orbs, each animated by a single sway, stride, hop or wing value.
/// </summary>
public sealed partial class Renderer : IDisposable
{
    /// <summary>
    /// A serpent glides rather than walks: three body segments sway alternately
    /// behind a raised head with two eyes.
    /// </summary>
    private void DrawSerpentBody(Matrix4x4 world, Vector3 body, Vector3 head, Vector3 boots, float sway)
    {
        // Each segment's scale is applied before its translation, so the box is sized about its
        // own centre and then placed. The sway offset flips sign from segment to segment, so sway
        // 1 puts the rear and front segments 0.08 to one side and the middle 0.08 to the other.
        Draw(_box, Matrix4x4.CreateScale(0.36f, 0.34f, 0.5f) * Matrix4x4.CreateTranslation(sway * 0.08f, 0.26f, -0.5f) * world, body);
        Draw(_box, Matrix4x4.CreateScale(0.34f, 0.32f, 0.5f) * Matrix4x4.CreateTranslation(-sway * 0.08f, 0.28f, 0f) * world, body * 0.95f);
        Draw(_box, Matrix4x4.CreateScale(0.32f, 0.3f, 0.5f) * Matrix4x4.CreateTranslation(sway * 0.08f, 0.32f, 0.5f) * world, body);
        // The head never takes the sway offset, so only the body behind it snakes while the head
        // stays on the centre line.
        Draw(_box, Matrix4x4.CreateScale(0.3f, 0.3f, 0.34f) * Matrix4x4.CreateTranslation(0f, 0.44f, 0.9f) * world, head);
        // The eye colour is the head tint times 1.4 with no clamp, so any head channel above about
        // 0.71 goes past 1.
        Draw(_box, Matrix4x4.CreateScale(0.06f, 0.06f, 0.08f) * Matrix4x4.CreateTranslation(-0.08f, 0.5f, 1.06f) * world, head * 1.4f);
        Draw(_box, Matrix4x4.CreateScale(0.06f, 0.06f, 0.08f) * Matrix4x4.CreateTranslation(0.08f, 0.5f, 1.06f) * world, head * 1.4f);
    }

    /// <summary>A crab is wide and squat, with eyestalks, two pincers and three legs per side.</summary>
    private void DrawCrabBody(Matrix4x4 world, Vector3 body, Vector3 head, Vector3 boots, float stride)
    {
        Draw(_box, Matrix4x4.CreateScale(0.74f, 0.34f, 0.56f) * Matrix4x4.CreateTranslation(0f, 0.4f, 0f) * world, body);
        Draw(_box, Matrix4x4.CreateScale(0.5f, 0.26f, 0.34f) * Matrix4x4.CreateTranslation(0f, 0.44f, 0.42f) * world, body * 0.85f);
        // The two eyestalks differ in height on purpose (0.18 against 0.14 tall, eyes at 0.74
        // against 0.7), so the face reads lopsided; keep the stalk and eye heights paired if
        // either changes.
        Draw(_box, Matrix4x4.CreateScale(0.05f, 0.18f, 0.05f) * Matrix4x4.CreateTranslation(-0.12f, 0.64f, 0.5f) * world, head);
        Draw(_box, Matrix4x4.CreateScale(0.05f, 0.14f, 0.05f) * Matrix4x4.CreateTranslation(0.12f, 0.62f, 0.5f) * world, head);
        Draw(_box, Matrix4x4.CreateScale(0.09f, 0.09f, 0.09f) * Matrix4x4.CreateTranslation(-0.12f, 0.74f, 0.5f) * world, head * 1.3f);
        Draw(_box, Matrix4x4.CreateScale(0.09f, 0.09f, 0.09f) * Matrix4x4.CreateTranslation(0.12f, 0.7f, 0.5f) * world, head * 1.3f);
        // two big pincers
        Draw(_box, Matrix4x4.CreateScale(0.26f, 0.13f, 0.32f) * Matrix4x4.CreateTranslation(-0.46f, 0.34f, 0.4f) * world, head);
        Draw(_box, Matrix4x4.CreateScale(0.26f, 0.13f, 0.32f) * Matrix4x4.CreateTranslation(0.46f, 0.34f, 0.4f) * world, head);
        for (int i = 0; i < 3; i++)
        {
            // The legs sit at z 0.2, -0.08 and -0.36, front to back.
            float z = 0.2f - i * 0.28f;
            // Neighbouring legs on one side swing in opposite phase, and each right leg takes the
            // negative of its left partner, so the gait alternates both along the body and across
            // it.
            float s = i % 2 == 0 ? stride : -stride;
            DrawLimb(world, -0.36f, 0.34f, z, 0.06f, 0.28f, 0.06f, s, boots);
            DrawLimb(world, 0.36f, 0.34f, z, 0.06f, 0.28f, 0.06f, -s, boots);
        }
    }

    /// <summary>A toad keeps its legs under or behind it and hops on a bounce clock.</summary>
    private void DrawToadBody(Matrix4x4 world, Vector3 body, Vector3 head, Vector3 boots, float hop)
    {
        // The hop both stretches the body (scale Y plus hop times 0.2) and lifts it (plus hop
        // times 0.25). The head and eyes take the same 0.25 lift, so at hop 1 everything rides
        // 0.25 higher together.
        Draw(_box, Matrix4x4.CreateScale(0.64f, 0.34f + hop * 0.2f, 0.7f) * Matrix4x4.CreateTranslation(0f, 0.28f + hop * 0.25f, 0f) * world, body);
        Draw(_box, Matrix4x4.CreateScale(0.48f, 0.28f, 0.44f) * Matrix4x4.CreateTranslation(0f, 0.34f + hop * 0.25f, 0.36f) * world, head);
        Draw(_box, Matrix4x4.CreateScale(0.11f, 0.09f, 0.09f) * Matrix4x4.CreateTranslation(-0.14f, 0.44f + hop * 0.25f, 0.5f) * world, head * 1.6f);
        Draw(_box, Matrix4x4.CreateScale(0.11f, 0.09f, 0.09f) * Matrix4x4.CreateTranslation(0.14f, 0.44f + hop * 0.25f, 0.5f) * world, head * 1.6f);
        // The legs stay planted while the body lifts. Front legs rest at -0.5 and hind legs at
        // 0.5, and hop spreads each pair by pushing the left and right angles apart in opposite
        // directions. At hop 0 the legs are symmetric.
        DrawLimb(world, -0.42f, 0.2f, 0.34f, 0.09f, 0.24f, 0.09f, -0.5f + hop, boots);
        DrawLimb(world, 0.42f, 0.2f, 0.34f, 0.09f, 0.24f, 0.09f, -0.5f - hop, boots);
        DrawLimb(world, -0.22f, 0.18f, -0.4f, 0.09f, 0.2f, 0.09f, 0.5f - hop, boots);
        DrawLimb(world, 0.22f, 0.18f, -0.4f, 0.09f, 0.2f, 0.09f, 0.5f + hop, boots);
    }

    /// <summary>A turtle tucks its small legs under a rounded shell that the head pokes out of.</summary>
    private void DrawTurtleBody(Matrix4x4 world, Vector3 body, Vector3 head, Vector3 boots, float stride)
    {
        Draw(_box, Matrix4x4.CreateScale(0.72f, 0.22f, 0.84f) * Matrix4x4.CreateTranslation(0f, 0.3f, 0f) * world, body);
        Draw(_box, Matrix4x4.CreateScale(0.64f, 0.16f, 0.74f) * Matrix4x4.CreateTranslation(0f, 0.44f, 0f) * world, body * 0.68f);
        Draw(_box, Matrix4x4.CreateScale(0.2f, 0.18f, 0.24f) * Matrix4x4.CreateTranslation(0f, 0.34f, 0.5f) * world, head);
        // The turtle's legs move in a trot: front-left and back-right share the stride, and the
        // other diagonal takes minus the stride.
        DrawLimb(world, -0.3f, 0.2f, 0.34f, 0.08f, 0.2f, 0.08f, stride, boots);
        DrawLimb(world, 0.3f, 0.2f, 0.34f, 0.08f, 0.2f, 0.08f, -stride, boots);
        DrawLimb(world, -0.3f, 0.2f, -0.34f, 0.08f, 0.2f, 0.08f, -stride, boots);
        DrawLimb(world, 0.3f, 0.2f, -0.34f, 0.08f, 0.2f, 0.08f, stride, boots);
    }

    /// <summary>A bird rides high on two legs, its wings beat and its beak is what sells the shape.</summary>
    private void DrawBirdBody(Matrix4x4 world, Vector3 body, Vector3 head, Vector3 boots, float wing)
    {
        Draw(_box, Matrix4x4.CreateScale(0.4f, 0.6f, 0.42f) * Matrix4x4.CreateTranslation(0f, 0.72f, 0f) * world, body);
        Draw(_box, Matrix4x4.CreateScale(0.3f, 0.3f, 0.34f) * Matrix4x4.CreateTranslation(0f, 1.12f, 0.06f) * world, head);
        Draw(_box, Matrix4x4.CreateScale(0.1f, 0.1f, 0.2f) * Matrix4x4.CreateTranslation(0f, 1.12f, 0.24f) * world, head * 0.8f);
        // The wings reuse the limb routine with a wide, flat box, scaled 0.5 by 0.06 by 0.62. They
        // take the body tint and half the wing value, mirrored per side so both beat up together.
        DrawLimb(world, -0.46f, 0.96f, 0f, 0.5f, 0.06f, 0.62f, wing * 0.5f, body);
        DrawLimb(world, 0.46f, 0.96f, 0f, 0.5f, 0.06f, 0.62f, -wing * 0.5f, body);
        // The legs are given a zero swing, so the bird stands still while only its wings move.
        DrawLimb(world, -0.12f, 0.44f, 0f, 0.08f, 0.44f, 0.08f, 0f, boots);
        DrawLimb(world, 0.12f, 0.44f, 0f, 0.08f, 0.44f, 0.08f, 0f, boots);
    }

    /// <summary>
    /// An imp is a caricature: a squat body, an oversized head with lamp eyes and horns,
    /// thin arms and legs, a tail that lashes on its own clock and a bat wing on each side
    /// that beats with the flap.
    /// </summary>
    private void DrawImpBody(Matrix4x4 world, Vector3 body, Vector3 head, Vector3 boots, float flap, float time)
    {
        // the brighter, redder horn tint
        Vector3 arm = new(
            MathF.Min(1f, head.X * 1.15f + 0.1f),
            MathF.Min(1f, head.Y * 0.9f),
            MathF.Min(1f, head.Z * 0.9f));
        // This tint is used for both membrane panels of the imp's wings.
        Vector3 arm2 = head * 0.82f;
        // Sine folds any flap phase into a ±0.75 radian beat, so flap can grow without bound.
        float beat = MathF.Sin(flap) * 0.75f;
        // squat body
        Draw(_box, Matrix4x4.CreateScale(0.34f, 0.34f, 0.3f) *
            Matrix4x4.CreateTranslation(0f, 0.62f, 0f) * world, body);
        Draw(_box, Matrix4x4.CreateScale(0.28f, 0.26f, 0.26f) *
            Matrix4x4.CreateTranslation(0f, 0.90f, 0.02f) * world, body * 0.92f);
        // cartoon head: round skull, bigger than life, lamp eyes
        Draw(_box, Matrix4x4.CreateScale(0.34f, 0.32f, 0.32f) *
            Matrix4x4.CreateTranslation(0f, 1.18f, 0.04f) * world, head);
        Draw(_box, Matrix4x4.CreateScale(0.14f, 0.12f, 0.16f) *
            Matrix4x4.CreateTranslation(0f, 1.14f, 0.24f) * world, head * 0.9f);
        // The eyes use a fixed colour instead of a head-derived tint, so they keep their glow
        // under any head colour.
        Draw(_box, Matrix4x4.CreateScale(0.07f, 0.06f, 0.05f) *
            Matrix4x4.CreateTranslation(-0.1f, 1.22f, 0.2f) * world, new Vector3(1f, 0.85f, 0.2f));
        Draw(_box, Matrix4x4.CreateScale(0.07f, 0.06f, 0.05f) *
            Matrix4x4.CreateTranslation(0.1f, 1.22f, 0.2f) * world, new Vector3(1f, 0.85f, 0.2f));
        // horns
        DrawLimb(world, -0.13f, 1.32f, 0.02f, 0.05f, 0.24f, 0.05f, -0.55f, arm);
        DrawLimb(world, 0.13f, 1.32f, 0.02f, 0.05f, 0.24f, 0.05f, -0.55f, arm);
        // upper arms
        DrawLimb(world, -0.22f, 0.86f, 0.04f, 0.06f, 0.40f, 0.06f, 0.5f, body);
        DrawLimb(world, 0.22f, 0.86f, 0.04f, 0.06f, 0.40f, 0.06f, 0.5f, body);
        // shins and feet
        DrawLimb(world, -0.12f, 0.46f, 0f, 0.08f, 0.30f, 0.08f, 0.18f, boots);
        DrawLimb(world, 0.12f, 0.46f, 0f, 0.08f, 0.30f, 0.08f, 0.18f, boots);
        // lashing tail looping up and behind
        float tail = MathF.Sin(time * 3f) * 0.25f;
        DrawLimb(world, 0f, 0.6f, -0.16f, 0.05f, 0.34f, 0.05f, 0.9f + tail, body * 0.85f);
        // one bat wing per side, an inner and an outer membrane panel beating together
        for (int side = -1; side <= 1; side += 2)
        {
            // The order of operations here is roll by the beat, then yaw back by 0.3, then place
            // at the shoulder. Both panels are given as offsets inside this frame, so they hinge
            // at the shoulder together. Multiplying by side mirrors the roll and yaw for the left
            // wing, where side is -1.
            Matrix4x4 wing = Matrix4x4.CreateRotationZ(side * beat) *
                Matrix4x4.CreateRotationY(side * -0.3f) *
                Matrix4x4.CreateTranslation(side * 0.2f, 0.98f, -0.06f) * world;
            Draw(_box, Matrix4x4.CreateScale(0.62f, 0.06f, 0.36f) *
                Matrix4x4.CreateTranslation(side * 0.34f, 0.06f, -0.16f) * wing, arm2);
            // The outer panel is placed further out along x (0.62) and lower, so it reads as the
            // wing tip beyond the inner panel.
            Draw(_box, Matrix4x4.CreateScale(0.42f, 0.05f, 0.24f) *
                Matrix4x4.CreateTranslation(side * 0.62f, -0.12f, -0.31f) * wing, arm2 * 0.9f);
        }
    }

    /// <summary>A fish swings its tail at half the swim sway.</summary>
    private void DrawFishBody(Matrix4x4 world, Vector3 body, Vector3 head, Vector3 boots, float sway)
    {
        Draw(_box, Matrix4x4.CreateScale(0.44f, 0.46f, 0.72f) * Matrix4x4.CreateTranslation(0f, 0.5f, 0f) * world, body);
        Draw(_box, Matrix4x4.CreateScale(0.36f, 0.4f, 0.36f) * Matrix4x4.CreateTranslation(0f, 0.5f, 0.5f) * world, head);
        Draw(_box, Matrix4x4.CreateScale(0.3f, 0.3f, 0.16f) * Matrix4x4.CreateTranslation(0f, 0.5f, 0.7f) * world, head * 0.9f);
        Draw(_box, Matrix4x4.CreateScale(0.07f, 0.07f, 0.07f) * Matrix4x4.CreateTranslation(-0.16f, 0.58f, 0.74f) * world, new Vector3(0.9f, 0.9f, 0.94f));
        Draw(_box, Matrix4x4.CreateScale(0.07f, 0.07f, 0.07f) * Matrix4x4.CreateTranslation(0.16f, 0.58f, 0.74f) * world, new Vector3(0.9f, 0.9f, 0.94f));
        // tail, dorsal fin and a fin on each side
        float f = sway * 0.5f;
        Draw(_box, Matrix4x4.CreateScale(0.1f, 0.4f, 0.26f) * Matrix4x4.CreateRotationY(f) * Matrix4x4.CreateTranslation(0f, 0.5f, -0.5f) * world, body * 0.85f);
        Draw(_box, Matrix4x4.CreateScale(0.06f, 0.22f, 0.3f) * Matrix4x4.CreateTranslation(0f, 0.74f, 0.05f) * world, body * 0.7f);
        Draw(_box, Matrix4x4.CreateScale(0.28f, 0.05f, 0.16f) * Matrix4x4.CreateRotationZ(0.3f) * Matrix4x4.CreateTranslation(-0.28f, 0.46f, 0.28f) * world, body * 0.8f);
        Draw(_box, Matrix4x4.CreateScale(0.28f, 0.05f, 0.16f) * Matrix4x4.CreateRotationZ(-0.3f) * Matrix4x4.CreateTranslation(0.28f, 0.46f, 0.28f) * world, body * 0.8f);
    }

    /// <summary>An eel undulates the whole length of its body, so each segment sits on a sine phased along it.</summary>
    private void DrawEelBody(Matrix4x4 world, Vector3 body, Vector3 head, Vector3 boots, float wave)
    {
        for (int i = 0; i < 5; i++)
        {
            // Dividing by 4 maps i = 0..4 onto t from 0 to 1. It has to stay in step with the loop
            // count of 5.
            float t = i / 4f;                  // 0 at the head, 1 at the tail
            float z = 0.6f - i * 0.4f;
            // The side offset grows toward the tail, by a factor of 0.4 at the head up to 1.4 at
            // the tail. The 0.9 phase step per segment sends the wave down the body. At the tail
            // the swing reaches ±0.224.
            float s = MathF.Sin(wave + i * 0.9f) * 0.16f * (0.4f + t);
            // Segments taper from 0.34 at the head to 0.18 at the tail.
            float size = 0.34f - t * 0.16f;
            Vector3 tint = i == 0 ? head : body * (1f - t * 0.25f);
            // A separate cosine at 0.7 times the wave rate gives a small ±0.04 vertical bob, out
            // of step with the side wave.
            Draw(_box, Matrix4x4.CreateScale(size, size, 0.44f) * Matrix4x4.CreateTranslation(s, 0.34f + MathF.Cos(wave * 0.7f + i) * 0.04f, z) * world, tint);
            // The dorsal ridge follows the segment's side offset but keeps a fixed height, so it
            // does not bob.
            Draw(_box, Matrix4x4.CreateScale(0.05f, 0.12f, 0.3f) * Matrix4x4.CreateTranslation(s, 0.52f, z) * world, body * 0.7f);
        }
        // a broad head and two small eyes poke in front
        Draw(_box, Matrix4x4.CreateScale(0.3f, 0.26f, 0.4f) * Matrix4x4.CreateTranslation(0f, 0.36f, 0.9f) * world, head);
        Draw(_box, Matrix4x4.CreateScale(0.26f, 0.1f, 0.2f) * Matrix4x4.CreateTranslation(0f, 0.28f, 1.06f) * world, head * 0.6f);
        Draw(_box, Matrix4x4.CreateScale(0.06f, 0.06f, 0.06f) * Matrix4x4.CreateTranslation(-0.11f, 0.46f, 1f) * world, new Vector3(0.92f, 0.92f, 0.8f));
        Draw(_box, Matrix4x4.CreateScale(0.06f, 0.06f, 0.06f) * Matrix4x4.CreateTranslation(0.11f, 0.46f, 1f) * world, new Vector3(0.92f, 0.92f, 0.8f));
    }

    /// <summary>A shark is a torpedo: a long body, a tapered snout, a dorsal fin and a swinging tail.</summary>
    private void DrawSharkBody(Matrix4x4 world, Vector3 body, Vector3 head, Vector3 boots, float sway)
    {
        Draw(_box, Matrix4x4.CreateScale(0.5f, 0.5f, 1.04f) * Matrix4x4.CreateTranslation(0f, 0.5f, 0f) * world, body);
        Draw(_box, Matrix4x4.CreateScale(0.42f, 0.44f, 0.5f) * Matrix4x4.CreateTranslation(0f, 0.5f, 0.66f) * world, head);
        Draw(_box, Matrix4x4.CreateScale(0.3f, 0.3f, 0.36f) * Matrix4x4.CreateTranslation(0f, 0.48f, 0.9f) * world, head * 0.92f);
        Draw(_box, Matrix4x4.CreateScale(0.3f, 0.14f, 0.16f) * Matrix4x4.CreateTranslation(0f, 0.32f, 0.94f) * world, new Vector3(0.2f, 0.16f, 0.16f));
        Draw(_box, Matrix4x4.CreateScale(0.08f, 0.08f, 0.08f) * Matrix4x4.CreateTranslation(-0.16f, 0.6f, 0.8f) * world, new Vector3(0.1f, 0.1f, 0.1f));
        Draw(_box, Matrix4x4.CreateScale(0.08f, 0.08f, 0.08f) * Matrix4x4.CreateTranslation(0.16f, 0.6f, 0.8f) * world, new Vector3(0.1f, 0.1f, 0.1f));
        // dorsal fin
        Draw(_box, Matrix4x4.CreateScale(0.05f, 0.5f, 0.4f) * Matrix4x4.CreateRotationX(-0.25f) * Matrix4x4.CreateTranslation(0f, 0.85f, -0.05f) * world, body * 0.72f);
        // two-piece tail, both pieces swinging together with the sway
        float tail = sway * 0.4f;
        Draw(_box, Matrix4x4.CreateScale(0.06f, 0.42f, 0.4f) * Matrix4x4.CreateRotationY(tail) * Matrix4x4.CreateTranslation(0f, 0.5f, -0.8f) * world, body * 0.85f);
        Draw(_box, Matrix4x4.CreateScale(0.06f, 0.5f, 0.24f) * Matrix4x4.CreateRotationY(tail) * Matrix4x4.CreateTranslation(0f, 0.5f, -1f) * world, body * 0.8f);
        // gill lines and the flat pectoral fins
        for (int i = 0; i < 3; i++)
        {
            // The gill lines sit at x -0.25, 0 and 0.25.
            Draw(_box, Matrix4x4.CreateScale(0.02f, 0.24f, 0.05f) * Matrix4x4.CreateTranslation(-0.25f + i * 0.25f, 0.48f, 0.42f) * world, new Vector3(0.25f, 0.28f, 0.3f));
        }
        Draw(_box, Matrix4x4.CreateScale(0.5f, 0.06f, 0.24f) * Matrix4x4.CreateRotationZ(0.36f) * Matrix4x4.CreateTranslation(-0.5f, 0.4f, 0.32f) * world, body * 0.75f);
        Draw(_box, Matrix4x4.CreateScale(0.5f, 0.06f, 0.24f) * Matrix4x4.CreateRotationZ(-0.36f) * Matrix4x4.CreateTranslation(0.5f, 0.4f, 0.32f) * world, body * 0.75f);
    }

    /// <summary>A dragon stands on four clawed legs under a long neck, and its wings beat on the wing clock.</summary>
    private void DrawDragonBody(Matrix4x4 world, Vector3 body, Vector3 head, Vector3 boots, float wing)
    {
        // hunched body, four clawed legs, a long neck into the horned snout and a tail, then the wings
        Draw(_box, Matrix4x4.CreateScale(0.66f, 0.56f, 1f) * Matrix4x4.CreateTranslation(0f, 0.62f, 0f) * world, body);
        Draw(_box, Matrix4x4.CreateScale(0.5f, 0.44f, 0.5f) * Matrix4x4.CreateTranslation(0f, 0.58f, -0.6f) * world, body * 0.9f);
        DrawLimb(world, -0.32f, 0.36f, 0.4f, 0.14f, 0.4f, 0.14f, 0.2f, boots);
        DrawLimb(world, 0.32f, 0.36f, 0.4f, 0.14f, 0.4f, 0.14f, -0.2f, boots);
        DrawLimb(world, -0.34f, 0.36f, -0.5f, 0.15f, 0.4f, 0.15f, -0.2f, boots);
        DrawLimb(world, 0.34f, 0.36f, -0.5f, 0.15f, 0.4f, 0.15f, 0.2f, boots);
        // The neck box is tilted 0.9 radians about X around its own centre at the shoulder. The
        // head is placed directly in world space, not through this pose, so moving the neck will
        // not carry the head along.
        Matrix4x4 pose = Matrix4x4.CreateRotationX(0.9f) * Matrix4x4.CreateTranslation(0f, 0.9f, 0.7f) * world;
        Draw(_box, Matrix4x4.CreateScale(0.34f, 0.8f, 0.34f) * pose, body * 0.95f);
        Draw(_box, Matrix4x4.CreateScale(0.36f, 0.34f, 0.5f) * Matrix4x4.CreateTranslation(0f, 1.36f, 1.28f) * world, head);
        Draw(_box, Matrix4x4.CreateScale(0.24f, 0.2f, 0.24f) * Matrix4x4.CreateTranslation(0f, 1.28f, 1.62f) * world, head * 0.86f);
        Draw(_box, Matrix4x4.CreateScale(0.08f, 0.08f, 0.08f) * Matrix4x4.CreateTranslation(-0.14f, 1.42f, 1.48f) * world, new Vector3(0.9f, 0.7f, 0.2f));
        Draw(_box, Matrix4x4.CreateScale(0.08f, 0.08f, 0.08f) * Matrix4x4.CreateTranslation(0.14f, 1.42f, 1.48f) * world, new Vector3(0.9f, 0.7f, 0.2f));
        DrawLimb(world, -0.16f, 1.5f, 1.16f, 0.06f, 0.34f, 0.06f, -0.5f, head * 0.7f);
        DrawLimb(world, 0.16f, 1.5f, 1.16f, 0.06f, 0.34f, 0.06f, 0.5f, head * 0.7f);
        Draw(_box, Matrix4x4.CreateScale(0.2f, 0.2f, 0.7f) * Matrix4x4.CreateRotationX(-0.3f) * Matrix4x4.CreateTranslation(0f, 0.5f, -1.15f) * world, body * 0.9f);
        Draw(_box, Matrix4x4.CreateScale(0.24f, 0.24f, 0.14f) * Matrix4x4.CreateTranslation(0f, 0.32f, -1.6f) * world, head * 0.8f);
        // The dragon's wing beat swings ±0.5 around level.
        float beat = MathF.Sin(wing) * 0.5f;
        DrawWing(world, -1f, beat, body * 0.85f);
        DrawWing(world, 1f, beat, body * 0.85f);
    }

    /// <summary>One wing: a darker leading bone and a membrane, both tilting with the beat.</summary>
    private void DrawWing(Matrix4x4 world, float side, float beat, Vector3 tint)
    {
        // The beat is multiplied by side, so the same beat raises both wings mirror-wise. The bone
        // is yawed 0.35 about the wing root. The membrane is shifted out before that same yaw, so
        // it turns with the bone.
        Matrix4x4 wing = Matrix4x4.CreateRotationZ(beat * side) * Matrix4x4.CreateTranslation(side * 0.5f, 1f, -0.1f) * world;
        Draw(_box, Matrix4x4.CreateScale(1.5f, 0.07f, 0.5f) * Matrix4x4.CreateRotationY(side * 0.35f) * wing, tint * 0.7f);
        Draw(_box, Matrix4x4.CreateScale(1.1f, 0.05f, 0.85f) * Matrix4x4.CreateTranslation(side * 0.5f, 0.04f, -0.3f) * Matrix4x4.CreateRotationY(side * 0.35f) * wing, tint);
    }

    /// <summary>A gargoyle is a hunched winged demon with horns and clawed feet.</summary>
    private void DrawGargoyleBody(Matrix4x4 world, Vector3 body, Vector3 head, Vector3 boots, float wing)
    {
        Draw(_box, Matrix4x4.CreateScale(0.6f, 0.64f, 0.44f) * Matrix4x4.CreateTranslation(0f, 0.9f, 0.02f) * world, body);
        Draw(_box, Matrix4x4.CreateScale(0.44f, 0.5f, 0.4f) * Matrix4x4.CreateTranslation(0f, 0.56f, -0.06f) * world, body * 0.85f);
        DrawLimb(world, -0.18f, 0.5f, 0.28f, 0.12f, 0.5f, 0.12f, 0.15f, boots);
        DrawLimb(world, 0.18f, 0.5f, 0.28f, 0.12f, 0.5f, 0.12f, -0.15f, boots);
        Draw(_box, Matrix4x4.CreateScale(0.2f, 0.1f, 0.3f) * Matrix4x4.CreateTranslation(-0.3f, 0.05f, 0.2f) * world, boots);
        Draw(_box, Matrix4x4.CreateScale(0.2f, 0.1f, 0.3f) * Matrix4x4.CreateTranslation(0.3f, 0.05f, 0.2f) * world, boots);
        Draw(_box, Matrix4x4.CreateScale(0.36f, 0.34f, 0.4f) * Matrix4x4.CreateTranslation(0f, 1.36f, 0.16f) * world, head);
        Draw(_box, Matrix4x4.CreateScale(0.3f, 0.2f, 0.3f) * Matrix4x4.CreateTranslation(0f, 1.28f, 0.4f) * world, head * 0.85f);
        DrawLimb(world, -0.12f, 1.5f, 0.1f, 0.05f, 0.28f, 0.05f, -0.6f, head * 0.7f);
        DrawLimb(world, 0.12f, 1.5f, 0.1f, 0.05f, 0.28f, 0.05f, 0.6f, head * 0.7f);
        DrawLimb(world, -0.4f, 0.94f, 0.2f, 0.1f, 0.7f, 0.1f, 0.3f, body * 0.8f);
        DrawLimb(world, 0.4f, 0.94f, 0.2f, 0.1f, 0.7f, 0.1f, -0.3f, body * 0.8f);
        // The gargoyle's beat is offset by 0.25, so its wings swing from -0.1 to 0.6 and sit
        // raised on average.
        float beat = 0.25f + MathF.Sin(wing) * 0.35f;
        DrawWing(world, -1f, beat, body * 0.7f);
        DrawWing(world, 1f, beat, body * 0.7f);
    }

    /// <summary>A floating orb with a star of eye stalks that bob in turn; a dead one sinks low.</summary>
    private void DrawBeholderBody(Matrix4x4 world, Vector3 body, Vector3 head, Vector3 boots, float time, bool dead)
    {
        // A dead orb keeps the same parts and sinks the whole rig by one shared height.
        float height = dead ? 0.36f : 0.9f;
        Draw(_orb, Matrix4x4.CreateScale(0.72f) * Matrix4x4.CreateTranslation(0f, height, 0f) * world, body);
        // one big eye in the front with its iris and dark pupil
        Draw(_box, Matrix4x4.CreateScale(0.5f, 0.5f, 0.16f) * Matrix4x4.CreateTranslation(0f, height + 0.05f, 0.6f) * world, new Vector3(0.94f, 0.92f, 0.86f));
        Draw(_box, Matrix4x4.CreateScale(0.26f, 0.26f, 0.1f) * Matrix4x4.CreateTranslation(0f, height + 0.05f, 0.68f) * world, head);
        Draw(_box, Matrix4x4.CreateScale(0.12f, 0.12f, 0.08f) * Matrix4x4.CreateTranslation(0f, height + 0.05f, 0.72f) * world, new Vector3(0.02f, 0.02f, 0.04f));
        // the toothed mouth underneath
        Draw(_box, Matrix4x4.CreateScale(0.44f, 0.2f, 0.2f) * Matrix4x4.CreateTranslation(0f, height - 0.42f, 0.5f) * world, new Vector3(0.24f, 0.14f, 0.16f));
        for (int i = 0; i < 5; i++)
        {
            float x = -0.16f + i * 0.08f;
            Draw(_box, Matrix4x4.CreateScale(0.04f, 0.09f, 0.04f) * Matrix4x4.CreateTranslation(x, height - 0.34f, 0.58f) * world, new Vector3(0.92f, 0.9f, 0.82f));
        }
        // a star of eight eye stalks, each drifting on its own phase
        for (int i = 0; i < 8; i++)
        {
            // The eight stalks are spaced 45 degrees apart on a ring of radius 0.7.
            float a = i / 8f * MathF.PI * 2f;
            // Each stalk's phase is offset by 1.3 radians, so the stalks bob out of step with each
            // other.
            float lift = MathF.Sin(time * 2f + i * 1.3f) * 0.22f;
            float reach = MathF.Cos(a) * 0.7f;
            float across = MathF.Sin(a) * 0.7f;
            // Each stalk only rolls about Z, so the tilt direction does not follow its place on
            // the ring.
            Matrix4x4 stalk = Matrix4x4.CreateScale(0.05f, 0.42f, 0.05f) * Matrix4x4.CreateRotationZ(lift) *
                Matrix4x4.CreateTranslation(reach, height + 0.5f, across) * world;
            Draw(_box, stalk, body * 0.8f);
            Draw(_orb, Matrix4x4.CreateScale(0.11f) * Matrix4x4.CreateTranslation(reach + lift * 0.3f, height + 0.72f, across) * world, head * 1.1f);
        }
    }
}
