/*
 * Draws the in-game editor forms for NPCs and enemies as immediate-mode UI, redrawn each frame.
 * Each draw method takes a running y position, draws its rows, and returns the y below them, so
 * the caller can stack sections one after another. Buttons act on the frame they report a click.
 * Those clicks change the shared form fields (_npc*, _enemy*), arm map placement or removal
 * through _brush, _placeArmed and _removeArmed, or send GM requests; feedback goes to _gmStatus.
 * The NPC appearance editor sits in its own clipped, scrollable panel, and its scroll limit is
 * worked out from how far the previous frame's content reached.
 */
using System.Globalization;
using System.Linq;
using System.Numerics;
using Silk.NET.OpenGL;
using Quaririx.Shared;

namespace Quaririx.Client;

sealed partial class ClientApp
{
    /// <summary>
    /// Lays out the NPC tab from top to bottom, adding a fixed step to y after each row. It returns
    /// y below the NPC list plus 8 pixels of padding. The vendor block and its ware rows take up
    /// space only while _npcVendor is set.
    /// </summary>
    float DrawNpcTabBody(Rect panel, float y)
    {
        _renderer.Text(panel.X + 16, y, "Name", Dim); Field("field:28", new(panel.X + 70, y - 4, 300, 24), _npcName, 28, 2f); y += 30;
        _renderer.Text(panel.X + 16, y, "Model", Dim); Field($"field:{NpcModelField}", new(panel.X + 70, y - 4, 300, 24), _npcModelPath, NpcModelField); y += 30;
        // NpcChat moves y down by 54 in total: 14 for the label and 40 for the note box.
        y = NpcChat(panel, y, "No quest available", "field:29", _npcTalk, 29);
        _renderer.Text(panel.X + 16, y, "Each quest has its own pre, progress, and completed lines.", Dim); y += 16;
        y = NpcChat(panel, y, "Post-quest", "field:73", _npcAfter, 73);
        // Each role button flips its flag on click, and its label shows the current value, so the
        // label is the only display of the state.
        if (Button("npc-train", new(panel.X + 16, y, 176, 26), _npcTrainer ? "Trainer: yes" : "Trainer: no")) _npcTrainer = !_npcTrainer;
        if (Button("npc-vendor", new(panel.X + 200, y, 176, 26), _npcVendor ? "Vendor: yes" : "Vendor: no")) _npcVendor = !_npcVendor;
        y += 34;
        if (Button("npc-auction", new(panel.X + 16, y, 176, 26), _npcAuctioneer ? "Auctioneer: yes" : "Auctioneer: no")) _npcAuctioneer = !_npcAuctioneer;
        if (Button("npc-bank", new(panel.X + 200, y, 176, 26), _npcBanker ? "Banker: yes" : "Banker: no")) _npcBanker = !_npcBanker;
        y += 34;
        if (Button("npc-registrar", new(panel.X + 16, y, 176, 26), _npcRegistrar ? "Registrar: yes" : "Registrar: no")) _npcRegistrar = !_npcRegistrar;
        if (Button("npc-guildbank", new(panel.X + 200, y, 176, 26), _npcGuildBanker ? "Guild Banker: yes" : "Guild Banker: no")) _npcGuildBanker = !_npcGuildBanker;
        y += 34;
        // The profession text field and the PickList below both use focus 74, so the picker works
        // on the same input. Clear empties the profession straight away.
        _renderer.Text(panel.X + 16, y + 4, "Profession", Dim); Field("field:74", new(panel.X + 90, y - 2, 200, 24), _npcProfession, 74);
        if (Button("npc-prof-clear", new(panel.X + 296, y - 2, 88, 24), "Clear")) _npcProfession = "";
        y += 30;
        y = PickList(panel.X + 16, y, 74, _npcProfession, "prof", ProfessionPicks(_npcProfession), id => _npcProfession = id);
        if (_npcVendor)
        {
            _renderer.Text(panel.X + 16, y, "Sells", Dim);
            Field("field:65", new(panel.X + 62, y - 4, 168, 24), _shopItem, 65, 2f);
            Field("field:66", new(panel.X + 236, y - 4, 52, 24), _shopPrice, 66, 2f);
            if (Button("npc-ware", new(panel.X + 294, y - 4, 90, 24), "Add item")) AddWare();
            y += 30;
            y = PickList(panel.X + 16, y, 65, _shopItem, "shop", ItemPicks(_shopItem), id => _shopItem = id);
            var wares = WareLines();
            // No more than four ware rows are drawn, whatever the number of wares. Each remove
            // button is keyed by its index, which is then passed to RemoveWare.
            for (var i = 0; i < wares.Count && i < 4; i++)
            {
                if (Button($"ware-x:{i}", new(panel.X + 16, y, 368, 22), $"{wares[i]}   remove")) RemoveWare(i);
                y += 24;
            }
            y += 6;
        }
        // New NPCs are placed at the cursor's ground point when there is one, and otherwise at the
        // player's own position (_x, _z). The last argument is true for a new NPC and false for a
        // save.
        if (Button("npc-add", new(panel.X + 16, y, 112, 26), "Add NPC")) { var px = _haveCursor ? _cursorX : _x; var pz = _haveCursor ? _cursorZ : _z; SendNpc(px, pz, true); }
        // Saving keeps the position stored for the selected NPC (_npcX, _npcZ) rather than using
        // the cursor, so only the form data changes.
        if (Button("npc-save", new(panel.X + 136, y, 112, 26), "Save NPC")) { if (_selectedNpc.Length == 0) _gmStatus = "Select an NPC from the list, or use Add NPC."; else SendNpc(_npcX, _npcZ, false); }
        // Duplicate arms placement with the "npc-dup" brush and disarms removal, so a ground click
        // places a copy of the selected NPC.
        if (Button("npc-dup", new(panel.X + 256, y, 112, 26), "Duplicate")) { if (_selectedNpc.Length == 0) _gmStatus = "Select an NPC from the list first."; else { _brush = "npc-dup"; _placeArmed = true; _removeArmed = false; _gmStatus = "NPC copied. Click ground to place duplicate."; } }
        y += 34;
        // Puts every NPC form field back to its default: the "town" look, height 1, model 0, no
        // shape override (-1), all six colour rows cleared to null, no wares, and a shop price of
        // "10".
        if (Button("npc-new", new(panel.X + 16, y, 176, 26), "Clear form")) { _selectedNpc = ""; _npcName = ""; _npcTalk = ""; _npcPre = ""; _npcActive = ""; _npcDone = ""; _npcAfter = ""; _npcTrainer = false; _npcProfession = ""; _npcAuctioneer = false; _npcBanker = false; _npcRegistrar = false; _npcGuildBanker = false; _npcVendor = false; _npcLook = "town"; ApplyParts(NpcLooks.FromPreset("town")); _npcModel = 0; _npcArchIndex = -1; _npcHeight = 1f; _npcPantsStyle = 0; _npcModelPath = ""; for (var i = 0; i < 6; i++) SetRgbRow(i, (float[])null); _npcWares = ""; _shopItem = ""; _shopPrice = "10"; }
        // The label reads "Click ground..." only while placement is armed for an NPC brush.
        // Otherwise it reads place or move, depending on whether an NPC is selected.
        if (Button("npc-arm", new(panel.X + 200, y, 176, 26), _placeArmed && (_brush == "npc" || _brush == "npc-dup") ? "Click ground..." : _selectedNpc.Length == 0 ? "Place on click" : "Move on click")) ArmPlace("npc");
        y += 34;
        // The brush is set to "npc" before ArmRemove is called. The label shows the armed state
        // only when _mapTab is 1.
        if (Button("npc-rm", new(panel.X + 16, y, 250, 26), _removeArmed && _mapTab == 1 ? "Click an NPC..." : "Remove on click")) { _brush = "npc"; ArmRemove(); }
        if (Button("npc-del", new(panel.X + 274, y, 110, 26), "Delete selected")) DeleteSelectedNpc();
        y += 34;
        _renderer.Text(panel.X + 16, y, "Search", Dim); Field("field:97", new(panel.X + 70, y - 4, 314, 24), _npcFilter, 97, 2f);
        y += 30;
        _renderer.Text(panel.X + 16, y, "Right-click a name to teleport to it.", Dim);
        y += 14;
        IEnumerable<NpcEditDto> npcs = _npcEdits;
        // The search matches the name or the id, ignoring case. An empty filter keeps every NPC.
        if (_npcFilter.Length > 0) npcs = npcs.Where(n => n.Name.Contains(_npcFilter, StringComparison.OrdinalIgnoreCase) || n.Id.Contains(_npcFilter, StringComparison.OrdinalIgnoreCase));
        // Sorts the list by Manhattan distance from the player. With the player at (0,0), an NPC
        // at (3,4) scores 7 and comes before one at (5,5), which scores 10. The selected NPC gets
        // a "> " prefix.
        var npcPicks = npcs.OrderBy(n => MathF.Abs(n.X - _x) + MathF.Abs(n.Z - _z))
            .Select(n => (n.Id, (n.Id == _selectedNpc ? "> " : "") + NpcLabel(n))).ToList();
        // The clicked id is looked up in the full _npcEdits list, not the filtered one. If no NPC
        // matches, nothing is selected.
        y = DrawScrollPicks(new Rect(panel.X + 16, y, 368, 72), "npc-sel", npcPicks,
            id => { var n = _npcEdits.FirstOrDefault(x => x.Id == id); if (n is not null) SelectNpc(n); }, ref _npcListScroll, ref _npcListRect);
        return y + 8;
    }

    /// <summary>
    /// Sends a delete request for the selected NPC. It clears the selection and both armed modes
    /// straight away, without waiting for a reply, and _gmStatus shows that the removal is pending.
    /// </summary>
    void DeleteSelectedNpc()
    {
        if (_selectedNpc.Length == 0) { _gmStatus = "Select an NPC from the list first."; return; }
        Send(PacketType.GmRequest, new GmRequest { Op = "delnpc", A = _selectedNpc });
        _selectedNpc = ""; _placeArmed = false; _removeArmed = false; _gmStatus = "Removing NPC...";
    }

    /// <summary>
    /// Draws a labelled multi-line note for one line of NPC dialogue and returns y moved down by
    /// 54.
    /// </summary>
    float NpcChat(Rect panel, float y, string label, string id, string text, int focus)
    {
        _renderer.Text(panel.X + 16, y, label, Dim); y += 14;
        Note(id, new Rect(panel.X + 16, y, 368, 36), text, focus);
        return y + 40;
    }

    /// <summary>
    /// Draws the Customize panel, 250 wide, to the left of a 420-pixel area on the right. With
    /// UiWidth 1280 it starts at x = 1280-420-250-10 = 600, and it never starts left of 8. Its
    /// height is capped at 640. The preview stage takes height-360, kept between 120 and 170, so a
    /// 640-high panel gets a 170-high stage.
    /// </summary>
    void DrawNpcCustomize()
    {
        const float width = 250;
        var height = Math.Min(640, UiHeight - 36);
        var x = Math.Max(8, UiWidth - 420 - width - 10);
        var y = 28f;
        var panel = new Rect(x, y, width, height);
        Panel(panel, "Customize");
        var stageH = Math.Clamp(height - 360, 120, 170);
        _npcStage = new Rect(panel.X + 10, panel.Y + 38, panel.W - 20, stageH);
        if (_npcStage.W > 8) DrawNpcStage();
        const float customizeTop = 10;
        var contentY = _npcStage.Y + _npcStage.H + customizeTop;
        var limit = panel.Y + panel.H - 12;
        var customizeRect = new Rect(panel.X + 4, contentY, panel.W - 8, MathF.Max(60, limit - contentY));
        _npcCustomizeRect = customizeRect;
        // The scroll is clamped against the maximum worked out on the previous frame, because this
        // frame's content height is known only after it has been drawn.
        _npcCustomizeScroll = Math.Clamp(_npcCustomizeScroll, 0, _npcCustomizeMaxScroll);
        _hotClip = customizeRect;
        // Flushing before PushClip keeps UI already queued from being cut by the clip. The second
        // flush draws the content while the clip is still in place.
        _renderer.FlushUi();
        _renderer.PushClip(customizeRect.X, customizeRect.Y, customizeRect.W, customizeRect.H);
        // The content is drawn moved up by the scroll amount. The clip hides whatever falls
        // outside the visible area.
        var bottom = DrawNpcAppearance(panel, contentY - _npcCustomizeScroll);
        // bottom + scroll gives the unscrolled bottom of the content. For example, a bottom of 900
        // at scroll 100, with a limit of 650, gives a maximum scroll of 350. Content that fits
        // gives 0.
        _npcCustomizeMaxScroll = (int)MathF.Max(0, bottom + _npcCustomizeScroll - limit);
        _renderer.FlushUi();
        _renderer.PopClip();
        _hotClip = default;
        if (_npcCustomizeMaxScroll > 0)
        {
            // The thumb's length is H*H/(H+max), with a minimum of 24. With H=300 and max=300 it
            // is 150. Its offset grows in step with scroll/max, so at full scroll it rests against
            // the bottom.
            var trackH = MathF.Max(24, customizeRect.H * customizeRect.H / (customizeRect.H + _npcCustomizeMaxScroll));
            var trackY = customizeRect.Y + (customizeRect.H - trackH) * ((float)_npcCustomizeScroll / _npcCustomizeMaxScroll);
            _renderer.Fill(customizeRect.X + customizeRect.W - 6, customizeRect.Y, 6, customizeRect.H, new Vector4(0.14f, 0.11f, 0.07f, 1));
            _renderer.Fill(customizeRect.X + customizeRect.W - 6, trackY, 6, trackH, Gold);
        }
    }

    /// <summary>
    /// Draws the appearance controls and returns the y below the last one. Each change calls
    /// EnsureNpcCustom first. A shape index of -1 means the shape comes from the model template, or
    /// is humanoid when the model is 0.
    /// </summary>
    float DrawNpcAppearance(Rect panel, float y)
    {
        y = CardSection(panel, y, "MODEL");
        Card(panel.X + 12, y, panel.W - 24, 34);
        _renderer.Text(panel.X + 20, y + 12, "Model", Dim);
        // Moves to the next model template, wrapping round, and drops any shape override. A model
        // above 0 copies its template colour into colour row 0, and model 0 clears that row.
        if (Button("npc-model", new(panel.X + 70, y + 4, 96, 24), CreatureVisualMask.ModelLabel(_npcModel)))
        { EnsureNpcCustom(); _npcModel = NpcLooks.Wrap(_npcModel + 1, CreatureVisualMask.ModelTemplates.Length); _npcArchIndex = -1; if (_npcModel > 0) SetRgbRow(0, CreatureVisualMask.ModelTemplates[_npcModel].Color); else SetRgbRow(0, (float[])null); }
        _renderer.Text(panel.X + 170, y + 12, "Shape", Dim);
        // Stepping left from -1 goes to the last archetype. Stepping right from -1 goes to index
        // 0. Otherwise the index wraps round.
        if (Button("npc-arch", new(panel.X + 200, y + 4, 16, 24), "<"))
        { EnsureNpcCustom(); _npcArchIndex = _npcArchIndex < 0 ? CreatureVisualMask.Archetypes.Length - 1 : NpcLooks.Wrap(_npcArchIndex - 1, CreatureVisualMask.Archetypes.Length); }
        if (Button("npc-arch-gt", new(panel.X + 218, y + 4, 16, 24), ">"))
        { EnsureNpcCustom(); _npcArchIndex = _npcArchIndex < 0 ? 0 : NpcLooks.Wrap(_npcArchIndex + 1, CreatureVisualMask.Archetypes.Length); }
        y += 40;
        var shapeLabel = _npcArchIndex >= 0 ? CreatureVisualMask.Label(CreatureVisualMask.Archetypes[_npcArchIndex]) : CreatureVisualMask.Label(_npcModel > 0 ? CreatureVisualMask.ModelTemplates[_npcModel].Archetype : "humanoid");
        _renderer.Text(panel.X + 20, y - 6, "Shape: " + shapeLabel, Dim);
        y += 12;
        Card(panel.X + 12, y, panel.W - 24, 34);
        _renderer.Text(panel.X + 20, y + 12, "Height", Dim);
        // Height moves in steps of 0.1 and is rounded to tenths so it does not drift. For example,
        // 1.0 becomes round(10-1)/10 = 0.9. The value stays between 0.6 and 1.9.
        if (Button("npc-h-lt", new(panel.X + 72, y + 4, 22, 24), "<")) { EnsureNpcCustom(); _npcHeight = Math.Clamp(MathF.Round(_npcHeight * 10 - 1) / 10f, 0.6f, 1.9f); }
        _renderer.Text(panel.X + 100, y + 12, _npcHeight.ToString("0.0", CultureInfo.InvariantCulture), Ink);
        if (Button("npc-h-gt", new(panel.X + 140, y + 4, 22, 24), ">")) { EnsureNpcCustom(); _npcHeight = Math.Clamp(MathF.Round(_npcHeight * 10 + 1) / 10f, 0.6f, 1.9f); }
        if (Button("npc-h-reset", new(panel.X + 174, y + 4, 60, 24), "Reset")) { EnsureNpcCustom(); _npcHeight = 1f; }
        y += 42;
        // A non-zero model, or a shape index other than -1 or 0, shows only the body colour and
        // returns early. Face and clothing options appear only for model 0 with shape index -1 or
        // 0.
        if (_npcModel > 0 || (_npcArchIndex >= 0 && _npcArchIndex != 0))
        {
            y = CardSection(panel, y, "BODY COLOR");
            y = RgbRow(panel, y, "Body", 0);
            y = DrawSwatchRow(panel, y, true, 0);
            y += 4;
            return y;
        }
        y = CardSection(panel, y, "FACE");
        // Choosing sex index 1 also resets the beard to 0.
        y = Opt(panel, y, "Sex", NpcLooks.GenderNames, _npcGender, i => { _npcGender = i; if (i == 1) _npcBeard = 0; });
        y = Opt(panel, y, "Skin", NpcLooks.SkinNames, _npcSkin, i => _npcSkin = i);
        // Colour rows map as 0 skin or body, 1 hair, 2 top, 3 pants, 4 boots and 5 hat. These are
        // the six rows cleared by the NPC Clear form button.
        y = RgbRow(panel, y, "Skin color", 0);
        y = DrawSwatchRow(panel, y, true, 0);
        y = Opt(panel, y, "Hair", NpcLooks.HairNames, _npcHair, i => _npcHair = i);
        y = RgbRow(panel, y, "Hair color", 1);
        y = DrawSwatchRow(panel, y, true, 1);
        y = Opt(panel, y, "Beard", NpcLooks.BeardNames, _npcBeard, i => _npcBeard = i);
        y = Opt(panel, y, "Build", NpcLooks.BuildNames, _npcBuild, i => _npcBuild = i);
        y += 4;
        y = CardSection(panel, y, "CLOTHING");
        y = Opt(panel, y, "Top", NpcLooks.TopNames, _npcTop, i => _npcTop = i);
        y = RgbRow(panel, y, "Top color", 2);
        y = DrawSwatchRow(panel, y, false, 2);
        y = Opt(panel, y, "Pants", NpcLooks.ClothNames, _npcPants, i => _npcPants = i);
        y = Opt(panel, y, "Pants style", NpcLooks.PantsStyles, _npcPantsStyle, i => _npcPantsStyle = i);
        y = RgbRow(panel, y, "Pants color", 3);
        y = DrawSwatchRow(panel, y, false, 3);
        y = Opt(panel, y, "Boots", NpcLooks.ClothNames, _npcBoots, i => _npcBoots = i);
        y = RgbRow(panel, y, "Boots color", 4);
        y = DrawSwatchRow(panel, y, false, 4);
        y = Opt(panel, y, "Hat", NpcLooks.HatNames, _npcHat, i => _npcHat = i);
        y = RgbRow(panel, y, "Hat color", 5);
        y = DrawSwatchRow(panel, y, false, 5);
        return y + 6;
    }

    float CardSection(Rect panel, float y, string title)
    {
        _renderer.Text(panel.X + 16, y, title, Gold);
        return y + 16;
    }

    /// <summary>
    /// Row r keeps its R, G and B strings at _npcRgb[r*3] to _npcRgb[r*3+2], and their focus ids
    /// are offset from NpcRgbFieldBase. Row 2, for example, uses indices 6, 7 and 8.
    /// </summary>
    float RgbRow(Rect panel, float y, string label, int row)
    {
        _renderer.Text(panel.X + 16, y + 6, label, Dim);
        var baseIdx = row * 3;
        Field($"field:{NpcRgbFieldBase + baseIdx}", new Rect(panel.X + 108, y, 40, 24), _npcRgb[baseIdx], NpcRgbFieldBase + baseIdx);
        Field($"field:{NpcRgbFieldBase + baseIdx + 1}", new Rect(panel.X + 152, y, 40, 24), _npcRgb[baseIdx + 1], NpcRgbFieldBase + baseIdx + 1);
        Field($"field:{NpcRgbFieldBase + baseIdx + 2}", new Rect(panel.X + 196, y, 40, 24), _npcRgb[baseIdx + 2], NpcRgbFieldBase + baseIdx + 2);
        return y + 30;
    }

    float DrawSwatchRow(Rect panel, float y, bool skinOrHair, int row)
    {
        const float size = 20;
        const float gap = 24;
        const int skinSwatchCount = 8;
        for (var si = 0; si < NpcLooks.Swatches.Length; si++)
        {
            var isSkinOrHair = si < skinSwatchCount;
            if (skinOrHair != isSkinOrHair) continue;
            var pos = skinOrHair ? si : si - skinSwatchCount;
            var rgb = NpcLooks.Swatches[si];
            var sr = new Rect(panel.X + 16 + (pos % 9) * gap, y + (pos / 9) * 22, size, size);
            // The button has an empty label, and its colour is filled in 2 pixels inside its
            // edges. A click copies that colour into the given row.
            if (Button($"npc-swatch:{row}:{si}", sr, ""))
            {
                EnsureNpcCustom();
                SetRgbRow(row, rgb);
            }
            _renderer.Fill(sr.X + 2, sr.Y + 2, sr.W - 4, sr.H - 4, new Vector4(rgb[0], rgb[1], rgb[2], 1));
        }
        var itemCount = skinOrHair ? skinSwatchCount : NpcLooks.Swatches.Length - skinSwatchCount;
        // Ceiling division gives the number of lines. The 8 skin and hair swatches make 1 line, so
        // the method returns y + 30.
        var rows = (itemCount + 9 - 1) / 9;
        return y + rows * 22 + 8;
    }

    /// <summary>
    /// Draws the enemy form together with the preview panel beside it, and returns the y below the
    /// saved-enemy list.
    /// </summary>
    float DrawEnemyTab(Rect panel, float y)
    {
        DrawEnemyStagePanel();
        _renderer.Text(panel.X + 16, y, "Name an enemy, pick a model, set a color.", Dim); y += 16;
        _renderer.Text(panel.X + 16, y, "Stats and loot are set in the Spawns tab.", Dim); y += 20;
        if (Button("enemy-new", new(panel.X + 16, y, 112, 26), "New enemy")) ClearEnemyForm();
        if (Button("enemy-dup", new(panel.X + 136, y, 112, 26), "Duplicate"))
        {
            if (_selectedEnemy.Length == 0) _gmStatus = "Select an enemy from the list first.";
            else { _selectedEnemy = ""; _enemyName = _enemyName.Trim().Length > 0 ? _enemyName + " Copy" : "New Enemy"; _pendingEnemy = ""; }
        }
        // With no enemy selected, the button creates an enemy; otherwise it saves the selected
        // one.
        if (Button("enemy-save", new(panel.X + 256, y, 112, 26), _selectedEnemy.Length > 0 ? "Save enemy" : "Create enemy")) SendEnemy(_selectedEnemy.Length == 0);
        y += 34;
        _renderer.Text(panel.X + 16, y, "Name", Dim); Field("field:220", new Rect(panel.X + 70, y - 4, 300, 24), _enemyName, EnemyNameField, 2f); y += 30;
        _renderer.Text(panel.X + 16, y, "Model", Dim); Field($"field:{EnemyModelField}", new Rect(panel.X + 70, y - 4, 300, 24), _enemyModelPath, EnemyModelField); y += 30;
        Card(panel.X + 12, y, 380, 34);
        _renderer.Text(panel.X + 20, y + 12, "Model", Dim);
        if (Button("enemy-model", new(panel.X + 68, y + 4, 124, 24), CreatureVisualMask.ModelLabel(_enemyModel))) ApplyModel(_enemyModel + 1);
        _renderer.Text(panel.X + 200, y + 12, "Shape", Dim);
        if (Button("enemy-arch", new(panel.X + 248, y + 4, 124, 24), CreatureVisualMask.Label(_enemyArch.Length > 0 ? _enemyArch : "humanoid")))
        {
            // An empty or unknown shape gives a FindIndex result of -1, which becomes
            // (−1+1+len)%len = 0, the first archetype. The last archetype wraps round to 0 as
            // well.
            var i = Array.FindIndex(CreatureVisualMask.Archetypes, a => a.Equals(_enemyArch, StringComparison.OrdinalIgnoreCase));
            _enemyArch = CreatureVisualMask.Archetypes[(i + 1 + CreatureVisualMask.Archetypes.Length) % CreatureVisualMask.Archetypes.Length];
        }
        y += 40;
        Card(panel.X + 12, y, 380, 34);
        _renderer.Text(panel.X + 20, y + 12, "Height", Dim);
        // The same 0.1-step height rule as for NPCs, kept between 0.6 and 1.9.
        if (Button("enemy-h-lt", new(panel.X + 72, y + 4, 22, 24), "<")) _enemyHeight = Math.Clamp(MathF.Round(_enemyHeight * 10 - 1) / 10f, 0.6f, 1.9f);
        _renderer.Text(panel.X + 100, y + 12, _enemyHeight.ToString("0.0", CultureInfo.InvariantCulture), Ink);
        if (Button("enemy-h-gt", new(panel.X + 140, y + 4, 22, 24), ">")) _enemyHeight = Math.Clamp(MathF.Round(_enemyHeight * 10 + 1) / 10f, 0.6f, 1.9f);
        _renderer.Text(panel.X + 180, y + 12, "R", Dim); Field("field:221", new Rect(panel.X + 196, y + 4, 40, 24), _enemyR, EnemyRField);
        _renderer.Text(panel.X + 244, y + 12, "G", Dim); Field("field:222", new Rect(panel.X + 260, y + 4, 40, 24), _enemyG, EnemyGField);
        _renderer.Text(panel.X + 308, y + 12, "B", Dim); Field("field:223", new Rect(panel.X + 324, y + 4, 40, 24), _enemyB, EnemyBField);
        y += 40;
        Card(panel.X + 12, y, 380, 34);
        _renderer.Text(panel.X + 20, y + 12, "Attack", Dim);
        // Any attack value other than "ranged" shows as Melee and becomes "ranged" on click. The
        // shot picker appears only for ranged attacks.
        if (Button("enemy-atk", new(panel.X + 68, y + 4, 100, 24), _enemyAttack == "ranged" ? "Ranged" : "Melee"))
            _enemyAttack = _enemyAttack == "ranged" ? "melee" : "ranged";
        if (_enemyAttack == "ranged")
        {
            _renderer.Text(panel.X + 180, y + 12, "Shot", Dim);
            if (Button("enemy-shot", new(panel.X + 220, y + 4, 150, 24), RangedShots.Label(RangedShots.IndexOf(_enemyShot))))
            {
                var i = RangedShots.IndexOf(_enemyShot);
                _enemyShot = RangedShots.IdAt(i + 1);
            }
        }
        y += 40;
        // With the debuff on, the card is 150 high and y moves by 156; with it off, the card is 34
        // high and y moves by 40. The extra 6 is the gap below the card.
        Card(panel.X + 12, y, 380, _enemyDebuffOn ? 150 : 34);
        Checkbox("enemy-debuff-on", new(panel.X + 18, y + 10, 16, 16), _enemyDebuffOn);
        // Checkbox only draws the box. The toggle comes from checking _clicked for the same id.
        if (_clicked == "enemy-debuff-on") _enemyDebuffOn = !_enemyDebuffOn;
        _renderer.Text(panel.X + 40, y + 12, "Apply a debuff on hit", Dim);
        var debuffY = y + 34;
        if (_enemyDebuffOn)
        {
            _renderer.Text(panel.X + 20, debuffY + 8, "Type", Dim);
            if (Button("enemy-debuff-type", new(panel.X + 68, debuffY, 150, 24), Debuffs.Label(Debuffs.IndexOf(_enemyDebuffType))))
            {
                var i = Debuffs.IndexOf(_enemyDebuffType);
                _enemyDebuffType = Debuffs.IdAt(i + 1);
            }
            debuffY += 30;
            _renderer.Text(panel.X + 20, debuffY + 8, "Proc %", Dim);
            Field("field:225", new Rect(panel.X + 92, debuffY + 4, 48, 24), _enemyDebuffChance, EnemyDebuffChanceField);
            _renderer.Text(panel.X + 156, debuffY + 8, "Power %", Dim);
            Field("field:226", new Rect(panel.X + 236, debuffY + 4, 48, 24), _enemyDebuffStrength, EnemyDebuffStrengthField);
            _renderer.Text(panel.X + 300, debuffY + 8, "Sec", Dim);
            Field("field:227", new Rect(panel.X + 336, debuffY + 4, 48, 24), _enemyDebuffDuration, EnemyDebuffDurationField);
            debuffY += 24;
            _renderer.Text(panel.X + 20, debuffY + 8, DebuffHint(), Dim);
        }
        y += _enemyDebuffOn ? 156 : 40;
        y = DrawEnemySwatches(panel, y);
        y = Section(panel, y, "SAVED ENEMIES", "Click one to load it into this form.");
        _renderer.Text(panel.X + 16, y, "Search", Dim); Field("field:224", new Rect(panel.X + 70, y - 4, 314, 24), _enemyFilter, EnemyQueryField, 2f);
        y += 30;
        var enemyRows = EnemyPicks().ToList();
        // The clicked id is looked up in _creatures, and a missing entry is ignored.
        y = DrawScrollPicks(new Rect(panel.X + 16, y, 368, 134), "enemy-sel", enemyRows,
            id => { var c = _creatures.FirstOrDefault(c => c.Id == id); if (c is not null) SelectEnemy(c); }, ref _enemyListScroll, ref _enemyListRect);
        return y + 8;
    }

    /// <summary>
    /// Draws the enemy colour buttons, 34 wide and 36 apart. After the fifth button (index 4) the
    /// row breaks once, and every later button goes on the second line. A click writes the swatch
    /// colour into the R, G and B fields. The method returns y + 30 from the last line.
    /// </summary>
    float DrawEnemySwatches(Rect panel, float y)
    {
        _renderer.Text(panel.X + 16, y, "Swatches", Dim);
        y += 16;
        var x = panel.X + 16;
        for (var i = 0; i < CreatureVisualMask.Swatches.Length; i++)
        {
            var (name, rgb) = CreatureVisualMask.Swatches[i];
            var swatchRect = new Rect(x, y, 34, 22);
            if (Button($"enemy-swatch:{i}", swatchRect, name))
            {
                (_enemyR, _enemyG, _enemyB) = RgbFields(rgb);
            }
            // A 2-pixel bar of the swatch colour is drawn along the bottom of each labelled
            // button.
            _renderer.Fill(swatchRect.X + 2, swatchRect.Y + swatchRect.H - 4, swatchRect.W - 4, 2, new Vector4(rgb[0], rgb[1], rgb[2], 1));
            x += 36;
            if (i == 4) { x = panel.X + 16; y += 24; }
        }
        return y + 30;
    }

    /// <summary>
    /// Gives a one-line hint for the selected debuff by its index. Any index not listed falls back
    /// to a general message.
    /// </summary>
    string DebuffHint() => Debuffs.IndexOf(_enemyDebuffType) switch
    {
        0 => "Poison: damages health every 3s.",
        1 => "Burn: damages health every 3s.",
        2 => "Mana Drain: drains mana every 3s.",
        3 => "Weaken: lowers the target's defense.",
        4 => "Root: stops the target from moving.",
        _ => "Debuff applied on a successful hit.",
    };

    /// <summary>
    /// Places the enemy preview to the left of a 404-wide column on the right, leaving 16 pixels at
    /// the edge and an 8-pixel gap. With UiWidth 1280 it starts at x = 1280-404-16-256-8 = 596. Its
    /// height is UiHeight-560, kept between 120 and 180, plus 30 for the title. The stage sits 8
    /// pixels in from the sides and 30 from the top.
    /// </summary>
    void DrawEnemyStagePanel()
    {
        var height = Math.Clamp(UiHeight - 560, 120, 180);
        const float width = 256f;
        const float gap = 8f;
        var colWidth = 404f;
        var colEnd = UiWidth - colWidth - 16f;
        var x = colEnd - width - gap;
        var y = 28f;
        var panel = new Rect(x, y, width, height + 30);
        Panel(panel, "Preview");
        _enemyStage = new Rect(panel.X + 8, panel.Y + 30, panel.W - 16, panel.H - 38);
        if (_enemyStage.W > 8) DrawEnemyStage();
    }
}
