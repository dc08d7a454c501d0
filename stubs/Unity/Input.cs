// Stand-in for the Input System's keyboard: the host presses a key, and it reads as pressed for
// the whole next frame.
namespace UnityEngine.InputSystem;

public enum Key
{
    None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash,
    LeftBracket, RightBracket, Minus, Equals,
    A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
    LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu,
    Escape, LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End,
    Insert, Delete, CapsLock, NumLock, PrintScreen, ScrollLock, Pause,
    NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
    Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
    F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
}

public sealed class KeyControl
{
    public bool wasPressedThisFrame { get; internal set; }
}

public sealed class Keyboard
{
    private readonly Dictionary<Key, KeyControl> _keys = new();
    private readonly HashSet<Key> _queued = new();

    public static Keyboard current { get; } = new();

    public KeyControl this[Key key] => _keys.TryGetValue(key, out var k) ? k : _keys[key] = new KeyControl();

    /// <summary>The host presses a key; it counts in the next frame.</summary>
    public void Press(Key key) => _queued.Add(key);

    internal void BeginFrame()
    {
        foreach (var kv in _keys) kv.Value.wasPressedThisFrame = false;
        foreach (var key in _queued) this[key].wasPressedThisFrame = true;
        _queued.Clear();
    }
}
