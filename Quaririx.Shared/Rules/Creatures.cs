using System;
using System.Collections.Generic;

namespace Quaririx.Shared;

/// <summary>Animal body types: how each is drawn (render family), its size, and where it moves.</summary>
public static partial class CreatureBodies
{
    private sealed class Body
    {
        public string Family = "";
        public float Scale = 1f;
        public float Hover;
        public bool Aquatic;
    }

    private static readonly Dictionary<string, Body> Table = new(StringComparer.OrdinalIgnoreCase)
    {
        ["wolf"] = new() { Scale = 1f }, ["fox"] = new() { Scale = 0.7f }, ["bear"] = new() { Scale = 1.4f },
        ["boar"] = new() { Scale = 1f }, ["warthog"] = new() { Scale = 0.9f }, ["pig"] = new() { Scale = 0.8f },
        ["cow"] = new() { Scale = 1.2f }, ["bull"] = new() { Scale = 1.3f }, ["goat"] = new() { Scale = 0.8f },
        ["ram"] = new() { Scale = 0.9f }, ["sheep"] = new() { Scale = 0.8f },
        ["deer"] = new() { Scale = 1f }, ["stag"] = new() { Scale = 1.1f }, ["elk"] = new() { Scale = 1.2f }, ["moose"] = new() { Scale = 1.35f },
        ["spider"] = new() { Family = "spider", Scale = 1f }, ["giant_spider"] = new() { Family = "spider", Scale = 1.6f },
        ["snake"] = new() { Family = "serpent", Scale = 1f }, ["crab"] = new() { Family = "crab", Scale = 0.9f },
        ["toad"] = new() { Family = "blob", Scale = 0.8f }, ["slime"] = new() { Family = "blob", Scale = 1f },
        ["turtle"] = new() { Family = "shell", Scale = 1f },
        ["chicken"] = new() { Family = "bird", Scale = 0.5f }, ["crow"] = new() { Family = "bird", Scale = 0.6f, Hover = 2.5f },
        ["hawk"] = new() { Family = "bird", Scale = 0.7f, Hover = 3f },
        ["fish"] = new() { Family = "fish", Scale = 0.8f, Aquatic = true }, ["eel"] = new() { Family = "eel", Scale = 1f, Aquatic = true },
        ["shark"] = new() { Family = "shark", Scale = 1.6f, Aquatic = true },
        ["dragon"] = new() { Family = "dragon", Scale = 2.5f, Hover = 4f }, ["gargoyle"] = new() { Family = "gargoyle", Scale = 1.2f, Hover = 1.5f },
        ["beholder"] = new() { Family = "beholder", Scale = 1.2f, Hover = 1.2f }, ["nether_ray"] = new() { Family = "ray", Scale = 1.3f, Hover = 2f },
        ["imp"] = new() { Family = "imp", Scale = 0.7f, Hover = 1f },
        // A beast family member drawn on the humanoid rig, as a brute.
        ["ogre"] = new() { Family = "humanoid", Scale = 1.6f },
    };

    public static bool IsBeast(string body) => body != null && Table.ContainsKey(body);

    /// <summary>The body's draw family (spider, serpent, bird ...); empty for four-legged animals and non-beasts.</summary>
    public static string RenderFamily(string body) => Find(body)?.Family ?? "";

    public static float Scale(string body) => Find(body)?.Scale ?? 1f;

    /// <summary>Flies: drawn HoverHeight above the ground.</summary>
    public static bool IsAirborne(string body) => (Find(body)?.Hover ?? 0f) > 0f;

    public static float HoverHeight(string body) => Find(body)?.Hover ?? 0f;

    /// <summary>Swims: kept at the water surface.</summary>
    public static bool IsAquatic(string body) => Find(body)?.Aquatic ?? false;

    private static Body Find(string body) => body != null && Table.TryGetValue(body, out var b) ? b : null;
}

/// <summary>A ready-made creature look for the enemy and NPC designers.</summary>
public partial class CreatureModel
{
    public string Label { get; set; } = "";
    public string Body { get; set; } = "";
    public string Archetype { get; set; } = "";
    public float[] Color { get; set; } = Array.Empty<float>();
    public float Height { get; set; } = 1f;
}

/// <summary>
/// Creature looks: silhouettes (archetypes), ready-made models, and the colour slab a creature is
/// drawn with (the same byte layout NpcLooks paints; byte 34 is the height in hundredths).
/// </summary>
public static partial class CreatureVisualMask
{
    /// <summary>Silhouettes; the first is the plain humanoid, "beast" draws the body's animal.</summary>
    public static readonly string[] Archetypes = { "humanoid", "brute", "caster", "skeleton", "zombie", "wraith", "golem", "beast" };

    /// <summary>The models, first the plain humanoid (NPC model 0 means none).</summary>
    public static readonly CreatureModel[] ModelTemplates =
    {
        Model("Humanoid", "bandit", "humanoid", 0.72f, 0.56f, 0.42f, 1f),
        Model("Brute", "ogre", "brute", 0.45f, 0.55f, 0.3f, 1.4f),
        Model("Caster", "cultist", "caster", 0.7f, 0.6f, 0.55f, 1f),
        Model("Skeleton", "skeleton", "skeleton", 0.85f, 0.83f, 0.74f, 1f),
        Model("Zombie", "zombie", "zombie", 0.42f, 0.55f, 0.38f, 1f),
        Model("Wraith", "wraith", "wraith", 0.35f, 0.38f, 0.5f, 1.1f),
        Model("Golem", "golem", "golem", 0.5f, 0.48f, 0.45f, 1.5f),
        Model("Wolf", "wolf", "beast", 0.42f, 0.4f, 0.38f, 1f),
        Model("Boar", "boar", "beast", 0.45f, 0.32f, 0.22f, 1f),
        Model("Bear", "bear", "beast", 0.35f, 0.24f, 0.16f, 1f),
        Model("Spider", "spider", "beast", 0.2f, 0.18f, 0.18f, 1f),
        Model("Deer", "deer", "beast", 0.6f, 0.42f, 0.26f, 1f),
        Model("Crow", "crow", "beast", 0.12f, 0.12f, 0.14f, 1f),
    };

    public static readonly (string name, float[] rgb)[] Swatches =
    {
        ("Ash", new[] { 0.55f, 0.54f, 0.52f }), ("Bone", new[] { 0.85f, 0.83f, 0.74f }), ("Moss", new[] { 0.38f, 0.5f, 0.28f }),
        ("Rust", new[] { 0.6f, 0.32f, 0.18f }), ("Dusk", new[] { 0.35f, 0.3f, 0.45f }), ("Soot", new[] { 0.16f, 0.15f, 0.15f }),
        ("Sand", new[] { 0.78f, 0.68f, 0.48f }), ("Blood", new[] { 0.55f, 0.12f, 0.1f }), ("Frost", new[] { 0.7f, 0.82f, 0.9f }),
        ("Fawn", new[] { 0.62f, 0.46f, 0.3f }),
    };

    public static string Label(string archetype)
    {
        var a = (archetype ?? "").Trim();
        return a.Length == 0 ? "Auto" : char.ToUpperInvariant(a[0]) + a.Substring(1).ToLowerInvariant();
    }

    public static bool IsBeastArchetype(string archetype) => string.Equals(archetype, "beast", StringComparison.OrdinalIgnoreCase);

    public static string ModelLabel(int index) => ModelTemplates[NpcLooks.Wrap(index, ModelTemplates.Length)].Label;

    /// <summary>The model with this body (and archetype, when given); 0 when none has it.</summary>
    public static int ModelIndex(string body, string archetype)
    {
        int sameBody = -1;
        for (int i = 0; i < ModelTemplates.Length; i++)
        {
            if (!string.Equals(ModelTemplates[i].Body, body, StringComparison.OrdinalIgnoreCase)) continue;
            if (string.IsNullOrEmpty(archetype) || string.Equals(ModelTemplates[i].Archetype, archetype, StringComparison.OrdinalIgnoreCase)) return i;
            if (sameBody < 0) sameBody = i;
        }
        return sameBody < 0 ? 0 : sameBody;
    }

    /// <summary>
    /// The silhouette a creature gets when none is saved: an animal body is a beast (the ogre a
    /// brute); otherwise words in its id pick undead, casters, brutes and golems, else humanoid.
    /// </summary>
    public static string Archetype(string id, string body)
    {
        if (CreatureBodies.IsBeast(body))
            return CreatureBodies.RenderFamily(body) == "humanoid" ? "brute" : "beast";
        var key = (id ?? "").ToLowerInvariant();
        foreach (var (word, arch) in Words)
            if (key.Contains(word)) return arch;
        return "humanoid";
    }

    private static readonly (string word, string arch)[] Words =
    {
        ("skeleton", "skeleton"), ("bone", "skeleton"), ("zombie", "zombie"), ("ghoul", "zombie"),
        ("wraith", "wraith"), ("ghost", "wraith"), ("spirit", "wraith"), ("specter", "wraith"),
        ("golem", "golem"), ("elemental", "golem"), ("ogre", "brute"), ("troll", "brute"), ("brute", "brute"), ("giant", "brute"),
        ("mage", "caster"), ("shaman", "caster"), ("cultist", "caster"), ("witch", "caster"), ("necromancer", "caster"), ("acolyte", "caster"),
    };

    /// <summary>A humanoid creature's slab: skin as given, clothing shaded from it by the seed.</summary>
    public static byte[] Paint(string seed, float[] skin, string archetype)
    {
        var c = NpcLooks.NewSlab();
        uint h = Hash(seed);
        var s = Rgb(skin, 0.5f, 0.4f, 0.3f);
        float v = 0.55f + (h & 15) / 60f;
        var cloth = (s.r * v * 0.8f + 0.08f, s.g * v * 0.7f + 0.06f, s.b * v * 0.6f + 0.04f);
        NpcLooks.Put(c, 1, s);
        NpcLooks.Put(c, 0, cloth);
        NpcLooks.Put(c, 2, (cloth.Item1 * 0.7f, cloth.Item2 * 0.7f, cloth.Item3 * 0.7f));
        NpcLooks.Put(c, 3, (0.22f, 0.16f, 0.1f));
        NpcLooks.Put(c, 4, cloth);
        NpcLooks.Put(c, 5, (s.r * 0.35f, s.g * 0.3f, s.b * 0.25f));
        NpcLooks.Put(c, 6, (0.55f, 0.55f, 0.5f));
        NpcLooks.Put(c, 7, (0.45f, 0.32f, 0.2f));
        if (string.Equals(archetype, "caster", StringComparison.OrdinalIgnoreCase)) c[27] = 3;
        else if ((h >> 4) % 3 == 0) c[27] = 1;
        return c;
    }

    /// <summary>An animal's slab: body in the given colour, head and feet shaded from it by the seed.</summary>
    public static byte[] BeastPaint(string seed, float[] skin)
    {
        var c = NpcLooks.NewSlab();
        uint h = Hash(seed);
        var s = Rgb(skin, 0.45f, 0.38f, 0.3f);
        float head = 0.78f + (h % 16) / 100f;
        NpcLooks.Put(c, 1, s);
        NpcLooks.Put(c, 0, (s.r * head, s.g * head, s.b * head));
        NpcLooks.Put(c, 3, (s.r * 0.5f, s.g * 0.5f, s.b * 0.5f));
        NpcLooks.Put(c, 2, (s.r * 0.8f, s.g * 0.8f, s.b * 0.8f));
        return c;
    }

    /// <summary>The slab's height scale (byte 34, hundredths); 1 when unset.</summary>
    public static float Height(byte[] colors) => colors != null && colors.Length > 34 && colors[34] > 0 ? colors[34] / 100f : 1f;

    public static void SetHeight(byte[] colors, float height)
    {
        if (colors == null || colors.Length <= 34) return;
        colors[34] = (byte)Math.Max(1, Math.Min(255, (int)Math.Round(height * 100f)));
    }

    private static (float r, float g, float b) Rgb(float[] c, float r, float g, float b) =>
        c is { Length: >= 3 } ? (c[0], c[1], c[2]) : (r, g, b);

    /// <summary>FNV-1a of the lower-cased seed: the same creature always gets the same shades.</summary>
    internal static uint Hash(string seed)
    {
        uint h = 2166136261;
        foreach (char ch in (seed ?? "").ToLowerInvariant()) { h ^= ch; h *= 16777619; }
        return h;
    }

    private static CreatureModel Model(string label, string body, string arch, float r, float g, float b, float height) =>
        new() { Label = label, Body = body, Archetype = arch, Color = new[] { r, g, b }, Height = height };
}

/// <summary>The built-in creatures the map builder offers before the server has sent its own.</summary>
public static partial class CreatureLibrary
{
    public static readonly CreatureDef[] All =
    {
        new() { Id = "wolf", Name = "Grey Wolf", Level = 2 },
        new() { Id = "boar", Name = "Wild Boar", Level = 1 },
        new() { Id = "deer", Name = "Deer", Level = 1, Passive = true },
        new() { Id = "spider", Name = "Cave Spider", Level = 3 },
        new() { Id = "bandit", Name = "Bandit", Level = 4, Archetype = "humanoid" },
        new() { Id = "skeleton", Name = "Skeleton", Level = 5, Archetype = "skeleton" },
    };
}
