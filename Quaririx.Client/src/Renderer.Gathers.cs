/*
 * Builds the 3D look of each gatherable item out of a few primitive meshes. DrawGatherModel picks
 * a recipe by its kind string and makes one draw per part. The first group of recipes builds each
 * part's matrix inline from scale, an optional rotation and a translation in item space, then
 * multiplies by the caller's world matrix and passes the result to Draw with one of the renderer's
 * shared meshes and a color. The later group passes position, size and color to DrawBox, DrawCone,
 * DrawOrb and DrawDisc2, together with a GatherContext that carries the same world matrix and this
 * renderer. The method keeps no state of its own between calls.
 */
using Silk.NET.OpenGL;
using System.Numerics;

namespace Quaririx.Client;

public sealed partial class Renderer : IDisposable
{
    /// <summary>
    /// Draws the item named by kind at the place and orientation given by world. System.Numerics
    /// matrices multiply row vectors on the left, so in Scale * Rotation * Translation * world each
    /// part is first sized, then turned about its own center, then moved to its spot inside the
    /// item, and only then placed in the world. Every part of a recipe shares the same world
    /// matrix, so moving or rotating world carries the whole item along unchanged. A kind that
    /// matches no case, including null, draws the default sprig instead of throwing.
    /// </summary>
    private void DrawGatherModel(string kind, Matrix4x4 world)
    {
        // The struct's fields are written one by one, not through a constructor. A struct local
        // must be definitely assigned before it can be passed by ref to the helpers below, and
        // these two writes are what make that so. Both are set before the switch, so every helper
        // call sees the same world and owner.
        GatherContext context;
        context.world = world;
        context.Owner = this;
        // Colors shared by several recipes. green is used by bloom, flower, berry, fern_clump and
        // the default sprig, stem only by cap, and bright by coin and locket. Changing one of them
        // recolors every recipe that uses it.
        var green = new Vector3(0.22f, 0.48f, 0.18f);
        var stem = new Vector3(0.42f, 0.30f, 0.16f);
        var bright = new Vector3(0.86f, 0.72f, 0.28f);
        // C# string switches use exact, case-sensitive ordinal matching, so "Bloom" or "bloom "
        // falls through to default. The case labels are constants, so each kind maps to at most
        // one recipe.
        switch (kind)
        {
            // Worked example of the composition: a local point (0, 1, 0) on the cone becomes (0,
            // 0.22, 0) after the scale and (0, 0.40, 0) after the translation, and only then is
            // world applied.
            case "bloom":
                Draw(_cone, Matrix4x4.CreateScale(0.28f, 0.22f, 0.28f) * Matrix4x4.CreateTranslation(0f, 0.18f, 0f) * world, green);
                // The box's translation (0.32) is higher than the cone's (0.18), so the small
                // colored box sits above the green cone.
                Draw(_box, Matrix4x4.CreateScale(0.10f, 0.08f, 0.10f) * Matrix4x4.CreateTranslation(0f, 0.32f, 0f) * world, new Vector3(0.90f, 0.45f, 0.62f));
                break;
            case "flower":
                Draw(_cone, Matrix4x4.CreateScale(0.30f, 0.24f, 0.30f) * Matrix4x4.CreateTranslation(0f, 0.16f, 0f) * world, green);
                // The three boxes are offset in both X and Z, by about ±0.10 and up to 0.12, and
                // use slightly different sizes and heights, so they spread around the cone's top
                // instead of stacking in one spot.
                Draw(_box, Matrix4x4.CreateScale(0.10f, 0.10f, 0.10f) * Matrix4x4.CreateTranslation(0.10f, 0.30f, 0.03f) * world, new Vector3(0.85f, 0.35f, 0.45f));
                Draw(_box, Matrix4x4.CreateScale(0.09f, 0.09f, 0.09f) * Matrix4x4.CreateTranslation(-0.10f, 0.27f, -0.05f) * world, new Vector3(0.92f, 0.82f, 0.28f));
                Draw(_box, Matrix4x4.CreateScale(0.08f, 0.08f, 0.08f) * Matrix4x4.CreateTranslation(0.01f, 0.28f, -0.12f) * world, new Vector3(0.75f, 0.45f, 0.85f));
                break;
            case "cap":
                // The stem box is stretched in Y (0.16) and narrow in X and Z (0.06). The cap cone
                // is wide and short and centered higher (0.22), over the stem.
                Draw(_box, Matrix4x4.CreateScale(0.06f, 0.16f, 0.06f) * Matrix4x4.CreateTranslation(0f, 0.10f, 0f) * world, stem);
                Draw(_cone, Matrix4x4.CreateScale(0.22f, 0.12f, 0.22f) * Matrix4x4.CreateTranslation(0f, 0.22f, 0f) * world, new Vector3(0.62f, 0.28f, 0.22f));
                break;
            case "berry":
                Draw(_cone, Matrix4x4.CreateScale(0.32f, 0.24f, 0.32f) * Matrix4x4.CreateTranslation(0f, 0.16f, 0f) * world, green);
                // A single berry is offset to one side (x 0.08, z 0.04) rather than centered on
                // the bush.
                Draw(_box, Matrix4x4.CreateScale(0.06f, 0.06f, 0.06f) * Matrix4x4.CreateTranslation(0.08f, 0.28f, 0.04f) * world, new Vector3(0.75f, 0.16f, 0.18f));
                break;
            case "root":
                Draw(_box, Matrix4x4.CreateScale(0.28f, 0.08f, 0.16f) * Matrix4x4.CreateTranslation(0f, 0.05f, 0f) * world, new Vector3(0.45f, 0.32f, 0.18f));
                break;
            // In each stalk the translation's Y is about half the scale's Y (0.55 → 0.28, 0.70 →
            // 0.35). The standing stalks in later recipes such as herb, nettle, mint and garlic
            // follow the same pattern. Keep it when changing a height.
            case "reed_clump":
                Draw(_box, Matrix4x4.CreateScale(0.04f, 0.55f, 0.04f) * Matrix4x4.CreateTranslation(-0.08f, 0.28f, 0f) * world, new Vector3(0.35f, 0.55f, 0.22f));
                Draw(_box, Matrix4x4.CreateScale(0.04f, 0.70f, 0.04f) * Matrix4x4.CreateTranslation(0.06f, 0.35f, 0.04f) * world, new Vector3(0.30f, 0.50f, 0.20f));
                break;
            case "fern_clump":
                // The rotation sits between scale and translation, so each leaf tilts about its
                // own center before it is moved off to the side. Placing the rotation after the
                // translation would swing the leaf around the item's origin instead. The angles
                // are in radians: 0.6 is about 34 degrees and −0.5 about 29 degrees the other way.
                Draw(_box, Matrix4x4.CreateScale(0.22f, 0.04f, 0.10f) * Matrix4x4.CreateRotationZ(0.6f) * Matrix4x4.CreateTranslation(0.08f, 0.12f, 0f) * world, green);
                Draw(_box, Matrix4x4.CreateScale(0.22f, 0.04f, 0.10f) * Matrix4x4.CreateRotationZ(-0.5f) * Matrix4x4.CreateTranslation(-0.08f, 0.12f, 0.04f) * world, green);
                break;
            // Flat pieces such as coin and page are a single box with a small Y scale (0.03,
            // 0.02), lifted slightly (0.04).
            case "coin":
                Draw(_box, Matrix4x4.CreateScale(0.16f, 0.03f, 0.16f) * Matrix4x4.CreateTranslation(0f, 0.04f, 0f) * world, bright);
                break;
            case "page":
                Draw(_box, Matrix4x4.CreateScale(0.18f, 0.02f, 0.14f) * Matrix4x4.CreateTranslation(0f, 0.04f, 0f) * world, new Vector3(0.86f, 0.82f, 0.68f));
                break;
            // The shard is one cone stretched in Y (0.28) and lifted 0.14, half its Y scale.
            case "shard":
                Draw(_cone, Matrix4x4.CreateScale(0.12f, 0.28f, 0.12f) * Matrix4x4.CreateTranslation(0f, 0.14f, 0f) * world, new Vector3(0.55f, 0.75f, 0.95f));
                break;
            case "locket":
                Draw(_box, Matrix4x4.CreateScale(0.10f, 0.12f, 0.04f) * Matrix4x4.CreateTranslation(0f, 0.08f, 0f) * world, bright);
                break;
            case "token":
                Draw(_box, Matrix4x4.CreateScale(0.12f, 0.06f, 0.12f) * Matrix4x4.CreateTranslation(0f, 0.05f, 0f) * world, new Vector3(0.45f, 0.45f, 0.42f));
                break;
            case "satchel":
                Draw(_box, Matrix4x4.CreateScale(0.22f, 0.16f, 0.14f) * Matrix4x4.CreateTranslation(0f, 0.10f, 0f) * world, new Vector3(0.42f, 0.28f, 0.16f));
                break;
            // Like the other one-part recipes, idol is sized and lifted in item space only; its
            // look comes entirely from the box scale and the color.
            case "idol":
                Draw(_box, Matrix4x4.CreateScale(0.10f, 0.22f, 0.08f) * Matrix4x4.CreateTranslation(0f, 0.12f, 0f) * world, new Vector3(0.55f, 0.42f, 0.28f));
                break;
            case "feather":
                Draw(_box, Matrix4x4.CreateScale(0.04f, 0.02f, 0.22f) * Matrix4x4.CreateTranslation(0f, 0.04f, 0f) * world, new Vector3(0.15f, 0.15f, 0.18f));
                break;
            // The two side leaves mirror each other. The Z rotations are ±0.6 and the X offsets
            // ±0.08, but their heights (0.20 and 0.16) and Z offsets (±0.02) differ, so the pair
            // is not exactly symmetric.
            case "herb":
                Draw(_box, Matrix4x4.CreateScale(0.03f, 0.32f, 0.03f) * Matrix4x4.CreateTranslation(0f, 0.16f, 0f) * world, new Vector3(0.20f, 0.45f, 0.18f));
                Draw(_box, Matrix4x4.CreateScale(0.08f, 0.18f, 0.03f) * Matrix4x4.CreateRotationZ(0.6f) * Matrix4x4.CreateTranslation(0.08f, 0.20f, 0.02f) * world, new Vector3(0.75f, 0.85f, 0.90f));
                Draw(_box, Matrix4x4.CreateScale(0.08f, 0.18f, 0.03f) * Matrix4x4.CreateRotationZ(-0.6f) * Matrix4x4.CreateTranslation(-0.08f, 0.16f, -0.02f) * world, new Vector3(0.75f, 0.85f, 0.90f));
                // CreateScale with one float scales all three axes equally, so the orb keeps its
                // proportions at 0.07.
                Draw(_orb, Matrix4x4.CreateScale(0.07f) * Matrix4x4.CreateTranslation(0f, 0.32f, 0f) * world, new Vector3(0.95f, 0.95f, 0.98f));
                break;
            case "nettle":
                Draw(_box, Matrix4x4.CreateScale(0.04f, 0.38f, 0.04f) * Matrix4x4.CreateTranslation(0f, 0.19f, 0f) * world, new Vector3(0.12f, 0.38f, 0.15f));
                Draw(_box, Matrix4x4.CreateScale(0.03f, 0.22f, 0.03f) * Matrix4x4.CreateRotationZ(0.5f) * Matrix4x4.CreateTranslation(0.06f, 0.22f, 0.04f) * world, new Vector3(0.12f, 0.38f, 0.15f));
                Draw(_box, Matrix4x4.CreateScale(0.03f, 0.22f, 0.03f) * Matrix4x4.CreateRotationZ(-0.5f) * Matrix4x4.CreateTranslation(-0.06f, 0.18f, -0.04f) * world, new Vector3(0.12f, 0.38f, 0.15f));
                // Rotating about Z by θ sends a row vector (0, 1, 0) to (−sin θ, cos θ, 0). With
                // −1.57 this is about (+1, 0, 0), and with +1.57 about (−1, 0, 0). So the cone
                // placed at x = +0.03 has its +Y axis turned toward +X, and the one at x = −0.03
                // toward −X, each pointing away from the stalk. The angle is close to π/2 but not
                // exactly.
                Draw(_cone, Matrix4x4.CreateScale(0.04f, 0.06f, 0.04f) * Matrix4x4.CreateRotationZ(-1.57f) * Matrix4x4.CreateTranslation(0.03f, 0.28f, 0f) * world, new Vector3(0.72f, 0.85f, 0.25f));
                Draw(_cone, Matrix4x4.CreateScale(0.04f, 0.06f, 0.04f) * Matrix4x4.CreateRotationZ(1.57f) * Matrix4x4.CreateTranslation(-0.03f, 0.15f, 0f) * world, new Vector3(0.72f, 0.85f, 0.25f));
                break;
            case "thistle":
                Draw(_box, Matrix4x4.CreateScale(0.05f, 0.28f, 0.05f) * Matrix4x4.CreateTranslation(0f, 0.14f, 0f) * world, new Vector3(0.15f, 0.42f, 0.18f));
                Draw(_box, Matrix4x4.CreateScale(0.16f, 0.04f, 0.06f) * Matrix4x4.CreateRotationZ(0.4f) * Matrix4x4.CreateTranslation(0.08f, 0.15f, 0.02f) * world, new Vector3(0.15f, 0.42f, 0.18f));
                Draw(_box, Matrix4x4.CreateScale(0.14f, 0.04f, 0.06f) * Matrix4x4.CreateRotationZ(-0.4f) * Matrix4x4.CreateTranslation(-0.08f, 0.20f, -0.02f) * world, new Vector3(0.15f, 0.42f, 0.18f));
                // The orb (center height 0.32) is drawn before the wider, flatter cone just below
                // it (0.26). Both belong to the head above the stalk and side leaves.
                Draw(_orb, Matrix4x4.CreateScale(0.12f) * Matrix4x4.CreateTranslation(0f, 0.32f, 0f) * world, new Vector3(0.68f, 0.18f, 0.82f));
                Draw(_cone, Matrix4x4.CreateScale(0.14f, 0.08f, 0.14f) * Matrix4x4.CreateTranslation(0f, 0.26f, 0f) * world, new Vector3(0.25f, 0.50f, 0.28f));
                break;
            // Four leaves on a short stem, all at height 0.08 and each 0.08 from the center along
            // +X, +Z, −X or −Z.
            case "clover":
                Draw(_box, Matrix4x4.CreateScale(0.02f, 0.08f, 0.02f) * Matrix4x4.CreateTranslation(0f, 0.04f, 0f) * world, new Vector3(0.18f, 0.58f, 0.15f));
                // Disc parts keep a Y scale of 1 while X and Z set the footprint. Leaves on the X
                // axis use 0.11 × 0.07 and leaves on the Z axis 0.07 × 0.11, so each leaf is
                // longer in the direction it points out.
                Draw(_disc, Matrix4x4.CreateScale(0.11f, 1f, 0.07f) * Matrix4x4.CreateTranslation(0.08f, 0.08f, 0f) * world, new Vector3(0.35f, 0.85f, 0.22f));
                Draw(_disc, Matrix4x4.CreateScale(0.07f, 1f, 0.11f) * Matrix4x4.CreateTranslation(0f, 0.08f, 0.08f) * world, new Vector3(0.18f, 0.62f, 0.15f));
                Draw(_disc, Matrix4x4.CreateScale(0.11f, 1f, 0.07f) * Matrix4x4.CreateTranslation(-0.08f, 0.08f, 0f) * world, new Vector3(0.15f, 0.58f, 0.12f));
                Draw(_disc, Matrix4x4.CreateScale(0.07f, 1f, 0.11f) * Matrix4x4.CreateTranslation(0f, 0.08f, -0.08f) * world, new Vector3(0.18f, 0.62f, 0.15f));
                break;
            case "moss":
                Draw(_box, Matrix4x4.CreateScale(0.28f, 0.10f, 0.24f) * Matrix4x4.CreateTranslation(-0.06f, 0.05f, 0.04f) * world, new Vector3(0.26f, 0.44f, 0.15f));
                Draw(_box, Matrix4x4.CreateScale(0.20f, 0.14f, 0.20f) * Matrix4x4.CreateTranslation(0.06f, 0.07f, -0.06f) * world, new Vector3(0.36f, 0.52f, 0.18f));
                Draw(_box, Matrix4x4.CreateScale(0.16f, 0.08f, 0.16f) * Matrix4x4.CreateTranslation(-0.12f, 0.04f, -0.10f) * world, new Vector3(0.32f, 0.42f, 0.12f));
                break;
            case "orchid":
                Draw(_box, Matrix4x4.CreateScale(0.03f, 0.35f, 0.03f) * Matrix4x4.CreateTranslation(0f, 0.17f, 0f) * world, new Vector3(0.18f, 0.38f, 0.22f));
                Draw(_box, Matrix4x4.CreateScale(0.16f, 0.06f, 0.04f) * Matrix4x4.CreateRotationZ(0.2f) * Matrix4x4.CreateTranslation(0.10f, 0.28f, 0f) * world, new Vector3(0.85f, 0.92f, 0.98f));
                Draw(_box, Matrix4x4.CreateScale(0.16f, 0.06f, 0.04f) * Matrix4x4.CreateRotationZ(-0.2f) * Matrix4x4.CreateTranslation(-0.10f, 0.28f, 0f) * world, new Vector3(0.85f, 0.92f, 0.98f));
                Draw(_box, Matrix4x4.CreateScale(0.04f, 0.18f, 0.04f) * Matrix4x4.CreateTranslation(0f, 0.36f, 0.02f) * world, new Vector3(0.85f, 0.92f, 0.98f));
                // CreateRotationX(MathF.PI) turns the cone a half turn about X, so its +Y axis
                // points to −Y. This flips the cone upside down below the petals (0.24 versus
                // 0.28).
                Draw(_cone, Matrix4x4.CreateScale(0.06f, 0.10f, 0.06f) * Matrix4x4.CreateRotationX(MathF.PI) * Matrix4x4.CreateTranslation(0f, 0.24f, 0.04f) * world, new Vector3(0.62f, 0.32f, 0.85f));
                break;
            case "lily":
                // The pad disc has the largest footprint here (0.42 × 0.38) and sits lowest
                // (0.01). The flower cone and center box stack on it at 0.08 and 0.14.
                Draw(_disc, Matrix4x4.CreateScale(0.42f, 1f, 0.38f) * Matrix4x4.CreateTranslation(0f, 0.01f, 0f) * world, new Vector3(0.14f, 0.52f, 0.22f));
                Draw(_cone, Matrix4x4.CreateScale(0.18f, 0.16f, 0.18f) * Matrix4x4.CreateTranslation(0f, 0.08f, 0f) * world, new Vector3(0.95f, 0.65f, 0.78f));
                Draw(_box, Matrix4x4.CreateScale(0.06f, 0.06f, 0.06f) * Matrix4x4.CreateTranslation(0f, 0.14f, 0f) * world, new Vector3(0.92f, 0.82f, 0.18f));
                break;
            case "sage":
                // Four leaves lean outward in pairs: two tilted ±0.4 about X and pushed ±0.06
                // along Z, two tilted ±0.5 about Z and pushed ±0.08 along X. Each pair uses
                // slightly different heights and shades so the clump looks uneven.
                Draw(_box, Matrix4x4.CreateScale(0.16f, 0.12f, 0.24f) * Matrix4x4.CreateRotationX(0.4f) * Matrix4x4.CreateTranslation(0f, 0.10f, -0.06f) * world, new Vector3(0.45f, 0.58f, 0.48f));
                Draw(_box, Matrix4x4.CreateScale(0.16f, 0.12f, 0.24f) * Matrix4x4.CreateRotationX(-0.4f) * Matrix4x4.CreateTranslation(0f, 0.12f, 0.06f) * world, new Vector3(0.42f, 0.55f, 0.45f));
                Draw(_box, Matrix4x4.CreateScale(0.24f, 0.12f, 0.16f) * Matrix4x4.CreateRotationZ(0.5f) * Matrix4x4.CreateTranslation(0.08f, 0.11f, 0f) * world, new Vector3(0.48f, 0.62f, 0.52f));
                Draw(_box, Matrix4x4.CreateScale(0.24f, 0.12f, 0.16f) * Matrix4x4.CreateRotationZ(-0.5f) * Matrix4x4.CreateTranslation(-0.08f, 0.09f, 0f) * world, new Vector3(0.38f, 0.52f, 0.42f));
                break;
            case "mint":
                Draw(_box, Matrix4x4.CreateScale(0.04f, 0.36f, 0.04f) * Matrix4x4.CreateTranslation(0f, 0.18f, 0f) * world, new Vector3(0.12f, 0.58f, 0.24f));
                Draw(_box, Matrix4x4.CreateScale(0.16f, 0.03f, 0.08f) * Matrix4x4.CreateTranslation(0.08f, 0.14f, 0f) * world, new Vector3(0.15f, 0.64f, 0.28f));
                Draw(_box, Matrix4x4.CreateScale(0.16f, 0.03f, 0.08f) * Matrix4x4.CreateTranslation(-0.08f, 0.22f, 0f) * world, new Vector3(0.15f, 0.64f, 0.28f));
                // The two flower orbs sit at different heights (0.28 and 0.20) and on opposite Z
                // sides (±0.04), both using the uniform-scale overload.
                Draw(_orb, Matrix4x4.CreateScale(0.05f) * Matrix4x4.CreateTranslation(0f, 0.28f, 0.04f) * world, new Vector3(0.76f, 0.62f, 0.92f));
                Draw(_orb, Matrix4x4.CreateScale(0.05f) * Matrix4x4.CreateTranslation(0f, 0.20f, -0.04f) * world, new Vector3(0.76f, 0.62f, 0.92f));
                break;
            case "garlic":
                // This orb uses a non-uniform scale (0.13, 0.11, 0.13), so the bulb is slightly
                // squashed in Y. The top orb at 0.44 uses uniform scale.
                Draw(_orb, Matrix4x4.CreateScale(0.13f, 0.11f, 0.13f) * Matrix4x4.CreateTranslation(0f, 0.06f, 0f) * world, new Vector3(0.92f, 0.92f, 0.88f));
                Draw(_box, Matrix4x4.CreateScale(0.03f, 0.42f, 0.03f) * Matrix4x4.CreateTranslation(0f, 0.21f, 0f) * world, new Vector3(0.24f, 0.58f, 0.18f));
                Draw(_orb, Matrix4x4.CreateScale(0.10f) * Matrix4x4.CreateTranslation(0f, 0.44f, 0f) * world, new Vector3(0.96f, 0.96f, 0.96f));
                break;
            case "nightshade":
                Draw(_box, Matrix4x4.CreateScale(0.04f, 0.32f, 0.04f) * Matrix4x4.CreateTranslation(0f, 0.16f, 0f) * world, new Vector3(0.14f, 0.12f, 0.22f));
                Draw(_box, Matrix4x4.CreateScale(0.15f, 0.04f, 0.11f) * Matrix4x4.CreateRotationZ(0.4f) * Matrix4x4.CreateTranslation(0.06f, 0.20f, 0.02f) * world, new Vector3(0.16f, 0.14f, 0.26f));
                Draw(_box, Matrix4x4.CreateScale(0.15f, 0.04f, 0.11f) * Matrix4x4.CreateRotationZ(-0.4f) * Matrix4x4.CreateTranslation(-0.06f, 0.15f, -0.02f) * world, new Vector3(0.16f, 0.14f, 0.26f));
                // The dark berry orb is offset in X and Z and hangs lower (0.12) than the leaves
                // (0.15 to 0.20).
                Draw(_orb, Matrix4x4.CreateScale(0.08f) * Matrix4x4.CreateTranslation(0.04f, 0.12f, 0.08f) * world, new Vector3(0.06f, 0.06f, 0.10f));
                Draw(_box, Matrix4x4.CreateScale(0.06f, 0.06f, 0.02f) * Matrix4x4.CreateTranslation(-0.06f, 0.24f, 0.04f) * world, new Vector3(0.55f, 0.16f, 0.72f));
                break;
            case "mandrake":
                // The body is tilted 0.15 rad about Z. The two legs below it mirror each other
                // with ±0.4 tilts and ±0.04/±0.02 offsets, and a wide flat cone (0.38 across) is
                // placed on top.
                Draw(_box, Matrix4x4.CreateScale(0.14f, 0.20f, 0.12f) * Matrix4x4.CreateRotationZ(0.15f) * Matrix4x4.CreateTranslation(0f, 0.10f, 0f) * world, new Vector3(0.52f, 0.38f, 0.22f));
                Draw(_box, Matrix4x4.CreateScale(0.06f, 0.11f, 0.06f) * Matrix4x4.CreateRotationZ(0.4f) * Matrix4x4.CreateTranslation(0.04f, 0.04f, 0.02f) * world, new Vector3(0.46f, 0.32f, 0.18f));
                Draw(_box, Matrix4x4.CreateScale(0.06f, 0.11f, 0.06f) * Matrix4x4.CreateRotationZ(-0.4f) * Matrix4x4.CreateTranslation(-0.04f, 0.04f, -0.02f) * world, new Vector3(0.46f, 0.32f, 0.18f));
                Draw(_cone, Matrix4x4.CreateScale(0.38f, 0.12f, 0.38f) * Matrix4x4.CreateTranslation(0f, 0.22f, 0f) * world, new Vector3(0.12f, 0.44f, 0.18f));
                break;
            case "glowcap":
                // A stem, a cap cone and an orb of the same light-blue family, stacked at 0.10,
                // 0.22 and 0.28.
                Draw(_box, Matrix4x4.CreateScale(0.06f, 0.20f, 0.06f) * Matrix4x4.CreateTranslation(0f, 0.10f, 0f) * world, new Vector3(0.68f, 0.88f, 0.98f));
                Draw(_cone, Matrix4x4.CreateScale(0.24f, 0.15f, 0.24f) * Matrix4x4.CreateTranslation(0f, 0.22f, 0f) * world, new Vector3(0.18f, 0.52f, 0.92f));
                Draw(_orb, Matrix4x4.CreateScale(0.12f) * Matrix4x4.CreateTranslation(0f, 0.28f, 0f) * world, new Vector3(0.34f, 0.68f, 1.00f));
                break;
            case "bloodrose":
                // The stem leans −0.2 rad about Z and is shifted to x 0.04. The bloom parts sit at
                // x −0.02, over the leaning stem rather than over the item's origin.
                Draw(_box, Matrix4x4.CreateScale(0.04f, 0.34f, 0.04f) * Matrix4x4.CreateRotationZ(-0.2f) * Matrix4x4.CreateTranslation(0.04f, 0.17f, 0f) * world, new Vector3(0.14f, 0.42f, 0.16f));
                Draw(_cone, Matrix4x4.CreateScale(0.20f, 0.16f, 0.20f) * Matrix4x4.CreateTranslation(-0.02f, 0.32f, 0f) * world, new Vector3(0.78f, 0.06f, 0.12f));
                Draw(_box, Matrix4x4.CreateScale(0.12f, 0.12f, 0.12f) * Matrix4x4.CreateTranslation(-0.02f, 0.38f, 0f) * world, new Vector3(0.92f, 0.12f, 0.18f));
                break;
            case "sunpetal":
                Draw(_box, Matrix4x4.CreateScale(0.04f, 0.35f, 0.04f) * Matrix4x4.CreateTranslation(0f, 0.17f, 0f) * world, new Vector3(0.24f, 0.58f, 0.20f));
                Draw(_disc, Matrix4x4.CreateScale(0.28f, 1f, 0.28f) * Matrix4x4.CreateTranslation(0f, 0.34f, 0f) * world, new Vector3(0.98f, 0.82f, 0.12f));
                // The smaller center disc is raised 0.005 above the larger petal disc (0.345
                // versus 0.34), so the two are not placed at the same height.
                Draw(_disc, Matrix4x4.CreateScale(0.14f, 1f, 0.14f) * Matrix4x4.CreateTranslation(0f, 0.345f, 0f) * world, new Vector3(0.35f, 0.22f, 0.12f));
                break;
            case "frostbloom":
                Draw(_box, Matrix4x4.CreateScale(0.04f, 0.28f, 0.04f) * Matrix4x4.CreateTranslation(0f, 0.14f, 0f) * world, new Vector3(0.72f, 0.92f, 0.98f));
                // Rotating about X by θ sends (0, 1, 0) to (0, cos θ, sin θ). At 1.57 that is
                // about (0, 0, 1), so this cone's +Y axis points along +Z. Because the scale comes
                // first, the cone's 0.15 Y extent ends up along Z after the turn.
                Draw(_cone, Matrix4x4.CreateScale(0.24f, 0.15f, 0.24f) * Matrix4x4.CreateRotationX(1.57f) * Matrix4x4.CreateTranslation(0f, 0.26f, 0f) * world, new Vector3(0.62f, 0.88f, 0.96f));
                Draw(_cone, Matrix4x4.CreateScale(0.15f, 0.24f, 0.15f) * Matrix4x4.CreateTranslation(0f, 0.28f, 0f) * world, new Vector3(0.78f, 0.95f, 1.00f));
                break;
            // From here on recipes go through the helpers instead of building matrices inline.
            // DrawBox and DrawCone take a position, a size vector, a color and two trailing
            // floats, and the second float is 0f in every call shown. DrawOrb takes a single size
            // float. DrawDisc2 takes two size floats. Every helper receives the shared context by
            // ref.
            case "gem":
                DrawCone(new Vector3(0f, 0.12f, 0f), new Vector3(0.15f, 0.24f, 0.15f), new Vector3(0.70f, 0.32f, 0.82f), 0f, 0f, ref context);
                DrawOrb(new Vector3(0f, 0.05f, 0f), 0.10f, new Vector3(0.86f, 0.74f, 0.92f), ref context);
                break;
            case "ore_chunk":
                // The main block passes 0.2 as its first trailing float, while the smaller block
                // beside it passes 0. The two orbs are set on the block's surface region at
                // different heights and sides.
                DrawBox(new Vector3(0f, 0.10f, 0f), new Vector3(0.26f, 0.20f, 0.24f), new Vector3(0.46f, 0.43f, 0.40f), 0.2f, 0f, ref context);
                DrawBox(new Vector3(0.10f, 0.08f, -0.06f), new Vector3(0.15f, 0.14f, 0.15f), new Vector3(0.38f, 0.35f, 0.31f), 0f, 0f, ref context);
                DrawOrb(new Vector3(0.06f, 0.16f, 0.04f), 0.05f, new Vector3(0.72f, 0.52f, 0.22f), ref context);
                DrawOrb(new Vector3(-0.07f, 0.10f, -0.05f), 0.04f, new Vector3(0.66f, 0.48f, 0.20f), ref context);
                break;
            case "crystal":
                // The side cone is smaller, offset to (0.09, 0.11, 0.05) and passes 0.35 where the
                // main cone passes 0.
                DrawCone(new Vector3(0f, 0.18f, 0f), new Vector3(0.12f, 0.36f, 0.12f), new Vector3(0.40f, 0.62f, 0.95f), 0f, 0f, ref context);
                DrawCone(new Vector3(0.09f, 0.11f, 0.05f), new Vector3(0.08f, 0.22f, 0.08f), new Vector3(0.52f, 0.74f, 1.00f), 0.35f, 0f, ref context);
                DrawOrb(new Vector3(0f, 0.06f, 0f), 0.10f, new Vector3(0.62f, 0.80f, 1.00f), ref context);
                break;
            case "fossil":
                // DrawDisc2 gets the same value twice here (0.30, 0.30). In pearl and map_fragment
                // the two values differ (0.30, 0.26).
                DrawDisc2(new Vector3(0f, 0.06f, 0f), 0.30f, 0.30f, new Vector3(0.74f, 0.68f, 0.54f), ref context);
                DrawOrb(new Vector3(0f, 0.13f, 0f), 0.20f, new Vector3(0.80f, 0.74f, 0.58f), ref context);
                DrawCone(new Vector3(0f, 0.22f, 0.02f), new Vector3(0.10f, 0.12f, 0.10f), new Vector3(0.70f, 0.63f, 0.48f), 0f, 0f, ref context);
                break;
            case "relic":
                DrawBox(new Vector3(0f, 0.04f, 0f), new Vector3(0.22f, 0.08f, 0.22f), new Vector3(0.74f, 0.58f, 0.24f), 0f, 0f, ref context);
                // The relic is stacked as a wide, low base (0.08 tall), a narrow column centered
                // at 0.18, and an orb at 0.32, each brighter than the part below it.
                DrawBox(new Vector3(0f, 0.18f, 0f), new Vector3(0.09f, 0.24f, 0.09f), new Vector3(0.88f, 0.74f, 0.32f), 0f, 0f, ref context);
                DrawOrb(new Vector3(0f, 0.32f, 0f), 0.11f, new Vector3(0.98f, 0.86f, 0.40f), ref context);
                break;
            case "scroll":
                DrawBox(new Vector3(0f, 0.06f, 0f), new Vector3(0.32f, 0.09f, 0.09f), new Vector3(0.88f, 0.82f, 0.64f), 0.08f, 0f, ref context);
                // The two end caps mirror each other at x ±0.10 on the roll's center height
                // (0.06). They are thin in X (0.035) and larger than the roll in Y and Z.
                DrawBox(new Vector3(-0.10f, 0.06f, 0f), new Vector3(0.035f, 0.12f, 0.12f), new Vector3(0.42f, 0.26f, 0.16f), 0f, 0f, ref context);
                DrawBox(new Vector3(0.10f, 0.06f, 0f), new Vector3(0.035f, 0.12f, 0.12f), new Vector3(0.42f, 0.26f, 0.16f), 0f, 0f, ref context);
                break;
            case "rune":
                DrawBox(new Vector3(0f, 0.16f, 0f), new Vector3(0.22f, 0.32f, 0.07f), new Vector3(0.50f, 0.55f, 0.60f), 0.06f, 0f, ref context);
                // The inlay box sits 0.045 forward in Z on the slab, whose Z size is 0.07, and is
                // much thinner (0.02).
                DrawBox(new Vector3(0f, 0.16f, 0.045f), new Vector3(0.07f, 0.16f, 0.02f), new Vector3(0.45f, 0.85f, 0.95f), 0f, 0f, ref context);
                break;
            case "amber":
                DrawOrb(new Vector3(0f, 0.12f, 0f), 0.26f, new Vector3(0.92f, 0.60f, 0.16f), ref context);
                DrawOrb(new Vector3(-0.05f, 0.17f, 0.05f), 0.09f, new Vector3(0.98f, 0.80f, 0.36f), ref context);
                break;
            case "pearl":
                DrawDisc2(new Vector3(0f, 0.03f, 0f), 0.30f, 0.26f, new Vector3(0.72f, 0.62f, 0.56f), ref context);
                DrawOrb(new Vector3(0f, 0.12f, 0f), 0.20f, new Vector3(0.93f, 0.95f, 0.98f), ref context);
                break;
            case "obsidian":
                DrawCone(new Vector3(0f, 0.16f, 0f), new Vector3(0.16f, 0.32f, 0.16f), new Vector3(0.12f, 0.10f, 0.18f), 0.18f, 0f, ref context);
                // The two obsidian cones pass trailing floats of opposite sign (0.18 and −0.4).
                // Mirrored or opposed placement in these recipes comes from that sign together
                // with the offsets.
                DrawCone(new Vector3(0.09f, 0.10f, -0.04f), new Vector3(0.09f, 0.20f, 0.09f), new Vector3(0.18f, 0.15f, 0.26f), -0.4f, 0f, ref context);
                break;
            case "coffee_mug":
                DrawBox(new Vector3(0f, 0.11f, 0f), new Vector3(0.20f, 0.22f, 0.20f), new Vector3(0.72f, 0.62f, 0.52f), 0f, 0f, ref context);
                DrawBox(new Vector3(0.14f, 0.11f, 0f), new Vector3(0.05f, 0.13f, 0.05f), new Vector3(0.60f, 0.50f, 0.40f), 0f, 0f, ref context);
                break;
            case "wooden_spoon":
                // wooden_spoon and silver_spoon mirror each other: handle value 0.25 with its bowl
                // orb at x +0.075, versus −0.25 with the orb at x −0.07.
                DrawBox(new Vector3(0f, 0.17f, 0f), new Vector3(0.055f, 0.30f, 0.045f), new Vector3(0.62f, 0.44f, 0.24f), 0.25f, 0f, ref context);
                DrawOrb(new Vector3(0.075f, 0.33f, 0f), 0.11f, new Vector3(0.72f, 0.54f, 0.32f), ref context);
                break;
            case "cracked_lantern":
                DrawBox(new Vector3(0f, 0.12f, 0f), new Vector3(0.16f, 0.24f, 0.16f), new Vector3(0.32f, 0.30f, 0.28f), 0f, 0f, ref context);
                // The orb has the same center as the lantern box, (0, 0.12, 0).
                DrawOrb(new Vector3(0f, 0.12f, 0f), 0.15f, new Vector3(0.95f, 0.72f, 0.30f), ref context);
                break;
            case "tarnished_dagger":
                DrawBox(new Vector3(0f, 0.15f, 0f), new Vector3(0.05f, 0.26f, 0.03f), new Vector3(0.62f, 0.64f, 0.68f), 0.35f, 0f, ref context);
                DrawBox(new Vector3(0.09f, 0.05f, 0f), new Vector3(0.13f, 0.03f, 0.05f), new Vector3(0.48f, 0.40f, 0.30f), 0f, 0f, ref context);
                break;
            case "rusty_horseshoe":
                DrawBox(new Vector3(0f, 0.04f, 0.10f), new Vector3(0.20f, 0.05f, 0.05f), new Vector3(0.58f, 0.40f, 0.26f), 0f, 0f, ref context);
                DrawBox(new Vector3(-0.08f, 0.10f, 0f), new Vector3(0.05f, 0.16f, 0.05f), new Vector3(0.58f, 0.40f, 0.26f), 0f, 0f, ref context);
                DrawBox(new Vector3(0.08f, 0.10f, 0f), new Vector3(0.05f, 0.16f, 0.05f), new Vector3(0.58f, 0.40f, 0.26f), 0f, 0f, ref context);
                break;
            case "coin_purse":
                DrawOrb(new Vector3(0f, 0.12f, 0f), 0.28f, new Vector3(0.50f, 0.34f, 0.20f), ref context);
                DrawBox(new Vector3(0f, 0.26f, 0f), new Vector3(0.11f, 0.05f, 0.11f), new Vector3(0.34f, 0.22f, 0.14f), 0f, 0f, ref context);
                break;
            case "soggy_boot":
                DrawBox(new Vector3(0f, 0.06f, 0.06f), new Vector3(0.14f, 0.12f, 0.28f), new Vector3(0.36f, 0.28f, 0.20f), 0f, 0f, ref context);
                DrawBox(new Vector3(0f, 0.20f, -0.08f), new Vector3(0.14f, 0.28f, 0.15f), new Vector3(0.32f, 0.24f, 0.18f), 0f, 0f, ref context);
                break;
            case "severed_fang":
                DrawCone(new Vector3(0f, 0.16f, 0f), new Vector3(0.14f, 0.32f, 0.14f), new Vector3(0.92f, 0.90f, 0.82f), 0f, 0f, ref context);
                break;
            case "beast_claw":
                // The three claws are symmetric about x = 0. The outer ones sit at x ±0.08, are
                // shorter (0.28 versus 0.32) and pass ±0.35 with the sign matching their side.
                DrawCone(new Vector3(-0.08f, 0.14f, 0f), new Vector3(0.07f, 0.28f, 0.07f), new Vector3(0.78f, 0.74f, 0.62f), -0.35f, 0f, ref context);
                DrawCone(new Vector3(0f, 0.16f, 0f), new Vector3(0.07f, 0.32f, 0.07f), new Vector3(0.84f, 0.80f, 0.68f), 0f, 0f, ref context);
                DrawCone(new Vector3(0.08f, 0.14f, 0f), new Vector3(0.07f, 0.28f, 0.07f), new Vector3(0.78f, 0.74f, 0.62f), 0.35f, 0f, ref context);
                break;
            case "glowing_toadstool":
                DrawBox(new Vector3(0f, 0.10f, 0f), new Vector3(0.07f, 0.20f, 0.07f), new Vector3(0.80f, 0.90f, 0.86f), 0f, 0f, ref context);
                DrawCone(new Vector3(0f, 0.24f, 0f), new Vector3(0.24f, 0.16f, 0.24f), new Vector3(0.24f, 0.70f, 0.58f), 0f, 0f, ref context);
                DrawOrb(new Vector3(0f, 0.26f, 0f), 0.20f, new Vector3(0.44f, 0.92f, 0.76f), ref context);
                break;
            case "bandit_tooth":
                DrawCone(new Vector3(0f, 0.12f, 0f), new Vector3(0.12f, 0.24f, 0.12f), new Vector3(0.84f, 0.80f, 0.62f), 0.12f, 0f, ref context);
                break;
            case "cursed_idol":
                DrawBox(new Vector3(0f, 0.14f, 0f), new Vector3(0.10f, 0.26f, 0.10f), new Vector3(0.34f, 0.24f, 0.42f), 0f, 0f, ref context);
                DrawOrb(new Vector3(0f, 0.30f, 0f), 0.13f, new Vector3(0.52f, 0.34f, 0.66f), ref context);
                break;
            case "silver_spoon":
                DrawBox(new Vector3(0f, 0.16f, 0f), new Vector3(0.05f, 0.28f, 0.04f), new Vector3(0.82f, 0.84f, 0.88f), -0.25f, 0f, ref context);
                DrawOrb(new Vector3(-0.07f, 0.32f, 0f), 0.11f, new Vector3(0.90f, 0.92f, 0.96f), ref context);
                break;
            case "broken_compass":
                DrawBox(new Vector3(0f, 0.04f, 0f), new Vector3(0.22f, 0.06f, 0.22f), new Vector3(0.70f, 0.58f, 0.30f), 0f, 0f, ref context);
                DrawOrb(new Vector3(0f, 0.08f, 0f), 0.15f, new Vector3(0.90f, 0.88f, 0.78f), ref context);
                // The needle box is very thin (0.02) and placed on the face at 0.11. It passes
                // 0.6, the largest trailing value among this recipe's parts.
                DrawBox(new Vector3(0f, 0.11f, 0f), new Vector3(0.14f, 0.02f, 0.03f), new Vector3(0.72f, 0.20f, 0.18f), 0.6f, 0f, ref context);
                break;
            case "map_fragment":
                DrawDisc2(new Vector3(0f, 0.03f, 0f), 0.30f, 0.26f, new Vector3(0.82f, 0.74f, 0.52f), ref context);
                DrawBox(new Vector3(0.02f, 0.04f, 0f), new Vector3(0.06f, 0.01f, 0.06f), new Vector3(0.60f, 0.24f, 0.18f), 0.7f, 0f, ref context);
                break;
            case "stolen_signet":
                DrawBox(new Vector3(0f, 0.05f, 0f), new Vector3(0.18f, 0.05f, 0.18f), new Vector3(0.86f, 0.72f, 0.30f), 0f, 0f, ref context);
                DrawOrb(new Vector3(0f, 0.10f, 0f), 0.16f, new Vector3(0.72f, 0.16f, 0.22f), ref context);
                break;
            case "vial_of_slime":
                DrawBox(new Vector3(0f, 0.06f, 0f), new Vector3(0.10f, 0.06f, 0.10f), new Vector3(0.70f, 0.82f, 0.86f), 0f, 0f, ref context);
                DrawOrb(new Vector3(0f, 0.12f, 0f), 0.14f, new Vector3(0.46f, 0.78f, 0.30f), ref context);
                DrawBox(new Vector3(0f, 0.20f, 0f), new Vector3(0.06f, 0.06f, 0.06f), new Vector3(0.48f, 0.34f, 0.20f), 0f, 0f, ref context);
                break;
            case "hairball":
                DrawOrb(new Vector3(0f, 0.08f, 0f), 0.22f, new Vector3(0.52f, 0.46f, 0.40f), ref context);
                break;
            case "crow_feather":
                // Both boxes pass the same 0.25 and differ in height (0.02 versus 0.04), X offset
                // and width. The narrower, lighter box is drawn second, above the first.
                DrawBox(new Vector3(0f, 0.02f, 0f), new Vector3(0.05f, 0.02f, 0.28f), new Vector3(0.16f, 0.16f, 0.22f), 0.25f, 0f, ref context);
                DrawBox(new Vector3(0.02f, 0.04f, 0f), new Vector3(0.02f, 0.02f, 0.20f), new Vector3(0.26f, 0.26f, 0.32f), 0.25f, 0f, ref context);
                break;
            case "rotted_apple":
                DrawOrb(new Vector3(0f, 0.10f, 0f), 0.20f, new Vector3(0.48f, 0.30f, 0.20f), ref context);
                DrawBox(new Vector3(0f, 0.21f, 0f), new Vector3(0.03f, 0.06f, 0.03f), new Vector3(0.32f, 0.26f, 0.16f), 0f, 0f, ref context);
                break;
            case "half_eaten_bread":
                DrawBox(new Vector3(0f, 0.07f, 0f), new Vector3(0.24f, 0.14f, 0.14f), new Vector3(0.76f, 0.60f, 0.36f), 0f, 0f, ref context);
                DrawOrb(new Vector3(-0.10f, 0.13f, 0f), 0.09f, new Vector3(0.62f, 0.46f, 0.28f), ref context);
                break;
            case "wine_flask":
                DrawOrb(new Vector3(0f, 0.10f, 0f), 0.22f, new Vector3(0.52f, 0.14f, 0.22f), ref context);
                DrawBox(new Vector3(0f, 0.23f, 0f), new Vector3(0.05f, 0.09f, 0.05f), new Vector3(0.46f, 0.32f, 0.20f), 0f, 0f, ref context);
                break;
            case "painting_fragment":
                DrawBox(new Vector3(0f, 0.10f, 0f), new Vector3(0.24f, 0.20f, 0.03f), new Vector3(0.48f, 0.32f, 0.20f), 0f, 0f, ref context);
                DrawBox(new Vector3(0f, 0.10f, 0.03f), new Vector3(0.18f, 0.14f, 0.02f), new Vector3(0.60f, 0.42f, 0.60f), 0f, 0f, ref context);
                break;
            case "cracked_skull":
                DrawOrb(new Vector3(0f, 0.12f, 0f), 0.22f, new Vector3(0.86f, 0.84f, 0.76f), ref context);
                // The two dark eye boxes mirror at x ±0.06 and are pushed forward to z 0.10 on the
                // skull orb. The jaw box below sits at 0.03.
                DrawBox(new Vector3(-0.06f, 0.12f, 0.10f), new Vector3(0.05f, 0.05f, 0.05f), new Vector3(0.20f, 0.20f, 0.20f), 0f, 0f, ref context);
                DrawBox(new Vector3(0.06f, 0.12f, 0.10f), new Vector3(0.05f, 0.05f, 0.05f), new Vector3(0.20f, 0.20f, 0.20f), 0f, 0f, ref context);
                DrawBox(new Vector3(0f, 0.03f, 0.08f), new Vector3(0.12f, 0.06f, 0.08f), new Vector3(0.80f, 0.78f, 0.70f), 0f, 0f, ref context);
                break;
            case "bone_dice":
                DrawBox(new Vector3(0f, 0.05f, 0f), new Vector3(0.14f, 0.10f, 0.14f), new Vector3(0.90f, 0.88f, 0.78f), 0.15f, 0f, ref context);
                DrawBox(new Vector3(0.04f, 0.11f, 0.04f), new Vector3(0.03f, 0.03f, 0.03f), new Vector3(0.24f, 0.24f, 0.24f), 0f, 0f, ref context);
                break;
            case "tarnished_trinket":
                DrawOrb(new Vector3(0f, 0.11f, 0f), 0.18f, new Vector3(0.62f, 0.56f, 0.44f), ref context);
                DrawDisc2(new Vector3(0f, 0.03f, 0f), 0.22f, 0.22f, new Vector3(0.52f, 0.48f, 0.38f), ref context);
                break;
            case "rabbits_foot":
                DrawOrb(new Vector3(0f, 0.08f, 0f), 0.18f, new Vector3(0.72f, 0.68f, 0.60f), ref context);
                DrawBox(new Vector3(0f, 0.17f, 0f), new Vector3(0.06f, 0.10f, 0.06f), new Vector3(0.66f, 0.62f, 0.54f), 0f, 0f, ref context);
                break;
            case "salt_crystal":
                DrawCone(new Vector3(0f, 0.14f, 0f), new Vector3(0.18f, 0.26f, 0.18f), new Vector3(0.88f, 0.90f, 0.92f), 0f, 0f, ref context);
                DrawCone(new Vector3(0.09f, 0.10f, 0.04f), new Vector3(0.10f, 0.18f, 0.10f), new Vector3(0.80f, 0.84f, 0.88f), 0.35f, 0f, ref context);
                break;
            case "fishing_lure":
                DrawOrb(new Vector3(0f, 0.10f, 0f), 0.16f, new Vector3(0.80f, 0.30f, 0.24f), ref context);
                DrawCone(new Vector3(0f, 0.22f, 0f), new Vector3(0.045f, 0.12f, 0.045f), new Vector3(0.82f, 0.84f, 0.88f), 0f, 0f, ref context);
                break;
            case "bent_nail":
                DrawBox(new Vector3(0f, 0.12f, 0f), new Vector3(0.04f, 0.24f, 0.04f), new Vector3(0.52f, 0.52f, 0.56f), 0.5f, 0f, ref context);
                DrawBox(new Vector3(0.06f, 0.02f, 0f), new Vector3(0.10f, 0.04f, 0.05f), new Vector3(0.48f, 0.48f, 0.52f), 0f, 0f, ref context);
                break;
            case "wax_candle":
                DrawBox(new Vector3(0f, 0.12f, 0f), new Vector3(0.10f, 0.24f, 0.10f), new Vector3(0.92f, 0.88f, 0.70f), 0f, 0f, ref context);
                DrawOrb(new Vector3(0f, 0.27f, 0f), 0.10f, new Vector3(0.95f, 0.62f, 0.20f), ref context);
                break;
            case "copper_wire":
                DrawBox(new Vector3(0f, 0.05f, 0f), new Vector3(0.30f, 0.04f, 0.04f), new Vector3(0.78f, 0.48f, 0.24f), 0f, 0f, ref context);
                // The two wire boxes are long along different axes (X for the first, Z for the
                // second) and only the second passes a nonzero trailing value (0.3), so they cross
                // at different heights.
                DrawBox(new Vector3(0f, 0.10f, 0f), new Vector3(0.04f, 0.04f, 0.30f), new Vector3(0.78f, 0.48f, 0.24f), 0.3f, 0f, ref context);
                break;
            case "ruined_scroll":
                DrawBox(new Vector3(0f, 0.05f, 0f), new Vector3(0.28f, 0.09f, 0.11f), new Vector3(0.66f, 0.60f, 0.46f), 0.15f, 0f, ref context);
                break;
            case "bruised_flower":
                DrawBox(new Vector3(0f, 0.12f, 0f), new Vector3(0.04f, 0.24f, 0.04f), new Vector3(0.30f, 0.42f, 0.20f), 0f, 0f, ref context);
                DrawOrb(new Vector3(0f, 0.26f, 0f), 0.14f, new Vector3(0.62f, 0.38f, 0.58f), ref context);
                DrawOrb(new Vector3(0.06f, 0.23f, 0.04f), 0.10f, new Vector3(0.70f, 0.46f, 0.66f), ref context);
                break;
            case "bloody_bandage":
                DrawBox(new Vector3(0f, 0.04f, 0f), new Vector3(0.30f, 0.06f, 0.10f), new Vector3(0.88f, 0.86f, 0.82f), 0.2f, 0f, ref context);
                DrawBox(new Vector3(0f, 0.05f, 0.03f), new Vector3(0.10f, 0.03f, 0.05f), new Vector3(0.64f, 0.16f, 0.16f), 0f, 0f, ref context);
                break;
            case "rusty_caltrop":
                DrawOrb(new Vector3(0f, 0.07f, 0f), 0.14f, new Vector3(0.52f, 0.36f, 0.24f), ref context);
                DrawCone(new Vector3(0f, 0.16f, 0f), new Vector3(0.05f, 0.14f, 0.05f), new Vector3(0.58f, 0.40f, 0.26f), 0f, 0f, ref context);
                // The second spike sits out to the side at x 0.07, lower than the top spike, and
                // passes 1 rather than 0.
                DrawCone(new Vector3(0.07f, 0.06f, 0f), new Vector3(0.05f, 0.12f, 0.05f), new Vector3(0.58f, 0.40f, 0.26f), 1f, 0f, ref context);
                break;
            case "leather_patch":
                DrawBox(new Vector3(0f, 0.03f, 0f), new Vector3(0.24f, 0.04f, 0.20f), new Vector3(0.52f, 0.36f, 0.22f), 0.1f, 0f, ref context);
                break;
            case "glass_eye":
                DrawOrb(new Vector3(0f, 0.10f, 0f), 0.18f, new Vector3(0.86f, 0.90f, 0.92f), ref context);
                DrawOrb(new Vector3(0f, 0.10f, 0.10f), 0.09f, new Vector3(0.30f, 0.45f, 0.65f), ref context);
                break;
            case "soap_bar":
                DrawBox(new Vector3(0f, 0.07f, 0f), new Vector3(0.26f, 0.14f, 0.16f), new Vector3(0.86f, 0.84f, 0.78f), 0f, 0f, ref context);
                DrawOrb(new Vector3(0.10f, 0.16f, 0.04f), 0.06f, new Vector3(0.94f, 0.92f, 0.88f), ref context);
                break;
            case "boot_lace":
                DrawBox(new Vector3(0f, 0.03f, 0f), new Vector3(0.30f, 0.03f, 0.03f), new Vector3(0.42f, 0.30f, 0.20f), 0.25f, 0f, ref context);
                DrawBox(new Vector3(0.05f, 0.06f, 0f), new Vector3(0.03f, 0.07f, 0.03f), new Vector3(0.36f, 0.26f, 0.18f), 0f, 0f, ref context);
                break;
            case "wooden_coin":
                DrawBox(new Vector3(0f, 0.03f, 0f), new Vector3(0.18f, 0.05f, 0.18f), new Vector3(0.62f, 0.44f, 0.24f), 0f, 0f, ref context);
                DrawOrb(new Vector3(0f, 0.055f, 0f), 0.14f, new Vector3(0.72f, 0.54f, 0.32f), ref context);
                break;
            case "cold_ashes":
                DrawDisc2(new Vector3(0f, 0.02f, 0f), 0.30f, 0.30f, new Vector3(0.30f, 0.28f, 0.28f), ref context);
                DrawOrb(new Vector3(0f, 0.05f, 0f), 0.16f, new Vector3(0.40f, 0.38f, 0.38f), ref context);
                break;
            case "iron_key":
                DrawBox(new Vector3(0f, 0.03f, 0f), new Vector3(0.04f, 0.04f, 0.22f), new Vector3(0.58f, 0.56f, 0.52f), 0f, 0f, ref context);
                // The ring orb and the bit box sit at opposite ends of the shaft, z −0.14 and z
                // +0.08, all at height 0.03.
                DrawOrb(new Vector3(0f, 0.03f, -0.14f), 0.14f, new Vector3(0.58f, 0.56f, 0.52f), ref context);
                DrawBox(new Vector3(0f, 0.03f, 0.08f), new Vector3(0.10f, 0.04f, 0.04f), new Vector3(0.52f, 0.50f, 0.46f), 0f, 0f, ref context);
                break;
            case "torn_banner":
                DrawBox(new Vector3(-0.13f, 0.18f, 0f), new Vector3(0.03f, 0.36f, 0.03f), new Vector3(0.42f, 0.32f, 0.22f), 0f, 0f, ref context);
                DrawBox(new Vector3(0.01f, 0.18f, 0f), new Vector3(0.24f, 0.32f, 0.03f), new Vector3(0.62f, 0.20f, 0.24f), 0f, 0f, ref context);
                break;
            case "cracked_gem":
                DrawCone(new Vector3(0f, 0.10f, 0f), new Vector3(0.16f, 0.22f, 0.16f), new Vector3(0.58f, 0.72f, 0.86f), 0f, 0f, ref context);
                DrawCone(new Vector3(0.07f, 0.08f, 0f), new Vector3(0.09f, 0.14f, 0.09f), new Vector3(0.48f, 0.62f, 0.80f), 0.4f, 0f, ref context);
                break;
            case "travelers_journal":
                DrawBox(new Vector3(0f, 0.06f, 0f), new Vector3(0.24f, 0.12f, 0.18f), new Vector3(0.50f, 0.34f, 0.24f), 0f, 0f, ref context);
                DrawBox(new Vector3(0f, 0.13f, 0f), new Vector3(0.22f, 0.02f, 0.16f), new Vector3(0.86f, 0.82f, 0.68f), 0f, 0f, ref context);
                break;
            case "empty_inkwell":
                DrawOrb(new Vector3(0f, 0.09f, 0f), 0.20f, new Vector3(0.28f, 0.30f, 0.38f), ref context);
                DrawBox(new Vector3(0f, 0.19f, 0f), new Vector3(0.10f, 0.04f, 0.10f), new Vector3(0.20f, 0.22f, 0.30f), 0f, 0f, ref context);
                break;
            case "lucky_charm":
                DrawCone(new Vector3(0f, 0.12f, 0f), new Vector3(0.14f, 0.22f, 0.14f), new Vector3(0.90f, 0.78f, 0.28f), 0f, 0f, ref context);
                DrawOrb(new Vector3(0f, 0.26f, 0f), 0.10f, new Vector3(0.30f, 0.62f, 0.24f), ref context);
                break;
            case "muddy_paw":
                DrawOrb(new Vector3(0f, 0.07f, 0f), 0.20f, new Vector3(0.46f, 0.36f, 0.24f), ref context);
                // Three small toe orbs of the same size (0.05) fan across the front of the pad at
                // x 0.10, 0.02 and −0.08, all with positive Z.
                DrawOrb(new Vector3(0.10f, 0.12f, 0.06f), 0.05f, new Vector3(0.40f, 0.32f, 0.22f), ref context);
                DrawOrb(new Vector3(0.02f, 0.14f, 0.10f), 0.05f, new Vector3(0.40f, 0.32f, 0.22f), ref context);
                DrawOrb(new Vector3(-0.08f, 0.13f, 0.06f), 0.05f, new Vector3(0.40f, 0.32f, 0.22f), ref context);
                break;
            case "ancient_coin":
                DrawDisc2(new Vector3(0f, 0.03f, 0f), 0.22f, 0.22f, new Vector3(0.72f, 0.62f, 0.32f), ref context);
                DrawOrb(new Vector3(0f, 0.05f, 0f), 0.18f, new Vector3(0.84f, 0.74f, 0.40f), ref context);
                break;
            // Fallback for any kind not listed, including null: a thin stalk with two small leaves
            // at different heights, built inline like the first group of recipes. An unknown item
            // still gets drawn rather than skipped or throwing.
            default:
                Draw(_box, Matrix4x4.CreateScale(0.04f, 0.28f, 0.04f) * Matrix4x4.CreateTranslation(0f, 0.16f, 0f) * world, new Vector3(0.28f, 0.48f, 0.18f));
                Draw(_box, Matrix4x4.CreateScale(0.16f, 0.04f, 0.08f) * Matrix4x4.CreateTranslation(0.06f, 0.26f, 0f) * world, green);
                Draw(_box, Matrix4x4.CreateScale(0.14f, 0.04f, 0.08f) * Matrix4x4.CreateTranslation(-0.05f, 0.20f, 0.02f) * world, green);
                break;
        }
    }
}
