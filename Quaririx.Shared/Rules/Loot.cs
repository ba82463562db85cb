using System;
using System.Collections.Generic;

namespace Quaririx.Shared;

/// <summary>How a party shares loot.</summary>
public enum LootMode
{
    FreeForAll,
    RoundRobin,
    GroupLoot,
    MasterLoot,
}

/// <summary>The party loot modes in the order the party panel cycles them, with their wire ids and labels.</summary>
public static partial class LootModes
{
    public static readonly LootMode[] All = { LootMode.FreeForAll, LootMode.RoundRobin, LootMode.GroupLoot, LootMode.MasterLoot };

    private static readonly string[] Ids = { "ffa", "roundrobin", "group", "master" };
    private static readonly string[] Labels = { "Free for All", "Round Robin", "Group Loot", "Master Loot" };

    /// <summary>The id PartyRequest.LootMode and PartyDto.LootMode carry.</summary>
    public static string Id(LootMode mode) => Ids[Index(mode)];

    public static string Label(LootMode mode) => Labels[Index(mode)];

    /// <summary>Reads an id (or the mode's name), ignoring case; anything else gives the fallback.</summary>
    public static LootMode Parse(string text, LootMode fallback)
    {
        var t = (text ?? "").Trim();
        for (int i = 0; i < All.Length; i++)
            if (t.Equals(Ids[i], StringComparison.OrdinalIgnoreCase) || t.Equals(All[i].ToString(), StringComparison.OrdinalIgnoreCase))
                return All[i];
        return fallback;
    }

    private static int Index(LootMode mode)
    {
        int i = Array.IndexOf(All, mode);
        return i < 0 ? 0 : i;
    }
}

/// <summary>
/// Need-or-greed rolls and who may roll Need. Loaded from lootrules.json (ContentDb.Load sets
/// Active and Classes); the class lists there are the fallback when a class names none itself.
/// </summary>
public partial class LootRules
{
    public static LootRules Active { get; set; } = new();

    /// <summary>The loaded classes, for their ArmorProficiency and WeaponProficiency.</summary>
    public static Dictionary<string, ClassDef> Classes { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>How long a roll stays open, in seconds.</summary>
    public float RollSeconds { get; set; } = 60f;

    /// <summary>Class id to the armour classes (cloth, leather, mail, plate) it wears.</summary>
    public Dictionary<string, List<string>> ArmorProficiency { get; set; } = new(StringComparer.OrdinalIgnoreCase)
    {
        ["warrior"] = new() { "cloth", "leather", "mail", "plate" },
        ["ranger"] = new() { "cloth", "leather", "mail" },
        ["mage"] = new() { "cloth" },
        ["cleric"] = new() { "cloth", "leather", "mail" },
    };

    /// <summary>Class id to the weapon types it wields.</summary>
    public Dictionary<string, List<string>> WeaponProficiency { get; set; } = new(StringComparer.OrdinalIgnoreCase)
    {
        ["warrior"] = new() { "sword", "axe", "mace", "dagger", "bow", "shield" },
        ["ranger"] = new() { "bow", "sword", "axe", "dagger" },
        ["mage"] = new() { "staff", "wand", "dagger", "orb" },
        ["cleric"] = new() { "mace", "staff", "wand", "shield", "book" },
    };

    /// <summary>Whether only some classes may use the item: it names classes, an armour class or a weapon type.</summary>
    public static bool IsRestricted(ItemDef item) =>
        item != null && (item.EquipClasses.Count > 0 || item.ArmorClass.Length > 0 || item.WeaponType.Length > 0);

    /// <summary>
    /// Whether the class may use (and roll Need on) the item: it must be among the item's
    /// EquipClasses when those are set, and proficient in its armour class and weapon type. A class
    /// with no proficiency list on either side is not held back on that count.
    /// </summary>
    public static bool CanEquip(string classId, ItemDef item)
    {
        if (item == null) return false;
        if (item.EquipClasses.Count > 0 && !Has(item.EquipClasses, classId)) return false;
        Classes.TryGetValue(classId ?? "", out var cls);
        var rules = Active ?? new LootRules();
        return Proficient(cls?.ArmorProficiency, rules.ArmorProficiency, classId, item.ArmorClass)
            && Proficient(cls?.WeaponProficiency, rules.WeaponProficiency, classId, item.WeaponType);
    }

    private static bool Proficient(List<string> own, Dictionary<string, List<string>> fallback, string classId, string kind)
    {
        if (kind.Length == 0) return true;
        var list = own is { Count: > 0 } ? own : Find(fallback, classId);
        return list == null || list.Count == 0 || Has(list, kind);
    }

    private static List<string> Find(Dictionary<string, List<string>> map, string key)
    {
        if (map == null) return null;
        foreach (var pair in map)
            if (string.Equals(pair.Key, key, StringComparison.OrdinalIgnoreCase)) return pair.Value;
        return null;
    }

    private static bool Has(List<string> list, string value)
    {
        foreach (var s in list)
            if (string.Equals(s, value, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }
}
