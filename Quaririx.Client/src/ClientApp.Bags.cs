/*
 * Draws the client's in-game windows each frame: an inspect popup, the target frame, the ten-slot
 * action bar, the character sheet, the bags panel, a panel per opened worn bag, the trade window
 * and the trade invite. Each draw method reads client state such as _localPlayer, _actors, _trade
 * and _content, paints through _renderer and registers named regions with Hot. Clicks are handled
 * in the same pass, either from Button's return value or by comparing _clicked with a region name,
 * and they answer by calling Send or changing local fields. Several fields carry state between
 * frames and methods: _armed holds a skill waiting to be placed on the bar, _dragLoc marks the
 * slot a drag started from, _openBags lists the worn-bag panels that are open, and _paper is the
 * paperdoll rect that DrawCharacter sets and PaperRect returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using LiteNetLib;
using LiteNetLib.Utils;
using NAudio.Wave;
using Silk.NET.Input;
using Silk.NET.OpenGL;
using Silk.NET.Windowing;
using SharpGLTF.Schema2;
using Quaririx.Shared;

using ContentDb = Quaririx.Shared.ContentDb;

using Key = Silk.NET.Input.Key;
using MouseButton = Silk.NET.Input.MouseButton;
using Vector2 = System.Numerics.Vector2;
using Vector3 = System.Numerics.Vector3;
using Vector4 = System.Numerics.Vector4;

namespace Quaririx.Client;

internal sealed partial class ClientApp
{
    private void DrawInspect()
    {
        // An empty _inspectName means no popup is open, and the Close button below empties it
        // again.
        if (_inspectName.Length == 0) return;
        var w = 300f;
        var h = 150f;
        // The popup is centred across the screen and sits about a third of the way down; at
        // UiWidth 1280 this gives x = (1280 - 300) * 0.5 = 490.
        var x = (UiWidth - w) * 0.5f;
        var y = UiHeight * 0.34f;

        // A full-screen scrim blocks clicks to the world beneath.
        _renderer.Fill(0, 0, UiWidth, UiHeight, new Vector4(0f, 0f, 0f, 0.4f));
        Hot("inspect-block", new Rect(0, 0, UiWidth, UiHeight));

        _renderer.Fill(x, y, w, h, new Vector4(0.05f, 0.045f, 0.06f, 0.96f));
        Frame(new Rect(x, y, w, h), Gold, 2);
        _renderer.Fill(x, y, w, 26, new Vector4(0.16f, 0.12f, 0.07f, 1f));
        _renderer.Text(x + 10, y + 5, "Character", Gold, 2);
        // Fit is given the inner width w - 36 = 264, which keeps the name within the 18 px margins
        // on each side.
        _renderer.Text(x + 18, y + 44, Fit(_inspectName, w - 36, 2), Ink, 2);
        _renderer.Text(x + 18, y + 70, $"Level {_inspectLevel}  {ClassName(_inspectClass)}", Dim);
        if (_inspectGuild.Length > 0)
            _renderer.Text(x + 18, y + 88, "Guild: " + Fit(_inspectGuild, w - 36), new Vector4(0.50f, 0.85f, 0.50f, 1f));

        // A click clears _inspectName, so the popup is gone from the next frame on, and it also
        // sets _focus back to -1.
        if (Button("inspect-close", new Rect(x + w - 120, y + h - 44, 104, 30), "Close"))
        {
            _inspectName = "";
            _focus = -1;
        }
    }

    // A guild member can be bossed about only by someone with a higher rank, and never yourself.
    private bool CanActOn(GuildMemberDto member)
    {
        // There is nothing to act on without a local player, and a member whose name matches
        // yours, in any letter case, is refused.
        if (_localPlayer is null || member.Name.Equals(_localPlayer.Name, StringComparison.OrdinalIgnoreCase)) return false;
        if (member.Rank <= 1) return false;                // the master can't be acted on
        // A smaller rank number means a higher rank, so with MyRank 2 you can act on a rank-3
        // member but not on another rank 2. Without a guild the answer is false.
        return _guild is not null && _guild.MyRank < member.Rank;
    }

    private void DrawTargetFrame()
    {
        // A TargetId of 0 means nothing is targeted, and an id missing from _actors draws no frame
        // at all.
        if (_localPlayer is null || _localPlayer.TargetId == 0) return;
        if (!_actors.TryGetValue(_localPlayer.TargetId, out var a)) return;

        var box = new Rect(UiWidth * 0.5f - 150f, 26f, 300f, 64f);
        Hot("hud", box);
        // Only player actors get an extra "unit:" region tagged with their id, laid over the same
        // box.
        if (a.Kind == 1) Hot("unit:" + a.Id, box);

        // 1 player, 2 npc, 3 monster
        (float R, float G, float B) border;
        // Players and NPCs get a fixed red border. Only monsters are coloured by threat tier,
        // which Threat.Of works out from the player's level and the monster's level.
        if (a.Kind != 3)
        {
            border = (0.75f, 0.28f, 0.22f);
        }
        else
        {
            var tier = Threat.Of(_localPlayer.Level, a.Level);
            border = Threat.Rgb(tier);
        }
        _renderer.Fill(box.X, box.Y, box.W, box.H, new Vector4(0.08f, 0.04f, 0.04f, 0.82f));
        Frame(box, new Vector4(border.R, border.G, border.B, 1f), 2);

        // Any Kind other than 1 or 2 is labelled "Hostile".
        var kind = a.Kind == 2 ? "NPC" : a.Kind == 1 ? "Player" : "Hostile";
        // The level is shown in the frame's own line only for monsters.
        var name = a.Kind == 3 ? $"{a.Name}  {a.Level}  {kind}" : $"{a.Name}  {kind}";
        _renderer.Text(box.X + 10, box.Y + 8, Fit(name, 280, 2), Ink, 2);

        // Hovering the frame shows full detail.
        if (box.Contains(UiMouse.X, UiMouse.Y))
        {
            TipLines.Add(_tip, (a.Name, Ink));
            if (a.Kind == 3)
                TipLines.Add(_tip, ($"Level {a.Level}  Hostile", Dim));
            else
                TipLines.Add(_tip, ($"Level {a.Level}  {ClassName(a.Template)}", Dim));
            // The guild tag is added only for players who belong to a guild.
            if (a.Kind == 1 && a.Guild.Length > 0) TipLines.Add(_tip, ($"<{a.Guild}>", new Vector4(0.52f, 0.86f, 0.52f, 1f)));
        }

        // The health bar is 280 px wide and Bar is given a.HpPct as its fill amount.
        Bar(box.X + 10, box.Y + 36, 280, 14, a.HpPct, new Vector4(0.75f, 0.18f, 0.16f, 1f));

        // While auto-attack is on, a badge is centred under the frame. Its box is the label's
        // width plus 12 px, which leaves 6 px of padding on each side.
        if (_localPlayer.Attacking)
        {
            const string Label = "Auto-attack";
            var labelW = _renderer.TextWidth(Label);
            var labelX = box.X + (box.W - labelW) * 0.5f;
            _renderer.Fill(labelX - 6, box.Y + box.H + 4, labelW + 12, 16, new Vector4(0.18f, 0.12f, 0.03f, 0.85f));
            Frame(new Rect(labelX - 6, box.Y + box.H + 4, labelW + 12, 16),
                new Vector4(1f, 0.84f, 0.32f, 1f), 2);
            _renderer.Text(labelX, box.Y + box.H + 8, Label, new Vector4(1f, 0.9f, 0.5f, 1f));
        }
    }

    private void DrawActionBar()
    {
        // 10 * 56 - 4 = 556 px: ten 52 px slots with a 4 px gap between them, and no gap after the
        // last one.
        const float BarW = 10 * 56f - 4; // ten slots, 56 apart
        var barX = (UiWidth - BarW) * 0.5f;
        var barY = UiHeight - 78f;
        for (var i = 0; i < 10; i++)
        {
            var r = new Rect(barX + i * 56f, barY, 52, 52);
            // A missing player, or an ActionBar shorter than the slot index, leaves that slot
            // empty ("").
            var entry = _localPlayer is not null && i < _localPlayer.ActionBar.Count ? _localPlayer.ActionBar[i] : "";
            var isItem = BarEntryIsItem(entry);
            Hot("bar:" + i, r);
            var hovered = r.Contains(UiMouse.X, UiMouse.Y);
            var dragging = IsDragSource("bar:" + i);   // the icon is following the cursor instead
            _renderer.Fill(r.X, r.Y, r.W, r.H,
                hovered ? ButtonHot : new Vector4(0.08f, 0.07f, 0.09f, 0.92f));
            // The border turns gold when a skill is armed and the cursor is over this slot,
            // marking where the skill would go.
            Frame(r, _armed.Length > 0 && hovered ? Gold : new Vector4(0.45f, 0.36f, 0.18f, 1f), 2);

            if (entry.Length > 0 && !dragging) _renderer.BlitIcon(BarIcon(entry), r.X + 6, r.Y + 8, 40, 40);

            // An item with none left in the bags reads as spent.
            if (isItem && !dragging)
            {
                // The slice drops the five-character "item:" prefix, so "item:x" looks up the bag
                // count of "x".
                var count = BagCount(entry["item:".Length..]);
                // A count of zero darkens the icon. The number is then right-aligned at about 8 px
                // per digit and drawn red; a count of 12, for example, starts at r.X + 52 - 16 - 4
                // = r.X + 32.
                if (count == 0) _renderer.Fill(r.X + 6, r.Y + 8, 40, 40, new Vector4(0.02f, 0.02f, 0.04f, 0.55f));
                // The count sits in the top-right corner; the slot number keeps the top-left.
                _renderer.Text(r.X + 52 - (count.ToString().Length * 8) - 4, r.Y + 3, count.ToString(), count > 0 ? Ink : new Vector4(0.9f, 0.32f, 0.26f, 1f));
            }

            // An item in the bar shows its shared potion or food cooldown, not its own slot's.
            var cdKey = isItem ? BarEntryCooldownKey(entry) : entry;
            // _cd maps a key to (seconds left, total seconds). The overlay is drawn only when both
            // are above 0.05, which also keeps the division below away from a near-zero total.
            if (!dragging && cdKey.Length > 0 && _cd.TryGetValue(cdKey, out (float left, float total) cdFrac) && cdFrac.left > 0.05f && cdFrac.total > 0.05f)
            {
                // The dark overlay shrinks from the bottom up as the cooldown runs: with 3 s left
                // of 12 it is 0.25 * 40 = 10 px tall.
                var fill = Math.Clamp(cdFrac.left / cdFrac.total, 0f, 1f) * 40f;
                _renderer.Fill(r.X + 6, r.Y + 8, 40, fill, new Vector4(0.02f, 0.02f, 0.04f, 0.72f));
                // From 10 s up the remaining time is rounded up to whole seconds (12.3 shows
                // "13"); below 10 s it shows one decimal (4.26 shows "4.3").
                var number = cdFrac.left >= 10f ? MathF.Ceiling(cdFrac.left).ToString("0") : cdFrac.left.ToString("0.0");
                // The number is centred on r.X + 26, the middle of the 52 px slot, counting about
                // 8 px per character.
                _renderer.Text(r.X + 26 - number.Length * 8 * 0.5f, r.Y + 20, number, Ink);
            }
            // The labels run 1 to 9 and then 0 for the tenth slot.
            _renderer.Text(r.X + 4, r.Y + 2, i == 9 ? "0" : (i + 1).ToString(), Dim);

            // Hovering an entry shows its tooltip.
            if (entry.Length > 0 && hovered && !dragging) TipBar(entry);

            if (_clicked == "bar:" + i)
            {
                // Placing an armed skill sends the request and also writes the skill into the
                // local ActionBar at once, if the index is in range. Then _armed is cleared so the
                // next click does not place it again.
                if (_armed.Length > 0)
                {
                    Send(PacketType.SetActionBar,
                        new ActionBarRequest { Slot = i, SkillId = _armed });
                    if (i < _localPlayer.ActionBar.Count) _localPlayer.ActionBar[i] = _armed;
                    _armed = "";
                }
                else if (isItem)
                {
                    // An assigned bag item is used from the bar directly.
                    CastBar(i);
                }
            }
        }
    }

    /// <summary>
    /// The prefix test is ordinal and so case-sensitive: "Item:" does not count as an item.
    /// </summary>
    private static bool BarEntryIsItem(string entry) => entry.StartsWith("item:", StringComparison.Ordinal);

    /// <summary>
    /// True only for item entries whose id is found in _content.Items and whose definition is
    /// marked as a potion.
    /// </summary>
    private bool BarEntryIsPotion(string entry) =>
        BarEntryIsItem(entry) && _content.Items.TryGetValue(entry["item:".Length..], out var it) && it.IsPotion;
    
    /// <summary>
    /// Gives the name of the shared cooldown group for an item entry. Potion is tested before food,
    /// so an item marked as both uses "potion". Skills, unknown items and items that are neither
    /// return "", which turns off the bar's cooldown overlay for them.
    /// </summary>
    private string BarEntryCooldownKey(string entry)
    {
        if (!BarEntryIsItem(entry))
            return "";
        if (!_content.Items.TryGetValue(entry["item:".Length..], out var it))
            return "";
        if (it.IsPotion)
            return "potion";
        if (it.IsFood)
            return "food";
        return "";
    }

    /// <summary>
    /// An item entry with an unknown id gets an empty icon name, and skill entries go through
    /// SkillIcon.
    /// </summary>
    private string BarIcon(string entry) =>
        BarEntryIsItem(entry)
            ? (_content.Items.TryGetValue(entry["item:".Length..], out var it) ? it.Icon : "")
            : SkillIcon(entry);

    /// <summary>
    /// Adds up matching stacks in the main bag and in the contents of every equipped item,
    /// comparing ids without regard to letter case. For example, 3 in the bag and 2 in a worn bag
    /// give 5.
    /// </summary>
    private int BagCount(string itemId)
    {
        if (_localPlayer is null) return 0;
        var total = 0;
        foreach (var s in _localPlayer.Bag)
            if (s.Has && s.ItemId.Equals(itemId, StringComparison.OrdinalIgnoreCase)) total += s.Count;
        foreach (var e in _localPlayer.Equipment)                                    // the contents of worn bags
            foreach (var s in e.Item.Contents)
                if (s.Has && s.ItemId.Equals(itemId, StringComparison.OrdinalIgnoreCase)) total += s.Count;
        return total;
    }

    // A skill's icon, or its id when it has none.
    private string SkillIcon(string skillId)
    {
        return _content.Skills.TryGetValue(skillId, out var sk) && sk.Icon.Length > 0 ? sk.Icon : skillId;
    }

    // The tooltip a bar entry's hover shows — an item's own tooltip, or a skill's.
    private void TipBar(string entry)
    {
        // An entry without the "item:" prefix is taken to be a skill id.
        if (!BarEntryIsItem(entry))
        {
            TipSkill(entry);
            return;
        }
        TipItem(entry["item:".Length..]);
        // This hint line is added after the item's own tooltip, whatever kind of item it is.
        TipLines.Add(_tip, ("Press the slot key to drink.", Dim));
    }

    private void DrawCharacter()
    {
        if (_localPlayer is null) return;

        // The character sheet: stats down the left, the paperdoll and its equipment slots on the right.
        var width = Math.Min(760f, UiWidth - 32f);
        var height = Math.Min(540f, UiHeight - 110f);
        var r0 = new Rect(16, 72, width, height);
        // PanelRect, keyed by "character", turns the default rect r0 into the rect that is
        // actually drawn and used for every position below.
        var r = PanelRect("character", r0);
        // The "quest" frame art is used when the renderer has it; otherwise a plain Panel with its
        // own title is drawn.
        if (_renderer.HasFrame("quest"))
        {
            _renderer.BlitFrame("quest", r.X, r.Y, r.W, r.H, 40f);
            Hot("panel", r);
            _renderer.Text(r.X + 40, r.Y + PanelHeaderH, "Character", Gold, 2f);
        }
        else
        {
            Panel(r, "Character");
        }
        PanelDragHandle("character", r, ParchmentTitleRect(r));

        // The doll sits centred in the panel's height, clamped clear of the header and the bottom edge.
        var ghost = 56f;     // slot size
        var dollSize = 348f;
        var dollMax = r.Y + r.H - 48f - dollSize;
        var dollMin = r.Y + 64f;
        var dollTop = r.Y + (r.H - dollSize) * 0.5f;
        // Math.Clamp throws when its min is above its max, so the upper bound is raised to at
        // least dollMin. With r.H = 400, dollMax would be r.Y + 4 and dollMin r.Y + 64, and
        // dollTop settles at r.Y + 64.
        dollTop = Math.Clamp(dollTop, dollMin, Math.Max(dollMin, dollMax));
        // cx leaves room on the right for the 180 px paperdoll and two slot widths: the jewellery
        // column and a margin.
        var cx = r.X + r.W - 180f - ghost - ghost;
        // The paper starts one slot height plus 8 px below dollTop, which leaves space for the
        // helmet slot above it. PaperRect returns this rect, so it reflects the most recent
        // DrawCharacter call.
        _paper = new Rect(cx, dollTop + ghost + 8f, 180, 220);
        _renderer.Fill(_paper.X, _paper.Y, _paper.W, _paper.H, new Vector4(0.12f, 0.08f, 0.04f, 0.82f));
        // The paperdoll is drawn before the frame, so the frame's border sits on top of it.
        DrawPaperdoll();
        Frame(_paper, new Vector4(0.45f, 0.28f, 0.12f, 1f));

        // The sheet runs down the panel's left and stops short of the left slot column.
        var textY = r.Y + PanelHeaderH + 8f + 28f;
        var textX = r.X + 40;
        // The text column stops 16 px short of the left slot column, but is never narrower than
        // 160 px.
        var textW = Math.Max(160f, _paper.X - ghost - 16 - textX);
        _renderer.Text(textX, textY, _localPlayer.Name, ParchmentInk, 2f);
        textY += 22f;
        _renderer.Text(textX, textY, $"Level {_localPlayer.Level} {ClassName(_localPlayer.ClassId)}", Gold);
        textY += 20f;
        // The spend hint is shown in gold while there are unspent points.
        var pts = _localPlayer.Points > 0
            ? $"{_localPlayer.Points} points to spend. Your class also raises stats on its own."
            : "Each level adds class stats, plus 3 points you can spend here.";
        _renderer.Text(textX, textY, Fit(pts, textW), _localPlayer.Points > 0 ? Gold : ParchmentDim);
        textY += 22f;
        // Each StatLine moves textY down through its ref parameter, so the lines stack in call
        // order.
        StatLine(ref textY, textX, "STR", _localPlayer.Str, "melee, weight", textW);
        StatLine(ref textY, textX, "DEX", _localPlayer.Dex, "accuracy, crit", textW);
        StatLine(ref textY, textX, "AGI", _localPlayer.Agi, "speed, evasion", textW);
        StatLine(ref textY, textX, "VIT", _localPlayer.Vit, "health, armor", textW);
        StatLine(ref textY, textX, "INT", _localPlayer.IntStat, "spell, mana", textW);
        StatLine(ref textY, textX, "WIS", _localPlayer.Wis, "heal, resist", textW);
        textY += 10f;
        Line(ref textY, textX, $"HP {(int)_localPlayer.Hp}/{(int)_localPlayer.MaxHp}");
        Line(ref textY, textX, $"MP {(int)_localPlayer.Mana}/{(int)_localPlayer.MaxMana}");
        Line(ref textY, textX, $"Crit {Pct(_localPlayer.Crit)}  Haste {Pct(_localPlayer.Haste)}");
        Line(ref textY, textX, $"Armor {(int)_localPlayer.Armor}  Magic {(int)_localPlayer.MagicArmor}");
        Line(ref textY, textX, $"Hit {Pct(_localPlayer.Accuracy)}  Dodge {Pct(_localPlayer.Evasion)}");
        Line(ref textY, textX, $"Melee {(int)_localPlayer.MeleePower}  Spell {(int)_localPlayer.SpellPower}");
        Line(ref textY, textX, $"Heal {(int)_localPlayer.HealPower}  Regen {_localPlayer.ManaRegen:0.0}");
        Line(ref textY, textX, $"Speed {_localPlayer.MoveSpeed:0.0}  Weight {_localPlayer.CarryUsed:0}/{_localPlayer.Carry:0}");
        _renderer.Text(textX, textY, "Gold", ParchmentInk);
        // The money amount starts right after the width of the "Gold " label.
        DrawMoney(textX + _renderer.TextWidth("Gold "), textY, _localPlayer.Copper, ParchmentInk);
        textY += 16f;

        // Helmet above the doll and boots below it, body slots on its left, jewellery on its right.
        var slotX = _paper.X + (_paper.W - ghost) * 0.5f;
        // slotX centres a 56 px slot over the paperdoll, and helmet and boots share it.
        DrawEquip("helmet", "slot-helm", slotX, _paper.Y - ghost - 6f);
        DrawEquip("chest", "slot-chest", _paper.X - ghost - 8f, _paper.Y + 8f);
        DrawEquip("legs", "slot-legs", _paper.X - ghost - 8f, _paper.Y + 78f);
        DrawEquip("boots", "slot-boots", slotX, _paper.Y + _paper.H + 6f);
        DrawEquip("necklace", "slot-neck", _paper.X + _paper.W + 8f, _paper.Y);
        DrawEquip("ring", "slot-ring", _paper.X + _paper.W + 8f, _paper.Y + 66f);
        DrawEquip("mainhand", "slot-main", _paper.X - ghost - 8f, _paper.Y + _paper.H - ghost);
        DrawEquip("offhand", "slot-off", _paper.X + _paper.W + 8f, _paper.Y + _paper.H - ghost);
    }

    private Rect PaperRect() => _paper;

    /// <summary>
    /// Finds the first equipment entry whose slot name matches, ignoring case. With no match or no
    /// player, item stays null. ItemButton gets the region "eq:" + slot and the ghost art name for
    /// the empty look.
    /// </summary>
    private void DrawEquip(string slot, string ghost, float x, float y)
    {
        var r = new Rect(x, y, 56, 56);
        BagSlotDto item = null;
        if (_localPlayer is not null)
            foreach (var e in _localPlayer.Equipment)
                if (e.Slot.Equals(slot, StringComparison.OrdinalIgnoreCase)) { item = e.Item; break; }
        ItemButton("eq:" + slot, r, item, "", false, ghost);
    }

    // The bags panel — the unequipped inventory, top-right, with the money, the carry weight
    // and the bag-equipment slots.
    private void DrawBags()
    {
        if (_localPlayer is null) return;

        // The same page art as the other panels: 24 slots, 6 columns by 4 rows.
        const int Cols = 6;
        // 24 slots at 6 per row make 4 rows.
        const int Inv = 24;
        // The default position is anchored 408 px in from the right edge, and PanelRect can move
        // it.
        var r0 = new Rect(UiWidth - 408, 88, 392, 424);
        var r1 = PanelRect("bags", r0);
        if (_renderer.HasFrame("bag"))
        {
            _renderer.BlitFrame("bag", r1.X, r1.Y, r1.W, r1.H, 36f);
            Hot("panel", r1);
        }
        else
        {
            Panel(r1, "Bags");
        }
        // The bags' free area: a bank item dropped here goes to the first free bag slot.
        Hot("bags", r1);
        PanelDragHandle("bags", r1, ParchmentTitleRect(r1));
        _renderer.Text(r1.X + 36, r1.Y + PanelHeaderH, "Bags", Gold, 2f);
        DrawMoney(r1.X + 36, r1.Y + 52, _localPlayer.Copper, ParchmentDim);
        _renderer.Text(r1.X + 36 + MoneyWidth(_localPlayer.Copper) + 12, r1.Y + 52, $"{_localPlayer.CarryUsed:0}/{_localPlayer.Carry:0} weight", ParchmentDim);
        // The sell hint appears only while a dialog with a non-empty shop is open.
        if (_dialog?.Shop is { Count: > 0 })
            _renderer.Text(r1.X + 36, r1.Y + 68, "Right-click an item to sell", Gold);

        var left = r1.X + 28f;
        var top = r1.Y + 96;
        for (var i = 0; i < Inv; i++)
        {
            // Slot i goes to column i % 6 and row i / 6. Slot 13, for example, is at column 1, row
            // 2, so at left + 56 and top + 112.
            var col = i % Cols;
            var row = i / Cols;
            var r = new Rect(left + col * 56, top + row * 56, 50, 50);
            // Slots beyond the length of the Bag list are drawn with a null item.
            var item = i < _localPlayer.Bag.Count ? _localPlayer.Bag[i] : null;
            ItemButton("bag:" + i, r, item);
            // In this file, Container 0 is the main bag indexed by SlotIndex, 1 is a bag-equipment
            // slot indexed by ContainerIndex, and 2 is a worn bag's contents indexed by both.
            if (_dragLoc is { Container: 0 } && _dragLoc.SlotIndex == i)
                Frame(r, Gold, 3);          // marks the slot a drag started from
        }

        // Inv / Cols = 4 rows, so the bag-slot row starts 224 px below top.
        var slotsTop = top + (Inv / Cols) * 56;

        // The bag-equipment slots, each labelled with its bag's capacity.
        var rowTop = slotsTop + 22;
        _renderer.Text(r1.X + 28f, rowTop - 20, "Bag Slots", Gold);
        for (var i = 0; i < Slots.BagEquip.Length; i++)
        {
            var r = new Rect(left + i * 56, rowTop, 50, 50);
            var wornBag = EquippedBag(i);
            ItemButton("bagslot:" + i, r, wornBag);
            // The capacity number is hidden while that bag is the one being dragged, because its
            // icon is following the cursor.
            if (wornBag is not null && wornBag.Has && !IsDragSource("bagslot:" + i))
                _renderer.Text(r.X + 4, r.Y + 38, BagCapacityOf(wornBag.ItemId).ToString(), Gold);
            if (_dragLoc is { Container: 1 } && _dragLoc.ContainerIndex == i)
                Frame(r, Gold, 3);
        }
    }

    // The bag worn in the given bag-equipment slot, if any.
    private BagSlotDto EquippedBag(int index)
    {
        if (_localPlayer is null) return null;
        // ElementAtOrDefault returns null for an out-of-range index instead of throwing, and ??
        // turns that null into "".
        var slot = Slots.BagEquip.ElementAtOrDefault(index) ?? "";
        foreach (var e in _localPlayer.Equipment)
            if (e.Slot.Equals(slot, StringComparison.OrdinalIgnoreCase) && e.Item.Has) return e.Item;
        return null;
    }

    // Whether a bag is worn in the given bag-equipment slot.
    private bool HasBagAt(int index) => EquippedBag(index) is { Has: true };

    private void ToggleBagPanel(int index)
    {
        // Remove returns false when the index is not in the set, and then it is added, so each
        // call opens or closes that bag's panel.
        if (!_openBags.Remove(index)) _openBags.Add(index);
    }

    private int BagCapacityOf(string itemId) =>
        _content.Items.TryGetValue(itemId, out var item) ? item.BagCapacity : 0;

    private void DrawBagPanels()
    {
        if (_localPlayer is null) return;
        // Panels whose bag is no longer worn are dropped from the set before anything is drawn.
        _openBags.RemoveWhere(i => !HasBagAt(i));
        // The loop runs over a sorted copy, so the close button's ToggleBagPanel can change
        // _openBags mid-loop without breaking the enumeration, and panels are drawn in slot order.
        foreach (var slot in _openBags.OrderBy(x => x).ToList())
        {
            var bag = EquippedBag(slot);
            // Bags with an unknown definition or a capacity of 0 or less are skipped but stay in
            // _openBags.
            if (bag is null || !bag.Has || !_content.Items.TryGetValue(bag.ItemId, out var def) || def.BagCapacity <= 0)
                continue;

            // The default spot is left of the bags panel and moves 30 px lower for each slot
            // index. Its height is 96 plus 56 per row: a capacity of 10 needs 3 rows, giving 264
            // px.
            var r0 = new Rect(UiWidth - 408 - 240, 150 + slot * 30, 236, 96 + RowsForCapacity(def.BagCapacity) * 56);
            var r1 = PanelRect("bagpanel:" + slot, r0);
            if (_renderer.HasFrame("bag"))
            {
                _renderer.BlitFrame("bag", r1.X, r1.Y, r1.W, r1.H, 36f);
            }
            else
            {
                Panel(r1, def.Name);
            }
            PanelDragHandle("bagpanel:" + slot, r1, ParchmentTitleRect(r1));
            _renderer.Text(r1.X + 28f, r1.Y + 26, $"{def.Name} ({def.BagCapacity})", Gold);
            if (Button("bagpanel-close:" + slot, new Rect(r1.X + r1.W - 26, r1.Y + 6, 20, 18), "x"))
                ToggleBagPanel(slot);
            // A region with index -1 covers the panel's whole content area, next to the per-slot
            // regions drawn below.
            Hot("bagcontent:" + slot + ":-1", new Rect(r1.X + 16, r1.Y + 48, r1.W - 32f, r1.H - 56));
            const int BagCols = 4;
            var left = r1.X + 20;
            var top = r1.Y + 52;
            for (var i = 0; i < def.BagCapacity; i++)
            {
                var col = i % BagCols;
                var row = i / BagCols;
                var r = new Rect(left + col * 52, top + row * 52, 46, 46);
                var contained = i < bag.Contents.Count ? bag.Contents[i] : null;
                ItemButton("bagcontent:" + slot + ":" + i, r, contained);
                // A stack count is drawn only for more than one item, and not while that slot is
                // being dragged.
                if (contained is { Has: true, Count: > 1 } && !IsDragSource("bagcontent:" + slot + ":" + i))
                    _renderer.Text(r.X + 4, r.Y + 28f, contained.Count.ToString(), Ink);
                if (_dragLoc is { Container: 2 } && _dragLoc.ContainerIndex == slot && _dragLoc.SlotIndex == i)
                    Frame(r, Gold, 3);
            }
        }
    }

    // Enough rows to hold the whole contents, four to a row.
    private static int RowsForCapacity(int capacity) => (capacity + 3) / 4;

    // The trade window — both sides' offer laid out facing each other, with that side's copper
    // beneath it, and a confirm button.
    private void DrawTrade()
    {
        // There is nothing to draw without both an open trade and a local player.
        if (_trade is null || _localPlayer is null) return;

        var w = 520f;
        var h = 348f;
        var r = PanelRect("trade", new Rect(UiWidth * 0.5f - w * 0.5f, UiHeight * 0.5f - h * 0.5f, w, h));
        if (_renderer.HasFrame("bag")) _renderer.BlitFrame("bag", r.X, r.Y, r.W, r.H, 36f);
        else Panel(r, "Trade");
        PanelDragHandle("trade", r, ParchmentTitleRect(r));

        _renderer.Text(r.X + 28f, r.Y + 26, $"Trade with {_trade.OtherName}", Gold);
        // Closing only sends "cancel"; _trade is not cleared here.
        if (Button("trade-close", new Rect(r.X + r.W - 30, r.Y + 6, 22, 18), "x"))
            Send(PacketType.TradeAction, new TradeRequest { Op = "cancel" });

        // The window is split into two halves: our offer on the left, theirs on the right.
        var half = (r.W) / 2f;
        var left = r.X + 40;
        var right = r.X + half + 24;
        _renderer.Text(left, r.Y + 48, "My Offer", Gold);
        _renderer.Text(right, r.Y + 48, "Their Offer", Gold);

        // The region under our offer grid is named "trade-offer", separate from the per-slot
        // buttons.
        Hot("trade-offer", new Rect(left - 4, r.Y + 48 + 14, (half - 52), 142));

        // Each side has 12 cells in a 4 by 3 grid on a 46 px step. Our empty cells get just a
        // frame rather than an ItemButton, while every one of their cells goes through ItemButton.
        for (var i = 0; i < 12; i++)
        {
            var cr = new Rect(left + (i % 4) * 46, r.Y + 64 + (i / 4) * 46, 42, 42);
            var mine = i < _trade.MyItems.Count ? _trade.MyItems[i] : null;
            if (mine is { Has: true }) ItemButton("trade-mine:" + i, cr, mine);
            else Frame(cr, new Vector4(0.35f, 0.30f, 0.20f, 1f));

            var tr = new Rect(right + (i % 4) * 46, r.Y + 64 + (i / 4) * 46, 42, 42);
            var theirs = i < _trade.TheirItems.Count ? _trade.TheirItems[i] : null;
            ItemButton("trade-theirs:" + i, tr, theirs);
        }

        // Each side's offered copper, then the controls that set ours.
        _renderer.Text(left, r.Y + 212, "My copper:", ParchmentDim);
        DrawMoney(left + 88, r.Y + 212, _trade.MyCopper, Ink);
        _renderer.Text(right, r.Y + 212, "Their copper:", ParchmentDim);
        DrawMoney(right + 88, r.Y + 212, _trade.TheirCopper, Ink);

        // 116 for the field + 2 * 80 for two buttons + 68 for the third + 3 * 6 for the gaps = 362
        // px, which is then centred in the window.
        var goldW = 116f + 80f * 2 + 68f + 6f * 3;
        var goldLeft = r.X + (r.W - goldW) * 0.5f;
        var goldY = r.Y + 240;
        Field("field:216", new Rect(goldLeft, goldY, 116, 24), _tradeCopper, 216);
        // "Set coin" sends only when the typed text parses as an int, and only then is the text
        // cleared.
        if (Button("trade-copper-set", new Rect(goldLeft + 116 + 6, goldY, 80, 24), "Set coin")
            && int.TryParse(_tradeCopper, out var wantedCopper))
        {
            Send(PacketType.TradeAction, new TradeRequest { Op = "copper", Copper = wantedCopper });
            _tradeCopper = "";
        }
        var dragLeft = goldLeft + 116 + 6 + 80 + 6;
        // LocSlot resolves the current drag location to its slot. With no drag in progress,
        // sourceSlot is null and the button below does nothing.
        var sourceSlot = _dragLoc is { } loc ? LocSlot(loc) : null;   // the slot being dragged, if any
        // The dragged slot must hold an item. With 50 copper already offered and a sell value of
        // 12, the request asks for 62.
        if (Button("trade-copper-item", new Rect(dragLeft, goldY, 80, 24), "Stack coin")
            && sourceSlot is { Has: true })
        {
            // Adds the dragged item's sell value onto the copper already offered.
            Send(PacketType.TradeAction, new TradeRequest
                { Op = "copper", Copper = _trade.MyCopper + SellValueFor(sourceSlot.ItemId) });
        }
        // "No coin" asks for 0 copper whatever is currently offered.
        if (Button("trade-copper-clear", new Rect(dragLeft + 80 + 6, goldY, 68, 24), "No coin"))
            Send(PacketType.TradeAction, new TradeRequest { Op = "copper", Copper = 0 });

        // The other side's state, then the confirm button labelled with ours.
        var status = _trade.TheirConfirm ? "They accepted" : "They have not accepted";
        var statusW = _renderer.TextWidth(status);
        _renderer.Text(r.X + (r.W - statusW) * 0.5f, r.Y + 276, status, _trade.TheirConfirm ? Gold : ParchmentDim);

        var btn = new Rect(r.X + half - 90, r.Y + 296, 180, 26);
        // Only the label follows our confirm state; clicking still sends "confirm" either way.
        var label = _trade.MyConfirm ? "Waiting for them..." : "Accept Trade";
        if (Button("trade-confirm", btn, label))
            Send(PacketType.TradeAction, new TradeRequest { Op = "confirm" });
    }

    /// <summary>
    /// Items that are unknown or have no positive sell value count as 1 copper.
    /// </summary>
    private int SellValueFor(string itemId) =>
        _content.Items.TryGetValue(itemId, out var item) && item.SellValue > 0 ? item.SellValue : 1;

    // An incoming invite — accepted into the window it opens, or declined.
    private void DrawTradeInvite()
    {
        // The invite box is drawn only while an invite is pending.
        if (_tradeInvite is null) return;

        var w = 300f;
        var h = 96f;
        var r = PanelRect("trade-invite", new Rect(UiWidth * 0.5f - w * 0.5f, 120, w, h));
        if (_renderer.HasFrame("bag")) _renderer.BlitFrame("bag", r.X, r.Y, r.W, r.H, 36f);
        else Panel(r, "Trade");
        _renderer.Text(r.X + 20, r.Y + 30, $"{_tradeInvite.FromName} wants to trade.", Ink);

        if (Button("trade-accept", new Rect(r.X + 20, r.Y + 54, 120, 26), "Accept"))
        {
            // Either answer clears _tradeInvite right away, so the box is gone on the next frame
            // whatever reply comes back.
            Send(PacketType.TradeAction, new TradeRequest { Op = "accept" });
            _tradeInvite = null;
        }
        if (Button("trade-decline", new Rect(r.X + 152, r.Y + 54, 120, 26), "Decline"))
        {
            Send(PacketType.TradeAction, new TradeRequest { Op = "decline" });
            _tradeInvite = null;
        }
    }
}
