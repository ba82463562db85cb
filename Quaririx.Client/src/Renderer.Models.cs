/*
 * Builds vertex and index arrays for the renderer's primitive meshes, and draws authored models
 * with a static model program and a skinned variant before handing the world program its frame
 * uniforms again. The box builders emit eight floats per vertex (position, normal, UV). The
 * sphere, cone, disc and plane builders emit nine (position, normal, white colour).
 * SetAssetPipeline must run before any model draw: until a ModelManager is set, DrawModel returns
 * false and callers fall back to generated meshes. Static tables map biomes and prop kinds to
 * model paths, and a position hash picks the prop variant. The socket overlays are built from the
 * shared primitive meshes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using Silk.NET.OpenGL;
using Silk.NET.Windowing;
using Quaririx.Client.Assets;
using Quaririx.Shared;

namespace Quaririx.Client;

/// <summary>
/// OpenGL rendering through Silk.NET.
/// </summary>
public sealed partial class Renderer : IDisposable
{
    // ---- primitive meshes ----

    /// <summary>A unit box with per-face normals and a full 0..1 UV square on each face.</summary>
    private static (float[], uint[]) UvBoxData()
    {
        var v = new List<float>();
        var idx = new List<uint>();
        // Face appends corners in the order bottom-left, top-left, top-right, bottom-right, then
        // two triangles (bl, tl, tr) and (bl, tr, br); V is 1 at the bottom edge and 0 at the top.
        void Face(Vector3 n, Vector3 bl, Vector3 tl, Vector3 tr, Vector3 br)
        {
            void Put(Vector3 p, float u, float tv)
            {
                v.Add(p.X); v.Add(p.Y); v.Add(p.Z);
                v.Add(n.X); v.Add(n.Y); v.Add(n.Z);
                v.Add(u); v.Add(tv);
            }
            // c is the index of the first vertex this face adds, since each vertex is eight
            // floats; after one face v.Count is 32, so the second face starts at index 4.
            uint c = (uint)(v.Count / 8);
            Put(bl, 0f, 1f);
            Put(tl, 0f, 0f);
            Put(tr, 1f, 0f);
            Put(br, 1f, 1f);
            idx.Add(c); idx.Add(c + 1); idx.Add(c + 2);
            idx.Add(c); idx.Add(c + 2); idx.Add(c + 3);
        }
        // The six faces in order +Y, -Y, +Z, -Z, +X, -X give 24 vertices and 36 indices; corners
        // are repeated per face so each face keeps its own flat normal and UVs.
        Face(Vector3.UnitY, new Vector3(-0.5f, 0.5f, 0.5f), new Vector3(-0.5f, 0.5f, -0.5f), new Vector3(0.5f, 0.5f, -0.5f), new Vector3(0.5f, 0.5f, 0.5f));
        Face(-Vector3.UnitY, new Vector3(-0.5f, -0.5f, -0.5f), new Vector3(-0.5f, -0.5f, 0.5f), new Vector3(0.5f, -0.5f, 0.5f), new Vector3(0.5f, -0.5f, -0.5f));
        Face(Vector3.UnitZ, new Vector3(-0.5f, -0.5f, 0.5f), new Vector3(-0.5f, 0.5f, 0.5f), new Vector3(0.5f, 0.5f, 0.5f), new Vector3(0.5f, -0.5f, 0.5f));
        Face(-Vector3.UnitZ, new Vector3(0.5f, -0.5f, -0.5f), new Vector3(0.5f, 0.5f, -0.5f), new Vector3(-0.5f, 0.5f, -0.5f), new Vector3(-0.5f, -0.5f, -0.5f));
        Face(Vector3.UnitX, new Vector3(0.5f, -0.5f, 0.5f), new Vector3(0.5f, 0.5f, 0.5f), new Vector3(0.5f, 0.5f, -0.5f), new Vector3(0.5f, -0.5f, -0.5f));
        Face(-Vector3.UnitX, new Vector3(-0.5f, -0.5f, -0.5f), new Vector3(-0.5f, 0.5f, -0.5f), new Vector3(-0.5f, 0.5f, 0.5f), new Vector3(-0.5f, -0.5f, 0.5f));
        return (v.ToArray(), idx.ToArray());
    }

    /// <summary>A box made of the paint atlas patches of an item family, each patch on its own face with its atlas UVs.</summary>
    private static (float[], uint[]) AtlasMesh(string family)
    {
        // Chest and legs keep their own slot, weapon and staff share the mainhand slot, and every
        // other family, unknown ones included, falls to helmet.
        string slot = family switch
        {
            "chest" => "chest",
            "legs" => "legs",
            "weapon" or "staff" => "mainhand",
            _ => "helmet",
        };
        // Only the staff family asks for the staff shape; all others, chest and legs included, ask
        // for helm.
        string shape = family == "staff" ? "staff" : "helm";
        var v = new List<float>();
        var idx = new List<uint>();
        foreach (PaintPatch patch in PaintAtlas.For(slot, shape))
        {
            // Patches with face 255 add no geometry.
            if (patch.Face == 255) continue;
            Vector3 n, bl, tl, tr, br;
            // Face numbers map 0 to +X, 2 to +Y, 3 to -Y, 4 to +Z and 5 to -Z, and any other value
            // lands on -X; the corners match UvBoxData face by face, so two patches on the same
            // face give two quads at the same place.
            switch (patch.Face)
            {
                case 2:
                    n = Vector3.UnitY;
                    bl = new Vector3(-0.5f, 0.5f, 0.5f); tl = new Vector3(-0.5f, 0.5f, -0.5f);
                    tr = new Vector3(0.5f, 0.5f, -0.5f); br = new Vector3(0.5f, 0.5f, 0.5f);
                    break;
                case 3:
                    n = -Vector3.UnitY;
                    bl = new Vector3(-0.5f, -0.5f, -0.5f); tl = new Vector3(-0.5f, -0.5f, 0.5f);
                    tr = new Vector3(0.5f, -0.5f, 0.5f); br = new Vector3(0.5f, -0.5f, -0.5f);
                    break;
                case 4:
                    n = Vector3.UnitZ;
                    bl = new Vector3(-0.5f, -0.5f, 0.5f); tl = new Vector3(-0.5f, 0.5f, 0.5f);
                    tr = new Vector3(0.5f, 0.5f, 0.5f); br = new Vector3(0.5f, -0.5f, 0.5f);
                    break;
                case 5:
                    n = -Vector3.UnitZ;
                    bl = new Vector3(0.5f, -0.5f, -0.5f); tl = new Vector3(0.5f, 0.5f, -0.5f);
                    tr = new Vector3(-0.5f, 0.5f, -0.5f); br = new Vector3(-0.5f, -0.5f, -0.5f);
                    break;
                case 0:
                    n = Vector3.UnitX;
                    bl = new Vector3(0.5f, -0.5f, 0.5f); tl = new Vector3(0.5f, 0.5f, 0.5f);
                    tr = new Vector3(0.5f, 0.5f, -0.5f); br = new Vector3(0.5f, -0.5f, -0.5f);
                    break;
                default:
                    n = -Vector3.UnitX;
                    bl = new Vector3(-0.5f, -0.5f, -0.5f); tl = new Vector3(-0.5f, 0.5f, -0.5f);
                    tr = new Vector3(-0.5f, 0.5f, 0.5f); br = new Vector3(-0.5f, -0.5f, 0.5f);
                    break;
            }
            void Put(Vector3 p, float u, float tv)
            {
                v.Add(p.X); v.Add(p.Y); v.Add(p.Z);
                v.Add(n.X); v.Add(n.Y); v.Add(n.Z);
                v.Add(u); v.Add(tv);
            }
            // The patch's atlas rectangle replaces the 0..1 square: bl gets (u0, v1) and tl gets
            // (u0, v0), the same orientation UvBoxData uses. If the atlas yields no usable
            // patches, both arrays come back empty.
            var (u0, v0, u1, v1) = PaintAtlas.Uv(patch);
            uint c = (uint)(v.Count / 8);
            Put(bl, u0, v1);
            Put(tl, u0, v0);
            Put(tr, u1, v0);
            Put(br, u1, v1);
            idx.Add(c); idx.Add(c + 1); idx.Add(c + 2);
            idx.Add(c); idx.Add(c + 2); idx.Add(c + 3);
        }
        return (v.ToArray(), idx.ToArray());
    }

    /// <summary>A unit-diameter sphere of 8 stacks by 12 slices, white vertex colour.</summary>
    private static (float[], uint[]) SphereData()
    {
        var v = new List<float>();
        void Put(Vector3 p, Vector3 n)
        {
            v.Add(p.X); v.Add(p.Y); v.Add(p.Z);
            v.Add(n.X); v.Add(n.Y); v.Add(n.Z);
            v.Add(1f); v.Add(1f); v.Add(1f);
        }
        var idx = new List<uint>();
        // Nine rows of thirteen vertices (117 in all) run from theta 0 at the top, y = +0.5, to
        // theta pi at the bottom; slice 12 repeats slice 0's position so the seam gets its own
        // vertex.
        for (int stack = 0; stack <= 8; stack++)
        {
            float theta = stack / 8f * MathF.PI;
            for (int slice = 0; slice <= 12; slice++)
            {
                float phi = slice / 12f * MathF.PI * 2f;
                var n = new Vector3(MathF.Sin(theta) * MathF.Cos(phi), MathF.Cos(theta), MathF.Sin(theta) * MathF.Sin(phi));
                // n is already unit length, so halving it gives radius 0.5 while n serves directly
                // as the normal.
                Put(n * 0.5f, n);
            }
        }
        // ring is the vertex count per row, 12 slices plus the seam duplicate.
        int ring = 13;
        for (int stack = 0; stack < 8; stack++)
        {
            for (int slice = 0; slice < 12; slice++)
            {
                // a is a vertex in the current row and b the same slice one row lower; each cell
                // gives two triangles, so 8 × 12 × 2 = 192 triangles and 576 indices. At the poles
                // one triangle of each pair has zero area because the row's vertices coincide.
                uint a = (uint)(stack * ring + slice);
                uint b = a + (uint)ring;
                idx.Add(a); idx.Add(b); idx.Add(a + 1);
                idx.Add(a + 1); idx.Add(b); idx.Add(b + 1);
            }
        }
        return (v.ToArray(), idx.ToArray());
    }

    /// <summary>An open eight-sided unit cone pointing up, flat-shaded per side.</summary>
    private static (float[], uint[]) ConeData()
    {
        var v = new List<float>();
        void Put(Vector3 p, Vector3 n)
        {
            v.Add(p.X); v.Add(p.Y); v.Add(p.Z);
            v.Add(n.X); v.Add(n.Y); v.Add(n.Z);
            v.Add(1f); v.Add(1f); v.Add(1f);
        }
        var idx = new List<uint>();
        // Each side gets its own three vertices so its normal stays flat: 24 vertices and 24
        // indices, with no base cap.
        for (int side = 0; side < 8; side++)
        {
            float a0 = side / 8f * MathF.PI * 2f;
            float a1 = (side + 1) / 8f * MathF.PI * 2f;
            var p0 = new Vector3(MathF.Cos(a0) * 0.5f, -0.5f, MathF.Sin(a0) * 0.5f);
            var p1 = new Vector3(MathF.Cos(a1) * 0.5f, -0.5f, MathF.Sin(a1) * 0.5f);
            var apex = new Vector3(0f, 0.5f, 0f);
            // For side 0 this cross product is roughly (0.35, 0.18, 0.15) before normalising,
            // pointing outward from the side and tilted upward.
            var n = Vector3.Normalize(Vector3.Cross(p1 - apex, p0 - apex));
            // Nine floats per vertex here, unlike the eight of the UV meshes.
            uint c = (uint)(v.Count / 9);
            Put(apex, n);
            Put(p0, n);
            Put(p1, n);
            idx.Add(c); idx.Add(c + 1); idx.Add(c + 2);
        }
        return (v.ToArray(), idx.ToArray());
    }

    /// <summary>A flat unit-diameter disc of 18 segments facing up.</summary>
    private static (float[], uint[]) DiscData()
    {
        var v = new List<float>();
        void Put(Vector3 p)
        {
            v.Add(p.X); v.Add(p.Y); v.Add(p.Z);
            v.Add(0f); v.Add(1f); v.Add(0f);
            v.Add(1f); v.Add(1f); v.Add(1f);
        }
        var idx = new List<uint>();
        // Vertex 0 is the centre; the loop adds 19 rim vertices because i = 18 repeats the angle
        // of i = 0, so the last triangle (0, 18, 19) closes the fan. That gives 20 vertices and 54
        // indices.
        Put(new Vector3(0f, 0f, 0f));
        for (int i = 0; i <= 18; i++)
        {
            float angle = i / 18f * MathF.PI * 2f;
            Put(new Vector3(MathF.Cos(angle) * 0.5f, 0f, MathF.Sin(angle) * 0.5f));
        }
        for (int i = 1; i <= 18; i++)
        {
            idx.Add(0u); idx.Add((uint)i); idx.Add((uint)(i + 1));
        }
        return (v.ToArray(), idx.ToArray());
    }

    /// <summary>A unit quad in the XY plane facing +Z.</summary>
    private static (float[], uint[]) PlaneData()
    {
        var v = new List<float>();
        void Put(float x, float y)
        {
            v.Add(x); v.Add(y); v.Add(0f);
            v.Add(0f); v.Add(0f); v.Add(1f);
            v.Add(1f); v.Add(1f); v.Add(1f);
        }
        var idx = new List<uint>();
        // Corners go counter-clockwise as seen from +Z, split into the triangles (0, 1, 2) and (0,
        // 2, 3).
        Put(-0.5f, -0.5f);
        Put(0.5f, -0.5f);
        Put(0.5f, 0.5f);
        Put(-0.5f, 0.5f);
        idx.Add(0u); idx.Add(1u); idx.Add(2u);
        idx.Add(0u); idx.Add(2u); idx.Add(3u);
        return (v.ToArray(), idx.ToArray());
    }

    // ---- authored-asset path ----

    // Whether the actor model supplies sockets: a recorded override, or any canonical socket.
    private bool modelSockets => _actorModel.Length > 0 && Sockets != null &&
        (_socketOverride != null || Quaririx.Shared.Sockets.Canonical.Any(socket => Flip(socket.name) != GearName.None));

    /// <summary>
    /// Looks up a socket pose. An empty name gives null. A recorded override wins when the name
    /// matches case-insensitively, even if Sockets is null. After that the Sockets delegate is
    /// tried on the actor model, then on the held item model, and the first non-null pose is
    /// returned.
    /// </summary>
    private Matrix4x4? SocketX(string name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        if (_socketOverride is { } recorded &&
            name.Equals(_socketOverrideName, StringComparison.OrdinalIgnoreCase)) return recorded;
        if (Sockets == null) return null;
        if (_actorModel.Length > 0 && Sockets(_actorModel, name) is { } actorPose) return actorPose;
        if (_heldItemModel.Length > 0 && Sockets(_heldItemModel, name) is { } itemPose) return itemPose;
        return null;
    }

    /// <summary>
    /// Both programs share ModelFrag and differ only in the vertex shader, so each gets its own
    /// uniform location table.
    /// </summary>
    public void SetAssetPipeline(ModelManager models)
    {
        _models = models;
        _modelProgram = Link(ModelVert, ModelFrag);
        _modelU = LookUpUniforms(_modelProgram);
        _skinnedProgram = Link(SkinnedVert, ModelFrag);
        _skinnedU = LookUpUniforms(_skinnedProgram);
        // Starts every slot of the staging bone buffer at identity.
        for (int bone = 0; bone < MaxBones; bone++) WriteBone(_boneUpload, bone, Matrix4x4.Identity);
        // A 1×1 opaque white RGBA texture.
        _whiteTex = UploadTexture(new ImageData { Name = "white", Width = 1, Height = 1, Pixels = new byte[] { 255, 255, 255, 255 } });
    }

    /// <summary>A row-major <see cref="Matrix4x4"/> as a column-major four-by-four bone uniform.</summary>
    private static void WriteBone(float[] buffer, int index, Matrix4x4 m)
    {
        // Each matrix fills the 16 floats from index × 16; element row r, column c of m goes to
        // offset c × 4 + r, so columns are written one after another, e.g. M41 goes to offset 3
        // and M14 to offset 12.
        int o = index * 16;
        buffer[o + 0] = m.M11; buffer[o + 1] = m.M21; buffer[o + 2] = m.M31; buffer[o + 3] = m.M41;
        buffer[o + 4] = m.M12; buffer[o + 5] = m.M22; buffer[o + 6] = m.M32; buffer[o + 7] = m.M42;
        buffer[o + 8] = m.M13; buffer[o + 9] = m.M23; buffer[o + 10] = m.M33; buffer[o + 11] = m.M43;
        buffer[o + 12] = m.M14; buffer[o + 13] = m.M24; buffer[o + 14] = m.M34; buffer[o + 15] = m.M44;
    }

    /// <summary>
    /// GetUniformLocation returns -1 for names a program lacks or has optimised away, and GL
    /// ignores uploads to -1, so one lookup routine serves both programs; UploadBones checks Bones
    /// &lt; 0 itself.
    /// </summary>
    private ModelUniforms LookUpUniforms(uint program)
    {
        var u = new ModelUniforms
        {
            Point = new int[8],
            PointRgb = new int[8],
            Model = _glContext.GetUniformLocation(program, "uModel"),
            ViewProj = _glContext.GetUniformLocation(program, "uViewProj"),
            Eye = _glContext.GetUniformLocation(program, "uEye"),
            Tint = _glContext.GetUniformLocation(program, "uTint"),
            Base = _glContext.GetUniformLocation(program, "uBaseColor"),
            Tex = _glContext.GetUniformLocation(program, "uTex"),
            Alpha = _glContext.GetUniformLocation(program, "uAlpha"),
            Light = _glContext.GetUniformLocation(program, "uLight"),
            Fog = _glContext.GetUniformLocation(program, "uFog"),
            FogDensity = _glContext.GetUniformLocation(program, "uFogDensity"),
            FogFar = _glContext.GetUniformLocation(program, "uFogFar"),
            Sun = _glContext.GetUniformLocation(program, "uSun"),
            PointCount = _glContext.GetUniformLocation(program, "uPointCount"),
            Bones = _glContext.GetUniformLocation(program, "uBones"),
        };
        // Array uniforms are looked up element by element, eight point-light slots each for
        // position and colour.
        for (int i = 0; i < 8; i++)
        {
            u.Point[i] = _glContext.GetUniformLocation(program, "uPoint[" + i + "]");
            u.PointRgb[i] = _glContext.GetUniformLocation(program, "uPointRgb[" + i + "]");
        }
        return u;
    }

    // ---- authored-asset drawing ----

    /// <summary>Whether an authored model path asks for a model draw.</summary>
    public bool HasModel(string path) => !string.IsNullOrEmpty(path) && _models?.Get(path) is { Meshes.Count: > 0 };

    /// <summary>Draws a loaded model, else calls the generated mesh once.</summary>
    public bool DrawModelOr(string path, Matrix4x4 world, Vector3 tint, Action generated, float alpha = 1f)
    {
        // A blank path goes straight to the generated fallback, and the fallback runs only when no
        // authored model was drawn; true means the authored model drew.
        if (!string.IsNullOrWhiteSpace(path) && DrawModel(path, world, tint, alpha)) return true;
        generated();
        return false;
    }

    public bool DrawModel(ModelData data, Matrix4x4 world, Vector3 tint, float alpha = 1f)
    {
        // Missing data, no model manager, or a model with no meshes all count as not drawn, so the
        // caller can draw its own fallback.
        if (data == null || _models == null) return false;
        var gpu = Gpu(data);
        if (gpu == null || gpu.Meshes.Count == 0) return false;
        DrawGpu(gpu, world, tint, alpha);
        return true;
    }

    public bool DrawModel(string path, Matrix4x4 world, Vector3 tint, float alpha = 1f)
    {
        // Same contract as the data overload, keyed by path instead.
        if (string.IsNullOrWhiteSpace(path) || _models == null) return false;
        var gpu = Gpu(path);
        if (gpu == null || gpu.Meshes.Count == 0) return false;
        DrawGpu(gpu, world, tint, alpha);
        return true;
    }

    /// <summary>
    /// Common uniforms go onto the model program once. Each skinned mesh switches to the skinned
    /// program, sets the common uniforms again plus its bones, then switches back, so the next
    /// static mesh finds the model program bound.
    /// </summary>
    private void DrawGpu(GpuModel gpu, Matrix4x4 world, Vector3 tint, float alpha)
    {
        _glContext.UseProgram(_modelProgram);
        SetCommonUniforms(_modelU, world, tint, alpha);
        // These portrait or scene values are kept for restoring the world program after the meshes
        // are drawn.
        var light = _portrait ? new Vector3(0.42f, 0.82f, 0.28f) : _light;
        var fog = _portrait ? new Vector3(0.53f, 0.66f, 0.82f) : _fogColor;
        float fogDensity = _portrait ? 0.0045f : _fogDensity;
        float fogFar = _portrait ? 40f : FarPlane;
        // Alpha below 0.999 turns on standard alpha blending and stops depth writes, so a fading
        // model does not hide what is drawn behind it later; depth writes come back on at the end.
        bool blended = alpha < 0.999f;
        if (blended)
        {
            _glContext.Enable(EnableCap.Blend);
            _glContext.BlendFunc(BlendingFactor.SrcAlpha, BlendingFactor.OneMinusSrcAlpha);
            _glContext.DepthMask(false);
        }
        // The incoming cull state is saved because DoubleSided meshes switch culling per mesh; it
        // is put back after the loop.
        bool culled = _glContext.IsEnabled(EnableCap.CullFace);
        // Textures bind to unit 0, which is what uTex is set to in SetCommonUniforms.
        _glContext.ActiveTexture(TextureUnit.Texture0);
        foreach (var mesh in gpu.Meshes)
        {
            var u = _modelU;
            if (mesh.Skinned)
            {
                _glContext.UseProgram(_skinnedProgram);
                u = _skinnedU;
                SetCommonUniforms(u, world, tint, alpha);
                UploadBones(u, mesh.Bones);
            }
            _glContext.BindTexture(TextureTarget.Texture2D, mesh.Texture);
            if (mesh.DoubleSided) _glContext.Disable(EnableCap.CullFace);
            else _glContext.Enable(EnableCap.CullFace);
            _glContext.Uniform4(u.Base, mesh.BaseColor.X, mesh.BaseColor.Y, mesh.BaseColor.Z, mesh.BaseColor.W);
            mesh.Mesh.Draw(_glContext);
            if (mesh.Skinned) _glContext.UseProgram(_modelProgram);
        }
        if (culled) _glContext.Enable(EnableCap.CullFace);
        else _glContext.Disable(EnableCap.CullFace);
        if (blended) _glContext.DepthMask(true);

        // Back to the world program with its frame uniforms.
        _glContext.UseProgram(_worldProgram);
        // In portrait mode the world program receives the fixed portrait light and fog with sun at
        // 1; uWave is set to 0 in both cases.
        Uniform(_uLight, light);
        Uniform(_uFog, fog);
        Uniform(_uEye, Eye);
        _glContext.Uniform1(_uFogDensity, fogDensity);
        _glContext.Uniform1(_uFogFar, fogFar);
        _glContext.Uniform1(_uSun, _portrait ? 1f : _sun);
        _glContext.Uniform1(_uAlpha, _worldAlpha);
        _glContext.Uniform1(_uTime, Time);
        _glContext.Uniform1(_uWave, 0f);
        Uniform(_uViewProj, ViewProj);
    }

    /// <summary>
    /// Alpha is clamped to 0..1, so 1.4 is sent as 1. Point-light slots up to the smaller of
    /// _lightCount and 8 are filled from _nearLights, with position in xyz and Item3 in w, and
    /// colour in xyz with w = 0.
    /// </summary>
    private void SetCommonUniforms(ModelUniforms u, Matrix4x4 world, Vector3 tint, float alpha)
    {
        Uniform(u.Model, world);
        Uniform(u.ViewProj, ViewProj);
        Uniform(u.Eye, Eye);
        Uniform(u.Tint, tint);
        Uniform(u.Light, _portrait ? new Vector3(0.42f, 0.82f, 0.28f) : _light);
        Uniform(u.Fog, _portrait ? new Vector3(0.53f, 0.66f, 0.82f) : _fogColor);
        _glContext.Uniform1(u.FogDensity, _portrait ? 0.0045f : _fogDensity);
        _glContext.Uniform1(u.FogFar, _portrait ? 40f : FarPlane);
        _glContext.Uniform1(u.Sun, _portrait ? 1f : _sun);
        _glContext.Uniform1(u.Alpha, Math.Clamp(alpha, 0f, 1f));
        _glContext.Uniform1(u.Tex, 0);
        _glContext.Uniform1(u.PointCount, _lightCount);
        for (int i = 0; i < _lightCount && i < 8; i++)
        {
            _glContext.Uniform4(u.Point[i], _nearLights[i].Item2.X, _nearLights[i].Item2.Y, _nearLights[i].Item2.Z, _nearLights[i].Item3);
            _glContext.Uniform4(u.PointRgb[i], _nearLights[i].Item4.X, _nearLights[i].Item4.Y, _nearLights[i].Item4.Z, 0f);
        }
    }

    /// <summary>
    /// Returns early when the program has no uBones location or the mesh has no bones. Bones past
    /// MaxBones are dropped, and only count matrices are sent, starting from the first element of
    /// the staging buffer.
    /// </summary>
    private void UploadBones(ModelUniforms u, Matrix4x4[] bones)
    {
        if (u.Bones < 0 || bones.Length == 0) return;
        int count = Math.Min(bones.Length, MaxBones);
        for (int i = 0; i < count; i++) WriteBone(_boneUpload, i, bones[i]);
        _glContext.UniformMatrix4(u.Bones, (uint)count, false, ref _boneUpload[0]);
    }

    /// <summary>Tree model for a biome plus form; exact biome/form, then biome, then form, then default, else no authored tree.</summary>
    public static string TreeModel(string biome, bool pine) =>
        TreeModels.TryGetValue(biome + (pine ? ":pine" : ":broad"), out string? model) && model.Length > 0
            ? model
            : TreeModels.TryGetValue(biome, out model) && model.Length > 0
                ? model
                : TreeModels.TryGetValue(pine ? "pine" : "broadleaf", out model) && model.Length > 0
                    ? model
                    : TreeModels.TryGetValue("default", out model)
                        ? model
                        : "";

    /// <summary>The authored basename for a prop kind, or no authored prop model.</summary>
    public static string PropModel(string kind, float x, float z)
    {
        // An empty or unknown kind, or one with an empty pool, falls to the "default" pool; with
        // neither available the result is an empty string, meaning no authored prop.
        if (kind.Length > 0 && PropModels.TryGetValue(kind, out var pool) && pool.Count > 0)
            return Variant(pool, x, z);
        return PropModels.TryGetValue("default", out var fallback) && fallback.Count > 0
            ? Variant(fallback, x, z)
            : "";
    }

    /// <summary>One variant of a kind chosen deterministically from its position, so everyone sees the barrel that stands where it does.</summary>
    private static string Variant(List<string> pool, float x, float z)
    {
        // A single-entry pool needs no hash. Otherwise the float bit patterns of x and z are
        // hashed, so the same position always picks the same entry, though 0.0 and -0.0 have
        // different bits. z is XORed with a constant before mixing; without it, Mix(a) ^ Mix(a)
        // would make the salt 0 whenever x equals z.
        if (pool.Count == 1) return pool[0];
        var salt = Mix((uint)BitConverter.SingleToInt32Bits(x)) ^ Mix((uint)(BitConverter.SingleToInt32Bits(z) ^ unchecked((int)0x9E3779B9)));
        return pool[(int)(Mix(salt) % (uint)pool.Count)];
    }

    /// <summary>
    /// An xor-shift-multiply integer hash that spreads every input bit across the result; the uint
    /// multiplies wrap modulo 2^32.
    /// </summary>
    private static uint Mix(uint v) { v ^= v >> 16; v *= 0x7feb352d; v ^= v >> 15; v *= 0x846ca68b; v ^= v >> 16; return v; }

    /// <summary>Groups the loaded prop models under their kinds.</summary>
    public static void BindPropModels(AssetManager assets)
    {
        // Clearing first makes a rebind replace the table rather than add to it.
        PropModels.Clear();
        var paths = new List<string>(assets.ListModels("props"));
        // Sorting fixes each pool's order whatever order the listing returns, so Variant picks the
        // same file on every client.
        paths.Sort(StringComparer.OrdinalIgnoreCase);
        foreach (var path in paths)
        {
            // Names are lowercased before kind matching; entries whose name or derived kind is
            // empty are skipped.
            var name = Path.GetFileNameWithoutExtension(path).ToLowerInvariant();
            if (name.Length == 0) continue;
            string kind = PropKindOf(name);
            if (kind.Length == 0) continue;
            if (!PropModels.TryGetValue(kind, out var pool)) PropModels[kind] = pool = new List<string>();
            pool.Add(path);
        }
    }

    /// <summary>The prop kind a model file name carries.</summary>
    public static string PropKindOf(string name)
    {
        // A props_ or prop_ prefix is dropped, but the full name is tried against the known kinds
        // before the stripped one. Failing both, a trailing _digits suffix is cut:
        // "prop_barrel_02" gives "barrel", "barrel2" stays "barrel2" because no underscore
        // precedes the digits, and "_12" gives an empty kind.
        var n = name;
        if (n.StartsWith("props_", StringComparison.OrdinalIgnoreCase)) n = n[6..];
        else if (n.StartsWith("prop_", StringComparison.OrdinalIgnoreCase)) n = n[5..];
        if (PropKinds.All.Contains(name)) return name;
        if (PropKinds.All.Contains(n)) return n;
        int end = n.Length;
        while (end > 0 && char.IsDigit(n[end - 1])) end--;
        if (end < n.Length && end > 0 && n[end - 1] == '_') n = n[..(end - 1)];
        return n;
    }

    /// <summary>
    /// The unit box spans -0.5..0.5, so centring the 1.5-tall trunk at 0.75 × scale puts its base
    /// at y. The 2.1-tall crown centred at 2.2 spans 1.15 to 3.25 times scale, overlapping the
    /// trunk top at 1.5.
    /// </summary>
    private void DrawScatteredTree(in Prop prop, float y)
    {
        var trunk = Matrix4x4.CreateScale(0.28f * prop.Scale, 1.5f * prop.Scale, 0.28f * prop.Scale) * Matrix4x4.CreateTranslation(prop.X, y + 0.75f * prop.Scale, prop.Z);
        var crown = Matrix4x4.CreateScale(1.3f * prop.Scale, 2.1f * prop.Scale, 1.3f * prop.Scale) * Matrix4x4.CreateTranslation(prop.X, y + 2.2f * prop.Scale, prop.Z);
        Draw(_box, trunk, new Vector3(0.38f, 0.26f, 0.14f));
        Draw(_cone, crown, prop.Pine ? new Vector3(0.16f, 0.38f, 0.2f) : new Vector3(0.22f, 0.48f, 0.18f));
    }

    // ---- sockets gizmo overlay ----

    /// <summary>One socket's overlay frame: move arrows along its local axes, and
    /// when selected also rotate rings and a scale orb at the socket's point.</summary>
    public void DrawSocketGizmo(Matrix4x4 socketWorld, bool selected, string hotKind = "", int hotAxis = -1)
    {
        // Move arrows are always drawn, larger when the socket is selected; an arrow grows further
        // when hotKind is "move" and hotAxis matches. Unselected sockets stop after the arrows,
        // while selected ones also get rotate rings and a scale orb that enlarge when hot.
        var position = socketWorld.Translation;
        float length = selected ? 0.4f : 0.27f;
        float shaft = selected ? 0.026f : 0.02f;
        float head = selected ? 0.082f : 0.052f;
        for (var axis = 0; axis < 3; axis++)
        {
            bool hot = selected && hotKind == "move" && axis == hotAxis;
            Arrow(position, Quaririx.Shared.Sockets.LocalAxis(socketWorld, axis), length, hot ? shaft * 1.6f : shaft, hot ? head * 1.25f : head,
                AxisColor(axis, hot));
        }
        if (!selected) return;
        for (var axis = 0; axis < 3; axis++)
        {
            bool hot = hotKind == "rotate" && axis == hotAxis;
            Ring(socketWorld, axis, hot ? 0.175f : 0.16f, hot ? 0.012f : 0.008f, AxisColor(axis, hot));
        }
        bool scaling = hotKind == "scale";
        Draw(_orb, Matrix4x4.CreateScale(scaling ? 0.075f : 0.055f) * Matrix4x4.CreateTranslation(position),
            scaling ? new Vector3(1f, 1f, 0.7f) : new Vector3(1f, 0.92f, 0.45f));
    }

    /// <summary>
    /// Smaller, half-brightness arrows along the socket's local axes, with no selected or hot
    /// state.
    /// </summary>
    public void DrawSocketHint(Matrix4x4 socketWorld)
    {
        var position = socketWorld.Translation;
        for (var axis = 0; axis < 3; axis++)
            Arrow(position, Quaririx.Shared.Sockets.LocalAxis(socketWorld, axis), 0.16f, 0.011f, 0.03f, AxisColor(axis, false) * 0.5f);
    }

    /// <summary>The socket marker: three thin sticks along the socket's local
    /// axes at its world position, the local Y stick brightest.</summary>
    public void DrawSocketMarker(Matrix4x4 socketWorld, float size, Vector3 tint)
    {
        // Length is at least 0.02. Each stick is the unit box made thin (0.16 × length) and long
        // (0.9 × length) along Z, passed through AlignZ for that local axis, then moved to the
        // socket point; the Y stick gets full tint, the others 0.8.
        var position = socketWorld.Translation;
        float length = MathF.Max(0.02f, size);
        for (var axis = 0; axis < 3; axis++)
        {
            var local = Quaririx.Shared.Sockets.LocalAxis(socketWorld, axis);
            var world = Matrix4x4.CreateScale(length * 0.16f, length * 0.16f, length * 0.9f) * AlignZ(local) * Matrix4x4.CreateTranslation(position);
            Draw(_box, world, tint * (axis == 1 ? 1f : 0.8f));
        }
    }
}
