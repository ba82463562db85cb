/*
 * Draws the guild window's roster, information and management tabs, and the small modal prompts:
 * party, resurrection, quest-share, guild and duel invitations, the guild confirm dialog,
 * right-click menus for guild members and units, and the duel banner. Every method reads ClientApp
 * fields, draws from them and acts on Button results in the same pass, either by setting fields or
 * by calling send, accept and decline methods. Prompts are driven by state fields: each one
 * returns early while its source string is empty, and _confirmGuild picks the confirm dialog that
 * the roster's Leave and the management tab's Disband buttons open. The two context menus stay
 * open until a click lands on an id outside their own prefix.
 */
using System.Numerics;
using Silk.NET.Input;
using Silk.NET.Maths;
using Silk.NET.OpenGL;
using Silk.NET.Windowing;
using Quaririx.Shared;

namespace Quaririx.Client;

internal sealed partial class ClientApp
{
    private void DrawGuildRoster(Rect body)
    {
        // Header x offsets (4, 184, 300, 350, 452) are repeated for each row below, so a column
        // moved here must be moved there too.
        _renderer.Text(body.X + 4, body.Y, "Name", Dim, 1);
        _renderer.Text(body.X + 184, body.Y, "Rank", Dim, 1);
        _renderer.Text(body.X + 300, body.Y, "Level", Dim, 1);
        _renderer.Text(body.X + 350, body.Y, "Class", Dim, 1);
        _renderer.Text(body.X + 452, body.Y, "Status", Dim, 1);
        float top = body.Y + 20;
        // The list runs from body.Y + 20 to body.Y + body.H - 34, which ends 2 px above the bottom
        // button strip placed at body.H - 32. The floor of 30 keeps at least one 30 px row slot in
        // a very short body.
        float visibleH = Math.Max(30, body.H - 54);
        // Rank 1 sorts first, and names within a rank are ordered case-insensitively; ToList fixes
        // one snapshot that both the scroll maths and the loop use.
        var members = _guild.Members.OrderBy(m => m.Rank).ThenBy(m => m.Name, StringComparer.OrdinalIgnoreCase).ToList();
        // Each row takes 30 px. With 12 members (360 px) and visibleH 300, maxScroll is 60.
        // Clamping afterwards pulls a stale scroll back when the roster shrinks or the body grows.
        int maxScroll = (int)Math.Max(0, members.Count * 30 - visibleH);
        _guildScroll = Math.Clamp(_guildScroll, 0, maxScroll);
        float y = top - _guildScroll;
        foreach (var m in members)
        {
            // Only rows lying wholly inside the viewport are drawn, with half a pixel of float
            // tolerance; partly visible rows are skipped, not clipped, but y still advances for
            // them.
            if (y >= top - 0.5f && y + 30 <= top + visibleH + 0.5f)
            {
                var row = new Rect(body.X, y, body.W - 8, 28);
                // The id carries CharacterId, so each row registers a distinct hot region.
                Hot("guild-member:" + m.CharacterId, row);
                if (row.Contains(UiMouse.X, UiMouse.Y)) _renderer.Fill(row.X, row.Y, row.W, row.H, new Vector4(0.16f, 0.13f, 0.08f, 0.7f));
                // Rank 1 counts as the guild master here and in the management tab; gold then
                // overrides the online or offline name colour.
                bool master = m.Rank == 1;
                Vector4 nameColor = m.Online ? Ink : new Vector4(0.5f, 0.48f, 0.44f, 1f);
                if (master) nameColor = Gold;
                // Each Fit width keeps the text short of the next column's start, e.g. 172 px for
                // the name before Rank at +184.
                _renderer.Text(row.X + 4, y + 6, Fit(m.Name, 172, 1), nameColor, 1);
                _renderer.Text(row.X + 184, y + 6, Fit(m.RankLabel, 108, 1), Dim, 1);
                _renderer.Text(row.X + 300, y + 6, m.Level.ToString(), Dim, 1);
                _renderer.Text(row.X + 350, y + 6, Fit(ClassName(m.ClassId), 96, 1), Dim, 1);
                if (m.Online) _renderer.Text(row.X + 452, y + 6, "Online", new Vector4(0.4f, 0.85f, 0.4f, 1f), 1);
                else _renderer.Text(row.X + 452, y + 6, "Offline " + ShortAgo(m.LastOnlineEpoch), Dim, 1);
            }
            y += 30;
        }
        if (maxScroll > 0)
        {
            // Thumb height is visibleH times the visible fraction, with a floor of 18: 300 * 300 /
            // 360 = 250. maxScroll > 0 implies at least one member, so the divisor is never zero.
            float barH = Math.Max(18, visibleH * visibleH / (members.Count * 30));
            // The thumb travels over visibleH - barH in proportion to the scroll: with scroll 30
            // of 60 and 50 px of travel, it sits at top + 25.
            float barY = top + (visibleH - barH) * ((float)_guildScroll / maxScroll);
            _renderer.Fill(body.X + body.W - 6, top, 6, visibleH, new Vector4(0.14f, 0.11f, 0.07f, 1f));
            _renderer.Fill(body.X + body.W - 6, barY, 6, barH, Gold);
        }
        float bottom = body.Y + body.H - 32;
        // Leave only arms the confirm dialog; _confirmName is cleared because only the kick text
        // uses it, and _focus = -1 moves focus off every numbered field.
        if (Button("guild-leave", new Rect(body.X, bottom, 150, 30), "Leave Guild")) { _confirmGuild = "leave"; _confirmName = ""; _focus = -1; }
        if (HasGuildPermission(GuildPermission.Invite) && Button("guild-invite-open", new Rect(body.X + body.W - 150, bottom, 150, 30), "Invite Member...")) _guildInvitePrompt = !_guildInvitePrompt;
        if (_guildInvitePrompt && HasGuildPermission(GuildPermission.Invite))
        {
            // Id 100 is the invite field's focus index, kept apart from 101 and 102 used by the
            // MOTD and description editors.
            Field("field:100", new Rect(body.X + body.W - 330, bottom, 170, 30), _guildInviteNameInput, 100, 1);
            if (Button("guild-invite-send", new Rect(body.X + body.W - 156, bottom, 70, 30), "Invite")) SendGuildInviteByName();
        }
    }

    private void DrawGuildInformation(Rect body)
    {
        // The null-forgiving operator only silences the compiler; a null _guild throws at the
        // first guild.Name access.
        var guild = _guild!;
        float y = body.Y + 4;
        // Labels sit at body.X and values at +130, with rows 20 px apart and a 26 px gap before
        // the MOTD heading.
        _renderer.Text(body.X, y, "Guild Name", Dim, 1); _renderer.Text(body.X + 130, y, guild.Name, Ink, 1); y += 20;
        _renderer.Text(body.X, y, "Guild Master", Dim, 1); _renderer.Text(body.X + 130, y, guild.MasterName, Ink, 1); y += 20;
        _renderer.Text(body.X, y, "Members", Dim, 1); _renderer.Text(body.X + 130, y, guild.MemberCount.ToString(), Ink, 1); y += 20;
        _renderer.Text(body.X, y, "Founded", Dim, 1); _renderer.Text(body.X + 130, y, LongAgo(guild.CreatedEpoch), Ink, 1); y += 26;
        _renderer.Text(body.X, y, "Message of the Day", Gold, 2); y += 20;
        bool canEdit = HasGuildPermission(GuildPermission.EditMotd);
        // Edit mode needs both the flag and the permission; if the permission goes away mid-edit,
        // the read view shows and the flag stays set.
        if (_guildMotdEdit && canEdit)
        {
            Field("field:101", new Rect(body.X, y, body.W - 110, 28), _guildMotdField, 101, 1);
            if (Button("guild-motd-save", new Rect(body.X + body.W - 104, y, 104, 28), "Save")) { SendGuild("setmotd", "", 0, 0, "", _guildMotdField!, 0); _guildMotdEdit = false; }
            y += 34;
            // Cancel resets the field to the stored MOTD, so a later Edit starts from the saved
            // text rather than the abandoned draft.
            if (Button("guild-motd-cancel", new Rect(body.X + body.W - 104, y, 104, 24), "Cancel")) { _guildMotdEdit = false; _guildMotdField = guild.Motd; }
            y += 28f;
        }
        else
        {
            // An empty MOTD shows a placeholder in the dim colour, so it does not read as a real
            // message.
            string motd = guild.Motd.Length > 0 ? guild.Motd : "(none set)";
            _renderer.Text(body.X, y, Fit(motd, body.W - 110, 1), guild.Motd.Length > 0 ? Ink : Dim, 1);
            // Entering edit mode copies the current MOTD into the field and moves focus to 101; the
            // description editor uses 102. A different value would leave keyboard input going
            // somewhere else.
            if (canEdit && Button("guild-motd-edit", new Rect(body.X + body.W - 104, y - 4, 104, 26), "Edit")) { _guildMotdEdit = true; _guildMotdField = guild.Motd; _focus = 101; }
            y += 30;
        }
        _renderer.Text(body.X, y, "Description", Gold, 2); y += 20;
        bool canEditD = HasGuildPermission(GuildPermission.EditDescription);
        if (_guildDescEdit && canEditD)
        {
            Field("field:102", new Rect(body.X, y, body.W - 110, 28), _guildDescField, 102, 1);
            // Save sends the whole description text and leaves edit mode without waiting for the
            // new value to come back.
            if (Button("guild-desc-save", new Rect(body.X + body.W - 104, y, 104, 28), "Save")) { SendGuild("setdesc", "", 0, 0, _guildDescField!, "", 0); _guildDescEdit = false; }
            y += 34;
            if (Button("guild-desc-cancel", new Rect(body.X + body.W - 104, y, 104, 24), "Cancel")) { _guildDescEdit = false; _guildDescField = guild.Description; }
            y += 28f;
            // Returning here skips the read-only description view below; nothing else follows it
            // in this method.
            return;
        }
        string desc = guild.Description.Length > 0 ? guild.Description : "(none set)";
        _renderer.Text(body.X, y, Fit(desc, body.W - 110, 1), guild.Description.Length > 0 ? Ink : Dim, 1);
        // Same pattern as the MOTD edit: the field is seeded with the stored text and focus moves
        // to 102, the index the description Field uses.
        if (canEditD && Button("guild-desc-edit", new Rect(body.X + body.W - 104, y - 4, 104, 26), "Edit")) { _guildDescEdit = true; _guildDescField = guild.Description; _focus = 102; }
        y += 30;
    }

    private void DrawGuildManagement(Rect body)
    {
        var guild = _guild!;
        // Only ranks 1 and 2 reach anything below; every other rank sees this single line.
        if (guild.MyRank != 1 && guild.MyRank != 2) { _renderer.Text(body.X, body.Y + 4, "Only the Guild Master and Officers may view guild management.", Dim, 1); return; }
        bool master = guild.MyRank == 1;
        float y = body.Y + 4;
        _renderer.Text(body.X, y, "Ranks and Permissions", Gold, 2); y += 22;
        _renderer.Text(body.X + 4, y, "Rank", Dim, 1); _renderer.Text(body.X + 108, y, "Permissions", Dim, 1); y += 20;
        // Seven columns in a fixed order: cells are 60 px wide and stepped 62, so a row spans 108
        // + 7 * 62 = 542 px from body.X.
        var permissions = new[] { GuildPermission.Invite, GuildPermission.Kick, GuildPermission.Promote, GuildPermission.Demote, GuildPermission.EditMotd, GuildPermission.EditDescription, GuildPermission.Bank };
        foreach (var rank in guild.Ranks.OrderBy(r => r.Index))
        {
            bool guildMaster = rank.Index == 1;
            _renderer.Text(body.X + 4, y + 4, Fit(rank.Label, 96, 1), guildMaster ? Gold : Ink, 1);
            float x = body.X + 108;
            foreach (var perm in permissions)
            {
                // Rank index 1 shows every permission whatever its mask holds; any other rank
                // needs every bit of the flag set.
                bool has = guildMaster || (rank.Permissions & (int)perm) == (int)perm;
                string label = Abbrev(perm);
                var cell = new Rect(x, y, 60, 24);
                // Only the master gets toggles, and never on the master's own row; officers see
                // the same grid read-only.
                if (master && !guildMaster)
                {
                    if (Button("guild-perm:" + rank.Index + ":" + (int)perm, cell, label, has ? new Vector4(0.45f, 0.9f, 0.45f, 1f) : new Vector4(0.5f, 0.42f, 0.36f, 1f)))
                    {
                        // Toggling flips one bit: mask 0b0101 with perm 0b0100 gives 0b0001. The
                        // whole new mask goes out with the rank index, and rank.Permissions is not
                        // changed here.
                        int next = has ? rank.Permissions & ~(int)perm : rank.Permissions | (int)perm;
                        SendGuild("setperms", "", 0, next, "", "", rank.Index);
                    }
                }
                else
                {
                    // Read-only cells still register a hot region, under a separate
                    // guild-perm-view id.
                    Hot("guild-perm-view:" + rank.Index + ":" + (int)perm, cell);
                    _renderer.Fill(cell.X, cell.Y + 6, cell.W, 12, new Vector4(0.1f, 0.09f, 0.08f, 1f));
                    Frame(cell, new Vector4(0.3f, 0.26f, 0.16f, 1f));
                    _renderer.Text(cell.X + 6, cell.Y + 8, label, has ? new Vector4(0.55f, 0.9f, 0.55f, 1f) : new Vector4(0.45f, 0.42f, 0.38f, 1f), 1);
                }
                x += 62;
            }
            y += 30;
        }
        if (!master) { _renderer.Text(body.X, y + 6, "Only the Guild Master may change rank permissions.", Dim, 1); y += 26; }
        _renderer.Text(body.X, y + 6, "Disband", Gold, 2); y += 26;
        // Disband only arms the confirm dialog; the request itself goes through ConfirmGuildAction
        // when the player answers Yes.
        if (guild.MyRank == 1)
        {
            if (Button("guild-disband", new Rect(body.X, y, 180, 30), "Disband Guild")) { _confirmGuild = "disband"; _confirmName = ""; _focus = -1; }
        }
        else _renderer.Text(body.X, y + 6, "Only the Guild Master may disband the guild.", Dim, 1);
    }

    /// <summary>
    /// The three long names get short labels to fit 60 px cells; every other permission shows its
    /// enum name.
    /// </summary>
    private static string Abbrev(GuildPermission permission) => permission switch
    {
        GuildPermission.EditMotd => "MOTD",
        GuildPermission.EditDescription => "Desc",
        GuildPermission.Bank => "Bank",
        _ => permission.ToString()
    };

    private static string ShortAgo(long epoch)
    {
        // Age is worked out first but used only after the epoch check. An epoch of 0 or less means
        // the member was never seen online.
        long age = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - epoch;
        if (epoch <= 0) return "never";
        // A future epoch gives a negative age and so also lands on "just now".
        if (age < 60) return "just now";
        // Buckets use integer division: age 7300 gives 7300 / 3600 = "2h ago".
        if (age < 3600) return (age / 60) + "m ago";
        if (age < 86400) return (age / 3600) + "h ago";
        return (age / 86400) + "d ago";
    }

    private static string LongAgo(long epoch)
    {
        if (epoch <= 0) return "unknown";
        // The local time zone sets the date, so the same epoch can show a different day for
        // players in different zones.
        var date = DateTimeOffset.FromUnixTimeSeconds(epoch).ToLocalTime();
        return date.ToString("yyyy-MM-dd");
    }

    private void DrawPartyInvite()
    {
        // The prompt exists only while a sender name is set; the accept and decline handlers are
        // where it gets cleared.
        if (_partyInviteFrom.Length == 0) return;
        string line1 = _partyInviteFrom + " has invited you to a party.";
        string line2 = "You may only be in one party at a time.";
        const float boxW = 380, boxH = 150;
        // Centred horizontally and placed at 32% of the height; unlike the guild and duel invites,
        // there is no full-screen dim or block region.
        float fx = (UiWidth - boxW) * 0.5f, fy = UiHeight * 0.32f;
        _renderer.Fill(fx, fy, boxW, boxH, new Vector4(0.04f, 0.04f, 0.05f, 0.95f));
        Frame(new Rect(fx, fy, boxW, boxH), Gold, 2);
        _renderer.Fill(fx, fy, boxW, 26, new Vector4(0.16f, 0.12f, 0.07f, 1));
        _renderer.Text(fx + 10, fy + 5, "Party Invitation", Gold, 2);
        float tw1 = _renderer.TextWidth(line1, 1);
        // Each line is centred by its measured width at scale 1.
        _renderer.Text(fx + (boxW - tw1) * 0.5f, fy + 44, line1, Ink, 1);
        float tw2 = _renderer.TextWidth(line2, 1);
        _renderer.Text(fx + (boxW - tw2) * 0.5f, fy + 62, line2, Dim, 1);
        // The 140 px buttons are inset 40 px from each side: fx + boxW - 180 leaves 40 px to the
        // right edge.
        if (Button("party-invite-accept", new Rect(fx + 40, fy + boxH - 48, 140, 32), "Accept")) AcceptPartyInvite();
        if (Button("party-invite-decline", new Rect(fx + boxW - 180, fy + boxH - 48, 140, 32), "Decline")) DeclinePartyInvite();
    }

    private void DrawResurrectInvite()
    {
        // Same layout and flow as the party invite, but 400 px wide with blue colours.
        if (_resurrectInviteFrom.Length == 0) return;
        string line1 = _resurrectInviteFrom + " wants to resurrect you.";
        string line2 = "Accept to return to life where your spirit stands.";
        const float boxW = 400, boxH = 150;
        float fx = (UiWidth - boxW) * 0.5f, fy = UiHeight * 0.32f;
        _renderer.Fill(fx, fy, boxW, boxH, new Vector4(0.04f, 0.05f, 0.07f, 0.95f));
        Frame(new Rect(fx, fy, boxW, boxH), new Vector4(0.55f, 0.78f, 1f, 1), 2);
        _renderer.Fill(fx, fy, boxW, 26, new Vector4(0.10f, 0.14f, 0.22f, 1));
        _renderer.Text(fx + 10, fy + 5, "Resurrection", new Vector4(0.7f, 0.85f, 1f, 1), 2);
        float tw1 = _renderer.TextWidth(line1, 1);
        _renderer.Text(fx + (boxW - tw1) * 0.5f, fy + 44, line1, Ink, 1);
        float tw2 = _renderer.TextWidth(line2, 1);
        _renderer.Text(fx + (boxW - tw2) * 0.5f, fy + 62, line2, Dim, 1);
        if (Button("resurrect-invite-accept", new Rect(fx + 40, fy + boxH - 48, 140, 32), "Accept")) AcceptResurrectInvite();
        if (Button("resurrect-invite-decline", new Rect(fx + boxW - 180, fy + boxH - 48, 140, 32), "Decline")) DeclineResurrectInvite();
    }

    private void DrawQuestShareInvite()
    {
        // Both the sender and the quest id must be set; the quest name is optional.
        if (_questShareFrom.Length == 0 || _questShareQuestId.Length == 0) return;
        string line1 = _questShareFrom + " shared quest";
        // The display falls back to the raw quest id when no name is known.
        string line2 = _questShareQuestName.Length > 0 ? _questShareQuestName : _questShareQuestId;
        string line3 = "Accept to add it to your quest log.";
        const float boxW = 420, boxH = 150;
        float fx = (UiWidth - boxW) * 0.5f, fy = UiHeight * 0.32f;
        _renderer.Fill(fx, fy, boxW, boxH, new Vector4(0.04f, 0.04f, 0.05f, 0.95f));
        Frame(new Rect(fx, fy, boxW, boxH), Gold, 2);
        _renderer.Fill(fx, fy, boxW, 26, new Vector4(0.16f, 0.12f, 0.07f, 1));
        _renderer.Text(fx + 10, fy + 5, "Quest Shared", Gold, 2);
        float tw1 = _renderer.TextWidth(line1, 1);
        _renderer.Text(fx + (boxW - tw1) * 0.5f, fy + 40, line1, Ink, 1);
        float tw2 = _renderer.TextWidth(line2, 2);
        _renderer.Text(fx + (boxW - tw2) * 0.5f, fy + 58, Fit(line2, boxW - 40, 2), Gold, 2);
        float tw3 = _renderer.TextWidth(line3, 1);
        _renderer.Text(fx + (boxW - tw3) * 0.5f, fy + 80, line3, Dim, 1);
        if (Button("questshare-accept", new Rect(fx + 40, fy + boxH - 48, 140, 32), "Accept")) AcceptQuestShare();
        if (Button("questshare-decline", new Rect(fx + boxW - 180, fy + boxH - 48, 140, 32), "Decline")) DeclineQuestShare();
    }

    private void DrawGuildInvite()
    {
        // Visibility depends on the guild name, not the sender; the "Invited by" line is dropped
        // when the sender is empty.
        if (_guildInviteName.Length == 0) return;
        string line1 = "You have been invited to join";
        string line2 = _guildInviteName;
        string line3 = _guildInviteFrom.Length > 0 ? "Invited by " + _guildInviteFrom + "." : "";
        const float bw = 420, bh = 160;
        float ix = (UiWidth - bw) * 0.5f, iy = UiHeight * 0.30f;
        // The screen is dimmed and a full-screen hot region is registered before the box and its
        // buttons are drawn.
        _renderer.Fill(0, 0, UiWidth, UiHeight, new Vector4(0, 0, 0, 0.35f));
        Hot("guild-invite-block", new Rect(0, 0, UiWidth, UiHeight));
        _renderer.Fill(ix, iy, bw, bh, new Vector4(0.04f, 0.05f, 0.04f, 0.96f));
        Frame(new Rect(ix, iy, bw, bh), new Vector4(0.42f, 0.82f, 0.42f, 1), 2);
        _renderer.Fill(ix, iy, bw, 26, new Vector4(0.10f, 0.18f, 0.09f, 1));
        _renderer.Text(ix + 10, iy + 5, "Guild Invitation", new Vector4(0.6f, 0.9f, 0.55f, 1), 2);
        float w1 = _renderer.TextWidth(line1, 1);
        _renderer.Text(ix + (bw - w1) * 0.5f, iy + 42, line1, Ink, 1);
        float w2 = _renderer.TextWidth(line2, 2);
        _renderer.Text(ix + (bw - w2) * 0.5f, iy + 62, line2, Gold, 2);
        if (line3.Length > 0) { float w3 = _renderer.TextWidth(line3, 1); _renderer.Text(ix + (bw - w3) * 0.5f, iy + 90, line3, Dim, 1); }
        if (Button("guild-invite-accept", new Rect(ix + 46, iy + bh - 48, 150, 32), "Accept")) AcceptGuildInvite();
        if (Button("guild-invite-decline", new Rect(ix + bw - 196, iy + bh - 48, 150, 32), "Decline")) DeclineGuildInvite();
    }

    private void DrawGuildConfirm()
    {
        if (_confirmGuild.Length == 0) return;
        // "disband", "leave" and "kick" have their own texts, and any other non-empty value gets
        // generic wording; only the kick message uses _confirmName.
        string title = _confirmGuild == "disband" ? "Disband Guild" : _confirmGuild == "leave" ? "Leave Guild" : _confirmGuild == "kick" ? "Remove Member" : "Confirm";
        string message = _confirmGuild == "disband" ? "Are you sure you want to disband this guild?" : _confirmGuild == "leave" ? "Are you sure you want to leave this guild?" : _confirmGuild == "kick" ? "Are you sure you want to remove " + _confirmName + " from the guild?" : "Are you sure?";
        string subtitle = _confirmGuild == "disband" ? "This cannot be undone. Every member will be removed." : _confirmGuild == "kick" ? "You can invite them again later." : "";
        _renderer.Fill(0, 0, UiWidth, UiHeight, new Vector4(0, 0, 0, 0.50f));
        Hot("guild-confirm-block", new Rect(0, 0, UiWidth, UiHeight));
        var box = new Rect(UiWidth * 0.5f - 280, UiHeight * 0.5f - 105, 560, 210);
        Panel(box, title);
        _renderer.Text(box.X + 24, box.Y + 56, Fit(message, box.W - 48, 1), Ink, 1);
        if (subtitle.Length > 0) _renderer.Text(box.X + 24, box.Y + 78, Fit(subtitle, box.W - 48, 1), new Vector4(0.9f, 0.6f, 0.4f, 1), 1);
        // Two 160 px buttons with a 20 px gap take 340 px, so bx centres the pair in the 560 px
        // box.
        float bx = box.X + (box.W - 340) * 0.5f;
        if (Button("guild-confirm-yes", new Rect(bx, box.Y + box.H - 70, 160, 36), "Yes")) ConfirmGuildAction();
        // No clears every piece of confirm state, including _confirmMemberId, so the next dialog
        // does not reuse a stale target.
        if (Button("guild-confirm-no", new Rect(bx + 180, box.Y + box.H - 70, 160, 36), "No")) { _confirmGuild = ""; _confirmName = ""; _confirmMemberId = 0; }
    }

    private void DrawGuildContextMenu()
    {
        // The member is looked up again from the current roster; if that member has gone, the menu
        // closes itself.
        if (_contextMemberId == 0 || _guild == null) return;
        var target = _guild.Members.FirstOrDefault(m => m.CharacterId == _contextMemberId);
        if (target == null) { _contextMemberId = 0; return; }
        // Self is found by a case-insensitive name match against the local player.
        bool self = _localPlayer != null && target.Name.Equals(_localPlayer.Name, StringComparison.OrdinalIgnoreCase);
        // Promote is offered only for ranks above 2 and demote only for ranks below 5, on top of
        // CanActOn and the matching permission; View is always enabled.
        var items = new List<(string Id, string Label, bool Enabled)>
        {
            ("party", "Invite to Party", target.Online && !self && (_party == null || !_party.InParty)),
            ("whisper", "Whisper", target.Online && !self),
            ("promote", "Promote", CanActOn(target) && target.Rank > 2 && HasGuildPermission(GuildPermission.Promote)),
            ("demote", "Demote", CanActOn(target) && target.Rank < 5 && HasGuildPermission(GuildPermission.Demote)),
            ("kick", "Remove from Guild", CanActOn(target) && HasGuildPermission(GuildPermission.Kick)),
            ("view", "View Character", true)
        };
        // Height is 26 px per item plus 8 px padding: 6 * 26 + 8 = 164.
        float w = 190, h = items.Count * 26 + 8;
        // The menu keeps a 4 px margin inside the UI. MathF.Max keeps the clamp's upper bound at
        // least 4, since Math.Clamp throws when min exceeds max on a UI narrower than the menu.
        float mx = Math.Clamp(_contextX, 4, MathF.Max(4, UiWidth - w - 4)), my = Math.Clamp(_contextY, 4, MathF.Max(4, UiHeight - h - 4));
        Hot("guild-menu-block", new Rect(0, 0, UiWidth, UiHeight));
        var menu = new Rect(mx, my, w, h);
        _renderer.Fill(menu.X, menu.Y, menu.W, menu.H, new Vector4(0.06f, 0.05f, 0.07f, 0.98f));
        Frame(menu, Gold, 2);
        float itemY = my + 4;
        foreach (var (id, label, enabled) in items)
        {
            var row = new Rect(mx + 4, itemY, w - 8, 26);
            bool hover = row.Contains(UiMouse.X, UiMouse.Y);
            if (hover && enabled) _renderer.Fill(row.X, row.Y, row.W, row.H, new Vector4(0.22f, 0.17f, 0.08f, 1));
            _renderer.Text(row.X + 8, row.Y + 7, label, enabled ? Ink : new Vector4(0.42f, 0.4f, 0.36f, 1), 1);
            // Hover registers the item id even when disabled, so a click on a disabled item is
            // caught here and just ignored.
            if (hover) Hot("guild-menu:" + id + ":" + target.CharacterId, row);
            if (enabled && _clicked == "guild-menu:" + id + ":" + target.CharacterId) RunGuildMenuAction(id, target);
            itemY += 26;
        }
        // Any other click closes the menu, including the block region, because "guild-menu-block"
        // lacks the "guild-menu:" colon prefix.
        if (_clicked.Length > 0 && !_clicked.StartsWith("guild-menu:", StringComparison.Ordinal)) _contextMemberId = 0;
    }

    private void DrawUnitContextMenu()
    {
        // The menu closes and clears itself when there is no local player, when the actor is gone,
        // or when it is not of kind 1.
        if (_unitMenuId == 0 || _localPlayer == null || !_actors.TryGetValue(_unitMenuId, out var a) || a.Kind != 1) { _unitMenuId = 0; return; }
        bool self = a.Id == _localPlayer.EntityId;
        // HP at or below 0.1% counts as dead, which disables all three actions.
        bool dead = a.HpPct <= 0.001f;
        var items = new List<(string Id, string Label, bool Enabled)>
        {
            ("party", "Invite to Party", !self && !dead && (_party == null || !_party.InParty)),
            ("trade", "Trade", !self && !dead),
            ("duel", "Duel", !self && !dead && _duelPhase.Length == 0)
        };
        float w = 170, h = items.Count * 26 + 8;
        float mx = Math.Clamp(_contextX, 4, MathF.Max(4, UiWidth - w - 4)), my = Math.Clamp(_contextY, 4, MathF.Max(4, UiHeight - h - 4));
        Hot("unit-menu-block", new Rect(0, 0, UiWidth, UiHeight));
        var menu = new Rect(mx, my, w, h);
        _renderer.Fill(menu.X, menu.Y, menu.W, menu.H, new Vector4(0.06f, 0.05f, 0.07f, 0.98f));
        Frame(menu, Gold, 2);
        float itemY = my + 4;
        foreach (var (id, label, enabled) in items)
        {
            var row = new Rect(mx + 4, itemY, w - 8, 26);
            bool hover = row.Contains(UiMouse.X, UiMouse.Y);
            if (hover && enabled) _renderer.Fill(row.X, row.Y, row.W, row.H, new Vector4(0.22f, 0.17f, 0.08f, 1));
            _renderer.Text(row.X + 8, row.Y + 7, label, enabled ? Ink : new Vector4(0.42f, 0.4f, 0.36f, 1), 1);
            if (hover) Hot("unit-menu:" + id + ":" + a.Id, row);
            if (enabled && _clicked == "unit-menu:" + id + ":" + a.Id) RunUnitMenuAction(id, a);
            itemY += 26;
        }
        // Same closing rule as the guild menu: "unit-menu-block" does not start with "unit-menu:",
        // so a click outside the items closes the menu.
        if (_clicked.Length > 0 && !_clicked.StartsWith("unit-menu:", StringComparison.Ordinal)) _unitMenuId = 0;
    }

    private void DrawDuelInvite()
    {
        if (_duelInviteFrom.Length == 0) return;
        string line1 = _duelInviteFrom + " challenges you to a duel.";
        // The box text states a duel rule, but nothing in this method enforces it.
        string line2 = "A duel ends at 1 health. Neither of you can die.";
        const float boxW = 400, boxH = 150;
        float fx = (UiWidth - boxW) * 0.5f, fy = UiHeight * 0.32f;
        // Like the guild invite, the screen is dimmed and a full-screen hot region is registered
        // before the box.
        _renderer.Fill(0, 0, UiWidth, UiHeight, new Vector4(0, 0, 0, 0.35f));
        Hot("duel-invite-block", new Rect(0, 0, UiWidth, UiHeight));
        _renderer.Fill(fx, fy, boxW, boxH, new Vector4(0.06f, 0.04f, 0.04f, 0.96f));
        Frame(new Rect(fx, fy, boxW, boxH), new Vector4(0.85f, 0.4f, 0.35f, 1), 2);
        _renderer.Fill(fx, fy, boxW, 26, new Vector4(0.20f, 0.10f, 0.09f, 1));
        _renderer.Text(fx + 10, fy + 5, "Duel Challenge", new Vector4(1f, 0.7f, 0.6f, 1), 2);
        float tw1 = _renderer.TextWidth(line1, 1);
        _renderer.Text(fx + (boxW - tw1) * 0.5f, fy + 44, line1, Ink, 1);
        float tw2 = _renderer.TextWidth(line2, 1);
        _renderer.Text(fx + (boxW - tw2) * 0.5f, fy + 62, line2, Dim, 1);
        if (Button("duel-invite-accept", new Rect(fx + 40, fy + boxH - 48, 140, 32), "Accept")) AcceptDuelInvite();
        if (Button("duel-invite-decline", new Rect(fx + boxW - 180, fy + boxH - 48, 140, 32), "Decline")) DeclineDuelInvite();
    }

    private void DrawDuelFrame()
    {
        if (_duelPhase.Length == 0) return;
        // "won" and "lost" get their own titles; any other phase, such as "start", shows "Duel".
        string text = _duelPhase == "won" ? "Victory" : _duelPhase == "lost" ? "Defeat" : "Duel";
        // Every phase other than "start" and "won" uses the yielded wording.
        string sub = _duelPhase == "start" ? "Duel with " + _duelOther + "!" : _duelPhase == "won" ? "You defeated " + _duelOther + "." : "You yielded to " + _duelOther + ".";
        var col = _duelPhase == "won" ? new Vector4(0.6f, 0.9f, 0.5f, 1) : _duelPhase == "lost" ? new Vector4(0.9f, 0.4f, 0.35f, 1) : new Vector4(1f, 0.82f, 0.4f, 1);
        float tw = _renderer.TextWidth(text, 3), sw = _renderer.TextWidth(sub, 1);
        // The banner fits the wider of the scale-3 title and the scale-1 subtitle plus 48 px of
        // padding, at a fixed 100 px from the top.
        float fw = System.Math.Max(tw, sw) + 48;
        float fx = (UiWidth - fw) * 0.5f, fy = 100;
        _renderer.Fill(fx, fy, fw, 58, new Vector4(0.05f, 0.04f, 0.05f, 0.9f));
        Frame(new Rect(fx, fy, fw, 58), col, 2);
        _renderer.Text(fx + (fw - tw) * 0.5f, fy + 8, text, col, 3);
        _renderer.Text(fx + (fw - sw) * 0.5f, fy + 36, sub, Ink, 1);
    }
}
