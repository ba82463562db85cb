/*
 * Draws the in-game HUD layer each frame: recipe and buff tooltips, the ghost and mounting bars,
 * the quest-complete banner, world nameplates and floating text, the interact prompt, the player
 * frame, the location title, the party frame or window, and the guild window. Tooltip lines are
 * appended to the shared `_tip` buffer. World positions go through `_renderer.Project` and are
 * then divided by `UiScale` so they land in the same UI coordinates as the fixed panels.
 * `DrawPlayerFrame` writes `_partyTop` and `DrawPartyFrame` reads it, so drawing the player frame
 * first keeps the party frame just under the current buff row. Button clicks change local UI state
 * or call `Send` with party and resurrect requests.
 */
using System;
using System.Numerics;
using Quaririx.Shared;

namespace Quaririx.Client;

internal sealed partial class ClientApp
{
    /// <summary>
    /// Maps a recipe's color name to an RGBA tint. Any name other than "orange", "yellow" or
    /// "green", null included, falls through to neutral gray.
    /// </summary>
    private static Vector4 RecipeColor(string color)
    {
        switch (color)
        {
            case "orange":
                return new Vector4(1f, 0.55f, 0.15f, 1f);
            case "yellow":
                return new Vector4(1f, 0.9f, 0.3f, 1f);
            case "green":
                return new Vector4(0.35f, 0.9f, 0.35f, 1f);
            default:
                return new Vector4(0.6f, 0.6f, 0.62f, 1f);
        }
    }

    /// <summary>
    /// Builds the recipe tooltip top to bottom: the name, then profession and skill, then each
    /// material, then crafted-item stats and tool/station lines. It ends with either the learn
    /// section or the craft status. The name takes its rarity color only once the recipe is
    /// learned; until then it is dimmed.
    /// </summary>
    private void TipRecipe(RecipeLineDto recipe)
    {
        TipLines.Add(_tip, (recipe.Name, recipe.Learned ? RecipeColor(recipe.Color) : ParchmentDim));
        TipLines.Add(_tip, ($"{Professions.Name(recipe.Profession)}  skill {recipe.SkillReq}", Dim));
        foreach (RecipeMaterialDto material in recipe.Materials)
        {
            // A material line turns red whenever Have is below Count, e.g. "Iron Ore  2/3", and
            // uses normal ink at 3/3 or above.
            TipLines.Add(_tip, ($"{material.Name}  {material.Have}/{material.Count}",
                material.Have >= material.Count ? Ink : new Vector4(0.9f, 0.4f, 0.35f, 1f)));
        }
        TipCraftedStats(recipe);
        if (recipe.Tool.Length > 0)
            TipLines.Add(_tip, ("Tool: " + recipe.Tool, Dim));
        if (recipe.Workstation.Length > 0)
            TipLines.Add(_tip, ("Station: " + Workstations.Name(recipe.Workstation), Dim));
        // Unlearned recipes end with the pattern price and a learn hint. The early return drops
        // the craft-status line, which only means something for a learned recipe.
        if (!recipe.Learned)
        {
            TipLines.AddMoney(_tip, "Pattern cost: ", recipe.Cost, recipe.CanLearn ? Gold : Dim);
            TipLines.Add(_tip, (recipe.CanLearn ? "Click Learn to purchase" : "Not yet available", Dim));
            return;
        }
        TipLines.Add(_tip, (recipe.CanCraft ? "Ready to craft" : "Missing requirements", recipe.CanCraft ? Gold : Dim));
    }

    /// <summary>
    /// Shows what the recipe produces, and returns without adding anything when the result id is
    /// empty or missing from `_content.Items`. The extra name line appears only when it adds
    /// information: a different item name (compared ignoring case) or more than one result. For
    /// example, recipe "Iron Bar" making 2 "Iron Bar" shows "Iron Bar x2" in the item's rarity
    /// color.
    /// </summary>
    private void TipCraftedStats(RecipeLineDto recipe)
    {
        if (recipe.ResultItemId.Length == 0 || !_content.Items.TryGetValue(recipe.ResultItemId, out ItemDef item))
            return;
        if (!item.Name.Equals(recipe.Name, StringComparison.OrdinalIgnoreCase) || recipe.ResultCount > 1)
        {
            var (r, g, b) = Rarities.Rgb(item.Rarity);
            TipLines.Add(_tip, (recipe.ResultCount > 1 ? $"{item.Name} x{recipe.ResultCount}" : item.Name, new Vector4(r, g, b, 1f)));
        }
        TipItemStats(item);
    }

    /// <summary>
    /// Shown only while the local player is a ghost. It draws a 440x78 box centred horizontally at
    /// 16% of the UI height. The hint either invites resurrection or gives the corpse distance
    /// rounded to whole yards.
    /// </summary>
    private void DrawGhostBar()
    {
        if (_localPlayer is null || !_localPlayer.Ghost)
            return;
        float w = 440f;
        float h = 78f;
        float x = (UiWidth - w) * 0.5f;
        float y = UiHeight * 0.16f;
        _renderer.Fill(x, y, w, h, new Vector4(0.04f, 0.05f, 0.09f, 0.9f));
        Frame(new Rect(x, y, w, h), new Vector4(0.55f, 0.78f, 1f, 1f), 2f);
        _renderer.Text(x + 16f, y + 10f, "You are a spirit", new Vector4(0.7f, 0.85f, 1f, 1f), 2f);
        string hint = _localPlayer.CanResurrect
            ? "Your body lies here. Resurrect to return to life."
            : $"Return to your corpse to revive. {_localPlayer.CorpseDistance:0} yards away.";
        // `Fit` is given the box width less 16 px padding on each side, i.e. 408 px.
        _renderer.Text(x + 16f, y + 36f, Fit(hint, w - 32f, 1f), Ink, 1f);
        // The Resurrect button exists only while `CanResurrect` is true. Clicking it sends a
        // request to resurrect at the corpse rather than changing local state.
        if (_localPlayer.CanResurrect && Button("resurrect", new Rect(x + w - 156f, y + h - 36f, 140f, 28f), "Resurrect"))
            this.Send(PacketType.ResurrectRequest, new ResurrectRequest { AtCorpse = true }, true);
    }

    /// <summary>
    /// Progress bar for mounting, centred 118 px above the bottom edge. The fill is inset 3 px
    /// inside the 2 px frame, and the label is centred using its measured width.
    /// </summary>
    private void DrawMountBar()
    {
        if (_localPlayer is null || !_localPlayer.Mounting)
            return;
        string label = "Mounting...";
        float w = 320f;
        float h = 22f;
        float x = (UiWidth - w) * 0.5f;
        float y = UiHeight - 118f;
        _renderer.Fill(x, y, w, h, new Vector4(0.05f, 0.05f, 0.06f, 0.9f));
        Frame(new Rect(x, y, w, h), Gold, 2f);
        Bar(x + 3f, y + 3f, w - 6f, h - 6f, _localPlayer.MountProgress, new Vector4(0.55f, 0.75f, 0.95f, 1f));
        float tw = _renderer.TextWidth(label, 1f);
        _renderer.Text(x + (w - tw) * 0.5f, y + 7f, label, Ink, 1f);
    }

    /// <summary>
    /// `_questBanner` counts down. The banner stays hidden at zero or below, or when there is no
    /// quest name.
    /// </summary>
    private void DrawQuestBanner()
    {
        if (_questBanner <= 0f || _questBannerName.Length == 0)
            return;
        // Alpha stays 1 until the timer drops below 1.15 and then fades linearly; e.g. a timer of
        // 0.575 gives alpha 0.5.
        float alpha = Math.Clamp(_questBanner / 1.15f, 0f, 1f);
        float y = UiHeight * 0.3f;
        string title = "QUEST COMPLETE";
        string name = _questBannerName;
        string hint = _questBannerGiver.Length > 0
            ? "Return to " + _questBannerGiver + " to turn it in."
            : "Return to the quest giver to turn it in.";
        float titleW = _renderer.TextWidth(title, 3f);
        float nameW = _renderer.TextWidth(name, 2f);
        float hintW = _renderer.TextWidth(hint, 1f);
        // The banner is as wide as its widest line plus 48 px padding per side, so long quest
        // names widen it instead of being cut.
        float w = MathF.Max(titleW, MathF.Max(nameW, hintW)) + 96f;
        float h = 108f;
        float x = (UiWidth - w) * 0.5f;

        // When the banner overlaps the quest tracker's rectangle, it moves 12 px above the
        // tracker. If that would go above the screen top it moves 12 px below, and if that would
        // overflow the bottom it is pinned to y = 0. A tracker with zero width or height is
        // ignored. Example: tracker Y=100 with h=108 gives above = -20, so the banner tries below.
        Rect tracker = _questTrackerRect;
        if (tracker.W > 0f && tracker.H > 0f && x < tracker.X + tracker.W && x + w > tracker.X && y < tracker.Y + tracker.H && y + h > tracker.Y)
        {
            float above = tracker.Y - h - 12f;
            if (above >= 0f)
            {
                y = above;
            }
            else
            {
                float below = tracker.Y + tracker.H + 12f;
                y = below + h <= UiHeight ? below : 0f;
            }
        }

        // Every colour is multiplied by alpha so the whole banner fades together. The background
        // peaks at 0.88 opacity and the divider rule at 0.55.
        _renderer.Fill(x, y, w, h, new Vector4(0.03f, 0.025f, 0.02f, 0.88f * alpha));
        Frame(new Rect(x, y, w, h), new Vector4(Gold.X, Gold.Y, Gold.Z, alpha), 2f);
        _renderer.Fill(x + 18f, y + 48f, w - 36f, 1f, new Vector4(Gold.X, Gold.Y, Gold.Z, 0.55f * alpha));
        _renderer.Text(x + (w - titleW) * 0.5f, y + 12f, title, new Vector4(Gold.X, Gold.Y, Gold.Z, alpha), 3f);
        _renderer.Text(x + (w - nameW) * 0.5f, y + 58f, name, new Vector4(Ink.X, Ink.Y, Ink.Z, alpha), 2f);
        _renderer.Text(x + (w - hintW) * 0.5f, y + 84f, hint, new Vector4(0.82f, 0.76f, 0.62f, alpha), 1f);
    }

    /// <summary>
    /// Draws labels over nearby actors, then the floating combat/text numbers. The local player,
    /// kinds 4 and 5, and hidden actors are skipped. Distance is measured on the XZ plane only, so
    /// height differences never hide a plate, and anything past 22 units is dropped before
    /// projection.
    /// </summary>
    private void DrawNameplates()
    {
        foreach (ActorView actor in _actors.Values)
        {
            if (_localPlayer is not null && actor.Id == _localPlayer.EntityId)
                continue;
            if (actor.Kind is 4 or 5 || Hidden(actor))
                continue;
            float dx = actor.X - _x;
            float dz = actor.Z - _z;
            float dist = MathF.Sqrt(dx * dx + dz * dz);
            if (dist > 22f)
                continue;
            // Anchor height above the ground: 3.1 for ogres, 1.7 for beasts, 2.35 otherwise. `Air`
            // is added so airborne actors keep their plate above them.
            float height = actor.Template == "ogre" ? 3.1f : CreatureBodies.IsBeast(actor.Template) ? 1.7f : 2.35f;
            var anchor = new Vector3(actor.X, WorldGen.Stand(actor.X, actor.Z) + actor.Air + height, actor.Z);
            if (!_renderer.Project(anchor, out Vector2 screen))
                continue;
            screen /= UiScale;

            // Within 14 units the full plate is drawn. From 14 to 22 units only the quest mark
            // below can appear.
            if (dist <= 14f)
            {
                string label = actor.Name.Length == 0 ? "..." : actor.Name;
                // Kinds 3 and 6 show their level after the name, e.g. "Wolf 5", and only when the
                // level is positive.
                if ((actor.Kind == 3 || actor.Kind == 6) && actor.Level > 0)
                    label = label + " " + actor.Level.ToString();
                float labelW = _renderer.TextWidth(label, 1f);
                // Kind 1 is red when `CanAttack` allows it and blue otherwise. Kind 6 is bright
                // green when the local player owns it and a softer green when someone else does.
                Vector4 color = actor.Kind switch
                {
                    3 => new Vector4(1f, 0.45f, 0.35f, 1f),
                    2 => Gold,
                    1 => CanAttack(actor) ? new Vector4(1f, 0.35f, 0.35f, 1f) : new Vector4(0.55f, 0.75f, 1f, 1f),
                    6 => _localPlayer is not null && actor.OwnerEntityId == _localPlayer.EntityId
                        ? new Vector4(0.45f, 1f, 0.55f, 1f)
                        : new Vector4(0.55f, 0.85f, 0.62f, 1f),
                    _ => new Vector4(0.55f, 0.75f, 1f, 1f)
                };
                _renderer.Text(screen.X - labelW * 0.5f, screen.Y - 18f, label, color, 1f);
                Bar(screen.X - 28f, screen.Y - 6f, 56f, 5f, actor.HpPct, new Vector4(0.15f, 0.72f, 0.22f, 1f));
                // Only kind 1 plates register a hover/click region, keyed "unit:" plus the actor
                // id and covering the name and bar.
                if (actor.Kind == 1)
                    Hot("unit:" + actor.Id.ToString(), new Rect(screen.X - 30f, screen.Y - 20f, 60f, 26f));
                if (actor.Kind == 1 && actor.Guild.Length > 0)
                {
                    string guild = "<" + actor.Guild + ">";
                    float guildW = _renderer.TextWidth(guild, 1f);
                    _renderer.Text(screen.X - guildW * 0.5f, screen.Y + 1f, guild, new Vector4(0.52f, 0.86f, 0.52f, 1f), 1f);
                }
                // `Status` is a bit set. Each set bit adds a 6x6 square, starting at the bar's
                // left edge and stepping 9 px right, tested in the order 1, 4, 2, 8. E.g. status 5
                // draws red at x-28, then yellow at x-19.
                if (actor.Status != 0)
                {
                    float markerX = screen.X - 28f;
                    void Marker(Vector4 c)
                    {
                        _renderer.Fill(markerX, screen.Y - 30f, 6f, 6f, c);
                        markerX += 9f;
                    }
                    if ((actor.Status & 1) != 0)
                        Marker(new Vector4(1f, 0.3f, 0.25f, 1f));
                    if ((actor.Status & 4) != 0)
                        Marker(new Vector4(1f, 0.9f, 0.3f, 1f));
                    if ((actor.Status & 2) != 0)
                        Marker(new Vector4(0.5f, 0.8f, 1f, 1f));
                    if ((actor.Status & 8) != 0)
                        Marker(new Vector4(0.9f, 0.2f, 0.2f, 1f));
                }
            }

            // Only the low two bits of `Mark` count: 1 draws a gold "!", 2 draws a yellow "?", and
            // 0 or 3 draw nothing.
            if (dist <= 22f && (actor.Mark & 3) == 1)
                _renderer.Text(screen.X - 4f, screen.Y - 32f, "!", Gold, 2f);
            else if (dist <= 22f && (actor.Mark & 3) == 2)
                _renderer.Text(screen.X - 4f, screen.Y - 32f, "?", new Vector4(0.95f, 0.85f, 0.25f, 1f), 2f);
        }

        // Floaters are not distance-culled. They sit 1.8 above the ground plus their `Rise`, and
        // their opacity follows `Life` clamped to 0..1, so they fade during their last unit of
        // life.
        foreach (Floater floater in _floats)
        {
            var pos = new Vector3(floater.X, WorldGen.Stand(floater.X, floater.Z) + 1.8f + floater.Rise, floater.Z);
            if (!_renderer.Project(pos, out Vector2 point))
                continue;
            point /= UiScale;
            float textW = _renderer.TextWidth(floater.Text, 2f);
            Vector4 color = floater.Color;
            color.W = Math.Clamp(floater.Life, 0f, 1f);
            _renderer.Text(point.X - textW * 0.5f, point.Y, floater.Text, color, 2f);
        }
    }

    /// <summary>
    /// Draws the "&lt;key&gt; to interact" hint at `_interactAnchor`, and only when the current
    /// interaction is valid and the anchor projects on screen. The key label comes from the current
    /// "Interact" binding, so rebinding updates the text.
    /// </summary>
    private void DrawInteractPrompt()
    {
        if (!_interact.Valid)
            return;
        if (!_renderer.Project(_interactAnchor, out Vector2 point))
            return;
        point /= UiScale;
        string label = KeyLabel(Binds["Interact"]) + " to interact";
        float w = _renderer.TextWidth(label, 1f);
        float x = point.X - w * 0.5f;
        float y = point.Y;
        // The backdrop extends 6 px past the text horizontally and 3 px above it.
        _renderer.Fill(x - 6f, y - 3f, w + 12f, 16f, new Vector4(0.05f, 0.04f, 0.03f, 0.72f));
        _renderer.Text(x, y, label, new Vector4(1f, 0.92f, 0.6f, 1f), 1f);
    }

    /// <summary>
    /// Top-left frame holding name, level and class, health, mana and an XP bar, with the guild tag
    /// beside the XP bar. Health and mana show an empty bar when the maximum is zero or less. XP
    /// shows full when `XpToNext` is zero or less and is otherwise clamped to 0..1.
    /// </summary>
    private void DrawPlayerFrame()
    {
        if (_localPlayer is null)
            return;
        var frame = new Rect(16f, 16f, 300f, 86f);
        Hot("hud", frame);
        _renderer.Fill(frame.X, frame.Y, frame.W, frame.H, new Vector4(0.04f, 0.04f, 0.05f, 0.82f));
        Frame(frame, Gold, 2f);
        _renderer.Text(frame.X + 10f, frame.Y + 8f,
            Fit($"{_localPlayer.Name}  {_localPlayer.Level} {ClassName(_localPlayer.ClassId)}", 280f, 2f), Ink, 2f);
        Bar(frame.X + 10f, frame.Y + 32f, 280f, 12f,
            _localPlayer.MaxHp <= 0f ? 0f : _localPlayer.Hp / _localPlayer.MaxHp, new Vector4(0.16f, 0.72f, 0.24f, 1f));
        Bar(frame.X + 10f, frame.Y + 48f, 280f, 10f,
            _localPlayer.MaxMana <= 0f ? 0f : _localPlayer.Mana / _localPlayer.MaxMana, new Vector4(0.22f, 0.4f, 0.92f, 1f));
        float xp = _localPlayer.XpToNext <= 0 ? 1f : Math.Clamp((float)_localPlayer.Xp / _localPlayer.XpToNext, 0f, 1f);
        Bar(frame.X + 10f, frame.Y + 64f, 200f, 8f, xp, new Vector4(0.55f, 0.35f, 0.9f, 1f));
        if (_localPlayer.GuildName.Length > 0)
            _renderer.Text(frame.X + 218f, frame.Y + 64f, Fit("<" + _localPlayer.GuildName + ">", 76f, 1f), new Vector4(0.52f, 0.86f, 0.52f, 1f), 1f);

        // The status rows start 6 px under the frame, at y = 108. Resurrection sickness, when
        // present, pushes the buff row down by 16 px.
        float y = frame.Y + frame.H + 6f;
        if (_localPlayer.Sickness > 0f)
        {
            _renderer.Text(16f, y, $"Resurrection sickness {_localPlayer.Sickness:0}s", new Vector4(0.85f, 0.5f, 0.5f, 1f), 1f);
            y += 16f;
        }
        DrawBuffs(16f, y);
        // The party frame starts under the buff row (34 px icons plus a 6 px gap), or at a fixed
        // 126 when there are no buffs. E.g. buffs with no sickness give 108 + 40 = 148.
        _partyTop = _buffs.Count > 0 ? y + 34f + 6f : 126f;
    }

    /// <summary>
    /// Centres the area name at the top of the screen. In a dungeon with a known zone name it uses
    /// that name in a reddish tone with a "Dungeon" subtitle; otherwise the name comes from the
    /// player's world X/Z.
    /// </summary>
    private void DrawLocation()
    {
        if (_localPlayer is null)
            return;
        string area = InDungeon && _zoneName.Length > 0 ? _zoneName : WorldGen.AreaName(_x, _z);
        Vector4 color = InDungeon ? new Vector4(0.88f, 0.55f, 0.42f, 1f) : Gold;
        float w = _renderer.TextWidth(area, 2f);
        _renderer.Text((UiWidth - w) * 0.5f, 4f, area, color, 2f);
        if (InDungeon)
        {
            float dw = _renderer.TextWidth("Dungeon", 1f);
            _renderer.Text((UiWidth - dw) * 0.5f, 26f, "Dungeon", new Vector4(0.7f, 0.6f, 0.5f, 0.85f), 1f);
        }
    }

    /// <summary>
    /// Draws buffs left to right in 34 px slots spaced 38 px apart, stopping after 12. The icon
    /// falls back to the buff id and is skipped when the renderer has no such icon. The remaining
    /// time sits on a dark strip along the bottom 12 px.
    /// </summary>
    private void DrawBuffs(float x, float y)
    {
        if (_localPlayer is null || _buffs.Count == 0)
            return;
        int shown = 0;
        foreach (BuffView buff in _buffs)
        {
            if (shown >= 12)
                return;
            var slot = new Rect(x, y, 34f, 34f);
            Hot("buff:" + buff.Id, slot);
            Vector4 border = buff.Curse ? new Vector4(0.85f, 0.32f, 0.28f, 1f) : new Vector4(0.55f, 0.78f, 0.42f, 1f);
            _renderer.Fill(slot.X, slot.Y, slot.W, slot.H, new Vector4(0.05f, 0.05f, 0.06f, 0.9f));
            string icon = buff.Icon.Length > 0 ? buff.Icon : buff.Id;
            if (_renderer.HasIcon(icon))
                _renderer.BlitIcon(icon, slot.X + 3f, slot.Y + 3f, 28f, 28f);
            Frame(slot, border, 2f);
            string time = BuffTime(buff.Left);
            float tw = _renderer.TextWidth(time, 1f);
            _renderer.Fill(slot.X, slot.Y + slot.H - 12f, slot.W, 12f, new Vector4(0.02f, 0.02f, 0.03f, 0.78f));
            _renderer.Text(slot.X + (slot.W - tw) * 0.5f, slot.Y + slot.H - 11f, time, Ink, 1f);
            // Hovering a slot appends its name and full remaining time to the shared tooltip.
            // Curses are tinted red and buffs gold.
            if (slot.Contains(UiMouse.X, UiMouse.Y))
            {
                TipLines.Add(_tip, (buff.Name.Length > 0 ? buff.Name : buff.Id, buff.Curse ? new Vector4(0.9f, 0.45f, 0.4f, 1f) : Gold));
                TipLines.Add(_tip, ((buff.Curse ? "Curse" : "Buff") + "   " + BuffTimeLong(buff.Left) + " remaining", Dim));
            }
            x += 38f;
            shown++;
        }
    }

    /// <summary>
    /// Compact timer: clamps negatives to 0, rounds up, and shows only the largest unit, truncated.
    /// E.g. 3725 gives "1h", 90 gives "1m" and 0.2 gives "1s".
    /// </summary>
    private static string BuffTime(float seconds)
    {
        int total = (int)MathF.Ceiling(MathF.Max(0f, seconds));
        if (total >= 3600)
            return (total / 3600).ToString() + "h";
        if (total >= 60)
            return (total / 60).ToString() + "m";
        return total.ToString() + "s";
    }

    /// <summary>
    /// Full timer with the same rounding. E.g. 3725 gives "1h 2m 5s" and 61 gives "1m 1s"; below a
    /// minute only seconds are shown.
    /// </summary>
    private static string BuffTimeLong(float seconds)
    {
        int total = (int)MathF.Ceiling(MathF.Max(0f, seconds));
        int minutes = total / 60;
        int hours = minutes / 60;
        if (hours > 0)
            return $"{hours}h {minutes % 60}m {total % 60}s";
        if (minutes > 0)
            return $"{minutes}m {total % 60}s";
        return total.ToString() + "s";
    }

    /// <summary>
    /// An open party window replaces the compact frame. The compact frame shows only for a party of
    /// more than one member.
    /// </summary>
    private void DrawParty()
    {
        if (_partyOpen)
        {
            DrawPartyWindow();
            return;
        }
        if (_party is not null && _party.InParty && _party.Members.Count > 1)
            DrawPartyFrame();
    }

    /// <summary>
    /// Height is a 26 px title, 32 px per member and 4 px padding; e.g. 3 members give 126. It
    /// shares the "party" panel key with the window, and its 26 px title strip is the drag handle.
    /// </summary>
    private void DrawPartyFrame()
    {
        if (_party is null || _party.Members.Count <= 1)
            return;
        float h = 26f + _party.Members.Count * 32f + 4f;
        Rect panel = PanelRect("party", new Rect(16f, _partyTop, 210f, h));
        float x = panel.X;
        float y = panel.Y;
        _renderer.Fill(x, y, 210f, h, new Vector4(0.04f, 0.04f, 0.05f, 0.82f));
        Frame(new Rect(x, y, 210f, h), new Vector4(Gold.X, Gold.Y, Gold.Z, 0.85f), 1f);
        _renderer.Text(x + 8f, y + 6f, "Party  (O)", Gold, 1f);
        PanelDragHandle("party", panel, new Rect(x, y, 210f, 26f));
        float row = y + 26f;
        foreach (PartyMemberDto member in _party.Members)
        {
            string line = (member.Leader ? "* " : "") + member.Name + "  " + member.Level.ToString();
            _renderer.Text(x + 8f, row, Fit(line, 194f, 1f), Ink, 1f);
            Bar(x + 8f, row + 12f, 194f, 6f, member.MaxHp <= 0f ? 0f : member.Hp / member.MaxHp, new Vector4(0.16f, 0.72f, 0.24f, 1f));
            row += 32f;
        }
    }

    /// <summary>
    /// Centred 380x340 window. Closing it clears `_focus` by setting it to -1. Leadership is
    /// decided by comparing the party's leader name with the local player's name, ignoring case.
    /// </summary>
    private void DrawPartyWindow()
    {
        var panel = new Rect(UiWidth * 0.5f - 190f, UiHeight * 0.5f - 170f, 380f, 340f);
        panel = PanelRect("party", panel);
        Panel(panel, "Party");
        PanelDragHandle("party", panel, PanelTitleRect(panel));
        if (Button("party-close", new Rect(panel.X + panel.W - 30f, panel.Y + 4f, 24f, 20f), "x"))
        {
            _partyOpen = false;
            _focus = -1;
        }
        bool inParty = _party is not null && _party.InParty && _party.Members.Count > 0;
        bool isLeader = inParty && _localPlayer is not null && _party.LeaderName.Equals(_localPlayer.Name, StringComparison.OrdinalIgnoreCase);
        float y = panel.Y + 40f;
        if (inParty)
        {
            _renderer.Text(panel.X + 16f, y, "Members (max 4)", Dim, 1f);
            y += 22f;
            // Rows start at panel.Y + 62 and step 34 px, so four members end at +198, just above
            // the loot control at +208. The leader sees a Remove button on every row except the
            // leader's own.
            foreach (PartyMemberDto member in _party.Members)
            {
                string line = (member.Leader ? "[L] " : "") + member.Name + "  " + member.Level.ToString() + " " + ClassName(member.ClassId);
                _renderer.Text(panel.X + 16f, y, Fit(line, 250f, 1f), Ink, 1f);
                Bar(panel.X + 16f, y + 12f, 250f, 6f, member.MaxHp <= 0f ? 0f : member.Hp / member.MaxHp, new Vector4(0.16f, 0.72f, 0.24f, 1f));
                if (isLeader && !member.Leader && Button("party-kick:" + member.Name, new Rect(panel.X + panel.W - 106f, y - 2f, 86f, 20f), "Remove"))
                    this.Send(PacketType.PartyRequest, new PartyRequest { Op = "kick", Name = member.Name }, true);
                y += 34f;
            }
            DrawLootModeControl(panel, panel.Y + 208f, isLeader);
            if (Button("party-leave", new Rect(panel.X + 16f, panel.Y + 242f, 160f, 30f), "Leave party"))
            {
                // After sending the leave request, `_party` is cleared locally at once, so the
                // window switches to the not-in-party text on the next frame.
                this.Send(PacketType.PartyRequest, new PartyRequest { Op = "leave" }, true);
                _party = null;
            }
        }
        else
        {
            _renderer.Text(panel.X + 16f, y, "You are not in a party.", Dim, 1f);
            y += 22f;
            _renderer.Text(panel.X + 16f, y, "Invite a player by name, or type", Dim, 1f);
            y += 16f;
            _renderer.Text(panel.X + 16f, y, "/invite name in chat.", Dim, 1f);
        }
        // The invite field and button are drawn whether or not the player is in a party. The field
        // edits `_partyInvite` and the button calls `SendPartyInvite`.
        float inviteY = panel.Y + panel.H - 40f;
        if (Button("party-invite", new Rect(panel.X + 292f, inviteY, 72f, 28f), "Invite"))
            SendPartyInvite();
        Field("field:62", new Rect(panel.X + 16f, inviteY, 270f, 28f), _partyInvite, 62, 1f);
    }

    /// <summary>
    /// Shows the current loot mode, passing `GroupLoot` to `Parse` as the fallback. The box is
    /// stored in `_lootModeRect` for use elsewhere. Non-leaders return after the label, so only the
    /// leader gets the &lt; and &gt; arrows.
    /// </summary>
    private void DrawLootModeControl(Rect panel, float y, bool leader)
    {
        LootMode mode = LootModes.Parse(_party?.LootMode, LootMode.GroupLoot);
        _renderer.Text(panel.X + 16f, y + 6f, "Loot:", Dim, 1f);
        var box = new Rect(panel.X + 78f, y, 180f, 26f);
        _lootModeRect = box;
        _renderer.Fill(box.X, box.Y, box.W, box.H, new Vector4(0.12f, 0.1f, 0.13f, 1f));
        Frame(box, new Vector4(0.42f, 0.36f, 0.2f, 1f), 2f);
        _renderer.Text(box.X + 10f, box.Y + 9f, Fit(LootModes.Label(mode), box.W - 20f, 1f), Gold, 1f);
        if (!leader)
            return;
        if (Button("party-loot-prev", new Rect(panel.X + 52f, y, 24f, 26f), "<"))
            CycleLootMode(mode, -1);
        if (Button("party-loot-next", new Rect(panel.X + 262f, y, 24f, 26f), ">"))
            CycleLootMode(mode, 1);
    }

    /// <summary>
    /// Steps to the previous or next loot mode with wrap-around; a mode missing from
    /// `LootModes.All` is treated as index 0. The double modulo keeps negative steps in range: with
    /// 3 modes, index 0 and dir -1 give ((-1 % 3) + 3) % 3 = 2. Only a request is sent, so the
    /// label changes once `_party.LootMode` is updated.
    /// </summary>
    private void CycleLootMode(LootMode current, int dir)
    {
        int count = LootModes.All.Length;
        int index = Array.IndexOf(LootModes.All, current);
        if (index < 0)
            index = 0;
        LootMode next = LootModes.All[((index + dir) % count + count) % count];
        this.Send(PacketType.PartyRequest, new PartyRequest { Op = "lootmode", LootMode = LootModes.Id(next) }, true);
    }

    /// <summary>
    /// Centred 640x480 guild window. Without a guild it shows joining instructions and returns.
    /// Otherwise it shows the name, member count and master, then the tabs and the selected tab's
    /// body.
    /// </summary>
    private void DrawGuildWindow()
    {
        var panel = new Rect(UiWidth * 0.5f - 320f, UiHeight * 0.5f - 240f, 640f, 480f);
        panel = PanelRect("guild", panel);
        Panel(panel, "Guild");
        PanelDragHandle("guild", panel, PanelTitleRect(panel));
        if (Button("guild-close", new Rect(panel.X + panel.W - 30f, panel.Y + 4f, 24f, 20f), "x"))
        {
            _guildOpen = false;
            _focus = -1;
        }
        if (_guild is null || !_guild.InGuild)
        {
            _renderer.Text(panel.X + 20f, panel.Y + 60f, "You are not a member of a guild.", Dim, 1f);
            _renderer.Text(panel.X + 20f, panel.Y + 82f, "Visit a Guild Registrar in town to found one,", Dim, 1f);
            _renderer.Text(panel.X + 20f, panel.Y + 100f, "or ask a member to invite you.", Dim, 1f);
            return;
        }
        _renderer.Text(panel.X + 18f, panel.Y + 36f, Fit(_guild.Name, 400f, 2f), Gold, 2f);
        // Pluralises the count, e.g. "1 member" but "3 members".
        _renderer.Text(panel.X + 18f, panel.Y + 60f,
            $"{_guild.MemberCount} member{(_guild.MemberCount == 1 ? "" : "s")}   Guild Master: {_guild.MasterName}", Dim, 1f);
        DrawGuildTabs(panel, panel.Y + 80f);
        var body = new Rect(panel.X + 14f, panel.Y + 116f, panel.W - 28f, panel.H - 130f);
        // Tab 1 shows information and tab 2 management; any other value, 0 included, falls back to
        // the roster.
        switch (_guildTab)
        {
            case 1:
                DrawGuildInformation(body);
                return;
            case 2:
                DrawGuildManagement(body);
                return;
            default:
                DrawGuildRoster(body);
                return;
        }
    }

    /// <summary>
    /// Three tab buttons spaced 132 px apart, with the active one drawn in gold. Choosing a tab
    /// also resets the guild scroll and clears `_focus`.
    /// </summary>
    private void DrawGuildTabs(Rect panel, float y)
    {
        string[] tabs = { "Roster", "Information", "Management" };
        for (int i = 0; i < tabs.Length; i++)
        {
            bool active = _guildTab == i;
            if (Button("guild-tab:" + i.ToString(), new Rect(panel.X + 16f + i * 132, y, 124f, 28f), tabs[i], active ? Gold : Dim))
            {
                _guildTab = i;
                _guildScroll = 0;
                _focus = -1;
            }
        }
    }
}
