/*
 * Draws the Game Master panel and the map builder panel as immediate-mode UI, and turns button
 * presses into GmRequest packets sent to the server. DrawGm picks a tab from _gmLeftTab. The
 * dungeon and socket tabs hand off to their own drawers and return early. The players and item
 * editor tabs fall through to a shared item browser, a give panel and clock controls. The browser
 * filters the content item table through MatchesGmItem and pages it in two columns by
 * _gmItemScroll. DrawMapBuilder clears its per-frame list and stage rects, then routes to one of
 * five tab drawers by _mapTab.
 */
using System.Numerics;
using Quaririx.Shared;

namespace Quaririx.Client;

internal sealed partial class ClientApp
{
    // ---------------------------------------------------------------------- GM

    private void DrawGm()
    {
        // The socket tab (3) gets a near full-screen layout. The other tabs are capped at 900
        // wide. For example, at UiWidth 1280 the socket width is 1264 and the dungeon width is
        // min(900, max(720, 1256)) = 900. At UiWidth 700 the dungeon tab stays at its 720 floor
        // while the other tabs use 700.
        bool syncLayout = _gmLeftTab == 3;
        float width = syncLayout ? Math.Max(760, UiWidth - 16) : _gmLeftTab == 2 ? Math.Min(900, Math.Max(720, UiWidth - 24)) : Math.Min(900, Math.Max(700, UiWidth - 24));
        // The socket panel sits at 8,8 and is at least 420 tall. The other tabs start at 12,24
        // with height capped at 760.
        var panel = syncLayout
            ? new Rect(8, 8, width, Math.Max(420, UiHeight - 16))
            : new Rect(12, 24, width, Math.Min(760, UiHeight - 36));
        Panel(panel, "Game Master");
        float y = panel.Y + 40;

        // Each tab button only sets _gmLeftTab. The tab chosen on a click is read further down in
        // this same frame, and the active tab is shown with a "> " prefix.
        if (Button("gm-tab-players", new Rect(panel.X + 16, y, 96, 24), _gmLeftTab == 0 ? "> Players" : "Players"))
            _gmLeftTab = 0;
        if (Button("gm-tab-item", new Rect(panel.X + 116, y, 100, 24), _gmLeftTab == 1 ? "> Item Editor" : "Item Editor"))
            _gmLeftTab = 1;
        if (Button("gm-tab-dungeon", new Rect(panel.X + 220, y, 96, 24), _gmLeftTab == 2 ? "> Dungeons" : "Dungeons"))
        {
            _gmLeftTab = 2;
            // The dungeon list is requested only when the tab is clicked, not on every frame the
            // tab is open.
            Send(PacketType.GmRequest, new GmRequest { Op = "dungeon", A = "list" });
        }
        if (Button("gm-tab-sockets", new Rect(panel.X + 320, y, 88, 24), _gmLeftTab == 3 ? "> Sockets" : "Sockets"))
        {
            _gmLeftTab = 3;
            // The model list is refreshed first, so that a model can be defaulted to the first
            // entry when none is chosen. That choice is needed before LoadSocketsForModel reads
            // _socketModel. The server sync request is sent last.
            RefreshSocketModels();
            if (_socketModel.Length == 0 && _socketModels.Count > 0)
                _socketModel = _socketModels[0];
            LoadSocketsForModel();
            Send(PacketType.GmRequest, new GmRequest { Op = "sync" });
        }
        y += 32;
        // The status line is truncated to fit 210 px at scale 1.
        _renderer.Text(panel.X + 16, y, Fit(_gmStatus, 210f, 1f), Gold);
        y += 18;

        if (_gmLeftTab == 2)
        {
            // The browser rect is cleared on these tabs because the browser is not drawn there, so
            // the area from an earlier frame does not linger.
            _gmItemRect = default;
            DrawGmDungeons(panel, y);
            return;
        }
        if (_gmLeftTab == 3)
        {
            _gmItemRect = default;
            DrawGmSockets(panel, y);
            return;
        }

        if (_gmLeftTab == 0)
        {
            // ---------------------------------------------------- Players
            float lx = panel.X + 16;
            // The players column starts at a fixed 92 px below the panel top. Its backing card is
            // at least 80 tall, however short the panel is.
            float topY = panel.Y + 92;
            float bottom = panel.Y + panel.H - 14;
            Card(lx - 4, topY - 6, 220, Math.Max(80, bottom - topY + 2));
            float py = topY;

            // The target is resolved through _actors by the local player's TargetId. It stays null
            // when there is no local player, no target, or the actor is not known.
            var target = _localPlayer != null && _localPlayer.TargetId != 0 && _actors.TryGetValue(_localPlayer.TargetId, out var t)
                ? t
                : null;
            // A kill is only allowed on a target that exists, is not Kind 2, and has HpPct above
            // 0.001. The label below explains each refused case.
            bool aimed = target != null && target.Kind != 2 && target.HpPct > 0.001f;
            string killLabel = target == null
                ? "Kill target  (nothing targeted)"
                : target.Kind == 2 ? "Kill target  (NPC, not a creature)"
                : target.HpPct <= 0.001f ? "Kill target  (already dead)"
                : target.Kind == 1 ? "Kill player: " + target.Name : "Kill enemy: " + target.Name;
            _renderer.Text(lx, py, "TARGET", Gold);
            py += 18;
            // Button is evaluated before aimed, so the button is always drawn and clickable. A
            // click with no valid target simply sends nothing.
            if (Button("gm-kill", new Rect(lx, py, 212, 26), Fit(killLabel, 202, 1)) && aimed)
                Send(PacketType.GmRequest, new GmRequest { Op = "kill" });
            py += 36;

            _renderer.Text(lx, py, "PLAYERS", Gold);
            py += 18;
            if (_gmPlayers.Count == 0) _renderer.Text(lx, py, "Nobody else listed yet.", Dim);
            // At most 8 names are listed. Clicking a name stores it in _pickedPlayer, which the
            // action buttons below send.
            for (int i = 0; i < _gmPlayers.Count && i < 8; i++)
            {
                string name = _gmPlayers[i];
                if (Button("gm-who:" + name, new Rect(lx, py, 212, 22), name == _pickedPlayer ? "> " + name : name))
                    _pickedPlayer = name;
                py += 24;
            }
            py += 6;

            // These actions send _pickedPlayer as A unchanged, even when it is empty because
            // nobody has been picked.
            if (Button("gm-goto", new Rect(lx, py, 103, 26), "Teleport to"))
                Send(PacketType.GmRequest, new GmRequest { Op = "goto", A = _pickedPlayer });
            if (Button("gm-summon", new Rect(lx + 109, py, 103, 26), "Summon"))
                Send(PacketType.GmRequest, new GmRequest { Op = "summon", A = _pickedPlayer });
            py += 32;
            if (Button("gm-kick", new Rect(lx, py, 103, 26), "Kick"))
                Send(PacketType.GmRequest, new GmRequest { Op = "kick", A = _pickedPlayer });
            // A mute always carries N = 60. The ban below always carries N = 0.
            if (Button("gm-mute", new Rect(lx + 109, py, 103, 26), "Mute"))
                Send(PacketType.GmRequest, new GmRequest { Op = "mute", A = _pickedPlayer, N = 60 });
            py += 32;
            // Short-circuiting means the Ban button is not even drawn unless the local player
            // passes AccountRanks.Owner.
            if (_localPlayer != null && AccountRanks.Owner(_localPlayer.Role) &&
                Button("gm-ban", new Rect(lx, py, 212, 26), "Ban"))
                Send(PacketType.GmRequest, new GmRequest { Op = "ban", A = _pickedPlayer, N = 0 });
            py += 36;

            _renderer.Text(lx, py, "PLAYER VALUES", Gold);
            py += 18;
            _renderer.Text(lx, py + 4, "Copper", Dim);
            Field("field:83", new Rect(lx + 62, py, 60, 24), _gmGold, 83, 2);
            if (Button("gm-gold", new Rect(lx + 128, py, 84, 24), "Give coin"))
                Send(PacketType.GmRequest, new GmRequest { Op = "gold", B = _pickedPlayer, N = int.TryParse(_gmGold, out var gold) ? gold : 0 });
            py += 30;
            _renderer.Text(lx, py + 4, "Level", Dim);
            Field("field:89", new Rect(lx + 62, py, 48, 24), _gmLevel, 89, 2);
            if (Button("gm-level", new Rect(lx + 114, py, 98, 24), "Set level"))
                Send(PacketType.GmRequest, new GmRequest { Op = "level", B = _pickedPlayer, N = int.TryParse(_gmLevel, out var level) ? level : 0 });
            py += 34;
            // Roles — owner only
            if (_localPlayer != null && AccountRanks.Owner(_localPlayer.Role))
            {
                _renderer.Text(lx, py, "ACCOUNT", Gold);
                py += 18;
                _renderer.Text(lx, py + 4, "Name", Dim);
                Field("field:22", new Rect(lx + 52, py, 160, 24), _gmAccount, 22, 2);
                py += 26;
                // The label names the picked player when there is one. Clicking copies that name
                // into the account field used by the role buttons.
                string pickLabel = _pickedPlayer.Length > 0 ? "Use picked: " + _pickedPlayer : "Use picked player";
                if (Button("gm-account-pick", new Rect(lx, py, 212, 20), Fit(pickLabel, 204, 1)))
                    _gmAccount = _pickedPlayer;
                py += 24;
                _renderer.Text(lx, py, "Set role", Dim);
                py += 16;
                var roles = new (byte Role, string Label)[] {
                    ((byte)0, "Player"), ((byte)1, "Seer"),
                    ((byte)2, "Builder"), ((byte)3, "GM"),
                    ((byte)4, "Admin") };
                float rx2 = lx;
                for (int i = 0; i < roles.Length; i++)
                {
                    if (i == 3) { py += 28; rx2 = lx; }
                    if (Button("gm-role:" + roles[i].Role, new Rect(rx2, py, 64, 24), roles[i].Label))
                        Send(PacketType.GmRequest, new GmRequest { Op = "role", A = _gmAccount, N = roles[i].Role });
                    rx2 += 66;
                }
            }
        }

        if (_gmLeftTab == 1)
        {
            // ---------------------------------------------------- Item Editor
            float lx = panel.X + 16;
            // The editor uses two columns 104 px apart. Each column's controls are 96 px wide,
            // which leaves an 8 px gap.
            float defLeft = lx;
            float defRight = lx + 104;
            _renderer.Text(lx, y, "ITEM DEFINITION", Gold);
            y += 18;

            // Name
            _renderer.Text(lx, y, "Name", Dim);
            Field("field:40", new Rect(lx, y + 14, 200, 24), _forgeName, 40, 1);
            y += 44;

            // Slot and Rarity
            _renderer.Text(defLeft, y, "Slot", Dim);
            _renderer.Text(defRight, y, "Quality", Dim);
            y += 14;
            // An empty slot string is shown as "goods".
            string gmSlotLabel = _forgeSlot.Length == 0 ? "goods" : _forgeSlot;
            if (Button("gm-forge-slot", new Rect(defLeft, y, 96, 22), gmSlotLabel))
            {
                // After cycling the slot, the mesh is reset to the slot's first shape if the
                // current mesh is not among its shapes. If the slot has no shapes, the mesh is
                // left as it was.
                _forgeSlot = Next(_forgeSlot, ForgeSlots);
                string[] newShapes = ShapesFor(_forgeSlot);
                if (newShapes.Length > 0 && Array.IndexOf(newShapes, _forgeMesh) < 0)
                    _forgeMesh = newShapes[0];
            }
            // The quality button is tinted with the current rarity's colour, and each click cycles
            // through Rarities.Order.
            var (grr, grg, grb) = Rarities.Rgb(_forgeRarity);
            if (Button("gm-forge-rare", new Rect(defRight, y, 96, 22), _forgeRarity, new Vector4(grr, grg, grb, 1f)))
                _forgeRarity = Next(_forgeRarity, Rarities.Order);
            y += 28;

            // Mesh and Level
            _renderer.Text(defLeft, y, "Shape", Dim);
            _renderer.Text(defRight, y, "Min Level", Dim);
            y += 14;
            string[] gmShapes = ShapesFor(_forgeSlot);
            // The shape button is always drawn, but a click only cycles when the slot has shapes.
            // An empty mesh is shown as "none".
            if (Button("gm-forge-mesh", new Rect(defLeft, y, 70, 22), _forgeMesh.Length == 0 ? "none" : _forgeMesh) && gmShapes.Length > 0)
                _forgeMesh = Next(_forgeMesh, gmShapes);
            // A 22 px icon preview appears next to the shape button only when the renderer has an
            // icon for that mesh.
            if (_renderer.HasIcon(_forgeMesh))
                _renderer.BlitIcon(_forgeMesh, defLeft + 74, y, 22, 22);
            Field("field:55", new Rect(defRight, y, 96, 22), _forgeLevel, 55, 1);
            y += 28;

            // Model
            _renderer.Text(defLeft, y, "Model", Dim);
            Field("field:" + ForgeModelField, new Rect(defLeft + 46, y, 154, 22), _forgeModelPath, ForgeModelField, 1);
            y += 28;

            // Stats and Bonuses
            y = GmItemEditorPair(defLeft, defRight, y, 96, "Damage", "field:41", _forgeDamage, 41, "Armor", "field:42", _forgeArmor, 42);
            y = GmItemEditorPair(defLeft, defRight, y, 96, "Magic Armor", "field:51", _forgeMagic, 51, "Min STR", "field:43", _forgeStr, 43);
            y = GmItemEditorPair(defLeft, defRight, y, 96, "Cost", "field:56", _forgeCost, 56, "Sell Price", "field:57", _forgeSell, 57);
            y = GmItemEditorPair(defLeft, defRight, y, 96, "+STR Bonus", "field:54", _forgeStrBonus, 54, "+DEX Bonus", "field:44", _forgeDex, 44);
            y = GmItemEditorPair(defLeft, defRight, y, 96, "+AGI Bonus", "field:45", _forgeAgi, 45, "+VIT Bonus", "field:46", _forgeVit, 46);
            y = GmItemEditorPair(defLeft, defRight, y, 96, "+INT Bonus", "field:47", _forgeInt, 47, "+WIS Bonus", "field:48", _forgeWis, 48);
            y = GmItemEditorPair(defLeft, defRight, y, 96, "+Crit", "field:52", _forgeCrit, 52, "+Haste", "field:53", _forgeHaste, 53);
            y += 4;

            if (Button("gm-forge-loot", new Rect(lx, y, 200, 26), _forgeLootEnabled ? "Loot from enemies: yes" : "Loot from enemies: no"))
                _forgeLootEnabled = !_forgeLootEnabled;
            y += 30;
            if (Button("gm-forge-offhand", new Rect(lx, y, 200, 26), _forgeOffhandWeapon ? "Offhand weapon: yes" : "Offhand weapon: no"))
                _forgeOffhandWeapon = !_forgeOffhandWeapon;
            y += 30;
            if (Button("gm-forge-bop", new Rect(lx, y, 200, 26), _forgeBindOnPickup ? "Bind on pickup: yes" : "Bind on pickup: no"))
                _forgeBindOnPickup = !_forgeBindOnPickup;
            y += 34;
            // A non-empty _forgeEditId means an existing item is loaded, so the button saves
            // changes instead of creating an item.
            string forgeSaveLabel = _forgeEditId.Length > 0 ? "Save changes" : "Create item";
            if (Button("gm-forge-save", new Rect(lx, y, 200, 26), forgeSaveLabel))
                SaveForgedItem();
            y += 30;
            if (Button("gm-forge-new", new Rect(lx, y, 200, 26), "Clear / Reset"))
                ResetForge();

            y += 30;
            // Opening the paint canvas also closes the GM panel.
            if (Button("gm-forge-studio", new Rect(lx, y, 200, 26), "Open Paint Canvas"))
            {
                _forgeOpen = true;
                _gmOpen = false;
            }
        }

        // Only the players and item editor tabs reach this point, because the other two tabs
        // returned earlier. Both of them share the browser and give panel.
        float bx = panel.X + 236;
        float bowserY = panel.Y + 92;
        _renderer.Text(bx, bowserY, "BROWSE ITEMS", Gold);
        bowserY += 18;
        _renderer.Text(bx, bowserY + 4, "Search", Dim);
        Field("field:20", new Rect(bx + 62, bowserY, 300, 24), _gmFilter, 20, 2);
        bowserY += 32;

        var cats = new (string Key, string Label)[] { ("goods", "Goods"), ("bag", "Bags"), ("weapon", "Weapon"), ("offhand", "Offhand"), ("armor", "Armor"), ("jewel", "Jewel") };
        float tx = bx;
        foreach (var c in cats)
        {
            if (Button("gm-cat:" + c.Key, new Rect(tx, bowserY, 60, 24), _gmCat == c.Key ? "> " + c.Label : c.Label))
            {
                _gmCat = c.Key;
                _gmItemScroll = 0;
            }
            tx += 64f;
        }
        bowserY += 30;

        var (sr, sg, sb) = ItemRgb(_gmItem);
        _renderer.Text(bx, bowserY, Fit("Selected  " + ItemName(_gmItem), 360f, 1), new Vector4(sr, sg, sb, 1));
        bowserY += 18;

        // Item browser — paged, two columns.
        float gridBottom = panel.Y + panel.H - 240;
        float colW = 176;
        // The match list is rebuilt every frame from the full item table, ordered by level
        // requirement and then by name.
        var match = _content.Items.Values.Where(MatchesGmItem)
            .OrderBy(i => i.LevelReq).ThenBy(i => i.Name).ToList();
        // Rows are the ceiling of half the match count, and perPage is how many 24 px rows fit.
        // For example, 25 matches give 13 rows. With gridH 240 that is 10 rows per page and a
        // maxScroll of 3.
        int rows = (match.Count + 1) / 2;
        float gridH = gridBottom - bowserY;
        int perPage = (int)(gridH / 24f);
        int maxScroll = Math.Max(0, rows - perPage);
        // Clamping keeps the scroll in range after the filter or category shrinks the match list.
        _gmItemScroll = Math.Clamp(_gmItemScroll, 0, maxScroll);
        _gmItemRect = new Rect(bx, bowserY, 380, gridH);

        if (match.Count == 0)
        {
            _renderer.Text(bx, bowserY, "No items found", Dim);
        }
        else
        {
            // The scroll counts rows, so the first item index is twice the scroll. With scroll 3
            // and 10 rows per page, items 6 up to min(25, 26) = 25 are shown.
            int start = _gmItemScroll * 2;
            int end = Math.Min(match.Count, start + perPage * 2);

            int col = 0;
            float cy = bowserY;
            for (int i = start; i < end; i++)
            {
                var ii = match[i];
                var (r, g, b) = Rarities.Rgb(ii.Rarity);
                // The label shows "> " for the selected item and a "(level) " prefix only when
                // LevelReq is above 0.
                string lb = (ii.Id == _gmItem ? "> " : "") + (ii.LevelReq > 0 ? $"({ii.LevelReq}) " : "") + ii.Name;
                if (Button("gm-item:" + ii.Id, new Rect(bx + col * (colW + 8), cy, colW, 22), Fit(lb, colW - 12f, 1), new Vector4(r, g, b, 1)))
                {
                    // Picking an item selects it, copies its values into the forge fields, and
                    // switches the left side to the Item Editor.
                    _gmItem = ii.Id;
                    PopulateForgeFields(ii);
                    _gmLeftTab = 1; // Jump to Item Editor
                }
                col++;
                // Items fill left then right, and the row advances 24 px after every second item.
                if (col == 2) { col = 0; cy += 24f; }
            }
            if (maxScroll > 0)
            {
                float track = gridH;
                // The thumb height is proportional to the visible share of rows, with an 18 px
                // floor. With a 240 track, 10 per page and 13 rows, the thumb is about 184.6 px.
                // At scroll 3 of 3 it sits at the bottom of the track.
                float thumb = Math.Max(18f, track * perPage / rows);
                float thumbY = bowserY + (track - thumb) * ((float)_gmItemScroll / maxScroll);
                _renderer.Fill(bx + 368, bowserY, 6, track, new Vector4(0.14f, 0.11f, 0.07f, 1));
                _renderer.Fill(bx + 368, thumbY, 6, thumb, Gold);
            }
        }

        // Give panel — bottom right, with "Save world" and time of day
        float sideX = panel.W - 236 - 16;
        float leftX = bx;
        float rightX = panel.X + panel.W - 16;

        // The give card starts 232 px above the panel bottom. The item grid ends 240 px above it,
        // which leaves an 8 px gap.
        float botY = panel.Y + panel.H - 232;
        float botW = sideX + 8;
        Card(leftX - 4, botY, botW, 220);
        float cy2 = botY + 10;

        _renderer.Text(leftX, cy2, "GIVE ITEM", Gold);
        cy2 += 18;

        if (Button("gm-edit-item", new Rect(leftX, cy2, 96, 24), "Edit item"))
            LoadForgeItem(_gmItem);

        if (Button("gm-save-world", new Rect(leftX + 104, cy2, 108, 24), "Save world"))
            Send(PacketType.GmRequest, new GmRequest { Op = "saveworld" });

        if (Button("gm-undo", new Rect(leftX + 220, cy2, 72, 24), "Undo"))
            Send(PacketType.GmRequest, new GmRequest { Op = "undo" });

        cy2 += 30;
        _renderer.Text(leftX, cy2 + 4, "Count", Dim);
        Field("field:21", new Rect(leftX + 46, cy2, 44, 24), _gmCount, 21, 2);

        if (Button("gm-give-me", new Rect(leftX + 98, cy2, 96, 24), "Give me"))
            Send(PacketType.GmRequest, new GmRequest { Op = "give", A = _gmItem, N = int.TryParse(_gmCount, out var n1) ? n1 : 1 });

        if (Button("gm-give-them", new Rect(leftX + 200, cy2, 112, 24), "Give player"))
            Send(PacketType.GmRequest, new GmRequest { Op = "give", A = _gmItem, B = _pickedPlayer, N = int.TryParse(_gmCount, out var n2) ? n2 : 1 });

        cy2 += 32;
        _renderer.Text(leftX, cy2, "TIME OF DAY", Gold);
        cy2 += 18;

        _renderer.Text(leftX, cy2 + 4, "Day", Dim);
        Field("field:77", new Rect(leftX + 46, cy2, 52, 24), _dayLen, 77, 2);
        _renderer.Text(leftX + 106, cy2 + 4, "Night", Dim);
        Field("field:78", new Rect(leftX + 152, cy2, 52, 24), _nightLen, 78, 2);

        // The Apply button stretches from its left edge to 16 px inside the panel's right edge.
        if (Button("gm-clock-apply", new Rect(leftX + 210, cy2, rightX - (leftX + 210), 24), "Apply"))
            SendClock("apply");

        cy2 += 30;
        _renderer.Text(leftX, cy2 + 4, "Fade", Dim);
        Field("field:79", new Rect(leftX + 46, cy2, 52, 24), _fadeLen, 79, 2);

        cy2 += 30;
        if (Button("gm-clock-morn", new Rect(leftX, cy2, 96, 24), "Morning")) SendClock("morning");
        if (Button("gm-clock-aft", new Rect(leftX + 100, cy2, 96, 24), "Afternoon")) SendClock("afternoon");
        if (Button("gm-clock-eve", new Rect(leftX + 200, cy2, 96, 24), "Evening")) SendClock("evening");

        cy2 += 28;
        if (Button("gm-clock-night", new Rect(leftX, cy2, 96, 24), "Night")) SendClock("night");
    }

    /// <summary>
    /// The day, night and fade fields are sent as their raw text joined with "|", without any
    /// parsing. A is either "apply" or one of the four phase names.
    /// </summary>
    private void SendClock(string phase) => Send(PacketType.GmRequest, new GmRequest
    {
        Op = "clock",
        A = phase,
        B = _dayLen + "|" + _nightLen + "|" + _fadeLen,
    });

    // Category and search filter for the GM item browser.
    private bool MatchesGmItem(ItemDef item)
    {
        // Goods includes both slotless items and bags, so a bag shows under Goods and under Bags.
        // An unknown category matches every item.
        bool catOk = _gmCat switch
        {
            "goods" => item.Slot.Length == 0 || item.IsBag,
            "bag" => item.IsBag,
            "weapon" => item.Slot == "mainhand",
            "offhand" => item.Slot == "offhand",
            "armor" => item.Slot is "helmet" or "chest" or "legs" or "boots",
            "jewel" => item.Slot is "necklace" or "ring",
            _ => true,
        };
        if (!catOk) return false;
        // An empty search accepts everything the category allows. Otherwise the search is a
        // case-insensitive substring test against the name or the id.
        if (_gmFilter.Length == 0) return true;
        return item.Name.Contains(_gmFilter, StringComparison.OrdinalIgnoreCase)
            || item.Id.Contains(_gmFilter, StringComparison.OrdinalIgnoreCase);
    }

    // A row of labelled tool buttons, returned as the y just below it.
    private float BuildRow(float x, float y, (string Id, string Label)[] tools)
    {
        foreach (var (id, lbl) in tools)
        {
            string label = _brush == id ? "> " + lbl : lbl;
            // Button width is 8 px per character plus 12, with a 64 px floor. For example, ">
            // Paint" is 7 characters and gives 68. The "> " prefix on the active tool widens it
            // and shifts every later button in the row.
            float w = Math.Max(64, label.Length * 8f + 12);
            if (Button("tool:" + id, new Rect(x, y, w, 22), label)) ChooseTool(id);
            x += w + 4f;
        }
        // The row is 22 px tall, so the returned y leaves a 4 px gap before whatever comes next.
        return y + 26;
    }

    // Map builder panel: spawns, NPCs, quests, areas and enemies, each on its own tab.
    private void DrawMapBuilder()
    {
        // All list rects, stage values and scroll bodies are reset each frame, so values from a
        // tab drawn earlier do not persist into this one.
        _suggest = "";
        _mobListRect = default;
        _npcListRect = default;
        _questListRect = default;
        _pickRect = default;
        _dropPickRect = default;
        _npcStage = default;
        _enemyStage = default;
        _enemyListRect = default;
        _npcCustomizeRect = default;
        _mapQuestBody = default;
        _mapSpawnBody = default;
        _mapNpcBody = default;

        // Values above 4 reset to the spawn tab. Other out-of-range values reach the switch
        // default, which also draws spawns.
        if (_mapTab > 4) _mapTab = 0;
        // The Areas tab gets a wider panel, up to 760 px. Every other tab is 404 px, and the panel
        // is anchored 16 px from the right edge.
        float width = _mapTab == 3 ? Math.Min(760, UiWidth - 40) : 404;
        var panel = new Rect(UiWidth - width - 16, 28f, width, Math.Min(880, UiHeight - 40));
        Panel(panel, "Map builder");
        float y = panel.Y + 36;

        const float tabW = 72, step = 74;
        // Switching tabs disarms any pending place or remove. The spawn, NPC and quest tabs also
        // reset their own scroll, and Areas requests the dungeon list.
        if (Button("tab-spawn", new Rect(panel.X + 8, y, tabW, 24), _mapTab == 0 ? "> Spawns" : "Spawns"))
        { _mapTab = 0; _placeArmed = false; _removeArmed = false; _mapSpawnScroll = 0; }
        if (Button("tab-npc", new Rect(panel.X + 8 + step, y, tabW, 24), _mapTab == 1 ? "> NPCs" : "NPCs"))
        { _mapTab = 1; _placeArmed = false; _removeArmed = false; _mapNpcScroll = 0; }
        if (Button("tab-quest", new Rect(panel.X + 8 + step * 2, y, tabW, 24), _mapTab == 2 ? "> Quests" : "Quests"))
        { _mapTab = 2; _placeArmed = false; _removeArmed = false; _mapQuestScroll = 0; }
        if (Button("tab-region", new Rect(panel.X + 8 + step * 3, y, tabW, 24), _mapTab == 3 ? "> Areas" : "Areas"))
        { _mapTab = 3; _placeArmed = false; _removeArmed = false;
            Send(PacketType.GmRequest, new GmRequest { Op = "dungeon", A = "list" }); }
        if (Button("tab-enemy", new Rect(panel.X + 8 + step * 4, y, tabW, 24), _mapTab == 4 ? "> Enemy" : "Enemy"))
        { _mapTab = 4; _placeArmed = false; _removeArmed = false; }
        y += 36;

        // Spawn and quest content is wrapped by DrawScrolledTab using that tab's scroll fields by
        // ref, while NPCs use their own scrolled drawer. Areas and Enemy draw unscrolled. Every
        // branch returns the y below its content.
        float ey = _mapTab switch
        {
            1 => DrawNpcTabScrolled(panel, y),
            2 => DrawScrolledTab(panel, y, yy => DrawQuestTab(panel, yy), ref _mapQuestScroll, ref _mapQuestMaxScroll, ref _mapQuestBody),
            3 => DrawRegionTab(panel, y),
            4 => DrawEnemyTab(panel, y),
            _ => DrawScrolledTab(panel, y, yy => DrawSpawnTab(panel, yy), ref _mapSpawnScroll, ref _mapSpawnMaxScroll, ref _mapSpawnBody),
        };
        y = ey;

        // The status line follows the content but is clamped to stay 18 px above the panel bottom.
        _renderer.Text(panel.X + 16, Math.Min(y + 8, panel.Y + panel.H - 18), Fit(_gmStatus, 370f, 1), Dim);
    }
}
