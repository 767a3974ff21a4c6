// Stand-in for Unity's profiling namespace (Unity.Profiling): src/ only imports it, so one empty type keeps it alive.
namespace Unity.Profiling;

public struct ProfilerMarker { }
