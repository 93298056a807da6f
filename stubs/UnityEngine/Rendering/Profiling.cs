// Unity stand-in: the profiler API (Unity.Profiling). Markers measure nothing; no recorder is available and recorders read zero.
using System;
using System.Collections.Generic;

namespace Unity.Profiling
{
    public enum ProfilerMarkerDataUnit : byte { TimeNanoseconds = 1 }

    [Flags]
    public enum ProfilerRecorderOptions { WrapAroundWhenCapacityReached = 1 << 3, SumAllSamplesInFrame = 1 << 4 }

    public readonly struct ProfilerCategory { }

    public readonly struct ProfilerMarker
    {
        readonly string name;
        public ProfilerMarker(string name) { this.name = name; }
        public AutoScope Auto() => new AutoScope();

        public readonly struct AutoScope : IDisposable
        {
            public void Dispose() { }
        }
    }

    public struct ProfilerRecorder : IDisposable
    {
        bool valid;

        /// <summary>
        /// Every argument is ignored: the recorder reports Valid until it is disposed, but it never
        /// collects a sample as Unity's would.
        /// </summary>
        public static ProfilerRecorder StartNew(ProfilerCategory category, string statName, int capacity, ProfilerRecorderOptions options) => new ProfilerRecorder { valid = true };

        public bool Valid => valid;
        public int Count => 0;
        public long LastValue => 0;
        public void Dispose() => valid = false;
    }
}

namespace Unity.Profiling.LowLevel.Unsafe
{
    public readonly struct ProfilerRecorderDescription
    {
        public ProfilerCategory Category { get; }
        public string Name { get; }
        public ProfilerMarkerDataUnit UnitType { get; }
    }

    public readonly struct ProfilerRecorderHandle
    {
        // The stand-in profiler publishes no counters.
        public static void GetAvailable(List<ProfilerRecorderHandle> outRecorderHandleList) => outRecorderHandleList.Clear();
        public static ProfilerRecorderDescription GetDescription(ProfilerRecorderHandle handle) => new ProfilerRecorderDescription();
    }
}
