// Stand-in for Silk.NET.Windowing: the GLFW window behind Window.Create, with its OpenGL context and Run loop.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Silk.NET.Core.Contexts;
using Silk.NET.Core.Loader;
using Silk.NET.Maths;

namespace Silk.NET.Windowing;

internal sealed unsafe class GlfwWindow : IWindow
{
    // GLFW calls back with the native handle; callbacks only queue work, which Run raises after polling.
    private static readonly Dictionary<nint, GlfwWindow> Open = new();
    private readonly List<Action> _pending = new();
    private nint _handle;
    private WindowBorder _border;
    private int _restoreX, _restoreY, _restoreW, _restoreH;

    /// <summary>
    /// The native window opens and its context is made current here in the constructor. In
    /// Silk.NET, Window.Create only returns the window, and the platform window opens on Initialize
    /// or Run. So here Size, WindowState and GLContext already work before Run.
    /// WindowOptions.Position, FramesPerSecond and UpdatesPerSecond are not read: the window opens
    /// wherever GLFW places it, and Run paces frames only through VSync. Silk.NET places the window
    /// at Position and throttles Update and Render to those rates.
    /// </summary>
    public GlfwWindow(WindowOptions options)
    {
        if (Glfw.glfwInit() == 0) throw new InvalidOperationException(Glfw.LastError());
        Glfw.glfwDefaultWindowHints();
        var api = options.API;
        Glfw.glfwWindowHint(Glfw.ClientApi, api.API switch
        {
            ContextAPI.OpenGL => Glfw.OpenGLApi,
            ContextAPI.OpenGLES => Glfw.OpenGLEsApi,
            _ => Glfw.NoApi,
        });
        Glfw.glfwWindowHint(Glfw.ContextVersionMajor, api.Version.MajorVersion);
        Glfw.glfwWindowHint(Glfw.ContextVersionMinor, api.Version.MinorVersion);
        if (api.API == ContextAPI.OpenGL && api.Version.MajorVersion * 10 + api.Version.MinorVersion >= 32)
            Glfw.glfwWindowHint(Glfw.OpenGLProfile, api.Profile == ContextProfile.Core ? Glfw.CoreProfile : Glfw.CompatProfile);
        Glfw.glfwWindowHint(Glfw.ForwardCompat, api.Flags.HasFlag(ContextFlags.ForwardCompatible) ? 1 : 0);
        Glfw.glfwWindowHint(Glfw.DebugContext, api.Flags.HasFlag(ContextFlags.Debug) ? 1 : 0);
        if (options.PreferredDepthBufferBits is int depth) Glfw.glfwWindowHint(Glfw.DepthBits, depth);
        _border = options.WindowBorder;
        Glfw.glfwWindowHint(Glfw.Decorated, _border == WindowBorder.Hidden ? 0 : 1);
        Glfw.glfwWindowHint(Glfw.Resizable, _border == WindowBorder.Resizable ? 1 : 0);

        _restoreW = options.Size.X;
        _restoreH = options.Size.Y;
        nint monitor = options.WindowState == WindowState.Fullscreen ? Glfw.glfwGetPrimaryMonitor() : 0;
        var mode = monitor != 0 ? Glfw.glfwGetVideoMode(monitor) : null;
        _handle = mode != null
            ? Glfw.glfwCreateWindow(mode->Width, mode->Height, options.Title ?? "", monitor, 0)
            : Glfw.glfwCreateWindow(_restoreW, _restoreH, options.Title ?? "", 0, 0);
        if (_handle == 0)
        {
            string error = Glfw.LastError();
            Glfw.glfwTerminate();
            throw new InvalidOperationException("Could not open the window: " + error);
        }
        Open[_handle] = this;
        if (options.WindowState == WindowState.Maximized) Glfw.glfwMaximizeWindow(_handle);
        else if (options.WindowState == WindowState.Minimized) Glfw.glfwIconifyWindow(_handle);

        Glfw.glfwMakeContextCurrent(_handle);
        Glfw.glfwSwapInterval(options.VSync ? 1 : 0);
        _vsync = options.VSync;
        // A click shorter than one frame still reads as pressed once.
        Glfw.glfwSetInputMode(_handle, Glfw.StickyMouseButtons, 1);
        Glfw.glfwSetFramebufferSizeCallback(_handle, &OnFramebufferSize);
        Glfw.glfwSetWindowFocusCallback(_handle, &OnFocus);
        Glfw.glfwSetKeyCallback(_handle, &OnKey);
        Glfw.glfwSetScrollCallback(_handle, &OnScroll);
        GLContext = new GlfwContext(this);
    }

    public event Action Load;
    public event Action<double> Update;
    public event Action<double> Render;
    public event Action<Vector2D<int>> FramebufferResize;
    public event Action<bool> FocusChanged;
    public event Action Closing;

    // Raw GLFW key (key, scancode, action) and scroll (x, y) for the input context.
    internal event Action<int, int, int> KeyEvent;
    internal event Action<double, double> ScrollEvent;

    internal nint Handle => _handle;

    public IGLContext GLContext { get; }

    public Vector2D<int> Size
    {
        get
        {
            if (_handle == 0) return default;
            Glfw.glfwGetWindowSize(_handle, out int w, out int h);
            return new Vector2D<int>(w, h);
        }
        set { if (_handle != 0) Glfw.glfwSetWindowSize(_handle, value.X, value.Y); }
    }

    public Vector2D<int> FramebufferSize
    {
        get
        {
            if (_handle == 0) return default;
            Glfw.glfwGetFramebufferSize(_handle, out int w, out int h);
            return new Vector2D<int>(w, h);
        }
    }

    public WindowState WindowState
    {
        get
        {
            if (_handle == 0) return WindowState.Normal;
            if (Glfw.glfwGetWindowMonitor(_handle) != 0) return WindowState.Fullscreen;
            if (Glfw.glfwGetWindowAttrib(_handle, Glfw.Iconified) != 0) return WindowState.Minimized;
            return Glfw.glfwGetWindowAttrib(_handle, Glfw.Maximized) != 0 ? WindowState.Maximized : WindowState.Normal;
        }
        set
        {
            var current = WindowState;
            if (_handle == 0 || value == current) return;
            if (current == WindowState.Fullscreen)
                Glfw.glfwSetWindowMonitor(_handle, 0, _restoreX, _restoreY, _restoreW, _restoreH, 0);
            switch (value)
            {
                case WindowState.Normal: Glfw.glfwRestoreWindow(_handle); break;
                case WindowState.Minimized: Glfw.glfwIconifyWindow(_handle); break;
                case WindowState.Maximized: Glfw.glfwMaximizeWindow(_handle); break;
                case WindowState.Fullscreen:
                    nint monitor = Glfw.glfwGetPrimaryMonitor();
                    var mode = monitor != 0 ? Glfw.glfwGetVideoMode(monitor) : null;
                    if (mode == null) break;
                    if (current == WindowState.Minimized) Glfw.glfwRestoreWindow(_handle);
                    Glfw.glfwGetWindowPos(_handle, out _restoreX, out _restoreY);
                    Glfw.glfwGetWindowSize(_handle, out _restoreW, out _restoreH);
                    Glfw.glfwSetWindowMonitor(_handle, monitor, 0, 0, mode->Width, mode->Height, mode->RefreshRate);
                    break;
            }
        }
    }

    public WindowBorder WindowBorder
    {
        get => _border;
        set
        {
            _border = value;
            if (_handle == 0) return;
            Glfw.glfwSetWindowAttrib(_handle, Glfw.Decorated, value == WindowBorder.Hidden ? 0 : 1);
            Glfw.glfwSetWindowAttrib(_handle, Glfw.Resizable, value == WindowBorder.Resizable ? 1 : 0);
        }
    }

    /// <summary>Raises Load, then Update and Render (seconds since the last one) each frame until the window
    /// is asked to close; then Closing with the context still current, and the window is destroyed.</summary>
    private readonly bool _vsync;

    public void Run()
    {
        if (_handle == 0) throw new InvalidOperationException("The window has already run and closed.");
        try
        {
            Glfw.glfwMakeContextCurrent(_handle);
            Load?.Invoke();
            double lastUpdate = Glfw.glfwGetTime(), lastRender = lastUpdate;
            while (Glfw.glfwWindowShouldClose(_handle) == 0)
            {
                Glfw.glfwPollEvents();
                for (int i = 0; i < _pending.Count; i++) _pending[i]();
                _pending.Clear();
                if (Glfw.glfwWindowShouldClose(_handle) != 0) break;
                double now = Glfw.glfwGetTime();
                Update?.Invoke(now - lastUpdate);
                lastUpdate = now;
                if (Glfw.glfwWindowShouldClose(_handle) != 0) break;
                now = Glfw.glfwGetTime();
                Render?.Invoke(now - lastRender);
                lastRender = now;
                Glfw.glfwSwapBuffers(_handle);
                // Xvfb has no vertical blank: VSync paces frames at 60 a second here.
                double wait = lastRender + 1.0 / 60 - Glfw.glfwGetTime();
                if (_vsync && wait > 0) System.Threading.Thread.Sleep((int)(wait * 1000));
            }
            Closing?.Invoke();
        }
        finally
        {
            Open.Remove(_handle);
            Glfw.glfwDestroyWindow(_handle);
            _handle = 0;
            Glfw.glfwTerminate();
        }
    }

    /// <summary>Asks the window to close; Run ends after the current frame.</summary>
    public void Close()
    {
        if (_handle != 0) Glfw.glfwSetWindowShouldClose(_handle, 1);
    }

    private static void Queue(nint handle, Action<GlfwWindow> action)
    {
        if (Open.TryGetValue(handle, out var window)) window._pending.Add(() => action(window));
    }

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static void OnFramebufferSize(nint handle, int width, int height) =>
        Queue(handle, w => w.FramebufferResize?.Invoke(new Vector2D<int>(width, height)));

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static void OnFocus(nint handle, int focused) => Queue(handle, w => w.FocusChanged?.Invoke(focused != 0));

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static void OnKey(nint handle, int key, int scancode, int action, int mods) =>
        Queue(handle, w => w.KeyEvent?.Invoke(key, scancode, action));

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static void OnScroll(nint handle, double x, double y) => Queue(handle, w => w.ScrollEvent?.Invoke(x, y));

    private sealed class GlfwContext : IGLContext
    {
        private readonly GlfwWindow _window;

        public GlfwContext(GlfwWindow window) => _window = window;

        public nint Handle => _window._handle;
        public IGLContextSource Source => _window;
        public bool IsCurrent => Handle != 0 && Glfw.glfwGetCurrentContext() == Handle;

        public void SwapInterval(int interval) => Glfw.glfwSwapInterval(interval);
        public void SwapBuffers() => Glfw.glfwSwapBuffers(Handle);
        public void MakeCurrent() => Glfw.glfwMakeContextCurrent(Handle);
        public void Clear() { if (IsCurrent) Glfw.glfwMakeContextCurrent(0); }

        public nint GetProcAddress(string proc, int? slot = null) =>
            TryGetProcAddress(proc, out nint address, slot) ? address : throw new SymbolLoadingException(proc);

        public bool TryGetProcAddress(string proc, out nint address, int? slot = null)
        {
            address = Handle != 0 ? Glfw.glfwGetProcAddress(proc) : 0;
            return address != 0;
        }

        // The window owns the context and ends it when Run returns.
        public void Dispose() { }
    }
}
