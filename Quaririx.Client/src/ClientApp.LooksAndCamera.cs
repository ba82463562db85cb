using System;
using System.Collections.Generic;
using System.Linq;
using Silk.NET.Core;
using Silk.NET.Core.Contexts;
using Silk.NET.Core.Loader;
using Silk.NET.Input;
using System.Net.Http;
using System.Globalization;
using System.Numerics;
using System.Text.Json;
using LiteNetLib;
using LiteNetLib.Utils;
using Silk.NET.Maths;
using Silk.NET.OpenGL;
using Silk.NET.Windowing;
using Quaririx.Shared;

namespace Quaririx.Client;

internal sealed partial class ClientApp
{
    private void ApplyAppearance(NpcEditDto npc)
    {
        // Look first, then the authored parts over it: the template default
        // would otherwise win against a cleared look field on reselect.
        _npcModel = Math.Clamp(npc.Model, 0, CreatureVisualMask.ModelTemplates.Length - 1);
        // A blank archetype gives -1; an unknown name also gives -1 because FindIndex returns that
        // when nothing matches.
        _npcArchIndex = string.IsNullOrWhiteSpace(npc.Archetype) ? -1
            : Array.FindIndex(CreatureVisualMask.Archetypes,
                a => a.Equals(npc.Archetype, StringComparison.OrdinalIgnoreCase));
        // A height of zero or less is read as unset and becomes 1.
        _npcHeight = npc.Height > 0f ? npc.Height : 1f;
        // Any style other than baggy or shorts, including null, maps to 0.
        _npcPantsStyle = (npc.PantsStyle ?? "").Trim().ToLowerInvariant() switch
        {
            "baggy" => 1, "shorts" => 2, _ => 0,
        };
        // Authored row or nothing: a fabricated default would start a slider
        // off that one grab could then save onto an untouched character.
        SetRgbRow(0, npc.SkinRgb);
        SetRgbRow(1, npc.HairRgb);
        SetRgbRow(2, npc.TopRgb);
        SetRgbRow(3, npc.PantsRgb);
        SetRgbRow(4, npc.BootsRgb);
        SetRgbRow(5, npc.HatRgb);
    }

    private NpcLooks.Parts CurrentParts() => new()
    {
        Skin = _npcSkin, Hair = _npcHair, HairColor = _npcHairColor,
        Beard = _npcBeard, Build = _npcBuild, Top = _npcTop, Cloth = _npcCloth,
        Pants = _npcPants, Boots = _npcBoots, Hat = _npcHat, HatColor = _npcHatColor,
        Gender = _npcGender,
        SkinRgb = RgbRowOrNull(0), HairRgb = RgbRowOrNull(1), ClothRgb = RgbRowOrNull(2),
        PantsRgb = RgbRowOrNull(3), BootsRgb = RgbRowOrNull(4), HatRgb = RgbRowOrNull(5),
        Model = _npcModel,
        ArchetypeIndex = _npcArchIndex,
        Height = _npcHeight,
        PantsStyle = _npcPantsStyle,
    };

    /// The palette pick a row shows while unauthored — the same resolution the
    /// client paints with, read from the live indices so the sliders land on
    /// the color the NPC is wearing.
    private string DefaultRgbRow(int row, int channel)
    {
        var (r, g, b) = row switch
        {
            0 => NpcLooks.SkinAt(_npcSkin),
            1 => NpcLooks.ClothAt(_npcHairColor),
            2 => NpcLooks.ClothAt(_npcCloth),
            3 => NpcLooks.ClothAt(_npcPants),
            4 => NpcLooks.ClothAt(_npcBoots),
            _ => NpcLooks.ClothAt(_npcHatColor),
        };
        float v = channel == 0 ? r : (channel == 1 ? g : b);
        // Palette channels are shown as whole percents, so 0.314 shows as "31".
        return Math.Clamp((int)MathF.Round(v * 100f), 0, 100)
            .ToString(CultureInfo.InvariantCulture);
    }

    private float[] RgbRow(int row) => new[] { RgbValue(row, 0), RgbValue(row, 1), RgbValue(row, 2) };
    private float[] RgbRowOrNull(int row) => RgbRowAuthored(row) ? RgbRow(row) : null;

    /// Hand-made beasts always author skin because the template is their
    /// source art. Templates otherwise use the slot's honest “unset” meaning.
    private bool RgbRowAuthored(int row) => _npcRgbAuthored[row] || (_npcModel > 0 && row == 0);

    private float RgbValue(int row, int channel)
    {
        string typed = _npcRgb[row * 3 + channel];
        // A blank field shows the palette color and not 0%, so clearing a field reverts that
        // channel to the look's default.
        if (typed.Trim().Length == 0)
            typed = DefaultRgbRow(row, channel);
        return Math.Clamp(ParsePercent(typed), 0f, 1f);
    }

    private void SetRgbRow(int row, float[] rgb)
    {
        // A row counts as authored only if it has at least three channels; anything shorter falls
        // back to the live palette pick and clears the authored flag.
        var (r, g, b) = rgb != null && rgb.Length >= 3
            ? RgbFields(rgb)
            : (DefaultRgbRow(row, 0), DefaultRgbRow(row, 1), DefaultRgbRow(row, 2));
        int o = row * 3;
        _npcRgb[o] = r; _npcRgb[o + 1] = g; _npcRgb[o + 2] = b;
        // The flag is set after the fields, so the palette fallback above reads the current
        // indices and not an authored row.
        _npcRgbAuthored[row] = rgb != null && rgb.Length >= 3;
    }

    private void SetRgbRow(int row, string packed)
    {
        var f = (packed ?? "").Split(',');
        // Fewer than three comma fields, or a null string, read as unauthored and not as zero
        // channels.
        if (f.Length >= 3) SetRgbRow(row, new[] { ParsePercent(f[0].Trim()), ParsePercent(f[1].Trim()), ParsePercent(f[2].Trim()) });
        else SetRgbRow(row, (float[])null);
    }

    /// Swap palette looks are intentional starting points, so any color fields
    /// track those changes. A painted row stops tracking and stays explicit.
    private void RefreshRgbRows()
    {
        // Only unauthored rows are rebuilt, so painted rows keep their values across look changes.
        for (int row = 0; row < 6; row++)
            if (!_npcRgbAuthored[row]) SetRgbRow(row, (float[])null);
    }

    /// Canonical transport text: blank means palette fallback. A blank field
    /// saved explicitly would otherwise stamp 0% over a preset look.
    private string PackRgb(int row)
    {
        // Unauthored rows pack as empty text so the receiver falls back to the palette; humanoid
        // skin on a template model (model above 0) always counts as authored.
        if (!RgbRowAuthored(row)) return "";
        static int Channel(float value)
            => Math.Clamp((int)MathF.Round(value * 100f), 0, 100);
        // Channels are sent as whole percents, 0 to 100; for example 0.456 packs as 46.
        return $"{Channel(RgbValue(row, 0))},{Channel(RgbValue(row, 1))},{Channel(RgbValue(row, 2))}";
    }

    /// Channel sliders edit the chosen look, so the pending-NPC preview has to
    /// render what the slab Paint will bake — not the palette-preset fallback
    /// the other rows carry. Any row still using the palette resolves the same
    /// clamped colors through the same composition.
    private byte[] NpcPreviewColors()
    {
        var p = _npcLook.Equals("custom", StringComparison.OrdinalIgnoreCase)
            ? CurrentParts() : NpcLooks.FromPreset(_npcLook, _npcSkin, _npcCloth);
        // Model 0 with no archetype or archetype 0 takes the plain humanoid path.
        if (_npcModel <= 0 && (_npcArchIndex < 0 || _npcArchIndex == 0))
            return NpcLooks.Paint(p);
        var template = CreatureVisualMask.ModelTemplates[_npcModel];
        string arch = _npcArchIndex >= 0 ? CreatureVisualMask.Archetypes[_npcArchIndex] : template.Archetype;
        bool beast = CreatureVisualMask.IsBeastArchetype(arch);
        float[] skin = RgbRow(0);
        // The seed falls back from the selected id to the name and then to a fixed string, so the
        // same NPC always gets the same pattern.
        string seed = _selectedNpc.Length > 0 ? _selectedNpc : (_npcName.Length > 0 ? _npcName : "npc-preview");
        byte[] c = beast
            ? CreatureVisualMask.BeastPaint(seed, skin)
            : CreatureVisualMask.Paint(seed, skin, arch);
        // The same height scale AddActor bakes into the slab, so the preview's
        // creature stands the height the match will. Beasts scale their template
        // body specifically, and only theirs.
        float bodyScale = beast ? CreatureBodies.Scale(template.Body) : 1f;
        float height = _npcHeight > 0f ? _npcHeight : template.Height;
        // Height is divided by the body scale so the template's own scaling is not applied twice;
        // a scale at or below 0.01 counts as 1 so this never divides by zero.
        CreatureVisualMask.SetHeight(c, height / (bodyScale <= 0.01f ? 1f : bodyScale));
        return NpcLooks.FromCreature(c, _npcModel, _npcArchIndex);
    }

    /// The channel sliders have to paint a humanoid, so off the preset that
    /// had no rows they materialise the preset's own parts into a custom look
    /// first — the erased look reads like what you were already seeing, and
    /// Paint's pack guard means "nothing painted yet" still writes nothing.
    private void Customize(Action edit)
    {
        // The look becomes custom before the edit, so the edit lands on parts copied from the
        // preset and not on a blank look.
        EnsureNpcCustom();
        edit();
        // Done after the edit so unauthored rows pick up the palette indices the edit just
        // changed.
        RefreshRgbRows();
    }

    private void EnsureNpcCustom()
    {
        if (_npcLook.Equals("custom", StringComparison.OrdinalIgnoreCase)) return;
        // The preset's own parts are copied into the fields so switching to custom does not change
        // what is shown.
        ApplyParts(NpcLooks.FromPreset(_npcLook, _npcSkin, _npcCloth));
        _npcLook = "custom";
    }

    /// Sends the NPC currently described by the panel. `create` places it at
    /// (x, z); otherwise the selected NPC is edited in place.
    /// A custom NPC always stamps its full appearance and chat, so a selection
    /// never has to precede authoring one — what you see is what gets stored.
    private void SendNpc(float x, float z, bool create)
    {
        if (create)
        {
            // The name and spot are kept as pending, and the selection is cleared, so this send is
            // treated as a create and not an edit.
            _pendingNpc = _npcName.Trim();
            _pendingX = x;
            _pendingZ = z;
            _selectedNpc = "";
        }
        // `_selectedNpc` is what tells the server "update this in place".
        Send(PacketType.Gm, new GmRequest { Op = "npc", A = create ? "" : _selectedNpc,
            B = _npcName, C = _npcTalk, D = NpcPack(),
            E = NpcChats.Pack(_npcPre, _npcActive, _npcDone, _npcAfter),
            N = _npcTrainer ? 1 : 0, G = _npcProfession, Auction = _npcAuctioneer ? 1 : 0,
            Banker = _npcBanker ? 1 : 0, GuildRegistrar = _npcRegistrar ? 1 : 0,
            GuildBanker = _npcGuildBanker ? 1 : 0, ModelPath = _npcModelPath.Trim(), X = x, Z = z });
    }

    /// Pack order (NpcDef.ParseCustomMeta): custom|skin|hair|hcolor|beard|
    /// build|top|cloth|pants|boots|hat|hatcolor|wares|gender|pantsstyle|
    /// model|height|six color rows|archetype.
    private string NpcPack()
    {
        var p = _npcLook.Equals("custom", StringComparison.OrdinalIgnoreCase)
            ? CurrentParts() : NpcLooks.FromPreset(_npcLook, _npcSkin, _npcCloth);
        string pantsStyle = _npcPantsStyle switch { 1 => "baggy", 2 => "shorts", _ => "" };
        // Height is sent as whole hundredths, capped at 180, so 1.25 goes out as "125" and
        // anything above 1.8 goes out as 180.
        string height = Math.Clamp((int)MathF.Round(_npcHeight * 100f), 0, 180)
            .ToString(CultureInfo.InvariantCulture);
        // Field order must match the parser named above; the wares field stays empty unless the
        // NPC is a vendor.
        return $"custom|{p.Skin}|{p.Hair}|{p.HairColor}|{p.Beard}|{p.Build}|{p.Top}|{p.Cloth}|{p.Pants}|{p.Boots}|{p.Hat}|{p.HatColor}|{(_npcVendor ? _npcWares : "")}|{p.Gender}|{pantsStyle}|{_npcModel}|{height}|{PackRgb(0)}|{PackRgb(1)}|{PackRgb(2)}|{PackRgb(3)}|{PackRgb(4)}|{PackRgb(5)}|{_npcArchIndex}";
    }

    /// Pulls the camera in when a wall or blocking prop sits between the
    /// look-at ray and the requested eye position. This is a pure visual:
    /// nothing of it reaches the server.
    private static Vector3 PullCamera(Vector3 focus, Vector3 eye)
    {
        var delta = eye - focus;
        float dist = delta.Length();
        // Closer than 0.45 the eye is left alone, since there is no room to pull in.
        if (dist < 0.45f) return eye;
        var dir = delta / dist;
        const float NearClamp = 0.7f;
        const float Step = 0.28f;
        float clamped = dist;
        // The ray is sampled every 0.28 from 0.4 out; on the first blocked sample the camera backs
        // up one step, but never closer than 0.7.
        for (float t = 0.4f; t <= dist; t += Step)
        {
            var p = focus + dir * t;
            // Within 2 of the zone edge counts as blocked, the same margin the ground picker uses.
            if (p.X < 2f || p.Z < 2f || p.X > WorldGen.Zone.Size - 2f || p.Z > WorldGen.Zone.Size - 2f)
            {
                clamped = MathF.Max(NearClamp, t - Step);
                break;
            }
            if (WorldGen.CameraBlocked(p.X, p.Z, p.Y))
            {
                clamped = MathF.Max(NearClamp, t - Step);
                break;
            }
        }
        // A pull of 0.02 or less is ignored so the eye does not jitter at the full distance.
        return clamped >= dist - 0.02f ? eye : focus + dir * clamped;
    }

    // Person-camera eased look-at: the orbit reads "pivot" as the player, so
    // when the body's pose phase pulses it (ground/still/final-hold) the
    // raw pivot would jerk the eye. Easing it toward a slow low-passed
    // target smooths that without lagging the player across uneven ground;
    // 0 setting is the legacy raw lock.
    private Vector3 CameraPivotOffset(Vector3 realPivot)
    {
        // On the first frame, or when smoothing is off, the pivot snaps to the player and the
        // offset is zero.
        if (!_haveSmoothEye || _camSmoothing <= 0.001f) { _smoothPivot = realPivot; _haveSmoothEye = true; return Vector3.Zero; }
        // dt is clamped so a long stall moves the pivot at most one tenth of a second's worth and
        // does not jump.
        float dt = Math.Clamp(_lastFrameDt, 0.0001f, 0.1f);
        // Smoothing 0 gives rate 60 and smoothing 1 gives about 3.6, so higher settings ease more
        // slowly.
        float rate = 60f * MathF.Pow(0.06f, _camSmoothing);
        // Exponential approach of _smoothPivot toward realPivot. Frame-rate
        // independent, so refresh-rate changes don't alter the camera's easing.
        float k = 1f - MathF.Exp(-rate * dt);
        _smoothPivot += (realPivot - _smoothPivot) * k;
        // The result is an offset from the real pivot, which the caller adds back.
        return _smoothPivot - realPivot;
    }

    /// Heavy-hit camera shake: a small sway along the view ray, with sine
    /// phase tied to the remaining time and amplitude decaying over the
    /// shake window.
    private Vector3 ShakeOffset(Vector3 focus, Vector3 eye)
    {
        if (!_camShake || _shakeLeft <= 0f) return Vector3.Zero;
        var toEye = focus - eye;                  // toward-target direction
        if (toEye.LengthSquared() < 1e-4f) return Vector3.Zero;
        toEye = Vector3.Normalize(toEye);
        // Sway strength = amplitude * normalized remaining time.
        float fade = _shakeSeconds > 0.0001f ? _shakeLeft / _shakeSeconds : 0f;
        // Squaring the fade means half the remaining time gives a quarter of the strength.
        float weight = fade * fade;                  // eased — sharp hit, fast settle
        // Two-sine wobble within the remaining window.
        float t = _shakeLeft * 60f;
        float wiggle = MathF.Sin(_shakeSeed + t) * 0.7f
                     + MathF.Sin(_shakeSeed * 1.7f + t * 1.9f) * 0.3f;
        return toEye * (_shakeAmp * weight * wiggle);
    }

    private void BeginShake(float amp, float seconds)
    {
        // Don't sharply reset on chained hits — keep amp at least as strong,
        // extend the window, and stamp a new noise seed.
        if (!_camShake) return;
        // A chained hit never weakens a shake still running or shortens its window.
        _shakeAmp = _shakeLeft > 0f ? MathF.Max(_shakeAmp, amp) : amp;
        _shakeSeconds = _shakeLeft > 0f ? MathF.Max(_shakeSeconds, seconds) : seconds;
        _shakeLeft = MathF.Max(_shakeLeft, seconds);
        // The seed is a random phase between 0 and about 2π.
        _shakeSeed = (float)(Random.Shared.NextDouble() * 6.28);
    }

    /// Restores the camera values to their defaults.
    private void ResetCameraSettings()
    {
        _camSensitivity = 1.0f;
        _camInvertY = false;
        _dist = 9f;
        _camSmoothing = 0f;
        _camFov = 80f;
        _camCollision = true;
        _camShake = true;
        _camSmartCombat = false;
        _haveSmoothEye = false;
        _shakeLeft = 0f; _shakeAmp = 0f; _shakeSeconds = 0f;
    }

    private void RecenterCamera()
    {
        _haveSmoothEye = false;
        _shakeLeft = 0f; _shakeAmp = 0f; _shakeSeconds = 0f;
        _yaw = _face;   // recenter behind the character
    }

    private void OrbitCamera(Vector2 delta)
    {
        // Turns the camera; yaw is wrapped through Rules.WrapAngle.
        _yaw = Quaririx.Shared.Rules.WrapAngle(_yaw - delta.X * 0.005f * _camSensitivity);
        float pitch = delta.Y * 0.004f * _camSensitivity * (_camInvertY ? -1f : 1f);
        // Pitch is kept between -0.2 and 1.15 radians.
        _pitch = Math.Clamp(_pitch + pitch, -0.2f, 1.15f);
    }

    /// The ground point under the cursor via camera ray-march: stepping the
    /// viewing ray outward from the near plane, bisecting where it crosses.
    /// Shared by placing and painting, so either respects hills and basins.
    private bool GroundPoint(out float x, out float z)
    {
        x = _x; z = _z;                 // fall back to the player
        if (!Matrix4x4.Invert(_renderer.ViewProj, out var inv)) return false;
        // Math.Max guards against a zero framebuffer size while the window is minimised.
        float ndcX = _mousePos.X / Math.Max(1, _fbW) * 2f - 1f;
        float ndcY = 1f - _mousePos.Y / Math.Max(1, _fbH) * 2f;
        if (!Unproject(inv, ndcX, ndcY, 0f, out var near)) return false;
        if (!Unproject(inv, ndcX, ndcY, 1f, out var far)) return false;
        float a = 0f, b = 1f;           // parametric segment bracket
        bool hit = false;
        // The 40 coarse steps find the first sample at or below the ground, so a hill in front is
        // hit before the valley behind it.
        const int Steps = 40;
        float prev = 0f;
        for (int i = 1; i <= Steps; i++)
        {
            float t = i / (float)Steps;
            var p = Vector3.Lerp(near, far, t);
            if (p.Y <= WorldGen.Height(p.X, p.Z)) { a = prev; b = t; hit = true; break; }
            prev = t;
        }
        if (!hit) return false;         // cursor over open sky
        // Eighteen halvings of the step range, so the touchdown point is as
        // exact as the heightfield allows.
        for (int i = 0; i < 18; i++)
        {
            float m = (a + b) * 0.5f;
            var p = Vector3.Lerp(near, far, m);
            if (p.Y <= WorldGen.Height(p.X, p.Z)) b = m; else a = m;
        }
        // b is the end of the range known to be at or below the ground.
        var wp = Vector3.Lerp(near, far, b);
        x = wp.X; z = wp.Z;
        // Points within 2 of the zone edge are rejected, even though x and z are still set.
        return x > 2f && z > 2f && x < WorldGen.Zone.Size - 2f && z < WorldGen.Zone.Size - 2f;
    }

    /// NDC → world by inverting view-projection and dividing out the w the
    /// depth bounds land on (0 = near plane, 1 = far).
    private static bool Unproject(Matrix4x4 inv, float ndcX, float ndcY, float ndcZ, out Vector3 world)
    {
        var p = Vector4.Transform(new Vector4(ndcX, ndcY, ndcZ, 1f), inv);
        // A w near zero would blow up the divide, so that point is rejected.
        if (MathF.Abs(p.W) < 1e-4f) { world = default; return false; }
        world = new Vector3(p.X / p.W, p.Y / p.W, p.Z / p.W);
        return true;
    }

    private bool IsPaintBrush() => _brush is "pave" || TerrainKinds.IsTerrainKind(_brush);

    private float PlaceTurn() =>
        ((IsPaintBrush() ? Shift() ? 45f : 5f : _snap ? 45f : 15f) * MathF.PI / 180f);

    /// Brush radius as a slider, log-scaled so the working 0.4–8 m town
    /// footprints get real travel while keeping bulldozer headroom up to 32.
    private float BrushSliderT() => MathF.Log(Math.Clamp(_brushRadius, 0.4f, BrushMax) / 0.4f) / MathF.Log(BrushMax / 0.4f);

    private void SetBrushSlider(float t)
    {
        t = Math.Clamp(t, 0f, 1f);
        // This inverts the log mapping above, so setting and reading the slider round-trip.
        _brushRadius = 0.4f * MathF.Pow(BrushMax / 0.4f, t);
    }

    /// Raise/lower strength, 0.4 (gentle) to 4 (hills).
    private float GroundStrengthSliderT() => (Math.Clamp(_groundLift, 0.4f, 4f) - 0.4f) / 3.6f;

    private void SetGroundStrengthSlider(float t) => _groundLift = 0.4f + Math.Clamp(t, 0f, 1f) * 3.6f;

    /// "pave" is the one brush that isn't a TerrainKind — folded to road here.
    private string PaintKind() => _brush == "pave" ? "road" : _brush;

    private static Vector3 PaintTint(string kind)
    {
        // Solid kinds are the shared source of truth.
        if (TerrainKinds.IsSolid(kind)) return TerrainKinds.Color(kind);
        return kind switch
        {
            "water" => new Vector3(0.30f, 0.62f, 0.85f),
            "weeds" or "turf" => new Vector3(0.25f, 0.62f, 0.20f),    // grass tufts
            "flowers" => new Vector3(0.72f, 0.38f, 0.48f),      // wildflower patch
            "clear" => new Vector3(0.75f, 0.30f, 0.25f),
            "raise" => new Vector3(0.85f, 0.70f, 0.30f),
            "lower" => new Vector3(0.45f, 0.55f, 0.85f),
            "smooth" => new Vector3(0.40f, 0.82f, 0.72f),
            _ => new Vector3(0.72f, 0.48f, 0.24f),                    // dirt
        };
    }

    /// Scale rides Prop.Note so it persists without a schema change.
    private string PropScalePack() => _propScale.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// Places or erases at the cursor; paint brushes are drag-only.
    private void UseBuild(float x, float z)
    {
        if (IsPaintBrush()) return;      // paint is drag-only, not a single click
        // Surface/yaw/tilt of whatever building AND its roof slab the ground
        // under the cursor. Prop supports are not included: roofs belong to
        // buildings, not arbitrary props.
        float surf = 0f;
        bool onRoof = false; float supReq = YawNow();
        // A building support replaces the click point and surface height; its yaw is used only
        // when it is a roof.
        if (TrySupport(out var sx, out var sz, out var ssurf, out var syaw, out bool roof)) { x = sx; z = sz; surf = ssurf; if (roof) supReq = syaw; }
        else SnapPlace(ref x, ref z);   // free ground snaps to the grid too
        if (_brush == "erase") { Send(PacketType.Gm, new GmRequest { Op = "erase", X = x, Z = z }); return; }
        var yawS = supReq.ToString(CultureInfo.InvariantCulture);
        var surfS = surf.ToString("0.###", CultureInfo.InvariantCulture);
        if (_brush == "building" || _brush == "wall" || BuildingStyle.TryGet(_brush, out _))
        {
            string kind = _brush == "building" ? "house" : _brush;
            Send(PacketType.Gm, new GmRequest { Op = "building", A = kind, B = yawS, D = surfS, X = x, Z = z }); return;
        }
        if (_brush == "spawn" || _brush == "npc" || _brush == "npc-dup") { UseBrush(x, z); return; }
        if (GatherKinds.Is(_brush))
        {
            Send(PacketType.Gm, new GmRequest { Op = "gather", A = _brush, B = yawS, X = x, Z = z }); return;
        }
        if (Workstations.IsKind(_brush))
        {
            Send(PacketType.Gm, new GmRequest { Op = "workstation", A = _brush, B = yawS, N = 5, X = x, Z = z }); return;
        }
        if (ProfessionNodes.Find(_brush) is not null)
        {
            Send(PacketType.Gm, new GmRequest { Op = "pnode", A = _brush, B = yawS, X = x, Z = z }); return;
        }
        if (!PropKinds.All.Contains(_brush)) return;
        // Shop signs are wall-anchored: free ground snaps them to the
        // adjacent wall face, outside out, and the yaw comes from that face.
        if (IsShopSign())
        {
            // A sign with no wall face nearby is not placed at all.
            if (!TrySignPoint(out float wx, out float wz, out float wyaw, out float woff)) return;
            string fields = $"{_propScale.ToString(CultureInfo.InvariantCulture)}|{wyaw.ToString(CultureInfo.InvariantCulture)}";
            Send(PacketType.Gm, new GmRequest { Op = "prop", A = _brush, B = woff.ToString(CultureInfo.InvariantCulture), C = fields, X = wx, Z = wz });
            return;
        }
        // The per-template scale control sets the starting scale, so a quest
        // stone can go in at 40% and not need sizing afterward.
        string note = $"{_propScale.ToString(CultureInfo.InvariantCulture)}|{surf.ToString(CultureInfo.InvariantCulture)}";
        Send(PacketType.Gm, new GmRequest { Op = "prop", A = _brush, B = yawS, C = note, X = x, Z = z });
    }

    private void PaintTerrain(float x, float z)
    {
        // Spacing scales with brush radius: small touches in town need enough repaint
        // dots to stay continuous while dragging, while big bulldozer repaints space out.
        float spacing = Math.Max(0.2f, _brushRadius * 0.35f);
        if (_paintHas)
        {
            var dx = x - _paintX; var dz = z - _paintZ;
            // A new dab is sent only once the cursor has moved at least the spacing, so a still
            // drag sends nothing.
            if (dx * dx + dz * dz < spacing * spacing) return;
        }

        _paintHas = true; _paintX = x; _paintZ = z;
        string kind = PaintKind();
        bool mould = kind == "raise" || kind == "lower";
        // Strength is sent only for raise and lower; every other kind sends 1.
        float lift = mould ? _groundLift : 1f;
        string shape = _groundShape == "box" ? "box" : "disc";
        string yawS = _placeYaw.ToString(CultureInfo.InvariantCulture);
        Send(PacketType.Gm, new GmRequest
        {
            Op = "terrain",
            A = PaintKind(),
            B = $"{_brushRadius.ToString("0.00", CultureInfo.InvariantCulture)}|{lift.ToString("0.00", CultureInfo.InvariantCulture)}|{shape}|0|0|{yawS}|{_paintOpacity.ToString("0.00", CultureInfo.InvariantCulture)}",
            X = x,
            Z = z
        });
    }

    private bool IsShopSign() => _brush is "sign_weapons" or "sign_potions"
        or "sign_auction" or "sign_trainer" or "sign_jeweler" or "sign_library"
        or "sign_cooking" or "sign_gear" or "sign_bank" or "sign_jail" or "sign_skills"
        or "sign_tailor" or "sign_stable" or "sign_tavern" or "sign_harbor"
        or "sign_blacksmith" or "sign_alchemist" or "sign_herbalist" or "sign_sams_club"
        or "sign_leatherworker" or "sign_miner" or "sign_magic" or "sign_arena"
        or "sign_crypt" or "sign_guild" or "sign_inn" or "sign_merchant" or "sign_fletcher";

    /// Counts the bars down locally between server syncs (which correct them).
    private void TickCooldowns(float dt)
    {
        if (_cd.Count == 0) return;
        // Keys are copied first because entries are removed or replaced while looping.
        foreach (var k in _cd.Keys.ToArray())
        {
            var (left, total) = _cd[k];
            if ((left -= dt) <= 0f) _cd.Remove(k);
            else _cd[k] = (left, total);
        }
    }

    /// The node sets mirror the player state verbatim.
    private void SyncGather(PlayerStateDto state)
    {
        _gatherSpark.Clear();
        if (state.GatherSpark != null) foreach (var id in state.GatherSpark) _gatherSpark.Add(id);
        _gatherHidden.Clear();
        if (state.GatherHidden != null) foreach (var id in state.GatherHidden) _gatherHidden.Add(id);
        _professionHidden.Clear();
        if (state.ProfessionHidden != null) foreach (string id in state.ProfessionHidden) _professionHidden.Add(id);
    }

    private void SyncProfessionAction(PlayerStateDto state)
    {
        string kind = state.ActionKind;
        // Start cue: the action went from idle to something — play the
        // action's profession sound at full level, once, right as it opens.
        if (kind.Length > 0 && _lastActionKind.Length == 0 && state.ActionProfession.Length > 0) _sfx.Play(state.ActionProfession, 1f);
        _lastActionKind = kind;
    }

    private void SyncCooldowns(PlayerStateDto state)
    {
        if (state.Cooldowns == null) return;
        var live = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var c in state.Cooldowns)
        {
            if (c.Id.Length == 0) continue;
            live.Add(c.Id);
            // A cooldown seen for the first time takes its remaining time as its full length.
            float left = c.Left, total = c.Left;
            if (_cd.TryGetValue(c.Id, out var prev))
            {
                // A drift under 0.4 s is taken as local ticking and left alone, so each sync does
                // not snap the bar back and forth.
                if (MathF.Abs(prev.Remaining - c.Left) < 0.4f) continue;   // still locally ticking
                // When the stored total still covers the server's remaining time, the old total is
                // kept so the bar keeps its scale; otherwise the server's remaining time becomes
                // the new full length.
                if (prev.Total >= c.Left) total = prev.Total;         // mid-cooldown resync keeps the original scale
            }
            // The total is floored at 0.1 so a bar's fill ratio never divides by zero.
            _cd[c.Id] = (left, MathF.Max(0.1f, total));
        }
        // Any id missing from a non-null list is dropped as ready; a null list leaves every local
        // timer running.
        foreach (var id in _cd.Keys.Where(id => !live.Contains(id)).ToArray())
            _cd.Remove(id); // server says ready
    }

    /// What the skin brush will paint this frame: the piece under the
    /// cursor. UI or nothing hit reads as "no target" so the overlay goes
    /// quiet instead of lying.
    private void RefreshSkinAim()
    {
        _skinPiece = "";
        // The aim is cleared first so any early exit leaves no target.
        if (_texDrag.Length == 0 || _screen != Screen.World || Hit(_prevHot).Length > 0) return;
        if (!ViewRay(out var o, out var e)) return;
        var dir = e - o;
        if (dir.LengthSquared() < 1e-6f) return;
        if (!_renderer.RayPiece(o, Vector3.Normalize(dir),
            out bool isBuild, out string id, out float ax, out float az, out string piece)) return;
        _skinBuild = isBuild; _skinProp = id; _skinX = ax; _skinZ = az; _skinPiece = piece;
    }

    /// Records the dragged texture on the aimed piece of the local building
    /// or prop.
    private void RememberPieceSkin()
    {
        if (_skinBuild)
        {
            // Only a building centre within 0.75 of the hit point counts; the nearest one wins.
            BuildingDef best = null; var bd = 0.75f;
            foreach (var b in WorldGen.Zone.Buildings)
            {
                float dx = b.X - _skinX, dz = b.Z - _skinZ;
                float d = MathF.Sqrt(dx * dx + dz * dz);
                if (d < bd) { bd = d; best = b; }
            }
            if (best == null) return;
            best.Pieces ??= new Dictionary<string, string>();
            best.Pieces[_skinPiece] = _texDrag;
        }
        else
        {
            foreach (var p in WorldGen.Zone.Props)
                if (string.Equals(p.Id, _skinProp, StringComparison.OrdinalIgnoreCase))
                { p.Pieces ??= new Dictionary<string, string>(); p.Pieces[_skinPiece] = _texDrag; return; }
        }
    }

    /// Short caption for a mesh piece: its name with the first letter capitalised.
    private static string PieceCaption(string piece)
        => piece.Length < 2 || (piece[0] == 'p' && char.IsDigit(piece[1]))
            ? ""                                         // glTF 'pN' default name
            : char.ToUpperInvariant(piece[0]) + piece[1..];
}
