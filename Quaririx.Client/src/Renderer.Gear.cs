/*
 * Computes the body pose for emote codes and draws a figure's face, worn helm and chest pieces,
 * held weapons, offhand items, tools and a glowing emote effect. Each part is placed by chaining
 * scale, then rotation or translation, then the caller's world matrix, so every offset here is in
 * the actor's local space. Worn and held gear first tries a loaded model through DrawModelOr, then
 * a painted texture, and otherwise falls back to box, cone and disc primitives picked by a byte
 * code. Held items follow one shared arc: the hand sits on a circle around a shoulder point at x
 * .64, y 1.42, turned by the swing angle.
 */
using System;
using System.Numerics;
using Silk.NET.OpenGL;

namespace Quaririx.Client;

public sealed partial class Renderer : IDisposable {
    // emote pose: (root rotation, vertical lift, arm swings L/R, leg swings L/R)
    void PoseEmote(byte emote, float time, out Matrix4x4 rot, out float drop, out float armL, out float armR, out float legL, out float legR) {
        // These defaults are a neutral stance with both arms slightly out, and any emote code
        // outside 6 to 14 keeps them unchanged.
        rot = Matrix4x4.Identity; drop = 0; armL = .06f; armR = .06f; legL = 0; legR = 0;
        switch (emote) {
            // bounce is |sin|, so the drop is zero or downward and peaks twice per sine period,
            // while wig runs at half the rate and sways once per two bounces; at time 0, bounce is
            // 0, the legs sit at .32 and -.14 and the right arm at 1.5 - .55 = .95.
            case 6: float a = time * 6f, bounce = MathF.Abs(MathF.Sin(a)), wig = MathF.Sin(a * .5f);
                rot = Matrix4x4.CreateRotationZ(wig * .14f) * Matrix4x4.CreateRotationY(wig * .22f);
                drop = -.12f * bounce; legL = .32f + bounce * .28f; legR = -.14f - bounce * .24f;
                armL = .25f + MathF.Sin(a) * .5f; armR = MathF.Cos(a) * 1.5f - .55f; break;
            // The right arm is raised far past vertical at -2.05 and waves ±.28 at sin(9t), and
            // the body turns slightly with the same wave.
            case 7: float b = MathF.Sin(time * 9f); rot = Matrix4x4.CreateRotationY(b * .06f);
                armR = -2.05f + b * .28f; armL = .08f; break;
            // A fixed pose with no time term: the right arm is held high and the body leans back
            // slightly.
            case 8: rot = Matrix4x4.CreateRotationX(-.06f); armR = -2.5f; armL = .02f; break;
            case 9: rot = Matrix4x4.CreateRotationX(.42f); drop = -.04f; armR = -.28f; armL = -.28f;
                legL = -.04f; legR = .04f; break;
            // Both legs fold to .95 and the body drops by .5, with a fast jitter of at most ±.02
            // on the drop.
            case 10: float bw = MathF.Sin(time * 22f) * .02f;
                rot = Matrix4x4.CreateRotationX(.18f); drop = -.5f + bw; legL = .95f; legR = .95f; armR = -.5f; armL = -.5f; break;
            case 11: float sl = MathF.Sin(time * 3f) * .03f;
                rot = Matrix4x4.CreateRotationX(-.08f) * Matrix4x4.CreateRotationZ(sl); armR = .18f; armL = .18f;
                legL = -.06f; legR = -.06f; break;
            // f never exceeds .03 and only a hundredth of it reaches drop, so the drop stays
            // within ±.0003 of -.42 and the pose is in effect still.
            case 12: float f = MathF.Sin(time * 1.4f) * .03f;
                rot = Matrix4x4.CreateRotationX(.06f); drop = -.42f + f * .01f;
                legL = 1.15f; legR = 1.15f; armL = .55f; armR = .55f; break;
            // For non-negative time, ph is a sawtooth in [0,1) that restarts every 1/1.1 seconds,
            // and lift = sin(ph·π) rises from 0 to 1 and back to 0 each cycle; at mid-cycle the
            // right arm reaches .55 - 2.15 = -1.6. hop is scaled by lift, so the wobble fades out
            // at the ends of each cycle.
            case 13: float ph = time * 1.1f % 1f, lift = MathF.Sin(ph * MathF.PI);
                float hop = MathF.Sin(time * 5f) * .02f * lift;
                rot = Matrix4x4.CreateRotationX(.06f + hop); drop = -.42f;
                legL = 1.15f; legR = 1.15f; armL = .52f; armR = .55f - lift * 2.15f; break;
            // One leg swings forward to 1.45 and the other back to -.35; kt stays within ±.02,
            // tilts the body and moves the drop by half as much.
            case 14: float kt = MathF.Sin(time * 1.2f) * .02f;
                rot = Matrix4x4.CreateRotationX(.20f + kt); drop = -.34f + kt * .5f;
                legR = 1.45f; legL = -.35f; armL = -.18f; armR = -.18f; break;
        }
    }

    // small glowing yellow stream with a disc at its end
    void DrawEmoteStream(Matrix4x4 world, float time) {
        // The first three segments use gold and the last two use pale, and the disc takes the gold
        // colour.
        var gold = new Vector3(.95f, .90f, .28f);
        var pale = new Vector3(1f, .98f, .6f);
        // flick stays between .7 and 1 and narrows the widths of the segments and the disc
        // together.
        float flick = .85f + .15f * MathF.Sin(time * 30f);
        Glow(() => {
            // With u = i/4, the five segments run from y .72 down to .06 and from z .18 out to .34
            // (.72/.18, .555/.22, .39/.26, .225/.30, .06/.34), so the stream falls forward; the
            // disc at y .07, z .36 sits just past the last one.
            for (int i = 0; i < 5; i++) {
                float u = i / 4f;
                float y = 0.72f - u * 0.66f;
                float z = 0.18f + u * 0.16f;
                // Adding i to the phase makes each segment wiggle out of step with its neighbours.
                float wob = MathF.Sin(time * 14f + i) * 0.02f;
                Draw(_box, Matrix4x4.CreateScale(0.06f * flick, 0.16f, 0.06f)
                         * Matrix4x4.CreateTranslation(wob, y, z) * world, i < 3 ? gold : pale);
            }
            Draw(_disc, Matrix4x4.CreateScale(0.22f * flick, 1, 0.22f)
                     * Matrix4x4.CreateTranslation(0f, 0.07f, 0.36f) * world, gold);
        }, .5f, true);
    }
    /// Translucent actor, drawn as a ghost.
    public void DrawGhostActor(Vector3 pos, float yaw, byte[] colors, string template, byte kind,
                               float phase, float gait, float attack, bool casting, bool jumping, float time) {
        // The shared alpha field and the shader uniform are both set to .5, blending is turned on
        // and depth writes are turned off, so the ghost does not hide geometry drawn after it.
        // Everything is reset to the opaque state afterwards, and that reset happens whatever the
        // state was before.
        _worldAlpha = 0.5f;
        _glContext.Enable(EnableCap.Blend);
        _glContext.BlendFunc(BlendingFactor.SrcAlpha, BlendingFactor.OneMinusSrcAlpha);
        _glContext.DepthMask(false);
        _glContext.Uniform1(_uAlpha, 0.5f);
        DrawActor(pos, yaw, GhostColors(colors), template, kind, phase, gait, attack, casting, jumping, false, time);
        _worldAlpha = 1f;
        _glContext.Uniform1(_uAlpha, 1f);
        _glContext.DepthMask(true);
        _glContext.Disable(EnableCap.Blend);
    }
    /// <summary>
    /// Only the first 24 bytes are lightened, using c·0.4 + 100, which maps 0 to 100 and 255 to 202
    /// and pulls every colour toward a pale mid-tone. Later bytes, such as the face colour at 39 to
    /// 41, are copied unchanged. The clone keeps the caller's array intact, but an empty array is
    /// returned as the same reference.
    /// </summary>
    static byte[] GhostColors(byte[] colors) {
        if (colors.Length == 0) return colors;
        var c = (byte[])colors.Clone();
        int count = Math.Min(24, c.Length);
        for (int i = 0; i < count; i++) c[i] = (byte)Math.Clamp(c[i] * 0.4f + 100f, 0, 255);
        return c;
    }
    // small eye and nose boxes on the face; pass the actual head height so the eyes stay put
    void DrawFace(Matrix4x4 world, float headY = 1.68f) => DrawFace(world, headY, null);
    void DrawFace(Matrix4x4 world, float headY, byte[]? colors) {
        var face = new Vector3(.06f, .05f, .07f);
        // An override needs at least 42 bytes and a non-black value, so an all-zero triple keeps
        // the default. The eyes sit at x ±.07 just above headY, and the nose sits .06 below headY,
        // slightly further forward, in a fixed skin tone.
        if (colors != null && colors.Length > 41 && (colors[39] != 0 || colors[40] != 0 || colors[41] != 0))
            face = new Vector3(colors[39] / 255f, colors[40] / 255f, colors[41] / 255f);
        Draw(_box, Matrix4x4.CreateScale(.08f, .05f, .08f) * Matrix4x4.CreateTranslation(-0.07f, headY + 0.03f, 0.14f) * world, face);
        Draw(_box, Matrix4x4.CreateScale(.08f, .05f, .08f) * Matrix4x4.CreateTranslation(0.07f, headY + 0.03f, 0.14f) * world, face);
        Draw(_box, Matrix4x4.CreateScale(.06f, .08f, .08f) * Matrix4x4.CreateTranslation(0f, headY - 0.06f, 0.15f) * world, new Vector3(.72f, .52f, .4f));
    }

    /// <summary>
    /// Each socket matrix is used when SocketX gives one, and a fixed local offset is used
    /// otherwise. When a model draws, the code byte is set to 0, which removes the primitive
    /// shapes; a nonzero texture still enters the blocks below and draws the painted piece.
    /// </summary>
    void DrawWorn(Matrix4x4 world, byte helm, byte chest, Vector3 helmTint, Vector3 chestTint) {
        var helmSock = SocketX(_actorHelmSocket) is Matrix4x4 h ? h * world : Matrix4x4.CreateTranslation(0, 1.78f, 0) * world;
        if (_helmModel.Length > 0 && DrawModelOr(_helmModel, helmSock, helmTint, () => { }, 1f)) helm = 0;
        var chestSock = SocketX(_actorChestSocket) is Matrix4x4 c ? c * world : Matrix4x4.CreateTranslation(0, 1.16f, 0.02f) * world;
        if (_chestModel.Length > 0 && DrawModelOr(_chestModel, chestSock, chestTint, () => { }, 1f)) chest = 0;
        // Untextured codes 2, 3 and 4 have their own primitive shapes. With a texture, codes 2 and
        // 3 get shaped painted pieces, and every other code, 0 included, reaches the last branch.
        // There code 4 shrinks the piece to .86, for example a width of .44 × .86 = .378.
        if ((_helmTex != 0 || helm != 0)) {
            if (helm == 3 && _helmTex == 0) {
                Draw(_box, Matrix4x4.CreateScale(.40f, .06f, .40f) * Matrix4x4.CreateTranslation(0, 1.86f, 0) * world, helmTint);
            } else if (helm == 4 && _helmTex == 0) {
                Draw(_box, Matrix4x4.CreateScale(.34f, .12f, .34f) * Matrix4x4.CreateTranslation(0, 1.90f, 0) * world, helmTint);
                Draw(_box, Matrix4x4.CreateScale(.50f, .035f, .18f) * Matrix4x4.CreateTranslation(0, 1.85f, .14f) * world, helmTint * .82f);
            } else if (helm == 2 && _helmTex == 0) {
                Draw(_box, Matrix4x4.CreateScale(.58f, .04f, .58f) * Matrix4x4.CreateTranslation(0, 1.86f, 0) * world, helmTint);
                Draw(_cone, Matrix4x4.CreateScale(.30f, .72f, .30f) * Matrix4x4.CreateTranslation(0, 2.22f, 0) * world, helmTint);
            } else if (helm == 2) {
                DrawPiece(Matrix4x4.CreateScale(.42f, .40f, .42f) * Matrix4x4.CreateTranslation(0, 1.74f, 0) * world, helmTint,
                    _helmTex, _helmFamily);
                Draw(_cone, Matrix4x4.CreateScale(.34f, .28f, .34f) * Matrix4x4.CreateTranslation(0, 2.02f, 0) * world, helmTint);
            } else if (helm == 3) {
                DrawPiece(Matrix4x4.CreateScale(.46f, .22f, .46f) * Matrix4x4.CreateTranslation(0, 1.82f, 0) * world, helmTint,
                    _helmTex, _helmFamily);
            } else {
                float hs = helm == 4 ? 0.86f : 1f;
                DrawPiece(Matrix4x4.CreateScale(.44f * hs, .36f * hs, .44f * hs) * Matrix4x4.CreateTranslation(0, 1.78f, 0) * world, helmTint,
                    _helmTex, _helmFamily);
                // The dark strip across the front is drawn only without a texture.
                if (_helmTex == 0)
                    Draw(_box, Matrix4x4.CreateScale(.46f * hs, .08f, .10f) * Matrix4x4.CreateTranslation(0, 1.66f, .2f) * world, helmTint * .72f);
            }
        }
        // Code 2 is a long piece centred lower at .85 and codes 3 and 4 a shorter top; every other
        // code, including 0 with a texture, gets the breastplate, with two darker shoulder boxes
        // at x ±.18 only when untextured.
        if ((_chestTex != 0 || chest != 0)) {
            if (chest == 2) {
                DrawPiece(Matrix4x4.CreateScale(.62f, .90f, .36f) * Matrix4x4.CreateTranslation(0, .85f, 0) * world, chestTint,
                    _chestTex, _chestFamily);
            } else if (chest == 3 || chest == 4) {
                DrawPiece(Matrix4x4.CreateScale(.6f, .62f, .34f) * Matrix4x4.CreateTranslation(0, 1.16f, .02f) * world, chestTint,
                    _chestTex, _chestFamily); // robe / mage cloth top
            } else {
                DrawPiece(Matrix4x4.CreateScale(.64f, .72f, .36f) * Matrix4x4.CreateTranslation(0, 1.16f, .02f) * world, chestTint,
                    _chestTex, _chestFamily); // plate breastplate
                if (_chestTex == 0) {
                    Draw(_box, Matrix4x4.CreateScale(.14f, .10f, .16f) * Matrix4x4.CreateTranslation(-.18f, 1.50f, 0) * world, chestTint * .8f);
                    Draw(_box, Matrix4x4.CreateScale(.14f, .10f, .16f) * Matrix4x4.CreateTranslation(.18f, 1.50f, 0) * world, chestTint * .8f);
                }
            }
            // Painted shoulder pads are added only for a textured chest whose family is exactly
            // "chest".
            if (_chestTex != 0 && _chestFamily == "chest")
                DrawShoulders(world, _chestTex);
        }
    }

    // shoulder pads painted from the shoulder patches of the chest atlas
    void DrawShoulders(Matrix4x4 world, uint tex) {
        // The patches always come from the "chest"/"plate" atlas, whatever the texture. When
        // several patches share a name the last match wins, and a missing name leaves the default
        // patch.
        var l = default(Quaririx.Shared.PaintPatch); var r = default(Quaririx.Shared.PaintPatch);
        foreach (var p in Quaririx.Shared.PaintAtlas.For("chest", "plate"))
        { if (p.Name == "L.Shoulder") l = p; if (p.Name == "R.Shoulder") r = p; }
        DrawPatch(Matrix4x4.CreateScale(.16f, .12f, .18f) * Matrix4x4.CreateTranslation(-.22f, 1.52f, 0) * world, tex, l);
        DrawPatch(Matrix4x4.CreateScale(.16f, .12f, .18f) * Matrix4x4.CreateTranslation(.22f, 1.52f, 0) * world, tex, r);
    }

    // rotate about a pivot (the shoulder) rather than the origin
    static Matrix4x4 SwingAbout(Vector3 pivot, float swing)
        => Matrix4x4.CreateTranslation(-pivot) * Matrix4x4.CreateRotationX(swing) * Matrix4x4.CreateTranslation(pivot);

    /// <summary>
    /// The main item is drawn by the first match among model, painted texture and primitive code,
    /// and the offhand is drawn in every path.
    /// </summary>
    void DrawGear(Matrix4x4 world, byte main, byte off, Vector3 mainTint, Vector3 offTint, float swing, float leftSwing) {
        var wood = new Vector3(.45f, .30f, .16f);
        // weapon model if one draws, otherwise the primitive
        if (_mainModel.Length > 0) {
            // The hand point lies on a circle of radius .5 around the shoulder: at swing 0 it is
            // at y .92, z 0, and at swing π/2 it is at y 1.42, z -.5. A socket transform is
            // rotated about the same pivot through SwingAbout, so both paths move the weapon along
            // the same arc.
            var shoulderPivot = new Vector3(.64f, 1.42f, 0f);
            float handY = 1.42f - MathF.Cos(swing) * 0.50f, handZ = -MathF.Sin(swing) * 0.50f;
            var handSock = SocketX(_actorMainSocket) is Matrix4x4 hs
                ? hs * SwingAbout(shoulderPivot, swing) * world
                : WeaponOrient * Matrix4x4.CreateRotationX(swing) * Matrix4x4.CreateTranslation(.64f, handY, handZ) * world;
            // A successful model draw still needs the offhand, and the return skips every fallback
            // below.
            if (DrawModelOr(_mainModel, handSock, mainTint, () => { }, 1f))
            { DrawOffhand(world, leftSwing, off, offTint); return; }
        }
        // A texture takes precedence over the primitive code, and with a texture every code except
        // 3 uses the same painted hold. Without a texture, code 0 draws no main item.
        if (_mainTex != 0 && main == 3) // staff
            DrawPaintedStaff(world, _mainTex, _mainFamily);
        else if (_mainTex != 0)
            DrawPaintedHold(world, .64f, swing, _mainTex, _mainFamily);
        else if (main == 3) {
            // The untextured staff is fixed to the body and ignores swing: a pole, a tinted head
            // near y 2.08 and a darker foot.
            Draw(_box, Matrix4x4.CreateScale(.1f, 1.9f, .1f) * Matrix4x4.CreateTranslation(.64f, 1.05f, .08f) * world, wood);
            Draw(_box, Matrix4x4.CreateScale(.26f, .26f, .26f) * Matrix4x4.CreateTranslation(.64f, 2.08f, .08f) * world, mainTint);
            Draw(_box, Matrix4x4.CreateScale(.16f, .12f, .16f) * Matrix4x4.CreateTranslation(.64f, .18f, .08f) * world, wood * .7f);
        } else if (main == 2) { // bow
            // Two wooden limbs are tilted ±.42 rad on either side of the hand, and a pale string
            // runs across their tops at y .62, all in the hand's frame, so the bow follows the
            // swing.
            float handY = 1.42f - MathF.Cos(swing) * 0.50f, handZ = -MathF.Sin(swing) * 0.50f;
            var handHold = Matrix4x4.CreateRotationX(swing) * Matrix4x4.CreateTranslation(.64f, handY, handZ) * world;
            var arc = new Vector3(.75f, .75f, .70f);
            Draw(_box, Matrix4x4.CreateScale(.05f, 1.05f, .05f) * Matrix4x4.CreateRotationZ(.42f)
                     * Matrix4x4.CreateTranslation(-.16f, .2f, .34f) * handHold, wood);
            Draw(_box, Matrix4x4.CreateScale(.05f, 1.05f, .05f) * Matrix4x4.CreateRotationZ(-.42f)
                     * Matrix4x4.CreateTranslation(.16f, .2f, .34f) * handHold, wood);
            Draw(_box, Matrix4x4.CreateScale(.36f, .03f, .03f) * Matrix4x4.CreateTranslation(0, .62f, .34f) * handHold, arc);
        } else if (main == 4) {
            // A short wooden blade is drawn with a tinted block at the hand point, pushed .15 back
            // along z.
            DrawBlade(world, .64f, swing, wood, .45f, .08f);
            float handY = 1.42f - MathF.Cos(swing) * 0.50f, handZ = -MathF.Sin(swing) * 0.50f;
            Draw(_box, Matrix4x4.CreateScale(.22f, .22f, .28f)
                 * Matrix4x4.CreateTranslation(.64f, handY, handZ - .15f) * world, mainTint);
        } else if (main == 1)
            DrawBlade(world, .64f, swing, mainTint, .95f, .10f);
        else if (main == 9) {
            DrawBlade(world, .64f, swing, mainTint, .52f, .055f);
        } else if (main == 8) { // rod with an orb on top
            // The shaft is centred .4 above the hand with a dark grip just below, and the orb sits
            // at .98 near the shaft's top.
            float handY = 1.42f - MathF.Cos(swing) * 0.50f, handZ = -MathF.Sin(swing) * 0.50f;
            var holder = Matrix4x4.CreateRotationX(swing) * Matrix4x4.CreateTranslation(.64f, handY, handZ) * world;
            Draw(_box, Matrix4x4.CreateScale(.07f, 1.0f, .07f) * Matrix4x4.CreateTranslation(0, .4f, 0) * holder, wood);
            Draw(_box, Matrix4x4.CreateScale(.11f, .14f, .11f) * Matrix4x4.CreateTranslation(0, -.05f, 0) * holder,
                 new Vector3(.30f, .20f, .12f));
            Draw(_box, Matrix4x4.CreateScale(.20f, .20f, .20f) * Matrix4x4.CreateTranslation(0, .98f, 0) * holder, mainTint);
        } else if (main != 0)
            DrawBlade(world, .64f, swing, mainTint, .70f, .08f);
        DrawOffhand(world, leftSwing, off, offTint);
    }

    /// <summary>
    /// The name is compared case-insensitively, and anything other than "pickaxe", an empty string
    /// included, gets the trowel; a null name throws.
    /// </summary>
    void DrawHeldTool(Matrix4x4 world, string tool, float swing) {
        if (tool.Equals("pickaxe", StringComparison.OrdinalIgnoreCase)) {
            DrawPickaxeTool(world, swing);
            return;
        }
        DrawTrowelTool(world, swing);
    }

    void DrawPickaxeTool(Matrix4x4 world, float swing) {
        // The pickaxe uses a .62 arc radius, longer than the weapons' .5, so at swing 0 the hand
        // sits at y 1.42 - .62 = .80.
        float handY = 1.42f - MathF.Cos(swing) * 0.62f, handZ = -MathF.Sin(swing) * 0.62f;
        var hand = Matrix4x4.CreateRotationX(swing) * Matrix4x4.CreateTranslation(.64f, handY, handZ) * world;
        var wood = new Vector3(.45f, .30f, .16f);
        var head = new Vector3(.6f, .62f, .66f);
        var grip = new Vector3(.3f, .2f, .12f);
        Draw(_box, Matrix4x4.CreateScale(.08f, 1.15f, .08f) * Matrix4x4.CreateTranslation(0, .4f, 0) * hand, wood);
        // A crossbar head at y .94 has end blocks at x .36 and -.32, and the +x end is darkened to
        // .9.
        Draw(_box, Matrix4x4.CreateScale(.66f, .10f, .12f) * Matrix4x4.CreateTranslation(0, .94f, .02f) * hand, head);
        Draw(_box, Matrix4x4.CreateScale(.14f, .16f, .10f) * Matrix4x4.CreateTranslation(.36f, .90f, 0) * hand, head * .9f);
        Draw(_box, Matrix4x4.CreateScale(.14f, .16f, .10f) * Matrix4x4.CreateTranslation(-.32f, .90f, 0) * hand, head);
        Draw(_box, Matrix4x4.CreateScale(.12f, .08f, .12f) * Matrix4x4.CreateTranslation(0, .86f, 0) * hand, grip);
    }

    void DrawTrowelTool(Matrix4x4 world, float swing) {
        // The trowel's arc radius is .55, between the weapon and pickaxe radii.
        float handY = 1.42f - MathF.Cos(swing) * 0.55f, handZ = -MathF.Sin(swing) * 0.55f;
        var hand = Matrix4x4.CreateRotationX(swing) * Matrix4x4.CreateTranslation(.64f, handY, handZ) * world;
        var wood = new Vector3(.45f, .30f, .16f);
        var blade = new Vector3(.62f, .64f, .68f);
        // A short handle rises from the hand, with a wider blade above it and a darker tip at .94.
        Draw(_box, Matrix4x4.CreateScale(.07f, .42f, .07f) * Matrix4x4.CreateTranslation(0, .5f, 0) * hand, wood);
        Draw(_box, Matrix4x4.CreateScale(.20f, .22f, .07f) * Matrix4x4.CreateTranslation(0, .78f, .02f) * hand, blade);
        Draw(_box, Matrix4x4.CreateScale(.08f, .12f, .06f) * Matrix4x4.CreateTranslation(0, .94f, .03f) * hand, blade * .9f);
    }
}
