// Stand-in for the Unity engine (modules Scripting, Assertions, Profiling, Analytics), written from the project's callers.
using System;

namespace UnityEngine.Scripting
{
    [AttributeUsage(AttributeTargets.All, Inherited = false)] public class PreserveAttribute : Attribute { }
}

namespace UnityEngine.Assertions
{
    public static class Assert { }
}

namespace UnityEngine.Profiling
{
    public static class Profiler { }
}

namespace UnityEngine.Analytics
{
    public static class Analytics { }
}
