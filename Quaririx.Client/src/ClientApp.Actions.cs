using System.Globalization;
using System.Numerics;
using Silk.NET.Input;
using Silk.NET.Maths;
using Silk.NET.OpenGL;
using Silk.NET.Windowing;
using Quaririx.Shared;

namespace Quaririx.Client;

internal sealed partial class ClientApp {
    /// <summary>Backs out of the topmost open panel (Escape is also the universal back key).</summary>
    private void CloseTop() {
        // Order sets priority. Confirmation prompts and transient offers close before the panels
        // under them, so one Escape backs out exactly one layer.
        if (_deleteReport.Length > 0) { _deleteReport = ""; return; }
        if (_confirmDeleteItem) { _confirmDeleteItem = false; return; }
        if (_confirmCameraReset) { _confirmCameraReset = false; return; }
        // A guild confirmation holds an action, a name and a member id. All three are cleared
        // together so a stale id can't reach a later kick.
        if (_confirmGuild.Length > 0) { _confirmGuild = ""; _confirmName = ""; _confirmMemberId = 0; return; }
        if (_confirmStuck) { _confirmStuck = false; return; }
        if (_splitLoc != null) { CloseSplit(); return; }
        if (_tradeOfferLoc != null) { CloseTradeOffer(); return; }
        if (_questShareQuestId.Length > 0) { DeclineQuestShare(); return; }
        if (_inspectName.Length > 0) { _inspectName = ""; return; }
        if (_contextMemberId != 0) { _contextMemberId = 0; return; }
        if (_unitMenuId != 0) { _unitMenuId = 0; return; }
        if (_duelInviteFrom.Length > 0) { _duelInviteFrom = ""; return; }
        // Closing a guild invite with the back key also declines it on the server, so the invite
        // doesn't stay open there.
        if (_guildInviteName.Length > 0) { _guildInviteFrom = ""; _guildInviteName = ""; SendGuild("decline"); return; }
        // Reading or composing falls back to the mailbox list first. Only a second Escape closes
        // mail.
        if (_mailView == MailView.Read) { _mailView = MailView.Box; _focus = -1; return; }
        if (_mailView == MailView.Compose) { _mailView = MailView.Box; _focus = -1; return; }
        if (_mailView != MailView.None) { _mailView = MailView.None; _focus = -1; return; }
        if (_auctionView != AuctionView.None) { _auctionView = AuctionView.None; _focus = -1; return; }
        // A ticket thread steps back to the inbox before the ticket panel closes.
        if (_ticketView == TicketView.Thread) { _ticketView = TicketView.Inbox; _focus = -1; return; }
        if (_ticketView != TicketView.None) { _ticketView = TicketView.None; _focus = -1; return; }
        if (_pendingTrash >= 0) { _pendingTrash = -1; return; }
        if (_chatMenu) { _chatMenu = false; _chatAlphaOpen = false; return; }
        if (_settingsOpen) { _settingsOpen = false; return; }
        if (_menuOpen) { _menuOpen = false; return; }
        if (_partyOpen) { _partyOpen = false; _focus = -1; return; }
        if (_guildOpen) { _guildOpen = false; _focus = -1; return; }
        if (_guildBankOpen) { _guildBankOpen = false; _focus = -1; return; }
        if (_masterLoot != null) { _masterLoot = null; return; }
        if (_loot != null) { _loot = null; return; }
        if (_dungeon != null) { _dungeon = null; return; }
        if (_portal != null) { _portal = null; return; }
        if (_dialog != null) { _dialog = null; return; }
        if (_forgeOpen) { _forgeOpen = false; _focus = -1; return; }
        if (_playerMapOpen) { _playerMapOpen = false; _focus = -1; return; }
        if (_mapOpen) { _mapOpen = false; _placeArmed = false; _removeArmed = false; _focus = -1; return; }
        if (_texOpen) { _texOpen = false; _focus = -1; return; }
        if (_buildMode) { _buildMode = false; _focus = -1; return; }
        if (_gmOpen) { _gmOpen = false; _focus = -1; return; }
        if (_professionOpen) { _professionOpen = false; _focus = -1; return; }
        // These four panels close together as one layer. Any armed action is dropped so it can't
        // fire once they're gone.
        if (_charOpen || _bagsOpen || _spellOpen || _questOpen) { _charOpen = _bagsOpen = _spellOpen = _questOpen = false; _armed = ""; return; }
        // A selected target is cleared before the main menu opens, and the server is told too.
        if (_localPlayer is { TargetId: > 0 }) { _localPlayer.TargetId = 0; Send(PacketType.Target, new IdRequest { Id = 0 }); return; }
        _menuOpen = true; // nothing open: the universal back key brings up the main menu
    }
    /// <summary>Tab: cycles to the next living on-screen enemy in range, nearest first.</summary>
    private void CycleTarget() {
        if (_localPlayer == null) return;
        // The squared reach is compared against squared distance, so there's no square root: 25
        // units becomes 625.
        const float reach = 25f * 25f;
        // Kind 3 with more than 2% health and not the local player; hidden actors are skipped.
        var foes = _actors.Values
            .Where(a => a.Kind == 3 && a.HpPct > 0.02f && a.Id != _localPlayer.EntityId)
            .Where(a => !Hidden(a))
            .Where(a => {
                float dx = a.X - _x, dz = a.Z - _z;
                if (dx * dx + dz * dz > reach) return false;
                // Only foes whose point 1.5 above the ground stand height projects onto the screen
                // are kept, so the target is one the player can see.
                return _renderer.Project(new Vector3(a.X, WorldGen.Stand(a.X, a.Z) + 1.5f, a.Z), out _);
            })
            .OrderBy(a => { float dx = a.X - _x, dz = a.Z - _z; return dx * dx + dz * dz; })
            .ToList();
        // With no candidate the target is cleared on both sides instead of keeping a foe that is
        // out of range or off-screen.
        if (foes.Count == 0) {
            _localPlayer.TargetId = 0;
            Send(PacketType.Target, new IdRequest { Id = 0 });
            return;
        }
        int at = foes.FindIndex(a => a.Id == _localPlayer.TargetId);
        // FindIndex gives -1 when the current target is off the list, so (at + 1) wraps to 0 and
        // picks the nearest foe. From the last foe it wraps back to the nearest: with 3 foes and
        // at = 2, (2 + 1) % 3 = 0.
        int next = foes[(at + 1) % foes.Count].Id;
        _localPlayer.TargetId = next;
        // The auto-attack setting goes with the new target, locally and in the packet.
        _localPlayer.Attacking = _autoAttackOnTarget;
        Send(PacketType.Target, new IdRequest { Id = next, Attack = _autoAttackOnTarget });
    }

    /// <summary>Fires the command-bar slot: a skill, or an inventory item used straight off the bar.</summary>
    private void CastBar(int slot) {
        if (_localPlayer == null || slot < 0 || slot >= _localPlayer.ActionBar.Count) return;
        string id = _localPlayer.ActionBar[slot];
        if (id.Length == 0) return;
        if (id.StartsWith("item:", StringComparison.Ordinal)) {
            string item = id["item:".Length..];
            bool loaded = _content.Items.TryGetValue(item, out var itemDef);
            // A mount item used while mounted or mounting sends a dismount instead of a use.
            if (loaded && itemDef!.MountSpeed > 0f && (_localPlayer.Mounted || _localPlayer.Mounting)) {
                Send(PacketType.Dismount, new IndexRequest { Index = slot });
                return;
            }
            if (!TryFindItemLoc(item, out var loc)) return;
            // The plain index only carries meaning for container 0. Any other container sends -1
            // and relies on Loc.
            int index = loc.Container == 0 ? loc.SlotIndex : -1;
            if (loaded && itemDef!.IsFood)
                Send(PacketType.Eat, new EatRequest { Index = index, Loc = loc });
            else Send(PacketType.UseItem, new IndexRequest { Index = index, Loc = loc });
            return;
        }
        // A ground-targeted skill only sends a point when GroundPoint finds one. If it doesn't, it
        // falls through to the plain cast below.
        if (_content.Skills.TryGetValue(id, out var skill) && skill.GroundTarget && GroundPoint(out float groundX, out float groundZ)) {
            Send(PacketType.CastSkill, new SkillRequest { SkillId = id, X = groundX, Z = groundZ, Facing = _face, HasFacing = true });
            return;
        }
        Send(PacketType.CastSkill, new SkillRequest { SkillId = id, Facing = _face, HasFacing = true });
    }

    /// <summary>Plays one activation of a skill's own sound, or a generic fallback from its school.</summary>
    private void PlaySkillSound(SkillDef def) {
        string name = def.Sound.Length > 0 ? def.Sound : DefaultSkillSound(def);
        if (name.Length > 0) _sfx.Play(name, 1f);
        // Arms the skill-sound guard for 0.35 seconds after each skill sound.
        _skillSoundGuard = 0.35f;
    }

    /// <summary>Skills without a sound of their own get one from how they behave, not their name.</summary>
    private static string DefaultSkillSound(SkillDef def) {
        if (def.School == "heal") return "heal";
        // Buffs only get a sound for the cleric class. Other buffs stay silent.
        if (def.School == "buff") return def.ClassId == "cleric" ? "buff" : "";
        // A pure taunt has no projectile and no strike.
        if (def.Taunt && !def.Charge && !def.GroundSlam && def.Power <= 0 && def.Coefficient <= 0 && !def.UsesWeapon)
            return "";
        // The icon name picks the element for magical skills. Ranged magic checks for frost, then
        // fire, scorch or meteor, then falls back to arcane. Melee magic is frost or fire.
        bool ranged = def.ProjectileSpeed > 0.1f;
        string icon = def.Icon;
        return def.School switch {
            "arcane" => "arcane",
            "magical" => ranged
                ? (icon.Contains("frost") ? "frost" : icon.Contains("fire") || icon.Contains("scorch") || icon.Contains("meteor") ? "fire" : "arcane")
                : (icon.Contains("frost") ? "frost" : "fire"),
            _ => ranged ? "arrow" : "sword",
        };
    }

    /// <summary>A weapon swing or shot, keyed off the mainhand item's icon so a new weapon needs no table here.</summary>
    private void PlaySwingSound() {
        string icon = EquippedIcon("mainhand");
        // A bow or crossbow plays the arrow sound and a wand plays fire. Every other icon,
        // including an empty one, plays sword.
        if (icon is "bow" or "crossbow") _sfx.Play("arrow", 1f);
        else if (icon == "wand") _sfx.Play("fire", 1f);
        else _sfx.Play("sword", 1f);
    }

    /// <summary>One's equipped slot's item icon, or "" when the slot is bare or its item unknown.</summary>
    private string EquippedIcon(string slot) {
        if (_localPlayer == null) return "";
        // The first matching slot decides the result. Matching ignores case.
        foreach (var entry in _localPlayer.Equipment)
            if (entry.Slot.Equals(slot, StringComparison.OrdinalIgnoreCase))
                return entry.Item.Has && _content.Items.TryGetValue(entry.Item.ItemId, out var def) ? def.Icon : "";
        return "";
    }

    /// <summary>Ends a command-bar drag: dropping onto another slot swaps the pair; a real drag dropped elsewhere clears it; a simple click casts it.</summary>
    private void FinishBarDrag(string hit, Vector2 pos) {
        if (_localPlayer == null || _dragBar < 0 || _dragBar >= _localPlayer.ActionBar.Count) return;
        string skill = _localPlayer.ActionBar[_dragBar];
        float dx = pos.X - _dragBarAt.X, dy = pos.Y - _dragBarAt.Y;
        // The pointer has to travel more than 12 units (144 squared) to count as a drag. Anything
        // less is a click.
        bool moved = dx * dx + dy * dy > 12f * 12f;
        // Dropping onto a different valid slot swaps the two locally and then sends both slots.
        // `skill` was read before the swap, so it is the dragged slot's old contents.
        if (hit.StartsWith("bar:", StringComparison.Ordinal) && int.TryParse(hit.AsSpan(4), out int target) && target != _dragBar
            && target >= 0 && target < _localPlayer.ActionBar.Count) {
            (_localPlayer.ActionBar[target], _localPlayer.ActionBar[_dragBar]) = (_localPlayer.ActionBar[_dragBar], _localPlayer.ActionBar[target]);
            Send(PacketType.ActionBar, new ActionBarRequest { Slot = target, SkillId = skill });
            Send(PacketType.ActionBar, new ActionBarRequest { Slot = _dragBar, SkillId = _localPlayer.ActionBar[_dragBar] });
        }
        else if (moved && hit != "bar:" + _dragBar) {
            _localPlayer.ActionBar[_dragBar] = "";
            Send(PacketType.ActionBar, new ActionBarRequest { Slot = _dragBar, SkillId = "" });
        }
        else if (skill.Length > 0) CastBar(_dragBar);
    }

    private void SendChat() {
        string text = _chat.Trim();
        // The input is reset before any early return, so a rejected or empty command still closes
        // the chat box.
        _chat = "";
        _chatOpen = false;
        _focus = -1;
        if (text.Length == 0) return;
        if (text.Equals("/build", StringComparison.OrdinalIgnoreCase)
            || text.Equals("/builder", StringComparison.OrdinalIgnoreCase)) {
            // Builder mode is gated on the account role here. Without permission only a local
            // notice is shown.
            if (_localPlayer == null || !AccountRanks.Build(_localPlayer.Role)) {
                PushChat(new ChatMessage { Channel = 7, Text = "You do not have permission to build." });
                return;
            }
            _buildMode = !_buildMode;
            _placeArmed = false;
            _removeArmed = false;
            // Leaving build mode also closes the texture panel. Just below, it closes the map as
            // well.
            if (!_buildMode) _texOpen = false;
            if (_buildMode) {
                // Entering build mode sets the fly height to 4 above the current air offset over
                // the terrain height.
                _flyY = WorldGen.Height(_x, _z) + _air + 4f;
                _placeYaw = 0f;
                // Entity brushes are reset to dirt when build mode is entered.
                if (_brush is "spawn" or "npc" or "npc-dup") _brush = "dirt";
                Send(PacketType.Gm, new GmRequest { Op = "sync" });
                Send(PacketType.Gm, new GmRequest { Op = "dungeon", A = "list" });
            } else _mapOpen = false;
            return;
        }
        if (text.StartsWith("/trade ", StringComparison.OrdinalIgnoreCase)) {
            string name = text["/trade ".Length..].Trim();
            // Only kind-1 actors nearby are matched, by name ignoring case. An unknown name gives
            // a local notice and nothing is sent.
            int targetId = _actors.Values.FirstOrDefault(a => a.Kind == 1 && a.Name.Equals(name, StringComparison.OrdinalIgnoreCase))?.Id ?? 0;
            if (targetId == 0) {
                PushChat(new ChatMessage { Channel = 7, Text = "No one named " + name + " is nearby." });
                return;
            }
            Send(PacketType.Trade, new TradeRequest { Op = "invite", TargetId = targetId });
            return;
        }
        // Any other text, including unhandled slash commands, goes to the server as chat.
        Send(PacketType.Chat, new ChatMessage { Text = text });
    }

    /// <summary>Invites the named player to this player's Party.</summary>
    private void SendPartyInvite() {
        string name = _partyInvite.Trim();
        if (name.Length == 0) return;
        Send(PacketType.Party, new PartyRequest { Op = "invite", Name = name });
        // The field is cleared only after a non-empty send, so a blank entry leaves focus alone.
        _partyInvite = "";
        _focus = -1;
    }

    /// <summary>Invites the player named on the Guild panel to the guild.</summary>
    private void SendGuildInviteByName() {
        string name = _guildInviteNameInput.Trim();
        if (name.Length == 0) return;
        SendGuild("invite", name);
        _guildInviteNameInput = "";
        _guildInvitePrompt = false;
        _focus = -1;
    }

    private void SubmitGuildCreate() {
        string name = _guildCreateField.Trim();
        if (name.Length == 0) return;
        SendGuild("create", name);
        _guildCreateField = "";
        _focus = -1;
    }

    /// <summary>Accepts whichever guild invitation the player is currently looking at.</summary>
    private void AcceptGuildInvite() {
        _guildInviteFrom = "";
        _guildInviteName = "";
        SendGuild("accept");
    }

    /// <summary>Declines whichever guild invitation the player is currently looking at.</summary>
    private void DeclineGuildInvite() {
        _guildInviteFrom = "";
        _guildInviteName = "";
        SendGuild("decline");
    }

    /// <summary>Performs whichever guild action the confirmation bar is holding.</summary>
    private void ConfirmGuildAction() {
        switch (_confirmGuild) {
            case "disband":
                SendGuild("disband");
                break;
            case "leave":
                SendGuild("leave");
                break;
            case "kick":
                // A kick with no stored member id does nothing. A member who has left the roster
                // since isn't kicked.
                if (_confirmMemberId == 0) break;
                var victim = _guild?.Members.FirstOrDefault(m => m.CharacterId == _confirmMemberId);
                if (victim != null) SendGuild("kick", victim.Name);
                break;
        }
        // The confirmation state clears whatever the action, including an unknown one.
        _confirmGuild = "";
        _confirmName = "";
        _confirmMemberId = 0;
        _focus = -1;
    }

    /// <summary>Runs one item of the roster's right-click menu; Kick opens its confirmation bar.</summary>
    private void RunGuildMenuAction(string action, GuildMemberDto member) {
        _contextMemberId = 0;
        switch (action) {
            case "party":
                Send(PacketType.Party, new PartyRequest { Op = "invite", Name = member.Name });
                break;
            case "whisper":
                _chat = "/w " + member.Name + " ";
                _chatOpen = true;
                _showLog = false;
                // Focus 50 puts the cursor in the chat box with the whisper prefix ready.
                _focus = 50;
                break;
            case "promote":
                SendGuild("promote", member.Name);
                break;
            case "demote":
                SendGuild("demote", member.Name);
                break;
            case "kick":
                _confirmGuild = "kick";
                _confirmName = member.Name;
                _confirmMemberId = member.CharacterId;
                break;
            case "view":
                _inspectName = member.Name;
                _inspectLevel = member.Level;
                _inspectClass = member.ClassId;
                _inspectGuild = _guild?.Name ?? "";
                break;
        }
    }

    /// <summary>Runs one of a world unit's right-click actions.</summary>
    private void RunUnitMenuAction(string action, ActorView unit) {
        _unitMenuId = 0;
        switch (action) {
            case "party":
                Send(PacketType.Party, new PartyRequest { Op = "invite", Name = unit.Name });
                break;
            case "trade":
                Send(PacketType.Trade, new TradeRequest { Op = "invite", TargetId = unit.Id });
                break;
            case "duel":
                Send(PacketType.Duel, new DuelRequest { Op = "invite", TargetId = unit.Id });
                break;
        }
    }

    /// <summary>Accepts the pending Duel invitation.</summary>
    private void AcceptDuelInvite() {
        _duelInviteFrom = "";
        Send(PacketType.Duel, new DuelRequest { Op = "accept" });
    }

    /// <summary>Declines the pending Duel invitation.</summary>
    private void DeclineDuelInvite() {
        _duelInviteFrom = "";
        Send(PacketType.Duel, new DuelRequest { Op = "decline" });
    }

    /// <summary>Accepts the pending Party invitation and closes the Party window.</summary>
    private void AcceptPartyInvite() {
        _partyInviteFrom = "";
        _partyOpen = false;
        Send(PacketType.Party, new PartyRequest { Op = "accept" });
    }

    /// <summary>Declines the pending Party invitation.</summary>
    private void DeclinePartyInvite() {
        _partyInviteFrom = "";
        Send(PacketType.Party, new PartyRequest { Op = "decline" });
    }

    /// <summary>Accepts the pending resurrection offer, closing its bar.</summary>
    private void AcceptResurrectInvite() {
        _resurrectInviteFrom = "";
        Send(PacketType.Resurrect, new ResurrectReply { Accept = true });
    }

    /// <summary>Declines the pending resurrection offer.</summary>
    private void DeclineResurrectInvite() {
        _resurrectInviteFrom = "";
        Send(PacketType.Resurrect, new ResurrectReply { Accept = false });
    }

    private void AcceptQuestShare() {
        if (_questShareQuestId.Length == 0) return;
        Send(PacketType.Quest, new QuestRequest { QuestId = _questShareQuestId, Op = "accept" });
        ClearQuestShare();
    }

    private void DeclineQuestShare() {
        if (_questShareQuestId.Length == 0) return;
        Send(PacketType.Quest, new QuestRequest { QuestId = _questShareQuestId, Op = "decline" });
        ClearQuestShare();
    }

    private void ClearQuestShare() {
        _questShareFrom = "";
        _questShareQuestId = "";
        _questShareQuestName = "";
    }

    /// <summary>Folds a batch of changed definitions into the client's catalog, drops the removed
    /// ones, and rebuilds the item model list.</summary>
    private void ApplyItems(ItemCatalog catalog) {
        foreach (var wire in catalog.Items)
            if (wire.Id.Length != 0) _content.Items[wire.Id] = wire.ToDef();
        foreach (string removed in catalog.Removed)
            ForgetItem(removed);
        // The models are rebuilt after both the adds and the removals, so the list matches the
        // catalog exactly.
        RebuildItemModels();
    }

    /// <summary>The whole item catalog's model paths, rebuilt wholesale so a deleted item drops out.</summary>
    private void RebuildItemModels() {
        _itemModels.Clear();
        foreach (var def in _content.Items.Values)
            if (def.ModelPath.Length > 0) _itemModels.Add(def.ModelPath);
    }

    /// <summary>Drops an item from the client: the catalog itself, the GM item selection, and,
    /// unless <c>clearEditor</c> is false, the forge editor when it holds that item.</summary>
    private void ForgetItem(string id, bool clearEditor = true) {
        if (id.Length == 0) return;
        _content.Items.Remove(id);
        if (_gmItem.Equals(id, StringComparison.OrdinalIgnoreCase)) _gmItem = "";
        // With clearEditor false, the forge keeps its edit in progress even when its item is
        // dropped.
        if (!clearEditor || !_forgeEditId.Equals(id, StringComparison.OrdinalIgnoreCase)) return;
        _forgeEditId = "";
        ResetForge();
    }

    /// <summary>Folds a whole socket catalog into the client and refreshes the editor if open.</summary>
    private void ApplySocketCatalog(SocketCatalog catalog) {
        _sockets.ApplyCatalog(catalog);
        // Tab 3 is the socket editor. It only reloads while that tab is showing.
        if (_gmOpen && _gmLeftTab == 3) LoadSocketsForModel();
    }

    /// <summary>Cached model paths for the socket asset picker. Item models sort first, then
    /// characters, then decor, with samples last.</summary>
    private void RefreshSocketModels() {
        // The list is built once and then cached. It doesn't pick up models added later.
        if (_socketModels.Count > 0) return;
        _socketModels.AddRange(_assets.ListModels(""));
        _socketModels.Sort((a, b) => {
            int rank = SocketModelRank(a).CompareTo(SocketModelRank(b));
            return rank != 0 ? rank : string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
        });
    }

    /// <summary>Where a model falls in the socket picker: item models first (0), characters
    /// (1), decor (2), samples last (3).</summary>
    private int SocketModelRank(string model) {
        // Samples rank last even when an item uses them. That's why this check comes before the
        // item-model check.
        if (model.StartsWith("samples/", StringComparison.OrdinalIgnoreCase)) return 3;
        if (_itemModels.Contains(model)) return 0;
        if (model.StartsWith("characters/", StringComparison.OrdinalIgnoreCase)) return 1;
        return 2;
    }

    /// <summary>Loads the selected model's stored set into the fields, one entry per canonical
    /// socket — a model with none stored shows the defaults, ready to probe and save.</summary>
    private void LoadSocketsForModel() {
        _socketSet = _sockets.Set(_socketModel);
        foreach (var (name, _) in Sockets.Canonical)
            if (!_socketSet.Sockets.ContainsKey(name)) {
                var position = Sockets.DefaultPosition(name);
                _socketSet.Sockets[name] = new SocketDef {
                    Name = name, Position = new[] { position.X, position.Y, position.Z },
                };
            }
        // A selection missing from this model falls back to LeftHand, otherwise to the first key.
        if (!_socketSet.Sockets.ContainsKey(_socketSel))
            _socketSel = _socketSet.Sockets.ContainsKey("LeftHand") ? "LeftHand" : _socketSet.Sockets.Keys.First();
        LoadSocketFields();
    }

    private void LoadSocketFields() {
        var def = SelectedSocket();
        // All nine fields are cleared first. They hold position, rotation and scale as three
        // groups of three.
        for (int i = 0; i < 9; i++) _socketText[i] = "";
        WriteTriple(0, def.Position);
        WriteTriple(3, def.Rotation);
        WriteTriple(6, def.Scale);
    }

    private void WriteTriple(int at, float[] values) {
        for (int i = 0; i < 3; i++)
            _socketText[at + i] = i < values.Length
                ? values[i].ToString("0.###", CultureInfo.InvariantCulture) : "0";
    }

    private SocketDef SelectedSocket() {
        // A missing or null entry is created and stored, so callers always get a live definition.
        if (_socketSet.Sockets.TryGetValue(_socketSel, out var def) && def != null) return def;
        def = new SocketDef { Name = _socketSel.Length > 0 ? _socketSel : "LeftHand" };
        _socketSet.Sockets[def.Name] = def;
        return def;
    }

    /// <summary>Switches the selected socket, taking any edited field values with it first.</summary>
    private void SelectSocket(string name) {
        // Pending field edits are committed to the old socket before the selection changes.
        CommitSocketFields();
        _socketSel = name;
        LoadSocketFields();
    }

    /// <summary>Writes the three transform fields back over the selected socket. An unreadable scale
    /// field reads as 1, not 0.</summary>
    private void CommitSocketFields() {
        var def = SelectedSocket();
        def.Position = ReadTriple(0, def.Position);
        def.Rotation = ReadTriple(3, def.Rotation);
        def.Scale = ReadTriple(6, def.Scale, 1f);
    }

    private float[] ReadTriple(int at, float[] fallback, float blank = 0f) {
        var values = new float[3];
        for (int i = 0; i < 3; i++)
            values[i] = float.TryParse(_socketText[at + i], NumberStyles.Float, CultureInfo.InvariantCulture, out float parsed)
                ? parsed : blank;
        // A blank field keeps the stored value. Only text that fails to parse becomes `blank`,
        // which is 1 for scale.
        for (int i = 0; i < 3; i++)
            if (_socketText[at + i].Trim().Length == 0 && fallback.Length > i)
                values[i] = fallback[i];
        return values;
    }

    /// <summary>The same offset with no turn and no stretch.</summary>
    private SocketDef StraightSocket(SocketDef def) {
        var straight = def.Clone();
        straight.Rotation = new float[3];
        straight.Scale = new float[] { 1, 1, 1 };
        return straight;
    }

    /// <summary>Left-click on the stage selects the nearest socket's marker, if there is one.</summary>
    private void PickSocketAtCursor() {
        if (_socketStage.W <= 0 || !_socketStage.Contains(UiMouse.X, UiMouse.Y)) return;
        float scale = _renderer.UiScale;
        string nearest = "";
        // Markers more than 30 UI units from the cursor aren't picked.
        float best = 30f;
        // Committing first makes the markers use the edited field values.
        CommitSocketFields();
        foreach (var def in _socketSet.Sockets.Values) {
            if (!_renderer.ProjectPreview((def.Matrix() * _renderer.ActorWorld).Translation, out var screen)) continue;
            float uiX = _socketStage.X + screen.X / scale, uiY = _socketStage.Y + screen.Y / scale;
            float dist = MathF.Sqrt((uiX - UiMouse.X) * (uiX - UiMouse.X) + (uiY - UiMouse.Y) * (uiY - UiMouse.Y));
            if (dist < best) { best = dist; nearest = def.Name; }
        }
        if (nearest.Length > 0) SelectSocket(nearest);
    }

    /// <summary>True while the socket tab is open and the cursor is over its stage.</summary>
    private bool SocketGizmoHot() =>
        _gmOpen && _gmLeftTab == 3 && _socketStage.W > 0 && _socketStage.Contains(UiMouse.X, UiMouse.Y);

    /// <summary>Projects a world point of the preview into UI coordinates on the socket stage.</summary>
    private bool SocketScreen(Vector3 world, out Vector2 ui) {
        ui = default;
        if (!_renderer.ProjectPreview(world, out var screen)) return false;
        float scale = _renderer.UiScale;
        ui = new Vector2(_socketStage.X + screen.X / scale, _socketStage.Y + screen.Y / scale);
        return true;
    }

    /// <summary>The gizmo handle under the cursor: the centre scales, a ring rotates about its
    /// axis, an axis arm moves along it; ("", -1) when there is none.</summary>
    private (string Mode, int Axis) PickSocketHandle() {
        if (!SocketGizmoHot() || !_socketGizmos) return ("", -1);
        CommitSocketFields();
        var world = SelectedSocket().Matrix() * _renderer.ActorWorld;
        Vector3 origin = world.Translation;
        if (!SocketScreen(origin, out var center)) return ("", -1);
        float scale = _renderer.UiScale;
        // Checks run in a fixed order: the centre first, then the rings, then the arms. The centre
        // radius is at least 9 and grows with UiScale, for example 15 at scale 1.5.
        if (Vector2.Distance(center, UiMouse) <= MathF.Max(9f, scale * 10f)) return ("scale", 0);
        int ring = -1;
        float ringBest = MathF.Max(9f, scale * 8f);
        for (int axis = 0; axis < 3; axis++) {
            float dist = RingScreenDistance(world, axis, center, UiMouse);
            if (dist < ringBest) { ringBest = dist; ring = axis; }
        }
        if (ring >= 0) return ("rotate", ring);
        int arm = -1;
        float armBest = 14f + scale * 4f;
        for (int axis = 0; axis < 3; axis++) {
            // An arm runs 0.4 units along its local axis. Arms whose tip doesn't project are
            // skipped.
            if (!SocketScreen(origin + Sockets.LocalAxis(world, axis) * 0.4f, out var tip)) continue;
            float dist = DistanceToSegment(UiMouse, center, tip);
            if (dist < armBest) { armBest = dist; arm = axis; }
        }
        return arm < 0 ? ("", -1) : ("move", arm);
    }

}
