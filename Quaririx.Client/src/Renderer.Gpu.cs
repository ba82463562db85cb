/*
 * Turns loaded model data into cached GPU meshes and textures, and draws the editor gizmo rings
 * and arrows from the shared box and cone primitives. Models are cached two ways: by asset path,
 * where a missing model is cached as null, and by the identity of a ModelData instance.
 * UploadModel packs each mesh's vertices, builds one bind-pose bone palette per model, and
 * resolves material colour and texture through a cache keyed by model path and image index.
 * InvalidateGpuModel and InvalidateGpuModelsUnder free path-cached meshes so the next lookup
 * uploads again. DisposeAssetPipeline releases the path-cached meshes, every cached texture and
 * the white texture.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Numerics;
using System.Runtime.InteropServices;
using Silk.NET.OpenGL;
using StbImageSharp;
using Quaririx.Client.Assets;
using Quaririx.Shared;

namespace Quaririx.Client;

public sealed partial class Renderer : IDisposable
{
    // Upload cache: path → GPU meshes, one per model mesh, in source order.
    private readonly Dictionary<string, GpuModel?> _gpuModels = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Reverse map from an uploaded model to its path, compared by reference; Gpu(string) adds
    /// entries and InvalidateGpuModel removes them.
    /// </summary>
    private readonly Dictionary<GpuModel, string> _gpuModelPath = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Upload cache keyed by ModelData instance identity, so two equal-looking ModelData objects
    /// still get separate uploads.
    /// </summary>
    private readonly Dictionary<ModelData, GpuModel> _gpuModelsByData = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Texture handles keyed as model path + "#" + image index, such as "hero.glb#2", so meshes
    /// that share an image upload it once; keys ignore case.
    /// </summary>
    private readonly Dictionary<string, uint> _gpuTextures = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// ClampSlot caps every joint slot at 63, which keeps it inside the 64 matrices this buffer
    /// holds.
    /// </summary>
    private readonly float[] _boneUpload = new float[1024];          // 64 joints × 16 floats, reused
    // Worn gear & held items: the asset path plus the socket it attaches to.
    public string WearMainModel = "", WearOffModel = "", WearHelmModel = "", WearChestModel = "", WearLegsModel = "", WearBootsModel = "";
    private string _mainModel = "", _offModel = "", _helmModel = "", _chestModel = "", _legsModel = "", _bootsModel = "";
    public string WearMainSocket = "", WearOffSocket = "", WearHelmSocket = "", WearChestSocket = "", WearLegsSocket = "", WearBootsSocket = "";
    private string _actorModel = "", _actorMainSocket = "", _actorOffSocket = "", _actorHelmSocket = "",
        _actorChestSocket = "", _actorLegsSocket = "", _actorBootsSocket = "", _heldItemModel = "";
    private string _socketOverrideName = "";
    // Body material for the next DrawModel call.
    private string _pendingBodyModel = "";
    private float _pendingAlpha = 1f;
    /// <summary>
    /// With System.Numerics row vectors, the X tilt of 0.95 rad applies first, then a quarter turn
    /// about Y.
    /// </summary>
    private static readonly Matrix4x4 WeaponOrient = Matrix4x4.CreateRotationX(0.95f) * Matrix4x4.CreateRotationY(MathF.PI / 2);
    // Ghost tint multiplies over the native texture.
    private static readonly Vector3 GhostWash = new(0.45f, 0.92f, 1f);

    public void SetWireframe(bool on)
    {
        // Any exception from the GL call is swallowed, so a context that rejects it keeps its
        // current polygon mode and the caller is not told.
        try { _glContext.PolygonMode(TriangleFace.FrontAndBack, on ? Silk.NET.OpenGL.PolygonMode.Line : Silk.NET.OpenGL.PolygonMode.Fill); } catch { }
    }

    /// <summary>One axis of a socket as a world ring (gizmo); 0=X 1=Y 2=Z.</summary>
    private void Ring(Matrix4x4 socketWorld, int axis, float radius, float thickness, Vector3 color)
    {
        var center = socketWorld.Translation;
        var axisDir = Quaririx.Shared.Sockets.LocalAxis(socketWorld, axis);
        // The helper must not be near-parallel to the axis, or the cross product below would be
        // close to zero; when |Y| > 0.9, X is used instead.
        var helper = MathF.Abs(axisDir.Y) > 0.9f ? Vector3.UnitX : Vector3.UnitY;
        // u is perpendicular to the ring axis, and v is perpendicular to both, so u and v span the
        // ring's plane.
        var u = Vector3.Normalize(Vector3.Cross(axisDir, helper));
        var v = Vector3.Cross(axisDir, u);
        const int n = 28;
        // Each segment is 15% longer than its angular step so that neighbours overlap; with n = 28
        // the step is about 0.224 rad, and the arc factor is about 0.258.
        var arc = (2f * MathF.PI / n) * 1.15f;
        for (int k = 0; k < n; k++)
        {
            float a = k * (2f * MathF.PI / n);
            var p = center + (u * MathF.Cos(a) + v * MathF.Sin(a)) * radius;
            var tangent = -u * MathF.Sin(a) + v * MathF.Cos(a);
            var size = new Vector3(thickness, thickness, arc * radius);
            // The box is stretched along Z to the arc length, Z is turned onto the tangent, and
            // the box is moved to p.
            var m = Matrix4x4.CreateScale(size) * AlignZ(tangent) * Matrix4x4.CreateTranslation(p);
            // Odd segments are drawn at 55% brightness, which gives the ring alternating stripes.
            Draw(_box, m, k % 2 == 0 ? color : color * 0.55f);
        }
    }

    /// <summary>Rotation that turns +Z onto the given direction.</summary>
    private static Matrix4x4 AlignZ(Vector3 dir)
    {
        // A near-zero direction is treated as +Z, so the result is the identity.
        var d = dir.LengthSquared() < 1e-8f ? Vector3.UnitZ : Vector3.Normalize(dir);
        // The clamp keeps Acos inside its domain when rounding pushes the dot product just past
        // ±1.
        float dot = Math.Clamp(Vector3.Dot(Vector3.UnitZ, d), -1f, 1f);
        // When d is almost parallel or opposite to +Z, Z×d is near zero and cannot be normalized,
        // so these cases return fixed rotations; a half turn about X maps +Z to −Z.
        if (dot > 0.99999f) return Matrix4x4.Identity;
        if (dot < -0.99999f) return Matrix4x4.CreateRotationX(MathF.PI);
        // Rotates about the normalized Z×d by the angle between +Z and d.
        return Matrix4x4.CreateFromAxisAngle(Vector3.Normalize(Vector3.Cross(Vector3.UnitZ, d)), MathF.Acos(dot));
    }

    /// <summary>
    /// X is red, Y is green, and every other axis is blue; hot selects the brighter shade.
    /// </summary>
    private static Vector3 AxisColor(int axis, bool hot) => axis switch
    {
        0 => hot ? new Vector3(1f, 0.46f, 0.46f) : new Vector3(0.95f, 0.28f, 0.28f),
        1 => hot ? new Vector3(0.52f, 1f, 0.54f) : new Vector3(0.32f, 0.95f, 0.34f),
        _ => hot ? new Vector3(0.58f, 0.72f, 1f) : new Vector3(0.36f, 0.52f, 1f),
    };

    /// <summary>3D translate arrow: a shaft box plus a cone head along an axis.</summary>
    private void Arrow(Vector3 origin, Vector3 dir, float len, float shaftRadius, float headRadius, Vector3 color)
    {
        var up = AlignY(dir);
        // The arrow is built along +Y. The shaft takes 62% of len and the head 38%, and they are
        // centred at 0.31 and 0.81, the midpoints of [0, 0.62] and [0.62, 1]. AlignY then turns
        // the arrow onto dir, and the last step moves it to origin.
        var shaft = Matrix4x4.CreateScale(shaftRadius, len * 0.62f, shaftRadius) * Matrix4x4.CreateTranslation(0, len * 0.31f, 0) * up * Matrix4x4.CreateTranslation(origin);
        var head  = Matrix4x4.CreateScale(headRadius, len * 0.38f, headRadius) * Matrix4x4.CreateTranslation(0, len * 0.81f, 0) * up * Matrix4x4.CreateTranslation(origin);
        Draw(_box, shaft, color);
        Draw(_cone, head, color);
    }

    /// <summary>
    /// Same method as AlignZ but for +Y; the opposite case is a half turn about Z.
    /// </summary>
    private static Matrix4x4 AlignY(Vector3 dir)
    {
        var d = dir.LengthSquared() < 1e-8f ? Vector3.UnitY : Vector3.Normalize(dir);
        float dot = Math.Clamp(Vector3.Dot(Vector3.UnitY, d), -1f, 1f);
        if (dot > 0.99999f) return Matrix4x4.Identity;
        if (dot < -0.99999f) return Matrix4x4.CreateRotationZ(MathF.PI);
        return Matrix4x4.CreateFromAxisAngle(Vector3.Normalize(Vector3.Cross(Vector3.UnitY, d)), MathF.Acos(dot));
    }

    private GpuModel? Gpu(string path)
    {
        // Null entries are cached as well, so a path with no model is not looked up again until it
        // is invalidated.
        if (_gpuModels.TryGetValue(path, out var cached)) return cached;
        // With no model store, or no model at that path, data is null and null is cached.
        var data = _models?.Get(path);
        if (data == null)
        {
            _gpuModels[path] = null;
            return null;
        }
        var model = UploadModel(data);
        _gpuModels[path] = model;
        // Only path uploads get a reverse entry, so Gpu(ModelData) results never appear in
        // _gpuModelPath.
        _gpuModelPath[model] = path;
        return model;
    }

    public void InvalidateGpuModel(string path)
    {
        // An unknown path is a no-op.
        if (!_gpuModels.TryGetValue(path, out var model)) return;
        if (model != null)
        {
            // Only the mesh buffers are freed; the textures in _gpuTextures stay cached under
            // path#image keys, and a later upload of the same path reuses them.
            foreach (var gpuMesh in model.Meshes) gpuMesh.Mesh.Dispose(_glContext);
            _gpuModelPath.Remove(model);
        }
        _gpuModels.Remove(path);
    }

    public void InvalidateGpuModelsUnder(string pathPrefix)
    {
        // The keys are copied into a list first, because InvalidateGpuModel removes entries and
        // changing a dictionary while enumerating it throws.
        var stale = _gpuModels.Keys.Where(p => p.StartsWith(pathPrefix, StringComparison.OrdinalIgnoreCase)).ToList();
        foreach (var path in stale) InvalidateGpuModel(path);
    }

    private GpuModel Gpu(ModelData data)
    {
        // Unlike Gpu(string), this cache holds no null entries, and the invalidation methods do
        // not touch it.
        if (_gpuModelsByData.TryGetValue(data, out var cached)) return cached;
        var model = UploadModel(data);
        _gpuModelsByData[data] = model;
        return model;
    }

    private GpuModel UploadModel(ModelData data)
    {
        var model = new GpuModel();
        // One palette is shared by reference by every skinned mesh of the model.
        var bindPose = BuildBindPosePalette(data.Skin, data.Skeleton);
        foreach (var mesh in data.Meshes)
        {
            // A mesh is skinned only when the model and the mesh are both skinned and the palette
            // is non-empty; otherwise it gets the 8-float unskinned layout.
            bool skinned = data.IsSkinned && mesh.IsSkinned && bindPose.Length != 0;
            var vertices = skinned ? PackSkinned(mesh) : Pack(mesh);
            // A mesh with no vertices or no indices adds no GpuMesh.
            if (vertices.Length == 0 || mesh.Indices.Length == 0) continue;

            var gpu = skinned
                ? Mesh.BuildSkinned(_glContext, (vertices, mesh.Indices))
                : Mesh.BuildTextured(_glContext, (vertices, mesh.Indices));
            // Defaults are opaque white, the white texture and single-sided faces; they stay when
            // the material index is out of range, such as −1.
            var baseColor = Vector4.One;
            uint texture = _whiteTex;
            bool doubleSided = false;
            if (mesh.Material >= 0 && mesh.Material < data.Materials.Count)
            {
                var material = data.Materials[mesh.Material];
                baseColor = material.BaseColor;
                doubleSided = material.DoubleSided;
                if (material.Image >= 0 && material.Image < data.Images.Count)
                {
                    var image = data.Images[material.Image];
                    var key = data.Path + "#" + material.Image.ToString();
                    if (!_gpuTextures.TryGetValue(key, out texture))
                    {
                        texture = UploadTexture(image);
                        _gpuTextures[key] = texture;
                    }
                }
            }
            model.Meshes.Add(new GpuMesh
            {
                Mesh = gpu,
                Texture = texture,
                BaseColor = baseColor,
                DoubleSided = doubleSided,
                Skinned = skinned,
                Bones = skinned ? bindPose : Array.Empty<Matrix4x4>(),
            });
        }
        return model;
    }

    private static Matrix4x4[] BuildBindPosePalette(SkinData? skin, SkeletonData? skeleton)
    {
        // A missing skin, a missing skeleton or zero joints gives an empty palette, which makes
        // UploadModel treat every mesh as unskinned.
        if (skin == null || skeleton == null || skin.Joints.Length == 0) return Array.Empty<Matrix4x4>();
        var palette = new Matrix4x4[skin.Joints.Length];
        for (int i = 0; i < skin.Joints.Length; i++)
        {
            // A joint with no inverse bind matrix uses identity.
            var inverseBind = i < skin.InverseBind.Length ? skin.InverseBind[i] : Matrix4x4.Identity;
            skeleton.TryGetBindWorld(skin.Joints[i], out var bindWorld);
            // With row vectors the inverse bind applies first, then the joint's bind-world
            // transform; when one is the inverse of the other, the entry is the identity, so
            // bind-pose vertices stay where they are.
            palette[i] = inverseBind * bindWorld;
        }
        return palette;
    }

    // pos, normal, uv — 8 floats per vertex
    private static float[] Pack(MeshData mesh)
    {
        // The vertex count is positions / 3; a trailing partial triple is ignored.
        int count = mesh.Positions.Length / 3;
        if (count == 0) return Array.Empty<float>();
        var result = new float[count * 8];
        bool hasNormals = mesh.Normals.Length >= count * 3;
        bool hasUvs = mesh.Uvs.Length >= count * 2;
        for (int i = 0; i < count; i++)
        {
            int o = i * 8;
            result[o] = mesh.Positions[i * 3];
            result[o + 1] = mesh.Positions[i * 3 + 1];
            result[o + 2] = mesh.Positions[i * 3 + 2];
            if (hasNormals)
            {
                result[o + 3] = mesh.Normals[i * 3];
                result[o + 4] = mesh.Normals[i * 3 + 1];
                result[o + 5] = mesh.Normals[i * 3 + 2];
            }
            else result[o + 4] = 1f;
            if (hasUvs)
            {
                result[o + 6] = mesh.Uvs[i * 2];
                result[o + 7] = mesh.Uvs[i * 2 + 1];
            }
        }
        return result;
    }

    // pos, normal, uv, 4 joint slots, 4 weights — 16 floats per vertex
    private static float[] PackSkinned(MeshData mesh)
    {
        int count = mesh.Positions.Length / 3;
        if (count == 0) return Array.Empty<float>();
        // The same layout as Pack, followed by four joint slots at offsets 8–11 and four weights
        // at 12–15, for 16 floats per vertex.
        var result = new float[count * 16];
        bool hasNormals = mesh.Normals.Length >= count * 3;
        bool hasUvs = mesh.Uvs.Length >= count * 2;
        for (int i = 0; i < count; i++)
        {
            int o = i * 16;
            result[o] = mesh.Positions[i * 3];
            result[o + 1] = mesh.Positions[i * 3 + 1];
            result[o + 2] = mesh.Positions[i * 3 + 2];
            if (hasNormals)
            {
                result[o + 3] = mesh.Normals[i * 3];
                result[o + 4] = mesh.Normals[i * 3 + 1];
                result[o + 5] = mesh.Normals[i * 3 + 2];
            }
            else result[o + 4] = 1f;
            if (hasUvs)
            {
                result[o + 6] = mesh.Uvs[i * 2];
                result[o + 7] = mesh.Uvs[i * 2 + 1];
            }
            // Each vertex reads its own entry in mesh.Joints; the weights are copied as given.
            var joint = mesh.Joints[i];
            result[o + 8] = ClampSlot(joint.Slots.X);
            result[o + 9] = ClampSlot(joint.Slots.Y);
            result[o + 10] = ClampSlot(joint.Slots.Z);
            result[o + 11] = ClampSlot(joint.Slots.W);
            result[o + 12] = joint.Weights.X;
            result[o + 13] = joint.Weights.Y;
            result[o + 14] = joint.Weights.Z;
            result[o + 15] = joint.Weights.W;
        }
        return result;
    }

    /// <summary>
    /// The slot is floored, then clamped into 0–63 to fit the 64-matrix bone buffer: 3.9 becomes 3,
    /// 70.6 becomes 63 and −2 becomes 0.
    /// </summary>
    private static float ClampSlot(float slot) => Math.Clamp(MathF.Floor(slot), 0f, 63f);

    private unsafe uint UploadTexture(ImageData image)
    {
        uint tex = _glContext.GenTexture();
        // This leaves texture unit 0 active and the new texture bound, as a side effect for later
        // GL calls.
        _glContext.ActiveTexture(TextureUnit.Texture0);
        _glContext.BindTexture(TextureTarget.Texture2D, tex);
        // The pixel array is pinned so GL can read it. It is uploaded as RGBA bytes, so it must
        // hold Width × Height × 4 bytes.
        fixed (byte* pixels = image.Pixels)
        {
            _glContext.TexImage2D(TextureTarget.Texture2D, 0, InternalFormat.Rgba, (uint)image.Width, (uint)image.Height, 0,
                Silk.NET.OpenGL.PixelFormat.Rgba, PixelType.UnsignedByte, pixels);
        }
        _glContext.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)GLEnum.Repeat);
        _glContext.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)GLEnum.Repeat);
        // The minification filter samples mipmaps, so the GenerateMipmap call below is needed for
        // this filter to have levels to read.
        _glContext.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)GLEnum.LinearMipmapLinear);
        _glContext.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)GLEnum.Linear);
        _glContext.GenerateMipmap(TextureTarget.Texture2D);
        return tex;
    }

    private void DisposeAssetPipeline()
    {
        foreach (var model in _gpuModels.Values)
        {
            // Skips the null entries cached for paths that had no model.
            if (model == null) continue;
            foreach (var gpuMesh in model.Meshes) gpuMesh.Mesh.Dispose(_glContext);
        }
        _gpuModels.Clear();
        _gpuModelPath.Clear();
        foreach (var tex in _gpuTextures.Values) _glContext.DeleteTexture(tex);
        _gpuTextures.Clear();
        // The handle is reset to 0, so a second call does not delete it again.
        if (_whiteTex != 0)
        {
            _glContext.DeleteTexture(_whiteTex);
            _whiteTex = 0;
        }
    }

    /// <summary>
    /// A splash event: where it happened and its time value.
    /// </summary>
    public record struct WaterSplash(Vector3 Pos, float Time);

    // Worn-gear family per body slot.
    private readonly Dictionary<string, Mesh> _layouts = new(StringComparer.Ordinal);
    private string _helmFamily = "", _chestFamily = "", _legsFamily = "", _bootsFamily = "", _mainFamily = "", _offFamily = "";
    public string HelmFamily = "", ChestFamily = "", LegsFamily = "", BootsFamily = "", MainFamily = "", OffFamily = "";
    private readonly Dictionary<(int, int), Chunk> _chunks = new();
    private readonly HashSet<(int, int)> _meshDirty = new();
    /// <summary>
    /// Per-channel 256×256 float buffers, allocated once and reused, alongside an RGBA byte buffer
    /// of the same pixel count (256 × 256 × 4 bytes).
    /// </summary>
    private readonly float[] _coatR = new float[256 * 256];
    private readonly float[] _coatG = new float[256 * 256];
    private readonly float[] _coatB = new float[256 * 256];
    private readonly float[] _coatKeep = new float[256 * 256];
    private readonly byte[] _coatBytes = new byte[256 * 256 * 4];

    private float _worldAlpha = 1f;
    private string _skinProp = ""; private float _skinRu = 1, _skinRv = 1;
    private string _forced = "";
    private Vector4 _skinUv = new(0, 0, 1, 1);
    private readonly Dictionary<string, (uint tex, int w, int h)> _covers = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, (uint tex, int w, int h)> _frames = new(StringComparer.OrdinalIgnoreCase);
    private string _legacySkin = "";
    private readonly Dictionary<string, uint> _icons = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, (uint tex, int key)> _paintTex = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<SkinBox> _pieces = new();

    private readonly partial struct SkinBox : IEquatable<SkinBox>
    {
        private readonly bool building;
        private readonly string propId;
        private readonly float posX;
        private readonly float posZ;
        private readonly string piece;
        private readonly Matrix4x4 localWorld;
    }

    private readonly Dictionary<string, (uint tex, int key)> _skins = new(StringComparer.OrdinalIgnoreCase);
    private string _previewProp = "", _previewPiece = "", _previewTex = "";
    public Matrix4x4 ActorWorld = Matrix4x4.Identity, ActorWorldInv = Matrix4x4.Identity;
    private string _waterKey = "";
    private float _fogDensity = 0.0045f, _sun = 1;
    private float _daySun = 1, _dayDensity = 0.0045f;
    private readonly int[] _uPoint = new int[8], _uPointRgb = new int[8];
    private readonly int[] _gPoint = new int[8], _gPointRgb = new int[8];
    /// <summary>
    /// Eight entries, the same count as the eight-slot int arrays above.
    /// </summary>
    private readonly (float Intensity, Vector3 Color, float Radius, Vector3 Position)[] _nearLights = new (float, Vector3, float, Vector3)[8];
    /// <summary>
    /// Orbit settings for the preview camera: yaw and pitch in radians, plus distance.
    /// </summary>
    public float PreviewYaw = 0.6f, PreviewPitch = 0.18f, PreviewDistance = 2.9f;
    private int _previewPxW = 1, _previewPxH = 1;
    private Vector3 _fogColor = new(0.53f, 0.66f, 0.82f), _light = new(0.42f, 0.82f, 0.28f);
    private Vector3 _dayLight = new(0.42f, 0.82f, 0.28f), _dayFog = new(0.53f, 0.66f, 0.82f), _sky = new(0.53f, 0.66f, 0.82f);
    public readonly HashSet<string> GatherSpark = new(StringComparer.OrdinalIgnoreCase), GatherHidden = new(StringComparer.OrdinalIgnoreCase), ProfessionHidden = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<float> _ui = new();
    private readonly List<WaterSplash> _splashes = new();
    private readonly List<int> _nearStamps = new(), _turfStamps = new();
    private int _width = 1, _height = 1;
    private readonly Stack<Rect> _clips = new();

    public Matrix4x4 View = Matrix4x4.Identity, Proj = Matrix4x4.Identity, ViewProj = Matrix4x4.Identity;
    private string _weather = "";
    public static readonly Dictionary<string, string> TreeModels = new(StringComparer.OrdinalIgnoreCase);
    public static readonly Dictionary<string, List<string>> PropModels = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The order is scale, then the optional Z tilt, then the optional X tilt, then the translation
    /// to p, then the context's world matrix; a zero angle skips its rotation.
    /// </summary>
    private void DrawBox(Vector3 p, Vector3 s, Vector3 col, [Optional, DefaultParameterValue(0f)] float rz, [Optional, DefaultParameterValue(0f)] float rx, ref GatherContext a) { var m = Matrix4x4.CreateScale(s); if (rz != 0) m *= Matrix4x4.CreateRotationZ(rz); if (rx != 0) m *= Matrix4x4.CreateRotationX(rx); m *= Matrix4x4.CreateTranslation(p) * a.world; Draw(_box, m, col); }
    /// <summary>
    /// The same transform order as DrawBox, applied to the cone primitive.
    /// </summary>
    private void DrawCone(Vector3 p, Vector3 s, Vector3 col, [Optional, DefaultParameterValue(0f)] float rz, [Optional, DefaultParameterValue(0f)] float rx, ref GatherContext a) { var m = Matrix4x4.CreateScale(s); if (rz != 0) m *= Matrix4x4.CreateRotationZ(rz); if (rx != 0) m *= Matrix4x4.CreateRotationX(rx); m *= Matrix4x4.CreateTranslation(p) * a.world; Draw(_cone, m, col); }
    /// <summary>
    /// A uniform scale, then the translation to p, then the context's world matrix.
    /// </summary>
    private void DrawOrb(Vector3 p, float s, Vector3 col, ref GatherContext a) => Draw(_orb, Matrix4x4.CreateScale(s) * Matrix4x4.CreateTranslation(p) * a.world, col);
    /// <summary>
    /// The disc is scaled on X and Z only, keeping Y at 1.
    /// </summary>
    private void DrawDisc2(Vector3 p, float sx, float sz, Vector3 col, ref GatherContext a) => Draw(_disc, Matrix4x4.CreateScale(sx, 1, sz) * Matrix4x4.CreateTranslation(p) * a.world, col);
    /// <summary>
    /// The box is scaled, lowered or raised by drop on Y (0.08 by default), moved z along the arm,
    /// and then placed in the arm's frame.
    /// </summary>
    private static Matrix4x4 ArmBoxTransform(float sx, float sy, float sz, float z, [Optional, DefaultParameterValue(0.08f)] float drop, ref ArmFrame a) => Matrix4x4.CreateScale(sx, sy, sz) * Matrix4x4.CreateTranslation(0, drop, z) * a.arm;
    private static Matrix4x4 ArmDiscTransform(float rx, float ry, float z, [Optional, DefaultParameterValue(0.08f)] float drop, ref ArmFrame a) => Matrix4x4.CreateScale(rx, 1, ry) * Matrix4x4.CreateRotationX(MathF.PI / 2) * Matrix4x4.CreateTranslation(0, drop, z) * a.arm;   // unit flat disc in the arm's xz plane
    /// <summary>
    /// A box with its depth squeezed to 0.01, which makes it a thin panel facing Z.
    /// </summary>
    private static Matrix4x4 ArmPanelTransform(float sx, float sy, float z, [Optional, DefaultParameterValue(0.08f)] float drop, ref ArmFrame a) => Matrix4x4.CreateScale(sx, sy, 0.01f) * Matrix4x4.CreateTranslation(0, drop, z) * a.arm;
    /// <summary>
    /// Appends 9 floats per call; the colour is always white (1, 1, 1).
    /// </summary>
    private static void AppendVertex(Vector3 p, Vector3 n, ref FloatBuffer a) { a.values.Add(p.X); a.values.Add(p.Y); a.values.Add(p.Z); a.values.Add(n.X); a.values.Add(n.Y); a.values.Add(n.Z); a.values.Add(1); a.values.Add(1); a.values.Add(1); }             // pos, normal, colour
}
