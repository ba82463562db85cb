/*
 * Builds the game-master editor panels and a pet frame for the client. Pick-list sources filter
 * creatures, NPCs, items, quests and professions by typed text, and the editors turn their lists
 * into semicolon-joined strings. The quest tab keeps a draft in plain string fields plus the
 * `_questRewards` and `_questExtraObjectives` lists, then sends it in one GmRequest. Draw methods
 * lay rows out top to bottom: each takes a y position and returns the y below what it drew.
 * `PickList` and `DrawScrollPicks` share `_pickFocus`, `_pickQuery`, `_pickScroll` and `_suggest`.
 * `DrawScrolledTab` clips a page drawn with a scroll offset and learns how far it can scroll from
 * the bottom that page returns.
 */
using System.Numerics;
using Quaririx.Shared;

namespace Quaririx.Client;
/// One player's client: a world view, the HUD, and the panels players use.
internal sealed partial class ClientApp
{
    // Enemy editor list: filtered by name or id, sorted by name, the selected one marked.
    private IEnumerable<(string Key, string Label)> EnemyPicks()
    {
        // After trimming, an empty filter matches every creature; otherwise the text is matched
        // case-insensitively as a substring of the name or the id, and only the matches are sorted
        // by name.
        var q = _enemyFilter.Trim();
        foreach (var creature in _creatures.Where(c => q.Length == 0 || c.Name.Contains(q, StringComparison.OrdinalIgnoreCase) || c.Id.Contains(q, StringComparison.OrdinalIgnoreCase)).OrderBy(c => c.Name))
        {
            var neutral = creature.Passive ? "  [neutral]" : "";
            // The id comparison ignores case, so the row whose id equals _selectedEnemy in any
            // casing gets the "> " prefix; the returned key is always the id, never the marked
            // label.
            var mark = creature.Id.Equals(_selectedEnemy, StringComparison.OrdinalIgnoreCase) ? "> " : "";
            yield return (creature.Id, mark + creature.Name + neutral);
        }
    }

    // One looks option row: the button shows the current choice and steps to the next.
    private float Opt(Rect panel, float y, string label, string[] names, int index, Action<int> set)
    {
        // The stored index is passed through NpcLooks.Wrap before indexing names, and a click
        // hands the setter Wrap(i + 1, names.Length), applied inside Customize.
        var i = NpcLooks.Wrap(index, names.Length);
        _renderer!.Text(panel.X + 10, y, label, Dim, 1.0f);
        // The button id is built from the label so each option row has its own id; the method
        // returns y + 26 so the next row sits one row below.
        if (Button("opt-" + label, new Rect(panel.X + 92, y - 4, panel.W - 104, 22), names[i]))
            Customize(() => set(NpcLooks.Wrap(i + 1, names.Length)));
        return y + 26;
    }

    // add an item to the shown shop by id, at the typed price
    private void AddWare()
    {
        var wanted = _shopItem.Trim();
        if (wanted.Length == 0) return;
        if (!_content!.Items.ContainsKey(wanted))
        {
            _gmStatus = $"Unknown item {wanted}."; return;
        }
        // Price text that does not parse becomes 1; parsed values are clamped to 1..100000, so "0"
        // gives 1 and "250000" gives 100000.
        int price = int.TryParse(_shopPrice, out var p) ? Math.Clamp(p, 1, 100000) : 1;
        // appended to the wares already listed
        var wares = WareLines();
        // Each ware is stored as "id:price" and entries are joined with ';', so adding item y at 5
        // to "x:3" gives "x:3;y:5".
        wares.Add($"{wanted}:{price}");
        _npcWares = string.Join(';', wares);
        _shopItem = "";
        _gmStatus = $"Added {wanted}. Save the NPC to keep the shop.";
    }

    /// <summary>
    /// Index is a position in WareLines, the same order the wares string holds; an out-of-range
    /// index changes nothing.
    /// </summary>
    private void RemoveWare(int index)
    {
        var wares = WareLines();
        if (index < 0 || index >= wares.Count) return;
        wares.RemoveAt(index);
        // Rejoining also drops any empty entries, since WareLines already removed them.
        _npcWares = string.Join(';', wares);
    }

    /// <summary>
    /// Splits on ';', trimming each part and dropping empty ones, so "a:1;;b:2 " gives two entries
    /// and an empty string gives an empty list.
    /// </summary>
    private List<string> WareLines() => _npcWares.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

    // Add one extra reward, by id or name, onto the quest currently being built.
    private void AddQuestReward()
    {
        var wanted = _questReward.Trim();
        if (wanted.Length == 0) return;
        ItemDef? def = null;
        // The text is tried first as an exact item key, then as an item name ignoring case; either
        // way the stored reward is the item's Id.
        if (_content!.Items.TryGetValue(wanted, out var byId)) def = byId;
        else def = _content.Items.Values.FirstOrDefault(i => i.Name.Equals(wanted, StringComparison.OrdinalIgnoreCase));
        if (def == null) { _gmStatus = $"Unknown item {wanted}."; return; }
        var item = def.Id;
        // A quest can carry several rewards, so the editor keeps all of them and
        // skips one that is already listed.
        if (_questRewards.Exists(id => id.Equals(item, StringComparison.OrdinalIgnoreCase))) { _questReward = ""; return; }
        if (_questRewards.Count >= 6) { _gmStatus = "A quest can offer up to six rewards."; return; }
        _questRewards.Add(item);
        _questReward = "";
        _gmStatus = $"Added {def.Name}. Update the quest to keep it.";
    }

    /// <summary>
    /// The rewards sent are the listed ids, skipping empty ones, plus the text still in the reward
    /// field when it is a known item key not yet listed, so a typed but un-added reward still goes
    /// out with the save.
    /// </summary>
    private IEnumerable<string> RewardDraft()
    {
        foreach (var id in _questRewards) if (id.Length > 0) yield return id;
        var typed = _questReward.Trim();
        if (typed.Length > 0 && _content!.Items.ContainsKey(typed) && !_questRewards.Exists(x => x.Equals(typed, StringComparison.OrdinalIgnoreCase))) yield return typed;
    }

    // The live quest draft becomes the objective string the server expects: the
    // first goal is the main line, the rest gate the same turn-in.
    private string PackObjectives()
    {
        var lines = new List<string>();
        // A count that does not parse becomes 1, and parsed counts are clamped to 1..50.
        var needed = int.TryParse(_questCount, out var n) ? Math.Clamp(n, 1, 50) : 1;
        // The main goal is written only when a target is set; each line is "type:target:count", so
        // kill wolf 3 plus an extra collect herb 2 gives "kill:wolf:3;collect:herb:2".
        if (_questTarget.Trim().Length > 0) lines.Add($"{_questType}:{_questTarget.Trim()}:{needed}");
        foreach (var x in _questExtraObjectives) lines.Add($"{x.Type}:{x.TargetId}:{x.Count}");
        return string.Join(';', lines);
    }

    // One scrollable panel tab: page is built in document space (y from 0) and the
    // panel scrolls over it with clipping. Returns the panel bottom.
    private float DrawScrolledTab(Rect panel, float y, Func<float, float> draw, ref int scroll, ref int maxScroll, ref Rect bodyOut)
    {
        var top = y;
        // The page ends 18 units above the panel's bottom edge, and the view is at least 60 tall
        // even when y starts near that edge.
        var bottom = panel.Y + panel.H - 18f;
        var view = new Rect(panel.X + 4, top, panel.W - 8, MathF.Max(60f, bottom - top));
        bodyOut = view;
        // Scroll is clamped against the maxScroll from the previous call, because the new limit is
        // only known after the page has been drawn.
        scroll = Math.Clamp(scroll, 0, maxScroll);
        _hotClip = view;
        // Flushing before the clip keeps UI already queued from being clipped, and the flush after
        // the draw clips the page's own elements before the clip is popped.
        _renderer!.FlushUi();
        _renderer.PushClip(view.X, view.Y, view.W, view.H);
        // The page is drawn starting at top - scroll, so its content moves up as scroll grows;
        // adding scroll back to the returned bottom gives the page's unscrolled end.
        var docBottom = draw(top - scroll);
        // Example: bottom 500 with a page that ends at 800 when scroll is 0 gives maxScroll 300.
        maxScroll = (int)MathF.Max(0f, docBottom + scroll - bottom);
        _renderer.FlushUi();
        _renderer.PopClip();
        _hotClip = default;
        if (maxScroll > 0)
        {
            // Thumb height is view.H² / (view.H + maxScroll), at least 24; a 400-tall view with
            // maxScroll 300 gives a thumb of about 229, placed along the track in proportion to
            // scroll / maxScroll.
            var thumb = MathF.Max(24f, view.H * view.H / (view.H + maxScroll));
            var ty = view.Y + (view.H - thumb) * ((float)scroll / maxScroll);
            _renderer.Fill(view.X + view.W - 6, view.Y, 6, view.H, new Vector4(0.14f, 0.11f, 0.07f, 1f));
            _renderer.Fill(view.X + view.W - 6, ty, 6, thumb, Gold);
        }
        // This returns the fixed view bottom, not the page's end, so callers always see the same
        // panel bottom.
        return bottom;
    }

    // NPC tab page lives in document space and scrolls inside the panel.
    private float DrawNpcTabScrolled(Rect panel, float y)
    {
        // Drawn before the scrolled page and outside its clip region.
        DrawNpcCustomize();   // floats over the panel, not part of the scrolled page
        return DrawScrolledTab(panel, y, yy => DrawNpcTabBody(panel, yy), ref _mapNpcScroll, ref _mapNpcMaxScroll, ref _mapNpcBody);
    }

    // ---------------------------------------------------------------- quests
    // The target field searches every valid target for the quest type and fills a
    // scrollable list: kill quests pick a creature, talk quests an NPC, collect and
    // loot quests an item. Gold joins XP as a reward.
    private float DrawQuestTab(Rect panel, float y)
    {
        _renderer!.Text(panel.X + 16, y, "Offers gives the quest. Turn-in takes it.", Dim, 1.0f); y += 14;
        _renderer.Text(panel.X + 16, y, "Pre-req is the quest that must be finished first.", Dim, 1.0f); y += 22;
        _renderer.Text(panel.X + 16, y, "Name", Dim, 1.0f);
        Field("field:30", new Rect(panel.X + 70, y - 4, 220, 24), _questName, 30, 2f);
        // Any type other than collect, talk or loot is labelled Kill.
        var typeLabel = _questType switch { "collect" => "Collect", "talk" => "Talk", "loot" => "Loot", _ => "Kill" };
        if (Button("quest-type", new Rect(panel.X + 298, y - 4, 78, 24), typeLabel))
            _questType = _questType switch { "kill" => "collect", "collect" => "talk", "talk" => "loot", _ => "kill" };
        y += 22;
        var hint = _questType switch
        {
            "collect" => "Collect picks up a placed node. It hides until it respawns.",
            "loot" => "Loot counts items taken from defeated enemies.",
            "talk" => "Talk finishes when you speak to the target.",
            _ => "Kill counts defeated creatures.",
        };
        _renderer.Text(panel.X + 16, y, Fit(hint, 360f, 1.0f), Dim, 1.0f); y += 20;
        _renderer.Text(panel.X + 16, y, "Target", Dim, 1.0f);
        Field("field:31", new Rect(panel.X + 70, y - 4, 120, 24), _questTarget, 31, 2f);
        _renderer.Text(panel.X + 200, y, "Qty", Dim, 1.0f);
        Field("field:32", new Rect(panel.X + 236, y - 4, 40, 24), _questCount, 32, 2f); y += 26;
        // The list appears only while field 31, the target field, has focus, and its source
        // depends on the quest type through QuestTargetPicks.
        y = PickList(panel.X + 16, y, 31, _questTarget, "qt", QuestTargetPicks(), id => _questTarget = id);
        _renderer.Text(panel.X + 16, y, "Extra objectives (all must be met)", Dim, 1.0f); y += 16;
        for (var k = 0; k < _questExtraObjectives.Count; k++)
        {
            var x = _questExtraObjectives[k];
            _renderer.Text(panel.X + 16, y, Fit($"{x.Type}: {x.TargetId}  x{x.Count}", 300f, 1.0f), ParchmentDim, 1.0f);
            // Removing breaks out of the loop so the shifted indexes are not used again, which
            // leaves the remaining rows undrawn until the next call.
            if (Button("qobj-x:" + k, new Rect(panel.X + 320, y - 3, 64, 20), "remove")) { _questExtraObjectives.RemoveAt(k); break; }
            y += 22;
        }
        // The button shows only while there are fewer than six extras, and its label previews the
        // raw type, target and count text.
        if (_questExtraObjectives.Count < 6
            && Button("qobj-add", new Rect(panel.X + 16, y, 368, 22), $"Add objective: {_questType} {_questTarget} x{_questCount}"))
        {
            var tgt = _questTarget.Trim();
            if (tgt.Length == 0) _gmStatus = "Set the Target above before adding it as an objective.";
            else
            {
                // Same count rule as PackObjectives: unparsed text gives 1, otherwise the value is
                // clamped to 1..50.
                var cnt = int.TryParse(_questCount, out var c) ? Math.Clamp(c, 1, 50) : 1;
                _questExtraObjectives.Add(new QuestObjective { Type = _questType, TargetId = tgt, Count = cnt });
            }
        }
        y += 28;
        _renderer.Text(panel.X + 16, y, "Xp", Dim, 1.0f);
        Field("field:33", new Rect(panel.X + 44, y - 4, 70, 24), _questXp, 33, 2f);
        _renderer.Text(panel.X + 124, y, "Gold", Dim, 1.0f);
        Field("field:34", new Rect(panel.X + 168, y - 4, 70, 24), _questGold, 34, 2f);
        _renderer.Text(panel.X + 246, y, "Lvl", Dim, 1.0f);
        Field("field:228", new Rect(panel.X + 278, y - 4, 46, 24), _questLevel, 228, 2f); y += 28;
        _renderer.Text(panel.X + 16, y, "Rewards", Dim, 1.0f);
        Field("field:38", new Rect(panel.X + 84, y - 4, 196, 24), _questReward, 38, 2f);
        if (Button("quest-reward", new Rect(panel.X + 288, y - 4, 96, 24), "Add")) AddQuestReward();
        y += 26;
        y = PickList(panel.X + 16, y, 38, _questReward, "qr", ItemPicks(_questReward), id => _questReward = id);
        // At most six reward rows are drawn, each labelled with the item's name or with the raw id
        // when the item is unknown.
        for (var t = 0; t < _questRewards.Count && t < 6; t++)
        {
            var label = _content!.Items.TryGetValue(_questRewards[t], out var d) ? d.Name : _questRewards[t];
            if (Button("qrew-x:" + t, new Rect(panel.X + 16, y, 368, 22), $"{label}   remove")) { _questRewards.RemoveAt(t); break; }
            y += 24;
        }
        _renderer.Text(panel.X + 16, y, "Text", Dim, 1.0f); y += 16;
        Note("field:35", new Rect(panel.X + 16, y, 368, 72), _questDesc, 35); y += 78;
        _renderer.Text(panel.X + 16, y, "A chain says the lines of the quest you are on.", Dim, 1.0f); y += 16;
        y = NpcChat(panel, y, "Pre-quest available", "field:74", _questPre, 74);
        y = NpcChat(panel, y, "In progress", "field:75", _questActive, 75);
        y = NpcChat(panel, y, "Completed", "field:76", _questDone, 76);
        _renderer.Text(panel.X + 16, y, "Offers", Dim, 1.0f);
        Field("field:36", new Rect(panel.X + 70, y - 4, 300, 24), _questGive, 36, 2f); y += 26;
        y = PickList(panel.X + 16, y, 36, _questGive, "qg", NpcPicks(_questGive), id => _questGive = id);
        _renderer.Text(panel.X + 16, y, "Turn-in", Dim, 1.0f);
        Field("field:37", new Rect(panel.X + 80, y - 4, 290, 24), _questTurn, 37, 2f); y += 26;
        y = PickList(panel.X + 16, y, 37, _questTurn, "qn", NpcPicks(_questTurn), id => _questTurn = id);
        _renderer.Text(panel.X + 16, y, "Pre-req", Dim, 1.0f);
        Field("field:67", new Rect(panel.X + 84, y - 4, 286, 24), _questReq, 67, 2f); y += 26;
        y = PickList(panel.X + 16, y, 67, _questReq, "qreq", QuestNamePicks(_questReq), id => _questReq = id);
        // Editing means a quest is selected; when creating, A carries the empty selection.
        var editing = _selectedQuest.Length > 0;
        // D carries nine raw field texts joined by '|', F the reward draft, G the objective string
        // only when extras exist, and N the level clamped to 1..30 with a default of 1.
        if (Button("quest-save", new Rect(panel.X + 16, y, editing ? 176 : 248, 26), editing ? "Update quest" : "Create quest"))
            Send(PacketType.GmRequest, new GmRequest { Op = "quest", A = _selectedQuest, B = _questName, C = _questDesc,
                D = $"{_questType}|{_questTarget}|{_questCount}|{_questXp}|{_questGold}|{_questReward}|{_questGive}|{_questTurn}|{_questReq}",
                E = NpcChats.Pack(_questPre, _questActive, _questDone, ""),
                F = string.Join(';', RewardDraft()),
                G = _questExtraObjectives.Count == 0 ? "" : PackObjectives(),
                N = int.TryParse(_questLevel, out var lv) ? Math.Clamp(lv, 1, 30) : 1 }, true);
        // The New button shifts and narrows while editing to leave room for Delete.
        if (Button("quest-new", new Rect(panel.X + (editing ? 200 : 272), y, editing ? 80 : 112, 26), "New")) ClearQuestDraft();
        if (editing && Button("quest-del", new Rect(panel.X + 288, y, 96, 26), "Delete"))
        {
            Send(PacketType.GmRequest, new GmRequest { Op = "delquest", A = _selectedQuest }, true);
            ClearQuestDraft();
        }
        y += 32;
        // The list is reversed, so the last quest in _questEdits is shown first, and the selected
        // one is marked with "> ".
        var shown = _questEdits.AsEnumerable().Reverse().Select(quest => (quest.Id, $"{(quest.Id == _selectedQuest ? "> " : "")}{quest.Name}  {quest.Type}")).ToList();
        // Long enough to read a decent chunk at once, always ending above the footer hint.
        var pickH = Math.Clamp(panel.Y + panel.H - y - 28f, 110f, 176f);
        y = DrawScrollPicks(new Rect(panel.X + 16, y, 368, pickH), "quest-sel", shown, id =>
        {
            // Selecting a quest copies it into the draft: Copper fills the gold field, the level
            // is shown as at least 1, and the typed reward is cleared.
            var quest = _questEdits.FirstOrDefault(q => q.Id == id); if (quest == null) return;
            _selectedQuest = quest.Id; _questName = quest.Name; _questType = quest.Type; _questTarget = quest.TargetId;
            _questCount = quest.Count.ToString(); _questXp = quest.Xp.ToString(); _questGold = quest.Copper.ToString();
            _questLevel = Math.Max(1, quest.LevelReq).ToString();
            _questDesc = quest.Description; _questPre = quest.ChatPre; _questActive = quest.ChatActive; _questDone = quest.ChatDone;
            _questGive = quest.Gives; _questTurn = quest.Turns; _questReward = "";
            _questRewards.Clear();
            // When the Rewards list is present and non-empty it is used; otherwise the single
            // RewardItem is used when it is set.
            if (quest.Rewards?.Count > 0) _questRewards.AddRange(quest.Rewards);
            else if (quest.RewardItem.Length > 0) _questRewards.Add(quest.RewardItem);
            _questReq = quest.Requires;
            // Everything past the main goal is an extra objective the draft keeps.
            _questExtraObjectives.Clear();
            // Objective 0 is the main goal already held in the type, target and count fields, so
            // only objectives from index 1 on are copied, into new objects.
            if (quest.Objectives is { Count: > 1 })
                for (var i = 1; i < quest.Objectives.Count; i++)
                {
                    var objective = quest.Objectives[i];
                    _questExtraObjectives.Add(new QuestObjective { Type = objective.Type, TargetId = objective.TargetId, Count = objective.Count });
                }
        }, ref _questListScroll, ref _questListRect);
        return y + 8;
    }

    // A scrollable list box: the whole matching list scrolls, so nothing is cut off
    // and the panel can grow. Hover it and scroll to move through it.
    private float DrawScrollPicks(Rect view, string prefix, List<(string Key, string Label)> picks, Action<string> apply, ref int scroll, ref Rect wheel)
    {
        // wheel receives the box rect so the caller knows which area the scroll wheel applies to.
        wheel = view;
        _renderer!.Fill(view.X, view.Y, view.W, view.H, new Vector4(0.06f, 0.05f, 0.07f, 1f));
        Frame(view, new Vector4(0.4f, 0.34f, 0.2f, 1f), 2f);
        // Rows are 22 units tall with at least one, so a 132-tall box shows 5 rows, and max is how
        // many picks lie past that window.
        var rows = Math.Max(1, (int)((view.H - 4f) / 22f));
        var max = Math.Max(0, picks.Count - rows);
        scroll = Math.Clamp(scroll, 0, max);
        // An empty list returns before _suggest is touched, but it still takes the full box
        // height.
        if (picks.Count == 0) { _renderer.Text(view.X + 8, view.Y + 8, "Nothing to show", Dim, 1.0f); return view.Y + view.H; }
        // _suggest is filled with the first key only while it is empty.
        if (_suggest.Length == 0) _suggest = picks[0].Key;
        for (var i = 0; i < rows && scroll + i < picks.Count; i++)
        {
            var (key, label) = picks[scroll + i];
            // Buttons are 16 narrower than the box to leave room for the scroll track.
            if (Button(prefix + ":" + key, new Rect(view.X + 2, view.Y + 2 + i * 22, view.W - 16, 20), label)) apply(key);
        }
        if (max > 0)
        {
            // A 6px track with a thumb showing the position.
            var track = view.H - 8f;
            // Example: a 132-tall box with 5 rows and 20 picks gives a track of 124 and a thumb of
            // 31, with 18 as the smallest thumb.
            var thumb = MathF.Max(18f, track * rows / picks.Count);
            var ty = view.Y + 4 + (track - thumb) * ((float)scroll / max);
            _renderer.Fill(view.X + view.W - 10, view.Y + 4, 6, track, new Vector4(0.14f, 0.11f, 0.07f, 1f));
            _renderer.Fill(view.X + view.W - 10, ty, 6, thumb, Gold);
        }
        return view.Y + view.H;
    }

    // A scrollable pick list shown under the focused field.
    private float PickList(float x, float y, int focus, string query, string prefix, IEnumerable<(string Key, string Label)> picks, Action<string> apply)
    {
        // An unfocused field draws nothing and returns y unchanged, so the list takes no space.
        if (_focus != focus) return y;
        // A new target or a different query starts the list from the top again.
        if (_pickFocus != focus || _pickQuery != query) { _pickFocus = focus; _pickQuery = query; _pickScroll = 0; }
        // The box is fixed at 368 by 132, with an 8-unit gap below.
        return DrawScrollPicks(new Rect(x, y, 368, 132), prefix, picks.ToList(), apply, ref _pickScroll, ref _pickRect) + 8;
    }

    // A multi-line note box: the text wraps to the box width and the last lines
    // that fit are shown.
    private void Note(string id, Rect rect, string text, int focus)
    {
        Hot(id, rect);
        var focused = _focus == focus;
        _renderer!.Fill(rect.X, rect.Y, rect.W, rect.H, new Vector4(0.08f, 0.07f, 0.09f, 1f));
        Frame(rect, focused ? Gold : new Vector4(0.4f, 0.34f, 0.2f, 1f), 2f);
        // A trailing "_" marks the cursor while the box is focused.
        var shown = text + (focused ? "_" : "");
        // Assumes about 8 units per character with at least 12 columns; a 368-wide box gives 44
        // columns.
        var cols = Math.Max(12, (int)((rect.W - 16f) / 8f));
        var lines = WrapWords(shown, cols);
        var rows = Math.Max(1, (int)((rect.H - 8f) / 14f));
        // Only the last lines that fit are shown, so the end being typed stays visible; a 72-tall
        // box shows 4 rows of 14.
        var first = Math.Max(0, lines.Count - rows);
        for (var i = 0; i < rows && first + i < lines.Count; i++)
            _renderer.Text(rect.X + 8, rect.Y + 6 + i * 14, lines[first + i], Ink, 1.0f);
    }

    private static List<string> WrapWords(string text, int cols)
    {
        var lines = new List<string>();
        // Empty text yields a single empty line, so callers always get at least one line.
        if (text.Length == 0) { lines.Add(""); return lines; }
        var line = "";
        foreach (var word in text.Split(' '))
        {
            var next = line.Length == 0 ? word : line + " " + word;
            // A word longer than cols is not broken; it starts its own line and stays there whole.
            if (next.Length > cols && line.Length > 0) { lines.Add(line); line = word; }
            else line = next;
        }
        lines.Add(line);
        return lines;
    }

    // Use the brush where the player stands, armed just for this one use.
    private void UseBrushAtFeet()
    {
        // The previous armed state is restored afterward, so a disarmed brush stays disarmed once
        // this use is over.
        var wasArmed = _placeArmed;
        _placeArmed = true;
        UseBrush(_x, _z);
        _placeArmed = wasArmed;
    }

    private IEnumerable<(string Key, string Label)> ProfessionPicks(string typed)
    {
        var q = typed.Trim();
        // Matches profession id or name as a case-insensitive substring; an empty filter lists all
        // professions.
        foreach (var p in Professions.All)
            if (q.Length == 0 || p.Id.Contains(q, StringComparison.OrdinalIgnoreCase) || p.Name.Contains(q, StringComparison.OrdinalIgnoreCase))
                yield return (p.Id, p.Name);
    }

    // Synced creatures when there are any, else the local archetypes.
    private IEnumerable<(string Key, string Label)> CreaturePicks(string typed)
    {
        var q = typed.Trim();
        if (_creatures.Count > 0)
        {
            // Ids match only as a prefix, while names match anywhere.
            foreach (var c in _creatures)
                if (q.Length == 0 || c.Id.StartsWith(q, StringComparison.OrdinalIgnoreCase) || c.Name.Contains(q, StringComparison.OrdinalIgnoreCase))
                    yield return (c.Id, c.Id + "  " + c.Name + (c.Passive ? "  [neutral]" : ""));
        }
        else
        {
            foreach (var def in CreatureLibrary.All)
                if (q.Length == 0 || def.Id.StartsWith(q, StringComparison.OrdinalIgnoreCase) || def.Name.Contains(q, StringComparison.OrdinalIgnoreCase))
                    yield return (def.Id, def.Id + "  " + def.Name + (def.Passive ? "  [neutral]" : ""));
        }
    }

    // Quests by name, leaving out the one being edited.
    private IEnumerable<(string Key, string Label)> QuestNamePicks(string typed)
    {
        var q = typed.Trim();
        foreach (var quest in _questEdits)
        {
            if (quest.Id == _selectedQuest) continue;
            // The key is the quest name, so the pre-req field ends up holding a name rather than
            // an id.
            if (q.Length == 0 || quest.Name.Contains(q, StringComparison.OrdinalIgnoreCase) || quest.Id.StartsWith(q, StringComparison.OrdinalIgnoreCase))
                yield return (quest.Name, quest.Name);
        }
    }

    private IEnumerable<(string Key, string Label)> QuestTargetPicks()
    {
        if (_questType == "kill") return CreaturePicks(_questTarget);
        if (_questType == "talk") return NpcPicks(_questTarget);
        return ItemPicks(_questTarget);
    }

    /// <summary>
    /// The key is the NPC name, not the id, so the Offers and Turn-in fields hold names.
    /// </summary>
    private IEnumerable<(string Key, string Label)> NpcPicks(string typed)
    {
        var q = typed.Trim();
        foreach (var npc in _npcEdits)
            if (q.Length == 0 || npc.Name.Contains(q, StringComparison.OrdinalIgnoreCase) || npc.Id.StartsWith(q, StringComparison.OrdinalIgnoreCase))
                yield return (npc.Name, NpcLabel(npc));
    }

    // The NPC's name with the area it stands in, when there is one.
    private static string NpcLabel(NpcEditDto npc)
    {
        // The area is looked up from the NPC's X and Z position; an empty area name gives the bare
        // NPC name.
        var area = WorldGen.AreaName(npc.X, npc.Z);
        return area.Length != 0 ? $"{npc.Name} ({area})" : npc.Name;
    }

    private IEnumerable<(string Key, string Label)> ItemPicks(string typed)
    {
        var q = typed.Trim();
        // Items are sorted by id, and each key is the item id.
        foreach (var item in _content!.Items.Values.OrderBy(i => i.Id))
            if (q.Length <= 0 || item.Id.Contains(q, StringComparison.OrdinalIgnoreCase) || item.Name.Contains(q, StringComparison.OrdinalIgnoreCase))
                yield return (item.Id, $"{item.Name} ({item.Id})");
    }

    private PetStateDto? ActivePet => _localPlayer?.Pet;

    private void DrawPetFrame()
    {
        var pet = ActivePet;
        if (pet == null) return;
        // The frame sits just below the party top when buffs are shown, else at y 130, and the
        // rect is then passed to PanelRect under the "pet" key.
        var raw = new Rect(16, _buffs.Count > 0 ? _partyTop + 4f : 130f, 300f, 78f);
        var w = PanelRect("pet", raw);
        Hot("pet", w);
        _renderer!.Fill(w.X, w.Y, w.W, w.H, new Vector4(0.04f, 0.04f, 0.05f, 0.82f));
        Frame(w, new Vector4(Gold.X, Gold.Y, Gold.Z, 0.90f), 2f);
        // Only the top 20-unit strip of the frame acts as the drag handle.
        PanelDragHandle("pet", w, new Rect(w.X, w.Y, w.W, 20));

        var portrait = new Rect(w.X + 8, w.Y + 8, 44, 44);
        _renderer.Fill(portrait.X, portrait.Y, portrait.W, portrait.H, new Vector4(0.07f, 0.07f, 0.08f, 1f));
        DrawPetPortrait(portrait, pet.TemplateId);
        Frame(portrait, new Vector4(0.35f, 0.28f, 0.15f, 1f), 1f);

        var tx = portrait.X + portrait.W + 10;
        var name = Fit($"{pet.Name}  {pet.Level}", w.W - (tx - w.X) - 12, 2.0f);
        _renderer.Text(tx, w.Y + 8, name, pet.Dead ? new Vector4(0.75f, 0.45f, 0.45f, 1) : Ink, 2.0f);
        var role = pet.Dead ? "Fallen  -  summon again to revive" : PetRole(pet.TemplateId);
        _renderer.Text(tx, w.Y + 28, Fit(role, w.W - (tx - w.X) - 12, 1.0f),
            pet.Dead ? new Vector4(0.8f, 0.42f, 0.40f, 1f) : Dim, 1.0f);
        var barW = w.W - (tx - w.X) - 12;
        // A MaxHp of zero or below shows an empty bar instead of dividing by zero.
        Bar(tx, w.Y + 44, barW, 12, pet.MaxHp <= 0f ? 0f : pet.Hp / pet.MaxHp, new Vector4(0.16f, 0.72f, 0.24f, 1f));
        var hpT = $"{(int)Math.Max(0f, pet.Hp)} / {(int)Math.Max(0f, pet.MaxHp)}";
        // The hp text is right-aligned inside the bar by subtracting its measured width.
        _renderer.Text(tx + barW - _renderer.TextWidth(hpT, 1f) - 2, w.Y + 45, hpT, Ink, 1.0f);
        // An XpToNext of zero or below shows a full bar, and otherwise the fraction is clamped to
        // 0..1.
        var frac = pet.XpToNext <= 0 ? 1f : Math.Clamp((float)pet.Xp / pet.XpToNext, 0f, 1f);
        Bar(tx, w.Y + 60, barW, 8, frac, new Vector4(0.55f, 0.35f, 0.9f, 1f));
        var xpT = pet.Xp + " / " + pet.XpToNext + " xp";
        _renderer.Text(tx + barW - _renderer.TextWidth(xpT, 1f) - 2, w.Y + 61, xpT, Dim, 1.0f);
    }
}
