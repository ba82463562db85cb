using System.IO;
using SharpGLTF.Schema2;
using StbImageSharp;

namespace Quaririx.Client.Assets;

/// <summary>Resolves asset-relative paths against the assets root, handing out ready models and sized images.</summary>
public sealed class AssetManager
{
    /// <summary>
    /// Root as given to the constructor; every resolved or listed path is checked against its full
    /// form before it is handed out.
    /// </summary>
    private readonly string _root;
    /// <summary>
    /// Keyed case-insensitively on the caller's raw path. An empty string marks a path already
    /// found missing or outside the root, so a repeat lookup costs no disk access.
    /// </summary>
    private readonly Dictionary<string, string> _resolved = new(StringComparer.OrdinalIgnoreCase);

    public AssetManager(string root)
    {
        _root = root;
        Root = root;
    }

    /// <summary>The resolved root, for display.</summary>
    public string Root { get; }

    /// <summary>Resolve an asset-relative path (forward or back slashes) to a full path, or null if it does not exist.</summary>
    public string? Resolve(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        // A cached empty entry stands for a miss and is returned as null, never as a path.
        if (_resolved.TryGetValue(path, out var cached)) return cached.Length == 0 ? null : cached;
        // Leading slashes are trimmed so Path.Combine treats the path as relative; a rooted second
        // argument would replace the root entirely.
        var relative = path.Replace('\\', '/').TrimStart('/');
        var full = Path.GetFullPath(Path.Combine(_root, relative));
        // GetFullPath collapses any "..", so a path that climbs out of the root fails this prefix
        // test and is cached as a miss.
        if (!full.StartsWith(Path.GetFullPath(_root), StringComparison.OrdinalIgnoreCase)) { _resolved[path] = ""; return null; }
        // A missing file is cached as a miss too; Forget has to be called before a file added
        // later can be found.
        if (!File.Exists(full)) { _resolved[path] = ""; return null; }
        _resolved[path] = full;
        return full;
    }

    public bool Exists(string path) => Resolve(path) != null;

    /// <summary>Drop a cached resolution so the file is found the next time it is looked for.</summary>
    public bool Forget(string path)
    {
        // A blank path is never cached, so there is nothing to drop.
        if (string.IsNullOrWhiteSpace(path)) return false;
        _resolved.Remove(path);
        return true;
    }

    /// <summary>All model files (.glb/.gltf/.obj) under an asset-relative folder, as asset-relative paths sorted for display.</summary>
    public IReadOnlyList<string> ListModels(string folder)
    {
        // A null folder lists from the root itself.
        var relative = (folder ?? "").Replace('\\', '/').TrimStart('/');
        var full = Path.GetFullPath(Path.Combine(_root, relative));
        // The same prefix check Resolve makes, so listing cannot walk outside the root.
        if (!full.StartsWith(Path.GetFullPath(_root), StringComparison.OrdinalIgnoreCase)) return Array.Empty<string>();
        if (!Directory.Exists(full)) return Array.Empty<string>();
        var found = new List<string>();
        foreach (var file in Directory.EnumerateFiles(full, "*", SearchOption.AllDirectories))
        {
            var extension = Path.GetExtension(file).ToLowerInvariant();
            if (extension is ".glb" or ".gltf" or ".obj")
                found.Add(Path.GetRelativePath(_root, file).Replace('\\', '/'));
        }
        // Case-insensitive ordinal order gives a stable listing whatever order the file system
        // enumerates in.
        found.Sort(StringComparer.OrdinalIgnoreCase);
        return found;
    }

    /// <summary>Load a model by asset-relative path, or null when it is missing or unsupported.</summary>
    public ModelData? LoadModel(string path)
    {
        var full = Resolve(path);
        if (full == null) { Report($"model missing: {path} (no such file under {_root})"); return null; }
        var extension = Path.GetExtension(full).ToLowerInvariant();
        if (extension is not (".glb" or ".gltf" or ".obj"))
        { Report($"model unsupported: {path} (extension '{extension}' is not .glb/.gltf/.obj)"); return null; }
        try
        {
            return extension switch
            {
                ".glb" or ".gltf" => GltfLoader.Load(full),
                ".obj"            => ObjLoader.Load(full),
                _                 => null,
            };
        }
        catch (Exception exception)
        {
            // Any parse or read failure becomes null, so one bad file cannot stop the caller's
            // load loop.
            Report($"model failed: {path} ({exception.GetType().Name}: {exception.Message})");
            return null;
        }
    }

    /// <summary>Why a model did not load. Logged to client.log, kept silent from the player.</summary>
    private static void Report(string message)
    {
        // Logging must never throw back into a load; if the log cannot be written the message is
        // dropped.
        try
        {
            File.AppendAllText(Path.Combine(AppContext.BaseDirectory, "client.log"),
                $"[{DateTime.Now:HH:mm:ss}] asset: {message}{Environment.NewLine}");
        }
        catch (Exception) { }
    }

    /// <summary>Load an image by asset-relative path for the renderer to upload, or null when it is missing.</summary>
    public ImageData? LoadImage(string path)
    {
        var full = Resolve(path);
        if (full == null) return null;
        try
        {
            using var stream = File.OpenRead(full);
            // Always decoded to four channels, so Pixels holds Width * Height * 4 bytes whatever
            // the source format.
            var image = ImageResult.FromStream(stream, ColorComponents.RedGreenBlueAlpha);
            return new ImageData { Name = Path.GetFileName(full), Width = image.Width, Height = image.Height, Pixels = image.Data };
        }
        catch (Exception) { return null; }
    }

    /// <summary>Striped stand-in for a texture that failed to load, so the part still shows.</summary>
    public static ImageData MissingTexture()
    {
        // A 4x4 RGBA image: 16 pixels of 4 bytes, 64 bytes in all.
        var pixels = new byte[4 * 4 * 4];
        for (var i = 0; i < pixels.Length; i += 4)
        {
            // Alternates per pixel: pixel 0 is (230,40,230), pixel 1 is (60,200,60), and so on.
            // With a width of 4 the rows line up, so this gives vertical stripes.
            var dark = (i / 4) % 2 == 0;
            var value = (byte)(dark ? 230 : 60);
            pixels[i] = value;
            pixels[i + 1] = (byte)(dark ? 40 : 200);
            pixels[i + 2] = value;
            pixels[i + 3] = 255;
        }
        return new ImageData { Name = "missing", Width = 4, Height = 4, Pixels = pixels };
    }
}
