// Stand-in for the game server: chat, party, guild and its bank, trade, mail, auctions, tickets and
// pets, each kept in memory for the run as the players told it.
using Quaririx.Shared;

namespace Quaririx.ServerStub;

internal sealed class Party
{
    public int Leader;
    public string LootMode = "group";
    public List<int> Members = new();
}

internal sealed class Guild
{
    public string Name = "";
    public long Created;
    public string Motd = "", Description = "";
    /// <summary>Character id to rank (1 master .. 4 initiate).</summary>
    public Dictionary<int, int> Members = new();
    public int[] Perms = { 0, 127, 127 & ~(int)GuildPermission.EditDescription, 0, 0 };
    public long Copper;
    public int Bags = 1;
    public List<BagSlotDto> Bank = Enumerable.Range(0, 20).Select(_ => new BagSlotDto()).ToList();
}

internal sealed class Trade
{
    public int A, B;
    public Dictionary<int, (List<BagSlotDto> items, int copper, bool confirm)> Sides = new();
}

internal sealed class Mail
{
    public int Id;
    public string From = "", To = "", Subject = "", Text = "";
    public int Copper;
    public List<BagSlotDto> Items = new();
    public bool Read, Claimed, GoneFrom, GoneTo;
}

internal sealed class Listing
{
    public int Id, Count, StartBid, Bid, Buyout, SellerId, BidderId;
    public string ItemId = "", Seller = "", Bidder = "";
    public long Expires;
}

internal sealed class Ticket
{
    public int Id, Owner;
    public string Name = "";
    public List<TicketLineDto> Lines = new();
}

internal sealed partial class StubServer
{
    private static readonly string[] RankLabels = { "", "Guild Master", "Officer", "Member", "Initiate" };
    private readonly Dictionary<int, Party> _parties = new();
    private readonly Dictionary<int, int> _partyInvites = new(), _guildInvites = new(), _tradeInvites = new();
    private readonly List<Guild> _guilds = new();
    private readonly Dictionary<int, Trade> _trades = new();
    private readonly List<Mail> _mail = new();
    private readonly List<Listing> _auctions = new();
    private readonly List<Ticket> _tickets = new();
    private readonly Dictionary<int, HashSet<string>> _pets = new();
    private int _nextMail = 1, _nextListing = 1, _nextTicket = 1;
    /// <summary>Until when a pet sent to attack stays at its target instead of following.</summary>
    private readonly Dictionary<int, double> _petHold = new();

    private void RegisterSocial()
    {
        On<ChatMessage>(PacketType.ChatMessage, OnChat);
        On<PartyRequest>(PacketType.Party, OnParty);
        On<GuildRequest>(PacketType.GuildRequest, OnGuild);
        On<GuildBankDepositRequest>(PacketType.GuildBankDeposit, (s, r) => GuildBankMove(s, At(s.Player, Inv(r.BagIndex)), r.BankIndex, true));
        On<GuildBankWithdrawRequest>(PacketType.GuildBankWithdraw, (s, r) => GuildBankMove(s, At(s.Player, Inv(r.BagIndex)), r.BankIndex, false));
        On<GuildBankMoveRequest>(PacketType.GuildBankMove, (s, r) =>
        {
            if (GuildOfPlayer(s) is not { } g || r.FromBankIndex < 0 || r.FromBankIndex >= g.Bank.Count || r.ToBankIndex < 0 || r.ToBankIndex >= g.Bank.Count) return;
            Swap(g.Bank[r.FromBankIndex], g.Bank[r.ToBankIndex]);
            SendGuildBank(s);
        });
        On<GuildBankUnlockRequest>(PacketType.GuildBankUnlockRequest, (s, _) =>
        {
            if (GuildOfPlayer(s) is not { } g || g.Bags >= Rules.BankBagCosts.Length) return;
            if (g.Copper < Rules.BankBagCosts[g.Bags]) { Notice(s, "The vault cannot afford that."); return; }
            g.Copper -= Rules.BankBagCosts[g.Bags++];
            g.Bank.AddRange(Enumerable.Range(0, 10).Select(_ => new BagSlotDto()));
            SendGuildBank(s);
        });
        On<GuildBankGoldRequest>(PacketType.GuildBankGoldRequest, (s, r) =>
        {
            if (GuildOfPlayer(s) is not { } g || r.Copper <= 0) return;
            if (r.Deposit ? s.Player.Copper < r.Copper : g.Copper < r.Copper) { Notice(s, r.Deposit ? "You do not have that much." : "The vault does not hold that much."); return; }
            s.Player.Copper += r.Deposit ? -r.Copper : r.Copper;
            g.Copper += r.Deposit ? r.Copper : -r.Copper;
            SendState(s);
            SendGuildBank(s);
        });
        On<TradeRequest>(PacketType.TradeRequest, OnTrade);
        On<MailRequest>(PacketType.Mail, OnMail);
        On<AuctionRequest>(PacketType.AuctionHouse, OnAuction);
        On<TicketRequest>(PacketType.Ticket, OnTicket);
        On<PetSummonRequest>(PacketType.PetSummonRequest, OnPetSummon);
        On<PetCommandRequest>(PacketType.PetCommand, OnPetCommand);
    }

    internal Session Online(string name) =>
        InWorld.FirstOrDefault(o => o.Player.Name.Equals(name.Trim(), StringComparison.OrdinalIgnoreCase));

    private Session OnlineId(int id) => InWorld.FirstOrDefault(o => o.Player.EntityId == id);

    /// <summary>A line from the system to one player.</summary>
    internal void Tell(Session s, string text, byte channel = ChatChannels.System) =>
        Send(s, PacketType.ChatMessage, new ChatMessage { Channel = channel, Text = text });

    /// <summary>What was typed goes back to the sender on its channel and to those who share it.</summary>
    private void OnChat(Session s, ChatMessage m)
    {
        var p = s.Player;
        if (p == null) return;
        string text = m.Text.Trim();
        if (text.Length == 0) return;
        if (Muted(s)) { Tell(s, "You are muted."); return; }
        if (text.StartsWith("/w ", StringComparison.OrdinalIgnoreCase))
        {
            var rest = text.Substring(3).Trim();
            int cut = rest.IndexOf(' ');
            string name = cut > 0 ? rest.Substring(0, cut) : rest, said = cut > 0 ? rest.Substring(cut + 1).Trim() : "";
            var to = Online(name);
            if (to == null) { Tell(s, $"No one named {name} is online."); return; }
            Tell(to, $"[{p.Name} whispers]: {said}", ChatChannels.Whisper);
            if (to != s) Tell(s, $"[To {to.Player.Name}]: {said}", ChatChannels.Whisper);
            return;
        }
        if (text.StartsWith("/invite ", StringComparison.OrdinalIgnoreCase))
        {
            OnParty(s, new PartyRequest { Op = "invite", Name = text.Substring(8).Trim() });
            return;
        }
        var (channel, label, body) = text.Length > 2 && text[0] == '/' && text[2] == ' ' ? char.ToLowerInvariant(text[1]) switch
        {
            'y' => (ChatChannels.Global, "[Global] ", text.Substring(3)),
            'g' => (ChatChannels.Guild, "[Guild] ", text.Substring(3)),
            'p' => (ChatChannels.Party, "[Party] ", text.Substring(3)),
            'a' => (ChatChannels.Warning, "[Announcement] ", text.Substring(3)),
            _ => ((byte)255, "", text),
        } : text[0] == '/' ? ((byte)255, "", text) : (ChatChannels.Local, "", text);
        if (channel == 255) { Tell(s, $"Unknown command: {text.Split(' ')[0]}"); return; }
        if (channel == ChatChannels.Party && !_parties.ContainsKey(p.EntityId)) { Tell(s, "You are not in a party."); return; }
        if (channel == ChatChannels.Guild && GuildOfPlayer(s) == null) { Tell(s, "You are not in a guild."); return; }
        var line = new ChatMessage { Channel = channel, Text = $"{label}{p.Name}: {body.Trim()}" };
        var hearers = channel switch
        {
            ChatChannels.Local => InZone(p.ZoneId),
            ChatChannels.Party => PartyOf(s),
            ChatChannels.Guild => GuildOf(s),
            _ => InWorld,
        };
        Send(s, PacketType.ChatMessage, line);
        foreach (var o in hearers.Where(o => o != s).ToList()) Send(o, PacketType.ChatMessage, line);
    }

    /// <summary>The party members online (the player alone when in none).</summary>
    internal IEnumerable<Session> PartyOf(Session s) =>
        _parties.TryGetValue(s.Player.EntityId, out var party) ? party.Members.Select(OnlineId).Where(o => o != null).ToList() : new List<Session> { s };

    private IEnumerable<Session> GuildOf(Session s) =>
        GuildOfPlayer(s) is { } g ? InWorld.Where(o => g.Members.ContainsKey(o.Player.EntityId)).ToList() : new List<Session> { s };

    private Session Leader(Party party) => OnlineId(party.Leader);

    private void SendParty(Party party, IEnumerable<int> alsoTo = null)
    {
        var dto = new PartyDto
        {
            InParty = true, LeaderName = _states.TryGetValue(party.Leader, out var l) ? l.Name : "", LootMode = party.LootMode,
            Members = party.Members.Where(_states.ContainsKey).Select(id => _states[id]).Select(m => new PartyMemberDto
            {
                EntityId = m.EntityId, Name = m.Name, ClassId = m.ClassId, Level = m.Level, Hp = m.Hp, MaxHp = m.MaxHp, Leader = m.EntityId == party.Leader,
            }).ToList(),
        };
        foreach (var o in party.Members.Select(OnlineId).Where(o => o != null).ToList()) Send(o, PacketType.Party, dto);
        foreach (var o in (alsoTo ?? Array.Empty<int>()).Select(OnlineId).Where(o => o != null).ToList()) Send(o, PacketType.Party, new PartyDto());
    }

    private void LeaveParty(int id)
    {
        if (!_parties.Remove(id, out var party)) return;
        party.Members.Remove(id);
        if (party.Leader == id && party.Members.Count > 0) party.Leader = party.Members[0];
        if (party.Members.Count <= 1)
        {
            foreach (var m in party.Members) _parties.Remove(m);
            SendParty(new Party(), party.Members.Append(id));
            return;
        }
        SendParty(party, new[] { id });
    }

    /// <summary>Op: sync, invite, accept, decline, kick, leave or lootmode.</summary>
    private void OnParty(Session s, PartyRequest r)
    {
        var p = s.Player;
        if (p == null) return;
        _parties.TryGetValue(p.EntityId, out var party);
        switch (r.Op)
        {
            case "sync":
                if (party != null) SendParty(party); else Send(s, PacketType.Party, new PartyDto());
                break;
            case "invite":
                var o = Online(r.Name);
                if (o == null || o == s) { Notice(s, $"No one named {r.Name} is online."); return; }
                if (_parties.ContainsKey(o.Player.EntityId)) { Notice(s, $"{o.Player.Name} is already in a party."); return; }
                if (party?.Members.Count >= 4) { Notice(s, "Your party is full."); return; }
                _partyInvites[o.Player.EntityId] = p.EntityId;
                Send(o, PacketType.PartyInvite, new PartyInviteDto { Active = true, FromName = p.Name });
                Tell(s, $"You invited {o.Player.Name} to your party.");
                break;
            case "accept":
            case "decline":
                if (!_partyInvites.Remove(p.EntityId, out var fromId) || OnlineId(fromId) is not { } from) return;
                if (r.Op == "decline") { Tell(from, $"{p.Name} declined your invitation."); return; }
                if (!_parties.TryGetValue(fromId, out var joined)) _parties[fromId] = joined = new Party { Leader = fromId, Members = { fromId } };
                joined.Members.Add(p.EntityId);
                _parties[p.EntityId] = joined;
                SendParty(joined);
                break;
            case "kick":
                if (party == null || party.Leader != p.EntityId) return;
                var kicked = party.Members.FirstOrDefault(id => _states.TryGetValue(id, out var m) && m.Name.Equals(r.Name, StringComparison.OrdinalIgnoreCase));
                if (kicked != 0 && kicked != p.EntityId) LeaveParty(kicked);
                break;
            case "leave":
                LeaveParty(p.EntityId);
                break;
            case "lootmode":
                if (party == null || party.Leader != p.EntityId) return;
                party.LootMode = LootModes.Id(LootModes.Parse(r.LootMode, LootMode.GroupLoot));
                SendParty(party);
                break;
        }
    }

    private Guild GuildOfPlayer(Session s) => s.Player == null ? null : _guilds.FirstOrDefault(g => g.Members.ContainsKey(s.Player.EntityId));

    private GuildDto GuildView(Guild g, int me) => new()
    {
        InGuild = true, Name = g.Name, MemberCount = g.Members.Count, CreatedEpoch = g.Created, Motd = g.Motd, Description = g.Description,
        MasterName = g.Members.Where(m => m.Value == 1).Select(m => _states.TryGetValue(m.Key, out var x) ? x.Name : "").FirstOrDefault() ?? "",
        MyRank = g.Members[me], MyPermissions = g.Perms[g.Members[me]],
        Members = g.Members.Where(m => _states.ContainsKey(m.Key)).Select(m => new GuildMemberDto
        {
            CharacterId = m.Key, Name = _states[m.Key].Name, ClassId = _states[m.Key].ClassId, Level = _states[m.Key].Level, Rank = m.Value,
            RankLabel = RankLabels[m.Value], Online = OnlineId(m.Key) != null, LastOnlineEpoch = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
        }).OrderBy(m => m.Rank).ToList(),
        Ranks = Enumerable.Range(1, 4).Select(i => new GuildRankDto { Index = i, Label = RankLabels[i], Permissions = g.Perms[i] }).ToList(),
    };

    private void SendGuild(Guild g, params int[] formerly)
    {
        foreach (var o in InWorld.Where(o => g.Members.ContainsKey(o.Player.EntityId)).ToList()) Send(o, PacketType.Guild, GuildView(g, o.Player.EntityId));
        foreach (var o in formerly.Select(OnlineId).Where(o => o != null).ToList()) Send(o, PacketType.Guild, new GuildDto());
    }

    /// <summary>Sets the guild name a character shows, and shows it to those around.</summary>
    private void Badge(int id, string name)
    {
        if (!_states.TryGetValue(id, out var p)) return;
        p.GuildName = name;
        if (OnlineId(id) is { } o) { SendState(o); Broadcast(o, PacketType.SpawnBatch, new SpawnBatch { Entities = { SpawnOf(o) } }); }
    }

    private void OnGuild(Session s, GuildRequest r)
    {
        var p = s.Player;
        if (p == null) return;
        var g = GuildOfPlayer(s);
        int myRank = g?.Members[p.EntityId] ?? 0;
        bool May(GuildPermission perm) => g != null && (g.Perms[myRank] & (int)perm) != 0;
        int Named() => g?.Members.Keys.FirstOrDefault(id => _states.TryGetValue(id, out var m) && m.Name.Equals(r.Name.Trim(), StringComparison.OrdinalIgnoreCase)) ?? 0;
        switch (r.Op)
        {
            case "sync":
                if (g != null) Send(s, PacketType.Guild, GuildView(g, p.EntityId)); else Send(s, PacketType.Guild, new GuildDto());
                return;
            case "create":
                string name = r.Name.Trim();
                if (g != null) { Notice(s, "You are already in a guild."); return; }
                if (name.Length == 0 || _guilds.Any(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase))) { Notice(s, "That guild name is taken."); return; }
                if (p.Copper < 1_000_000) { Notice(s, "You cannot afford a charter."); return; }
                p.Copper -= 1_000_000;
                _guilds.Add(g = new Guild { Name = name, Created = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), Members = { [p.EntityId] = 1 } });
                Tell(s, $"You founded {name}.");
                Badge(p.EntityId, name);
                break;
            case "invite":
                if (!May(GuildPermission.Invite)) { Notice(s, "You may not invite."); return; }
                var o = Online(r.Name);
                if (o == null) { Notice(s, $"No one named {r.Name} is online."); return; }
                if (GuildOfPlayer(o) != null) { Notice(s, $"{o.Player.Name} is already in a guild."); return; }
                _guildInvites[o.Player.EntityId] = p.EntityId;
                Send(o, PacketType.GuildInvite, new GuildInviteDto { Active = true, FromName = p.Name, GuildName = g.Name });
                Tell(s, $"You invited {o.Player.Name} to {g.Name}.");
                return;
            case "accept":
            case "decline":
                if (!_guildInvites.Remove(p.EntityId, out var fromId) || _guilds.FirstOrDefault(x => x.Members.ContainsKey(fromId)) is not { } joined) return;
                if (r.Op == "decline") { if (OnlineId(fromId) is { } inviter) Tell(inviter, $"{p.Name} declined to join."); return; }
                joined.Members[p.EntityId] = 4;
                Badge(p.EntityId, joined.Name);
                SendGuild(joined);
                return;
            case "promote":
            case "demote":
                int who = Named();
                if (who == 0 || !May(r.Op == "promote" ? GuildPermission.Promote : GuildPermission.Demote)) { Notice(s, "You cannot do that."); return; }
                int rank = g.Members[who] + (r.Op == "promote" ? -1 : 1);
                if (g.Members[who] == 1 || rank < 2 || rank > 4) { Notice(s, "That rank cannot change further."); return; }
                g.Members[who] = rank;
                break;
            case "kick":
                int out1 = Named();
                if (out1 == 0 || out1 == p.EntityId || !May(GuildPermission.Kick) || g.Members[out1] == 1) { Notice(s, "You cannot do that."); return; }
                g.Members.Remove(out1);
                Badge(out1, "");
                SendGuild(g, out1);
                return;
            case "leave":
                if (g == null) return;
                if (myRank == 1 && g.Members.Count > 1) { Notice(s, "Pass on the guild or disband it first."); return; }
                g.Members.Remove(p.EntityId);
                if (g.Members.Count == 0) _guilds.Remove(g);
                Badge(p.EntityId, "");
                SendGuild(g, p.EntityId);
                return;
            case "disband":
                if (myRank != 1) return;
                _guilds.Remove(g);
                foreach (var id in g.Members.Keys) Badge(id, "");
                var everyone = g.Members.Keys.ToArray();
                g.Members.Clear();
                SendGuild(g, everyone);
                return;
            case "setmotd":
                if (!May(GuildPermission.EditMotd)) return;
                g.Motd = r.Motd.Trim();
                break;
            case "setdesc":
                if (!May(GuildPermission.EditDescription)) return;
                g.Description = r.Description.Trim();
                break;
            case "setperms":
                if (myRank != 1 || r.RankIndex < 2 || r.RankIndex > 4) return;
                g.Perms[r.RankIndex] = r.Permissions & 127;
                break;
            default:
                return;
        }
        SendGuild(g);
    }

    private GuildBankDto GuildBankView(Session s)
    {
        var g = GuildOfPlayer(s);
        if (g == null) return new GuildBankDto();
        return new GuildBankDto
        {
            InGuild = true, CanUse = (g.Perms[g.Members[s.Player.EntityId]] & (int)GuildPermission.Bank) != 0, Copper = g.Copper,
            BagsUnlocked = g.Bags, MaxSlots = g.Bank.Count, Cost = g.Bags < Rules.BankBagCosts.Length ? Rules.BankBagCosts[g.Bags] : 0, Slots = g.Bank,
        };
    }

    internal void SendGuildBank(Session s) => Send(s, PacketType.GuildBankState, GuildBankView(s));

    /// <summary>A bag slot into the vault (index -1: the first free slot) or back out of it.</summary>
    private void GuildBankMove(Session s, BagSlotDto bag, int bankIndex, bool deposit)
    {
        var g = GuildOfPlayer(s);
        if (g == null || !GuildBankView(s).CanUse) { Notice(s, "You may not use the guild bank."); return; }
        var vault = bankIndex >= 0 && bankIndex < g.Bank.Count ? g.Bank[bankIndex] : deposit ? g.Bank.FirstOrDefault(b => !b.Has) : null;
        bag ??= deposit ? null : FirstFree(s.Player);
        if (vault == null || bag == null || (deposit ? !bag.Has : !vault.Has)) { Notice(s, "There is no room for that."); return; }
        Swap(bag, vault);
        SendState(s);
        foreach (var o in GuildOf(s).ToList()) SendGuildBank(o);
    }

    private TradeDto TradeView(Trade t, int me)
    {
        int other = t.A == me ? t.B : t.A;
        var (mine, theirs) = (t.Sides[me], t.Sides[other]);
        return new TradeDto
        {
            Open = true, OtherName = _states.TryGetValue(other, out var o) ? o.Name : "", MyItems = mine.items, TheirItems = theirs.items,
            MyCopper = mine.copper, TheirCopper = theirs.copper, MyConfirm = mine.confirm, TheirConfirm = theirs.confirm,
        };
    }

    private void SendTrade(Trade t)
    {
        foreach (var id in new[] { t.A, t.B }) if (OnlineId(id) is { } o) Send(o, PacketType.TradeState, TradeView(t, id));
    }

    /// <summary>Ends a trade: what was offered goes back (or, when done, across) and both windows close.</summary>
    private void CloseTrade(Trade t, bool done)
    {
        _trades.Remove(t.A);
        _trades.Remove(t.B);
        foreach (var id in new[] { t.A, t.B })
        {
            var to = _states[done ? (id == t.A ? t.B : t.A) : id];
            var (items, copper, _) = t.Sides[id];
            foreach (var it in items) if (!Give(to, it.ItemId, it.Count)) Give(_states[id], it.ItemId, it.Count);
            if (done) { _states[id].Copper -= copper; to.Copper += copper; }
        }
        foreach (var id in new[] { t.A, t.B })
            if (OnlineId(id) is { } o)
            {
                Send(o, PacketType.TradeState, new TradeDto());
                Tell(o, done ? "Trade complete." : "Trade cancelled.");
                SendState(o);
            }
    }

    /// <summary>Op: invite, accept, decline, cancel, offer, remove, copper or confirm.</summary>
    private void OnTrade(Session s, TradeRequest r)
    {
        var p = s.Player;
        if (p == null) return;
        _trades.TryGetValue(p.EntityId, out var t);
        switch (r.Op)
        {
            case "invite":
                var o = PlayerAt(s, r.TargetId);
                if (o == null || o == s) { Notice(s, "No one to trade with there."); return; }
                if (_trades.ContainsKey(o.Player.EntityId)) { Notice(s, $"{o.Player.Name} is busy."); return; }
                _tradeInvites[o.Player.EntityId] = p.EntityId;
                Send(o, PacketType.TradeInvite, new TradeInviteDto { FromName = p.Name });
                return;
            case "accept":
            case "decline":
                if (!_tradeInvites.Remove(p.EntityId, out var fromId) || OnlineId(fromId) is not { } from) return;
                if (r.Op == "decline") { Tell(from, $"{p.Name} declined to trade."); return; }
                t = new Trade { A = fromId, B = p.EntityId };
                t.Sides[t.A] = (new List<BagSlotDto>(), 0, false);
                t.Sides[t.B] = (new List<BagSlotDto>(), 0, false);
                _trades[t.A] = _trades[t.B] = t;
                SendTrade(t);
                return;
        }
        if (t == null) return;
        var side = t.Sides[p.EntityId];
        switch (r.Op)
        {
            case "cancel":
                CloseTrade(t, false);
                return;
            case TradeOps.Offer:
                var slot = At(p, r.From);
                if (slot is not { Has: true } || side.items.Count >= 6) { Notice(s, "You cannot offer that."); return; }
                int n = Math.Max(1, Math.Min(r.Count, slot.Count));
                side.items.Add(new BagSlotDto { Has = true, ItemId = slot.ItemId, Count = n });
                if ((slot.Count -= n) <= 0) Clear(slot);
                SendState(s);
                break;
            case "remove":
                if (r.From == null || r.From.SlotIndex < 0 || r.From.SlotIndex >= side.items.Count) return;
                Give(p, side.items[r.From.SlotIndex].ItemId, side.items[r.From.SlotIndex].Count);
                side.items.RemoveAt(r.From.SlotIndex);
                SendState(s);
                break;
            case "copper":
                if (r.Copper < 0 || r.Copper > p.Copper) { Notice(s, "You do not have that much."); return; }
                side.copper = r.Copper;
                break;
            case "confirm":
                side.confirm = true;
                t.Sides[p.EntityId] = side;
                if (t.Sides.Values.All(x => x.confirm)) { CloseTrade(t, true); return; }
                SendTrade(t);
                return;
            default:
                return;
        }
        t.Sides[p.EntityId] = side;
        foreach (var id in t.Sides.Keys.ToList()) t.Sides[id] = (t.Sides[id].items, t.Sides[id].copper, false);
        SendTrade(t);
    }

    private MailBoxDto MailBox(PlayerStateDto p, Mail open = null)
    {
        static MailSummaryDto Sum(Mail m) => new() { Id = m.Id, From = m.From, To = m.To, Subject = m.Subject, Copper = m.Copper, ItemCount = m.Items.Count, Read = m.Read };
        var inbox = _mail.Where(m => m.To.Equals(p.Name, StringComparison.OrdinalIgnoreCase) && !m.GoneTo).ToList();
        return new MailBoxDto
        {
            Unread = inbox.Count(m => !m.Read), Inbox = inbox.Select(Sum).ToList(),
            Sent = _mail.Where(m => m.From.Equals(p.Name, StringComparison.OrdinalIgnoreCase) && !m.GoneFrom).Select(Sum).ToList(),
            Open = open == null ? null : new MailMessageDto
            {
                Id = open.Id, From = open.From, To = open.To, Subject = open.Subject, Text = open.Text, Copper = open.Copper,
                Items = open.Items, Claimed = open.Claimed, Outgoing = open.From.Equals(p.Name, StringComparison.OrdinalIgnoreCase),
            },
        };
    }

    /// <summary>Op: box, open, send, claim or delete.</summary>
    private void OnMail(Session s, MailRequest r)
    {
        var p = s.Player;
        if (p == null) return;
        var m = _mail.FirstOrDefault(x => x.Id == r.Id && (x.To.Equals(p.Name, StringComparison.OrdinalIgnoreCase) || x.From.Equals(p.Name, StringComparison.OrdinalIgnoreCase)));
        bool mine = m != null && m.To.Equals(p.Name, StringComparison.OrdinalIgnoreCase);
        switch (r.Op)
        {
            case "open":
                if (m == null) return;
                if (mine) m.Read = true;
                Send(s, PacketType.MailBox, MailBox(p, m));
                return;
            case "send":
                var to = _states.Values.FirstOrDefault(x => x.Name.Equals(r.To.Trim(), StringComparison.OrdinalIgnoreCase));
                if (to == null) { Notice(s, $"No character is named {r.To.Trim()}."); break; }
                if (r.Copper < 0 || r.Copper > p.Copper) { Notice(s, "You do not have that much."); break; }
                var mail = new Mail { Id = _nextMail++, From = p.Name, To = to.Name, Subject = r.Subject, Text = r.Text, Copper = r.Copper };
                if (r.ItemIndex >= 0 && At(p, Inv(r.ItemIndex)) is { Has: true } item)
                {
                    mail.Items.Add(new BagSlotDto { Has = true, ItemId = item.ItemId, Count = r.ItemCount > 0 ? Math.Min(r.ItemCount, item.Count) : item.Count });
                    if ((item.Count -= mail.Items[0].Count) <= 0) Clear(item);
                }
                p.Copper -= r.Copper;
                _mail.Add(mail);
                Tell(s, $"Mail sent to {to.Name}.");
                SendState(s);
                if (OnlineId(to.EntityId) is { } reader && reader != s) Send(reader, PacketType.MailBox, MailBox(to));
                break;
            case "claim":
                if (!mine || m.Claimed) return;
                foreach (var it in m.Items.ToList())
                {
                    if (!Give(p, it.ItemId, it.Count)) { Notice(s, "Your bags are full."); break; }
                    m.Items.Remove(it);
                }
                p.Copper += m.Copper;
                m.Copper = 0;
                m.Claimed = m.Items.Count == 0;
                SendState(s);
                Send(s, PacketType.MailBox, MailBox(p, m));
                return;
            case "delete":
                if (m == null) return;
                if (mine) m.GoneTo = true; else m.GoneFrom = true;
                break;
        }
        Send(s, PacketType.MailBox, MailBox(p));
    }

    private static string Category(ItemDef d) =>
        d.WeaponType.Length > 0 && d.WeaponType != "shield" ? "Weapons"
        : d.Slot.Length > 0 || d.ArmorClass.Length > 0 ? "Armor"
        : d.IsFood || d.IsPotion || d.IsUsable ? "Consumables"
        : d.Stackable ? "Materials" : "Other";

    private AuctionLineDto Line(Listing l, int me) => new()
    {
        Id = l.Id, ItemId = l.ItemId, Count = l.Count, LevelReq = Content.Items.TryGetValue(l.ItemId, out var d) ? d.LevelReq : 0, Seller = l.Seller,
        StartBid = l.StartBid, Bid = l.Bid, Bidder = l.Bidder, Buyout = l.Buyout, Expires = l.Expires, Mine = l.SellerId == me, Leading = l.BidderId == me,
    };

    private void SendAuctions(Session s, string category, string query)
    {
        int me = s.Player.EntityId;
        bool Shown(Listing l) => Content.Items.TryGetValue(l.ItemId, out var d)
            && (category.Length == 0 || category == "All" || Category(d) == category)
            && (query.Length == 0 || d.Name.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0);
        Send(s, PacketType.AuctionHouse, new AuctionHouseDto
        {
            Category = category, Query = query, Listings = _auctions.Where(Shown).Select(l => Line(l, me)).ToList(),
            Mine = _auctions.Where(l => l.SellerId == me).Select(l => Line(l, me)).ToList(),
        });
    }

    /// <summary>Copper back to a bidder who was outbid or whose auction ended.</summary>
    private void Refund(Listing l)
    {
        if (l.BidderId != 0 && _states.TryGetValue(l.BidderId, out var b)) { b.Copper += l.Bid; if (OnlineId(b.EntityId) is { } o) SendState(o); }
    }

    /// <summary>Op: browse, list, bid, buyout or cancel.</summary>
    private void OnAuction(Session s, AuctionRequest r)
    {
        var p = s.Player;
        if (p == null) return;
        var l = _auctions.FirstOrDefault(x => x.Id == r.Id);
        switch (r.Op)
        {
            case "list":
                if (At(p, Inv(r.BagIndex)) is not { Has: true } slot || !Content.Items.TryGetValue(slot.ItemId, out var def)) { Notice(s, "Choose an item to sell."); break; }
                if (r.StartBid <= 0 || (r.Buyout > 0 && r.Buyout < r.StartBid)) { Notice(s, "The buyout must not be below the starting bid."); break; }
                int deposit = Auction.Deposit(def, slot.Count, r.Hours);
                if (p.Copper < deposit) { Notice(s, "You cannot afford the deposit."); break; }
                p.Copper -= deposit;
                _auctions.Add(new Listing
                {
                    Id = _nextListing++, ItemId = slot.ItemId, Count = slot.Count, StartBid = r.StartBid, Buyout = r.Buyout, SellerId = p.EntityId, Seller = p.Name,
                    Expires = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + Math.Max(1, r.Hours) * 3600L,
                });
                Clear(slot);
                SendState(s);
                break;
            case "bid":
                if (l == null) break;
                int least = l.Bid > 0 ? l.Bid + Auction.MinBidIncrement(l.Bid) : l.StartBid;
                if (l.SellerId == p.EntityId) { Notice(s, "You cannot bid on your own auction."); break; }
                if (r.Amount < least) { Notice(s, $"Bid at least {Money.Text(least)}."); break; }
                if (p.Copper < r.Amount) { Notice(s, "You do not have that much."); break; }
                Refund(l);
                p.Copper -= r.Amount;
                (l.Bid, l.Bidder, l.BidderId) = (r.Amount, p.Name, p.EntityId);
                SendState(s);
                break;
            case "buyout":
                if (l == null || l.Buyout <= 0 || l.SellerId == p.EntityId) break;
                if (p.Copper < l.Buyout) { Notice(s, "You do not have that much."); break; }
                if (!Give(p, l.ItemId, l.Count)) { Notice(s, "Your bags are full."); break; }
                Refund(l);
                p.Copper -= l.Buyout;
                if (_states.TryGetValue(l.SellerId, out var seller)) { seller.Copper += l.Buyout; if (OnlineId(seller.EntityId) is { } so && so != s) { Tell(so, $"Your {ItemName(l.ItemId)} sold for {Money.Text(l.Buyout)}."); SendState(so); } }
                _auctions.Remove(l);
                Gained(s, l.ItemId, l.Count);
                SendState(s);
                break;
            case "cancel":
                if (l == null || l.SellerId != p.EntityId) break;
                if (!Give(p, l.ItemId, l.Count)) { Notice(s, "Your bags are full."); break; }
                Refund(l);
                _auctions.Remove(l);
                SendState(s);
                break;
        }
        SendAuctions(s, r.Category, r.Query.Trim());
    }

    private TicketBoardDto OwnBoard(PlayerStateDto p)
    {
        var t = _tickets.FirstOrDefault(x => x.Owner == p.EntityId);
        return new TicketBoardDto { ThreadId = t?.Id ?? 0, Lines = t?.Lines.ToList() ?? new(), Mail = t != null && t.Lines.Count > 0 && t.Lines[^1].Staff };
    }

    private TicketBoardDto Inbox(int thread) => new()
    {
        Inbox = true, Mail = _tickets.Count > 0, ThreadId = thread, CanClose = thread != 0,
        Open = _tickets.Select(t => new TicketSummaryDto { Id = t.Id, Name = t.Name, Preview = t.Lines.Count > 0 ? t.Lines[0].Text : "" }).ToList(),
        Lines = _tickets.FirstOrDefault(t => t.Id == thread)?.Lines.ToList() ?? new(),
    };

    /// <summary>Every staff member online gets the inbox (with the thread it works on, for the one replying).</summary>
    private void SendInbox(Session replying = null, int thread = 0)
    {
        foreach (var o in InWorld.Where(o => AccountRanks.Tickets(o.Player.Role)).ToList()) Send(o, PacketType.TicketBoard, Inbox(o == replying ? thread : 0));
    }

    /// <summary>Op: open, send or close. Id 0 is the player's own ticket; an id is a staff member's thread.</summary>
    private void OnTicket(Session s, TicketRequest r)
    {
        var p = s.Player;
        if (p == null) return;
        var t = _tickets.FirstOrDefault(x => x.Id == r.Id);
        bool staff = r.Id != 0 && AccountRanks.Tickets(p.Role);
        switch (r.Op)
        {
            case "open":
                Send(s, PacketType.TicketBoard, staff && t != null ? Inbox(t.Id) : OwnBoard(p));
                return;
            case "send":
                if (r.Text.Trim().Length == 0) return;
                if (staff)
                {
                    if (t == null) return;
                    t.Lines.Add(new TicketLineDto { Name = p.Name, Text = r.Text.Trim(), Staff = true });
                    if (OnlineId(t.Owner) is { } owner) Send(owner, PacketType.TicketBoard, OwnBoard(owner.Player));
                    SendInbox(s, t.Id);
                    return;
                }
                t = _tickets.FirstOrDefault(x => x.Owner == p.EntityId);
                if (t == null) _tickets.Add(t = new Ticket { Id = _nextTicket++, Owner = p.EntityId, Name = p.Name });
                t.Lines.Add(new TicketLineDto { Name = p.Name, Text = r.Text.Trim() });
                Send(s, PacketType.TicketBoard, OwnBoard(p));
                SendInbox();
                return;
            case "close":
                if (t == null || !(AccountRanks.Tickets(p.Role) || t.Owner == p.EntityId)) return;
                _tickets.Remove(t);
                if (OnlineId(t.Owner) is { } was) { Send(was, PacketType.TicketBoard, OwnBoard(was.Player)); Tell(was, "Your ticket was closed."); }
                SendInbox();
                return;
        }
    }

    private HashSet<string> Pets(PlayerStateDto p)
    {
        if (!_pets.TryGetValue(p.EntityId, out var set)) _pets[p.EntityId] = set = new(StringComparer.OrdinalIgnoreCase);
        return set;
    }

    private int PetId(PlayerStateDto p) => 30000 + p.EntityId;

    private void SendRoster(Session s) => Send(s, PacketType.PetRoster, new PetRosterDto
    {
        ActivePetId = s.Player.Pet?.TemplateId ?? "",
        Owned = Pets(s.Player).Where(Content.Pets.ContainsKey).Select(id => Content.Pets[id]).Select(d => new PetRosterEntryDto
        {
            TemplateId = d.Id, Name = d.Name, Icon = d.Icon, Level = 1, XpToNext = 100,
        }).ToList(),
    });

    /// <summary>Action: roster, summon (a pet the player owns, placed at its side) or unsummon.</summary>
    private void OnPetSummon(Session s, PetSummonRequest r)
    {
        var p = s.Player;
        if (p == null) return;
        if (r.Action is "summon" or "unsummon" && p.Pet != null)
        {
            Actors.Remove(PetId(p));
            foreach (var o in InZone(p.ZoneId).ToList()) Send(o, PacketType.Despawn, new DespawnDto { Id = PetId(p) });
            p.Pet = null;
        }
        if (r.Action == "summon")
        {
            if (!Pets(p).Contains(r.TemplateId) || !Content.Pets.TryGetValue(r.TemplateId, out var def)) { Notice(s, "You do not own that pet."); return; }
            var pet = new Actor
            {
                Id = PetId(p), Kind = ActorKind.Pet, Name = def.Name, Template = def.Archetype.Length > 0 ? def.Archetype : def.Id, ZoneId = p.ZoneId,
                X = s.X + 1.5f, Z = s.Z, Hp = def.Hp, MaxHp = def.Hp, Owner = p.EntityId, Colors = CreatureVisualMask.BeastPaint(def.Id, null),
            };
            Actors[pet.Id] = pet;
            p.Pet = new PetStateDto { TemplateId = def.Id, Name = def.Name, Level = 1, XpToNext = 100, Hp = def.Hp, MaxHp = def.Hp };
            foreach (var o in InZone(p.ZoneId).ToList()) Send(o, PacketType.SpawnBatch, new SpawnBatch { Entities = { SpawnOf(pet) } });
        }
        SendState(s);
        SendRoster(s);
    }

    /// <summary>attack: the pet strikes the player's target for its row's damage; return: it comes back to heel.</summary>
    private void OnPetCommand(Session s, PetCommandRequest r)
    {
        var p = s.Player;
        if (p?.Pet == null || !Actors.TryGetValue(PetId(p), out var pet) || !Content.Pets.TryGetValue(p.Pet.TemplateId, out var def)) return;
        if (r.Command == "attack" && ActorAt(s, p.TargetId) is { Kind: ActorKind.Mob } target)
        {
            (pet.X, pet.Z) = (target.X + 1f, target.Z);
            _petHold[pet.Id] = Now + 5;
            Hit(s, target.Id, def.Damage, pet.Name + "'s bite");
        }
        else if (r.Command == "attack") Notice(s, "Your pet needs a hostile target.");
        else if (r.Command == "return")
        {
            _petHold.Remove(pet.Id);
            (pet.X, pet.Z) = (s.X + 1.5f, s.Z);
        }
    }

    /// <summary>What a leaving character had open with others ends; its pet goes with it.</summary>
    private void LeaveSocial(Session s)
    {
        var p = s.Player;
        if (_trades.TryGetValue(p.EntityId, out var t)) CloseTrade(t, false);
        if (_duels.ContainsKey(p.EntityId)) EndDuel(s, "");
        LeaveParty(p.EntityId);
        if (p.Pet != null && Actors.Remove(PetId(p)))
        {
            Broadcast(s, PacketType.Despawn, new DespawnDto { Id = PetId(p) });
            p.Pet = null;
        }
    }
}
