using System;
using System.Numerics;

namespace Quaririx.Client;

public sealed partial class Renderer
{
    /// <summary>NPC silhouette, tinted by its saved look, so the race/identity read on the body not just over its head.</summary>
    private void DrawNpcStyle(Matrix4x4 world, byte[] colors, Vector3 hair, Vector3 cloth)
    {
        // Each look byte is read only when the array reaches that index, so a short or empty
        // colors array draws the bare body with no hair, wear or tunic rather than throwing.
        byte headgear = colors.Length > 28 ? colors[28] : (byte)0;
        var headAccessory = colors.Length > 31 ? colors[31] : (byte)0;
        byte fullBody = colors.Length > 32 ? colors[32] : (byte)0;
        byte beard = colors.Length > 33 ? colors[33] : (byte)0;
        // A beard byte of 1 forces facial hair to 0, so that look never gets a chin box on top of
        // the two cloth boxes drawn at the end.
        byte facial = beard == 1 ? (byte)0 : (colors.Length > 29 ? colors[29] : (byte)0);

        // Hair: a modelled head piece in the saved hair-style.
        if (headgear != 0)
            DrawHairStyle(headgear, hair, world);

        // Facial hair sits forward of the head.
        if (facial == 1)
            Draw(_box, Matrix4x4.CreateScale(0.12f, 0.04f, 0.04f) * Matrix4x4.CreateTranslation(0f, 1.56f, 0.16f) * world, hair);
        else if (facial == 2)
            Draw(_box, Matrix4x4.CreateScale(0.12f, 0.10f, 0.06f) * Matrix4x4.CreateTranslation(0f, 1.52f, 0.16f) * world, hair);
        else if (facial == 3)
            Draw(_box, Matrix4x4.CreateScale(0.12f, 0.22f, 0.06f) * Matrix4x4.CreateTranslation(0f, 1.46f, 0.16f) * world, hair);
        else if (facial == 4)
            Draw(_box, Matrix4x4.CreateScale(0.14f, 0.03f, 0.04f) * Matrix4x4.CreateTranslation(0f, 1.58f, 0.16f) * world, hair);
        else if (facial == 5)
        {
            // Style 5 is a chin block with two thin strands hanging below it, each 0.04 either
            // side of the centre line, so they read as a forked beard.
            Draw(_box, Matrix4x4.CreateScale(0.12f, 0.16f, 0.05f) * Matrix4x4.CreateTranslation(0f, 1.50f, 0.16f) * world, hair);
            Draw(_box, Matrix4x4.CreateScale(0.04f, 0.10f, 0.04f) * Matrix4x4.CreateTranslation(-0.04f, 1.38f, 0.16f) * world, hair);
            Draw(_box, Matrix4x4.CreateScale(0.04f, 0.10f, 0.04f) * Matrix4x4.CreateTranslation(0.04f, 1.38f, 0.16f) * world, hair);
        }

        // Head wear modules: small, layered modules that extend the head silhouette
        // without swallowing the face.
        if (headAccessory == 2)
        {
            // The hat is drawn in the cloth colour at 72% brightness, so it stays a little darker
            // than the garment beneath it.
            var hatTint = cloth * 0.72f;
            Draw(_box, Matrix4x4.CreateScale(0.36f, 0.08f, 0.34f) * Matrix4x4.CreateTranslation(0f, 1.90f, -0.02f) * world, hatTint);
            Draw(_box, Matrix4x4.CreateScale(0.32f, 0.4f, 0.08f) * Matrix4x4.CreateTranslation(0f, 1.64f, -0.20f) * world, hatTint);
            Draw(_box, Matrix4x4.CreateScale(0.06f, 0.2f, 0.16f) * Matrix4x4.CreateTranslation(-0.17f, 1.72f, -0.06f) * world, hatTint);
            Draw(_box, Matrix4x4.CreateScale(0.06f, 0.2f, 0.16f) * Matrix4x4.CreateTranslation(0.17f, 1.72f, -0.06f) * world, hatTint);
        }
        else if (headAccessory == 6)
        {
            // Style 6 has a fixed colour and ignores both hair and cloth, so it looks the same on
            // every NPC.
            Draw(_box, Matrix4x4.CreateScale(0.22f, 0.08f, 0.22f) * Matrix4x4.CreateTranslation(0f, 1.92f, 0f) * world,
                new Vector3(0.85f, 0.72f, 0.22f));
        }

        // Full-length tunic, hanging behind the body over the hips.
        if (fullBody == 5)
            Draw(_box, Matrix4x4.CreateScale(0.46f, 0.70f, 0.08f) * Matrix4x4.CreateTranslation(0f, 1.05f, -0.20f) * world,
                cloth * 0.65f);

        // Overlay-garment module: a small panel over the already-drawn torso.
        if (fullBody == 4)
            Draw(_box, Matrix4x4.CreateScale(0.18f, 0.08f, 0.16f) * Matrix4x4.CreateTranslation(-0.28f, 1.48f, 0f) * world,
                Slot(colors, 4, cloth));

        // These two boxes sit at x = -0.13 and 0.13, near shoulder height and a little forward,
        // and use the cloth tint.
        if (beard == 1)
        {
            Draw(_box, Matrix4x4.CreateScale(0.17f, 0.13f, 0.15f) * Matrix4x4.CreateTranslation(-0.13f, 1.42f, 0.14f) * world, cloth);
            Draw(_box, Matrix4x4.CreateScale(0.17f, 0.13f, 0.15f) * Matrix4x4.CreateTranslation(0.13f, 1.42f, 0.14f) * world, cloth);
        }
    }

    /// <summary>
    /// The head headgear family, each modelled as a small cluster of boxes sized around the
    /// head rather than a hood that bulges past it. Every style keeps the face forward clear.
    /// </summary>
    private void DrawHairStyle(byte style, Vector3 hair, Matrix4x4 world)
    {
        // Every piece is scaled, then moved, then placed by world. Its size and offset are in body
        // units, the same as the rest of the actor.
        void Piece(float sx, float sy, float sz, float tx, float ty, float tz, Vector3 tint)
            => Draw(_box, Matrix4x4.CreateScale(sx, sy, sz) * Matrix4x4.CreateTranslation(tx, ty, tz) * world, tint);
        // Crown gives four boxes, a top cap, a nape and two temple caps. All of them sit at z <= 0
        // or out at the sides, so the front of the face stays open.
        void Crown(Vector3 tint)
        {   // the scalp cap most styles start from: above the head and behind the face only
            Piece(0.38f, 0.15f, 0.38f, 0f, 1.83f, -0.02f, tint);
            Piece(0.38f, 0.24f, 0.15f, 0f, 1.71f, -0.17f, tint);   // nape
            Piece(0.11f, 0.14f, 0.17f, -0.18f, 1.73f, 0f, tint);     // left temple cap
            Piece(0.11f, 0.14f, 0.17f, 0.18f, 1.73f, 0f, tint);      // right temple cap
        }
        // Tint clamps each channel at 1, so with a bright hair colour band can come out no lighter
        // than the base hair.
        var shadow = Tint(hair, 0.66f);
        var light = Tint(hair, 0.86f);
        var band = Tint(hair, 1.16f);

        switch (style)
        {
            // 0 and any unknown style draw no headgear at all. A look byte out of range just
            // leaves the head bare.
            default:
                break;
            case 1: // close cap
                Crown(band);
                Piece(0.34f, 0.10f, 0.14f, 0f, 1.78f, -0.11f, light);   // band at the brow
                Piece(0.07f, 0.12f, 0.11f, -0.17f, 1.70f, 0.03f, light);
                Piece(0.07f, 0.12f, 0.11f, 0.17f, 1.70f, 0.03f, light);
                Piece(0.30f, 0.05f, 0.07f, 0f, 1.80f, 0.15f, light);    // peak over the brow
                break;
            case 2: // longer cap with ear covers, still clear of the face
                Crown(band);
                Piece(0.38f, 0.56f, 0.16f, 0f, 1.48f, -0.17f, light);   // back panel down the spine
                Piece(0.13f, 0.50f, 0.20f, -0.19f, 1.56f, 0.02f, light); // left ear cover
                Piece(0.13f, 0.50f, 0.20f, 0.19f, 1.56f, 0.02f, light);  // right ear cover
                Piece(0.13f, 0.30f, 0.18f, -0.17f, 1.76f, 0.06f, band);  // front corners, flat to the brow
                Piece(0.13f, 0.30f, 0.18f, 0.17f, 1.76f, 0.06f, band);
                Piece(0.30f, 0.06f, 0.08f, 0f, 1.80f, 0.15f, light);    // flap over the brow
                break;
            case 3: // ear-and-neck flap
                Crown(band);
                Piece(0.32f, 0.18f, 0.14f, 0f, 1.72f, -0.17f, light);   // back band
                Piece(0.14f, 0.36f, 0.14f, 0f, 1.46f, -0.24f, light);   // neck drop
                Piece(0.12f, 0.24f, 0.12f, 0f, 1.22f, -0.28f, shadow);   // lower edge
                break;
            case 4: // hood, cinched tight over the head
                Crown(band);
                Piece(0.24f, 0.22f, 0.24f, 0f, 1.98f, -0.04f, light);   // crown dome above the cap
                Piece(0.17f, 0.14f, 0.17f, 0f, 2.12f, -0.03f, shadow);   // peak point
                Piece(0.20f, 0.06f, 0.20f, 0f, 1.89f, 0.12f, light);     // the cinch
                break;
            case 5: // raised plait along the crown
                Piece(0.32f, 0.07f, 0.36f, 0f, 1.85f, -0.02f, shadow);   // spine of the band
                Piece(0.13f, 0.28f, 0.36f, 0f, 1.96f, -0.02f, band);    // raised plait
                // Four knots step 0.09 forward from z = -0.14 to 0.13, alternating band and light,
                // so the plait reads as segmented.
                for (int s = 0; s < 4; s++)
                    Piece(0.10f, 0.12f, 0.09f, 0f, 2.10f, -0.14f + s * 0.09f, s % 2 == 0 ? band : light);
                break;
            case 6: // shaved scalp, a narrow band on each temple
                Crown(light);
                Piece(0.14f, 0.40f, 0.15f, -0.16f, 1.56f, 0.06f, light); // left temple tuft
                Piece(0.14f, 0.40f, 0.15f, 0.16f, 1.56f, 0.06f, light);  // right temple tuft
                Piece(0.13f, 0.12f, 0.13f, -0.16f, 1.80f, 0.09f, band);
                Piece(0.13f, 0.12f, 0.13f, 0.16f, 1.80f, 0.09f, band);
                Piece(0.30f, 0.06f, 0.06f, 0f, 1.80f, 0.16f, light);    // brow-line trim
                break;
            case 7: // braids, four clusters down each side
                Crown(light);
                for (int b = 0; b < 4; b++)
                {
                    // The braid clusters fall 0.15 per step, at y = 1.72, 1.57, 1.42 and 1.27,
                    // down past the jaw.
                    var yb = 1.72f - b * 0.15f;
                    var tintb = b % 2 == 0 ? light : shadow;
                    Piece(0.10f, 0.12f, 0.10f, -0.17f, yb, 0.03f, tintb);
                    Piece(0.10f, 0.12f, 0.10f, 0.17f, yb, 0.03f, tintb);
                }
                break;
            case 8: // high bun on a thick band
                Crown(band);
                Piece(0.15f, 0.13f, 0.15f, 0f, 1.94f, -0.07f, light);   // cap behind the band
                Piece(0.17f, 0.17f, 0.18f, 0f, 1.99f, -0.19f, band);    // the bun itself
                Piece(0.14f, 0.16f, 0.16f, 0f, 1.86f, -0.32f, light);   // tie and neck
                Piece(0.13f, 0.16f, 0.15f, 0f, 1.70f, -0.36f, light);
                Piece(0.12f, 0.14f, 0.13f, 0f, 1.54f, -0.34f, shadow);
                break;
            case 9: // low band with side edges, reads as a close cap
                Crown(band);
                Piece(0.40f, 0.32f, 0.17f, 0f, 1.70f, -0.17f, light);   // low back band
                Piece(0.11f, 0.34f, 0.32f, -0.20f, 1.64f, -0.02f, light); // left cap edge
                Piece(0.11f, 0.34f, 0.32f, 0.20f, 1.64f, -0.02f, light);  // right cap edge
                Piece(0.30f, 0.06f, 0.08f, 0f, 1.80f, 0.16f, light);
                break;
            case 10: // matted locks hanging either side and down the back
                Crown(band);
                Piece(0.36f, 0.22f, 0.14f, 0f, 1.74f, -0.17f, light);   // back band
                Piece(0.42f, 0.20f, 0.15f, 0f, 1.56f, -0.18f, light);   // locks down the spine
                Piece(0.46f, 0.18f, 0.15f, 0f, 1.40f, -0.18f, shadow);    // matted ends
                Piece(0.13f, 0.20f, 0.22f, -0.20f, 1.72f, 0.00f, band);  // left temple dread
                Piece(0.14f, 0.20f, 0.24f, -0.21f, 1.54f, 0.02f, light);
                Piece(0.13f, 0.18f, 0.18f, -0.20f, 1.38f, 0.00f, light);
                Piece(0.13f, 0.20f, 0.22f, 0.20f, 1.72f, 0.00f, band);
                Piece(0.14f, 0.20f, 0.24f, 0.21f, 1.54f, 0.02f, light);
                Piece(0.13f, 0.18f, 0.18f, 0.20f, 1.38f, 0.00f, light);
                break;
            case 11: // twisted knot over a short undercut
                Crown(band);
                Piece(0.37f, 0.26f, 0.17f, 0f, 1.73f, -0.16f, light);   // clipped sides and back
                Piece(0.32f, 0.12f, 0.15f, -0.05f, 1.80f, 0.13f, band); // twisted knot across the fringe
                Piece(0.18f, 0.16f, 0.13f, -0.14f, 1.72f, 0.11f, light);
                Piece(0.12f, 0.10f, 0.10f, -0.17f, 1.62f, 0.10f, shadow);
                Piece(0.10f, 0.30f, 0.15f, 0.18f, 1.64f, 0.02f, light);  // clipped side
                break;
            case 12: // dome with a sparse tuft
                Crown(band);
                Piece(0.36f, 0.11f, 0.36f, 0f, 1.86f, -0.01f, band);    // glaze along the cap
                Piece(0.26f, 0.20f, 0.26f, 0f, 1.99f, -0.04f, light);   // dome above the scalp
                Piece(0.15f, 0.11f, 0.15f, 0.09f, 2.08f, -0.04f, band); // raised side cell
                Piece(0.05f, 0.20f, 0.05f, -0.13f, 2.02f, -0.02f, band); // stubble strip
                Piece(0.12f, 0.06f, 0.10f, 0f, 1.80f, 0.16f, light);    // trim at the brow
                break;
            case 13: // thatched cap, patches over a flat crown
                Crown(band);
                Piece(0.37f, 0.13f, 0.37f, 0f, 1.85f, -0.02f, band);    // thatch base above the temples
                Piece(0.35f, 0.15f, 0.15f, 0f, 1.79f, -0.15f, light);   // thatch ridge behind the seam
                Piece(0.09f, 0.09f, 0.13f, -0.15f, 1.87f, 0.00f, band); // patches
                Piece(0.09f, 0.09f, 0.13f, 0.15f, 1.87f, 0.00f, band);
                Piece(0.24f, 0.05f, 0.06f, -0.04f, 1.80f, 0.16f, light); // trim under the low brow
                break;
            case 14: // wild cluster, thick masses at both sides and the back
                Crown(light);
                Piece(0.17f, 0.17f, 0.17f, -0.11f, 1.79f, -0.13f, band);
                Piece(0.17f, 0.17f, 0.17f, 0.11f, 1.79f, -0.13f, band);
                Piece(0.17f, 0.17f, 0.17f, -0.15f, 1.62f, -0.09f, light);
                Piece(0.17f, 0.17f, 0.17f, 0.15f, 1.62f, -0.09f, light);
                Piece(0.17f, 0.17f, 0.17f, -0.06f, 1.55f, -0.16f, shadow);
                Piece(0.17f, 0.17f, 0.17f, 0.06f, 1.55f, -0.16f, shadow);
                Piece(0.15f, 0.15f, 0.15f, -0.17f, 1.72f, 0.04f, light); // lifted side masses
                Piece(0.15f, 0.15f, 0.15f, 0.17f, 1.72f, 0.04f, light);
                break;
            case 15: // braid clusters falling either side
                Crown(band);
                Piece(0.11f, 0.11f, 0.11f, -0.21f, 1.82f, -0.02f, light);
                Piece(0.11f, 0.11f, 0.11f, 0.21f, 1.82f, -0.02f, light);
                for (int c2 = 0; c2 < 4; c2++)
                {   // braid clusters stepping down and outward
                    var tintc = c2 < 2 ? light : shadow;
                    // Each lower cluster moves 0.03 further out and 0.02 further forward. Cluster
                    // 3 sits at x = ±0.34, z = 0.00.
                    var receded = c2 * 0.03f;
                    Piece(0.13f, 0.15f, 0.13f, -0.25f - receded, 1.68f - c2 * 0.15f, -0.06f + c2 * 0.02f, tintc);
                    Piece(0.13f, 0.15f, 0.13f, 0.25f + receded, 1.68f - c2 * 0.15f, -0.06f + c2 * 0.02f, tintc);
                }
                break;
        }
    }

    /// <summary>
    /// Scales the colour and caps each channel at 1 so factors above 1 cannot push past white.
    /// There is no lower clamp, so a negative factor would give a negative colour.
    /// </summary>
    private static Vector3 Tint(Vector3 color, float factor)
        => new(MathF.Min(color.X * factor, 1f), MathF.Min(color.Y * factor, 1f), MathF.Min(color.Z * factor, 1f));

    /// <summary>
    /// One leg: thigh from the hip, shin from the knee, boot from the ankle. A non-zero
    /// kneeFold swings the shin opposite the thigh and bends it at the knee, so a walk step
    /// reads as a bend at the joint instead of the shin going rigid behind the thigh.
    /// pantsStyle: 0/unspecified = the original flat shin block (legacy default),
    ///             1 = trousers (a cuff above the boot),
    ///             2 = bare skin (the limbs use skinTint).
    /// </summary>
    private void DrawLeg(Matrix4x4 world, float x, float swing, Vector3 legTint, Vector3 bootTint,
        float thick = 1f, float kneeFold = 0f, int pantsStyle = 0, Vector3 skinTint = default)
    {
        // The modelled leg is built through the clothing sockets: thigh from the leg
        // socket (swings about the hip), boot from the foot socket.
        if (_legsModel.Length > 0 && pantsStyle == 0)
        {
            // With a legs socket, the thigh swings about the socket's own origin. Without one, it
            // falls back to a hip at (x, 1.02, 0).
            var thigh = SocketX(_actorLegsSocket) is { } sLeg
                ? sLeg * SwingAbout(sLeg.Translation, swing) * world
                : Matrix4x4.CreateRotationX(swing) * Matrix4x4.CreateTranslation(x, 1.02f, 0f) * world;
            // The flip comes before the socket transform, so the left leg is mirrored in model
            // space and the mesh need not have left and right versions.
            if (x < 0f) // breadth is symmetric, so the mirror is all that separates the legs
                thigh = Matrix4x4.CreateScale(-1f, 1f, 1f) * thigh;
            // If the model cannot draw, this falls through to the box leg below. The empty
            // fallback keeps DrawModelOr from drawing anything itself.
            if (DrawModelOr(_legsModel, thigh, legTint, () => { }, 1f))
            {
                var boot = SocketX(_actorBootsSocket) is { } sBoot
                    ? sBoot * SwingAbout(sBoot.Translation, swing) * world
                    : Matrix4x4.CreateRotationX(swing) * Matrix4x4.CreateTranslation(x, 0.34f, 0f) * world;
                if (x < 0f)
                    boot = Matrix4x4.CreateScale(-1f, 1f, 1f) * boot;
                // With legs but no boots model, the leg draws with no foot, and this still returns
                // before the box boot.
                if (_bootsModel.Length > 0)
                    DrawModelOr(_bootsModel, boot, bootTint, () => { }, 1f);
                return;
            }
        }

        // Any non-zero kneeFold switches to a two-segment leg. Here the thigh swings opposite to
        // swing (legSwing = -swing) and the shin angle is swing - kneeFold.
        var bend = kneeFold != 0f;
        var bare = pantsStyle == 2;
        var legSwing = bend ? -swing : swing;
        var lowerSwing = bend ? swing - kneeFold : 0f;
        // The shin is 0.92 of the 0.56 thigh (0.5152). It is used both for the shin box and for
        // the ankle position.
        const float shinLen = 0.5152f;
        if (bare)
        {
            // A bare leg is a skin-coloured thigh plus a short block in the leg tint, 0.2464 long
            // (0.44 of the thigh), hanging from the hip like shorts.
            DrawLimb(world, x, 1.02f, 0f, 0.18f * thick, 0.56f, 0.18f * thick, legSwing, skinTint);
            const float shin = 0.2464f;
            // The translation by -shin/2 puts the top of the block at the hip, so the block hangs
            // from the hip joint when rotated.
            var shinM = Matrix4x4.CreateScale(0.20f * thick, shin, 0.20f * thick)
                * Matrix4x4.CreateTranslation(0f, -shin * 0.5f, 0f)
                * Matrix4x4.CreateRotationX(legSwing)
                * Matrix4x4.CreateTranslation(x, 1.02f, 0f) * world;
            Draw(_box, shinM, legTint);
        }
        else
        {
            // Trousers widen the thigh by 22%, so at thick = 1 it is 0.2196 across instead of
            // 0.18.
            var thighThick = pantsStyle == 1 ? thick * 1.22f : thick;
            DrawLimb(world, x, 1.02f, 0f, 0.18f * thighThick, 0.56f, 0.18f * thighThick, legSwing, legTint);
            if (pantsStyle == 1)
            {
                // pant cuff: thin scaled wrapper in a darker leg tint
                const float wrapShin = 0.09f;
                // The cuff is centred 0.48 below the hip, near the thigh's lower end at 0.56, and
                // is 0.26 wide, so it stands out past the 0.2196 trouser leg.
                var pants = Matrix4x4.CreateScale(0.26f * thick, wrapShin, 0.26f * thick)
                    * Matrix4x4.CreateTranslation(0f, -0.48f, 0f)
                    * Matrix4x4.CreateRotationX(legSwing)
                    * Matrix4x4.CreateTranslation(x, 1.02f, 0f) * world;
                Draw(_box, pants, Tint(legTint, 0.82f));
            }
        }
        // where this leg's knee ended up on the swing arc, relative to the hip
        var knee = bend
            ? new Vector3(0f, -MathF.Cos(swing) * 0.56f, MathF.Sin(swing) * 0.56f)
            : Vector3.Zero;
        // The shin is drawn from the knee point worked out above. In the non-bend case only the
        // thigh limb is drawn, and the boot sits at its end.
        if (bend)
            DrawLimb(world, x, 1.02f + knee.Y, knee.Z, 0.17f * thick, shinLen, 0.17f * thick, lowerSwing, bare ? skinTint : legTint);
        // The pattern quad follows the thigh (legSwing), not the shin, so on a bent leg it covers
        // only the upper segment.
        if (_legsTex != 0 && !bare)
        {   // the cloth version paints its pattern over the leg
            var shinQuad = Matrix4x4.CreateScale(0.22f * thick, 0.56f, 0.22f * thick)
                * Matrix4x4.CreateTranslation(0f, -0.28f, 0f)
                * Matrix4x4.CreateRotationX(legSwing)
                * Matrix4x4.CreateTranslation(x, 1.02f, 0f) * world;
            DrawTextured(shinQuad, _legsTex, MeshFor(_legsFamily),
                new Vector4(0f, 0f, 1f, 1f));
        }
        Vector3 ankle;
        float bootSwing;
        // Example: swing = 0.3 and kneeFold = 0.5 give the knee at (0, -0.535, 0.165) from the hip
        // and a shin angle of -0.2. The ankle is then about 1.02 - 0.535 - 0.505 = -0.02 high, at
        // z about 0.27.
        if (bend)
        {
            var kneeZ = knee.Z;
            var kneeY = 1.02f + knee.Y;
            // the shin (lowerSwing) hangs from the knee, so the boot follows it
            ankle = new Vector3(0f, kneeY - MathF.Cos(lowerSwing) * shinLen, kneeZ - MathF.Sin(lowerSwing) * shinLen);
            bootSwing = lowerSwing;
        }
        else
        {
            // the boot hangs at the end of the leg
            ankle = new Vector3(0f, 1.02f - MathF.Cos(swing) * 0.56f, -MathF.Sin(swing) * 0.56f);
            bootSwing = swing;
        }
        // The boot is longer in z than it is wide and is pushed 0.05 forward, so the toe points
        // ahead of the ankle whatever the swing.
        var bootM = Matrix4x4.CreateScale(0.22f * thick, 0.14f, 0.32f * thick)
            * Matrix4x4.CreateTranslation(0f, -0.06f, 0.05f)
            * Matrix4x4.CreateRotationX(bootSwing)
            * Matrix4x4.CreateTranslation(x, ankle.Y, ankle.Z) * world;
        DrawPiece(
            bootM,
            bootTint,
            _bootsTex,
            _bootsFamily);
    }

    /// <summary>
    /// One arm: shoulder at y=1.42 by default, hanging toward the hand over len. When
    /// holdWeapon is set, a weapon strip is drawn at the hand, turned with the arm, so the
    /// player reads as holding something instead of a stump hanging at their side.
    /// </summary>
    private void DrawArm(Matrix4x4 world, float x, float swing, Vector3 tint, Vector3 weapon, bool holdWeapon,
        float thick = 1f, float len = 0.5f, float shoulder = 1.42f)
    {
        // The arm is drawn first, so an arm with no weapon is just this limb and returns.
        DrawLimb(world, x, shoulder, 0f, 0.13f * thick, len, 0.13f * thick, swing, tint);
        if (holdWeapon == false)
            return;

        // weapon strip at the hand, in the weapon color
        var hand = new Vector3(0f, shoulder - MathF.Cos(swing) * len, -MathF.Sin(swing) * len);
        // The strip is offset 0.28 along its own z before rotating, so a 0.5-long weapon starts
        // just behind the hand and reaches forward with the arm's swing.
        var strip = Matrix4x4.CreateScale(0.07f, 0.07f, 0.50f)
            * Matrix4x4.CreateTranslation(0f, 0f, 0.28f)
            * Matrix4x4.CreateRotationX(swing)
            * Matrix4x4.CreateTranslation(x, hand.Y, hand.Z) * world;
        Draw(_box, strip, weapon);
    }

    /// <summary>
    /// The four-legged animal shapes: tall (antlered), stocky (hoofed, tusked) and lean
    /// (bears, hounds, rats).
    /// </summary>
    private void DrawQuadrupedBody(Matrix4x4 world, string kind, Vector3 body, Vector3 head, Vector3 boots, float stride)
    {
        // A null kind gives the empty string, and unknown or empty kinds fall to the lean shape.
        // Matching ignores case and surrounding spaces.
        var key = (kind ?? "").Trim().ToLowerInvariant();
        var shape = key switch
        {
            "deer" or "stag" or "elk" or "moose" => "tall",
            "bull" or "boar" or "goat" or "cow" or "ram" or "pig" or "sheep" or "warthog" => "stocky",
            _ => "lean",
        };
        if (shape == "tall")
        {
            Draw(_box, Matrix4x4.CreateScale(0.40f, 0.34f, 0.95f) * Matrix4x4.CreateTranslation(0f, 0.82f, -0.05f) * world, body);
            // The neck is tilted 0.4 rad forward between the body at z = -0.05 and the head at z =
            // 0.72.
            Draw(_box, Matrix4x4.CreateScale(0.20f, 0.50f, 0.20f) * Matrix4x4.CreateRotationX(0.4f) * Matrix4x4.CreateTranslation(0f, 1.12f, 0.42f) * world, body);
            Draw(_box, Matrix4x4.CreateScale(0.22f, 0.22f, 0.42f) * Matrix4x4.CreateTranslation(0f, 1.40f, 0.72f) * world, head);
            // Diagonal legs share a phase, front-left with back-right, which gives a trot. The
            // stocky, lean and spider legs follow the same pattern.
            DrawLimb(world, -0.15f, 0.56f, 0.36f, 0.09f, 0.56f, 0.09f, stride, boots);
            DrawLimb(world, 0.15f, 0.56f, 0.36f, 0.09f, 0.56f, 0.09f, -stride, boots);
            DrawLimb(world, -0.15f, 0.56f, -0.36f, 0.09f, 0.56f, 0.09f, -stride, boots);
            DrawLimb(world, 0.15f, 0.56f, -0.36f, 0.09f, 0.56f, 0.09f, stride, boots);
            // Every tall kind is in this list, so all tall animals get antlers.
            if (key == "deer" || key == "elk" || key == "stag" || key == "moose")
            {
                // raised antlers: small limbs angled outward from either side of the head
                DrawLimb(world, -0.16f, 1.52f, 0.70f, 0.05f, 0.36f, 0.05f, -0.5f, head * 0.75f);
                DrawLimb(world, 0.16f, 1.52f, 0.70f, 0.05f, 0.36f, 0.05f, 0.5f, head * 0.75f);
                DrawLimb(world, -0.26f, 1.66f, 0.68f, 0.05f, 0.2f, 0.05f, -1.1f, head * 0.7f);
                DrawLimb(world, 0.26f, 1.66f, 0.68f, 0.05f, 0.2f, 0.05f, 1.1f, head * 0.7f);
            }
        }
        else if (shape == "stocky")
        {
            Draw(_box, Matrix4x4.CreateScale(0.62f, 0.46f, 0.98f) * Matrix4x4.CreateTranslation(0f, 0.56f, 0f) * world, body);
            Draw(_box, Matrix4x4.CreateScale(0.34f, 0.32f, 0.38f) * Matrix4x4.CreateTranslation(0f, 0.62f, 0.56f) * world, head);
            DrawLimb(world, -0.20f, 0.34f, 0.32f, 0.13f, 0.34f, 0.13f, stride, boots);
            DrawLimb(world, 0.20f, 0.34f, 0.32f, 0.13f, 0.34f, 0.13f, -stride, boots);
            DrawLimb(world, -0.20f, 0.34f, -0.32f, 0.13f, 0.34f, 0.13f, -stride, boots);
            DrawLimb(world, 0.20f, 0.34f, -0.32f, 0.13f, 0.34f, 0.13f, stride, boots);
            if (key == "boar" || key == "warthog")
            {
                // The tusks use a fixed ivory colour so they stand out whatever the body tint.
                DrawLimb(world, -0.1f, 0.62f, 0.74f, 0.05f, 0.16f, 0.05f, -0.9f, new Vector3(0.82f, 0.78f, 0.66f));
                DrawLimb(world, 0.1f, 0.62f, 0.74f, 0.05f, 0.16f, 0.05f, 0.9f, new Vector3(0.82f, 0.78f, 0.66f));
                // The ridge spikes run back along the spine 0.26 apart, and a sine of the index
                // shifts each one's height by up to 0.04 so the ridge looks uneven.
                for (var ridge = 0; ridge < 4; ridge++)
                    Draw(_box, Matrix4x4.CreateScale(0.05f, 0.20f, 0.05f) * Matrix4x4.CreateTranslation(0f, 0.84f + MathF.Sin(ridge * 1.7f) * 0.04f, 0.30f - ridge * 0.26f) * world, body * 0.7f);
            }
        }
        else
        {
            // Bears, hounds and rats are all lean shapes. Any other lean kind gets the same body
            // and head but no ears, snout or tail.
            var isBear = key == "bear" || key == "grizzly" || key == "cavebear" || key == "blackbear" || key == "mossbear";
            var isHoundish = key == "wolf" || key == "warg" || key == "direwolf" || key == "ashwolf" || key == "pup" || key == "fox" || key == "dog" || key == "hyena" || key == "gnoll";
            var isRat = key == "rat";
            var bodyLow = isBear ? 0.46f : 0.38f;
            var bodyLen = isBear ? 1.00f : 1.05f;
            var headFwd = isBear ? 0.60f : 0.66f;
            var ear = head * 0.82f;
            Draw(_box, Matrix4x4.CreateScale(0.45f + (isBear ? 0.12f : 0f), bodyLow, bodyLen) * Matrix4x4.CreateTranslation(0f, isBear ? 0.60f : 0.55f, 0f) * world, body);
            Draw(_box, Matrix4x4.CreateScale(0.28f, 0.28f, 0.40f) * Matrix4x4.CreateTranslation(0f, isBear ? 0.74f : 0.72f, headFwd) * world, head);
            var legLen = isBear ? 0.36f : 0.35f;
            var legWidth = isBear ? 0.16f : 0.12f;
            // The hip height equals the leg length, so the feet reach y = 0 at rest for both bears
            // (0.36) and the other lean animals (0.35).
            DrawLimb(world, -0.16f, legLen, 0.32f, legWidth, legLen, legWidth, stride, boots);
            DrawLimb(world, 0.16f, legLen, 0.32f, legWidth, legLen, legWidth, -stride, boots);
            DrawLimb(world, -0.16f, legLen, -0.32f, legWidth, legLen, legWidth, -stride, boots);
            DrawLimb(world, 0.16f, legLen, -0.32f, legWidth, legLen, legWidth, stride, boots);
            if (isBear)
            {
                Draw(_box, Matrix4x4.CreateScale(0.18f, 0.16f, 0.20f) * Matrix4x4.CreateTranslation(0f, 0.70f, headFwd + 0.26f) * world, head * 0.92f);
                Draw(_box, Matrix4x4.CreateScale(0.10f, 0.10f, 0.06f) * Matrix4x4.CreateTranslation(-0.1f, 0.90f, headFwd - 0.1f) * world, ear);
                Draw(_box, Matrix4x4.CreateScale(0.10f, 0.10f, 0.06f) * Matrix4x4.CreateTranslation(0.1f, 0.90f, headFwd - 0.1f) * world, ear);
                // The hump is drawn behind the shoulders, slightly brighter than the body, so the
                // bear's back reads higher at the front.
                Draw(_box, Matrix4x4.CreateScale(0.50f, 0.18f, 0.50f) * Matrix4x4.CreateTranslation(0f, 0.78f, -0.15f) * world, body * 1.05f);
            }
            else if (isRat)
            {
                Draw(_box, Matrix4x4.CreateScale(0.14f, 0.14f, 0.05f) * Matrix4x4.CreateTranslation(-0.1f, 0.88f, headFwd - 0.06f) * world, ear);
                Draw(_box, Matrix4x4.CreateScale(0.14f, 0.14f, 0.05f) * Matrix4x4.CreateTranslation(0.1f, 0.88f, headFwd - 0.06f) * world, ear);
                // The tail is a thin limb at a steep fixed angle of 1.15, with no stride, so it
                // trails behind without swinging.
                DrawLimb(world, 0f, 0.5f, -0.55f, 0.03f, 0.5f, 0.03f, 1.15f, boots * 0.7f);
            }
            else if (isHoundish)
            {
                Draw(_box, Matrix4x4.CreateScale(0.14f, 0.13f, 0.24f) * Matrix4x4.CreateTranslation(0f, 0.68f, headFwd + 0.32f) * world, head * 0.95f);
                Draw(_box, Matrix4x4.CreateScale(0.09f, 0.13f, 0.05f) * Matrix4x4.CreateTranslation(-0.1f, 0.90f, headFwd - 0.08f) * world, ear);
                Draw(_box, Matrix4x4.CreateScale(0.09f, 0.13f, 0.05f) * Matrix4x4.CreateTranslation(0.1f, 0.90f, headFwd - 0.08f) * world, ear);
                DrawLimb(world, 0f, 0.6f, -0.58f, 0.08f, 0.6f, 0.08f, 0.75f, body * 0.85f);
            }
        }
    }

    /// <summary>The spider silhouette: abdomen, thorax, head, eight legs and two fangs.</summary>
    private void DrawSpiderBody(Matrix4x4 world, Vector3 body, Vector3 head, Vector3 boots, float stride)
    {
        Draw(_box, Matrix4x4.CreateScale(0.52f, 0.34f, 0.52f) * Matrix4x4.CreateTranslation(0f, 0.46f, -0.28f) * world, body);
        Draw(_box, Matrix4x4.CreateScale(0.42f, 0.30f, 0.48f) * Matrix4x4.CreateTranslation(0f, 0.48f, 0.24f) * world, body * 0.9f);
        Draw(_box, Matrix4x4.CreateScale(0.24f, 0.22f, 0.26f) * Matrix4x4.CreateTranslation(0f, 0.52f, 0.54f) * world, head);
        for (var k = 0; k < 4; k++)
        {
            // The leg pairs attach at z = 0.34, 0.10, -0.14 and -0.38. Pairs alternate phase, and
            // each left leg is opposite to its right.
            var attachZ = 0.34f - k * 0.24f;
            var legStride = k % 2 == 0 ? stride : -stride;
            DrawLimb(world, -0.34f, 0.42f, attachZ, 0.06f, 0.42f, 0.06f, legStride, boots);
            DrawLimb(world, 0.34f, 0.42f, attachZ, 0.06f, 0.42f, 0.06f, -legStride, boots);
        }
        // The fangs are short limbs angled ±0.5 under the head and use the leg colour.
        DrawLimb(world, -0.20f, 0.48f, 0.64f, 0.05f, 0.22f, 0.05f, 0.5f, boots);
        DrawLimb(world, 0.20f, 0.48f, 0.64f, 0.05f, 0.22f, 0.05f, -0.5f, boots);
    }
}
