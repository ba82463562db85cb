/*
 * Message shapes for chat, parties, guilds, trade, mail, the auction house and support tickets,
 * carried as JSON by Packets.Write and Packets.Read with property names as field names. Each
 * feature but chat has a Dto describing its current state and a Request whose Op string picks the
 * action and whose other fields serve only the ops that need them. Party, guild and trade add a
 * small invite Dto naming the sender. Fields an op does not use can be left out of the JSON:
 * strings and lists then read as empty and numbers as 0.
 */
using System.Collections.Generic;

namespace Quaririx.Shared;

/// <summary>A chat line: the client sends what was typed, the server the stamped display text.</summary>
public partial class ChatMessage
{
    /// <summary>A ChatChannels value.</summary>
    public byte Channel { get; set; }
    public string Text { get; set; } = "";
}

public partial class PartyDto
{
    public bool InParty { get; set; }
    public string LeaderName { get; set; } = "";
    /// <summary>
    /// The same kind of string that PartyRequest.LootMode carries with the lootmode op.
    /// </summary>
    public string LootMode { get; set; } = "";
    public List<PartyMemberDto> Members { get; set; } = new();
}

public partial class PartyMemberDto
{
    public int EntityId { get; set; }
    public string Name { get; set; } = "";
    public string ClassId { get; set; } = "";
    public int Level { get; set; }
    public float Hp { get; set; }
    public float MaxHp { get; set; }
    public bool Leader { get; set; }
}

/// <summary>Op: sync, invite, accept, decline, kick, leave or lootmode.</summary>
public partial class PartyRequest
{
    public string Op { get; set; } = "";
    public string Name { get; set; } = "";
    public string LootMode { get; set; } = "";
}

public partial class PartyInviteDto
{
    public bool Active { get; set; }
    public string FromName { get; set; } = "";
}

public partial class GuildDto
{
    public bool InGuild { get; set; }
    public string Name { get; set; } = "";
    public string MasterName { get; set; } = "";
    public int MemberCount { get; set; }
    /// <summary>
    /// A long, like GuildMemberDto.LastOnlineEpoch and AuctionLineDto.Expires, so these time values
    /// are not limited to the int range.
    /// </summary>
    public long CreatedEpoch { get; set; }
    public string Motd { get; set; } = "";
    public string Description { get; set; } = "";
    /// <summary>1 is the master, 2 an officer; higher ranks are lower.</summary>
    public int MyRank { get; set; }
    /// <summary>GuildPermission flags.</summary>
    public int MyPermissions { get; set; }
    public List<GuildMemberDto> Members { get; set; } = new();
    /// <summary>
    /// Each GuildRankDto pairs an Index with its own Permissions int, an int like MyPermissions.
    /// Read as flags, a value of 5 is the bits 1 and 4 together.
    /// </summary>
    public List<GuildRankDto> Ranks { get; set; } = new();
}

public partial class GuildMemberDto
{
    public int CharacterId { get; set; }
    public string Name { get; set; } = "";
    public string ClassId { get; set; } = "";
    public int Level { get; set; }
    public int Rank { get; set; }
    public string RankLabel { get; set; } = "";
    public bool Online { get; set; }
    public long LastOnlineEpoch { get; set; }
}

public partial class GuildRankDto
{
    public int Index { get; set; }
    public string Label { get; set; } = "";
    public int Permissions { get; set; }
}

public partial class GuildRequest
{
    public string Op { get; set; } = "";
    public string Name { get; set; } = "";
    public int Rank { get; set; }
    public int RankIndex { get; set; }
    public int Permissions { get; set; }
    public string Motd { get; set; } = "";
    public string Description { get; set; } = "";
}

public partial class GuildInviteDto
{
    public bool Active { get; set; }
    public string FromName { get; set; } = "";
    public string GuildName { get; set; } = "";
}

public partial class TradeDto
{
    public bool Open { get; set; }
    public string OtherName { get; set; } = "";
    public List<BagSlotDto> MyItems { get; set; } = new();
    public List<BagSlotDto> TheirItems { get; set; } = new();
    public int MyCopper { get; set; }
    public int TheirCopper { get; set; }
    public bool MyConfirm { get; set; }
    public bool TheirConfirm { get; set; }
}

public partial class TradeInviteDto
{
    public string FromName { get; set; } = "";
}

/// <summary>Op: invite, accept, decline, cancel, offer, remove, copper or confirm (TradeOps).</summary>
public partial class TradeRequest
{
    public string Op { get; set; } = "";
    public int TargetId { get; set; }
    /// <summary>
    /// No initializer, so From is null unless the request carries a location; KeepDefaultOnNull
    /// does not cover MoveLoc.
    /// </summary>
    public MoveLoc From { get; set; }
    public int Count { get; set; }
    public int Copper { get; set; }
}

public partial class MailBoxDto
{
    public int Unread { get; set; }
    public List<MailSummaryDto> Inbox { get; set; } = new();
    public List<MailSummaryDto> Sent { get; set; } = new();
    /// <summary>The message asked for with Op open, or null.</summary>
    public MailMessageDto Open { get; set; }
}

public partial class MailSummaryDto
{
    public int Id { get; set; }
    public string From { get; set; } = "";
    public string To { get; set; } = "";
    public string Subject { get; set; } = "";
    public int Copper { get; set; }
    public int ItemCount { get; set; }
    public bool Read { get; set; }
}

public partial class MailMessageDto
{
    /// <summary>
    /// MailBoxDto.Open holds this type with no initializer. A JSON null for it is stored as null,
    /// since KeepDefaultOnNull covers only strings and collections.
    /// </summary>
    public int Id { get; set; }
    public string From { get; set; } = "";
    public string To { get; set; } = "";
    public string Subject { get; set; } = "";
    public string Text { get; set; } = "";
    public int Copper { get; set; }
    /// <summary>
    /// The same BagSlotDto shape used for bags and trade windows, so mailed items keep their Count
    /// and Bound values.
    /// </summary>
    public List<BagSlotDto> Items { get; set; } = new();
    public bool Claimed { get; set; }
    public bool Outgoing { get; set; }
}

/// <summary>Op: box, open, send, claim or delete.</summary>
public partial class MailRequest
{
    public string Op { get; set; } = "";
    public int Id { get; set; }
    public string To { get; set; } = "";
    public string Subject { get; set; } = "";
    public string Text { get; set; } = "";
    public int Copper { get; set; }
    /// <summary>
    /// A send that leaves these out reads ItemIndex 0 and ItemCount 0, the same as pointing at slot
    /// 0 with a count of zero.
    /// </summary>
    public int ItemIndex { get; set; }
    public int ItemCount { get; set; }
}

public partial class AuctionHouseDto
{
    public string Category { get; set; } = "";
    public string Query { get; set; } = "";
    public List<AuctionLineDto> Listings { get; set; } = new();
    public List<AuctionLineDto> Mine { get; set; } = new();
}

public partial class AuctionLineDto
{
    public int Id { get; set; }
    public string ItemId { get; set; } = "";
    public int Count { get; set; }
    public int LevelReq { get; set; }
    public string Seller { get; set; } = "";
    public int StartBid { get; set; }
    public int Bid { get; set; }
    public string Bidder { get; set; } = "";
    public int Buyout { get; set; }
    /// <summary>Unix seconds.</summary>
    public long Expires { get; set; }
    /// <summary>
    /// Not to be confused with AuctionHouseDto.Mine, which is a list of lines; this bool sits on
    /// each individual line.
    /// </summary>
    public bool Mine { get; set; }
    public bool Leading { get; set; }
}

/// <summary>Op: browse, list, bid, buyout or cancel.</summary>
public partial class AuctionRequest
{
    public string Op { get; set; } = "";
    public int Id { get; set; }
    public string Category { get; set; } = "";
    public string Query { get; set; } = "";
    public int BagIndex { get; set; }
    public int StartBid { get; set; }
    public int Buyout { get; set; }
    public int Hours { get; set; }
    public int Amount { get; set; }
}

/// <summary>A staff inbox (Inbox) or the player's own ticket.</summary>
public partial class TicketBoardDto
{
    public bool Inbox { get; set; }
    public bool Mail { get; set; }
    public List<TicketSummaryDto> Open { get; set; } = new();
    public int ThreadId { get; set; }
    public List<TicketLineDto> Lines { get; set; } = new();
    public bool CanClose { get; set; }
}

public partial class TicketSummaryDto
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Preview { get; set; } = "";
}

public partial class TicketLineDto
{
    public string Name { get; set; } = "";
    public string Text { get; set; } = "";
    public bool Staff { get; set; }
}

/// <summary>Op: open, send or close.</summary>
public partial class TicketRequest
{
    public string Op { get; set; } = "";
    public int Id { get; set; }
    public string Text { get; set; } = "";
}
