using System.Numerics;
using Quaririx.Shared;

namespace Quaririx.Client.Assets;

/// <summary>
/// Resolves model sockets to transforms. Imported sockets live on the loaded
/// ModelData (including the sidecar merge ModelManager performs). An installed
/// catalog (the editor's live layer) overrides per model, so a save in the editor
/// is what the game renders.
/// </summary>
public sealed class SocketResolver
{
    private readonly ModelManager _models;
    private readonly Dictionary<string, SocketSet> _override = new(StringComparer.OrdinalIgnoreCase);

    public SocketResolver(ModelManager models)
    {
        _models = models;
    }

    public int OverrideCount => _override.Count;

    public bool HasSocket(string model, string socket) => Local(model, socket) != null;

    public bool HasOverride(string model) =>
        !string.IsNullOrWhiteSpace(model)
        && _override.TryGetValue(model, out var set)
        && set.Sockets.Count > 0;

    public void ApplyCatalog(SocketCatalog catalog)
    {
        // Each catalog replaces the earlier overrides entirely rather than adding to them.
        _override.Clear();
        foreach (var set in catalog.Sets)
        {
            if (string.IsNullOrWhiteSpace(set.Model))
            {
                continue;
            }
            var normalized = set.Normalized();
            // Empty sets are not stored, so a model with an empty override still falls back to its
            // imported sockets.
            if (normalized.Sockets.Count > 0)
            {
                _override[normalized.Model] = normalized;
            }
        }
        // A removed model always falls back to its authored sockets, even if the
        // catalog also ships a set for it.
        foreach (var path in catalog.Removed)
        {
            _override.Remove(path);
        }
    }

    public Matrix4x4? Local(string model, string socket)
    {
        if (string.IsNullOrWhiteSpace(model) || string.IsNullOrWhiteSpace(socket))
        {
            return null;
        }
        // If the override set for this model lacks the requested socket, the lookup falls through
        // to the imported sockets.
        if (_override.TryGetValue(model, out var set)
            && set.Sockets.TryGetValue(socket, out var def)
            && def != null)
        {
            return def.Matrix();
        }
        return FindImported(model, socket)?.Matrix();
    }

    private SocketDef? FindImported(string model, string socket)
    {
        // Goes through ModelManager.Get, so the first socket query for a model loads that model.
        if (!_models.TryGet(model, out var data))
        {
            return null;
        }
        foreach (var candidate in data.Sockets)
        {
            if (string.Equals(candidate.Name, socket, StringComparison.OrdinalIgnoreCase))
            {
                return candidate;
            }
        }
        return null;
    }

    /// <summary>View for the editor: the catalog override when the model has one,
    /// otherwise the imported model sockets, as clones.</summary>
    public List<SocketDef> Effective(string model)
    {
        var outDict = new Dictionary<string, SocketDef>(StringComparer.OrdinalIgnoreCase);
        // An override that exists replaces all imported sockets; the two sets are not combined.
        if (_override.TryGetValue(model, out var set))
        {
            foreach (var (key, def) in set.Sockets)
            {
                if (def != null)
                {
                    outDict[key] = def.Clone();
                }
            }
        }
        else if (!string.IsNullOrWhiteSpace(model) && _models.TryGet(model, out var data))
        {
            foreach (var def in data.Sockets)
            {
                outDict[def.Name] = def.Clone();
            }
        }
        // Canonical names first so vocabulary sockets keep a stable shelf order, then the rest.
        var list = new List<SocketDef>();
        // Sockets with canonical names are listed in the order of Sockets.Canonical. Everything
        // else follows, sorted by name ignoring case.
        foreach (var (name, _) in Sockets.Canonical)
        {
            if (outDict.Remove(name, out var def))
            {
                list.Add(def);
            }
        }
        foreach (var def in outDict.Values.OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase))
        {
            list.Add(def);
        }
        return list;
    }

    /// <summary>
    /// Sockets are keyed by their names. Two sockets whose names differ only in case would make
    /// ToDictionary throw.
    /// </summary>
    public SocketSet Set(string model) => new()
    {
        Model = model,
        Sockets = Effective(model).ToDictionary(s => s.Name, s => s, StringComparer.OrdinalIgnoreCase),
    };
}
