// Stand-in for the Unity engine (module Core), written from the project's callers.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct Plane { }
    public struct Hash128 { }
    public struct Resolution { }
    public static class ColorUtility { }
    public static class StackTraceUtility { }
    public static class SleepTimeout { }
    public static class SystemInfo { }
    public class WWW { }
    public enum TouchScreenKeyboardType { Default, ASCIICapable, NumbersAndPunctuation, URL, NumberPad, PhonePad, NamePhonePad, EmailAddress }
}
