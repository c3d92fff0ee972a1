using System.Runtime.Versioning;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;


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
internal sealed record SessionListStatus(string Event, SessionItem[] Items, SessionItem? Window);
/// <summary>
/// Names and WindowHandle select the programs Mode applies to.
/// </summary>
internal sealed record MixCommandInput(string Cmd, string Mode, string[] Names, string WindowHandle);
internal sealed record ReadyStatus(string Event, int SampleRate, int Channels);
internal sealed record ErrorStatus(string Event, string Message);
internal sealed record MixingStatus(string Event, bool Mixing);
/// <summary>
/// Targets maps each captured process ID to its exe name.
/// </summary>
internal sealed record TargetsStatus(string Event, IReadOnlyDictionary<uint, string> Targets);
internal sealed record AudioSessionInfo(uint ProcessId, bool Active, float Peak);

/// <summary>
/// What the default render endpoint knows of the processes that play audio.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class MixAccess
{
    /// <summary>
    /// One entry a process, the system-sounds session left out; a process with several sessions
    /// is active when any of them is, at the loudest peak.
    /// </summary>
    public static List<AudioSessionInfo> ListSessions()
    {
        using var enumerator = new MMDeviceEnumerator();
        using var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
        var sessions = device.AudioSessionManager.Sessions;
        var byProcess = new Dictionary<uint, AudioSessionInfo>();
        for (var i = 0; i < sessions.Count; i++)
        {
            var session = sessions[i];
            if (session.IsSystemSoundsSession) continue;
            var processId = session.GetProcessID;
            var active = session.State == AudioSessionState.AudioSessionStateActive;
            var peak = session.AudioMeterInformation.MasterPeakValue;
            byProcess[processId] = byProcess.TryGetValue(processId, out var seen)
                ? new AudioSessionInfo(processId, seen.Active || active, Math.Max(seen.Peak, peak))
                : new AudioSessionInfo(processId, active, peak);
        }
        return byProcess.Values.ToList();
    }

    /// <summary>
    /// Path stays empty where the process denies reading its main module; without a session the
    /// item is inactive at peak 0.
    /// </summary>
    public static SessionItem Describe(uint processId, ProcessTree tree, AudioSessionInfo? session)
    {
        string path = string.Empty, title = string.Empty;
        try
        {
            using var process = System.Diagnostics.Process.GetProcessById((int)processId);
            title = process.MainWindowTitle;
            path = process.MainModule?.FileName ?? string.Empty;
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
        }
        return new SessionItem(processId, tree.Find(processId)?.ExeName ?? string.Empty, path, title,
            session?.Active ?? false, session?.Peak ?? 0);
    }
}
