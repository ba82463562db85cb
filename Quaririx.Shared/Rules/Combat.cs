using System;

namespace Quaririx.Shared;

/// <summary>What a CombatDto reports; CombatDto.Kind carries the byte.</summary>
public enum CombatKind : byte
{
    /// <summary>Damage dealt or taken; floats the amount.</summary>
    PlayerDamage = 0,
    /// <summary>Something lost (coin, an item, durability).</summary>
    Loss = 1,
    Heal = 2,
    Miss = 3,
    /// <summary>A banner message (Text), never floated.</summary>
    Notice = 4,
    CoinGain = 5,
    /// <summary>A killing blow.</summary>
    Fatal = 6,
    PetXp = 7,
    LootGain = 8,
    DebuffDamage = 9,
    DebuffHeal = 10,
}

/// <summary>What a spawned entity is; SpawnDto.Kind carries the byte (the ActorKind values).</summary>
public enum EntityKind : byte
{
    Player = 1,
    Npc = 2,
    Monster = 3,
    Corpse = 4,
    Projectile = 5,
    Pet = 6,
}

/// <summary>Actor kinds as constants, for comparisons and switches over an actor's Kind.</summary>
public static partial class ActorKind
{
    public const byte Player = 1;
    /// <summary>A townsperson; its Template is the NPC id.</summary>
    public const byte Npc = 2;
    /// <summary>An NPC placed from the NPC designer: the same kind as Npc.</summary>
    public const byte NpcActor = Npc;
    public const byte Monster = 3;
    public const byte Mob = Monster;
    /// <summary>A body left behind (lootable when marked); its Template is the creature id.</summary>
    public const byte NpcBody = 4;
    /// <summary>A projectile or a world effect (shockwave, trap ...).</summary>
    public const byte Projectile = 5;
    public const byte Pet = 6;
}

/// <summary>Actor animation states (snapshot Anim byte).</summary>
public enum Anim : byte
{
    Idle = 0,
    Walk = 1,
    Dead = 3,
    Attack = 4,
    Air = 5,
}

/// <summary>How dangerous a creature is to a player, by level gap: 0 trivial .. 4 deadly.</summary>
public static partial class Threat
{
    public static int Of(int playerLevel, int mobLevel)
    {
        int gap = mobLevel - playerLevel;
        if (gap >= 5) return 4;
        if (gap >= 3) return 3;
        if (gap >= -2) return 2;
        if (gap >= -7) return 1;
        return 0;
    }

    /// <summary>Gray, green, yellow, orange, red.</summary>
    public static (float r, float g, float b) Rgb(int tier) => tier switch
    {
        <= 0 => (0.6f, 0.6f, 0.6f),
        1 => (0.25f, 0.85f, 0.25f),
        2 => (1f, 0.85f, 0.1f),
        3 => (1f, 0.5f, 0.1f),
        _ => (1f, 0.15f, 0.1f),
    };
}

/// <summary>The debuffs a creature can apply on hit, in cycling order.</summary>
public static partial class Debuffs
{
    private static readonly string[] Ids = { "poison", "burn", "mana_drain", "weaken", "root" };
    private static readonly string[] Labels = { "Poison", "Burn", "Mana Drain", "Weaken", "Root" };

    /// <summary>The index of an id, ignoring case; -1 when unknown.</summary>
    public static int IndexOf(string id) => Find(Ids, id);

    /// <summary>The id at an index, wrapping, so IdAt(IndexOf(x) + 1) cycles.</summary>
    public static string IdAt(int index) => Ids[NpcLooks.Wrap(index, Ids.Length)];

    public static string Label(int index) => index >= 0 && index < Labels.Length ? Labels[index] : "Custom";

    internal static int Find(string[] ids, string id)
    {
        for (int i = 0; i < ids.Length; i++)
            if (string.Equals(ids[i], id, StringComparison.OrdinalIgnoreCase)) return i;
        return -1;
    }

}

/// <summary>The projectiles a ranged creature can fire, in cycling order.</summary>
public static partial class RangedShots
{
    private static readonly string[] Ids = { "arrow", "poison_arrow", "explosive_arrow", "firebolt", "frostbolt", "arcane", "smite" };
    private static readonly string[] Labels = { "Arrow", "Poison Arrow", "Explosive Arrow", "Firebolt", "Frostbolt", "Arcane Bolt", "Smite" };

    public static int IndexOf(string id) => Debuffs.Find(Ids, id);

    public static string IdAt(int index) => Ids[NpcLooks.Wrap(index, Ids.Length)];

    public static string Label(int index) => index >= 0 && index < Labels.Length ? Labels[index] : "Custom";
}
