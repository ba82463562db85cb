/*
 * Draws the character creation screen and the in-game heads-up display each frame, in an
 * immediate-mode style where each Button call both draws and reports a click in the same pass.
 * DrawCreate places a preview stage on the left and a column of look options on the right. A
 * running y is threaded through LookOpt, LookSlider and EyeOpt, and each returns the top of the
 * next row. DrawHud calls the frames, timed-action bars, windows, banners and prompts in a fixed
 * order, and many of them depend on open flags and account rank. The profession window lists the
 * entries in _professionWindow, hides recipes by per-profession flags kept in _professionShow, and
 * sends ProfessionRequest packets for craft and learn clicks.
 */
using System.Globalization;
using System.Text.Json;
using LiteNetLib;
using Silk.NET.Input;
using Silk.NET.OpenGL;
using StbImageSharp;
using Quaririx.Shared;

namespace Quaririx.Client;

/// <summary>
/// Character creation, the heads-up display and the professions window.
/// </summary>
internal sealed partial class ClientApp
{
    private void DrawCreate()
    {
        // The panel is 940 wide and centred. Its top is half the screen height minus 330, but
        // never less than 16. Its height is capped at 660 and at UiHeight - 32, which keeps a 16
        // px margin. For example, at UiHeight 600 the top is max(16, -30) = 16 and the height is
        // min(660, 568) = 568.
        Rect panel = new(UiWidth * 0.5f - 470, MathF.Max(16, UiHeight * 0.5f - 330), 940, Math.Min(660, UiHeight - 32f));
        ParchmentPanel(panel, "Create a character");
        // The stage rect is kept in a field rather than a local, so DrawCreateStage and any other
        // reader of _createStage see the rect laid out this frame. Its height is capped at 460 and
        // at the panel height minus 120.
        _createStage = new Rect(panel.X + 40, panel.Y + 72, 280, Math.Min(460f, panel.H - 120f));
        // The dim backing is filled before the preview is drawn, and the frame is drawn after it,
        // so the border goes on last.
        _renderer.Fill(_createStage.X, _createStage.Y, _createStage.W, _createStage.H, new System.Numerics.Vector4(0.10f, 0.08f, 0.05f, 0.35f));
        DrawCreateStage();
        Frame(_createStage, new System.Numerics.Vector4(0.45f, 0.28f, 0.12f, 0.8f), 1);

        float rx = panel.X + 350;
        float y = panel.Y + 72;
        float col = 250;
        _renderer.Text(rx, y, "Name", ParchmentDim, 1);
        Field("field:4", new Rect(rx + 70, y - 6, 220, 28f), _charName, 4, 2);
        y += 36;
        // cls is read once, before the arrow buttons, so after a click the new class name and
        // description appear on the next frame. The clamp keeps the lookup inside ClassOrder even
        // when _classIndex is out of range.
        string cls = ClassOrder[Math.Clamp(_classIndex, 0, ClassOrder.Length - 1)];
        _renderer.Text(rx, y, "Class", ParchmentDim, 1);
        if (Button("class-prev", new Rect(rx + 70, y - 6, 32f, 28f), "<"))
        {
            // Adding Length - 1 before the modulo steps back without going negative. With 4
            // classes, index 0 becomes (0 + 3) % 4 = 3. ApplyClassLook then runs for the new
            // index.
            _classIndex = (_classIndex + ClassOrder.Length - 1) % ClassOrder.Length;
            ApplyClassLook();
        }
        _renderer.Text(rx + 112, y, ClassName(cls), ParchmentInk, 2);
        if (Button("class-next", new Rect(rx + 250, y - 6, 32f, 28f), ">"))
        {
            // This wraps forward: with 4 classes, index 3 becomes 4 % 4 = 0.
            _classIndex = (_classIndex + 1) % ClassOrder.Length;
            ApplyClassLook();
        }
        y += 28f;
        // A class id with no entry in the content table leaves the description row blank, but y
        // still advances by the same 28.
        if (_content.Classes.TryGetValue(cls, out ClassDef? def))
        {
            _renderer.Text(rx, y, Fit(def.Description, 520, 1), ParchmentDim, 1);
        }
        y += 28f;
        // LookOpt gets the current index by value, so each lambda writes the new choice back to
        // its field. Each call returns y + 26 for the next row.
        y = LookOpt(rx, y, col, "Sex", NpcLooks.GenderNames, _charGender, (i) => _charGender = i);
        y = LookOpt(rx, y, col, "Shade", NpcLooks.ShadeNames, _charShade, (i) => _charShade = i);
        y = LookOpt(rx, y, col, "Hair", NpcLooks.HairNames, _charHair, (i) => _charHair = i);
        y = LookOpt(rx, y, col, "Hair color", NpcLooks.ClothNames, _charHairColor, (i) => _charHairColor = i);
        y = LookOpt(rx, y, col, "Beard", NpcLooks.BeardNames, _charBeard, (i) => _charBeard = i);
        // The slider rect is passed by ref so the field holds the track drawn this frame.
        // LookSlider only draws: the height value itself is never written here. The range runs
        // from 0.6 to 1.9.
        y = LookSlider(rx, y, col, "Height", ref _charHeightSlider, _charHeight, 0.6f, 1.9f, "gnome", "giant");
        y = LookSlider(rx, y, col, "Width", ref _charWidthSlider, _charWidth, 0.75f, 1.45f, "slight", "broad");
        y = EyeOpt(rx, y, col);
        y = LookOpt(rx, y, col, "Top", NpcLooks.TopNames, _charTop, (i) => _charTop = i);
        y = LookOpt(rx, y, col, "Top color", NpcLooks.ClothNames, _charCloth, (i) => _charCloth = i);
        y = LookOpt(rx, y, col, "Pants", NpcLooks.ClothNames, _charPants, (i) => _charPants = i);
        y = LookOpt(rx, y, col, "Boots", NpcLooks.ClothNames, _charBoots, (i) => _charBoots = i);
        y = LookOpt(rx, y, col, "Hat", NpcLooks.HatNames, _charHat, (i) => _charHat = i);
        // This is the last row of the column, so its returned y is discarded.
        _ = LookOpt(rx, y, col, "Hat color", NpcLooks.ClothNames, _charHatColor, (i) => _charHatColor = i);

        // Both buttons are anchored to the panel's bottom-right corner, Create at W - 420 and Back
        // at W - 220, so they follow the panel when it shrinks on short screens.
        if (Button("create", new Rect(panel.X + panel.W - 420, panel.Y + panel.H - 56, 180, 32f), "Create"))
        {
            CreateCharacter();
        }
        if (Button("create-back", new Rect(panel.X + panel.W - 220, panel.Y + panel.H - 56, 160, 32f), "Back"))
        {
            // Back only clears _creating. The name and look fields keep their values.
            _creating = false;
        }
        // The status line is drawn 8 px below the panel's bottom edge.
        DrawStatus(panel.X + 40, panel.Y + panel.H + 8, 520);
    }

    private float LookOpt(float x, float y, float col, string label, string[] names, int index, Action<int> set)
    {
        // The stored index goes through NpcLooks.Wrap before it is used to index names, and a
        // click stores Wrap(i + 1), so each click steps to the next entry in the list.
        int i = NpcLooks.Wrap(index, names.Length);
        _renderer.Text(x, y, label, ParchmentDim, 1);
        // The button id is built from the label, so labels in one column must differ for their ids
        // to differ. "Hair color" and "Top color" are kept apart this way.
        if (Button("look-" + label, new Rect(x + 110, y - 4, col, 22), names[i]))
        {
            set(NpcLooks.Wrap(i + 1, names.Length));
        }
        // Every look row is 26 px tall.
        return y + 26f;
    }

    /// <summary>A bar you drag instead of an option to click through.</summary>
    private float LookSlider(float x, float y, float col, string label,
        ref Rect track, float value, float min, float max, string low, string high)
    {
        _renderer.Text(x, y, label, ParchmentDim, 1);
        // The track rect is rebuilt every frame and written back through the ref, so the caller's
        // field always matches what is on screen.
        track = new Rect(x + 110, y - 2, col, 22);
        // This maps the value into 0..1 for the slider. Height 1.25 in the range 0.6–1.9 gives
        // 0.65 / 1.3 = 0.5. Math.Max guards against dividing by zero when min equals max.
        DrawSlider("look-" + label, track, Math.Clamp((value - min) / Math.Max(0.0001f, max - min), 0f, 1f));
        // The invariant culture keeps the decimal point as "." whatever the locale, so 1.25 shows
        // as "1.25x".
        _renderer.Text(x + 110 + col + 10, y + 2, value.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + "x", ParchmentInk, 1);
        _renderer.Text(x + 110 + col + 52, y + 2, low + " - " + high, ParchmentDim, 1);
        return y + 26f;
    }

    /// <summary>
    /// Eyes cycle through a palette of colors, with a swatch of the current
    /// one beside the button.
    /// </summary>
    private float EyeOpt(float x, float y, float col)
    {
        // The eye index is wrapped before it picks the label and the swatch colour.
        int i = NpcLooks.Wrap(_charEye, NpcLooks.EyeSwatches.Length);
        _renderer.Text(x, y, "Eye color", ParchmentDim, 1);
        if (Button("look-Eye", new Rect(x + 110, y - 4, col, 22), NpcLooks.EyeNames[i]))
        {
            // A click steps to the next eye name. The swatch below still uses i, so it shows the
            // new colour on the next frame.
            _charEye = NpcLooks.Wrap(i + 1, NpcLooks.EyeNames.Length);
        }
        (float r, float g, float b) = NpcLooks.EyeAt(i);
        // The 22 px swatch sits 8 px to the right of the button.
        Rect swatch = new(x + 110 + col + 8, y - 4, 22, 22);
        _renderer.Fill(swatch.X, swatch.Y, swatch.W, swatch.H, new System.Numerics.Vector4(r, g, b, 1));
        Frame(swatch, new System.Numerics.Vector4(0.45f, 0.28f, 0.12f, 0.9f), 1);
        return y + 26f;
    }
    private void DrawHud()
    {
        // The unit frames and the timed-action bars are drawn first on every frame. Each bar
        // drawer below returns early when its action is not running.
        DrawNameplates();
        DrawInteractPrompt();
        DrawPlayerFrame();
        DrawPetFrame();
        DrawLocation();
        DrawTargetFrame();
        DrawActionBar();
        DrawParty();
        DrawPetCommandBar();
        DrawGatherBar();
        DrawProfessionBar();
        DrawMountBar();
        DrawSummonBar();
        DrawEatBar();
        DrawFeedBar();
        DrawUnstuckBar();
        DrawGhostBar();
        // Windows are drawn only while their open flag is set. The order of calls here sets the
        // order in which they are drawn.
        if (_charOpen) DrawCharacter();
        if (_bagsOpen)
        {
            DrawBags();
            DrawBagPanels();
        }
        if (_dialog?.Banker == true) DrawBank();
        if (_guildBankOpen && _guildBank != null) DrawGuildBank();
        if (_spellOpen) DrawSpellbook();
        if (_questOpen) DrawQuestLog();
        if (_professionOpen) { DrawProfessionWindow(); }
        if (_petOpen) DrawPetCollection();
        if (_dialog != null && !_dialog.Banker && !_guildBankOpen) DrawDialog();
        if (_dungeon != null) DrawDungeonDialog();
        if (_portal != null) DrawPortal();
        DrawTrade();
        DrawTradeInvite();
        if (_loot != null) DrawLoot();
        // The property pattern is true only when _rolls is not null, its Rolls is not null, and it
        // holds at least one roll.
        if (_rolls?.Rolls is { Count: > 0 }) DrawLootRolls();
        if (_masterLoot != null) DrawMasterLoot();
        // A negative _pendingTrash means no item is waiting for the trash confirm.
        if (_pendingTrash >= 0) DrawConfirmTrash();
        if (_splitLoc != null) DrawSplitPrompt();
        if (_tradeOfferLoc != null) DrawTradeOfferPrompt();
        // Staff only see a panel while _gmOpen is set. Ranks that pass Guide get DrawGm, and every
        // other staff rank gets DrawGuide.
        if (_localPlayer != null && AccountRanks.Staff(_localPlayer.Role) && _gmOpen)
        {
            if (AccountRanks.Guide(_localPlayer.Role)) DrawGm();
            else DrawGuide();
        }
        // The map builder, catalog and texture studio are gated by the Build rank check, and each
        // one by its own flag.
        if (_localPlayer != null && AccountRanks.Build(_localPlayer.Role))
        {
            if (_mapOpen) DrawMapBuilder();
            if (_buildMode) DrawCatalog();
            if (_texOpen) DrawTextureStudio();
        }
        if (_localPlayer != null && AccountRanks.Guide(_localPlayer.Role) && _forgeOpen) DrawForge();
        DrawMailIcon();
        DrawMailBadge();
        if (_ticketView != TicketView.None) DrawTicket();
        if (_mailView != MailView.None) DrawMail();
        if (_auctionView != AuctionView.None) DrawAuction();
        if (_guildOpen) DrawGuildWindow();
        DrawChat();
        DrawQuestTracker();
        DrawNotice();
        DrawDuelFrame();
        if (_playerMapOpen) DrawPlayerMap();
        if (_travelLeft > 0) DrawTravelCover();
        if (_menuOpen) DrawMenu();
        // With no player, ?. yields null, and null <= 0 is false. So the death text shows only for
        // a loaded player whose Hp is 0 or below.
        if (_localPlayer?.Hp <= 0)
        {
            const string dead = "You have fallen. The road back to Millhaven is short.";
            float w = _renderer.TextWidth(dead, 2);
            _renderer.Text((UiWidth - w) * 0.5f, UiHeight * 0.5f - 20, dead,
                new System.Numerics.Vector4(0.9f, 0.3f, 0.25f, 1f), 2);
        }
        // Without a loaded player the rank falls back to Player, so the key hint is empty unless
        // build mode is on.
        byte keyRank = _localPlayer?.Role ?? AccountRanks.Player;
        // The checks run in order: build mode first, where Guide ranks also see the item designer
        // key; then the GM panel for Guide ranks; then the guide panel for other staff; otherwise
        // no hint.
        string keys = _buildMode
            ? AccountRanks.Guide(keyRank)
                ? "Build   WASD fly   Space up   X down   Q/E rotate   I item designer   Enter chat   Esc menu"
                : "Build   WASD fly   Space up   X down   Q/E rotate   Enter chat   Esc menu"
            : _gmOpen && AccountRanks.Guide(keyRank) ? "GM panel   God mode while this panel is open   Num 1 closes it"
            : _gmOpen && AccountRanks.Staff(keyRank) ? "Guide panel   Num 1 closes it"
            : "";
        // An empty hint draws nothing, which leaves the bottom-left line free.
        if (keys.Length > 0)
        {
            _renderer.Text(16, UiHeight - 22, keys, new System.Numerics.Vector4(0.85f, 0.82f, 0.7f, 0.7f), 1);
        }
        if (_autoRun)
        {
            string run = "Auto-running  " + KeyLabel(Binds["Auto Run"]) + " to stop";
            _renderer.Text(16, UiHeight - 56, run, Gold, 1);
        }
        // The mailbox prompt is hidden while any mail view is open.
        if (_mailView == MailView.None && NearMailbox())
        {
            _renderer.Text(16, UiHeight - 40, "Press " + KeyLabel(Binds["Interact"]) + " to use the mailbox.", Gold, 1);
        }
        // A non-empty _armed means a skill has been picked and is waiting to be placed on a slot.
        if (_armed.Length > 0)
        {
            _renderer.Text(16, UiHeight - 88, "Click an action bar slot to place " + SkillName(_armed), Gold, 2);
        }
        // Banners, invites, context menus and confirms are drawn last, after every window.
        DrawLevelUp();
        DrawQuestBanner();
        DrawPetUnlockBanner();
        DrawPartyInvite();
        DrawResurrectInvite();
        DrawQuestShareInvite();
        DrawGuildInvite();
        DrawDuelInvite();
        DrawGuildContextMenu();
        DrawUnitContextMenu();
        DrawGuildConfirm();
        DrawStuckConfirm();
        DrawInspect();
        // The forge delete dialog stays up while the confirm flag is set or while a delete report
        // is pending.
        if (_confirmDeleteItem || _deleteReport.Length > 0) DrawForgeDeleteConfirm();
    }

    /// <summary>
    /// A banner when the hero gains a level. It names the new level and
    /// points the player to the character sheet to raise their stats.
    /// </summary>
    private void DrawLevelUp()
    {
        // Both the banner timer and the level must be positive for the banner to draw.
        if (_levelBanner <= 0 || _levelBannerLevel <= 0) return;

        // The banner stays fully opaque while the timer is 1.15 or more, then fades in a straight
        // line. A timer of 0.575 gives alpha 0.5.
        float fade = Math.Clamp(_levelBanner / 1.15f, 0f, 1f);
        float y = UiHeight * 0.22f;

        const string heading = "LEVEL UP";
        string level = "You have reached level " + _levelBannerLevel + ".";
        const string hint = "Press C to open your character and raise your stats.";

        float headingSize = 4;
        float levelSize = 2;
        float hintSize = 1;
        float headingW = _renderer.TextWidth(heading, headingSize);
        float levelW = _renderer.TextWidth(level, levelSize);
        float hintW = _renderer.TextWidth(hint, hintSize);
        // The box fits the widest of the three lines plus 96 px, which leaves 48 px on each side.
        float width = MathF.Max(headingW, MathF.Max(levelW, hintW)) + 96f;
        const float height = 118f;
        float left = (UiWidth - width) * 0.5f;

        _renderer.Fill(left, y, width, height,
            new System.Numerics.Vector4(0.030f, 0.025f, 0.020f, 0.88f * fade));
        Frame(new Rect(left, y, width, height),
            new System.Numerics.Vector4(Gold.X, Gold.Y, Gold.Z, fade), 2.0f);
        // This draws a 1 px gold divider under the heading, inset 18 px from each side.
        _renderer.Fill(left + 18f, y + 52f, width - 36f, 1f,
            new System.Numerics.Vector4(Gold.X, Gold.Y, Gold.Z, 0.55f * fade));

        // Each line is centred within the box by its own measured width.
        _renderer.Text(left + (width - headingW) * 0.5f, y + 14f, heading,
            new System.Numerics.Vector4(Gold.X, Gold.Y, Gold.Z, fade), headingSize);
        _renderer.Text(left + (width - levelW) * 0.5f, y + 64, level,
            new System.Numerics.Vector4(Ink.X, Ink.Y, Ink.Z, fade), levelSize);
        _renderer.Text(left + (width - hintW) * 0.5f, y + 90, hint,
            new System.Numerics.Vector4(0.82f, 0.76f, 0.62f, fade), hintSize);
    }

    /// <summary>Bar shown while the hero collects from a gathering node.</summary>
    private void DrawGatherBar()
    {
        // An empty GatherNodeId means the hero is not gathering, so nothing is drawn.
        if (_localPlayer == null || _localPlayer.GatherNodeId.Length == 0) return;
        string label = "Collecting " + ItemName(_localPlayer.GatherItemId) + "...";
        float w = 320;
        float h = 22;
        float x = (UiWidth - w) * 0.5f;
        // This bar sits 118 px above the bottom, the same row that DrawProfessionBar uses.
        float y = UiHeight - 118;
        _renderer.Fill(x, y, w, h, new System.Numerics.Vector4(0.05f, 0.05f, 0.06f, 0.9f));
        Frame(new Rect(x, y, w, h), Gold, 2f);
        // The fill is inset 3 px inside the 2 px frame and grows with GatherProgress.
        Bar(x + 3, y + 3, w - 6, h - 6, _localPlayer.GatherProgress, new System.Numerics.Vector4(0.85f, 0.7f, 0.25f, 1f));
        float tw = _renderer.TextWidth(label, 1f);
        _renderer.Text(x + (w - tw) * 0.5f, y + 7, label, Ink, 1f);
    }

    /// <summary>A short notice near the top of the screen that fades out.</summary>
    private void DrawNotice()
    {
        // Nothing is drawn once the timer runs out or when the notice text is empty.
        if (_noticeTimer <= 0 || _notice.Length == 0) return;

        // The notice is fully opaque until its last second. A timer of 0.4 draws it at 40% alpha.
        float fade = Math.Clamp(_noticeTimer, 0f, 1f);
        // The box is as wide as the text plus 20 px of padding on each side.
        float width = _renderer.TextWidth(_notice, 2) + 40;
        float x = (UiWidth - width) * 0.5f;
        const float y = 40;

        _renderer.Fill(x, y, width, 34, new System.Numerics.Vector4(0.05f, 0.04f, 0.03f, 0.85f * fade));
        Frame(new Rect(x, y, width, 34), new System.Numerics.Vector4(0.9f, 0.7f, 0.25f, fade), 2);
        _renderer.Text(x + 20, y + 8, _notice, new System.Numerics.Vector4(1f, 0.85f, 0.35f, fade), 2);
    }

    /// <summary>Bar shown while the hero is mid profession action.</summary>
    private void DrawProfessionBar()
    {
        if (_localPlayer == null || _localPlayer.ActionKind.Length == 0)
        {
            return;
        }
        // A non-empty ActionLabel wins. Otherwise the kind "gather" reads "Gathering..." and any
        // other kind reads "Crafting...".
        string label = _localPlayer.ActionLabel.Length > 0
            ? _localPlayer.ActionLabel
            : _localPlayer.ActionKind == "gather" ? "Gathering..." : "Crafting...";
        float w = 320;
        float h = 22;
        float x = (UiWidth - w) * 0.5f;
        float y = UiHeight - 118;
        _renderer.Fill(x, y, w, h, new System.Numerics.Vector4(0.05f, 0.05f, 0.06f, 0.9f));
        Frame(new Rect(x, y, w, h), Gold, 2f);
        // Gathering fills green and every other kind fills orange.
        System.Numerics.Vector4 fill = _localPlayer.ActionKind == "gather"
            ? new System.Numerics.Vector4(0.40f, 0.80f, 0.40f, 1f)
            : new System.Numerics.Vector4(0.85f, 0.60f, 0.25f, 1f);
        Bar(x + 3, y + 3, w - 6, h - 6, _localPlayer.ActionProgress, fill);
        float tw = _renderer.TextWidth(label, 1f);
        _renderer.Text(x + (w - tw) * 0.5f, y + 7, label, Ink, 1f);
    }

    /// <summary>
    /// Draws the cooking part of a trainer dialog starting at y and returns the y below it, so the
    /// caller can keep stacking rows. _dialog is dereferenced with !, so this must only be called
    /// while a dialog is set.
    /// </summary>
    private float DrawCookingTrainer(float textX, float textW, float y, float contentBottom)
    {
        _renderer.Text(textX, y, "Cooking Trainer", ParchmentInk, 2);
        y += 22;
        // If cooking is not known yet, only the free Learn button is shown. A click sends
        // ProfessionLearn with the id "cooking", and the method returns before the rank chips are
        // drawn.
        if (!_dialog!.ProfessionKnown)
        {
            _renderer.Text(textX, y, "Cooking is open to every hero. Learning it is free.", ParchmentDim, 1);
            y += 18;
            if (Button("cook-join", new Rect(textX, y, 180, 28f), "Learn Cooking"))
            {
                Send(PacketType.ProfessionLearn, new ProfessionRequest { Op = "learn", ProfessionId = "cooking" });
            }
            y += 36;
            return y;
        }
        // The rank index from the dialog is clamped into the rank table before chips are lit.
        int rankIndex = Math.Clamp(_dialog.CookingRankIndex, 0, CookingRanks.All.Length - 1);
        // The width minus 16 is split evenly into chips. With textW 496 and 4 ranks, each slot is
        // 120 wide and each chip is drawn 116 wide, leaving a 4 px gap.
        float cookRankW = (textW - 16) / CookingRanks.All.Length;
        for (int i = 0; i < CookingRanks.All.Length; i++)
        {
            CookingRank rank = CookingRanks.All[i];
            Rect chip = new Rect(textX + i * cookRankW, y, cookRankW - 4, 20);
            // The current rank counts as earned. At rank index 1, chips 0 and 1 are lit.
            bool earned = i <= rankIndex;
            _renderer.Fill(chip.X, chip.Y, chip.W, chip.H,
                earned ? new System.Numerics.Vector4(0.55f, 0.38f, 0.16f, 0.40f)
                       : new System.Numerics.Vector4(0.2f, 0.18f, 0.14f, 0.35f));
            Frame(chip, earned ? Gold : new System.Numerics.Vector4(0.4f, 0.3f, 0.15f, 0.6f), 1f);
            string cookLabel = rank.Name;
            // The name is centred on the chip. If it is wider than the chip, it starts 3 px from
            // the left edge instead.
            _renderer.Text(chip.X + Math.Max(3, (chip.W - _renderer.TextWidth(cookLabel, 1f)) * 0.5f),
                chip.Y + 6, cookLabel, earned ? ParchmentInk : ParchmentDim, 1f);
        }
        y += 28f;
        if (_dialog.CookingAtMaxRank)
        {
            _renderer.Text(textX, y, "You have reached Master Cooking.", ParchmentDim, 1);
            y += 22;
        }
        else
        {
            // Affording the next rank needs a loaded player whose Copper is at least the cost.
            // Otherwise "Cost:" and the amount are drawn in red.
            bool cookAfford = _localPlayer != null && _localPlayer.Copper >= _dialog.CookingNextCost;
            _renderer.Text(textX, y, "Next rank: " + _dialog.CookingNextRank, ParchmentInk, 1);
            y += 16;
            _renderer.Text(textX, y, "Cost:", cookAfford ? ParchmentInk : new System.Numerics.Vector4(0.85f, 0.4f, 0.35f, 1f), 1);
            // The amount starts right after the measured width of "Cost: ".
            DrawMoney(textX + _renderer.TextWidth("Cost: ", 1f), y, _dialog.CookingNextCost,
                cookAfford ? ParchmentInk : new System.Numerics.Vector4(0.85f, 0.4f, 0.35f, 1f));
            y += 22;
            if (Button("cook-rank", new Rect(textX, y, 180, 28f), "Train " + _dialog.CookingNextRank))
            {
                // The rank request carries only the op, with no profession or recipe id.
                Send(PacketType.ProfessionRequest, new ProfessionRequest { Op = "learnrank" });
            }
            y += 36;
        }
        // The campfire hint shows only while cooking skill is 1 or below.
        if (_localPlayer != null && _localPlayer.CookingSkill <= 1)
        {
            _renderer.Text(textX, y, "Cook at any campfire to raise your skill.", ParchmentDim, 1);
            y += 18;
        }
        return y;
    }

    /// <summary>
    /// Bar shown while the hero eats. It draws just above the action bar,
    /// where the eye already rests.
    /// </summary>
    private void DrawEatBar()
    {
        if (_localPlayer == null || !_localPlayer.Eating) return;
        // The food name is added to the label only when the player reports one.
        string label = _localPlayer.FoodLabel.Length > 0 ? "Eating " + _localPlayer.FoodLabel + "..." : "Eating...";
        float w = 340;
        float h = 22;
        float x = (UiWidth - w) * 0.5f;
        // The timed bars take separate rows above the bottom: profession and gathering at 118,
        // eating at 150, unstuck at 178 and feeding at 206.
        float y = UiHeight - 150;
        _renderer.Fill(x, y, w, h, new System.Numerics.Vector4(0.05f, 0.05f, 0.06f, 0.9f));
        Frame(new Rect(x, y, w, h), Gold, 2f);
        Bar(x + 3, y + 3, w - 6, h - 6, _localPlayer.EatProgress, new System.Numerics.Vector4(0.75f, 0.55f, 0.30f, 1f));
        float tw = _renderer.TextWidth(label, 1f);
        _renderer.Text(x + (w - tw) * 0.5f, y + 7, label, Ink, 1f);
    }

    /// <summary>
    /// The same bar for the pet you are feeding. It sits above the one for
    /// your own food.
    /// </summary>
    private void DrawFeedBar()
    {
        if (_localPlayer == null || !_localPlayer.Feeding) return;
        string label = _localPlayer.FeedLabel.Length > 0 ? "Feeding " + _localPlayer.FeedLabel + "..." : "Feeding...";
        float w = 340;
        float h = 22;
        float x = (UiWidth - w) * 0.5f;
        float y = UiHeight - 206;
        _renderer.Fill(x, y, w, h, new System.Numerics.Vector4(0.05f, 0.05f, 0.06f, 0.9f));
        Frame(new Rect(x, y, w, h), Gold, 2f);
        Bar(x + 3, y + 3, w - 6, h - 6, _localPlayer.FeedProgress, new System.Numerics.Vector4(0.35f, 0.8f, 0.50f, 1f));
        float tw = _renderer.TextWidth(label, 1f);
        _renderer.Text(x + (w - tw) * 0.5f, y + 7, label, Ink, 1f);
    }

    /// <summary>
    /// The wait before Unstuck lifts you, drawn where the other timed actions
    /// are.
    /// </summary>
    private void DrawUnstuckBar()
    {
        if (_localPlayer == null || !_localPlayer.Unstuck) return;
        string label = "Getting unstuck...";
        float w = 340;
        float h = 22;
        float x = (UiWidth - w) * 0.5f;
        float y = UiHeight - 178;
        _renderer.Fill(x, y, w, h, new System.Numerics.Vector4(0.05f, 0.05f, 0.06f, 0.9f));
        Frame(new Rect(x, y, w, h), Gold, 2f);
        Bar(x + 3, y + 3, w - 6, h - 6, _localPlayer.UnstuckProgress, new System.Numerics.Vector4(0.50f, 0.65f, 0.90f, 1f));
        float tw = _renderer.TextWidth(label, 1f);
        _renderer.Text(x + (w - tw) * 0.5f, y + 7, label, Ink, 1f);
    }

    private void DrawProfessionWindow()
    {
        // The window needs both the open flag and profession data to draw.
        if (!_professionOpen || _professionWindow == null) return;

        // The panel is looked up by the key "professions". The default rect is centred, 680 px
        // wide, at y 88, with its height capped at 520 and at UiHeight - 120.
        Rect panel = PanelRect("professions", new Rect(UiWidth * 0.5f - 340f, 88f, 680f, Math.Min(520f, UiHeight - 120f)));
        ParchmentPanel(panel, "Professions");
            PanelDragHandle("professions", panel, ParchmentTitleRect(panel));
        // Closing clears the open flag, sets _focus to -1, and returns before anything else is
        // drawn or clicked.
        if (Button("prof-close", new Rect(panel.X + panel.W - 30, panel.Y + 4, 24, 20), "x"))
        {
            _professionOpen = false;
            _focus = -1;
            return;
        }

        float left = panel.X + 64;
        float groupW = 200;
        float y = panel.Y + 64;
        _renderer.Text(left, y, "Learned", ParchmentInk, 2);
        y += 24;
        if (_professionWindow.Professions.Count == 0)
        {
            _renderer.Text(left, y, "No professions yet.", ParchmentDim, 1);
            y += 18;
        }
        // A master toggle over every profession at once, and a checkbox on
        // each row for one at a time, so the crafter can hide the recipes
        // they do not need.
        if (_professionWindow.Professions.Count > 0)
        {
            // The master box is checked only when every profession is shown. The Count > 0 guard
            // avoids All returning true on an empty list.
            bool master = _professionWindow.Professions.All((p) => ShowProfession(p.Id));
            Rect all = new Rect(left, y, groupW, 18);
            Checkbox("prof-toggle-all", new Rect(left, y + 3, 13, 13), master);
            _renderer.Text(left + 20, y, master ? "Hide all recipes" : "Show all recipes", ParchmentDim, 1);
            // A click counts when the mouse is in the whole row and _clicked matches the checkbox
            // id. The click sets every profession to !master, so if any one is hidden, all become
            // shown.
            if (all.Contains(UiMouse.X, UiMouse.Y) && _clicked == "prof-toggle-all")
            {
                foreach (ProfessionLineDto p in _professionWindow.Professions)
                {
                    _professionShow[p.Id] = !master;
                }
            }
            y += 22;
        }

        foreach (ProfessionLineDto prof in _professionWindow.Professions)
        {
            bool shown = ShowProfession(prof.Id);
            Rect box = new Rect(left, y - 1, 13, 13);
            Checkbox("prof-show:" + prof.Id, box, shown);
            // The row checkbox flips only its own profession. That profession's recipes change
            // from the next filter pass onward.
            if (box.Contains(UiMouse.X, UiMouse.Y) && _clicked == "prof-show:" + prof.Id)
            {
                _professionShow[prof.Id] = !shown;
            }
            _renderer.Text(left + 20, y, prof.Name, shown ? ParchmentInk : ParchmentDim, 2);
            y += 18;
            _renderer.Text(left + 20, y, $"Skill {prof.Skill}/{prof.Max}", ParchmentDim, 1);
            y += 16;
            // The bar fills by Skill / Max, and a Max of 0 or less gives an empty bar instead of a
            // division by zero. Skill 75 of 150 fills half.
            Bar(left + 20, y, groupW - 20, 8, prof.Max <= 0 ? 0 : prof.Skill / (float)prof.Max, new System.Numerics.Vector4(0.85f, 0.70f, 0.25f, 1f));
            y += 16;
            if (prof.Tool.Length > 0)
            {
                _renderer.Text(left + 20, y, "Tool: " + prof.Tool, ParchmentDim, 1);
                y += 14;
            }
            if (prof.Workstation.Length > 0)
            {
                _renderer.Text(left + 20, y, "Station: " + Workstations.Name(prof.Workstation), ParchmentDim, 1);
                y += 14;
            }
            y += 8;
        }
        _renderer.Text(left, y, $"{_professionWindow.Professions.Count}/{_professionWindow.MaxProfessions} professions", ParchmentDim, 1);

        // Recipes are filtered by the same ShowProfession test as the checkboxes, so a recipe with
        // an empty profession id is always listed.
        List<RecipeLineDto> recipes = _professionWindow.Recipes.Where((r) => ShowProfession(r.Profession)).ToList();
        float rightX = panel.X + 300;
        float rightW = panel.W - 340;
        float rightY = panel.Y + 64;
        _renderer.Text(rightX, rightY - 20, "Recipes", ParchmentInk, 2);
        string shownCount = recipes.Count + " shown";
        _renderer.Text(rightX + rightW - _renderer.TextWidth(shownCount, 1f), rightY - 16, shownCount, ParchmentDim, 1);
        float bottomLimit = panel.Y + panel.H - 40;
        // The recipe view is at least one 44 px row tall.
        float recipeHeight = Math.Max(44f, bottomLimit - rightY);
        _professionRect = new Rect(rightX, rightY, rightW, recipeHeight);
        // Each recipe takes 44 px. For example, 20 recipes take 880 px, and in a 400 px view the
        // scroll can go up to 480. The clamp pulls the scroll back when filtering shortens the
        // list.
        int maxScrollP = (int)Math.Max(0f, recipes.Count * 44f - recipeHeight);
        _professionScroll = Math.Clamp(_professionScroll, 0, maxScrollP);
        // Rows start above the view by the scroll offset.
        float py = rightY - _professionScroll;
        if (recipes.Count == 0)
        {
            _renderer.Text(rightX + 6, rightY + 6, "No recipes shown.", ParchmentDim, 1);
        }
        foreach (RecipeLineDto recipe in recipes)
        {
            // Only rows that fit fully inside the view are drawn, with 0.5 px of slack for float
            // error. py still advances past skipped rows.
            if (py >= rightY - 0.5f && py + 44 <= bottomLimit + 0.5f)
            {
                Rect row = new Rect(rightX, py, rightW, 40);
                Hot("recipe:" + recipe.Id, row);
                _renderer.Fill(row.X, row.Y, row.W, row.H, new System.Numerics.Vector4(0.55f, 0.38f, 0.16f, 0.18f));
                // Learned recipes are framed in their recipe colour. Unlearned ones get a grey
                // frame and dim text.
                Frame(row, recipe.Learned ? RecipeColor(recipe.Color) : new System.Numerics.Vector4(0.50f, 0.50f, 0.52f, 1), 1f);
                _renderer.Text(row.X + 6, row.Y + 4, Fit(recipe.Name, rightW - 90, 1f), recipe.Learned ? RecipeColor(recipe.Color) : ParchmentDim, 1);
                // Each material reads as name, then have/count, for example "Iron 2/4".
                string materials = string.Join(", ", recipe.Materials.Select((m) => $"{m.Name} {m.Have}/{m.Count}"));
                _renderer.Text(row.X + 6, row.Y + 22, Fit(materials, rightW - 90, 1f), ParchmentDim, 1);
                if (recipe.Learned)
                {
                    // The Craft button appears only for learned recipes that can be crafted, and a
                    // click sends the recipe id.
                    if (recipe.CanCraft && Button("craft:" + recipe.Id, new Rect(row.X + row.W - 78, row.Y + 6, 72, 26), "Craft"))
                    {
                        Send(PacketType.ProfessionRequest, new ProfessionRequest { Op = "craft", RecipeId = recipe.Id });
                    }
                }
                else
                {
                    // The cost is right-aligned just left of the button column. It is drawn in
                    // gold only when the recipe can be learned.
                    DrawMoney(row.X + row.W - 78 - MoneyWidth(recipe.Cost), row.Y + 4, recipe.Cost, recipe.CanLearn ? Gold : ParchmentDim);
                    if (recipe.CanLearn && Button("learnrecipe:" + recipe.Id, new Rect(row.X + row.W - 78, row.Y + 18, 72, 20), "Learn"))
                    {
                        Send(PacketType.ProfessionRequest, new ProfessionRequest { Op = "learnrecipe", RecipeId = recipe.Id });
                    }
                }
                // Hovering anywhere on a visible row shows the recipe tooltip.
                if (row.Contains(UiMouse.X, UiMouse.Y)) TipRecipe(recipe);
            }
            py += 44;
        }
        if (maxScrollP > 0)
        {
            // The thumb height is the visible share of the list, with a minimum of 18 px. With a
            // 400 px view and 880 px of rows it is 400 × 400 / 880 ≈ 182. Its offset follows
            // scroll / maxScroll.
            float thumbH = Math.Max(18f, recipeHeight * recipeHeight / (recipes.Count * 44f));
            float thumbY = rightY + (recipeHeight - thumbH) * (_professionScroll / (float)maxScrollP);
            _renderer.Fill(_professionRect.X + _professionRect.W - 6, rightY, 6, recipeHeight, new System.Numerics.Vector4(0.14f, 0.11f, 0.07f, 1f));
            _renderer.Fill(_professionRect.X + _professionRect.W - 6, thumbY, 6, thumbH, Gold);
        }
    }

    /// <summary>
    /// Whether the recipes of a profession are shown. A profession nobody has
    /// toggled yet counts as shown.
    /// </summary>
    private bool ShowProfession(string professionId)
    {
        // An empty id, or an id with no stored flag, counts as shown. Otherwise the stored flag
        // decides.
        return professionId.Length == 0 || !_professionShow.TryGetValue(professionId, out bool show) || show;
    }
}
