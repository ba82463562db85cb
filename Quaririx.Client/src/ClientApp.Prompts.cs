/*
 * Draws the client's per-frame prompts and item widgets: loot roll cards, the master looter panel,
 * the stack split and trade amount dialogs, the unstuck and destroy confirmations, item slot
 * buttons, the drag sprite and the hover tooltip. Each draw method reads shared client state such
 * as _masterLoot, _splitLoc, _confirmStuck or _pendingTrash and returns at once when its prompt is
 * inactive. Buttons report a click on the frame they are drawn, which either sends a reliable
 * request packet or clears that state. Tooltip builders append lines to the shared _tip list, so
 * DrawTooltip shows only what widgets drawn before it added that frame.
 */
using System.Numerics;
using System.Text.Json;
using LiteNetLib;
using LiteNetLib.Utils;
using Silk.NET.Input;
using Silk.NET.Maths;
using Silk.NET.Windowing;
using Quaririx.Shared;

namespace Quaririx.Client;

sealed partial class ClientApp
{
    /// <summary>
    /// Lays out one loot roll card from fixed offsets below row.Y: name and subtitle at the top,
    /// the timer bar at +60, the vote label at +84 and 30-high buttons at +102, so the row needs
    /// about 132 units of height.
    /// </summary>
    void DrawRollRow(LootRollDto roll, Rect row)
    {
        // An item id not in the local content leaves item null, so every later use checks for null
        // and falls back to the roll's own name and rarity.
        _content.Items.TryGetValue(roll.ItemId, out var item);
        var rc = Rarities.Rgb(roll.Rarity);
        var rarity = new Vector4(rc.r, rc.g, rc.b, 1f);
        var hover = row.Contains(UiMouse.X, UiMouse.Y);
        if (hover) _renderer.Fill(row.X, row.Y, row.W, row.H, new Vector4(0.22f, 0.18f, 0.11f, 0.4f));
        Frame(row, new Vector4(rc.r * 0.7f, rc.g * 0.7f, rc.b * 0.7f, 0.8f));

        var icon = new Rect(row.X + 8f, row.Y + 8f, 44f, 44f);
        // The icon is blitted only when the definition names one and the renderer has it loaded;
        // otherwise a framed placeholder shows the item name clipped to the box.
        if (item is not null && item.Icon.Length > 0 && _renderer.HasIcon(item.Icon))
            _renderer.BlitIcon(item.Icon, icon.X, icon.Y, icon.W, icon.H);
        else
        {
            _renderer.Fill(icon.X, icon.Y, icon.W, icon.H, new Vector4(0.10f, 0.09f, 0.11f, 1f));
            Frame(icon, rarity);
            _renderer.Text(icon.X + 6f, icon.Y + 16f, Fit(roll.ItemName, icon.W - 8f), rarity);
        }

        _renderer.Text(row.X + 60f, row.Y + 8f, Fit(roll.ItemName, row.W - 70f, 2f), rarity, 2f);
        // The subtitle is the roll's rarity when the item is unknown or has no slot; otherwise it
        // is "Slot  Rarity" from the definition.
        var sub = item is null ? roll.Rarity : item.Slot.Length == 0 ? roll.Rarity : $"{item.Slot}  {item.Rarity}";
        _renderer.Text(row.X + 60f, row.Y + 30f, Fit(sub, row.W - 70f), Dim);
        if (item is not null && item.LevelReq > 0)
            _renderer.Text(row.X + 60f, row.Y + 44f, $"Requires level {item.LevelReq}", Dim);

        // Flooring the full duration at 1 keeps the division finite. With RollSeconds 60 and
        // SecondsLeft 15, frac is 0.25, which is not above 0.4, so the bar turns orange; a
        // negative SecondsLeft clamps to an empty bar.
        var full = MathF.Max(1f, LootRules.Active.RollSeconds);
        var frac = Math.Clamp(roll.SecondsLeft / full, 0f, 1f);
        var barColor = frac > 0.4f ? new Vector4(0.40f, 0.70f, 0.40f, 1f) : new Vector4(0.85f, 0.50f, 0.30f, 1f);
        Bar(row.X + 8f, row.Y + 60f, row.W - 16f, 8f, frac, barColor);
        _renderer.Text(row.X + 8f, row.Y + 70f, $"Time Left: {MathF.Ceiling(roll.SecondsLeft):0}s", Dim);
        _renderer.Text(row.X + row.W - 108f, row.Y + 70f, $"{roll.VotedCount}/{roll.EligibleCount} voted", Dim);
        // Only the three known vote strings produce a label, but any non-empty MyVote still counts
        // as answered below and disables the buttons.
        var voted = roll.MyVote == "need" ? "You chose Need" : roll.MyVote == "greed" ? "You chose Greed" : roll.MyVote == "pass" ? "You passed" : "";
        if (voted.Length > 0) _renderer.Text(row.X + 8f, row.Y + 84f, voted, Gold);

        var answered = roll.MyVote.Length > 0;
        var by = row.Y + 102f;
        var gap = 4f;
        // Three buttons with two 4-unit gaps share the row width less 34. With W 334, bw is 100
        // and the buttons start at X+8, X+112 and X+216.
        var bw = (row.W - 34f) / 3f;
        var needR = new Rect(row.X + 8f, by, bw, 30f);
        // Need is live only while the player may need and has not voted. Hovering the disabled
        // button explains the class restriction only when CanNeed is false, not when it is
        // disabled because a vote was cast.
        if (roll.CanNeed && !answered)
        {
            // Ids carry RollId so that several open rolls keep separate button state. Each click
            // sends a reliable LootRoll request with the choice string.
            if (Button($"roll-need:{roll.RollId}", needR, "Need", new Vector4(0.40f, 0.85f, 0.40f, 1f)))
                Send<LootRollRequest>(PacketType.LootRoll, new LootRollRequest { RollId = roll.RollId, Choice = "need" }, reliable: true);
        }
        else
        {
            DrawDisabledButton($"roll-need-disabled:{roll.RollId}", needR, "Need");
            if (!roll.CanNeed && needR.Contains(UiMouse.X, UiMouse.Y))
                TipLines.Add(_tip, ("Your class cannot use this item.", new Vector4(0.9f, 0.35f, 0.3f, 1f)));
        }

        if (!answered)
        {
            if (Button($"roll-greed:{roll.RollId}", new Rect(needR.X + bw + gap, by, bw, 30f), "Greed"))
                Send<LootRollRequest>(PacketType.LootRoll, new LootRollRequest { RollId = roll.RollId, Choice = "greed" }, reliable: true);
            if (Button($"roll-pass:{roll.RollId}", new Rect(needR.X + (bw + gap) * 2f, by, bw, 30f), "Pass"))
                Send<LootRollRequest>(PacketType.LootRoll, new LootRollRequest { RollId = roll.RollId, Choice = "pass" }, reliable: true);
        }
        else
        {
            DrawDisabledButton($"roll-greed:{roll.RollId}", new Rect(needR.X + bw + gap, by, bw, 30f), "Greed");
            DrawDisabledButton($"roll-pass:{roll.RollId}", new Rect(needR.X + (bw + gap) * 2f, by, bw, 30f), "Pass");
        }

        // The item tooltip appears only while the whole card is hovered and the definition is
        // known.
        if (hover && item is not null) TipRollItem(item, roll);
    }

    /// <summary>
    /// Unlike TipItem, the restriction line here uses the server-sent CanNeed together with
    /// LootRules.IsRestricted instead of checking the local class, and the tooltip has no binding,
    /// use or price footer.
    /// </summary>
    void TipRollItem(ItemDef item, LootRollDto roll)
    {
        var rc = Rarities.Rgb(item.Rarity);
        TipLines.Add(_tip, (item.Name, new Vector4(rc.r, rc.g, rc.b, 1f)));
        var sub = item.Slot.Length == 0 ? item.Rarity : $"{item.Slot}  {item.Rarity}";
        if (item.TwoHand) sub += "  two-hand";
        TipLines.Add(_tip, (sub, Dim));
        TipItemStats(item);
        if (!roll.CanNeed && LootRules.IsRestricted(item))
            TipLines.Add(_tip, ("Your class cannot use this item.", new Vector4(0.9f, 0.35f, 0.3f, 1f)));
    }

    /// <summary>
    /// Lists every master-loot item with one button per target, and a click sends a
    /// MasterLootRequest naming the item ref and the target.
    /// </summary>
    void DrawMasterLoot()
    {
        if (_masterLoot is null) return;
        var pw = 400f;
        var ph = 380f;
        // The default spot is left of screen centre; PanelRect takes the same "masterloot" key
        // that PanelDragHandle uses.
        var mr = new Rect(UiWidth * 0.5f - pw - 20f, UiHeight * 0.5f - ph * 0.5f, pw, ph);
        mr = PanelRect("masterloot", mr);
        Panel(mr, "Master Looter");
        PanelDragHandle("masterloot", mr, PanelTitleRect(mr));
        // Returns right after nulling _masterLoot because the rest of the method dereferences it.
        if (Button("ml-close", new Rect(mr.X + mr.W - 30f, mr.Y + 4f, 24f, 20f), "x")) { _masterLoot = null; return; }
        _renderer.Text(mr.X + 16f, mr.Y + 34f, "Assign each item to a member.", Dim);

        var scroll = new Rect(mr.X + 14f, mr.Y + 56f, mr.W - 28f, mr.H - 70f);
        _masterRect = scroll;
        _renderer.Fill(scroll.X, scroll.Y, scroll.W, scroll.H, new Vector4(0.04f, 0.035f, 0.05f, 0.6f));
        Frame(scroll, new Vector4(0.30f, 0.26f, 0.16f, 1f));

        var count = _masterLoot.Items.Count;
        // Each item takes 96 units, a 90-high row plus 6 of spacing, against the visible height
        // less 8 of padding. With the default 310-high area and 5 items, maxScroll is 480 - 302 =
        // 178.
        var maxScroll = (int)MathF.Max(0f, count * 96f - (scroll.H - 8f));
        _masterScroll = Math.Clamp(_masterScroll, 0, maxScroll);
        // _hotClip holds the scroll area only while the clipped list is drawn and is reset to
        // default after PopClip.
        _hotClip = scroll;
        _renderer.PushClip(scroll.X, scroll.Y, scroll.W, scroll.H);
        var y = scroll.Y + 4f - _masterScroll;
        for (var i = 0; i < count; i++)
        {
            var mit = _masterLoot.Items[i];
            var rowR = new Rect(scroll.X + 4f, y, scroll.W - 12f, 90f);
            var rc = Rarities.Rgb(mit.Rarity);
            var rarity = new Vector4(rc.r, rc.g, rc.b, 1f);
            _renderer.Fill(rowR.X, rowR.Y, rowR.W, rowR.H, new Vector4(0.08f, 0.07f, 0.09f, 0.6f));
            Frame(rowR, new Vector4(rc.r * 0.7f, rc.g * 0.7f, rc.b * 0.7f, 0.8f));
            _content.Items.TryGetValue(mit.ItemId, out var itemDef);
            var icon = new Rect(rowR.X + 6f, rowR.Y + 6f, 34f, 34f);
            if (itemDef is not null && itemDef.Icon.Length > 0 && _renderer.HasIcon(itemDef.Icon))
                _renderer.BlitIcon(itemDef.Icon, icon.X, icon.Y, icon.W, icon.H);
            var label = mit.Count > 1 ? $"{mit.ItemName} x{mit.Count}" : mit.ItemName;
            _renderer.Text(rowR.X + 46f, rowR.Y + 8f, Fit(label, rowR.W - 56f), rarity);
            var tx = rowR.X + 6f;
            var ty = rowR.Y + 44f;
            var bw = 96f;
            for (var ti = 0; ti < _masterLoot.Targets.Count; ti++)
            {
                var mt = _masterLoot.Targets[ti];
                // Target buttons flow left to right and wrap onto a new 24-unit line when the next
                // 96-wide button would pass the row's right edge less 6. At the default panel
                // width that is three buttons per line.
                if (tx + bw > rowR.X + rowR.W - 6f) { tx = rowR.X + 6f; ty += 24f; }
                // An asterisk marks a target that cannot use the item, and that button keeps the
                // default ButtonInk instead of green.
                var tLabel = Fit(mt.Name + (mt.CanUse ? "" : "*"), bw - 8f);
                // The id pairs ItemRef with the target index, so each button is distinct across
                // rows.
                if (Button($"ml:{mit.ItemRef}:{ti}", new Rect(tx, ty, bw, 20f), tLabel, mt.CanUse ? new Vector4(0.5f, 0.8f, 0.5f, 1f) : ButtonInk))
                    Send<MasterLootRequest>(PacketType.MasterLoot, new MasterLootRequest { ItemRef = mit.ItemRef, TargetName = mt.Name }, reliable: true);
                tx += bw + 4f;
            }
            y += 96f;
        }
        _renderer.PopClip();
        _hotClip = default;
        if (maxScroll > 0)
        {
            var track = scroll.H - 8f;
            // Thumb height is track times visible over total height, with a minimum of 24. With
            // track 302 and maxScroll 178 it is 302*302/480, about 190, and at _masterScroll 89
            // its top sits 4 + 112*0.5 = 60 below the area's top.
            var tH = MathF.Max(24f, track * track / (track + maxScroll));
            var tY = scroll.Y + 4f + (track - tH) * ((float)_masterScroll / maxScroll);
            _renderer.Fill(scroll.X + scroll.W - 6f, scroll.Y + 4f, 3f, track, new Vector4(0.08f, 0.07f, 0.08f, 1f));
            _renderer.Fill(scroll.X + scroll.W - 6f, tY, 3f, tH, new Vector4(0.62f, 0.50f, 0.24f, 1f));
        }
    }

    // Pick how many of a stack to move.
    void DrawSplitPrompt()
    {
        if (_splitLoc is null) return;
        // The dim overlay and the full-screen "split-block" hot region are registered before any
        // of the dialog's own widgets.
        _renderer.Fill(0f, 0f, UiWidth, UiHeight, new Vector4(0f, 0f, 0f, 0.5f));
        Hot("split-block", new Rect(0f, 0f, UiWidth, UiHeight));
        var mw = 420f;
        var mh = 192f;
        var mr = new Rect(UiWidth * 0.5f - mw * 0.5f, UiHeight * 0.5f - mh * 0.5f, mw, mh);
        ParchmentPanel(mr, "Split Stack");
        _renderer.Text(mr.X + 32f, mr.Y + 56f, Fit(_splitLabel, mr.W - 32f * 2f), ParchmentInk);
        // The shown maximum uses the same floor of 1 as NudgeSplit's clamp, so a _splitMax of zero
        // or less reads as 1.
        _renderer.Text(mr.X + 32f, mr.Y + 74f, $"How many? (1-{Math.Max(1, _splitMax)})", ParchmentDim);
        var fw = 140f;
        var left = mr.X + 32f;
        // 217 is both this field's id and the focus value that NudgeSplit sets.
        Field("field:217", new Rect(left, mr.Y + 96f, fw, 28f), _splitAmount, 217);
        if (Button("split-minus", new Rect(left + fw + 8f, mr.Y + 96f, 34f, 28f), "-"))
            NudgeSplit(-1);
        var plusX = left + fw + 8f + 34f + 6f;
        if (Button("split-plus", new Rect(plusX, mr.Y + 96f, 34f, 28f), "+"))
            NudgeSplit(1);
        if (Button("split-ok", new Rect(left, mr.Y + 138f, 160f, 34f), "Split"))
            SubmitSplit();
        if (Button("split-cancel", new Rect(left + 170f, mr.Y + 138f, 160f, 34f), "Cancel"))
            CloseSplit();
    }

    /// <summary>
    /// Unparseable text counts as 1 before the delta is applied, so "abc" plus 1 gives 2, and "5"
    /// plus 1 with a maximum of 5 clamps back to 5. Focus returns to field 217 after a button
    /// click.
    /// </summary>
    void NudgeSplit(int delta)
    {
        var current = int.TryParse(_splitAmount, out var parsed) ? parsed : 1;
        var amount = Math.Clamp(current + delta, 1, Math.Max(1, _splitMax));
        _splitAmount = amount.ToString();
        _focus = 217;
    }

    /// <summary>
    /// Mirrors the split prompt's layout, using field 218 and the trade offer state.
    /// </summary>
    void DrawTradeOfferPrompt()
    {
        if (_tradeOfferLoc is null) return;
        _renderer.Fill(0f, 0f, UiWidth, UiHeight, new Vector4(0f, 0f, 0f, 0.5f));
        Hot("tradeoffer-block", new Rect(0f, 0f, UiWidth, UiHeight));
        var mw = 420f;
        var mh = 192f;
        var mr = new Rect(UiWidth * 0.5f - mw * 0.5f, UiHeight * 0.5f - mh * 0.5f, mw, mh);
        ParchmentPanel(mr, "Trade Stack");
        _renderer.Text(mr.X + 32f, mr.Y + 56f, Fit(_tradeOfferLabel, mr.W - 32f * 2f), ParchmentInk);
        _renderer.Text(mr.X + 32f, mr.Y + 74f, $"How many to trade? (1-{Math.Max(1, _tradeOfferMax)})", ParchmentDim);
        var fw = 140f;
        var left = mr.X + 32f;
        Field("field:218", new Rect(left, mr.Y + 96f, fw, 28f), _tradeOfferAmount, 218);
        if (Button("tradeoffer-minus", new Rect(left + fw + 8f, mr.Y + 96f, 34f, 28f), "-"))
            NudgeTradeOffer(-1);
        var plusX = left + fw + 8f + 34f + 6f;
        if (Button("tradeoffer-plus", new Rect(plusX, mr.Y + 96f, 34f, 28f), "+"))
            NudgeTradeOffer(1);
        if (Button("tradeoffer-ok", new Rect(left, mr.Y + 138f, 160f, 34f), "Offer"))
            SubmitTradeOffer();
        if (Button("tradeoffer-cancel", new Rect(left + 170f, mr.Y + 138f, 160f, 34f), "Cancel"))
            CloseTradeOffer();
    }

    void DrawStuckConfirm()
    {
        // Yes clears the flag before sending, so the dialog closes on the same click; No only
        // clears it.
        if (!_confirmStuck) return;
        _renderer.Fill(0f, 0f, UiWidth, UiHeight, new Vector4(0f, 0f, 0f, 0.5f));
        Hot("stuck-confirm-block", new Rect(0f, 0f, UiWidth, UiHeight));
        var mw = 520f;
        var mh = 192f;
        var mr = new Rect(UiWidth * 0.5f - mw * 0.5f, UiHeight * 0.5f - mh * 0.5f, mw, mh);
        ParchmentPanel(mr, "Stuck");
        _renderer.Text(mr.X + 24f, mr.Y + 56f, "Are you sure you want to get unstuck?", ParchmentInk);
        _renderer.Text(mr.X + 24f, mr.Y + 78f, "Do not move for 10 seconds. You will be moved to the nearest safe ground.", ParchmentDim);
        var bw = 160f;
        var gap = 20f;
        // Centres both buttons; with a 520 width that leaves (520 - 320 - 20) / 2 = 90 on each
        // side.
        var left = mr.X + (mr.W - bw * 2f - gap) * 0.5f;
        if (Button("stuck-confirm-yes", new Rect(left, mr.Y + 124f, bw, 36f), "Yes"))
        {
            _confirmStuck = false;
            Send<UnstuckRequest>(PacketType.Unstuck, new UnstuckRequest(), reliable: true);
        }
        if (Button("stuck-confirm-no", new Rect(left + bw + gap, mr.Y + 124f, bw, 36f), "No"))
            _confirmStuck = false;
    }

    void DrawConfirmTrash()
    {
        // Shows only while _pendingTrash is a valid bag index, so -1 or an index past the bag's
        // end draws nothing instead of throwing.
        if (_localPlayer is null || _pendingTrash < 0 || _pendingTrash >= _localPlayer.Bag.Count) return;
        _renderer.Fill(0f, 0f, UiWidth, UiHeight, new Vector4(0f, 0f, 0f, 0.5f));
        Hot("trash-block", new Rect(0f, 0f, UiWidth, UiHeight));
        var mw = 520f;
        var mh = 200f;
        var mr = new Rect(UiWidth * 0.5f - mw * 0.5f, UiHeight * 0.5f - mh * 0.5f, mw, mh);
        ParchmentPanel(mr, "Destroy item");
        var s = _localPlayer.Bag[_pendingTrash];
        var name = s.Count > 1 ? $"{ItemName(s.ItemId)} x{s.Count}" : ItemName(s.ItemId);
        _renderer.Text(mr.X + 40f, mr.Y + 60f, "Destroy this item?", ParchmentInk, 2f);
        var rc = ItemRgb(s.ItemId);
        _renderer.Text(mr.X + 40f, mr.Y + 86f, Fit(name, mr.W - 80f), new Vector4(rc.r, rc.g, rc.b, 1f));
        _renderer.Text(mr.X + 40f, mr.Y + 102f, "This cannot be undone.", ParchmentDim);
        var bw = 150f;
        var gap = 20f;
        var left = mr.X + (mr.W - bw * 2f - gap) * 0.5f;
        if (Button("trash-yes", new Rect(left, mr.Y + 132f, bw, 36f), "Yes"))
        {
            // Sends the bag index, then resets it to -1 to close the prompt.
            Send<IndexRequest>(PacketType.Trash, new IndexRequest { Index = _pendingTrash }, reliable: true);
            _pendingTrash = -1;
        }
        if (Button("trash-no", new Rect(left + bw + gap, mr.Y + 132f, bw, 36f), "No"))
            _pendingTrash = -1;
    }

    /// <summary>
    /// The width is the widest line, including any money part, with a minimum of 80 and 12 of
    /// padding. The height is 14 per line plus 10, so 5 lines give 80. The box flips left of the
    /// cursor when it would pass the right edge and moves up when it would pass the bottom.
    /// </summary>
    void DrawTooltip()
    {
        if (_tip.Count == 0) return;
        var w = 80f;
        foreach (var l in _tip)
        {
            var width = _renderer.TextWidth(l.Text);
            if (l.Copper != 0) width += MoneyWidth(l.Copper);
            w = MathF.Max(w, width);
        }
        var x = UiMouse.X + 14f;
        var y = UiMouse.Y + 16f;
        var tw = w + 12f;
        var th = _tip.Count * 14 + 10;
        if (x + tw > UiWidth) x = UiMouse.X - tw - 8f;
        if (y + th > UiHeight) y = UiHeight - th - 4f;
        _renderer.Fill(x, y, tw, th, new Vector4(0.04f, 0.04f, 0.05f, 0.95f));
        Frame(new Rect(x, y, tw, th), Gold);
        var ty = y + 6f;
        foreach (var l in _tip)
        {
            _renderer.Text(x + 6f, ty, l.Text, l.Color);
            if (l.Copper != 0) DrawMoney(x + 6f + _renderer.TextWidth(l.Text), ty, l.Copper, l.Color);
            ty += 14f;
        }
    }

    // Draws a price as gold, silver and copper amounts, each followed by its
    // coin icon. Returns the width it drew, so tooltips can measure it the
    // same way they draw it.
    float DrawMoney(float x, float y, int copper, Vector4 color)
    {
        // A denomination of zero is skipped, but copper is drawn when it is non-zero or when
        // nothing else was, so 0 shows as "0" with the copper coin. Parts after the first are
        // preceded by a 3-unit gap.
        var (g, s, c) = Money.Split(copper);
        var start = x;
        var any = false;
        if (g != 0)
        {
            any = true;
            x = MoneyPart(x, y, g, "coin_gold", color);
        }
        if (s != 0)
        {
            if (any)
            {
                x += 3f;
            }
            any = true;
            x = MoneyPart(x, y, s, "coin_silver", color);
        }
        if (c != 0 || !any)
        {
            if (any)
            {
                x += 3f;
            }
            x = MoneyPart(x, y, c, "coin_copper", color);
        }
        return x - start;
    }

    /// <summary>
    /// Draws the number, leaves 2 units, then draws a 14-square icon raised 3 and advances 16 past
    /// it. With the icon missing it advances only 8, so a part costs its text width plus 18 with an
    /// icon or plus 10 without.
    /// </summary>
    float MoneyPart(float x, float y, int value, string icon, Vector4 color)
    {
        var text = value.ToString();
        _renderer.Text(x, y, text, color);
        x += _renderer.TextWidth(text) + 2f;
        if (_renderer.HasIcon(icon))
        {
            _renderer.BlitIcon(icon, x, y - 3f, 14f, 14f);
            return x + 16f;
        }

        return x + 8f;
    }

    /// <summary>
    /// Adds the text width plus 18 for each non-zero part, or for copper alone when both gold and
    /// silver are zero, and 3 for each gold or silver part beyond the first. Gold and silver alone
    /// give two text widths plus 36 plus 3.
    /// </summary>
    float MoneyWidth(int copper)
    {
        var (g, s, c) = Money.Split(copper);
        var width = 0f;
        var parts = 0;
        if (g != 0)
        {
            width += _renderer.TextWidth(g.ToString()) + 18f;
            parts++;
        }
        if (s != 0)
        {
            width += _renderer.TextWidth(s.ToString()) + 18f;
            parts++;
        }
        if (c != 0 || parts == 0)
        {
            width += _renderer.TextWidth(c.ToString()) + 18f;
        }

        return width + Math.Max(0, parts - 1) * 3f;
    }

    /// <summary>
    /// The background is the "bagslot" frame when requested and loaded; otherwise the ghost image,
    /// drawn only on an empty slot and brightened on hover; otherwise a plain fill. Only the plain
    /// fill gets a 2-wide border, tinted by rarity or by a brown fallback when empty, and a ghosted
    /// slot gets a 1-wide border only when occupied.
    /// </summary>
    void ItemButton(string id, Rect rect, BagSlotDto? item, string empty = "", bool slotFrame = false, string ghost = "")
    {
        Hot(id, rect);
        var hover = rect.Contains(UiMouse.X, UiMouse.Y);
        var hasFrame = slotFrame && _renderer.HasFrame("bagslot");
        var hasGhost = ghost.Length > 0 && _renderer.HasFrame(ghost);
        var occupied = item is not null && item.Has;
        if (hasFrame)
            _renderer.BlitFrame("bagslot", rect.X, rect.Y, rect.W, rect.H, 14f, Vector4.One);
        else if (hasGhost)
        {
            if (!occupied)
                _renderer.BlitImage(ghost, rect.X, rect.Y, rect.W, rect.H, hover ? new Vector4(1.35f, 1.28f, 1.1f, 1f) : Vector4.One);
        }
        else
        {
            _renderer.Fill(rect.X, rect.Y, rect.W, rect.H, hover ? ButtonHot : new Vector4(0.10f, 0.09f, 0.11f, 1f));
        }
        var (r, g, b) = occupied ? ItemRgb(item!.ItemId) : (0.35f, 0.3f, 0.2f);
        if (!hasFrame && !hasGhost) Frame(rect, new Vector4(r, g, b, 1f), 2f);
        else if (hasGhost && occupied) Frame(rect, new Vector4(r, g, b, 1f));
        // While this slot is the drag source its contents and tooltip are not drawn, so the item
        // appears only in the drag sprite.
        if (occupied && IsDragSource(id))
            return;
        if (occupied)
        {
            _content.Items.TryGetValue(item!.ItemId, out var itemDef);
            // The padding tests ghost.Length rather than hasGhost, so a named ghost with no loaded
            // image still pads the icon by 9.
            var pad = hasFrame || ghost.Length > 0 ? 9f : 4f;
            if (itemDef is not null && itemDef.Icon.Length > 0 && _renderer.HasIcon(itemDef.Icon))
            {
                _renderer.BlitIcon(itemDef.Icon, rect.X + pad, rect.Y + pad, rect.W - pad * 2f, rect.H - pad * 2f);
            }
            else
            {
                var name = ItemName(item!.ItemId);
                _renderer.Text(rect.X + 4f, rect.Y + 8f, Fit(name, rect.W - 6f), new Vector4(r, g, b, 1f));
            }
            if (item.Count > 1) _renderer.Text(rect.X + 4f, rect.Y + 26f, item.Count.ToString(), Ink);
            // Passing the stack lets the tooltip add its binding state and count.
            if (hover) TipItem(item.ItemId, item);
        }
        else if (empty.Length > 0)
        {
            _renderer.Text(rect.X + 4f, rect.Y + 16f, empty, Dim);
        }
    }

    /// <summary>
    /// Draws a 40-square sprite whose centre sits 6 units right and below the cursor, with the
    /// icon, or failing that the label, plus a border in the given ink and the count when above 1.
    /// </summary>
    void DrawDragSprite()
    {
        if (!DraggedVisual(out var icon, out var label, out var count, out var ink)) return;
        var drag = new Rect(UiMouse.X - 20f + 6f, UiMouse.Y - 20f + 6f, 40f, 40f);
        _renderer.Fill(drag.X, drag.Y, drag.W, drag.H, new Vector4(0.08f, 0.07f, 0.09f, 0.85f));
        if (icon.Length > 0 && _renderer.HasIcon(icon))
            _renderer.BlitIcon(icon, drag.X + 4f, drag.Y + 4f, drag.W - 8f, drag.H - 8f);
        else if (label.Length > 0)
            _renderer.Text(drag.X + 4f, drag.Y + 12f, Fit(label, drag.W - 6f), ink);
        Frame(drag, ink, 2f);
        if (count > 1) _renderer.Text(drag.X + 4f, drag.Y + 26f, count.ToString(), Ink);
    }

    /// <summary>
    /// An item id not in the content adds nothing. The restriction line checks the local player's
    /// class through LootRules.CanEquip. With includeFooter false, only the name, type, stats,
    /// restriction, offhand note and count remain.
    /// </summary>
    void TipItem(string itemId, BagSlotDto? stack = null, bool includeFooter = true)
    {
        if (!_content.Items.TryGetValue(itemId, out var item)) return;
        var rc = Rarities.Rgb(item.Rarity);
        TipLines.Add(_tip, (item.Name, new Vector4(rc.r, rc.g, rc.b, 1f)));
        var sub = item.Slot.Length == 0 ? item.Rarity : $"{item.Slot}  {item.Rarity}";
        if (item.TwoHand) sub += "  two-hand";
        TipLines.Add(_tip, (sub, Dim));
        TipItemStats(item);
        if (_localPlayer is not null && LootRules.IsRestricted(item) && !LootRules.CanEquip(_localPlayer.ClassId, item))
            TipLines.Add(_tip, ("Your class cannot use this item.", new Vector4(0.9f, 0.35f, 0.3f, 1f)));
        if (item.OffhandWeapon) TipLines.Add(_tip, ("Offhand weapon", Dim));
        if (includeFooter)
        {
            // The first match wins: bound stacks show Soulbound, then bind-on-pickup items, then
            // slotted items or bags in an occupied stack show bind-on-equip.
            if (stack is not null && stack.Bound)
                TipLines.Add(_tip, ("Soulbound", SoulboundInk));
            else if (item.BindOnPickup)
                TipLines.Add(_tip, ("Binds when picked up", Dim));
            else if (stack is not null && stack.Has && (item.Slot.Length > 0 || item.IsBag))
                TipLines.Add(_tip, ("Binds when equipped", Dim));
            // At most one usage hint is added, checked in order: food, mount, pet food, then any
            // other usable item.
            if (item.FoodType.Length > 0) TipLines.Add(_tip, ("Right-click to eat (10s)", Dim));
            else if (item.MountSpeed > 0f) TipLines.Add(_tip, ("Right-click to mount, or to dismount while riding", Dim));
            else if (item.IsPetFood) TipLines.Add(_tip, ("Right-click to feed your summoned pet (5s)", Dim));
            else if (item.IsUsable) TipLines.Add(_tip, ("Right-click to drink", Dim));
            if (item.IsPetFood)
            {
                TipLines.Add(_tip, ($"Heals your pet for {item.PetFoodHeal}", new Vector4(0.40f, 0.85f, 0.50f, 1f)));
                // A cooldown counts as running only above 0.05 seconds; below that the static
                // shared-cooldown note appears instead.
                if (_cd.TryGetValue("pet_food", out var pfc) && pfc.Remaining > 0.05f)
                    TipLines.Add(_tip, ($"Pet food cooldown: {pfc.Remaining:0.0}s", new Vector4(0.9f, 0.5f, 0.35f, 1f)));
                else
                    TipLines.Add(_tip, ("Shares a 60s pet food cooldown", Dim));
            }
            if (item.IsPotion)
            {
                if (_cd.TryGetValue("potion", out var pc) && pc.Remaining > 0.05f)
                    TipLines.Add(_tip, ($"Shared potion cooldown: {pc.Remaining:0.0}s", new Vector4(0.9f, 0.5f, 0.35f, 1f)));
                else
                    TipLines.Add(_tip, ("Shares a 30s potion cooldown", Dim));
            }
            if (item.IsFood)
            {
                if (_cd.TryGetValue("food", out var fc) && fc.Remaining > 0.05f)
                    TipLines.Add(_tip, ($"Shared food cooldown: {fc.Remaining:0.0}s", new Vector4(0.9f, 0.5f, 0.35f, 1f)));
                else
                    TipLines.Add(_tip, ("Shares a 30s food cooldown", Dim));
            }
            if (item.Cost > 0) TipLines.AddMoney(_tip, "Costs ", item.Cost, Dim);
            // A positive SellValue wins. Otherwise an actual stack whose rarity can be sold shows
            // a price of 1 copper.
            if (item.SellValue > 0) TipLines.AddMoney(_tip, "Sells for ", item.SellValue, Dim);
            else if (stack is not null && Rarities.CanVendor(item.Rarity)) TipLines.AddMoney(_tip, "Sells for ", 1, Dim);
        }
        if (stack is not null && stack.Count > 1) TipLines.Add(_tip, ($"Count {stack.Count}", Dim));
    }
}
