/*
 * Fills the tooltip line list `_tip` for items, skills and the actor under the cursor, and draws
 * immediate-mode UI widgets. Each widget adds its hit rectangle to `_hot` through `Hot`, which
 * trims it to `_hotClip` when a clip is set, and reports a click by comparing its id with
 * `_clicked`. Draggable panels keep stored positions in `_panelPos`, clamped on screen, and a drag
 * handle records the grab state when its strip is clicked. The chat window keeps fractional
 * anchors so that a window resize moves it proportionally, and the scrollbar drag turns a cursor
 * height into the chat or log scroll index.
 */
using System;
using System.Numerics;
using LiteNetLib;
using LiteNetLib.Utils;
using Silk.NET.Input;
using Silk.NET.Maths;
using Silk.NET.OpenGL;
using Silk.NET.Windowing;
using Quaririx.Shared;

namespace Quaririx.Client;

internal sealed partial class ClientApp
{
    // ---- world stats tooltip: the item pane ------------------------------------
    private void TipItemStats(ItemDef item)
    {
#pragma warning disable CA1806
        // Each stat line is added only when its value is positive, so an item with no combat stats
        // adds nothing here.
        if (item.WeaponDamage > 0) TipLines.Add(_tip, ($"Damage {item.WeaponDamage}  speed {item.WeaponSpeed:0.0}", Ink));
        if (item.Armor > 0) TipLines.Add(_tip, ($"Armor {item.Armor}", Ink));
        if (item.MagicArmor > 0) TipLines.Add(_tip, ($"Magic armor {item.MagicArmor}", Ink));
        if (item.LevelReq > 0) TipLines.Add(_tip, ($"Requires level {item.LevelReq}", Dim));
        if (item.StrReq > 0) TipLines.Add(_tip, ($"Requires {item.StrReq} STR", Dim));
        // The six core stats go through AddStat, which skips zeros.
        AddStat("STR", item.Stats.Str); AddStat("DEX", item.Stats.Dex); AddStat("AGI", item.Stats.Agi);
        AddStat("VIT", item.Stats.Vit); AddStat("INT", item.Stats.Int); AddStat("WIS", item.Stats.Wis);
        if (item.Crit > 0) TipLines.Add(_tip, ($"+{item.Crit} crit", Ink));
        if (item.Haste > 0) TipLines.Add(_tip, ($"+{item.Haste} haste", Ink));
        if (item.Accuracy > 0) TipLines.Add(_tip, ($"+{item.Accuracy} accuracy", Ink));
        if (item.Penetration > 0) TipLines.Add(_tip, ($"+{item.Penetration} penetration", Ink));
        // A quest item stops here, so none of the heal, food or buff lines below are added for it.
        if (item.QuestItem) { TipLines.Add(_tip, ("Quest item", Gold)); return; }
        else
        {
            if (item.Heal > 0) TipLines.Add(_tip, ($"Restores {item.Heal} health", Ink));
            if (item.ManaRestore > 0) TipLines.Add(_tip, ($"Restores {item.ManaRestore} mana", Ink));
            if (item.FoodType.Length > 0)
            {
                // The category label falls back to "Food" when the item has no food category text.
                TipLines.Add(_tip, (item.FoodCategory.Length > 0 ? item.FoodCategory : "Food", new Vector4(0.85f, 0.70f, 0.40f, 1f)));
                if (item.FoodHeal > 0) TipLines.Add(_tip, ($"Restores {item.FoodHeal} health while eating", Ink));
                if (item.FoodMana > 0) TipLines.Add(_tip, ($"Restores {item.FoodMana} mana while eating", Ink));
                if (item.EatRegenHealth > 0) TipLines.Add(_tip, ($"+{item.EatRegenHealth:0.0}/s health regeneration while eating", Ink));
                if (item.EatRegenMana > 0) TipLines.Add(_tip, ($"+{item.EatRegenMana:0.0}/s mana regeneration while eating", Ink));
                AddFoodStat("Strength", item.BuffStr); AddFoodStat("Wisdom", item.BuffWis);
                AddFoodStat("Dexterity", item.BuffDex); AddFoodStat("Agility", item.BuffAgi);
                AddFoodStat("Armor", item.BuffArmor); AddFoodStat("Critical Strike", item.BuffCrit);
                AddFoodStat("Dodge", item.BuffDodge); AddFoodStat("Healing Power", item.BuffHeal);
                AddFoodStat("Magic Power", item.BuffMagic); AddFoodStat("Maximum Health", item.BuffHealth);
                AddFoodStat("Maximum Mana", item.BuffMana);
                // The duration is divided by 60 and shown with no decimals, so a value of 300
                // reads "5 min".
                if (item.TransformType.Length > 0) TipLines.Add(_tip, ($"Turns you into a {item.TransformType} for {item.TransformDuration / 60f:0} min", new Vector4(0.8f, 0.55f, 0.95f, 1f)));
            }
        }
        // Non-food consumable effects
        if (item.SpeedBuff > 0) TipLines.Add(_tip, ($"+{item.SpeedBuff * 100f:0}% movement speed for {item.SpeedBuffDuration:0}s", Ink));
        // The buff and effect lines from here on are added for any item that is not a quest item,
        // food or not.
        if (item.CurePoison) TipLines.Add(_tip, ("Removes all poison effects", Ink));
        if (item.PirateDuration > 0) TipLines.Add(_tip, ($"Become a pirate for {item.PirateDuration / 60f:0} min", Ink));
        // Stat buffs
        if (item.BuffStr > 0) TipLines.Add(_tip, ($"+{item.BuffStr} strength for {item.StatBuffDuration / 60f:0} min", Ink));
        if (item.BuffWis > 0) TipLines.Add(_tip, ($"+{item.BuffWis} wisdom for {item.StatBuffDuration / 60f:0} min", Ink));
        if (item.ArmorMultiplier > 0) TipLines.Add(_tip, ($"Doubles armor for {item.ArmorMultiplierDuration:0}s", Ink));
        if (item.CritMultiplier > 0) TipLines.Add(_tip, ($"Doubles crit chance for {item.GlassCannonDuration:0}s", Ink));
        if (item.DamageTakenMultiplier > 0) TipLines.Add(_tip, ($"Doubles damage taken for {item.GlassCannonDuration:0}s", Ink));
        if (item.BuffHealth > 0) TipLines.Add(_tip, ($"+{item.BuffHealth} health for {item.HealthBuffDuration / 60f:0} min", Ink));
        if (item.InvisibilityDuration > 0) TipLines.Add(_tip, ($"Invisible for {item.InvisibilityDuration:0}s", Ink));
        // Fractions are scaled to percent, so a reduction of 0.25 reads "-25%".
        if (item.ManaCostReduction > 0) TipLines.Add(_tip, ($"-{item.ManaCostReduction * 100f:0}% spell mana cost for {item.ManaCostReductionDuration / 60f:0} min", Ink));
        if (item.XpBonus > 0) TipLines.Add(_tip, ($"+{item.XpBonus * 100f:0}% experience from kills for {item.XpBonusDuration / 60f:0} min", Ink));
        if (item.HealingReceivedBonus > 0) TipLines.Add(_tip, ($"+{item.HealingReceivedBonus * 100f:0}% healing received for {item.HealingReceivedDuration / 60f:0} min", Ink));
        if (item.MountSpeed > 0) TipLines.Add(_tip, ($"Ride: +{item.MountSpeed * 100f:0}% movement speed", Ink));
#pragma warning restore CA1806
    }
    /// <summary>
    /// Only nonzero values add a line; the sign text is always "+".
    /// </summary>
    private void AddStat(string name, int value)
    {
        if (value != 0) TipLines.Add(_tip, ($"+{value} {name}", Ink));
    }
    private void AddFoodStat(string name, int value)
    {
        // The "30 min" in the text is fixed and is not read from the item.
        if (value != 0) TipLines.Add(_tip, ($"Well fed: +{value} {name} for 30 min", Ink));
    }
    /// <summary>
    /// An unknown skill id adds no lines at all.
    /// </summary>
    private void TipSkill(string skillId)
    {
        if (!_content.Skills.TryGetValue(skillId, out var skill))
        {
            return;
        }
        TipLines.Add(_tip, (skill.Name, Gold));
        TipLines.Add(_tip, (skill.Description, Ink));
        // Cooldown shows one decimal and range shows whole meters.
        TipLines.Add(_tip, ($"Level {skill.LevelReq}   {skill.ManaCost} mana   {skill.Cooldown:0.0}s   {skill.Range:0}m", Dim));
    }
    private void AddActorHoverTip()
    {
        // Skips when there is no local player or when a tooltip has already been filled this
        // frame.
        if (_localPlayer == null || _tip.Count > 0)
        {
            return;
        }
        // A control under the cursor wins over the world, so no actor tip is shown while Hit
        // reports a registered control.
        if (_hot.Count > 0 && Hit(_hot).Length > 0)
        {
            return;
        }
        int id = PickActor(75f);
        // An id of 0 means nothing was picked; an id missing from `_actors` is also ignored.
        if (id == 0 || !_actors.TryGetValue(id, out var actor))
        {
            return;
        }
        // No tip through solid terrain.
        if (!ActorSightClear(actor))
        {
            return;
        }
        TipActor(actor);
    }

    /// <summary>
    /// Marches from the camera eye toward a point 1 unit above the actor's feet, which sit at the
    /// terrain stand height plus the actor's `Air`, and fails on the first sample where the camera
    /// would be blocked.
    /// </summary>
    private bool ActorSightClear(ActorView actor)
    {
        Vector3 eye = _renderer.Eye;
        float floor = WorldGen.Stand(actor.X, actor.Z) + actor.Air;
        Vector3 body = new(actor.X, floor + 1f, actor.Z);
        Vector3 to = body - eye;
        float dist = to.Length();
        // A near-zero distance returns early and avoids dividing by zero below.
        if (dist < 0.001f)
        {
            return true;
        }
        Vector3 dir = to / dist;
        // The step is at least 0.35 and at most dist/40, which caps the samples near 40; at dist
        // 20 the step is 0.5 and samples run from 0.5 to 19.0, 38 in all.
        float step = MathF.Max(0.35f, dist / 40f);
        for (float s = step; s < dist - step; s += step) // don't test the eye/body cells.
        {
            Vector3 p = eye + dir * s;
            if (WorldGen.CameraBlocked(p.X, p.Z, p.Y))
            {
                return false;
            }
        }
        return true;
    }

    private void TipActor(ActorView actor)
    {
        // Kinds not listed here add no lines.
        switch (actor.Kind)
        {
            case ActorKind.Player:
                Vector4 classColor = ClassColor(actor.Template);
                TipLines.Add(_tip, (actor.Name, classColor));
                TipLines.Add(_tip, ($"Level {actor.Level}  {ClassName(actor.Template)}", Dim));
                if (actor.Guild.Length > 0)
                {
                    TipLines.Add(_tip, ($"<{actor.Guild}>", new Vector4(0.52f, 0.86f, 0.52f, 1f)));
                }
                break;
            case ActorKind.Npc:
                TipLines.Add(_tip, (actor.Name, Gold));
                string role = NpcRole(actor.Template);
                if (role.Length > 0)
                {
                    TipLines.Add(_tip, (role, Dim));
                }
                break;
            case ActorKind.Monster:
                (float r, float g, float b) = Threat.Rgb(Threat.Of(_localPlayer?.Level ?? 1, actor.Level));
                TipLines.Add(_tip, (actor.Name, new Vector4(r, g, b, 1f)));
                TipLines.Add(_tip, ($"Level {actor.Level}  Hostile", Dim));
                break;
            case ActorKind.Pet:
                TipLines.Add(_tip, (actor.Name, new Vector4(0.55f, 0.95f, 0.60f, 1f)));
                TipLines.Add(_tip, ($"Level {actor.Level}  Companion", Dim));
                break;
        }
    }

    private Vector4 ClassColor(string classId)
    {
        // A class needs at least three color components to use its own color; otherwise the
        // fallback light blue is used.
        return _content.Classes.TryGetValue(classId, out ClassDef? def) && def.Color.Length >= 3
            ? new Vector4(def.Color[0], def.Color[1], def.Color[2], 1f)
            : new Vector4(0.55f, 0.75f, 1f, 1f);
    }

    /// <summary>
    /// Returns the first role that matches, in this order, so a profession trainer is never
    /// labelled just "Trainer"; an unknown id returns "", which makes TipActor add no role line.
    /// </summary>
    private string NpcRole(string npcId)
    {
        if (!_content.Npcs.TryGetValue(npcId, out NpcDef? npc))
        {
            return "";
        }
        if (npc.ProfessionTrainer.Length > 0)
        {
            return $"{Professions.Name(npc.ProfessionTrainer)} Trainer";
        }
        if (npc.Trainer)
        {
            return "Trainer";
        }
        if (npc.SpiritHealer)
        {
            return "Spirit Healer";
        }
        if (npc.Banker)
        {
            return "Banker";
        }
        if (npc.Auctioneer)
        {
            return "Auctioneer";
        }
        if (npc.PetMaster)
        {
            return "Pet Master";
        }
        if (npc.GuildBanker)
        {
            return "Guild Banker";
        }
        if (npc.GuildRegistrar)
        {
            return "Guild Registrar";
        }
        // With no role flags, a non-empty shop makes the NPC a merchant.
        return npc.Shop.Count > 0 ? "Merchant" : "Citizen";
    }

    // ---- UI widgets -------------------------------------------------------------
    private bool Button(string id, Rect rect, string label)
    {
        // Uses ButtonInk as the label color, which the luma test in the full overload always
        // keeps.
        return Button(id, rect, label, ButtonInk);
    }

    /// <summary>
    /// Registers the same hit area and reports a click the same way as Button; only the drawing is
    /// greyed.
    /// </summary>
    private bool ButtonDisabled(string id, Rect rect, string label)
    {
        Hot(id, rect);
        _renderer.Fill(rect.X, rect.Y, rect.W, rect.H, new Vector4(0.10f, 0.09f, 0.08f, 1f));
        Frame(rect, new Vector4(0.35f, 0.30f, 0.22f, 1f));
        float w = _renderer.TextWidth(label, 1f);
        // The label is centered with at least 6 pixels of left padding; the vertical offset
        // centers an 8-pixel text height at scale 1.
        _renderer.Text(rect.X + Math.Max(6f, (rect.W - w) * 0.5f), rect.Y + (rect.H - 8f) * 0.5f, label, new Vector4(0.45f, 0.42f, 0.38f, 1f), 1f);
        return _clicked == id;
    }

    // Every button draws the `button` frame art when it is loaded; the selected
    // GM item gets a gold tint.
    private bool Button(string id, Rect rect, string label, Vector4 color)
    {
        Hot(id, rect);
        bool hovered = rect.Contains(UiMouse.X, UiMouse.Y);
        // A button counts as selected when its id is "gm-item:" followed by the current `_gmItem`.
        bool selected = id == "gm-item:" + _gmItem;
        if (_renderer.HasFrame("button"))
        {
            // Tint components above 1 brighten the frame art when hovered or selected.
            Vector4 tint = selected ? new Vector4(1.15f, 1.02f, 0.72f, 1f)
                : hovered ? new Vector4(1.16f, 1.16f, 1.16f, 1f) : Vector4.One;
            _renderer.BlitFrame("button", rect.X, rect.Y, rect.W, rect.H, 8f, tint);
        }
        else
        {
            _renderer.Fill(rect.X, rect.Y, rect.W, rect.H, selected ? new Vector4(0.24f, 0.18f, 0.08f, 1f)
                : hovered ? ButtonHot : ButtonBg);
            Frame(rect, Gold);
        }
        // Labels dark on the stone slab; colored labels (gold, class color) stay.
        Vector4 ink = color.X * 0.3f + color.Y * 0.59f + color.Z * 0.11f > 0.82f ? ButtonInk : color;
        // The luma test above swaps bright labels for ButtonInk: white (1,1,1) gives 1.0, above
        // 0.82, so it becomes ButtonInk.
        float w = _renderer.TextWidth(label, 1f);
        float x = rect.X + Math.Max(6f, (rect.W - w) * 0.5f);
        _renderer.Text(x, rect.Y + (rect.H - 8f) * 0.5f, label, ink, 1f);
        return _clicked == id;
    }

    /// <summary>
    /// Only registers and draws; the caller reads `_clicked` itself to toggle the value.
    /// </summary>
    private void Checkbox(string id, Rect rect, bool on)
    {
        Hot(id, rect);
        bool hovered = rect.Contains(UiMouse.X, UiMouse.Y);
        _renderer.Fill(rect.X, rect.Y, rect.W, rect.H, hovered ? new Vector4(0.20f, 0.16f, 0.09f, 1f) : new Vector4(0.10f, 0.08f, 0.06f, 1f));
        Frame(rect, on ? Gold : hovered ? new Vector4(0.7f, 0.58f, 0.30f, 1f) : new Vector4(0.42f, 0.30f, 0.16f, 0.8f), 1f);
        // The gold fill 3 pixels in, overdrawn 4 pixels in, leaves a 1-pixel gold ring around the
        // darker check.
        if (on)
        {
            _renderer.Fill(rect.X + 3f, rect.Y + 3f, rect.W - 6f, rect.H - 6f, Gold);
            _renderer.Fill(rect.X + 4f, rect.Y + 4f, rect.W - 8f, rect.H - 8f, new Vector4(0.55f, 0.40f, 0.15f, 1f));
        }
    }

    private void Field(string id, Rect rect, string text, int focus, float scale = 2f)
    {
        Hot(id, rect);
        // A field shows focus when its focus index equals `_focus`.
        bool focused = _focus == focus;
        _renderer.Fill(rect.X, rect.Y, rect.W, rect.H, new Vector4(0.08f, 0.07f, 0.09f, 1f));
        Frame(rect, focused ? Gold : new Vector4(0.4f, 0.34f, 0.20f, 1f));
        // Centers text of height 8 times scale, keeping at least 4 pixels above it.
        float y = rect.Y + Math.Max(4f, (rect.H - (8f * scale)) * 0.5f);
        // The text is fitted to the width minus 8 pixels of padding on each side.
        _renderer.Text(rect.X + 8f, y, Fit(text, rect.W - 16f, scale), Ink, scale);
    }

    private void Panel(Rect rect, string title)
    {
        // The whole panel registers as "panel", so clicks on its background hit a control and the
        // hover tip is suppressed there.
        Hot("panel", rect);
        _renderer.Fill(rect.X, rect.Y, rect.W, rect.H, PanelBg);
        Frame(rect, Gold);
        _renderer.Fill(rect.X, rect.Y, rect.W, PanelHeaderH, new Vector4(0.16f, 0.12f, 0.07f, 1f));
        _renderer.Text(rect.X + 10f, rect.Y + 6f, title, Gold, 2f);
    }

    private void ParchmentPanel(Rect rect, string title)
    {
        Hot("panel", rect);
        if (_renderer.HasFrame("bag"))
        {
            _renderer.BlitFrame("bag", rect.X, rect.Y, rect.W, rect.H, 36f, Vector4.One);
        }
        else
        {
            _renderer.Fill(rect.X, rect.Y, rect.W, rect.H, PanelBg);
            Frame(rect, Gold);
        }
        // The title is inset to sit inside the parchment frame art.
        _renderer.Text(rect.X + 36f, rect.Y + 24f, title, Gold, 2f);
    }

    /// <summary>
    /// The four strips lie inside the rect with thickness `t`, overlapping at the corners.
    /// </summary>
    private void Frame(Rect rect, Vector4 color, float t = 2f)
    {
        _renderer.Fill(rect.X, rect.Y, rect.W, t, color);
        _renderer.Fill(rect.X, rect.Y + rect.H - t, rect.W, t, color);
        _renderer.Fill(rect.X, rect.Y, t, rect.H, color);
        _renderer.Fill(rect.X + rect.W - t, rect.Y, t, rect.H, color);
    }

    private void Bar(float x, float y, float w, float h, float pct, Vector4 color)
    {
        _renderer.Fill(x, y, w, h, new Vector4(0.08f, 0.08f, 0.08f, 1f));
        // The fraction is clamped, so 1.5 fills the whole bar and a negative value fills none; 0.5
        // of width 100 fills 50.
        _renderer.Fill(x, y, w * Math.Clamp(pct, 0f, 1f), h, color);
    }

    // While a clip region is set, a control only registers inside it.
    private void Hot(string id, Rect rect)
    {
        // A zero-width or zero-height clip means no clipping.
        if (_hotClip.W > 0f && _hotClip.H > 0f)
        {
            float l = MathF.Max(rect.X, _hotClip.X);
            float t = MathF.Max(rect.Y, _hotClip.Y);
            float r = MathF.Min(rect.X + rect.W, _hotClip.X + _hotClip.W);
            float b = MathF.Min(rect.Y + rect.H, _hotClip.Y + _hotClip.H);
            // A rect wholly outside the clip is not registered at all.
            if (r <= l || b <= t)
            {
                return;
            }
            // For example, rect (0,0,100,50) with clip (20,10,200,200) registers as (20,10,80,40).
            rect = new Rect(l, t, r - l, b - t);
        }
        _hot.Add((id, rect));
    }

    private static Rect PanelTitleRect(Rect rect)
    {
        return new Rect(rect.X, rect.Y, rect.W, PanelHeaderH);
    }

    private static Rect ParchmentTitleRect(Rect rect)
    {
        // The strip is inset 28 pixels on each side and is 32 pixels tall.
        return new Rect(rect.X + 28f, rect.Y + 16f, rect.W - 2f * 28f, 32f);
    }

    private bool PanelMoved(string id)
    {
        // Turning dragging off sends every panel back to its fallback position without erasing
        // stored positions.
        return _draggablePanels && _panelPos.ContainsKey(id);
    }

    // Draggable panels: while unmoved each panel keeps its fixed position; once
    // moved it sits at its stored position, clamped on-screen.
    private Rect PanelRect(string id, Rect fallback)
    {
        if (!PanelMoved(id))
        {
            return fallback;
        }
        Vector2 p = _panelPos[id];
        // Position is clamped so at least 80 by 40 pixels stay on screen; at width 1280 the x is
        // at most 1200. Size always comes from the fallback.
        return new Rect(Math.Clamp(p.X, 0f, Math.Max(0f, UiWidth - 80f)), Math.Clamp(p.Y, 0f, Math.Max(0f, UiHeight - 40f)), fallback.W, fallback.H);
    }

    private void PanelDragHandle(string id, Rect rect, Rect strip)
    {
        if (!_draggablePanels)
        {
            return;
        }
        // The drag strip is registered after the panel itself, with its own id per panel.
        Hot("paneldrag:" + id, strip);
        if (_clicked == "paneldrag:" + id)
        {
            _dragPanel = id;
            _panelGrab = UiMouse;
            _panelGrabX = rect.X;
            _panelGrabY = rect.Y;
            // Clearing `_clicked` stops any other control that shares this click from reacting to
            // it.
            _clicked = "";
        }
    }

    /// <summary>
    /// Draws one stat row and advances `y` by 20 for the next row.
    /// </summary>
    private void StatLine(ref float y, float x, string name, int value, string hint, float width = 280f)
    {
        // Ink directly on the paper.
        _renderer.Text(x, y, $"{name} {value}", ParchmentInk, 1f);
        // Stat increases while points are available.
        if (_localPlayer is { Points: > 0 } && Button("stat:" + name, new Rect(x + 72f, y - 2f, 22f, 16f), "+"))
        {
            // The stat name is lowercased for the request, so "STR" is sent as "str".
            Send(PacketType.RequestSkill, new SkillRequest { SkillId = name.ToLowerInvariant() }, true);
        }
        // The hint is fitted to the width left after the 104-pixel offset, but never to less than
        // 40 pixels.
        _renderer.Text(x + 104f, y, Fit(hint, Math.Max(40f, width - 104f), 1f), ParchmentDim, 1f);
        y += 20f;
    }

    private void Line(ref float y, float x, string text)
    {
        _renderer.Text(x, y, text, ParchmentInk, 1f);
        y += 16f;
    }

    // The chat window keeps its size and the screen position it was given; only a
    // window resize changes where it sits.
    private void PlaceChat()
    {
        // Guard: a minimized window reports a degenerate viewport. Keep the last
        // good placement until the window is back.
        if (UiWidth < 200f || UiHeight < 150f)
        {
            return;
        }
        // Size is clamped to at least 220 by 110, and otherwise to the screen less margins.
        _chatW = Math.Clamp(_chatW, 220f, Math.Max(220f, UiWidth - 16f));
        _chatH = Math.Clamp(_chatH, 110f, Math.Max(110f, UiHeight - 80f));
        if (!_chatCustom)
        {
            _chatX = 12f;
            // The default place is bottom-left, 12 pixels from the side and 92 above the bottom
            // edge.
            _chatY = UiHeight - _chatH - 92f;
        }
        else if (_chatRefW > 1f && (MathF.Abs(UiWidth - _chatRefW) > 1f || MathF.Abs(UiHeight - _chatRefH) > 1f))
        {
            // Proportional mapping across the resize, only from a real previous
            // layout; the first placement just clamps the current rect.
            _chatX = 8f + _chatAx * Math.Max(0f, UiWidth - _chatW - 16f);
            // For example, at width 1280 with chat width 400 and anchor 0.5, a resize to 1920
            // gives x = 8 + 0.5 * (1920 - 400 - 16) = 760.
            _chatY = 28f + _chatAy * Math.Max(0f, UiHeight - _chatH - 36f);
        }
        // The final clamp runs for default, custom and remapped placements alike, keeping an
        // 8-pixel margin at the sides and the top at least 28 pixels down.
        _chatX = Math.Clamp(_chatX, 8f, Math.Max(8f, UiWidth - _chatW - 8f));
        _chatY = Math.Clamp(_chatY, 28f, Math.Max(28f, UiHeight - _chatH - 8f));
        // The spans mirror the remapping formula, floored at 1 so the division never reaches zero.
        float spanX = Math.Max(1f, UiWidth - _chatW - 16f);
        float spanY = Math.Max(1f, UiHeight - _chatH - 36f);
        // Anchors store position as a 0..1 fraction of the free space; x 440 at width 1280 with
        // chat width 400 gives 432 / 864 = 0.5.
        _chatAx = Math.Clamp((_chatX - 8f) / spanX, 0f, 1f);
        _chatAy = Math.Clamp((_chatY - 28f) / spanY, 0f, 1f);
        // The reference size lets the next call tell whether the window has been resized.
        _chatRefW = UiWidth;
        _chatRefH = UiHeight;
    }

    // Scrollbar drag: the thumb's center follows the cursor along the track; the
    // scroll index is the thumb's distance travelled, mapped like the wheel's.
    private void ApplyChatScroll(float mouseY)
    {
        // Travel is the track length the thumb can move, at least 1 to avoid dividing by zero.
        float travel = Math.Max(1f, _chatTrack.H - _chatThumb);
        float frac = Math.Clamp((mouseY - _chatTrack.Y - _chatThumb * 0.5f) / travel, 0f, 1f);
        // The fraction is inverted, so the thumb at the top of the track gives the largest scroll
        // index and at the bottom gives 0; with a 200-pixel track and a 40-pixel thumb, the cursor
        // 20 pixels down yields frac 0.
        int scroll = (int)Math.Round((1f - frac) * Math.Max(0, _chatMaxScroll));
        // The same drag drives the log scroll when the log is shown, and the chat scroll
        // otherwise.
        if (_showLog)
        {
            _logScroll = scroll;
        }
        else
        {
            _chatScroll = scroll;
        }
    }
}
