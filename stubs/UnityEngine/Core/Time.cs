// Stand-in for UnityEngine.Time: frame times advanced by EngineLoop.RunFrame (simulated frames);
// realtimeSinceStartup is the wall clock, as in Unity.
using System.Diagnostics;

namespace UnityEngine
{
    public static class Time
    {
        /// <summary>
        /// The clock starts when this class is first initialized, so realtimeSinceStartup counts
        /// from then and not from player start as in Unity.
        /// </summary>
        static readonly Stopwatch s_clock = Stopwatch.StartNew();
        internal static bool s_inFixedTimeStep;
        static float s_deltaTime, s_unscaledDeltaTime;

        static double s_time, s_unscaledTime;
        public static float time { get { return (float)s_time; } }
        public static double timeAsDouble { get { return s_time; } }
        public static float deltaTime { get { return s_inFixedTimeStep ? fixedDeltaTime : s_deltaTime; } }
        public static float unscaledTime { get { return (float)s_unscaledTime; } }
        public static float fixedTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float maximumDeltaTime { get; set; } = 0.3333333f;
        /// <summary>
        /// This stub keeps any value, negatives included, while Unity rejects a timeScale outside 0
        /// to 100 with an error.
        /// </summary>
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }
        public static float realtimeSinceStartup { get { return (float)s_clock.Elapsed.TotalSeconds; } }
        public static double realtimeSinceStartupAsDouble { get { return s_clock.Elapsed.TotalSeconds; } }
        static float s_levelLoadTime;

        internal static void BeginFrame(float dt)
        {
            frameCount++;
            s_unscaledDeltaTime = dt;
            s_deltaTime = System.Math.Min(dt, maximumDeltaTime) * timeScale;
            s_unscaledTime += dt;
            s_time += s_deltaTime;
        }
        internal static void LevelLoaded() { s_levelLoadTime = time; }
    }
}
