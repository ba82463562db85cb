using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Quaririx.Shared;

/// <summary>One kind of content row, kept in its own file {Name}.json as a JSON array.</summary>
public partial interface IContentType
{
    /// <summary>Singular, lower case: "item" is item.json, ContentDb.Items and RemovedItem.</summary>
    string Name { get; }
    string Label { get; }
    Type RowType { get; }
    IEnumerable<object> Rows(ContentDb db);
    void Load(ContentDb db);
    void Save(ContentDb db);
}

public partial class ContentType<T> : IContentType where T : class
{
    private readonly Func<ContentDb, Dictionary<string, T>> _map;
    private readonly Func<ContentDb, HashSet<string>> _removed;
    private readonly Func<T, string> _id;

    public ContentType(string name, string label, Func<ContentDb, Dictionary<string, T>> map,
        Func<ContentDb, HashSet<string>> removed, Func<T, string> id)
    {
        Name = name;
        Label = label;
        _map = map;
        _removed = removed;
        _id = id;
    }

    public string Name { get; }
    public string Label { get; }
    public Type RowType => typeof(T);
    public string FileName => Name + ".json";

    public IEnumerable<object> Rows(ContentDb db) => _map(db).Values;

    /// <summary>Reads the file into the map; a missing file leaves the type empty.</summary>
    public void Load(ContentDb db)
    {
        var map = _map(db);
        map.Clear();
        _removed(db).Clear();
        var path = Path.Combine(db.Dir, FileName);
        if (!File.Exists(path)) return;
        List<T> rows;
        try { rows = JsonSerializer.Deserialize<List<T>>(File.ReadAllText(path), ContentJson.ReadOptions); }
        catch (JsonException ex) { throw new InvalidDataException($"{FileName}: {ex.Message}", ex); }
        foreach (var row in rows ?? new List<T>())
        {
            if (row == null) continue;
            var id = _id(row) ?? "";
            if (id.Length == 0) throw new InvalidDataException($"{FileName}: a row has no id.");
            if (map.ContainsKey(id)) throw new InvalidDataException($"{FileName}: the id {id} is used twice.");
            map[id] = row;
        }
    }

    /// <summary>Writes every row back to the file; deleted ids are gone from it after this.</summary>
    public void Save(ContentDb db)
    {
        var rows = _map(db).Values.ToList();
        var path = Path.Combine(db.Dir, FileName);
        var temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(rows, ContentJson.WriteOptions));
        if (File.Exists(path)) File.Delete(path);
        File.Move(temp, path);
        _removed(db).Clear();
    }
}

/// <summary>The content types in the order the editor lists them.</summary>
public partial class Registry
{
    private readonly List<IContentType> _types = new();

    public Registry(IEnumerable<IContentType> types) => _types.AddRange(types);

    public IReadOnlyList<IContentType> Types => _types;

    public IContentType ByName(string name) =>
        _types.FirstOrDefault(t => t.Name.Equals(name ?? "", StringComparison.OrdinalIgnoreCase));

    public void SaveAll(ContentDb db)
    {
        foreach (var type in _types) type.Save(db);
    }

    /// <summary>Every row type the content folder holds in a file of its own.</summary>
    public static Registry Standard() => new(new IContentType[]
    {
        new ContentType<ItemDef>("item", "Items", db => db.Items, db => db.RemovedItem, r => r.Id),
        new ContentType<QuestDef>("quest", "Quests", db => db.Quests, db => db.RemovedQuest, r => r.Id),
        new ContentType<NpcDef>("npc", "NPCs", db => db.Npcs, db => db.RemovedNpc, r => r.Id),
        new ContentType<CreatureDef>("creature", "Creatures", db => db.Creatures, db => db.RemovedCreature, r => r.Id),
        new ContentType<ClassDef>("class", "Classes", db => db.Classes, db => db.RemovedClass, r => r.Id),
        new ContentType<SkillDef>("skill", "Skills", db => db.Skills, db => db.RemovedSkill, r => r.Id),
        new ContentType<PetDef>("pet", "Pets", db => db.Pets, db => db.RemovedPet, r => r.Id),
        new ContentType<DungeonDef>("dungeon", "Dungeons", db => db.Dungeons, db => db.RemovedDungeon, r => r.Id),
        new ContentType<RecipeDef>("recipe", "Recipes", db => db.Recipes, db => db.RemovedRecipe, r => r.Id),
    });
}
