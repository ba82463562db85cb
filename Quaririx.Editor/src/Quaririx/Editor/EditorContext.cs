using System.Text.Json;
using Quaririx.Shared;

namespace Quaririx.Editor;

/// <summary>The whole editable world, held as <see cref="ContentDb"/>.</summary>
internal sealed class EditorContext
{
    public string ContentDir { get; }
    public ContentDb Content { get; private set; }

    /// <summary>
    /// Only built through TryOpen, so an instance always holds a loaded content folder.
    /// </summary>
    private EditorContext(string contentDir, ContentDb content)
    {
        ContentDir = contentDir;
        Content = content;
    }

    /// <summary>
    /// Locate and load a content folder. Returns null with a human-readable
    /// explanation poised to be shown, rather than throwing.
    /// </summary>
    public static EditorContext TryOpen(string? content, Action<string> error)
    {
        // With no explicit path, the folder is searched for upward from the binary.
        var dir = content ?? FindContent();
        // zone.json is the marker that decides whether a folder counts as content at all.
        if (!File.Exists(Path.Combine(dir, "zone.json")))
        {
            error($"No content/zone.json under {dir}.");
            error("Pass --content <path to content folder>.");
            return null;
        }
        try
        {
            var db = ContentDb.Load(dir);
            return new EditorContext(dir, db);
        }
        catch (Exception ex)
        {
            error("Could not load content: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Replaces the whole database, so any row object held from before the reload is detached from
    /// it.
    /// </summary>
    public void Reload() => Content = ContentDb.Load(ContentDir);

    /// <summary>Write one content type back to its JSON file.</summary>
    public bool SaveType(string name)
    {
        var type = Content.Registry.ByName(name);
        if (type == null) return false;
        type.Save(Content);
        return true;
    }

    /// <summary>Write every type.</summary>
    public void SaveAll() => Content.Registry.SaveAll(Content);

    /// <summary>The dictionary on a <see cref="ContentDb"/> holding rows of this type.</summary>
    public System.Collections.IDictionary Map(Type rowType)
    {
        // Finds the map by its shape, Dictionary<string, rowType>, so a second property of the
        // same shape would never be reached.
        foreach (var prop in Content.GetType().GetProperties(System.Reflection.BindingFlags.Public
                                                            | System.Reflection.BindingFlags.Instance))
        {
            var t = prop.PropertyType;
            if (!t.IsGenericType || t.GetGenericTypeDefinition() != typeof(Dictionary<,>)) continue;
            var args = t.GetGenericArguments();
            if (args[0] == typeof(string) && args[1] == rowType)
                return prop.GetValue(Content) as System.Collections.IDictionary;
        }
        return null;
    }

    /// <summary>Add a new row of the given type with a fresh id.</summary>
    public object NewRow(Type rowType)
    {
        var map = Map(rowType);
        if (map == null) return null;
        // Needs a public parameterless constructor on the row type.
        var row = Activator.CreateInstance(rowType);
        // For a type named ItemDef this gives new_item, then new_item_2, new_item_3 while those
        // are taken.
        var id = UniqueId(map, BaseId(rowType));
        SetId(row, id);
        map[id] = row;
        return row;
    }

    /// <summary>Copy an existing row under a fresh id.</summary>
    public object Duplicate(object row)
    {
        var rowType = row.GetType();
        var map = Map(rowType);
        if (map == null) return null;
        // A JSON round trip makes a deep copy, so editing the copy cannot reach lists shared with
        // the source row.
        var copy = JsonSerializer.Deserialize(
            JsonSerializer.Serialize(row, ContentJson.WriteOptions),
            rowType, ContentJson.ReadOptions);
        // Copying sword gives sword_copy, or sword_copy_2 when that already exists.
        var id = UniqueId(map, RowId(row) + "_copy");
        SetId(copy, id);
        map[id] = copy;
        return copy;
    }

    public bool Delete(string typeName, string id)
    {
        var type = Content.Registry.ByName(typeName);
        if (type == null) return false;
        var map = Map(type.RowType);
        if (map == null || !map.Contains(id)) return false;
        map.Remove(id);
        // The id is recorded in the matching RemovedX set, if one exists, so a save can also drop
        // it from disk; types without that set skip this.
        var removed = RemovedSet(typeName);
        removed?.Add(id);
        return true;
    }

    /// <summary>
    /// Re-key a map so each entry is filed under its own <c>Id</c>. Returns
    /// null when the map is in order, or a reason the save cannot be done.
    /// </summary>
    public string NormalizeKeys(string typeName)
    {
        var type = Content.Registry.ByName(typeName);
        if (type == null) return null;
        var map = Map(type.RowType);
        if (map == null) return null;

        // Rows are gathered before the clear, since the map cannot be changed while it is being
        // walked.
        var rows = new List<object>();
        var original = new List<System.Collections.DictionaryEntry>();
        foreach (System.Collections.DictionaryEntry e in map)
        {
            original.Add(e);
            if (e.Value != null) rows.Add(e.Value);
        }

        bool changed = false;
        foreach (var row in rows)
            if (!RowId(row).Equals(KeyFor(map, row), StringComparison.OrdinalIgnoreCase))
            { changed = true; break; }
        // When no row is filed under another id, the map is left exactly as it was.
        if (!changed) return null;

        map.Clear();
        string issue = null;
        foreach (var row in rows)
        {
            var id = RowId(row);
            // Stops at the first problem, leaving the map half rebuilt until the restore below.
            if (id.Length == 0) { issue = "A row has an empty id."; break; }
            if (map.Contains(id))
            { issue = $"Two rows now share the id {id}."; break; }
            map[id] = row;
        }
        if (issue != null)
        {
            // On any issue the original keys and rows are put back, so a refused save leaves the
            // map unchanged.
            map.Clear();
            foreach (var e in original) map[e.Key] = e.Value;
        }
        return issue;
    }

    /// <summary>
    /// Looks the row up by reference, so each call walks the whole map.
    /// </summary>
    private static string KeyFor(System.Collections.IDictionary map, object row)
    {
        foreach (System.Collections.DictionaryEntry e in map)
            if (e.Value == row) return e.Key.ToString() ?? "";
        return "";
    }

    /// <summary>The <c>HashSet&lt;string&gt;</c> on <see cref="ContentDb"/> for deleted ids of this type.</summary>
    private HashSet<string> RemovedSet(string typeName)
    {
        if (typeName.Length == 0) return null;
        // For a type named item this reads the property RemovedItem.
        var prop = Content.GetType().GetProperty("Removed" + char.ToUpperInvariant(typeName[0])
                                                 + typeName.Substring(1));
        return prop?.GetValue(Content) as HashSet<string>;
    }

    private static string UniqueId(System.Collections.IDictionary map, string baseId)
    {
        if (!map.Contains(baseId)) return baseId;
        // Always ends, since the map is finite and every suffix is new.
        for (int n = 2; ; n++)
        {
            var candidate = baseId + "_" + n;
            if (!map.Contains(candidate)) return candidate;
        }
    }

    private static string BaseId(Type type)
    {
        var name = type.Name;
        // Drops a trailing Def, so QuestDef becomes quest.
        if (name.EndsWith("Def", StringComparison.Ordinal)) name = name[..^3];
        return "new_" + name.ToLowerInvariant();
    }

    public static string RowId(object row) => row.GetType().GetProperty("Id")?.GetValue(row)?.ToString() ?? "";

    private static void SetId(object row, string id) => row.GetType().GetProperty("Id")?.SetValue(row, id);

    private static string FindContent()
    {
        // Walk up from the binary so the editor finds content/ when run from
        // anywhere inside the repo.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        // Checks the binary's folder and at most seven parents above it.
        for (int i = 0; i < 8 && dir != null; i++, dir = dir.Parent)
        {
            var candidate = Path.Combine(dir.FullName, "content");
            if (File.Exists(Path.Combine(candidate, "zone.json"))) return candidate;
        }
        // Falls back to a path that may not exist; TryOpen then reports it as missing.
        return Path.Combine(AppContext.BaseDirectory, "content");
    }
}
