// Stand-in for UnityEngine's Time (engine stand-in): clocks advanced by the stand-in frame loop (EngineLoop),
// not by the wall clock.
namespace UnityEngine
{
    public static partial class Time
    {
        private static float s_TimeScale = 1f;

        internal static double s_Time;
        internal static double s_UnscaledTime;
        internal static double s_Realtime;
        internal static double s_FixedTime;
        internal static double s_LevelLoadTime;
        internal static float s_DeltaTime;
        internal static float s_UnscaledDeltaTime;
        internal static int s_FrameCount;
        internal static bool s_InFixedStep;

        /// <summary>
        /// smoothDeltaTime returns the raw frame delta here, unlike Unity, which returns a smoothed
        /// average of recent deltas.
        /// </summary>
        public static float time { get { return s_InFixedStep ? (float)s_FixedTime : (float)s_Time; } }
        public static double timeAsDouble { get { return s_InFixedStep ? s_FixedTime : s_Time; } }
        public static float deltaTime { get { return s_InFixedStep ? fixedDeltaTime : s_DeltaTime; } }
        public static float unscaledTime { get { return (float)s_UnscaledTime; } }
        public static double unscaledTimeAsDouble { get { return s_UnscaledTime; } }
        public static float unscaledDeltaTime { get { return s_UnscaledDeltaTime; } }
        public static float realtimeSinceStartup { get { return (float)s_Realtime; } }
        public static double realtimeSinceStartupAsDouble { get { return s_Realtime; } }
        public static float fixedTime { get { return (float)s_FixedTime; } }
        public static double fixedTimeAsDouble { get { return s_FixedTime; } }
        public static float fixedUnscaledTime { get { return (float)s_FixedTime; } }
        public static float timeSinceLevelLoad { get { return (float)(s_Time - s_LevelLoadTime); } }
        public static int frameCount { get { return s_FrameCount; } }
        public static float smoothDeltaTime { get { return s_DeltaTime; } }
        public static bool inFixedTimeStep { get { return s_InFixedStep; } }

        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float maximumDeltaTime { get; set; } = 0.3333333f;
        public static float captureDeltaTime { get; set; }

        public static int captureFramerate
        {
            get { return captureDeltaTime > 0f ? Mathf.RoundToInt(1f / captureDeltaTime) : 0; }
            set { captureDeltaTime = value > 0 ? 1f / value : 0f; }
        }

        public static float timeScale
        {
            get { return s_TimeScale; }
            set { s_TimeScale = value < 0f ? 0f : value; }
        }
    }
}
