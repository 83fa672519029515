// Stand-in for Unity's Input System (UnityEngine.InputSystem: Keyboard, Mouse, Key, KeyControl):
// the devices hold what the host's commands set for the current frame.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket,
        Minus, Equals, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu, Escape,
        LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete, CapsLock,
        NumLock, PrintScreen, ScrollLock, Pause, NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus,
        NumpadPeriod, NumpadEquals, Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public class Keyboard
    {
        private readonly Dictionary<Key, KeyControl> keys;
        public static Keyboard current { get; set; } = new();
        public Keyboard()
        {
            keys = Enum.GetValues<Key>().Where(k => k != Key.None).ToDictionary(k => k, k => new KeyControl(k));
            allKeys = keys.Values.ToList();
        }
        public IReadOnlyList<KeyControl> allKeys { get; }
        public KeyControl this[Key key] => keys[key];
        /// <summary>Stand-in control: starts a new frame; keys pressed last frame stay held.</summary>
        public void NextFrame() { foreach (KeyControl k in keys.Values) k.wasPressedThisFrame = false; }
        /// <summary>Stand-in control: the key goes down this frame and stays held.</summary>
        public void Press(Key key) { KeyControl k = keys[key]; if (!k.isPressed) k.wasPressedThisFrame = true; k.isPressed = true; }
        /// <summary>Stand-in control: the key comes up this frame.</summary>
        public void Release(Key key) => keys[key].isPressed = false;
    }

    public class Mouse
    {
        public static Mouse current { get; set; } = new();
        public Vector2Control delta { get; } = new();
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        public bool isPressed { get; set; }
        public bool wasPressedThisFrame { get; set; }
    }

    public class KeyControl : ButtonControl
    {
        public KeyControl(Key key) { keyCode = key; }
        public Key keyCode { get; }
    }

    public class Vector2Control
    {
        private Vector2 value;
        public Vector2 ReadValue() => value;
        /// <summary>Stand-in control: the value for this frame.</summary>
        public void Set(Vector2 v) => value = v;
    }
}
