using Quaririx.Shared;

namespace Quaririx.Editor;

/// <summary>The ids a reference property may name, read from the loaded content for the grid's dropdowns and checklists.</summary>
internal static class ReferenceCatalog
{
    /// <summary>Set by the form after loading and after Revert.</summary>
    public static ContentDb Content { get; set; }

    /// <summary>The known ids, sorted, for this property of this row type; empty for a free-text property.</summary>
    public static string[] For(Type rowType, string property)
    {
        var db = Content;
        if (db == null) return Array.Empty<string>();
        IEnumerable<string> ids = property switch
        {
            "ItemId" or "RewardItem" or "Rewards" or "StarterItems" or "Shop" or "ResultItemId" => db.Items.Keys,
            "Requires" or "QuestsGive" or "QuestsTurnIn" => db.Quests.Keys,
            "ClassId" or "EquipClasses" => db.Classes.Keys,
            "StarterSkill" => db.Skills.Keys,
            "ZoneId" => db.Dungeons.Keys,
            "Profession" or "ProfessionTrainer" => Professions.All.Select(p => p.Id),
            "PetUnlockId" => db.Pets.Keys,
            "ArmorClass" or "ArmorProficiency" => db.LootRules.ArmorProficiency.Values.SelectMany(v => v),
            "WeaponType" or "WeaponProficiency" => db.LootRules.WeaponProficiency.Values.SelectMany(v => v),
            // A quest objective tracks a creature (kill), an item (collect, loot) or an NPC (talk).
            "TargetId" when rowType == typeof(QuestDef) || rowType == typeof(QuestObjective)
                => db.Creatures.Keys.Concat(db.Items.Keys).Concat(db.Npcs.Keys),
            _ => null,
        };
        if (ids == null) return Array.Empty<string>();
        return ids.Where(id => !string.IsNullOrEmpty(id)).Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(id => id, StringComparer.OrdinalIgnoreCase).ToArray();
    }
}
