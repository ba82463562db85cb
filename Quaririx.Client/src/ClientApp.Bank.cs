/*
 * Draws the client's storage, spell and quest panels and the travel screens, once per frame in
 * immediate-mode style. Each method reads the local player, guild bank or portal state, paints
 * through _renderer and registers hot areas and buttons under string ids. A press reported by
 * Button or _clicked either changes client fields or sends a request packet. Shared fields tie the
 * methods to the rest of the client: _tip receives tooltip lines, _focus tracks the text field,
 * and _trackedQuests is pruned and edited by both the quest log and the tracker.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Silk.NET.Input;
using Silk.NET.Maths;
using Silk.NET.Windowing;
using System.Numerics;
using Quaririx.Shared;
using Silk.NET.OpenGL;

namespace Quaririx.Client;

internal sealed partial class ClientApp
{
    /// <summary>
    /// Draws the personal bank as a 10 by 6 grid in which only purchased slots are usable. The
    /// owned count is 20 plus 10 per extra bag, so 1 bag gives 20 slots, 3 bags give 40 and 5 bags
    /// give 60, which fills the grid. Below the grid an unlock button is offered while fewer than
    /// five bags are owned.
    /// </summary>
    private void DrawBank()
    {
        if (_localPlayer is null) return;
        // This is a fixed 616 by 510 rect placed 1040 units in from the right edge, the same rect
        // the guild bank uses.
        var p = new Rect(UiWidth - 408f - 632f, 88f, 616f, 510f);
        // If the renderer has no "bag" frame texture, the plain titled Panel is drawn instead.
        if (_renderer.HasFrame("bag")) _renderer.BlitFrame("bag", p.X, p.Y, p.W, p.H, 36f, Vector4.One);
        else Panel(p, "Bank");
        // The bank's free area: a bag item dropped here goes to the end of the bank.
        Hot("bank", p);
        // The close button only clears _dialog, so the rest of the bank still draws for the
        // current frame.
        if (Button("bank-close", new Rect(p.X + p.W - 30f, p.Y + 4f, 24f, 20f), "x")) _dialog = null;
        _renderer.Text(p.X + 28f, p.Y + PanelHeaderH, "Bank", Gold, 2f);

        // Only entries whose Has is true count as filled, so empty entries inside the list are
        // left out.
        int filled = _localPlayer.Bank.Count(s => s.Has);
        int ownedSlots = 20 + (_localPlayer.BankBagsUnlocked - 1) * 10;
        _renderer.Text(p.X + 28f, p.Y + 52f, $"{filled} / {ownedSlots} slots filled", ParchmentDim, 1f);
        _renderer.Text(p.X + 28f, p.Y + 68f, "Right-click or drag to withdraw/deposit", Gold, 1f);

        float gx = p.X + 28f, gy = p.Y + 96f;
        // Cell i sits at column i % 10 and row i / 10 on a 56-unit pitch with 50-unit cells,
        // leaving 6-unit gaps; for example, i = 23 lands at column 3, row 2.
        for (var i = 0; i < 60; i++)
        {
            int col = i % 10, row = i / 10;
            var r = new Rect(gx + col * 56, gy + row * 56, 50f, 50f);
            if (i < ownedSlots)
            {
                // An owned index beyond the end of the Bank list is passed as null, so it draws as
                // an empty slot.
                var s = i < _localPlayer.Bank.Count ? _localPlayer.Bank[i] : null;
                ItemButton($"bank:{i}", r, s, "", true);
                // The slot whose index is held in _dragBank gets a thick gold outline on top of
                // its item button.
                if (_dragBank == i) Frame(r, Gold, 3f);
            }
            else
            {
                _renderer.Fill(r.X, r.Y, r.W, r.H, new Vector4(0.12f, 0.10f, 0.08f, 0.6f));
                Frame(r, new Vector4(0.3f, 0.22f, 0.15f, 0.4f), 1f);
                // Draw an X overlay to clearly show it is locked
                _renderer.Text(r.X + 21f, r.Y + 18f, "x", new Vector4(0.45f, 0.35f, 0.25f, 0.5f), 1f);
                // Hovering a locked cell clears _tip and fills it with the locked-slot
                // explanation.
                if (r.Contains(UiMouse.X, UiMouse.Y))
                {
                    _tip.Clear();
                    TipLines.Add(_tip, ("Locked Slot", new Vector4(0.85f, 0.4f, 0.35f, 1f)));
                    TipLines.Add(_tip, ("Unlock the next bag to access this storage space.", ParchmentDim));
                }
            }
        }

        if (_localPlayer.BankBagsUnlocked < 5)
        {
            int nextBag = _localPlayer.BankBagsUnlocked + 1;
            // The cost table is indexed by the current bag count, which gives the price of the
            // next bag; with 2 bags owned, index 2 is read for bag 3. The table therefore needs an
            // entry at every count below 5 that can occur.
            int cost = Quaririx.Shared.Rules.BankBagCosts[_localPlayer.BankBagsUnlocked];
            var ur = new Rect(p.X + 28f, p.Y + p.H - 42f, 320f, 26f);
            // Affordability compares against the player's own Copper and only changes the ink
            // colour and whether a request is sent.
            bool afford = _localPlayer.Copper >= cost;
            var label = $"Unlock Bag {nextBag} (+10 slots) for {Quaririx.Shared.Money.Text(cost)}";
            Vector4 uink = afford ? ButtonInk : new Vector4(0.85f, 0.4f, 0.35f, 1f);
            // Button is evaluated before the && so the button is always drawn and handled; when it
            // cannot be afforded, a press sends nothing.
            if (Button("bank-unlock", ur, label, uink) && afford)
            {
                Send(PacketType.BankUnlockRequest, new BankUnlockRequest());
            }
        }
    }
    /// <summary>
    /// Draws the guild vault in the same place as the personal bank, using server-supplied values:
    /// slot limit, vault copper and next bag cost. It shows a message and stops early when the
    /// player is not in a guild or lacks the permission. A gold row lets the vault's copper be
    /// moved in either direction, and the slot grid sits lower to make room for it.
    /// </summary>
    private void DrawGuildBank()
    {
        if (_localPlayer is null || _guildBank is null) return;
        var gb = _guildBank;
        var p = new Rect(UiWidth - 408f - 632f, 88f, 616f, 510f);
        if (_renderer.HasFrame("bag")) _renderer.BlitFrame("bag", p.X, p.Y, p.W, p.H, 36f, Vector4.One);
        else Panel(p, "Guild Bank");
        // The vault's free area: a bag item dropped here goes to the first free slot.
        Hot("guildbank", p);
        if (Button("guildbank-close", new Rect(p.X + p.W - 30f, p.Y + 4f, 24f, 20f), "x"))
        {
            _guildBankOpen = false;
            // Closing also resets _focus to -1, the same reset the mode toggle performs.
            _focus = -1;
        }
        _renderer.Text(p.X + 28f, p.Y + PanelHeaderH, "Guild Bank", Gold, 2f);

        // Both checks return after the header and close button are drawn, so no grid or gold
        // controls appear.
        if (!gb.InGuild)
        {
            _renderer.Text(p.X + 28f, p.Y + 72f, "You are not in a guild.", ParchmentDim, 1f);
            return;
        }
        if (!gb.CanUse)
        {
            _renderer.Text(p.X + 28f, p.Y + 72f, "Only members with the Manage Bank permission may use it.", ParchmentDim, 1f);
            return;
        }

        int maxSlots = gb.MaxSlots;
        int filled = gb.Slots.Count(s => s.Has);
        _renderer.Text(p.X + 28f, p.Y + 52f, $"{filled} / {maxSlots} slots filled", ParchmentDim, 1f);
        _renderer.Text(p.X + 28f, p.Y + 68f, "Right-click or drag to withdraw/deposit", Gold, 1f);

        // Shared vault gold: deposit / withdraw through the GuildGoldBank field.
        float gy = p.Y + 88f;
        _renderer.Text(p.X + 28f, gy, "Vault:", ParchmentDim, 1f);
        // The vault balance is capped at int.MaxValue before the cast, so a larger value shows as
        // the maximum instead of wrapping when passed to DrawMoney.
        DrawMoney(p.X + 28f + _renderer.TextWidth("Vault: "), gy, (int)Math.Min(gb.Copper, int.MaxValue), Gold);
        _renderer.Text(p.X + 220f, gy, _guildBankGoldDeposit ? "Deposit" : "Withdraw", ParchmentDim, 1f);
        // The amount field edits _guildBankGold under focus id 104; Go hands it to
        // SendGuildBankGold, and the Deposit/Withdraw label beside it shows the direction.
        Field("field:104", new Rect(p.X + 284f, gy - 6f, 120f, 24f), _guildBankGold, 104, 1f);
        if (Button("guildbank-gold-go", new Rect(p.X + 410f, gy - 6f, 90f, 24f), "Go"))
            SendGuildBankGold();
        if (Button("guildbank-gold-mode", new Rect(p.X + 506f, gy - 6f, 82f, 24f), _guildBankGoldDeposit ? "To Vault" : "To Purse"))
        {
            // This toggles the direction; the button names the destination, "To Vault" while
            // depositing and "To Purse" while withdrawing.
            _guildBankGoldDeposit = !_guildBankGoldDeposit;
            _focus = -1;
        }

        // The grid starts 122 units down, 26 lower than the personal bank's grid, leaving the gold
        // row clear.
        float gx = p.X + 28f, gy2 = p.Y + 122f;
        for (var i = 0; i < 60; i++)
        {
            int col = i % 10, row = i / 10;
            var r = new Rect(gx + col * 56, gy2 + row * 56, 50f, 50f);
            if (i < maxSlots)
            {
                // Indices under MaxSlots but past the end of Slots draw as empty slots.
                var s = i < gb.Slots.Count ? gb.Slots[i] : null;
                ItemButton($"guildbank:{i}", r, s, "", true);
                if (_dragGuildBank == i) Frame(r, Gold, 3f);
            }
            else
            {
                _renderer.Fill(r.X, r.Y, r.W, r.H, new Vector4(0.12f, 0.10f, 0.08f, 0.6f));
                Frame(r, new Vector4(0.3f, 0.22f, 0.15f, 0.4f), 1f);
                _renderer.Text(r.X + 21f, r.Y + 18f, "x", new Vector4(0.45f, 0.35f, 0.25f, 0.5f), 1f);
                if (r.Contains(UiMouse.X, UiMouse.Y))
                {
                    _tip.Clear();
                    TipLines.Add(_tip, ("Locked Slot", new Vector4(0.85f, 0.4f, 0.35f, 1f)));
                    TipLines.Add(_tip, ("Unlock the next guild bank bag to use this space.", ParchmentDim));
                }
            }
        }

        // A positive Cost means another bag can be bought; zero or less is treated as fully
        // unlocked.
        if (gb.Cost > 0)
        {
            int nextBag = gb.BagsUnlocked + 1;
            var ur = new Rect(p.X + 28f, p.Y + p.H - 42f, 380f, 26f);
            // The unlock is paid from the vault's Copper, not the player's purse.
            bool afford = gb.Copper >= gb.Cost;
            var label = $"Unlock Guild Bag {nextBag} (+10 slots) for {Quaririx.Shared.Money.Text(gb.Cost)}";
            Vector4 uink = afford ? ButtonInk : new Vector4(0.85f, 0.4f, 0.35f, 1f);
            if (Button("guildbank-unlock", ur, label, uink) && afford)
                Send(PacketType.GuildBankUnlockRequest, new GuildBankUnlockRequest());
            // The warning is drawn just right of the 380-wide button, at 28 + 388.
            if (!afford)
                _renderer.Text(p.X + 28f + 388f, p.Y + p.H - 36f, "Vault funds too low", new Vector4(0.85f, 0.4f, 0.35f, 1f), 1f);
        }
        else
        {
            _renderer.Text(p.X + 28f, p.Y + p.H - 36f, "The guild bank is fully unlocked.", ParchmentDim, 1f);
        }
    }
    /// <summary>
    /// Lists the learned spells of the player's class in a scrollable parchment panel. Clicking a
    /// row arms that spell in _armed, and hovering shows its tooltip.
    /// </summary>
    private void DrawSpellbook()
    {
        if (_localPlayer is null) return;
        // The panel starts at y 500 when bags are open and at 132 otherwise. If it would pass 30
        // units above the bottom, it moves to 132 with height UiHeight - 180 (at least 180); for
        // example, UiHeight 800 with bags open gives 860 > 770, so the panel becomes 620 tall at y
        // 132.
        var pr = new Rect(UiWidth - 430f, _bagsOpen ? 500 : 132, 410f, 360f);
        if (pr.Y + pr.H > UiHeight - 30f)
            pr = new Rect(pr.X, 132f, pr.W, Math.Max(180f, UiHeight - 180f));
        // The default rect goes through PanelRect under the "spellbook" key, the same key
        // PanelDragHandle uses below.
        pr = PanelRect("spellbook", pr);
        ParchmentPanel(pr, "Spellbook");
        PanelDragHandle("spellbook", pr, ParchmentTitleRect(pr));

        // A spell is kept only if its class matches the player's, ignoring case, and the player
        // has learned its id; the list is ordered by required level, then by name.
        var spells = _content.Skills.Values
            .Where(s => s.ClassId.Equals(_localPlayer.ClassId, StringComparison.OrdinalIgnoreCase)
                && _localPlayer.Skills.Contains(s.Id, StringComparer.OrdinalIgnoreCase))
            .OrderBy(s => s.LevelReq)
            .ThenBy(s => s.Name)
            .ToList();

        float sy = pr.Y + 68f;
        float visibleTop = sy;
        float visibleBottom = pr.Y + pr.H - 48f;
        float viewportH = Math.Max(40f, visibleBottom - visibleTop);
        // _spellRect records the visible list area; its X and W also place the scrollbar below.
        _spellRect = new Rect(pr.X + 32f, visibleTop, pr.W - 64f, viewportH);

        int rowHeight = 40;
        float contentHeight = spells.Count * rowHeight;
        // With a 360-tall panel the viewport is 244, so 10 spells at 40 each give 400 and allow
        // 156 units of scroll.
        int maxScroll = (int)Math.Max(0f, contentHeight - viewportH);
        // Clamping every frame keeps the scroll valid after the list shrinks or the panel shrinks.
        _spellScroll = Math.Clamp(_spellScroll, 0, maxScroll);

        if (spells.Count == 0)
        {
            _renderer.Text(pr.X + 40f, sy + 8f, "You have not learned any spells.", ParchmentDim, 1f);
        }

        float ry = sy - _spellScroll;
        foreach (var sd in spells)
        {
            // Only rows that fit wholly inside the viewport are drawn, with half a unit of float
            // tolerance; partly visible rows are skipped rather than clipped.
            if (ry >= visibleTop - 0.5f && ry + 36f <= visibleBottom + 0.5f)
            {
                var r = new Rect(pr.X + 32f, ry, pr.W - 64f, 36f);
                // The hot id "spell:{id}" is what _clicked is compared against a few lines down.
                Hot($"spell:{sd.Id}", r);
                _renderer.Fill(r.X, r.Y, r.W, r.H, new Vector4(0.55f, 0.38f, 0.16f, 0.22f));
                Frame(r, _armed == sd.Id ? Gold : new Vector4(0.45f, 0.28f, 0.12f, 0.55f), 1f);
                _renderer.BlitIcon(SkillIcon(sd.Id), r.X + 4f, r.Y + 2f, 32f, 32f);
                var costText = $"{sd.ManaCost} mana";
                _renderer.Text(r.X + 42f, r.Y + 4f, Fit(sd.Name, 180f, 2f), ParchmentInk, 2f);
                _renderer.Text(r.X + 42f, r.Y + 22f, Fit(sd.Description, 200f, 1f), ParchmentDim, 1f);
                _renderer.Text(r.X + r.W - _renderer.TextWidth(costText, 1f) - 8f, r.Y + 10f, costText, Gold, 1f);
                if (r.Contains(UiMouse.X, UiMouse.Y)) TipSkill(sd.Id);
                if (_clicked == $"spell:{sd.Id}") _armed = sd.Id;
            }
            // The row position advances for hidden rows too, so visible rows keep their offset
            // from the scroll value.
            ry += rowHeight;
        }
        if (maxScroll > 0)
        {
            // The thumb size is proportional to the visible fraction, with a minimum of 18. For
            // example, 244 * 244 / 400 gives about 149, and at scroll 78 of 156 the thumb sits
            // about 48 below the top.
            float thumbH = Math.Max(18f, viewportH * viewportH / contentHeight);
            float thumbY = visibleTop + (viewportH - thumbH) * (_spellScroll / (float)maxScroll);
            // The track is drawn 10 units in from the right edge of _spellRect.
            _renderer.Fill(_spellRect.X + _spellRect.W - 32f + 22f, visibleTop, 6f, viewportH,
                new Vector4(0.14f, 0.11f, 0.07f, 1f));
            _renderer.Fill(_spellRect.X + _spellRect.W - 32f + 22f, thumbY, 6f, thumbH,
                Gold);
        }
    }
    /// <summary>
    /// Draws the full quest log, in which each active quest's block grows with its description,
    /// objectives and reward choices. There is no scrolling: quests stop being drawn near the
    /// bottom of the panel. Per-quest buttons toggle tracking, share with the party and abandon.
    /// </summary>
    private void DrawQuestLog()
    {
        if (_localPlayer is null) return;
        // The panel's left edge is half the screen width minus 560, but never less than 16.
        var p = new Rect(Math.Max(16f, UiWidth * 0.5f - 560f), 88f, 560f, 440f);

        p = PanelRect("questlog", p);
        if (_renderer.HasFrame("quest"))
        {
            _renderer.BlitFrame("quest", p.X, p.Y, p.W, p.H, 40f, Vector4.One);
            Hot("panel", p);
        }
        else
            Panel(p, "Quest log");
        PanelDragHandle("questlog", p, ParchmentTitleRect(p));
        _renderer.Text(p.X + 40f, p.Y + PanelHeaderH, "Quest log", ParchmentInk, 2f);

        var active = _localPlayer.Quests.Where(q => !q.TurnedIn).ToList();
        // Tracked ids whose quest is no longer active are dropped; the tracker does the same
        // pruning.
        _trackedQuests.RemoveAll(id => !active.Any(q => q.QuestId == id));
        // Lay the quests out vertically with variable heights: a quest's block grows with the number
        // of objectives and reward choices.
        float y = p.Y + 64f;
        float textX = p.X + 40f;
        float textW = p.W - 80f;
        if (active.Count == 0) _renderer.Text(textX, y, "No active quests.", ParchmentDim, 2f);
        var doneC = new Vector4(0.42f, 0.2f, 0.05f, 1f);
        foreach (var qp in active)
        {
            // Once y comes within 80 units of the bottom, the remaining quests are not drawn.
            if (y > p.Y + p.H - 80f) break;
            // A quest missing from content shows only its raw id and takes 28 units.
            if (!_content.Quests.TryGetValue(qp.QuestId, out var q))
            {
                _renderer.Text(textX, y, qp.QuestId, ParchmentInk, 2f);
                y += 28f;
                continue;
            }
            bool tracked = _trackedQuests.Contains(q.Id);
            // Tracking toggles and persists through SaveSettings; adding is ignored once five
            // quests are tracked.
            if (Button($"trackquest:{q.Id}", new Rect(textX, y, 20f, 20f), tracked ? "X" : " "))
            {
                if (tracked)
                {
                    _trackedQuests.Remove(q.Id);
                    SaveSettings();
                }
                else if (_trackedQuests.Count < 5)
                {
                    _trackedQuests.Add(q.Id);
                    SaveSettings();
                }
            }
            var title = q.Name + (qp.Ready ? "  Ready" : "");
            _renderer.Text(textX + 26f, y + 4f, Fit(title, textW - 136f, 2f), qp.Ready ? doneC : ParchmentInk, 2f);
            y += 24f;

            // Description wraps onto as many lines as it takes.
            y = DrawWrapped(q.Description, textX, y, textW, ParchmentDim);

            // Objective list: one progress line each.
            var objectives = q.AllObjectives();
            for (int i = 0; i < objectives.Count; i++)
            {
                var o = objectives[i];
                // Progress is capped at the required count, so 12 kills of 10 shows as 10/10.
                int cur = Math.Min(q.ProgressAt(qp, i), o.Count);
                bool odone = cur >= o.Count;
                var line = $"{ObjectiveLabel(o)}  {cur}/{o.Count}";
                _renderer.Text(textX, y, Fit(line, textW - 110f), odone ? doneC : ParchmentInk);
                y += 16f;
            }

            if (q.Xp > 0 || q.Copper > 0)
            {
                // A trailing comma is added only when copper will follow, and the money is drawn
                // right after the prefix's measured width.
                var rewardPrefix = q.Copper > 0 ? $"Reward {q.Xp} xp, " : $"Reward {q.Xp} xp";
                _renderer.Text(textX, y, rewardPrefix, ParchmentDim);
                if (q.Copper > 0)
                    DrawMoney(textX + _renderer.TextWidth(rewardPrefix), y, q.Copper, ParchmentDim);
                y += 14f;
            }

            // One or more reward choices, one row each.
            var choices = q.RewardChoices();
            // joinBaseY remembers where the choice rows begin, so the Share and Abandon buttons
            // line up with them.
            float joinBaseY = y;
            if (choices.Count > 0)
            {
                // The "Choose one:" header appears only when there is more than one choice.
                if (choices.Count > 1)
                {
                    _renderer.Text(textX, y, "Choose one:", ParchmentDim);
                    y += 16f;
                }
                foreach (var itemId in choices)
                {
                    var r = new Rect(textX, y, textW - 110f, 18f);
                    Hot($"questreward:{q.Id}:{itemId}", r);
                    float tx = r.X;
                    // An icon is drawn only for a known item with a non-empty icon that the
                    // renderer has; the name then shifts 20 units right.
                    if (_content.Items.TryGetValue(itemId, out var ri) && ri.Icon.Length > 0 && _renderer.HasIcon(ri.Icon))
                    {
                        _renderer.BlitIcon(ri.Icon, r.X, r.Y + 1f, 16f, 16f);
                        tx += 20f;
                    }
                    var (ir, ig, ib) = ItemRgb(itemId);
                    _renderer.Text(tx, r.Y + 2f, Fit(ItemName(itemId), r.W - (tx - r.X)), new Vector4(ir, ig, ib, 1f));
                    if (r.Contains(UiMouse.X, UiMouse.Y)) TipItem(itemId);
                    y += 18f;
                }
            }

            // The buttons sit 6 units above the first choice row, against the right edge of the
            // panel.
            var rowY = joinBaseY - 6f;
            
            // Share Quest button (only while in a party)
            if (_party?.InParty == true)
            {
                var sr = new Rect(p.X + p.W - 236f, rowY, 90f, 24f);
                // Sharing sends QuestShare with Op "share" and is only offered while in a party.
                if (Button($"sharequest:{q.Id}", sr, "Share Quest"))
                    Send(PacketType.QuestShare, new QuestRequest { QuestId = q.Id, Op = "share" });
            }

            // Abandon quest button
            var ar = new Rect(p.X + p.W - 140f, rowY, 90f, 24f);
            // Abandon sends a QuestRequest carrying only the quest id.
            if (Button($"abandon:{q.Id}", ar, "Abandon"))
                Send(PacketType.QuestRequest, new QuestRequest { QuestId = q.Id });
            
            y += 18f;
        }
    }
    /// <summary>
    /// Draws the small draggable overlay for tracked quests. It first gathers the text lines, then
    /// sizes the box from them, then paints. _questTrackerRect is reset at entry, so it stays empty
    /// on any frame where nothing is drawn.
    /// </summary>
    private void DrawQuestTracker()
    {
        _questTrackerRect = default;
        if (!_showQuestTracker || _localPlayer is null) return;

        var active = _localPlayer.Quests.Where(q => !q.TurnedIn).ToList();
        _trackedQuests.RemoveAll(id => !active.Any(q => q.QuestId == id));

        if (_trackedQuests.Count == 0) return;

        // A negative coordinate means no position is stored yet, and the default places the
        // overlay near the top right.
        if (_questPanelX < 0 || _questPanelY < 0)
        {
            _questPanelX = UiWidth - 240f;
            _questPanelY = 120f;
        }

        // The clamps keep at least 100 by 50 units of the overlay on screen.
        _questPanelX = Math.Clamp(_questPanelX, 0f, UiWidth - 100f);
        _questPanelY = Math.Clamp(_questPanelY, 0f, UiHeight - 50f);

        float panelW = 220f;
        const float titleH = 20f;
        const float pad = 8f;
        const float lineH = 16f;

        // A line with empty text acts as a spacer between quests.
        var linesToDraw = new System.Collections.Generic.List<(string Text, Vector4 Color, int Scale)>();
        foreach (var questId in _trackedQuests)
        {
            var qp = active.FirstOrDefault(q => q.QuestId == questId);
            if (qp == null) continue;
            if (!_content.Quests.TryGetValue(questId, out var qd)) continue;

            if (linesToDraw.Count > 0)
                linesToDraw.Add(("", Ink, 1));

            var titleColor = qp.Ready ? Gold : Ink;
            linesToDraw.Add((qd.Name, titleColor, 1));

            var objectives = qd.AllObjectives();
            for (int i = 0; i < objectives.Count; i++)
            {
                var o = objectives[i];
                int cur = Math.Min(qd.ProgressAt(qp, i), o.Count);
                bool odone = cur >= o.Count;
                var line = $"{ObjectiveLabel(o)}  {cur}/{o.Count}";
                linesToDraw.Add((line, odone ? Gold : Dim, 1));
            }
        }

        if (linesToDraw.Count == 0) return;

        // The height is the title bar, padding and one line each, with scale-2 lines counting 1.4
        // lines. One quest with two objectives gives 20 + 16 + 3 * 16 = 84.
        float h = titleH + pad * 2f;
        foreach (var (text, _, scale) in linesToDraw)
        {
            h += lineH * (scale == 2 ? 1.4f : 1f);
            float lineW = _renderer.TextWidth(text, scale) + 16f;
            if (lineW > panelW) panelW = lineW;
        }
        // The width grows to fit the widest line but stays within 220 to 400; longer lines are
        // shortened by Fit.
        panelW = Math.Clamp(panelW, 220f, 400f);

        _questTrackerRect = new Rect(_questPanelX, _questPanelY, panelW, h);

        Hot($"quest-tracker", _questTrackerRect);

        _renderer.Fill(_questPanelX, _questPanelY, panelW, h, new Vector4(0.04f, 0.04f, 0.05f, 0.65f));
        Frame(_questTrackerRect, new Vector4(0.4f, 0.35f, 0.25f, 0.5f), 2f);
        _renderer.Fill(_questPanelX, _questPanelY, panelW, titleH, new Vector4(0.12f, 0.1f, 0.08f, 0.8f));
        _renderer.Text(_questPanelX + 6f, _questPanelY + 4f, $"Quest Tracker (Drag)", Gold, 1f);

        float ly = _questPanelY + titleH + pad;
        foreach (var (text, color, scale) in linesToDraw)
        {
            // Spacer lines advance only half a line.
            if (string.IsNullOrEmpty(text))
            {
                ly += lineH * 0.5f;
                continue;
            }
            _renderer.Text(_questPanelX + 8f, ly, Fit(text, panelW - 16f, scale), color, scale);
            float adv = scale == 2 ? 1.4f : 1f;
            ly += lineH * adv;
        }
    }
    /// <summary>
    /// Fills the whole screen with the cover image, or a near-black fill if none is loaded, and
    /// centres the travel tip 80 units above the bottom, using a default line when the tip is
    /// empty.
    /// </summary>
    private void DrawTravelCover()
    {
        if (_renderer.HasCover)
        {
            _renderer.DrawCover();
        }
        else
        {
            _renderer.Fill(0f, 0f, UiWidth, UiHeight, new Vector4(0.04f, 0.03f, 0.025f, 1f));
        }
        var tip = _travelTip.Length > 0 ? _travelTip : "The road folds.";
        var w = _renderer.TextWidth(tip, 2f);
        _renderer.Text((UiWidth - w) * 0.5f, UiHeight - 80f, tip,
            new Vector4(0.95f, 0.92f, 0.84f, 1f), 2f);
    }

    /// The waygate picker panel, drawn centred above everything when a gate is open.
    private void DrawPortal()
    {
        if (_portal is null) return;
        // A locked gate needs one row; otherwise there is one row per destination, with at least
        // one for the empty message.
        int rows = _portal.Locked ? 1 : Math.Max(1, _portal.Destinations.Count);
        // The height is 168 plus 34 per row, capped at UiHeight - 48; five destinations give 338.
        float h = Math.Min(UiHeight - 48f, 168f + rows * 34f);
        // The panel is centred vertically but never starts closer than 16 units to the top.
        float top = Math.Max(16f, (UiHeight - h) * 0.5f);
        var p = new Rect(UiWidth * 0.5f - 280f, top, 560f, h);
        if (_renderer.HasFrame("quest"))
        {
            _renderer.BlitFrame("quest", p.X, p.Y, p.W, p.H, 40f, Vector4.One);
            Hot("panel", p);
        }
        else
            Panel(p, _portal.Name);
        float x = p.X + 40f, w = p.W - 80f;
        _renderer.Text(x, p.Y + PanelHeaderH, _portal.Name, ParchmentInk, 2f);
        if (_portal.Locked)
        {
            _renderer.Text(x, p.Y + 72f, "This waygate is sealed.", ParchmentInk);
            _renderer.Text(x, p.Y + 96f, "Unlock this waygate for", ParchmentDim);
            DrawMoney(x + _renderer.TextWidth("Unlock this waygate for "), p.Y + 96f, _portal.UnlockCost, ParchmentDim);
            // Unlock sends Op 1 with the gate id only; travelling sends Op 2 with the destination
            // id.
            if (Button("portal-unlock", new Rect(p.X + p.W * 0.5f - 210f, p.Y + p.H - 64f, 200f, 32f), "Unlock"))
                Send(PacketType.PortalRequest, new PortalRequest { GateId = _portal.GateId, Op = 1 });
            // Leaving clears _portal, and the return skips the destination list for a sealed gate.
            if (Button("portal-leave", new Rect(p.X + p.W * 0.5f + 10f, p.Y + p.H - 64f, 200f, 32f), "Leave")) _portal = null;
            return;
        }
        _renderer.Text(x, p.Y + 64f, "Where will you travel?", ParchmentInk);
        float y = p.Y + 96f;
        if (_portal.Destinations.Count == 0)
            _renderer.Text(x, y, "You have not unlocked another waygate.", ParchmentDim);
        foreach (var dest in _portal.Destinations)
        {
            if (y > p.Y + p.H - 72f) break;   // the few that fit; never runs off the panel
            // Long names are cut to 28 characters with no ellipsis.
            var name = dest.Name.Length > 28 ? dest.Name[..28] : dest.Name;
            var row = new Rect(x, y, w, 30f);
            // The empty-label button is the clickable row; the name and cost are drawn over it
            // afterwards.
            if (Button("gate-" + dest.Id, row, ""))
                Send(PacketType.PortalRequest, new PortalRequest { GateId = _portal.GateId, DestId = dest.Id, Op = 2 });
            _renderer.Text(row.X + 12f, row.Y + 8f, name, ParchmentInk);
            DrawMoney(row.X + row.W - MoneyWidth(dest.Cost) - 12f, row.Y + 8f, dest.Cost, ParchmentInk);
            y += 34f;
        }
        // This "portal-leave" id is also used by the sealed-gate layout, but only one of the two
        // is drawn in a frame because that branch returns.
        if (Button("portal-leave", new Rect(p.X + p.W * 0.5f - 100f, p.Y + p.H - 56f, 200f, 32f), "Leave")) _portal = null;
    }
}
