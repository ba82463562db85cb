using System.Numerics;
using SharpGLTF.Schema2;
using StbImageSharp;
using Quaririx.Shared;

namespace Quaririx.Client.Assets;

/// <summary>Loads a .glb/.gltf into a <see cref="ModelData"/>, its triangles
/// flattened to world space and its images decoded.</summary>
public static class GltfLoader
{
    /// <summary>A tiny PNG, handed to the reader in place of a texture file it cannot find.</summary>
    private const string PlaceholderPng =
        "iVBORw0KGgoAAAANSUhEUgAAAAQAAAAECAYAAACp8Z5+AAAAAXNSR0IArs4c6QAAAARnQU1BAACxjwv8YQUAAAAJcEhZcwAADsMAAA7DAcdvqGQAAAAWSURBVBhXY3im8ey/zQmb/zCagXQBAIXXKZGinP1ZAAAAAElFTkSuQmCC";

    public static ModelData Load(string path)
    {
        // The settings rewrite image uris that point at missing files before parsing, so one
        // missing texture does not fail the whole load.
        var root = ModelRoot.Load(path, SettingsFor(path));

        // The skin is read once; the skeleton is built from it.
        var skin = ImportSkin(root);
        // The skeleton is built from this same skin, so the two always describe the same joints.
        var model = new ModelData { Path = path, Skin = skin, Skeleton = ImportSkeleton(root, skin) };

        // Embedded images first, then the lone image in the model's folder, if any.
        var imageMap = new Dictionary<Image, int>();
        var imageIndex = 0;
        foreach (var image in root.LogicalImages)
        {
            var name = !string.IsNullOrEmpty(image.Name) ? image.Name : "image" + imageIndex;
            var decoded = Decode(image.Content.Content.ToArray(), name);
            // An image that fails to decode gets no map entry; materials that use it fall back to
            // the folder image or a flat colour.
            if (decoded == null) continue;
            // The position the image takes in model.Images is recorded before the add, so the
            // index is the image's own.
            imageMap[image] = model.Images.Count;
            model.Images.Add(decoded);
            // The counter only advances on a successful decode, so generated names follow the kept
            // images, not the file's order.
            imageIndex++;
        }

        // A single image beside the model textures every material that has none of its own.
        var folderImage = -1;
        var palettePath = FolderPaletteFile(path);
        if (palettePath != null)
        {
            var decoded = Decode(File.ReadAllBytes(palettePath), Path.GetFileName(palettePath));
            if (decoded != null) { folderImage = model.Images.Count; model.Images.Add(decoded); }
        }

        // Materials: a texture, or one flat colour, or nothing at all.
        var materialMap = new Dictionary<Material, int>();
        foreach (var material in root.LogicalMaterials)
        {
            var baseColor = Vector4.One;
            var image = -1;
            var channel = material.FindChannel("BaseColor");
            if (channel.HasValue)
            {
                baseColor = channel.Value.Color;
                if (channel.Value.Texture?.PrimaryImage is { } texture && imageMap.TryGetValue(texture, out var mapped))
                    image = mapped;
            }
            // A material keeps -1 (flat colour) only when there is no folder image either.
            if (image < 0) image = folderImage;
            materialMap[material] = model.Materials.Count;
            model.Materials.Add(new MaterialData
            {
                Name = material.Name ?? "",
                BaseColor = baseColor,
                Image = image,
                DoubleSided = material.DoubleSided,
            });
        }
        // A file without materials still gets a default one, so its primitives have a material to use.
        if (model.Materials.Count == 0)
            model.Materials.Add(new MaterialData { Name = "default" });

        // Meshes, baked into world space so the model is its own root.
        foreach (var node in root.LogicalNodes)
        {
            // Taken before the mesh check, so sockets on empty nodes get their full world
            // placement too.
            var transform = node.WorldMatrix;
            var mesh = node.Mesh;
            if (mesh == null)
            {
                // Empty nodes named as sockets become attachment points.
                if (Sockets.IsImportName(node.Name))
                    model.Sockets.Add(ToSocket(Sockets.Strip(node.Name), transform));
                continue;
            }
            foreach (var primitive in mesh.Primitives)
            {
                // Only triangle lists are read; points, lines, strips and fans are skipped.
                if (primitive.DrawPrimitiveType != PrimitiveType.TRIANGLES) continue;
                var data = Convert(mesh.Name ?? "", primitive, transform, materialMap);
                if (data != null) model.Meshes.Add(data);
            }
        }

        // Runs after the meshes and sockets are both gathered, so they shift together.
        NormalizeForPlacement(path, model);

        // The animation clips, in file order.
        foreach (var animation in root.LogicalAnimations)
            model.Animations.Add(ImportAnimation(animation));

        return model;
    }

    /// <summary>Put the model's feet on its own origin, horizontally centered, so it stands where it is placed.</summary>
    private static void NormalizeForPlacement(string path, ModelData model)
    {
        // An empty model or a skinned one is never shifted.
        if (model.Meshes.Count == 0 || model.IsSkinned) return; // bone rigs are authored, leave them

        var lower = path.Replace('\\', '/').ToLowerInvariant();
        // Matched against the path as given, lower-cased with forward slashes, so either slash
        // style matches.
        if (lower.Contains("/weapons/") || lower.Contains("/armor/")) return; // attachments sit on a socket
        // A path that starts with "samples/" has no leading slash, so it needs its own check.
        if (lower.StartsWith("samples/") || lower.Contains("/samples/")) return; // authored test geometry

        // Bounds over every vertex.
        var min = new Vector3(float.MaxValue);
        // float.MinValue is the most negative float, so the first vertex always replaces it.
        var max = new Vector3(float.MinValue);
        var any = false;
        foreach (var mesh in model.Meshes)
            for (var i = 0; i + 2 < mesh.Positions.Length; i += 3)
            {
                var p = new Vector3(mesh.Positions[i], mesh.Positions[i + 1], mesh.Positions[i + 2]);
                min = Vector3.Min(min, p);
                max = Vector3.Max(max, p);
                any = true;
            }
        // Every mesh had fewer than three floats: no bounds, no shift.
        if (!any) return;

        // Centres X and Z and lifts the lowest point to Y = 0. For example, bounds X 2..4, Y
        // -1..3, Z 0..2 give a shift of (-3, 1, -1).
        var shift = new Vector3(-(min.X + max.X) * 0.5f, -min.Y, -(min.Z + max.Z) * 0.5f);
        // A shift under about 0.001 in length (1e-6 squared) is skipped as already placed.
        if (shift.LengthSquared() < 1e-6f) return;
        foreach (var mesh in model.Meshes)
            for (var i = 0; i + 2 < mesh.Positions.Length; i += 3)
            {
                mesh.Positions[i] += shift.X;
                mesh.Positions[i + 1] += shift.Y;
                mesh.Positions[i + 2] += shift.Z;
            }
        // The sockets live in the same space and have to travel with their mesh.
        foreach (var socket in model.Sockets)
            if (socket.Position.Length >= 3)
            {
                socket.Position[0] += shift.X;
                socket.Position[1] += shift.Y;
                socket.Position[2] += shift.Z;
            }
    }

    /// <summary>Settings for reading a file: image uris that point at missing files are replaced with a
    /// placeholder instead of failing the whole load, so a model still renders.</summary>
    private static ReadSettings SettingsFor(string path)
    {
        var directory = Path.GetDirectoryName(Path.GetFullPath(path)) ?? "";
        var settings = new ReadSettings();
        // The preprocessor runs on the raw JSON before SharpGLTF parses it, so missing image files
        // are dealt with before the reader tries to resolve them.
        settings.JsonPreprocessor = json => ReplaceMissingImages(json, directory);
        return settings;
    }

    /// <summary>Points every image uri that does not exist on disk at a tiny placeholder,
    /// keeping the reference stable so materials still resolve and the geometry still renders.</summary>
    private static string ReplaceMissingImages(string json, string directory)
    {
        try
        {
            // Any JSON that does not parse to an object is passed through untouched, and the
            // reader reports the error itself.
            if (System.Text.Json.Nodes.JsonNode.Parse(json) is not System.Text.Json.Nodes.JsonObject root) return json;
            if (root["images"] is not System.Text.Json.Nodes.JsonArray images) return json;
            var changed = false;
            foreach (var node in images)
            {
                if (node is not System.Text.Json.Nodes.JsonObject image) continue;
                if (image["uri"] is not System.Text.Json.Nodes.JsonValue uriValue || !uriValue.TryGetValue<string>(out var uri)) continue;
                // Embedded data uris and remote uris are left alone; only local file paths are
                // checked.
                if (uri.StartsWith("data:", StringComparison.OrdinalIgnoreCase) || uri.Contains("://", StringComparison.Ordinal)) continue;
                var relative = Uri.UnescapeDataString(uri).Replace('/', Path.DirectorySeparatorChar);
                if (File.Exists(Path.GetFullPath(Path.Combine(directory, relative)))) continue;
                // The replacement is a data uri, so the image keeps its index and every texture
                // reference to it still resolves.
                image["uri"] = "data:image/png;base64," + PlaceholderPng;
                changed = true;
            }
            // The original text is returned when nothing was replaced, so unchanged files go to
            // the reader exactly as they were read.
            return changed ? root.ToJsonString() : json;
        }
        catch (Exception) { return json; }
    }

    /// <summary>The single image in a model's own folder, when there is exactly one. With more than one,
    /// none is picked and materials keep their flat color.</summary>
    private static string? FolderPaletteFile(string modelPath)
    {
        var directory = Path.GetDirectoryName(Path.GetFullPath(modelPath));
        if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory)) return null;
        string? only = null;
        foreach (var file in Directory.EnumerateFiles(directory, "*", SearchOption.TopDirectoryOnly))
        {
            var extension = Path.GetExtension(file).ToLowerInvariant();
            if (extension is not (".png" or ".jpg" or ".jpeg")) continue;
            // A second image means the choice is ambiguous, so none is used.
            if (only != null) return null;
            only = file;
        }
        return only;
    }

    // --- Skins --------------------------------------------------------------

    /// <summary>The file's first skin, or null when it has none or it carries no inverse binds.</summary>
    private static SkinData? ImportSkin(ModelRoot root)
    {
        if (root.LogicalSkins.Count == 0) return null;
        // Only the first skin is read; any others in the file are ignored.
        var skin = root.LogicalSkins[0];
        if (skin.JointsCount == 0) return null;
        var ibm = skin.GetInverseBindMatricesAccessor();
        if (ibm == null) return null;

        // Joint node indices paired with their inverse binds, stopping where the matrices run out.
        var list = ibm.AsMatrix4x4Array();
        var slots = new List<int>();
        var inverseBinds = new List<Matrix4x4>();
        for (var slot = 0; slot < skin.Joints.Count; slot++)
        {
            // A shorter matrix list truncates the joints, so Joints and InverseBind always have
            // the same length.
            if (slot >= list.Count) break;
            slots.Add(skin.Joints[slot].LogicalIndex);
            inverseBinds.Add(list[slot]);
        }
        if (slots.Count == 0) return null;
        return new SkinData { Joints = slots.ToArray(), InverseBind = inverseBinds.ToArray() };
    }

    // --- Skeletons ------------------------------------------------------------

    /// <summary>The joint hierarchy and its rest pose, ordered parents before children.</summary>
    private static SkeletonData? ImportSkeleton(ModelRoot root, SkinData? skin)
    {
        // No skin means no skeleton, even if the file has a node hierarchy.
        if (skin == null) return null;

        // Walk the node hierarchy (VisualChildren) from the first joint, recording each node once
        // with the index of its parent in the walk.
        var order = new List<int>();
        var parent = new List<int>();
        var bindWorld = new List<Matrix4x4>();
        var seen = new HashSet<int>();
        void Visit(Node node, int parentIndex)
        {
            var id = node.LogicalIndex;
            // Each node is recorded once, which also guards the recursion against a node reached
            // twice.
            if (!seen.Add(id)) return;
            order.Add(id);
            parent.Add(parentIndex);
            bindWorld.Add(node.WorldMatrix);
            // The node's position in the walk, given to its children as their parent, so Parent
            // always points earlier in Order.
            var index = order.Count - 1;
            foreach (var child in node.VisualChildren)
                Visit(child, index);
        }
        // Any joint the first walk missed starts a walk of its own.
        var start = skin.Joints.Length > 0 ? root.LogicalNodes[skin.Joints[0]] : null;
        if (start != null) Visit(start, -1);
        // Joints not under the first joint start their own trees with parent -1, so Order can hold
        // several roots.
        for (var slot = 1; slot < skin.Joints.Length; slot++)
        {
            var node = root.LogicalNodes[skin.Joints[slot]];
            if (!seen.Contains(skin.Joints[slot])) Visit(node, -1);
        }
        if (order.Count == 0) return null;
        // Order can also hold non-joint nodes under a joint, since the walk follows every child.
        return new SkeletonData { Root = order[0], Order = order.ToArray(), Parent = parent.ToArray(), BindWorld = bindWorld.ToArray() };
    }

    // --- Motion ---------------------------------------------------------------

    /// <summary>One clip's channels, read into per-node key lists.</summary>
    private static AnimationData ImportAnimation(Animation animation)
    {
        var clip = new AnimationData { Name = animation.Name ?? "", Duration = animation.Duration };
        foreach (var channel in animation.Channels)
        {
            // Channels that target no node (such as morph-only weights) are skipped.
            if (channel.TargetNode == null) continue;
            var path = channel.TargetNodePath switch
            {
                PropertyPath.translation => AnimationPath.Translation,
                PropertyPath.rotation    => AnimationPath.Rotation,
                PropertyPath.scale       => AnimationPath.Scale,
                // Other paths (morph weights) are skipped.
                _ => (AnimationPath?)null,
            };
            if (path == null) continue;

            var data = new AnimationChannelData { Node = channel.TargetNode.LogicalIndex, Path = path.Value };
            foreach (var (time, value) in ReadKeys(channel, path.Value))
            {
                data.Keys.Add(new AnimationKey(time, value));
            }
            // A channel with no readable keys is dropped rather than kept empty.
            if (data.Keys.Count > 0) clip.Channels.Add(data);
        }
        return clip;
    }

    /// <summary>One channel's linear keyframes, each value packed into four floats.</summary>
    private static IEnumerable<(float Time, Vector4 Value)> ReadKeys(AnimationChannel channel, AnimationPath path)
    {
        switch (path)
        {
            case AnimationPath.Translation:
                if (channel.GetTranslationSampler() is { } translations)
                    foreach (var (time, value) in translations.GetLinearKeys())
                        yield return (time, new Vector4(value, 0f));
                break;
            case AnimationPath.Scale:
                if (channel.GetScaleSampler() is { } scales)
                    foreach (var (time, value) in scales.GetLinearKeys())
                        yield return (time, new Vector4(value, 0f));
                break;
            case AnimationPath.Rotation:
                if (channel.GetRotationSampler() is { } rotations)
                    foreach (var (time, value) in rotations.GetLinearKeys())
                        yield return (time, new Vector4(value.X, value.Y, value.Z, value.W));
                break;
        }
    }

    private static SocketDef ToSocket(string name, Matrix4x4 transform)
    {
        // Rotation keeps only three components from Split, so its meaning follows what
        // Sockets.Split gives.
        Sockets.Split(transform, out var position, out var rotation, out var scale);
        return new SocketDef
        {
            Name = name,
            Position = [position.X, position.Y, position.Z],
            Rotation = [rotation.X, rotation.Y, rotation.Z],
            Scale = [scale.X, scale.Y, scale.Z],
        };
    }

    private static MeshData? Convert(string name, MeshPrimitive primitive, Matrix4x4 transform, Dictionary<Material, int> materialIndex)
    {
        // A primitive with no positions is skipped.
        if (!primitive.VertexAccessors.TryGetValue("POSITION", out var positionAccessor)) return null;
        var positions = positionAccessor.AsVector3Array();
        var normals = primitive.VertexAccessors.TryGetValue("NORMAL", out var normalAccessor) ? (IList<Vector3>)normalAccessor.AsVector3Array() : new List<Vector3>();
        var uvs = primitive.VertexAccessors.TryGetValue("TEXCOORD_0", out var uvAccessor) ? (IList<Vector2>)uvAccessor.AsVector2Array() : new List<Vector2>();

        // Joints/Weights are attached whenever the file carries both. A model with neither stays rigid.
        primitive.VertexAccessors.TryGetValue("JOINTS_0", out var jointsAccessor);
        primitive.VertexAccessors.TryGetValue("WEIGHTS_0", out var weightsAccessor);
        var hasInfluences = jointsAccessor != null && weightsAccessor != null;

        var count = positions.Count;
        var vertices = new float[count * 3];
        var normalsOut = new float[count * 3];
        var uvsOut = new float[count * 2];
        // Normals or UVs are used only when there is exactly one per vertex; otherwise each vertex
        // gets UnitY, or a UV of zero.
        var hasNormals = normals.Count == count;
        var hasUvs = uvs.Count == count;

        // The inverse-transpose keeps normals perpendicular under non-uniform scale; a singular
        // matrix falls back to the transform itself.
        var normalTransform = Matrix4x4.Invert(transform, out var inverse) ? Matrix4x4.Transpose(inverse) : transform;

        // Skinned vertices stay in bind space: their joints carry the placement, so the node transform
        // is not applied on top.
        if (hasInfluences) { transform = Matrix4x4.Identity; normalTransform = Matrix4x4.Identity; }
        for (var i = 0; i < count; i++)
        {
            var p = Vector3.Transform(positions[i], transform);
            vertices[i * 3] = p.X; vertices[i * 3 + 1] = p.Y; vertices[i * 3 + 2] = p.Z;

            var n = hasNormals ? Vector3.Normalize(Vector3.TransformNormal(normals[i], normalTransform)) : Vector3.UnitY;
            // A zero normal normalises to NaN, which is replaced with UnitY.
            if (!float.IsFinite(n.X)) n = Vector3.UnitY;
            normalsOut[i * 3] = n.X; normalsOut[i * 3 + 1] = n.Y; normalsOut[i * 3 + 2] = n.Z;

            if (hasUvs) { uvsOut[i * 2] = uvs[i].X; uvsOut[i * 2 + 1] = uvs[i].Y; }
        }

        var indices = primitive.GetIndices().Select(value => (uint)value).ToArray();
        // A primitive with no material, or one not mapped, uses material 0, which always exists
        // because a default is added when the file has none.
        int materialId = primitive.Material != null && materialIndex.TryGetValue(primitive.Material, out var mapped) ? mapped : 0;

        return new MeshData { Name = name, Positions = vertices, Normals = normalsOut, Uvs = uvsOut, Indices = indices, Material = materialId,
            Joints = hasInfluences ? ReadJoints(jointsAccessor!, weightsAccessor!, count) : Array.Empty<JointData>() };
    }

    /// <summary>Per-vertex influences, or empty when the counts do not line up (treated as unweighted).</summary>
    private static JointData[] ReadJoints(Accessor jointsAccessor, Accessor weightsAccessor, int count)
    {
        var slots = jointsAccessor.AsVector4Array();
        var weights = weightsAccessor.AsVector4Array();
        // A count mismatch gives empty influences, and MeshData.IsSkinned then reads false.
        if (slots.Count != count || weights.Count != count) return Array.Empty<JointData>();
        var joints = new JointData[count];
        for (var i = 0; i < count; i++) joints[i] = new JointData(slots[i], weights[i]);
        return joints;
    }

    /// <summary>Decodes image bytes for upload as a texture, or null when the bytes are unreadable.</summary>
    public static ImageData? Decode(byte[] content, string name)
    {
        if (content.Length == 0) return null;
        try
        {
            var result = ImageResult.FromMemory(content, ColorComponents.RedGreenBlueAlpha);
            // A zero-size result is treated as a failed decode.
            if (result.Width <= 0 || result.Height <= 0) return null;
            return new ImageData { Name = name, Width = result.Width, Height = result.Height, Pixels = result.Data };
        }
        catch (Exception) { return null; }
    }
}
