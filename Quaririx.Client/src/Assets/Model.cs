using System.Numerics;

namespace Quaririx.Client.Assets;

/// <summary>A loaded model, flattened for the renderer:
/// every triangle already carries its position, normal and texture coordinate.</summary>
public sealed class ModelData
{
    /// <summary>Asset-relative path it was loaded from, for display.</summary>
    public string Path { get; init; } = "";

    public List<MeshData> Meshes { get; } = [];
    public List<MaterialData> Materials { get; } = [];
    public List<ImageData> Images { get; } = [];

    /// <summary>The attachment points (names given to model nodes), already converted to Quaririx placement.</summary>
    public List<Shared.SocketDef> Sockets { get; } = [];

    /// <summary>The model's skin, or null when it has none.</summary>
    public SkinData? Skin { get; init; }

    /// <summary>The joint hierarchy and its rest pose for the same skin, or null when there is no hierarchy.</summary>
    public SkeletonData? Skeleton { get; init; }

    /// <summary>The model's animation clips, in file order.</summary>
    public List<AnimationData> Animations { get; } = [];

    /// <summary>True when its vertices are bone-weighted: <see cref="Skin"/> is required to pose it.</summary>
    public bool IsSkinned => Skin is { Joints.Length: > 0 };

    public int TriangleCount
    {
        // Indices divided by three; a trailing partial triangle is not counted.
        get { var total = 0; foreach (var mesh in Meshes) total += mesh.Indices.Length / 3; return total; }
    }
}

/// <summary>One primitive: a triangle list with texture coordinates and a material.</summary>
public sealed class MeshData
{
    public string Name { get; init; } = "";

    /// <summary>Vertices, three floats each.</summary>
    public float[] Positions { get; init; } = Array.Empty<float>();

    /// <summary>Normalised normals, three floats each.</summary>
    public float[] Normals { get; init; } = Array.Empty<float>();

    /// <summary>Texture coordinates, two floats each.</summary>
    public float[] Uvs { get; init; } = Array.Empty<float>();

    /// <summary>Triangle indices into the arrays above.</summary>
    public uint[] Indices { get; init; } = Array.Empty<uint>();

    /// <summary>Index into <see cref="ModelData.Materials"/>; -1 when none is set.</summary>
    public int Material { get; init; } = -1;

    /// <summary>Per-vertex skinning, parallel to <see cref="Positions"/>: empty for rigid geometry.</summary>
    public JointData[] Joints { get; init; } = Array.Empty<JointData>();

    /// <summary>True when every vertex carries its influences, so the renderer may pose the mesh.</summary>
    public bool IsSkinned => Joints.Length > 0 && Joints.Length * 3 == Positions.Length;
}

/// <summary>Up to four weighted joint slots for one vertex, as glTF stores them (unused slots weigh zero).</summary>
public readonly struct JointData
{
    public JointData(Vector4 slots, Vector4 weights) { Slots = slots; Weights = weights; }

    /// <summary>Joint indices as floats, the layout the vertex buffer carries.</summary>
    public Vector4 Slots { get; }

    /// <summary>The matching weights.</summary>
    public Vector4 Weights { get; }
}

/// <summary>One skin: its joints and the inverse bind of each.</summary>
public sealed class SkinData
{
    /// <summary>Node indices of the skeleton's joints.</summary>
    public int[] Joints { get; init; } = Array.Empty<int>();

    /// <summary>Inverse bind matrix per joint, aligned with <see cref="Joints"/> (missing entries read as identity).</summary>
    public Matrix4x4[] InverseBind { get; init; } = Array.Empty<Matrix4x4>();

    /// <summary>The inverse bind of a node, if that node is one of this skin's joints.</summary>
    public bool TryGetInverseBind(int node, out Matrix4x4 inverseBind)
    {
        for (var slot = 0; slot < Joints.Length; slot++)
            if (Joints[slot] == node) { inverseBind = slot < InverseBind.Length ? InverseBind[slot] : Matrix4x4.Identity; return true; }
        inverseBind = Matrix4x4.Identity;
        return false;
    }
}

/// <summary>A skeleton: the joint hierarchy under a skin, flattened parents-first, with each joint's
/// world bind matrix.</summary>
public sealed class SkeletonData
{
    /// <summary>The first joint of the hierarchy.</summary>
    public int Root { get; init; } = -1;

    /// <summary>Joint node indices, every parent ahead of its children.</summary>
    public int[] Order { get; init; } = Array.Empty<int>();

    /// <summary>Parent per joint as a position in <see cref="Order"/>, aligned with it: -1 sits under the model root.</summary>
    public int[] Parent { get; init; } = Array.Empty<int>();

    /// <summary>World-space bind matrix per joint, aligned with <see cref="Order"/>.</summary>
    public Matrix4x4[] BindWorld { get; init; } = Array.Empty<Matrix4x4>();

    /// <summary>World bind matrix of a node, when that node is a joint of this skeleton.</summary>
    public bool TryGetBindWorld(int node, out Matrix4x4 world)
    {
        for (var slot = 0; slot < Order.Length; slot++)
            if (Order[slot] == node) { world = slot < BindWorld.Length ? BindWorld[slot] : Matrix4x4.Identity; return true; }
        world = Matrix4x4.Identity;
        return false;
    }

    public bool IsJoint(int node) => Array.IndexOf(Order, node) >= 0;
}

/// <summary>One clip from a model's animation list: its channels keyed by target node and path.</summary>
public sealed class AnimationData
{
    /// <summary>The clip's name from its source, possibly empty.</summary>
    public string Name { get; init; } = "";

    /// <summary>Length in seconds.</summary>
    public float Duration { get; init; }

    public List<AnimationChannelData> Channels { get; } = [];
}

/// <summary>One keyframed target: a node's attribute across the clip (only linear keys are read).</summary>
public sealed class AnimationChannelData
{
    /// <summary>Scene node index this channel steers.</summary>
    public int Node { get; init; }

    public AnimationPath Path { get; init; }

    /// <summary>Keyframes in time order: Vector3 for translation/scale, Quaternion (X,Y,Z,W) for rotation.</summary>
    public List<AnimationKey> Keys { get; } = [];
}

/// <summary>One keyframe, its value packed to four floats (three for translation/scale, four for a quaternion).</summary>
public readonly struct AnimationKey
{
    public AnimationKey(float time, Vector4 value) { Time = time; Value = value; }
    public float Time { get; }
    public Vector4 Value { get; }
}

/// <summary>A material: an optional texture modulated by a flat colour.</summary>
public sealed class MaterialData
{
    public string Name { get; init; } = "";

    /// <summary>Flat colour multiplied over the texture (or standing alone when there is none).</summary>
    public Vector4 BaseColor { get; init; } = Vector4.One;

    /// <summary>Index into <see cref="ModelData.Images"/>; -1 for a flat-shaded material.</summary>
    public int Image { get; init; } = -1;

    /// <summary>True when both faces are drawn.</summary>
    public bool DoubleSided { get; init; }

    /// <summary>
    /// Any negative index counts as flat, matching the -1 a material gets when it has no image.
    /// </summary>
    public bool IsFlat => Image < 0;
}

/// <summary>Decoded image bytes ready to upload: RGBA8, row major.</summary>
public sealed class ImageData
{
    public string Name { get; init; } = "";
    public int Width { get; init; }
    public int Height { get; init; }
    public byte[] Pixels { get; init; } = Array.Empty<byte>();
}
