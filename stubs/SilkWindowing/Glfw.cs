// Stand-in for Silk.NET.Windowing/Input: P/Invoke declarations for Debian's libglfw3 (GLFW 3.3).
using System.Runtime.InteropServices;

namespace Silk.NET.Windowing;

internal static unsafe class Glfw
{
    /// <summary>
    /// Only the system library libglfw.so.3 is loaded, so these calls work only where that shared
    /// library is installed, as on Linux. Silk.NET's own GLFW binding instead loads a native GLFW
    /// build that its packages ship for each platform.
    /// </summary>
    private const string Lib = "libglfw.so.3";

    public const int Press = 1, Repeat = 2;
    public const int Focused = 0x20001, Iconified = 0x20002, Resizable = 0x20003, Decorated = 0x20005, Maximized = 0x20008;
    public const int DepthBits = 0x21005;
    public const int ClientApi = 0x22001, ContextVersionMajor = 0x22002, ContextVersionMinor = 0x22003;
    public const int ForwardCompat = 0x22006, DebugContext = 0x22007, OpenGLProfile = 0x22008;
    public const int OpenGLApi = 0x30001, OpenGLEsApi = 0x30002, NoApi = 0;
    public const int CoreProfile = 0x32001, CompatProfile = 0x32002;
    public const int StickyMouseButtons = 0x33003;

    [StructLayout(LayoutKind.Sequential)]
    public struct VidMode { public int Width, Height, RedBits, GreenBits, BlueBits, RefreshRate; }

    [DllImport(Lib)] public static extern int glfwInit();
    [DllImport(Lib)] public static extern void glfwTerminate();
    [DllImport(Lib)] public static extern int glfwGetError(out nint description);
    [DllImport(Lib)] public static extern void glfwDefaultWindowHints();
    [DllImport(Lib)] public static extern void glfwWindowHint(int hint, int value);
    [DllImport(Lib)] public static extern nint glfwCreateWindow(int width, int height, [MarshalAs(UnmanagedType.LPUTF8Str)] string title, nint monitor, nint share);
    [DllImport(Lib)] public static extern void glfwDestroyWindow(nint window);
    [DllImport(Lib)] public static extern int glfwWindowShouldClose(nint window);
    [DllImport(Lib)] public static extern void glfwSetWindowShouldClose(nint window, int value);
    [DllImport(Lib)] public static extern void glfwPollEvents();
    [DllImport(Lib)] public static extern double glfwGetTime();
    [DllImport(Lib)] public static extern void glfwMakeContextCurrent(nint window);
    [DllImport(Lib)] public static extern nint glfwGetCurrentContext();
    [DllImport(Lib)] public static extern void glfwSwapBuffers(nint window);
    [DllImport(Lib)] public static extern void glfwSwapInterval(int interval);
    [DllImport(Lib)] public static extern nint glfwGetProcAddress([MarshalAs(UnmanagedType.LPUTF8Str)] string name);
    [DllImport(Lib)] public static extern void glfwGetWindowSize(nint window, out int width, out int height);
    [DllImport(Lib)] public static extern void glfwGetWindowPos(nint window, out int x, out int y);
    [DllImport(Lib)] public static extern void glfwSetWindowSize(nint window, int width, int height);
    [DllImport(Lib)] public static extern void glfwGetFramebufferSize(nint window, out int width, out int height);
    [DllImport(Lib)] public static extern int glfwGetWindowAttrib(nint window, int attrib);
    [DllImport(Lib)] public static extern void glfwSetWindowAttrib(nint window, int attrib, int value);
    [DllImport(Lib)] public static extern void glfwIconifyWindow(nint window);
    [DllImport(Lib)] public static extern void glfwRestoreWindow(nint window);
    [DllImport(Lib)] public static extern void glfwMaximizeWindow(nint window);
    [DllImport(Lib)] public static extern nint glfwGetPrimaryMonitor();
    [DllImport(Lib)] public static extern nint glfwGetWindowMonitor(nint window);
    [DllImport(Lib)] public static extern VidMode* glfwGetVideoMode(nint monitor);
    [DllImport(Lib)] public static extern void glfwSetWindowMonitor(nint window, nint monitor, int x, int y, int width, int height, int refreshRate);
    [DllImport(Lib)] public static extern void glfwSetInputMode(nint window, int mode, int value);
    [DllImport(Lib)] public static extern void glfwGetCursorPos(nint window, out double x, out double y);
    [DllImport(Lib)] public static extern int glfwGetMouseButton(nint window, int button);
    [DllImport(Lib)] public static extern nint glfwGetClipboardString(nint window);
    [DllImport(Lib)] public static extern void glfwSetClipboardString(nint window, [MarshalAs(UnmanagedType.LPUTF8Str)] string text);
    [DllImport(Lib)] public static extern nint glfwSetFramebufferSizeCallback(nint window, delegate* unmanaged[Cdecl]<nint, int, int, void> callback);
    [DllImport(Lib)] public static extern nint glfwSetWindowFocusCallback(nint window, delegate* unmanaged[Cdecl]<nint, int, void> callback);
    [DllImport(Lib)] public static extern nint glfwSetKeyCallback(nint window, delegate* unmanaged[Cdecl]<nint, int, int, int, int, void> callback);
    [DllImport(Lib)] public static extern nint glfwSetScrollCallback(nint window, delegate* unmanaged[Cdecl]<nint, double, double, void> callback);

    // The last GLFW error as text, for exception messages.
    public static string LastError()
    {
        int code = glfwGetError(out nint text);
        return code == 0 ? "unknown GLFW error" : $"GLFW error 0x{code:X}: {Marshal.PtrToStringUTF8(text)}";
    }
}
