/*
 * These are shared text helpers and the GM tool panels of the client, all drawn in immediate mode.
 * Each frame the panels call Button, Field and Hot again, and a click counts only when `_clicked`
 * matches a control's key. Text helpers shorten strings to a pixel width, turn content ids into
 * display names, and darken colours. The guide and dungeon panels send GmRequest packets and only
 * show what the server returns in lists such as `_dungeons`. The socket editor edits `_socketSet`
 * through `_socketSel` and must commit typed field text before any button reads it.
 */
using System.Numerics;
using Quaririx.Shared;
using Quaririx.Client;

namespace Quaririx.Client;

internal sealed partial class ClientApp
{
    /// <summary>
    /// Draws the status line only when there is text, shortened to the given width.
    /// </summary>
    private void DrawStatus(float x, float y, float width)
    {
        if (_status.Length == 0)
        {
            return;
        }
        _renderer.Text(x, y, Fit(_status, width), Gold);
    }

    // Gold and red sit on dark stone; against a white page they wash out, so they are darkened
    // until even on the parchment (pp-1i3).
    private static Vector4 OnPaper(Vector4 color)
    {
        // Weighted luminance of the RGB channels using 0.3, 0.59 and 0.11, the usual perceptual
        // weights.
        var lum = color.X * 0.3f + color.Y * 0.59f + color.Z * 0.11f;
        // Colours already this dark are returned unchanged, so the function never brightens
        // anything.
        if (lum <= 0.22f)
        {
            return color;
        }
        // Scales all three channels by one factor, which keeps the hue and leaves the luminance at
        // exactly 0.22. For example, (1, 0.8, 0.2) has luminance 0.794, so k is 0.277 and the
        // result is about (0.277, 0.222, 0.055) with the alpha kept.
        var k = 0.22f / lum;
        return new Vector4(color.X * k, color.Y * k, color.Z * k, color.W);
    }

    /// <summary>
    /// Returns text that already fits unchanged. Otherwise it drops one trailing character at a
    /// time until the text plus "..." fits. Null or empty input gives "".
    /// </summary>
    private string Fit(string text, float width, float scale = 1f)
    {
        if (string.IsNullOrEmpty(text))
        {
            return "";
        }
        if (_renderer.TextWidth(text, scale) <= width)
        {
            return text;
        }
        // Keeps at least one character, so a very narrow width can still return something wider
        // than the width. Each step measures the text again, so the cost grows with how far it
        // overflows.
        while (text.Length > 1 && _renderer.TextWidth(text + "...", scale) > width)
        {
            text = text[..^1];
        }
        return text + "...";
    }

    // Names fall back to their id so an undefined entry still reads as something.
    private string ClassName(string id) =>
        _content.Classes.TryGetValue(id, out var cls) ? cls.Name : id;

    /// <summary>
    /// Same id fallback as ClassName, for skills.
    /// </summary>
    private string SkillName(string id) =>
        _content.Skills.TryGetValue(id, out var skill) ? skill.Name : id;

    /// <summary>
    /// Same id fallback, for items. TargetName and ObjectiveLabel use it for collect and loot
    /// subjects.
    /// </summary>
    private string ItemName(string id) =>
        _content.Items.TryGetValue(id, out var item) ? item.Name : id;

    /// <summary>
    /// Prefers an NPC that accepts the quest's turn-in, then one that gives it, and otherwise
    /// returns "". Quest ids are compared case-insensitively. When several NPCs match, the first in
    /// dictionary enumeration order wins.
    /// </summary>
    private string GiverName(string questId) =>
        _content.Npcs.Values.FirstOrDefault(n => n.QuestsTurnIn.Any(q => q.Equals(questId, StringComparison.OrdinalIgnoreCase)))?.Name
        ?? _content.Npcs.Values.FirstOrDefault(n => n.QuestsGive.Any(q => q.Equals(questId, StringComparison.OrdinalIgnoreCase)))?.Name
        ?? "";

    /// <summary>
    /// The quest type chooses which table holds the target. Collect and loot look up items, talk
    /// looks up NPCs, and every other type looks up creatures, falling back to the raw id when no
    /// entry exists.
    /// </summary>
    private string TargetName(QuestDef quest) =>
        quest.Type switch
        {
            "collect" or "loot" => ItemName(quest.TargetId),
            "talk" => _content.Npcs.TryGetValue(quest.TargetId, out var npc) ? npc.Name : quest.TargetId,
            _ => _content.Creatures.TryGetValue(quest.TargetId, out var cr) ? cr.Name : quest.TargetId
        };

    /// <summary>
    /// Builds a "Verb Subject" line using the same type-to-table mapping as TargetName.
    /// </summary>
    private string ObjectiveLabel(QuestObjective objective)
    {
        // Matching is exact and case-sensitive, so any unlisted type, such as "Talk" with a
        // capital, reads as "Kill". An objective of type "talk" whose NPC id is unknown gives
        // "Talk <id>".
        var verb = objective.Type switch
        {
            "collect" => "Collect",
            "loot" => "Loot",
            "talk" => "Talk",
            _ => "Kill"
        };
        var subject = objective.Type switch
        {
            "collect" or "loot" => ItemName(objective.TargetId),
            "talk" => _content.Npcs.TryGetValue(objective.TargetId, out var npc) ? npc.Name : objective.TargetId,
            _ => _content.Creatures.TryGetValue(objective.TargetId, out var cr) ? cr.Name : objective.TargetId
        };
        return $"{verb} {subject}";
    }

    // Loot names take the colour their rarity wears (p-qfh) instead of staining the whole panel.
    private (float r, float g, float b) ItemRgb(string id) =>
        _content.Items.TryGetValue(id, out var item)
            ? Rarities.Rgb(item.Rarity)
            : Rarities.Rgb("gray");

    /// <summary>
    /// Formats a fraction as a whole percentage. For example, 0.256 becomes "26%", because the "0"
    /// format rounds.
    /// </summary>
    private static string Pct(float value) => $"{value * 100f:0}%";

    // ---- GM guide (pp-s9fn) ---------------------------------------------------

    private void DrawGuide()
    {
        // The guide panel has a fixed position and size, unlike the editor panels, which receive
        // their rect.
        var panel = new Rect(12, 24, 300, 460);
        Panel(panel, "Guide");
        var y = panel.Y + 40f;
        _renderer.Text(panel.X + 16, y, Fit(_gmStatus, 260), Gold);
        y += 22;
        _renderer.Text(panel.X + 16, y, "Online", Dim);
        y += 16;
        // The empty-list message is drawn at the first row position.
        if (_gmPlayers.Count == 0)
        {
            _renderer.Text(panel.X + 16, y, "Nobody else listed yet.", Dim);
        }
        // Shows at most eight names; any further players are not shown or selectable here.
        for (var i = 0; i < _gmPlayers.Count && i < 8; i++)
        {
            var name = _gmPlayers[i];
            // The button key includes the name, so each row is a separate control. The picked row
            // is marked with "> ".
            if (Button($"guide-who:{name}", new Rect(panel.X + 16, y, 260, 22), name == _pickedPlayer ? "> " + name : name))
            {
                _pickedPlayer = name;
            }
            y += 24;
        }
        y += 8;
        if (Button("guide-where", new Rect(panel.X + 16, y, 120, 26), "Where"))
        {
            // Sends whichever name was picked last; the answer comes back as a server message.
            Send(PacketType.GmRequest, new GmRequest { Op = "where", A = _pickedPlayer }, reliable: true);
        }
    }

    // Two labelled fields side by side in columns half the panel wide; returns the next row (pp-6a1z).
    private float GmItemEditorPair(float cx1, float cx2, float y, float w,
        string label1, string fieldId1, string value1, int focus1,
        string label2, string fieldId2, string value2, int focus2)
    {
        // Each label sits 14 pixels above its 24-pixel field. The returned y adds 44, which is the
        // label, the field and a 6-pixel gap.
        _renderer.Text(cx1, y, label1, Dim);
        Field(fieldId1, new Rect(cx1, y + 14, w, 24), value1, focus1);
        _renderer.Text(cx2, y, label2, Dim);
        Field(fieldId2, new Rect(cx2, y + 14, w, 24), value2, focus2);
        return y + 44;
    }

    // ---- dungeon editor -------------------------------------------------------
    // A scrolling list of dungeons on the left, the picked entry's fields and actions on the
    // right. Every action is a GM request the server answers.
    private void DrawGmDungeons(Rect panel, float top)
    {
        // The left column holds the dungeon list; the right column starts at panel.X + 248 with
        // the editor form.
        var y = top;
        const float listW = 232f;

        _renderer.Text(panel.X + 16, y, "DUNGEONS", Gold);
        // New mode is shown by a "> " prefix on this button rather than a highlight in the list.
        if (Button("dg-new", new Rect(panel.X + 116, y - 4, 130, 22), _dgNew ? "> New dungeon" : "New dungeon"))
        {
            BeginNewDungeon();
        }
        y += 22f;
        // Asks the server for the list; `_dungeons` only changes when the reply arrives.
        if (Button("dg-refresh", new Rect(panel.X + 16, y, listW, 22), "Refresh list"))
        {
            Send(PacketType.GmRequest, new GmRequest { Op = "dungeon", A = "list" }, reliable: true);
        }
        y += 26;

        // rows the visible band can show.
        const float rowH = 24f;
        var listTop = y;
        var listBottom = panel.Y + panel.H - 16;
        // Counts whole rows that fit, with a minimum of one. For example, a 300-pixel band holds
        // 12 rows, so 20 dungeons give a maxScroll of 8.
        var visible = Math.Max(1, (int)((listBottom - listTop) / rowH));
        var maxScroll = Math.Max(0, _dungeons.Count - visible);
        // Clamped each frame so a shorter list after a refresh cannot leave the scroll past the
        // end.
        _dgListScroll = Math.Clamp(_dgListScroll, 0, maxScroll);

        // Wheel scroll claims its own rect (pp-w4fz).
        _dgListRect = new Rect(panel.X + 16, listTop, listW, listBottom - listTop);

        // Draws only the rows inside the window, starting at the scroll index.
        for (var i = _dgListScroll; i < _dungeons.Count && i < _dgListScroll + visible; i++)
        {
            var entry = _dungeons[i];
            // In new mode no list row is marked, even if `_dungeonPick` still holds an id.
            var selected = !_dgNew && entry.Id.Equals(_dungeonPick, StringComparison.OrdinalIgnoreCase);
            var mark = entry.MapLoaded ? "" : " (no map)";
            var label = Fit(entry.Name + mark, listW - 8);
            if (Button($"dg-pick:{entry.Id}", new Rect(panel.X + 16, y, listW, 22), selected ? "> " + label : label))
            {
                _dgNew = false;
                _dungeonPick = entry.Id;
                // Loads the picked dungeon into the draft fields that the form below edits.
                LoadDungeonDraft(entry.Id);
            }
            y += rowH;
        }
        if (_dungeons.Count == 0)
        {
            _renderer.Text(panel.X + 16, y, "No dungeons defined.", Dim);
            y += 20;
        }
        else if (maxScroll > 0)
        {
            // Thin scrollbar so the user knows more rows exist below.
            var trackH = listBottom - listTop;
            // The thumb's share of the track matches visible/count, with a minimum of 18 pixels.
            // For example, a 288-pixel track showing 12 of 20 gives a thumb of 172.8, and at
            // scroll 4 of 8 its top sits 57.6 pixels down.
            var thumbH = Math.Max(18f, trackH * visible / _dungeons.Count);
            var thumbY = listTop + (trackH - thumbH) * ((float)_dgListScroll / maxScroll);
            _renderer.Fill(panel.X + 16 + listW - 6, listTop, 6f, trackH, new Vector4(0.14f, 0.11f, 0.07f, 1f));
            _renderer.Fill(panel.X + 16 + listW - 6, thumbY, 6f, thumbH, Gold);
        }

        var rx = panel.X + 248;
        var rw = panel.W - 264;
        var ry = top - 22;
        // Resolves the pick case-insensitively. It is null if the id is not in the latest list.
        var picked = _dungeons.FirstOrDefault(d => d.Id.Equals(_dungeonPick, StringComparison.OrdinalIgnoreCase));
        _renderer.Text(rx, ry, _dgNew ? "NEW DUNGEON" : picked is null ? "Select a dungeon" : $"EDIT  {picked.Id}", Gold);
        ry += 20;
        // The form appears only while creating a dungeon or when the pick resolves.
        if (_dgNew || picked is not null)
        {
            _renderer.Text(rx, ry, "Name", Dim);
            // Each field's string key and its focus number share the same number (130–146), which
            // keeps the focus targets distinct.
            Field("field:130", new Rect(rx + 84, ry - 4, rw - 84, 24), _dgName, 130);
            ry += 28f;
            _renderer.Text(rx, ry, "Description", Dim);
            Field("field:131", new Rect(rx + 84, ry - 4, rw - 84, 24), _dgDesc, 131);
            ry += 30;
            ry = GmItemEditorPair(rx, rx + rw / 2f + 6, ry, rw / 2f - 6, "Required level", "field:132", _dgReq, 132, "Recommended", "field:133", _dgRec, 133);
            // The label shows the current mode, and clicking flips it.
            if (Button("dg-instance", new Rect(rx, ry - 8, 200, 24), _dgInstance ? "> Party instances" : "Shared dungeon"))
            {
                _dgInstance = !_dgInstance;
            }
            ry += 22;

            _renderer.Text(rx, ry, "Entrance X/Z", Dim);
            Field("field:134", new Rect(rx + 110, ry - 4, 84, 24), _dgEntX, 134);
            Field("field:135", new Rect(rx + 198, ry - 4, 84, 24), _dgEntZ, 135);
            if (Button("dg-here", new Rect(rx + 288, ry - 4, 110, 24), "Use my spot"))
            {
                // Uses invariant culture with "0.#", so 12.34 becomes "12.3" and 12.0 becomes
                // "12". Setting the entrance also sets the return point to the same spot.
                _dgEntX = _x.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
                _dgEntZ = _z.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
                _dgRetX = _dgEntX;
                _dgRetZ = _dgEntZ;
            }
            ry += 30;
            _renderer.Text(rx, ry, "Return X/Z", Dim);
            Field("field:136", new Rect(rx + 110, ry - 4, 84, 24), _dgRetX, 136);
            Field("field:137", new Rect(rx + 198, ry - 4, 84, 24), _dgRetZ, 137);
            if (Button("dg-ret-here", new Rect(rx + 288, ry - 4, 110, 24), "Use my spot"))
            {
                // The return spot can then be moved on its own without touching the entrance.
                _dgRetX = _x.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
                _dgRetZ = _z.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
            }
            ry += 30;
            _renderer.Text(rx, ry, "Spawn X/Z", Dim);
            Field("field:138", new Rect(rx + 110, ry - 4, 84, 24), _dgSpawnX, 138);
            Field("field:139", new Rect(rx + 198, ry - 4, 84, 24), _dgSpawnZ, 139);
            ry += 28f;
            _renderer.Text(rx, ry, "Respawn X/Z", Dim);
            Field("field:140", new Rect(rx + 110, ry - 4, 84, 24), _dgRespX, 140);
            Field("field:141", new Rect(rx + 198, ry - 4, 84, 24), _dgRespZ, 141);
            ry += 32f;

            // Interior lighting spelled out rather than left as three bare boxes (pp-8t33),
            // with presets beside each value.
            _renderer.Text(rx, ry, "Dungeon lighting (no day/night)", Gold);
            ry += 18;
            // Tells the user the expected range and format, since these fields are plain text.
            _renderer.Text(rx, ry, Fit("brightness 0-1, tint rrggbb, haze 0-0.05", rw), Dim);
            ry += 18;
            // Preset buttons are laid out leftward from the panel's right edge.
            var presetsRight = panel.X + panel.W - 16;
            _renderer.Text(rx, ry, "Brightness", Dim);
            Field("field:144", new Rect(rx + 110, ry - 4, 64, 24), _dgLight, 144);
            // Presets only change the draft strings; nothing reaches the server until Save.
            if (Button("dg-light-dim", new Rect(presetsRight - 180, ry - 4, 52, 24), "Dim"))        { _dgLight = "0.18"; }
            if (Button("dg-light-lit", new Rect(presetsRight - 122, ry - 4, 52, 24), "Lit"))        { _dgLight = "0.42"; }
            if (Button("dg-light-bright", new Rect(presetsRight - 64, ry - 4, 64, 24), "Bright")) { _dgLight = "0.75"; }
            ry += 30;
            _renderer.Text(rx, ry, "Light tint", Dim);
            Field("field:145", new Rect(rx + 110, ry - 4, 84, 24), _dgTint, 145);
            if (Button("dg-tint-warm", new Rect(presetsRight - 184, ry - 4, 58, 24), "Torch")) { _dgTint = "b07a44"; }
            if (Button("dg-tint-cold", new Rect(presetsRight - 120, ry - 4, 62, 24), "Moonlit")) { _dgTint = "7d92b8"; }
            if (Button("dg-tint-dead", new Rect(presetsRight - 52, ry - 4, 52, 24), "Dead"))    { _dgTint = "6f7a5a"; }
            ry += 30;
            _renderer.Text(rx, ry, "Haze", Dim);
            Field("field:146", new Rect(rx + 110, ry - 4, 64, 24), _dgFog, 146);
            ry += 34;

            // One button serves both modes; SendDungeonSave reads the draft fields and the
            // `_dgNew` flag.
            if (Button("dg-save", new Rect(rx, ry, 150, 26), _dgNew ? "Create dungeon" : "Save changes"))
            {
                SendDungeonSave();
            }
            // These actions name `_dungeonPick`, so they only appear for an existing dungeon.
            if (!_dgNew)
            {
                if (Button("dg-goto", new Rect(rx + 156, ry, 108, 26), "Find door"))
                {
                    SendDungeonAction("goto", _dungeonPick, true);
                }
                if (Button("dg-enter", new Rect(rx + 268, ry, 104, 26), "Enter to build"))
                {
                    SendDungeonAction("enter", _dungeonPick, false);
                }
                ry += 30;
                if (Button("dg-door", new Rect(rx, ry, 150, 26), "Place door here"))
                {
                    SendDungeonAction("door", _dungeonPick, true);
                }
                if (Button("dg-unlink", new Rect(rx + 156, ry, 108, 26), "Unlink door"))
                {
                    SendDungeonAction("unlink", _dungeonPick, true);
                }
                if (Button("dg-delete", new Rect(rx + 268, ry, 104, 26), "Delete"))
                {
                    SendDungeonAction("delete", _dungeonPick, true);
                }
                ry += 30;

                // Test realm: a blank canvas to build and preview a dungeon against,
                // with nothing else in the way (pp-r419).
                var inTest = string.Equals(_zoneId, "testrealm", StringComparison.OrdinalIgnoreCase);
                if (Button("dg-realm", new Rect(rx, ry, 150, 26), inTest ? "Leave test realm" : "Enter test realm"))
                {
                    Send(PacketType.GmRequest, new GmRequest { Op = "realm", A = inTest ? "world" : "test" }, reliable: true);
                }
                _renderer.Text(rx + 160, ry + 6, Fit("Blank flat canvas for testing.", rw - 160), Dim);
            }
            ry += 30;

            // Shows server-reported facts about the saved dungeon, not the draft. A missing door
            // (EntranceProps 0) is drawn in Gold to stand out.
            if (picked is not null && !_dgNew)
            {
                var map = picked.MapLoaded ? $"Map {picked.MapSize:0}m" : "Map missing";
                var door = picked.EntranceProps > 0
                    ? $"door in world at ({picked.EntranceX:0.#}, {picked.EntranceZ:0.#})"
                    : "NO door yet - press Place door here";
                _renderer.Text(rx, ry, Fit($"{map}  -  {door}", rw), picked.EntranceProps > 0 ? Dim : Gold);
                ry += 18;
                _renderer.Text(rx, ry, Fit($"{picked.ReturnPortals} return portal(s) inside, {picked.SpawnCount} spawn(s).", rw), Dim);
                ry += 18;
                _renderer.Text(rx, ry, Fit("Find door drops you at the entrance; Enter to build sends you inside.", rw), Dim);
            }
        }
    }
    /// <summary>Socket editor (pp-1yop): a model-path box and model list, the sockets of the
    /// picked model with their position, rotation and scale, and a preview with an item
    /// picker. Save writes a local sidecar or a shared world override.</summary>
    private void DrawGmSockets(Rect panel, float top)
    {
        // The left column is 300 pixels wide; the preview and item strip fill the rest of the
        // panel.
        var leftX = panel.X + 16;
        var col = 300f;
        var bottom = panel.Y + panel.H - 14;

        // Typed text goes to the set BEFORE anything reads it, or a click on Reload /
        // Preview / Save acts on the path that was showing before the edit (pp-1yop).
        CommitSocketFields();

        _renderer.Text(leftX, top, "MODEL", Gold);
        top += 16;
        Field("field:320", new Rect(leftX, top, col, 24), _socketModel, 320);
        top += 28f;
        // Refreshes `_socketModels` before the list below enumerates it.
        RefreshSocketModels();
        var listR = new Rect(leftX, top, col, 132f);
        _socketListRect = listR;
        _renderer.Fill(listR.X, listR.Y, listR.W, listR.H, new Vector4(0.04f, 0.035f, 0.05f, 1f));
        Frame(listR, new Vector4(0.4f, 0.34f, 0.2f, 1f), 2f);
        // Setting `_hotClip` to the list limits Hot regions to the visible box, so clipped rows
        // cannot take clicks.
        _hotClip = listR;
        _renderer.PushClip(listR.X, listR.Y, listR.W, listR.H);
        // The scroll is in pixels and is subtracted from each row's y.
        var ly = listR.Y + 2 - _socketListScroll;
        foreach (var m in _socketModels)
        {
            var rr = new Rect(listR.X + 2, ly, listR.W - 12, 20);
            // Rows outside the box are skipped, but `ly` still advances so later rows keep their
            // positions.
            if (rr.Y + rr.H >= listR.Y && rr.Y <= listR.Y + listR.H)
            {
                var hover = rr.Contains(UiMouse.X, UiMouse.Y);
                var picked = m.Equals(_socketModel, StringComparison.OrdinalIgnoreCase);
                if (hover)
                {
                    _renderer.Fill(rr.X, rr.Y, rr.W, rr.H, new Vector4(0.22f, 0.17f, 0.08f, 0.7f));
                }
                _renderer.Text(rr.X + 6, rr.Y + 4, Fit(m, rr.W - 8), picked ? Gold : Ink);
                Hot("socket-model:" + m, rr);
                // A click needs both the pointer inside the row and a matching `_clicked` key.
                if (rr.Contains(UiMouse.X, UiMouse.Y) && _clicked == "socket-model:" + m)
                {
                    _socketModel = m;
                    // Clears the socket selection, since the old selection belongs to the previous
                    // model.
                    _socketSel = "";
                    LoadSocketsForModel();
                }
            }
            ly += 20;
        }
        // Flushes queued UI before PopClip so the names are drawn under the list clip.
        _renderer.FlushUi();   // model names ride under the clip (pp-ui6l)
        _renderer.PopClip();
        // Resets the clip so later controls are not limited to the list box.
        _hotClip = default;
        top = listR.Y + listR.H + 6;

        _renderer.Text(leftX, top, "SOCKETS", Gold);
        top += 16;
        // The socket buttons sit in two columns, each half the column width minus a 6-pixel gap.
        var sw = (col - 6) * 0.5f;
        var n = 0;
        foreach (var (canon, _) in Sockets.Canonical)
        {
            var have = _socketSet.Sockets.ContainsKey(canon);
            var here = canon.Equals(_socketSel, StringComparison.OrdinalIgnoreCase);
            // Bit 0 of n picks the column, and the row moves down after every second button.
            var rr = new Rect(leftX + (n & 1) * (sw + 6), top, sw, 22);
            // A trailing " +" marks a canonical socket the model does not have yet.
            var label = (here ? "> " : "") + (have ? canon : canon + " +");
            if (Button("socket-pick:" + canon, rr, label, here ? Gold : have ? Ink : Dim))
            {
                SelectSocket(canon);
            }
            n++;
            if ((n & 1) == 0)
            {
                top += 24;
            }
        }
        // An odd count leaves a half-filled row, so the row advance happens here instead.
        if ((n & 1) == 1)
        {
            top += 24;
        }
        // Sockets outside the canon (palm_l, sheath, etc.) wrap below.
        var custom = _socketSet.Sockets.Keys
            .Where(k => Sockets.Canonical.All(c => !c.Item1.Equals(k, StringComparison.OrdinalIgnoreCase)))
            .OrderBy(k => k, StringComparer.OrdinalIgnoreCase)
            .ToList();
        for (var c = 0; c < custom.Count; c++)
        {
            var cn = custom[c];
            var here = cn.Equals(_socketSel, StringComparison.OrdinalIgnoreCase);
            var rr = new Rect(leftX + (c & 1) * (sw + 6), top, sw, 22);
            if (Button("socket-pick:" + cn, rr, (here ? "> " : "") + cn, here ? Gold : Ink))
            {
                SelectSocket(cn);
            }
            if ((c & 1) == 1)
            {
                top += 24;
            }
        }
        if ((custom.Count & 1) == 1)
        {
            top += 24;
        }
        top += 4;

        // `cur` is taken once and used by the copy, paste, reset and mirror buttons below.
        var cur = SelectedSocket();
        _renderer.Text(leftX, top, "POSITION", Gold);
        _renderer.Text(leftX + 96, top, "ROT (deg)", Gold);
        _renderer.Text(leftX + 192, top, "SCALE", Gold);
        top += 16;
        // The offsets 0, 3 and 6 select position, rotation and scale within one set of field
        // slots.
        DrawSocketTriple(leftX, top, 0);
        DrawSocketTriple(leftX + 96, top, 3);
        DrawSocketTriple(leftX + 192, top, 6);
        top += 78;
        if (Button("socket-copy", new Rect(leftX, top, 66, 22), "Copy"))
        {
            _socketClipboard = cur.Clone();
        }
        // Button runs first so it is drawn every frame; the paste happens only when there is
        // something on the clipboard. The pasted copy takes the current socket's name.
        if (Button("socket-paste", new Rect(leftX + 70, top, 66, 22), "Paste") && _socketClipboard is not null)
        {
            var pasted = _socketClipboard.Clone();
            pasted.Name = cur.Name;
            _socketSet.Sockets[_socketSel] = pasted;
            LoadSocketFields();
        }
        if (Button("socket-reset", new Rect(leftX + 140, top, 66, 22), "Reset"))
        {
            // After changing the set, LoadSocketFields reloads the text fields so they show the
            // new values.
            _socketSet.Sockets[_socketSel] = StraightSocket(cur);
            LoadSocketFields();
        }
        if (Button("socket-origin", new Rect(leftX + 210, top, 74, 22), "Origin"))
        {
            // Origin is a reset with the position then set to zero.
            var zero = StraightSocket(cur);
            zero.Position = [0, 0, 0];
            _socketSet.Sockets[_socketSel] = zero;
            LoadSocketFields();
        }
        top += 26;
        if (Button("socket-mirror", new Rect(leftX, top, 136, 22), "Mirror L>R"))
        {
            // Mirrors the current socket by negating the X position and the Y and Z rotation. The
            // result is always written to "RightHand", whichever socket is selected.
            var m = cur.Clone();
            m.Name = "RightHand";
            if (m.Position.Length >= 1)
            {
                m.Position[0] = -m.Position[0];
            }
            if (m.Rotation.Length >= 2)
            {
                m.Rotation[1] = -m.Rotation[1];
                m.Rotation[2] = -m.Rotation[2];
            }
            _socketSet.Sockets["RightHand"] = m;
        }
        if (Button("socket-orbit", new Rect(leftX + 140, top, 144, 22), _socketOrbit ? "Camera: orbit" : "Camera: fixed"))
        {
            _socketOrbit = !_socketOrbit;
        }
        top += 26;
        if (Button("socket-gizmos", new Rect(leftX, top, 96, 22), _socketGizmos ? "Gizmos on" : "Gizmos off"))
        {
            _socketGizmos = !_socketGizmos;
        }
        if (Button("socket-labels", new Rect(leftX + 100, top, 92, 22), _socketLabels ? "Labels on" : "Labels off"))
        {
            _socketLabels = !_socketLabels;
        }
        if (Button("socket-wire", new Rect(leftX + 196, top, 88, 22), _socketWireframe ? "Wire on" : "Wire off"))
        {
            _socketWireframe = !_socketWireframe;
        }
        top += 26;
        if (Button("socket-equip", new Rect(leftX, top, 284, 22), _socketEquip ? "Preview shows equipment" : "Preview shows body only"))
        {
            _socketEquip = !_socketEquip;
        }
        top += 30;
        if (Button("socket-save-side", new Rect(leftX, top, 138, 24), "Save sidecar (local)"))
        {
            SaveSocketSidecar();
        }
        if (Button("socket-save-world", new Rect(leftX + 146, top, 138, 24), "Save to world"))
        {
            SaveSocketOverride();
        }
        top += 28f;
        // The request is sent only when the trimmed model path is not blank. The button is drawn
        // either way.
        if (Button("socket-clear-world", new Rect(leftX, top, 284, 22), "Clear world sockets for this model") && _socketModel.Trim().Length > 0)
        {
            Send(PacketType.GmRequest, new GmRequest { Op = "socketdel", ModelPath = _socketModel.Trim() }, reliable: true);
        }
        top += 28f;
        _renderer.Text(leftX, top, Fit("Sidecar ships with the build; world save is shared.", col), Dim);
        // A note is added when the model path is a known item model.
        if (_itemModels.Contains(_socketModel.Trim()))
        {
            _renderer.Text(leftX, top + 14, Fit("Item art - these sockets place the item in game.", col), new Vector4(0.95f, 0.72f, 0.30f, 1f));
        }

        // The preview sits to the right of the column.
        var pvX = leftX + col + 24;
        var pvY = panel.Y + 92;
        var pvW = Math.Max(120f, panel.X + panel.W - 16 - pvX);
        // The preview height leaves room for the 182-pixel item strip plus an 8-pixel gap below
        // it, with a minimum of 160.
        var pvH = Math.Max(160f, bottom - pvY - 182 - 8);
        DrawSocketPreview(new Rect(pvX, pvY, pvW, pvH));
        DrawSocketItemStrip(new Rect(
            pvX,
            pvY + pvH + 8f,
            pvW,
            182f),
            cur);
    }

    // A picker across the same width as the preview above it: filter chips and a search
    // box over a band of items (pp-1yop). Choosing "(no item)" clears the preview.
    private void DrawSocketItemStrip(Rect band, SocketDef selected)
    {
        // The band rect is stored for scroll input over the strip.
        _socketItemRect = band;
        var visibleItems = FilterSocketItems(selected).Count;
        _renderer.Text(band.X, band.Y - 14, $"PREVIEW ITEM  ({visibleItems})", Gold);

        // Weapons alone would be wrong for every other socket; chips keep both one click away.
        var hx = band.X;
        // The slot chip is labelled with the selected socket's slot when it has one, and reads
        // "Slot" otherwise.
        var slotLabel = SlotOf(selected.Name).Length > 0 ? selectedSlotLabel() : "Slot";
        foreach (var (lbl, val) in new[] { ("All", "all"), ("Weapons", "weapon"), ("Armor", "armor"), (slotLabel, "slot") })
        {
            // The active filter is shown in brackets and in Gold.
            var text = _socketItemFilter == val ? $"[ {lbl} ]" : lbl;
            var w = _renderer.TextWidth(text) + 16;
            if (Button("socket-filter:" + val, new Rect(hx, band.Y + 4, w, 22), Fit(text, w), _socketItemFilter == val ? Gold : ButtonInk))
            {
                _socketItemFilter = val;
                // Changing the filter scrolls the strip back to the top.
                _socketItemScroll = 0;
            }
            hx += w + 4;
        }
        // The box names itself (pp-1yop).
        var searchId = SocketItemSearchField;
        _renderer.Text(band.X, band.Y + 32f, "SEARCH", Dim);
        var sr = new Rect(band.X + 54, band.Y + 28f, Math.Min(420, band.W - 60), 22);
        // One constant serves as both the field key and the focus id.
        Field("field:" + searchId, sr, _socketItemQuery, searchId);
        if (_socketItemQuery.Length == 0)
        {
            // Placeholder text is drawn over the field only while it is empty.
            _renderer.Text(sr.X + 8, sr.Y + 7, "type an item name or id...", new Vector4(0.55f, 0.50f, 0.45f, 1f));
        }

        // The card box sits below the chips and search row, at least 24 pixels tall.
        var box = new Rect(band.X, band.Y + 56, band.W, Math.Max(24, band.H - 60));
        _renderer.Fill(box.X, box.Y, box.W, box.H, new Vector4(0.04f, 0.035f, 0.05f, 1f));
        Frame(box, new Vector4(0.4f, 0.34f, 0.2f, 1f), 2f);

        var slot = SlotOf(selected.Name);
        var listed = FilterSocketItems(selected);

        // Cards draw under the box clip; the clip is what holds them inside it.
        _hotClip = box;
        _renderer.PushClip(box.X, box.Y, box.W, box.H);
        // Cards are 208 pixels apart, with at least one column. For example, a 640-wide box fits
        // (640-12)/208, which is 3 columns.
        var cols = Math.Max(1, (int)((box.W - 12) / 208f));
        // "(no item)" is always the first card and is marked when no preview item is set.
        var cards = new List<(string Key, string Label, bool Selected, string Slot)>
        {
            ("socket-item:none", "(no item)", _socketItem.Length == 0, "")
        };
        foreach (var item in listed)
        {
            cards.Add(("socket-item:" + item.Id, item.Name,
                item.Id.Equals(_socketItem, StringComparison.OrdinalIgnoreCase),
                slot.Length > 0 && slot.Equals(item.Slot, StringComparison.OrdinalIgnoreCase) ? item.Slot : ""));
        }
        var rows = (cards.Count + cols - 1) / cols;
        // The scroll limit is the content height minus the inner box height, plus a margin. For
        // example, 10 rows in a 122-pixel box give 240 − 110 + 6 = 136.
        _socketItemMax = Math.Max(0, rows * 24 - (box.H - 12) + 6);
        _socketItemScroll = Math.Clamp(_socketItemScroll, 0, _socketItemMax);
        for (var i = 0; i < cards.Count; i++)
        {
            var col = i % cols;
            var row = i / cols;
            var rr = new Rect(
                box.X + 6 + col * 208,
                box.Y + 6 + row * 24 - _socketItemScroll,
                202,
                20);
            // Cards wholly outside the box are skipped, so they are neither drawn nor made
            // clickable.
            if (rr.Y + rr.H < box.Y || rr.Y > box.Y + box.H)
            {
                continue;
            }
            var (key, label, chosen, tag) = cards[i];
            var hover = rr.Contains(UiMouse.X, UiMouse.Y);
            // The hover fill takes precedence over the selected fill.
            if (hover)
            {
                _renderer.Fill(rr.X, rr.Y, rr.W, rr.H, new Vector4(0.22f, 0.17f, 0.08f, 0.7f));
            }
            else if (chosen)
            {
                _renderer.Fill(rr.X, rr.Y, rr.W, rr.H, new Vector4(0.16f, 0.13f, 0.09f, 0.85f));
            }
            var text = tag.Length > 0 ? $"{label}  -  {tag}" : label;
            _renderer.Text(rr.X + 6, rr.Y + 4, Fit(text, rr.W - 8), chosen ? Gold : Ink);
            Hot(key, rr);
            if (hover && _clicked == key)
            {
                // Removing the key prefix leaves the item id; the none card clears the preview
                // item to "".
                _socketItem = key == "socket-item:none" ? "" : key["socket-item:".Length..];
            }
        }
        _renderer.FlushUi();
        _renderer.PopClip();
        _hotClip = default;
    }
}
