using System;
using System.Collections.Generic;

namespace Quaririx.Shared;

/// <summary>A profession: the tool its gathering takes, or the workstation its crafting needs.</summary>
public partial class Profession
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>The item the character holds while gathering; empty for crafts.</summary>
    public string ToolItemId { get; set; } = "";
    /// <summary>The workstation kind crafting stands at; empty for gathering.</summary>
    public string Workstation { get; set; } = "";
}

public static partial class Professions
{
    public static readonly Profession[] All =
    {
        new() { Id = "mining", Name = "Mining", ToolItemId = "pickaxe" },
        new() { Id = "herbalism", Name = "Herbalism", ToolItemId = "trowel" },
        new() { Id = "cooking", Name = "Cooking", Workstation = "campfire" },
        new() { Id = "blacksmithing", Name = "Blacksmithing", Workstation = "forge" },
        new() { Id = "alchemy", Name = "Alchemy", Workstation = "alchemy_table" },
        new() { Id = "tailoring", Name = "Tailoring", Workstation = "loom" },
        new() { Id = "leatherworking", Name = "Leatherworking", Workstation = "tanning_rack" },
    };

    /// <summary>The profession with that id, ignoring case; null when none.</summary>
    public static Profession Find(string id)
    {
        foreach (var p in All)
            if (string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase)) return p;
        return null;
    }

    /// <summary>The display name; an unknown id is shown as it is.</summary>
    public static string Name(string id) => Find(id)?.Name ?? id ?? "";
}

/// <summary>One tier of a gathering profession: the node's resource, and the skill it takes.</summary>
public partial class ProfessionTier
{
    /// <summary>Tier key: art pools are filed under it (mining also under Id + "_ore").</summary>
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Profession { get; set; } = "";
    /// <summary>The node's Kind: "ore" or "herb".</summary>
    public string Kind { get; set; } = "";
    /// <summary>What the node yields; also the builder brush id that places it.</summary>
    public string ItemId { get; set; } = "";
    public int SkillReq { get; set; }
}

public static partial class ProfessionTiers
{
    public static readonly ProfessionTier[] Mining =
    {
        Ore("copper", "Copper Vein", 1), Ore("iron", "Iron Vein", 50),
        Ore("silver", "Silver Vein", 100), Ore("gold", "Gold Vein", 150),
    };

    public static readonly ProfessionTier[] Herbalism =
    {
        Herb("meadowleaf", "Meadowleaf", 1), Herb("sunpetal", "Sunpetal", 50),
        Herb("nightshade", "Nightshade", 100), Herb("frostbloom", "Frostbloom", 150),
    };

    private static ProfessionTier Ore(string id, string name, int skill) =>
        new() { Id = id, Name = name, Profession = "mining", Kind = "ore", ItemId = id + "_ore", SkillReq = skill };

    private static ProfessionTier Herb(string id, string name, int skill) =>
        new() { Id = id, Name = name, Profession = "herbalism", Kind = "herb", ItemId = id, SkillReq = skill };
}

/// <summary>The profession nodes a builder can place, by brush id.</summary>
public static partial class ProfessionNodes
{
    /// <summary>The tier a brush id (the tier's item id, or its key) places; null when it is no node.</summary>
    public static ProfessionTier Find(string brush)
    {
        foreach (var list in new[] { ProfessionTiers.Mining, ProfessionTiers.Herbalism })
            foreach (var t in list)
                if (string.Equals(t.ItemId, brush, StringComparison.OrdinalIgnoreCase) || string.Equals(t.Id, brush, StringComparison.OrdinalIgnoreCase))
                    return t;
        return null;
    }
}

public partial class CookingRank
{
    public string Name { get; set; } = "";
    /// <summary>Training cost in copper.</summary>
    public int Cost { get; set; }
}

/// <summary>The cooking ranks, first to last; DialogDto.CookingRankIndex indexes them.</summary>
public static partial class CookingRanks
{
    public static readonly CookingRank[] All =
    {
        new() { Name = "Novice" }, new() { Name = "Apprentice", Cost = 500 }, new() { Name = "Journeyman", Cost = 2500 },
        new() { Name = "Expert", Cost = 10000 }, new() { Name = "Master", Cost = 40000 },
    };
}

/// <summary>Collectible kinds (GatherDef.Kind) a builder can place.</summary>
public static partial class GatherKinds
{
    public static readonly string[] All =
    {
        "bloom", "cap", "berry", "root", "reed_clump", "fern_clump", "herb", "nettle", "thistle", "clover",
        "feather", "coin", "page", "shard", "locket", "token", "satchel", "idol",
    };

    public static bool Is(string kind) => Array.IndexOf(All, kind) >= 0;
}

/// <summary>Crafting workstation kinds (WorkstationDef.Kind) and their names.</summary>
public static partial class Workstations
{
    public static readonly (string Kind, string Name)[] All =
    {
        ("forge", "Forge"), ("alchemy_table", "Alchemy Table"), ("loom", "Loom"),
        ("tanning_rack", "Tanning Rack"), ("campfire", "Campfire"),
    };

    public static bool IsKind(string kind)
    {
        foreach (var w in All)
            if (w.Kind == kind) return true;
        return false;
    }

    /// <summary>The station's name; "None" for no station, an unknown kind as it is.</summary>
    public static string Name(string kind)
    {
        if (string.IsNullOrEmpty(kind)) return "None";
        foreach (var w in All)
            if (w.Kind.Equals(kind, StringComparison.OrdinalIgnoreCase)) return w.Name;
        return kind;
    }
}
