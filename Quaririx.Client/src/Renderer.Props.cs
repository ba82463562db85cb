/*
 * Draws map props and a gate-like frame. DrawProp places a prop on the terrain, picks a model and
 * tint, and overrides the shared _objSolid color only for the length of its draw calls.
 * DrawDungeonGate builds its frame from scaled boxes and, unless ghosting, adds a pulsing
 * two-sided sheet and six rising orbs. PropTint turns an optional float array into a clamped
 * color.
 */
using System;
using System.Numerics;
using Quaririx.Shared;

namespace Quaririx.Client;

public sealed partial class Renderer
{
    private void DrawDungeonGate(Matrix4x4 world, bool returnGate)
    {
        Vector3 baseColor = returnGate ? new Vector3(0.16f, 0.12f, 0.22f) : new Vector3(0.13f, 0.1f, 0.18f);
        // For the non-return base (0.13, 0.1, 0.18), the trim comes out as (0.255, 0.17, 0.37).
        Vector3 trimColor = baseColor * 1.5f + new Vector3(0.06f, 0.02f, 0.1f);
        Vector3 sheet = returnGate ? new Vector3(0.72f, 0.86f, 1f) : new Vector3(0.62f, 0.32f, 0.95f);

        // Each part is scaled, then offset in gate-local units, then moved by the gate's world
        // matrix.
        Draw(_box, Matrix4x4.CreateScale(0.45f, 2.5f, 0.45f) * Matrix4x4.CreateTranslation(-1.05f, 1.25f, 0f) * world, baseColor);
        Draw(_box, Matrix4x4.CreateScale(0.45f, 2.5f, 0.45f) * Matrix4x4.CreateTranslation(1.05f, 1.25f, 0f) * world, baseColor);
        Draw(_box, Matrix4x4.CreateScale(2.55f, 0.45f, 0.45f) * Matrix4x4.CreateTranslation(0f, 2.5f, 0f) * world, baseColor);
        Draw(_box, Matrix4x4.CreateScale(2.55f, 0.315f, 0.45f) * Matrix4x4.CreateTranslation(0f, 0.16f, 0f) * world, baseColor * 0.9f);
        Draw(_box, Matrix4x4.CreateScale(0.16f, 0.5f, 0.47f) * Matrix4x4.CreateTranslation(-1.05f, 1.7f, 0f) * world, trimColor);
        Draw(_box, Matrix4x4.CreateScale(0.16f, 0.34f, 0.47f) * Matrix4x4.CreateTranslation(1.05f, 0.9f, 0f) * world, trimColor);
        Draw(_box, Matrix4x4.CreateScale(0.7f, 0.12f, 0.47f) * Matrix4x4.CreateTranslation(0.2f, 2.5f, 0f) * world, trimColor);

        // While ghosting, only the frame is drawn, with no sheet or orbs.
        if (_ghosting)
            return;

        // The pulse swings between 0.5, when the sine is -1, and 0.78, when it is 1.
        float pulse = 0.5f + 0.28f * (0.5f + 0.5f * MathF.Sin(Time * 2.2f));
        Glow(() =>
        {
            Matrix4x4 sheetTransform = Matrix4x4.CreateScale(2.05f, 2.15f, 1f) * Matrix4x4.CreateTranslation(0f, 1.25f, 0f);
            Draw(_plane, sheetTransform * world, sheet);
            // The copy rotated half a turn faces the other way, so the sheet shows from both
            // sides.
            Draw(_plane, sheetTransform * Matrix4x4.CreateRotationY(MathF.PI) * world, sheet);
        }, pulse, true);

        for (int index = 0; index < 6; index++)
        {
            // Index 2 at Time 0 gives rise 0.34, so py = 0.3 + 0.34 * 1.8 = 0.912.
            float rise = (Time * 0.25f + index * 0.17f) % 1f;
            float angle = index * 1.05f + Time * 0.6f;
            float px = MathF.Cos(angle) * 0.6999999f;
            float py = 0.3f + rise * 1.8f;
            // px and py are declared inside the loop, so each closure keeps its own orb position.
            Glow(() =>
            {
                Draw(_orb, Matrix4x4.CreateScale(0.09f) * Matrix4x4.CreateTranslation(px, py, 0f) * world, sheet * 1.2f);
            }, 0.8f, true);
        }
    }

    private void DrawProp(PropDef prop)
    {
        bool isSign = prop.Kind.StartsWith("sign_", StringComparison.Ordinal);
        bool raisedSign = isSign && prop.Y > 0.3f;
        // A sign at Y 0.2 sits on the terrain, but any other kind of prop always adds its Y.
        float baseY = WorldGen.Height(prop.X, prop.Z) + (raisedSign || !isSign ? prop.Y : 0f);

        PropAxes.Of(prop, out float sx, out float sy, out float sz);
        Matrix4x4 world = Matrix4x4.CreateScale(sx, sy, sz) * Matrix4x4.CreateRotationY(prop.Yaw) * Matrix4x4.CreateTranslation(prop.X, baseY, prop.Z);

        string model = prop.ModelPath.Length > 0 ? prop.ModelPath : PropModel(prop.Kind, prop.X, prop.Z);
        Vector3? tint = PropTint(prop);
        Vector3 color = tint ?? Vector3.One;
        if (_ghosting)
            color = GhostTint(color);

        // The previous value is restored in finally, so a failing draw cannot leak this prop's
        // color.
        Vector3? previousSolid = _objSolid;
        _objSolid = _ghosting ? color : tint;
        try
        {
            DrawModelOr(model, world, color, () => DrawPropShape(prop, world), _ghosting ? 0.78f : 1f);
            DrawFlame(prop, world);
        }
        finally
        {
            _objSolid = previousSolid;
        }
    }

    private static Vector3? PropTint(PropDef prop)
    {
        float[] values = prop.Tint ?? Array.Empty<float>();
        // A missing or short array, or a negative first value, means no tint, and the color falls
        // back to white.
        if (values.Length < 3 || values[0] < 0f)
            return null;
        return new Vector3(Math.Clamp(values[0], 0f, 1f), Math.Clamp(values[1], 0f, 1f), Math.Clamp(values[2], 0f, 1f));
    }
}
