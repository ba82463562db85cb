/*
 * Runs the loading curtain that covers world entry and zone changes, applies zone changes sent by
 * the server, keeps the staff dungeon editor's text fields, and routes every key press. A transfer
 * first resets local world state through ApplyZoneTransfer, then BeginLoading arms the curtain.
 * TickLoadingScreen runs each frame, eases the progress bar and lifts the curtain once WorldReady
 * has held for WorldSettleTime and the hold time has passed, or after a timeout. EndLoading then
 * tells the server the player is in. OnKey is a priority chain in which the first branch that
 * handles a key returns.
 */
namespace Quaririx.Client;

using System.Globalization;
using System.Numerics;
using LiteNetLib;
using LiteNetLib.Utils;
using Silk.NET.Input;
using Silk.NET.OpenGL;
using Silk.NET.Maths;
using Silk.NET.Windowing;
using Quaririx.Shared;

internal sealed partial class ClientApp
{
    // true where the player map is unavailable (inside a dungeon).
    private bool ZoneRestricted => InDungeon;

    /// <summary>
    /// Drops the open portal when its gate prop is no longer in the current zone or the player has
    /// walked out of range. With scale 2 the slack is 2*1.35+1.6 = 4.3, so the portal closes once
    /// the squared distance passes 18.49.
    /// </summary>
    private void ClosePortalIfFar()
    {
        if (_portal == null) return;
        PropDef? gate = null;
        // Takes the first portal prop whose id matches case-insensitively; props of other kinds
        // are skipped.
        foreach (var p in WorldGen.Zone.Props)
        {
            if (p.Kind != "portal") continue;
            if (!p.Id.Equals(_portal.GateId, StringComparison.OrdinalIgnoreCase)) continue;
            gate = p;
            break;
        }
        // The gate is gone, for example after a zone swap, so there is nothing left to measure
        // against.
        if (gate == null)
        {
            _portal = null;
            return;
        }
        // Scales under 0.25 count as 1, so a tiny or zero scale still gives a usable radius: scale
        // 0 gives a slack of 2.95.
        var sz = gate.Scale < 0.25f ? 1f : gate.Scale;
        var dx = _x - gate.X;
        var dz = _z - gate.Z;
        // Close once the player walks out past the gate's scaled radius plus some slack.
        var slack = sz * 1.35f + 1.6f;
        // Squared distances are compared, so no square root is needed.
        if (dx * dx + dz * dz > slack * slack) _portal = null;
    }

    /// <summary>
    /// Closes the dungeon, portal and dialog panels, then swaps the zone and raises the curtain.
    /// The curtain waits for a fresh layout only when the zone id or the instance actually changes.
    /// </summary>
    private void BeginZoneTransfer(ZoneTransferDto transfer)
    {
        _dungeon = null;
        _portal = null;
        _dialog = null;
        _sfx.Play("teleporter");
        _moveAccum = 0;
        // The instance or the zone differs from the current one.
        var changed = transfer.InstanceId != _zoneInstance ||
                      !string.Equals(transfer.ZoneId ?? "", _zoneId ?? "", StringComparison.OrdinalIgnoreCase);
        // Has to run after changed is computed, because it overwrites _zoneId and _zoneInstance.
        ApplyZoneTransfer(transfer);
        // Dungeons get their own name as the title, a dungeon tip and a 1.5 s minimum hold;
        // overworld trips hold for 1.0 s.
        BeginLoading(
            title: transfer.IsDungeon ? transfer.Name : "The World",
            tip: transfer.IsDungeon
                ? DungeonTips[Random.Shared.Next(DungeonTips.Length)]
                : TravelTips[Random.Shared.Next(TravelTips.Length)],
            hold: transfer.IsDungeon ? 1.5f : 1.0f,
            awaitLayout: changed);
    }

    // World entry: the loading screen holds while the terrain streams in.
    private void BeginWorldEntry()
    {
        _sfx.Play("teleporter");
        _moveAccum = 0f;
        BeginLoading(
            title: "The World",
            tip: TravelTips[Random.Shared.Next(TravelTips.Length)],
            hold: LoadingWorldHold, awaitLayout: true);
    }

    /// <summary>
    /// Resets all curtain state for a new load. _loadingFadeOut at -1 means the fade has not
    /// started. _worldDrawn is cleared, so a frame must be drawn after this call before WorldReady
    /// can be true.
    /// </summary>
    private void BeginLoading(string title, string tip, float hold, bool awaitLayout = false)
    {
        _loadingActive = true;
        _loadingElapsed = 0f;
        _loadingHold = hold;
        _loadingProgress = 0f;
        _loadingFadeOut = -1f;
        _worldDrawn = false;
        // With awaitLayout false the layout gate counts as passed at once, so WorldReady does not
        // wait on it.
        _layoutSeen = !awaitLayout;
        _worldSettledFor = 0f;
        _loadingPresented = false;
        _loadingTitle = title;
        _loadingTip = tip;
    }

    /// <summary>
    /// Runs each frame while the curtain is up. _worldSettledFor grows only during unbroken ready
    /// frames and drops to zero on any unready frame. Progress eases toward 0.9 until the world has
    /// settled, then toward 1.
    /// </summary>
    private void TickLoadingScreen(float dt)
    {
        if (!_loadingActive) return;
        _loadingElapsed += dt;
        var ready = WorldReady;
        _worldSettledFor = ready ? _worldSettledFor + dt : 0f;
        var settled = _worldSettledFor >= WorldSettleTime;
        var target = settled ? 1f : 0.9f;
        // Exponential easing that behaves the same at any frame rate. At dt = 1/60 the step is
        // about 6.45% of the gap, so the first frame moves 0 to about 0.058.
        _loadingProgress += (target - _loadingProgress) * (1f - MathF.Exp(-4f * dt));
        // Not settled: only the timeout can lift the curtain, and it also needs the minimum hold
        // to have passed.
        if (!settled)
        {
            // Stuck recovery: a load that cannot finish must not hold the
            // screen forever — past the timeout it fakes completion so the
            // player gets to the world (whatever did not load settles late).
            if (_loadingElapsed >= _loadingHold && _loadingElapsed >= EnterTimeout)
            {
                _loadingProgress = 1f;
                // On the first timed-out frame the fade starts; on later frames it counts down to
                // EndLoading.
                if (_loadingFadeOut < 0f)
                {
                    _loadingFadeOut = LoadingFadeOut;
                }
                else
                {
                    _loadingFadeOut -= dt;
                    if (_loadingFadeOut <= 0f) EndLoading();
                }
            }
            else if (_loadingFadeOut >= 0f)
            {
                // World went unready mid-lift: keep the curtain up and let the
                // settle/timeout gates decide again.
                _loadingFadeOut = -1f;
                // Pulls a bar that had reached 1 back to 0.9, so it does not look finished while
                // waiting again.
                _loadingProgress = MathF.Min(_loadingProgress, 0.9f);
            }
            return;
        }
        // Settled, but the fade has not started yet: the curtain still waits out the minimum hold
        // before it begins to lift.
        if (_loadingFadeOut < 0f)
        {
            if (_loadingElapsed < _loadingHold) return;
            _loadingProgress = 1f;
            _loadingFadeOut = LoadingFadeOut;
            return;
        }
        // The fade is running. If the world goes unready mid-fade, the next tick takes the
        // unsettled branch and cancels it.
        _loadingFadeOut -= dt;
        if (_loadingFadeOut <= 0f) EndLoading();
    }

    /// <summary>
    /// Returns every curtain field to its idle value. ReadyNotice goes out only when the client is
    /// on the world screen with a local player.
    /// </summary>
    private void EndLoading()
    {
        _loadingActive = false;
        _loadingElapsed = 0f;
        _loadingHold = 0f;
        _loadingProgress = 0f;
        _loadingFadeOut = -1f;
        _worldDrawn = false;
        _layoutSeen = false;
        _worldSettledFor = 0f;
        _loadingPresented = false;
        _loadingTitle = "";
        if (_screen == Screen.World && _localPlayer != null)
        {
            // Tell the server the player is in the world.
            Send(PacketType.ReadyNotice, new ReadyNotice());
        }
    }

    /// <summary>
    /// All five gates must hold at once: a frame drawn since BeginLoading, the layout seen, the
    /// world screen, a known position and settled terrain.
    /// </summary>
    private bool WorldReady => _worldDrawn && _layoutSeen && _screen == Screen.World && _havePos && _renderer.TerrainSettled;

    /// <summary>
    /// A null transfer is ignored. Otherwise the zone map is looked up by id. An empty id, or a
    /// lookup that finds nothing, falls back to the default _content.Zone. Terrain, the cached map
    /// image, actors, floaters and buffs are cleared, and the player is placed at the transfer's
    /// position and yaw.
    /// </summary>
    private void ApplyZoneTransfer(ZoneTransferDto transfer)
    {
        if (transfer == null) return;
        _zoneId = transfer.ZoneId ?? "";
        _zoneName = transfer.Name;
        _zoneInstance = transfer.InstanceId;
        _zoneIsDungeon = transfer.IsDungeon;
        _haveSmoothEye = false;
        var desired = _zoneId.Length > 0 ? _content.ZoneMap(_zoneId) : null;
        WorldGen.SetZone(desired ?? _content.Zone);
        _renderer.InvalidateTerrain();
        _mapImage = null;
        _mapImageKey = 0;
        _actors.Clear();
        _floats.Clear();
        _buffs.Clear();
        _x = transfer.X;
        _z = transfer.Z;
        _yaw = transfer.Yaw;
        _air = 0f;
        _airVel = 0f;
        // Marks the position as known; this is one of the WorldReady gates.
        _havePos = true;
        _haveSmoothEye = false;
        ResetPrediction();
    }

    /// <summary>
    /// Rebuilds the dungeon list sorted by id. The current pick is kept if it still exists
    /// (case-insensitive); otherwise the first dungeon is picked, or "" when the list is empty.
    /// </summary>
    private void ApplyDungeonCatalog(DungeonCatalogDto catalog)
    {
        _dungeons.Clear();
        _dungeons.AddRange(catalog.Dungeons.OrderBy(d => d.Id));
        if (_dungeonPick.Length == 0 || _dungeons.All(d => !d.Id.Equals(_dungeonPick, StringComparison.OrdinalIgnoreCase)))
            _dungeonPick = _dungeons.FirstOrDefault()?.Id ?? "";
        // While a new dungeon is being drafted, a catalog refresh does not overwrite the fields
        // being typed.
        if (!_dgNew) LoadDungeonDraft(_dungeonPick);
    }

    /// <summary>
    /// Fills the editor's text fields from the catalog entry with this id. When no entry matches,
    /// it sets the same defaults that BeginNewDungeon uses.
    /// </summary>
    private void LoadDungeonDraft(string id)
    {
        var x = _dungeons.FirstOrDefault(x => x.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
        if (x == null)
        {
            _dgName = _dgDesc = ""; _dgReq = _dgRec = "1";
            _dgEntX = _dgEntZ = _dgRetX = _dgRetZ = ""; _dgSpawnX = _dgSpawnZ = _dgRespX = _dgRespZ = "";
            _dgInstance = false;
            _dgLight = "0.42"; _dgTint = "8a7a63"; _dgFog = "0.012";
            return;
        }
        // Levels below 1 are shown as "1", so a stored 0 is shown as "1".
        _dgName = x.Name; _dgDesc = x.Description; _dgReq = Math.Max(1, x.RequiredLevel).ToString(); _dgRec = Math.Max(1, x.RecommendedLevel).ToString();
        // Coordinates are formatted with at most one decimal in invariant culture: 12.34 becomes
        // "12.3" and 5 becomes "5".
        string Num(float v) => v.ToString("0.#", CultureInfo.InvariantCulture);
        _dgEntX = Num(x.EntranceX); _dgEntZ = Num(x.EntranceZ);
        _dgRetX = Num(x.ReturnX); _dgRetZ = Num(x.ReturnZ);
        _dgSpawnX = Num(x.SpawnX); _dgSpawnZ = Num(x.SpawnZ);
        _dgRespX = Num(x.RespawnX); _dgRespZ = Num(x.RespawnZ);
        _dgInstance = x.InstanceEnabled;
        // Light keeps up to two decimals and fog up to three, so a fog of 0.0125 is shown as
        // "0.013".
        _dgLight = x.LightLevel.ToString("0.##", CultureInfo.InvariantCulture);
        _dgTint = x.LightColor;
        _dgFog = x.Fog.ToString("0.###", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Switches the editor to create mode with no pick and default fields. The next SendDungeonSave
    /// then sends a create instead of a save.
    /// </summary>
    private void BeginNewDungeon()
    {
        _dgNew = true;
        _dungeonPick = "";
        _dgName = ""; _dgDesc = ""; _dgReq = "1"; _dgRec = "1";
        _dgEntX = _dgEntZ = _dgRetX = _dgRetZ = ""; _dgSpawnX = _dgSpawnZ = _dgRespX = _dgRespZ = "";
        _dgInstance = false;
        _dgLight = "0.42"; _dgTint = "8a7a63"; _dgFog = "0.012";
    }

    /// <summary>
    /// Create mode sends five '|'-joined fields: name, description, required level, recommended
    /// level and the instance flag. _dgNew is cleared right after sending, without waiting for a
    /// reply.
    /// </summary>
    private void SendDungeonSave()
    {
        if (_dgNew)
        {
            var create = string.Join('|', _dgName.Trim(), _dgDesc.Trim(), _dgReq, _dgRec, _dgInstance ? "1" : "0");
            Send(PacketType.GmRequest, new GmRequest { Op = "dungeon", A = "create", B = create });
            _dgNew = false;
            return;
        }
        // With no dungeon picked there is no id for H, so nothing is sent.
        if (_dungeonPick.Length == 0) return;
        // Sixteen fields in a fixed order: the five create fields, then entrance, return, spawn
        // and respawn X/Z, then light, tint and fog. Only name, description and tint are trimmed.
        var save = string.Join('|', _dgName.Trim(), _dgDesc.Trim(), _dgReq, _dgRec, _dgInstance ? "1" : "0",
            _dgEntX, _dgEntZ, _dgRetX, _dgRetZ, _dgSpawnX, _dgSpawnZ, _dgRespX, _dgRespZ,
            _dgLight, _dgTint.Trim(), _dgFog);
        Send(PacketType.GmRequest, new GmRequest { Op = "dungeon", A = "save", B = save, H = _dungeonPick });
    }

    private void SendDungeonAction(string action, string id, bool refreshList = false)
    {
        // An empty id sends nothing; when refreshList is set, a list request follows the action.
        if (id.Length == 0) return;
        Send(PacketType.GmRequest, new GmRequest { Op = "dungeon", A = action, H = id });
        if (refreshList) Send(PacketType.GmRequest, new GmRequest { Op = "dungeon", A = "list" });
    }

    // Apply a named/instanced zone from the server.
    private void ApplyServerZone(string zoneId, string zoneName, int instance)
    {
        // A null id becomes "", so the comparison and the Length check below work.
        if (zoneId == null) zoneId = "";
        // The same zone and instance again leaves the world untouched, so actors are not wiped.
        if (string.Equals(zoneId, _zoneId, StringComparison.OrdinalIgnoreCase) && instance == _zoneInstance)
        {
            return;
        }
        // Unlike ApplyZoneTransfer, this does not move the player or touch _havePos, and the
        // dungeon flag comes from local content rather than from the message.
        _zoneId = zoneId;
        _zoneName = zoneName;
        _zoneInstance = instance;
        _zoneIsDungeon = _content.IsDungeon(zoneId);
        var desired = zoneId.Length > 0 ? _content.ZoneMap(zoneId) : null;
        WorldGen.SetZone(desired ?? _content.Zone);
        _renderer.InvalidateTerrain();
        _mapImage = null;
        _mapImageKey = 0;
        _actors.Clear();
        _floats.Clear();
        _buffs.Clear();
        ResetPrediction();
    }

    private void OnKey(Key key)
    {
        // While a binding is being captured, the next keypress becomes the
        // new key; Escape cancels the capture.
        if (_settingsOpen && !string.IsNullOrEmpty(_bindingAction))
        {
            // Escape cancels the capture; any other key is bound to the action and saved at once.
            if (key != Key.Escape)
            {
                Binds[_bindingAction] = key;
                SaveSettings();
            }
            _bindingAction = "";
            return;
        }
        // No input while the loading curtain is up.
        if (_travelLeft > 0 || CoverUp) return;
        // Ctrl+C/X/V act on the focused text field; without one the key falls
        // through to the game bindings below.
        if ((this.Held(Key.ControlLeft) || this.Held(Key.ControlRight)) && FocusedFieldText() != null)
        {
            // Only reached while a text field has focus, so Ctrl+C elsewhere still reaches the
            // game bindings.
            if (key == Key.C) { CopyField(); return; }
            if (key == Key.X) { CutField(); return; }
            if (key == Key.V) { PasteField(); return; }
        }
        // Escape closes the sign editor before any other handling.
        if (_signEditorOpen && key == Key.Escape) { _signEditorOpen = false; _focus = -1; return; }
        // Login and creation screens: keys edit the focused field, Tab cycles fields, and Escape
        // closes settings first or else returns to Login with focus 2.
        if (_screen != Screen.World)
        {
            if (key == Key.Backspace) { Backspace(); return; }
            if (key == Key.Enter || key == Key.KeypadEnter) { Submit(); return; }
            if (key == Key.Tab) { CycleFocus(); return; }
            if (key == Key.Escape)
            {
                if (_settingsOpen) { _settingsOpen = false; return; }
                _screen = Screen.Login; _creating = false;
                _focus = 2;
                return;
            }
            // ToChar gives null for keys that produce no character, and those are dropped.
            var ch = ToChar(key, Shift());
            if (ch != null) Type((char)ch);
            return;
        }
        // HUD chat takes the keyboard while open, same pattern as
        // text boxes: typing goes here, Enter sends, Escape closes.
        if (_focus == 50)
        {
            if (key == Key.Escape) { _chatOpen = false; _focus = -1; return; }
            if (key == Key.Enter || key == Key.KeypadEnter) { SendChat(); return; }
            // Drops the last character of the chat line; an empty line is left as it is.
            if (key == Key.Backspace) { if (_chat.Length > 0) _chat = _chat[..^1]; return; }
            var ch = ToChar(key, Shift());
            if (ch != null) TypeChar((char)ch);
            return;
        }
        // In-world text boxes take the keyboard while focused: typing,
        // Backspace, Enter (each box's own submit), Tab applying the
        // suggestion, and Escape releasing focus.
        if (_focus >= 20)
        {
            // Chat (focus 50) is handled above, so it never reaches this branch even though 50 is
            // at least 20.
            if (key == Key.Tab)
            {
                ApplySuggest();
                return;
            }
            if (key == Key.Backspace)
            {
                Backspace();
                return;
            }
            if (key == Key.Escape)
            {
                // Escape also closes the split and trade-offer dialogs before it releases focus.
                if (_splitLoc != null) CloseSplit();
                if (_tradeOfferLoc != null) CloseTradeOffer();
                _focus = -1;
                return;
            }
            if (key == Key.Enter || key == Key.KeypadEnter)
            {
                // Boxes 49 and 84 send and then fall through to release focus; the boxes below
                // return and keep focus.
                if (_focus == 49) SendXform(0);    // live sign ops
                if (_focus == 84) SendTicketLine();
                if (_focus == 100) { SendGuildInviteByName(); return; }
                if (_focus == 103) { SubmitGuildCreate(); return; }
                if (_focus == 104) { SendGuildBankGold(); return; }
                if (_focus == 217) { SubmitSplit(); return; }
                if (_focus == 218) { SubmitTradeOffer(); return; }
                // Focus ids 120 to 123 are the mail fields, and Enter in any of them sends the
                // mail.
                if (_focus is >= 120 and <= 123) { SendMail(); return; }
                _focus = -1;
                return;
            }
            var ch = ToChar(key, Shift());
            if (ch != null) Type((char)ch);
            return;
        }
        // Staff only; opening the GM panel asks the server for a sync and the dungeon list.
        if (key == Key.Keypad1 && _localPlayer != null && AccountRanks.Staff(_localPlayer.Role))
        {
            _gmOpen = !_gmOpen;
            _focus = -1;
            if (_gmOpen)
            {
                _gmLeftTab = 0;
                Send(PacketType.GmRequest, new GmRequest { Op = "sync" });
                Send(PacketType.GmRequest, new GmRequest { Op = "dungeon", A = "list" });
            }
            return;
        }
        // Without the Build role the key falls through to the game bindings below.
        if (key == Key.Keypad2 || (key == Key.B && Shift()))
        {
            if (_localPlayer != null && AccountRanks.Build(_localPlayer.Role))
            {
                _buildMode = !_buildMode;
                _focus = -1;
                _placeArmed = _removeArmed = false;
                _mouseRun = _autoRun = false;
                if (!_buildMode) _texOpen = false;
                if (_buildMode)
                {
                    // Build mode starts flying 4 units above the ground plus any current jump
                    // height.
                    _flyY = WorldGen.Height(_x, _z) + _air + 4f;
                    _placeYaw = 0f;
                    // Spawn and NPC brushes are reset to dirt when entering build mode, so an old
                    // brush is not still active.
                    if (_brush is "spawn" or "npc" or "npc-dup") _brush = "dirt";
                    Send(PacketType.GmRequest, new GmRequest { Op = "sync" });
                    Send(PacketType.GmRequest, new GmRequest { Op = "dungeon", A = "list" });
                }
                else _mapOpen = false;
                return;
            }
        }
        // Escape is the one close key: whichever panel is on top closes.
        if (key == Key.Escape) { CloseTop(); return; }
        // Enter closes the menu if it is up, otherwise opens chat.
        if (key == Key.Enter || key == Key.KeypadEnter)
        {
            if (_menuOpen) { _menuOpen = false; return; }
            _chatOpen = true;
            _showLog = false;
            _chat = "";
            _focus = 50;
            return;
        }
        if (key == Key.Slash || key == Key.BackSlash || key == Key.KeypadDivide)
        {
            // While the menu is open, slash is not taken here and goes on to the later checks.
            if (!_menuOpen)
            {
                _chatOpen = true;
                _showLog = false;
                _chat = "/";
                _focus = 50;
                return;
            }
        }
        if (key == Key.I && _localPlayer != null && AccountRanks.Guide(_localPlayer.Role)) { _forgeOpen = !_forgeOpen; _focus = -1; return; }
        if (key == Binds["Auto Run"]) { ToggleAutoRun(); return; }
        // Manual movement takes auto-run off.
        if (key == Binds["Forward"] || key == Binds["Backward"])
        {
            // There is no return here, so the key still goes through the remaining checks.
            _autoRun = false;
        }
        if (key == Binds["Character Panel"]) { _charOpen = !_charOpen; return; }
        if (key == Binds["Bags"]) { _bagsOpen = !_bagsOpen; return; }
        if (key == Binds["Spellbook"]) { _spellOpen = !_spellOpen; _spellScroll = 0; return; }
            if (key == Binds["Quest Log"]) { _questOpen = !_questOpen; return; }
        if (key == Binds["Professions"]) { _professionOpen = !_professionOpen; _focus = -1; if (_professionOpen) Send(PacketType.ProfessionRequest, new ProfessionRequest { Op = "window" }); return; }
        if (key == Binds["Pet Collection"]) { _petOpen = !_petOpen; _focus = -1; if (_petOpen) Send(PacketType.PetSummonRequest, new PetSummonRequest { Action = "roster" }); return; }
        // In a restricted zone the map can still be closed but cannot be opened.
        if (key == Binds["Map"]) { if (ZoneRestricted && !_playerMapOpen) { AddFloater("Map is not available here.", new Vector4(0.95f, 0.4f, 0.3f, 1f)); return; } _playerMapOpen = !_playerMapOpen; _focus = -1; return; }
        if (key == Binds["Party"]) { _partyOpen = !_partyOpen; _focus = -1; if (_partyOpen) Send(PacketType.PartyRequest, new PartyRequest { Op = "sync" }); return; }
        if (key == Binds["Guild"]) { _guildOpen = !_guildOpen; _focus = -1; if (_guildOpen) SendGuild("sync"); return; }
        if (key == Binds["Social / Mail"]) { OpenMail(); return; }
        if (key == Binds["Trade Window"])
        {
            // An active trade is cancelled; otherwise only a targeted player actor gets an invite,
            // and any other target does nothing.
            if (_trade != null) Send(PacketType.TradeRequest, new TradeRequest { Op = "cancel" });
            else if (_localPlayer?.TargetId is int tid && _actors.TryGetValue(tid, out var tgt) && tgt.Kind == ActorKind.Player)
            {
                Send(PacketType.TradeRequest, new TradeRequest { Op = "invite", TargetId = tid });
                AddFloater("Trade offered", new Vector4(0.95f, 0.85f, 0.4f, 1f));
            }
            return;
        }
        // Interact with the current target.
        if (key == Binds["Interact"]) { TryInteract(InteractableTargetId(), _interact.WorldTarget); return; }
        // Jump (outside build mode).
        if (key == Binds["Jump"]) { if (!_buildMode) _jumpSend = 0.16f; return; }
        // Cycle through targets.
        if (key == Binds["Target Cycle"]) { CycleTarget(); return; }
        // Action slots 1 to 10 cast bar slots 0 to 9.
        if (key == Binds["Toggle Auto-Attack"]) { ToggleAutoAttack(); return; }
        // Main action bar 1-10 is skill slots 0-9.
        if (key == Binds["Action Slot 1"]) { CastBar(0); return; }
        if (key == Binds["Action Slot 2"]) { CastBar(1); return; }
        if (key == Binds["Action Slot 3"]) { CastBar(2); return; }
        if (key == Binds["Action Slot 4"]) { CastBar(3); return; }
        if (key == Binds["Action Slot 5"]) { CastBar(4); return; }
        if (key == Binds["Action Slot 6"]) { CastBar(5); return; }
        if (key == Binds["Action Slot 7"]) { CastBar(6); return; }
        if (key == Binds["Action Slot 8"]) { CastBar(7); return; }
        if (key == Binds["Action Slot 9"]) { CastBar(8); return; }
        if (key == Binds["Action Slot 10"]) { CastBar(9); return; }
        // Select-mode nudges: -/= shrink or grow the selection a step.
        if ((key == Key.Minus || key == Key.KeypadSubtract) && _buildMode && _selectMode
            && _selKind is "prop" or "build") { NudgeSelected(-SizeNudge()); return; }
        // Minus and Equal shrink or grow only a selected prop or build, by the step that SizeNudge
        // returns.
        if ((key == Key.Equal || key == Key.KeypadAdd) && _buildMode && _selectMode
            && _selKind is "prop" or "build") { NudgeSelected(SizeNudge()); return; }
        // Selection nudges: Q/E turn, PageUp/PageDown and Up/Down lift,
        // Left/Right slide — Shift widens the arrow steps.
        if (key == Key.Q && _buildMode && _selectMode && _selKind.Length > 0) { _selYaw -= (_snap ? 45f : 15f) * MathF.PI / 180f; SendXform(0); return; }
        // Turns by 45° with snap on, otherwise by 15° (about 0.262 rad), and sends the transform.
        // These select-mode checks come first, so a selection takes Q/E before the placement
        // ghost.
        if (key == Key.E && _buildMode && _selectMode && _selKind.Length > 0) { _selYaw += (_snap ? 45f : 15f) * MathF.PI / 180f; SendXform(0); return; }
        // PageUp and PageDown lift by 0.5. The arrow keys move by 0.15, or by 0.5 with Shift.
        if (key == Key.PageUp && _buildMode && _selectMode && _selKind.Length > 0) { NudgeHeight(0.5f); return; }
        if (key == Key.PageDown && _buildMode && _selectMode && _selKind.Length > 0) { NudgeHeight(-0.5f); return; }
        if (key == Key.Up && _buildMode && _selectMode && _selKind.Length > 0) { NudgeHeight(Shift() ? 0.5f : 0.15f); return; }
        if (key == Key.Down && _buildMode && _selectMode && _selKind.Length > 0) { NudgeHeight(Shift() ? -0.5f : -0.15f); return; }
        if (key == Key.Left && _buildMode && _selectMode && _selKind.Length > 0) { NudgeSlide(Shift() ? -0.5f : -0.15f, 0f); return; }
        if (key == Key.Right && _buildMode && _selectMode && _selKind.Length > 0) { NudgeSlide(Shift() ? 0.5f : 0.15f, 0f); return; }
        // Q/E turn the build ghost (same bindings as select mode).
        if (key == Key.Q && _buildMode) { _placeYaw -= PlaceTurn(); return; }
        // Reached only when no selection took Q/E, so they turn the placement ghost by PlaceTurn.
        if (key == Key.E && _buildMode) { _placeYaw += PlaceTurn(); return; }
    }
}
