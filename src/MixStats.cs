/*
 * Immutable diagnostic snapshots: one record holds a single source's buffer counters, and the
 * other holds mixer-wide counters plus an array of per-source records.
 */
namespace Galdanix.ApplicationAudio
{
    /// <summary>
    /// Per-source and aggregate counters for mix diagnostics.
    /// </summary>
    internal sealed record MixSourceStats(
        uint ProcessId,
        string Exe,
        long Underruns,
        long Trims,
        long TrimmedFrames,
        int BufferedMs,
        double Rate);

    internal sealed record MixStats(
        long CatchUps,
        long CatchUpDroppedFrames,
        long SlowWrites,
        double MaxWriteMs,
        long Restarts,
        long FailedStarts,
        MixSourceStats[] Sources);
}
