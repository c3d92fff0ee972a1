/*
 * Runs in one of two modes picked by the first argument: with the update command it hands off to
 * the installer and returns its exit code; otherwise it runs a command loop. The loop reads one
 * JSON command per line from standard input and writes one JSON reply per line to standard error,
 * while mixed audio goes to the standard output stream. A single mixer is created on the first
 * "mix", reused by later ones, and disposed on "stop" or when input ends. Replies can also come
 * from the mixer's own callback, so every reply goes through one locked writer.
 */
using System.Globalization;
using System.Runtime.Versioning;
using System.Text.Json;

namespace Galdanix.ApplicationAudio;

internal enum MixMode
{
    AllExcept,
    Only,
}

/// <summary>
/// Runs the helper, or with <see cref="UpdateInstaller.CommandName"/> first installs an update.
/// </summary>
[SupportedOSPlatform("windows10.0.19041.0")]
internal static class Program
{
    private static async Task<int> Main(string[] args)
    {
        if (args.Length > 0 && args[0] == UpdateInstaller.CommandName) return UpdateInstaller.Run(args);
        await RunHelperAsync(Console.In, Console.Error, Console.OpenStandardOutput());
        return 0;
    }

    /// <summary>
    /// Answers one JSON command a line until the input ends; each reply is one JSON line on status,
    /// and the mix goes to output.
    /// </summary>
    private static async Task RunHelperAsync(TextReader input, TextWriter status, Stream output)
    {
        Mixer? mixer = null;
        // Before any command is read, announces the sample rate and channel count of the audio
        // that will appear on the output stream.
        Send(new ReadyStatus("ready", Mixer.Format.SampleRate, Mixer.Format.Channels));
        while (await input.ReadLineAsync() is { } line)
        {
            try
            {
                var command = JsonSerializer.Deserialize(line, ApplicationAudioJsonContext.Default.MixCommandInput);
                // A JSON literal null deserializes to a null command, which falls to the default
                // case and is reported as an unknown cmd with an empty name.
                switch (command?.Cmd)
                {
                    case "sessions":
                        var window = WindowProcessId(command.WindowHandle);
                        var tree = ProcessTree.Capture();
                        var sessions = MixAccess.ListSessions();
                        // All sessions are described against one process tree snapshot. The
                        // window's process is described even when no session belongs to it; in
                        // that case Find finds no match and returns a default.
                        Send(new SessionListStatus("sessions",
                            sessions.Select(session => MixAccess.Describe(session.ProcessId, tree, session)).ToArray(),
                            window is { } windowId
                                ? MixAccess.Describe(windowId, tree, sessions.Find(session => session.ProcessId == windowId))
                                : null));
                        break;
                    case "mix":
                        // TryParse also accepts numeric text, so "7" would parse to an undefined
                        // MixMode; IsDefined rejects that, while "only" or "ALLEXCEPT" pass in any
                        // letter case.
                        if (!Enum.TryParse(command.Mode, ignoreCase: true, out MixMode mode) || !Enum.IsDefined(mode))
                            throw new FormatException($"bad mode '{command.Mode}'");
                        // Missing names become an empty set, and names match case-insensitively.
                        var config = new MixConfig(mode,
                            new HashSet<string>(command.Names ?? [], StringComparer.OrdinalIgnoreCase),
                            WindowProcessId(command.WindowHandle));
                        // The mixer is kept for later mixes, and its callback reports target
                        // changes outside any command.
                        mixer ??= new Mixer(output, targets => Send(new TargetsStatus("targets", targets)));
                        var resolved = await mixer.ApplyAsync(config);
                        Send(new MixingStatus("mixing", true));
                        Send(new TargetsStatus("targets", resolved));
                        break;
                    case "stop":
                        // Replies mixing false even when no mixer was running.
                        mixer?.Dispose();
                        mixer = null;
                        Send(new MixingStatus("mixing", false));
                        break;
                    case "stats":
                        // Without a mixer, every counter is zero and the source list is empty.
                        var stats = mixer?.Stats() ?? new MixStats(0, 0, 0, 0, 0, 0, []);
                        Send(new StatsStatus("stats", stats.CatchUps, stats.CatchUpDroppedFrames, stats.SlowWrites,
                            stats.MaxWriteMs, stats.Restarts, stats.FailedStarts, stats.Sources));
                        break;
                    default:
                        throw new FormatException($"unknown cmd '{command?.Cmd}'");
                }
            }
            catch (Exception exception) when (exception is JsonException or FormatException)
            {
                Send(new ErrorStatus("error", exception.Message));
            }
        }
        mixer?.Dispose();

        // The mixer's refresh sends too, so each line is written whole under the lock.
        void Send(object reply)
        {
            lock (status)
            {
                status.WriteLine(JsonSerializer.Serialize(reply, reply.GetType(), ApplicationAudioJsonContext.Default));
                status.Flush();
            }
        }
    }

    /// <summary>
    /// The process of a decimal window handle; null without one.
    /// </summary>
    private static uint? WindowProcessId(string? handle)
    {
        if (handle is null) return null;
        // NumberStyles.None accepts plain digits only, so "-1", " 5" or "0x10" fail. A handle
        // whose process id comes back as 0 is rejected the same way.
        if (!nint.TryParse(handle, NumberStyles.None, CultureInfo.InvariantCulture, out var window) ||
            NativeMethods.GetWindowProcessId(window) is not (> 0 and var processId))
            throw new FormatException($"bad windowHandle '{handle}'");
        return processId;
    }
}
