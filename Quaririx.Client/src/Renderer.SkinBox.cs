/*
 * Holds private helper types for Renderer. SkinBox is a value type with hand-written record-style
 * equality, hashing, printing and deconstruction over six values: a building flag, a prop id, an
 * X/Z position, a piece name and a model matrix. GpuModel groups GpuMesh entries. Each GpuMesh
 * pairs a Mesh with a texture handle, a sidedness flag, a skinning flag, a base color and bone
 * matrices. ModelUniforms holds integer uniform locations, with arrays for per-point-light slots.
 */
using System.Numerics;
using System.Text;

namespace Quaririx.Client;

public sealed partial class Renderer : IDisposable
{
    private readonly partial struct SkinBox : IEquatable<SkinBox>
    {
        /// <summary>
        /// Parameters come in the same order that Deconstruct returns them.
        /// </summary>
        public SkinBox(bool Building, string PropId, float X, float Z, string Piece, Matrix4x4 Model)
        {
            building = Building;
            propId = PropId;
            posX = X;
            posZ = Z;
            piece = Piece;
            localWorld = Model;
        }

        public bool Building { get => building; init => building = value; }
        public string PropId { get => propId; init => propId = value; }
        public float X { get => posX; init => posX = value; }
        public float Z { get => posZ; init => posZ = value; }
        public string Piece { get => piece; init => piece = value; }
        public Matrix4x4 Model { get => localWorld; init => localWorld = value; }

        /// <summary>
        /// Produces text like "SkinBox { Building = True, PropId = ..., Model = ... }".
        /// </summary>
        public override string ToString()
        {
            var sb = new StringBuilder("SkinBox { ");
            // PrintMembers always returns true, so a space is always added before the closing
            // brace.
            if (PrintMembers(sb)) sb.Append(' ');
            return sb.Append('}').ToString();
        }

        private bool PrintMembers(StringBuilder builder)
        {
            // The strings are appended as objects, so a null PropId or Piece prints as empty text.
            builder.Append("Building = ").Append(Building.ToString())
                .Append(", PropId = ").Append((object)PropId)
                .Append(", X = ").Append(X.ToString())
                .Append(", Z = ").Append(Z.ToString())
                .Append(", Piece = ").Append((object)Piece)
                .Append(", Model = ").Append(Model.ToString());
            return true;
        }

        public static bool operator ==(SkinBox left, SkinBox right) => left.Equals(right);
        public static bool operator !=(SkinBox left, SkinBox right) => !(left == right);

        /// <summary>
        /// Hashes the same six values that Equals compares, so equal boxes hash alike and SkinBox
        /// can serve as a dictionary or set key.
        /// </summary>
        public override int GetHashCode()
            => HashCode.Combine(building, propId, posX, posZ, piece, localWorld);

        public override bool Equals(object? obj) => obj is SkinBox other && Equals(other);

        /// <summary>
        /// Strings are compared ordinally by value. Floats use Equals, so two NaN coordinates count
        /// as equal, unlike with ==.
        /// </summary>
        public bool Equals(SkinBox other)
            => building == other.building
            && string.Equals(propId, other.propId)
            && posX.Equals(other.posX)
            && posZ.Equals(other.posZ)
            && string.Equals(piece, other.piece)
            && localWorld.Equals(other.localWorld);

        public void Deconstruct(out bool Building, out string PropId, out float X, out float Z, out string Piece, out Matrix4x4 Model)
        {
            Building = this.Building;
            PropId = this.PropId;
            X = this.X;
            Z = this.Z;
            Piece = this.Piece;
            Model = this.Model;
        }
    }

    private sealed class GpuModel
    {
        public List<GpuMesh> Meshes { get; } = new();
    }

    private sealed class GpuMesh
    {
        public Mesh Mesh;
        public uint Texture;
        public bool DoubleSided;
        public bool Skinned;
        /// <summary>
        /// Defaults to opaque white, (1,1,1,1).
        /// </summary>
        public Vector4 BaseColor = Vector4.One;
        /// <summary>
        /// Empty unless filled in, so meshes without bones carry no matrices.
        /// </summary>
        public Matrix4x4[] Bones = Array.Empty<Matrix4x4>();
    }

    /// <summary>
    /// Uniform locations, looked up once and reused when drawing models; Point and PointRgb hold
    /// one location per point-light slot.
    /// </summary>
    private struct ModelUniforms
    {
        public int Model;
        public int ViewProj;
        public int Eye;
        public int Tint;
        public int Base;
        public int Tex;
        public int Alpha;
        public int Light;
        public int Fog;
        public int FogDensity;
        public int FogFar;
        public int Sun;
        public int PointCount;
        public int Bones;
        public int[] Point;
        public int[] PointRgb;
    }
}
