/*
 * Message shapes for the client's own character and for combat, skills, resurrection and duels,
 * carried as JSON keyed by property name through Packets.Write and Packets.Read. PlayerStateDto is
 * one large snapshot holding stats, inventory, equipment, buffs, quests and the timed actions
 * together. Serialization writes every public property, so each send carries the whole state
 * rather than a change. BagSlotDto is the item-slot shape used here for bag, bank and equipment
 * entries, and it nests inside itself for bag contents. Float fields may travel as the strings NaN
 * or Infinity, because Packets.Options allows named floating-point literals.
 */
using System.Collections.Generic;

namespace Quaririx.Shared;

/// <summary>Everything the client shows about its own character, sent whenever it changes.</summary>
public partial class PlayerStateDto
{
    public int EntityId { get; set; }
    public string Name { get; set; } = "";
    public string ClassId { get; set; } = "";
    public byte Role { get; set; }
    public int Level { get; set; }
    public int Xp { get; set; }
    public int XpToNext { get; set; }
    public float Hp { get; set; }
    public float MaxHp { get; set; }
    public float Mana { get; set; }
    public float MaxMana { get; set; }
    public int Str { get; set; }
    public int Dex { get; set; }
    public int Agi { get; set; }
    public int Vit { get; set; }
    public int IntStat { get; set; }
    public int Wis { get; set; }
    public int Points { get; set; }
    public float Armor { get; set; }
    public float MagicArmor { get; set; }
    public float MeleePower { get; set; }
    public float SpellPower { get; set; }
    public float HealPower { get; set; }
    public float ManaRegen { get; set; }
    public float Accuracy { get; set; }
    public float Evasion { get; set; }
    public float Crit { get; set; }
    public float Haste { get; set; }
    public float MoveSpeed { get; set; }
    public float Carry { get; set; }
    public float CarryUsed { get; set; }
    public int Copper { get; set; }
    public int TargetId { get; set; }
    public bool Attacking { get; set; }
    public string GuildName { get; set; } = "";
    public string Transform { get; set; } = "";
    public string ZoneId { get; set; } = "";
    public string ZoneName { get; set; } = "";
    public int ZoneInstance { get; set; }
    public List<string> ActionBar { get; set; } = new();
    /// <summary>
    /// Bag and Bank are lists of BagSlotDto, and each slot can nest a bag's contents, so one
    /// snapshot carries the whole inventory tree.
    /// </summary>
    public List<BagSlotDto> Bag { get; set; } = new();
    public List<BagSlotDto> Bank { get; set; } = new();
    public int BankBagsUnlocked { get; set; }
    /// <summary>
    /// Each entry pairs a Slot string with a full BagSlotDto, the same shape used for bag items.
    /// </summary>
    public List<EquipSlotDto> Equipment { get; set; } = new();
    public List<BuffDto> Buffs { get; set; } = new();
    public List<CooldownDto> Cooldowns { get; set; } = new();
    /// <summary>
    /// Read one objective at a time through QuestDef.ProgressAt, which yields 0 for a null progress
    /// or an index outside the list: with Progress [3, 1], index 1 gives 1 and index 2 gives 0.
    /// </summary>
    public List<QuestProgressDto> Quests { get; set; } = new();
    public List<string> Skills { get; set; } = new();
    public List<ProfessionSkillDto> Professions { get; set; } = new();
    public int CookingSkill { get; set; }
    public bool Ghost { get; set; }
    public bool CanResurrect { get; set; }
    public float CorpseX { get; set; }
    public float CorpseZ { get; set; }
    public float CorpseDistance { get; set; }
    public float Sickness { get; set; }
    /// <summary>
    /// Eating, Feeding, Summoning, Mounting and Unstuck each pair a bool with a float progress
    /// field, and some also with a label. A progress float left out of the JSON reads as 0.
    /// </summary>
    public bool Eating { get; set; }
    public float EatProgress { get; set; }
    public string FoodLabel { get; set; } = "";
    public bool Feeding { get; set; }
    public float FeedProgress { get; set; }
    public string FeedLabel { get; set; } = "";
    public bool Summoning { get; set; }
    public float SummonProgress { get; set; }
    public string SummonPetName { get; set; } = "";
    public bool Mounting { get; set; }
    public float MountProgress { get; set; }
    public bool Mounted { get; set; }
    public string MountItemId { get; set; } = "";
    public bool Unstuck { get; set; }
    public float UnstuckProgress { get; set; }
    public string GatherNodeId { get; set; } = "";
    public string GatherItemId { get; set; } = "";
    public float GatherProgress { get; set; }
    public List<string> GatherSpark { get; set; } = new();
    public List<string> GatherHidden { get; set; } = new();
    public List<string> ProfessionHidden { get; set; } = new();
    public string ActionKind { get; set; } = "";
    public string ActionLabel { get; set; } = "";
    public string ActionProfession { get; set; } = "";
    public float ActionProgress { get; set; }
    /// <summary>The summoned pet, or null.</summary>
    public PetStateDto Pet { get; set; }
}

public partial class BagSlotDto
{
    public bool Has { get; set; }
    public string ItemId { get; set; } = "";
    public int Count { get; set; }
    public bool Bound { get; set; }
    /// <summary>The slots inside, when this is a bag.</summary>
    public List<BagSlotDto> Contents { get; set; } = new();
}

public partial class EquipSlotDto
{
    public string Slot { get; set; } = "";
    /// <summary>
    /// Initialised, so an entry whose JSON leaves out Item reads as a blank BagSlotDto. An explicit
    /// null still clears it, because BagSlotDto is not a collection.
    /// </summary>
    public BagSlotDto Item { get; set; } = new();
}

public partial class BuffDto
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Icon { get; set; } = "";
    public float Duration { get; set; }
    public float Left { get; set; }
    public bool Curse { get; set; }
}

public partial class CooldownDto
{
    public string Id { get; set; } = "";
    public float Left { get; set; }
}

public partial class QuestProgressDto
{
    public string QuestId { get; set; } = "";
    /// <summary>Progress of each objective, in QuestDef.AllObjectives order.</summary>
    public List<int> Progress { get; set; } = new();
    public bool Ready { get; set; }
    public bool TurnedIn { get; set; }
}

public partial class ProfessionSkillDto
{
    public string Id { get; set; } = "";
    public int Skill { get; set; }
}

public partial class PetStateDto
{
    /// <summary>
    /// PlayerStateDto.Pet holds this type with no initializer. PetStateDto is neither a string nor
    /// a collection, so a JSON null is stored as null rather than being kept back by
    /// KeepDefaultOnNull.
    /// </summary>
    public string TemplateId { get; set; } = "";
    public string Name { get; set; } = "";
    public int Level { get; set; }
    public int Xp { get; set; }
    public int XpToNext { get; set; }
    public float Hp { get; set; }
    public float MaxHp { get; set; }
    public bool Dead { get; set; }
}

/// <summary>Something that happened in a fight; Kind is a CombatKind byte.</summary>
public partial class CombatDto
{
    public int EntityId { get; set; }
    public byte Kind { get; set; }
    public int Amount { get; set; }
    public string Text { get; set; } = "";
    public bool ShowInLog { get; set; }
    public float X { get; set; }
    public float Z { get; set; }
}

public partial class CastConfirmDto
{
    public string SkillId { get; set; } = "";
}

/// <summary>Window 1 is the NPC dialog, 2 the loot window.</summary>
public partial class CloseDto
{
    public int Window { get; set; }
}

public partial class SkillRequest
{
    public string SkillId { get; set; } = "";
    public float X { get; set; }
    public float Z { get; set; }
    public float Facing { get; set; }
    /// <summary>
    /// Facing reads as 0 when absent, the same as a real facing of 0, so HasFacing is the only
    /// field that tells the two apart.
    /// </summary>
    public bool HasFacing { get; set; }
}

public partial class ActionBarRequest
{
    public int Slot { get; set; }
    public string SkillId { get; set; } = "";
}

public partial class ResurrectRequest
{
    public bool AtCorpse { get; set; }
}

public partial class ResurrectReply
{
    public bool Accept { get; set; }
}

public partial class ResurrectInviteDto
{
    public bool Active { get; set; }
    public string FromName { get; set; } = "";
}

public partial class DuelRequest
{
    public string Op { get; set; } = "";
    public int TargetId { get; set; }
}

public partial class DuelInviteDto
{
    public bool Active { get; set; }
    public string FromName { get; set; } = "";
}

public partial class DuelDto
{
    public bool Active { get; set; }
    public string OtherName { get; set; } = "";
    public int OtherId { get; set; }
    public string Phase { get; set; } = "";
}

public partial class UnstuckRequest
{
}
