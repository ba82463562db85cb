// Stand-in for the game server: talking to NPCs, quests, professions, gathering, waygates and dungeons.
// Each answer is built from the content rows the request names and what the player was told before.
using Quaririx.Shared;

namespace Quaririx.ServerStub;

internal sealed partial class StubServer
{
    /// <summary>The NPC each player last spoke with (entity ids), for refreshing its dialog.</summary>
    private readonly Dictionary<int, int> _lastDialog = new();
    /// <summary>Recipes each character has learned.</summary>
    private readonly Dictionary<int, HashSet<string>> _recipes = new();
    /// <summary>Nodes each character has taken ("gather:id", "prof:id"), until when.</summary>
    private readonly Dictionary<int, Dictionary<string, double>> _taken = new();

    private void RegisterNpc()
    {
        On<IdRequest>(PacketType.Interact, OnInteract);
        On<QuestRequest>(PacketType.QuestAccept, (s, r) => AcceptQuest(s, r.QuestId));
        On<QuestRequest>(PacketType.QuestTurnIn, OnTurnIn);
        On<QuestRequest>(PacketType.QuestRequest, OnQuest);
        On<QuestRequest>(PacketType.QuestShare, OnQuest);
        On<ProfessionRequest>(PacketType.ProfessionRequest, OnProfession);
        On<PortalRequest>(PacketType.PortalRequest, OnPortal);
        On<DungeonRequest>(PacketType.DungeonRequest, OnDungeon);
    }

    private void OnInteract(Session s, IdRequest r)
    {
        var p = s.Player;
        if (p == null) return;
        if (p.Ghost)
        {
            if (Actors.Values.Any(a => a.ZoneId == p.ZoneId && a.Npc is { SpiritHealer: true } && Near(s, a.X, a.Z, 8f))) Revive(s, s.X, s.Z);
            else Notice(s, "Find the spirit healer, or return to your body.");
            return;
        }
        if (InteractTargets.TrySplit(r.Target, out var kind, out var id)) { InteractWorld(s, kind, id); return; }
        var a = r.Id != 0 ? ActorAt(s, r.Id) : Actors.Values.Where(x => x.ZoneId == p.ZoneId && x.Kind != ActorKind.Mob && Near(s, x.X, x.Z, 4f))
            .OrderBy(x => (x.X - s.X) * (x.X - s.X) + (x.Z - s.Z) * (x.Z - s.Z)).FirstOrDefault();
        if (a == null) return;
        if (a.Kind == ActorKind.NpcBody) OpenLoot(s, a);
        else if (a.Npc != null) SendDialog(s, a);
    }

    private static bool Near(Session s, float x, float z, float reach) => (s.X - x) * (s.X - x) + (s.Z - z) * (s.Z - z) <= reach * reach;

    /// <summary>What an NPC asks for an item: a designed NPC's wares keep the price typed for each item ("id:price;..."), else its content cost.</summary>
    private int WarePrice(NpcDef n, ItemDef item)
    {
        var typed = (_npcWares.TryGetValue(n.Id, out var w) ? w : "").Split(';').Select(x => x.Split(':'))
            .FirstOrDefault(x => x.Length > 1 && x[0].Trim().Equals(item.Id, StringComparison.OrdinalIgnoreCase));
        return typed != null ? I(typed[1], item.Cost) : item.Cost;
    }

    /// <summary>An NPC's dialog from its row: its greeting and quest line, wares, skills, quests and roles.</summary>
    internal void SendDialog(Session s, Actor a)
    {
        var n = a.Npc;
        var p = s.Player;
        _lastDialog[p.EntityId] = a.Id;
        var mine = n.QuestsGive.Concat(n.QuestsTurnIn).Select(q => p.Quests.FirstOrDefault(x => x.QuestId.Equals(q, StringComparison.OrdinalIgnoreCase))).ToList();
        string line = mine.Count == 0 ? "" : mine.All(q => q == null) ? n.ChatPre : mine.Any(q => q is { Ready: true, TurnedIn: false }) ? n.ChatDone
            : mine.Any(q => q is { TurnedIn: false }) ? n.ChatActive : mine.All(q => q is { TurnedIn: true }) ? n.ChatAfter : n.ChatPre;
        string prof = n.ProfessionTrainer;
        var d = new DialogDto
        {
            NpcId = a.Id, Name = n.Name, Greeting = line.Length > 0 ? $"{n.Greeting} {line}".Trim() : n.Greeting,
            Banker = n.Banker, GuildBanker = n.GuildBanker, GuildRegistrar = n.GuildRegistrar, Auctioneer = n.Auctioneer, PetMaster = n.PetMaster,
            ProfessionTrainer = prof == "cooking" ? "" : prof, CookingTrainer = prof == "cooking",
            ProfessionKnown = p.Professions.Any(x => x.Id.Equals(prof, StringComparison.OrdinalIgnoreCase)),
        };
        foreach (var id in n.Shop.Where(Content.Items.ContainsKey))
        {
            var item = Content.Items[id];
            d.Shop.Add(new ShopLineDto { ItemId = item.Id, Name = item.Name, Rarity = item.Rarity, Price = WarePrice(n, item), LevelReq = item.LevelReq });
        }
        if (n.Trainer)
            foreach (var sk in Content.Skills.Values.Where(k => k.ClassId.Equals(p.ClassId, StringComparison.OrdinalIgnoreCase)).OrderBy(k => k.LevelReq))
            {
                bool known = p.Skills.Contains(sk.Id, StringComparer.OrdinalIgnoreCase);
                d.Skills.Add(new TrainerSkillDto { Id = sk.Id, Name = sk.Name, LevelReq = sk.LevelReq, Cost = sk.Cost, Known = known, CanTrain = !known && p.Level >= sk.LevelReq && p.Copper >= sk.Cost });
            }
        foreach (var q in n.QuestsGive.Where(Content.Quests.ContainsKey).Select(q => Content.Quests[q]))
            if (!p.Quests.Any(x => x.QuestId.Equals(q.Id, StringComparison.OrdinalIgnoreCase)))
                d.Available.Add(Offer(q));
        foreach (var q in n.QuestsTurnIn.Where(Content.Quests.ContainsKey).Select(q => Content.Quests[q]))
            if (p.Quests.Any(x => x.QuestId.Equals(q.Id, StringComparison.OrdinalIgnoreCase) && x.Ready && !x.TurnedIn))
                d.Ready.Add(Offer(q));
        if (prof.Length > 0) d.Recipes = Content.Recipes.Values.Where(x => x.Profession.Equals(prof, StringComparison.OrdinalIgnoreCase)).Select(x => RecipeLine(p, x)).ToList();
        if (d.CookingTrainer)
        {
            d.CookingRankIndex = Math.Min(CookingRanks.All.Length - 1, p.CookingSkill);
            d.CookingAtMaxRank = d.CookingRankIndex >= CookingRanks.All.Length - 1;
            if (!d.CookingAtMaxRank) (d.CookingNextRank, d.CookingNextCost) = (CookingRanks.All[d.CookingRankIndex + 1].Name, CookingRanks.All[d.CookingRankIndex + 1].Cost);
        }
        Send(s, PacketType.Dialog, d);
        if (n.GuildBanker) SendGuildBank(s);
    }

    private static QuestOfferDto Offer(QuestDef q) => new() { Id = q.Id, Name = q.Name, Description = q.Description, Rewards = q.RewardChoices().ToList() };

    private void RefreshDialog(Session s)
    {
        if (_lastDialog.TryGetValue(s.Player.EntityId, out var id) && Actors.TryGetValue(id, out var a) && a.Npc != null && Near(s, a.X, a.Z, 6f)) SendDialog(s, a);
    }

    private void AcceptQuest(Session s, string questId)
    {
        var p = s.Player;
        if (p == null || !Content.Quests.TryGetValue(questId, out var q)) return;
        if (p.Quests.Any(x => x.QuestId.Equals(q.Id, StringComparison.OrdinalIgnoreCase))) { Notice(s, "You already have that quest."); return; }
        p.Quests.Add(new QuestProgressDto { QuestId = q.Id, Progress = q.AllObjectives().Select(_ => 0).ToList() });
        Tell(s, $"Quest accepted: {q.Name}");
        foreach (var goal in q.AllObjectives().Where(g => g.Type == "collect")) Credit(s, "collect", goal.TargetId, Count(p, goal.TargetId));
        SendState(s);
        RefreshDialog(s);
    }

    /// <summary>A ready quest handed in: its coin, experience and the chosen reward item.</summary>
    private void OnTurnIn(Session s, QuestRequest r)
    {
        var p = s.Player;
        var qp = p?.Quests.FirstOrDefault(x => x.QuestId.Equals(r.QuestId, StringComparison.OrdinalIgnoreCase));
        if (qp == null || !Content.Quests.TryGetValue(qp.QuestId, out var q)) return;
        if (!qp.Ready || qp.TurnedIn) { Notice(s, "That quest is not finished."); return; }
        var rewards = q.RewardChoices();
        string item = rewards.Count == 0 ? "" : rewards[Math.Max(0, Math.Min(rewards.Count - 1, r.Choice))];
        if (item.Length > 0 && !Give(p, item, 1)) { Notice(s, "Your bags are full."); return; }
        qp.TurnedIn = true;
        p.Copper += q.Copper;
        GainXp(p, q.Xp);
        Tell(s, $"Quest complete: {q.Name}");
        Send(s, PacketType.Combat, new CombatDto { Kind = (byte)CombatKind.CoinGain, Amount = q.Copper, Text = $"You receive {Money.Text(q.Copper)}.", ShowInLog = true, X = s.X, Z = s.Z });
        SendState(s);
        RefreshDialog(s);
    }

    /// <summary>Op "" abandons, share offers it to the party, accept and decline answer a share.</summary>
    private void OnQuest(Session s, QuestRequest r)
    {
        var p = s.Player;
        if (p == null) return;
        switch (r.Op)
        {
            case "":
                p.Quests.RemoveAll(x => x.QuestId.Equals(r.QuestId, StringComparison.OrdinalIgnoreCase) && !x.TurnedIn);
                SendState(s);
                break;
            case "share":
                if (!Content.Quests.TryGetValue(r.QuestId, out var q)) return;
                var others = PartyOf(s).Where(o => o != s).ToList();
                if (others.Count == 0) { Notice(s, "You are not in a party."); return; }
                foreach (var o in others) Send(o, PacketType.QuestShare, new QuestShareDto { Active = true, FromName = p.Name, QuestId = q.Id, QuestName = q.Name });
                Tell(s, $"You shared {q.Name}.");
                break;
            case "accept":
                AcceptQuest(s, r.QuestId);
                break;
        }
    }

    private RecipeLineDto RecipeLine(PlayerStateDto p, RecipeDef r)
    {
        bool known = p.Professions.Any(x => x.Id.Equals(r.Profession, StringComparison.OrdinalIgnoreCase));
        bool learned = Learned(p).Contains(r.Id);
        var prof = Professions.Find(r.Profession);
        var line = new RecipeLineDto
        {
            Id = r.Id, Name = r.Name, Profession = r.Profession, SkillReq = r.SkillReq, Color = "yellow", Cost = r.Cost,
            Learned = learned, CanLearn = known && !learned && p.Copper >= r.Cost, ResultItemId = r.ResultItemId, ResultCount = r.ResultCount,
            Tool = prof != null && prof.ToolItemId.Length > 0 && Content.Items.TryGetValue(prof.ToolItemId, out var tool) ? tool.Name : "",
            Workstation = prof?.Workstation ?? "",
            Materials = r.Materials.Select(m => new RecipeMaterialDto { Name = Content.Items.TryGetValue(m.ItemId, out var it) ? it.Name : m.ItemId, Have = Count(p, m.ItemId), Count = m.Count }).ToList(),
        };
        line.CanCraft = learned && line.Materials.All(m => m.Have >= m.Count);
        return line;
    }

    private HashSet<string> Learned(PlayerStateDto p)
    {
        if (!_recipes.TryGetValue(p.EntityId, out var set)) _recipes[p.EntityId] = set = new(StringComparer.OrdinalIgnoreCase);
        return set;
    }

    private ProfessionWindowDto ProfessionWindow(PlayerStateDto p, bool open) => new()
    {
        Open = open, MaxProfessions = 2,
        Professions = p.Professions.Select(x =>
        {
            var prof = Professions.Find(x.Id);
            return new ProfessionLineDto { Id = x.Id, Name = Professions.Name(x.Id), Skill = x.Skill, Max = 300, Tool = prof != null && prof.ToolItemId.Length > 0 ? ItemName(prof.ToolItemId) : "", Workstation = prof?.Workstation ?? "" };
        }).ToList(),
        Recipes = Content.Recipes.Values.Where(r => Learned(p).Contains(r.Id)).Select(r => RecipeLine(p, r)).ToList(),
    };

    /// <summary>Op: window, learn, unlearn, learnrank, learnrecipe or craft.</summary>
    private void OnProfession(Session s, ProfessionRequest r)
    {
        var p = s.Player;
        if (p == null) return;
        switch (r.Op)
        {
            case "window":
                Send(s, PacketType.ProfessionWindow, ProfessionWindow(p, true));
                return;
            case "learn":
                if (Professions.Find(r.ProfessionId) == null) return;
                if (p.Professions.Any(x => x.Id.Equals(r.ProfessionId, StringComparison.OrdinalIgnoreCase))) { Notice(s, "You already know that profession."); return; }
                p.Professions.Add(new ProfessionSkillDto { Id = Professions.Find(r.ProfessionId).Id, Skill = 1 });
                Tell(s, $"You have learned {Professions.Name(r.ProfessionId)}.");
                break;
            case "unlearn":
                p.Professions.RemoveAll(x => x.Id.Equals(r.ProfessionId, StringComparison.OrdinalIgnoreCase));
                Learned(p).RemoveWhere(id => Content.Recipes.TryGetValue(id, out var rc) && rc.Profession.Equals(r.ProfessionId, StringComparison.OrdinalIgnoreCase));
                Tell(s, $"You have forgotten {Professions.Name(r.ProfessionId)}.");
                break;
            case "learnrank":
                int next = p.CookingSkill + 1;
                if (next >= CookingRanks.All.Length || p.Copper < CookingRanks.All[next].Cost) { Notice(s, "You cannot train that."); return; }
                p.Copper -= CookingRanks.All[next].Cost;
                p.CookingSkill = next;
                break;
            case "learnrecipe":
                if (!Content.Recipes.TryGetValue(r.RecipeId, out var learn)) return;
                if (!RecipeLine(p, learn).CanLearn) { Notice(s, "You cannot learn that pattern."); return; }
                p.Copper -= learn.Cost;
                Learned(p).Add(learn.Id);
                Tell(s, $"You have learned {learn.Name}.");
                break;
            case "craft":
                if (!Content.Recipes.TryGetValue(r.RecipeId, out var craft)) return;
                if (!RecipeLine(p, craft).CanCraft) { Notice(s, "You are missing materials."); return; }
                foreach (var m in craft.Materials) Take(p, m.ItemId, m.Count);
                Give(p, craft.ResultItemId, craft.ResultCount);
                var skill = p.Professions.FirstOrDefault(x => x.Id.Equals(craft.Profession, StringComparison.OrdinalIgnoreCase));
                if (skill != null) skill.Skill++;
                Send(s, PacketType.Combat, new CombatDto { Kind = (byte)CombatKind.LootGain, Amount = craft.ResultCount, Text = $"You create {ItemName(craft.ResultItemId)}.", ShowInLog = true, X = s.X, Z = s.Z });
                break;
            default:
                return;
        }
        SendState(s);
        Send(s, PacketType.ProfessionWindow, ProfessionWindow(p, false));
        if (r.Op != "craft") RefreshDialog(s);
    }

    internal string ItemName(string id) => Content.Items.TryGetValue(id, out var it) ? it.Name : id;

    /// <summary>A world target: a gate, a door, a node to gather, a profession node or a workstation.</summary>
    private void InteractWorld(Session s, string kind, string id)
    {
        var p = s.Player;
        var map = MapOf(p.ZoneId);
        switch (kind)
        {
            case "prop:":
                var prop = map.Props.FirstOrDefault(x => x.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
                if (prop == null) return;
                if (prop.Kind == "portal") Send(s, PacketType.Portal, Gate(map, prop));
                else if (prop.Kind == "dungeon_entrance" && prop.Pieces.TryGetValue("dungeon", out var dId) && Content.Dungeons.TryGetValue(dId, out var dg))
                    Send(s, PacketType.DungeonInfo, new DungeonInfoDto { Id = dg.Id, Name = dg.Name, Description = dg.Description, RequiredLevel = dg.RequiredLevel, RecommendedLevel = dg.RecommendedLevel });
                else if (prop.Kind == "dungeon_return" && Content.Dungeons.TryGetValue(p.ZoneId, out var here))
                    Send(s, PacketType.DungeonInfo, new DungeonInfoDto { Id = here.Id, Name = here.Name, Description = here.Description, IsReturn = true });
                return;
            case "gather:":
                var g = map.Gathers.FirstOrDefault(x => x.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
                if (g == null || Taken(p, kind + g.Id)) return;
                if (!Give(p, g.ItemId, 1)) { Notice(s, "Your bags are full."); return; }
                Took(p, kind + g.Id, g.Respawn);
                Gained(s, g.ItemId, 1);
                return;
            case "prof:":
                var node = map.ProfessionNodes.FirstOrDefault(x => x.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
                if (node == null || Taken(p, kind + node.Id)) return;
                var skill = p.Professions.FirstOrDefault(x => x.Id.Equals(node.Profession, StringComparison.OrdinalIgnoreCase));
                if (skill == null) { Notice(s, $"You need {Professions.Name(node.Profession)} to work this."); return; }
                string tool = Professions.Find(node.Profession)?.ToolItemId ?? "";
                if (tool.Length > 0 && Count(p, tool) == 0) { Notice(s, $"You need a {ItemName(tool)}."); return; }
                if (!Give(p, node.ItemId, Math.Max(1, node.YieldMax))) { Notice(s, "Your bags are full."); return; }
                skill.Skill++;
                Took(p, kind + node.Id, node.Respawn);
                Gained(s, node.ItemId, Math.Max(1, node.YieldMax));
                return;
            case "station:":
                Send(s, PacketType.ProfessionWindow, ProfessionWindow(p, true));
                return;
        }
    }

    /// <summary>Tells the player what it picked up, counts it for collect objectives and sends the bags.</summary>
    internal void Gained(Session s, string itemId, int count)
    {
        Send(s, PacketType.Combat, new CombatDto { Kind = (byte)CombatKind.LootGain, Amount = count, Text = $"You receive {ItemName(itemId)}{(count > 1 ? " x" + count : "")}.", ShowInLog = true, X = s.X, Z = s.Z });
        Credit(s, "collect", itemId, count);
        Credit(s, "loot", itemId, count);
    }

    private bool Taken(PlayerStateDto p, string key) => _taken.TryGetValue(p.EntityId, out var t) && t.TryGetValue(key, out var until) && until > Now;

    private void Took(PlayerStateDto p, string key, float seconds)
    {
        if (!_taken.TryGetValue(p.EntityId, out var t)) _taken[p.EntityId] = t = new();
        t[key] = Now + Math.Max(1f, seconds);
    }

    private static string GateName(PropDef prop) => prop.SignFront.Length > 0 ? prop.SignFront
        : string.Join(" ", prop.Id.Replace("gate_", "").Split('_').Select(w => w.Length > 0 ? char.ToUpperInvariant(w[0]) + w.Substring(1) : w));

    private static PortalDto Gate(ZoneDef map, PropDef prop) => new()
    {
        GateId = prop.Id, Name = GateName(prop), X = prop.X, Z = prop.Z,
        Destinations = map.Props.Where(x => x.Kind == "portal" && x != prop).Select(x => new PortalDestinationDto { Id = x.Id, Name = GateName(x) }).ToList(),
    };

    private void OnPortal(Session s, PortalRequest r)
    {
        if (s.Player == null || r.Op != 2) return;
        var map = MapOf(s.Player.ZoneId);
        var dest = map.Props.FirstOrDefault(x => x.Kind == "portal" && x.Id.Equals(r.DestId, StringComparison.OrdinalIgnoreCase));
        if (dest == null) { Notice(s, "That waygate is gone."); return; }
        s.X = dest.X + 3f; s.Z = dest.Z; s.Air = s.AirVel = 0f;
        var moved = Gate(map, dest);
        (moved.Traveled, moved.X, moved.Z) = (true, s.X, s.Z);
        Send(s, PacketType.Portal, moved);
    }

    /// <summary>Op 1 enters the dungeon, 2 leaves it, 3 cancels.</summary>
    private void OnDungeon(Session s, DungeonRequest r)
    {
        if (s.Player == null || !Content.Dungeons.TryGetValue(r.DungeonId, out var d)) return;
        if (r.Op == 1) Transfer(s, d.Id, d.SpawnX, d.SpawnZ);
        else if (r.Op == 2) Transfer(s, Content.Zone.Id, d.ReturnX, d.ReturnZ);
    }

    /// <summary>Carries a player to another zone (or the same one afresh) through the loading screen.</summary>
    internal void Transfer(Session s, string zoneId, float x, float z)
    {
        var map = MapOf(zoneId);
        Send(s, PacketType.ZoneTransfer, new ZoneTransferDto { ZoneId = zoneId, Name = map.Name, IsDungeon = Content.IsDungeon(zoneId), X = x, Z = z, Yaw = s.Yaw });
        EnterWorld(s, s.Player, zoneId, x, z);
    }
}
