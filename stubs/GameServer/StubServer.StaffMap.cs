// Stand-in for the game server: the map builder's edits (NPCs, spawns, creatures, enemies, quests and
// areas), applied plainly to the content rows and the zone, and shown to the players there.
using Quaririx.Shared;

namespace Quaririx.ServerStub;

internal sealed partial class StubServer
{
    private int _nextMobId = 50001;

    private void RegisterMapEdits(Action<string, byte, Action<Session, GmRequest>> op)
    {
        op("npc", AccountRanks.Builder, SaveNpc);
        op("movenpc", AccountRanks.Builder, MoveNpc);
        op("dupnpc", AccountRanks.Builder, CopyNpc);
        op("delnpc", AccountRanks.Builder, RemoveNpc);
        op("place", AccountRanks.Builder, PlaceSpawn);
        op("unspawn", AccountRanks.Builder, (s, r) => RemoveSpawn(s, NearestSpawn(ZoneOf(s), r.X, r.Z)));
        op("delete", AccountRanks.Builder, (s, r) => RemoveSpawn(s, ZoneOf(s).Spawners.FirstOrDefault(x => Is2(x.Id, r.A ?? ""))));
        op("update", AccountRanks.Builder, UpdateSpawn);
        op("enable", AccountRanks.Builder, EnableSpawn);
        op("mob", AccountRanks.Builder, SaveCreature);
        op("mobnew", AccountRanks.Builder, SaveEnemy);
        op("quest", AccountRanks.Builder, SaveQuest);
        op("delquest", AccountRanks.Builder, RemoveQuest);
        op("region", AccountRanks.Builder, SaveArea);
    }

    // ----- actors

    /// <summary>Replaces the NPC's actor for the players in its zone (or only removes it).</summary>
    private void NpcActor(NpcDef n, bool removed)
    {
        var old = Actors.Values.FirstOrDefault(a => a.Kind == ActorKind.Npc && (a.Npc == n || Is2(a.Template, n.Id)));
        if (old != null)
        {
            Actors.Remove(old.Id);
            foreach (var o in InZone(old.ZoneId).ToList()) Send(o, PacketType.Despawn, new DespawnDto { Id = old.Id });
        }
        if (removed) return;
        var parts = n.Look == "custom"
            ? new NpcLooks.Parts
            {
                Skin = n.Skin, Hair = n.Hair, HairColor = n.HairColor, Beard = n.Beard, Build = n.Build, Top = n.Top, Cloth = n.Cloth,
                Pants = n.Pants, Boots = n.Boots, Hat = n.Hat, HatColor = n.HatColor, Gender = n.Gender, Height = n.Height, Model = n.Model,
                PantsStyle = Math.Max(0, Array.IndexOf(new[] { "", "baggy", "shorts" }, n.PantsStyle)),
                ArchetypeIndex = Array.IndexOf(CreatureVisualMask.Archetypes, n.Archetype),
            }
            : NpcLooks.FromPreset(n.Look);
        if (_npcRgb.TryGetValue(n.Id, out var rgb))
            (parts.SkinRgb, parts.HairRgb, parts.ClothRgb, parts.PantsRgb, parts.BootsRgb, parts.HatRgb) = (rgb[0], rgb[1], rgb[2], rgb[3], rgb[4], rgb[5]);
        var actor = new Actor
        {
            Id = old?.Id ?? Math.Max(10001, Actors.Keys.Where(k => k < 20000).DefaultIfEmpty(10000).Max() + 1), Kind = ActorKind.Npc,
            Name = n.Name, Template = n.Id, ZoneId = NpcZone(n), X = n.X, Z = n.Z, Yaw = n.Yaw, Hp = 100, MaxHp = 100, Npc = n,
            Colors = NpcLooks.Paint(parts),
        };
        Actors[actor.Id] = actor;
        foreach (var o in InZone(actor.ZoneId).ToList()) Send(o, PacketType.SpawnBatch, new SpawnBatch { Entities = { SpawnOf(actor) } });
    }

    /// <summary>Re-creates a zone's creatures from its spawners, for the players there.</summary>
    private void RespawnMobs(string zoneId)
    {
        var gone = Actors.Values.Where(a => a.ZoneId == zoneId && a.Kind == ActorKind.Mob).ToList();
        var batch = new SpawnBatch();
        foreach (var sp in MapOf(zoneId).Spawners.Where(sp => sp.Enabled))
        {
            if (!Content.Creatures.TryGetValue(sp.Template, out var c)) continue;
            _creatureLooks.TryGetValue(c.Id, out var look);
            var color = look?.Color is { Length: >= 3 } ? look.Color : null;
            string arch = c.Archetype.Length > 0 ? c.Archetype : CreatureVisualMask.Archetype(c.Id, c.Body);
            for (int i = 0; i < sp.Count; i++)
            {
                float angle = i * 6.2832f / Math.Max(1, sp.Count);
                var a = new Actor
                {
                    Id = _nextMobId++, Kind = ActorKind.Mob, Name = c.Name, Template = c.Id, ZoneId = zoneId, Creature = c,
                    Level = Math.Max(1, sp.Level), X = sp.X + MathF.Sin(angle) * sp.Radius * 0.5f, Z = sp.Z + MathF.Cos(angle) * sp.Radius * 0.5f, Yaw = angle,
                };
                a.Hp = a.MaxHp = 20f * a.Level * c.Hp;
                a.Colors = CreatureBodies.IsBeast(c.Body) ? CreatureVisualMask.BeastPaint(c.Id, color) : CreatureVisualMask.Paint(c.Id, color, arch);
                CreatureVisualMask.SetHeight(a.Colors, c.Height);
                Actors[a.Id] = a;
                batch.Entities.Add(SpawnOf(a));
            }
        }
        foreach (var a in gone) Actors.Remove(a.Id);
        foreach (var o in InZone(zoneId).ToList())
        {
            foreach (var a in gone) Send(o, PacketType.Despawn, new DespawnDto { Id = a.Id });
            if (batch.Entities.Count > 0) Send(o, PacketType.SpawnBatch, batch);
        }
    }

    /// <summary>Every zone whose spawners use the creature gets its creatures again.</summary>
    private void RespawnMobsOf(string creatureId)
    {
        foreach (var zoneId in new[] { Content.Zone.Id, TestRealmId }.Concat(Content.Dungeons.Keys).ToList())
            if (MapOf(zoneId).Spawners.Any(sp => Is2(sp.Template, creatureId))) RespawnMobs(zoneId);
    }

    // ----- NPCs

    private NpcDef FindNpc(string idOrName) => Content.Npcs.TryGetValue(idOrName ?? "", out var n) ? n
        : Content.Npcs.Values.FirstOrDefault(x => Is2(x.Name, (idOrName ?? "").Trim()));

    private static float[] Percents(string rgb)
    {
        var f = (rgb ?? "").Split(',');
        return f.Length >= 3 ? new[] { I(f[0]) / 100f, I(f[1]) / 100f, I(f[2]) / 100f } : null;
    }

    /// <summary>Creates (A empty) or edits the NPC the designer describes: B name, C greeting, D looks and wares, E chat lines, roles.</summary>
    private void SaveNpc(Session s, GmRequest r)
    {
        var zone = ZoneOf(s);
        string name = (r.B ?? "").Trim();
        if (name.Length == 0) { Reply(s, "Give the NPC a name first.", false); return; }
        NpcDef n = null;
        if ((r.A ?? "").Length > 0 && !Content.Npcs.TryGetValue(r.A, out n)) { Reply(s, $"No NPC {r.A}.", false); return; }
        if (!OnMap(s, zone, r.X, r.Z)) return;
        // D: custom|skin|hair|hcolor|beard|build|top|cloth|pants|boots|hat|hatcolor|wares|gender|pantsstyle|model|height|six rgb rows|archetype.
        var d = Fields(r.D, 24);
        var wares = d[12].Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var shop = wares.Select(w => w.Split(':')[0].Trim()).ToList();
        string unknown = shop.FirstOrDefault(id => !Content.Items.ContainsKey(id));
        if (unknown != null) { Reply(s, $"Unknown item {unknown} in the wares.", false); return; }
        if (r.G.Trim().Length > 0 && Professions.Find(r.G.Trim()) == null) { Reply(s, $"No profession {r.G.Trim()}.", false); return; }
        bool create = n == null;
        n ??= new NpcDef
        {
            Id = FreeId(Slug(name), Content.Npcs.ContainsKey),
            ZoneId = ZoneIdOf(zone) == Content.Zone.Id ? "" : ZoneIdOf(zone),
        };
        var chat = NpcChats.Unpack(r.E);
        n.Name = name; n.Greeting = (r.C ?? "").Trim(); n.X = r.X; n.Z = r.Z;
        (n.ChatPre, n.ChatActive, n.ChatDone, n.ChatAfter) = (chat[0], chat[1], chat[2], chat[3]);
        n.Look = d[0].Length > 0 ? d[0] : "plain";
        (n.Skin, n.Hair, n.HairColor, n.Beard, n.Build, n.Top) = (I(d[1]), I(d[2]), I(d[3]), I(d[4]), I(d[5], 1), I(d[6]));
        (n.Cloth, n.Pants, n.Boots, n.Hat, n.HatColor, n.Gender) = (I(d[7]), I(d[8]), I(d[9]), I(d[10]), I(d[11]), I(d[13]));
        n.PantsStyle = d[14]; n.Model = I(d[15]);
        n.Height = I(d[16]) > 0 ? I(d[16]) / 100f : 1f;
        int arch = I(d[23], -1);
        n.Archetype = arch >= 0 && arch < CreatureVisualMask.Archetypes.Length ? CreatureVisualMask.Archetypes[arch] : "";
        n.Shop = shop;
        n.Trainer = r.N == 1; n.ProfessionTrainer = r.G.Trim(); n.Auctioneer = r.Auction == 1; n.Banker = r.Banker == 1;
        n.GuildRegistrar = r.GuildRegistrar == 1; n.GuildBanker = r.GuildBanker == 1; n.ModelPath = (r.ModelPath ?? "").Trim();
        Content.Npcs[n.Id] = n;
        _npcRgb[n.Id] = Enumerable.Range(17, 6).Select(i => Percents(d[i])).ToArray();
        if (wares.Length > 0) _npcWares[n.Id] = string.Join(";", wares); else _npcWares.Remove(n.Id);
        NpcActor(n, false);
        Changed(s, zone, create ? $"Added {name}." : $"Saved {name}.");
    }

    private void MoveNpc(Session s, GmRequest r)
    {
        var zone = ZoneOf(s);
        if (!Content.Npcs.TryGetValue(r.A ?? "", out var n)) { Reply(s, $"No NPC {r.A}.", false); return; }
        if (!OnMap(s, zone, r.X, r.Z)) return;
        (n.X, n.Z) = (r.X, r.Z);
        n.ZoneId = ZoneIdOf(zone) == Content.Zone.Id ? "" : ZoneIdOf(zone);
        NpcActor(n, false);
        Changed(s, zone, $"Moved {n.Name} to ({r.X:0}, {r.Z:0}).");
    }

    private void CopyNpc(Session s, GmRequest r)
    {
        var zone = ZoneOf(s);
        if (!Content.Npcs.TryGetValue(r.A ?? "", out var n)) { Reply(s, "Select an NPC from the list first.", false); return; }
        if (!OnMap(s, zone, r.X, r.Z)) return;
        var copy = System.Text.Json.JsonSerializer.Deserialize<NpcDef>(System.Text.Json.JsonSerializer.Serialize(n));
        copy.Id = FreeId(n.Id, Content.Npcs.ContainsKey);
        (copy.X, copy.Z) = (r.X, r.Z);
        copy.ZoneId = ZoneIdOf(zone) == Content.Zone.Id ? "" : ZoneIdOf(zone);
        copy.QuestsGive = new List<string>();
        copy.QuestsTurnIn = new List<string>();
        Content.Npcs[copy.Id] = copy;
        if (_npcRgb.TryGetValue(n.Id, out var rgb)) _npcRgb[copy.Id] = rgb;
        if (_npcWares.TryGetValue(n.Id, out var wares)) _npcWares[copy.Id] = wares;
        NpcActor(copy, false);
        Changed(s, zone, $"Copied {n.Name} to ({r.X:0}, {r.Z:0}).");
    }

    /// <summary>A names the NPC; without it the one nearest X, Z (within 6) in this zone goes.</summary>
    private void RemoveNpc(Session s, GmRequest r)
    {
        var zone = ZoneOf(s);
        string zoneId = ZoneIdOf(zone);
        NpcDef n = (r.A ?? "").Length > 0 ? (Content.Npcs.TryGetValue(r.A, out var named) ? named : null)
            : Content.Npcs.Values.Where(x => Is2(NpcZone(x), zoneId))
                .OrderBy(x => (x.X - r.X) * (x.X - r.X) + (x.Z - r.Z) * (x.Z - r.Z))
                .FirstOrDefault(x => (x.X - r.X) * (x.X - r.X) + (x.Z - r.Z) * (x.Z - r.Z) < 36f);
        if (n == null) { Reply(s, (r.A ?? "").Length > 0 ? $"No NPC {r.A}." : "No NPC there.", false); return; }
        Content.Npcs.Remove(n.Id);
        _npcRgb.Remove(n.Id);
        _npcWares.Remove(n.Id);
        NpcActor(n, true);
        Changed(s, zone, $"Removed {n.Name}.");
    }

    // ----- spawns

    private SpawnerDef NearestSpawn(ZoneDef zone, float x, float z) => zone.Spawners
        .Where(sp => (sp.X - x) * (sp.X - x) + (sp.Z - z) * (sp.Z - z) < 64f)
        .OrderBy(sp => (sp.X - x) * (sp.X - x) + (sp.Z - z) * (sp.Z - z)).FirstOrDefault();

    /// <summary>"level|count|respawn|radius|xp" onto a spawner; false (after telling) on a bad number.</summary>
    private bool ReadSpawn(Session s, SpawnerDef sp, string pack)
    {
        var f = Fields(pack, 5);
        int level = I(f[0], -1), count = I(f[1], -1), xp = I(f[4], 0);
        float respawn = F(f[2], -1f), radius = F(f[3], -1f);
        if (level < 1 || count < 1 || respawn < 0f || radius < 0f || xp < 0)
        {
            Reply(s, "Level and count must be 1 or more; respawn, radius and xp 0 or more.", false);
            return false;
        }
        (sp.Level, sp.Count, sp.Respawn, sp.Radius, sp.Xp) = (level, count, respawn, radius, xp);
        return true;
    }

    private string CreatureId(string idOrName) => Content.Creatures.ContainsKey(idOrName ?? "") ? Content.Creatures[idOrName].Id
        : Content.Creatures.Values.FirstOrDefault(c => Is2(c.Name, (idOrName ?? "").Trim()))?.Id;

    private void PlaceSpawn(Session s, GmRequest r)
    {
        var zone = ZoneOf(s);
        string template = CreatureId(r.A);
        if (template == null) { Reply(s, $"No creature \"{r.A}\". Pick one from the list.", false); return; }
        if (!OnMap(s, zone, r.X, r.Z)) return;
        var sp = new SpawnerDef { Id = FreeId(template + "_spawn", id => zone.Spawners.Any(x => Is2(x.Id, id))), Template = template, X = r.X, Z = r.Z };
        if (!ReadSpawn(s, sp, r.B)) return;
        Remember(zone);
        zone.Spawners.Add(sp);
        RespawnMobs(ZoneIdOf(zone));
        Changed(s, zone, $"Spawn of {sp.Count} {template} at ({r.X:0}, {r.Z:0}).");
    }

    private void RemoveSpawn(Session s, SpawnerDef sp)
    {
        var zone = ZoneOf(s);
        if (sp == null) { Reply(s, "No spawn point there.", false); return; }
        Remember(zone);
        zone.Spawners.Remove(sp);
        RespawnMobs(ZoneIdOf(zone));
        Changed(s, zone, $"Removed spawn {sp.Id}.");
    }

    private void UpdateSpawn(Session s, GmRequest r)
    {
        var zone = ZoneOf(s);
        var sp = zone.Spawners.FirstOrDefault(x => Is2(x.Id, r.A ?? ""));
        if (sp == null) { Reply(s, "Select a spawn point first.", false); return; }
        string template = (r.C ?? "").Trim().Length == 0 ? sp.Template : CreatureId(r.C);
        if (template == null) { Reply(s, $"No creature \"{r.C}\".", false); return; }
        var changed = new SpawnerDef();
        if (!ReadSpawn(s, changed, r.B)) return;
        Remember(zone);
        (sp.Template, sp.Level, sp.Count, sp.Respawn, sp.Radius, sp.Xp) = (template, changed.Level, changed.Count, changed.Respawn, changed.Radius, changed.Xp);
        RespawnMobs(ZoneIdOf(zone));
        Changed(s, zone, $"Saved spawn {sp.Id}.");
    }

    private void EnableSpawn(Session s, GmRequest r)
    {
        var zone = ZoneOf(s);
        var sp = zone.Spawners.FirstOrDefault(x => Is2(x.Id, r.A ?? ""));
        if (sp == null) { Reply(s, "Select a spawn point first.", false); return; }
        Remember(zone);
        sp.Enabled = r.N == 1;
        RespawnMobs(ZoneIdOf(zone));
        Changed(s, zone, $"Spawn {sp.Id} {(sp.Enabled ? "on" : "off")}.");
    }

    // ----- creatures

    /// <summary>Stats and drops of creature A: D "hp|dmg|arm|gear|||copper min|max|chance|archetype|height" (percents), E "item:percent ...".</summary>
    private void SaveCreature(Session s, GmRequest r)
    {
        string id = CreatureId(r.A);
        if (id == null) { Reply(s, $"No creature \"{r.A}\". Pick one from the list.", false); return; }
        var c = Content.Creatures[id];
        var d = Fields(r.D, 12);
        var drops = new List<CreatureDrop>();
        foreach (var pair in (r.E ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            int cut = pair.LastIndexOf(':');
            string item = cut > 0 ? pair.Substring(0, cut) : pair;
            if (!Content.Items.ContainsKey(item)) { Reply(s, $"No item {item} to drop.", false); return; }
            drops.Add(new CreatureDrop { ItemId = item, Chance = Math.Clamp(F(cut > 0 ? pair.Substring(cut + 1) : "0") / 100f, 0f, 1f) });
        }
        int min = I(d[6], c.CopperMin), max = I(d[7], c.CopperMax);
        if (min < 0 || max < min) { Reply(s, "Copper: Lo must be 0 or more and Hi at least Lo.", false); return; }
        c.Hp = Math.Max(0.01f, F(d[0], c.Hp * 100f) / 100f);
        c.Damage = Math.Max(0f, F(d[1], c.Damage * 100f) / 100f);
        c.Armor = Math.Max(0f, F(d[2], c.Armor * 100f) / 100f);
        c.GearChance = Math.Clamp(F(d[3], c.GearChance * 100f) / 100f, 0f, 1f);
        (c.CopperMin, c.CopperMax) = (min, max);
        c.CopperChance = Math.Clamp(F(d[8], c.CopperChance * 100f) / 100f, 0f, 1f);
        c.Archetype = d[9].Trim();
        if (I(d[10]) > 0) c.Height = I(d[10]) / 100f;
        c.Drops = drops;
        RespawnMobsOf(c.Id);
        Changed(s, ZoneOf(s), $"Saved {c.Name}: {drops.Count} drop(s).");
    }

    /// <summary>The enemy designer: creates (A empty) or edits a creature's name, body, look and attack.</summary>
    private void SaveEnemy(Session s, GmRequest r)
    {
        string name = (r.B ?? "").Trim();
        if (name.Length == 0) { Reply(s, "Give the enemy a name first.", false); return; }
        CreatureDef c = null;
        if ((r.A ?? "").Length > 0 && !Content.Creatures.TryGetValue(r.A, out c)) { Reply(s, $"No enemy {r.A}.", false); return; }
        if (r.AttackType.Length > 0 && r.AttackType is not ("melee" or "ranged")) { Reply(s, $"Attack is melee or ranged, not {r.AttackType}.", false); return; }
        bool create = c == null;
        c ??= new CreatureDef { Id = FreeId(Slug(name), Content.Creatures.ContainsKey) };
        c.Name = name;
        c.Body = (r.C ?? "").Trim();
        c.Archetype = (r.D ?? "").Trim();
        if (r.N > 0) c.Height = r.N / 100f;
        Content.Creatures[c.Id] = c;
        var color = (r.E ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).Select(v => Math.Clamp(F(v), 0f, 1f)).ToArray();
        _creatureLooks[c.Id] = new CreatureDto
        {
            Color = color.Length >= 3 ? color : Array.Empty<float>(), ModelPath = (r.ModelPath ?? "").Trim(),
            AttackType = r.AttackType, Shot = r.Shot, DebuffEnabled = r.DebuffEnabled, DebuffType = r.DebuffType,
            DebuffChance = r.DebuffChance, DebuffStrength = r.DebuffStrength, DebuffDuration = r.DebuffDuration,
        };
        RespawnMobsOf(c.Id);
        Changed(s, ZoneOf(s), create ? $"Created enemy {name} ({c.Id})." : $"Saved enemy {name}.");
    }

    // ----- quests

    /// <summary>
    /// Creates (A empty) or edits a quest: B name, C text, D "type|target|count|xp|copper|reward|offered by|turned in at|requires",
    /// E its chat lines, F rewards (';'), G every objective "type:target:count" (';') when there are several, N level.
    /// </summary>
    private void SaveQuest(Session s, GmRequest r)
    {
        string name = (r.B ?? "").Trim();
        if (name.Length == 0) { Reply(s, "Give the quest a name first.", false); return; }
        QuestDef q = null;
        if ((r.A ?? "").Length > 0 && !Content.Quests.TryGetValue(r.A, out q)) { Reply(s, $"No quest {r.A}.", false); return; }
        var d = Fields(r.D, 9);
        var objectives = new List<QuestObjective>();
        var lines = (r.G ?? "").Length > 0 ? r.G.Split(';', StringSplitOptions.RemoveEmptyEntries) : new[] { $"{d[0]}:{d[1]}:{d[2]}" };
        foreach (var line in lines)
        {
            var o = Fields(line, 3, ':');
            string target = QuestTarget(o[0], o[1].Trim());
            if (target == null) { Reply(s, $"No {(o[0] == "kill" ? "creature" : o[0] == "talk" ? "NPC" : "item")} \"{o[1].Trim()}\" for a {o[0]} goal.", false); return; }
            objectives.Add(new QuestObjective { Type = o[0], TargetId = target, Count = Math.Clamp(I(o[2], 1), 1, 50) });
        }
        var giver = d[6].Trim().Length > 0 ? FindNpc(d[6]) : null;
        var turner = d[7].Trim().Length > 0 ? FindNpc(d[7]) : null;
        if (d[6].Trim().Length > 0 && giver == null) { Reply(s, $"No NPC {d[6].Trim()} to offer it.", false); return; }
        if (d[7].Trim().Length > 0 && turner == null) { Reply(s, $"No NPC {d[7].Trim()} to turn it in at.", false); return; }
        var required = d[8].Trim().Length == 0 ? null
            : Content.Quests.TryGetValue(d[8].Trim(), out var byId) ? byId : Content.Quests.Values.FirstOrDefault(x => Is2(x.Name, d[8].Trim()));
        if (d[8].Trim().Length > 0 && required == null) { Reply(s, $"No quest {d[8].Trim()} to require.", false); return; }
        var rewards = (r.F ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        string badReward = rewards.FirstOrDefault(id => !Content.Items.ContainsKey(id));
        if (badReward != null) { Reply(s, $"No item {badReward} to reward.", false); return; }
        bool create = q == null;
        q ??= new QuestDef { Id = FreeId(Slug(name), Content.Quests.ContainsKey) };
        q.Name = name; q.Description = (r.C ?? "").Trim(); q.LevelReq = Math.Max(1, r.N);
        (q.Type, q.TargetId, q.Count) = (objectives[0].Type, objectives[0].TargetId, objectives[0].Count);
        q.Objectives = objectives.Count > 1 ? objectives : new List<QuestObjective>();
        q.Xp = Math.Max(0, I(d[3])); q.Copper = Math.Max(0, I(d[4]));
        q.Rewards = rewards; q.RewardItem = "";
        q.Requires = required?.Id ?? "";
        Content.Quests[q.Id] = q;
        var chat = NpcChats.Unpack(r.E);
        _questChat[q.Id] = new[] { chat[0], chat[1], chat[2] };
        foreach (var n in Content.Npcs.Values)
        {
            n.QuestsGive.RemoveAll(x => Is2(x, q.Id));
            n.QuestsTurnIn.RemoveAll(x => Is2(x, q.Id));
        }
        giver?.QuestsGive.Add(q.Id);
        turner?.QuestsTurnIn.Add(q.Id);
        Changed(s, ZoneOf(s), create ? $"Created quest {name}." : $"Saved quest {name}.");
    }

    /// <summary>A goal's target as an id (a creature, NPC or item by id or name); null when there is none such.</summary>
    private string QuestTarget(string type, string target)
    {
        if (target.Length == 0) return null;
        return type switch
        {
            "kill" => CreatureId(target),
            "talk" => FindNpc(target)?.Id,
            "collect" or "loot" => Content.Items.ContainsKey(target) ? Content.Items[target].Id
                : Content.Items.Values.FirstOrDefault(i => Is2(i.Name, target))?.Id,
            _ => null,
        };
    }

    private void RemoveQuest(Session s, GmRequest r)
    {
        if (!Content.Quests.TryGetValue(r.A ?? "", out var q)) { Reply(s, $"No quest {r.A}.", false); return; }
        Content.Quests.Remove(q.Id);
        _questChat.Remove(q.Id);
        foreach (var n in Content.Npcs.Values)
        {
            n.QuestsGive.RemoveAll(x => Is2(x, q.Id));
            n.QuestsTurnIn.RemoveAll(x => Is2(x, q.Id));
        }
        foreach (var other in Content.Quests.Values.Where(x => Is2(x.Requires, q.Id))) other.Requires = "";
        Changed(s, ZoneOf(s), $"Deleted quest {q.Name}.");
    }

    // ----- areas

    private static readonly string[] Weathers = { "", "rain", "snow", "fog", "storm" };

    /// <summary>
    /// N 2 removes area A; else creates (A empty) or edits one: B name, C radius, D corners "x,z;x,z;...",
    /// E weather, F PvP "1", the weather mode, minutes and days, X, Z its spot.
    /// </summary>
    private void SaveArea(Session s, GmRequest r)
    {
        var zone = ZoneOf(s);
        var town = (r.A ?? "").Length > 0 ? zone.Towns.FirstOrDefault(t => Is2(t.Id, r.A)) : null;
        if ((r.A ?? "").Length > 0 && town == null) { Reply(s, $"No area {r.A}.", false); return; }
        if (r.N == 2)
        {
            Remember(zone);
            zone.Towns.Remove(town);
            Changed(s, zone, $"Removed area {town.Name}.");
            return;
        }
        string name = (r.B ?? "").Trim();
        if (name.Length < 2) { Reply(s, "Type a name for the area.", false); return; }
        string weather = (r.E ?? "").Trim().ToLowerInvariant();
        if (!Weathers.Contains(weather)) { Reply(s, $"No weather \"{weather}\".", false); return; }
        var points = new List<float>();
        foreach (var corner in (r.D ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var xz = Fields(corner, 2, ',');
            points.Add(F(xz[0])); points.Add(F(xz[1]));
        }
        if (points.Count > 0 && points.Count < 6) { Reply(s, "A shape needs three corners or more.", false); return; }
        if (town == null && points.Count == 0) { Reply(s, "Draw a shape and click the first corner to lock it.", false); return; }
        var days = (r.WeatherDays ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries).Select(v => I(v, -1))
            .Where(v => v >= 0 && v <= 6).Select(v => (DayOfWeek)v).Distinct().ToList();
        Remember(zone);
        bool create = town == null;
        if (create)
        {
            town = new TownDef { Id = FreeId(Slug(name), id => zone.Towns.Any(t => Is2(t.Id, id))), X = r.X, Z = r.Z };
            zone.Towns.Add(town);
        }
        town.Name = name;
        town.Radius = Math.Max(1f, F(r.C, town.Radius > 0 ? town.Radius : 20f));
        if (points.Count > 0) town.Points = points;
        (town.Weather, town.Pvp, town.WeatherMode) = (weather, r.F == "1", r.WeatherMode);
        town.WeatherDurationMinutes = Math.Max(1, r.WeatherDurationMinutes);
        town.WeatherDays = days;
        Changed(s, zone, create ? $"Added area {name}." : $"Saved area {name}.");
    }
}
