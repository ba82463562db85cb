/*
 * Decides what the local player would interact with and acts on it. Networking is handled here
 * too. Each call to ResolveInteractTarget rebuilds _interact and _interactAnchor from scratch,
 * checking in order: a world object under the view ray, an actor picked on screen near the cursor,
 * and finally the player's current target. HandleWorldLeftClick then passes the result to
 * TryInteract, which sends an Interact packet. Movement input, the quest editor reset and the
 * LiteNetLib connect/disconnect handlers also live here, sharing _actors, _localPlayer and the
 * player position _x/_z. A connection that drops before ever reaching a server is retried once
 * against 127.0.0.1.
 */
using LiteNetLib;
using LiteNetLib.Utils;
using Silk.NET.Input;
using Silk.NET.Maths;
using Silk.NET.OpenGL;
using Silk.NET.Windowing;
using Quaririx.Shared;
using System.Net.Http;
using System.Numerics;

namespace Quaririx.Client;

internal sealed partial class ClientApp
{
    /// <summary>
    /// Actors of kind 4 get "Searching...". Other actors get "Speaking with" plus their name, or
    /// plain "Speaking..." when the name is empty.
    /// </summary>
    private string InteractVerb(ActorView actor)
    {
        if (actor.Kind  == 4)                      return "Searching...";
        if (actor.Name.Length != 0) return "Speaking with " + actor.Name;
        return "Speaking...";
    }

    /// <summary>
    /// Returns an empty string when no interactable actor is within 3 units, which TryInteract
    /// takes to mean no floater.
    /// </summary>
    private string NearestInteractableName()
    {
        ActorView actor = NearestInteractableActor(3f);
        return actor is null ? "" : InteractVerb(actor);
    }

    /// <summary>
    /// Linear scan that compares squared XZ distances, so no square root is needed. bestSq starts
    /// at reach squared and shrinks with each hit. For example, with reach 3 the bound is 9; an
    /// actor at dx 2, dz 2 gives 8, is taken, and the bound becomes 8. Because the test is strictly
    /// greater, a later actor at exactly the same distance replaces the earlier one. Returns null
    /// when there is no local player.
    /// </summary>
    private ActorView NearestInteractableActor(float reach)
    {
        if (_localPlayer is null) { return null; }

        float          bestSq = reach * reach;
        ActorView best = null;

        foreach (ActorView actor in _actors.Values)
        {
            if (actor.Id == _localPlayer.EntityId) { continue; }
            if (!InteractableActor(actor)) { continue; }
            float dx = actor.X - _x;
            float dz = actor.Z - _z;
            float d2 = dx * dx + dz * dz;
            if (d2 > bestSq) { continue; }
            bestSq = d2;
            best = actor;
        }
        return best;
    }

    /// <summary>
    /// Returns the player's selected target only if it is still in _actors, is interactable and is
    /// within 3 units horizontally. Otherwise returns 0.
    /// </summary>
    private int InteractableTargetId()
    {
        if (_localPlayer is null || _localPlayer.TargetId == 0) { return 0; }
        if (!_actors.TryGetValue(_localPlayer.TargetId, out ActorView a)) { return 0; }
        if (!InteractableActor(a)) { return 0; }
        if (DistanceXZ(a.X, a.Z) > 3f) { return 0; }
        return _localPlayer.TargetId;
    }

    /// <summary>
    /// Two-tier screen pick. Tier one takes actors whose feet-to-body screen segment passes within
    /// spotDir pixels of the cursor and prefers the one nearest in the world. If tier one is empty,
    /// tier two takes the actor closest to the cursor on screen, but only if it is within spotAlt.
    /// For example, at UiScale 1, actor A 20px from the cursor at world d² 4 beats actor B 10px
    /// away at d² 6, since both are in tier one.
    /// </summary>
    private int PickInteractActor(float reach)
    {
        if (_localPlayer is null) { return 0; }

        int best = 0;
        float    spotDir = 30f * UiScale;
        float    spotAlt = 48f * UiScale;
        float    bestViewDistance = float.MaxValue;
        float    bestAlt    = float.MaxValue;
        int    altPick = 0;
        float    reachSq = reach * reach;

        foreach (ActorView actor in _actors.Values)
        {
            if (actor.Id == _localPlayer.EntityId) { continue; }
            if (!InteractableActor(actor)) { continue; }
            if (Hidden(actor)) { continue; }

            float dx = actor.X - _x;
            float dz = actor.Z - _z;
            float dxz = dx * dx + dz * dz;
            if (dxz > reachSq) { continue; }

            // Height of the screen segment: 1 for kind 4, 1.1 for beasts, 1.6 for everyone else.
            float bodyHeight = actor.Kind == 4 ? 1f : Quaririx.Shared.CreatureBodies.IsBeast(actor.Template) ? 1.1f : 1.6f;

            float    ground = WorldGen.Stand(actor.X, actor.Z) + actor.Air;
            Vector3 feet  = new Vector3(actor.X, ground, actor.Z);
            Vector3 waist = new Vector3(actor.X, ground + bodyHeight, actor.Z);

            // An actor whose feet cannot be projected is skipped. If only the waist fails, the
            // segment collapses to the feet point.
            if (!_renderer.Project(feet, out Vector2 feetScreen))
            {
                continue;
            }
            if (!_renderer.Project(waist, out Vector2 waistScreen))
            {
                waistScreen = feetScreen;
            }

            float distance = DistanceToSegment(_mousePos, feetScreen, waistScreen);
            if (distance <= spotDir)
            {
                // Equal world distances keep the actor found first.
                if (dxz >= bestViewDistance) { continue; }

                bestViewDistance = dxz;
                best = actor.Id;
                continue;
            }

            // Only actors outside spotDir reach this point, so tier-one actors never compete for
            // altPick.
            if (distance >= bestAlt) { continue; }
            bestAlt    = distance;
            altPick = actor.Id;
        }

        // A tier-one pick wins even if a tier-two actor is closer to the cursor on screen.
        if (best != 0){ return best; }
        return bestAlt <= spotAlt ? altPick : 0;
    }

    /// <summary>
    /// Casts a normalized view ray and keeps the smallest hit parameter t across all four object
    /// groups. Returns a prefixed id ("prop:", "gather:", "prof:" or "station:") or an empty
    /// string. Each object must also be within its own horizontal reach of the player. A ray
    /// shorter than 0.001 returns empty rather than dividing by a near-zero length. Because ties
    /// use &gt;=, an equal hit keeps the earlier group.
    /// </summary>
    private string HoveredWorldTarget()
    {
        if (_localPlayer is null) { return ""; }
        if (!ViewRay(out Vector3 origin, out Vector3 end)) { return ""; }
        Vector3 delta = end - origin;
        float len = delta.Length();
        if (len < 0.001f) { return ""; }
        Vector3 dir = delta / len;

        string best = "";
        float bestT = float.MaxValue;

        foreach (PropDef prop in WorldGen.Zone.Props)
        {
            if (!Interactables.IsPropKind(prop.Kind)) { continue; }
            if (DistanceXZ(prop.X, prop.Z) > Interactables.PropReach(prop)) { continue; }
            if (!RayProp(prop, origin, dir, out float t) || t >= bestT) { continue; }
            bestT = t; best = "prop:" + prop.Id;
        }
        foreach (GatherDef gather in WorldGen.Zone.Gathers)
        {
            if (DistanceXZ(gather.X, gather.Z) > Interactables.GatherReach) { continue; }
			// The gather hit box is a 0.9 by 0.9 footprint, 1.2 tall, starting at terrain height
			// plus gather.Y.
			Vector3 min = new Vector3(gather.X - 0.45f, WorldGen.Height(gather.X, gather.Z) + gather.Y, gather.Z - 0.45f);
            Vector3 max = new Vector3(gather.X + 0.45f, min.Y + 1.2f, gather.Z + 0.45f);
            if (!RayAabb(origin, dir, min, max, out float t) || t >= bestT) { continue; }
            bestT = t; best = "gather:" + gather.Id;
        }
        foreach (ProfessionNodeDef node in WorldGen.Zone.ProfessionNodes)
        {
            // Profession nodes listed in _professionHidden cannot be hovered.
            if (_professionHidden.Contains(node.Id)) { continue; }
			if (DistanceXZ(node.X, node.Z) > Interactables.ProfessionNodeReach) { continue; }
            if (!RayProfessionNode(node, origin, dir, out float t) || t >= bestT) { continue; }
            bestT = t; best = "prof:" + node.Id;
        }
		foreach (WorkstationDef station in WorldGen.Zone.Workstations)
        {
			if (DistanceXZ(station.X, station.Z) > Interactables.WorkstationReach(station.Radius)) { continue; }
            if (!RayWorkstation(station, origin, dir, out float t) || t >= bestT) { continue; }
            bestT = t; best = "station:" + station.Id;
        }
        return best;
    }

    /// <summary>
    /// Finds the object by case-insensitive id and puts the anchor above its standing height.
    /// Offsets are 2.4 × scale for props, 1.6 for gathers, 1.8 for profession nodes and 2.2 for
    /// stations. A prop scale below 0.25 counts as 1, so scale 0.1 gives 2.4 and scale 2 gives 4.8.
    /// Returns false for an unknown prefix or an id with no match. Kinds are compared with their
    /// trailing colon.
    /// </summary>
    private bool WorldTargetAnchor(string target, out Vector3 anchor)
    {
        anchor = default;
        if (!Quaririx.Shared.InteractTargets.TrySplit(target, out string kind, out string id)) { return false; }

        if (kind == "prop:")
        {
            foreach (PropDef prop in WorldGen.Zone.Props)
            {
                if (!prop.Id.Equals(id, StringComparison.OrdinalIgnoreCase)) { continue; }
                float s = prop.Scale < 0.25f ? 1f : prop.Scale;
                anchor = new Vector3(prop.X, WorldGen.Stand(prop.X, prop.Z) + prop.Y + 2.4f * s, prop.Z);
                return true;
            }
            return false;
        }
        if (kind == "gather:")
        {
            foreach (GatherDef gather in WorldGen.Zone.Gathers)
            {
                if (!gather.Id.Equals(id, StringComparison.OrdinalIgnoreCase)) { continue; }
                anchor = new Vector3(gather.X, WorldGen.Stand(gather.X, gather.Z) + gather.Y + 1.6f, gather.Z);
                return true;
            }
            return false;
        }
        if (kind == "prof:")
        {
            foreach (ProfessionNodeDef node in WorldGen.Zone.ProfessionNodes)
            {
                if (!node.Id.Equals(id, StringComparison.OrdinalIgnoreCase)) { continue; }
                anchor = new Vector3(node.X, WorldGen.Stand(node.X, node.Z) + node.Y + 1.8f, node.Z);
                return true;
            }
            return false;
        }
        if (kind != "station:") { return false; }
        {
            foreach (WorkstationDef station in WorldGen.Zone.Workstations)
            {
                if (!station.Id.Equals(id, StringComparison.OrdinalIgnoreCase)) { continue; }
                anchor = new Vector3(station.X, WorldGen.Stand(station.X, station.Z) + station.Y + 2.2f, station.Z);
                return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Anchor height above ground plus Air: 1.3 for kind 4, 2.6 for beasts, 3.1 otherwise. These
    /// are higher than the pick segment heights used in PickInteractActor.
    /// </summary>
    private Vector3 ActorInteractiveAnchor(ActorView actor)
    {
        float ground = WorldGen.Stand(actor.X, actor.Z) + actor.Air;
        float body   = actor.Kind == 4 ? 1.3f : CreatureBodies.IsBeast(actor.Template) ? 2.6f : 3.1f;
        return new Vector3(actor.X, ground + body, actor.Z);
    }

    /// <summary>
    /// Only "prop:" targets qualify, and the first prop whose id matches decides the result.
    /// </summary>
    private bool TargetIsMailbox(string target)
    {
        if (!InteractTargets.TrySplit(target, out string kind, out string id) || kind != "prop:") { return false; }
        foreach (PropDef prop in WorldGen.Zone.Props)
        {
            if (prop.Id.Equals(id, StringComparison.OrdinalIgnoreCase)) { return prop.Kind.Equals("mailbox", StringComparison.OrdinalIgnoreCase); }
        }
        return false;
    }

    /// <summary>
    /// Resetting first means a blocked or failed resolve leaves no stale target. Interaction is
    /// suppressed outside the world screen and while travelling, loading, in build mode or with any
    /// listed overlay open.
    /// </summary>
    private void ResolveInteractTarget()
    {
        _interact = new InteractTarget { WorldTarget = "" };
        _interactAnchor = default;
        if (_localPlayer is null || _screen != Screen.World) { return; }
        if (_travelLeft > 0f || CoverUp || _loadingActive || _mapOpen || _playerMapOpen || _buildMode || _menuOpen || _settingsOpen) { return; }

        string hovered = HoveredWorldTarget();
        // A hovered object with no anchor falls through to the actor checks instead of returning
        // empty.
        if (hovered is not null and { Length: > 0 } && WorldTargetAnchor(hovered, out Vector3 worldAnchor))
        {
            _interact.WorldTarget = hovered;
            _interactAnchor       = worldAnchor;
            return;
        }

        // The same 3-unit reach as InteractableTargetId and NearestInteractableName.
        int picked = PickInteractActor(3f);
        if (picked != 0 && _actors.TryGetValue(picked, out ActorView pickedActor) && InteractableActor(pickedActor))
        {
            _interact.ActorId = picked;
            _interactAnchor   = ActorInteractiveAnchor(pickedActor);
            return;
        }

        int id = InteractableTargetId();
        if (id != 0 && _actors.TryGetValue(id, out ActorView a))
        {
            _interact.ActorId = id;
            _interactAnchor   = ActorInteractiveAnchor(a);
        }
    }

    /// <summary>
    /// Ghosts always send Interact with Id 0 and no target, whatever was clicked. A mailbox opens
    /// locally with no packet, either when it is the clicked target or, with no world target, when
    /// NearMailbox holds.
    /// </summary>
    private void TryInteract(int actorId, string worldTarget)
    {
        if (_localPlayer is null || Typing()) { return; }
        if (_localPlayer.Ghost)
        {
            Send(PacketType.Interact, new IdRequest { Id = 0 });
            return;
        }

        if (TargetIsMailbox(worldTarget) || (string.IsNullOrEmpty(worldTarget) && NearMailbox()))
        {
            OpenMail();
            return;
        }

        // World targets get no floater. An actor id uses that actor's verb. With neither, the
        // nearest interactable actor is named, which may be empty.
        string verb;
        if (!string.IsNullOrEmpty(worldTarget)) { verb = ""; }
        else if (actorId != 0 && _actors.TryGetValue(actorId, out ActorView a)) { verb = InteractVerb(a); }
        else { verb = NearestInteractableName(); }
		if (verb.Length > 0)
        {
            AddFloater(verb, new Vector4(0.95f, 0.90f, 0.70f, 1f));
        }

        // A null worldTarget is sent as an empty string.
        Send(PacketType.Interact, new IdRequest { Id = actorId, Target = worldTarget ?? "" });
    }

    private void HandleWorldLeftClick()
    {
        // In look or steer mode a click only picks in the world and never interacts.
        if (_looking || _steerLook) { PickWorld(); return; }

        ResolveInteractTarget();
        // Resolves again at click time, so the click acts on what is under the cursor now.
        if (_localPlayer is not null && !_localPlayer.Ghost && _interact.Valid)
        {
            TryInteract(_interact.ActorId, _interact.WorldTarget);
            return;
        }

        PickWorld();
    }

    /// <summary>
    /// Any _focus of 20 or above counts as typing, which blocks interaction and movement.
    /// </summary>
    private bool Typing()  => _focus == 50 || _focus >= 20;

    private bool Walking() => !Typing() && (_autoRun || _mouseRun || Held(Binds["Forward"]) || Held(Binds["Strafe Left"]) || Held(Binds["Backward"]) || Held(Binds["Strafe Right"]));

    /// <summary>
    /// forward is +1 from the forward key, mouse run or autorun, minus 1 for backward, so holding
    /// both directions gives 0. strafe is +1 for left and −1 for right. Both are zeroed while
    /// typing or travelling.
    /// </summary>
    private void MoveInput(out float forward, out float strafe)
    {
        if (Typing() || _travelLeft > 0f) { forward = strafe = 0f; return; }
        forward  = (Held(Binds["Forward"]) || _mouseRun || _autoRun)            ? 1f : 0f;
        forward -= Held(Binds["Backward"])     ? 1f : 0f;
        strafe   = (Held(Binds["Strafe Left"])  ? 1f : 0f) - (Held(Binds["Strafe Right"]) ? 1f : 0f);
    }

    /// <summary>
    /// Resets the quest editor draft to its defaults and drops text focus by setting _focus to -1.
    /// </summary>
    private void ClearQuestDraft()
    {
        _selectedQuest = "";
        _questName = "";
        _questType = "kill";
        _questTarget = "";
        _questCount = "1";
        _questXp = "100";
        _questGold = "1000";
        _questLevel = "1";
        _questDesc = "";
        _questPre = "";
        _questActive = "";
        _questDone = "";
        _questGive = "";
        _questTurn = "";
        _questReward = "";
        _questRewards.Clear();
        _questReq = "";
        _questLevel = "1";
        _questExtraObjectives.Clear();
        _questListScroll = 0;
        _focus = -1;
    }

    private void Connect()
    {
        _localRetry     = false;
        _reachedServer  = false;
        string typed    = _host.Trim();
        bool typedLocal = typed == "127.0.0.1" || typed == "localhost";
        bool localHost  = typedLocal || LocalUpdateServer();
        string host     = localHost ? "127.0.0.1" : typed;
        bool automatic  = !localHost || typedLocal;
        OpenConnection(host, automatic);
    }

    /// <summary>
    /// Blocking GET with a 2-second timeout. Any success status returns true, and any exception,
    /// such as a refused connection or timeout, returns false. The caller can stall for up to about
    /// two seconds.
    /// </summary>
    private static bool LocalUpdateServer()
    {
		try
        {
            using HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
            using HttpResponseMessage response = client.GetAsync($"http://127.0.0.1:{7780}/manifest").GetAwaiter().GetResult();
            return response.IsSuccessStatusCode;
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Unparsable port text falls back to 7777 and is written back to _port before any save. A
    /// running client is stopped before restarting. If the socket fails to start, the status
    /// reports it and _peer is left as it was.
    /// </summary>
    private void OpenConnection(string host, bool save)
    {
        if (!int.TryParse(_port, out int port)) { port = 7777; }
        _port = port.ToString();
        if (save) { SaveConfig(); }
        bool local = host == "127.0.0.1" || host == "localhost";
        _status = local ? "Connecting on this PC..." : "Connecting...";
        if (_net.IsRunning) { _net.Stop(); }
        if (!_net.Start())
        {
            _status = "Could not open a network socket.";
            return;
        }
        _peer = _net.Connect(host, port, "Quaririx");
    }

    /// <summary>
    /// Setting _reachedServer stops a later disconnect from starting the local retry. _pending
    /// picks the request: register, recover, reset password, or login by default.
    /// </summary>
    private void OnConnected(NetPeer peer)
    {
        _peer = peer;
        _reachedServer = true;
        _status       = "Connected.";
        AuthRequest auth = new AuthRequest { Username = _user.Trim(), Password = _pass, Email = _email.Trim() };
        if (_pending == PendingAuth.Register) { Send(PacketType.Register, auth); }
        else if (_pending == PendingAuth.Recover) { Send(PacketType.Recover, new RecoverRequest { Email = _email.Trim() }); }
        else if (_pending == PendingAuth.ResetPassword) { Send(PacketType.ResetPassword, new ResetPasswordRequest { Email = _email.Trim(), Code = _resetCode.Trim(), Password = _pass }); }
        else { Send(PacketType.Login, auth); }
    }

    private void OnDisconnected(NetPeer peer, DisconnectInfo info)
    {
        if (_peer is not null && peer != _peer) { return; }
        bool tryLocal = !_localRetry && _reachedServer == false;
		if (tryLocal && (_host.Trim() == "127.0.0.1" || _host.Trim() == "localhost")) { tryLocal = false; }
        if (tryLocal)
        {
            _localRetry = true;
            _peer = null;
            OpenConnection("127.0.0.1", save: false);
            return;
        }
        _peer          = null;
        _localPlayer   = null;
        _actors.Clear();
        _buffs.Clear();
        _dialog        = null;
        _dungeon       = null;
        _loot          = null;
        _party         = null;
        _rolls         = null;
        _masterLoot    = null;
        _zoneId        = "";
        _zoneName      = "";
        _zoneInstance  = 0;
        EndLoading();
        // Resets WorldGen to the content's zone and drops the renderer terrain and cached map
        // image together with it.
        Quaririx.Shared.WorldGen.SetZone(_content.Zone);
        _renderer.InvalidateTerrain();
		_mapImage = null;
        _mapImageKey = 0L;
        _partyOpen     = false;
        _partyInviteFrom = "";
        _resurrectInviteFrom = "";
        _duelInviteFrom = "";
        _duelOther     = "";
        _duelPhase     = "";
        _duelOpponentId = 0;
        _unitMenuId    = 0;
        _havePos       = false;
        ResetPrediction();
        _inputSeq      = 0;
        _lastAckSeq    = 0;
        _ackSpeed      = 0f;
        _ackSprinting  = false;
        _sprintHeld    = false;
        _moveAccum     = 0f;
        ClearMail();
        ClearAuction();
        _screen        = Screen.Login;
        // The status shows the disconnect reason in brackets unless that reason's text is blank.
        _status        = string.IsNullOrWhiteSpace(info.Reason.ToString()) ? "Disconnected." : $"Disconnected ({info.Reason}).";
    }
}
