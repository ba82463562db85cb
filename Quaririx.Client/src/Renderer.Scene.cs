/*
 * Sets up and drives the 3D world pass of an OpenGL renderer. Init links four shader programs,
 * caches their uniform locations, and builds the shared meshes and a one-texel paint texture, so
 * it must run before anything else. Each frame, BeginWorld fixes the camera matrices and per-frame
 * world uniforms. DrawTerrain streams in an 11×11 block of 32-unit chunks around the camera and
 * draws them with props and zone objects, and DrawWater then blends water over them. ApplyDaylight
 * stores base sky values that ApplyWeather and ApplyUnderwaterSky derive from, and PushLight sends
 * the result to both lit programs; several methods leave the world program bound on return.
 */
using Silk.NET.OpenGL;
using System.Numerics;
using Quaririx.Client.Assets;
using Quaririx.Shared;

namespace Quaririx.Client;

/// <summary>
/// The OpenGL renderer: a 3D pass for the world, then a flat 2D pass for text.
/// </summary>
public sealed partial class Renderer : IDisposable
{
    /// <summary>The backbuffer height in pixels — the text pass sizes itself from it.</summary>
    public int FrameHeight => _height;

    /// <summary>The on-screen text scale: 1.0 at 900px tall, more at higher resolutions.</summary>
    public float UiScale => Math.Clamp(_height / 900f, 0.75f, 2.5f);

    /// <summary>
    /// Uniforms are looked up by name once per program, because a location belongs to one program
    /// and the same name can have a different location elsewhere. In OpenGL a name the shader lacks
    /// (or optimised out) yields -1, and setting -1 is silently ignored.
    /// </summary>
    public unsafe void Init(GL gl)
    {
        // Every other method draws through this context, so none of them can run before Init.
        _glContext = gl;
        _worldProgram = Link(WorldVert, WorldFrag);
        _waterProgram = Link(WaterVert, WaterFrag);
        _gearProgram = Link(GearVert, GearFrag);
        _uiProgram = Link(UiVert, UiFrag);

        _wModel = gl.GetUniformLocation(_waterProgram, "uModel");
        _wViewProj = gl.GetUniformLocation(_waterProgram, "uViewProj");
        _wEye = gl.GetUniformLocation(_waterProgram, "uEye");
        _wLight = gl.GetUniformLocation(_waterProgram, "uLight");
        _wFog = gl.GetUniformLocation(_waterProgram, "uFog");
        _wFogDensity = gl.GetUniformLocation(_waterProgram, "uFogDensity");
        _wFogFar = gl.GetUniformLocation(_waterProgram, "uFogFar");
        _wSun = gl.GetUniformLocation(_waterProgram, "uSun");
        _wTime = gl.GetUniformLocation(_waterProgram, "uTime");
        _wAlpha = gl.GetUniformLocation(_waterProgram, "uAlpha");
        _wWave = gl.GetUniformLocation(_waterProgram, "uWave");

        _gModel = gl.GetUniformLocation(_gearProgram, "uModel");
        _gViewProj = gl.GetUniformLocation(_gearProgram, "uViewProj");
        _gLight = gl.GetUniformLocation(_gearProgram, "uLight");
        _gFog = gl.GetUniformLocation(_gearProgram, "uFog");
        _gFogDensity = gl.GetUniformLocation(_gearProgram, "uFogDensity");
        _gFogFar = gl.GetUniformLocation(_gearProgram, "uFogFar");
        _gEye = gl.GetUniformLocation(_gearProgram, "uEye");
        _gTex = gl.GetUniformLocation(_gearProgram, "uTex");
        _gUv = gl.GetUniformLocation(_gearProgram, "uUvRect");
        _gTint = gl.GetUniformLocation(_gearProgram, "uTint");
        _uMvp = gl.GetUniformLocation(_worldProgram, "uMvp");
        _uModel = gl.GetUniformLocation(_worldProgram, "uModel");
        _uTint = gl.GetUniformLocation(_worldProgram, "uTint");
        _uLight = gl.GetUniformLocation(_worldProgram, "uLight");
        _uFog = gl.GetUniformLocation(_worldProgram, "uFog");
        _uFogDensity = gl.GetUniformLocation(_worldProgram, "uFogDensity");
        _uFogFar = gl.GetUniformLocation(_worldProgram, "uFogFar");
        _uSun = gl.GetUniformLocation(_worldProgram, "uSun");
        _uPointCount = gl.GetUniformLocation(_worldProgram, "uPointCount");
        _gSun = gl.GetUniformLocation(_gearProgram, "uSun");
        _gPointCount = gl.GetUniformLocation(_gearProgram, "uPointCount");
        // Eight slots per light array, matching ApplyPoints, which never uploads more than eight
        // lights. Each array element is addressed by its own "uPoint[i]" name.
        for (int i = 0; i < 8; i++)
        {
            _uPoint[i] = gl.GetUniformLocation(_worldProgram, "uPoint[" + i + "]");
            _uPointRgb[i] = gl.GetUniformLocation(_worldProgram, "uPointRgb[" + i + "]");
            _gPoint[i] = gl.GetUniformLocation(_gearProgram, "uPoint[" + i + "]");
            _gPointRgb[i] = gl.GetUniformLocation(_gearProgram, "uPointRgb[" + i + "]");
        }
        _uEye = gl.GetUniformLocation(_worldProgram, "uEye");
        _uAlpha = gl.GetUniformLocation(_worldProgram, "uAlpha");
        _uTime = gl.GetUniformLocation(_worldProgram, "uTime");
        _uWave = gl.GetUniformLocation(_worldProgram, "uWave");
        _uPaint = gl.GetUniformLocation(_worldProgram, "uPaint");
        _uPaintOrigin = gl.GetUniformLocation(_worldProgram, "uPaintOrigin");
        _uViewProj = gl.GetUniformLocation(_worldProgram, "uViewProj");
        _uProj = gl.GetUniformLocation(_uiProgram, "uProj");

        // These meshes are built once and shared by every draw call. The five atlas layouts are
        // stored by name in _layouts.
        _box = Mesh.Build(gl, BoxData());
        _uvBox = Mesh.BuildTextured(gl, UvBoxData());
        foreach (string layout in new[] { "cross", "chest", "legs", "weapon", "staff" })
        {
            _layouts[layout] = Mesh.BuildTextured(gl, AtlasMesh(layout));
        }
        _cone = Mesh.Build(gl, ConeData());
        _disc = Mesh.Build(gl, DiscData());
        _orb = Mesh.Build(gl, SphereData());
        _plane = Mesh.Build(gl, PlaneData());
        BuildFont();

        gl.Enable(EnableCap.DepthTest);
        // This clear colour is the same as the fixed fog colour that BeginWorld uses in portrait
        // mode.
        gl.ClearColor(0.53f, 0.66f, 0.82f, 1f);

        // Uniform calls act on the currently used program, so the program is selected first.
        // uPaint = 0 points the paint sampler at texture unit 0, where the paint texture is bound.
        gl.UseProgram(_worldProgram);
        gl.Uniform1(_uSun, 1f);
        gl.Uniform1(_uPaint, 0);
        // A 1×1 opaque black texture with nearest filtering and clamped edges returns the same
        // texel wherever it is sampled.
        _paintFlat = gl.GenTexture();
        gl.ActiveTexture(TextureUnit.Texture0);
        gl.BindTexture(TextureTarget.Texture2D, _paintFlat);
        // This stackalloc is why Init is unsafe. TexImage2D reads the pixels during the call, so a
        // stack buffer is enough.
        byte* one = stackalloc byte[4];
        one[0] = 0; one[1] = 0; one[2] = 0; one[3] = 255;
        gl.TexImage2D(TextureTarget.Texture2D, 0, InternalFormat.Rgba, 1, 1, 0,
            PixelFormat.Rgba, PixelType.UnsignedByte, one);
        gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Nearest);
        gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Nearest);
        gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)TextureWrapMode.ClampToEdge);
        gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)TextureWrapMode.ClampToEdge);

        // The gear program starts with full sun and a white tint. Init returns with the gear
        // program still bound.
        gl.UseProgram(_gearProgram);
        gl.Uniform1(_gSun, 1f);
        gl.Uniform3(_gTint, 1f, 1f, 1f);
    }

    public void Resize(int width, int height)
    {
        // A minimised or zero-size window is clamped to 1×1, so _height never reaches zero for
        // UiScale or for aspect ratios derived from the frame size.
        _width = Math.Max(1, width);
        _height = Math.Max(1, height);
        _glContext.Viewport(0, 0, (uint)_width, (uint)_height);
    }

    /// <summary>Start the 3D pass: looking from eye toward target.</summary>
    public void BeginWorld(Vector3 eye, Vector3 target, float aspect, float fovDegrees = 50f)
    {
        // Look is target minus eye, normalised, so target must differ from eye or the result is
        // not a number.
        Eye = eye;
        Look = Vector3.Normalize(target - eye);
        View = Matrix4x4.CreateLookAt(eye, target, Vector3.UnitY);
        // FOV is clamped to 30–130 degrees (the default 50 gives about 0.873 rad), aspect is kept
        // at least 0.1, and the near plane is 0.15. System.Numerics uses row vectors, so View *
        // Proj applies the view transform first.
        Proj = Matrix4x4.CreatePerspectiveFieldOfView(
            Math.Clamp(fovDegrees, 30f, 130f) * MathF.PI / 180f, Math.Max(0.1f, aspect), 0.15f, FarPlane);
        ViewProj = View * Proj;

        // Viewport, scissor, depth and blend state are reset here so that changes made by other
        // passes don't leak into the world draw.
        _glContext.Viewport(0, 0, (uint)_width, (uint)_height);
        _glContext.Disable(EnableCap.ScissorTest);
        _glContext.Enable(EnableCap.DepthTest);
        _glContext.Disable(EnableCap.Blend);

        _glContext.UseProgram(_worldProgram);
        // Portrait mode ignores the day and weather values and uses fixed lighting: the default
        // clear colour as fog, thin fog ending at 40 units, and full sun.
        Uniform(_uLight, _portrait ? new Vector3(0.42f, 0.82f, 0.28f) : _light);
        Uniform(_uFog, _portrait ? new Vector3(0.53f, 0.66f, 0.82f) : _fogColor);
        Uniform(_uEye, eye);
        _glContext.Uniform1(_uFogDensity, _portrait ? 0.0045f : _fogDensity);
        _glContext.Uniform1(_uFogFar, _portrait ? 40f : FarPlane);
        _glContext.Uniform1(_uSun, _portrait ? 1f : _sun);
        // Per-frame defaults: fully opaque and no wave. DrawWater sets its own alpha and wave on
        // the water program.
        _glContext.Uniform1(_uAlpha, 1f);
        _glContext.Uniform1(_uTime, Time);
        _glContext.Uniform1(_uWave, 0f);
        Uniform(_uViewProj, ViewProj);
        BindCoatFlat();
    }

    /// <summary>True once the visible chunk patch is built and nothing is queued.</summary>
    public bool TerrainSettled => _terrainPending == 0 && _terrainBuilt > 0;

    /// <summary>Draw the heightfield + props around the camera, caching chunk meshes.</summary>
    public void DrawTerrain(float camX, float camZ)
    {
        _pieces.Clear();
        // Chunks are 32 units square. Floor keeps negative positions correct: camX = -1 gives
        // -0.03, which floors to chunk -1, whereas a plain cast would truncate to 0.
        int ccx = (int)MathF.Floor(camX / 32f);
        int ccz = (int)MathF.Floor(camZ / 32f);
        var wanted = new HashSet<(int, int)>();
        int built = 0;
        int pending = 0;
        // With LimitChunkBuilds, at most 6 builds or rebuilds happen per frame across the 121
        // wanted chunks; otherwise there is no limit.
        int buildsLeft = LimitChunkBuilds ? 6 : int.MaxValue;
        for (int oz = -5; oz <= 5; oz++)
        {
            for (int ox = -5; ox <= 5; ox++)
            {
                int cx = ccx + ox;
                int cz = ccz + oz;
                wanted.Add((cx, cz));
                Chunk c;
                if (!_chunks.TryGetValue((cx, cz), out c))
                {
                    // An unbuilt chunk over budget is counted pending and skipped, so it is
                    // missing from this frame's draw. A newly built chunk drops any stale dirty
                    // flag, because its mesh is already current.
                    if (buildsLeft <= 0)
                    {
                        pending++;
                        continue;
                    }
                    c = Chunk.Build(_glContext, cx, cz);
                    _chunks[(cx, cz)] = c;
                    _meshDirty.Remove((cx, cz));
                    buildsLeft--;
                    // Chunks built or rebuilt this frame also count as pending. TerrainSettled
                    // therefore turns true only on a frame that did no building at all and has at
                    // least one chunk.
                    pending++;
                }
                else if (_meshDirty.Remove((cx, cz)))
                {
                    if (buildsLeft <= 0)
                    {
                        // Remove already cleared the flag, so it is added back to retry next
                        // frame. The chunk keeps its old mesh and is still drawn below, but it
                        // skips the built count and the paint update.
                        _meshDirty.Add((cx, cz));
                        pending++;
                        continue;
                    }
                    RebuildChunkMesh(c, cx, cz);
                    buildsLeft--;
                    pending++;
                }
                built++;

                // Paint is rewritten only for chunks that reach this point, so a chunk deferred
                // over budget keeps its dirty paint until a later frame.
                if (c.PaintDirty)
                {
                    c.PaintDirty = false;
                    WriteCoat(c, cx, cz);
                }
            }
        }
        _terrainPending = pending;
        _terrainBuilt = built;
        // The keys are copied with ToList because removing from a dictionary while enumerating its
        // Keys throws. Chunks outside the 11×11 block are disposed and must be rebuilt if the
        // camera returns.
        foreach (var key in _chunks.Keys.ToList())
        {
            if (!wanted.Contains(key))
            {
                _chunks[key].Dispose(_glContext);
                _chunks.Remove(key);
            }
        }

        // 28900 is 170², so props, gathers, nodes and workstations draw only within 170 units of
        // the camera. Chunks are culled by their centre against DrawDistance plus 22.72: for
        // DrawDistance 200 the limit is 222.72² ≈ 49604.
        float nearR2 = 28900f;
        float horizon = 22.72f;
        float farR2 = (DrawDistance + horizon) * (DrawDistance + horizon);
        foreach ((int cx, int cz) in wanted)
        {
            float ccxw = (cx + 0.5f) * 32f;
            float czw = (cz + 0.5f) * 32f;
            float dx = ccxw - camX;
            float dz = czw - camZ;
            if (dx * dx + dz * dz > farR2) continue;  // beyond what can be seen
            // This skips chunks that the budget deferred this frame.
            if (!_chunks.TryGetValue((cx, cz), out var c)) continue;
            // The paint origin is the chunk's world-space corner, for example chunk (2, -1) gives
            // (64, -32).
            if (c.Paint != 0) BindCoat(c.Paint, cx * 32f, cz * 32f);
            else BindCoatFlat();
            // Chunk meshes are already in world space, so their model matrix is identity and MVP
            // is just ViewProj.
            Uniform(_uModel, Matrix4x4.Identity);
            Uniform(_uMvp, ViewProj);
            Uniform(_uTint, Vector3.One);
            c.Mesh.Draw(_glContext);
            foreach (Prop pr in c.Props)
            {
                // Props are culled by their own distance from the camera, not by their chunk's.
                // Height is sampled from WorldGen so each prop sits on the ground, and scale comes
                // before translation so it does not move the prop.
                float pdx = pr.X - camX;
                float pdz = pr.Z - camZ;
                if (pdx * pdx + pdz * pdz > nearR2) continue;
                float py = WorldGen.Height(pr.X, pr.Z);
                Matrix4x4 pw = Matrix4x4.CreateScale(pr.Scale)
                             * Matrix4x4.CreateTranslation(pr.X, py, pr.Z);
                DrawModelOr(pr.Model, pw, Vector3.One, () => DrawScatteredTree(in pr, py), 1f);
            }
        }

        foreach (BuildingDef bd in WorldGen.Zone.Buildings)
        {
            float bdx = bd.X - camX;
            float bdz = bd.Z - camZ;
            // The radius grows by half the building's larger side so big buildings appear before
            // their centre comes in range: with W 20, D 10 and DrawDistance 150, r = 160.
            float r = DrawDistance + MathF.Max(bd.W, bd.D) * 0.5f;
            if (bdx * bdx + bdz * bdz > r * r) continue;
            DrawBuilding(bd);
        }
        foreach (PropDef pd in WorldGen.Zone.Props)
        {
            float pdx = pd.X - camX;
            float pdz = pd.Z - camZ;
            if (pdx * pdx + pdz * pdz > nearR2) continue;
            DrawProp(pd);
        }
        foreach (GatherDef gd in WorldGen.Zone.Gathers)
        {
            // Hidden gathers are skipped unless ShowGatherHidden is set. Even then a hidden one
            // gets no spark, because spark also requires the node not to be hidden.
            if (!ShowGatherHidden && GatherHidden.Contains(gd.Id)) continue;
            float dx = gd.X - camX;
            float dz = gd.Z - camZ;
            if (dx * dx + dz * dz > nearR2) continue;
            bool spark = GatherSpark.Contains(gd.ItemId) && !GatherHidden.Contains(gd.Id);
            DrawGather(gd, spark);
        }
        foreach (ProfessionNodeDef node in WorldGen.Zone.ProfessionNodes)
        {
            // Hidden profession nodes are always skipped; there is no override like the one for
            // gathers.
            if (ProfessionHidden.Contains(node.Id)) continue;
            float dx = node.X - camX;
            float dz = node.Z - camZ;
            if (dx * dx + dz * dz > nearR2) continue;
            DrawProfessionNode(node);
        }
        foreach (WorkstationDef ws in WorldGen.Zone.Workstations)
        {
            float dx = ws.X - camX;
            float dz = ws.Z - camZ;
            if (dx * dx + dz * dz > nearR2) continue;
            DrawWorkstation(ws);
        }
        DrawTurf(camX, camZ);
    }

    /// <summary>
    /// Draw one profession node with its model, falling back to plain shapes
    /// when the model is missing.
    /// </summary>
    public void DrawProfessionNode(ProfessionNodeDef node)
    {
        // node.Y is an offset above the terrain. Rotation comes before translation, so yaw turns
        // the node around its own origin.
        float y = WorldGen.Height(node.X, node.Z) + node.Y;
        Matrix4x4 world = Matrix4x4.CreateRotationY(node.Yaw)
                         * Matrix4x4.CreateTranslation(node.X, y, node.Z);
        string key = ProfessionNodeArt.Model(node.Profession, node.ItemId, node.X, node.Z);
        DrawModelOr(key, world, Vector3.One, () => DrawProfessionNodeShape(node.Kind, world), 1f);
    }

    /// <summary>
    /// The fallback shapes for a node: a leafy cone on a stalk for an herb,
    /// two stones for anything else.
    /// </summary>
    private void DrawProfessionNodeShape(string kind, Matrix4x4 world)
    {
        // Any kind other than "herb" gets the two stones. Each part is local scale, then local
        // offset, then world, so the parts stay together when the node is rotated.
        if (kind == "herb")
        {
            Vector3 leaf = new(0.28f, 0.55f, 0.22f);
            Draw(_cone, Matrix4x4.CreateScale(0.30f, 0.26f, 0.30f)
                      * Matrix4x4.CreateTranslation(0f, 0.16f, 0f) * world, leaf);
            Draw(_box, Matrix4x4.CreateScale(0.05f, 0.30f, 0.05f)
                     * Matrix4x4.CreateTranslation(0f, 0.20f, 0f) * world, new Vector3(0.40f, 0.30f, 0.16f));
        }
        else
        {
            Draw(_box, Matrix4x4.CreateScale(0.40f, 0.30f, 0.40f)
                     * Matrix4x4.CreateTranslation(0f, 0.15f, 0f) * world, new Vector3(0.50f, 0.46f, 0.42f));
            Draw(_box, Matrix4x4.CreateScale(0.24f, 0.22f, 0.24f)
                     * Matrix4x4.CreateTranslation(0.22f, 0.11f, 0.10f) * world, new Vector3(0.60f, 0.50f, 0.36f));
        }
    }

    public void DrawWorkstation(WorkstationDef ws)
    {
        float y = WorldGen.Height(ws.X, ws.Z) + ws.Y;
        Matrix4x4 world = Matrix4x4.CreateRotationY(ws.Yaw)
                         * Matrix4x4.CreateTranslation(ws.X, y, ws.Z);
        // A kind not listed here draws nothing, since there is no default case.
        switch (ws.Kind)
        {
            case "forge":
                // A stone hearth with its fire glow.
                Draw(_box, Matrix4x4.CreateScale(0.9f, 0.7f, 0.7f) * Matrix4x4.CreateTranslation(0, 0.35f, 0) * world, new Vector3(0.32f, 0.30f, 0.28f));
                Draw(_box, Matrix4x4.CreateScale(0.3f, 0.3f, 0.3f) * Matrix4x4.CreateTranslation(0, 0.85f, 0) * world, new Vector3(0.9f, 0.4f, 0.15f));
                break;
            case "alchemy_table":
                // A low bench with a glowing flask.
                Draw(_box, Matrix4x4.CreateScale(1f, 0.1f, 0.7f) * Matrix4x4.CreateTranslation(0, 0.5f, 0) * world, new Vector3(0.5f, 0.36f, 0.22f));
                Draw(_box, Matrix4x4.CreateScale(0.12f, 0.2f, 0.12f) * Matrix4x4.CreateTranslation(0.2f, 0.65f, 0) * world, new Vector3(0.4f, 0.7f, 0.9f));
                break;
            case "loom":
                // An upright frame.
                Draw(_box, Matrix4x4.CreateScale(0.9f, 0.9f, 0.2f) * Matrix4x4.CreateTranslation(0, 0.45f, 0) * world, new Vector3(0.5f, 0.36f, 0.22f));
                break;
            case "tanning_rack":
                // Two uprights and a crossbar to stretch hides over.
                Draw(_box, Matrix4x4.CreateScale(0.9f, 0.1f, 0.1f) * Matrix4x4.CreateTranslation(0, 0.9f, 0) * world, new Vector3(0.45f, 0.3f, 0.18f));
                Draw(_box, Matrix4x4.CreateScale(0.1f, 0.9f, 0.1f) * Matrix4x4.CreateTranslation(-0.4f, 0.45f, 0) * world, new Vector3(0.45f, 0.3f, 0.18f));
                Draw(_box, Matrix4x4.CreateScale(0.1f, 0.9f, 0.1f) * Matrix4x4.CreateTranslation(0.4f, 0.45f, 0) * world, new Vector3(0.45f, 0.3f, 0.18f));
                break;
            case "campfire":
                DrawCampfire(world);
                break;
        }
    }

    /// <summary>A small campfire: a ring of stones, crossed logs with sticks
    /// leaning in, a charred core and a flickering two-cone flame with sparks
    /// drifting up.</summary>
    private void DrawCampfire(Matrix4x4 world)
    {
        Vector3 stone = new(0.42f, 0.40f, 0.37f);
        Vector3 stone2 = new(0.28f, 0.27f, 0.25f);
        Vector3 wood = new(0.34f, 0.22f, 0.11f);
        Vector3 ash = new(0.16f, 0.14f, 0.13f);

        // The stone ring, alternating sizes so it reads as scattered stones.
        const int stones = 9;
        // Nine stones sit 40 degrees apart at radius 0.62. Width cycles 0.22/0.26/0.30 with i % 3
        // and height alternates 0.20/0.25; for example i = 4 gives angle 160°, width 0.26, height
        // 0.20 and the lighter colour. Rotating by -ang turns each stone to face the centre.
        for (int i = 0; i < stones; i++)
        {
            float ang = i / (float)stones * MathF.PI * 2f;
            float sx = MathF.Cos(ang) * 0.62f;
            float sz = MathF.Sin(ang) * 0.62f;
            float wdt = 0.22f + (i % 3) * 0.04f;
            float hgt = 0.20f + (i % 2) * 0.05f;
            Draw(_box, Matrix4x4.CreateScale(wdt, hgt, wdt * 0.85f)
                     * Matrix4x4.CreateRotationY(-ang)
                     * Matrix4x4.CreateTranslation(sx, 0.10f, sz) * world, i % 2 == 0 ? stone : stone2);
        }

        // Two crossed logs on the ground.
        Draw(_box, Matrix4x4.CreateScale(0.85f, 0.09f, 0.09f)
                 * Matrix4x4.CreateRotationY(0.5f)
                 * Matrix4x4.CreateTranslation(0f, 0.10f, 0f) * world, wood);
        Draw(_box, Matrix4x4.CreateScale(0.85f, 0.09f, 0.09f)
                 * Matrix4x4.CreateRotationY(-0.5f)
                 * Matrix4x4.CreateTranslation(0f, 0.13f, 0f) * world, wood);
        // Four sticks leaning in over the fire.
        Draw(_box, Matrix4x4.CreateScale(0.09f, 0.62f, 0.09f)
                 * Matrix4x4.CreateRotationX(0.42f)
                 * Matrix4x4.CreateTranslation(0.16f, 0.28f, 0f) * world, wood);
        Draw(_box, Matrix4x4.CreateScale(0.09f, 0.62f, 0.09f)
                 * Matrix4x4.CreateRotationX(-0.42f)
                 * Matrix4x4.CreateTranslation(-0.16f, 0.28f, 0f) * world, wood);
        Draw(_box, Matrix4x4.CreateScale(0.09f, 0.60f, 0.09f)
                 * Matrix4x4.CreateRotationZ(0.42f)
                 * Matrix4x4.CreateTranslation(0f, 0.28f, 0.16f) * world, wood * 1.1f);
        Draw(_box, Matrix4x4.CreateScale(0.09f, 0.60f, 0.09f)
                 * Matrix4x4.CreateRotationZ(-0.42f)
                 * Matrix4x4.CreateTranslation(0f, 0.28f, -0.16f) * world, wood * 1.1f);

        // The charred core.
        Draw(_box, Matrix4x4.CreateScale(0.5f, 0.05f, 0.5f)
                 * Matrix4x4.CreateTranslation(0f, 0.07f, 0f) * world, ash);

        // The flame: two flickering cones, orange outside and yellow within.
        float flick = 0.82f + 0.18f * MathF.Sin(Time * 9f) + 0.06f * MathF.Sin(Time * 23f);
        // flick ranges from 0.58 to 1.06 and scales only the flame heights. In ghosting mode a
        // single static cone is drawn with no glow and no sparks, and the method returns early.
        if (_ghosting)
        {
            Draw(_cone, Matrix4x4.CreateScale(0.30f, 0.50f, 0.30f)
                      * Matrix4x4.CreateTranslation(0f, 0.40f, 0f) * world, new Vector3(0.95f, 0.45f, 0.10f));
            return;
        }
        Glow(() =>
        {
            Draw(_cone, Matrix4x4.CreateScale(0.36f, 0.56f * flick, 0.36f)
                      * Matrix4x4.CreateTranslation(0f, 0.38f, 0f) * world, new Vector3(0.98f, 0.42f, 0.06f));
            Draw(_cone, Matrix4x4.CreateScale(0.20f, 0.42f * flick, 0.20f)
                      * Matrix4x4.CreateTranslation(0f, 0.42f, 0f) * world, new Vector3(1.00f, 0.78f, 0.24f));
        }, 0.7f, true);

        // Little sparks drifting up and fading, each on its own phase.
        for (int i = 0; i < 3; i++)
        {
            // Each spark repeats every 2 seconds, a third of a cycle apart, rising from 0.55 to
            // 1.65 while shrinking to nothing. For Time = 1 and i = 1: phase is 0.83, rise is
            // about 1.46, shrink is 0.17, so the scale is about 0.029 and the glow strength 0.085.
            float phase = (Time * 0.5f + i * 0.33f) % 1f;
            float ang = i * 2.1f + Time * 1.2f;
            float rise = 0.55f + phase * 1.1f;
            float shrink = 1f - phase;
            Glow(() =>
            {
                Draw(_orb, Matrix4x4.CreateScale(0.05f * shrink + 0.02f)
                         * Matrix4x4.CreateTranslation(MathF.Cos(ang) * 0.14f, rise, MathF.Sin(ang) * 0.14f) * world,
                    new Vector3(1.00f, 0.72f, 0.28f));
            }, 0.5f * shrink, true);
        }
    }

    /// <summary>Draw the zone's water alpha-blended over the terrain, rebuilding
    /// its mesh whenever the water changes.</summary>
    public void DrawWater()
    {
        // With no waters, nothing is drawn and GL state is untouched. The mesh is cached under the
        // WaterKey string and rebuilt only when that key changes, with the old mesh disposed
        // first.
        if (WorldGen.Zone.Waters.Count == 0) return;
        string key = WaterKey();
        if (_water == null || key != _waterKey)
        {
            _water?.Dispose(_glContext);
            _water = BuildWaterMesh();
            _waterKey = key;
        }
        // Water takes the current light and fog directly, with no portrait override as in
        // BeginWorld.
        _glContext.UseProgram(_waterProgram);
        Uniform(_wModel, Matrix4x4.Identity);
        Uniform(_wViewProj, ViewProj);
        Uniform(_wEye, Eye);
        Uniform(_wLight, _light);
        Uniform(_wFog, _fogColor);
        _glContext.Uniform1(_wFogDensity, _fogDensity);
        _glContext.Uniform1(_wFogFar, FarPlane);
        _glContext.Uniform1(_wSun, _sun);
        _glContext.Uniform1(_wTime, Time);
        _glContext.Uniform1(_wAlpha, 0.68f);
        _glContext.Uniform1(_wWave, 0.045f);
        // Water is blended at 0.68 alpha with depth writes off, so it is still hidden by nearer
        // terrain but does not block later draws behind its surface. State is then restored and
        // the world program rebound, so drawing can continue as after BeginWorld.
        _glContext.Enable(EnableCap.Blend);
        _glContext.BlendFunc(BlendingFactor.SrcAlpha, BlendingFactor.OneMinusSrcAlpha);
        _glContext.DepthMask(false);
        _water.Draw(_glContext);
        _glContext.DepthMask(true);
        _glContext.Disable(EnableCap.Blend);
        _glContext.BindTexture(TextureTarget.Texture2D, 0);
        BindCoatFlat();
        _glContext.UseProgram(_worldProgram);
    }

    /// <summary>Tint the sky, the light and the fog blue for a view taken from
    /// under the water.</summary>
    public void ApplyUnderwaterSky(float surfaceY)
    {
        // Underwater values are derived from the stored day values, not from the weather: sun is
        // 35% of the day's, and light is 60% of the way toward the deep blue. The next
        // ApplyWeather or ApplyDaylight overwrites them.
        Vector3 deep = new(0.06f, 0.32f, 0.42f);
        _fogColor = deep;
        _fogDensity = 0.065f;
        _sun = _daySun * 0.35f;
        _light = Vector3.Lerp(_dayLight, deep, 0.6f);
        _glContext.ClearColor(0.04f, 0.22f, 0.32f, 1f);
        PushLight();
    }

    /// <summary>Set the day's sky, sun, light and fog; the weather later dims
    /// from these values.</summary>
    public void ApplyDaylight(Quaririx.Shared.WorldGen.Sky sky)
    {
        // The _day* copies are the base that ApplyWeather starts from on every call, so repeated
        // weather changes never compound. This method only stores values and sets the clear
        // colour; it pushes nothing to the shaders itself.
        _daySun = sky.Sun;
        _dayLight = sky.Light;
        _dayFog = sky.Fog;
        _dayDensity = sky.FogDensity;
        _sky = sky.Color;
        _sun = sky.Sun; _light = sky.Light; _fogColor = sky.Fog; _fogDensity = sky.FogDensity;
        _glContext.ClearColor(_sky.X, _sky.Y, _sky.Z, 1f);
    }

    /// <summary>Dim the sky, light and fog for the current weather.</summary>
    public void ApplyWeather(string weather)
    {
        // Null becomes "", and any name not listed keeps the day values. "fog" sets density
        // outright while the other kinds only raise it, and "snow" leaves sun and light unchanged.
        // Storm example: a day sun of 1 becomes 0.32, so the sky clear colour is scaled by 0.35 +
        // 0.65 × 0.32 ≈ 0.558.
        _weather = weather ?? "";
        Vector3 fog = _dayFog;
        float density = _dayDensity;
        float sun = _daySun;
        Vector3 light = _dayLight;
        switch (_weather)
        {
            case "storm":
                fog = Vector3.Lerp(fog, new Vector3(0.18f, 0.20f, 0.26f), 0.72f);
                density = MathF.Max(density, 0.012f); sun *= 0.32f;
                light = Vector3.Lerp(light, new Vector3(0.20f, 0.24f, 0.32f), 0.75f);
                break;
            case "rain":
                fog = Vector3.Lerp(fog, new Vector3(0.34f, 0.38f, 0.44f), 0.6f);
                density = MathF.Max(density, 0.008f); sun *= 0.6f;
                break;
            case "fog":
                fog = Vector3.Lerp(fog, new Vector3(0.68f, 0.70f, 0.72f), 0.8f);
                density = 0.018f; sun *= 0.7f;
                break;
            case "snow":
                fog = Vector3.Lerp(fog, new Vector3(0.78f, 0.82f, 0.88f), 0.55f);
                density = MathF.Max(density, 0.007f);
                break;
        }
        _fogColor = fog;
        _fogDensity = density;
        _sun = sun; _light = light;
        _glContext.ClearColor(
            Math.Clamp(_sky.X * (0.35f + 0.65f * sun), 0f, 1f),
            Math.Clamp(_sky.Y * (0.35f + 0.65f * sun), 0f, 1f),
            Math.Clamp(_sky.Z * (0.35f + 0.65f * sun), 0f, 1f), 1f);
        PushLight();
    }

    /// <summary>Push the current light and fog to the world and gear shaders.</summary>
    private void PushLight()
    {
        // Each lit program needs its own uniforms, so both are set in turn, and the world program
        // is left bound on return.
        _glContext.UseProgram(_worldProgram);
        Uniform(_uLight, _light);
        Uniform(_uFog, _fogColor);
        _glContext.Uniform1(_uFogDensity, _fogDensity);
        _glContext.Uniform1(_uFogFar, FarPlane);
        _glContext.Uniform1(_uSun, _sun);
        _glContext.UseProgram(_gearProgram);
        Uniform(_gLight, _light);
        Uniform(_gFog, _fogColor);
        _glContext.Uniform1(_gFogDensity, _fogDensity);
        _glContext.Uniform1(_gFogFar, FarPlane);
        _glContext.Uniform1(_gSun, _sun);
        _glContext.UseProgram(_worldProgram);
    }

    /// <summary>Collect the nearest lit lanterns this frame.</summary>
    public void ApplyPoints()
    {
        // _nearLights is kept sorted by distance. The first eight lights in range fill slots in
        // order; after that, a light replaces slot 7 only if it is nearer than the current
        // farthest, then bubbles up by swaps. Lights farther than their range plus 48 are skipped.
        // In portrait mode n stays 0, so no lights are uploaded.
        int n = 0;
        if (!_portrait) foreach (PropDef pd in WorldGen.Zone.Props) if (Lights.TryGet(pd.Kind, out LightKind kind))
        {
            Vector3 c = Lights.FlameAt(pd, kind);
            float rng = Lights.RangeOf(pd, kind);
            float dx = c.X - Eye.X;
            float dy = c.Y - Eye.Y;
            float dz = c.Z - Eye.Z;
            float d = MathF.Sqrt(dx * dx + dy * dy + dz * dz);
            if (d > rng + 48f) continue;
            float bright = Lights.BrightOf(pd, kind, Time);
            Vector3 rgb = new Vector3(kind.R, kind.G, kind.B) * bright;
            int slot = n < 8 ? n : 7;
            if (n < 8 || d < _nearLights[7].Item1)
            {
                _nearLights[slot] = (d, c, rng, rgb);
                if (n < 8) n++;
                for (int i = slot; i > 0 && _nearLights[i].Item1 < _nearLights[i - 1].Item1; i--)
                {
                    (_nearLights[i - 1], _nearLights[i]) = (_nearLights[i], _nearLights[i - 1]);
                }
            }
        }
        // Both lit programs receive the same n lights, and the world program is rebound last.
        UploadPoints(_worldProgram, _uPointCount, _uPoint, _uPointRgb, n);
        UploadPoints(_gearProgram, _gPointCount, _gPoint, _gPointRgb, n);
        _lightCount = n;
        _glContext.UseProgram(_worldProgram);
    }
}
