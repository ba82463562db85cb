/*
 * Builds a shop sign entirely from the _box and _cone meshes, each scaled, sometimes rotated,
 * translated and passed to Draw with a flat RGB color. The kind string picks a board color in a
 * first switch and an icon layout in a second switch, and both switches fall back to a default for
 * any kind they do not list. Every piece's local matrix is multiplied on the left of the caller's
 * world matrix, so the whole sign moves, turns and scales with world. The hung flag decides
 * whether a post is drawn and whether the board sits at the world origin or 1.4 units above it.
 */
using System.Numerics;
using Silk.NET.OpenGL;
using Silk.NET.Maths;

namespace Quaririx.Client;

public sealed partial class Renderer : IDisposable
{
    /// <summary>
    /// Draws one sign at world and keeps no state of its own. All output goes through Force and
    /// Draw calls in a fixed order: the optional post, the board, two accent strips, then the icon
    /// pieces. System.Numerics uses row vectors, so a product such as Scale * Rotation *
    /// Translation * world applies the scale first and world last. Each piece is therefore sized
    /// along its own axes, turned about its own center, moved to its spot on the sign, and only
    /// then placed in the scene.
    /// </summary>
    private void DrawShopSign(Matrix4x4 world, string kind, bool hung)
    {
        // The post color is fixed, so it is the same for every kind. Only the board color below
        // depends on kind.
        var post = new Vector3(0.4f, 0.28f, 0.14f);
        // Every branch of the next switch, including default, must assign primary, or the later
        // Draw calls would not compile. accent is assigned once after the switch because it does
        // not vary with kind.
        Vector3 primary;
        Vector3 accent;
        // C# matches string cases exactly and case-sensitively. Any kind not listed here,
        // including null, falls to default. The icon switch further down repeats the same case
        // labels, so a kind added to only one of the two switches gets either its own color or its
        // own icon, but not both.
        switch (kind)
        {
            case "sign_weapons": primary = new Vector3(0.42f, 0.22f, 0.16f); break;
            case "sign_gear": primary = new Vector3(0.28f, 0.34f, 0.48f); break;
            case "sign_potions": primary = new Vector3(0.18f, 0.38f, 0.22f); break;
            case "sign_blacksmith": primary = new Vector3(0.3f, 0.26f, 0.24f); break;
            case "sign_alchemist": primary = new Vector3(0.34f, 0.22f, 0.44f); break;
            case "sign_herbalist": primary = new Vector3(0.2f, 0.42f, 0.22f); break;
            case "sign_leatherworker": primary = new Vector3(0.46f, 0.3f, 0.16f); break;
            case "sign_miner": primary = new Vector3(0.34f, 0.34f, 0.4f); break;
            case "sign_tailor": primary = new Vector3(0.18f, 0.42f, 0.46f); break;
            case "sign_auction": primary = new Vector3(0.55f, 0.42f, 0.14f); break;
            case "sign_inn": primary = new Vector3(0.48f, 0.16f, 0.2f); break;
            case "sign_trainer": primary = new Vector3(0.16f, 0.22f, 0.48f); break;
            case "sign_stable": primary = new Vector3(0.28f, 0.38f, 0.22f); break;
            case "sign_bank": primary = new Vector3(0.52f, 0.42f, 0.12f); break;
            case "sign_merchant": primary = new Vector3(0.44f, 0.28f, 0.18f); break;
            case "sign_jeweler": primary = new Vector3(0.14f, 0.42f, 0.44f); break;
            case "sign_tavern": primary = new Vector3(0.50f, 0.32f, 0.14f); break;
            case "sign_library": primary = new Vector3(0.55f, 0.50f, 0.38f); break;
            case "sign_harbor": primary = new Vector3(0.12f, 0.24f, 0.44f); break;
            case "sign_magic": primary = new Vector3(0.40f, 0.18f, 0.46f); break;
            case "sign_arena": primary = new Vector3(0.50f, 0.12f, 0.14f); break;
            case "sign_fletcher": primary = new Vector3(0.14f, 0.32f, 0.20f); break;
            case "sign_jail": primary = new Vector3(0.24f, 0.24f, 0.26f); break;
            case "sign_crypt": primary = new Vector3(0.20f, 0.24f, 0.22f); break;
            // The red channel here, 0.78, is the largest component of any board color in this
            // switch. By comparison, the next largest red channels are 0.55, used for the auction
            // and library boards.
            case "sign_cooking": primary = new Vector3(0.78f, 0.42f, 0.18f); break;
            case "sign_guild": primary = new Vector3(0.52f, 0.14f, 0.18f); break;
            case "sign_sams_club": primary = new Vector3(0.16f, 0.44f, 0.62f); break;
            // Unlisted kinds get this board color, whose blue channel is the highest. In the
            // second switch they also get the two-panel default icon.
            default: primary = new Vector3(0.32f, 0.22f, 0.48f); break;
        }

        // One accent color serves every kind. It colors the two horizontal strips drawn along the
        // top and bottom of the board.
        accent = new Vector3(0.86f, 0.74f, 0.38f);
        // boardY is the height of the board center in the sign's local space. It is 0 for hung
        // signs, so the board is centered on the world origin, and 1.4 for standing signs, so it
        // sits on top of the post. Every board, strip and icon Y offset below is added to boardY,
        // so the icon follows the board in both cases.
        float boardY = hung ? 0f : 1.4f;
        // Only standing signs get a post. A hung sign draws no support of its own and is just the
        // board, the strips and the icon.
        if (!hung)
        {
            // The label passed to Force is "post" here and becomes "board" before the board is
            // drawn. The icon draws make no further Force call, so they are issued while "board"
            // is the most recent label.
            Force("post");
            // The post is 0.10 square and scaled to 1.40 in Y, then raised 0.70, which is half of
            // that scale. If the box mesh is a unit cube centered on its origin, the post spans Y
            // from 0 to 1.40 and ends exactly at the standing board's center height, boardY = 1.4.
            Draw(_box,
                Matrix4x4.CreateScale(0.10f, 1.40f, 0.10f) *
                Matrix4x4.CreateTranslation(0f, 0.70f, 0f) * world, post);
        }

        // Force runs for every sign, hung or standing, so the "board" label is set even when the
        // post branch was skipped.
        Force("board");
        // The board is 1.55 wide, 0.82 tall and 0.08 deep. Its center is pushed 0.02 forward in Z,
        // in front of the post, which stays centered at Z 0.
        Draw(_box,
            Matrix4x4.CreateScale(1.55f, 0.82f, 0.08f) *
            Matrix4x4.CreateTranslation(0f, boardY, 0.02f) * world, primary);
        // The top accent strip is 0.13 wider than the board (1.68 vs 1.55) and 0.02 deeper (0.10
        // vs 0.08), and its center is 0.01 further forward. For any positive mesh size, these
        // numbers make its front face lie ahead of the board's front face rather than in the same
        // plane. Its 0.38 offset sits just inside half the board's 0.82 height scale, which is
        // 0.41.
        Draw(_box,
            Matrix4x4.CreateScale(1.68f, 0.08f, 0.10f) *
            Matrix4x4.CreateTranslation(0f, boardY + 0.38f, 0.03f) * world, accent);
        // The bottom strip mirrors the top strip. The only difference is the sign of the 0.38
        // offset from boardY.
        Draw(_box,
            Matrix4x4.CreateScale(1.68f, 0.08f, 0.10f) *
            Matrix4x4.CreateTranslation(0f, boardY - 0.38f, 0.03f) * world, accent);

        // All icon pieces are centered at this Z, 0.06 ahead of the board's 0.02 center, so they
        // sit on the board's front. A piece that overlaps another at the same center uses a depth
        // scale of 0.042 or 0.044 instead of 0.04. That extra depth puts its front face ahead of
        // the piece beneath it.
        float iconZ = 0.08f;
        // Each case issues a fixed sequence of Draw calls at offsets from (0, boardY, iconZ), so
        // the icon stays on the board whether the sign is hung or standing. Most pieces use _box;
        // a few cases add a _cone. An unmatched kind, including null, draws the two-panel default
        // icon.
        switch (kind)
        {
            // A tall narrow 0.08 × 0.48 upright, centered 0.04 above the board center, is crossed
            // by a short 0.28-wide bar at -0.08 in a different color.
            case "sign_weapons":
                Draw(_box,
                    Matrix4x4.CreateScale(0.08f, 0.48f, 0.04f) *
                    Matrix4x4.CreateTranslation(0f, boardY + 0.04f, iconZ) * world,
                    new Vector3(0.82f, 0.84f, 0.88f));
                Draw(_box,
                    Matrix4x4.CreateScale(0.28f, 0.06f, 0.04f) *
                    Matrix4x4.CreateTranslation(0f, boardY - 0.08f, iconZ) * world,
                    new Vector3(0.55f, 0.32f, 0.16f));
                break;
            // A 0.28 × 0.32 body is drawn with two 0.12 squares, placed symmetrically at X = ±0.18
            // and 0.16 above the board center. All three pieces share one color.
            case "sign_gear":
                Draw(_box,
                    Matrix4x4.CreateScale(0.28f, 0.32f, 0.04f) *
                    Matrix4x4.CreateTranslation(0f, boardY - 0.02f, iconZ) * world,
                    new Vector3(0.72f, 0.74f, 0.78f));
                Draw(_box,
                    Matrix4x4.CreateScale(0.12f, 0.12f, 0.04f) *
                    Matrix4x4.CreateTranslation(-0.18f, boardY + 0.16f, iconZ) * world,
                    new Vector3(0.72f, 0.74f, 0.78f));
                Draw(_box,
                    Matrix4x4.CreateScale(0.12f, 0.12f, 0.04f) *
                    Matrix4x4.CreateTranslation(0.18f, boardY + 0.16f, iconZ) * world,
                    new Vector3(0.72f, 0.74f, 0.78f));
                break;
            // A small 0.10 × 0.12 piece sits at +0.18, above a larger 0.22 × 0.28 piece at -0.04.
            // The two pieces have different colors.
            case "sign_potions":
                Draw(_box,
                    Matrix4x4.CreateScale(0.10f, 0.12f, 0.04f) *
                    Matrix4x4.CreateTranslation(0f, boardY + 0.18f, iconZ) * world,
                    new Vector3(0.75f, 0.90f, 0.82f));
                Draw(_box,
                    Matrix4x4.CreateScale(0.22f, 0.28f, 0.04f) *
                    Matrix4x4.CreateTranslation(0f, boardY - 0.04f, iconZ) * world,
                    new Vector3(0.82f, 0.18f, 0.16f));
                break;
            // Three horizontal pieces are stacked at -0.02, -0.11 and -0.21, narrowing then
            // widening (0.42, 0.20, 0.32). Two more pieces follow, each turned -0.5 rad, about
            // -28.6 degrees, and placed to the upper right.
            case "sign_blacksmith":
                Draw(_box,
                    Matrix4x4.CreateScale(0.42f, 0.07f, 0.04f) *
                    Matrix4x4.CreateTranslation(0f, boardY - 0.02f, iconZ) * world,
                    new Vector3(0.36f, 0.36f, 0.38f));
                Draw(_box,
                    Matrix4x4.CreateScale(0.20f, 0.12f, 0.04f) *
                    Matrix4x4.CreateTranslation(0f, boardY - 0.11f, iconZ) * world,
                    new Vector3(0.30f, 0.30f, 0.32f));
                Draw(_box,
                    Matrix4x4.CreateScale(0.32f, 0.08f, 0.04f) *
                    Matrix4x4.CreateTranslation(0f, boardY - 0.21f, iconZ) * world,
                    new Vector3(0.28f, 0.28f, 0.30f));
                // The rotation sits between scale and translation, so this 0.04 × 0.20 piece is
                // stretched along its own axes, turned about its own center, and then moved to
                // (0.26, +0.16). If the rotation came after the translation, the piece would swing
                // around the board center instead.
                Draw(_box,
                    Matrix4x4.CreateScale(0.04f, 0.20f, 0.04f) *
                    Matrix4x4.CreateRotationZ(-0.5f) *
                    Matrix4x4.CreateTranslation(0.26f, boardY + 0.16f, iconZ) * world,
                    new Vector3(0.55f, 0.36f, 0.18f));
                // This piece uses the same -0.5 rad turn as the one before it. Its center (0.33,
                // +0.26) is 0.07 to the right of and 0.10 above the previous center (0.26, +0.16),
                // which places it toward that piece's upper end.
                Draw(_box,
                    Matrix4x4.CreateScale(0.15f, 0.08f, 0.04f) *
                    Matrix4x4.CreateRotationZ(-0.5f) *
                    Matrix4x4.CreateTranslation(0.33f, boardY + 0.26f, iconZ) * world,
                    new Vector3(0.62f, 0.64f, 0.68f));
                break;
            // A narrow piece and a small cap above it, at +0.14 and +0.21, sit over a 0.26 square.
            // A 0.20 × 0.14 piece and a 0.05 square are drawn within that square's lower half.
            case "sign_alchemist":
                Draw(_box,
                    Matrix4x4.CreateScale(0.07f, 0.12f, 0.04f) *
                    Matrix4x4.CreateTranslation(0f, boardY + 0.14f, iconZ) * world,
                    new Vector3(0.82f, 0.90f, 0.94f));
                Draw(_box,
                    Matrix4x4.CreateScale(0.09f, 0.05f, 0.04f) *
                    Matrix4x4.CreateTranslation(0f, boardY + 0.21f, iconZ) * world,
                    new Vector3(0.55f, 0.40f, 0.22f));
                Draw(_box,
                    Matrix4x4.CreateScale(0.26f, 0.26f, 0.04f) *
                    Matrix4x4.CreateTranslation(0f, boardY - 0.02f, iconZ) * world,
                    new Vector3(0.76f, 0.86f, 0.92f));
                Draw(_box,
                    Matrix4x4.CreateScale(0.20f, 0.14f, 0.04f) *
                    Matrix4x4.CreateTranslation(0f, boardY - 0.08f, iconZ) * world,
                    new Vector3(0.62f, 0.30f, 0.82f));
                Draw(_box,
                    Matrix4x4.CreateScale(0.05f, 0.05f, 0.04f) *
                    Matrix4x4.CreateTranslation(-0.05f, boardY - 0.12f, iconZ) * world,
                    new Vector3(0.85f, 0.75f, 0.95f));
                break;
            // A 0.34-tall stem sits at the board center. Three leaves are turned alternately
            // (+0.6, -0.6, +0.5 rad) and placed right, left, right, stepping down from +0.08 to
            // -0.14.
            case "sign_herbalist":
                Draw(_box,
                    Matrix4x4.CreateScale(0.04f, 0.34f, 0.04f) *
                    Matrix4x4.CreateTranslation(0f, boardY, iconZ) * world,
                    new Vector3(0.28f, 0.50f, 0.24f));
                Draw(_box,
                    Matrix4x4.CreateScale(0.18f, 0.09f, 0.04f) *
                    Matrix4x4.CreateRotationZ(0.6f) *
                    Matrix4x4.CreateTranslation(0.11f, boardY + 0.08f, iconZ) * world,
                    new Vector3(0.36f, 0.62f, 0.28f));
                Draw(_box,
                    Matrix4x4.CreateScale(0.18f, 0.09f, 0.04f) *
                    Matrix4x4.CreateRotationZ(-0.6f) *
                    Matrix4x4.CreateTranslation(-0.11f, boardY - 0.02f, iconZ) * world,
                    new Vector3(0.30f, 0.56f, 0.26f));
                Draw(_box,
                    Matrix4x4.CreateScale(0.14f, 0.08f, 0.04f) *
                    Matrix4x4.CreateRotationZ(0.5f) *
                    Matrix4x4.CreateTranslation(0.09f, boardY - 0.14f, iconZ) * world,
                    new Vector3(0.32f, 0.58f, 0.30f));
                break;
            // A 0.36 × 0.30 piece and a smaller 0.22 × 0.18 piece are both centered at boardY. Two
            // thin 0.03 lines cross them at ±0.11.
            case "sign_leatherworker":
                Draw(_box,
                    Matrix4x4.CreateScale(0.36f, 0.30f, 0.04f) *
                    Matrix4x4.CreateTranslation(0f, boardY, iconZ) * world,
                    new Vector3(0.55f, 0.36f, 0.20f));
                Draw(_box,
                    Matrix4x4.CreateScale(0.22f, 0.18f, 0.04f) *
                    Matrix4x4.CreateTranslation(0f, boardY, iconZ) * world,
                    new Vector3(0.42f, 0.26f, 0.14f));
                Draw(_box,
                    Matrix4x4.CreateScale(0.30f, 0.03f, 0.04f) *
                    Matrix4x4.CreateTranslation(0f, boardY + 0.11f, iconZ) * world,
                    new Vector3(0.75f, 0.62f, 0.44f));
                Draw(_box,
                    Matrix4x4.CreateScale(0.30f, 0.03f, 0.04f) *
                    Matrix4x4.CreateTranslation(0f, boardY - 0.11f, iconZ) * world,
                    new Vector3(0.75f, 0.62f, 0.44f));
                break;
            // A 0.36-tall upright is centered on the board. Two head pieces are turned +0.55 and
            // -0.55 rad and placed at X -0.13 and +0.13, mirror images about the upright. A
            // 0.14-wide piece at +0.16 joins them.
            case "sign_miner":
                Draw(_box,
                    Matrix4x4.CreateScale(0.05f, 0.36f, 0.04f) *
                    Matrix4x4.CreateTranslation(0f, boardY, iconZ) * world,
                    new Vector3(0.50f, 0.34f, 0.16f));
                Draw(_box,
                    Matrix4x4.CreateScale(0.16f, 0.06f, 0.04f) *
                    Matrix4x4.CreateRotationZ(0.55f) *
                    Matrix4x4.CreateTranslation(-0.13f, boardY + 0.13f, iconZ) * world,
                    new Vector3(0.55f, 0.57f, 0.62f));
                Draw(_box,
                    Matrix4x4.CreateScale(0.16f, 0.06f, 0.04f) *
                    Matrix4x4.CreateRotationZ(-0.55f) *
                    Matrix4x4.CreateTranslation(0.13f, boardY + 0.13f, iconZ) * world,
                    new Vector3(0.55f, 0.57f, 0.62f));
                Draw(_box,
                    Matrix4x4.CreateScale(0.14f, 0.07f, 0.04f) *
                    Matrix4x4.CreateTranslation(0f, boardY + 0.16f, iconZ) * world,
                    new Vector3(0.60f, 0.62f, 0.66f));
                break;
            // The left group at X -0.14 is a 0.16 × 0.26 piece with identical 0.20-wide bars 0.13
            // above and 0.13 below it. The right group is a long thin piece turned -0.5 rad at X
            // 0.12 and a 0.05 square at (0.20, -0.10).
            case "sign_tailor":
                Draw(_box,
                    Matrix4x4.CreateScale(0.16f, 0.26f, 0.04f) *
                    Matrix4x4.CreateTranslation(-0.14f, boardY, iconZ) * world,
                    new Vector3(0.82f, 0.32f, 0.34f));
                Draw(_box,
                    Matrix4x4.CreateScale(0.20f, 0.05f, 0.04f) *
                    Matrix4x4.CreateTranslation(-0.14f, boardY + 0.13f, iconZ) * world,
                    new Vector3(0.60f, 0.46f, 0.30f));
                Draw(_box,
                    Matrix4x4.CreateScale(0.20f, 0.05f, 0.04f) *
                    Matrix4x4.CreateTranslation(-0.14f, boardY - 0.13f, iconZ) * world,
                    new Vector3(0.60f, 0.46f, 0.30f));
                Draw(_box,
                    Matrix4x4.CreateScale(0.035f, 0.34f, 0.04f) *
                    Matrix4x4.CreateRotationZ(-0.5f) *
                    Matrix4x4.CreateTranslation(0.12f, boardY + 0.02f, iconZ) * world,
                    new Vector3(0.8f, 0.82f, 0.86f));
                Draw(_box,
                    Matrix4x4.CreateScale(0.05f, 0.05f, 0.04f) *
                    Matrix4x4.CreateTranslation(0.20f, boardY - 0.10f, iconZ) * world,
                    new Vector3(0.66f, 0.68f, 0.72f));
                break;
            // A 0.32 × 0.16 head at +0.12 sits above a 0.32-tall handle at -0.12. Their centers
            // are 0.24 apart, which equals half the head height plus half the handle height (0.08
            // + 0.16). For a unit box mesh, the head and handle therefore just touch.
            case "sign_auction":
                Draw(_box,
                    Matrix4x4.CreateScale(0.32f, 0.16f, 0.04f) *
                    Matrix4x4.CreateTranslation(0f, boardY + 0.12f, iconZ) * world,
                    new Vector3(0.55f, 0.32f, 0.16f));
                Draw(_box,
                    Matrix4x4.CreateScale(0.06f, 0.32f, 0.04f) *
                    Matrix4x4.CreateTranslation(0f, boardY - 0.12f, iconZ) * world,
                    new Vector3(0.55f, 0.32f, 0.16f));
                // This band shares the head's center and adds 0.002 of depth, so its front face
                // lies ahead of the head it overlaps.
                Draw(_box,
                    Matrix4x4.CreateScale(0.08f, 0.18f, 0.042f) *
                    Matrix4x4.CreateTranslation(0f, boardY + 0.12f, iconZ) * world,
                    new Vector3(0.85f, 0.72f, 0.22f));
                // A wide 0.42 base bar sits at -0.26, below the handle.
                Draw(_box,
                    Matrix4x4.CreateScale(0.42f, 0.06f, 0.04f) *
                    Matrix4x4.CreateTranslation(0f, boardY - 0.26f, iconZ) * world,
                    new Vector3(0.40f, 0.22f, 0.12f));
                break;
            // Two uprights of different heights are placed at X ±0.24: 0.32 tall at +0.04 on the
            // left and 0.20 tall at -0.02 on the right. For a unit box mesh, both bottoms land at
            // boardY - 0.12 (0.04 - 0.16 and -0.02 - 0.10).
            case "sign_inn":
                Draw(_box,
                    Matrix4x4.CreateScale(0.06f, 0.32f, 0.04f) *
                    Matrix4x4.CreateTranslation(-0.24f, boardY + 0.04f, iconZ) * world,
                    new Vector3(0.55f, 0.32f, 0.16f));
                Draw(_box,
                    Matrix4x4.CreateScale(0.06f, 0.20f, 0.04f) *
                    Matrix4x4.CreateTranslation(0.24f, boardY - 0.02f, iconZ) * world,
                    new Vector3(0.55f, 0.32f, 0.16f));
                Draw(_box,
                    Matrix4x4.CreateScale(0.42f, 0.14f, 0.04f) *
                    Matrix4x4.CreateTranslation(0f, boardY - 0.05f, iconZ) * world,
                    new Vector3(0.72f, 0.18f, 0.22f));
                // The 0.042 depth lifts this light piece in front of the 0.42-wide piece it
                // overlaps, at (-0.15, +0.05).
                Draw(_box,
                    Matrix4x4.CreateScale(0.12f, 0.10f, 0.042f) *
                    Matrix4x4.CreateTranslation(-0.15f, boardY + 0.05f, iconZ) * world,
                    new Vector3(0.85f, 0.85f, 0.85f));
                break;
            // A 0.36 square at +0.04 sits over a flipped cone at -0.14 in the same color. A 0.12
            // square at 0.042 depth is drawn on top of the square's center.
            case "sign_trainer":
                Draw(_box,
                    Matrix4x4.CreateScale(0.36f, 0.36f, 0.04f) *
                    Matrix4x4.CreateTranslation(0f, boardY + 0.04f, iconZ) * world,
                    new Vector3(0.72f, 0.74f, 0.78f));
                // Rotating about X by π maps (x, y, z) to (x, -y, -z), so the cone is turned
                // upside down. The 0.36 / 0.36 / 0.04 scale is applied along the cone's own axes
                // before the flip.
                Draw(_cone,
                    Matrix4x4.CreateScale(0.36f, 0.36f, 0.04f) *
                    Matrix4x4.CreateRotationX(MathF.PI) *
                    Matrix4x4.CreateTranslation(0f, boardY - 0.14f, iconZ) * world,
                    new Vector3(0.72f, 0.74f, 0.78f));
                Draw(_box,
                    Matrix4x4.CreateScale(0.12f, 0.12f, 0.042f) *
                    Matrix4x4.CreateTranslation(0f, boardY + 0.04f, iconZ) * world,
                    new Vector3(0.85f, 0.65f, 0.15f));
                break;
            // Two 0.32-tall uprights at X ±0.16 are joined by a 0.40 bar at -0.10. Caps at 0.042
            // depth sit over the upper part of each upright, at +0.18.
            case "sign_stable":
                Draw(_box,
                    Matrix4x4.CreateScale(0.08f, 0.32f, 0.04f) *
                    Matrix4x4.CreateTranslation(-0.16f, boardY + 0.06f, iconZ) * world,
                    new Vector3(0.66f, 0.68f, 0.72f));
                Draw(_box,
                    Matrix4x4.CreateScale(0.08f, 0.32f, 0.04f) *
                    Matrix4x4.CreateTranslation(0.16f, boardY + 0.06f, iconZ) * world,
                    new Vector3(0.66f, 0.68f, 0.72f));
                Draw(_box,
                    Matrix4x4.CreateScale(0.40f, 0.08f, 0.04f) *
                    Matrix4x4.CreateTranslation(0f, boardY - 0.10f, iconZ) * world,
                    new Vector3(0.66f, 0.68f, 0.72f));
                Draw(_box,
                    Matrix4x4.CreateScale(0.12f, 0.08f, 0.042f) *
                    Matrix4x4.CreateTranslation(-0.16f, boardY + 0.18f, iconZ) * world,
                    new Vector3(0.85f, 0.72f, 0.22f));
                Draw(_box,
                    Matrix4x4.CreateScale(0.12f, 0.08f, 0.042f) *
                    Matrix4x4.CreateTranslation(0.16f, boardY + 0.18f, iconZ) * world,
                    new Vector3(0.85f, 0.72f, 0.22f));
                break;
            // A 0.36 square is drawn first. A vertical bar and two horizontal bars, 0.06 above and
            // below its center, follow at 0.042 depth, so they stand in front of the square.
            case "sign_bank":
                Draw(_box,
                    Matrix4x4.CreateScale(0.36f, 0.36f, 0.04f) *
                    Matrix4x4.CreateTranslation(0f, boardY, iconZ) * world,
                    new Vector3(0.85f, 0.72f, 0.22f));
                Draw(_box,
                    Matrix4x4.CreateScale(0.08f, 0.24f, 0.042f) *
                    Matrix4x4.CreateTranslation(0f, boardY, iconZ) * world,
                    new Vector3(0.55f, 0.42f, 0.12f));
                Draw(_box,
                    Matrix4x4.CreateScale(0.20f, 0.08f, 0.042f) *
                    Matrix4x4.CreateTranslation(0f, boardY + 0.06f, iconZ) * world,
                    new Vector3(0.55f, 0.42f, 0.12f));
                Draw(_box,
                    Matrix4x4.CreateScale(0.20f, 0.08f, 0.042f) *
                    Matrix4x4.CreateTranslation(0f, boardY - 0.06f, iconZ) * world,
                    new Vector3(0.55f, 0.42f, 0.12f));
                // This square is thinner (0.038) and centered 0.01 further back (iconZ - 0.01), so
                // its front face lies behind the 0.04-deep square wherever the two overlap. It is
                // offset to (-0.16, -0.10), so it reaches out past that square's lower left.
                Draw(_box,
                    Matrix4x4.CreateScale(0.32f, 0.32f, 0.038f) *
                    Matrix4x4.CreateTranslation(-0.16f, boardY - 0.10f, iconZ - 0.01f) * world,
                    new Vector3(0.70f, 0.58f, 0.18f));
                break;
            // A 0.36 × 0.32 body at -0.06, a 0.20 × 0.10 piece at +0.11 and a 0.26 × 0.08 piece at
            // +0.18 all share one color. A 0.042-deep band at +0.06 stands in front of them.
            case "sign_merchant":
                Draw(_box,
                    Matrix4x4.CreateScale(0.36f, 0.32f, 0.04f) *
                    Matrix4x4.CreateTranslation(0f, boardY - 0.06f, iconZ) * world,
                    new Vector3(0.55f, 0.38f, 0.22f));
                Draw(_box,
                    Matrix4x4.CreateScale(0.20f, 0.10f, 0.04f) *
                    Matrix4x4.CreateTranslation(0f, boardY + 0.11f, iconZ) * world,
                    new Vector3(0.55f, 0.38f, 0.22f));
                Draw(_box,
                    Matrix4x4.CreateScale(0.28f, 0.05f, 0.042f) *
                    Matrix4x4.CreateTranslation(0f, boardY + 0.06f, iconZ) * world,
                    new Vector3(0.85f, 0.72f, 0.22f));
                Draw(_box,
                    Matrix4x4.CreateScale(0.26f, 0.08f, 0.04f) *
                    Matrix4x4.CreateTranslation(0f, boardY + 0.18f, iconZ) * world,
                    new Vector3(0.55f, 0.38f, 0.22f));
                break;
            // A 0.36 × 0.16 top at +0.10 sits over a flipped cone at -0.16 in the same color. A
            // white 0.08 square at (0.16, 0.16) is drawn at 0.042 depth.
            case "sign_jeweler":
                Draw(_box,
                    Matrix4x4.CreateScale(0.36f, 0.16f, 0.04f) *
                    Matrix4x4.CreateTranslation(0f, boardY + 0.10f, iconZ) * world,
                    new Vector3(0.28f, 0.78f, 0.85f));
                Draw(_cone,
                    Matrix4x4.CreateScale(0.36f, 0.36f, 0.04f) *
                    Matrix4x4.CreateRotationX(MathF.PI) *
                    Matrix4x4.CreateTranslation(0f, boardY - 0.16f, iconZ) * world,
                    new Vector3(0.28f, 0.78f, 0.85f));
                Draw(_box,
                    Matrix4x4.CreateScale(0.08f, 0.08f, 0.042f) *
                    Matrix4x4.CreateTranslation(0.16f, boardY + 0.16f, iconZ) * world,
                    new Vector3(1f, 1f, 1f));
                break;
            // A 0.26 × 0.36 body is shifted left to X -0.06. Three pieces at X 0.12 and 0.18 form
            // a loop on its right side. A light 0.32 × 0.12 piece at +0.18 and 0.042 depth covers
            // the body's top.
            case "sign_tavern":
                Draw(_box,
                    Matrix4x4.CreateScale(0.26f, 0.36f, 0.04f) *
                    Matrix4x4.CreateTranslation(-0.06f, boardY - 0.04f, iconZ) * world,
                    new Vector3(0.75f, 0.52f, 0.16f));
                Draw(_box,
                    Matrix4x4.CreateScale(0.14f, 0.06f, 0.04f) *
                    Matrix4x4.CreateTranslation(0.12f, boardY + 0.08f, iconZ) * world,
                    new Vector3(0.75f, 0.52f, 0.16f));
                Draw(_box,
                    Matrix4x4.CreateScale(0.06f, 0.22f, 0.04f) *
                    Matrix4x4.CreateTranslation(0.18f, boardY - 0.02f, iconZ) * world,
                    new Vector3(0.75f, 0.52f, 0.16f));
                Draw(_box,
                    Matrix4x4.CreateScale(0.14f, 0.06f, 0.04f) *
                    Matrix4x4.CreateTranslation(0.12f, boardY - 0.12f, iconZ) * world,
                    new Vector3(0.75f, 0.52f, 0.16f));
                Draw(_box,
                    Matrix4x4.CreateScale(0.32f, 0.12f, 0.042f) *
                    Matrix4x4.CreateTranslation(-0.06f, boardY + 0.18f, iconZ) * world,
                    new Vector3(0.95f, 0.95f, 0.95f));
                break;
            // Two 0.24 × 0.32 pages sit at X ±0.13 with a dark 0.34-tall spine between them at
            // 0.042 depth. Four thin lines follow, two per page, at staggered heights: +0.08 and
            // -0.04 on the left, +0.04 and -0.08 on the right.
            case "sign_library":
                Draw(_box,
                    Matrix4x4.CreateScale(0.24f, 0.32f, 0.04f) *
                    Matrix4x4.CreateTranslation(-0.13f, boardY, iconZ) * world,
                    new Vector3(0.92f, 0.88f, 0.78f));
                Draw(_box,
                    Matrix4x4.CreateScale(0.24f, 0.32f, 0.04f) *
                    Matrix4x4.CreateTranslation(0.13f, boardY, iconZ) * world,
                    new Vector3(0.92f, 0.88f, 0.78f));
                Draw(_box,
                    Matrix4x4.CreateScale(0.04f, 0.34f, 0.042f) *
                    Matrix4x4.CreateTranslation(0f, boardY, iconZ) * world,
                    new Vector3(0.36f, 0.22f, 0.12f));
                Draw(_box,
                    Matrix4x4.CreateScale(0.14f, 0.04f, 0.042f) *
                    Matrix4x4.CreateTranslation(-0.13f, boardY + 0.08f, iconZ) * world,
                    new Vector3(0.20f, 0.20f, 0.20f));
                Draw(_box,
                    Matrix4x4.CreateScale(0.14f, 0.04f, 0.042f) *
                    Matrix4x4.CreateTranslation(-0.13f, boardY - 0.04f, iconZ) * world,
                    new Vector3(0.20f, 0.20f, 0.20f));
                Draw(_box,
                    Matrix4x4.CreateScale(0.14f, 0.04f, 0.042f) *
                    Matrix4x4.CreateTranslation(0.13f, boardY + 0.04f, iconZ) * world,
                    new Vector3(0.20f, 0.20f, 0.20f));
                Draw(_box,
                    Matrix4x4.CreateScale(0.14f, 0.04f, 0.042f) *
                    Matrix4x4.CreateTranslation(0.13f, boardY - 0.08f, iconZ) * world,
                    new Vector3(0.20f, 0.20f, 0.20f));
                break;
            // A 0.42-tall shaft carries a 0.28 crossbar at +0.18. Two 0.18-tall arms at X ±0.14
            // stand on a 0.34 bar at -0.20.
            case "sign_harbor":
                Draw(_box,
                    Matrix4x4.CreateScale(0.06f, 0.42f, 0.04f) *
                    Matrix4x4.CreateTranslation(0f, boardY + 0.04f, iconZ) * world,
                    new Vector3(0.55f, 0.57f, 0.62f));
                Draw(_box,
                    Matrix4x4.CreateScale(0.28f, 0.06f, 0.04f) *
                    Matrix4x4.CreateTranslation(0f, boardY + 0.18f, iconZ) * world,
                    new Vector3(0.42f, 0.28f, 0.18f));
                Draw(_box,
                    Matrix4x4.CreateScale(0.06f, 0.18f, 0.04f) *
                    Matrix4x4.CreateTranslation(-0.14f, boardY - 0.12f, iconZ) * world,
                    new Vector3(0.55f, 0.57f, 0.62f));
                Draw(_box,
                    Matrix4x4.CreateScale(0.06f, 0.18f, 0.04f) *
                    Matrix4x4.CreateTranslation(0.14f, boardY - 0.12f, iconZ) * world,
                    new Vector3(0.55f, 0.57f, 0.62f));
                Draw(_box,
                    Matrix4x4.CreateScale(0.34f, 0.06f, 0.04f) *
                    Matrix4x4.CreateTranslation(0f, boardY - 0.20f, iconZ) * world,
                    new Vector3(0.55f, 0.57f, 0.62f));
                break;
            // A 0.48-wide brim sits at -0.14. An upright cone, left unrotated unlike the flipped
            // cones elsewhere, rises from +0.10. A 0.08 square at 0.042 depth sits on the cone at
            // +0.04.
            case "sign_magic":
                Draw(_box,
                    Matrix4x4.CreateScale(0.48f, 0.06f, 0.04f) *
                    Matrix4x4.CreateTranslation(0f, boardY - 0.14f, iconZ) * world,
                    new Vector3(0.22f, 0.20f, 0.44f));
                Draw(_cone,
                    Matrix4x4.CreateScale(0.32f, 0.42f, 0.04f) *
                    Matrix4x4.CreateTranslation(0f, boardY + 0.10f, iconZ) * world,
                    new Vector3(0.22f, 0.20f, 0.44f));
                Draw(_box,
                    Matrix4x4.CreateScale(0.08f, 0.08f, 0.042f) *
                    Matrix4x4.CreateTranslation(0f, boardY + 0.04f, iconZ) * world,
                    new Vector3(0.85f, 0.72f, 0.22f));
                break;
            // Two 0.44-long pieces are turned +0.7 and -0.7 rad, about ±40.1 degrees, and both are
            // centered on the board, so they cross there. Each gets a short crosspiece offset 0.12
            // to one side and 0.12 down.
            case "sign_arena":
                Draw(_box,
                    Matrix4x4.CreateScale(0.06f, 0.44f, 0.04f) *
                    Matrix4x4.CreateRotationZ(0.7f) *
                    Matrix4x4.CreateTranslation(0f, boardY, iconZ) * world,
                    new Vector3(0.8f, 0.82f, 0.86f));
                // The crosspiece takes the same 0.7 rad turn as its blade. Because it is scaled
                // wide where the blade is scaled tall, its long axis stays perpendicular to the
                // blade's long axis after the turn.
                Draw(_box,
                    Matrix4x4.CreateScale(0.18f, 0.04f, 0.042f) *
                    Matrix4x4.CreateRotationZ(0.7f) *
                    Matrix4x4.CreateTranslation(0.12f, boardY - 0.12f, iconZ) * world,
                    new Vector3(0.55f, 0.32f, 0.16f));
                Draw(_box,
                    Matrix4x4.CreateScale(0.06f, 0.44f, 0.04f) *
                    Matrix4x4.CreateRotationZ(-0.7f) *
                    Matrix4x4.CreateTranslation(0f, boardY, iconZ) * world,
                    new Vector3(0.8f, 0.82f, 0.86f));
                Draw(_box,
                    Matrix4x4.CreateScale(0.18f, 0.04f, 0.042f) *
                    Matrix4x4.CreateRotationZ(-0.7f) *
                    Matrix4x4.CreateTranslation(-0.12f, boardY - 0.12f, iconZ) * world,
                    new Vector3(0.55f, 0.32f, 0.16f));
                break;
            // Two 0.16 pieces are turned ±0.4 rad above and below X -0.20, with a 0.20 upright at
            // -0.24. These are followed by a thin line, a 0.42 shaft, a cone tip and a white
            // square.
            case "sign_fletcher":
                Draw(_box,
                    Matrix4x4.CreateScale(0.04f, 0.16f, 0.04f) *
                    Matrix4x4.CreateRotationZ(0.4f) *
                    Matrix4x4.CreateTranslation(-0.20f, boardY + 0.12f, iconZ) * world,
                    new Vector3(0.55f, 0.32f, 0.16f));
                Draw(_box,
                    Matrix4x4.CreateScale(0.04f, 0.16f, 0.04f) *
                    Matrix4x4.CreateRotationZ(-0.4f) *
                    Matrix4x4.CreateTranslation(-0.20f, boardY - 0.12f, iconZ) * world,
                    new Vector3(0.55f, 0.32f, 0.16f));
                Draw(_box,
                    Matrix4x4.CreateScale(0.04f, 0.20f, 0.04f) *
                    Matrix4x4.CreateTranslation(-0.24f, boardY, iconZ) * world,
                    new Vector3(0.55f, 0.32f, 0.16f));
                // At 0.01 wide and 0.038 deep, centered at iconZ, this line has its front face
                // just behind the shaft that crosses it.
                Draw(_box,
                    Matrix4x4.CreateScale(0.01f, 0.44f, 0.038f) *
                    Matrix4x4.CreateTranslation(-0.12f, boardY, iconZ) * world,
                    new Vector3(0.85f, 0.85f, 0.85f));
                Draw(_box,
                    Matrix4x4.CreateScale(0.42f, 0.03f, 0.042f) *
                    Matrix4x4.CreateTranslation(0.04f, boardY, iconZ) * world,
                    new Vector3(0.65f, 0.42f, 0.22f));
                // Rotating about Z by -π/2 maps local +Y to +X, so the cone's Y axis points right
                // along the shaft. Its center at X 0.24 is near the shaft's right end, which is
                // 0.04 + 0.21 for a unit box mesh. This cone is scaled 0.08 deep, twice the usual
                // icon depth.
                Draw(_cone,
                    Matrix4x4.CreateScale(0.08f, 0.12f, 0.08f) *
                    Matrix4x4.CreateRotationZ(-MathF.PI / 2f) *
                    Matrix4x4.CreateTranslation(0.24f, boardY, iconZ) * world,
                    new Vector3(0.66f, 0.68f, 0.72f));
                Draw(_box,
                    Matrix4x4.CreateScale(0.08f, 0.08f, 0.042f) *
                    Matrix4x4.CreateTranslation(-0.16f, boardY, iconZ) * world,
                    new Vector3(1f, 1f, 1f));
                break;
            // Bars 0.48 wide sit at ±0.18, with three 0.36-tall uprights at X -0.16, 0 and 0.16,
            // all in one color. For a unit box mesh, each upright spans ±0.18 and so reaches the
            // centers of both bars.
            case "sign_jail":
                Draw(_box,
                    Matrix4x4.CreateScale(0.48f, 0.05f, 0.04f) *
                    Matrix4x4.CreateTranslation(0f, boardY + 0.18f, iconZ) * world,
                    new Vector3(0.36f, 0.36f, 0.38f));
                Draw(_box,
                    Matrix4x4.CreateScale(0.48f, 0.05f, 0.04f) *
                    Matrix4x4.CreateTranslation(0f, boardY - 0.18f, iconZ) * world,
                    new Vector3(0.36f, 0.36f, 0.38f));
                Draw(_box,
                    Matrix4x4.CreateScale(0.04f, 0.36f, 0.04f) *
                    Matrix4x4.CreateTranslation(-0.16f, boardY, iconZ) * world,
                    new Vector3(0.36f, 0.36f, 0.38f));
                Draw(_box,
                    Matrix4x4.CreateScale(0.04f, 0.36f, 0.04f) *
                    Matrix4x4.CreateTranslation(0f, boardY, iconZ) * world,
                    new Vector3(0.36f, 0.36f, 0.38f));
                Draw(_box,
                    Matrix4x4.CreateScale(0.04f, 0.36f, 0.04f) *
                    Matrix4x4.CreateTranslation(0.16f, boardY, iconZ) * world,
                    new Vector3(0.36f, 0.36f, 0.38f));
                break;
            // A 0.32 × 0.36 body and a 0.24 × 0.08 top piece at +0.18 share a color. A cross of
            // two 0.042-deep bars is drawn in front of them.
            case "sign_crypt":
                Draw(_box,
                    Matrix4x4.CreateScale(0.32f, 0.36f, 0.04f) *
                    Matrix4x4.CreateTranslation(0f, boardY - 0.04f, iconZ) * world,
                    new Vector3(0.50f, 0.52f, 0.54f));
                Draw(_box,
                    Matrix4x4.CreateScale(0.24f, 0.08f, 0.04f) *
                    Matrix4x4.CreateTranslation(0f, boardY + 0.18f, iconZ) * world,
                    new Vector3(0.50f, 0.52f, 0.54f));
                Draw(_box,
                    Matrix4x4.CreateScale(0.04f, 0.20f, 0.042f) *
                    Matrix4x4.CreateTranslation(0f, boardY - 0.02f, iconZ) * world,
                    new Vector3(0.24f, 0.24f, 0.26f));
                Draw(_box,
                    Matrix4x4.CreateScale(0.14f, 0.04f, 0.042f) *
                    Matrix4x4.CreateTranslation(0f, boardY + 0.04f, iconZ) * world,
                    new Vector3(0.24f, 0.24f, 0.26f));
                break;
            // A 0.26 × 0.30 body sits at (-0.06, -0.02), with a piece turned -0.5 rad at its upper
            // right. Two bands at 0.042 depth cross the body at +0.12 and -0.08. An upright cone
            // at -0.20 is drawn in an orange color (1, 0.55, 0.12).
            case "sign_cooking":
                Draw(_box,
                    Matrix4x4.CreateScale(0.26f, 0.30f, 0.04f) *
                    Matrix4x4.CreateTranslation(-0.06f, boardY - 0.02f, iconZ) * world,
                    new Vector3(0.36f, 0.36f, 0.40f));
                Draw(_box,
                    Matrix4x4.CreateScale(0.05f, 0.34f, 0.04f) *
                    Matrix4x4.CreateRotationZ(-0.5f) *
                    Matrix4x4.CreateTranslation(0.16f, boardY + 0.16f, iconZ) * world,
                    new Vector3(0.36f, 0.36f, 0.40f));
                Draw(_box,
                    Matrix4x4.CreateScale(0.20f, 0.05f, 0.042f) *
                    Matrix4x4.CreateTranslation(-0.06f, boardY + 0.12f, iconZ) * world,
                    new Vector3(0.55f, 0.55f, 0.58f));
                Draw(_box,
                    Matrix4x4.CreateScale(0.10f, 0.05f, 0.042f) *
                    Matrix4x4.CreateTranslation(-0.04f, boardY - 0.08f, iconZ) * world,
                    new Vector3(0.85f, 0.62f, 0.2f));
                Draw(_cone,
                    Matrix4x4.CreateScale(0.10f, 0.14f, 0.04f) *
                    Matrix4x4.CreateTranslation(-0.06f, boardY - 0.20f, iconZ) * world,
                    new Vector3(1f, 0.55f, 0.12f));
                break;
            // A 0.30 × 0.32 body sits over a flipped cone in the same color, with a cross of two
            // 0.042-deep bars in front. Two 0.42 pieces, turned +0.5 and -0.5 rad, flank the body
            // at X -0.34 and +0.34.
            case "sign_guild":
                Draw(_box,
                    Matrix4x4.CreateScale(0.30f, 0.32f, 0.04f) *
                    Matrix4x4.CreateTranslation(0f, boardY + 0.02f, iconZ) * world,
                    new Vector3(0.78f, 0.72f, 0.30f));
                Draw(_cone,
                    Matrix4x4.CreateScale(0.30f, 0.34f, 0.04f) *
                    Matrix4x4.CreateRotationX(MathF.PI) *
                    Matrix4x4.CreateTranslation(0f, boardY - 0.15f, iconZ) * world,
                    new Vector3(0.78f, 0.72f, 0.30f));
                Draw(_box,
                    Matrix4x4.CreateScale(0.04f, 0.34f, 0.042f) *
                    Matrix4x4.CreateTranslation(0f, boardY - 0.02f, iconZ) * world,
                    new Vector3(0.6f, 0.12f, 0.14f));
                Draw(_box,
                    Matrix4x4.CreateScale(0.20f, 0.04f, 0.042f) *
                    Matrix4x4.CreateTranslation(0f, boardY + 0.04f, iconZ) * world,
                    new Vector3(0.6f, 0.12f, 0.14f));
                Draw(_box,
                    Matrix4x4.CreateScale(0.05f, 0.42f, 0.04f) *
                    Matrix4x4.CreateRotationZ(0.5f) *
                    Matrix4x4.CreateTranslation(-0.34f, boardY + 0.02f, iconZ) * world,
                    new Vector3(0.52f, 0.14f, 0.18f));
                Draw(_box,
                    Matrix4x4.CreateScale(0.05f, 0.42f, 0.04f) *
                    Matrix4x4.CreateRotationZ(-0.5f) *
                    Matrix4x4.CreateTranslation(0.34f, boardY + 0.02f, iconZ) * world,
                    new Vector3(0.52f, 0.14f, 0.18f));
                break;
            // A 0.40 × 0.36 panel carries three light 0.26 bars at +0.09, 0 and -0.09; the middle
            // bar is turned 0.18 rad, about 10.3 degrees. Two 0.30 bars at ±0.20 use 0.044, the
            // deepest icon depth in this method.
            case "sign_sams_club":
                Draw(_box,
                    Matrix4x4.CreateScale(0.40f, 0.36f, 0.04f) *
                    Matrix4x4.CreateTranslation(0f, boardY, iconZ) * world,
                    new Vector3(0.12f, 0.40f, 0.60f));
                Draw(_box,
                    Matrix4x4.CreateScale(0.26f, 0.07f, 0.042f) *
                    Matrix4x4.CreateTranslation(0f, boardY + 0.09f, iconZ) * world,
                    new Vector3(0.95f, 0.95f, 0.95f));
                Draw(_box,
                    Matrix4x4.CreateScale(0.26f, 0.07f, 0.042f) *
                    Matrix4x4.CreateRotationZ(0.18f) *
                    Matrix4x4.CreateTranslation(0f, boardY, iconZ) * world,
                    new Vector3(0.95f, 0.95f, 0.95f));
                Draw(_box,
                    Matrix4x4.CreateScale(0.26f, 0.07f, 0.042f) *
                    Matrix4x4.CreateTranslation(0f, boardY - 0.09f, iconZ) * world,
                    new Vector3(0.95f, 0.95f, 0.95f));
                // At 0.044 deep, these bars have the forward-most front face of any box in the
                // icon layer. They sit at ±0.20, just beyond the three 0.042 bars.
                Draw(_box,
                    Matrix4x4.CreateScale(0.30f, 0.05f, 0.044f) *
                    Matrix4x4.CreateTranslation(0f, boardY + 0.20f, iconZ) * world,
                    new Vector3(0.95f, 0.78f, 0.16f));
                Draw(_box,
                    Matrix4x4.CreateScale(0.30f, 0.05f, 0.044f) *
                    Matrix4x4.CreateTranslation(0f, boardY - 0.20f, iconZ) * world,
                    new Vector3(0.95f, 0.78f, 0.16f));
                break;
            // The default icon is two 0.22 × 0.28 panels in different colors at X -0.08 and 0.10.
            // Their centers are 0.18 apart, less than their 0.22 width, so for a unit box mesh the
            // panels overlap in a 0.04-wide strip.
            default:
                Draw(_box,
                    Matrix4x4.CreateScale(0.22f, 0.28f, 0.04f) *
                    Matrix4x4.CreateTranslation(-0.08f, boardY, iconZ) * world,
                    new Vector3(0.90f, 0.82f, 0.55f));
                Draw(_box,
                    Matrix4x4.CreateScale(0.22f, 0.28f, 0.04f) *
                    Matrix4x4.CreateTranslation(0.10f, boardY, iconZ) * world,
                    new Vector3(0.55f, 0.72f, 0.90f));
                break;
        }
    }
}
