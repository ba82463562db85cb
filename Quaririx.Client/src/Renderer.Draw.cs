/*
 * Drawing and picking helpers for the renderer. Quad queues 2D vertices into _ui, and DrawUiBatch
 * uploads that queue in one draw call and empties it. Project, ProjectPreview, PreviewRay and
 * Unproject convert between world points and screen or preview pixels. A skin pass runs
 * BeginBuildingSkin or BeginPropSkin, then any Force and Draw calls, then EndSkin. Each unit box
 * Draw handles in that pass is recorded in _pieces for RayPiece to hit-test and is textured by
 * SkinFor. DrawTextured switches to the gear program and then restores the world program's
 * uniforms, so flat draws after it still work.
 */
using System.Numerics;
using Silk.NET.OpenGL;
using Quaririx.Shared;

namespace Quaririx.Client;

public sealed partial class Renderer : IDisposable
{
    /// <summary>
    /// Draws the UI quads queued by <see cref="Quad"/> as one batch of triangles with <paramref name="texture"/>,
    /// clipped to the innermost clip rectangle, then clears the queue.
    /// </summary>
    private unsafe void DrawUiBatch(uint texture)
    {
        if (_ui.Count == 0) return;
        // Depth and any scissor left over from earlier are turned off, so the UI draws over
        // everything and clips only to the rectangle set below.
        _glContext.Disable(EnableCap.DepthTest);
        _glContext.Disable(EnableCap.ScissorTest);
        _glContext.Enable(EnableCap.Blend);
        _glContext.BlendFunc(BlendingFactor.SrcAlpha, BlendingFactor.OneMinusSrcAlpha);
        _glContext.UseProgram(_uiProgram);

        // UI units are scaled to a 900-pixel-high reference, within 0.75 to 2.5. A 1080-pixel
        // window gives 1.2, so the projection spans _width/1.2 by 900 units. A 600-pixel window
        // would give 0.667, which is raised to 0.75.
        var scale = Math.Clamp(_height / 900f, 0.75f, 2.5f);
        var proj = Matrix4x4.CreateOrthographicOffCenter(0f, _width / scale, _height / scale, 0f, -1f, 1f);
        Uniform(_uProj, proj);
        _glContext.ActiveTexture(TextureUnit.Texture0);
        _glContext.BindTexture(TextureTarget.Texture2D, texture);

        // A fresh vertex array and buffer are made for this batch and deleted once it is drawn.
        var vao = _glContext.GenVertexArray();
        var vbo = _glContext.GenBuffer();
        _glContext.BindVertexArray(vao);
        _glContext.BindBuffer(BufferTargetARB.ArrayBuffer, vbo);
        _glContext.BufferData(BufferTargetARB.ArrayBuffer, (ReadOnlySpan<float>)_ui.ToArray(), BufferUsageARB.StreamDraw);
        _glContext.EnableVertexAttribArray(0);
        // Each vertex is 8 floats (32 bytes), matching what Quad writes: position at byte 0,
        // texture coordinate at byte 8 and RGBA colour at byte 16.
        _glContext.VertexAttribPointer(0, 2, VertexAttribPointerType.Float, false, 32, (void*)0);
        _glContext.EnableVertexAttribArray(1);
        _glContext.VertexAttribPointer(1, 2, VertexAttribPointerType.Float, false, 32, (void*)8);
        _glContext.EnableVertexAttribArray(2);
        _glContext.VertexAttribPointer(2, 4, VertexAttribPointerType.Float, false, 32, (void*)16);
        if (_clips.Count > 0)
        {
            // Only the top of the clip stack applies. Its rectangle is in UI units with a top-left
            // origin, but the scissor box needs window pixels from the bottom-left.
            var rect = _clips.Peek();
            var cx = (int)MathF.Floor(rect.X * scale);
            // Example: height 1080, scale 1.2, rect Y=100 and H=200. The bottom edge sits at 900 -
            // 300 = 600 UI units from the bottom, which is 720 pixels.
            var cy = (int)MathF.Floor((_height / scale - (rect.Y + rect.H)) * scale);
            _glContext.Enable(EnableCap.ScissorTest);
            _glContext.Scissor(cx, cy, (uint)Math.Max(0, (int)MathF.Ceiling(rect.W * scale)),
                (uint)Math.Max(0, (int)MathF.Ceiling(rect.H * scale)));
            // Each vertex takes 8 floats, so the vertex count is the float count divided by 8.
            _glContext.DrawArrays(PrimitiveType.Triangles, 0, (uint)(_ui.Count / 8));
            _glContext.Disable(EnableCap.ScissorTest);
        }
        else
        {
            _glContext.DrawArrays(PrimitiveType.Triangles, 0, (uint)(_ui.Count / 8));
        }

        _glContext.DeleteBuffer(vbo);
        _glContext.DeleteVertexArray(vao);
        // Clearing the queue lets the next batch start empty.
        _ui.Clear();
    }

    /// <summary>Projects a world point into the paint preview's pixel space (top-left origin).
    /// Returns false behind the camera or outside the view.</summary>
    public bool ProjectPreview(Vector3 world, out Vector2 pixels)
    {
        var clip = Vector4.Transform(new Vector4(world, 1f), ViewProj);
        // A clip W of 0.05 or less is treated as behind or almost at the camera. Dividing by it
        // would flip or blow up the result.
        if (clip.W <= 0.05f)
        {
            pixels = default;
            return false;
        }

        var ndcX = clip.X / clip.W;
        var ndcY = clip.Y / clip.W;
        // NDC x of -1 to 1 maps to 0 to width. NDC y is flipped so +1 lands on pixel row 0.
        pixels = new Vector2((ndcX * 0.5f + 0.5f) * _previewPxW, (1f - (ndcY * 0.5f + 0.5f)) * _previewPxH);
        // The pixel position is written even when false is returned. True means it lies within 1.2
        // in NDC, about 10% of the size beyond each edge. With a 200-pixel width, ndcX 1.2 gives
        // 220.
        return ndcX is >= -1.2f and <= 1.2f && ndcY is >= -1.2f and <= 1.2f;
    }

    /// <summary>
    /// The world-space ray through <paramref name="pixels"/> of the paint preview's top-left-origin pixel space,
    /// undoing what <see cref="ProjectPreview"/> projects.
    /// </summary>
    public bool PreviewRay(Vector2 pixels, out Vector3 origin, out Vector3 direction)
    {
        // The outputs get defaults first, so they hold defined values on every failed return.
        origin = Vector3.Zero;
        direction = -Vector3.UnitZ;
        if (!Matrix4x4.Invert(ViewProj, out var inverse) || _previewPxW < 1 || _previewPxH < 1) return false;

        // The pixel is clamped into the preview before it is mapped, so points off the edge give
        // the ray through the nearest edge pixel.
        var ndcX = Math.Clamp(pixels.X / _previewPxW, 0f, 1f) * 2f - 1f;
        var ndcY = 1f - Math.Clamp(pixels.Y / _previewPxH, 0f, 1f) * 2f;
        // The two points are unprojected at NDC depth -1 and +1. The ray runs from the first
        // toward the second.
        if (!Unproject(inverse, new Vector3(ndcX, ndcY, -1f), out var near)) return false;
        if (!Unproject(inverse, new Vector3(ndcX, ndcY, 1f), out var far)) return false;
        var delta = far - near;
        // If both points coincide there is no direction to normalise, so the call fails.
        if (delta.LengthSquared() < 1e-9f) return false;
        origin = near;
        direction = Vector3.Normalize(delta);
        return true;
    }

    private static bool Unproject(Matrix4x4 inverseViewProj, Vector3 ndc, out Vector3 world)
    {
        // Applies the inverse matrix to the homogeneous point, then divides by W. A W near zero
        // has no finite point and is rejected.
        var clip = Vector4.Transform(new Vector4(ndc, 1f), inverseViewProj);
        if (MathF.Abs(clip.W) < 1e-6f)
        {
            world = Vector3.Zero;
            return false;
        }

        world = new Vector3(clip.X, clip.Y, clip.Z) / clip.W;
        return true;
    }

    // -------------------------------------------------------------- public API
    public bool Project(Vector3 world, out Vector2 screen)
    {
        // Same mapping as ProjectPreview, but into the full window size instead of the preview's
        // pixel size.
        var clip = Vector4.Transform(new Vector4(world, 1f), ViewProj);
        if (clip.W <= 0.05f)
        {
            screen = default;
            return false;
        }

        var ndcX = clip.X / clip.W;
        var ndcY = clip.Y / clip.W;
        screen = new Vector2((ndcX * 0.5f + 0.5f) * _width, (1f - (ndcY * 0.5f + 0.5f)) * _height);
        return ndcX is >= -1.2f and <= 1.2f && ndcY is >= -1.2f and <= 1.2f;
    }

    public void Dispose()
    {
        // Disposes each mesh, texture and program the renderer holds.
        foreach (var chunk in _chunks.Values) chunk.Dispose(_glContext);
        _box.Dispose(_glContext);
        _uvBox.Dispose(_glContext);
        foreach (var mesh in _layouts.Values) mesh.Dispose(_glContext);
        _cone.Dispose(_glContext);
        _disc.Dispose(_glContext);
        _orb.Dispose(_glContext);
        _plane.Dispose(_glContext);
        foreach (var tex in _paintTex.Values) _glContext.DeleteTexture(tex.Item1);
        foreach (var skin in _skins.Values) _glContext.DeleteTexture(skin.Item1);
        _glContext.DeleteProgram(_worldProgram);
        _glContext.DeleteProgram(_gearProgram);
        _glContext.DeleteProgram(_uiProgram);
        // Handles stay zero until created, so these optional resources are deleted only if they
        // were made.
        if (_modelProgram != 0) _glContext.DeleteProgram(_modelProgram);
        if (_skinnedProgram != 0) _glContext.DeleteProgram(_skinnedProgram);
        DisposeAssetPipeline();
        if (_previewFbo != 0) _glContext.DeleteFramebuffer(_previewFbo);
        if (_previewColor != 0) _glContext.DeleteTexture(_previewColor);
        if (_previewDepth != 0) _glContext.DeleteRenderbuffer(_previewDepth);
        _glContext.DeleteTexture(_font);
        if (_backdrop != 0) _glContext.DeleteTexture(_backdrop);
        if (_cover != 0) _glContext.DeleteTexture(_cover);
        if (_mapTex != 0) _glContext.DeleteTexture(_mapTex);
        foreach (var frame in _frames.Values) _glContext.DeleteTexture(frame.Item1);
    }

    /// <summary>Previews <paramref name="texture"/> on one piece of the building at (x, z) or of the prop
    /// <paramref name="propId"/>, until <see cref="ClearSkinPreview"/>.</summary>
    public void SetSkinPreview(bool building, string propId, float x, float z, string piece, string texture)
    {
        // Null strings are stored as empty, so the comparisons in SkinFor and PreviewHits never
        // see null.
        _previewBuild = building;
        _previewProp = propId ?? "";
        _previewX = x;
        _previewZ = z;
        _previewPiece = piece ?? "";
        _previewTex = texture ?? "";
    }

    /// <summary>Drops the hover preview.</summary>
    public void ClearSkinPreview()
    {
        // Emptying the texture is enough to turn the preview off, since SkinFor checks its length
        // first. The target fields are kept.
        _previewTex = "";
        _previewPiece = "";
    }

    /// <summary>The nearest skinned piece a ray hits, traced against the boxes <see cref="Draw"/> recorded
    /// under the live skin.</summary>
    public bool RayPiece(Vector3 origin, Vector3 dir,
        out bool building, out string propId, out float x, out float z, out string piece)
    {
        building = false;
        propId = "";
        x = z = 0f;
        piece = "";
        // Hits farther than 80 units are ignored, the same limit RayUnitBox uses.
        var best = 80f;
        var found = false;
        foreach (var drawn in _pieces)
        {
            // A box whose model matrix can't be inverted, such as one scaled to zero, can't be hit
            // and is skipped.
            if (!Matrix4x4.Invert(drawn.Model, out var inverse)) continue;
            var localOrigin = Vector3.Transform(origin, inverse);
            // The local direction is left unnormalised. Under the affine inverse, a point at
            // parameter t in world space is the same t in local space, so t values from different
            // boxes compare directly.
            var localDir = Vector3.TransformNormal(dir, inverse);
            // Only a hit nearer than the best so far replaces the outputs, so the nearest box
            // wins.
            if (!RayUnitBox(localOrigin, localDir, out var t) || t >= best) continue;
            best = t;
            found = true;
            building = drawn.Building;
            propId = drawn.PropId;
            x = drawn.X;
            z = drawn.Z;
            piece = drawn.Piece;
        }

        return found;
    }

    // -------------------------------------------------------------------- skins
    /// <summary>Starts drawing a building under its skins; while ghosting, its legacy texture is used whole.</summary>
    private void BeginBuildingSkin(BuildingDef building)
    {
        _legacySkin = building.Texture ?? "";
        _skinMap = building.Pieces;
        _pieceTints = building.PieceTints;
        // Boxes without a forced name are numbered p0, p1 and so on in draw order, so that order
        // must stay stable for names to match between frames.
        _serial = 0;
        _forced = "";
        _skinBuild = true;
        _skinProp = "";
        _skinX = building.X;
        _skinZ = building.Z;
        // The building's footprint, at least 1 in each axis, becomes the UV extent used when
        // drawing its skinned boxes.
        _skinRu = MathF.Max(1f, building.W);
        _skinRv = MathF.Max(1f, building.H);
        // While ghosting, boxes are not bound to piece skins. Instead the legacy texture is handed
        // to UseSkin for the whole object.
        _skinBind = !_ghosting;
        if (!_skinBind) UseSkin(_legacySkin, _skinRu, _skinRv);
    }

    /// <summary>Starts drawing a prop under its skins; while ghosting, its legacy texture is used whole.</summary>
    private void BeginPropSkin(PropDef prop)
    {
        _legacySkin = prop.Texture ?? "";
        _skinMap = prop.Pieces;
        _pieceTints = prop.PieceTints;
        _serial = 0;
        _forced = "";
        _skinBuild = false;
        _skinProp = prop.Id ?? "";
        _skinX = prop.X;
        _skinZ = prop.Z;
        // Props use a UV extent of 1 by 1, with no footprint scaling.
        _skinRu = 1f;
        _skinRv = 1f;
        _skinBind = !_ghosting;
        if (!_skinBind) UseSkin(_legacySkin, 1f, 1f);
    }

    private void EndSkin()
    {
        // Resets every skin field, so boxes drawn after this take the flat path in Draw unless
        // _objSolid overrides the tint.
        _skinBind = false;
        _forced = "";
        _skinMap = null;
        _pieceTints = null;
        _legacySkin = "";
        _activeSkin = 0;
    }

    /// <summary>Names the piece the following boxes belong to instead of numbering them.</summary>
    private void Force(string piece)
    {
        // The name sticks, and _serial stops advancing, until EndSkin or the next Begin call
        // empties it.
        _forced = piece;
    }

    /// <summary>The texture a piece draws with: the hover preview, its own skin, or the legacy texture.</summary>
    private string SkinFor(string piece)
    {
        // Order of precedence: the hover preview, if its piece and object match; then the piece's
        // own skin; then the object's legacy texture.
        if (_previewTex.Length > 0 && piece == _previewPiece && PreviewHits()) return _previewTex;
        if (_skinMap != null && _skinMap.TryGetValue(piece, out var texture)) return texture ?? "";
        return _legacySkin;
    }

    private bool PreviewHits()
    {
        // A building preview never applies to a prop, and the reverse holds too.
        if (_skinBuild != _previewBuild) return false;
        if (_skinBuild)
            return MathF.Abs(_skinX - _previewX) < 0.05f && MathF.Abs(_skinZ - _previewZ) < 0.05f;
        // Props are matched by id, ignoring case.
        return _skinProp.Equals(_previewProp, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Ray against the unit box centred on the origin, within 80 units.</summary>
    private static bool RayUnitBox(Vector3 origin, Vector3 dir, out float t)
    {
        t = 0f;
        // Uses the slab method. Each axis narrows the interval [tmin, tmax], which starts as [0,
        // 80].
        var tmin = 0f;
        var tmax = 80f;
        if (!Slab(origin.X, dir.X, ref tmin, ref tmax)) return false;
        if (!Slab(origin.Y, dir.Y, ref tmin, ref tmax)) return false;
        if (!Slab(origin.Z, dir.Z, ref tmin, ref tmax)) return false;
        // The whole box lies behind the ray, or within 0.05 of its start.
        if (tmax < 0.05f) return false;
        // If the ray starts inside the box (tmin below 0.05), the exit distance is used. Example:
        // origin (0,0,-2) and direction (0,0,1) give a Z slab of 1.5 to 2.5, so t is 1.5.
        t = tmin >= 0.05f ? tmin : tmax;
        return t < 80f;
    }

    private static bool Slab(float origin, float dir, ref float tmin, ref float tmax)
    {
        // A ray parallel to this axis hits only if its origin already lies between the two faces.
        if (MathF.Abs(dir) < 1e-5f) return origin >= -0.5f && origin <= 0.5f;
        var inv = 1f / dir;
        var near = (-0.5f - origin) * inv;
        var far = (0.5f - origin) * inv;
        // A negative direction reverses the faces, so they are swapped to keep near as the smaller
        // value.
        if (near > far) (near, far) = (far, near);
        tmin = MathF.Max(tmin, near);
        tmax = MathF.Min(tmax, far);
        return tmin <= tmax;
    }

    private Vector3 TintFor(string piece, Vector3 fallback)
    {
        // A piece's own tint wins only when it exists and has at least three components.
        if (_pieceTints != null && piece.Length > 0 && _pieceTints.TryGetValue(piece, out var rgb) && rgb != null &&
            rgb.Length >= 3)
            return new Vector3(rgb[0], rgb[1], rgb[2]);

        // Otherwise the solid override applies, and then the caller's tint.
        return _objSolid ?? fallback;
    }

    // ------------------------------------------------------------ model drawing
    private void Draw(Mesh mesh, Matrix4x4 model, Vector3 tint)
    {
        // Only the unit box takes part in skinning. Other meshes in a skin pass fall through to
        // the branches below.
        if (_skinBind && ReferenceEquals(mesh, _box))
        {
            // Even boxes that end up untextured are recorded and named, so RayPiece can still pick
            // them.
            var piece = _forced.Length > 0 ? _forced : "p" + _serial++;
            tint = TintFor(piece, tint);
            _pieces.Add(new SkinBox(_skinBuild, _skinProp, _skinX, _skinZ, piece, model));
            var texture = SkinFor(piece);
            // If the piece has no texture or it isn't loaded, the box falls through to the flat
            // draw with the tint resolved above.
            if (texture.Length > 0 && _skins.TryGetValue(texture, out var skin))
            {
                var palette = TextureTintFor(piece);
                DrawTextured(model, skin.Item1, _uvBox, new Vector4(0f, 0f, _skinRu, _skinRv), palette);
                return;
            }
        }
        else if (_activeSkin != 0 && ReferenceEquals(mesh, _box))
        {
            // The skin given to UseSkin textures every box, with no per-piece naming or tint.
            DrawTextured(model, _activeSkin, _uvBox, _skinUv, null);
            return;
        }
        else if (_objSolid is { } rgb)
        {
            tint = rgb;
        }

        // Flat path: sets the world program's matrices and tint, then draws the mesh untextured.
        BindCoatFlat();
        Uniform(_uModel, model);
        Uniform(_uMvp, model * ViewProj);
        Uniform(_uTint, tint);
        mesh.Draw(_glContext);
    }

    /// <summary>Draws a piece as a plain box in <paramref name="tint"/>, or, given a texture, painted on the
    /// mesh of its <paramref name="family"/>.</summary>
    private void DrawPiece(Matrix4x4 model, Vector3 tint, uint tex, string family)
    {
        // A texture handle of 0 means there is no texture, so the piece draws as a tinted box.
        if (tex != 0)
            DrawTextured(model, tex, MeshFor(family), new Vector4(0f, 0f, 1f, 1f), null);
        else
            Draw(_box, model, tint);
    }

    /// <summary>Draws one painted patch on the unit box, mapped to the patch's rectangle in the paint atlas.</summary>
    private void DrawPatch(Matrix4x4 model, uint tex, PaintPatch patch)
    {
        // The patch's rectangle in the paint atlas becomes the four UV values for the unit box.
        var uv = PaintAtlas.Uv(patch);
        DrawTextured(model, tex, _uvBox, new Vector4(uv.Item1, uv.Item2, uv.Item3, uv.Item4), null);
    }

    /// <summary>The unit mesh a family's atlas layout is authored against; an unknown name takes the legacy layout.</summary>
    private Mesh MeshFor(string family)
    {
        // An empty name or "legacy" falls back to the plain UV box, as does any family missing
        // from _layouts.
        return family.Length > 0 && family != "legacy" && _layouts.TryGetValue(family, out var mesh) ? mesh : _uvBox;
    }

    /// <summary>Draws a painted staff: shaft and base from their atlas patches, the head on the family's mesh.</summary>
    private void DrawPaintedStaff(Matrix4x4 world, uint tex, string family)
    {
        // If the atlas lists no Shaft or Base patch, the default patch is drawn in its place.
        var shaft = default(PaintPatch);
        var bottom = default(PaintPatch);
        foreach (var patch in PaintAtlas.For("mainhand", "staff"))
            switch (patch.Name)
            {
                case "Shaft":
                    shaft = patch;
                    break;
                case "Base":
                    bottom = patch;
                    break;
            }

        // Scale, then translate, then world. The shaft is 1.55 tall and centred at y 0.95, so it
        // spans 0.175 to 1.725. The head, 0.28 tall at 1.88, sits just above it.
        DrawPatch(Matrix4x4.CreateScale(0.1f, 1.55f, 0.1f)
                  * Matrix4x4.CreateTranslation(0.64f, 0.95f, 0.08f) * world, tex, shaft);
        DrawTextured(Matrix4x4.CreateScale(0.28f, 0.28f, 0.28f)
                     * Matrix4x4.CreateTranslation(0.64f, 1.88f, 0.08f) * world, tex, MeshFor(family),
            new Vector4(0f, 0f, 1f, 1f), null);
        DrawPatch(Matrix4x4.CreateScale(0.16f, 0.1f, 0.16f)
                  * Matrix4x4.CreateTranslation(0.64f, 0.16f, 0.08f) * world, tex, bottom);
    }

    /// <summary>Draws a painted held item at hand position <paramref name="x"/>, swung by <paramref name="swing"/>.</summary>
    private void DrawPaintedHold(Matrix4x4 world, float x, float swing, uint tex, string family)
    {
        // The item swings about the X axis. A swing of 0 puts the hand point at y 0.92, z 0. A
        // swing of pi/2 puts it at y 1.42, z -0.5.
        var tipY = 1.42f - MathF.Cos(swing) * 0.5f;
        var tipZ = -MathF.Sin(swing) * 0.5f;
        // The blade is offset 0.16 up and 0.28 forward before the rotation, so it pivots around
        // the hand.
        var model = Matrix4x4.CreateScale(0.34f, 0.62f, 0.05f)
                    * Matrix4x4.CreateTranslation(0f, 0.16f, 0.28f)
                    * Matrix4x4.CreateRotationX(swing) * Matrix4x4.CreateTranslation(x, tipY, tipZ) * world;
        DrawTextured(model, tex, MeshFor(family), new Vector4(0f, 0f, 1f, 1f), null);
    }

    /// <summary>The tint for a textured piece: its own piece tint, else the solid override.</summary>
    private Vector3? TextureTintFor(string piece)
    {
        // Same lookup as TintFor, but with no caller fallback. With no piece tint it returns the
        // solid override, which may be null, and DrawTextured then uses white.
        if (_pieceTints != null && piece.Length > 0 && _pieceTints.TryGetValue(piece, out var rgb) && rgb != null &&
            rgb.Length >= 3)
            return new Vector3(rgb[0], rgb[1], rgb[2]);

        return _objSolid;
    }

    /// <summary>Draws a mesh through the gear program with an explicit UV rectangle.</summary>
    private void DrawTextured(Matrix4x4 model, uint tex, Mesh mesh, Vector4 uv, Vector3? tintOverride = null)
    {
        _glContext.UseProgram(_gearProgram);
        // Tint precedence: the explicit override, then the solid override, then white.
        var solid = tintOverride ?? _objSolid ?? Vector3.One;
        _glContext.Uniform3(_gTint, solid.X, solid.Y, solid.Z);
        Uniform(_gModel, model);
        Uniform(_gViewProj, ViewProj);
        Uniform(_gEye, Eye);
        // Portrait mode replaces the scene's light, fog, sun and far distance with fixed values.
        var light = _portrait ? new Vector3(0.42f, 0.82f, 0.28f) : _light;
        var fog = _portrait ? new Vector3(0.53f, 0.66f, 0.82f) : _fogColor;
        var sun = _portrait ? 1f : _sun;
        var density = _portrait ? 0.0045f : _fogDensity;
        var far = _portrait ? 40f : FarPlane;
        Uniform(_gLight, light);
        Uniform(_gFog, fog);
        _glContext.Uniform1(_gFogDensity, density);
        _glContext.Uniform1(_gFogFar, far);
        _glContext.Uniform1(_gSun, sun);
        _glContext.Uniform1(_gTex, 0);
        _glContext.Uniform4(_gUv, uv.X, uv.Y, uv.Z, uv.W);
        _glContext.ActiveTexture(TextureUnit.Texture0);
        _glContext.BindTexture(TextureTarget.Texture2D, tex);
        mesh.Draw(_glContext);

        // Put the world program back exactly as the rest of the pass left it.
        _glContext.UseProgram(_worldProgram);
        // The world program is restored with the same lighting chosen above. In portrait mode it
        // therefore also gets the portrait values.
        Uniform(_uLight, light);
        Uniform(_uFog, fog);
        Uniform(_uEye, Eye);
        _glContext.Uniform1(_uFogDensity, density);
        _glContext.Uniform1(_uFogFar, far);
        _glContext.Uniform1(_uSun, sun);
        _glContext.Uniform1(_uAlpha, _worldAlpha);
        _glContext.Uniform1(_uTime, Time);
        _glContext.Uniform1(_uWave, 0f);
        Uniform(_uViewProj, ViewProj);
    }

    // -------------------------------------------------------------------- 2D API
    /// <summary>Queues one textured quad. <paramref name="color"/> multiplies the sampled texel - white is
    /// unchanged, alpha fades the whole quad.</summary>
    private void Quad(float x, float y, float w, float h, float u0, float v0, float u1, float v1, Vector4 color)
    {
        // Two triangles share the top-left and bottom-right corners. Each quad adds 6 vertices of
        // 8 floats, 48 floats in all.
        ReadOnlySpan<(float, float, float, float)> corners =
        [
            (x, y, u0, v0), (x + w, y, u1, v0), (x + w, y + h, u1, v1),
            (x, y, u0, v0), (x + w, y + h, u1, v1), (x, y + h, u0, v1),
        ];
        foreach (var (px, py, tu, tv) in corners)
        {
            _ui.AddRange([px, py, tu, tv, color.X, color.Y, color.Z, color.W]);
        }
    }

    private void Uniform(int location, Matrix4x4 matrix)
    {
        // The 16 contiguous floats from M11 are passed untransposed.
        _glContext.UniformMatrix4(location, 1, false, ref matrix.M11);
    }

    private void Uniform(int location, Vector3 value)
    {
        _glContext.Uniform3(location, value.X, value.Y, value.Z);
    }

    // -------------------------------------------------------------------- setup
    private uint Link(string vert, string frag)
    {
        var vs = Compile(ShaderType.VertexShader, vert);
        var fs = Compile(ShaderType.FragmentShader, frag);
        var program = _glContext.CreateProgram();
        _glContext.AttachShader(program, vs);
        _glContext.AttachShader(program, fs);
        _glContext.LinkProgram(program);
        // A failed link throws with the program's info log, so that log reaches the caller.
        _glContext.GetProgram(program, GLEnum.LinkStatus, out var status);
        if (status == 0)
        {
            throw new InvalidOperationException(_glContext.GetProgramInfoLog(program));
        }

        // The shaders are deleted only after a successful link, once the program no longer needs
        // them.
        _glContext.DeleteShader(vs);
        _glContext.DeleteShader(fs);
        return program;
    }

    private uint Compile(ShaderType type, string source)
    {
        var shader = _glContext.CreateShader(type);
        _glContext.ShaderSource(shader, source);
        _glContext.CompileShader(shader);
        _glContext.GetShader(shader, ShaderParameterName.CompileStatus, out var status);
        if (status == 0)
        {
            // A failed compile throws with the shader's info log.
            throw new InvalidOperationException(_glContext.GetShaderInfoLog(shader));
        }

        return shader;
    }

    private void BuildFont()
    {
        const int width = 128, height = 64; // 16x8 glyphs of 8x8
        var pixels = new byte[width * height * 4];
        // Glyph codes are limited to 128, the cells in the atlas. Code n sits at cell (n % 16, n /
        // 16). Example: code 20 is at cell (4, 1), starting at pixel (32, 8).
        for (var code = 0; code < Font8x8.Glyphs.Length && code < 128; code++)
        {
            var gx = code % 16;
            var gy = code / 16;
            for (var row = 0; row < 8; row++)
            {
                var bits = Font8x8.Glyphs[code][row];
                for (var bit = 0; bit < 8; bit++)
                {
                    var px = gx * 8 + bit;
                    var py = gy * 8 + row;
                    var i = (py * width + px) * 4;
                    // Bit 7 of each row byte is the leftmost pixel. RGB is always white and only
                    // alpha carries the glyph, so the UI vertex colour sets the text colour.
                    var on = (bits & (1 << (7 - bit))) != 0;
                    pixels[i] = 255;
                    pixels[i + 1] = 255;
                    pixels[i + 2] = 255;
                    pixels[i + 3] = (byte)(on ? 255 : 0);
                }
            }
        }

        // A constant white texel for UI fills, in the atlas's bottom-right corner.
        const int whiteX = 127, whiteY = 63;
        // This texel lies inside code 127's cell and replaces that cell's bottom-right pixel.
        var whiteIndex = (whiteY * width + whiteX) * 4;
        pixels[whiteIndex] = 255;
        pixels[whiteIndex + 1] = 255;
        pixels[whiteIndex + 2] = 255;
        pixels[whiteIndex + 3] = 255;
        // The coordinates point at the texel's centre, 127.5/128 by 63.5/64, so sampling never
        // reaches its neighbours.
        _whiteU = (whiteX + 0.5f) / width;
        _whiteV = (whiteY + 0.5f) / height;

        _font = _glContext.GenTexture();
        _glContext.BindTexture(TextureTarget.Texture2D, _font);
        unsafe
        {
            fixed (byte* data = pixels)
            {
                _glContext.TexImage2D(TextureTarget.Texture2D, 0, (int)InternalFormat.Rgba, (uint)width, (uint)height, 0,
                    PixelFormat.Rgba, PixelType.UnsignedByte, data);
            }
        }

        // Nearest filtering keeps glyph edges sharp and makes the white texel sample exactly.
        // Clamping stops edge samples from wrapping to the opposite side.
        _glContext.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)GLEnum.Nearest);
        _glContext.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)GLEnum.Nearest);
        _glContext.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)GLEnum.ClampToEdge);
        _glContext.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)GLEnum.ClampToEdge);
    }

    private static Vector3 Slot(byte[] colors, int slot, Vector3 fallback)
    {
        // Each slot takes three bytes. If the array is too short for the slot, the first colour is
        // used, and with fewer than three bytes the fallback is. Example: with 6 bytes, slot 2
        // needs 9, so it gets slot 0's colour.
        var i = slot * 3;
        if (colors.Length >= i + 3)
        {
            return new Vector3(colors[i] / 255f, colors[i + 1] / 255f, colors[i + 2] / 255f);
        }

        if (colors.Length >= 3)
        {
            return new Vector3(colors[0] / 255f, colors[1] / 255f, colors[2] / 255f);
        }

        return fallback;
    }

    private static (float[] Vertices, uint[] Indices) BoxData()
    {
        // Each vertex is 9 floats: position, normal and three trailing values that are all 1.
        var v = new List<float>();
        var idx = new List<uint>();

        void Face(Vector3 n, Vector3 a, Vector3 b, Vector3 c, Vector3 d)
        {
            const float u = 1f, w = 1f;
            void Put(Vector3 p)
            {
                v.Add(p.X);
                v.Add(p.Y);
                v.Add(p.Z);
                v.Add(n.X);
                v.Add(n.Y);
                v.Add(n.Z);
                v.Add(u);
                v.Add(w);
                v.Add(w);
            }

            // The index base is the number of vertices written so far. Each face adds 4 vertices
            // and the triangles (i, i+1, i+2) and (i, i+2, i+3).
            var i = (uint)(v.Count / 9);
            Put(a);
            Put(b);
            Put(c);
            Put(d);
            idx.Add(i);
            idx.Add(i + 1);
            idx.Add(i + 2);
            idx.Add(i);
            idx.Add(i + 2);
            idx.Add(i + 3);
        }

        // Corners of a unit cube centred on the origin, the same box RayUnitBox tests against.
        var top = new Vector3(-0.5f, 0.5f, -0.5f);
        var tr = new Vector3(0.5f, 0.5f, -0.5f);
        var tf = new Vector3(0.5f, 0.5f, 0.5f);
        var tl = new Vector3(-0.5f, 0.5f, 0.5f);
        var bf = new Vector3(-0.5f, -0.5f, 0.5f);
        var br = new Vector3(0.5f, -0.5f, 0.5f);
        var br2 = new Vector3(0.5f, -0.5f, -0.5f);
        var bl = new Vector3(-0.5f, -0.5f, -0.5f);

        // Six faces, each with its own normal, give 24 vertices and 36 indices.
        Face(Vector3.UnitY, top, tr, tf, tl);
        Face(-Vector3.UnitY, bf, br, br2, bl);
        Face(Vector3.UnitZ, bf, tl, tf, br);
        Face(-Vector3.UnitZ, br2, tr, top, bl);
        Face(Vector3.UnitX, br, tf, tr, br2);
        Face(-Vector3.UnitX, bl, top, tl, bf);

        return (v.ToArray(), idx.ToArray());
    }
}
