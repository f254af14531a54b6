// Stand-in for the engine's legacy input (Input, KeyCode, Touch, TouchScreenKeyboard) and
// IMGUI bits (GUI, GUIUtility). Input reads StandIn.InputState, which a driver sets; by default
// nothing is pressed and the mouse is at (0, 0).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.StandIn;

namespace UnityEngine.StandIn
{
    /// <summary>
    /// What the player does, set by a driver or test before a frame. "Down"/"Up" edges last one frame
    /// (cleared at the end of the frame that follows the call).
    /// </summary>
    public static class InputState
    {
        public static Vector3 MousePosition { get; set; }
        /// <summary>The scene object's collider under the pointer (no physics world here: a driver that points at a 3D object sets it; null: none).</summary>
        public static Collider PointedCollider { get; set; }
        public static readonly List<Touch> Touches = new List<Touch>();
        internal static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), down = new HashSet<KeyCode>(), up = new HashSet<KeyCode>();
        static bool hooked;
        internal static void Hook()
        {
            if (hooked) return;
            hooked = true;
            EngineLoop.EndOfFrame += () => { down.Clear(); up.Clear(); };
        }
        public static void Press(KeyCode key) { Hook(); if (held.Add(key)) down.Add(key); }
        public static void Release(KeyCode key) { Hook(); if (held.Remove(key)) up.Add(key); }
        /// <summary>Mouse button n is KeyCode.Mouse0 + n.</summary>
        public static void PressMouse(int button) => Press(KeyCode.Mouse0 + button);
        public static void ReleaseMouse(int button) => Release(KeyCode.Mouse0 + button);
        public static void Reset() { held.Clear(); down.Clear(); up.Clear(); Touches.Clear(); MousePosition = Vector3.zero; PointedCollider = null; }
    }
}

namespace UnityEngine
{
    public static partial class Input
    {
        public static Vector3 mousePosition => InputState.MousePosition;
        public static bool anyKey { get { InputState.Hook(); return InputState.held.Count > 0; } }
        public static bool anyKeyDown { get { InputState.Hook(); return InputState.down.Count > 0; } }
        public static bool GetKey(KeyCode key) { InputState.Hook(); return InputState.held.Contains(key); }
        public static bool GetKeyDown(KeyCode key) { InputState.Hook(); return InputState.down.Contains(key); }
        public static bool GetKeyUp(KeyCode key) { InputState.Hook(); return InputState.up.Contains(key); }
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);
        public static int touchCount => InputState.Touches.Count;
        public static Touch GetTouch(int index) => InputState.Touches[index];
        public static Touch[] touches => InputState.Touches.ToArray();
    }

    public enum TouchPhase { Began, Moved, Stationary, Ended, Canceled }

    public partial struct Touch
    {
        public int fingerId { get; set; }
        public Vector2 position { get; set; }
        public Vector2 deltaPosition { get; set; }
        public int tapCount { get; set; }
        public TouchPhase phase { get; set; }
    }

    public partial class TouchScreenKeyboard
    {
        /// <summary>
        /// In this stub the on-screen keyboard is always reported hidden, whereas Unity reports
        /// whether the touch keyboard is currently shown on platforms that have one.
        /// </summary>
        public static bool visible => false;
        public static Rect area => Rect.zero;
        /// <summary>
        /// Always false here, whereas Unity reports true on platforms with a touch-screen keyboard,
        /// such as mobile devices.
        /// </summary>
        public static bool isSupported => false;
    }

    public static partial class GUIUtility
    {
        /// <summary>The clipboard: held in memory.</summary>
        public static string systemCopyBuffer { get; set; } = "";
    }

    /// <summary>Immediate-mode GUI: nothing is drawn and no button is ever clicked.</summary>
    public static partial class GUI
    {
        public static bool Button(Rect position, string text) => false;
        public static void Label(Rect position, string text) { }
    }

    public partial class RectOffset
    {
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Delete = 127, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Keypad0 = 256, Keypad1 = 257, Keypad2 = 258, Keypad3 = 259, Keypad4 = 260, Keypad5 = 261, Keypad6 = 262, Keypad7 = 263, Keypad8 = 264, Keypad9 = 265,
        KeypadPeriod = 266, KeypadDivide = 267, KeypadMultiply = 268, KeypadMinus = 269, KeypadPlus = 270, KeypadEnter = 271, KeypadEquals = 272,
        UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276, Insert = 277, Home = 278, End = 279, PageUp = 280, PageDown = 281,
        F1 = 282, F2 = 283, F3 = 284, F4 = 285, F5 = 286, F6 = 287, F7 = 288, F8 = 289, F9 = 290, F10 = 291, F11 = 292, F12 = 293, F13 = 294, F14 = 295, F15 = 296,
        Alpha0 = 48, Alpha1 = 49, Alpha2 = 50, Alpha3 = 51, Alpha4 = 52, Alpha5 = 53, Alpha6 = 54, Alpha7 = 55, Alpha8 = 56, Alpha9 = 57,
        Exclaim = 33, DoubleQuote = 34, Hash = 35, Dollar = 36, Percent = 37, Ampersand = 38, Quote = 39, LeftParen = 40, RightParen = 41, Asterisk = 42,
        Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47, Colon = 58, Semicolon = 59, Less = 60, Equals = 61, Greater = 62, Question = 63, At = 64,
        LeftBracket = 91, Backslash = 92, RightBracket = 93, Caret = 94, Underscore = 95, BackQuote = 96,
        A = 97, B = 98, C = 99, D = 100, E = 101, F = 102, G = 103, H = 104, I = 105, J = 106, K = 107, L = 108, M = 109, N = 110, O = 111, P = 112,
        Q = 113, R = 114, S = 115, T = 116, U = 117, V = 118, W = 119, X = 120, Y = 121, Z = 122,
        LeftCurlyBracket = 123, Pipe = 124, RightCurlyBracket = 125, Tilde = 126,
        Numlock = 300, CapsLock = 301, ScrollLock = 302, RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308,
        RightApple = 309, RightCommand = 309, LeftApple = 310, LeftCommand = 310, LeftWindows = 311, RightWindows = 312, AltGr = 313,
        Help = 315, Print = 316, SysReq = 317, Break = 318, Menu = 319,
        Mouse0 = 323, Mouse1 = 324, Mouse2 = 325, Mouse3 = 326, Mouse4 = 327, Mouse5 = 328, Mouse6 = 329,
        JoystickButton0 = 330, JoystickButton1 = 331, JoystickButton2 = 332, JoystickButton3 = 333, JoystickButton4 = 334, JoystickButton5 = 335,
        JoystickButton6 = 336, JoystickButton7 = 337, JoystickButton8 = 338, JoystickButton9 = 339, JoystickButton10 = 340, JoystickButton11 = 341,
        JoystickButton12 = 342, JoystickButton13 = 343, JoystickButton14 = 344, JoystickButton15 = 345, JoystickButton16 = 346, JoystickButton17 = 347,
        JoystickButton18 = 348, JoystickButton19 = 349,
    }
}
