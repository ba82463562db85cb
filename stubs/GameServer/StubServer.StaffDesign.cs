// Stand-in for the game server: the item designer, the dungeon editor, the test
// realm, the socket editor's world save and the GM clock.
using Quaririx.Shared;

namespace Quaririx.ServerStub;

internal sealed partial class StubServer
{
    private readonly Dictionary<string, SocketSet> _socketSets = new(StringComparer.OrdinalIgnoreCase);
    private static readonly string[] ItemSlots = { "", "mainhand", "offhand", "helmet", "chest", "legs", "boots", "necklace", "ring" };

    private void RegisterDesigners(Action<string, byte, Action<Session, GmRequest>> op)
    {
        op("mkitem", AccountRanks.Gm, (s, r) => SaveItem(s, r, false));
        op("edititem", AccountRanks.Gm, (s, r) => SaveItem(s, r, true));
        op("delitem", AccountRanks.Gm, RemoveItem);
        op("dungeon", AccountRanks.Seer, Dungeon);
        op("realm", AccountRanks.Builder, Realm);
        op("socketsave", AccountRanks.Builder, SaveSockets);
        op("socketdel", AccountRanks.Builder, RemoveSockets);
    }

    private void AllItems(ItemCatalog catalog)
    {
        foreach (var o in InWorld.ToList()) Send(o, PacketType.ItemCatalog, catalog);
    }

    // ----- items

    /// <summary>
    /// The item designer: A name, C id, D paint (six hex digits a cell), B "slot|shape|damage|armor|str req|rarity|
    /// +str|+dex|+agi|+vit|+int|+wis|magic armor|crit|haste|level|sell|cost|loot|offhand|bind|model".
    /// </summary>
    private void SaveItem(Session s, GmRequest r, bool editing)
    {
        string name = (r.A ?? "").Trim(), id = (r.C ?? "").Trim();
        if (name.Length == 0) { Reply(s, "Name the item first.", false); return; }
        if (id.Length == 0) { Reply(s, "The item has no id.", false); return; }
        Content.Items.TryGetValue(id, out var existing);
        if (editing && existing == null) { Reply(s, $"No item {id} to edit.", false); return; }
        if (!editing && existing != null) id = FreeId(id, Content.Items.ContainsKey);
        var b = Fields(r.B, 22);
        if (!ItemSlots.Contains(b[0])) { Reply(s, $"No slot \"{b[0]}\".", false); return; }
        if (!Rarities.Order.Contains(b[5])) { Reply(s, $"No quality \"{b[5]}\".", false); return; }
        string hex = r.D ?? "";
        if (hex.Length % 6 != 0 || hex.Length / 6 is not (0 or 1024 or 3072)) { Reply(s, "The paint is not a whole canvas.", false); return; }
        var paint = new int[hex.Length / 6];
        for (int i = 0; i < paint.Length; i++)
            if (!int.TryParse(hex.Substring(i * 6, 6), System.Globalization.NumberStyles.HexNumber, null, out paint[i]))
            { Reply(s, "The paint is not hex.", false); return; }
        int[] n = b.Skip(2).Take(20).Select(v => I(v)).ToArray();
        if (n.Any(v => v < 0)) { Reply(s, "Numbers can't be negative.", false); return; }
        var item = existing?.ToDef() ?? new ItemDef { WeaponSpeed = 2.2f, Weight = 2f, MaxStack = 1 };
        item.Id = id; item.Name = name; item.Slot = b[0]; item.Icon = b[1]; item.Rarity = b[5]; item.Paint = paint;
        item.WeaponDamage = b[0] == "mainhand" ? n[0] : 0;
        item.Armor = b[0] == "mainhand" ? 0 : n[1];
        item.StrReq = n[2];
        item.Stats = new StatBlock { Str = n[4], Dex = n[5], Agi = n[6], Vit = n[7], Int = n[8], Wis = n[9] };
        (item.MagicArmor, item.Crit, item.Haste, item.LevelReq, item.SellValue, item.Cost) = (n[10], n[11], n[12], n[13], n[14], n[15]);
        (item.LootEnabled, item.OffhandWeapon, item.BindOnPickup) = (b[18] == "1", b[19] == "1", b[20] == "1");
        item.ModelPath = b[21].Trim();
        item.HandEdited = true;
        Content.Items[id] = item;
        AllItems(new ItemCatalog { Items = { item } });
        if (editing) { Reply(s, $"Saved {name}."); return; }
        // A new item goes to its maker too.
        bool given = Give(s.Player, id, 1);
        if (given) SendState(s);
        Reply(s, given ? $"Created {name} ({id}); it is in your bag." : $"Created {name} ({id}); your bag is full.");
    }

    /// <summary>Deletes an item and every mention of it: shops, drops, quest rewards and what players carry. Detail is the report, a line each.</summary>
    private void RemoveItem(Session s, GmRequest r)
    {
        if (!Content.Items.TryGetValue(r.A ?? "", out var item))
        {
            Send(s, PacketType.GmInfo, new GmReply { Ok = false, Text = $"No item {r.A}.", Detail = $"Cannot delete item\nNo item has the id {r.A}." });
            return;
        }
        bool Same(string id) => Is2(id, item.Id);
        Content.Items.Remove(item.Id);
        var report = new List<string> { $"Deleted {item.Name} ({item.Id})" };
        foreach (var npc in Content.Npcs.Values.Where(n => n.Shop.RemoveAll(Same) > 0))
        {
            report.Add($"Taken out of {npc.Name}'s shop");
            if (_npcWares.TryGetValue(npc.Id, out var wares))
                _npcWares[npc.Id] = string.Join(";", wares.Split(';').Where(w => !Same(w.Split(':')[0].Trim())));
        }
        foreach (var c in Content.Creatures.Values.Where(c => c.Drops.RemoveAll(d => Same(d.ItemId)) > 0))
            report.Add($"Taken off {c.Name}'s drops");
        foreach (var q in Content.Quests.Values)
        {
            bool had = q.Rewards.RemoveAll(Same) > 0 | Same(q.RewardItem);
            if (Same(q.RewardItem)) q.RewardItem = "";
            if (had) report.Add($"Taken off the rewards of {q.Name}");
        }
        foreach (var o in InWorld.ToList())
        {
            var slots = o.Player.Bag.Concat(o.Player.Bank).Concat(o.Player.Equipment.Select(e => e.Item)).Where(x => x.Has && Same(x.ItemId)).ToList();
            foreach (var slot in slots) { slot.Has = false; slot.ItemId = ""; slot.Count = 0; }
            if (slots.Count == 0) continue;
            report.Add($"Taken from {o.Player.Name} ({slots.Count} stack(s))");
            SendState(o);
        }
        if (report.Count == 1) report.Add("Nothing else used it.");
        AllItems(new ItemCatalog { Removed = { item.Id } });
        Send(s, PacketType.GmInfo, new GmReply { Ok = true, Text = $"Deleted {item.Name}.", Detail = string.Join("\n", report) });
    }

    // ----- dungeons

    private DungeonCatalogDto Catalog() => new()
    {
        Dungeons = Content.Dungeons.Values.Select(d => new DungeonEditDto
        {
            Id = d.Id, Name = d.Name, Description = d.Description, RequiredLevel = d.RequiredLevel, RecommendedLevel = d.RecommendedLevel,
            InstanceEnabled = d.InstanceEnabled, EntranceX = d.EntranceX, EntranceZ = d.EntranceZ, ReturnX = d.ReturnX, ReturnZ = d.ReturnZ,
            SpawnX = d.SpawnX, SpawnZ = d.SpawnZ, RespawnX = d.RespawnX, RespawnZ = d.RespawnZ, LightLevel = d.LightLevel,
            LightColor = d.LightColor, Fog = d.Fog, MapLoaded = d.Map != null && d.Map.Size > 0, MapSize = d.Map?.Size ?? 0,
            EntranceProps = Doors(d.Id).Count, ReturnPortals = d.Map?.Props.Count(p => p.Kind == "dungeon_return") ?? 0,
            SpawnCount = d.Map?.Spawners.Count ?? 0,
        }).ToList(),
    };

    /// <summary>The overworld doors that lead into a dungeon.</summary>
    private List<PropDef> Doors(string dungeonId) => Content.Zone.Props
        .Where(p => p.Kind == "dungeon_entrance" && p.Pieces.TryGetValue("dungeon", out var to) && Is2(to, dungeonId)).ToList();

    /// <summary>A: list, create (B "name|text|level|recommended|instanced"), save (H id, B the whole form), goto, enter, door, unlink, delete (H id).</summary>
    private void Dungeon(Session s, GmRequest r)
    {
        string action = r.A ?? "";
        if (action == "list") { Send(s, PacketType.DungeonCatalog, Catalog()); return; }
        // The list only reads and is answered for every staff rank; the edits keep builder rank.
        if (s.Player.Role < AccountRanks.Builder) { Reply(s, "Your rank does not allow that.", false); return; }
        if (action == "create") { CreateDungeon(s, r); return; }
        if (!Content.Dungeons.TryGetValue(r.H ?? "", out var d)) { Reply(s, $"No dungeon \"{r.H}\".", false); return; }
        switch (action)
        {
            case "save": SaveDungeon(s, d, r.B); break;
            case "goto":
                var door = Doors(d.Id).FirstOrDefault();
                if (door == null) { Reply(s, $"{d.Name} has no door yet.", false); return; }
                if (s.Player.ZoneId != Content.Zone.Id) Transfer(s, Content.Zone.Id, door.X, door.Z + 3f);
                MoveTo(s, door.X, door.Z + 3f, $"At the door of {d.Name}.");
                break;
            case "enter":
                Transfer(s, d.Id, d.SpawnX, d.SpawnZ);
                Reply(s, $"Inside {d.Name}.");
                break;
            case "door":
                if (s.Player.ZoneId != Content.Zone.Id) { Reply(s, "Doors go in the overworld: leave the dungeon first.", false); return; }
                var doors = Doors(d.Id);
                var prop = doors.FirstOrDefault() ?? new PropDef
                {
                    Id = FreeId(d.Id + "_door", id => Content.Zone.Props.Any(p => Is2(p.Id, id))), Kind = "dungeon_entrance",
                    Pieces = { ["dungeon"] = d.Id },
                };
                Remember(Content.Zone);
                foreach (var extra in doors.Skip(1)) Content.Zone.Props.Remove(extra);
                (prop.X, prop.Z, prop.Yaw) = (s.X, s.Z, s.Yaw);
                if (!Content.Zone.Props.Contains(prop)) Content.Zone.Props.Add(prop);
                (d.EntranceX, d.EntranceZ) = (s.X, s.Z);
                if (d.ReturnX == 0f && d.ReturnZ == 0f) (d.ReturnX, d.ReturnZ) = (s.X, s.Z + 3f);
                Changed(s, Content.Zone, $"Door to {d.Name} placed at ({s.X:0}, {s.Z:0}).");
                break;
            case "unlink":
                var linked = Doors(d.Id);
                if (linked.Count == 0) { Reply(s, $"{d.Name} has no door.", false); return; }
                Remember(Content.Zone);
                foreach (var p in linked) Content.Zone.Props.Remove(p);
                Changed(s, Content.Zone, $"Unlinked {linked.Count} door(s) of {d.Name}.");
                break;
            case "delete":
                Remember(Content.Zone);
                foreach (var p in Doors(d.Id)) Content.Zone.Props.Remove(p);
                foreach (var inside in InZone(d.Id).ToList()) Transfer(inside, Content.Zone.Id, Content.Zone.SpawnX, Content.Zone.SpawnZ);
                foreach (var a in Actors.Values.Where(a => Is2(a.ZoneId, d.Id)).ToList()) Actors.Remove(a.Id);
                Content.Dungeons.Remove(d.Id);
                Changed(s, Content.Zone, $"Deleted {d.Name}.");
                Send(s, PacketType.DungeonCatalog, Catalog());
                break;
            default: Reply(s, $"Unknown dungeon action \"{action}\".", false); break;
        }
    }

    private void CreateDungeon(Session s, GmRequest r)
    {
        var f = Fields(r.B, 5);
        string name = f[0].Trim();
        if (name.Length == 0) { Reply(s, "Name the dungeon first.", false); return; }
        int req = I(f[2], -1), rec = I(f[3], -1);
        if (req < 1 || rec < 1) { Reply(s, "Levels are whole numbers from 1.", false); return; }
        string id = FreeId(Slug(name), x => Content.Dungeons.ContainsKey(x) || Is2(x, Content.Zone.Id) || Is2(x, TestRealmId));
        // A new dungeon is a small bare indoor map with a way back out beside where players appear.
        var map = new ZoneDef { Id = id, Name = name, Size = 96, Seed = Content.Zone.Seed, Indoor = true, Bare = true, SpawnX = 48, SpawnZ = 48 };
        map.Props.Add(new PropDef { Id = id + "_return", Kind = "dungeon_return", X = 48, Z = 42, Pieces = { ["dungeon"] = id } });
        Content.Dungeons[id] = new DungeonDef
        {
            Id = id, Name = name, Description = f[1].Trim(), RequiredLevel = req, RecommendedLevel = rec, InstanceEnabled = f[4] == "1",
            SpawnX = 48, SpawnZ = 48, RespawnX = 48, RespawnZ = 48, LightLevel = 0.42f, LightColor = "8a7a63", Fog = 0.012f, Map = map,
        };
        Send(s, PacketType.DungeonCatalog, Catalog());
        Reply(s, $"Created {name} ({id}).");
    }

    /// <summary>B: name|text|level|recommended|instanced|entrance x|z|return x|z|spawn x|z|respawn x|z|light|tint|haze.</summary>
    private void SaveDungeon(Session s, DungeonDef d, string form)
    {
        var f = Fields(form, 16);
        string[] labels = { "", "", "Required level", "Recommended", "", "Entrance X", "Entrance Z", "Return X", "Return Z", "Spawn X", "Spawn Z", "Respawn X", "Respawn Z", "Brightness", "", "Haze" };
        if (f[0].Trim().Length == 0) { Reply(s, "Name the dungeon first.", false); return; }
        var v = new float[16];
        foreach (int i in new[] { 2, 3, 5, 6, 7, 8, 9, 10, 11, 12, 13, 15 })
        {
            // A blank spot is unset (0).
            if (f[i].Trim().Length == 0 && i >= 5) continue;
            if (!float.TryParse(f[i], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v[i]))
            { Reply(s, $"{labels[i]} is not a number.", false); return; }
        }
        if (v[2] < 1 || v[3] < 1) { Reply(s, "Levels are whole numbers from 1.", false); return; }
        if (v[13] < 0 || v[13] > 1) { Reply(s, "Brightness runs from 0 to 1.", false); return; }
        string tint = f[14].Trim().TrimStart('#');
        if (tint.Length > 0 && (tint.Length != 6 || !int.TryParse(tint, System.Globalization.NumberStyles.HexNumber, null, out _)))
        { Reply(s, "Light tint is six hex digits (rrggbb).", false); return; }
        d.Name = f[0].Trim(); d.Description = f[1].Trim(); d.RequiredLevel = (int)v[2]; d.RecommendedLevel = (int)v[3]; d.InstanceEnabled = f[4] == "1";
        (d.EntranceX, d.EntranceZ, d.ReturnX, d.ReturnZ) = (v[5], v[6], v[7], v[8]);
        (d.SpawnX, d.SpawnZ, d.RespawnX, d.RespawnZ) = (v[9], v[10], v[11], v[12]);
        (d.LightLevel, d.LightColor, d.Fog) = (v[13], tint, Math.Max(0f, v[15]));
        d.Map.Name = d.Name;
        foreach (var inside in InZone(d.Id).ToList()) Send(inside, PacketType.Day, Day(d.Id));
        Send(s, PacketType.DungeonCatalog, Catalog());
        Reply(s, $"Saved {d.Name}.");
    }

    private void Realm(Session s, GmRequest r)
    {
        if (r.A == "test") { Transfer(s, TestRealmId, MapOf(TestRealmId).SpawnX, MapOf(TestRealmId).SpawnZ); Reply(s, "In the test realm."); }
        else if (r.A == "world") { Transfer(s, Content.Zone.Id, Content.Zone.SpawnX, Content.Zone.SpawnZ); Reply(s, $"Back in {Content.Zone.Name}."); }
        else Reply(s, $"No realm \"{r.A}\".", false);
    }

    // ----- sockets

    private void SaveSockets(Session s, GmRequest r)
    {
        string model = (r.ModelPath ?? "").Trim().Replace('\\', '/');
        if (model.Length == 0) { Reply(s, "Pick a model first.", false); return; }
        var set = (r.SocketSet ?? new SocketSet()).Normalized();
        if (set.Sockets.Count == 0) { Reply(s, "The model has no sockets to save.", false); return; }
        set.Model = model;
        _socketSets[model] = set;
        var catalog = new SocketCatalog { Sets = _socketSets.Values.ToList() };
        foreach (var o in InWorld.ToList()) Send(o, PacketType.SocketCatalog, catalog);
        Reply(s, $"Saved {set.Sockets.Count} socket(s) for {model} to the world.");
    }

    private void RemoveSockets(Session s, GmRequest r)
    {
        string model = (r.ModelPath ?? "").Trim().Replace('\\', '/');
        if (!_socketSets.Remove(model)) { Reply(s, $"The world has no sockets saved for {model}.", false); return; }
        var catalog = new SocketCatalog { Sets = _socketSets.Values.ToList(), Removed = { model } };
        foreach (var o in InWorld.ToList()) Send(o, PacketType.SocketCatalog, catalog);
        Reply(s, $"Cleared the world sockets of {model}.");
    }

    // ----- the clock

    /// <summary>A "apply" sets the day, night and fade lengths from B "day|night|fade" (minutes); morning, afternoon, evening and night set the time.</summary>
    private void Clock(Session s, GmRequest r)
    {
        float now = (float)_clock.Elapsed.TotalSeconds;
        float cycle = (DayMinutes + NightMinutes) * 60f;
        float at = ((ClockOffset + now) % cycle + cycle) % cycle;
        if (r.A == "apply")
        {
            var f = Fields(r.B, 3);
            float day = F(f[0], -1f), night = F(f[1], -1f), fade = F(f[2], FadeMinutes);
            if (day < 1f || night < 1f || fade < 0f || fade * 2f > Math.Min(day, night))
            { Reply(s, "Day and night are 1 minute or more; fade at most half of the shorter.", false); return; }
            float part = at / cycle;
            (DayMinutes, NightMinutes, FadeMinutes) = (day, night, fade);
            at = part * (day + night) * 60f;
        }
        else
        {
            // The town clock runs 06:00 to 20:00 by day and 20:00 to 06:00 by night.
            float dayLen = DayMinutes * 60f, nightLen = NightMinutes * 60f;
            float? target = r.A switch
            {
                "morning" => dayLen * (8f - 6f) / 14f,
                "afternoon" => dayLen * (14f - 6f) / 14f,
                "evening" => dayLen * (19f - 6f) / 14f,
                "night" => dayLen + nightLen * (23f - 20f) / 10f,
                _ => null,
            };
            if (target == null) { Reply(s, $"No time \"{r.A}\".", false); return; }
            at = target.Value;
        }
        ClockOffset = at - now;
        foreach (var o in InWorld.ToList()) Send(o, PacketType.Day, Day(o.Player.ZoneId));
        var (h, m) = WorldGen.ClockTime(at, DayMinutes, NightMinutes, FadeMinutes);
        Reply(s, $"Clock set to {h:00}:{m:00} (day {DayMinutes:0.#} min, night {NightMinutes:0.#} min, fade {FadeMinutes:0.#} min).");
    }
}
