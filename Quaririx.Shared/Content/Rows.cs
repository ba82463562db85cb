using System;
using System.Collections.Generic;

namespace Quaririx.Shared;

public partial class QuestDef
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public int LevelReq { get; set; } = 1;
    /// <summary>kill, collect, loot or talk; with TargetId and Count, the single objective when Objectives is empty.</summary>
    public string Type { get; set; } = "kill";
    public string TargetId { get; set; } = "";
    public int Count { get; set; } = 1;
    public List<QuestObjective> Objectives { get; set; } = new();
    public string Requires { get; set; } = "";
    public int Xp { get; set; }
    public int Copper { get; set; }
    public string RewardItem { get; set; } = "";
    public List<string> Rewards { get; set; } = new();

    /// <summary>Objectives, or the single one Type, TargetId and Count describe.</summary>
    public List<QuestObjective> AllObjectives() => Objectives.Count > 0 ? Objectives
        : new List<QuestObjective> { new() { Type = Type, TargetId = TargetId, Count = Count } };

    /// <summary>The items to pick one from: Rewards, else RewardItem alone.</summary>
    public List<string> RewardChoices() => Rewards.Count > 0 ? Rewards
        : RewardItem.Length > 0 ? new List<string> { RewardItem } : new List<string>();
}

public partial class QuestObjective
{
    public string Type { get; set; } = "kill";
    public string TargetId { get; set; } = "";
    public int Count { get; set; } = 1;
}

/// <summary>A person in the world; the flags and lists say what its dialog offers.</summary>
public partial class NpcDef
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>Empty for the overworld, else a dungeon id.</summary>
    public string ZoneId { get; set; } = "";
    public float X { get; set; }
    public float Z { get; set; }
    public float Yaw { get; set; }
    public string Greeting { get; set; } = "";
    /// <summary>Lines said before, during and after its quests, and once all are done.</summary>
    public string ChatPre { get; set; } = "";
    public string ChatActive { get; set; } = "";
    public string ChatDone { get; set; } = "";
    public string ChatAfter { get; set; } = "";
    /// <summary>Item ids it sells, each at the item's Cost.</summary>
    public List<string> Shop { get; set; } = new();
    public bool Trainer { get; set; }
    public string ProfessionTrainer { get; set; } = "";
    public bool Banker { get; set; }
    public bool Auctioneer { get; set; }
    public bool GuildRegistrar { get; set; }
    public bool GuildBanker { get; set; }
    public bool PetMaster { get; set; }
    public bool SpiritHealer { get; set; }
    public List<string> QuestsGive { get; set; } = new();
    public List<string> QuestsTurnIn { get; set; } = new();
    public string ModelPath { get; set; } = "";
    /// <summary>A preset look (plain, town, guard, merchant ...), or "custom" for the parts below.</summary>
    public string Look { get; set; } = "plain";
    public int Model { get; set; }
    public string Archetype { get; set; } = "";
    public int Gender { get; set; }
    public int Skin { get; set; }
    public int Build { get; set; }
    public int Hair { get; set; }
    public int HairColor { get; set; }
    public int Beard { get; set; }
    public int Top { get; set; }
    public int Cloth { get; set; }
    public int Pants { get; set; }
    /// <summary>Empty, baggy or shorts.</summary>
    public string PantsStyle { get; set; } = "";
    public int Boots { get; set; }
    public int Hat { get; set; }
    public int HatColor { get; set; }
    public float Height { get; set; } = 1f;
}

public partial class ClassDef
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public float[] Color { get; set; } = Array.Empty<float>();
    public StatBlock Stats { get; set; } = new();
    /// <summary>physical or magical: the school of the plain auto-attack.</summary>
    public string AutoSchool { get; set; } = "physical";
    public string StarterSkill { get; set; } = "";
    public List<string> StarterItems { get; set; } = new();
    public List<string> ArmorProficiency { get; set; } = new();
    public List<string> WeaponProficiency { get; set; } = new();
}

public partial class SkillDef
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public string ClassId { get; set; } = "";
    public string Icon { get; set; } = "";
    public string Sound { get; set; } = "";
    public int LevelReq { get; set; } = 1;
    public int Cost { get; set; }
    public int ManaCost { get; set; }
    public float Cooldown { get; set; }
    public string CooldownGroup { get; set; } = "";
    public float Range { get; set; }
    /// <summary>physical, magical, arcane, heal or buff.</summary>
    public string School { get; set; } = "physical";
    /// <summary>hostile, self or friendly.</summary>
    public string Target { get; set; } = "hostile";
    public string Scaling { get; set; } = "";
    public int Power { get; set; }
    public float Coefficient { get; set; }
    public bool UsesWeapon { get; set; }
    public float ProjectileSpeed { get; set; }
    public bool GroundTarget { get; set; }
    public bool GroundSlam { get; set; }
    public bool Charge { get; set; }
    public bool Taunt { get; set; }
}

public partial class PetDef
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Icon { get; set; } = "";
    public string PetType { get; set; } = "";
    public string Archetype { get; set; } = "";
    public int Hp { get; set; }
    public int Damage { get; set; }
}

/// <summary>A creature template; Hp, Damage and Armor scale its level's base values (1 = plain).</summary>
public partial class CreatureDef
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public int Level { get; set; } = 1;
    /// <summary>The creature body it is drawn with (wolf, bear, skeleton ...).</summary>
    public string Body { get; set; } = "";
    public string Archetype { get; set; } = "";
    public float Height { get; set; } = 1f;
    public bool Passive { get; set; }
    public float Hp { get; set; } = 1f;
    public float Damage { get; set; } = 1f;
    public float Armor { get; set; } = 1f;
    public int Xp { get; set; }
    public int CopperMin { get; set; }
    public int CopperMax { get; set; }
    public float CopperChance { get; set; }
    public float GearChance { get; set; }
    public List<CreatureDrop> Drops { get; set; } = new();
}

public partial class CreatureDrop
{
    public string ItemId { get; set; } = "";
    /// <summary>0..1.</summary>
    public float Chance { get; set; }
}

/// <summary>A drop being edited in the client's enemy designer: Chance is the typed percent.</summary>
public partial class DropRow
{
    public int Key { get; set; }
    public string ItemId { get; set; } = "";
    public string Chance { get; set; } = "";
}

/// <summary>A dungeon: its own map, the door in the overworld and where players appear.</summary>
public partial class DungeonDef
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public int RequiredLevel { get; set; }
    public int RecommendedLevel { get; set; }
    public float EntranceX { get; set; }
    public float EntranceZ { get; set; }
    public float ReturnX { get; set; }
    public float ReturnZ { get; set; }
    public float SpawnX { get; set; }
    public float SpawnZ { get; set; }
    public float RespawnX { get; set; }
    public float RespawnZ { get; set; }
    public bool InstanceEnabled { get; set; }
    public float LightLevel { get; set; } = 1f;
    public string LightColor { get; set; } = "";
    public float Fog { get; set; }
    public ZoneDef Map { get; set; } = new();
}

/// <summary>A craft of a profession: Materials in, ResultCount of ResultItemId out, at the profession's workstation.</summary>
public partial class RecipeDef
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Profession { get; set; } = "";
    public int SkillReq { get; set; } = 1;
    /// <summary>What learning it from a profession trainer costs, in copper.</summary>
    public int Cost { get; set; }
    public string ResultItemId { get; set; } = "";
    public int ResultCount { get; set; } = 1;
    public List<RecipeMaterial> Materials { get; set; } = new();
}

public partial class RecipeMaterial
{
    public string ItemId { get; set; } = "";
    public int Count { get; set; } = 1;
}
