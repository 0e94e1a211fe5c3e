// Stand-in for the Unity engine (not the real engine): frame time, from a real clock. The values
// are taken at the start of each frame; realtimeSinceStartup is read live.
using System.Diagnostics;

namespace UnityEngine
{
    public static class Time
    {
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        private static float _frameStart = -1f;

        public static float timeScale { get; set; } = 1f;

        public static float time { get; private set; }

        public static float deltaTime { get; private set; }

        public static float unscaledTime { get; private set; }

        public static float unscaledDeltaTime { get; private set; }

        public static int frameCount { get; private set; }

        public static float realtimeSinceStartup => (float)Clock.Elapsed.TotalSeconds;

        internal static void BeginFrame()
        {
            var now = realtimeSinceStartup;
            unscaledDeltaTime = _frameStart < 0f ? 0f : now - _frameStart;
            _frameStart = now;
            unscaledTime += unscaledDeltaTime;
            deltaTime = unscaledDeltaTime * timeScale;
            time += deltaTime;
            frameCount++;
        }
    }
}
