/*
 * Dispatches incoming server packets: Apply reads the first byte as the packet type, decodes the
 * rest through Packets.Read (or SnapPack for snapshots), and either sets ClientApp fields directly
 * or hands off to helpers such as ApplySpawn, ApplySnap, ApplyCombat and ApplyAuth. Spawns create
 * or refresh entries in the shared _actors dictionary keyed by entity id. Snapshots only update
 * entries that already exist, and despawns remove them along with any loot, dialog or target that
 * pointed at them. A PlayerState packet is compared against the previous _localPlayer before
 * replacing it, and it is what moves the client from loading into the world screen. Combat events
 * feed the capped log and the floating-text list that AddFloater also appends to.
 */
using Quaririx.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Numerics;

namespace Quaririx.Client;

internal sealed partial class ClientApp
{
    /// <summary>
    /// Snap, MoveAck and AuthResult return early; every other type goes through the else-if chain
    /// below, and a type that matches no branch changes nothing.
    /// </summary>
    private void Apply(byte[] data)
    {
        // An empty buffer has no type byte, so it is dropped here rather than indexing past the
        // end.
        if (data.Length < 1)
        {
            return;
        }
        var type = (PacketType)data[0];
        if (type == PacketType.Snap)
        {
            var entries = new List<SnapPack.Entry>();
            // Snapshots are decoded with the zone size instead of going through Packets.Read, and
            // each entry only touches an actor that a spawn has already created.
            SnapPack.Read(data, WorldGen.Zone.Size, entries);
            foreach (var entry in entries)
            {
                ApplySnap(entry);
            }
            return;
        }
        if (type == PacketType.MoveAck)
        {
            ApplyMoveAck(Packets.Read<MoveAckDto>(data));
            return;
        }
        if (type == PacketType.AuthResult)
        {
            ApplyAuth(Packets.Read<AuthResult>(data));
            return;
        }
        if (type == PacketType.PlayerState)
        {
            // The new state is held apart from _localPlayer until after the checks below, because
            // level-ups and newly ready quests are found by comparing the old state with the new
            // one.
            var state = Packets.Read<PlayerStateDto>(data);
            // Only once loading is done — otherwise the level flash shows behind the loading screen.
            if (_screen == Screen.World && _localPlayer is { Level: > 0 } && state.Level > _localPlayer.Level)
            {
                // The old level must be above zero, so the first state after login has no previous
                // level to compare against and shows no banner.
                _levelBanner = 6.5f;
                _levelBannerLevel = state.Level;
                _sfx.Play("level_up");
            }
            if (_screen == Screen.World && _localPlayer != null)
            {
                // Each quest that is ready but not turned in raises the banner only if the old
                // state lacked it or had it not ready. If several quests become ready in one
                // packet, each one overwrites the banner fields, so the last one in the list is
                // shown.
                foreach (var quest in state.Quests)
                {
                    if (quest.Ready && !quest.TurnedIn)
                    {
                        // Tell only once, on the change.
                        var before = _localPlayer.Quests.FirstOrDefault(q => q.QuestId == quest.QuestId);
                        if (before is null || !before.Ready)
                        {
                            _questBanner = 5.5f;
                            // Falls back to the raw quest id as the banner name when the content
                            // catalog has no entry for it.
                            _questBannerName = _content.Quests.TryGetValue(quest.QuestId, out var qd)
                                ? qd.Name
                                : quest.QuestId;
                            _questBannerGiver = GiverName(quest.QuestId);
                        }
                    }
                }
                // Auto-track: new quests fill the (max 5) watch list while it's on, have room, and you
                // aren't already tracking that one.
                if (_showQuestTracker)
                {
                    // A quest counts as new when the old state does not have its id. Example: with
                    // 4 tracked quests and two new ones arriving, the first is added and the
                    // second hits the cap of 5.
                    foreach (var quest in state.Quests)
                    {
                        if (quest.TurnedIn) continue;
                        if (_localPlayer.Quests.Any(q => q.QuestId == quest.QuestId)) continue;   // new, accepted
                        if (_trackedQuests.Contains(quest.QuestId)) continue;
                        // The loop breaks instead of continuing because, once the list is full, no
                        // later quest in this packet can fit.
                        if (_trackedQuests.Count >= 5) break;
                        _trackedQuests.Add(quest.QuestId);
                        SaveSettings();
                    }
                }
            }
            // Whichever zone the server says — a dungeon opens a fresh, co-op sharded instance.
            ApplyServerZone(state.ZoneId, state.ZoneName, state.ZoneInstance);
            // From here on the fresh state is the one read, so the rank checks and the syncs below
            // all see the new role, cooldowns, gather state and buffs.
            _localPlayer = state;
            // Building needs its rank. The server enforces it; this just keeps the client quiet
            // and tidy if the rank is taken away mid-sitting.
            if (!AccountRanks.Build(_localPlayer.Role))
            {
                // The editor, map, texture panel and both armed place/remove actions are cleared
                // together, so nothing stays armed with the build tools shut.
                _buildMode = false;
                _mapOpen = false;
                _texOpen = false;
                _placeArmed = false;
                _removeArmed = false;
            }
            // The forge shrine opens for the Guides.
            if (!AccountRanks.Guide(_localPlayer.Role))
            {
                _forgeOpen = false;
            }
            // The admin tools are for staff. The server checks on every action regardless; this just
            // keeps the client quiet if the rank is taken away mid-sitting.
            if (!AccountRanks.Staff(_localPlayer.Role))
            {
                _gmOpen = false;
            }
            // These syncs run on every PlayerState, including the first one, so cooldowns and
            // buffs are already filled in when the world screen appears.
            SyncCooldowns(_localPlayer);
            SyncGather(_localPlayer);
            SyncProfessionAction(state);
            SyncBuffs(state.Buffs);
            // On the first state the screen is not yet World, so the level and quest checks above
            // were skipped for this packet. Only the screen switch and the notice happen here.
            if (_screen != Screen.World)
            {
                // The first state after entering the world — hand the loading screen over to it once the
                // local sim has actually loaded the same area.
                _screen = Screen.World;
                _focus = -1;
                _status = "";
                // While loading is still active, no ReadyNotice is sent from this point.
                if (!_loadingActive)
                {
                    Send(PacketType.ReadyNotice, new ReadyNotice());
                }
            }
        }
        else if (type == PacketType.SpawnBatch)
        {
            // A batch is just a list of spawns, and each one goes through the same
            // create-or-refresh path as a single spawn.
            foreach (var entity in Packets.Read<SpawnBatch>(data).Entities)
            {
                ApplySpawn(entity);
            }
        }
        else if (type == PacketType.Despawn)
        {
            // Besides removing the actor, every open window or target that references this id is
            // cleared, so no loot window, dialog or selection is left pointing at an entity that
            // no longer exists.
            var id = Packets.Read<DespawnDto>(data).Id;
            _actors.Remove(id);
            if (_loot?.CorpseId == id)
            {
                _loot = null;
            }
            if (_dialog?.NpcId == id)
            {
                _dialog = null;
                _guildBankOpen = false;
            }
            if (_localPlayer?.TargetId == id)
            {
                _localPlayer.TargetId = 0;     // it walked off with the target still on it
            }
        }
        else if (type == PacketType.Dialog)
        {
            // A new dialog resets both list scrolls and their hit rectangles, so the new NPC's
            // training and pattern lists start at the top. The bags are opened for a shop or
            // banker, but this line never closes bags that were already open.
            _dialog = Packets.Read<DialogDto>(data);
            _trainScroll = 0;
            _trainRect = default;
            _patternScroll = 0;
            _patternRect = default;
            _bagsOpen = _dialog.Shop.Count > 0 || _dialog.Banker || _bagsOpen;
            if (!_dialog.GuildBanker)
            {
                _guildBankOpen = false;
            }
        }
        else if (type == PacketType.ProfessionWindow)
        {
            // The window data is always kept. Only a packet with Open set forces the panel visible
            // and rescrolls it to the top, so a non-open update refreshes the contents without
            // popping the panel up.
            var profession = Packets.Read<ProfessionWindowDto>(data);
            _professionWindow = profession;
            if (profession.Open)
            {
                _professionOpen = true;
                _professionScroll = 0;
            }
        }
        else if (type == PacketType.Day)
        {
            var day = Packets.Read<DayDto>(data);
            _dayClock = day.Clock;
            // A zero or negative length from the server falls back to a default. For example,
            // DayMinutes 0 gives 20 minutes, and NightMinutes 0 gives 12.
            _dayMinutes = day.DayMinutes > 0 ? day.DayMinutes : 20f;
            _nightMinutes = day.NightMinutes > 0 ? day.NightMinutes : 12f;
            _fadeMinutes = day.FadeMinutes > 0 ? day.FadeMinutes : 3f;
            _dayIsDungeon = day.IsDungeon;
            _dayLightLevel = day.LightLevel;
            _dayLightColor = day.LightColor;
            _dayFog = day.Fog;
            _haveDay = true;
            // show the loaded values in their fields — unless the player is typing in one of them
            if (_focus != 77) _dayLen = _dayMinutes.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
            if (_focus != 78) _nightLen = _nightMinutes.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
            if (_focus != 79) _fadeLen = _fadeMinutes.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
        }
        else if (type == PacketType.Portal)
        {
            var portal = Packets.Read<PortalDto>(data);
            if (portal.Traveled)
            {
                // Stepped onto a pad in the same zone — no world reset.
                _x = portal.X;
                _z = portal.Z;
                // Air height, vertical speed and the smoothed eye are cleared and prediction is
                // reset, so no movement from before the jump carries over to the new spot.
                _air = 0f;
                _airVel = 0f;
                _havePos = true;
                _haveSmoothEye = false;
                ResetPrediction();
                _portal = null;
                _dialog = null;
                _travelLeft = 2.2f;
                // A travel tip is picked at random from TravelTips for the short travel pause.
                _travelTip = TravelTips[System.Random.Shared.Next(TravelTips.Length)];
                _sfx.Play("teleporter");
            }
            else
            {
                // A portal that was not traveled is an offer. It is kept for display and replaces
                // any open NPC dialog.
                _portal = portal;
                _dialog = null;
            }
        }
        else if (type == PacketType.DungeonInfo)
        {
            // Dungeon info replaces both an open portal offer and an open dialog.
            _dungeon = Packets.Read<DungeonInfoDto>(data);
            _portal = null;
            _dialog = null;
        }
        else if (type == PacketType.ZoneTransfer)
        {
            BeginZoneTransfer(Packets.Read<ZoneTransferDto>(data));
        }
        else if (type == PacketType.DungeonCatalog)
        {
            ApplyDungeonCatalog(Packets.Read<DungeonCatalogDto>(data));
        }
        else if (type == PacketType.Loot)
        {
            _loot = Packets.Read<LootDto>(data);
        }
        else if (type == PacketType.Close)
        {
            var closed = Packets.Read<CloseDto>(data);
            // Window 1 closes the NPC dialog together with the guild bank, and window 2 closes
            // loot. Any other value changes nothing.
            if (closed.Window == 1)
            {
                _dialog = null;
                _guildBankOpen = false;
            }
            else if (closed.Window == 2)
            {
                _loot = null;
            }
        }
        else if (type == PacketType.Combat)
        {
            ApplyCombat(Packets.Read<CombatDto>(data));
        }
        else if (type == PacketType.Party)
        {
            _party = Packets.Read<PartyDto>(data);
        }
        else if (type == PacketType.PartyInvite)
        {
            var invite = Packets.Read<PartyInviteDto>(data);
            // An inactive invite clears the stored name to empty instead of keeping the old
            // inviter.
            _partyInviteFrom = invite.Active ? invite.FromName : "";
        }
        else if (type == PacketType.LootRolls)
        {
            _rolls = Packets.Read<LootRollsDto>(data);
        }
        else if (type == PacketType.MasterLootList)
        {
            var master = Packets.Read<MasterLootDto>(data);
            // An empty item list is stored as null rather than as an empty master-loot list.
            _masterLoot = master.Items.Count > 0 ? master : null;
        }
        else if (type == PacketType.ResurrectInvite)
        {
            var invite = Packets.Read<ResurrectInviteDto>(data);
            _resurrectInviteFrom = invite.Active ? invite.FromName : "";
        }
        else if (type == PacketType.QuestShare)
        {
            var invite = Packets.Read<QuestShareDto>(data);
            // An active share replaces any pending offer. A withdrawn share clears it only when
            // the withdrawn quest id matches the pending one, ignoring case, so a withdrawal for
            // another quest leaves the current offer alone.
            if (invite.Active)
            {
                _questShareFrom = invite.FromName;
                _questShareQuestId = invite.QuestId;
                _questShareQuestName = invite.QuestName;
            }
            else if (_questShareQuestId.Equals(invite.QuestId, StringComparison.OrdinalIgnoreCase))
            {
                ClearQuestShare();
            }
        }
        else if (type == PacketType.Guild)
        {
            _guild = Packets.Read<GuildDto>(data);
            // A guild packet that reports not being in a guild is stored as null, so the rest of
            // the client only has to check for null.
            if (_guild != null && !_guild.InGuild)
            {
                _guild = null;
            }
            // The MOTD and description fields follow the server only while they are not being
            // edited, so an update cannot overwrite text the player is typing.
            if (!_guildMotdEdit && _guild != null)
            {
                _guildMotdField = _guild.Motd;     // keep the editor field following the server
            }
            if (!_guildDescEdit && _guild != null)
            {
                _guildDescField = _guild.Description;
            }
        }
        else if (type == PacketType.GuildInvite)
        {
            var invite = Packets.Read<GuildInviteDto>(data);
            _guildInviteFrom = invite.Active ? invite.FromName : "";
            _guildInviteName = invite.Active ? invite.GuildName : "";
        }
        else if (type == PacketType.GuildBankState)
        {
            _guildBank = Packets.Read<GuildBankDto>(data);
            // The guild bank panel shuts when the state says the player is not in a guild. A null
            // state leaves the open flag as it is.
            if (_guildBank is { InGuild: false })
            {
                _guildBankOpen = false;
            }
        }
        else if (type == PacketType.ChatMessage)
        {
            PushChat(Packets.Read<ChatMessage>(data));
        }
        else if (type == PacketType.ItemCatalog)
        {
            ApplyItems(Packets.Read<ItemCatalog>(data));
        }
        else if (type == PacketType.SocketCatalog)
        {
            ApplySocketCatalog(Packets.Read<SocketCatalog>(data));
        }
        else if (type == PacketType.GmInfo)
        {
            ApplyGm(Packets.Read<GmReply>(data));
        }
        else if (type == PacketType.TicketBoard)
        {
            ApplyTicket(Packets.Read<TicketBoardDto>(data));
        }
        else if (type == PacketType.MailBox)
        {
            ApplyMail(Packets.Read<MailBoxDto>(data));
        }
        else if (type == PacketType.AuctionHouse)
        {
            ApplyAuction(Packets.Read<AuctionHouseDto>(data));
        }
        else if (type == PacketType.WorldLayout)
        {
            ApplyLayout(Packets.Read<WorldEditDto>(data));
        }
        else if (type == PacketType.TerrainStamp)
        {
            ApplyTerrainStamp(Packets.Read<TerrainDto>(data));
        }
        else if (type == PacketType.PropStamp)
        {
            ApplyPropStamp(Packets.Read<PropStampDto>(data));
        }
        else if (type == PacketType.TradeState)
        {
            ApplyTrade(Packets.Read<TradeDto>(data));
        }
        else if (type == PacketType.TradeInvite)
        {
            _tradeInvite = Packets.Read<TradeInviteDto>(data);
        }
        else if (type == PacketType.DuelInvite)
        {
            var duel = Packets.Read<DuelInviteDto>(data);
            _duelInviteFrom = duel.Active ? duel.FromName : "";
        }
        else if (type == PacketType.DuelState)
        {
            var duel = Packets.Read<DuelDto>(data);
            // An inactive duel clears the opponent name, phase and id together. Otherwise all
            // three are taken from the packet.
            if (!duel.Active)
            {
                _duelOther = "";
                _duelPhase = "";
                _duelOpponentId = 0;
            }
            else
            {
                _duelOther = duel.OtherName;
                _duelPhase = duel.Phase;
                _duelOpponentId = duel.OtherId;
            }
        }
        else if (type == PacketType.CastConfirm)
        {
            ApplyCastConfirm(Packets.Read<CastConfirmDto>(data));
        }
        else if (type == PacketType.PetRoster)
        {
            _petRoster = Packets.Read<PetRosterDto>(data);
        }
        else if (type == PacketType.PetUnlocked)
        {
            // Shows the unlocked pet's name with a fresh 6-second-style countdown value set
            // alongside it.
            _petUnlockedBanner = Packets.Read<PetUnlockedDto>(data).Name;
            _petUnlockedLeft = 6f;
        }
    }

    private void ApplyCastConfirm(CastConfirmDto confirm)
    {
        // An empty skill id plays nothing, and so does an id missing from the skill catalog.
        if (confirm.SkillId.Length == 0)
        {
            return;
        }
        if (_content.Skills.TryGetValue(confirm.SkillId, out var skill))
        {
            PlaySkillSound(skill);
        }
    }

    private void ApplyTrade(TradeDto dto)
    {
        // A closed trade is stored as null. Closing also drops any drag that was in progress and
        // shuts the offer panel if one was open.
        _trade = dto.Open ? dto : null;
        if (!dto.Open)
        {
            _dragLoc = null;
            _dragFromId = "";
            if (_tradeOfferLoc != null)
            {
                CloseTradeOffer();
            }
        }
    }

    private void SyncBuffs(List<BuffDto> incoming)
    {
        // The first pass walks backwards, so RemoveAt does not shift entries that are still to be
        // checked. It drops every local buff whose id, ignoring case, is absent from the incoming
        // list.
        for (var i = _buffs.Count - 1; i >= 0; i--)
        {
            if (!incoming.Any(b => b.Id.Equals(_buffs[i].Id, StringComparison.OrdinalIgnoreCase)))
            {
                _buffs.RemoveAt(i);
            }
        }
        foreach (var dto in incoming)
        {
            // An incoming buff with no time left is neither added nor updated. Its id was still
            // present in the first pass, though, so an existing view with that id is not removed
            // either.
            if (dto.Left <= 0f)
            {
                continue;
            }
            var view = _buffs.FirstOrDefault(b => b.Id.Equals(dto.Id, StringComparison.OrdinalIgnoreCase));
            if (view is null)
            {
                view = new BuffView { Id = dto.Id };
                _buffs.Add(view);
            }
            view.Name = dto.Name;
            view.Icon = dto.Icon;
            view.Duration = dto.Duration;
            view.Curse = dto.Curse;
            // Remaining time only moves up. Example: if the local view counts down to 3.2 and the
            // server sends 3.0, it stays at 3.2; if the server sends 10, it jumps to 10.
            if (dto.Left > view.Left)
            {
                view.Left = dto.Left;   // refresh or proc resets the clock once
            }
        }
    }

    private void ApplyTerrainStamp(TerrainDto stamp)
    {
        // A null shape becomes empty, and an opacity of zero or below becomes fully opaque (1), so
        // an unset opacity still draws.
        var edit = new TerrainEdit
        {
            X = stamp.X, Z = stamp.Z, Radius = stamp.Radius, Kind = stamp.Kind, Amount = stamp.Amount,
            Shape = stamp.Shape ?? "", X2 = stamp.X2, Z2 = stamp.Z2, Yaw = stamp.Yaw, Order = stamp.Order,
            Opacity = stamp.Opacity <= 0f ? 1f : stamp.Opacity, Target = stamp.Target,
        };
        // The edit goes both into the zone's terrain list and straight to the renderer, so the
        // zone data and what is drawn stay in step without a full rebuild.
        WorldGen.Zone.Terrain.Add(edit);
        _renderer.AddTerrainStamp(edit);       // shade it in place instead of rebuilding the world
        if (_loadingActive)
        {
            _worldDrawn = false;               // it lands during loading, bake it before we go
        }
    }

    private void ApplyPropStamp(PropStampDto stamp)
    {
        // Stamps for another zone are ignored. Zone ids are compared ignoring case, with null
        // treated as empty.
        if (!string.Equals(stamp.ZoneId ?? "", _zoneId ?? "", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        var zone = WorldGen.Zone;
        var dto = stamp.Prop;
        // Props are matched by id ignoring case. A removal of an unknown id does nothing, and an
        // upsert replaces the prop in place or appends it.
        var index = zone.Props.FindIndex(p => p.Id.Equals(dto.Id, StringComparison.OrdinalIgnoreCase));
        if (stamp.Remove)
        {
            if (index >= 0) zone.Props.RemoveAt(index);
        }
        else
        {
            var prop = PropWire.FromDto(dto);
            if (index >= 0) zone.Props[index] = prop; else zone.Props.Add(prop);
        }
        // Zeroing the map image key and bumping the zone's prop revision tells anything keyed on
        // either value that the props have changed.
        _mapImageKey = 0;
        zone.PropRevision++;
        if (_loadingActive)
        {
            _worldDrawn = false;
        }
    }

    /// <summary>
    /// The cases are checked in order: leaving the world returns to the realm or character list; a
    /// result during character creation updates that form; a result while in the world is ignored;
    /// anything else is a login or character-screen reply.
    /// </summary>
    private void ApplyAuth(AuthResult auth)
    {
        if (_leaving)
        {
            _leaving = false;
            _screen = _canTestRealm ? Screen.Realms : Screen.Characters;
            _focus = _canTestRealm ? -1 : 4;
            // Leaving clears every per-sitting field (actors, buffs, windows, invites, duel,
            // menus, movement, prompts and mail/ticket/auction state), so nothing from the old
            // session shows up on the next character.
            _actors.Clear(); _buffs.Clear(); _dialog = null; _loot = null; _party = null;
            _rolls = null; _masterLoot = null; _partyOpen = false; _partyInviteFrom = ""; _resurrectInviteFrom = "";
            ClearQuestShare(); _duelInviteFrom = ""; _duelOther = ""; _duelPhase = ""; _duelOpponentId = 0;
            _unitMenuId = 0;   // it belonged to a sitting that is now over
            _havePos = false;
            _menuOpen = _chatOpen = _charOpen = _bagsOpen = _spellOpen = _questOpen = _gmOpen = _mapOpen = _buildMode = _forgeOpen = _playerMapOpen = false;
            _autoRun = _mouseRun = false;       // something you left running stops with the world
            CloseSplit();
            _confirmStuck = false;                 // a panel that was left idling does not reopen at its own prompt
            _confirmDeleteItem = false;
            _deleteReport = ""; _deletePendingId = "";
            _confirmCameraReset = false;
            _pendingTrash = -1;
            _mapTpEnabled = false;                 // back to the roster with it
            _professionOpen = false;
            _professionWindow = null;
            ClearTickets(); ClearMail(); ClearAuction();
            _selectedRealm = ""; _realmIndex = 0;
            _screen = _canTestRealm ? Screen.Realms : Screen.Characters;
            _focus = _canTestRealm ? -1 : 4;
            _creating = false; _characters = auth.Characters;
            // The server's message wins; otherwise a default prompt is chosen for the screen being
            // returned to.
            _status = auth.Message.Length > 0 ? auth.Message : _canTestRealm ? "Choose a realm." : "Choose a character.";
            return;
        }
        if (_creating)
        {
            // The creation form closes only on success. On failure it stays open with the server's
            // message and the refreshed character list.
            _status = auth.Message;
            _characters = auth.Characters;
            if (auth.Ok)
            {
                _creating = false;
            }
            _confirmDelete = false;
            _pendingTrash = -1;
            return;
        }
        if (_screen == Screen.World)
        {
            return;
        }
        if (_loadingActive && !auth.Ok)
        {
            EndLoading();           // fall back to whatever screen the failure belongs to
        }
        _status = auth.Message;
        _characters = auth.Characters;
        // Clamps the selection to the new list. For example, 3 characters with index 5 gives 2,
        // and an empty list gives 0.
        if (_charIndex >= _characters.Count)
        {
            _charIndex = Math.Max(0, _characters.Count - 1);
        }
        // Only a successful reply on the login screen moves forward. Replies on other screens just
        // update the status and the character list.
        if (auth.Ok && _screen == Screen.Login)
        {
            // A recovery answer arrives on the same packet and must not yank the form under it.
            if (_pending == PendingAuth.Recover)
            {
                return;
            }
            if (_pending == PendingAuth.ResetPassword)
            {
                _loginForm = LoginForm.Main;
                _resetCode = "";
                _pass = "";
                _focus = 2;        // straight to the new password
                return;
            }
            // Realm access decides the next screen: the realm chooser with nothing focused, or the
            // character list with focus 4.
            _canTestRealm = auth.CanTestRealm;
            if (auth.CanTestRealm)
            {
                _realmIndex = 0;
                _selectedRealm = "";
                _screen = Screen.Realms;
                _focus = -1;
            }
            else
            {
                _selectedRealm = "";
                _screen = Screen.Characters;
                _focus = 4;
            }
        }
        _confirmDelete = false;
        _pendingTrash = -1;
    }

    private void ApplySpawn(SpawnDto spawn)
    {
        // A spawn for an id already in _actors refreshes that entry in place instead of replacing
        // it.
        if (!_actors.TryGetValue(spawn.Id, out var actor))
        {
            actor = new ActorView { Id = spawn.Id };
            _actors[spawn.Id] = actor;
        }
        actor.Kind = spawn.Kind;
        // A target that can no longer be hurt keeps nothing on the selection bar.
        if (_localPlayer is not null && _localPlayer.TargetId == spawn.Id && (spawn.Kind == (byte)EntityKind.Npc || spawn.Hp <= 0f))
        {
            _localPlayer.TargetId = 0;
        }
        actor.Name = spawn.Name;
        actor.Template = spawn.Template;
        actor.Model = spawn.ModelPath ?? "";
        actor.Guild = spawn.Kind == (byte)EntityKind.Player ? spawn.Guild : "";
        actor.Level = spawn.Level;
        // Max health is floored at 1, and a non-positive max counts as full health. Example: Hp 30
        // with MaxHp 120 gives HpPct 0.25.
        actor.MaxHp = MathF.Max(1f, spawn.MaxHp);
        actor.HpPct = spawn.MaxHp > 0 ? spawn.Hp / spawn.MaxHp : 1f;
        actor.Anim = spawn.Anim;
        actor.Mark = spawn.Mark;
        actor.Status = spawn.Status;
        // Flags come from bits of Mark. Example: Mark 0xA4 sets Mounted (0x80), Lootable (0x20)
        // and Ghost (0x04) and leaves FastMount (0x40) clear.
        actor.Mounted = (spawn.Mark & 0x80) != 0;
        actor.FastMount = (spawn.Mark & 0x40) != 0;
        actor.MountItemId = spawn.MountItemId;
        actor.Ghost = (spawn.Mark & 0x04) != 0;
        actor.Lootable = (spawn.Mark & 0x20) != 0;
        actor.Transform = spawn.Transform;
        actor.OwnerEntityId = spawn.OwnerEntityId;
        actor.Colors = spawn.Colors;
        // Spawns always update the target position and yaw. The shown position is set only below.
        actor.Tx = spawn.X;
        actor.Tz = spawn.Z;
        actor.TYaw = spawn.Yaw;
        // The shown position snaps to the spawn only on the actor's first placement, or for the
        // local player's own entity before its position is known. Later spawns leave the current
        // position alone.
        if (!actor.Placed || (_localPlayer is not null && spawn.Id == _localPlayer.EntityId && !_havePos))
        {
            actor.X = spawn.X;
            actor.Z = spawn.Z;
            actor.Yaw = spawn.Yaw;
            actor.Placed = true;
        }
        if (_localPlayer is not null && spawn.Id == _localPlayer.EntityId && !_havePos)
        {
            // The local player's own spawn seeds the movement position and facing once, and resets
            // the smoothed eye so the camera does not glide in from the old spot.
            _x = spawn.X; _z = spawn.Z; _yaw = spawn.Yaw; _face = spawn.Yaw; _havePos = true;
            _haveSmoothEye = false;
        }
    }

    private void ApplySnap(SnapPack.Entry entry)
    {
        if (!_actors.TryGetValue(entry.Id, out var actor))
        {
            // The existing comment covers the drop. A snapshot never creates an actor, so name,
            // model and max health come only from spawns.
            return;     // spawns and despawns arrive reliably; a stray snapshot is just dropped
        }
        actor.Tx = entry.X;
        actor.Tz = entry.Z;
        actor.TYaw = entry.Yaw;
        actor.TAir = entry.Air;
        actor.HpPct = entry.HpPct;
        var was = actor.Anim;
        actor.Anim = entry.Anim;
        actor.Mark = entry.Mark;
        actor.Status = entry.Status;
        actor.Mounted = (entry.Mark & 0x80) != 0;
        actor.FastMount = (entry.Mark & 0x40) != 0;
        actor.Ghost = (entry.Mark & 0x04) != 0;
        actor.Lootable = (entry.Mark & 0x20) != 0;
        // A level of 0 in a snapshot leaves the stored level as it is.
        if (entry.Level > 0)
        {
            actor.Level = entry.Level;
        }
        // The swing starts only when Attack begins, not on every snapshot that repeats it, so a
        // held attack does not keep restarting the timer.
        if (entry.Anim == (byte)Anim.Attack && was != (byte)Anim.Attack)
        {
            actor.Attack = 0.35f;     // swing for the same beat the server counts it on
        }
        // The swing sound plays only for the local player's own entity, and only while
        // _skillSoundGuard is zero or below.
        if (entry.Anim == (byte)Anim.Attack && was != (byte)Anim.Attack && _localPlayer is not null
            && entry.Id == _localPlayer.EntityId && _skillSoundGuard <= 0f)
        {
            PlaySwingSound();
        }
    }

    private void ApplyCombat(CombatDto combat)
    {
        // Shake applies only to damage or a fatal blow on the local player's own entity. It is
        // heavy when the blow is fatal or when the last known state already has zero health or
        // less.
        if (combat.EntityId != 0 && combat.EntityId == _localPlayer?.EntityId && combat.Kind is (byte)CombatKind.PlayerDamage or (byte)CombatKind.Fatal)
        {
            var heavy = combat.Kind == (byte)CombatKind.Fatal || (_localPlayer?.Hp <= 0f);
            BeginShake(heavy ? CameraDefaults.ShakeHit : CameraDefaults.ShakeFill, heavy ? CameraDefaults.ShakeBigSeconds : CameraDefaults.ShakeSmallSeconds);
        }
        PlayCombatSound(combat);
        // 'Kind' says what it is and the client decides how to look at it.
        if (combat.ShowInLog && combat.Text.Length > 0)
        {
            // Any kind flagged for the log is recorded here, including kinds that return early
            // below. The log keeps its 80 newest lines by dropping the oldest.
            _log.Add(new LogLine { Text = combat.Text, Color = LogColor(combat.Kind) });
            if (_log.Count > 80)
            {
                _log.RemoveAt(0);
            }
        }

        if (combat.Kind == (byte)CombatKind.Notice && combat.Text.Length > 0)
        {
            // A notice goes to the notice line for its timer and never becomes floating text.
            _notice = combat.Text;
            _noticeTimer = 4f;
            return;
        }
        // A loss, loot or coin event with zero amount produces no floater.
        if (combat.Amount == 0 && combat.Kind is (byte)CombatKind.Loss or (byte)CombatKind.LootGain or (byte)CombatKind.CoinGain)
        {
            return;
        }
        // Example: Heal 25 shows "+25", Fatal 40 shows "40!", and PlayerDamage 12 shows "12".
        // Kinds not listed map to empty text and produce no floater.
        var text = combat.Kind switch
        {
            (byte)CombatKind.Miss => "Miss",
            (byte)CombatKind.Heal => "+" + combat.Amount,
            (byte)CombatKind.Fatal => combat.Amount + "!",
            (byte)CombatKind.PlayerDamage => combat.Amount.ToString(),
            (byte)CombatKind.DebuffDamage => combat.Text,
            (byte)CombatKind.DebuffHeal => combat.Text,
            (byte)CombatKind.PetXp => combat.Text,
            _ => "",
        };
        if (text.Length == 0)
        {
            return;
        }
        _floats.Add(new Floater
        {
            Text = text,
            X = combat.X,
            Z = combat.Z,
            Life = 1.15f,
            Color = LogColor(combat.Kind),
        });
        // Floating text is capped at 32, with the oldest dropped first. AddFloater shares the same
        // list and cap.
        if (_floats.Count > 32)
        {
            _floats.RemoveAt(0);
        }
    }

    private void PlayCombatSound(CombatDto combat)
    {
        // Only heal, miss and loot gain have sounds here. Any other kind maps to an empty id and
        // plays nothing.
        var id = combat.Kind switch
        {
            (byte)CombatKind.Heal => "heal",
            (byte)CombatKind.Miss => "miss",
            (byte)CombatKind.LootGain => "loot",
            _ => "",
        };
        if (id.Length > 0)
        {
            _sfx.Play(id);
        }
    }

    /// <summary>
    /// Drops the target once it has walked far out of reach, so the bar and the tiles go too — the
    /// player thinks they still hold it, but they have stepped away or it has run off.
    /// </summary>
    private void TickTargetLeash()
    {
        var me = _localPlayer;
        // Nothing happens without a player, without a positive target id, or when the target is
        // not among the known actors.
        if (me is null || me.TargetId <= 0 || !_actors.TryGetValue(me.TargetId, out var target))
        {
            return;
        }
        var dx = target.X - _x;
        var dz = target.Z - _z;
        // Squared distances are compared, so no square root is needed. Example: dx 30 and dz 30
        // give 1800, which is above 1600 (40 squared), so a target about 42 away is dropped.
        if (dx * dx + dz * dz > 40f * 40f)
        {
            _localPlayer.TargetId = 0;
        }
    }

    /// <summary>
    /// Floating text from the client's own knowledge (healing done, a channel that ended) rather than
    /// from the log, which is raw feedback.
    /// </summary>
    private void AddFloater(string text, Vector4 color)
    {
        // Client-made floaters sit at the player's own position and live longer (1.6) than combat
        // floaters (1.15).
        _floats.Add(new Floater { Text = text, X = _x, Z = _z, Life = 1.6f, Color = color });
        if (_floats.Count > 32)
        {
            _floats.RemoveAt(0);
        }
    }
}
