// Stand-in for the Unity engine (not the real engine): the profiler's memory figures, taken from
// the .NET runtime and the process. Nothing is drawn, so there is no graphics memory.
using System;
using System.Diagnostics;

namespace UnityEngine.Profiling
{
    public static class Profiler
    {
        public static bool enabled { get; set; }

        /// <summary>Bytes allocated on the managed heap.</summary>
        public static long GetTotalAllocatedMemoryLong() => GC.GetTotalMemory(false);

        /// <summary>Bytes the process has reserved for itself (private bytes).</summary>
        public static long GetTotalReservedMemoryLong()
        {
            using var process = Process.GetCurrentProcess();
            return process.PrivateMemorySize64;
        }

        public static long GetAllocatedMemoryForGraphicsDriver() => 0;
    }
}
