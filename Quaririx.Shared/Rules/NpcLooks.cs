using System;
using System.Collections.Generic;
using System.Globalization;

namespace Quaririx.Shared;

/// <summary>
/// Character and NPC looks: the option lists the creators cycle, the look string character
/// creation sends, and the colour slab actors are drawn with. Slab layout: eight RGB slots
/// (0 top, 1 skin, 2 pants, 3 boots, 4 hat, 5 hair, 6 metal, 7 shield), then 24 weapon, 25 shield
/// kind, 26 helm, 27 chest, 28 hair style, 29 beard, 30 build, 31 head piece, 32 over-garment,
/// 33 gender, 34 height in hundredths, 35 model, 36 archetype (255 none), 37 pants style,
/// 38 width in eighths, 39..41 eye colour.
/// </summary>
public static partial class NpcLooks
{
    public const int SlabLength = 42;

    public static readonly string[] GenderNames = { "Male", "Female" };
    public static readonly string[] SkinNames = { "Pale", "Fair", "Light", "Olive", "Tan", "Brown", "Dark", "Ebony" };
    /// <summary>Character creation's name for the skin list.</summary>
    public static readonly string[] ShadeNames = SkinNames;
    public static readonly string[] HairNames =
    {
        "Bald", "Cropped", "Long", "Flap", "Hooded", "Plait", "Shaved", "Braids",
        "Bun", "Band", "Locks", "Knot", "Tuft", "Thatch", "Wild", "Twin braids",
    };
    public static readonly string[] BeardNames = { "None", "Moustache", "Goatee", "Long beard", "Thin moustache", "Forked" };
    /// <summary>Slim, average, broad, short, tall: the slab's build byte.</summary>
    public static readonly string[] BuildNames = { "Slim", "Average", "Broad", "Short", "Tall" };
    public static readonly string[] TopNames = { "Shirt", "Breastplate", "Long coat", "Robe", "Jerkin", "Sash" };
    public static readonly string[] HatNames = { "None", "Helm", "Hood", "Flat cap", "Brimmed cap", "Wizard hat", "Circlet" };
    public static readonly string[] PantsStyles = { "Plain", "Baggy", "Shorts" };
    /// <summary>The colour names for hair, top, pants, boots and hat.</summary>
    public static readonly string[] ClothNames = { "Blue", "Red", "Green", "Brown", "White", "Black", "Gray", "Tan", "Umber", "Gold", "Purple", "Blond" };
    public static readonly string[] EyeNames = { "Brown", "Hazel", "Green", "Blue", "Gray", "Amber" };

    private static readonly float[][] Skins =
    {
        new[] { 0.96f, 0.86f, 0.78f }, new[] { 0.92f, 0.78f, 0.66f }, new[] { 0.86f, 0.7f, 0.56f }, new[] { 0.76f, 0.6f, 0.44f },
        new[] { 0.68f, 0.5f, 0.36f }, new[] { 0.52f, 0.36f, 0.24f }, new[] { 0.4f, 0.27f, 0.18f }, new[] { 0.28f, 0.19f, 0.13f },
    };
    private static readonly float[][] Cloths =
    {
        new[] { 0.2f, 0.3f, 0.62f }, new[] { 0.62f, 0.16f, 0.14f }, new[] { 0.2f, 0.45f, 0.22f }, new[] { 0.42f, 0.28f, 0.16f },
        new[] { 0.88f, 0.86f, 0.8f }, new[] { 0.12f, 0.11f, 0.11f }, new[] { 0.45f, 0.45f, 0.46f }, new[] { 0.72f, 0.6f, 0.42f },
        new[] { 0.3f, 0.2f, 0.12f }, new[] { 0.82f, 0.66f, 0.22f }, new[] { 0.42f, 0.22f, 0.55f }, new[] { 0.88f, 0.78f, 0.5f },
    };

    public static readonly float[][] EyeSwatches =
    {
        new[] { 0.3f, 0.18f, 0.1f }, new[] { 0.45f, 0.36f, 0.2f }, new[] { 0.2f, 0.5f, 0.25f },
        new[] { 0.2f, 0.4f, 0.75f }, new[] { 0.5f, 0.52f, 0.55f }, new[] { 0.75f, 0.52f, 0.15f },
    };

    /// <summary>Picker swatches: the first eight are skin and hair tones, the rest clothing.</summary>
    public static readonly float[][] Swatches = Join(Skins, Cloths);

    // Top and hat indices to the slab bytes they draw: (chest 27, over-garment 32) and (helm 26, head piece 31).
    private static readonly (byte chest, byte over)[] TopBytes = { (0, 0), (1, 0), (2, 0), (3, 5), (4, 0), (0, 4) };
    private static readonly (byte helm, byte head)[] HatBytes = { (0, 0), (1, 0), (0, 2), (3, 0), (4, 0), (2, 0), (0, 6) };

    /// <summary>A look's parts, as indices into the lists above, with optional painted colours.</summary>
    public partial class Parts
    {
        public int Skin { get; set; }
        public int Hair { get; set; }
        public int HairColor { get; set; }
        public int Beard { get; set; }
        public int Build { get; set; } = 1;
        public int Top { get; set; }
        public int Cloth { get; set; }
        public int Pants { get; set; }
        public int PantsStyle { get; set; }
        public int Boots { get; set; }
        public int Hat { get; set; }
        public int HatColor { get; set; }
        public int Gender { get; set; }
        /// <summary>Height and width scales; 0 leaves them unset.</summary>
        public float Height { get; set; }
        public float Width { get; set; }
        /// <summary>Creature model (0 none) and archetype index (-1 none), for NPCs built on a creature.</summary>
        public int Model { get; set; }
        public int ArchetypeIndex { get; set; } = -1;
        /// <summary>Painted colours overriding the palette picks; null for the palette.</summary>
        public float[] SkinRgb { get; set; }
        public float[] HairRgb { get; set; }
        public float[] ClothRgb { get; set; }
        public float[] PantsRgb { get; set; }
        public float[] BootsRgb { get; set; }
        public float[] HatRgb { get; set; }
        public float[] EyeRgb { get; set; }
    }

    /// <summary>i brought into 0..n-1, also for negatives; 0 when n is 0.</summary>
    public static int Wrap(int i, int n) => n <= 0 ? 0 : (i % n + n) % n;

    public static (float r, float g, float b) SkinAt(int i) => Tuple(Skins[Wrap(i, Skins.Length)]);

    public static (float r, float g, float b) ClothAt(int i) => Tuple(Cloths[Wrap(i, Cloths.Length)]);

    public static (float r, float g, float b) EyeAt(int i) => Tuple(EyeSwatches[Wrap(i, EyeSwatches.Length)]);

    /// <summary>The colour slab of a humanoid look.</summary>
    public static byte[] Paint(Parts p)
    {
        var c = NewSlab();
        Put(c, 0, Pick(p.ClothRgb, ClothAt(p.Cloth)));
        Put(c, 1, Pick(p.SkinRgb, SkinAt(p.Skin)));
        Put(c, 2, Pick(p.PantsRgb, ClothAt(p.Pants)));
        Put(c, 3, Pick(p.BootsRgb, ClothAt(p.Boots)));
        Put(c, 4, Pick(p.HatRgb, ClothAt(p.HatColor)));
        Put(c, 5, Pick(p.HairRgb, ClothAt(p.HairColor)));
        Put(c, 6, (0.55f, 0.55f, 0.5f));
        Put(c, 7, (0.45f, 0.32f, 0.2f));
        var hat = HatBytes[Wrap(p.Hat, HatBytes.Length)];
        var top = TopBytes[Wrap(p.Top, TopBytes.Length)];
        c[26] = hat.helm;
        c[27] = top.chest;
        c[28] = (byte)Wrap(p.Hair, HairNames.Length);
        c[29] = (byte)Wrap(p.Beard, BeardNames.Length);
        c[30] = (byte)Wrap(p.Build, BuildNames.Length);
        c[31] = hat.head;
        c[32] = top.over;
        c[33] = (byte)Wrap(p.Gender, GenderNames.Length);
        c[34] = p.Height > 0f ? Byte(p.Height * 100f) : (byte)0;
        c[35] = (byte)Math.Max(0, Math.Min(255, p.Model));
        c[36] = p.ArchetypeIndex < 0 ? (byte)255 : (byte)Math.Min(254, p.ArchetypeIndex);
        c[37] = (byte)Wrap(p.PantsStyle, PantsStyles.Length);
        c[38] = p.Width > 0f ? Byte(p.Width * 8f) : (byte)0;
        if (p.EyeRgb is { Length: >= 3 })
        {
            c[39] = Byte(p.EyeRgb[0] * 255f);
            c[40] = Byte(p.EyeRgb[1] * 255f);
            c[41] = Byte(p.EyeRgb[2] * 255f);
        }
        return c;
    }

    /// <summary>A player's slab: the look, with the class colour on the metal of arms and gear.</summary>
    public static byte[] PaintLook(Parts p, float r, float g, float b)
    {
        var c = Paint(p);
        Put(c, 6, (r, g, b));
        return c;
    }

    /// <summary>The slab's exact height scale; 0 when unset.</summary>
    public static float FineHeight(byte[] colors) => colors != null && colors.Length > 34 ? colors[34] / 100f : 0f;

    /// <summary>A creature slab marked with the NPC's model and archetype (-1 none).</summary>
    public static byte[] FromCreature(byte[] colors, int model, int archetypeIndex)
    {
        var c = colors ?? Array.Empty<byte>();
        if (c.Length < SlabLength)
        {
            var grown = NewSlab();
            Array.Copy(c, grown, c.Length);
            c = grown;
        }
        c[35] = (byte)Math.Max(0, Math.Min(255, model));
        c[36] = archetypeIndex < 0 ? (byte)255 : (byte)Math.Min(254, archetypeIndex);
        return c;
    }

    /// <summary>
    /// The parts of a preset look (plain, town, guard, merchant, farmer, noble, scholar; anything
    /// else is plain), in the given skin and cloth, or the preset's own when those are left out.
    /// </summary>
    public static Parts FromPreset(string look, int skin = -1, int cloth = -1)
    {
        var p = (look ?? "").Trim().ToLowerInvariant() switch
        {
            "town" => new Parts { Skin = 2, Hair = 2, HairColor = 5, Beard = 1, Top = 4, Cloth = 3, Pants = 7, Boots = 8 },
            "guard" => new Parts { Skin = 3, Hair = 1, HairColor = 3, Beard = 2, Top = 1, Cloth = 1, Pants = 6, Boots = 5, Hat = 1 },
            "merchant" => new Parts { Skin = 4, Hair = 9, HairColor = 6, Beard = 1, Build = 2, Top = 2, Cloth = 10, Pants = 3, Boots = 8, Hat = 4 },
            "farmer" => new Parts { Skin = 4, Hair = 2, HairColor = 11, Top = 0, Cloth = 7, Pants = 7, Boots = 3, Hat = 3 },
            "noble" => new Parts { Skin = 1, Hair = 8, HairColor = 9, Top = 2, Cloth = 0, Pants = 5, Boots = 5, Hat = 6 },
            "scholar" => new Parts { Skin = 1, Hair = 12, HairColor = 4, Beard = 3, Build = 0, Top = 3, Cloth = 5, Pants = 3, Boots = 8, Hat = 2 },
            _ => new Parts { Skin = 2, Hair = 1, HairColor = 3, Cloth = 6, Pants = 3, Boots = 8 },
        };
        if (skin >= 0) p.Skin = skin;
        if (cloth >= 0) p.Cloth = cloth;
        p.HatColor = p.Cloth;
        return p;
    }

    /// <summary>
    /// The look string character creation sends:
    /// skin|hair|haircolor|beard|build|top|cloth|pants|boots|hat|hatcolor|gender|height|width|eye.
    /// </summary>
    public static string Pack(Parts p)
    {
        int eye = 0;
        for (int i = 0; i < EyeSwatches.Length; i++)
            if (p.EyeRgb is { Length: >= 3 } && Same(EyeSwatches[i], p.EyeRgb)) eye = i;
        return string.Join("|", p.Skin, p.Hair, p.HairColor, p.Beard, p.Build, p.Top, p.Cloth, p.Pants, p.Boots, p.Hat, p.HatColor, p.Gender,
            p.Height.ToString("0.###", CultureInfo.InvariantCulture), p.Width.ToString("0.###", CultureInfo.InvariantCulture), eye);
    }

    /// <summary>
    /// Reads a look string. Indices wrap into their lists, height is held to 0.6..1.9 and width to
    /// 0.75..1.45 (the creator's sliders); missing or unreadable fields take the defaults.
    /// </summary>
    public static Parts Unpack(string look)
    {
        var f = (look ?? "").Split('|');
        int I(int k, int n, int fallback) => Wrap(k < f.Length && int.TryParse(f[k].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : fallback, n);
        float F(int k, float min, float max) =>
            k < f.Length && float.TryParse(f[k].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float v) && !float.IsNaN(v)
                ? Math.Max(min, Math.Min(max, v)) : 1f;
        return new Parts
        {
            Skin = I(0, Skins.Length, 0), Hair = I(1, HairNames.Length, 1), HairColor = I(2, Cloths.Length, 1),
            Beard = I(3, BeardNames.Length, 0), Build = I(4, BuildNames.Length, 1), Top = I(5, TopNames.Length, 0),
            Cloth = I(6, Cloths.Length, 0), Pants = I(7, Cloths.Length, 0), Boots = I(8, Cloths.Length, 8),
            Hat = I(9, HatNames.Length, 0), HatColor = I(10, Cloths.Length, 0), Gender = I(11, GenderNames.Length, 0),
            Height = F(12, 0.6f, 1.9f), Width = F(13, 0.75f, 1.45f),
            EyeRgb = EyeSwatches[I(14, EyeSwatches.Length, 0)],
        };
    }

    internal static byte[] NewSlab()
    {
        var c = new byte[SlabLength];
        c[30] = 1;
        c[34] = 100;
        c[36] = 255;
        return c;
    }

    internal static void Put(byte[] c, int slot, (float r, float g, float b) rgb)
    {
        c[slot * 3] = Byte(rgb.r * 255f);
        c[slot * 3 + 1] = Byte(rgb.g * 255f);
        c[slot * 3 + 2] = Byte(rgb.b * 255f);
    }

    private static byte Byte(float v) => (byte)Math.Max(0, Math.Min(255, (int)Math.Round(v)));

    private static (float r, float g, float b) Pick(float[] rgb, (float r, float g, float b) fallback) =>
        rgb is { Length: >= 3 } ? (rgb[0], rgb[1], rgb[2]) : fallback;

    private static (float r, float g, float b) Tuple(float[] c) => (c[0], c[1], c[2]);

    private static bool Same(float[] a, float[] b) => a[0] == b[0] && a[1] == b[1] && a[2] == b[2];

    private static float[][] Join(float[][] a, float[][] b)
    {
        var all = new List<float[]>(a);
        all.AddRange(b);
        return all.ToArray();
    }
}

/// <summary>An NPC's (or a quest's) four chat lines, packed in one field: before, during, done, after.</summary>
public static partial class NpcChats
{
    public static string Pack(string pre, string active, string done, string after) =>
        string.Join("\n", Line(pre), Line(active), Line(done), Line(after));

    /// <summary>The four lines of a packed field; missing ones are empty.</summary>
    public static string[] Unpack(string packed)
    {
        var parts = (packed ?? "").Split('\n');
        var lines = new string[4];
        for (int i = 0; i < 4; i++) lines[i] = i < parts.Length ? parts[i] : "";
        return lines;
    }

    private static string Line(string s) => (s ?? "").Replace("\r", " ").Replace("\n", " ");
}
