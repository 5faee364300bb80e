using System.Runtime.InteropServices;

namespace LanveLin.Core;

/// <summary>Read-only facts about this machine. TotalRamBytes is 0 when the platform does not report it. Local inference uses the CPU backend.</summary>
public sealed record DetectedHardwareFacts(string Architecture, int LogicalProcessors, long TotalRamBytes, IReadOnlyList<string> Backends);

/// <summary>Captures the machine facts that model admission, onboarding and diagnostics read.</summary>
public class HardwareProfiler
{
    public DetectedHardwareFacts Capture() => new(
        RuntimeInformation.OSArchitecture.ToString(),
        Environment.ProcessorCount,
        Math.Max(0, GC.GetGCMemoryInfo().TotalAvailableMemoryBytes),
        ["cpu"]);
}

/// <summary>The same capture under the name the onboarding and class-one health callers use.</summary>
public sealed class HardwareCapabilityProfiler : HardwareProfiler;
