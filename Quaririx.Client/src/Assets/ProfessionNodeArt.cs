using Quaririx.Shared;

namespace Quaririx.Client.Assets;

/// <summary>
/// Maps a harvest node to its authored art pool and picks variants deterministically:
/// the same node shows the same model for every player, so the world stays consistent.
/// </summary>
public static class ProfessionNodeArt
{
    /// <summary>
    /// Keys are tier keys or folder-matched names. Each value holds asset paths in sorted order.
    /// </summary>
    public static readonly Dictionary<string, List<string>> Pools = new(StringComparer.OrdinalIgnoreCase);
    public static readonly List<string> Unmatched = new();

    /// <summary>
    /// Built once, the first time this class is touched, from ProfessionTiers.
    /// </summary>
    public static readonly HashSet<string> TierIds = BuildTierIds();

    public static void Bind(AssetManager assets)
    {
        Pools.Clear();
        Unmatched.Clear();
        var ids = new List<string>(assets.ListModels("professions"));
        // Sorting makes pool order, and therefore which variant a hash picks, independent of how
        // files happen to be listed.
        ids.Sort(StringComparer.OrdinalIgnoreCase);
        foreach (var path in ids)
        {
            var name = Path.GetFileNameWithoutExtension(path).ToLowerInvariant();
            if (name.Length == 0)
            {
                continue;
            }
            var key = TierKey(name);
            var folder = FolderOf(path);
            // Unmatched paths are still added to a pool under their own key, so a node can use
            // them by exact id.
            if (!Usable(key, folder))
            {
                // Still pooled; the list reports names no tier id covers.
                Unmatched.Add(path);
            }
            if (!Pools.TryGetValue(key, out var pool))
            {
                Pools[key] = pool = new();
            }
            pool.Add(path);
        }
        // Art filed under a mining tier id also serves that tier's "_ore" id.
        foreach (var tier in ProfessionTiers.Mining)
        {
            if (!Pools.TryGetValue(tier.Id, out var pool) || pool.Count == 0)
            {
                continue;
            }
            var vein = tier.Id + "_ore";
            if (Pools.TryGetValue(vein, out var veins))
            {
                foreach (var path in pool)
                {
                    if (!veins.Contains(path)) veins.Add(path);
                }
            }
            else
            {
                // When no "_ore" pool exists yet, the tier's list object is shared, so both ids
                // pick the same variant at the same position.
                Pools[vein] = pool;
            }
        }
    }

    // Tier ids, "default" and a file named after its own folder count as matched.
    private static bool Usable(string key, string folder) =>
        TierIds.Contains(key)
        || key.Equals("default", StringComparison.OrdinalIgnoreCase)
        || (folder.Length > 0 && key.Equals(folder, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Returns the name of the immediate parent folder: "a/b/c.obj" gives "b", and "c.obj" gives
    /// "".
    /// </summary>
    private static string FolderOf(string path)
    {
        var normalized = path.Replace('\\', '/');
        var dir = normalized.LastIndexOf('/');
        if (dir <= 0)
        {
            return "";
        }
        var parent = normalized.LastIndexOf('/', dir - 1);
        return normalized[(parent + 1)..dir];
    }

    private static HashSet<string> BuildTierIds()
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var tier in ProfessionTiers.Mining)
        {
            set.Add(tier.Id);
            set.Add(tier.Id + "_ore");
        }
        foreach (var tier in ProfessionTiers.Herbalism)
        {
            set.Add(tier.Id);
        }
        return set;
    }

    /// <summary>Asset path for one node, empty when no pool exists for its id or profession.</summary>
    public static string Model(string profession, string itemId, float x, float z)
    {
        // Lookup order is item id, then profession, then "default". An empty result means no art
        // is found.
        if (itemId.Length > 0 && Pools.TryGetValue(itemId, out var byItem) && byItem.Count > 0)
        {
            return Variant(byItem, x, z);
        }
        if (profession.Length > 0 && Pools.TryGetValue(profession, out var byProfession) && byProfession.Count > 0)
        {
            return Variant(byProfession, x, z);
        }
        return Pools.TryGetValue("default", out var fallback) && fallback.Count > 0 ? Variant(fallback, x, z) : "";
    }

    /// <summary>
    /// Collapses a dataset node name to its tier key: the name itself when it is one,
    /// otherwise the longest tier-key prefix, so "Gut_Kinder_Alewife" reads as "Gut_Kinder".
    /// </summary>
    public static string TierKey(string name)
    {
        if (TierIds.Contains(name))
        {
            return name;
        }
        var end = name.Length;
        // Trims one trailing _segment per step. For example, "x_y_z" tries "x_y_z", then "x_y",
        // then "x", and stops when a prefix is in TierIds.
        while (end > 0)
        {
            var prefix = name[..end];
            if (TierIds.Contains(prefix))
            {
                return prefix;
            }
            var cut = prefix.LastIndexOf('_');
            if (cut <= 0)
            {
                break;
            }
            end = cut;
        }
        return name;
    }

    /// <summary>
    /// Positions come from the seeded world generator, so hashing them yields one stable
    /// member per node: even coverage of a pool and a layout that only changes when the
    /// world does.
    /// </summary>
    private static string Variant(List<string> pool, float x, float z)
    {
        if (pool.Count == 1)
        {
            return pool[0];
        }
        // Hashing the raw float bits means 1.0f and 1.0000001f land on different variants. The
        // results are stable only if the positions are bit-identical for every client.
        var h = Mix(BitConverter.SingleToUInt32Bits(x));
        // The constant decorrelates z from x, so that swapping the coordinates does not produce
        // the same hash.
        h ^= Mix(BitConverter.SingleToUInt32Bits(z) ^ 0x9E3779B9u);
        return pool[(int)(Mix(h) % (uint)pool.Count)];
    }

    private static uint Mix(uint v)
    {
        v ^= v >> 16;
        v *= 0x7FEB352Du;
        v ^= v >> 15;
        v *= 0x846CA68Bu;
        v ^= v >> 16;
        return v;
    }
}
