/*
 * Holds the renderer's GL handles, cached uniform locations, texture and mesh slots and toggles,
 * plus the GLSL 330 source for its shaders: vertex-coloured world, animated water, texture-atlas
 * gear, plain and skinned models, and a 2D UI pass. The lit shaders share one lighting model:
 * ambient and diffuse terms blended by uSun, up to eight point lights with squared falloff, and
 * fog taken as the larger of an exponential term and a linear ramp. Uniform locations are kept as
 * ints so the names declared in these shaders can be set without being looked up again.
 */
using System.Numerics;
using Silk.NET.OpenGL;
using StbImageSharp;
using Quaririx.Client.Assets;
using Quaririx.Shared;

namespace Quaririx.Client;

/// <summary>Vertex-coloured world pass, alpha-blit UI pass, and a bitmap text run.</summary>
public sealed partial class Renderer : IDisposable
{
    public float Time;
    /// <summary>
    /// DrawDistance is 10 units shorter than FarPlane.
    /// </summary>
    public const float FarPlane = 180f;
    public const float DrawDistance = 170f;
    GL _glContext = null!;
    uint _worldProgram, _waterProgram, _uiProgram, _gearProgram;
    /// <summary>
    /// Uniform locations for the world and UI shaders. The names after the underscore match
    /// uniforms declared in WorldVert, WorldFrag and UiVert.
    /// </summary>
    int _uMvp, _uModel, _uViewProj, _uTint, _uLight, _uFog, _uFogDensity, _uFogFar, _uSun, _uPointCount,
        _uEye, _uProj, _uAlpha, _uTime, _uWave, _uPaint, _uPaintOrigin;
    /// <summary>
    /// The _w names match the water shaders' uniforms, including uTime and uWave for vertex waves
    /// and uAlpha for blending.
    /// </summary>
    int _wModel, _wViewProj, _wEye, _wLight, _wFog, _wFogDensity, _wFogFar, _wSun, _wTime, _wAlpha, _wWave;
    /// <summary>
    /// The _g names match the gear shaders' uniforms. _gUv lines up with uUvRect, the atlas
    /// sub-rectangle the gear vertex shader samples from.
    /// </summary>
    int _gSun, _gPointCount, _gModel, _gViewProj, _gLight, _gFog, _gFogDensity, _gFogFar, _gEye, _gTex, _gUv, _gTint;
    uint _font;
    uint _previewFbo, _previewColor, _previewDepth;
    int _previewW, _previewH;
    bool _previewFailed, _previewDirect;
    Rect _previewUi;
    uint _backdrop; int _backdropW, _backdropH;
    uint _cover; int _coverW, _coverH;
    uint _mapTex; int _mapW, _mapH;
    uint _activeSkin;
    bool _skinBind, _ghosting, _skinBuild;
    float _skinX, _skinZ;
    int _serial;
    Dictionary<string, string> _skinMap = null!;
    bool _previewBuild;
    float _previewX, _previewZ;
    Mesh _water = null!;
    bool _portrait;
    public bool ShowGatherHidden;
    Mesh _box = null!, _cone = null!, _disc = null!, _orb = null!, _plane = null!, _uvBox = null!;

    uint _helmTex, _chestTex, _legsTex, _bootsTex, _mainTex, _offTex;
    public uint WearHelm, WearChest, WearLegs, WearBoots, WearMain, WearOff;
    int _terrainPending, _terrainBuilt;
    /// <summary>
    /// A fixed count of 6, read alongside LimitChunkBuilds and the _terrainPending and
    /// _terrainBuilt counters.
    /// </summary>
    const int TerrainBuildBudget = 6;
    public bool LimitChunkBuilds;
    const int PaintRes = 256;

    uint _paintFlat; float _whiteU, _whiteV;

    public Vector3 Eye, Look;
    Vector3? _objSolid;

    // ---- mesh-element pieces ----
    Dictionary<string, float[]>? _pieceTints;
    /// <summary>
    /// Maps each 0..1 mesh UV into the rectangle uUvRect.xy to uUvRect.zw. For example, with a rect
    /// of (0.5, 0, 1, 0.5), a UV of (0.5, 0.5) becomes (0.75, 0.25). The normal uses the
    /// inverse-transpose of uModel, so non-uniform scaling does not skew the lighting.
    /// </summary>
    const string GearVert = @"#version 330 core
layout(location = 0) in vec3 aPos;
layout(location = 1) in vec3 aNormal;
layout(location = 2) in vec2 aUv;
uniform mat4 uModel;
uniform mat4 uViewProj;
uniform vec3 uEye;
uniform vec4 uUvRect;
out vec3 vNormal;
out vec2 vUv;
out vec3 vWorld;
out float vDist;
void main() {
    vec4 world = uModel * vec4(aPos, 1.0);
    gl_Position = uViewProj * world;
    vNormal = mat3(transpose(inverse(uModel))) * aNormal;
    vUv = vec2(mix(uUvRect.x, uUvRect.z, aUv.x), mix(uUvRect.y, uUvRect.w, aUv.y));
    vWorld = world.xyz;
    vDist = length(world.xyz - uEye);
}";

    /// <summary>
    /// Where the texture is transparent, the surface falls back to a fixed grey before the tint is
    /// applied. Ambient runs from 0.10 to 0.42 and diffuse from 0.20 to 0.58 as uSun goes from 0 to
    /// 1. Each lamp's falloff is squared: with range 10 at distance 5, 1 - 0.5 = 0.5, which squares
    /// to 0.25. Lamps count fully at uSun 0 and at 32% at uSun 1. Output alpha is always 1.
    /// </summary>
    const string GearFrag = @"#version 330 core
in vec3 vNormal;
in vec2 vUv;
in vec3 vWorld;
in float vDist;
out vec4 FragColor;
uniform sampler2D uTex;
uniform vec3 uTint;
uniform vec3 uLight;
uniform vec3 uFog;
uniform float uFogDensity;
uniform float uFogFar;
uniform float uSun;
uniform int uPointCount;
uniform vec4 uPoint[8];
uniform vec4 uPointRgb[8];
void main() {
    vec4 tex = texture(uTex, vUv);
    vec3 base = vec3(0.32, 0.30, 0.28);
    vec3 rgb = mix(base, tex.rgb, tex.a) * uTint;
    vec3 n = normalize(vNormal);
    float ndl = max(dot(n, normalize(uLight)), 0.0);
    vec3 lit = rgb * (mix(0.10, 0.42, uSun) + mix(0.20, 0.58, uSun) * ndl);
    vec3 lamps = vec3(0.0);
    for (int i = 0; i < 8; i++) {
        if (i >= uPointCount) break;
        vec3 d = uPoint[i].xyz - vWorld;
        float dist = length(d);
        float range = max(uPoint[i].w, 0.001);
        float atten = clamp(1.0 - dist / range, 0.0, 1.0);
        atten *= atten;
        float face = dist > 0.05 ? max(dot(n, d / dist), 0.0) : 1.0;
        lamps += uPointRgb[i].rgb * atten * (0.62 + 0.38 * face);
    }
    lit += rgb * lamps * mix(1.0, 0.32, uSun);
    float fog = clamp(1.0 - exp(-uFogDensity * vDist), 0.0, 1.0);
    fog = max(fog, clamp((vDist - uFogFar * 0.4) / (uFogFar * 0.6), 0.0, 1.0));
    FragColor = vec4(mix(lit, uFog, fog), 1.0);
}";

    /// <summary>
    /// Raises each vertex by the sum of a sine along x and a cosine along z, scaled by uWave, so
    /// the height swings by up to twice uWave. The normal is not bent to follow this displacement;
    /// the fragment shader adds its own ripple normals instead.
    /// </summary>
    const string WaterVert = @"#version 330 core
layout(location = 0) in vec3 aPos;
layout(location = 1) in vec3 aNormal;
layout(location = 2) in vec3 aColor;

uniform mat4 uModel;
uniform mat4 uViewProj;
uniform vec3 uEye;
uniform float uTime;
uniform float uWave;

out vec3 vNormal;
out vec3 vWorld;
out float vDist;
out vec3 vColor;

void main() {
    vec4 world = uModel * vec4(aPos, 1.0);
    float wave = (sin(world.x * 0.85 + uTime * 1.8) + cos(world.z * 1.1 + uTime * 1.3)) * uWave;
    world.y += wave;
    gl_Position = uViewProj * world;
    vNormal = mat3(transpose(inverse(uModel))) * aNormal;
    vWorld = world.xyz;
    vDist = length(world.xyz - uEye);
    vColor = aColor;
}";

    /// <summary>
    /// The Fresnel term is clamped to 0.2..0.85. It blends the shallow colour, tinted by the vertex
    /// colour, toward a fixed deep blue, and it also drives opacity. With uAlpha 1 and fresnel 0.5,
    /// alpha = mix(0.58, 0.88, 0.5) = 0.73. The specular exponent of 64 gives a tight highlight
    /// that grows brighter with uSun.
    /// </summary>
    const string WaterFrag = @"#version 330 core
in vec3 vNormal;
in vec3 vWorld;
in float vDist;
in vec3 vColor;

out vec4 FragColor;

uniform vec3 uEye;
uniform vec3 uLight;
uniform vec3 uFog;
uniform float uFogDensity;
uniform float uFogFar;
uniform float uSun;
uniform float uTime;
uniform float uAlpha;

void main() {
    // World-Space UVs: guarantee adjacent water bodies align 100% seamlessly!
    vec2 uv1 = vWorld.xz * 0.08 + vec2(uTime * 0.025, uTime * 0.015);
    vec2 uv2 = vWorld.xz * 0.12 - vec2(uTime * 0.018, uTime * 0.030);

    vec3 waveN1 = vec3(sin(uv1.x * 12.0 + uTime * 1.2) * 0.15, 1.0, cos(uv1.y * 12.0 + uTime * 0.9) * 0.15);
    vec3 waveN2 = vec3(cos(uv2.x * 16.0 - uTime * 1.4) * 0.12, 1.0, sin(uv2.y * 16.0 + uTime * 1.1) * 0.12);
    vec3 n = normalize(vNormal + waveN1 + waveN2);

    vec3 lightDir = normalize(uLight);
    float ndl = max(dot(n, lightDir), 0.0);
    vec3 viewDir = normalize(uEye - vWorld);
    vec3 halfDir = normalize(lightDir + viewDir);
    float spec = pow(max(dot(n, halfDir), 0.0), 64.0) * mix(0.3, 1.2, uSun);

    float fresnel = clamp(1.0 - max(dot(viewDir, n), 0.0), 0.2, 0.85);
    vec3 shallowColor = vec3(0.35, 0.72, 0.88) * vColor;
    vec3 deepColor = vec3(0.08, 0.28, 0.45);

    vec3 waterBase = mix(shallowColor, deepColor, fresnel * 0.6);
    vec3 lit = waterBase * (mix(0.25, 0.65, uSun) + mix(0.2, 0.6, uSun) * ndl) + vec3(1.0, 0.98, 0.9) * spec;

    float fog = clamp(1.0 - exp(-uFogDensity * vDist), 0.0, 1.0);
    fog = max(fog, clamp((vDist - uFogFar * 0.4) / (uFogFar * 0.6), 0.0, 1.0));

    float alpha = mix(0.58, 0.88, uAlpha * fresnel);
    FragColor = vec4(mix(lit, uFog, fog), alpha);
}";

    /// <summary>
    /// Uses the same sway as the water, with a sine on z and slightly different speeds. uWave 0
    /// leaves the geometry still. The vertex colour is multiplied by uTint here, before any
    /// lighting.
    /// </summary>
    const string WorldVert = @"#version 330 core
layout(location = 0) in vec3 aPos;
layout(location = 1) in vec3 aNormal;
layout(location = 2) in vec3 aColor;
uniform mat4 uMvp;
uniform mat4 uModel;
uniform mat4 uViewProj;
uniform vec3 uTint;
uniform vec3 uEye;
uniform float uTime;
uniform float uWave;
out vec3 vColor;
out vec3 vNormal;
out vec3 vWorld;
out float vDist;
void main() {
    vec4 world = uModel * vec4(aPos, 1.0);
    world.y += (sin(world.x * 0.85 + uTime * 1.7) + sin(world.z * 1.2 + uTime * 1.15)) * uWave;
    gl_Position = uViewProj * world;
    vNormal = mat3(transpose(inverse(uModel))) * aNormal;
    vColor = aColor * uTint;
    vWorld = world.xyz;
    vDist = length(world.xyz - uEye);
}";

    /// <summary>
    /// The paint texture covers a 32-unit square starting at uPaintOrigin, so a point 16 units past
    /// the origin on both axes samples UV (0.5, 0.5). Albedo is vColor * coat.a + coat.rgb. A coat
    /// of alpha 1 and black keeps the vertex colour, and alpha 0 replaces it entirely with
    /// coat.rgb. The fog ramp starts at 40% of uFogFar: with uFogFar 180 it begins at 72, and at
    /// distance 126 it gives (126 - 72) / 108 = 0.5.
    /// </summary>
    const string WorldFrag = @"#version 330 core
in vec3 vColor;
in vec3 vNormal;
in vec3 vWorld;
in float vDist;
out vec4 FragColor;
uniform vec3 uLight;
uniform vec3 uFog;
uniform float uFogDensity;
uniform float uFogFar;
uniform float uAlpha;
uniform float uSun;
uniform int uPointCount;
uniform vec4 uPoint[8];
uniform vec4 uPointRgb[8];
uniform sampler2D uPaint;
uniform vec2 uPaintOrigin;
void main() {
    vec3 n = normalize(vNormal);
    float ndl = max(dot(n, normalize(uLight)), 0.0);
    vec2 paintUv = (vWorld.xz - uPaintOrigin) / 32.0;
    vec4 coat = texture(uPaint, paintUv);
    vec3 albedo = vColor * coat.a + coat.rgb;
    vec3 lit = albedo * (mix(0.08, 0.38, uSun) + mix(0.18, 0.62, uSun) * ndl);
    vec3 lamps = vec3(0.0);
    for (int i = 0; i < 8; i++) {
        if (i >= uPointCount) break;
        vec3 d = uPoint[i].xyz - vWorld;
        float dist = length(d);
        float range = max(uPoint[i].w, 0.001);
        float atten = clamp(1.0 - dist / range, 0.0, 1.0);
        atten *= atten;
        float face = dist > 0.05 ? max(dot(n, d / dist), 0.0) : 1.0;
        lamps += uPointRgb[i].rgb * atten * (0.62 + 0.38 * face);
    }
    lit += albedo * lamps * mix(1.0, 0.32, uSun);
    float fog = clamp(1.0 - exp(-uFogDensity * vDist), 0.0, 1.0);
    fog = max(fog, clamp((vDist - uFogFar * 0.4) / (uFogFar * 0.6), 0.0, 1.0));
    FragColor = vec4(mix(lit, uFog, fog), uAlpha);
}";

    /// <summary>
    /// Positions are 2D and are projected by uProj alone. There is no depth term, so draw order
    /// decides overlap.
    /// </summary>
    const string UiVert = @"#version 330 core
layout(location = 0) in vec2 aPos;
layout(location = 1) in vec2 aUv;
layout(location = 2) in vec4 aColor;
uniform mat4 uProj;
out vec2 vUv;
out vec4 vColor;
void main() {
    gl_Position = uProj * vec4(aPos, 0.0, 1.0);
    vUv = aUv;
    vColor = aColor;
}";
    /// <summary>
    /// RGB is the vertex colour times the texture RGB, and alpha is the vertex alpha times the
    /// texture alpha. A white texel therefore passes the vertex colour straight through.
    /// </summary>
    const string UiFrag = @"#version 330 core
in vec2 vUv;
in vec4 vColor;
out vec4 FragColor;
uniform sampler2D uTex;
void main() {
    float a = texture(uTex, vUv).a;
    FragColor = vec4(vColor.rgb * texture(uTex, vUv).rgb, vColor.a * a);
}";

    // ---- mesh-element models ----
    ModelManager _models = null!;
    uint _modelProgram, _skinnedProgram;
    ModelUniforms _modelU, _skinnedU;
    /// <summary>
    /// Must equal the array size of uBones in SkinnedVert.
    /// </summary>
    const int MaxBones = 64;
    uint _whiteTex;
    int _lightCount;
    public Func<string, string, Matrix4x4?>? Sockets;
    Matrix4x4? _socketOverride;
    Vector3 _tint;
    ModelData _bodyData;

    /// <summary>
    /// Unlike the gear shader, UVs pass through unchanged.
    /// </summary>
    const string ModelVert = @"#version 330 core
layout(location = 0) in vec3 aPos;
layout(location = 1) in vec3 aNormal;
layout(location = 2) in vec2 aUv;
uniform mat4 uModel;
uniform mat4 uViewProj;
uniform vec3 uEye;
out vec3 vNormal;
out vec2 vUv;
out vec3 vWorld;
out float vDist;
void main() {
    vec4 world = uModel * vec4(aPos, 1.0);
    gl_Position = uViewProj * world;
    vNormal = mat3(transpose(inverse(uModel))) * aNormal;
    vUv = aUv;
    vWorld = world.xyz;
    vDist = length(world.xyz - uEye);
}";

    /// <summary>
    /// Joint indices arrive as floats, and adding 0.5 rounds them to the nearest bone. The four
    /// weighted bone matrices are summed into one skin matrix, which is applied before uModel. The
    /// normal is skinned with w = 0, so bone translation does not move it. The normal matrix still
    /// comes only from uModel.
    /// </summary>
    const string SkinnedVert = @"#version 330 core
layout(location = 0) in vec3 aPos;
layout(location = 1) in vec3 aNormal;
layout(location = 2) in vec2 aUv;
layout(location = 3) in vec4 aJoints;
layout(location = 4) in vec4 aWeights;
uniform mat4 uModel;
uniform mat4 uViewProj;
uniform vec3 uEye;
uniform mat4 uBones[64];
out vec3 vNormal;
out vec2 vUv;
out vec3 vWorld;
out float vDist;
void main() {
    ivec4 j = ivec4(aJoints + 0.5);
    mat4 skin = aWeights.x * uBones[j.x]
              + aWeights.y * uBones[j.y]
              + aWeights.z * uBones[j.z]
              + aWeights.w * uBones[j.w];
    vec4 local = skin * vec4(aPos, 1.0);
    vec4 world = uModel * local;
    gl_Position = uViewProj * world;
    vNormal = mat3(transpose(inverse(uModel))) * (skin * vec4(aNormal, 0.0)).xyz;
    vUv = aUv;
    vWorld = world.xyz;
    vDist = length(world.xyz - uEye);
}";

    /// <summary>
    /// The texture is multiplied by uBaseColor and then by uTint. Back faces flip their normal, so
    /// two-sided geometry is lit from the side being viewed. Point-light loops stop at uPointCount
    /// but never go past the eight array slots.
    /// </summary>
    const string ModelFrag = @"#version 330 core
in vec3 vNormal;
in vec2 vUv;
in vec3 vWorld;
in float vDist;
out vec4 FragColor;
uniform sampler2D uTex;
uniform vec4 uBaseColor;
uniform vec3 uTint;
uniform vec3 uLight;
uniform vec3 uFog;
uniform float uFogDensity;
uniform float uFogFar;
uniform float uAlpha;
uniform float uSun;
uniform int uPointCount;
uniform vec4 uPoint[8];
uniform vec4 uPointRgb[8];
void main() {
    vec4 tex = texture(uTex, vUv);
    vec3 base = tex.rgb * uBaseColor.rgb;
    vec3 rgb = base * uTint;
    vec3 n = normalize(vNormal);
    if (!gl_FrontFacing) n = -n;
    float ndl = max(dot(n, normalize(uLight)), 0.0);
    vec3 lit = rgb * (mix(0.10, 0.42, uSun) + mix(0.20, 0.58, uSun) * ndl);
    vec3 lamps = vec3(0.0);
    for (int i = 0; i < 8; i++) {
        if (i >= uPointCount) break;
        vec3 d = uPoint[i].xyz - vWorld;
        float dist = length(d);
        float range = max(uPoint[i].w, 0.001);
        float atten = clamp(1.0 - dist / range, 0.0, 1.0);
        atten *= atten;
        float face = dist > 0.05 ? max(dot(n, d / dist), 0.0) : 1.0;
        lamps += uPointRgb[i].rgb * atten * (0.62 + 0.38 * face);
    }
    lit += rgb * lamps * mix(1.0, 0.32, uSun);
    float fog = clamp(1.0 - exp(-uFogDensity * vDist), 0.0, 1.0);
    fog = max(fog, clamp((vDist - uFogFar * 0.4) / (uFogFar * 0.6), 0.0, 1.0));
    FragColor = vec4(mix(lit, uFog, fog), uAlpha);
}";
}
