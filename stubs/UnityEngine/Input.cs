// Stand-in for Unity's Input System package: a keyboard and a mouse whose state the host sets
// before each frame (PlayerLoopHost.SetKey, SetMouseButton, SetMousePosition).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu, Escape,
        LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete, CapsLock, NumLock, PrintScreen, ScrollLock, Pause,
        NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public class InputControl { public string name { get; internal set; } }

    // A button's state this frame; a press and release inside one frame still shows as both.
    public class ButtonControl : InputControl
    {
        bool down, pressed, released;
        public virtual bool isPressed => down;
        public virtual bool wasPressedThisFrame => pressed;
        public virtual bool wasReleasedThisFrame => released;
        internal void Set(bool value)
        {
            if (value == down) return;
            down = value;
            if (value) pressed = true; else released = true;
        }
        internal void EndFrame() => pressed = released = false;
    }
    sealed class AnyOf : ButtonControl
    {
        readonly Func<IEnumerable<ButtonControl>> parts;
        public AnyOf(Func<IEnumerable<ButtonControl>> parts) => this.parts = parts;
        public override bool isPressed => parts().Any(p => p.isPressed);
        public override bool wasPressedThisFrame => parts().Any(p => p.wasPressedThisFrame);
        public override bool wasReleasedThisFrame => parts().Any(p => p.wasReleasedThisFrame) && !isPressed;
    }
    public sealed class KeyControl : ButtonControl { public Key keyCode { get; internal set; } }
    public sealed class Vector2Control : InputControl
    {
        internal Vector2 value;
        public Vector2 ReadValue() => value;
    }

    public class InputDevice : InputControl { }

    public sealed class Keyboard : InputDevice
    {
        /// <summary>
        /// Never null in this stub, because a keyboard always exists. In Unity, current is null
        /// while no keyboard is connected.
        /// </summary>
        public static Keyboard current { get; internal set; } = new();
        readonly KeyControl[] keys = Enum.GetValues<Key>().Skip(1).Select(k => new KeyControl { keyCode = k, name = k.ToString() }).ToArray();
        public Keyboard()
        {
            anyKey = new AnyOf(() => keys);
            shiftKey = new AnyOf(() => new ButtonControl[] { this[Key.LeftShift], this[Key.RightShift] });
            ctrlKey = new AnyOf(() => new ButtonControl[] { this[Key.LeftCtrl], this[Key.RightCtrl] });
            altKey = new AnyOf(() => new ButtonControl[] { this[Key.LeftAlt], this[Key.RightAlt] });
        }
        public KeyControl this[Key key] => keys[(int)key - 1];
        public IReadOnlyList<KeyControl> allKeys => keys;
        public ButtonControl anyKey { get; }
        public ButtonControl shiftKey { get; }
        public ButtonControl ctrlKey { get; }
        public ButtonControl altKey { get; }
        public KeyControl leftShiftKey => this[Key.LeftShift];
        public KeyControl rightShiftKey => this[Key.RightShift];
        public KeyControl leftMetaKey => this[Key.LeftMeta];
        public KeyControl rightMetaKey => this[Key.RightMeta];
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl digit1Key => this[Key.Digit1];
        public KeyControl digit2Key => this[Key.Digit2];
        public KeyControl digit3Key => this[Key.Digit3];
        public KeyControl digit4Key => this[Key.Digit4];
        public KeyControl digit5Key => this[Key.Digit5];
        public KeyControl digit6Key => this[Key.Digit6];
        public KeyControl eKey => this[Key.E];
        public KeyControl jKey => this[Key.J];
        public KeyControl lKey => this[Key.L];
        public KeyControl qKey => this[Key.Q];
        public KeyControl rKey => this[Key.R];
        public KeyControl tKey => this[Key.T];
        public KeyControl vKey => this[Key.V];
        public KeyControl f1Key => this[Key.F1];
        public KeyControl f2Key => this[Key.F2];
        public KeyControl f3Key => this[Key.F3];
        public KeyControl f4Key => this[Key.F4];
        public KeyControl f7Key => this[Key.F7];
        public KeyControl f8Key => this[Key.F8];
        internal void EndFrame() { foreach (var k in keys) k.EndFrame(); }
    }

    public class Pointer : InputDevice
    {
        public Vector2Control position { get; } = new() { name = "position" };
        public Vector2Control delta { get; } = new() { name = "delta" };
        internal void Move(Vector2 to) { delta.value += to - position.value; position.value = to; }
    }

    public sealed class Mouse : Pointer
    {
        /// <summary>
        /// Never null in this stub, unlike Unity, where current is null while no mouse is
        /// connected.
        /// </summary>
        public static Mouse current { get; internal set; } = new();
        public ButtonControl leftButton { get; } = new() { name = "leftButton" };
        public ButtonControl rightButton { get; } = new() { name = "rightButton" };
        public ButtonControl middleButton { get; } = new() { name = "middleButton" };
        public Vector2Control scroll { get; } = new() { name = "scroll" };
        internal void EndFrame()
        {
            leftButton.EndFrame(); rightButton.EndFrame(); middleButton.EndFrame();
            delta.value = scroll.value = Vector2.zero;
        }
    }
}
