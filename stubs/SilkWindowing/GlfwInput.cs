// Stand-in for Silk.NET.Input: the keyboard and mouse of a GLFW window, behind CreateInput.
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.InteropServices;
using Silk.NET.Windowing;

namespace Silk.NET.Input;

internal sealed class GlfwInput : IInputContext, IKeyboard, IMouse
{
    private GlfwWindow _window;

    public GlfwInput(GlfwWindow window)
    {
        _window = window;
        _window.KeyEvent += OnKey;
        _window.ScrollEvent += OnScroll;
        Keyboards = new IKeyboard[] { this };
        Mice = new IMouse[] { this };
    }

    public IReadOnlyList<IKeyboard> Keyboards { get; }
    public IReadOnlyList<IMouse> Mice { get; }

    public event Action<IKeyboard, Key, int> KeyDown;
    public event Action<IKeyboard, Key, int> KeyUp;
    public event Action<IMouse, ScrollWheel> Scroll;

    public string ClipboardText
    {
        get
        {
            nint handle = _window?.Handle ?? 0;
            return handle == 0 ? "" : Marshal.PtrToStringUTF8(Glfw.glfwGetClipboardString(handle)) ?? "";
        }
        set
        {
            nint handle = _window?.Handle ?? 0;
            if (handle != 0) Glfw.glfwSetClipboardString(handle, value ?? "");
        }
    }

    public Vector2 Position
    {
        get
        {
            nint handle = _window?.Handle ?? 0;
            if (handle == 0) return default;
            Glfw.glfwGetCursorPos(handle, out double x, out double y);
            return new Vector2((float)x, (float)y);
        }
    }

    public bool IsButtonPressed(MouseButton button)
    {
        nint handle = _window?.Handle ?? 0;
        return handle != 0 && button >= 0 && Glfw.glfwGetMouseButton(handle, (int)button) == Glfw.Press;
    }

    // A held key's auto-repeat arrives as further KeyDowns.
    private void OnKey(int key, int scancode, int action)
    {
        if (action == Glfw.Press || action == Glfw.Repeat) KeyDown?.Invoke(this, (Key)key, scancode);
        else KeyUp?.Invoke(this, (Key)key, scancode);
    }

    private void OnScroll(double x, double y) => Scroll?.Invoke(this, new ScrollWheel((float)x, (float)y));

    public void Dispose()
    {
        if (_window == null) return;
        _window.KeyEvent -= OnKey;
        _window.ScrollEvent -= OnScroll;
        _window = null;
    }
}
