/*
 * Message shapes for moving, splitting, buying, banking and looting items. Packets.Write turns
 * each one into a type byte plus JSON, and Packets.Read turns it back, matching fields by exact
 * property name, so renaming a property changes the wire format. MoveLoc is the address type
 * embedded wherever a request can reach any slot, while the plain int fields address bag or bank
 * slots by index. Strings and lists that arrive as null keep their empty defaults. A MoveLoc
 * property does not, because it is neither, so a JSON null sets it to null.
 */
using System.Collections.Generic;

namespace Quaririx.Shared;

/// <summary>Where an item sits: Container is an ItemContainer value.</summary>
public partial class MoveLoc
{
    public int Container { get; set; }
    public int ContainerIndex { get; set; }
    public int SlotIndex { get; set; }
}

/// <summary>A bag slot (Index), or with Index -1 the slot at Loc; Slot names an equipment slot.</summary>
public partial class IndexRequest
{
    public int Index { get; set; }
    /// <summary>
    /// Unlike the From and To of ItemMoveRequest, Loc has no initializer, so it is null whenever
    /// the JSON omits it or sends null.
    /// </summary>
    public MoveLoc Loc { get; set; }
    public string Slot { get; set; } = "";
}

public partial class EatRequest
{
    public int Index { get; set; }
    /// <summary>
    /// Null under the same conditions as IndexRequest.Loc.
    /// </summary>
    public MoveLoc Loc { get; set; }
}

public partial class UnequipRequest
{
    public string Slot { get; set; } = "";
}

/// <summary>Bag slot to bag slot.</summary>
public partial class MoveItemRequest
{
    public int From { get; set; }
    public int To { get; set; }
}

/// <summary>Any location to any location (bags, bag contents, equipment, bank).</summary>
public partial class ItemMoveRequest
{
    /// <summary>
    /// Initialised, so a request whose JSON leaves out From or To reads it as a MoveLoc with all
    /// three fields 0; an explicit JSON null still replaces it, since KeepDefaultOnNull guards only
    /// strings and collections.
    /// </summary>
    public MoveLoc From { get; set; } = new();
    public MoveLoc To { get; set; } = new();
}

public partial class SplitItemRequest
{
    public MoveLoc From { get; set; } = new();
    public MoveLoc To { get; set; } = new();
    public int Count { get; set; }
}

public partial class BuyRequest
{
    public int NpcId { get; set; }
    public int Index { get; set; }
}

/// <summary>BankIndex -1: the first free slot.</summary>
public partial class BankDepositRequest
{
    public int BagIndex { get; set; }
    public int BankIndex { get; set; }
}

/// <summary>BagIndex -1: the first free slot.</summary>
public partial class BankWithdrawRequest
{
    public int BankIndex { get; set; }
    public int BagIndex { get; set; }
}

public partial class BankMoveRequest
{
    public int FromBankIndex { get; set; }
    public int ToBankIndex { get; set; }
}

public partial class BankUnlockRequest
{
}

public partial class GuildBankDepositRequest
{
    public int BagIndex { get; set; }
    public int BankIndex { get; set; }
}

public partial class GuildBankWithdrawRequest
{
    public int BankIndex { get; set; }
    public int BagIndex { get; set; }
}

public partial class GuildBankMoveRequest
{
    public int FromBankIndex { get; set; }
    public int ToBankIndex { get; set; }
}

public partial class GuildBankUnlockRequest
{
}

public partial class GuildBankGoldRequest
{
    /// <summary>
    /// An int, while GuildBankDto.Copper is a long, so one request can carry at most int.MaxValue,
    /// 2,147,483,647 copper, even when the balance is larger.
    /// </summary>
    public int Copper { get; set; }
    public bool Deposit { get; set; }
}

public partial class GuildBankDto
{
    public bool InGuild { get; set; }
    public bool CanUse { get; set; }
    public long Copper { get; set; }
    public int BagsUnlocked { get; set; }
    public int MaxSlots { get; set; }
    /// <summary>Price of the next bag, 0 when none is left to buy.</summary>
    public int Cost { get; set; }
    /// <summary>
    /// BagSlotDto is recursive through its Contents list, so when a slot holds a bag, this list
    /// carries that bag's slots nested one level down, and deeper again for any bag inside it.
    /// </summary>
    public List<BagSlotDto> Slots { get; set; } = new();
}

public partial class LootDto
{
    public int CorpseId { get; set; }
    public int Copper { get; set; }
    public List<BagSlotDto> Items { get; set; } = new();
}

/// <summary>Index: an item, -1 everything, -2 the coin.</summary>
public partial class LootRequest
{
    public int CorpseId { get; set; }
    public int Index { get; set; }
}

public partial class LootRollsDto
{
    public List<LootRollDto> Rolls { get; set; } = new();
}

public partial class LootRollDto
{
    public int RollId { get; set; }
    public string ItemId { get; set; } = "";
    public string ItemName { get; set; } = "";
    public string Rarity { get; set; } = "";
    public bool CanNeed { get; set; }
    /// <summary>need, greed, pass or empty.</summary>
    public string MyVote { get; set; } = "";
    /// <summary>
    /// A float, so Packets.Options lets a non-finite value travel as the string NaN or Infinity
    /// instead of failing serialization.
    /// </summary>
    public float SecondsLeft { get; set; }
    public int VotedCount { get; set; }
    public int EligibleCount { get; set; }
}

public partial class LootRollRequest
{
    public int RollId { get; set; }
    public string Choice { get; set; } = "";
}

public partial class MasterLootDto
{
    public List<MasterLootItemDto> Items { get; set; } = new();
    public List<MasterLootTargetDto> Targets { get; set; } = new();
}

public partial class MasterLootItemDto
{
    /// <summary>
    /// A string reference, not an int index like LootRequest.Index; MasterLootRequest.ItemRef
    /// carries a value of the same kind back.
    /// </summary>
    public string ItemRef { get; set; } = "";
    public string ItemId { get; set; } = "";
    public string ItemName { get; set; } = "";
    public string Rarity { get; set; } = "";
    public int Count { get; set; }
}

public partial class MasterLootTargetDto
{
    public string Name { get; set; } = "";
    public bool CanUse { get; set; }
}

public partial class MasterLootRequest
{
    public string ItemRef { get; set; } = "";
    public string TargetName { get; set; } = "";
}
