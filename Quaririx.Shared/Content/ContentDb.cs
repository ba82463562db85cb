using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Quaririx.Shared;

/// <summary>
/// A loaded content folder: zone.json (the overworld, and the marker of the folder), one file per
/// row type (see <see cref="Registry"/>) and lootrules.json.
/// </summary>
public partial class ContentDb
{
    public const string ZoneFile = "zone.json";
    public const string LootRulesFile = "lootrules.json";

    public string Dir { get; private set; } = "";
    public Registry Registry { get; } = Registry.Standard();

    public ZoneDef Zone { get; set; } = new();
    public LootRules LootRules { get; set; } = new();

    public Dictionary<string, ItemDef> Items { get; } = NewMap<ItemDef>();
    public Dictionary<string, QuestDef> Quests { get; } = NewMap<QuestDef>();
    public Dictionary<string, NpcDef> Npcs { get; } = NewMap<NpcDef>();
    public Dictionary<string, CreatureDef> Creatures { get; } = NewMap<CreatureDef>();
    public Dictionary<string, ClassDef> Classes { get; } = NewMap<ClassDef>();
    public Dictionary<string, SkillDef> Skills { get; } = NewMap<SkillDef>();
    public Dictionary<string, PetDef> Pets { get; } = NewMap<PetDef>();
    public Dictionary<string, DungeonDef> Dungeons { get; } = NewMap<DungeonDef>();
    public Dictionary<string, RecipeDef> Recipes { get; } = NewMap<RecipeDef>();

    public HashSet<string> RemovedItem { get; } = NewSet();
    public HashSet<string> RemovedQuest { get; } = NewSet();
    public HashSet<string> RemovedNpc { get; } = NewSet();
    public HashSet<string> RemovedCreature { get; } = NewSet();
    public HashSet<string> RemovedClass { get; } = NewSet();
    public HashSet<string> RemovedSkill { get; } = NewSet();
    public HashSet<string> RemovedPet { get; } = NewSet();
    public HashSet<string> RemovedDungeon { get; } = NewSet();
    public HashSet<string> RemovedRecipe { get; } = NewSet();

    /// <summary>
    /// Reads a content folder. zone.json must exist; a missing row file gives an empty type;
    /// a file that is not valid JSON for its rows throws InvalidDataException naming the file.
    /// </summary>
    public static ContentDb Load(string dir)
    {
        var zonePath = Path.Combine(dir ?? "", ZoneFile);
        if (!File.Exists(zonePath)) throw new FileNotFoundException($"No {ZoneFile} in {dir}.", zonePath);
        var db = new ContentDb { Dir = dir };
        db.Zone = Read<ZoneDef>(zonePath) ?? new ZoneDef();
        foreach (var type in db.Registry.Types) type.Load(db);
        var rulesPath = Path.Combine(dir, LootRulesFile);
        if (File.Exists(rulesPath)) db.LootRules = Read<LootRules>(rulesPath) ?? new LootRules();
        LootRules.Active = db.LootRules;
        LootRules.Classes = db.Classes;
        return db;
    }

    /// <summary>The test realm's zone id.</summary>
    public const string TestRealmId = "testrealm";
    private ZoneDef _testRealm;

    /// <summary>
    /// The map of a zone id: a dungeon's own map, the test realm (flat, bare and empty, the
    /// overworld's size and spawn; one map for the run), or the overworld under its id; else null.
    /// </summary>
    public ZoneDef ZoneMap(string zoneId)
    {
        if (string.IsNullOrEmpty(zoneId)) return null;
        if (Dungeons.TryGetValue(zoneId, out var dungeon)) return dungeon.Map;
        if (zoneId.Equals(TestRealmId, StringComparison.OrdinalIgnoreCase))
            return _testRealm ??= new ZoneDef
            {
                Id = TestRealmId, Name = "Test Realm", Size = Zone.Size, SpawnX = Zone.SpawnX, SpawnZ = Zone.SpawnZ,
                Indoor = true, Bare = true, // Indoor keeps the ground flat (Heightfield.Base).
            };
        return zoneId.Equals(Zone.Id, StringComparison.OrdinalIgnoreCase) ? Zone : null;
    }

    public bool IsDungeon(string zoneId) => !string.IsNullOrEmpty(zoneId) && Dungeons.ContainsKey(zoneId);

    private static T Read<T>(string path)
    {
        try { return JsonSerializer.Deserialize<T>(File.ReadAllText(path), ContentJson.ReadOptions); }
        catch (JsonException ex) { throw new InvalidDataException($"{Path.GetFileName(path)}: {ex.Message}", ex); }
    }

    private static Dictionary<string, T> NewMap<T>() => new(StringComparer.OrdinalIgnoreCase);
    private static HashSet<string> NewSet() => new(StringComparer.OrdinalIgnoreCase);
}
