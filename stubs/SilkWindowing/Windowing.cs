// Stand-in for Silk.NET.Windowing: the window types the client uses (IWindow, Window.Create, WindowOptions and its parts).
using System;
using Silk.NET.Core.Contexts;
using Silk.NET.Maths;

namespace Silk.NET.Windowing;

public enum WindowState { Normal, Minimized, Maximized, Fullscreen }

public enum WindowBorder { Resizable, Fixed, Hidden }

public enum ContextAPI { None, OpenGL, OpenGLES }

public enum ContextProfile { Core, Compatability }

[Flags]
public enum ContextFlags { Default = 0, Debug = 1, ForwardCompatible = 2 }

public readonly struct APIVersion
{
    public APIVersion(int major, int minor) { MajorVersion = major; MinorVersion = minor; }
    public int MajorVersion { get; }
    public int MinorVersion { get; }
}

public readonly struct GraphicsAPI
{
    public GraphicsAPI(ContextAPI api, ContextProfile profile, ContextFlags flags, APIVersion version)
    {
        API = api; Profile = profile; Flags = flags; Version = version;
    }

    public ContextAPI API { get; }
    public ContextProfile Profile { get; }
    public ContextFlags Flags { get; }
    public APIVersion Version { get; }

    public static GraphicsAPI Default => new(ContextAPI.OpenGL, ContextProfile.Compatability, ContextFlags.Default, new APIVersion(3, 3));
}

public struct WindowOptions
{
    public string Title { get; set; }
    public Vector2D<int> Size { get; set; }
    public GraphicsAPI API { get; set; }
    public bool VSync { get; set; }
    public int? PreferredDepthBufferBits { get; set; }
    public WindowState WindowState { get; set; }
    public WindowBorder WindowBorder { get; set; }

    public static WindowOptions Default => new()
    {
        Title = "Silk.NET Window",
        Size = new Vector2D<int>(1280, 720),
        API = GraphicsAPI.Default,
        VSync = true,
        WindowState = WindowState.Normal,
        WindowBorder = WindowBorder.Resizable,
    };
}

/// <summary>A native window with a GL context; GL.GetApi(window) loads through it.</summary>
public interface IWindow : IGLContextSource
{
    event Action Load;
    event Action<double> Update;
    event Action<double> Render;
    event Action<Vector2D<int>> FramebufferResize;
    event Action<bool> FocusChanged;
    event Action Closing;

    Vector2D<int> Size { get; set; }
    Vector2D<int> FramebufferSize { get; }
    WindowState WindowState { get; set; }
    WindowBorder WindowBorder { get; set; }

    void Run();
    void Close();
}

public static class Window
{
    /// <summary>Opens the native window and its context as the options ask; Run shows frames until it closes.</summary>
    public static IWindow Create(WindowOptions options) => new GlfwWindow(options);
}
