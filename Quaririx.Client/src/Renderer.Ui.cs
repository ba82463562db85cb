/*
 * Draws the renderer's 2D overlay and small offscreen model previews. The UI calls queue screen
 * quads with Quad. FlushUi submits any pending quads with the font atlas before a call switches to
 * another texture (icon, paint, frame, cover, backdrop, map) and draws that as its own batch.
 * Texture loaders keep GL handles in fields or dictionaries and delete the old handle when a key
 * is replaced. The preview calls go in order BeginPreview, model draws, EndPreview, then
 * BlitPreview, which copies the offscreen image into the UI. PushClip and PopClip keep a clip
 * stack that BeginUi empties each frame.
 */
using System.Numerics;
using Silk.NET.OpenGL;
using Silk.NET.Maths;
using Quaririx.Shared;

namespace Quaririx.Client;

public sealed partial class Renderer : IDisposable
{
    /// <summary>
    /// Builds a signpost from a box post and up to four arms, each arm a box board and a cone
    /// pointer, all in wood colour under the given world matrix. A value of 1 draws one arm toward
    /// +Z. Any other value draws arms toward -X, +X and +Z, and a value of 4 adds a fourth toward
    /// -Z.
    /// </summary>
    void DrawDirectionalSign(Matrix4x4 world, int directions)
    {
        Vector3 wood = new(0.38f, 0.25f, 0.12f);
        void Arm(float x, float z)
        {
            // Each arm is a board centred 0.36 out along its axis at height 1.18. The board is
            // 0.58 long along the axis and 0.14 thick across it, with its pointer cone 0.72 out.
            float dx = x * 0.36f, dz = z * 0.36f;
            Matrix4x4 board = Matrix4x4.CreateScale(x == 0 ? 0.14f : 0.58f, 0.18f, z == 0 ? 0.14f : 0.58f)
                * Matrix4x4.CreateTranslation(dx, 1.18f, dz) * world;
            Force("board"); Draw(_box, board, wood);
            // Turns the cone outward. x = 1 gives -π/2 about Z, x = -1 gives +π/2 about Z, and z =
            // ±1 gives ±π/2 about X.
            float angle = x != 0 ? -x * MathF.PI / 2 : z * MathF.PI / 2;
            Matrix4x4 point = Matrix4x4.CreateScale(0.34f, 0.42f, 0.34f)
                * (x != 0 ? Matrix4x4.CreateRotationZ(angle) : Matrix4x4.CreateRotationX(angle))
                * Matrix4x4.CreateTranslation(x * 0.72f, 1.18f, z * 0.72f) * world;
            Draw(_cone, point, wood);
        }
        // The post is 1.55 tall and lifted by 0.78, so it stands on the sign's origin and reaches
        // above the arm height of 1.18.
        Force("post"); Draw(_box, Matrix4x4.CreateScale(0.14f, 1.55f, 0.14f)
            * Matrix4x4.CreateTranslation(0, 0.78f, 0) * world, wood);
        if (directions == 1) { Arm(0, 1); return; }
        Arm(-1, 0); Arm(1, 0); Arm(0, 1);
        if (directions == 4) Arm(0, -1);
    }

    // Draws a model into an offscreen target at a fixed orbit (the character
    // page shows the whole body, not the first-person view). The 3D pass must
    // flush before BlitPreview samples the render to the screen.
    public void BeginPreview(int x, int y, int w, int h, float frameHeight = 1.8f, bool orbit = false)
    {
        // Window pixels are UI units times UiScale. Sizes are clamped to at least 1 so a zero-size
        // rectangle still yields a usable viewport.
        float scale = UiScale;
        _previewUi = new Rect(x, y, w, h);
        int pw = Math.Max(1, (int)(w * scale)), ph = Math.Max(1, (int)(h * scale));
        _previewPxW = pw; _previewPxH = ph;
        // If the offscreen target can't be made, the preview falls back to drawing straight into
        // the window. _portrait stays set until EndPreview.
        _previewDirect = !EnsurePreviewTarget(pw, ph);
        _portrait = true;
        if (_previewDirect)
        {
            // Without an offscreen target, draw the 3D preview straight into the window frame.
            FlushUi();
            // Example: window height 1080, py 100, ph 400 gives gy = 1080 - 500 = 580, the bottom
            // edge in GL coordinates.
            int px = (int)(x * scale), py = (int)(y * scale);
            int gy = _height - (py + ph);
            _glContext.Enable(EnableCap.ScissorTest); _glContext.Scissor(px, gy, (uint)pw, (uint)ph);
            _glContext.Viewport(px, gy, (uint)pw, (uint)ph);
        }
        else
        {
            _glContext.BindFramebuffer(FramebufferTarget.Framebuffer, _previewFbo);
            _glContext.Viewport(0, 0, (uint)pw, (uint)ph);
        }
        _glContext.Enable(EnableCap.DepthTest); ApplyPoints();
        // Clears the preview area to a dark grey, then restores the sky colour so later clears of
        // the world view still use the sky.
        _glContext.ClearColor(0.07f, 0.07f, 0.09f, 1f);
        _glContext.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit);
        _glContext.ClearColor(_sky.X, _sky.Y, _sky.Z, 1f);
        // frameHeight is the model's height, clamped to 0.5–4. scaleFactor scales the camera
        // distance against a 1.8 baseline, and the camera aims at 40% of the height. With 1.8, the
        // fixed camera sits at (0, 1.02, 2.6) looking at (0, 0.72, 0).
        float height = Math.Clamp(frameHeight, .5f, 4);
        float scaleFactor = height / 1.8f, focus = height * 0.4f;
        if (orbit)
        {
            // The orbit camera sits on a sphere around the target. Pitch is kept within ±1.4 rad
            // so the view never reaches straight up or down. At yaw 0 and pitch 0 it sits at the
            // target plus (0, 0, distance).
            float distance = Math.Clamp(PreviewDistance, 0.8f, 12f) * scaleFactor;
            float pitch = Math.Clamp(PreviewPitch, -1.4f, 1.4f);
            Vector3 target = new(0, focus, 0);
            Vector3 camera = target + new Vector3(MathF.Sin(PreviewYaw) * MathF.Cos(pitch),
                MathF.Sin(pitch), MathF.Cos(PreviewYaw) * MathF.Cos(pitch)) * distance;
            BeginWorld(camera, target, (float)pw / ph, 50);
        }
        else
            BeginWorld(new Vector3(0, focus + 0.3f * scaleFactor, 2.6f * scaleFactor),
                new Vector3(0, focus, 0), (float)pw / ph, 50);
        // The target and viewport are applied again after BeginWorld, so the model draws that
        // follow go to the preview rectangle.
        if (_previewDirect)
        {
            // The UI space is Y-down, while OpenGL viewport coordinates are
            // bottom-left, so the preview rectangle is converted again.
            int px = (int)(x * scale), py = (int)(y * scale);
            int gy = _height - (py + ph);
            _glContext.Enable(EnableCap.ScissorTest); _glContext.Scissor(px, gy, (uint)pw, (uint)ph);
            _glContext.Viewport(px, gy, (uint)pw, (uint)ph);
        }
        else
        {
            _glContext.BindFramebuffer(FramebufferTarget.Framebuffer, _previewFbo);
            _glContext.Viewport(0, 0, (uint)pw, (uint)ph);
        }
    }
    /// <summary>
    /// Copies the offscreen render into the UI rectangle. It does nothing in direct mode, where the
    /// model was already drawn on screen. It doesn't rebind the framebuffer, so it belongs after
    /// EndPreview has restored the window.
    /// </summary>
    public void BlitPreview()
    {
        if (_previewDirect || _previewColor == 0) return;
        FlushUi();
        _ui.Clear();
        // The V coordinates run 1 to 0 because GL framebuffer rows start at the bottom, so the
        // image would otherwise appear upside down.
        Quad(_previewUi.X, _previewUi.Y, _previewUi.W, _previewUi.H, 0, 1, 1, 0, Vector4.One);
        DrawUiBatch(_previewColor);
    }
    public void EndPreview()
    {
        // Restores window-wide state after a preview: portrait mode off, scissor off, default
        // framebuffer bound and a full-window viewport.
        _portrait = false;
        PushLight();
        _glContext.Disable(EnableCap.ScissorTest);
        _glContext.BindFramebuffer(FramebufferTarget.Framebuffer, 0);
        _glContext.Viewport(0, 0, (uint)_width, (uint)_height);
    }

    /// <summary>
    /// Creates the preview framebuffer, colour texture and depth renderbuffer on first use. Later
    /// calls keep the same handles and only reallocate storage when the size changes. One
    /// incomplete framebuffer sets _previewFailed, and every later call then returns false, so
    /// previews stay in direct mode.
    /// </summary>
    unsafe bool EnsurePreviewTarget(int w, int h)
    {
        if (_previewFailed || w < 1 || h < 1) return false;
        if (_previewFbo != 0 && _previewW == w && _previewH == h) return true;
        if (_previewFbo == 0) { _previewFbo = _glContext.GenFramebuffer(); _previewColor = _glContext.GenTexture(); _previewDepth = _glContext.GenRenderbuffer(); }
        _glContext.BindTexture(TextureTarget.Texture2D, _previewColor);
        _glContext.TexImage2D(TextureTarget.Texture2D, 0, (int)InternalFormat.Rgba, (uint)w, (uint)h, 0, PixelFormat.Rgba, PixelType.UnsignedByte, null);
        _glContext.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)GLEnum.Linear);
        _glContext.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)GLEnum.Linear);
        _glContext.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)GLEnum.ClampToEdge);
        _glContext.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)GLEnum.ClampToEdge);
        _glContext.BindRenderbuffer(RenderbufferTarget.Renderbuffer, _previewDepth);
        _glContext.RenderbufferStorage(RenderbufferTarget.Renderbuffer, InternalFormat.DepthComponent24, (uint)w, (uint)h);
        _glContext.BindFramebuffer(FramebufferTarget.Framebuffer, _previewFbo);
        _glContext.FramebufferTexture2D(FramebufferTarget.Framebuffer, FramebufferAttachment.ColorAttachment0, TextureTarget.Texture2D, _previewColor, 0);
        _glContext.FramebufferRenderbuffer(FramebufferTarget.Framebuffer, FramebufferAttachment.DepthAttachment, RenderbufferTarget.Renderbuffer, _previewDepth);
        bool complete = _glContext.CheckFramebufferStatus(FramebufferTarget.Framebuffer) == GLEnum.FramebufferComplete;
        // Unbinds the framebuffer so that creating the target never leaves it bound. BeginPreview
        // binds it itself when drawing.
        _glContext.BindFramebuffer(FramebufferTarget.Framebuffer, 0);
        if (!complete) { _previewFailed = true; return false; }
        _previewW = w; _previewH = h;
        return true;
    }

    /// <summary>
    /// Starts the UI pass each frame. It drops any leftover quads and clips, turns off depth
    /// testing and scissoring, and sets standard alpha blending over the full window.
    /// </summary>
    public void BeginUi()
    {
        _ui.Clear(); _clips.Clear(); _glContext.Disable(EnableCap.DepthTest); _glContext.Disable(EnableCap.ScissorTest);
        _glContext.Enable(EnableCap.Blend);
        _glContext.BlendFunc(BlendingFactor.SrcAlpha, BlendingFactor.OneMinusSrcAlpha);
        _glContext.Viewport(0, 0, (uint)_width, (uint)_height);
    }

    /// <summary>
    /// Uses a single white texel in the font atlas, so the quad shows as the flat tint colour while
    /// still batching with text.
    /// </summary>
    public void Fill(float x, float y, float w, float h, Vector4 color) =>
        Quad(x, y, w, h, _whiteU, _whiteV, _whiteU, _whiteV, color);

    // Draws a UI string. Glyphs are 8px cells in a 16-column sheet; `scale` enlarges
    // each to 8*scale so small text stays legible at higher resolutions.
    public void Text(float x, float y, string text, Vector4 color, float scale = 2f)
    {
        // Each character advances a fixed 8*scale, so with the default scale "Hi" covers 32 units;
        // TextWidth relies on this.
        float px = x;
        foreach (char raw in text)
        {
            char c = raw < 32 || raw > 126 ? '?' : raw; // printable ASCII only
            // Example: 'A' (65) is glyph 33, in column 1 and row 2, so u = 0.0625 and v = 0.25.
            // The sheet has 16 columns of 1/16 and 8 rows of 1/8.
            int glyph = c - 32;
            float u = (glyph % 16) / 16f, v = (glyph / 16) / 8f;
            Quad(px, y, 8 * scale, 8 * scale, u, v, u + 0.0625f, v + 0.125f, color);
            px += 8 * scale;
        }
    }

    /// <summary>
    /// Matches Text exactly because every char, including one replaced by '?', takes one 8*scale
    /// cell.
    /// </summary>
    public float TextWidth(string text, float scale = 2f) => text.Length * 8 * scale;

    // Submits queued UI quads with the font atlas.
    public void FlushUi()
    {
        // Called before any texture switch, clip change or other direct draw, so pending text
        // keeps its order with the draws after it.
        if (_ui.Count > 0) DrawUiBatch(_font);
    }

    // Named 2D icons loaded from *.rgba files.
    public bool HasIcon(string id) => _icons.ContainsKey(id);
    /// <summary>
    /// Unknown ids draw nothing. Pending text is flushed first so the icon lands on top of it.
    /// </summary>
    public void BlitIcon(string id, float x, float y, float w, float h)
    {
        if (!_icons.TryGetValue(id, out uint tex)) return;
        FlushUi(); _ui.Clear();
        Quad(x, y, w, h, 0, 0, 1, 1, Vector4.One);
        DrawUiBatch(tex);
    }
    // Player paints are 32x32 or 64x48 RGB rasters, uploaded as nearest-filtered
    // textures and cached per id by a content hash. Zero pixels stay transparent.
    public unsafe uint EnsurePaint(string id, int[] paint)
    {
        // 1024 values are read as 32x32. Any other length is tested as 64x48 and must be exactly
        // 3072, or the call returns 0 and callers skip drawing.
        int width = paint.Length == 32 * 32 ? 32 : 64;
        int height = paint.Length == 32 * 32 ? 32 : 48;
        if (paint.Length != width * height) return 0;
        // A rolling hash over length and pixels that wraps on overflow. A changed paint under the
        // same id produces a new key, which replaces the texture.
        int key = paint.Length;
        for (int i = 0; i < paint.Length; i++) key = key * 31 + paint[i];
        if (_paintTex.TryGetValue(id, out var entry) && entry.key == key) return entry.tex;
        // When the id isn't cached, entry is the default tuple with tex 0, so nothing is deleted.
        if (entry.tex != 0) _glContext.DeleteTexture(entry.tex);
        var pixels = new byte[width * height * 4];
        for (int i = 0; i < paint.Length; i++)
        {
            // Pixels are 0xRRGGBB ints. 0x336699 becomes bytes 0x33, 0x66, 0x99 with alpha 255. A
            // zero pixel is left as all-zero bytes, which is fully transparent.
            int p = paint[i]; int o = i * 4;
            if (p == 0) continue;
            pixels[o] = (byte)(p >> 16 & 255); pixels[o + 1] = (byte)(p >> 8 & 255);
            pixels[o + 2] = (byte)(p & 255); pixels[o + 3] = 255;
        }
        uint tex = _glContext.GenTexture(); _glContext.BindTexture(TextureTarget.Texture2D, tex);
        fixed (byte* data = pixels)
            _glContext.TexImage2D(TextureTarget.Texture2D, 0, (int)InternalFormat.Rgba, (uint)width,
                (uint)height, 0, PixelFormat.Rgba, PixelType.UnsignedByte, data);
        _glContext.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)GLEnum.Nearest);
        _glContext.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)GLEnum.Nearest);
        _glContext.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)GLEnum.ClampToEdge);
        _glContext.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)GLEnum.ClampToEdge);
        _paintTex[id] = (tex, key); return tex;
    }
    /// <summary>
    /// Uploads every valid 32x32 skin, then deletes the texture of each cached skin whose id is not
    /// in the new list. Entries with an empty id or another size are ignored and dropped from the
    /// cache.
    /// </summary>
    public void SetSkins(IReadOnlyList<TextureDef> textures)
    {
        var keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (TextureDef t in textures)
            if (t.Id.Length > 0 && t.Pixels.Length == 32 * 32) { keep.Add(t.Id); EnsureSkin(t.Id, t.Pixels); }
        // The keys are copied with ToArray because removing from the dictionary while enumerating
        // it would throw.
        foreach (string id in _skins.Keys.Where(id => !keep.Contains(id)).ToArray()) { _glContext.DeleteTexture(_skins[id].tex); _skins.Remove(id); }
    }
    /// <summary>
    /// Sets the skin for the next draws. Repeat factors below 1 are raised to 1. An empty or
    /// unknown id leaves _activeSkin at 0, meaning no skin.
    /// </summary>
    void UseSkin(string id, float repeatU, float repeatV)
    {
        _activeSkin = 0; _skinUv = new Vector4(0, 0, MathF.Max(1, repeatU), MathF.Max(1, repeatV));
        if (id.Length == 0 || !_skins.TryGetValue(id, out var t)) return;
        _activeSkin = t.tex;
    }
    /// <summary>
    /// Same hash, cache and pixel rules as EnsurePaint, but fixed at 32x32 and stored in _skins.
    /// The caller must pass exactly 1024 values, as SetSkins checks.
    /// </summary>
    unsafe void EnsureSkin(string id, int[] paint)
    {
        int key = paint.Length;
        for (int i = 0; i < paint.Length; i++) key = key * 31 + paint[i];
        if (_skins.TryGetValue(id, out var e) && e.key == key) return;
        if (e.tex != 0) _glContext.DeleteTexture(e.tex);
        var pixels = new byte[32 * 32 * 4];
        for (int i = 0; i < paint.Length; i++)
        {
            int p = paint[i]; int o = i * 4;
            if (p == 0) continue;
            pixels[o] = (byte)(p >> 16 & 255); pixels[o + 1] = (byte)(p >> 8 & 255); pixels[o + 2] = (byte)(p & 255); pixels[o + 3] = 255;
        }
        uint tex = _glContext.GenTexture(); _glContext.BindTexture(TextureTarget.Texture2D, tex);
        fixed (byte* data = pixels) _glContext.TexImage2D(TextureTarget.Texture2D, 0, (int)InternalFormat.Rgba, 32, 32, 0, PixelFormat.Rgba, PixelType.UnsignedByte, data);
        _glContext.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)GLEnum.Nearest);
        _glContext.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)GLEnum.Nearest);
        // Repeat wrap lets the repeat factors from UseSkin tile the skin across a surface.
        _glContext.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)GLEnum.Repeat);
        _glContext.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)GLEnum.Repeat);
        _skins[id] = (tex, key);
    }

    /// <summary>
    /// The optional UV window lets a caller show part of a paint, for example one region of a 64x48
    /// raster.
    /// </summary>
    public void BlitPaint(string id, int[] paint, float x, float y, float w, float h,
        float u0=0,float v0=0,float u1=1,float v1=1)
    {
        uint tex = EnsurePaint(id, paint); if (tex == 0) return;
        FlushUi(); _ui.Clear(); Quad(x,y,w,h,u0,v0,u1,v1,Vector4.One); DrawUiBatch(tex);
    }
    /// <summary>
    /// Each file holds two Int32 values in machine byte order, width and height, then raw RGBA.
    /// Files shorter than the header plus 64*64*4 bytes, or not 64x64, are skipped. An icon's id is
    /// its file name without the extension.
    /// </summary>
    public unsafe void LoadIcons(string folder)
    {
        if (!Directory.Exists(folder)) return;
        foreach (string path in Directory.GetFiles(folder, "*.rgba"))
        {
            byte[] rgba = File.ReadAllBytes(path);
            if (rgba.Length < 8 + 64 * 64 * 4) continue;
            int w = BitConverter.ToInt32(rgba, 0), h = BitConverter.ToInt32(rgba, 4);
            if (w != 64 || h != 64) continue;
            uint tex = _glContext.GenTexture(); _glContext.BindTexture(TextureTarget.Texture2D, tex);
            fixed (byte* p = &rgba[8])
                _glContext.TexImage2D(TextureTarget.Texture2D, 0, (int)InternalFormat.Rgba,
                    64, 64, 0, PixelFormat.Rgba, PixelType.UnsignedByte, p);
            // Linear filtering keeps icons smooth on every card and panel size.
            _glContext.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)GLEnum.Linear);
            _glContext.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)GLEnum.Linear);
            _icons[Path.GetFileNameWithoutExtension(path)] = tex;
        }
    }

    /// <summary>
    /// Replaces the single backdrop texture. Its size is kept so DrawBackdrop can crop to the
    /// screen's aspect.
    /// </summary>
    public unsafe void LoadBackdrop(byte[] rgba, int width, int height)
    {
        if (width < 1 || height < 1 || rgba.Length < width * height * 4) return;
        if (_backdrop != 0) _glContext.DeleteTexture(_backdrop);
        _backdropW = width; _backdropH = height;
        _backdrop = _glContext.GenTexture(); _glContext.BindTexture(TextureTarget.Texture2D, _backdrop);
        fixed (byte* p = rgba) _glContext.TexImage2D(TextureTarget.Texture2D, 0, (int)InternalFormat.Rgba,
            (uint)width, (uint)height, 0, PixelFormat.Rgba, PixelType.UnsignedByte, p);
        _glContext.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)GLEnum.Linear);
        _glContext.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)GLEnum.Linear);
        _glContext.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)GLEnum.ClampToEdge);
        _glContext.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)GLEnum.ClampToEdge);
    }

    public void DrawBackdrop()
    {
        if (_backdrop == 0) return;
        FlushUi();
        // The backdrop is drawn in UI units: window pixels divided by a scale of height/900
        // clamped to 0.75–2.5. For 1920x1080 the scale is 1.2, giving a 1600x900 quad.
        float scale = Math.Clamp(_height / 900f, 0.75f, 2.5f);
        float vw = _width / scale, vh = _height / scale;
        float sa = vw / Math.Max(1, vh), ia = (float)_backdropW / Math.Max(1, _backdropH);
        float u0 = 0, v0 = 0, u1 = 1, v1 = 1;
        // Fills the screen by cropping the texture rather than stretching it. A 2:1 image on a
        // 16:9 screen keeps a centred width of about 0.889, from u 0.056 to 0.944. A taller image
        // is cropped top and bottom instead.
        if (ia > sa) { float w = sa / ia; u0 = (1 - w) * .5f; u1 = u0 + w; }
        else { float h = ia / Math.Max(.01f, sa); v0 = (1 - h) * .5f; v1 = v0 + h; }
        Quad(0, 0, vw, vh, u0, v0, u1, v1, Vector4.One);
        DrawUiBatch(_backdrop);
    }

    public bool HasCover => _cover != 0;

    public bool HasNamedCover(string name) => name.Length > 0 && _covers.ContainsKey(name);

    /// <summary>
    /// Adds or replaces a named full-screen image, deleting the previous texture under that name.
    /// An empty name or short pixel data is ignored.
    /// </summary>
    public unsafe void LoadNamedCover(string name, byte[] rgba, int width, int height)
    {
        if (name.Length == 0 || width < 1 || height < 1 || rgba.Length < width * height * 4) return;
        if (_covers.TryGetValue(name, out var old) && old.tex != 0) _glContext.DeleteTexture(old.tex);
        uint tex = _glContext.GenTexture(); _glContext.BindTexture(TextureTarget.Texture2D, tex);
        fixed (byte* p = rgba) _glContext.TexImage2D(TextureTarget.Texture2D, 0, (int)InternalFormat.Rgba,
            (uint)width, (uint)height, 0, PixelFormat.Rgba, PixelType.UnsignedByte, p);
        _glContext.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)GLEnum.Linear);
        _glContext.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)GLEnum.Linear);
        _glContext.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)GLEnum.ClampToEdge);
        _glContext.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)GLEnum.ClampToEdge);
        _covers[name] = (tex, width, height);
    }

    /// <summary>
    /// Same centred crop as DrawBackdrop, but sized by the caller's screen dimensions and tinted,
    /// for example to fade a cover in.
    /// </summary>
    public void DrawNamedCover(string name, float screenW, float screenH, Vector4 tint)
    {
        if (!_covers.TryGetValue(name, out var c) || c.tex == 0) return;
        FlushUi();
        float screenAspect = screenW / Math.Max(1f, screenH), imageAspect = (float)c.w / Math.Max(1, c.h);
        float u0 = 0, v0 = 0, u1 = 1, v1 = 1;
        if (imageAspect > screenAspect) { float span = screenAspect / imageAspect; u0 = (1 - span) * .5f; u1 = u0 + span; }
        else { float span = imageAspect / Math.Max(.01f, screenAspect); v0 = (1 - span) * .5f; v1 = v0 + span; }
        Quad(0, 0, screenW, screenH, u0, v0, u1, v1, tint); DrawUiBatch(c.tex);
    }

    /// <summary>
    /// The single unnamed cover. It replaces the previous texture and keeps its size for
    /// DrawCover's crop.
    /// </summary>
    public unsafe void LoadCover(byte[] rgba, int width, int height)
    {
        if (width < 1 || height < 1 || rgba.Length < width * height * 4) return;
        if (_cover != 0) _glContext.DeleteTexture(_cover);
        _coverW = width; _coverH = height;
        _cover = _glContext.GenTexture(); _glContext.BindTexture(TextureTarget.Texture2D, _cover);
        fixed (byte* p = rgba) _glContext.TexImage2D(TextureTarget.Texture2D, 0, (int)InternalFormat.Rgba,
            (uint)width, (uint)height, 0, PixelFormat.Rgba, PixelType.UnsignedByte, p);
        _glContext.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)GLEnum.Linear);
        _glContext.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)GLEnum.Linear);
        _glContext.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)GLEnum.ClampToEdge);
        _glContext.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)GLEnum.ClampToEdge);
    }

    /// <summary>
    /// Uses the same UI-unit screen size and centred crop as DrawBackdrop.
    /// </summary>
    public void DrawCover()
    {
        if (_cover == 0) return;
        FlushUi();
        float scale = Math.Clamp(_height / 900f, 0.75f, 2.5f);
        float vw = _width / scale, vh = _height / scale;
        float screenAspect = vw / Math.Max(1, vh);
        float imageAspect = (float)_coverW / Math.Max(1, _coverH);
        float u0 = 0, v0 = 0, u1 = 1, v1 = 1;
        if (imageAspect > screenAspect)
        { float span = screenAspect / imageAspect; u0 = (1 - span) * .5f; u1 = u0 + span; }
        else
        { float span = imageAspect / Math.Max(.01f, screenAspect); v0 = (1 - span) * .5f; v1 = v0 + span; }
        Quad(0, 0, vw, vh, u0, v0, u1, v1, Vector4.One);
        DrawUiBatch(_cover);
    }

    // Loads a decorative image for the 2D UI, with linear filtering so it
    // scales smoothly.
    public unsafe void LoadFrame(string name, byte[] rgba, int width, int height)
    {
        // Images are addressed by name and drawn whole by BlitImage or as nine slices by
        // BlitFrame. Loading a name again deletes the old texture first.
        if (width < 1 || height < 1 || rgba.Length < width * height * 4) return;
        if (_frames.TryGetValue(name, out var old) && old.tex != 0) _glContext.DeleteTexture(old.tex);
        uint tex = _glContext.GenTexture(); _glContext.BindTexture(TextureTarget.Texture2D, tex);
        fixed (byte* p = rgba)
            _glContext.TexImage2D(TextureTarget.Texture2D, 0, (int)InternalFormat.Rgba,
                (uint)width, (uint)height, 0, PixelFormat.Rgba, PixelType.UnsignedByte, p);
        _glContext.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)GLEnum.Linear);
        _glContext.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)GLEnum.Linear);
        _glContext.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)GLEnum.ClampToEdge);
        _glContext.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)GLEnum.ClampToEdge);
        _frames[name] = (tex, width, height);
    }

    public bool HasFrame(string name) => _frames.ContainsKey(name);

    /// <summary>
    /// The new clip is intersected with the current top. A parent (0,0,100,100) and a child
    /// (80,80,50,50) push (80,80,20,20), and disjoint rects push a zero-size clip. Flushing first
    /// keeps already queued quads under the old clip.
    /// </summary>
    public void PushClip(float x, float y, float w, float h)
    {
        FlushUi();
        var rect = new Rect(x, y, w, h);
        if (_clips.Count > 0)
        {
            var parent = _clips.Peek();
            float left = MathF.Max(rect.X, parent.X), top = MathF.Max(rect.Y, parent.Y);
            float right = MathF.Min(rect.X + rect.W, parent.X + parent.W), bottom = MathF.Min(rect.Y + rect.H, parent.Y + parent.H);
            rect = new Rect(left, top, MathF.Max(0, right - left), MathF.Max(0, bottom - top));
        }
        _clips.Push(rect);
    }
    /// <summary>
    /// Popping an empty stack is a no-op, but the flush still happens.
    /// </summary>
    public void PopClip() { FlushUi(); if (_clips.Count > 0) _clips.Pop(); }

    // Draws a nine-slice image: corners keep their size while the edges and
    // middle stretch.
    public void BlitFrame(string name, float x, float y, float w, float h,
        float slice, Vector4 tint)
    {
        // Frames smaller than 4 units, or unknown names, draw nothing.
        if (!_frames.TryGetValue(name, out var f) || w < 4 || h < 4) return;
        FlushUi();
        // scale and sy are the on-screen corner sizes. Each is slice scaled by the
        // frame-to-texture ratio, at least 2, and at most 46% of the frame so opposite corners
        // never overlap. For a 64-wide texture, slice 16 and w 200, scale = min(92, 50) = 50 and u
        // = 0.25.
        float scale = MathF.Min(w * .46f, System.Math.Max(2f, slice * (w / f.w)));
        float sy = MathF.Min(h * .46f, System.Math.Max(2f, slice * (h / f.h)));
        float u = System.Math.Clamp(slice / f.w, .02f, .46f), v = System.Math.Clamp(slice / f.h, .02f, .46f);
        float x2 = x + scale, x3 = x + w - scale, y2 = y + sy, y3 = y + h - sy;
        float u2 = 1 - u, v2 = 1 - v;
        // Pieces half a unit or smaller are skipped, so a frame with no room for a middle only
        // draws its edges and corners.
        void Piece(float px, float py, float pw, float ph, float iu0, float iv0, float iu1, float iv1)
        { if (pw > .5f && ph > .5f) Quad(px, py, pw, ph, iu0, iv0, iu1, iv1, tint); }
        Piece(x, y, scale, sy, 0, 0, u, v);
        Piece(x2, y, x3 - x2, sy, u, 0, u2, v);
        Piece(x3, y, scale, sy, u2, 0, 1, v);
        Piece(x, y2, scale, y3 - y2, 0, v, u, v2);
        Piece(x2, y2, x3 - x2, y3 - y2, u, v, u2, v2);
        Piece(x3, y2, scale, y3 - y2, u2, v, 1, v2);
        Piece(x, y3, scale, sy, 0, v2, u, 1);
        Piece(x2, y3, x3 - x2, sy, u, v2, u2, 1);
        Piece(x3, y3, scale, sy, u2, v2, 1, 1);
        DrawUiBatch(f.tex);
    }

    public void BlitImage(string name, float x, float y, float w, float h, Vector4 tint)
    {
        if (!_frames.TryGetValue(name, out var f) || w < 1 || h < 1) return;
        FlushUi(); Quad(x, y, w, h, 0, 0, 1, 1, tint); DrawUiBatch(f.tex);
    }

    public bool HasMapImage => _mapTex != 0;
    /// <summary>
    /// Keeps one map texture and re-uploads its pixels on every call. The handle is created only
    /// once.
    /// </summary>
    public unsafe void UpdateMapImage(byte[] rgba, int width, int height)
    {
        if (width < 1 || height < 1 || rgba.Length < width * height * 4) return;
        _mapW = width; _mapH = height;
        if (_mapTex == 0) _mapTex = _glContext.GenTexture();
        _glContext.BindTexture(TextureTarget.Texture2D, _mapTex);
        fixed (byte* p = rgba)
            _glContext.TexImage2D(TextureTarget.Texture2D, 0, (int)InternalFormat.Rgba,
                (uint)width, (uint)height, 0, PixelFormat.Rgba, PixelType.UnsignedByte, p);
        _glContext.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)GLEnum.Linear);
        _glContext.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)GLEnum.Linear);
        _glContext.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)GLEnum.ClampToEdge);
        _glContext.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)GLEnum.ClampToEdge);
    }
    /// <summary>
    /// The caller picks the UV window, so a pan or zoom view can show any part of the map in the
    /// rectangle.
    /// </summary>
    public void DrawMapImage(float x, float y, float w, float h, float u0, float v0, float u1, float v1, Vector4 tint)
    {
        if (_mapTex == 0 || w < 1 || h < 1) return;
        FlushUi(); _ui.Clear(); Quad(x, y, w, h, u0, v0, u1, v1, tint); DrawUiBatch(_mapTex);
    }
}
