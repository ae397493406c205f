// Stand-in for the Unity engine (modules Input, IMGUI): no input device is attached, written from the project's callers.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode { None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32, Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9, A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z, Delete = 127, Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9, UpArrow = 273, DownArrow, RightArrow, LeftArrow, PageUp = 280, PageDown, F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt, RightCommand = 309, RightApple = 309, LeftCommand = 310, LeftApple = 310, Mouse0 = 323, Mouse1, Mouse2 }
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8 }

    /// <summary>No input device is attached: no key, button or touch is ever pressed and axes read 0.</summary>
    public static class Input
    {
        public static Vector3 mousePosition => Vector3.zero;
        public static bool mousePresent => false;
        public static bool anyKeyDown => false;
        public static int touchCount => 0;
        public static float GetAxis(string axisName) => 0f;
        public static bool GetButtonDown(string buttonName) => false;
        public static bool GetKey(KeyCode key) => false;
        public static bool GetKeyDown(KeyCode key) => false;
        public static bool GetKeyUp(KeyCode key) => false;
        public static bool GetKey(string name) => false;
        public static bool GetKeyDown(string name) => false;
        public static bool GetKeyUp(string name) => false;
        public static bool GetMouseButton(int button) => false;
        public static bool GetMouseButtonDown(int button) => false;
        public static bool GetMouseButtonUp(int button) => false;
    }

    public static class Cursor { public static bool visible { get; set; } = true; }

    /// <summary>The current IMGUI event; null outside OnGUI, which the stand-in never calls.</summary>
    public sealed class Event
    {
        public static Event current { get; set; }
        public EventType type { get; set; }
        public Vector2 delta { get; set; }
    }

    public static class GUIUtility { public static string systemCopyBuffer { get; set; } = ""; }
}
