/*
 * Message shapes for the running world: movement input and its acknowledgement, actors entering
 * and leaving view, the day cycle, zone and instance transfers, the zone's editable layout,
 * portals and dungeons. They are property bags with no behaviour. Collections, strings and arrays
 * start empty so receivers can read them without null checks. Several requests use a small byte Op
 * whose meanings are listed in their summaries.
 */
using System;
using System.Collections.Generic;

namespace Quaririx.Shared;

public partial class MoveRequest
{
    /// <summary>
    /// Seq is a uint, so a counter incremented in unchecked code wraps from 4294967295 back to 0.
    /// MoveAckDto carries the same field so an acknowledgement can name the input it answers.
    /// </summary>
    public uint Seq { get; set; }
    public float Forward { get; set; }
    public float Strafe { get; set; }
    public float Yaw { get; set; }
    public bool Jump { get; set; }
    public bool Dive { get; set; }
    public bool Sprint { get; set; }
    public bool Fly { get; set; }
    public bool God { get; set; }
}

public partial class MoveAckDto
{
    /// <summary>
    /// The Seq here lets the acknowledgement be matched to the MoveRequest with the same Seq value.
    /// </summary>
    public uint Seq { get; set; }
    public float X { get; set; }
    public float Z { get; set; }
    public float Air { get; set; }
    public float AirVel { get; set; }
    public float Speed { get; set; }
}

public partial class SpawnBatch
{
    public List<SpawnDto> Entities { get; set; } = new();
}

/// <summary>An actor entering view: players, NPCs, mobs and pets (Kind is an EntityKind byte).</summary>
public partial class SpawnDto
{
    public int Id { get; set; }
    /// <summary>
    /// Kind is a single byte, so any EntityKind value must fit in 0..255.
    /// </summary>
    public byte Kind { get; set; }
    public string Name { get; set; } = "";
    public string Template { get; set; } = "";
    public string ModelPath { get; set; } = "";
    public string Guild { get; set; } = "";
    public int Level { get; set; }
    public float Hp { get; set; }
    public float MaxHp { get; set; }
    public float X { get; set; }
    public float Z { get; set; }
    public float Yaw { get; set; }
    /// <summary>
    /// Anim, Mark and Status are raw bytes with a range of 0..255. Their meaning belongs to
    /// whatever reads them.
    /// </summary>
    public byte Anim { get; set; }
    public byte Mark { get; set; }
    public byte Status { get; set; }
    public string MountItemId { get; set; } = "";
    public string Transform { get; set; } = "";
    public int OwnerEntityId { get; set; }
    /// <summary>
    /// Colors defaults to an empty array rather than null. Its length is not fixed by the type.
    /// </summary>
    public byte[] Colors { get; set; } = Array.Empty<byte>();
}

public partial class DespawnDto
{
    public int Id { get; set; }
}

public partial class DayDto
{
    /// <summary>
    /// All of the day cycle's timing values are floats. DayMinutes, NightMinutes and FadeMinutes
    /// are in minutes, as their names state.
    /// </summary>
    public float Clock { get; set; }
    public float DayMinutes { get; set; }
    public float NightMinutes { get; set; }
    public float FadeMinutes { get; set; }
    public bool IsDungeon { get; set; }
    public float LightLevel { get; set; }
    public string LightColor { get; set; } = "";
    public float Fog { get; set; }
}

public partial class ZoneTransferDto
{
    public string ZoneId { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// InstanceId defaults to 0, like every int here.
    /// </summary>
    public int InstanceId { get; set; }
    public bool IsDungeon { get; set; }
    public float X { get; set; }
    public float Z { get; set; }
    public float Yaw { get; set; }
}

/// <summary>The zone's whole editable layout, sent on entry and after every staff edit.</summary>
public partial class WorldEditDto
{
    /// <summary>
    /// Every list starts empty, so a category with nothing in it reads as zero entries rather than
    /// null.
    /// </summary>
    public List<BuildingDto> Buildings { get; set; } = new();
    public List<PropDto> Props { get; set; } = new();
    public List<PathStamp> Paths { get; set; } = new();
    public List<TerrainEdit> Terrain { get; set; } = new();
    public List<WaterBody> Waters { get; set; } = new();
    public List<FlatStamp> Flats { get; set; } = new();
    public List<TownDef> Towns { get; set; } = new();
    public List<GatherDef> Gathers { get; set; } = new();
    public List<WorkstationDef> Workstations { get; set; } = new();
    public List<ProfessionNodeDef> ProfessionNodes { get; set; } = new();
    public List<QuestEditDto> Quests { get; set; } = new();
    public List<TextureDef> Textures { get; set; } = new();
    public List<CreatureDto> Creatures { get; set; } = new();
    public List<SpawnerDto> Spawners { get; set; } = new();
    public List<NpcEditDto> Npcs { get; set; } = new();
}

/// <summary>One terrain edit stamped live.</summary>
public partial class TerrainDto
{
    public string Kind { get; set; } = "";
    public string Shape { get; set; } = "";
    public float X { get; set; }
    public float Z { get; set; }
    /// <summary>
    /// X2 and Z2 sit beside X and Z as a second coordinate pair. All four default to 0.
    /// </summary>
    public float X2 { get; set; }
    public float Z2 { get; set; }
    public float Radius { get; set; }
    public float Amount { get; set; }
    public float Yaw { get; set; }
    public int Order { get; set; }
    public float Opacity { get; set; }
    public float Target { get; set; }
}

public partial class PropStampDto
{
    public string ZoneId { get; set; } = "";
    /// <summary>
    /// Prop is created on construction, so a new PropStampDto already carries a PropDto with its
    /// scale defaults of 1.
    /// </summary>
    public PropDto Prop { get; set; } = new();
    /// <summary>
    /// Remove defaults to false.
    /// </summary>
    public bool Remove { get; set; }
}

public partial class PortalDto
{
    public string GateId { get; set; } = "";
    public string Name { get; set; } = "";
    public bool Locked { get; set; }
    public int UnlockCost { get; set; }
    /// <summary>
    /// Destinations starts empty. Each entry carries its own Cost, separate from the gate's
    /// UnlockCost.
    /// </summary>
    public List<PortalDestinationDto> Destinations { get; set; } = new();
    /// <summary>Set when the player was carried to another gate of the same zone.</summary>
    public bool Traveled { get; set; }
    public float X { get; set; }
    public float Z { get; set; }
}

public partial class PortalDestinationDto
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public int Cost { get; set; }
}

/// <summary>Op 1 unlocks the gate, 2 travels to DestId.</summary>
public partial class PortalRequest
{
    public string GateId { get; set; } = "";
    public string DestId { get; set; } = "";
    /// <summary>
    /// Only 1 and 2 are given meanings; a byte Op left at its default is 0.
    /// </summary>
    public byte Op { get; set; }
}

public partial class DungeonInfoDto
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public int RequiredLevel { get; set; }
    public int RecommendedLevel { get; set; }
    public bool IsReturn { get; set; }
}

/// <summary>Op 1 enters, 2 leaves, 3 cancels.</summary>
public partial class DungeonRequest
{
    public string DungeonId { get; set; } = "";
    /// <summary>
    /// 0, the default, is not one of the listed operations.
    /// </summary>
    public byte Op { get; set; }
}

public partial class DungeonCatalogDto
{
    public List<DungeonEditDto> Dungeons { get; set; } = new();
}

public partial class DungeonEditDto
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public int RequiredLevel { get; set; }
    public int RecommendedLevel { get; set; }
    public bool InstanceEnabled { get; set; }
    /// <summary>
    /// The entrance, return, spawn and respawn points are each stored as a separate X/Z float pair
    /// with no height.
    /// </summary>
    public float EntranceX { get; set; }
    public float EntranceZ { get; set; }
    public float ReturnX { get; set; }
    public float ReturnZ { get; set; }
    public float SpawnX { get; set; }
    public float SpawnZ { get; set; }
    public float RespawnX { get; set; }
    public float RespawnZ { get; set; }
    public float LightLevel { get; set; }
    public string LightColor { get; set; } = "";
    public float Fog { get; set; }
    public bool MapLoaded { get; set; }
    public float MapSize { get; set; }
    /// <summary>
    /// EntranceProps, ReturnPortals and SpawnCount are plain int counts, 0 by default.
    /// </summary>
    public int EntranceProps { get; set; }
    public int ReturnPortals { get; set; }
    public int SpawnCount { get; set; }
}
