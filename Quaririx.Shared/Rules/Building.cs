/*
 * Static tables behind the world builder: prop kinds grouped by category, the brush catalog,
 * building style presets, and kits that assemble small props from coloured boxes. Each table is
 * built once in its type's static initializer. BuildCatalog.Build draws on PropKinds,
 * BuildingStyle, TerrainKinds, GatherKinds, ProfessionTiers and Workstations to list every tool.
 * KitLibrary.Top measures a kit from its parts' centres and heights.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Quaririx.Shared;

/// <summary>The prop kinds the world draws (PropDef.Kind), grouped as the build catalog shows them.</summary>
public static partial class PropKinds
{
    internal static readonly string[] Nature =
    {
        "pine", "willow", "birch", "palm", "dead", "bush", "shrub", "hedge", "fern", "flower", "reed", "mushroom",
        "cactus", "rock", "boulder", "log", "stump",
    };
    internal static readonly string[] Furniture =
    {
        "table", "chair", "stool", "bench", "bed", "rug", "shelf", "bookcase", "cupboard", "dresser", "wardrobe",
        "chest", "counter", "throne", "flowerpot", "pot", "side_table", "wall_shelf", "weapon_rack",
    };
    internal static readonly string[] Town =
    {
        "barrel", "crate", "sack", "basket", "keg", "hay", "cart", "wagon", "stall", "awning", "tent", "anvil",
        "trough", "pump", "well", "fountain", "statue", "pillar", "arch", "gate", "fence", "stairs", "bridge",
        "dock", "bell", "banner", "grave", "scarecrow",
    };
    internal static readonly string[] Lights = { "lamp", "lantern", "torch", "candle", "campfire", "firepit" };
    internal static readonly string[] Travel = { "portal", "dungeon_entrance", "dungeon_return" };
    internal static readonly string[] Signs =
    {
        "sign", "sign_post_2", "sign_post_3", "sign_inn", "sign_crypt", "sign_library", "sign_skills", "sign_stable",
        "sign_weapons", "sign_potions", "sign_auction", "sign_trainer", "sign_jeweler", "sign_cooking", "sign_gear",
        "sign_bank", "sign_jail", "sign_tailor", "sign_tavern", "sign_harbor", "sign_blacksmith", "sign_alchemist",
        "sign_herbalist", "sign_leatherworker", "sign_miner", "sign_magic", "sign_arena", "sign_guild",
        "sign_merchant", "sign_fletcher",
    };

    /// <summary>
    /// Static initializers run in textual order, so All must stay below the six groups. Placed
    /// above them, it would read null arrays and Concat would throw.
    /// </summary>
    public static readonly string[] All = Nature.Concat(Furniture).Concat(Town).Concat(Lights).Concat(Travel).Concat(Signs).ToArray();
}

/// <summary>One tool in the world builder's catalog.</summary>
public partial class CatalogEntry
{
    /// <summary>The brush id the tool sets.</summary>
    public string Id { get; set; } = "";
    public string Label { get; set; } = "";
    public string Category { get; set; } = "";
}

/// <summary>The world builder's tools by category; "All" lists every entry.</summary>
public static partial class BuildCatalog
{
    /// <summary>
    /// "All" comes first and matches no entry's Category. Every entry carries a real category such
    /// as "Ground" or "Town".
    /// </summary>
    public static readonly string[] Categories =
    {
        "All", "Ground", "Buildings", "Nature", "Furniture", "Town", "Lights", "Signs", "Travel", "Collectibles", "Professions",
    };

    // Ground paints and dressings the brush lays (those TerrainKinds knows); "pave" lays road.
    private static readonly string[] TerrainPaints =
    {
        "grass", "moss", "dirt", "sand", "stone", "snow", "mud", "ash", "weeds", "turf", "flowers", "gravel", "cobble", "clear",
    };

    /// <summary>
    /// Entries is built while this type initializes, so TerrainPaints has to be declared above it.
    /// Otherwise Build would read a null array.
    /// </summary>
    public static readonly CatalogEntry[] Entries = Build().ToArray();

    private static IEnumerable<CatalogEntry> Build()
    {
        foreach (var (id, label) in new[]
        {
            ("raise", "Raise ground"), ("lower", "Lower ground"), ("smooth", "Smooth slope"), ("flat", "Flatten"),
            ("water", "Water"), ("pave", "Pave road"), ("pick", "Pick ground"), ("fill", "Fill ground"), ("erase", "Erase"),
        })
            yield return Entry(id, label, "Ground");
        // Only paints that TerrainKinds.IsTerrainKind accepts become brushes, so a name in
        // TerrainPaints that it does not know is silently skipped.
        foreach (var id in TerrainPaints.Where(TerrainKinds.IsTerrainKind))
            yield return Entry(id, Title(id), "Ground");
        yield return Entry("building", "House", "Buildings");
        yield return Entry("wall", "Wall", "Buildings");
        // Skip(1) leaves out the first style, the house, because the plain "building" brush just
        // above already places it.
        foreach (var style in BuildingStyle.All.Skip(1))
            yield return Entry(style.Key, style.Label, "Buildings");
        foreach (var (category, kinds) in new[]
        {
            ("Nature", PropKinds.Nature), ("Furniture", PropKinds.Furniture), ("Town", PropKinds.Town),
            ("Lights", PropKinds.Lights), ("Signs", PropKinds.Signs), ("Travel", PropKinds.Travel),
        })
            foreach (var kind in kinds)
                if (!Workstations.IsKind(kind)) yield return Entry(kind, Title(kind), category);
        foreach (var kind in GatherKinds.All)
            yield return Entry(kind, Title(kind), "Collectibles");
        foreach (var tier in ProfessionTiers.Mining.Concat(ProfessionTiers.Herbalism))
            yield return Entry(tier.ItemId, tier.Name, "Professions");
        foreach (var (kind, name) in Workstations.All)
            yield return Entry(kind, name, "Professions");
    }

    /// <summary>
    /// Builds one catalog entry. Id is the brush id, Label is the display text and Category is one
    /// of the Categories names.
    /// </summary>
    private static CatalogEntry Entry(string id, string label, string category) => new() { Id = id, Label = label, Category = category };

    /// <summary>"sign_post_2" reads "Sign post 2".</summary>
    private static string Title(string id)
    {
        // Only the first character is uppercased, using the invariant culture, so
        // "dungeon_entrance" becomes "Dungeon entrance". An empty id returns "" rather than
        // failing on t[0].
        var t = id.Replace('_', ' ');
        return t.Length == 0 ? t : char.ToUpperInvariant(t[0]) + t.Substring(1);
    }
}

/// <summary>A building the builder stamps: its kind, footprint, height and wall and roof colours.</summary>
public partial class BuildingStyle
{
    /// <summary>
    /// Style sets Kind to the same string as Key, so every listed style's Kind equals its Key.
    /// </summary>
    public string Key { get; set; } = "";
    public string Label { get; set; } = "";
    /// <summary>BuildingDef.Kind: the shape drawn.</summary>
    public string Kind { get; set; } = "";
    public float W { get; set; }
    public float D { get; set; }
    public float H { get; set; }
    /// <summary>
    /// R, G and B are the wall colour and Rr, Rg and Rb the roof colour. They are floats between 0
    /// and 1, while BuildingDto carries colours as bytes from 0 to 255, so moving between the two
    /// needs scaling.
    /// </summary>
    public float R { get; set; }
    public float G { get; set; }
    public float B { get; set; }
    public float Rr { get; set; }
    public float Rg { get; set; }
    public float Rb { get; set; }

    /// <summary>The styles; the first, house, is what the plain "building" brush places.</summary>
    public static readonly BuildingStyle[] All =
    {
        Style("house", "House", 8f, 6f, 3.2f, 0.62f, 0.52f, 0.4f, 0.42f, 0.2f, 0.14f),
        Style("cottage", "Cottage", 6f, 5f, 2.8f, 0.78f, 0.72f, 0.6f, 0.45f, 0.36f, 0.2f),
        Style("shop", "Shop", 8f, 6f, 3.4f, 0.6f, 0.48f, 0.34f, 0.55f, 0.18f, 0.16f),
        Style("inn", "Inn", 12f, 9f, 4.2f, 0.58f, 0.44f, 0.3f, 0.32f, 0.22f, 0.16f),
        Style("tower", "Tower", 5f, 5f, 8f, 0.55f, 0.54f, 0.5f, 0.3f, 0.3f, 0.34f),
        Style("chapel", "Chapel", 8f, 12f, 5f, 0.8f, 0.78f, 0.72f, 0.28f, 0.3f, 0.4f),
        Style("barn", "Barn", 10f, 8f, 4.5f, 0.55f, 0.2f, 0.16f, 0.3f, 0.22f, 0.18f),
        Style("ruin", "Ruin", 7f, 6f, 2.6f, 0.5f, 0.48f, 0.44f, 0.3f, 0.28f, 0.26f),
    };

    /// <summary>The style with that key; false (and the house) when there is none.</summary>
    public static bool TryGet(string key, out BuildingStyle style)
    {
        // This is a linear scan using ordinal, case-sensitive string ==. A null or unknown key
        // matches nothing and falls through to the house.
        foreach (var s in All)
            if (s.Key == key) { style = s; return true; }
        // The out value is always set, so a caller that ignores the false result still gets a
        // usable style.
        style = All[0];
        return false;
    }

    private static BuildingStyle Style(string key, string label, float w, float d, float h, float r, float g, float b, float rr, float rg, float rb) =>
        new() { Key = key, Label = label, Kind = key, W = w, D = d, H = h, R = r, G = g, B = b, Rr = rr, Rg = rg, Rb = rb };
}

/// <summary>Props built from parts instead of drawn by kind: wall pieces, small furniture and shop signs.</summary>
public static partial class KitLibrary
{
    /// <summary>
    /// Make runs once, when KitLibrary is first used, and the dictionary is then only read.
    /// </summary>
    private static readonly Dictionary<string, KitDef> Kits = Make();

    /// <summary>
    /// A null kind is replaced by "" because Dictionary rejects a null key. "" is not a kit, so the
    /// call returns false and kit is null.
    /// </summary>
    public static bool TryGet(string kind, out KitDef kit) => Kits.TryGetValue(kind ?? "", out kit);

    /// <summary>The height of the kit's top surface: the highest part's upper face.</summary>
    public static float Top(KitDef kit)
    {
        // Each part's Y is its centre, so its upper face is Y plus half its height. Abs guards
        // against a negative Sy. The side_table's top comes out at 0.62 + 0.025 = 0.645, above its
        // 0.6 legs, and every sign's top is its bracket at 2.56 + 0.06 = 2.62. Starting at 0 means
        // a kit with no parts, or only parts below ground, reports 0.
        float top = 0f;
        foreach (var p in kit.Parts)
            top = Math.Max(top, p.Y + Math.Abs(p.Sy) * 0.5f);
        return top;
    }

    private static Dictionary<string, KitDef> Make()
    {
        // These two shared colour tuples are reused across parts: wood for surfaces and boards,
        // dark for legs and brackets.
        var wood = (0.45f, 0.31f, 0.17f);
        var dark = (0.3f, 0.2f, 0.11f);
        // Every sign kit has the same shape. A 1 by 0.6 board is centred 2.2 high, a 0.36 square
        // emblem in the sign's colour sits 0.04 in front of it, and a small bracket is centred at
        // 2.56. The kits are keyed by kind, and only the listed sign kinds get one; plain "sign"
        // and the others are not kits.
        var kits = new Dictionary<string, KitDef>
        {
            ["side_table"] = Kit(false, 0.6f, 0.6f,
                Box(0f, 0.62f, 0f, 0.6f, 0.05f, 0.6f, wood),
                Box(-0.25f, 0.3f, -0.25f, 0.05f, 0.6f, 0.05f, dark), Box(0.25f, 0.3f, -0.25f, 0.05f, 0.6f, 0.05f, dark),
                Box(-0.25f, 0.3f, 0.25f, 0.05f, 0.6f, 0.05f, dark), Box(0.25f, 0.3f, 0.25f, 0.05f, 0.6f, 0.05f, dark)),
            ["wall_shelf"] = Kit(true, 1f, 0.3f,
                Box(0f, 1.4f, 0f, 1f, 0.05f, 0.3f, wood),
                Box(-0.4f, 1.3f, -0.1f, 0.05f, 0.2f, 0.1f, dark), Box(0.4f, 1.3f, -0.1f, 0.05f, 0.2f, 0.1f, dark)),
            ["weapon_rack"] = Kit(true, 1.2f, 0.3f,
                Box(0f, 0.9f, -0.1f, 1.2f, 0.08f, 0.08f, wood), Box(0f, 1.5f, -0.1f, 1.2f, 0.08f, 0.08f, wood),
                Box(-0.3f, 1.1f, 0f, 0.06f, 1.1f, 0.04f, (0.6f, 0.6f, 0.62f)), Box(0.3f, 1.1f, 0f, 0.06f, 1.1f, 0.04f, (0.6f, 0.6f, 0.62f))),
        };
        // Shop signs the world does not draw by kind: a board over the door with a coloured emblem.
        foreach (var (kind, emblem) in new[]
        {
            ("sign_potions", (0.3f, 0.7f, 0.9f)), ("sign_auction", (0.9f, 0.75f, 0.25f)), ("sign_trainer", (0.8f, 0.3f, 0.2f)),
            ("sign_jeweler", (0.6f, 0.3f, 0.85f)), ("sign_cooking", (0.9f, 0.55f, 0.2f)), ("sign_gear", (0.6f, 0.6f, 0.65f)),
            ("sign_bank", (0.95f, 0.82f, 0.3f)), ("sign_jail", (0.3f, 0.3f, 0.32f)), ("sign_tailor", (0.85f, 0.4f, 0.55f)),
            ("sign_tavern", (0.7f, 0.45f, 0.15f)), ("sign_harbor", (0.2f, 0.4f, 0.75f)), ("sign_blacksmith", (0.4f, 0.4f, 0.45f)),
            ("sign_alchemist", (0.3f, 0.8f, 0.4f)), ("sign_herbalist", (0.35f, 0.65f, 0.25f)), ("sign_leatherworker", (0.55f, 0.35f, 0.2f)),
            ("sign_miner", (0.5f, 0.45f, 0.4f)), ("sign_magic", (0.45f, 0.35f, 0.9f)), ("sign_arena", (0.85f, 0.2f, 0.2f)),
            ("sign_guild", (0.2f, 0.55f, 0.35f)), ("sign_merchant", (0.85f, 0.7f, 0.3f)), ("sign_fletcher", (0.5f, 0.6f, 0.3f)),
        })
            kits[kind] = Kit(true, 1f, 0.1f,
                Box(0f, 2.2f, 0f, 1f, 0.6f, 0.06f, wood),
                Box(0f, 2.2f, 0.04f, 0.36f, 0.36f, 0.02f, emblem),
                Box(0f, 2.56f, -0.1f, 0.06f, 0.12f, 0.2f, dark));
        // The sign kits were added through the indexer, so a sign kind also listed in the
        // initializer would have replaced that earlier kit. The shown names do not overlap.
        return kits;
    }

    /// <summary>
    /// Oriented and the footprint size are stored exactly as given. The parts array passed in
    /// becomes Parts itself, not a copy.
    /// </summary>
    private static KitDef Kit(bool oriented, float footW, float footD, params KitPart[] parts) =>
        new() { Oriented = oriented, FootW = footW, FootD = footD, Parts = parts };

    /// <summary>
    /// Box takes a centre and a size, as the Top method assumes, and unpacks the colour tuple into
    /// R, G and B.
    /// </summary>
    private static KitPart Box(float x, float y, float z, float sx, float sy, float sz, (float r, float g, float b) c) =>
        new() { X = x, Y = y, Z = z, Sx = sx, Sy = sy, Sz = sz, R = c.r, G = c.g, B = c.b };
}
