/*
 * Plain data shapes for the staff tools: a general command with letter-named argument slots and
 * its reply, plus the records the enemy, spawner, NPC and quest designers edit. None of these
 * classes has behaviour. Strings default to empty and lists and arrays to empty instances, so a
 * freshly built object reads as blank rather than null. Which slots a command fills, and how they
 * are read, is decided entirely by its Op.
 */
using System;
using System.Collections.Generic;

namespace Quaririx.Shared;

/// <summary>
/// One staff command. Op names it; A..H, N, X and Z are its arguments, whose meaning depends on
/// Op (e.g. building: A kind, B yaw, D surface; give: A item, B player, N count).
/// </summary>
public partial class GmRequest
{
    /// <summary>
    /// Op and every string slot start empty, so a slot an operation never sets arrives as "" rather
    /// than null and can be told apart only by its content.
    /// </summary>
    public string Op { get; set; } = "";
    public string A { get; set; } = "";
    public string B { get; set; } = "";
    public string C { get; set; } = "";
    public string D { get; set; } = "";
    public string E { get; set; } = "";
    public string F { get; set; } = "";
    public string G { get; set; } = "";
    public string H { get; set; } = "";
    /// <summary>
    /// N, X and Z are the typed number slots. Their zero default means a count or coordinate of 0
    /// looks the same as one that was never set.
    /// </summary>
    public int N { get; set; }
    public float X { get; set; }
    public float Z { get; set; }
    public string ModelPath { get; set; } = "";
    // NPC roles, 1 or 0
    public int Banker { get; set; }
    /// <summary>
    /// These role flags are ints holding 1 or 0, while NpcEditDto stores the same roles as bools.
    /// Code moving values between the two shapes has to convert.
    /// </summary>
    public int GuildRegistrar { get; set; }
    public int GuildBanker { get; set; }
    public int Auction { get; set; }
    // Enemy designer
    public string AttackType { get; set; } = "";
    /// <summary>
    /// The enemy designer fields repeat CreatureDto's attack and debuff fields name for name,
    /// AttackType through DebuffDuration, so a request can carry one creature's combat settings
    /// without a nested object.
    /// </summary>
    public string Shot { get; set; } = "";
    public bool DebuffEnabled { get; set; }
    public string DebuffType { get; set; } = "";
    public float DebuffChance { get; set; }
    public float DebuffStrength { get; set; }
    public float DebuffDuration { get; set; }
    // Area weather
    public WeatherMode WeatherMode { get; set; }
    /// <summary>
    /// The duration is whole minutes as an int. It defaults to 0 like every other number here.
    /// </summary>
    public int WeatherDurationMinutes { get; set; }
    /// <summary>';'-separated DayOfWeek numbers.</summary>
    public string WeatherDays { get; set; } = "";
    public SocketSet SocketSet { get; set; }
}

public partial class GmReply
{
    public bool Ok { get; set; }
    public string Text { get; set; } = "";
    public string Detail { get; set; } = "";
    public string Notice { get; set; } = "";
    /// <summary>Player names, when the reply lists them.</summary>
    public List<string> Lines { get; set; } = new();
    /// <summary>Move the player to X, Z.</summary>
    public bool MoveMe { get; set; }
    /// <summary>
    /// X and Z hold the destination that MoveMe refers to. They default to 0, which is itself a
    /// valid position, so MoveMe is what marks them as meaningful.
    /// </summary>
    public float X { get; set; }
    public float Z { get; set; }
}

/// <summary>A creature template as the enemy designer edits it.</summary>
public partial class CreatureDto
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public bool Passive { get; set; }
    public float Hp { get; set; }
    public float Damage { get; set; }
    public float Armor { get; set; }
    public float GearChance { get; set; }
    public int CopperMin { get; set; }
    public int CopperMax { get; set; }
    public float CopperChance { get; set; }
    public List<CreatureDrop> Drops { get; set; } = new();
    public string Body { get; set; } = "";
    public string Archetype { get; set; } = "";
    public float Height { get; set; }
    /// <summary>
    /// Color starts as an empty array, not null, so its Length is always readable. The type itself
    /// fixes no component count.
    /// </summary>
    public float[] Color { get; set; } = Array.Empty<float>();
    public string ModelPath { get; set; } = "";
    public string AttackType { get; set; } = "";
    public string Shot { get; set; } = "";
    public bool DebuffEnabled { get; set; }
    public string DebuffType { get; set; } = "";
    public float DebuffChance { get; set; }
    public float DebuffStrength { get; set; }
    public float DebuffDuration { get; set; }
}

public partial class SpawnerDto
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Template { get; set; } = "";
    public int Level { get; set; }
    public int Count { get; set; }
    public float Respawn { get; set; }
    public float Radius { get; set; }
    public int Xp { get; set; }
    /// <summary>
    /// Enabled defaults to false, so a newly built SpawnerDto is off until something sets it.
    /// </summary>
    public bool Enabled { get; set; }
    public float X { get; set; }
    public float Z { get; set; }
}

/// <summary>An NPC as the NPC designer edits it. Empty colour rows are unauthored.</summary>
public partial class NpcEditDto
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public float X { get; set; }
    public float Z { get; set; }
    public string Greeting { get; set; } = "";
    public string ChatPre { get; set; } = "";
    public string ChatActive { get; set; } = "";
    public string ChatDone { get; set; } = "";
    public string ChatAfter { get; set; } = "";
    public bool Trainer { get; set; }
    public string ProfessionTrainer { get; set; } = "";
    public bool Auctioneer { get; set; }
    public bool Banker { get; set; }
    public bool GuildRegistrar { get; set; }
    public bool GuildBanker { get; set; }
    /// <summary>The wares, packed; empty when not a vendor.</summary>
    public string Shop { get; set; } = "";
    public string ModelPath { get; set; } = "";
    public string Look { get; set; } = "";
    public int Model { get; set; }
    public string Archetype { get; set; } = "";
    public float Height { get; set; }
    public int Gender { get; set; }
    public int Skin { get; set; }
    public int Hair { get; set; }
    public int HairColor { get; set; }
    public int Beard { get; set; }
    public int Build { get; set; }
    public int Top { get; set; }
    public int Cloth { get; set; }
    public int Pants { get; set; }
    public string PantsStyle { get; set; } = "";
    public int Boots { get; set; }
    public int Hat { get; set; }
    public int HatColor { get; set; }
    /// <summary>
    /// The six colour rows default to empty arrays, which is how they read as unauthored without
    /// any null checks.
    /// </summary>
    public float[] SkinRgb { get; set; } = Array.Empty<float>();
    public float[] HairRgb { get; set; } = Array.Empty<float>();
    public float[] TopRgb { get; set; } = Array.Empty<float>();
    public float[] PantsRgb { get; set; } = Array.Empty<float>();
    public float[] BootsRgb { get; set; } = Array.Empty<float>();
    public float[] HatRgb { get; set; } = Array.Empty<float>();
}

/// <summary>A quest as the quest designer edits it; Objectives[0] is the main goal.</summary>
public partial class QuestEditDto
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public string Type { get; set; } = "";
    public string TargetId { get; set; } = "";
    public int Count { get; set; }
    /// <summary>
    /// Objectives starts empty, so Objectives[0] exists only after an entry is added. Indexing the
    /// empty list throws ArgumentOutOfRangeException.
    /// </summary>
    public List<QuestObjective> Objectives { get; set; } = new();
    public int LevelReq { get; set; }
    public string Requires { get; set; } = "";
    public int Xp { get; set; }
    public int Copper { get; set; }
    public string RewardItem { get; set; } = "";
    public List<string> Rewards { get; set; } = new();
    public string Gives { get; set; } = "";
    public string Turns { get; set; } = "";
    public string ChatPre { get; set; } = "";
    public string ChatActive { get; set; } = "";
    public string ChatDone { get; set; } = "";
}
