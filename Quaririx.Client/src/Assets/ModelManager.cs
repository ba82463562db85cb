using System.Numerics;
using System.Text.Json;
using Quaririx.Shared;

namespace Quaririx.Client.Assets;

/// <summary>
/// Caching access point for imported models. Parsing runs once per path and renderers
/// hold a reference. A missing file yields null so call sites can fall back to their
/// procedural geometry without error handling of their own. Invalidate drops one entry
/// (and tells AssetManager to forget it) so model edits replace what renderers fetch next.
/// </summary>
public sealed class ModelManager
{
    public ModelManager(AssetManager assets)
    {
        _assets = assets;
    }

    public AssetManager Assets => _assets;

    private readonly AssetManager _assets;
    /// <summary>
    /// Keys compare case-insensitively, so "Models/Tree.obj" and "models/tree.obj" share one cache
    /// entry and one failure mark.
    /// </summary>
    private readonly Dictionary<string, ModelData> _cache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Paths that failed once stay null until Invalidate or InvalidateAll clears them, so a missing
    /// file is probed only once.
    /// </summary>
    private readonly HashSet<string> _failed = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<string> _diagnostics = new();

    /// <summary>
    /// Blank paths are ignored. Otherwise the cache entry, the failure mark and AssetManager's
    /// record are all dropped, so the next Get reloads from disk.
    /// </summary>
    public void Invalidate(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }
        _cache.Remove(path);
        _failed.Remove(path);
        _assets.Forget(path);
    }

    /// <summary>
    /// Unlike Invalidate, this does not call AssetManager.Forget, so only this manager's state
    /// resets.
    /// </summary>
    public void InvalidateAll()
    {
        _cache.Clear();
        _failed.Clear();
        _diagnostics.Clear();
    }

    /// <summary>
    /// Cache values are never null because Get stores only loaded models with meshes, so this
    /// equals the entry count.
    /// </summary>
    public int LoadedCount => _cache.Values.Count(model => model != null);

    public int FailedCount => _failed.Count;

    public IReadOnlyList<string> Diagnostics => _diagnostics;

    /// <summary>Model at an asset-relative path; null when unreadable.</summary>
    public ModelData? Get(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }
        if (_cache.TryGetValue(path, out var cached))
        {
            return cached;
        }
        if (_failed.Contains(path))
        {
            return null;
        }
        var model = _assets.LoadModel(path);
        // A model with zero meshes is treated like a missing file, so callers never receive an
        // empty model.
        if (model == null || model.Meshes.Count == 0)
        {
            _failed.Add(path);
            _diagnostics.Add($"model not found or empty: {path}");
            return null;
        }
        // The model is cached before the sidecar merge, so the merge changes the cached instance
        // in place.
        _cache[path] = model;
        // Apply an authored sidecar set over the model's own sockets: renderers and
        // deformers read ModelData.Sockets, so an edited set is what they attach to.
        MergeSidecar(path, model);
        // This warning is only a diagnostic; the model is still returned. A span of 150 units logs
        // "spans 150 units".
        var extent = MaxExtent(model);
        if (extent > 100f)
        {
            // Models are authored in meters; a larger span means no scale step was applied.
            _diagnostics.Add($"model {path} spans {extent:0} units; expected roughly 1-2");
        }
        return model;
    }

    /// <summary>Model at an asset-relative path; false leaves renderers on their fallback.</summary>
    public bool TryGet(string path, out ModelData? model)
    {
        model = Get(path);
        return model != null;
    }

    /// <summary>Sidecar beside a model file (.sockets.json), the editor's save target.</summary>
    public static string SidecarPath(string modelPath) => modelPath + ".sockets.json";

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
    };

    private void MergeSidecar(string modelPath, ModelData model)
    {
        var set = LoadSidecar(modelPath);
        if (set == null)
        {
            return;
        }
        // A sidecar socket whose name matches an existing socket, ignoring case, replaces it. New
        // names are appended. Blank keys are skipped.
        foreach (var (key, socket) in set.Sockets)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                continue;
            }
            // A socket with a blank name takes its dictionary key, so later lookups by name find
            // it.
            socket.Name = string.IsNullOrWhiteSpace(socket.Name) ? key : socket.Name;
            var existing = model.Sockets.FindIndex(s => string.Equals(s.Name, key, StringComparison.OrdinalIgnoreCase));
            if (existing >= 0)
            {
                model.Sockets[existing] = socket;
            }
            else
            {
                model.Sockets.Add(socket);
            }
        }
    }

    /// <summary>Sidecar set for a model, or null when none or unreadable. Absent
    /// sidecars are the normal case: the authored model is the fallback.</summary>
    public SocketSet? LoadSidecar(string modelPath)
    {
        // A null result means no sidecar exists, which is normal and is not logged.
        var abs = _assets.Resolve(SidecarPath(modelPath));
        if (abs == null)
        {
            return null;
        }
        try
        {
            // A file containing the JSON literal null produces an empty set rather than an
            // exception.
            var set = JsonSerializer.Deserialize<SocketSet>(File.ReadAllText(abs), Json) ?? new SocketSet();
            set.Model = string.IsNullOrWhiteSpace(set.Model) ? modelPath : set.Model;
            // The set must never have a null Sockets dictionary, because MergeSidecar iterates it
            // without checking.
            set.Sockets ??= new(StringComparer.OrdinalIgnoreCase);
            return set;
        }
        catch (Exception ex)
        {
            // Only the exception type is recorded. Any read or parse failure leaves the authored
            // sockets in effect.
            _diagnostics.Add($"socket sidecar unreadable: {SidecarPath(modelPath)} ({ex.GetType().Name})");
            return null;
        }
    }

    /// <summary>Write the sidecar beside its model under the loader's root so the
    /// written file is the one the next launch reads. Merges in place when the
    /// model is already loaded so mounts pick the set up without a restart.</summary>
    public bool SaveSidecar(string modelPath, SocketSet set)
    {
        try
        {
            // The saved set's Model field is overwritten with the path it is saved under.
            set.Model = modelPath;
            // The path is built from Root directly rather than through Resolve, because Resolve
            // returns null for a sidecar that does not exist yet.
            var abs = Path.Combine(_assets.Root, SidecarPath(modelPath).Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(abs)!);
            File.WriteAllText(abs, JsonSerializer.Serialize(set, Json));
            // AssetManager's record of the sidecar is dropped so the next LoadSidecar reads the
            // new file.
            _assets.Forget(SidecarPath(modelPath));
            // The merge only adds or replaces sockets. Sockets deleted from the set stay on an
            // already loaded model until it is invalidated.
            if (_cache.TryGetValue(modelPath, out var loaded) && loaded != null)
            {
                MergeSidecar(modelPath, loaded);
            }
            return true;
        }
        catch (Exception ex)
        {
            _diagnostics.Add($"socket sidecar save failed: {SidecarPath(modelPath)} ({ex.GetType().Name})");
            return false;
        }
    }

    private static float MaxExtent(ModelData model)
    {
        var min = new Vector3(float.MaxValue);
        var max = new Vector3(float.MinValue);
        foreach (var mesh in model.Meshes)
        {
            for (var i = 0; i + 2 < mesh.Positions.Length; i += 3)
            {
                var point = new Vector3(mesh.Positions[i], mesh.Positions[i + 1], mesh.Positions[i + 2]);
                min = Vector3.Min(min, point);
                max = Vector3.Max(max, point);
            }
        }
        // min.X > max.X only while no vertex was read, such as with no meshes or fewer than three
        // floats, so that case reports 0.
        return min.X > max.X ? 0f : (max - min).Length();
    }
}
