using System.Numerics;
using System.Reflection;
using Quaririx.Client;
using Silk.NET.Input;
using Silk.NET.Windowing;
using static Quaririx.Tests.StubLink;

namespace Quaririx.Tests;

/// <summary>A mouse the test moves and presses: each frame goes through the client's own ReadMouse,
/// against the hot regions its own panel code drew (the client's renderer batches UI quads without GL).</summary>
internal sealed class TestMouse : IMouse
{
    public event Action<IMouse, ScrollWheel> Scroll { add { } remove { } }
    public Vector2 Position { get; set; }
    private bool _left;
    public bool IsButtonPressed(MouseButton button) => button == MouseButton.Left && _left;

    /// <summary>A window that answers every call with its default (size 0: the mouse is in UI pixels).</summary>
    public class NoWindow : DispatchProxy
    {
        protected override object Invoke(MethodInfo method, object[] args) =>
            method.ReturnType.IsValueType && method.ReturnType != typeof(void) ? Activator.CreateInstance(method.ReturnType) : null;
    }

    internal TestMouse(ClientApp app)
    {
        Set(app, "_window", DispatchProxy.Create<IWindow, NoWindow>());
        Set(app, "_mouse", this);
        Set(app, "_fbW", 1440);
        Set(app, "_fbH", 900);
    }

    /// <summary>Draws the named panels as OnRender does, making their regions the next frame's hits.</summary>
    internal static void Draw(ClientApp app, params string[] panels)
    {
        var hot = Get<List<(string, Rect)>>(app, "_hot");
        hot.Clear();
        foreach (var panel in panels) Call(app, panel);
        var prev = Get<List<(string, Rect)>>(app, "_prevHot");
        prev.Clear();
        prev.AddRange(hot);
    }

    /// <summary>A point inside the last region drawn with the id, at its lower right corner.</summary>
    internal static Vector2 Corner(ClientApp app, string id)
    {
        var r = Get<List<(string Id, Rect Rect)>>(app, "_prevHot").Last(h => h.Id == id).Rect;
        return new Vector2(r.X + r.W - 4f, r.Y + r.H - 4f);
    }

    /// <summary>One frame with the left button held or not, the pointer at a UI point.</summary>
    internal void Frame(ClientApp app, Vector2 at, bool left)
    {
        Position = at;
        _left = left;
        Call(app, "ReadMouse", 0.016f);
    }
}
