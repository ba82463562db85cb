/*
 * Draws what an actor holds in its offhand, swung blades, projectiles in flight and short-lived
 * ground effects, all built from a few shared meshes (_box, _orb, _disc) passed to Draw with
 * composed System.Numerics matrices. Matrices multiply left to right, so each chain reads as piece
 * scale, then local placement, then swing, then the world or aim frame. The offhand and blade code
 * share one arm arc: height 1.42 minus cos(swing)·0.5, depth −sin(swing)·0.5. DrawEffect picks a
 * helper by template string, and DrawBolt does the same for projectiles. Many helpers wrap their
 * draws in a Glow callback with an opacity value.
 */
using System;
using System.Numerics;
using Silk.NET.OpenGL;
using Silk.NET.Maths;
using Quaririx.Shared;

namespace Quaririx.Client;

public sealed partial class Renderer
{
    // Draws the offhand the actor carries — its model bound to the offhand
    // socket when there is one, else the shapes for its kind, else a slab.
    private void DrawOffhand(Matrix4x4 world, float swing, byte off, Vector3 tint)
    {
        // A real model: bound to the animated socket when it resolves.
        if (_offModel.Length > 0)
        {
            // SocketX gives null when the socket does not resolve. The fallback then places the
            // model with WeaponOrient on the shared arm arc, shifted to x −0.84. For example,
            // swing 0 gives oy 0.92 and oz 0, and swing π/2 gives oy 1.42 and oz −0.5.
            Matrix4x4? socket = SocketX(_actorOffSocket);
            float oy = 1.42f - MathF.Cos(swing) * 0.5f;
            float oz = -MathF.Sin(swing) * 0.5f;
            Matrix4x4 offM = socket is { } sk
                ? sk * SwingAbout(new Vector3(-0.64f, 1.42f, 0f), swing) * world
                : WeaponOrient * Matrix4x4.CreateRotationX(swing)
                    * Matrix4x4.CreateTranslation(-0.84f, oy, oz) * world;
            // The procedural shapes below run only when DrawModelOr returns false. The empty
            // lambda means this call adds no fallback drawing of its own.
            if (DrawModelOr(_offModel, offM, tint, () => { }))
                return;
        }

        // The function returns only when there is neither a texture nor a kind. A texture with
        // kind 0 still reaches the textured-piece branch near the end.
        if (_offTex == 0 && off == 0)
            return; // nothing in the offhand
        float y = 1.42f - MathF.Cos(swing) * 0.5f;
        float z = -MathF.Sin(swing) * 0.5f;
        // Width and depth per kind: 11 gives 0.38 by 0.52, 10 gives 0.32 by 0.32, 7 gives 0.18 by
        // 0.18, and 6 gives 0.28 by 0.34. Any other kind gets 0.42 by 0.52. Kind 7 also gets a
        // thick slab of 0.16 instead of 0.05.
        float w = off switch { 11 => 0.38f, 10 => 0.32f, 7 => 0.18f, _ => off == 6 ? 0.28f : 0.42f };
        float d = off switch { 10 => 0.32f, 7 => 0.18f, _ => off == 6 ? 0.34f : 0.52f };
        float d2 = off == 7 ? 0.16f : 0.05f;
        float h = 0.28f;   // slab height

        // Centering at −0.8 − w/2 keeps the inner edge at x ≈ −0.8 for every width. For example, w
        // 0.42 puts the center at about −1.01.
        float cx = -0.79999995f - w * 0.5f;
        // Only the arm field is set here. The Arm*Transform helpers receive the frame by ref and
        // place each piece inside it.
        ArmFrame um;
        // The piece is posed in arm space first, then rotated by swing about X, then moved onto
        // the arm arc, and only then into the world. Swapping these factors would swing the shield
        // about the world origin instead of the arm.
        um.arm = Matrix4x4.CreateRotationX(swing)
               * Matrix4x4.CreateTranslation(cx, y, z) * world;

        // A round shield: a dark rim disc, the face, and a raised inner disc.
        if (off == 10)
        {
            // The rim is 0.06 larger and darkest (×0.5), the face uses the plain tint, and the
            // inner disc is 72% size and brightest (×1.12). Each layer passes a slightly different
            // h-based value.
            Draw(_disc, ArmDiscTransform(w + 0.06f, d + 0.06f, h - 0.04f, 0.08f, ref um), tint * 0.5f);
            Draw(_disc, ArmDiscTransform(w, d, h, 0.08f, ref um), tint);
            Draw(_disc, ArmDiscTransform(w * 0.72f, d * 0.72f, h + 0.008f, 0.08f, ref um), tint * 1.12f);
            // The painted face, when the offhand has a texture.
            if (_offTex != 0)
                PaintFront(ArmPanelTransform(w * 0.7f, d * 0.7f, h + 0.014f, 0.08f, ref um),
                           PaintAtlas.FrontOf("offhand", "buckler"), 0f, 1f);
            // A shield boss at the center front.
            Draw(_orb, ArmBoxTransform(0.16f, 0.16f, 0.12f, h + 0.03f, 0.08f, ref um), new Vector3(0.48f, 0.42f, 0.3f));
            return;
        }

        // A kite shield — three plates tapering from a full top toward the bottom.
        if (off == 11)
        {
            // The three plate heights add up to exactly d (0.56 + 0.26 + 0.18). The top plate's
            // upper edge sits at cy, and each plate is centered just under the one before. With d
            // 0.52, cy is 0.34 and the centers are about 0.194, −0.019 and −0.133, so the shield
            // spans 0.08 ± d/2.
            float t0 = d * 0.56f, h0 = d * 0.26f, h1 = d * 0.18f;
            float cy = 0.08f + d * 0.5f;
            float c0 = cy - t0 * 0.5f, c1 = cy - t0 - h0 * 0.5f, c2 = cy - t0 - h0 - h1 * 0.5f;
            // Each lower plate is narrower (74%, then 42% of w) and a little darker.
            Draw(_box, ArmBoxTransform(w, t0, d2, h, c0, ref um), tint);
            Draw(_box, ArmBoxTransform(w * 0.74f, h0, d2, h, c1, ref um), tint * 0.94f);
            Draw(_box, ArmBoxTransform(w * 0.42f, h1, d2, h, c2, ref um), tint * 0.88f);
            // The painted face, one strip per plate.
            float faceZ = h + d2 * 0.5f + 0.006f;
            // faceZ puts the paint just in front of the plate front, at h + d2/2 plus 0.006. The v
            // ranges 0–0.56, 0.56–0.82 and 0.82–1 match the plate height fractions, so the texture
            // runs on without stretching from plate to plate. Each strip is slightly narrower than
            // its plate.
            if (_offTex != 0)
            {
                var hp = PaintAtlas.FrontOf("offhand", "heater");
                PaintFront(ArmPanelTransform(w * 0.98f, t0, faceZ, c0, ref um), hp, 0f, 0.56f);
                PaintFront(ArmPanelTransform(w * 0.72f, h0, faceZ, c1, ref um), hp, 0.56f, 0.26f);
                PaintFront(ArmPanelTransform(w * 0.4f, h1, faceZ, c2, ref um), hp, 0.82f, 0.18f);
            }
            // Straps and a boss raised off the face.
            float bandZ = faceZ + 0.014f;
            // The straps sit 0.014 in front of the paint. There is a crossbar near the top at cy −
            // 0.02 and a vertical strap from cy down 0.74d (centered at cy − 0.37d). A lower
            // crossbar and the boss both sit at cy − 0.4d.
            Draw(_box, ArmBoxTransform(w + 0.04f, 0.04f, 0.02f, bandZ, cy - 0.02f, ref um), tint * 0.55f);
            Draw(_box, ArmBoxTransform(0.05f, d * 0.74f, 0.02f, bandZ, cy - d * 0.37f, ref um), tint * 0.62f);
            Draw(_box, ArmBoxTransform(w * 0.8f, 0.04f, 0.02f, bandZ, cy - d * 0.4f, ref um), tint * 0.62f);
            Draw(_orb, ArmBoxTransform(0.1f, 0.1f, 0.08f, bandZ + 0.03f, cy - d * 0.4f, ref um), new Vector3(0.48f, 0.42f, 0.3f));
            return;
        }

        // Rope-and-wood hand items.
        if (off is 1 or 2 or 4 or 8 or 9)
        {
            var rope = new Vector3(0.45f, 0.3f, 0.16f);
            var wood = new Vector3(0.28f, 0.19f, 0.11f);
            if (off == 2) // two crossed straps and a bar
            {
                // The two straps start at x ∓0.16 and tilt ±0.42 rad about Z, so they lean toward
                // each other. The pale bar at height 0.6 ties them together.
                Draw(_box, Matrix4x4.CreateScale(0.05f, 1f, 0.05f) * Matrix4x4.CreateRotationZ(0.42f)
                     * Matrix4x4.CreateTranslation(-0.16f, 0.2f, 0.3f) * um.arm, rope);
                Draw(_box, Matrix4x4.CreateScale(0.05f, 1f, 0.05f) * Matrix4x4.CreateRotationZ(-0.42f)
                     * Matrix4x4.CreateTranslation(0.16f, 0.2f, 0.3f) * um.arm, rope);
                Draw(_box, Matrix4x4.CreateScale(0.34f, 0.03f, 0.03f)
                     * Matrix4x4.CreateTranslation(0f, 0.6f, 0.3f) * um.arm, new Vector3(0.75f, 0.75f, 0.7f));
            }
            else if (off == 8) // a stick with a glowing head
            {
                // The stick is centered 0.3 up the arm, the wooden collar sits just below at
                // −0.06, and the tinted orb caps it at 0.76.
                Draw(_box, Matrix4x4.CreateScale(0.07f, 0.85f, 0.07f)
                     * Matrix4x4.CreateTranslation(0f, 0.3f, 0.12f) * um.arm, rope);
                Draw(_box, Matrix4x4.CreateScale(0.11f, 0.14f, 0.11f)
                     * Matrix4x4.CreateTranslation(0f, -0.06f, 0.12f) * um.arm, wood);
                Draw(_orb, Matrix4x4.CreateScale(0.16f) * Matrix4x4.CreateTranslation(0f, 0.76f, 0.12f) * um.arm, tint);
            }
            else
            {
                // This covers kinds 1, 4 and 9. Kind 9 is short (0.52) and thin (0.05), kind 4 is
                // 0.92 tall and 0.07 thick, and kind 1 is 0.92 tall and 0.09 thick. The pole is
                // lifted 0.45 of its height above the grip, which is 0.414 for kind 1.
                float hgt = off == 9 ? 0.52f : 0.92f;
                float thick = off == 9 ? 0.05f : off == 4 ? 0.07f : 0.09f;
                // Every part of these items is placed relative to this grip point, at (0, 0.06,
                // 0.1) in arm space, so moving the grip moves them all together.
                var grip = Matrix4x4.CreateTranslation(0f, 0.06f, 0.1f) * um.arm;
                var pm = Matrix4x4.CreateScale(thick, hgt, thick * 0.55f)
                       * Matrix4x4.CreateTranslation(0f, hgt * 0.45f, 0f) * grip;
                Draw(_box, pm, tint);
                var frame = Matrix4x4.CreateScale(0.07f, 0.26f, 0.07f) * grip;
                Draw(_box, frame, wood);
                // a darker crossbar below the grip
                var band = Matrix4x4.CreateScale(thick * 3.2f, 0.05f, 0.12f)
                         * Matrix4x4.CreateTranslation(0f, -0.14f, 0f) * grip;
                Draw(_box, band, tint * 0.6f);
                Draw(_orb, Matrix4x4.CreateScale(0.11f) * Matrix4x4.CreateTranslation(0f, -0.16f, 0f) * grip, new Vector3(0.5f, 0.42f, 0.28f));
                // The top block is set at 92% of the pole height, so it follows the shorter or
                // taller pole.
                if (off == 4) // a block at the top
                    Draw(_box, Matrix4x4.CreateScale(0.2f, 0.22f, 0.18f)
                         * Matrix4x4.CreateTranslation(0f, hgt * 0.92f, 0f) * grip, tint);
            }
            return;
        }
        if (off == 12)
        {
            // Kind 12 uses fixed colors and ignores tint. All seven parts are placed in the verde
            // frame, offset (0, 0.14, 0.16) from the arm.
            var verde = Matrix4x4.CreateTranslation(0f, 0.14f, 0.16f) * um.arm;
            Draw(_box, Matrix4x4.CreateScale(0.09f, 0.9f, 0.09f) * verde, new Vector3(0.34f, 0.22f, 0.13f));
            Draw(_box, Matrix4x4.CreateScale(0.32f, 0.06f, 0.08f)
                 * Matrix4x4.CreateTranslation(0f, 0.28f, 0f) * verde, new Vector3(0.42f, 0.28f, 0.15f));
            Draw(_box, Matrix4x4.CreateScale(0.2f, 0.18f, 0.16f)
                 * Matrix4x4.CreateTranslation(0f, 0.34f, 0.02f) * verde, new Vector3(0.55f, 0.4f, 0.24f));
            Draw(_box, Matrix4x4.CreateScale(0.16f, 0.04f, 0.02f)
                 * Matrix4x4.CreateTranslation(0f, 0.38f, 0.09f) * verde, new Vector3(0.62f, 0.24f, 0.2f));
            Draw(_orb, Matrix4x4.CreateScale(0.09f)
                 * Matrix4x4.CreateTranslation(0f, 0.48f, 0f) * verde, new Vector3(0.55f, 0.85f, 0.95f));
            Draw(_box, Matrix4x4.CreateScale(0.1f, 0.24f, 0.03f)
                 * Matrix4x4.CreateTranslation(-0.16f, 0.18f, 0f) * verde, new Vector3(0.5f, 0.36f, 0.2f));
            Draw(_box, Matrix4x4.CreateScale(0.1f, 0.24f, 0.03f)
                 * Matrix4x4.CreateTranslation(0.16f, 0.18f, 0f) * verde, new Vector3(0.5f, 0.36f, 0.2f));
            return;
        }
        // Kind 13 also uses fixed colors. It is a steel body with a cap orb, a thin top stem, two
        // rods crossed at ±0.5 rad, a flat red band and a green orb hanging at −0.2.
        if (off == 13)
        {
            var pot = Matrix4x4.CreateTranslation(0f, 0.2f, 0.16f) * um.arm;
            var steel = new Vector3(0.62f, 0.56f, 0.44f);
            Draw(_box, Matrix4x4.CreateScale(0.012f, 0.16f, 0.012f)
                 * Matrix4x4.CreateTranslation(0f, 0.24f, 0f) * pot, new Vector3(0.3f, 0.22f, 0.14f));
            Draw(_box, Matrix4x4.CreateScale(0.16f, 0.26f, 0.11f) * pot, steel);
            Draw(_orb, Matrix4x4.CreateScale(0.14f) * Matrix4x4.CreateTranslation(0f, 0.18f, 0f) * pot,
                 new Vector3(0.78f, 0.72f, 0.6f));
            Draw(_box, Matrix4x4.CreateScale(0.3f, 0.028f, 0.028f) * Matrix4x4.CreateRotationZ(0.5f)
                 * Matrix4x4.CreateTranslation(0f, 0.02f, 0.02f) * pot, new Vector3(0.34f, 0.24f, 0.15f));
            Draw(_box, Matrix4x4.CreateScale(0.3f, 0.028f, 0.028f) * Matrix4x4.CreateRotationZ(-0.5f)
                 * Matrix4x4.CreateTranslation(0f, 0.02f, 0.02f) * pot, new Vector3(0.34f, 0.24f, 0.15f));
            Draw(_box, Matrix4x4.CreateScale(0.18f, 0.03f, 0.12f)
                 * Matrix4x4.CreateTranslation(0f, -0.02f, 0f) * pot, new Vector3(0.62f, 0.24f, 0.2f));
            Draw(_orb, Matrix4x4.CreateScale(0.1f)
                 * Matrix4x4.CreateTranslation(0f, -0.2f, 0f) * pot, new Vector3(0.45f, 0.7f, 0.3f));
            return;
        }

        // This is reached by kind 0 with a texture and by any other unhandled kind that has one.
        // Kinds 5 and 6 with a texture land here too. The piece has a fixed 0.42 × 0.5 size
        // whatever the kind's w and d.
        if (_offTex != 0)
        {
            // A textured offhand draws as its textured piece.
            DrawPiece(ArmBoxTransform(0.42f, 0.5f, 0.05f, h, 0.08f, ref um),
                      tint, _offTex, _offFamily);
            return;
        }
        // Kind 5 gets straps and a boss on its slab; anything else is the plain slab.
        if (off == 5)
        {
            // Kind 5's straps and boss sit 0.03 in front of the slab face. With d2 0.05 that puts
            // z0 at h + 0.055, about 0.335. The boss rises a further 0.04.
            Draw(_box, ArmBoxTransform(w, d, d2, h, 0.08f, ref um), tint);
            float z0 = h + d2 * 0.5f + 0.03f;
            Draw(_box, ArmBoxTransform(w + 0.04f, 0.04f, 0.02f, z0, 0.08f, ref um), tint * 0.55f);
            Draw(_box, ArmBoxTransform(0.04f, d + 0.04f, 0.02f, z0, 0.08f, ref um), tint * 0.55f);
            Draw(_box, ArmBoxTransform(0.1f, 0.1f, 0.02f, z0 + 0.04f, 0.08f, ref um), new Vector3(0.45f, 0.32f, 0.14f));
        }
        else
            Draw(_box, ArmBoxTransform(w, d, d2, h, 0.08f, ref um), tint);
    }

    // Paints one strip (vStart to vStart+vSpan of the patch's height) of the
    // offhand texture onto a panel.
    private void PaintFront(Matrix4x4 model, Quaririx.Shared.PaintPatch patch, float vStart, float vSpan)
    {
        // Only v is narrowed, and the full u span is kept. For example, vt 0.2, vb 0.6, vStart
        // 0.56 and vSpan 0.26 give vTop 0.424 and vBot 0.528.
        var (u0, vt, u1, vb) = Quaririx.Shared.PaintAtlas.Uv(patch);
        float vTop = vt + (vb - vt) * vStart, vBot = vt + (vb - vt) * (vStart + vSpan);
        DrawTextured(model, _offTex, _uvBox, new Vector4(u0, vTop, u1, vBot));
    }

    // Draws a decal mesh raised a hair toward the camera (negative depth
    // bias) so trim and accents never z-fight the surface beneath them.
    private void DrawRaised(Matrix4x4 model, Vector3 tint)
    {
        // Offset fill must be turned off again right after the draw. If it stayed on, every later
        // filled draw would be biased toward the camera too.
        _glContext.Enable(EnableCap.PolygonOffsetFill);
        _glContext.PolygonOffset(-2f, -2f);
        Draw(_box, model, tint);
        _glContext.Disable(EnableCap.PolygonOffsetFill);
    }

    // A blade held at the arm's pivot, offset sideways by x and swung by swing.
    private void DrawBlade(Matrix4x4 world, float x, float swing, Vector3 tint, float length, float thick)
    {
        // The blade uses the same arm arc as the offhand, so both swing around the same pivot.
        float y = 1.42f - MathF.Cos(swing) * 0.5f;
        float z = -MathF.Sin(swing) * 0.5f;
        // The unit box is stretched to the blade length and pushed forward by 0.45 of it before
        // the swing is applied. The blade therefore reaches out from the pivot instead of being
        // centered on it.
        var m = Matrix4x4.CreateScale(thick, thick * 1.4f, length)
              * Matrix4x4.CreateTranslation(0f, 0f, length * 0.45f)
              * Matrix4x4.CreateRotationX(swing)
              * Matrix4x4.CreateTranslation(x, y, z) * world;
        Draw(_box, m, tint);
        // crossguard
        var guard = Matrix4x4.CreateScale(thick * 3.2f, thick * 0.6f, thick * 0.5f)
                  * Matrix4x4.CreateRotationX(swing) * Matrix4x4.CreateTranslation(x, y, z) * world;
        // The guard skips the forward push, so it stays at the pivot, at the blade's base. It is
        // wider (3.2 × thick) and darker (×0.65).
        Draw(_box, guard, tint * 0.65f);
    }

    // One in-flight projectile bolt, shaped by its template; anything unknown
    // is the plain spinning cube.
    private void DrawBolt(Vector3 pos, float yaw, string template, float time)
    {
        // The bolt rides 1.25 above its position. pulse swings between 0.7 and 1.0 at 22 rad/s, a
        // cycle of about 0.29 s.
        float y = pos.Y + 1.25f;
        // The bolt pulses with time.
        float pulse = 0.85f + 0.15f * MathF.Sin(time * 22f);
        // Bolt shapes are modeled along local +Z; the arrow head sits at +0.42. Yaw turns that
        // axis toward the flight direction.
        var aim = Matrix4x4.CreateRotationY(yaw)
                * Matrix4x4.CreateTranslation(pos.X, y, pos.Z);
        if (template == "arrow")
        {
            // A plain arrow: a wooden shaft with a steel head, facing its flight.
            Draw(_box, Matrix4x4.CreateScale(0.08f, 0.08f, 0.95f) * aim, new Vector3(0.45f, 0.3f, 0.16f));
            Draw(_box, Matrix4x4.CreateScale(0.22f, 0.16f, 0.16f)
                 * Matrix4x4.CreateTranslation(0f, 0f, 0.42f) * aim, new Vector3(0.75f, 0.75f, 0.7f));
            return;
        }
        // Caster bolts have their own looks.
        if (template == "firebolt") { DrawFirebolt(aim, time, pulse); return; }
        if (template == "frostbolt") { DrawFrostbolt(aim, time, pulse); return; }
        if (template == "smite") { DrawSmite(aim, time, pulse); return; }
        if (template == "arcane") { DrawArcaneBolt(aim, time, pulse); return; }
        // The three arrow variants share the arrow shaft and differ only in tint. A hook also
        // trails four orbs 0.35 apart behind the shaft, reaching −1.4. The pulsing orb at +0.4
        // marks the tip and is drawn through Glow.
        if (template == "poison_arrow" || template == "explosive_arrow" || template == "hook")
        {
            var tint = template == "poison_arrow" ? new Vector3(0.5f, 0.85f, 0.3f)
                : template == "explosive_arrow" ? new Vector3(1f, 0.6f, 0.2f)
                : new Vector3(0.75f, 0.62f, 0.4f);
            Draw(_box, Matrix4x4.CreateScale(0.08f, 0.08f, 0.95f) * aim, tint);
            if (template == "hook")
            {
                for (int i = 1; i <= 4; i++)
                    Draw(_orb, Matrix4x4.CreateScale(0.08f) * Matrix4x4.CreateTranslation(0f, 0f, -i * 0.35f) * aim, tint);
            }
            Glow(() => { Draw(_orb, Matrix4x4.CreateScale(0.24f * pulse)
                * Matrix4x4.CreateTranslation(0f, 0f, 0.4f) * aim, tint * 1.2f); }, 0.32f, true);
            return;
        }
        // An unrecognized template ignores yaw. Two nested cubes spin in opposite directions (8
        // and −11 rad/s) and both scale with pulse.
        var orange = new Vector3(1f, 0.42f, 0.08f);
        var yellow = new Vector3(1f, 0.9f, 0.35f);
        // The fallback cube spins as it pulses.
        var body = Matrix4x4.CreateRotationY(time * 8f) * Matrix4x4.CreateTranslation(pos.X, y, pos.Z);
        Draw(_box, Matrix4x4.CreateScale(0.62f * pulse) * body, orange);
        Draw(_box, Matrix4x4.CreateScale(0.34f * pulse) * Matrix4x4.CreateRotationY(time * -11f)
             * Matrix4x4.CreateTranslation(pos.X, y, pos.Z), yellow);
    }

    // A short-lived effect at a spot, picked by its template; `progress`
    // runs 0→1 over the effect's life.
    public void DrawEffect(Vector3 pos, float yaw, string template, float progress, float time)
    {
        // progress is clamped and flipped, so 0.3 becomes a remaining value of 0.7. Trap and
        // duel_flag receive the raw progress instead. An unlisted template draws nothing.
        float remaining = 1f - Math.Clamp(progress, 0f, 1f);
        switch (template)
        {
            case "shockwave": DrawShockwave(pos, remaining, new Vector3(0.55f, 0.72f, 1f)); break;
            case "earthshatter": DrawShockwave(pos, remaining, new Vector3(0.85f, 0.58f, 0.28f)); break;
            case "charge": DrawChargeTrail(pos, yaw, remaining); break;
            case "rend": DrawRendBurst(pos, remaining); break;
            case "blink_out": DrawBlinkBurst(pos, remaining, new Vector3(0.6f, 0.45f, 1f), false); break;
            case "blink_in": DrawBlinkBurst(pos, remaining, new Vector3(0.78f, 0.62f, 1f), true); break;
            case "smoke": DrawSmokePuff(pos, remaining); break;
            case "mana_shield": DrawManaShieldBurst(pos, remaining); break;
            case "polymorph": DrawPolymorphBurst(pos, remaining); break;
            case "poison": DrawPoisonBurst(pos, remaining); break;
            case "pet_feed_heal": DrawPetFeedHeal(pos, remaining); break;
            case "pet_heal": DrawPetHealSprinkle(pos, remaining); break;
            case "hook": DrawHookBurst(pos, yaw, remaining); break;
            case "trap": DrawTrap(pos, progress, false); break;
            case "trap_snap": DrawTrap(pos, progress, true); break;
            case "explosion": DrawExplosion(pos, remaining); break;
            case "flamestrike": DrawFlamestrike(pos, remaining); break;
            case "frost_nova": DrawFrostNova(pos, remaining); break;
            case "volley": DrawVolley(pos, remaining); break;
            case "poop": DrawPoopField(pos, remaining); break;
            case "pee_puddle": DrawPeePuddle(pos, remaining); break;
            case "duel_flag": DrawDuelFlag(pos, progress, time); break;
        }
    }

    // A duel flag planted on the ground: a pole with a crossbar and a waving
    // cloth, fading in at the start.
    private void DrawDuelFlag(Vector3 pos, float progress, float time)
    {
        // The flag stands on the terrain height at its spot. fadeIn reaches full within the first
        // 2% of progress; for example, progress 0.01 gives 0.5.
        float gy = WorldGen.Height(pos.X, pos.Z);
        float fadeIn = Math.Clamp(progress / 0.02f, 0f, 1f);
        var pole = new Vector3(0.32f, 0.24f, 0.15f);
        var gold = new Vector3(0.92f, 0.78f, 0.32f);
        var cloth = new Vector3(0.72f, 0.14f, 0.11f);
        var clothDark = new Vector3(0.52f, 0.1f, 0.09f);
        var world = Matrix4x4.CreateTranslation(pos.X, gy, pos.Z);
        // The two wave terms are 1.6 rad out of phase, with amplitudes 0.09 and 0.07. The lower
        // dark cloth sways 1.5 times as far sideways, so the cloth ripples rather than moving as
        // one piece.
        float wave = MathF.Sin(time * 2.1f) * 0.09f;
        float wave2 = MathF.Sin(time * 2.1f + 1.6f) * 0.07f;
        Glow(() =>
        {
            // The pole is lifted by half its height scale, and the crossbar is offset 0.35 toward
            // the cloth side.
            Draw(_box, Matrix4x4.CreateScale(0.09f, 4.5f, 0.09f)
                 * Matrix4x4.CreateTranslation(0f, 2.25f, 0f) * world, pole);
            Draw(_box, Matrix4x4.CreateScale(1.1f, 0.08f, 0.08f)
                 * Matrix4x4.CreateTranslation(0.35f, 4.1f, 0f) * world, pole);
            Draw(_box, Matrix4x4.CreateScale(0.14f, 0.18f, 0.14f)
                 * Matrix4x4.CreateTranslation(0f, 4.55f, 0f) * world, gold);
            Draw(_box, Matrix4x4.CreateScale(0.34f, 0.16f, 0.34f)
                 * Matrix4x4.CreateTranslation(0f, 0.08f, 0f) * world, new Vector3(0.42f, 0.3f, 0.2f));
            Draw(_box, Matrix4x4.CreateScale(1.5f, 1.7f, 0.05f)
                 * Matrix4x4.CreateTranslation(0.7f + wave, 3.2f, wave2) * world, cloth);
            Draw(_box, Matrix4x4.CreateScale(0.9f, 0.5f, 0.05f)
                 * Matrix4x4.CreateTranslation(0.45f + wave * 1.5f, 2.2f + wave2, wave2) * world, clothDark);
            // The gold emblem sits 0.04 in front of the cloth and uses the same wave offsets, so
            // it moves with the cloth.
            Draw(_box, Matrix4x4.CreateScale(0.4f, 0.4f, 0.06f)
                 * Matrix4x4.CreateTranslation(0.7f + wave, 3.2f, wave2 + 0.04f) * world, gold);
        }, Math.Clamp(fadeIn, 0.05f, 1f), false);
    }

    // A stacked brown pile that pops up, turns slowly and fades at the end.
    private void DrawPoopField(Vector3 pos, float age)
    {
        float gy = WorldGen.Height(pos.X, pos.Z);
        // pop grows over the first 0.12 of age, and fadeOut drops over the last 0.15. For example,
        // age 0.06 gives pop 0.5, and age 0.925 gives fadeOut 0.5. The opacity passed to Glow
        // never goes below 0.05.
        float pop = Math.Clamp(age / 0.12f, 0f, 1f);
        float fadeOut = Math.Clamp((1f - age) / 0.15f, 0f, 1f);
        var dark = new Vector3(0.3f, 0.19f, 0.09f);
        var mid = new Vector3(0.44f, 0.29f, 0.14f);
        var lite = new Vector3(0.55f, 0.38f, 0.2f);
        // The pile turns 6 rad per unit of age around its ground point.
        var world = Matrix4x4.CreateRotationY(age * 6f) * Matrix4x4.CreateTranslation(pos.X, gy, pos.Z);
        Glow(() =>
        {
            // The four boxes shrink and rise in steps (0.42, 0.3, 0.18, 0.1 wide) and get lighter
            // toward the top. All of them scale with pop.
            Draw(_box, Matrix4x4.CreateScale(0.42f * pop, 0.16f * pop, 0.42f * pop)
                 * Matrix4x4.CreateTranslation(0f, 0.08f, 0f) * world, dark);
            Draw(_box, Matrix4x4.CreateScale(0.3f * pop, 0.18f * pop, 0.3f * pop)
                 * Matrix4x4.CreateTranslation(0.04f, 0.22f, -0.03f) * world, mid);
            Draw(_box, Matrix4x4.CreateScale(0.18f * pop, 0.15f * pop, 0.18f * pop)
                 * Matrix4x4.CreateTranslation(-0.02f, 0.35f, 0.02f) * world, lite);
            Draw(_box, Matrix4x4.CreateScale(0.1f * pop, 0.1f * pop, 0.1f * pop)
                 * Matrix4x4.CreateTranslation(0.02f, 0.44f, -0.02f) * world, lite * 1.05f);
        }, Math.Clamp(fadeOut, 0.05f, 1f), false);
    }

    // A yellow puddle spreading with an eased growth, rippling while it
    // spreads and fading at the end.
    private void DrawPeePuddle(Vector3 pos, float age)
    {
        float gy = WorldGen.Height(pos.X, pos.Z);
        // Growth finishes at age 0.27, eased with smoothstep. For example, grow 0.25 gives ease
        // 0.156 and grow 0.5 gives 0.5. The radius runs from 0.14 to 0.92.
        float grow = Math.Clamp(age / 0.27f, 0f, 1f);
        float ease = grow * grow * (3f - 2f * grow);
        float fadeOut = Math.Clamp((1f - age) / 0.15f, 0f, 1f);
        float r = 0.14f + 0.78f * ease;
        var yellow = new Vector3(0.92f, 0.86f, 0.24f);
        var deep = new Vector3(0.74f, 0.66f, 0.14f);
        var shine = new Vector3(1f, 0.97f, 0.55f);
        // The ripple amplitude is scaled by 1 − ease, so it dies out once the puddle stops
        // spreading.
        float ripple = MathF.Sin(age * 40f) * 0.015f * (1f - ease);
        Glow(() =>
        {
            // Each disc is lifted a little more (0.02 to 0.045) so the layers stack above the
            // ground and above each other.
            Draw(_disc, Matrix4x4.CreateScale(r, 1f, r)
                 * Matrix4x4.CreateTranslation(pos.X, gy + 0.02f, pos.Z), deep);
            Draw(_disc, Matrix4x4.CreateScale(r * 0.7f, 1f, r * 0.7f)
                 * Matrix4x4.CreateTranslation(pos.X + 0.1f, gy + 0.03f, pos.Z - 0.06f), yellow);
            Draw(_disc, Matrix4x4.CreateScale(r * 0.5f, 1f, r * 0.5f)
                 * Matrix4x4.CreateTranslation(pos.X - 0.12f + ripple, gy + 0.035f, pos.Z + 0.1f), yellow);
            Draw(_disc, Matrix4x4.CreateScale(r * 0.28f, 1f, r * 0.28f)
                 * Matrix4x4.CreateTranslation(pos.X + 0.02f, gy + 0.045f, pos.Z - 0.02f), shine);
        }, Math.Clamp(0.8f * fadeOut, 0.05f, 1f), false);
    }

    // The arcane bolt: a glowing violet core with a spinning pale ring, three
    // orbiting motes and a short trail.
    private void DrawArcaneBolt(Matrix4x4 aim, float time, float pulse)
    {
        // Everything turns at 5 rad/s. The core and ring go through Glow, while the motes and
        // trail are drawn plainly.
        var violet = new Vector3(0.62f, 0.4f, 1f);
        var pale = new Vector3(0.85f, 0.75f, 1f);
        float spin = time * 5f;
        Glow(() =>
        {
            Draw(_orb, Matrix4x4.CreateScale(0.5f * pulse) * aim, violet);
            Draw(_disc, Matrix4x4.CreateScale(0.7f, 1f, 0.7f) * Matrix4x4.CreateRotationZ(spin) * aim, pale);
        }, 0.36f, true);
        for (int i = 0; i < 3; i++)
        {
            // The three motes are spaced 2π/3 apart on a 0.3 circle in the aim frame's XY plane,
            // around the flight axis.
            float a = spin + i * MathF.PI * 2f / 3f;
            Draw(_orb, Matrix4x4.CreateScale(0.12f)
                 * Matrix4x4.CreateTranslation(MathF.Cos(a) * 0.3f, MathF.Sin(a) * 0.3f, 0f) * aim, pale);
        }
        for (int i = 0; i < 4; i++)
            Draw(_orb, Matrix4x4.CreateScale(0.07f) * Matrix4x4.CreateTranslation(0f, 0f, -0.2f - i * 0.18f) * aim, violet);
    }

    // A blink's flash: a disc dilating and fading from the spot — once where
    // it left (arrival = false) and once where it lands, wider on arrival.
    private void DrawBlinkBurst(Vector3 pos, float age, Vector3 color, bool arrival)
    {
        // The burst is centered 1 unit above the ground. By age 1 the radius reaches 1.5 on
        // arrival and 1.1 on departure. The disc is scaled to twice the radius.
        float gy = WorldGen.Height(pos.X, pos.Z) + 1f;
        float fade = 1f - age;
        float r = 0.3f + age * (arrival ? 1.2f : 0.8f);
        Glow(() =>
        {
            Draw(_disc, Matrix4x4.CreateScale(r * 2f, 1f, r * 2f)
                 * Matrix4x4.CreateTranslation(pos.X, gy, pos.Z), color);
            Draw(_orb, Matrix4x4.CreateScale(0.4f * fade)
                 * Matrix4x4.CreateTranslation(pos.X, gy, pos.Z), color * 1.3f);
        }, Math.Clamp(0.7f * fade, 0.1f, 0.8f), true);
        for (int i = 0; i < 8; i++) // a ring flicking off the spot
        {
            // The eight orbs are 45° apart and rotate 4 rad per unit of age. They sit on the
            // current radius, with Z varying at 0.7 of the angle so the ring is not flat.
            float a = i / 8f * MathF.PI * 2f + age * 4f;
            Draw(_orb, Matrix4x4.CreateScale(0.09f * fade)
                 * Matrix4x4.CreateTranslation(pos.X + MathF.Cos(a) * r,
                     gy + MathF.Sin(a) * r, pos.Z + MathF.Sin(a * 0.7f) * r), color);
        }
    }

    // The smoke bomb: pale puffs drifting up and out, growing then thinning.
    // `age` is the burst's life fraction.
    private void DrawSmokePuff(Vector3 pos, float age)
    {
        float gy = WorldGen.Height(pos.X, pos.Z) + 0.9f;
        float fade = 1f - age;
        for (int i = 0; i < 10; i++)
        {
            // Successive puffs step 2.399 rad around the spot, which spreads the ten puffs out
            // instead of bunching them.
            float dir = i * 2.399f;
            // i % 3 picks how far a puff travels (1.2, 1.5 or 1.8 per unit age) and how high it
            // sits (0, 0.12 or 0.24 extra).
            float out_ = age * (1.2f + (i % 3) * 0.3f);
            // The base size halves from 0.5 to 0.25 over the burst and is varied by i % 4 (×0.7 to
            // ×1.06). Max keeps every puff at least 0.05, and the grey dims to 80% as fade reaches
            // 0.
            float sz = (0.5f - age * 0.25f) * (0.7f + (i % 4) * 0.12f);
            Draw(_orb, Matrix4x4.CreateScale(MathF.Max(0.05f, sz))
                 * Matrix4x4.CreateTranslation(pos.X + MathF.Cos(dir) * out_,
                     gy + age * 0.8f + (i % 3) * 0.12f, pos.Z + MathF.Sin(dir) * out_),
                 new Vector3(0.35f, 0.35f, 0.4f) * (0.8f + 0.2f * fade));
        }
    }
}
