using System.Text.Json;
using System.Text.Json.Serialization;
using System.Runtime.Versioning;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using NAudio.Wave;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.Marshalling;


namespace Galdanix.ApplicationAudio;

/// <summary>
/// Running mixer counters; CatchUpDroppedFrames counts frames discarded during catch-ups, and
/// MaxWriteMs keeps the slowest write seen.
/// </summary>
internal sealed record StatsStatus(
    string Event,
    long CatchUps,
    long CatchUpDroppedFrames,
    long SlowWrites,
    double MaxWriteMs,
    long Restarts,
    long FailedStarts,
    MixSourceStats[] Sources);
/// <summary>
/// Peak is the session's current level and Active whether it is playing.
/// </summary>
internal sealed record SessionItem(
    uint ProcessId,
    string Exe,
    string Path,
    string Title,
    bool Active,
    float Peak);
internal sealed record SessionListStatus(string Event, SessionItem[] Items, SessionItem Window);
/// <summary>
/// Names and WindowHandle select the programs Mode applies to.
/// </summary>
internal sealed record MixCommandInput(string Cmd, string Mode, string[] Names, string WindowHandle);
