/*
 * Draws the chat box and several modal panels (main menu, ticket views, mail views, auction tabs)
 * as immediate-mode UI that is rebuilt on every call. Each panel lays out rectangles from fixed
 * offsets. It registers them through Hot, Button or Field and acts on clicks within the same pass,
 * so drawing and input handling happen together. Dispatcher methods choose a sub-view from a view
 * enum, and clicks move between views by reassigning that enum and often _focus. Buttons also send
 * Party, Ticket or auction requests to the server. Field ids such as 50, 84 and 120 to 123 match
 * the "field:N" hot names, and comparing _focus with those numbers decides which field shows as
 * focused.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Quaririx.Shared;

namespace Quaririx.Client;

internal sealed partial class ClientApp
{
    private void DrawChat()
    {
        // PlaceChat runs first because the box geometry is read from the
        // _chatX/_chatY/_chatW/_chatH fields it leaves behind.
        PlaceChat();
        float x = _chatX, y = _chatY, w = _chatW, h = _chatH;
        Rect box = new Rect(x, y, w, h);
        _chatRect = box;
        // The two tabs sit 20 units above the box so they overlap its top edge, and the resize
        // grip sits inside the bottom-right corner.
        Rect chatTab = new Rect(box.X + 14f, box.Y - 20f, 64f, 22f);
        Rect logTab  = new Rect(chatTab.X + chatTab.W + 4f, chatTab.Y, 64f, 22f);
        Rect resize  = new Rect(box.X + box.W - 24f, box.Y + box.H - 24f, 22f, 22f);

        Hot("chat-tab", chatTab);
        Hot("log-tab", logTab);
        Hot("chat-body", box);

        // Skins fall back in order: the "quest" parchment frame, then the "chat" frame, then plain
        // fills and outlines. The parchment flag also drives the text and scrollbar colours later
        // on.
        bool parchment = _renderer.HasFrame("quest");
        Vector4 tint = new Vector4(1f, 1f, 1f, _chatAlpha);
        if (parchment)
        {
            _renderer.BlitFrame("quest", chatTab.X, chatTab.Y, chatTab.W, chatTab.H, 40, tint);
            _renderer.BlitFrame("quest", logTab.X,  logTab.Y,  logTab.W,  logTab.H,  40, tint);
            _renderer.BlitFrame("quest", box.X,     box.Y,     box.W,     box.H,     40, tint);
        }
        else if (_renderer.HasFrame("chat"))
        {
            _renderer.BlitFrame("chat", chatTab.X, chatTab.Y, chatTab.W, chatTab.H, 8, tint);
            _renderer.BlitFrame("chat", logTab.X,  logTab.Y,  logTab.W,  logTab.H,  8, tint);
            _renderer.BlitFrame("chat", box.X,     box.Y,     box.W,     box.H,     12, tint);
        }
        else
        {
            _renderer.Fill(box.X, box.Y, box.W, box.H, new Vector4(0.02f, 0.02f, 0.03f, _chatAlpha));
            Frame(box, new Vector4(0.7f, 0.7f, 0.72f, _chatAlpha), 2);
            _renderer.Fill(chatTab.X, chatTab.Y, chatTab.W, chatTab.H, new Vector4(0.08f, 0.08f, 0.09f, _chatAlpha));
            _renderer.Fill(logTab.X,  logTab.Y,  logTab.W,  logTab.H,  new Vector4(0.08f, 0.08f, 0.09f, _chatAlpha));
            Frame(chatTab, new Vector4(0.7f, 0.7f, 0.72f, _chatAlpha), 1);
            Frame(logTab,  new Vector4(0.7f, 0.7f, 0.72f, _chatAlpha), 1);
        }
        Vector4 tabLit = parchment ? ParchmentInk : Gold;
        Vector4 tabDim = parchment ? ParchmentDim : Ink;
        // An unlocked box gets an extra outline, so the user can see it can be resized.
        if (!_chatLocked)
            Frame(box, parchment ? new Vector4(0.24f, 0.13f, 0.05f, 0.9f)
                                 : new Vector4(0.93f, 0.78f, 0.38f, 0.85f), 1);
        _renderer.Text(chatTab.X + 12f, chatTab.Y + 6f, "Chat", !_showLog ? tabLit : tabDim, 1.0f);
        _renderer.Text(logTab.X  + 16f, logTab.Y  + 6f, "Log",  _showLog ? tabLit : tabDim, 1.0f);

        // The transcript fills the box; the typing field docks along its bottom edge
        // only while chat is open, so a closed box reads as pure log.
        float pad = parchment ? Math.Max(22f, w * 0.07f) : 16f;
        float vpad = parchment ? Math.Max(14f, h * 0.08f) : 16f;
        float lineH = 16f;
        float top = box.Y + vpad;
        // While typing is possible, 32 is reserved above the bottom padding for the input
        // field, so the transcript never draws under it.
        float bottom = box.Y + box.H - (_chatOpen && !_showLog ? vpad + 32f : vpad);
        // Scroll offsets count lines back from the newest entry, so 0 shows the latest lines. With
        // 30 entries and 10 visible, the max scroll is 20; scroll 0 draws indices 20..29 and
        // scroll 20 draws 0..9.
        int visible = Math.Max(1, (int)((bottom - top) / lineH));
        int count = _showLog ? _log.Count : _chatLog.Count;
        _chatMaxScroll = Math.Max(0, count - visible);
        // The offset is clamped on every draw so it stays valid after the list shrinks or the box
        // grows. Log and chat each keep their own offset.
        if (_showLog) _logScroll = Math.Clamp(_logScroll, 0, _chatMaxScroll);
        else _chatScroll = Math.Clamp(_chatScroll, 0, _chatMaxScroll);
        int scroll = _showLog ? _logScroll : _chatScroll;
        int last = count - scroll;
        int first = Math.Max(0, last - visible);
        float ty = top;
        for (int i = first; i < last; i++)
        {
            string text = _showLog ? _log[i].Text : _chatLog[i].Item1;
            Vector4 col = _showLog ? _log[i].Color : _chatLog[i].Item2;
            // OnPaper recolours each line's own colour so it stays readable on the parchment skin.
            if (parchment) col = OnPaper(col);
            _renderer.Text(box.X + pad, ty, Fit(text, box.W - pad - 30f, 1f), col, 1f);
            ty += lineH;
        }

        // While the box is unlocked, the scroll track stops 4 units above the resize grip so the
        // two never overlap.
        float trackBottom = !_chatLocked ? Math.Min(bottom, resize.Y - 4f) : bottom;
        Rect track = new Rect(box.X + box.W - pad, top, 10f, Math.Max(18f, trackBottom - top));
        // The thumb's share of the track is clamped to at least 0.18 so a long history still
        // leaves a grabbable thumb. For example, with track height 200, 30 entries and 10 visible,
        // the thumb is about 66.7 tall with 133.3 of travel.
        float fraction = count <= visible ? 1f : Math.Clamp(visible / (float)Math.Max(1, count), 0.18f, 1f);
        float thumb = Math.Max(16f, track.H * fraction);
        float travel = Math.Max(0f, track.H - thumb);
        // Because the offset counts from the bottom, scroll 0 puts the thumb at the bottom of the
        // track (travel × 1) and the maximum scroll puts it at the top. With no scroll range the
        // thumb stays at the track top.
        float thumbTop = track.Y + (_chatMaxScroll == 0 ? 0f : travel * (1f - scroll / (float)_chatMaxScroll));
        // The track rectangle and thumb height are kept on the instance, not just in locals, so
        // they remain available after this draw.
        _chatTrack = track;
        _chatThumb = thumb;
        _renderer.Fill(track.X, track.Y, track.W, track.H, new Vector4(0.04f, 0.04f, 0.05f, 0.55f));
        _renderer.Fill(track.X, thumbTop, track.W, thumb, parchment ? ParchmentInk : Gold);

        if (!_chatLocked)
        {
            _renderer.Fill(resize.X, resize.Y, resize.W, resize.H, parchment ? ParchmentInk : Gold);
            _renderer.Fill(resize.X + 4f, resize.Y + 4f, 8f, 2f, new Vector4(0.55f, 0.38f, 0.18f, 1f));
            _renderer.Fill(resize.X + 8f, resize.Y + 8f, 4f, 2f, new Vector4(0.55f, 0.38f, 0.18f, 1f));
        }

        if (_chatOpen && !_showLog)
        {
            Rect field = new Rect(box.X + pad, box.Y + box.H - vpad - 24f, box.W - pad - 28f, 22f);
            Hot("field:50", field);
            // The field's opacity never drops below 0.25, so the typing area stays visible even
            // when the chat is made almost fully transparent.
            float panelA = Math.Clamp(_chatAlpha, 0.25f, 1f);
            _renderer.Fill(field.X, field.Y, field.W, field.H, new Vector4(0.05f, 0.05f, 0.06f, panelA));
            Frame(field, _focus == 50 ? (parchment ? ParchmentInk : Gold)
                                      : new Vector4(parchment ? 0.24f : 0.55f, parchment ? 0.13f : 0.55f, parchment ? 0.05f : 0.58f, panelA), 1);
            string shown = _chat.Length == 0 ? "" : _chat;
            // A trailing underscore acts as the caret, and it only appears while field 50 has
            // focus.
            if (_focus == 50) shown += "_";
            _renderer.Text(field.X + 8f, field.Y + 4f, Fit(shown, field.W - 16f, 2f), Ink, 2f);
            // The command hint only shows on an empty field, and it is offset so it clears the
            // caret.
            if (_chat.Length == 0) _renderer.Text(field.X + 28f, field.Y + 8f, "/w name   /y   /g   /p   /a", new Vector4(0.7f, 0.66f, 0.55f, 0.85f), 1f);
        }

        Hot("chat-scroll", track);
        if (!_chatLocked)
            Hot("chat-size", resize);

        if (!_chatMenu) return;
        float btnH = 22f;
        // The menu height is 10 + 22 + 4 + 22 + 8 = 66, or 96 when the transparency slider row is
        // open.
        float menuH = 10f + btnH + 4f + btnH + 8f + (_chatAlphaOpen ? 30f : 0f);
        float menuY = chatTab.Y - menuH - 4f;
        // The menu opens above the tabs, but flips below them if that would put its top edge above
        // y = 8. For example, with chatTab.Y = 50 the menu would start at -20, so it opens at 78
        // instead.
        if (menuY < 8f) menuY = chatTab.Y + chatTab.H + 6f;
        Rect panel = new Rect(chatTab.X, menuY, 168f, menuH);
        Rect trans = new Rect(panel.X + 6f, panel.Y + 6f, panel.W - 12f, btnH);
        Rect lockB = new Rect(panel.X + 6f, trans.Y + btnH + 4f, panel.W - 12f, btnH);
        if (parchment) _renderer.BlitFrame("quest", panel.X, panel.Y, panel.W, panel.H, 40, Vector4.One);
        else { _renderer.Fill(panel.X, panel.Y, panel.W, panel.H, new Vector4(0.08f, 0.07f, 0.06f, 0.96f)); Frame(panel, Gold, 1); }
        Button("chat-trans", trans, "Transparency");
        Button("chat-lock", lockB, _chatLocked ? "Unlock" : "Lock");
        if (!_chatAlphaOpen) return;
        // The slider rectangle is stored on the instance rather than kept local, which keeps its
        // position available beyond this draw.
        _chatSlider = new Rect(panel.X + 10, lockB.Y + btnH + 8f, panel.W - 20, 18);
        DrawSlider("chat-alpha", _chatSlider, _chatAlpha);
    }

    private void DrawMenu()
    {
        // The panel is a fixed 400 × 420 box centred on the UI surface.
        Rect panel = new Rect(UiWidth * 0.5f - 200f, UiHeight * 0.5f - 210f, 400f, 420f);
        ParchmentPanel(panel, "Menu");
        Rect settings = new Rect(panel.X + panel.W - 48f, panel.Y + 10f, 36f, 36f);
        if (Button("menu-settings", settings, "")) _settingsOpen = true;
        DrawCog(settings);
        // Buttons advance 46 units each, which is a 36-unit button plus a 10-unit gap.
        float y = panel.Y + 72f;
        if (Button("menu-return", new Rect(panel.X + 48f, y, 304f, 36f), "Return")) _menuOpen = false;
        y += 46f;
        if (Button("menu-party", new Rect(panel.X + 48f, y, 304f, 36f), "Party"))
        { _menuOpen = false; _partyOpen = true; _focus = -1; Send(PacketType.Party, new PartyRequest { Op = "sync" }, true); }
        y += 46f;
        // Stuck does not act straight away; it only raises the confirmation flag and closes the
        // menu.
        if (Button("menu-stuck", new Rect(panel.X + 48f, y, 304f, 36f), "Stuck")) { _menuOpen = false; _focus = -1; _confirmStuck = true; }
        y += 46f;
        if (Button("menu-chars", new Rect(panel.X + 48f, y, 304f, 36f), "Exit to Character Selection")) ExitToCharacters();
        y += 46f;
        if (Button("menu-quit", new Rect(panel.X + 48f, y, 304f, 36f), "Exit to Desktop")) _window.Close();
        if (Button("menu-ticket", new Rect(panel.X + 48f, panel.Y + panel.H - 48f, 304f, 24f), "Submit a ticket")) OpenOwnTicket();
    }
    private void DrawMailBadge()
    {
        // The badge hides when nothing is unread and whenever any mail view is already open.
        if (_mailUnread <= 0 || _mailView != MailView.None) return;
        Rect badge = new Rect(UiWidth - 56f, 52f, 40f, 32f);
        if (Button("mail-badge", badge, "")) OpenMail();
        DrawEnvelope(badge);
        _renderer.Text(badge.X + 30f, badge.Y + 2f, _mailUnread.ToString(), Gold);
    }
    private void DrawMailIcon()
    {
        // Staff mode needs a local player whose role passes AccountRanks.Tickets and the
        // staff-mail flag. The player-mail flag only counts when staff mode is off, so at most one
        // behaviour applies.
        bool staff = _localPlayer != null && AccountRanks.Tickets(_localPlayer.Role) && _ticketStaffMail;
        bool player = _ticketPlayerMail && !staff;
        if (!staff && !player) return;
        // This icon sits at y = 16, directly above the unread-mail badge at y = 52, in the same
        // right-hand column.
        Rect box = new Rect(UiWidth - 56f, 16f, 40f, 32f);
        if (Button("ticket-mail", box, "")) { if (staff) OpenTicketInbox(); else OpenOwnTicket(); }
        DrawEnvelope(box);
    }
    private void DrawEnvelope(Rect box)
    {
        float x = box.X + 8, y = box.Y + 8;
        // The envelope is built from three fills: a 24 × 16 gold block, a dark 20 × 12 inset, and
        // two short gold bars that suggest the flap.
        _renderer.Fill(x, y, 24, 16, Gold);
        _renderer.Fill(x + 2, y + 2, 20, 12, new Vector4(0.16f, 0.12f, 0.07f, 1));
        _renderer.Fill(x + 4, y + 6, 7, 2, Gold); _renderer.Fill(x + 13, y + 6, 7, 2, Gold);
    }
    // The player thread and the staff inbox are two faces of one mailbox; the
    // switch is just which view the panel is drawing.
    private void DrawTicket()
    {
        // Any view other than Inbox or Compose, including None, falls through to the thread view.
        if (_ticketView == TicketView.Inbox) { DrawTicketInbox(); return; }
        if (_ticketView == TicketView.Compose) { DrawTicketCompose(); return; }
        DrawTicketChat();
    }
    private void DrawTicketCompose()
    {
        Rect panel = new Rect(UiWidth * 0.5f - 220f, UiHeight * 0.5f - 120f, 440f, 200f);
        Panel(panel, "Submit a ticket");
        float x = panel.X + 20f, y = panel.Y + 48f;
        // Field 84 is shared by the compose view and the thread view. TicketTail keeps the end of
        // the text visible once it outgrows the box.
        Field("field:84", new Rect(x, y, 400, 32), TicketTail(_ticketText, 384f), 84);
        y += 48f;
        if (Button("ticket-send", new Rect(x, y, 140, 32), "Send")) SendTicketLine();
        if (Button("ticket-cancel", new Rect(x + 156, y, 140, 32), "Cancel")) { _ticketView = TicketView.None; _focus = -1; }
    }
    private void DrawTicketInbox()
    {
        Rect panel = new Rect(UiWidth * 0.5f - 200f, UiHeight * 0.5f - 180f, 400f, 360f);
        Panel(panel, "Tickets");
        float y = panel.Y + 44f;
        if (_ticketList.Count == 0) _renderer.Text(panel.X + 20, y, "No open tickets.", Dim);
        // At most 8 summaries are drawn; the rest of the list is not shown.
        for (int i = 0; i < _ticketList.Count && i < 8; i++)
        {
            TicketSummaryDto t = _ticketList[i];
            _renderer.Text(panel.X + 16, y, Fit(t.Name, 160, 1), Gold);
            _renderer.Text(panel.X + 16, y + 14, Fit(t.Preview, 220, 1), Dim);
            if (Button("ticket-open:" + t.Id, new Rect(panel.X + 260, y, 120, 28), "Respond"))
            {
                // Responding marks the thread as closable from this side, clears the old lines and
                // typed text, focuses field 84, and asks the server to "open" that ticket.
                _ticketThread = t.Id; _ticketCanClose = true; _ticketView = TicketView.Thread;
                _ticketLines.Clear(); _ticketText = ""; _focus = 84;
                Send(PacketType.Ticket, new TicketRequest { Op = "open", Id = t.Id }, true);
            }
            y += 36f;
        }
        if (Button("ticket-inbox-back", new Rect(panel.X + panel.W * 0.5f - 70, panel.Y + panel.H - 48, 140, 32), "Back")) _ticketView = TicketView.None;
    }
    private void DrawTicketChat()
    {
        Rect panel = new Rect(UiWidth * 0.5f - 200f, UiHeight * 0.5f - 200f, 400f, 420f);
        Panel(panel, "Ticket");
        float x = panel.X + 16f;
        // The input row is anchored 100 units above the panel bottom, or 148 when the full-width
        // Close Ticket button also needs room.
        float bottom = panel.Y + panel.H - (_ticketCanClose ? 148 : 100);
        float y = panel.Y + 40f;
        // Only the last 5 lines are considered. DrawWrapped returns the next y, so the loop also
        // stops early once the text reaches 8 units above the input field, with a 4-unit gap
        // between messages.
        int s = Math.Max(0, _ticketLines.Count - 5);
        for (int i = s; i < _ticketLines.Count && y < bottom - 8; y += 4, i++)
        {
            TicketLineDto l = _ticketLines[i];
            y = DrawWrapped(l.Name + ": " + l.Text, x, y, panel.W - 40, l.Staff ? Gold : Ink, 1);
        }
        Field("field:84", new Rect(x, bottom, 368, 28), TicketTail(_ticketText, 352f), 84);
        if (Button("ticket-send", new Rect(x, bottom + 36, 120, 28), "Send")) SendTicketLine();
        // With _ticketCanClose set, the button reads "Back" and returns to the inbox; otherwise it
        // reads "Close" and dismisses the ticket panel.
        if (Button("ticket-back", new Rect(x + 132, bottom + 36, 120, 28), _ticketCanClose ? "Back" : "Close")) { _ticketView = _ticketCanClose ? TicketView.Inbox : TicketView.None; _focus = -1; }
        if (_ticketCanClose && Button("ticket-close", new Rect(x, panel.Y + panel.H - 48, 368, 32), "Close Ticket")) Send(PacketType.Ticket, new TicketRequest { Op = "close", Id = _ticketThread }, true);
    }
    private string TicketTail(string text, float width)
    {
        // Text that already fits is returned unchanged.
        if (_renderer.TextWidth(text) <= width) return text;
        while (text.Length > 1 && _renderer.TextWidth(text) > width) text = text[1..];
        return text;
    }
    private void DrawMail()
    {
        if (_mailView == MailView.Read) { DrawMailRead(); return; }
        if (_mailView == MailView.Compose) { DrawMailCompose(); return; }
        DrawMailBox();
    }
    private void DrawMailBox()
    {
        Rect panel = new Rect(UiWidth * 0.5f - 240f, UiHeight * 0.5f - 220f, 480f, 440f);
        Panel(panel, "Mailbox");
        float y = panel.Y + 40f;
        if (Button("mail-tab-in", new Rect(panel.X + 16, y, 100, 28), "Inbox", _mailTab == 0 ? Gold : Dim)) _mailTab = 0;
        if (Button("mail-tab-out", new Rect(panel.X + 124, y, 100, 28), "Sent", _mailTab == 1 ? Gold : Dim)) _mailTab = 1;
        if (Button("mail-compose", new Rect(panel.X + panel.W - 132, y, 116, 28), "Compose")) StartCompose();
        y += 40f;
        // A null _mailBox gives a fresh empty list, so the empty-box message shows instead of
        // failing.
        List<MailSummaryDto> list = _mailTab == 0 ? _mailBox?.Inbox ?? new() : _mailBox?.Sent ?? new();
        if (list.Count == 0) _renderer.Text(panel.X + 20, y, _mailTab == 0 ? "Your inbox is empty." : "You have sent no mail.", Dim);
        // Up to 8 rows are drawn, each 40 tall with a 44-unit stride.
        for (int i = 0; i < list.Count && i < 8; i++)
        {
            MailSummaryDto m = list[i];
            Rect row = new Rect(panel.X + 16, y, panel.W - 32, 40);
            Hot("mail-row:" + m.Id, row);
            if (row.Contains(UiMouse.X, UiMouse.Y)) _renderer.Fill(row.X, row.Y, row.W, row.H, new Vector4(0.2f, 0.16f, 0.1f, 0.5f));
            // Unread inbox rows show their sender in gold; sent mail always uses ink.
            _renderer.Text(row.X + 6, row.Y + 4, Fit(_mailTab == 0 ? $"From {m.From}" : $"To {m.To}", 200, 1), _mailTab == 0 && !m.Read ? Gold : Ink);
            _renderer.Text(row.X + 6, row.Y + 20, Fit(m.Subject.Length == 0 ? "(no subject)" : m.Subject, 250, 1), Dim);
            // For example, 1 gives "1 item", 3 gives "3 items", and 0 gives an empty tag with
            // nothing drawn.
            string tag = m.ItemCount > 0 ? m.ItemCount + (m.ItemCount == 1 ? " item" : " items") : "";
            // rx is 60 units in from the row's right edge, which leaves room for the 46-wide Open
            // button. The item tag is right-aligned to rx, and the money amount goes left of the
            // tag with an 8-unit gap when a tag is present.
            float rx = row.X + row.W - 60;
            if (m.Copper > 0)
            {
                float moW = (tag.Length > 0 ? _renderer.TextWidth(tag) + 8 : 0) + MoneyWidth(m.Copper);
                DrawMoney(rx - moW, row.Y + 4, m.Copper, Gold);
            }
            if (tag.Length > 0) _renderer.Text(rx - _renderer.TextWidth(tag), row.Y + 4, tag, Gold);
            if (Button("mail-open:" + m.Id, new Rect(row.X + row.W - 52, row.Y + 6, 46, 28), "Open")) OpenMailMessage(m.Id);
            y += 44f;
        }
        if (Button("mail-close", new Rect(panel.X + panel.W * 0.5f - 70, panel.Y + panel.H - 44, 140, 32), "Close")) { _mailView = MailView.None; _focus = -1; }
    }
    private void DrawMailRead()
    {
        Rect panel = new Rect(UiWidth * 0.5f - 240f, UiHeight * 0.5f - 220f, 480f, 440f);
        Panel(panel, "Mail");
        MailMessageDto? m = _mailOpen;
        // If the opened message is not available, the view falls back to the mailbox list for the
        // next draw.
        if (m == null) { _mailView = MailView.Box; return; }
        float x = panel.X + 20f, y = panel.Y + 44f;
        _renderer.Text(x, y, Fit("From: " + m.From, panel.W - 40, 1), Ink);
        y += 16f; _renderer.Text(x, y, Fit("To: " + m.To, panel.W - 40, 1), Ink);
        y += 16f; _renderer.Text(x, y, Fit("Subject: " + (m.Subject.Length == 0 ? "(no subject)" : m.Subject), panel.W - 40, 1), Gold);
        y += 22f; y = DrawWrapped(m.Text.Length == 0 ? "(no message)" : m.Text, x, y, panel.W - 40, Ink);
        y += 8f;
        if (m.Copper > 0 || m.Items.Count > 0)
        {
            _renderer.Text(x, y, "Attached", Gold); y += 16f;
            if (m.Copper > 0) { DrawMoney(x + 8, y, m.Copper, Ink); y += 14f; }
            foreach (BagSlotDto b in m.Items) { _renderer.Text(x + 8, y, Fit(ItemName(b.ItemId) + " x" + b.Count, panel.W - 56, 1), Ink); y += 14f; }
        }
        float by = panel.Y + panel.H - 44;
        // Claim only appears on incoming mail that has not been claimed and carries copper or
        // items.
        if (!m.Outgoing && !m.Claimed && (m.Copper > 0 || m.Items.Count > 0) && Button("mail-claim", new Rect(panel.X + 20, by, 120, 32), "Claim")) ClaimMail();
        if (!m.Outgoing && m.Claimed) _renderer.Text(panel.X + 20, by + 8, "Claimed", Dim);
        if (Button("mail-del", new Rect(panel.X + 150, by, 120, 32), "Delete")) DeleteMail(m.Id);
        if (Button("mail-back", new Rect(panel.X + 280, by, 120, 32), "Back")) { _mailView = MailView.Box; _focus = -1; }
    }
    private void DrawMailCompose()
    {
        Rect panel = new Rect(UiWidth * 0.5f - 260f, UiHeight * 0.5f - 250f, 520f, 500f);
        Panel(panel, "New mail");
        float x = panel.X + 20f, y = panel.Y + 44f;
        _renderer.Text(x, y + 6, "To", Dim);      Field("field:120", new Rect(x + 70, y, 200, 26), _mailTo, 120);      y += 34f;
        _renderer.Text(x, y + 6, "Subject", Dim); Field("field:121", new Rect(x + 70, y, panel.W - 110, 26), _mailSubject, 121); y += 34f;
        _renderer.Text(x, y, "Message", Dim); Field("field:122", new Rect(x, y + 16, panel.W - 40, 90), _mailBody, 122); y += 116f;
        _renderer.Text(x, y + 6, "Gold", Dim);    Field("field:123", new Rect(x + 70, y, 100, 26), _mailGold, 123);   _renderer.Text(x + 180, y + 6, "of ", Dim); DrawMoney(x + 180 + _renderer.TextWidth("of "), y + 6, _localPlayer?.Copper ?? 0, Dim); y += 34f;
        _renderer.Text(x, y, "Attach an item (optional)", Dim); y += 18f;
        if (_localPlayer != null)
        {
            // The bag is shown as a 6 × 4 grid of 24 slots on a 44-unit pitch. Indices beyond the
            // bag's length are drawn as empty slots.
            for (int i = 0; i < 24; i++)
            {
                int col = i % 6, row = i / 6;
                Rect b = new Rect(x + col * 44, y + row * 44, 40, 40);
                BagSlotDto? slot = i < _localPlayer.Bag.Count ? _localPlayer.Bag[i] : null;
                ItemButton("mail-item:" + i, b, slot, "");
                if (_mailItem == i) Frame(b, Gold, 3);
                // Clicking a slot toggles it as the single attachment, and clicking it again
                // clears the selection back to -1. Bound items cannot be picked, and an empty slot
                // index is selectable too.
                if (_clicked == "mail-item:" + i) { if (slot == null || !slot.Bound) _mailItem = _mailItem == i ? -1 : i; }
            }
        }
        float by = panel.Y + panel.H - 44;
        if (Button("mail-send", new Rect(panel.X + 20, by, 140, 32), "Send")) SendMail();
        if (Button("mail-cancel", new Rect(panel.X + 170, by, 140, 32), "Cancel")) { _mailView = MailView.Box; _focus = -1; }
    }
    private void DrawAuction()
    {
        if (_auctionView == AuctionView.Sell) { DrawAuctionSell(); return; }
        if (_auctionView == AuctionView.Mine) { DrawAuctionMine(); return; }
        DrawAuctionBrowse();
    }
    private void DrawAuctionTabs(Rect panel, float y)
    {
        bool browse = _auctionView == AuctionView.Browse;
        bool sell = _auctionView == AuctionView.Sell;
        bool mine = _auctionView == AuctionView.Mine;
        // Switching to Browse resets the scroll and sends a fresh browse request. Sell clears the
        // chosen item and focus, and My Auctions resets its own scroll.
        if (Button("auc-tab-browse", new Rect(panel.X + 16, y, 110, 28), "Browse", browse ? Gold : Dim)) { _auctionView = AuctionView.Browse; _auctionScroll = 0; SendAuctionBrowse(); }
        if (Button("auc-tab-sell", new Rect(panel.X + 132, y, 110, 28), "Sell", sell ? Gold : Dim)) { _auctionView = AuctionView.Sell; _auctionItem = -1; _focus = -1; }
        // The tab label adds the listing count only when auction data exists and the seller has at
        // least one listing.
        if (Button("auc-tab-mine", new Rect(panel.X + 248, y, 130, 28), _auction != null && _auction.Mine.Count > 0 ? $"My Auctions ({_auction.Mine.Count})" : "My Auctions", mine ? Gold : Dim)) { _auctionView = AuctionView.Mine; _auctionMineScroll = 0; }
    }
    private string AuctionTime(long expires)
    {
        // The time left is computed against the current Unix time in seconds.
        long left = expires - DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        if (left <= 0) return "ending";
        long hours = left / 3600;
        // Whole hours are floored, so 5400 seconds left shows as "1h".
        if (hours >= 1) return hours + "h";
        // Anything under an hour shows in minutes with a minimum of 1, so 30 seconds shows as
        // "1m".
        long minutes = Math.Max(1, left / 60);
        return minutes + "m";
    }
}
