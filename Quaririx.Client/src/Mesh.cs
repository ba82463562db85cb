/*
 * Wraps one GPU vertex array object, with one vertex buffer and one index buffer, and draws it as
 * indexed triangles. The three builders differ only in vertex layout: 9 floats for position,
 * normal and color; 8 for position, normal and uv; 16 for position, normal, uv, four bone indices
 * and four weights. Each builder uploads both arrays as static data and records the index count.
 * It then sets the attribute pointers while the vertex array is bound and unbinds it. Draw rebinds
 * that vertex array and issues one DrawElements call. GL objects are released only by Dispose(GL).
 */
using Silk.NET.OpenGL;

namespace Quaririx.Client;

/// <summary>An indexed vertex buffer uploaded to the GPU.</summary>
public sealed class Mesh : IDisposable
{
    /// <summary>
    /// The vertex array object records the attribute layout and the element buffer binding, so Draw
    /// needs to bind only this handle.
    /// </summary>
    private uint _vao;
    private uint _vbo;
    private uint _ebo;
    /// <summary>
    /// Number of indices, not vertices, since DrawElements counts indices.
    /// </summary>
    private int _count;

    public static unsafe Mesh Build(GL gl, (float[] Verts, uint[] Index) data)
    {
        Mesh mesh = new();
        mesh._vao = gl.GenVertexArray();
        mesh._vbo = gl.GenBuffer();
        mesh._ebo = gl.GenBuffer();
        mesh._count = data.Index.Length;

        // The vertex array is bound first so that the element buffer binding and the attribute
        // pointers below are stored in it.
        gl.BindVertexArray(mesh._vao);

        gl.BindBuffer(BufferTargetARB.ArrayBuffer, mesh._vbo);
        gl.BufferData<float>(BufferTargetARB.ArrayBuffer, data.Verts, BufferUsageARB.StaticDraw);

        gl.BindBuffer(BufferTargetARB.ElementArrayBuffer, mesh._ebo);
        gl.BufferData<uint>(BufferTargetARB.ElementArrayBuffer, data.Index, BufferUsageARB.StaticDraw);

        // position, normal, color - 9 floats per vertex
        gl.EnableVertexAttribArray(0);
        // The stride is 36 bytes, with position at offset 0, normal at 12 and color at 24.
        gl.VertexAttribPointer(0, 3, VertexAttribPointerType.Float, false, 9 * sizeof(float), (void*)0);
        gl.EnableVertexAttribArray(1);
        gl.VertexAttribPointer(1, 3, VertexAttribPointerType.Float, false, 9 * sizeof(float), (void*)(3 * sizeof(float)));
        gl.EnableVertexAttribArray(2);
        gl.VertexAttribPointer(2, 3, VertexAttribPointerType.Float, false, 9 * sizeof(float), (void*)(6 * sizeof(float)));

        // Unbinding keeps later buffer or attribute calls from changing this mesh's recorded
        // state.
        gl.BindVertexArray(0);
        return mesh;
    }

    /// <summary>Textured layout: position, normal, uv - 8 floats per vertex.</summary>
    public static unsafe Mesh BuildTextured(GL gl, (float[] Verts, uint[] Index) data)
    {
        Mesh mesh = new();
        mesh._vao = gl.GenVertexArray();
        mesh._vbo = gl.GenBuffer();
        mesh._ebo = gl.GenBuffer();
        mesh._count = data.Index.Length;

        gl.BindVertexArray(mesh._vao);

        gl.BindBuffer(BufferTargetARB.ArrayBuffer, mesh._vbo);
        gl.BufferData<float>(BufferTargetARB.ArrayBuffer, data.Verts, BufferUsageARB.StaticDraw);

        gl.BindBuffer(BufferTargetARB.ElementArrayBuffer, mesh._ebo);
        gl.BufferData<uint>(BufferTargetARB.ElementArrayBuffer, data.Index, BufferUsageARB.StaticDraw);

        gl.EnableVertexAttribArray(0);
        // The stride is 32 bytes; uv has two components at offset 24.
        gl.VertexAttribPointer(0, 3, VertexAttribPointerType.Float, false, 8 * sizeof(float), (void*)0);
        gl.EnableVertexAttribArray(1);
        gl.VertexAttribPointer(1, 3, VertexAttribPointerType.Float, false, 8 * sizeof(float), (void*)(3 * sizeof(float)));
        gl.EnableVertexAttribArray(2);
        gl.VertexAttribPointer(2, 2, VertexAttribPointerType.Float, false, 8 * sizeof(float), (void*)(6 * sizeof(float)));

        gl.BindVertexArray(0);
        return mesh;
    }

    /// <summary>Skinned layout: position, normal, uv, index4 (floats), weight4 (floats).</summary>
    public static unsafe Mesh BuildSkinned(GL gl, (float[] Verts, uint[] Index) data)
    {
        Mesh mesh = new();
        mesh._vao = gl.GenVertexArray();
        mesh._vbo = gl.GenBuffer();
        mesh._ebo = gl.GenBuffer();
        mesh._count = data.Index.Length;

        gl.BindVertexArray(mesh._vao);

        gl.BindBuffer(BufferTargetARB.ArrayBuffer, mesh._vbo);
        gl.BufferData<float>(BufferTargetARB.ArrayBuffer, data.Verts, BufferUsageARB.StaticDraw);

        gl.BindBuffer(BufferTargetARB.ElementArrayBuffer, mesh._ebo);
        gl.BufferData<uint>(BufferTargetARB.ElementArrayBuffer, data.Index, BufferUsageARB.StaticDraw);

        // The stride is 64 bytes, with offsets 0, 12, 24, 32 and 48. Bone indices are passed as
        // float attributes, not integer ones, so the shader receives them as floats.
        const int Stride = 16 * sizeof(float);
        gl.EnableVertexAttribArray(0);
        gl.VertexAttribPointer(0, 3, VertexAttribPointerType.Float, false, Stride, (void*)0);
        gl.EnableVertexAttribArray(1);
        gl.VertexAttribPointer(1, 3, VertexAttribPointerType.Float, false, Stride, (void*)(3 * sizeof(float)));
        gl.EnableVertexAttribArray(2);
        gl.VertexAttribPointer(2, 2, VertexAttribPointerType.Float, false, Stride, (void*)(6 * sizeof(float)));
        gl.EnableVertexAttribArray(3);
        gl.VertexAttribPointer(3, 4, VertexAttribPointerType.Float, false, Stride, (void*)(8 * sizeof(float)));
        gl.EnableVertexAttribArray(4);
        gl.VertexAttribPointer(4, 4, VertexAttribPointerType.Float, false, Stride, (void*)(12 * sizeof(float)));

        gl.BindVertexArray(0);
        return mesh;
    }

    /// <summary>
    /// The caller must already have a shader program and its uniforms set up; all _count indices
    /// are drawn from offset 0 of the element buffer.
    /// </summary>
    public unsafe void Draw(GL gl)
    {
        gl.BindVertexArray(_vao);
        gl.DrawElements(PrimitiveType.Triangles, (uint)_count, DrawElementsType.UnsignedInt, (void*)0);
    }

    public void Dispose(GL gl)
    {
        // The mesh must not be drawn after this call, and the call must run on the GL context that
        // created it.
        gl.DeleteVertexArray(_vao);
        gl.DeleteBuffer(_vbo);
        gl.DeleteBuffer(_ebo);
    }

    /// <summary>
    /// The IDisposable member does nothing, so a using block frees no GPU objects; only Dispose(GL)
    /// does.
    /// </summary>
    public void Dispose() { }
}
