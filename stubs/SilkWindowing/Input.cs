// Stand-in for Silk.NET.Input: the input types the client uses (CreateInput, IInputContext, IKeyboard, IMouse, Key, MouseButton, ScrollWheel).
using System;
using System.Collections.Generic;
using System.Numerics;
using Silk.NET.Windowing;

namespace Silk.NET.Input;

// Values are GLFW's key codes.
public enum Key
{
    Unknown = -1,
    Space = 32, Apostrophe = 39, Comma = 44, Minus = 45, Period = 46, Slash = 47,
    Number0 = 48, Number1, Number2, Number3, Number4, Number5, Number6, Number7, Number8, Number9,
    Semicolon = 59, Equal = 61,
    A = 65, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    LeftBracket = 91, BackSlash = 92, RightBracket = 93, GraveAccent = 96, World1 = 161, World2 = 162,
    Escape = 256, Enter, Tab, Backspace, Insert, Delete, Right, Left, Down, Up, PageUp, PageDown, Home, End,
    CapsLock = 280, ScrollLock, NumLock, PrintScreen, Pause,
    F1 = 290, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15, F16, F17, F18, F19, F20, F21, F22, F23, F24, F25,
    Keypad0 = 320, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
    KeypadDecimal, KeypadDivide, KeypadMultiply, KeypadSubtract, KeypadAdd, KeypadEnter, KeypadEqual,
    ShiftLeft = 340, ControlLeft, AltLeft, SuperLeft, ShiftRight, ControlRight, AltRight, SuperRight, Menu,
}

// Values are GLFW's mouse button numbers.
public enum MouseButton { Unknown = -1, Left = 0, Right = 1, Middle = 2 }

public readonly struct ScrollWheel
{
    public ScrollWheel(float x, float y) { X = x; Y = y; }
    public float X { get; }
    public float Y { get; }
}

/// <summary>
/// This stub has only the two key events and the clipboard, while Silk.NET's IKeyboard also has
/// IsKeyPressed and a KeyChar event.
/// </summary>
public interface IKeyboard
{
    /// <summary>Raised with the key and the platform scancode.</summary>
    event Action<IKeyboard, Key, int> KeyDown;
    event Action<IKeyboard, Key, int> KeyUp;
    string ClipboardText { get; set; }
}

/// <summary>
/// This stub has only scroll, position and a button check, while Silk.NET's IMouse also raises
/// MouseDown, MouseUp and MouseMove.
/// </summary>
public interface IMouse
{
    event Action<IMouse, ScrollWheel> Scroll;
    /// <summary>Cursor position in window coordinates.</summary>
    Vector2 Position { get; }
    bool IsButtonPressed(MouseButton button);
}

public interface IInputContext : IDisposable
{
    IReadOnlyList<IKeyboard> Keyboards { get; }
    IReadOnlyList<IMouse> Mice { get; }
}

public static class InputWindowExtensions
{
    /// <summary>The window's keyboard and mouse.</summary>
    public static IInputContext CreateInput(this IWindow window) =>
        window is GlfwWindow glfw ? new GlfwInput(glfw) : throw new ArgumentException("Not a window made by Window.Create.", nameof(window));
}
