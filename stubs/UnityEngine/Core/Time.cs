// Stand-in for the Unity engine (module Core): Time, advanced by EngineLoop.Step, written from the project's callers.
namespace UnityEngine
{
    public static class Time
    {
        static float s_Time, s_Delta = 0.02f, s_Unscaled, s_UnscaledDelta = 0.02f, s_Smooth = 0.02f, s_FixedTime, s_Real;
        internal static bool s_InFixed;
        public static float time => s_InFixed ? s_FixedTime : s_Time;
        public static float deltaTime => s_InFixed ? fixedDeltaTime : s_Delta;
        public static float unscaledTime => s_Unscaled;
        public static float unscaledDeltaTime => s_UnscaledDelta;
        public static float smoothDeltaTime => s_Smooth;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }
        /// <summary>
        /// This grows only by the dt passed to Advance, while Unity's value reads the real clock.
        /// </summary>
        public static float realtimeSinceStartup => s_Real;

        internal static void Advance(float dt)
        {
            frameCount++;
            s_UnscaledDelta = dt; s_Unscaled += dt; s_Real += dt;
            // The cap is fixed here; Unity's maximumDeltaTime defaults to this value but can be
            // set.
            s_Delta = Mathf.Min(dt, 0.3333333f) * timeScale;
            s_Time += s_Delta;
            s_Smooth += (s_Delta - s_Smooth) * 0.2f;
        }
        internal static void FixedStep() { s_InFixed = true; s_FixedTime += fixedDeltaTime; }
        internal static void ResetTime()
        {
            s_Time = s_Unscaled = s_FixedTime = s_Real = 0f;
            s_Delta = s_UnscaledDelta = s_Smooth = 0.02f;
            frameCount = 0; timeScale = 1f; fixedDeltaTime = 0.02f; s_InFixed = false;
        }
    }
}
