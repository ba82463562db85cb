// Stand-in for the game server: staff tools. Each edit changes the stand-in's copy of the zone and
// its rows (Content) plainly and answers with the whole layout, as the client expects.
using Quaririx.Shared;

namespace Quaririx.ServerStub;

internal sealed partial class StubServer
{
    /// <summary>What the wire carries but the content rows do not hold, by row id.</summary>
    private readonly Dictionary<string, float[][]> _npcRgb = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _npcWares = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, CreatureDto> _creatureLooks = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string[]> _questChat = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The zone's editable layout (the overworld, a dungeon's map or the test realm, by id) as WorldLayout carries it.</summary>
    internal WorldEditDto Layout(string zoneId = null)
    {
        zoneId = string.IsNullOrEmpty(zoneId) ? Content.Zone.Id : zoneId;
        var zone = MapOf(zoneId);
        return new WorldEditDto
        {
            Buildings = zone.Buildings.Select(ToDto).ToList(),
            Props = zone.Props.Select(PropWire.ToDto).ToList(),
            Paths = zone.Paths.ToList(),
            Terrain = zone.Terrain.ToList(),
            Waters = zone.Waters.ToList(),
            Flats = zone.Flats.ToList(),
            Towns = zone.Towns.ToList(),
            Gathers = zone.Gathers.ToList(),
            Workstations = zone.Workstations.ToList(),
            ProfessionNodes = zone.ProfessionNodes.ToList(),
            Textures = zone.Textures.ToList(),
            Spawners = zone.Spawners.Select(ToDto).ToList(),
            Creatures = Content.Creatures.Values.Select(ToDto).ToList(),
            Quests = Content.Quests.Values.Select(ToDto).ToList(),
            Npcs = Content.Npcs.Values.Where(n => NpcZone(n).Equals(zoneId, StringComparison.OrdinalIgnoreCase)).Select(ToDto).ToList(),
        };
    }

    private static byte Byte(float[] rgb, int i, float fallback) =>
        (byte)Math.Clamp((int)MathF.Round((rgb != null && rgb.Length > i ? rgb[i] : fallback) * 255f), 0, 255);

    private static BuildingDto ToDto(BuildingDef b) => new()
    {
        Kind = b.Kind, X = b.X, Y = b.Y, Z = b.Z, W = b.W, D = b.D, H = b.H, Yaw = b.Yaw,
        R = Byte(b.Color, 0, 0.8f), G = Byte(b.Color, 1, 0.75f), B = Byte(b.Color, 2, 0.65f),
        RoofR = Byte(b.Roof, 0, 0.5f), RoofG = Byte(b.Roof, 1, 0.25f), RoofB = Byte(b.Roof, 2, 0.2f),
        Texture = b.Texture ?? "", Pieces = PieceWire.Pack(b.Pieces), ModelPath = b.ModelPath ?? "",
    };

    private SpawnerDto ToDto(SpawnerDef s) => new()
    {
        Id = s.Id, Name = Content.Creatures.TryGetValue(s.Template, out var c) ? c.Name : s.Template, Template = s.Template, Level = s.Level, Count = s.Count, Respawn = s.Respawn,
        Radius = s.Radius, Xp = s.Xp, Enabled = s.Enabled, X = s.X, Z = s.Z,
    };

    private CreatureDto ToDto(CreatureDef c)
    {
        _creatureLooks.TryGetValue(c.Id, out var look);
        return new CreatureDto
        {
            Id = c.Id, Name = c.Name, Passive = c.Passive, Hp = c.Hp, Damage = c.Damage, Armor = c.Armor,
            GearChance = c.GearChance, CopperMin = c.CopperMin, CopperMax = c.CopperMax, CopperChance = c.CopperChance,
            Drops = c.Drops.ToList(), Body = c.Body, Archetype = c.Archetype, Height = c.Height,
            Color = look?.Color ?? Array.Empty<float>(), ModelPath = look?.ModelPath ?? "",
            AttackType = look?.AttackType ?? "", Shot = look?.Shot ?? "", DebuffEnabled = look?.DebuffEnabled ?? false,
            DebuffType = look?.DebuffType ?? "", DebuffChance = look?.DebuffChance ?? 0f,
            DebuffStrength = look?.DebuffStrength ?? 0f, DebuffDuration = look?.DebuffDuration ?? 0f,
        };
    }

    private QuestEditDto ToDto(QuestDef q)
    {
        _questChat.TryGetValue(q.Id, out var chat);
        // The designer shows NPCs and the quest required by name.
        string NpcWith(Func<NpcDef, List<string>> list) => Content.Npcs.Values
            .FirstOrDefault(n => list(n).Contains(q.Id, StringComparer.OrdinalIgnoreCase))?.Name ?? "";
        return new QuestEditDto
        {
            Id = q.Id, Name = q.Name, Description = q.Description, Type = q.Type, TargetId = q.TargetId, Count = q.Count,
            Objectives = q.AllObjectives().ToList(), LevelReq = q.LevelReq, Xp = q.Xp, Copper = q.Copper,
            Requires = Content.Quests.TryGetValue(q.Requires, out var before) ? before.Name : q.Requires,
            RewardItem = q.RewardItem, Rewards = q.Rewards.ToList(),
            Gives = NpcWith(n => n.QuestsGive), Turns = NpcWith(n => n.QuestsTurnIn),
            ChatPre = chat?[0] ?? "", ChatActive = chat?[1] ?? "", ChatDone = chat?[2] ?? "",
        };
    }

    private NpcEditDto ToDto(NpcDef n)
    {
        _npcRgb.TryGetValue(n.Id, out var rgb);
        float[] Row(int i) => rgb != null && rgb[i] != null ? rgb[i] : Array.Empty<float>();
        string wares = _npcWares.TryGetValue(n.Id, out var w) ? w
            : string.Join(";", n.Shop.Select(id => $"{id}:{(Content.Items.TryGetValue(id, out var item) ? item.Cost : 1)}"));
        return new NpcEditDto
        {
            Id = n.Id, Name = n.Name, X = n.X, Z = n.Z, Greeting = n.Greeting, ChatPre = n.ChatPre, ChatActive = n.ChatActive,
            ChatDone = n.ChatDone, ChatAfter = n.ChatAfter, Trainer = n.Trainer, ProfessionTrainer = n.ProfessionTrainer,
            Auctioneer = n.Auctioneer, Banker = n.Banker, GuildRegistrar = n.GuildRegistrar, GuildBanker = n.GuildBanker,
            Shop = wares, ModelPath = n.ModelPath, Look = n.Look, Model = n.Model, Archetype = n.Archetype, Height = n.Height,
            Gender = n.Gender, Skin = n.Skin, Hair = n.Hair, HairColor = n.HairColor, Beard = n.Beard, Build = n.Build,
            Top = n.Top, Cloth = n.Cloth, Pants = n.Pants, PantsStyle = n.PantsStyle, Boots = n.Boots, Hat = n.Hat,
            HatColor = n.HatColor, SkinRgb = Row(0), HairRgb = Row(1), TopRgb = Row(2), PantsRgb = Row(3),
            BootsRgb = Row(4), HatRgb = Row(5),
        };
    }

    /// <summary>Each GM op: the rank it needs and what it does.</summary>
    private readonly Dictionary<string, (byte Rank, Action<Session, GmRequest> Run)> _gmOps = new(StringComparer.OrdinalIgnoreCase);
    private readonly Stack<(ZoneDef Zone, string Json)> _undo = new();
    private readonly Dictionary<string, DateTime> _mutedUntil = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _banned = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, byte> _roles = new(StringComparer.OrdinalIgnoreCase);


    /// <summary>An account's rank: what a GM gave it this run, else the --role option.</summary>
    internal byte RoleOf(string username) => _roles.TryGetValue(username ?? "", out var role) ? role : _options.Role;

    internal bool Muted(Session s) => s.Account != null && _mutedUntil.TryGetValue(s.Account.Username, out var until) && until > DateTime.UtcNow;

    internal bool Banned(string username) => _banned.Contains(username ?? "");

    private void RegisterStaff()
    {
        void Op(string name, byte rank, Action<Session, GmRequest> run) => _gmOps[name] = (rank, run);
        Op("sync", AccountRanks.Seer, Sync);
        Op("where", AccountRanks.Seer, Where);
        Op("kill", AccountRanks.Gm, Kill);
        Op("goto", AccountRanks.Builder, Goto);
        Op("teleport", AccountRanks.Gm, (s, r) => MoveTo(s, r.X, r.Z, $"Teleported to ({r.X:0}, {r.Z:0})."));
        Op("summon", AccountRanks.Gm, Summon);
        Op("kick", AccountRanks.Gm, Kick);
        Op("mute", AccountRanks.Gm, Mute);
        Op("ban", AccountRanks.Admin, Ban);
        Op("gold", AccountRanks.Gm, Gold);
        Op("level", AccountRanks.Gm, Level);
        Op("role", AccountRanks.Admin, Role);
        Op("give", AccountRanks.Gm, GiveItem);
        Op("saveworld", AccountRanks.Gm, SaveWorld);
        Op("undo", AccountRanks.Builder, Undo);
        Op("clock", AccountRanks.Gm, Clock);
        RegisterWorldEdits(Op);
        RegisterMapEdits(Op);
        RegisterDesigners(Op);
        On<GmRequest>(PacketType.GmRequest, OnGm);
    }

    private void OnGm(Session s, GmRequest r)
    {
        if (s.Player == null) return;
        if (!_gmOps.TryGetValue(r.Op ?? "", out var op)) { Reply(s, $"Unknown command \"{r.Op}\".", false); return; }
        if (s.Player.Role < op.Rank) { Reply(s, "Your rank does not allow that.", false); return; }
        op.Run(s, r);
    }

    // ----- helpers

    private void Reply(Session s, string text, bool ok = true) => Send(s, PacketType.GmInfo, new GmReply { Ok = ok, Text = text });

    private static float F(string text, float fallback = 0f) =>
        float.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : fallback;

    private static int I(string text, int fallback = 0) =>
        int.TryParse((text ?? "").Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : fallback;

    /// <summary>The '|'-separated fields of text, at least n of them (missing ones empty).</summary>
    private static string[] Fields(string text, int n, char sep = '|')
    {
        var parts = (text ?? "").Split(sep);
        if (parts.Length >= n) return parts;
        Array.Resize(ref parts, n);
        for (int i = 0; i < n; i++) parts[i] ??= "";
        return parts;
    }

    /// <summary>Lower-case letters, digits and '_' of a name: "Grey Wolf" gives "grey_wolf".</summary>
    private static string Slug(string name)
    {
        var chars = (name ?? "").Trim().ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray();
        return new string(chars).Trim('_');
    }

    /// <summary>stem, or stem_2, stem_3 ... whichever is not taken yet.</summary>
    private static string FreeId(string stem, Func<string, bool> taken)
    {
        if (stem.Length == 0) stem = "row";
        string id = stem;
        for (int n = 2; taken(id); n++) id = $"{stem}_{n}";
        return id;
    }

    private Session Named(string name) =>
        InWorld.FirstOrDefault(o => o.Player.Name.Equals((name ?? "").Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>The named player, or the one asking when the name is blank; null (after a reply) when unknown.</summary>
    private Session TargetPlayer(Session s, string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return s;
        var other = Named(name);
        if (other == null) Reply(s, $"No player named {name.Trim()} is online.", false);
        return other;
    }

    private string NpcZone(NpcDef n) => string.IsNullOrEmpty(n.ZoneId) ? Content.Zone.Id : n.ZoneId;

    private ZoneDef ZoneOf(Session s) => MapOf(s.Player?.ZoneId ?? "");

    private string ZoneIdOf(ZoneDef zone) => zone == MapOf(TestRealmId) ? TestRealmId
        : Content.Dungeons.Values.FirstOrDefault(d => d.Map == zone)?.Id ?? Content.Zone.Id;

    // ----- the GM panel

    private void Sync(Session s, GmRequest r)
    {
        Send(s, PacketType.WorldLayout, Layout(s.Player.ZoneId));
        Send(s, PacketType.SocketCatalog, new SocketCatalog { Sets = _socketSets.Values.ToList() });
        var names = InWorld.Select(o => o.Player.Name).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
        Send(s, PacketType.GmInfo, new GmReply { Ok = true, Text = $"{names.Count} online.", Lines = names });
    }

    private void Where(Session s, GmRequest r)
    {
        var other = string.IsNullOrWhiteSpace(r.A) ? null : Named(r.A);
        if (other == null) { Reply(s, string.IsNullOrWhiteSpace(r.A) ? "Pick a player first." : $"{r.A} is not online.", false); return; }
        string zone = other.Player.ZoneName.Length > 0 ? other.Player.ZoneName : ZoneOf(other).Name;
        Reply(s, $"{other.Player.Name}: {zone} ({other.X:0}, {other.Z:0}), {WorldGen.AreaName(other.X, other.Z)}");
    }

    private void Kill(Session s, GmRequest r)
    {
        int target = s.Player.TargetId;
        if (Actors.TryGetValue(target, out var a) && a.Kind != ActorKind.Npc && a.Hp > 0f)
        {
            a.Hp = 0f;
            if (a.Creature != null) Kill(s, a); else a.Anim = (byte)Anim.Dead;
            Reply(s, $"Killed {a.Name}.");
            return;
        }
        var victim = InWorld.FirstOrDefault(o => o.Player.EntityId == target && o.Player.Hp > 0f);
        if (victim == null) { Reply(s, "Nothing to kill: no living target.", false); return; }
        victim.Player.Hp = 0f;
        (victim.Player.CorpseX, victim.Player.CorpseZ, _deadFor[victim.Player.EntityId]) = (victim.X, victim.Z, 0f);
        SendState(victim);
        Reply(s, $"Killed {victim.Player.Name}.");
    }

    /// <summary>Moves a player within their zone: the client takes MoveMe.</summary>
    private void MoveTo(Session s, float x, float z, string text)
    {
        float size = ZoneOf(s).Size;
        s.X = Math.Clamp(x, 0f, size); s.Z = Math.Clamp(z, 0f, size); s.Air = 0; s.AirVel = 0;
        Send(s, PacketType.GmInfo, new GmReply { Ok = true, Text = text, MoveMe = true, X = s.X, Z = s.Z });
    }

    private void Goto(Session s, GmRequest r)
    {
        if (string.IsNullOrWhiteSpace(r.A)) { MoveTo(s, r.X, r.Z, $"Went to ({r.X:0}, {r.Z:0})."); return; }
        var other = Named(r.A);
        if (other == null) { Reply(s, $"{r.A} is not online.", false); return; }
        if (ZoneOf(other) != ZoneOf(s)) Transfer(s, other.Player.ZoneId, other.X, other.Z);
        MoveTo(s, other.X, other.Z, $"Went to {other.Player.Name}.");
    }

    private void Summon(Session s, GmRequest r)
    {
        var other = string.IsNullOrWhiteSpace(r.A) ? null : Named(r.A);
        if (other == null) { Reply(s, "Pick an online player to summon.", false); return; }
        if (ZoneOf(other) != ZoneOf(s)) Transfer(other, s.Player.ZoneId, s.X, s.Z);
        MoveTo(other, s.X + 1.5f, s.Z, $"You were summoned by {s.Player.Name}.");
        Reply(s, $"Summoned {other.Player.Name}.");
    }

    private void Kick(Session s, GmRequest r)
    {
        var other = string.IsNullOrWhiteSpace(r.A) ? null : Named(r.A);
        if (other == null) { Reply(s, "Pick an online player to kick.", false); return; }
        Reply(s, $"Kicked {other.Player.Name}.");
        other.Peer?.Disconnect();
    }

    private void Mute(Session s, GmRequest r)
    {
        var other = string.IsNullOrWhiteSpace(r.A) ? null : Named(r.A);
        if (other?.Account == null) { Reply(s, "Pick an online player to mute.", false); return; }
        int minutes = r.N > 0 ? r.N : 60;
        _mutedUntil[other.Account.Username] = DateTime.UtcNow.AddMinutes(minutes);
        Send(other, PacketType.ChatMessage, new ChatMessage { Channel = ChatChannels.System, Text = $"You are muted for {minutes} minutes." });
        Reply(s, $"Muted {other.Player.Name} for {minutes} minutes.");
    }

    private void Ban(Session s, GmRequest r)
    {
        var other = string.IsNullOrWhiteSpace(r.A) ? null : Named(r.A);
        if (other?.Account == null) { Reply(s, "Pick an online player to ban.", false); return; }
        if (other == s) { Reply(s, "You cannot ban yourself.", false); return; }
        _banned.Add(other.Account.Username);
        Reply(s, $"Banned {other.Account.Username}.");
        other.Peer?.Disconnect();
    }

    private void Gold(Session s, GmRequest r)
    {
        var who = TargetPlayer(s, r.B);
        if (who == null) return;
        who.Player.Copper = Math.Max(0, who.Player.Copper + r.N);
        SendState(who);
        Reply(s, $"{who.Player.Name} now has {who.Player.Copper} copper.");
    }

    private void Level(Session s, GmRequest r)
    {
        var who = TargetPlayer(s, r.B);
        if (who == null) return;
        if (r.N < 1) { Reply(s, "Type a level of 1 or more.", false); return; }
        who.Player.Level = r.N;
        who.Player.Xp = 0;
        SendState(who);
        Reply(s, $"{who.Player.Name} is now level {r.N}.");
    }

    private void Role(Session s, GmRequest r)
    {
        string name = (r.A ?? "").Trim();
        if (name.Length == 0) { Reply(s, "Type an account name.", false); return; }
        if (r.N < AccountRanks.Player || r.N > AccountRanks.Admin) { Reply(s, $"No role {r.N}.", false); return; }
        _roles[name] = (byte)r.N;
        var online = InWorld.FirstOrDefault(o => o.Account != null && o.Account.Username.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (online != null) { online.Player.Role = (byte)r.N; SendState(online); }
        Reply(s, $"Account {name} now has role {r.N}{(online == null ? " (offline)" : "")}.");
    }

    private void GiveItem(Session s, GmRequest r)
    {
        var who = TargetPlayer(s, r.B);
        if (who == null) return;
        if (!Content.Items.TryGetValue(r.A ?? "", out var item)) { Reply(s, "Pick an item in the browser first.", false); return; }
        int count = Math.Max(1, r.N), given = 0;
        if (item.Stackable) given = Give(who.Player, item.Id, count) ? count : 0;
        else while (given < count && Give(who.Player, item.Id, 1)) given++;
        SendState(who);
        if (given == 0) { Reply(s, $"{who.Player.Name}'s bags are full.", false); return; }
        Reply(s, $"Gave {given} x {item.Name} to {who.Player.Name}{(given < count ? $" ({count - given} did not fit)" : "")}.");
    }

    /// <summary>Writes zone.json and every row file back to the content folder the stand-in loaded.</summary>
    private void SaveWorld(Session s, GmRequest r)
    {
        try
        {
            File.WriteAllText(Path.Combine(Content.Dir, ContentDb.ZoneFile), System.Text.Json.JsonSerializer.Serialize(Content.Zone, ContentJson.WriteOptions));
            Content.Registry.SaveAll(Content);
            Reply(s, $"World saved to {Content.Dir}.");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Reply(s, "Save failed: " + e.Message, false);
        }
    }

    /// <summary>Keeps the zone as it stands, for Undo, before a world edit changes it.</summary>
    private void Remember(ZoneDef zone) => _undo.Push((zone, System.Text.Json.JsonSerializer.Serialize(zone, ContentJson.WriteOptions)));

    private void Undo(Session s, GmRequest r)
    {
        var zone = ZoneOf(s);
        if (!_undo.Any(u => u.Zone == zone)) { Reply(s, "Nothing to undo.", false); return; }
        // Edits of other zones stay on the stack.
        var others = new Stack<(ZoneDef, string)>();
        while (_undo.Peek().Zone != zone) others.Push(_undo.Pop());
        var old = System.Text.Json.JsonSerializer.Deserialize<ZoneDef>(_undo.Pop().Json, ContentJson.ReadOptions);
        while (others.Count > 0) _undo.Push(others.Pop());
        zone.Buildings = old.Buildings; zone.Props = old.Props; zone.Paths = old.Paths; zone.Waters = old.Waters;
        zone.Flats = old.Flats; zone.Terrain = old.Terrain; zone.Towns = old.Towns; zone.Gathers = old.Gathers;
        zone.ProfessionNodes = old.ProfessionNodes; zone.Workstations = old.Workstations; zone.Spawners = old.Spawners;
        zone.Textures = old.Textures;
        RespawnMobs(ZoneIdOf(zone));
        Changed(s, zone, "Undone.");
    }

    /// <summary>Sends the zone's layout to everyone in it and tells the editor what happened.</summary>
    private void Changed(Session s, ZoneDef zone, string text)
    {
        zone.EditSequence++;
        zone.PropRevision++;
        var layout = Layout(ZoneIdOf(zone));
        foreach (var o in InWorld.Where(o => ZoneOf(o) == zone).ToList()) Send(o, PacketType.WorldLayout, layout);
        Reply(s, text);
    }
}
