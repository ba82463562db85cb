using System.Numerics;
using Quaririx.Shared;

namespace Quaririx.Client;

/// <summary>A screen rectangle in UI units; X and Y are the top-left corner.</summary>
public readonly record struct Rect(float X, float Y, float W, float H)
{
    /// <summary>Edges on the left and top count as inside, the right and bottom edges do not.</summary>
    public bool Contains(float x, float y) => x >= X && y >= Y && x < X + W && y < Y + H;
}

/// <summary>What the client knows of one entity in view: the server's latest values (T*) and the
/// smoothed pose drawn this frame.</summary>
internal sealed class ActorView
{
    public int Id;
    public byte Kind;
    public string Name = "", Template = "", Model = "", Guild = "", Transform = "", MountItemId = "";
    public int Level, OwnerEntityId;
    public float MaxHp = 1f, HpPct = 1f;
    public byte Anim, Mark, Status;
    public bool Mounted, FastMount, Ghost, Lootable, Placed;
    public byte[] Colors = Array.Empty<byte>();
    public float X, Z, Yaw, Air;
    public float Tx, Tz, TYaw, TAir;
    /// <summary>Walk cycle angle, walk blend 0..1, and seconds left of an attack swing.</summary>
    public float Phase, Gait, Attack;
}

/// <summary>Combat text rising over a spot until its life runs out.</summary>
internal sealed class Floater
{
    public string Text = "";
    public float X, Z, Life, Rise;
    public Vector4 Color;
}

internal sealed class LogLine
{
    public string Text = "";
    public Vector4 Color;
}

/// <summary>A buff or curse on the local player; Left counts down locally between updates.</summary>
internal sealed class BuffView
{
    public string Id = "", Name = "", Icon = "";
    public float Duration, Left;
    public bool Curse;
}

/// <summary>Skill-up odds for gathering: certain below the yellow mark, falling to none at the green mark.</summary>
internal static class SkillUp
{
    public static float Chance(int skill, int required, int yellow, int green)
    {
        if (skill < required || skill >= green) return 0f;
        if (skill < yellow) return 1f;
        return (green - skill) / (float)Math.Max(1, green - yellow);
    }
}

/// <summary>The zone seen from above, coloured like the ground mesh, as RGBA rows.</summary>
internal static class WorldMapImage
{
    public static byte[] Build(int size)
    {
        var rgba = new byte[size * size * 4];
        float span = Math.Max(1, WorldGen.Zone.Size), step = span / size;
        var rock = new Vector3(0.48f, 0.44f, 0.24f);
        var sand = new Vector3(0.48f, 0.47f, 0.44f);
        float surface = 0, floor = 0, depth = 0;
        for (int j = 0; j < size; j++)
        for (int i = 0; i < size; i++)
        {
            float x = (i + 0.5f) * step, z = (j + 0.5f) * step;
            float y = WorldGen.Height(x, z);
            // Height differences across one pixel shade the slopes the way the chunk normals do.
            float slope = Vector3.Normalize(new Vector3(WorldGen.Height(x - step, z) - WorldGen.Height(x + step, z), 2f * step,
                WorldGen.Height(x, z - step) - WorldGen.Height(x, z + step))).Y;
            var col = Vector3.Lerp(Vector3.Lerp(WorldGen.BiomeColor(x, z), rock, Math.Clamp(y / 28f, 0, 1)), sand, Math.Clamp(1 - slope, 0, 1));
            if (WorldGen.RoadDistance(x, z) < 7) col = new Vector3(0.46f, 0.38f, 0.24f);
            if (WorldGen.TryWater(x, z, ref surface, ref floor, ref depth) && surface > y)
                col = Vector3.Lerp(new Vector3(0.22f, 0.42f, 0.55f), new Vector3(0.08f, 0.2f, 0.36f), Math.Clamp((surface - y) / 6f, 0, 1));
            col *= 0.8f + 0.2f * slope;
            int o = (j * size + i) * 4;
            rgba[o] = (byte)(Math.Clamp(col.X, 0, 1) * 255);
            rgba[o + 1] = (byte)(Math.Clamp(col.Y, 0, 1) * 255);
            rgba[o + 2] = (byte)(Math.Clamp(col.Z, 0, 1) * 255);
            rgba[o + 3] = 255;
        }
        return rgba;
    }
}

public sealed partial class Renderer
{
    /// <summary>Shared state of one gather model's parts: where the model stands.</summary>
    private struct GatherContext
    {
        public Matrix4x4 world;
        public Renderer Owner;
    }

    /// <summary>The arm a shield or off-hand piece hangs from.</summary>
    private struct ArmFrame
    {
        public Matrix4x4 arm;
    }

    /// <summary>Vertex floats being gathered for a mesh.</summary>
    private struct FloatBuffer
    {
        public List<float> values;
    }

    /// <summary>A nine-slice frame drawn untinted.</summary>
    public void BlitFrame(string name, float x, float y, float w, float h, float slice) => BlitFrame(name, x, y, w, h, slice, Vector4.One);

    /// <summary>The gear a socket carries.</summary>
    private enum GearName { None, Main, Off, Helm, Chest, Legs, Boots }

    /// <summary>The gear a socket of the actor model carries, None when the model lacks that socket.
    /// The main hand hangs from the model's LeftHand, so the hands read mirrored.</summary>
    private GearName Flip(string socket)
    {
        if (Sockets == null || _actorModel.Length == 0 || Sockets(_actorModel, socket) == null) return GearName.None;
        return socket switch
        {
            "LeftHand" => GearName.Main,
            "RightHand" => GearName.Off,
            "Head" => GearName.Helm,
            "Chest" => GearName.Chest,
            "Legs" => GearName.Legs,
            "Boots" => GearName.Boots,
            _ => GearName.None,
        };
    }
}
