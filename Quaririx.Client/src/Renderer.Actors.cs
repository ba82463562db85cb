/*
 * Draws actors (characters, creatures and projectiles) and buildings for the partial Renderer.
 * DrawActor first copies the public Wear*, *Family and socket fields into private fields and
 * clears them, so a caller sets them again before each actor. It then takes the first route that
 * applies: a projectile bolt, a whole-body model, a beast body family, an undead archetype, or a
 * humanoid built from boxes with procedural idle, walk, seat, jump, gather, emote and attack
 * poses. Buildings try their model first and fall back to DrawBuildingShape, which keeps all its
 * draws between BeginBuildingSkin and EndSkin. AttackArc and Ease shape the weapon-arm swing from
 * the attack timer.
 */
using System.Numerics;
using Silk.NET.OpenGL;
using Quaririx.Client.Assets;
using Quaririx.Shared;

namespace Quaririx.Client;

public sealed partial class Renderer : IDisposable
{
    /// <summary>
    /// The colors array is read by index (body colour slots, build, weapon, shield, belt, hat,
    /// pattern, width), and every read past index 30 is guarded by a length check. Shorter arrays
    /// therefore skip those features rather than throw.
    /// </summary>
    public void DrawActor(Vector3 pos, float yaw, byte[] colors, string template, byte kind, float phase, float gait, float attack, bool casting, bool jumping, bool dead, float time, bool seated = false, string gatherTool = "", byte emote = 0, string model = "", string socketOverrideName = "", Matrix4x4? socketOverride = null, ModelData? bodyData = null)
    {
        // These private copies are what the gear and worn-item draws read during this call. The
        // public fields are cleared straight after, so equipment set for one actor never carries
        // over to the next.
        _helmTex = WearHelm;
        _chestTex = WearChest;
        _legsTex = WearLegs;
        _bootsTex = WearBoots;
        _mainTex = WearMain;
        _offTex = WearOff;
        _helmFamily = HelmFamily;
        _chestFamily = ChestFamily;
        _legsFamily = LegsFamily;
        _bootsFamily = BootsFamily;
        _mainFamily = MainFamily;
        _offFamily = OffFamily;
        WearHelm = WearChest = WearLegs = WearBoots = WearMain = WearOff = 0;
        HelmFamily = ChestFamily = LegsFamily = BootsFamily = MainFamily = OffFamily = "";
        _helmModel = WearHelmModel;
        _chestModel = WearChestModel;
        _legsModel = WearLegsModel;
        _bootsModel = WearBootsModel;
        _mainModel = WearMainModel;
        _offModel = WearOffModel;
        WearHelmModel = WearChestModel = WearLegsModel = WearBootsModel = WearMainModel = WearOffModel = "";
        _actorModel = model;
        // The held-item model is the main-hand model captured above.
        _heldItemModel = _mainModel;
        _actorMainSocket = WearMainSocket; _actorOffSocket = WearOffSocket; _actorHelmSocket = WearHelmSocket;
        _actorChestSocket = WearChestSocket; _actorLegsSocket = WearLegsSocket; _actorBootsSocket = WearBootsSocket;
        WearMainSocket = WearOffSocket = WearHelmSocket = WearChestSocket = WearLegsSocket = WearBootsSocket = "";
        // The override matrix is kept only when a non-empty socket name comes with it. A null or
        // empty name turns the override off.
        _socketOverrideName = socketOverrideName is { Length: > 0 } ? socketOverrideName : "";
        _socketOverride = _socketOverrideName.Length > 0 ? socketOverride : null;
        _bodyData = bodyData;

        // Projectiles take this early return, so none of the body, scale or gear logic below runs
        // for them.
        if (kind == 5 || template == "fireball" || template == "frostbolt" || template == "arrow" || template == "smite")
        {
            DrawBolt(pos, yaw, template, time);
            return;
        }
        // emote pose wins over cast pose
        bool ePose = emote >= 6;
        Matrix4x4 ePitch = Matrix4x4.Identity;
        float eSink = 0, eR = 0, eH = 0, eHp = 0, eRp = 0;
        // Emote codes 6 and above supply a body pitch, a vertical sink and four limb angles. At
        // the end of the pose logic these replace the cast, walk and idle arm and leg angles.
        if (ePose) PoseEmote(emote, time, out ePitch, out eSink, out eR, out eH, out eHp, out eRp);
        // Walk swing scales with gait. For example, gait 1 at phase π/2 gives 0.62 rad, and gait 0
        // gives no swing at all.
        float swing = MathF.Sin(phase) * 0.62f * gait;
        float arm = casting ? -1.25f : swing * 0.85f;
        bool archetype = false;
        string? archetypeId = null;
        int modelPreset = 0;
        // For kind 2, slot 35 holds a model preset, and 0 means none. Slot 36 picks an archetype
        // unless it is 255, and it is clamped into the table so any byte is a valid index.
        if (kind == 2 && colors.Length > 35)
        {
            modelPreset = colors[35];
            archetype = modelPreset > 0;
            if (colors.Length > 36 && colors[36] != 255)
                archetypeId = CreatureVisualMask.Archetypes[
                    Math.Clamp((int)colors[36], 0, CreatureVisualMask.Archetypes.Length - 1)];
        }
        if (archetype)
            template = CreatureVisualMask.ModelTemplates[Math.Clamp(modelPreset, 0, CreatureVisualMask.ModelTemplates.Length - 1)].Body;
        if (archetypeId == "beast" && !CreatureBodies.IsBeast(template))
            template = "wolf"; // humanoid beast shapes use the wolf body family
        bool humanoidMob = kind == 3 || kind == 6 || (kind == 1 && template is "chicken" or "wolf" or "ogre");
        string archetypeMode = "";
        // The archetype mode is chosen in priority order: an explicit archetype id first, then the
        // preset's own archetype, then one derived from the template for humanoid mobs. Otherwise
        // it stays empty, which means the plain humanoid.
        if (archetypeId != null) archetypeMode = archetypeId;
        else if (archetype) archetypeMode = CreatureVisualMask.ModelTemplates[Math.Clamp(modelPreset, 0, CreatureVisualMask.ModelTemplates.Length - 1)].Archetype;
        else if (humanoidMob) archetypeMode = CreatureVisualMask.Archetype(template, CreatureBodies.IsBeast(template) ? template : "");
        // Ogre is excluded here, so it gets the humanoid path even when IsBeast accepts it.
        bool beast = CreatureBodies.IsBeast(template) && template != "ogre";
        float scale = beast ? CreatureBodies.Scale(template) : 1f;
        float widthExtra = 1f;
        bool npcLooks = colors.Length > 30 && kind is 1 or 2;
        bool isNpc = npcLooks && !archetype && (archetypeId == null || archetypeId.Equals("humanoid", StringComparison.OrdinalIgnoreCase));
        // Build byte 30 adjusts height for mobs and archetypes. For example, build 2 multiplies
        // scale by 1.08 and widens X by 1.14.
        if (kind == 3 || kind == 6 || archetype)
        {
            scale *= CreatureVisualMask.Height(colors);
            if (colors.Length > 30)
            {
                scale *= colors[30] switch
                {
                    0 => 0.94f,
                    2 => 1.08f,
                    3 => 0.9f,
                    4 => 1.12f,
                    _ => 1f
                };
                if (colors[30] == 2)
                    widthExtra = 1.14f;
            }
        }
        else if (kind is 1 or 2 && colors.Length > 34)
        {
            // A positive fine height from NpcLooks wins; zero or less falls back to the coarse
            // height mask.
            float fine = NpcLooks.FineHeight(colors);
            scale *= fine > 0f ? fine : CreatureVisualMask.Height(colors);
        }
        // An NPC never enters the branch at 80, so this build factor stacks on the height from the
        // branch above. For example, build 3 gives ×0.8, and colors[33] == 1 then narrows the
        // width by a further 10%.
        if (isNpc)
        {
            scale *= colors[30] switch
            {
                0 => 0.88f,
                2 => 1.05f,
                3 => 0.8f,
                4 => 1.16f,
                _ => 1f
            };
            if (colors[30] == 2) widthExtra = 1.12f;
            if (colors.Length > 33 && colors[33] == 1) widthExtra *= 0.9f;
        }
        // Width byte 38 is read in eighths and clamped. For example, 8 gives 1.0, 4 would give 0.5
        // but is clamped to 0.75, and 16 is capped at 1.45. Zero means no change.
        if (colors.Length > 38 && colors[38] != 0)
            widthExtra *= System.Math.Clamp(colors[38] / 8f, 0.75f, 1.45f);
        // Colours fall back in a chain: cloth uses skin, trousers use 75% of skin, shoes use 70%
        // of trousers.
        Vector3 skin = Slot(colors, 1, new Vector3(0.7f, 0.7f, 0.7f));
        var cloth = Slot(colors, 0, skin);
        var trouser = Slot(colors, 2, skin * 0.75f);
        var shoe = Slot(colors, 3, trouser * 0.7f);
        var metal = Slot(colors, 6, new Vector3(0.55f, 0.55f, 0.5f));
        if (dead) { skin *= 0.45f; cloth *= 0.45f; trouser *= 0.45f; shoe *= 0.45f; metal *= 0.45f; }
        var facing = Matrix4x4.CreateRotationY(yaw);
        // A dead actor is tipped 1.25 rad about X before the yaw, so it falls along its facing
        // direction.
        if (dead) facing = Matrix4x4.CreateRotationX(1.25f) * facing;
        // Extra width scales only the local X axis, which keeps height and depth at the uniform
        // scale.
        var world = Matrix4x4.CreateScale(scale * widthExtra, scale, scale) * facing * Matrix4x4.CreateTranslation(pos);
        // The emote pitch and sink are applied in local space before scaling and placement, and
        // the sink is multiplied by scale so larger actors sink further.
        if (ePose) world = ePitch * Matrix4x4.CreateTranslation(0f, eSink * scale, 0f) * world;
        bool hasArchetypeBody = beast || archetypeMode is "skeleton" or "zombie" or "wraith";
        // When modelSockets is set and no archetype body applies, the body model is only recorded
        // here. It is drawn at 194, after the seat, drop and idle-sway transforms, so the model
        // follows them and the gear is still drawn.
        if (modelSockets && !hasArchetypeBody)
        {
            _pendingBodyModel = model;
            _tint = skin;
            _pendingAlpha = _ghosting ? 0.72f : 1f;
        }
        else if (model.Length > 0 || _bodyData != null)
        {
            _pendingBodyModel = model;
            bool bodyDrawn = DrawBodyOr(world, skin, _ghosting ? 0.72f : 1f);
            _pendingBodyModel = "";
            if (bodyDrawn) { ActorWorld = world; if (Matrix4x4.Invert(world, out var iw)) ActorWorldInv = iw; return; }
        }
        if (beast)
        {
            switch (CreatureBodies.RenderFamily(template))
            {
                case "spider": DrawSpiderBody(world, skin, cloth, shoe, swing); break;
                case "serpent": DrawSerpentBody(world, skin, cloth, shoe, MathF.Sin(phase * 2f) * 0.5f * gait); break;
                case "crab": DrawCrabBody(world, skin, cloth, shoe, swing); break;
                case "blob": DrawToadBody(world, skin, cloth, shoe, MathF.Sin(phase) * 0.4f * gait); break;
                case "shell": DrawTurtleBody(world, skin, cloth, shoe, swing); break;
                case "bird":
                    // Birds flap only when gait exceeds 0.05; they hold still when idle.
                    DrawBirdBody(world, skin, cloth, shoe, gait > 0.05f ? MathF.Sin(phase * 3f) * 0.7f * gait : 0f);
                    break;
                case "fish": DrawFishBody(world, skin, cloth, shoe, MathF.Sin(phase * 2f) * gait); break;
                case "eel": DrawEelBody(world, skin, cloth, shoe, phase * 1.4f + time * 2.4f); break;
                case "shark": DrawSharkBody(world, skin, cloth, shoe, MathF.Sin(phase * 1.6f) * gait); break;
                case "dragon": DrawDragonBody(world, skin, cloth, shoe, time * 3.2f + phase); break;
                // Gargoyles animate from time alone, at 5.5 per second when moving and 1.2 when
                // still.
                case "gargoyle": DrawGargoyleBody(world, skin, cloth, shoe, gait > 0.05f ? time * 5.5f : time * 1.2f); break;
                case "beholder": DrawBeholderBody(world, skin, cloth, shoe, time, dead); break;
                case "ray": DrawNetherRayBody(world, skin, cloth, shoe, time * 2.2f + phase, dead); break;
                case "imp": DrawImpBody(world, skin, cloth, shoe, time * 6f + phase, time); break;
                default: DrawQuadrupedBody(world, template, skin, cloth, shoe, swing); break;
            }
            return;
        }
        // Undead archetypes draw their whole actor themselves and return. Other modes fall through
        // to the shared humanoid below.
        switch (archetypeMode)
        {
            case "skeleton":
                DrawSkeletonActor(world, colors, skin, cloth, trouser, shoe, metal, swing, casting, attack, dead, time, kind, phase, gait);
                return;
            case "zombie":
                DrawZombieActor(world, colors, skin, cloth, trouser, shoe, metal, swing, casting, attack, dead, time, kind, phase, gait);
                return;
            case "wraith":
                DrawWraithActor(world, colors, skin, cloth, metal, swing, casting, attack, dead, time, phase, gait);
                return;
        }
        bool bulky = archetypeMode is "brute" or "golem";
        // Casters get narrower shoulders (0.92), brutes and golems broader ones (1.45) with arms
        // further out.
        float shoulderW = archetypeMode == "caster" ? 0.92f : bulky ? 1.45f : 1f;
        float armX = bulky ? 0.6f : 0.5f;
        float armS = bulky ? 1.5f : 1.42f;
        float armO = bulky ? 0.72f : 0.64f;
        world = Matrix4x4.CreateTranslation(0f, -0.33f, 0f) * world; // legs share the body origin -> resting point drops to y=0
        // Seated actors drop a further 0.69 units, scaled, so the body rests on the seat.
        if (seated) world = Matrix4x4.CreateTranslation(0f, -0.69f * scale, 0f) * world;
        float attackSwing = AttackArc(attack);
        // Idle needs the actor to be standing still, out of the air, not casting, not attacking
        // and alive. Only then do breathing and look-around sway run.
        bool idle = !seated && gait < 0.2f && !jumping && !casting && attack <= 0.02f && !dead;
        float breathe = idle ? MathF.Sin(time * 1.7f) : 0f;
        float look = idle ? MathF.Sin(time * 0.7f) : 0f;
        // The two arms use opposite signs of breathe and look, so at rest they drift against each
        // other around 0.06 rad.
        float armIdleX = 0.06f + breathe * 0.06f - look * 0.06f;
        float armIdleO = 0.06f - breathe * 0.06f + look * 0.06f;
        if (idle) world = Matrix4x4.CreateRotationZ(look * 0.025f) * Matrix4x4.CreateRotationX(breathe * 0.018f) * world;
        // ActorWorld and its inverse are taken after the seat and idle transforms, so they match
        // the pose the parts below are drawn in.
        ActorWorld = world;
        if (Matrix4x4.Invert(world, out var inv)) ActorWorldInv = inv;
        bool modelDrawn = false;
        // This is the body model deferred at 128. If it draws, the box torso, head, legs and arms
        // are skipped, but worn items, the face and gear still draw on top.
        if (_pendingBodyModel.Length > 0 || _bodyData != null)
        {
            modelDrawn = DrawBodyOr(world, _tint, _pendingAlpha);
            _pendingBodyModel = "";
        }
        // Leg angles take the first state that holds: seated, then jumping, then idle look, then
        // walking. The two legs always get opposite walk swing.
        float wx = seated ? -0.62f : jumping ? -1.05f : idle ? look * 0.03f : swing;
        float wz = seated ? -0.62f : jumping ? -1.05f : idle ? -look * 0.03f : -swing;
        float balance = seated ? -0.9f : jumping ? -2.15f : idle ? armIdleX
            : casting ? arm : -swing * 0.85f;
        float balanceOff = seated ? -0.9f : jumping ? -2.15f : idle ? armIdleO
            : casting ? arm : swing * 0.85f;
        // The attack arc is added only to the arm at +armO, which is also the arm the weapon
        // follows.
        balanceOff += attackSwing;
        bool heavyTool = gatherTool.Length > 0;
        // Gathering replaces both arm angles with a repeating chop. ph = sin(frac(time·2.4)·π)
        // rises 0→1→0 about 2.4 times a second, so that arm swings from -1.15 up to 0.35.
        if (heavyTool)
        {
            float ph = MathF.Sin(time * 2.4f % 1f * MathF.PI);
            balanceOff = -1.15f + ph * 1.5f;
            balance = -0.15f + ph * 0.25f;
        }
        // Emote poses override every arm and leg angle computed above, including the gathering and
        // attack arm angles.
        if (ePose) { balance = eR; balanceOff = eH; wx = eHp; wz = eRp; }
        float chestH = idle ? 0.7f * (1f + breathe * 0.03f) : 0.7f;
        float bodyW = bulky ? 0.78f : 0.55f;
        float bodyD = bulky ? 0.42f : 0.3f;
        float bodyY = bulky ? 1.2f : 1.15f;
        float shortTorso = archetypeMode == "caster" ? 0.3f : 0.32f;
        float headY = bulky ? 1.78f : 1.68f;
        // The box torso and head appear only when no body model was drawn.
        if (!modelDrawn)
        {
            Draw(_box, Matrix4x4.CreateScale(bodyW, chestH, bodyD) * Matrix4x4.CreateTranslation(0f, bodyY + (idle ? breathe * 0.01f : 0f), 0f) * world, skin);
            DrawArchetypeHead(world, archetypeMode, colors, cloth, shortTorso, headY);
        }
        var beltKind = colors.Length > 26 ? colors[26] : (byte)0;
        var hatKind = colors.Length > 27 ? colors[27] : (byte)0;
        // For NPCs the hat colour comes from slot 4, and for everyone else it matches the cloth.
        Vector3 hatTint = isNpc ? Slot(colors, 4, cloth) : cloth;
        DrawWorn(world, beltKind, hatKind, hatTint, skin);
        DrawFace(world, headY, colors);
        if (isNpc) DrawNpcStyle(world, colors, Slot(colors, 5, cloth * 0.45f), skin);
        float hip = seated ? 0.34f : 0.18f;
        // Emotes 12 and 13 bend the legs by 1.45 while standing. Seated actors keep 0 here because
        // hip spacing and leg angles already pose them.
        float phase2 = seated ? 0f : emote is 12 or 13 ? 1.45f : 0f;
        int pattern = 0;
        if (isNpc && colors.Length > 37) pattern = colors[37];
        Vector3 trimCol = Slot(colors, 0, cloth);
        if (!modelDrawn)
        {
            DrawLeg(world, -hip, wx, trouser, shoe, 1f, phase2, pattern, trimCol);
            DrawLeg(world, hip, wz, trouser, shoe, 1f, phase2, pattern, trimCol);
            DrawArm(world, -armO, balance, skin * 0.85f, metal, false, shoulderW, armX, armS);
            DrawArm(world, armO, balanceOff, skin * 0.85f, metal, false, shoulderW, armX, armS);
        }
        var weaponKind = colors.Length > 24 ? colors[24] : (byte)0;
        var shieldKind = colors.Length > 25 ? colors[25] : (byte)0;
        var shield = Slot(colors, 7, metal);
        // Weapon choice, in order: a gathering tool plus the off-hand item; then a default blade
        // for bulky archetypes or for kind 3 when weapon byte 24 is 0; otherwise the regular gear
        // from bytes 24 and 25.
        if (heavyTool) { DrawHeldTool(world, gatherTool, balanceOff); DrawOffhand(world, balance, shieldKind, shield); }
        else if (bulky && weaponKind == 0) DrawBlade(world, 0.52f, balanceOff, metal, 0.7f, 0.11f);
        else if (kind == 3 && weaponKind == 0) DrawBlade(world, 0.44f, balanceOff, metal, 0.55f, 0.08f);
        else DrawGear(world, weaponKind, shieldKind, metal, shield, balanceOff, balance);
        if (emote == 11) DrawEmoteStream(world, time);
        // These per-call overrides are reset at the end so the next actor starts without them.
        _pendingBodyModel = "";
        _socketOverrideName = "";
        _socketOverride = null;
        _bodyData = null;
    }

    /// <summary>
    /// Tries the supplied ModelData first, then the named pending model with an empty fallback. An
    /// empty name returns false without calling DrawModelOr, so the caller draws its own boxes.
    /// </summary>
    private bool DrawBodyOr(Matrix4x4 world, Vector3 tint, float alpha)
    {
        if (_bodyData is { } body && DrawModel(body, world, tint, alpha)) return true;
        return _pendingBodyModel.Length > 0 && DrawModelOr(_pendingBodyModel, world, tint, static () => { }, alpha);
    }

    private void DrawBuilding(BuildingDef building)
    {
        // The base sits on the terrain height at the building's X,Z plus its own Y offset.
        float y = WorldGen.Height(building.X, building.Z) + building.Y;
        // Colour arrays shorter than three entries leave the missing channels at 0. A colour with
        // squared length under 0.01, such as all zeros, is then replaced by a default brown.
        Vector3 wall = new(
            building.Color.ElementAtOrDefault(0),
            building.Color.ElementAtOrDefault(1),
            building.Color.ElementAtOrDefault(2));
        Vector3 roof = new(
            building.Roof.ElementAtOrDefault(0),
            building.Roof.ElementAtOrDefault(1),
            building.Roof.ElementAtOrDefault(2));
        if (wall.LengthSquared() < 0.01f) wall = new Vector3(0.45f, 0.38f, 0.3f);
        if (roof.LengthSquared() < 0.01f) roof = new Vector3(0.3f, 0.16f, 0.12f);
        var world = Matrix4x4.CreateRotationY(building.Yaw) * Matrix4x4.CreateTranslation(building.X, y, building.Z);
        string kind = building.Kind.Length == 0 ? "house" : building.Kind;
        if (_ghosting) { wall = GhostTint(wall); roof = GhostTint(roof); }
        // The model draws untinted (white) unless ghosting. If it is unavailable, the procedural
        // shape below is drawn with the same world transform.
        DrawModelOr(building.ModelPath, world, _ghosting ? GhostWash : Vector3.One,
            () => DrawBuildingShape(building, kind, world, wall, roof), _ghosting ? 0.78f : 1f);
    }

    /// <summary>
    /// The try/finally ensures EndSkin runs after BeginBuildingSkin, even on the early returns for
    /// walls and ruins. Each group of boxes is preceded by a Force call naming its part.
    /// </summary>
    private void DrawBuildingShape(BuildingDef building, string kind, Matrix4x4 world, Vector3 wall, Vector3 roof)
    {
        BeginBuildingSkin(building);
        try
        {
            if (kind == "wall")
            {
                var local = Matrix4x4.CreateRotationY(-building.Yaw)
                    * Matrix4x4.CreateTranslation(building.X, WorldGen.Height(building.X, building.Z) + building.Y, building.Z);
                Force("wall");
                // A freestanding wall is at least 0.45 deep and is raised by half its height.
                Draw(_box, Matrix4x4.CreateScale(building.W, building.H, Math.Max(0.45f, building.D)) * Matrix4x4.CreateTranslation(0f, building.H * 0.5f, 0f) * local, wall);
                return;
            }
            if (kind == "ruin")
            {
                DrawRuin(building, world, wall);
                return;
            }
            float w = building.W * 0.5f, d = building.D * 0.5f;
            // foundation
            Vector3 dark = wall * 0.72f + new Vector3(0.12f, 0.08f, 0.04f);
            Force("floor");
            Draw(_box, Matrix4x4.CreateScale(building.W - 0.2f, 0.08f, building.D - 0.2f) * Matrix4x4.CreateTranslation(0, 0.04f, 0) * world, dark);
            // back + sides walls
            Force("wall");
            // Side and back walls are 0.32 thick and shifted inward by half that, 0.16, so they
            // stay inside the W × D footprint.
            Draw(_box, Matrix4x4.CreateScale(0.32f, building.H, building.D) * Matrix4x4.CreateTranslation(-w + 0.16f, building.H * 0.5f, 0) * world, wall);
            Draw(_box, Matrix4x4.CreateScale(0.32f, building.H, building.D) * Matrix4x4.CreateTranslation(w - 0.16f, building.H * 0.5f, 0) * world, wall);
            Draw(_box, Matrix4x4.CreateScale(building.W, building.H, 0.32f) * Matrix4x4.CreateTranslation(0, building.H * 0.5f, -d + 0.16f) * world, wall);
            // front with doorway opening
            if (kind == "shop")
            {
                Force("awning");
                Draw(_box, Matrix4x4.CreateScale(building.W + 0.8f, 0.12f, 1.6f) * Matrix4x4.CreateTranslation(0, building.H - 0.15f, d + 0.5f) * world, roof);
                Force("counter");
                Draw(_box, Matrix4x4.CreateScale(building.W * 0.7f, 0.9f, 0.45f) * Matrix4x4.CreateTranslation(0, 0.5f, d - 1.1f) * world, wall * 0.85f);
            }
            else
            {
                float door = 1.15f;
                // The doorway is 2 × 1.15 wide, flanked by two wall segments at least 0.4 wide.
                // For example, with W = 8, w = 4 and seg = 2.85, so the segments are centred at
                // ±2.575, leaving a 2.3 gap capped by a 0.55-tall lintel.
                float seg = Math.Max(0.4f, w - door);
                Force("wall");
                Draw(_box, Matrix4x4.CreateScale(seg, building.H, 0.32f) * Matrix4x4.CreateTranslation(-(door + seg * 0.5f), building.H * 0.5f, d - 0.16f) * world, wall);
                Draw(_box, Matrix4x4.CreateScale(seg, building.H, 0.32f) * Matrix4x4.CreateTranslation(door + seg * 0.5f, building.H * 0.5f, d - 0.16f) * world, wall);
                Draw(_box, Matrix4x4.CreateScale(door * 2f, 0.55f, 0.32f) * Matrix4x4.CreateTranslation(0, building.H - 0.28f, d - 0.16f) * world, wall);
            }
            // roof
            Force("roof");
            // The roof overhangs the walls by 0.35 on every side.
            Draw(_box, Matrix4x4.CreateScale(building.W + 0.7f, 0.28f, building.D + 0.7f) * Matrix4x4.CreateTranslation(0, building.H + 0.12f, 0) * world, roof);
            Force("trim");
            if (kind == "tower")
            {
                // Towers get four 0.45-wide posts standing just inside each top corner.
                Draw(_box, Matrix4x4.CreateScale(0.45f, 0.7f, 0.45f) * Matrix4x4.CreateTranslation(-w + 0.3f, building.H + 0.5f, -d + 0.3f) * world, wall);
                Draw(_box, Matrix4x4.CreateScale(0.45f, 0.7f, 0.45f) * Matrix4x4.CreateTranslation(w - 0.3f, building.H + 0.5f, -d + 0.3f) * world, wall);
                Draw(_box, Matrix4x4.CreateScale(0.45f, 0.7f, 0.45f) * Matrix4x4.CreateTranslation(-w + 0.3f, building.H + 0.5f, d - 0.3f) * world, wall);
                Draw(_box, Matrix4x4.CreateScale(0.45f, 0.7f, 0.45f) * Matrix4x4.CreateTranslation(w - 0.3f, building.H + 0.5f, d - 0.3f) * world, wall);
            }
            else if (kind == "chapel")
                Draw(_cone, Matrix4x4.CreateScale(1.1f, 2.4f, 1.1f) * Matrix4x4.CreateTranslation(0, building.H + 1.3f, -d * 0.35f) * world, roof);
            else if (kind == "barn")
                Draw(_box, Matrix4x4.CreateScale(1.4f, 1.1f, 0.12f) * Matrix4x4.CreateTranslation(0, building.H * 0.62f, d + 0.08f) * world, new Vector3(0.72f, 0.62f, 0.22f));
            else if (kind == "inn") // hanging sign post
            {
                Force("post");
                Draw(_box, Matrix4x4.CreateScale(0.08f, 1.2f, 0.08f) * Matrix4x4.CreateTranslation(w + 0.3f, building.H * 0.7f, d) * world, wall * 0.6f);
                Force("board");
                Draw(_box, Matrix4x4.CreateScale(0.9f, 0.55f, 0.06f) * Matrix4x4.CreateTranslation(w + 0.7f, building.H * 0.85f, d) * world, roof);
            }
            else if (kind == "cottage")
                Draw(_box, Matrix4x4.CreateScale(0.35f, 0.9f, 0.35f) * Matrix4x4.CreateTranslation(w * 0.45f, building.H + 0.55f, -d * 0.2f) * world, wall * 0.7f);
        }
        finally { EndSkin(); }
    }

    /// <summary>
    /// A ruin is one full-height side wall, a shorter opposite stub, a partial back wall and two
    /// rubble blocks. It has no front and no roof.
    /// </summary>
    private void DrawRuin(BuildingDef building, Matrix4x4 world, Vector3 wall)
    {
        float w = building.W * 0.5f, d = building.D * 0.5f;
        // broken shell: one full wall + two crumbling stubs + rubble
        Force("wall");
        Draw(_box, Matrix4x4.CreateScale(0.32f, building.H, building.D * 0.72f) * Matrix4x4.CreateTranslation(-w + 0.16f, building.H * 0.36f, -0.3f) * world, wall);
        Draw(_box, Matrix4x4.CreateScale(0.32f, building.H * 0.55f, building.D * 0.4f) * Matrix4x4.CreateTranslation(w - 0.16f, building.H * 0.28f, 0.4f) * world, wall);
        Draw(_box, Matrix4x4.CreateScale(building.W * 0.8f, building.H * 0.7f, 0.32f) * Matrix4x4.CreateTranslation(-0.3f, building.H * 0.35f, -d + 0.16f) * world, wall);
        Vector3 rubble = wall * 0.85f;
        Force("rubble");
        Draw(_box, Matrix4x4.CreateScale(0.9f, 0.35f, 0.7f) * Matrix4x4.CreateTranslation(0.8f, 0.18f, 0.4f) * world, rubble);
        Draw(_box, Matrix4x4.CreateScale(0.55f, 0.22f, 0.55f) * Matrix4x4.CreateTranslation(-0.6f, 0.12f, 0.2f) * world, wall * 0.8f);
    }

    // eased arc over the last 0.35s of the attack timer: windup back, swing through, recovery
    private static float AttackArc(float attack)
    {
        // Timer values at or below 0.02 count as no attack.
        if (attack <= 0.02f) return 0f;
        // t is progress from 0 to 1 as the timer counts down from 0.35 to 0; anything above 0.35
        // clamps to t = 0. For example, attack 0.175 gives t = 0.5: windup 1, swing Ease(0.625) ≈
        // 0.684, recover 0, so the result is about -1.17. At t = 1 the terms cancel (-2.4 + 1.8 +
        // 0.6) back to 0.
        float t = 1f - Math.Clamp(attack, 0f, 0.35f) / 0.35f;
        float windup = Ease(t / 0.3f);
        float swing = Ease((t - 0.3f) / 0.32f);
        float recover = Ease((t - 0.62f) / 0.38f);
        return -2.4f * windup + 1.8f * swing + 0.6f * recover;
    }

    /// <summary>
    /// A smoothstep clamped to [0, 1]: 3x² − 2x³, with zero slope at both ends, so each attack
    /// phase starts and stops gently. For example, Ease(0.5) = 0.5.
    /// </summary>
    private static float Ease(float x)
    {
        if (x <= 0f) return 0f;
        if (x >= 1f) return 1f;
        return x * x * (3f - 2f * x);
    }
}
