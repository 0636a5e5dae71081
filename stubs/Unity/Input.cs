// Stand-in for Unity's Input System: a keyboard and mouse whose state the host sets
// (StandIns.Input), read on the stand-in's frames.
using System;
using System.Collections.Generic;
using StandIns;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        internal int _downFrame = -1;
        internal bool _held;

        public bool isPressed => _held || _downFrame == Engine.FrameCount;
        public bool wasPressedThisFrame => _downFrame == Engine.FrameCount;
    }

    public class KeyControl : ButtonControl { }
}

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, Escape, LeftArrow, RightArrow, UpArrow, DownArrow,
        Backspace, PageDown, PageUp, Home, End, Insert, Delete,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public class Keyboard
    {
        private readonly Dictionary<Key, KeyControl> _keys = new Dictionary<Key, KeyControl>();
        public static Keyboard current { get; } = new Keyboard();

        public KeyControl this[Key key]
        {
            get
            {
                if (!_keys.TryGetValue(key, out var k)) _keys[key] = k = new KeyControl();
                return k;
            }
        }
    }

    public class Mouse
    {
        public static Mouse current { get; } = new Mouse();
        public ButtonControl leftButton { get; } = new ButtonControl();
    }
}

namespace StandIns
{
    using UnityEngine.InputSystem;

    /// <summary>What the host's player does with the keyboard and mouse.</summary>
    public static class Input
    {
        /// <summary>The key goes down in the next frame and is up again after it.</summary>
        public static void Press(Key key) => Keyboard.current[key]._downFrame = Engine.FrameCount + 1;

        public static void HoldMouse(bool down) => Mouse.current.leftButton._held = down;
    }
}
