/*
 * Draws each placed prop from two shared meshes, _box and _cone, choosing shapes and colours by
 * the prop's Kind string. All drawing happens between BeginPropSkin and EndSkin. EndSkin sits in a
 * finally block, so it runs after a kit draw, after a normal case, and after an exception. A kind
 * that has a kit in KitLibrary is drawn by DrawKit instead of the switch, except campfire and
 * firepit, which always reach DrawCampfire. Every part's matrix is scale, then optional rotation,
 * then translation, then the prop's world matrix, so offsets and sizes are in the prop's own
 * space. A kind that no case names falls through to a generic tree.
 */
using System;
using System.Numerics;
using Silk.NET.OpenGL;
using StbImageSharp;
using Quaririx.Shared;

namespace Quaririx.Client;

public sealed partial class Renderer : IDisposable
{
    /// <summary>
    /// Renders one prop at its world transform. It issues Draw calls with a mesh, a combined matrix
    /// and an RGB colour, or hands the world matrix to a helper for a few composite kinds. It
    /// returns nothing and keeps no state of its own beyond the skin begun on entry.
    /// </summary>
    private void DrawPropShape(PropDef prop, Matrix4x4 world)
    {
        // The skin begins before any Draw call. The try below pairs it with EndSkin, so the early
        // return after a kit and any exception thrown from a Draw or helper still close it exactly
        // once.
        BeginPropSkin(prop);
        try
        {
            // Shared colour for wooden parts, read by many cases. Some cases scale it instead of
            // defining a new colour: wood * 0.85f gives (0.34, 0.238, 0.119), the darker willow
            // trunk.
            var wood = new Vector3(0.4f, 0.28f, 0.14f);
            // Leaf colour depends on kind: pine gets the darker (0.16, 0.38, 0.2) and every other
            // kind gets (0.22, 0.48, 0.18). It is read only by the pine, flower, bush, fern and
            // default cases, so the darker shade appears only in the pine case.
            var foliage = prop.Kind == "pine" ? new Vector3(0.16f, 0.38f, 0.2f) : new Vector3(0.22f, 0.48f, 0.18f);
            // The kit lookup runs before the switch, so a kit registered under a kind's name
            // replaces the hand-built shape below for that kind. Campfire and firepit are tested
            // first and short-circuit the && chain, so TryGet is never called for them and they
            // always reach the switch.
            if (prop.Kind != "campfire" && prop.Kind != "firepit" && KitLibrary.TryGet(prop.Kind, out var kit))
            {
                // Kit props skip every case below; the kit alone decides their look.
                DrawKit(world, kit);
                // Returning inside try still runs the finally, so EndSkin is called for kit props
                // too.
                return;
            }

            // Matrix order matters. System.Numerics uses row vectors, so Scale * Rotation *
            // Translation * world scales a part first, then rotates it about the prop's local
            // origin, then moves it, and only then applies the prop's placement. Putting the
            // translation before the rotation would swing the part around the origin instead of
            // tilting it in place.
            switch (prop.Kind)
            {
            case "pine":
                // The Y offset of 0.8 is half the 1.6 Y scale. Most upright parts below keep this
                // half-height pairing (crate 0.7 → 0.35, pillar 2.4 → 1.2), so a height change
                // needs a matching offset change to keep the part's base at the same level.
                Draw(_box, Matrix4x4.CreateScale(0.28f, 1.6f, 0.28f) * Matrix4x4.CreateTranslation(0, 0.8f, 0) * world, wood);
                // The canopy cone is centred at 2.1, well above the trunk's centre at 0.8. Its 2.4
                // height and 1.15 width set the tree's outline, and it takes the pine-only foliage
                // shade.
                Draw(_cone, Matrix4x4.CreateScale(1.15f, 2.4f, 1.15f) * Matrix4x4.CreateTranslation(0, 2.1f, 0) * world, foliage);
                break;
            case "willow":
                // The trunk uses wood * 0.85f, a darker wood, instead of the shared colour.
                Draw(_box, Matrix4x4.CreateScale(0.34f, 2.1f, 0.34f) * Matrix4x4.CreateTranslation(0, 1.05f, 0) * world, wood * 0.85f);
                Draw(_cone, Matrix4x4.CreateScale(1.5f, 1.3f, 1.5f) * Matrix4x4.CreateTranslation(0, 2.5f, 0) * world, new Vector3(0.28f, 0.5f, 0.22f));
                // Side branches are thin cones tilted 0.7 radians (about 40 degrees) about Z, one
                // positive and one negative. Each is then moved ±0.7 on X, so the two lean out on
                // opposite sides. The rotation comes before the translation, so each cone tilts
                // about its own centre.
                Draw(_cone, Matrix4x4.CreateScale(0.45f, 1.5f, 0.45f) * Matrix4x4.CreateRotationZ(0.7f) * Matrix4x4.CreateTranslation(0.7f, 1.5f, 0) * world, new Vector3(0.24f, 0.46f, 0.2f));
                Draw(_cone, Matrix4x4.CreateScale(0.45f, 1.5f, 0.45f) * Matrix4x4.CreateRotationZ(-0.7f) * Matrix4x4.CreateTranslation(-0.7f, 1.5f, 0) * world, new Vector3(0.24f, 0.46f, 0.2f));
                // The third branch tilts about X instead, by 0.65 radians, and is offset 0.65 on
                // Z, so it leans toward +Z rather than sideways.
                Draw(_cone, Matrix4x4.CreateScale(0.4f, 1.3f, 0.4f) * Matrix4x4.CreateRotationX(0.65f) * Matrix4x4.CreateTranslation(0, 1.5f, 0.65f) * world, new Vector3(0.26f, 0.48f, 0.2f));
                break;
            case "birch":
                // Pale near-white trunk colour instead of wood. It is 2.3 tall and centred at
                // 1.15, following the half-height pairing.
                Draw(_box, Matrix4x4.CreateScale(0.2f, 2.3f, 0.2f) * Matrix4x4.CreateTranslation(0, 1.15f, 0) * world, new Vector3(0.82f, 0.84f, 0.78f));
                Draw(_cone, Matrix4x4.CreateScale(1.05f, 1.35f, 1.05f) * Matrix4x4.CreateTranslation(0, 2.35f, 0) * world, new Vector3(0.32f, 0.55f, 0.24f));
                break;
            case "dead":
                Draw(_box, Matrix4x4.CreateScale(0.26f, 2.2f, 0.26f) * Matrix4x4.CreateTranslation(0, 1.1f, 0) * world, new Vector3(0.32f, 0.26f, 0.2f));
                // Branches are flattened boxes, 1.3 long on X but only 0.08 thick, rotated 0.4
                // radians about Z and shifted to (0.4, 1.7). The next uses a negative angle and an
                // offset on the other side. The third is long on Z and tilted about X, so the
                // three spread in different directions.
                Draw(_box, Matrix4x4.CreateScale(1.3f, 0.08f, 0.08f) * Matrix4x4.CreateRotationZ(0.4f) * Matrix4x4.CreateTranslation(0.4f, 1.7f, 0) * world, new Vector3(0.3f, 0.24f, 0.18f));
                Draw(_box, Matrix4x4.CreateScale(1.05f, 0.08f, 0.08f) * Matrix4x4.CreateRotationZ(-0.55f) * Matrix4x4.CreateTranslation(-0.3f, 1.35f, 0.05f) * world, new Vector3(0.3f, 0.24f, 0.18f));
                Draw(_box, Matrix4x4.CreateScale(0.08f, 0.08f, 0.9f) * Matrix4x4.CreateRotationX(0.5f) * Matrix4x4.CreateTranslation(0.05f, 1.9f, 0.25f) * world, new Vector3(0.28f, 0.22f, 0.16f));
                break;
            case "flower":
                // A low cone coloured with the non-pine foliage forms the base. The three small
                // cubes after it differ in size (0.16, 0.14, 0.12) and colour and sit near its top
                // at slightly different heights.
                Draw(_cone, Matrix4x4.CreateScale(0.65f, 0.42f, 0.65f) * Matrix4x4.CreateTranslation(0, 0.22f, 0) * world, foliage);
                Draw(_box, Matrix4x4.CreateScale(0.16f, 0.16f, 0.16f) * Matrix4x4.CreateTranslation(0.15f, 0.42f, 0.05f) * world, new Vector3(0.85f, 0.35f, 0.45f));
                Draw(_box, Matrix4x4.CreateScale(0.14f, 0.14f, 0.14f) * Matrix4x4.CreateTranslation(-0.16f, 0.38f, -0.08f) * world, new Vector3(0.92f, 0.82f, 0.28f));
                Draw(_box, Matrix4x4.CreateScale(0.12f, 0.12f, 0.12f) * Matrix4x4.CreateTranslation(0.02f, 0.4f, -0.18f) * world, new Vector3(0.75f, 0.45f, 0.85f));
                break;
            case "hedge":
                // A single box 2.2 wide on X and 0.7 deep on Z, so the hedge's long axis follows
                // local X and turns with the world matrix.
                Draw(_box, Matrix4x4.CreateScale(2.2f, 0.85f, 0.7f) * Matrix4x4.CreateTranslation(0f, 0.42f, 0f) * world, new Vector3(0.18f, 0.42f, 0.16f));
                break;
            case "fence":
                // The rail at height 0.95 spans 2.3 on X. The two posts below sit at x = ±1,
                // within the rail's half-length of 1.15, and both use the same 1.35 height centred
                // at 0.67.
                Draw(_box, Matrix4x4.CreateScale(2.3f, 0.1f, 0.1f) * Matrix4x4.CreateTranslation(0, 0.95f, 0) * world, wood);
                Draw(_box, Matrix4x4.CreateScale(0.16f, 1.35f, 0.16f) * Matrix4x4.CreateTranslation(-1f, 0.67f, 0) * world, wood);
                Draw(_box, Matrix4x4.CreateScale(0.16f, 1.35f, 0.16f) * Matrix4x4.CreateTranslation(1f, 0.67f, 0) * world, wood);
                break;
            case "rock":
                // A single stone-grey box, wider on X (1.15) than on Z (0.9).
                Draw(_box, Matrix4x4.CreateScale(1.15f, 0.7f, 0.9f) * Matrix4x4.CreateTranslation(0, 0.35f, 0) * world, new Vector3(0.42f, 0.42f, 0.4f));
                break;
            case "crate":
                Draw(_box, Matrix4x4.CreateScale(0.7f, 0.7f, 0.7f) * Matrix4x4.CreateTranslation(0f, 0.35f, 0f) * world, wood);
                break;
            case "lantern":
                Draw(_box, Matrix4x4.CreateScale(0.08f, 1.5f, 0.08f) * Matrix4x4.CreateTranslation(0f, 0.75f, 0f) * world, wood);
                // The lantern head sits at 1.55, just above the post's centre plus half its height
                // (0.75 + 0.75), and takes its own warm colour.
                Draw(_box, Matrix4x4.CreateScale(0.22f, 0.28f, 0.22f) * Matrix4x4.CreateTranslation(0f, 1.55f, 0f) * world, new Vector3(0.9f, 0.72f, 0.28f));
                break;
            case "bush":
                Draw(_cone, Matrix4x4.CreateScale(0.7f, 0.55f, 0.7f) * Matrix4x4.CreateTranslation(0, 0.28f, 0) * world, foliage);
                break;
            case "table":
                Draw(_box, Matrix4x4.CreateScale(1.3f, 0.08f, 0.8f) * Matrix4x4.CreateTranslation(0f, 0.72f, 0f) * world, wood);
                // The four legs share one scale and differ only in the signs of their X and Z
                // offsets (±0.55, ±0.3), so a size change must be repeated on all four lines.
                Draw(_box, Matrix4x4.CreateScale(0.1f, 0.68f, 0.1f) * Matrix4x4.CreateTranslation(-0.55f, 0.34f, -0.3f) * world, wood);
                Draw(_box, Matrix4x4.CreateScale(0.1f, 0.68f, 0.1f) * Matrix4x4.CreateTranslation(0.55f, 0.34f, -0.3f) * world, wood);
                Draw(_box, Matrix4x4.CreateScale(0.1f, 0.68f, 0.1f) * Matrix4x4.CreateTranslation(-0.55f, 0.34f, 0.3f) * world, wood);
                Draw(_box, Matrix4x4.CreateScale(0.1f, 0.68f, 0.1f) * Matrix4x4.CreateTranslation(0.55f, 0.34f, 0.3f) * world, wood);
                break;
            case "chair":
                Draw(_box, Matrix4x4.CreateScale(0.48f, 0.08f, 0.48f) * Matrix4x4.CreateTranslation(0f, 0.46f, 0f) * world, wood);
                // The back panel is offset -0.2 on Z and raised to 0.74, so it stands at the
                // seat's -Z edge. The chair's back therefore faces local -Z and turns with the
                // world rotation.
                Draw(_box, Matrix4x4.CreateScale(0.48f, 0.55f, 0.08f) * Matrix4x4.CreateTranslation(0f, 0.74f, -0.2f) * world, wood);
                break;
            case "bed":
                Draw(_box, Matrix4x4.CreateScale(1.2f, 0.28f, 2.1f) * Matrix4x4.CreateTranslation(0f, 0.28f, 0f) * world, wood);
                // The mattress is shifted +0.1 on Z, and the headboard below sits at -0.95.
                // Together they put the head end of the bed on local -Z.
                Draw(_box, Matrix4x4.CreateScale(1.1f, 0.16f, 1.7f) * Matrix4x4.CreateTranslation(0f, 0.46f, 0.1f) * world, new Vector3(0.55f, 0.2f, 0.18f));
                Draw(_box, Matrix4x4.CreateScale(1.15f, 0.45f, 0.12f) * Matrix4x4.CreateTranslation(0f, 0.62f, -0.95f) * world, wood);
                break;
            case "barrel":
                Draw(_box, Matrix4x4.CreateScale(0.55f, 0.75f, 0.55f) * Matrix4x4.CreateTranslation(0f, 0.38f, 0f) * world, new Vector3(0.42f, 0.28f, 0.14f));
                break;
            case "rug":
                Draw(_box, Matrix4x4.CreateScale(1.8f, 0.04f, 1.2f) * Matrix4x4.CreateTranslation(0f, 0.04f, 0f) * world, new Vector3(0.55f, 0.18f, 0.16f));
                break;
            case "shelf":
                Draw(_box, Matrix4x4.CreateScale(1.2f, 0.08f, 0.35f) * Matrix4x4.CreateTranslation(0f, 1.15f, 0f) * world, wood);
                Draw(_box, Matrix4x4.CreateScale(1.2f, 0.08f, 0.35f) * Matrix4x4.CreateTranslation(0f, 0.65f, 0f) * world, wood);
                Draw(_box, Matrix4x4.CreateScale(0.08f, 1.3f, 0.32f) * Matrix4x4.CreateTranslation(-0.55f, 0.65f, 0f) * world, wood);
                Draw(_box, Matrix4x4.CreateScale(0.08f, 1.3f, 0.32f) * Matrix4x4.CreateTranslation(0.55f, 0.65f, 0f) * world, wood);
                break;
            case "stump":
                Draw(_box, Matrix4x4.CreateScale(0.7f, 0.4f, 0.7f) * Matrix4x4.CreateTranslation(0f, 0.2f, 0f) * world, wood);
                break;
            case "log":
                Draw(_box, Matrix4x4.CreateScale(1.6f, 0.32f, 0.32f) * Matrix4x4.CreateTranslation(0f, 0.16f, 0f) * world, wood);
                break;
            case "mushroom":
                Draw(_box, Matrix4x4.CreateScale(0.12f, 0.28f, 0.12f) * Matrix4x4.CreateTranslation(0f, 0.14f, 0f) * world, new Vector3(0.85f, 0.82f, 0.7f));
                // The cap is a flattened cone at 0.32, placed above the 0.28-tall stem centred at
                // 0.14.
                Draw(_cone, Matrix4x4.CreateScale(0.45f, 0.22f, 0.45f) * Matrix4x4.CreateTranslation(0f, 0.32f, 0f) * world, new Vector3(0.72f, 0.18f, 0.16f));
                break;
            case "reed":
                Draw(_box, Matrix4x4.CreateScale(0.05f, 1.1f, 0.05f) * Matrix4x4.CreateTranslation(0f, 0.55f, 0f) * world, new Vector3(0.28f, 0.48f, 0.2f));
                Draw(_box, Matrix4x4.CreateScale(0.05f, 0.9f, 0.05f) * Matrix4x4.CreateTranslation(0.18f, 0.45f, 0.08f) * world, new Vector3(0.24f, 0.42f, 0.18f));
                break;
            case "cactus":
                Draw(_box, Matrix4x4.CreateScale(0.28f, 1.4f, 0.28f) * Matrix4x4.CreateTranslation(0f, 0.7f, 0f) * world, new Vector3(0.22f, 0.48f, 0.22f));
                // The arm is a smaller box offset 0.22 on X at mid-height 0.85, slightly darker
                // than the main body.
                Draw(_box, Matrix4x4.CreateScale(0.16f, 0.45f, 0.16f) * Matrix4x4.CreateTranslation(0.22f, 0.85f, 0f) * world, new Vector3(0.2f, 0.44f, 0.2f));
                break;
            case "boulder":
                Draw(_box, Matrix4x4.CreateScale(1.6f, 1.1f, 1.3f) * Matrix4x4.CreateTranslation(0f, 0.55f, 0f) * world, new Vector3(0.38f, 0.38f, 0.36f));
                break;
            case "gate":
                Draw(_box, Matrix4x4.CreateScale(0.16f, 1.5f, 0.16f) * Matrix4x4.CreateTranslation(-0.7f, 0.75f, 0f) * world, wood);
                Draw(_box, Matrix4x4.CreateScale(0.16f, 1.5f, 0.16f) * Matrix4x4.CreateTranslation(0.7f, 0.75f, 0f) * world, wood);
                Draw(_box, Matrix4x4.CreateScale(1.5f, 0.1f, 0.1f) * Matrix4x4.CreateTranslation(0f, 1.4f, 0f) * world, wood);
                break;
            case "pillar":
                Draw(_box, Matrix4x4.CreateScale(0.45f, 2.4f, 0.45f) * Matrix4x4.CreateTranslation(0f, 1.2f, 0f) * world, new Vector3(0.62f, 0.6f, 0.55f));
                break;
            case "well":
                // The well is a stone base, a blue inset at 0.75, two wooden posts at x = ±0.45,
                // and a crossbar at 1.7 joining their tops.
                Draw(_box, Matrix4x4.CreateScale(1.3f, 0.7f, 1.3f) * Matrix4x4.CreateTranslation(0f, 0.35f, 0f) * world, new Vector3(0.48f, 0.46f, 0.42f));
                Draw(_box, Matrix4x4.CreateScale(0.9f, 0.2f, 0.9f) * Matrix4x4.CreateTranslation(0f, 0.75f, 0f) * world, new Vector3(0.2f, 0.35f, 0.55f));
                Draw(_box, Matrix4x4.CreateScale(0.08f, 1.1f, 0.08f) * Matrix4x4.CreateTranslation(-0.45f, 1.2f, 0f) * world, wood);
                Draw(_box, Matrix4x4.CreateScale(0.08f, 1.1f, 0.08f) * Matrix4x4.CreateTranslation(0.45f, 1.2f, 0f) * world, wood);
                Draw(_box, Matrix4x4.CreateScale(1.1f, 0.08f, 0.08f) * Matrix4x4.CreateTranslation(0f, 1.7f, 0f) * world, wood);
                break;
            case "stairs":
                // Three identical steps rise by 0.22 each (centres 0.11, 0.33, 0.55) while moving
                // 0.4 toward -Z (0.5, 0.1, -0.3), so the flight climbs toward local -Z. An added
                // step must continue both sequences.
                Draw(_box, Matrix4x4.CreateScale(1.4f, 0.22f, 0.4f) * Matrix4x4.CreateTranslation(0f, 0.11f, 0.5f) * world, new Vector3(0.5f, 0.48f, 0.44f));
                Draw(_box, Matrix4x4.CreateScale(1.4f, 0.22f, 0.4f) * Matrix4x4.CreateTranslation(0f, 0.33f, 0.1f) * world, new Vector3(0.5f, 0.48f, 0.44f));
                Draw(_box, Matrix4x4.CreateScale(1.4f, 0.22f, 0.4f) * Matrix4x4.CreateTranslation(0f, 0.55f, -0.3f) * world, new Vector3(0.5f, 0.48f, 0.44f));
                break;
            case "portal":
                // The portal and both dungeon kinds are drawn by helpers. dungeon_entrance passes
                // false and dungeon_return passes true to the same DrawDungeonGate, so those two
                // differ only through that flag.
                DrawPortalPad(world);
                break;
            case "dungeon_entrance":
                DrawDungeonGate(world, false);
                break;
            case "dungeon_return":
                DrawDungeonGate(world, true);
                break;
            case "dock":
                // The deck is 3.2 long on Z at height 0.35. The four posts share one scale and sit
                // at (±0.55, ±1.2) with centres at 0.15, lower than the half-height pairing would
                // give.
                Draw(_box, Matrix4x4.CreateScale(1.4f, 0.12f, 3.2f) * Matrix4x4.CreateTranslation(0f, 0.35f, 0f) * world, wood);
                Draw(_box, Matrix4x4.CreateScale(0.14f, 0.7f, 0.14f) * Matrix4x4.CreateTranslation(-0.55f, 0.15f, -1.2f) * world, wood);
                Draw(_box, Matrix4x4.CreateScale(0.14f, 0.7f, 0.14f) * Matrix4x4.CreateTranslation(0.55f, 0.15f, -1.2f) * world, wood);
                Draw(_box, Matrix4x4.CreateScale(0.14f, 0.7f, 0.14f) * Matrix4x4.CreateTranslation(-0.55f, 0.15f, 1.2f) * world, wood);
                Draw(_box, Matrix4x4.CreateScale(0.14f, 0.7f, 0.14f) * Matrix4x4.CreateTranslation(0.55f, 0.15f, 1.2f) * world, wood);
                break;
            case "bench":
                Draw(_box, Matrix4x4.CreateScale(1.4f, 0.08f, 0.42f) * Matrix4x4.CreateTranslation(0f, 0.46f, 0f) * world, wood);
                Draw(_box, Matrix4x4.CreateScale(0.1f, 0.42f, 0.1f) * Matrix4x4.CreateTranslation(-0.55f, 0.21f, 0f) * world, wood);
                Draw(_box, Matrix4x4.CreateScale(0.1f, 0.42f, 0.1f) * Matrix4x4.CreateTranslation(0.55f, 0.21f, 0f) * world, wood);
                break;
            case "stool":
                Draw(_box, Matrix4x4.CreateScale(0.38f, 0.08f, 0.38f) * Matrix4x4.CreateTranslation(0f, 0.48f, 0f) * world, wood);
                Draw(_box, Matrix4x4.CreateScale(0.1f, 0.46f, 0.1f) * Matrix4x4.CreateTranslation(0f, 0.23f, 0f) * world, wood);
                break;
            case "bookcase":
                Draw(_box, Matrix4x4.CreateScale(1.1f, 1.8f, 0.35f) * Matrix4x4.CreateTranslation(0f, 0.9f, 0f) * world, wood);
                // The two coloured strips are thinner on Z than the case (0.22 against 0.35) and
                // offset 0.02 forward, with different widths and heights.
                Draw(_box, Matrix4x4.CreateScale(0.9f, 0.18f, 0.22f) * Matrix4x4.CreateTranslation(0f, 1.35f, 0.02f) * world, new Vector3(0.55f, 0.18f, 0.16f));
                Draw(_box, Matrix4x4.CreateScale(0.7f, 0.16f, 0.22f) * Matrix4x4.CreateTranslation(0.05f, 0.85f, 0.02f) * world, new Vector3(0.18f, 0.28f, 0.48f));
                break;
            case "chest":
                Draw(_box, Matrix4x4.CreateScale(0.9f, 0.5f, 0.55f) * Matrix4x4.CreateTranslation(0f, 0.28f, 0f) * world, wood);
                // A small gold-coloured box on the chest's +Z face at 0.26, offset toward the
                // front.
                Draw(_box, Matrix4x4.CreateScale(0.2f, 0.08f, 0.08f) * Matrix4x4.CreateTranslation(0f, 0.42f, 0.26f) * world, new Vector3(0.75f, 0.62f, 0.2f));
                break;
            case "candle":
                Draw(_box, Matrix4x4.CreateScale(0.08f, 0.28f, 0.08f) * Matrix4x4.CreateTranslation(0f, 0.14f, 0f) * world, new Vector3(0.9f, 0.86f, 0.7f));
                Draw(_box, Matrix4x4.CreateScale(0.04f, 0.08f, 0.04f) * Matrix4x4.CreateTranslation(0f, 0.32f, 0f) * world, new Vector3(0.95f, 0.55f, 0.15f));
                break;
            case "sign":
                // Three sign kinds share DrawDirectionalSign and differ only in the integer
                // passed: sign gives 1, sign_post_2 gives 3 and sign_post_3 gives 4. The meaning
                // of the number is left to the helper.
                DrawDirectionalSign(world, 1);
                break;
            case "sign_post_2":
                DrawDirectionalSign(world, 3);
                break;
            case "sign_post_3":
                DrawDirectionalSign(world, 4);
                break;
            // firepit falls through to the campfire drawing. These are the two kinds excluded from
            // the kit lookup, so this case is their only drawing path.
            case "firepit":
            case "campfire":
                DrawCampfire(world);
                break;
            case "anvil":
                Draw(_box, Matrix4x4.CreateScale(0.7f, 0.28f, 0.35f) * Matrix4x4.CreateTranslation(0f, 0.7f, 0f) * world, new Vector3(0.28f, 0.28f, 0.30f));
                Draw(_box, Matrix4x4.CreateScale(0.28f, 0.55f, 0.28f) * Matrix4x4.CreateTranslation(0f, 0.28f, 0f) * world, new Vector3(0.22f, 0.22f, 0.24f));
                break;
            case "cart":
                Draw(_box, Matrix4x4.CreateScale(1.2f, 0.45f, 0.8f) * Matrix4x4.CreateTranslation(0f, 0.55f, 0f) * world, wood);
                // Two thin dark boxes at x = ±0.4 on the +Z side only, each 0.08 thick on Z.
                Draw(_box, Matrix4x4.CreateScale(0.28f, 0.28f, 0.08f) * Matrix4x4.CreateTranslation(-0.4f, 0.22f, 0.35f) * world, new Vector3(0.15f, 0.15f, 0.15f));
                Draw(_box, Matrix4x4.CreateScale(0.28f, 0.28f, 0.08f) * Matrix4x4.CreateTranslation(0.4f, 0.22f, 0.35f) * world, new Vector3(0.15f, 0.15f, 0.15f));
                break;
            case "pot":
                Draw(_box, Matrix4x4.CreateScale(0.4f, 0.35f, 0.4f) * Matrix4x4.CreateTranslation(0f, 0.18f, 0f) * world, new Vector3(0.55f, 0.28f, 0.16f));
                break;
            case "statue":
                Draw(_box, Matrix4x4.CreateScale(0.5f, 0.18f, 0.5f) * Matrix4x4.CreateTranslation(0f, 0.09f, 0f) * world, new Vector3(0.55f, 0.55f, 0.52f));
                // The figure block sits on a plinth 0.18 thick centred at 0.09 and is slightly
                // lighter than it.
                Draw(_box, Matrix4x4.CreateScale(0.28f, 1.1f, 0.22f) * Matrix4x4.CreateTranslation(0f, 0.7f, 0f) * world, new Vector3(0.7f, 0.7f, 0.66f));
                break;
            case "banner":
                Draw(_box, Matrix4x4.CreateScale(0.08f, 2.2f, 0.08f) * Matrix4x4.CreateTranslation(0f, 1.1f, 0f) * world, wood);
                // The cloth is offset 0.35 on X, half its 0.7 width, so one edge meets the pole's
                // axis and the cloth hangs to the +X side.
                Draw(_box, Matrix4x4.CreateScale(0.7f, 1.1f, 0.04f) * Matrix4x4.CreateTranslation(0.35f, 1.5f, 0f) * world, new Vector3(0.65f, 0.15f, 0.12f));
                break;
            case "hay":
                Draw(_box, Matrix4x4.CreateScale(0.9f, 0.55f, 0.7f) * Matrix4x4.CreateTranslation(0f, 0.28f, 0f) * world, new Vector3(0.72f, 0.62f, 0.22f));
                break;
            case "lamp":
                Draw(_box, Matrix4x4.CreateScale(0.12f, 2.1f, 0.12f) * Matrix4x4.CreateTranslation(0f, 1.05f, 0f) * world, new Vector3(0.25f, 0.25f, 0.27f));
                Draw(_box, Matrix4x4.CreateScale(0.28f, 0.32f, 0.28f) * Matrix4x4.CreateTranslation(0f, 2.15f, 0f) * world, new Vector3(0.95f, 0.85f, 0.45f));
                break;
            case "fern":
                Draw(_cone, Matrix4x4.CreateScale(0.55f, 0.7f, 0.55f) * Matrix4x4.CreateTranslation(0f, 0.28f, 0f) * world, foliage);
                // foliage * 0.85f darkens the second frond, so 0.48 green becomes 0.408. The frond
                // is tilted 0.4 radians about Z and offset 0.15 on X.
                Draw(_cone, Matrix4x4.CreateScale(0.35f, 0.55f, 0.35f) * Matrix4x4.CreateRotationZ(0.4f) * Matrix4x4.CreateTranslation(0.15f, 0.22f, 0f) * world, foliage * 0.85f);
                break;
            case "palm":
                Draw(_box, Matrix4x4.CreateScale(0.22f, 2.6f, 0.22f) * Matrix4x4.CreateTranslation(0f, 1.3f, 0f) * world, new Vector3(0.45f, 0.32f, 0.16f));
                // Fronds are cones stretched on X (0.9) instead of Y and then tipped 1.1 radians
                // about Z. Opposite angles and ±0.55 offsets mirror the two fronds. The third is
                // stretched on Z, tipped about X and pushed to +Z.
                Draw(_cone, Matrix4x4.CreateScale(0.9f, 0.35f, 0.35f) * Matrix4x4.CreateRotationZ(1.1f) * Matrix4x4.CreateTranslation(0.55f, 2.5f, 0f) * world, new Vector3(0.2f, 0.48f, 0.18f));
                Draw(_cone, Matrix4x4.CreateScale(0.9f, 0.35f, 0.35f) * Matrix4x4.CreateRotationZ(-1.1f) * Matrix4x4.CreateTranslation(-0.55f, 2.5f, 0f) * world, new Vector3(0.2f, 0.48f, 0.18f));
                Draw(_cone, Matrix4x4.CreateScale(0.35f, 0.35f, 0.9f) * Matrix4x4.CreateRotationX(1.1f) * Matrix4x4.CreateTranslation(0f, 2.5f, 0.55f) * world, new Vector3(0.18f, 0.45f, 0.16f));
                break;
            case "shrub":
                Draw(_cone, Matrix4x4.CreateScale(0.7f, 0.55f, 0.7f) * Matrix4x4.CreateTranslation(0f, 0.28f, 0f) * world, new Vector3(0.2f, 0.4f, 0.16f));
                Draw(_cone, Matrix4x4.CreateScale(0.4f, 0.35f, 0.4f) * Matrix4x4.CreateTranslation(0.28f, 0.4f, 0.1f) * world, new Vector3(0.24f, 0.46f, 0.18f));
                break;
            case "arch":
                Draw(_box, Matrix4x4.CreateScale(0.35f, 2.6f, 0.45f) * Matrix4x4.CreateTranslation(-1.05f, 1.3f, 0f) * world, new Vector3(0.5f, 0.48f, 0.44f));
                Draw(_box, Matrix4x4.CreateScale(0.35f, 2.6f, 0.45f) * Matrix4x4.CreateTranslation(1.05f, 1.3f, 0f) * world, new Vector3(0.5f, 0.48f, 0.44f));
                // The lintel is 2.5 wide, spanning both 0.35-wide legs at x = ±1.05, and sits at
                // 2.5 so it overlaps the tops of the 2.6-tall legs.
                Draw(_box, Matrix4x4.CreateScale(2.5f, 0.4f, 0.5f) * Matrix4x4.CreateTranslation(0f, 2.5f, 0f) * world, new Vector3(0.46f, 0.44f, 0.4f));
                break;
            case "bridge":
                Draw(_box, Matrix4x4.CreateScale(4.2f, 0.22f, 1.6f) * Matrix4x4.CreateTranslation(0f, 0.7f, 0f) * world, wood);
                Draw(_box, Matrix4x4.CreateScale(0.28f, 0.7f, 1.5f) * Matrix4x4.CreateTranslation(-1.8f, 0.35f, 0f) * world, new Vector3(0.4f, 0.38f, 0.34f));
                Draw(_box, Matrix4x4.CreateScale(0.28f, 0.7f, 1.5f) * Matrix4x4.CreateTranslation(1.8f, 0.35f, 0f) * world, new Vector3(0.4f, 0.38f, 0.34f));
                // The rail uses wood * 0.8f (0.32, 0.224, 0.112) and runs the full 4.2 length at z
                // = 0.7, near the +Z edge of the 1.6-wide deck.
                Draw(_box, Matrix4x4.CreateScale(4.2f, 0.12f, 0.1f) * Matrix4x4.CreateTranslation(0f, 0.95f, 0.7f) * world, wood * 0.8f);
                break;
            case "stall":
                Draw(_box, Matrix4x4.CreateScale(2.2f, 0.9f, 1.1f) * Matrix4x4.CreateTranslation(0f, 0.85f, 0f) * world, wood);
                // The canopy is wider and deeper than the counter body (2.4 by 1.4 against 2.2 by
                // 1.1) and shifted 0.1 toward +Z.
                Draw(_box, Matrix4x4.CreateScale(2.4f, 0.08f, 1.4f) * Matrix4x4.CreateTranslation(0f, 1.7f, 0.1f) * world, new Vector3(0.62f, 0.22f, 0.16f));
                Draw(_box, Matrix4x4.CreateScale(0.1f, 1.7f, 0.1f) * Matrix4x4.CreateTranslation(-1f, 0.85f, -0.45f) * world, wood);
                Draw(_box, Matrix4x4.CreateScale(0.1f, 1.7f, 0.1f) * Matrix4x4.CreateTranslation(1f, 0.85f, -0.45f) * world, wood);
                break;
            case "tent":
                Draw(_cone, Matrix4x4.CreateScale(1.3f, 1.5f, 1.3f) * Matrix4x4.CreateTranslation(0f, 0.75f, 0f) * world, new Vector3(0.72f, 0.28f, 0.18f));
                // A thin dark box at z = 0.7, on the cone's +Z side.
                Draw(_box, Matrix4x4.CreateScale(0.35f, 0.5f, 0.04f) * Matrix4x4.CreateTranslation(0f, 0.35f, 0.7f) * world, new Vector3(0.20f, 0.16f, 0.12f));
                break;
            case "fountain":
                Draw(_box, Matrix4x4.CreateScale(1.6f, 0.35f, 1.6f) * Matrix4x4.CreateTranslation(0f, 0.2f, 0f) * world, new Vector3(0.55f, 0.55f, 0.52f));
                Draw(_box, Matrix4x4.CreateScale(0.4f, 0.9f, 0.4f) * Matrix4x4.CreateTranslation(0f, 0.6f, 0f) * world, new Vector3(0.62f, 0.62f, 0.58f));
                // A small blue cone tops the column at 1.15, coloured apart from the stone basin
                // and column.
                Draw(_cone, Matrix4x4.CreateScale(0.35f, 0.25f, 0.35f) * Matrix4x4.CreateTranslation(0f, 1.15f, 0f) * world, new Vector3(0.35f, 0.55f, 0.75f));
                break;
            case "awning":
                Draw(_box, Matrix4x4.CreateScale(2.4f, 0.08f, 1.3f) * Matrix4x4.CreateTranslation(0f, 2.1f, 0.3f) * world, new Vector3(0.70f, 0.22f, 0.18f));
                Draw(_box, Matrix4x4.CreateScale(0.08f, 2.1f, 0.08f) * Matrix4x4.CreateTranslation(-1.1f, 1.05f, -0.2f) * world, wood);
                Draw(_box, Matrix4x4.CreateScale(0.08f, 2.1f, 0.08f) * Matrix4x4.CreateTranslation(1.1f, 1.05f, -0.2f) * world, wood);
                break;
            case "cupboard":
                Draw(_box, Matrix4x4.CreateScale(1.1f, 1.5f, 0.45f) * Matrix4x4.CreateTranslation(0f, 0.75f, 0f) * world, new Vector3(0.42f, 0.28f, 0.16f));
                // A 0.04-wide strip at x = 0, slightly deeper than the body (0.46 against 0.45)
                // and coloured wood * 0.7f.
                Draw(_box, Matrix4x4.CreateScale(0.04f, 1.2f, 0.46f) * Matrix4x4.CreateTranslation(0f, 0.8f, 0f) * world, wood * 0.7f);
                break;
            case "dresser":
                Draw(_box, Matrix4x4.CreateScale(1.3f, 0.85f, 0.5f) * Matrix4x4.CreateTranslation(0f, 0.42f, 0f) * world, new Vector3(0.48f, 0.32f, 0.18f));
                Draw(_box, Matrix4x4.CreateScale(1.15f, 0.55f, 0.08f) * Matrix4x4.CreateTranslation(0f, 1.15f, 0f) * world, new Vector3(0.75f, 0.78f, 0.80f));
                break;
            case "wardrobe":
                Draw(_box, Matrix4x4.CreateScale(1.15f, 1.9f, 0.55f) * Matrix4x4.CreateTranslation(0f, 0.95f, 0f) * world, new Vector3(0.32f, 0.22f, 0.14f));
                break;
            case "throne":
                Draw(_box, Matrix4x4.CreateScale(0.9f, 0.18f, 0.7f) * Matrix4x4.CreateTranslation(0f, 0.55f, 0f) * world, new Vector3(0.55f, 0.42f, 0.18f));
                Draw(_box, Matrix4x4.CreateScale(0.9f, 1.15f, 0.16f) * Matrix4x4.CreateTranslation(0f, 1.15f, -0.28f) * world, new Vector3(0.50f, 0.38f, 0.16f));
                Draw(_box, Matrix4x4.CreateScale(0.16f, 0.7f, 0.16f) * Matrix4x4.CreateTranslation(-0.38f, 0.9f, 0f) * world, new Vector3(0.45f, 0.34f, 0.14f));
                Draw(_box, Matrix4x4.CreateScale(0.16f, 0.7f, 0.16f) * Matrix4x4.CreateTranslation(0.38f, 0.9f, 0f) * world, new Vector3(0.45f, 0.34f, 0.14f));
                break;
            case "counter":
                Draw(_box, Matrix4x4.CreateScale(1.8f, 0.9f, 0.6f) * Matrix4x4.CreateTranslation(0f, 0.45f, 0f) * world, new Vector3(0.50f, 0.36f, 0.22f));
                Draw(_box, Matrix4x4.CreateScale(1.85f, 0.08f, 0.65f) * Matrix4x4.CreateTranslation(0f, 0.92f, 0f) * world, new Vector3(0.62f, 0.50f, 0.32f));
                break;
            case "keg":
                Draw(_box, Matrix4x4.CreateScale(0.5f, 0.7f, 0.5f) * Matrix4x4.CreateTranslation(0f, 0.35f, 0f) * world, wood);
                // Two bands are slightly wider than the keg body (0.54 against 0.5), at heights
                // 0.2 and 0.55.
                Draw(_box, Matrix4x4.CreateScale(0.54f, 0.06f, 0.54f) * Matrix4x4.CreateTranslation(0f, 0.2f, 0f) * world, new Vector3(0.25f, 0.18f, 0.10f));
                Draw(_box, Matrix4x4.CreateScale(0.54f, 0.06f, 0.54f) * Matrix4x4.CreateTranslation(0f, 0.55f, 0f) * world, new Vector3(0.25f, 0.18f, 0.10f));
                break;
            case "sack":
                Draw(_box, Matrix4x4.CreateScale(0.45f, 0.4f, 0.4f) * Matrix4x4.CreateTranslation(0f, 0.2f, 0f) * world, new Vector3(0.62f, 0.52f, 0.32f));
                Draw(_box, Matrix4x4.CreateScale(0.18f, 0.16f, 0.16f) * Matrix4x4.CreateTranslation(0f, 0.45f, 0f) * world, new Vector3(0.55f, 0.45f, 0.28f));
                break;
            case "basket":
                Draw(_box, Matrix4x4.CreateScale(0.5f, 0.28f, 0.4f) * Matrix4x4.CreateTranslation(0f, 0.16f, 0f) * world, new Vector3(0.58f, 0.40f, 0.18f));
                break;
            case "torch":
                Draw(_box, Matrix4x4.CreateScale(0.08f, 1.3f, 0.08f) * Matrix4x4.CreateTranslation(0f, 0.65f, 0f) * world, wood);
                // A small orange cone sits at the top of the 1.3-tall shaft centred at 0.65.
                Draw(_cone, Matrix4x4.CreateScale(0.16f, 0.28f, 0.16f) * Matrix4x4.CreateTranslation(0f, 1.35f, 0f) * world, new Vector3(0.95f, 0.45f, 0.1f));
                break;
            case "flowerpot":
                Draw(_box, Matrix4x4.CreateScale(0.32f, 0.28f, 0.32f) * Matrix4x4.CreateTranslation(0f, 0.14f, 0f) * world, new Vector3(0.55f, 0.26f, 0.16f));
                Draw(_cone, Matrix4x4.CreateScale(0.28f, 0.35f, 0.28f) * Matrix4x4.CreateTranslation(0f, 0.4f, 0f) * world, new Vector3(0.25f, 0.50f, 0.20f));
                Draw(_box, Matrix4x4.CreateScale(0.1f, 0.1f, 0.1f) * Matrix4x4.CreateTranslation(0f, 0.55f, 0f) * world, new Vector3(0.85f, 0.30f, 0.35f));
                break;
            case "trough":
                Draw(_box, Matrix4x4.CreateScale(1.6f, 0.4f, 0.5f) * Matrix4x4.CreateTranslation(0f, 0.28f, 0f) * world, wood);
                Draw(_box, Matrix4x4.CreateScale(1.4f, 0.12f, 0.28f) * Matrix4x4.CreateTranslation(0f, 0.4f, 0f) * world, new Vector3(0.35f, 0.50f, 0.62f));
                break;
            case "scarecrow":
                Draw(_box, Matrix4x4.CreateScale(0.1f, 1.8f, 0.1f) * Matrix4x4.CreateTranslation(0f, 0.9f, 0f) * world, wood);
                Draw(_box, Matrix4x4.CreateScale(1.1f, 0.1f, 0.1f) * Matrix4x4.CreateTranslation(0f, 1.35f, 0f) * world, wood);
                Draw(_box, Matrix4x4.CreateScale(0.28f, 0.28f, 0.28f) * Matrix4x4.CreateTranslation(0f, 1.7f, 0f) * world, new Vector3(0.72f, 0.55f, 0.32f));
                // A thin panel 0.08 deep hangs at 1.2, between the crossbar at 1.35 and the lower
                // part of the post.
                Draw(_box, Matrix4x4.CreateScale(0.7f, 0.55f, 0.08f) * Matrix4x4.CreateTranslation(0f, 1.2f, 0f) * world, new Vector3(0.45f, 0.28f, 0.16f));
                break;
            case "grave":
                Draw(_box, Matrix4x4.CreateScale(0.7f, 0.12f, 0.35f) * Matrix4x4.CreateTranslation(0f, 0.06f, 0f) * world, new Vector3(0.4f, 0.40f, 0.38f));
                Draw(_box, Matrix4x4.CreateScale(0.45f, 0.7f, 0.12f) * Matrix4x4.CreateTranslation(0f, 0.4f, 0f) * world, new Vector3(0.5f, 0.50f, 0.48f));
                break;
            case "wagon":
                Draw(_box, Matrix4x4.CreateScale(2.2f, 0.55f, 1.1f) * Matrix4x4.CreateTranslation(0f, 0.7f, 0f) * world, wood);
                // Four dark wheels sit at (±0.7, ±0.5), each thin on Z, and share one scale, so
                // size edits must be repeated on all four.
                Draw(_box, Matrix4x4.CreateScale(0.4f, 0.4f, 0.1f) * Matrix4x4.CreateTranslation(-0.7f, 0.28f, 0.5f) * world, new Vector3(0.12f, 0.12f, 0.12f));
                Draw(_box, Matrix4x4.CreateScale(0.4f, 0.4f, 0.1f) * Matrix4x4.CreateTranslation(0.7f, 0.28f, 0.5f) * world, new Vector3(0.12f, 0.12f, 0.12f));
                Draw(_box, Matrix4x4.CreateScale(0.4f, 0.4f, 0.1f) * Matrix4x4.CreateTranslation(-0.7f, 0.28f, -0.5f) * world, new Vector3(0.12f, 0.12f, 0.12f));
                Draw(_box, Matrix4x4.CreateScale(0.4f, 0.4f, 0.1f) * Matrix4x4.CreateTranslation(0.7f, 0.28f, -0.5f) * world, new Vector3(0.12f, 0.12f, 0.12f));
                break;
            case "bell":
                Draw(_box, Matrix4x4.CreateScale(0.16f, 2.4f, 0.16f) * Matrix4x4.CreateTranslation(0f, 1.2f, 0f) * world, wood);
                Draw(_box, Matrix4x4.CreateScale(0.7f, 0.12f, 0.16f) * Matrix4x4.CreateTranslation(0.3f, 2.3f, 0f) * world, wood);
                // CreateRotationX(MathF.PI) turns the cone 180 degrees about X, so it is upside
                // down. It then hangs under the arm at x = 0.55, height 2.05.
                Draw(_cone, Matrix4x4.CreateScale(0.28f, 0.35f, 0.28f) * Matrix4x4.CreateRotationX(MathF.PI) * Matrix4x4.CreateTranslation(0.55f, 2.05f, 0f) * world, new Vector3(0.75f, 0.62f, 0.22f));
                break;
            case "pump":
                Draw(_box, Matrix4x4.CreateScale(0.35f, 0.7f, 0.35f) * Matrix4x4.CreateTranslation(0f, 0.35f, 0f) * world, new Vector3(0.25f, 0.32f, 0.28f));
                // The handle is a thin box tilted 0.8 radians about Z and offset 0.2 on X above
                // the pump body.
                Draw(_box, Matrix4x4.CreateScale(0.1f, 0.55f, 0.1f) * Matrix4x4.CreateRotationZ(0.8f) * Matrix4x4.CreateTranslation(0.2f, 0.85f, 0f) * world, new Vector3(0.30f, 0.30f, 0.32f));
                break;
            // All shop sign kinds go to DrawShopSign with the kind string itself, so the helper
            // tells them apart. The flag is true only when prop.Y exceeds 0.3: Y 0.5 gives true,
            // and Y 0.3 or 0 gives false. A new sign kind needs a case label here, or it reaches
            // the default tree.
            case "sign_inn": case "sign_alchemist": case "sign_herbalist": case "sign_sams_club":
            case "sign_skills": case "sign_tailor": case "sign_harbor":
            case "sign_stable": case "sign_tavern": case "sign_gear": case "sign_bank": case "sign_jail":
            case "sign_weapons": case "sign_potions": case "sign_auction": case "sign_trainer": case "sign_jeweler":
            case "sign_library": case "sign_cooking": case "sign_blacksmith": case "sign_leatherworker": case "sign_miner": case "sign_magic": case "sign_arena":
                case "sign_crypt": case "sign_guild": case "sign_merchant": case "sign_fletcher":
                DrawShopSign(world, prop.Kind, prop.Y > 0.3f);
                break;
            default:
                // Any kind not named above draws a generic tree: a trunk 1.7 tall centred at 0.85
                // and a 1.35-wide cone at 2.15 in the non-pine foliage. A misspelled kind with no
                // kit therefore shows as a tree instead of nothing.
                Draw(_box, Matrix4x4.CreateScale(0.3f, 1.7f, 0.3f) * Matrix4x4.CreateTranslation(0, 0.85f, 0) * world, wood);
                Draw(_cone, Matrix4x4.CreateScale(1.35f, 1.5f, 1.35f) * Matrix4x4.CreateTranslation(0, 2.15f, 0) * world, foliage);
                break;
        }
        }
        finally
        {
            // Closes the skin opened by BeginPropSkin, once per call, on every exit path.
            EndSkin();
        }
        }
}
