/*
 * Draws the auction house's three screens and the settings screen, in immediate mode: each method
 * lays out its widgets and also reacts to clicks that `Button` or `_clicked` report in the same
 * pass. The auction screens read the cached `_auction` lists and hand actions to request methods
 * such as `SendAuctionBrowse`, `BidAuction` and `CancelAuction`. The settings screen draws its
 * body inside a clip and sets its scroll limit only after the content is laid out, so the next
 * frame clamps against that value. `DrawSlider` and `DrawWrapped` are layout helpers shared with
 * the rest of the client.
 */
using System.Numerics;
using Silk.NET.Input;
using Quaririx.Shared;

namespace Quaririx.Client;

internal sealed partial class ClientApp
{
    // ------------------------------------------------------------------
    // Auction house screens: Browse with search, Sell, My Auctions.
    // ------------------------------------------------------------------

    private void DrawAuctionBrowse()
    {
        // The panel is a fixed 760x500 box centred on the UI; every later position is an offset
        // from its corner.
        var panel = new Rect(UiWidth * 0.5f - 380, UiHeight * 0.5f - 250, 760, 500);
        Panel(panel, "Auction House");
        DrawAuctionTabs(panel, panel.Y + 34);

        var y = panel.Y + 70;
        _renderer.Text(panel.X + 16, y + 6, "Search", Dim);
        // The id number 200 in "field:200" matches the `_focus` value that field uses, the same
        // pairing the bid box uses with 203.
        Field("field:200", new Rect(panel.X + 66, y, 200, 26), _auctionQuery, 200);
        if (Button("auc-search", new Rect(panel.X + 272, y, 80, 26), "Search"))
        {
            // A new search starts again from the top, because the old scroll offset may be past
            // the end of the shorter result list.
            _auctionScroll = 0;
            SendAuctionBrowse();
        }
        _renderer.Text(panel.X + panel.W - 120, y + 6, "You have", Gold);
        // With no local player the balance is shown as zero copper.
        DrawMoney(panel.X + panel.W - 120 + _renderer.TextWidth("You have "), y + 6, _localPlayer?.Copper ?? 0, Gold);
        y += 34;

        // Category buttons down the left column.
        const float catWidth = 150;
        for (int i = 0; i < AuctionCategories.List.Length; i++)
        {
            var cat = AuctionCategories.List[i];
            bool active = _auctionCategory.Equals(cat, StringComparison.OrdinalIgnoreCase);
            // The category whose name matches `_auctionCategory`, ignoring case, is drawn in gold
            // to mark it as selected.
            if (Button("auc-cat:" + cat, new Rect(panel.X + 16, y + i * 30, catWidth, 26), cat, active ? Gold : ButtonInk))
            {
                _auctionCategory = cat;
                _auctionScroll = 0;
                SendAuctionBrowse();
            }
        }

        // The list area takes the space right of the category column down to 56 px above the panel
        // bottom. Here y is panel.Y + 104, so the area is 500 - 104 - 56 = 340 px tall.
        var area = new Rect(panel.X + catWidth + 26, y, panel.W - catWidth - 42, panel.H - (y - panel.Y) - 56);
        // The list rectangle is kept in a field so code outside this draw pass can use it.
        _auctionRect = area;
        _renderer.Fill(area.X, area.Y, area.W, area.H, new Vector4(0.04f, 0.035f, 0.05f, 0.7f));
        Frame(area, new Vector4(0.3f, 0.26f, 0.16f, 1), 2);

        // A missing `_auction` reply is treated as an empty list, so the layout and scroll maths
        // below still run.
        var listings = _auction?.Listings ?? new List<AuctionLineDto>();
        if (listings.Count == 0)
        {
            _renderer.Text(area.X + 12, area.Y + 12, "No auctions match.", Dim);
        }

        // Each row takes 44 px (a 40 px row plus a 4 px gap), and 8 px of the area is padding.
        // With 10 listings in the 340 px area the limit is 440 - 332 = 108 px. When everything
        // fits, the limit is 0.
        int maxScroll = (int)Math.Max(0f, listings.Count * 44f - (area.H - 8));
        _auctionMaxScroll = maxScroll;
        // The clamp runs each frame, so a list that shrinks pulls an old offset back into range.
        _auctionScroll = Math.Clamp(_auctionScroll, 0, maxScroll);

        float rowY = area.Y + 4 - _auctionScroll;
        for (int i = 0; i < listings.Count; i++)
        {
            var listing = listings[i];
            var row = new Rect(area.X + 4, rowY, area.W - 12, 40);
            // Any row that is even partly outside the area is skipped entirely rather than
            // clipped. `rowY` still advances so the rows below keep their places.
            if (row.Y < area.Y - 0.5f || row.Y + 44f > area.Y + area.H + 0.5f)
            {
                rowY += 44f;
                continue;
            }

            bool hover = row.Contains(UiMouse.X, UiMouse.Y);
            if (hover) _renderer.Fill(row.X, row.Y, row.W, row.H, new Vector4(0.25f, 0.16f, 0.1f, 0.5f));

            var (r, g, b) = ItemRgb(listing.ItemId);
            // Both text lines are cut to 230 px by `Fit` so they end before the price column at x
            // + 250.
            _renderer.Text(row.X + 6, row.Y + 4, Fit(ItemName(listing.ItemId) + (listing.Count > 1 ? " x" + listing.Count : ""), 230), new Vector4(r, g, b, 1));
            _renderer.Text(row.X + 6, row.Y + 20, Fit("Seller " + listing.Seller + (listing.LevelReq > 0 ? "   Lv " + listing.LevelReq : ""), 230), Dim);

            // Current bid (or "no bids") and the buyout if one is set.
            if (listing.Bid > 0)
            {
                // The bid is drawn in gold when `Leading` is set, and in normal ink otherwise.
                _renderer.Text(row.X + 250, row.Y + 4, "Bid", listing.Leading ? Gold : Ink);
                DrawMoney(row.X + 250 + _renderer.TextWidth("Bid "), row.Y + 4, listing.Bid, listing.Leading ? Gold : Ink);
            }
            else
            {
                _renderer.Text(row.X + 250, row.Y + 4, "no bids", Ink);
            }
            if (listing.Buyout > 0)
            {
                _renderer.Text(row.X + 250, row.Y + 20, "Buyout", Dim);
                DrawMoney(row.X + 250 + _renderer.TextWidth("Buyout "), row.Y + 20, listing.Buyout, Dim);
            }
            else
            {
                _renderer.Text(row.X + 250, row.Y + 20, "no buyout", Dim);
            }

            _renderer.Text(row.X + 350, row.Y + 12, AuctionTime(listing.Expires), Dim);

            // The player's own listings get neither Bid nor Buy buttons.
            bool mine = listing.Mine;
            if (!mine)
            {
                if (Button("auc-bid:" + listing.Id, new Rect(row.X + row.W - 150, row.Y + 6, 66, 26), "Bid"))
                {
                    _auctionBidOn = listing.Id;
                    // The bid box is filled in with the lowest bid likely to be accepted: the
                    // current bid plus `Auction.MinBidIncrement`, or the start bid when nobody has
                    // bid yet. Setting `_focus` to 203 puts typing straight into "field:203".
                    _auctionBidAmount = (listing.Bid > 0 ? listing.Bid + Auction.MinBidIncrement(listing.Bid) : listing.StartBid).ToString();
                    _focus = 203;
                }
            }
            if (!mine && listing.Buyout > 0)
            {
                // Buy appears only when the seller set a buyout.
                if (Button("auc-buy:" + listing.Id, new Rect(row.X + row.W - 80, row.Y + 6, 74, 26), "Buy"))
                {
                    BuyoutAuction(listing.Id);
                }
            }
            // The tooltip is drawn after the row's buttons.
            if (hover) TipItem(listing.ItemId, null, true);

            // An open bid box hangs to the left of the buttons.
            if (_auctionBidOn == listing.Id)
            {
                // The box sits 18 px below the row top, anchored to the right edge of the area and
                // not to the row.
                var box = new Rect(area.X + area.W - 232, row.Y + 44f - 26, 66, 22);
                Field("field:203", box, _auctionBidAmount, 203);
                if (Button("auc-bidok:" + listing.Id, new Rect(box.X + 72, box.Y, 60, 22), "Place"))
                {
                    BidAuction(listing.Id);
                }
                if (Button("auc-bidno:" + listing.Id, new Rect(box.X + 136, box.Y, 60, 22), "Cancel"))
                {
                    // Cancel closes the box and clears focus so later typing does not go into the
                    // hidden field.
                    _auctionBidOn = -1;
                    _focus = -1;
                }
            }
            rowY += 44f;
        }
        if (maxScroll > 0)
        {
            // The thumb is the visible share of the total height, with a 20 px minimum. For
            // example 340 * 340 / 440 ≈ 263 px for 10 rows.
            float barH = Math.Max(20, area.H * area.H / (listings.Count * 44f));
            // The thumb moves through the free track length in proportion to scroll / maxScroll.
            // This line runs only when maxScroll > 0, so the division is never by zero.
            float barY = area.Y + (area.H - barH) * ((float)_auctionScroll / maxScroll);
            _renderer.Fill(area.X + area.W - 6, area.Y, 6, area.H, new Vector4(0.14f, 0.11f, 0.07f, 1));
            _renderer.Fill(area.X + area.W - 6, barY, 6, barH, Gold);
        }

        if (Button("auc-close", new Rect(panel.X + panel.W - 130, panel.Y + panel.H - 40, 114, 26), "Close"))
        {
            _auctionView = AuctionView.None;
            _focus = -1;
        }
    }

    private void DrawAuctionSell()
    {
        // The sell screen uses a 680x500 panel, narrower than the browse screen's 760 px.
        var panel = new Rect(UiWidth * 0.5f - 340, UiHeight * 0.5f - 250, 680, 500);
        Panel(panel, "Auction House");
        DrawAuctionTabs(panel, panel.Y + 34);

        // The bag squares, click one to pick it.
        var y = panel.Y + 72;
        _renderer.Text(panel.X + 16, y, "Pick an item from your bags", Dim);
        y += 22;
        if (_localPlayer != null)
        {
            const int cols = 6;
            // The bag is shown as 24 squares, 6 columns by 4 rows on a 46 px grid. Slots past
            // `Bag.Count` are drawn empty.
            for (int slot = 0; slot < 24; slot++)
            {
                int cx = slot % cols;
                int cy = slot / cols;
                var sq = new Rect(panel.X + 16 + cx * 46, y + cy * 46, 42, 42);
                BagSlotDto? item = slot < _localPlayer.Bag.Count ? _localPlayer.Bag[slot] : null;
                ItemButton("auc-item:" + slot, sq, item);
                if (_auctionItem == slot) Frame(sq, Gold, 3);
                // Clicking a slot selects it, and clicking it again clears the selection to -1.
                // Bound items cannot be selected, but an empty square can.
                if (_clicked == "auc-item:" + slot && (item == null || !item.Bound))
                {
                    _auctionItem = _auctionItem == slot ? -1 : slot;
                }
            }
        }

        // The sell details down the right.
        float dx = panel.X + 16 + 6 * 46 + 30;
        // The details column starts at panel.X + 322, just right of the six 46 px bag columns.
        float dy = panel.Y + 92;
        _renderer.Text(dx, dy, "Start bid", Dim);
        Field("field:201", new Rect(dx + 90, dy - 6, 120, 26), _auctionStart, 201);
        dy += 36;
        _renderer.Text(dx, dy, "Buyout", Dim);
        Field("field:202", new Rect(dx + 90, dy - 6, 120, 26), _auctionBuyout, 202);
        _renderer.Text(dx, dy + 22, "Optional. Leave blank for bid only.", Dim);
        dy += 56;
        _renderer.Text(dx, dy, "Duration", Dim);
        for (int i = 0; i < Auction.Hours.Length; i++)
        {
            int hours = Auction.Hours[i];
            bool on = _auctionHours == hours;
            // Each duration in `Auction.Hours` gets a 68 px button 74 px apart. The one equal to
            // `_auctionHours` is gold.
            if (Button("auc-hours:" + hours, new Rect(dx + 90 + i * 74, dy - 6, 68, 26), hours + "h", on ? Gold : ButtonInk))
            {
                _auctionHours = hours;
            }
        }
        dy += 34;

        // The deposit that will be taken, and the cash it is against.
        if (_auctionItem >= 0 && _localPlayer != null && _auctionItem < _localPlayer.Bag.Count && _localPlayer.Bag[_auctionItem].Has
            && _content.Items.TryGetValue(_localPlayer.Bag[_auctionItem].ItemId, out var sellDef))
        {
            // The deposit is recomputed every frame from the item definition, the stack count and
            // the chosen duration, so it follows changes to the duration at once.
            int deposit = Auction.Deposit(sellDef, _localPlayer.Bag[_auctionItem].Count, _auctionHours);
            // The deposit turns red when the player's copper is below it.
            var depositCol = _localPlayer.Copper >= deposit ? Gold : new Vector4(0.9f, 0.4f, 0.4f, 1);
            string lead = "Deposit: ";
            _renderer.Text(dx, dy, lead, depositCol);
            float dxp = dx + _renderer.TextWidth(lead);
            DrawMoney(dxp, dy, deposit, depositCol);
            // Each later piece starts where the previous one ended, using `MoneyWidth`. This
            // produces "Deposit: X (of Y)" with the closing bracket 2 px past the balance.
            float afterDeposit = dxp + MoneyWidth(deposit);
            _renderer.Text(afterDeposit + 6, dy, "(of", Dim);
            DrawMoney(afterDeposit + 6 + _renderer.TextWidth("(of "), dy, _localPlayer.Copper, Dim);
            _renderer.Text(afterDeposit + 6 + _renderer.TextWidth("(of ") + MoneyWidth(_localPlayer.Copper) + 2, dy, ")", Dim);
        }
        else
        {
            // This text shows when no slot is selected, the slot is out of range or empty, or the
            // item id has no definition.
            _renderer.Text(dx, dy, "Select a bag item to see the deposit.", Dim);
        }

        if (Button("auc-list", new Rect(panel.X + 16, panel.Y + panel.H - 40, 150, 30), "List Auction"))
        {
            // Listing reads the selection, price fields and duration from the fields this screen
            // edits.
            ListAuctionItem();
        }
        if (Button("auc-sell-back", new Rect(panel.X + 176, panel.Y + panel.H - 40, 120, 30), "Back"))
        {
            // Back returns to Browse instead of closing the auction house.
            _auctionView = AuctionView.Browse;
            _focus = -1;
        }
    }

    private void DrawAuctionMine()
    {
        var panel = new Rect(UiWidth * 0.5f - 340, UiHeight * 0.5f - 250, 680, 500);
        Panel(panel, "Auction House");
        DrawAuctionTabs(panel, panel.Y + 34);

        var y = panel.Y + 70;
        // The list area starts 70 px below the panel top and ends 56 px above its bottom, so it is
        // 374 px tall.
        var area = new Rect(panel.X + 16, y, panel.W - 32, panel.H - (y - panel.Y) - 56);
        _auctionMineRect = area;
        _renderer.Fill(area.X, area.Y, area.W, area.H, new Vector4(0.04f, 0.035f, 0.05f, 0.7f));
        Frame(area, new Vector4(0.3f, 0.26f, 0.16f, 1), 2);

        var mine = _auction?.Mine ?? new List<AuctionLineDto>();
        if (mine.Count == 0)
        {
            _renderer.Text(area.X + 12, area.Y + 12, "You have no active auctions.", Dim);
        }

        // Rows here are 46 px apart, not 44 as on the browse screen, so the limit is count * 46 -
        // 366. For example 10 auctions give 460 - 366 = 94.
        int maxScroll = (int)Math.Max(0f, mine.Count * 46f - (area.H - 8));
        _auctionMineMaxScroll = maxScroll;
        // This screen keeps its own scroll offset and limit, separate from the browse list.
        _auctionMineScroll = Math.Clamp(_auctionMineScroll, 0, maxScroll);
        float rowY = area.Y + 4 - _auctionMineScroll;
        foreach (var listing in mine)
        {
            var row = new Rect(area.X + 4, rowY, area.W - 12, 40);
            // The visibility test uses the 46 px pitch, so a row is drawn only if its whole slot
            // fits inside the area.
            if (row.Y < area.Y - 0.5f || row.Y + 46f > area.Y + area.H + 0.5f)
            {
                rowY += 46f;
                continue;
            }
            bool hover = row.Contains(UiMouse.X, UiMouse.Y);
            if (hover) _renderer.Fill(row.X, row.Y, row.W, row.H, new Vector4(0.25f, 0.16f, 0.1f, 0.5f));
            var (r, g, b) = ItemRgb(listing.ItemId);
            _renderer.Text(row.X + 6, row.Y + 6, Fit(ItemName(listing.ItemId) + (listing.Count > 1 ? " x" + listing.Count : ""), 250), new Vector4(r, g, b, 1));
            // Cash rows lay out left to right, working out each width as we go.
            if (listing.Bid > 0)
            {
                _renderer.Text(row.X + 6, row.Y + 24, "High bid", Dim);
                float hx = row.X + 6 + _renderer.TextWidth("High bid ");
                DrawMoney(hx, row.Y + 24, listing.Bid, Dim);
                // The bidder's name starts 8 px past the end of the money text, whatever width
                // that text has.
                _renderer.Text(hx + MoneyWidth(listing.Bid) + 8, row.Y + 24, "by " + listing.Bidder, Dim);
            }
            else
            {
                _renderer.Text(row.X + 6, row.Y + 24, "Start", Dim);
                float hx = row.X + 6 + _renderer.TextWidth("Start ");
                DrawMoney(hx, row.Y + 24, listing.StartBid, Dim);
                // With no bids, the start price is shown along with "no bids".
                _renderer.Text(hx + MoneyWidth(listing.StartBid) + 8, row.Y + 24, "no bids", Dim);
            }
            _renderer.Text(row.X + 300, row.Y + 14, AuctionTime(listing.Expires) + " left", Gold);
            if (Button("auc-cancel:" + listing.Id, new Rect(row.X + row.W - 90, row.Y + 8, 84, 26), "Cancel"))
            {
                CancelAuction(listing.Id);
            }
            if (hover) TipItem(listing.ItemId, null, true);
            rowY += 46f;
        }
        if (maxScroll > 0)
        {
            // The thumb size uses the same visible-over-total ratio as the browse list, with 46 px
            // rows.
            float barH = Math.Max(20, area.H * area.H / (mine.Count * 46f));
            float barY = area.Y + (area.H - barH) * ((float)_auctionMineScroll / maxScroll);
            _renderer.Fill(area.X + area.W - 6, area.Y, 6, area.H, new Vector4(0.14f, 0.11f, 0.07f, 1));
            _renderer.Fill(area.X + area.W - 6, barY, 6, barH, Gold);
        }

        // This button is labelled Close and shuts the auction house altogether, unlike Back on the
        // sell screen.
        if (Button("auc-mine-back", new Rect(panel.X + panel.W - 130, panel.Y + panel.H - 40, 114, 26), "Close"))
        {
            _auctionView = AuctionView.None;
            _focus = -1;
        }
    }

// ----------------------------------------------------------------------
// The settings screen with its categories.
// ----------------------------------------------------------------------

    private void DrawSettings()
    {
        // The hot-region clip is cleared first so the panel's own widgets are not limited by a
        // clip left over from earlier.
        _hotClip = default;
        var panel = new Rect(UiWidth * 0.5f - 250, UiHeight * 0.5f - 250, 500, 500);
        Panel(panel, "Settings");
        // A hot region is registered over the whole panel background.
        Hot("settings-bg", panel);

        float tabY = panel.Y + 40;
        string[] tabs = ["Sound", "Controls", "Interface", "Camera"];
        // The ids and the labels are separate arrays. The ids give the button names and the
        // `_settingsTab` values, so a label can change without breaking the branches below.
        string[] tabLabels = ["Sound", "Controls", "Interface", "Camera"];
        // Four tabs share the 480 px inner width with 6 px gaps, so each is (480 - 18) / 4 = 115.5
        // px. The next line then centres them, which gives panel.X + 10.
        float tabW = (panel.W - 20 - 6 * (tabs.Length - 1)) / tabs.Length;
        float tabH = 26;
        float tabX = panel.X + (panel.W - (tabW * tabs.Length + 6 * (tabs.Length - 1))) * 0.5f;
        for (int i = 0; i < tabs.Length; i++)
        {
            if (Button("set-tab-" + tabs[i].ToLowerInvariant(), new Rect(tabX + (tabW + 6) * i, tabY, tabW, tabH), tabLabels[i], _settingsTab == tabs[i] ? Gold : Dim))
            {
                _settingsTab = tabs[i];
                // Each tab starts scrolled to the top.
                _settingsScroll = 0;
            }
        }

        float bodyTop = panel.Y + 82;
        float bodyBottom = panel.Y + panel.H - 66;
        // The scroll body runs from 82 px below the panel top to 66 px above its bottom: 352 px,
        // with at least 40 px.
        float bodyHeight = MathF.Max(40, bodyBottom - bodyTop);
        var body = new Rect(panel.X + 10, bodyTop, panel.W - 20, bodyHeight);
        _settingsBody = body;
        // The clamp uses the limit from the previous frame, because this frame's limit is only
        // known after the content below is laid out.
        _settingsScroll = Math.Clamp(_settingsScroll, 0, _settingsMaxScroll);
        _hotClip = body;
        // Geometry already queued is flushed before the clip is pushed, so the panel and tabs are
        // not cut off by the body clip.
        _renderer.FlushUi();
        _renderer.PushClip(body.X, body.Y, body.W, body.H);

        // `cy` starts above the body by the scroll amount, and each tab branch sets it to the y
        // just below its last widget.
        float cy = bodyTop - _settingsScroll;
        if (_settingsTab == "Sound")
        {
            float y = cy + 13;
            _renderer.Text(panel.X + 24, y, "Display", Ink, 2);
            y += 30;
            // The button for the current `_windowMode` string is drawn in gold.
            if (Button("win-windowed", new Rect(panel.X + 24, y, 140, 30), "Windowed", _windowMode == "windowed" ? Gold : Dim)) SetWindowMode("windowed");
            if (Button("win-fullscreen", new Rect(panel.X + 172, y, 140, 30), "Fullscreen", _windowMode == "fullscreen" ? Gold : Dim)) SetWindowMode("fullscreen");
            if (Button("win-borderless", new Rect(panel.X + 320, y, 156, 30), "Borderless", _windowMode == "borderless" ? Gold : Dim)) SetWindowMode("borderless");
            y += 50;

            _renderer.Text(panel.X + 24, y, "Music", Ink, 2);
            if (Button("music-toggle", new Rect(panel.X + 356, y - 6, 120, 26), _musicOn ? "On" : "Off", _musicOn ? Gold : Dim))
            {
                // Each toggle applies the change to the player at once with `Configure` and then
                // saves the settings.
                _musicOn = !_musicOn; _music.Configure(_musicOn, _musicVolume); SaveSettings();
            }
            y += 40;
            _musicSlider = new Rect(panel.X + 24, y, 320, 22);
            // The slider only draws the current volume here; dragging it to a new value is handled
            // by code that reads `_musicSlider`.
            DrawSlider("vol:music", _musicSlider, _musicVolume);
            _renderer.Text(panel.X + 356, y + 4, Pct(_musicVolume), Dim);
            y += 50;

            _renderer.Text(panel.X + 24, y, "Sound effects", Ink, 2);
            if (Button("sfx-toggle", new Rect(panel.X + 356, y - 6, 120, 26), _sfxOn ? "On" : "Off", _sfxOn ? Gold : Dim))
            {
                _sfxOn = !_sfxOn; _sfx.Configure(_sfxOn, _sfxVolume); SaveSettings();
            }
            y += 40;
            _sfxSlider = new Rect(panel.X + 24, y, 320, 22);
            DrawSlider("vol:sfx", _sfxSlider, _sfxVolume);
            _renderer.Text(panel.X + 356, y + 4, Pct(_sfxVolume), Dim);
            y += 36;
            _renderer.Text(panel.X + 24, y, "Spells, combat and weather play from content/audio/sfx.", Dim);
            y += 26;
            // The Sound tab ends 285 px below the body top, less than the 352 px body, so its
            // scroll limit is 0.
            cy = y;
        }
        else if (_settingsTab == "Controls")
        {
            float y = cy + 13;
            const float rowDy = 26;
            // Actions are split into two columns, with the odd one in the first. For example 9
            // actions give 5 per column, and action 5 goes to column 1, row 0.
            int perCol = (ControlActions.Length + 1) / 2;
            for (int i = 0; i < ControlActions.Length; i++)
            {
                string action = ControlActions[i];
                int column = i / perCol;
                int row = i % perCol;
                float x = panel.X + 24 + column * 236;
                float rowY = y + row * rowDy;
                _renderer.Text(x, rowY + 6, action, Dim);
                string id = "rebind:" + action;
                // The action waiting for a key shows "Press Key...". An action with no entry in
                // `Binds` shows "None".
                string label = _bindingAction == action ? "Press Key..."
                    : Binds.TryGetValue(action, out var key) ? KeyLabel(key) : "None";
                var labelCol = _bindingAction == action ? Gold : Ink;
                // Clicking a bind button only marks which action is waiting for a key. The key
                // itself is taken in by other code.
                if (Button(id, new Rect(x + 115, rowY, 100, 22), label, labelCol)) _bindingAction = action;
            }
            cy = y + perCol * rowDy + 8;
        }
        else if (_settingsTab == "Interface")
        {
            float y = cy + 13;
            _renderer.Text(panel.X + 24, y, "Quest Tracker Panel", Ink, 2);
            y += 30;
            _renderer.Text(panel.X + 24, y + 6, "Show Quest Tracker Panel on Screen", Dim);
            if (Button("toggle-quest-tracker", new Rect(panel.X + 320, y, 120, 26), _showQuestTracker ? "Show" : "Hide", _showQuestTracker ? Gold : Dim))
            {
                _showQuestTracker = !_showQuestTracker; SaveSettings();
            }
            y += 50;

            _renderer.Text(panel.X + 24, y, "Auto-Attack", Ink, 2);
            y += 26;
            _renderer.Text(panel.X + 24, y + 6, "Swing on click and on target cycle", Dim);
            if (Button("toggle-auto-attack-target", new Rect(panel.X + 320, y, 120, 26), _autoAttackOnTarget ? "On" : "Off", _autoAttackOnTarget ? Gold : Dim))
            {
                _autoAttackOnTarget = !_autoAttackOnTarget;
                // When auto-attack is turned off during a swing, the local flag is cleared and the
                // server is told to stop attacking the current target.
                if (!_autoAttackOnTarget && _localPlayer != null && _localPlayer.Attacking)
                {
                    _localPlayer.Attacking = false; Send(PacketType.F_SetAttack, new IdRequest { Id = _localPlayer.TargetId, Attack = false });
                }
                SaveSettings();
            }
            y += 50;

            _renderer.Text(panel.X + 24, y, "Draggable Panels", Ink, 2);
            y += 30;
            _renderer.Text(panel.X + 24, y + 6, "Drag the title bar of a window to move it", Dim);
            if (Button("toggle-draggable-panels", new Rect(panel.X + 320, y, 120, 26), _draggablePanels ? "On" : "Off", _draggablePanels ? Gold : Dim))
            {
                _draggablePanels = !_draggablePanels; SaveSettings();
            }
            cy = y + 34;
        }
        else if (_settingsTab == "Camera")
        {
            cy = DrawCameraSettings(panel, cy);
        }

        // The limit is measured without scrolling: adding `_settingsScroll` back to `cy` gives the
        // unscrolled content bottom. Whatever lies below `bodyBottom` is what can be scrolled.
        _settingsMaxScroll = (int)MathF.Max(0, cy + _settingsScroll - bodyBottom);
        // The clipped content is flushed before the clip is popped so it is drawn under the clip,
        // and the hot-region clip is then cleared for the widgets outside the body.
        _renderer.FlushUi();
        _renderer.PopClip();
        _hotClip = default;

        if (_settingsMaxScroll > 0)
        {
            // The thumb's share is body / (body + limit). For example 352 * 352 / (352 + 100) ≈
            // 274 px, with a 24 px minimum.
            float barH = MathF.Max(24, bodyHeight * bodyHeight / (bodyHeight + _settingsMaxScroll));
            float barY = body.Y + (bodyHeight - barH) * ((float)_settingsScroll / _settingsMaxScroll);
            _renderer.Fill(body.X + body.W - 6, body.Y, 6, bodyHeight, new Vector4(0.14f, 0.11f, 0.07f, 1));
            _renderer.Fill(body.X + body.W - 6, barY, 6, barH, Gold);
        }

        if (Button("settings-back", new Rect(panel.X + (panel.W - 180) * 0.5f, panel.Y + panel.H - 52, 180, 36), "Back"))
        {
            _settingsOpen = false;
        }
        // The reset dialog is drawn last, so its dimming and hot region sit over the whole
        // settings panel.
        DrawCameraResetConfirm();
    }

    /// <summary>Lays out the Camera settings panel and returns the next free Y for the scroll extent.</summary>
    private float DrawCameraSettings(Rect panel, float contentY)
    {
        // All labels share one left edge, and values share the column at +356 px.
        float x = panel.X + 24;
        float valX = panel.X + 356;
        float y = contentY + 13;

        _renderer.Text(x, y, "Look", Ink, 2);
        y += 30;

        _renderer.Text(x, y + 4, "Camera Sensitivity", Dim);
        _camSensitivitySlider = new Rect(x, y + 20, 300, 20);
        // Each slider gets its camera value converted by `CamToTrack` using that setting's range,
        // here 0.1 to 5. `DrawSlider` clamps the result to 0–1.
        DrawSlider("cam:sensitivity", _camSensitivitySlider, CamToTrack(_camSensitivity, 0.1f, 5f));
        _renderer.Text(valX, y + 22, _camSensitivity.ToString("0.00") + "x", Ink);
        // Tooltips are added to `_tip` when the mouse is over the control.
        if (_camSensitivitySlider.Contains(UiMouse.X, UiMouse.Y)) _tip.Add(("Controls how quickly the camera rotates.", Dim));
        y += 46;

        _renderer.Text(x, y + 4, "Invert Vertical Camera", Dim);
        Checkbox("cam:invert", new Rect(x, y + 20, 22, 22), _camInvertY);
        // A checkbox flips its flag when `_clicked` matches its id, and the change is saved at
        // once.
        if (_clicked == "cam:invert") { _camInvertY = !_camInvertY; SaveSettings(); }
        if (new Rect(x, y + 20, 22, 22).Contains(UiMouse.X, UiMouse.Y)) _tip.Add(("Reverses vertical camera movement.", Dim));
        y += 46;

        _renderer.Text(x, y + 4, "Camera Distance", Dim);
        _camDistanceSlider = new Rect(x, y + 20, 300, 20);
        DrawSlider("cam:distance", _camDistanceSlider, CamToTrack(_dist, 4f, 18f));
        _renderer.Text(valX, y + 22, _dist.ToString("0.0"), Ink);
        if (_camDistanceSlider.Contains(UiMouse.X, UiMouse.Y)) _tip.Add(("Controls the default zoom distance.", Dim));
        y += 46;

        _renderer.Text(x, y + 4, "Camera Smoothing", Dim);
        _camSmoothingSlider = new Rect(x, y + 20, 300, 20);
        DrawSlider("cam:smoothing", _camSmoothingSlider, CamToTrack(_camSmoothing, 0f, 1f));
        // A smoothing value at or below 0.001 shows as "Off".
        _renderer.Text(valX, y + 22, _camSmoothing <= 0.001f ? "Off" : _camSmoothing.ToString("0.00"), Ink);
        if (_camSmoothingSlider.Contains(UiMouse.X, UiMouse.Y)) _tip.Add(("Smooths camera movement.", Dim));
        y += 46;

        _renderer.Text(x, y + 4, "Field of View", Dim);
        _camFovSlider = new Rect(x, y + 20, 300, 20);
        DrawSlider("cam:fov", _camFovSlider, CamToTrack(_camFov, 60f, 110f));
        _renderer.Text(valX, y + 22, _camFov.ToString("0") + "°", Ink);
        if (_camFovSlider.Contains(UiMouse.X, UiMouse.Y)) _tip.Add(("Controls how much of the world is visible on screen.", Dim));
        y += 52;

        _renderer.Text(x, y, "Behaviour", Ink, 2);
        y += 30;

        _renderer.Text(x, y + 4, "Camera Collision", Dim);
        Checkbox("cam:collision", new Rect(x, y + 20, 22, 22), _camCollision);
        if (_clicked == "cam:collision") { _camCollision = !_camCollision; SaveSettings(); }
        if (new Rect(x, y + 20, 22, 22).Contains(UiMouse.X, UiMouse.Y)) _tip.Add(("Keeps the camera out of walls and terrain.", Dim));
        y += 46;

        _renderer.Text(x, y + 4, "Camera Shake", Dim);
        Checkbox("cam:shake", new Rect(x, y + 20, 22, 22), _camShake);
        if (_clicked == "cam:shake")
        {
            _camShake = !_camShake;
            // Turning shake off also zeroes the shake time left, amplitude and duration, so a
            // shake already running stops.
            if (!_camShake) { _shakeLeft = _shakeAmp = _shakeSeconds = 0f; }
            SaveSettings();
        }
        if (new Rect(x, y + 20, 22, 22).Contains(UiMouse.X, UiMouse.Y)) _tip.Add(("Shakes the camera when you are hit.", Dim));
        y += 46;

        _renderer.Text(x, y + 4, "Smart Combat Camera", Dim);
        _renderer.Text(x, y + 22, "Reserved for future combat camera framing.", new Vector4(0.55f, 0.5f, 0.42f, 1));
        // Smart combat can't be changed here: its state is drawn on a disabled button.
        ButtonDisabled("cam:smart", new Rect(valX - 40, y + 12, 100, 24), _camSmartCombat ? "On" : "Off");
        if (new Rect(valX - 40, y + 12, 100, 24).Contains(UiMouse.X, UiMouse.Y)) _tip.Add(("Not active yet; reserved for future combat camera work.", Dim));
        y += 46;

        if (Button("cam:recenter", new Rect(x, y, 220, 30), "Restore Default Camera Position"))
        {
            RecenterCamera();
        }
        y += 40;

        if (Button("cam:reset", new Rect(x, y, 220, 30), "Reset Camera Settings"))
        {
            // Reset only raises the confirm flag; the settings are reset by
            // `DrawCameraResetConfirm`. Focus is cleared so no field takes keys while the dialog
            // is up.
            _confirmCameraReset = true;
            _focus = -1;
        }
        y += 42;

        // The returned y is where the caller's scroll limit is measured from.
        return y;
    }

    private void DrawCameraResetConfirm()
    {
        if (!_confirmCameraReset) return;
        // The whole screen is dimmed, and a full-screen hot region is put down before the dialog
        // is drawn.
        _renderer.Fill(0, 0, UiWidth, UiHeight, new Vector4(0, 0, 0, 0.5f));
        Hot("cam-reset-block", new Rect(0, 0, UiWidth, UiHeight));
        var box = new Rect(UiWidth * 0.5f - 220, UiHeight * 0.5f - 90, 440, 180);
        Panel(box, "Reset Camera Settings");
        float y = box.Y + 52;
        // `DrawWrapped` returns the y below the text.
        y = DrawWrapped("Restore every camera setting to its default? Your current sensitivity, zoom, smoothing and field of view will be lost.", box.X + 20, y, box.W - 40, Ink, 1);
        // The two 160 px buttons with their 20 px gap are 340 px wide together, so centring them
        // in the 440 px box puts the first at box.X + 50.
        float bx = box.X + (box.W - 340) * 0.5f;
        if (Button("cam-reset-yes", new Rect(bx, box.Y + box.H - 48, 160, 30), "Reset"))
        {
            ResetCameraSettings();
            // The defaults are saved at once, and the flag is cleared so the dialog closes on the
            // next frame.
            SaveSettings();
            _confirmCameraReset = false;
        }
        if (Button("cam-reset-no", new Rect(bx + 180, box.Y + box.H - 48, 160, 30), "Cancel"))
        {
            _confirmCameraReset = false;
        }
    }

    /// <summary>
    /// The value is a track fraction. It is clamped to 0–1 for both the fill and the thumb, so
    /// out-of-range values draw as an empty or full bar.
    /// </summary>
    private void DrawSlider(string id, Rect rect, float value)
    {
        Hot(id, rect);
        // The bar is 30% of the rect height, at least 4 px, and starts 40% of the way down.
        float barH = MathF.Max(4, rect.H * 0.3f);
        float barY = rect.Y + rect.H * 0.4f;
        // Track and filled portion.
        _renderer.Fill(rect.X, barY, rect.W, barH, new Vector4(0.12f, 0.1f, 0.08f, 1));
        _renderer.Fill(rect.X, barY, rect.W * Math.Clamp(value, 0, 1), barH, Gold);
        // Thumb pinned at the value.
        float thumbX = rect.X + rect.W * Math.Clamp(value, 0, 1) - 6;
        _renderer.Fill(Math.Clamp(thumbX, rect.X, rect.X + rect.W - 12), rect.Y, 12, rect.H, Gold);
    }

    /// <summary>A small solid gear icon.</summary>
    private void DrawCog(Rect rect)
    {
        float cx = rect.X + rect.W * 0.5f, cy = rect.Y + rect.H * 0.5f;
        // The teeth, eight small blocks around.
        for (int i = 0; i < 8; i++)
        {
            // The eight teeth are 45° (π/4) apart on a 9 px radius, each a 5 px square centred on
            // its point.
            float a = i * MathF.PI / 4;
            _renderer.Fill(cx + MathF.Cos(a) * 9 - 2.5f, cy + MathF.Sin(a) * 9 - 2.5f, 5, 5, Gold);
        }
        float body = 8;
        _renderer.Fill(cx - body, cy - body, body * 2, body * 2, Gold);
        // The hole, drawn over the body.
        _renderer.Fill(cx - 3.5f, cy - 3.5f, 7, 7, ButtonBg);
    }
    private float DrawWrapped(string text, float x, float y, float maxWidth, Vector4 color, float scale = 1f)
    {
        // Empty text draws nothing and returns y unchanged.
        if (text.Length == 0) return y;
        string line = "";
        foreach (var word in text.Split(' '))
        {
            string tryLine = line.Length == 0 ? word : line + " " + word;
            // A line is only broken when it already holds a word. A single word wider than
            // `maxWidth` therefore still goes on its own line instead of looping.
            if (line.Length > 0 && _renderer.TextWidth(tryLine, scale) > maxWidth)
            {
                _renderer.Text(x, y, line, color, scale);
                y += 8 * scale + 3;
                line = word;
            }
            else
            {
                line = tryLine;
            }
        }
        // The last partial line is drawn after the loop, because only full lines are drawn inside
        // it.
        if (line.Length > 0)
        {
            _renderer.Text(x, y, line, color, scale);
            y += 8 * scale + 3;
        }
        return y;
    }
}
