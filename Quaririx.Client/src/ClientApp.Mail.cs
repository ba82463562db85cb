/*
 * Client-side state and requests for tickets, mail, the auction house, GM replies, map travel and
 * the staff world layout. Each Apply method takes a server reply DTO and copies it into fields.
 * The Open, Send and action methods set view state and send a request whose Op string names the
 * action; most replies come back through the matching Apply method. The Clear methods reset each
 * area to its defaults. A layout that arrives mid-edit is parked in _pendingLayout by ApplyLayout
 * and applied later by ApplyDeferredLayout; ApplyLayoutNow rebuilds the zone's collections and
 * hands the renderer the ground as it stood before.
 */
using System.Numerics;
using Silk.NET.Input;
using Quaririx.Shared;

namespace Quaririx.Client;

internal sealed partial class ClientApp
{
    // ----- Suggestion / repair tickets ------------------------------------

    private void ApplyTicket(TicketBoardDto board)
    {
        // Inbox replies carry the staff view and return early, so they never touch the player's
        // own-ticket fields, and player replies never touch the staff list.
        if (board.Inbox)
        {
            _ticketStaffMail = board.Mail;
            _ticketList.Clear();
            _ticketList.AddRange(board.Open);
            if (_ticketView == TicketView.Thread)
            {
                // Lines are replaced only when the reply concerns the thread on screen, so a reply
                // for another thread cannot overwrite what is shown.
                if (board.ThreadId == _ticketThread)
                {
                    _ticketLines.Clear();
                    _ticketLines.AddRange(board.Lines);
                    _ticketCanClose = board.CanClose;
                }
                else if (board.ThreadId == 0 && _ticketList.All(t => t.Id != _ticketThread))
                {
                    // A reply naming no thread while the open thread has left the open list drops
                    // back to the inbox. For example, with thread 7 open, ThreadId 0 and no id 7
                    // in board.Open, the view becomes Inbox and the thread resets to 0.
                    _ticketView = TicketView.Inbox;
                    _ticketThread = 0;
                    _ticketCanClose = false;
                }
            }
            return;
        }
        // In the player branch ThreadId is the player's own ticket, and 0 means none is on file.
        _ticketPlayerMail = board.Mail;
        _ownTicketId = board.ThreadId;
        _ownLines.Clear();
        _ownLines.AddRange(board.Lines);
        if (_ticketView == TicketView.Own)
        {
            // With the own view showing, a ticket that has gone (id 0) switches to the compose
            // form; otherwise the displayed lines mirror the freshly stored own lines.
            if (_ownTicketId == 0) { _ticketView = TicketView.Compose; _ticketLines.Clear(); }
            else { _ticketThread = _ownTicketId; _ticketLines.Clear(); _ticketLines.AddRange(_ownLines); }
        }
    }

    /// <summary>Open the player's own ticket — the compose form for anyone who has not filed yet.</summary>
    private void OpenOwnTicket()
    {
        // The draft text and close permission are reset before the view is chosen, whichever view
        // that turns out to be.
        _menuOpen = false; _ticketCanClose = false; _ticketText = ""; _focus = 84;
        // With no ticket on file there is nothing to fetch, so no request is sent.
        if (_ownTicketId == 0) { _ticketView = TicketView.Compose; _ticketLines.Clear(); return; }
        _ticketView = TicketView.Own; _ticketThread = _ownTicketId;
        _ticketLines.Clear(); _ticketLines.AddRange(_ownLines);
        // Cached lines show at once, and the refresh request's reply is merged by ApplyTicket
        // because the view is now Own.
        Send(PacketType.Ticket, new TicketRequest { Op = "open" });
    }

    private void OpenTicketInbox()
    {
        // The inbox opens from the cached _ticketList; no request is sent here.
        _menuOpen = false; _ticketView = TicketView.Inbox; _ticketCanClose = false; _focus = -1;
    }

    /// <summary>Send the line being typed, against whichever thread is on screen.</summary>
    private void SendTicketLine()
    {
        // Text that is empty after trimming sends nothing and leaves the typed text in place.
        string text = _ticketText.Trim();
        if (text.Length == 0) return;
        // Only the Thread view sends a thread id. Every other view posts without an id, to the
        // player's own ticket.
        if (_ticketView == TicketView.Thread)
            Send(PacketType.Ticket, new TicketRequest { Op = "send", Id = _ticketThread, Text = text });
        else
        {
            // A ticket line on the player's own thread.
            _ticketView = TicketView.Own;
            // Switching to Own first means the reply's lines are copied into the display by
            // ApplyTicket.
            Send(PacketType.Ticket, new TicketRequest { Op = "send", Text = text });
        }
        // The input is cleared only on the paths that sent something.
        _ticketText = "";
    }

    private void ClearTickets()
    {
        _ticketView = TicketView.None; _ticketStaffMail = false; _ticketPlayerMail = false;
        _ticketCanClose = false; _ownTicketId = 0; _ticketThread = 0; _ticketText = "";
        _ticketList.Clear(); _ownLines.Clear(); _ticketLines.Clear();
    }

    // ----- In-game mail ----------------------------------------------------

    private void ApplyMail(MailBoxDto box)
    {
        // The stored box is replaced wholesale. Only a box that carries an opened message switches
        // to the read view.
        _mailBox = box; _mailUnread = box.Unread;
        if (box.Open != null) { _mailOpen = box.Open; _mailView = MailView.Read; }
    }

    /// <summary>True when the player stands within reach of a mailbox.</summary>
    private bool NearMailbox()
    {
        // Squared distances are compared, so no square root is taken. Only X and Z count, not
        // height. For example, dx 2 and dz 2 give 8, which is within 9, so the player is in reach.
        const float range = 3f;
        foreach (var prop in WorldGen.Zone.Props)
            if (prop.Kind.Equals("mailbox", StringComparison.OrdinalIgnoreCase))
            {
                float dx = _x - prop.X, dz = _z - prop.Z;
                if (dx * dx + dz * dz <= range * range) return true;
            }
        return false;
    }

    private void OpenMail()
    {
        // Away from a mailbox the request is never sent; a system chat line explains why.
        if (!NearMailbox()) { PushChat(new ChatMessage { Channel = (byte)ChatChannel.System, Text = "You need to be at a mailbox." }); return; }
        _menuOpen = false; _mailView = MailView.Box; _mailTab = 0; _focus = -1;
        // The box contents arrive later through ApplyMail.
        Send(PacketType.Mail, new MailRequest { Op = "box" });
    }

    private void OpenMailMessage(int id) => Send(PacketType.Mail, new MailRequest { Op = "open", Id = id });

    private void StartCompose(string to = "")
    {
        // The recipient can be prefilled from the argument; every other field starts blank, and
        // the item index starts at -1.
        _mailView = MailView.Compose; _mailTo = to; _mailSubject = ""; _mailBody = ""; _mailGold = "";
        _mailItem = -1; _focus = 120;
    }

    private void SendMail()
    {
        string to = _mailTo.Trim();
        // An empty recipient sends nothing and leaves the form open.
        if (to.Length == 0) return;
        // The gold field is parsed as a copper count. "150" gives 150, while "-5" clamps to 0 and
        // "abc" falls back to 0. ItemCount is always sent as 0.
        int copper = int.TryParse(_mailGold, out int c) ? Math.Max(0, c) : 0;
        Send(PacketType.Mail, new MailRequest
        {
            Op = "send", To = to, Subject = _mailSubject.Trim(), Text = _mailBody.Trim(),
            Copper = copper, ItemIndex = _mailItem, ItemCount = 0,
        });
        // The view returns to the box on tab 1 without waiting for the server's answer.
        _mailView = MailView.Box; _mailTab = 1; _focus = -1;
    }

    private void ClaimMail()
    {
        // Claiming needs an opened message; without one nothing is sent.
        if (_mailOpen == null) return;
        Send(PacketType.Mail, new MailRequest { Op = "claim", Id = _mailOpen.Id });
    }

    private void DeleteMail(int id)
    {
        Send(PacketType.Mail, new MailRequest { Op = "delete", Id = id });
        // The view returns to the box immediately, whether or not the delete succeeds.
        _mailView = MailView.Box; _focus = -1;
    }

    private void ClearMail()
    {
        _mailView = MailView.None; _mailBox = null; _mailOpen = null; _mailUnread = 0;
        _mailTo = ""; _mailSubject = ""; _mailBody = ""; _mailGold = ""; _mailItem = -1;
    }

    // ----- Auction house ---------------------------------------------------

    private void ApplyAuction(AuctionHouseDto house)
    {
        // Category and query adopt the server's values, so later requests echo what the server
        // last used.
        _auction = house; _auctionCategory = house.Category; _auctionQuery = house.Query;
    }

    private void OpenAuction()
    {
        // The browse request goes out with whatever category and query are stored at the time.
        _menuOpen = false; _auctionView = AuctionView.Browse; _focus = -1;
        SendAuctionBrowse();
    }

    private void SendAuctionBrowse() => Send(PacketType.AuctionHouse, new AuctionRequest
    {
        Op = "browse", Category = _auctionCategory, Query = _auctionQuery.Trim(),
    });

    private void ListAuctionItem()
    {
        // Listing needs a chosen bag slot and a local player.
        if (_auctionItem < 0 || _localPlayer == null) return;
        // Any number parses to at least 1, so "0" or "-5" becomes a start bid of 1. Text that does
        // not parse gives 0 and is rejected with a chat line.
        int start = int.TryParse(_auctionStart, out int s) ? Math.Max(1, s) : 0;
        if (start <= 0) { PushChat(new ChatMessage { Channel = (byte)ChatChannel.System, Text = "Enter a starting bid." }); return; }
        // A missing or invalid buyout is sent as 0, and negative values clamp to 0.
        int buy = int.TryParse(_auctionBuyout, out int b) ? Math.Max(0, b) : 0;
        // Like every auction request here, the listing carries the current category and query as
        // well.
        Send(PacketType.AuctionHouse, new AuctionRequest
        {
            Op = "list", BagIndex = _auctionItem, StartBid = start, Buyout = buy,
            Hours = _auctionHours, Category = _auctionCategory, Query = _auctionQuery.Trim(),
        });
        // The form clears and the view moves to Mine without waiting for a reply.
        _auctionItem = -1; _auctionStart = ""; _auctionBuyout = ""; _auctionView = AuctionView.Mine;
    }

    private void BidAuction(int id)
    {
        // Unlike the start bid, an invalid bid amount is not rejected here; it is sent as 0.
        int amount = int.TryParse(_auctionBidAmount, out int a) ? Math.Max(0, a) : 0;
        Send(PacketType.AuctionHouse, new AuctionRequest
        {
            Op = "bid", Id = id, Amount = amount, Category = _auctionCategory, Query = _auctionQuery.Trim(),
        });
        // Clearing the bid target and amount closes the bid entry.
        _auctionBidOn = -1; _auctionBidAmount = "";
    }

    private void BuyoutAuction(int id) => Send(PacketType.AuctionHouse, new AuctionRequest
    { Op = "buyout", Id = id, Category = _auctionCategory, Query = _auctionQuery.Trim() });

    private void CancelAuction(int id) => Send(PacketType.AuctionHouse, new AuctionRequest
    { Op = "cancel", Id = id, Category = _auctionCategory, Query = _auctionQuery.Trim() });

    private void ClearAuction()
    {
        // Defaults restored here are the "All" category and 24 hours.
        _auctionView = AuctionView.None; _auction = null; _auctionCategory = "All"; _auctionQuery = "";
        _auctionScroll = 0; _auctionMineScroll = 0; _auctionItem = -1; _auctionStart = "";
        _auctionBuyout = ""; _auctionHours = 24; _auctionBidAmount = ""; _auctionBidOn = -1;
    }

    // ----- GM panel --------------------------------------------------------

    private void ApplyGm(GmReply reply)
    {
        // Empty strings leave the previous status and report in place.
        if (reply.Text.Length > 0) _gmStatus = reply.Text;
        if (reply.Detail.Length > 0) _deleteReport = reply.Detail;
        // The confirmed deletion itself.
        if (_deletePendingId.Length > 0)
        {
            // The pending id is cleared on any reply, so a failed deletion does not stay pending.
            // Only an Ok reply forgets the item.
            string gone = _deletePendingId;
            _deletePendingId = "";
            if (reply.Ok) ForgetItem(gone, clearEditor: true);
        }
        if (reply.Notice.Length > 0)
        {
            _notice = reply.Notice;
            // A non-empty notice restarts its timer at 4.
            _noticeTimer = 4f;
        }
        // The player list is replaced only when lines arrive, so a reply with no lines keeps the
        // previous list.
        if (reply.Lines.Count > 0) { _gmPlayers.Clear(); _gmPlayers.AddRange(reply.Lines); }
        if (reply.MoveMe)
        {
            // A forced move zeroes the air state and marks the position as known, and prediction
            // is reset afterwards.
            _x = reply.X; _z = reply.Z; _air = 0; _airVel = 0; _havePos = true;
            _haveSmoothEye = false;   // do not glide from the old spot to the far side of the world
            ResetPrediction();
        }
    }

    /// <summary>
    /// Double-click a world map, or region map, to travel there.
    /// </summary>
    private bool TryMapTeleport(Vector2 uiMouse, string hitId)
    {
        if (!_mapTpEnabled)
            return false;

        // Keep the normal close/move/resize/request/refresh buttons usable on the
        // maps. Every other map click is interpreted as a travel request.
        bool controlHit = hitId.Length > 0 && hitId != "playermap" &&
            hitId != "region-map";
        // Travel needs Guide rank, no typing and a closed menu. An empty hit id or a hit on one of
        // the two map ids counts as the map, not as a control.
        if (_localPlayer == null || !AccountRanks.Guide(_localPlayer.Role) || Typing() ||
            _menuOpen || controlHit)
            return false;

        // The player map is checked before the region map. A width over 8 requires a drawn map,
        // and the region map is used only on tab 3.
        if (_playerMapOpen && _playerMapRect.W > 8f)
            return MapTeleportIn(_playerMapRect, uiMouse, regionProjection: false);
        if (_mapOpen && _mapTab == 3 && _regionMap.W > 8f)
            return MapTeleportIn(_regionMap, uiMouse, regionProjection: true);

        return false;
    }

    private bool MapTeleportIn(Rect map, Vector2 uiMouse, bool regionProjection)
    {
        // A hit must be on the drawn map. Panel/tab chrome remains click-through but
        // does not move the player by mistake.
        if (!map.Contains(uiMouse.X, uiMouse.Y))
            return false;

        // view is the span of world units shown, and left and bottom are the world coordinates of
        // the visible window's corner.
        float view, left, bottom;
        if (regionProjection)
            RegionFrame(out left, out bottom, out view);
        else
        {
            // A size floor of 1 keeps the division and clamps well defined.
            float size = Math.Max(1f, WorldGen.Zone.Size);
            // Zoom is clamped to 1 through 24. For example, size 1024 at zoom 4 shows a span of
            // 256.
            view = size / Math.Clamp(_playerMapZoom, 1f, 24f);
            // A negative view center means the map is centered on the zone.
            float centerX = _playerMapViewX < 0 ? size * 0.5f : _playerMapViewX;
            float centerZ = _playerMapViewZ < 0 ? size * 0.5f : _playerMapViewZ;
            left = centerX - view * 0.5f;
            bottom = centerZ - view * 0.5f;
        }

        // u and v are the click's fractions across the map rectangle, clamped to 0 through 1.
        float u = Math.Clamp((uiMouse.X - map.X) / map.W, 0f, 1f);
        float v = Math.Clamp((uiMouse.Y - map.Y) / map.H, 0f, 1f);
        float mapMax = Math.Max(1f, WorldGen.Zone.Size);
        // The mapping runs from 1 - u, so the rectangle's left edge lands at left + view and its
        // right edge at left. With left 100, view 256 and u 0.25, worldX is 292. The result is
        // clamped to the zone.
        float worldX = Math.Clamp(left + (1f - u) * view, 0f, mapMax);
        float worldZ = Math.Clamp(bottom + (1f - v) * view, 0f, mapMax);

        const float doubleClickSeconds = 0.5f;
        string key = regionProjection ? "region" : "world";
        // A double click means two clicks on the same kind of map within 0.5 of _time.
        bool doubleClick = key == _lastMapClickKey &&
            _time - _lastMapClick <= doubleClickSeconds;
        _lastMapClickKey = key;
        _lastMapClick = _time;
        // A single click is recorded but not consumed, so it falls through to normal map handling.
        if (!doubleClick)
            return false;
        // The key is cleared so a third quick click cannot count as another double click.
        _lastMapClickKey = "";

        Send(PacketType.GmCommand, new GmRequest
        {
            Op = "teleport", X = worldX, Z = worldZ,
        });
        // True tells the caller the click was handled.
        return true;
    }

    // ----- Staff world editor ---------------------------------------------

    private void ApplyLayout(WorldEditDto edit)
    {
        _layoutSeen = true;    // the first layout that comes back is the zone's, whatever it holds
        // A layout that lands mid-edit must not rebuild the world under the
        // cursor; it is held until the edit settles.
        if (WaitingOnEdit())
        {
            // Only the latest parked layout is kept; an earlier one waiting here is replaced.
            _pendingLayout = edit;
            return;
        }
        ApplyLayoutNow(edit);
    }

    /// <summary>True while carrying the layout now would pull the world out from under the mouse.</summary>
    private bool WaitingOnEdit()
    {
        // Off the World screen, layouts are never deferred.
        if (_screen != Screen.World)
            return false;
        if (_buildMode || _mapOpen)
        {
            // In build mode or with the map open, a layout waits until _editHoldUntil passes,
            // unless a field is being typed in.
            if (!Typing())
                return _time < _editHoldUntil;
        }
        return false;
    }

    /// <summary>Carry a layout that arrived mid-edit, once the edit has settled.</summary>
    private void ApplyDeferredLayout()
    {
        // The slot is emptied before applying, so a parked layout is applied at most once.
        var edit = _pendingLayout;
        _pendingLayout = null;
        if (edit != null)
            ApplyLayoutNow(edit);
    }

    private void ApplyLayoutNow(WorldEditDto edit)
    {
        // Color bytes become 0 to 1 floats; for example, 255 gives 1.0 and 51 gives 0.2.
        WorldGen.Zone.Buildings.Clear();
        foreach (var b in edit.Buildings)
            WorldGen.Zone.Buildings.Add(new BuildingDef
            {
                X = b.X, Z = b.Z, W = b.W, D = b.D, H = b.H, Yaw = b.Yaw, Y = b.Y, Kind = b.Kind,
                Color = new[] { b.R / 255f, b.G / 255f, b.B / 255f },
                Roof = new[] { b.RoofR / 255f, b.RoofG / 255f, b.RoofB / 255f },
                Texture = b.Texture,
                Pieces = PieceWire.Unpack(b.Pieces),
                ModelPath = b.ModelPath ?? "",
            });
        // Ground - one source of truth, shared with the server. It must follow the
        // buildings just read, which is why it is built here and not before.
        WorldGen.Use(WorldGen.Zone);
        // The ground as it stood before this layout, for the renderer's sync.
        var priorTerrain = WorldGen.Zone.Terrain.ToList();
        // These copies are taken before the lists below are cleared and refilled, so SyncGround
        // can compare the old ground with the new.
        var priorWaters = WorldGen.Zone.Waters.ToList();
        var priorFlats = WorldGen.Zone.Flats.ToList();
        var priorTowns = WorldGen.Zone.Towns.ToList();
        WorldGen.Zone.Paths.Clear();
        foreach (var path in edit.Paths)
            WorldGen.Zone.Paths.Add(new PathStamp { X = path.X, Z = path.Z, Kind = path.Kind, W = path.W, Yaw = path.Yaw, Length = path.Length });
        WorldGen.Zone.Props.Clear();
        foreach (var prop in edit.Props)
            WorldGen.Zone.Props.Add(PropWire.FromDto(prop));
        // The prop revision goes up on every applied layout, even when the props are unchanged.
        WorldGen.Zone.PropRevision++;
        // An opacity of 0 or less is stored as 1.
        WorldGen.Zone.Terrain.Clear();
        foreach (var t in edit.Terrain)
            WorldGen.Zone.Terrain.Add(new TerrainEdit
            {
                X = t.X, Z = t.Z, Radius = t.Radius, Kind = t.Kind, Amount = t.Amount,
                Shape = t.Shape ?? "", X2 = t.X2, Z2 = t.Z2, Yaw = t.Yaw, Order = t.Order,
                Opacity = t.Opacity <= 0 ? 1f : t.Opacity,
                Target = t.Target, Marker = t.Marker,
            });
        // Waters and flats are cleared even when the edit carries none, leaving them empty.
        WorldGen.Zone.Waters.Clear();
        if (edit.Waters != null)
            foreach (var w in edit.Waters)
                WorldGen.Zone.Waters.Add(new WaterBody { X = w.X, Z = w.Z, W = w.W, D = w.D, Yaw = w.Yaw, Surface0 = w.Surface0, Surface1 = w.Surface1 });
        WorldGen.Zone.Flats.Clear();
        if (edit.Flats != null)
            foreach (var fl in edit.Flats)
                WorldGen.Zone.Flats.Add(new FlatStamp { X = fl.X, Z = fl.Z, W = fl.W, D = fl.D, Yaw = fl.Yaw, Height = fl.Height, Order = fl.Order });
        // Towns are replaced only when the edit carries at least one; otherwise the existing towns
        // stay.
        if (edit.Towns is { Count: > 0 })
        {
            WorldGen.Zone.Towns.Clear();
            foreach (var tn in edit.Towns)
                WorldGen.Zone.Towns.Add(new TownDef
                {
                    Id = tn.Id, Name = tn.Name, X = tn.X, Z = tn.Z, Radius = tn.Radius,
                    Points = tn.Points?.ToList() ?? new List<float>(),
                    Weather = tn.Weather ?? "",
                    Pvp = tn.Pvp,
                    WeatherMode = tn.WeatherMode,
                    WeatherDurationMinutes = tn.WeatherDurationMinutes,
                    WeatherDays = tn.WeatherDays?.ToList() ?? new List<DayOfWeek>(),
                });
            // A freshly picked region with no id yet adopts the id of the nearby
            // town that now bears the chosen name.
            if (_regionId.Length == 0 && _regionPicked)
            {
                // The match is the same trimmed name, ignoring case, within a Manhattan distance
                // under 4, and the closest one wins. A region picked at (10,10) adopts a town at
                // (11,12), which is 3 away.
                TownDef? twin = null;
                float best = 4f;
                foreach (var tn in WorldGen.Zone.Towns)
                    if (tn.Name.Equals(_regionName.Trim(), StringComparison.OrdinalIgnoreCase)
                     && MathF.Abs(tn.X - _regionX) + MathF.Abs(tn.Z - _regionZ) < best)
                    { best = MathF.Abs(tn.X - _regionX) + MathF.Abs(tn.Z - _regionZ); twin = tn; }
                if (twin != null) _regionId = twin.Id;
            }
        }
        // Gathers, stations and nodes are always cleared, and refilled only when the edit carries
        // them.
        WorldGen.Zone.Gathers.Clear();
        if (edit.Gathers != null)
            foreach (var g in edit.Gathers)
                WorldGen.Zone.Gathers.Add(new GatherDef { Id = g.Id, Kind = g.Kind, ItemId = g.ItemId, X = g.X, Z = g.Z, Yaw = g.Yaw, Y = g.Y, Respawn = g.Respawn });
        // Every client needs the stations too — Gathering.NearStation runs on the
        // server, but an anvil with no model is an anvil you cannot see to use.
        WorldGen.Zone.Workstations.Clear();
        if (edit.Workstations != null)
            foreach (var w in edit.Workstations)
                WorldGen.Zone.Workstations.Add(new WorkstationDef { Id = w.Id, Kind = w.Kind, X = w.X, Z = w.Z, Yaw = w.Yaw, Y = w.Y, Radius = w.Radius });
        // Profession nodes are claimable world objects. Like stations, clients
        // need the zone copy so model placement and prediction never disagree.
        WorldGen.Zone.ProfessionNodes.Clear();
        if (edit.ProfessionNodes != null)
            foreach (var node in edit.ProfessionNodes)
                WorldGen.Zone.ProfessionNodes.Add(new ProfessionNodeDef
                {
                    Id = node.Id, Profession = node.Profession, ItemId = node.ItemId,
                    Name = node.Name, SkillReq = node.SkillReq, YieldMin = node.YieldMin,
                    YieldMax = node.YieldMax, Xp = node.Xp, Respawn = node.Respawn,
                    Kind = node.Kind, X = node.X, Z = node.Z, Yaw = node.Yaw, Y = node.Y,
                });
        // Quests the GM wrote. The wire carries the editable fields, but the
        // prerequisites are this client's own QuestDefs — they must be kept,
        // not thrown away.
        if (edit.Quests is { Count: > 0 })
        {
            // The new set is built before clearing so the old Requires can still be read. Ids
            // match without regard to case, a repeated id keeps its last entry, and quests missing
            // from the edit disappear.
            var fresh = new Dictionary<string, QuestDef>(StringComparer.OrdinalIgnoreCase);
            foreach (var q in edit.Quests)
            {
                // A quest that is new to this client gets an empty Requires.
                _content.Quests.TryGetValue(q.Id, out var old);
                fresh[q.Id] = new QuestDef
                {
                    Id = q.Id, Name = q.Name, Description = q.Description,
                    Type = q.Type, TargetId = q.TargetId, Count = q.Count,
                    Xp = q.Xp, Copper = q.Copper, RewardItem = q.RewardItem,
                    Rewards = q.Rewards ?? new List<string>(),
                    Requires = old?.Requires ?? "",
                    Objectives = q.Objectives?.Select(o => new QuestObjective
                    { Type = o.Type, TargetId = o.TargetId, Count = o.Count }).ToList()
                              ?? new List<QuestObjective>(),
                };
            }
            _content.Quests.Clear();
            foreach (var pair in fresh) _content.Quests[pair.Key] = pair.Value;
        }
        // The renderer receives the snapshots taken before the rebuild, ground first and then
        // towns.
        _renderer.SyncGround(priorTerrain, priorWaters, priorFlats);
        _renderer.SyncTowns(priorTowns);
        _layoutSeen = true;    // even an all-empty layout is the zone's, not the opening guess
        // Towns are drawn in the loading screen. A join placed inside one can
        // arrive when that screen is already done; present the first full world
        // once instead of leaving behind denser generic geometry.
        if (_loadingActive) _worldDrawn = false;
        // Texture skins for the renderer.
        _textures.Clear();
        // Only textures with exactly 1024 pixel entries are kept; any others are dropped without
        // notice.
        if (edit.Textures != null)
            foreach (var t in edit.Textures)
                if (t.Pixels != null && t.Pixels.Length == 1024)
                    _textures.Add(new TextureDef { Id = t.Id, Name = t.Name, Pixels = t.Pixels });
        _renderer.SetSkins(_textures);
        // Creatures are refreshed for every player, whatever their rank.
        _creatures.Clear();
        if (edit.Creatures != null) _creatures.AddRange(edit.Creatures);
        // The editor lists are filled only for players with Build rank.
        if (_localPlayer != null && AccountRanks.Build(_localPlayer.Role))
        {
            _spawners.Clear(); _spawners.AddRange(edit.Spawners);
            _npcEdits.Clear(); _npcEdits.AddRange(edit.Npcs);
            _questEdits.Clear(); _questEdits.AddRange(edit.Quests);
            // If the selected quest has vanished, the draft is cleared. Otherwise a draft whose
            // name matches a quest picks up that quest's id.
            if (_selectedQuest.Length > 0 && _questEdits.All(q => q.Id != _selectedQuest)) ClearQuestDraft();
            else if (_questName.Length > 0)
            {
                var byName = _questEdits.FirstOrDefault(q => q.Name.Equals(_questName, StringComparison.OrdinalIgnoreCase));
                if (byName != null) _selectedQuest = byName.Id;
            }
            // Only carry a freshly-placed NPC into the form once the layout has
            // actually arrived - otherwise it would fill with whatever was there.
            if (_pendingNpc.Length > 0)
            {
                // Among NPCs with the pending name, the one nearest the placement point by
                // Manhattan distance is chosen. If none match, the name stays pending for the next
                // layout.
                var npc = _npcEdits.Where(n => n.Name.Equals(_pendingNpc, StringComparison.OrdinalIgnoreCase))
                                   .OrderBy(n => MathF.Abs(n.X - _pendingX) + MathF.Abs(n.Z - _pendingZ)).FirstOrDefault();
                if (npc != null) { SelectNpc(npc); _pendingNpc = ""; }
            }
            if (_pendingEnemy.Length > 0)
            {
                // The first creature with the pending name is loaded, and the name stays pending
                // until one appears.
                var en = _creatures.FirstOrDefault(c => c.Name.Equals(_pendingEnemy, StringComparison.OrdinalIgnoreCase));
                if (en != null) { LoadEnemy(en.Id); _pendingEnemy = ""; }
            }
        }
    }

    /// <summary>Fill the form from a stored NPC, so placing a second one keeps the first's setup.</summary>
    private void SelectNpc(NpcEditDto npc)
    {
        // The vendor flag follows from a non-empty shop, and an empty look is shown as "plain".
        _selectedNpc = npc.Id;
        _npcName = npc.Name; _npcTalk = npc.Greeting;
        _npcPre = npc.ChatPre; _npcActive = npc.ChatActive; _npcDone = npc.ChatDone; _npcAfter = npc.ChatAfter;
        _npcTrainer = npc.Trainer; _npcProfession = npc.ProfessionTrainer;
        _npcAuctioneer = npc.Auctioneer; _npcBanker = npc.Banker;
        _npcRegistrar = npc.GuildRegistrar; _npcGuildBanker = npc.GuildBanker;
        _npcModelPath = npc.ModelPath ?? "";
        _npcLook = npc.Look.Length == 0 ? "plain" : npc.Look;
        _npcWares = npc.Shop;
        _npcVendor = npc.Shop.Length > 0;
        _npcX = npc.X; _npcZ = npc.Z;
        // A hand-built body brings back its own pieces. Everything else is a
        // preset expanded here.
        if (npc.Look.Equals("custom", StringComparison.OrdinalIgnoreCase))
            ApplyParts(new NpcLooks.Parts
            {
                Skin = npc.Skin, Hair = npc.Hair, HairColor = npc.HairColor, Beard = npc.Beard, Build = npc.Build,
                Top = npc.Top, Cloth = npc.Cloth, Pants = npc.Pants, Boots = npc.Boots,
                Hat = npc.Hat, HatColor = npc.HatColor, Gender = npc.Gender,
            });
        else
            ApplyParts(NpcLooks.FromPreset(_npcLook, npc.Skin, npc.Cloth));
        // The appearance is applied after the parts, so it starts from the part values just set.
        ApplyAppearance(npc);
    }

    /// <summary>Adopt a parts set and rebuild the editor rows.</summary>
    private void ApplyParts(NpcLooks.Parts parts)
    {
        // Every part is copied before the RGB rows are rebuilt, so the rows reflect the whole set.
        _npcSkin = parts.Skin; _npcHair = parts.Hair; _npcHairColor = parts.HairColor; _npcBeard = parts.Beard;
        _npcBuild = parts.Build; _npcGender = parts.Gender; _npcTop = parts.Top; _npcCloth = parts.Cloth;
        _npcPants = parts.Pants; _npcBoots = parts.Boots; _npcHat = parts.Hat; _npcHatColor = parts.HatColor;
        RefreshRgbRows();
    }
}
