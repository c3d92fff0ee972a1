using System.Diagnostics;
using NAudio.Wave;

namespace Galdanix.ApplicationAudio.Tests;

/// <summary>
/// An application for the stand-ins: a sleep under Name, started through sh so that it is nobody's
/// child here (the helper leaves out its parent's subtree), playing one constant level from its WAV.
/// </summary>
internal sealed class Application : IDisposable
{
    public static readonly string Folder = Directory.CreateTempSubdirectory("application-audio").FullName;

    public Application(string name, float? level)
    {
        var link = Path.Combine(Folder, name);
        if (!File.Exists(link)) File.CreateSymbolicLink(link, "/usr/bin/sleep");
        using var shell = Process.Start(new ProcessStartInfo("sh", ["-c", "\"$0\" 600 >/dev/null 2>&1 & echo $!", link])
        {
            RedirectStandardOutput = true,
        })!;
        ProcessId = uint.Parse(shell.StandardOutput.ReadLine()!);
        if (level is { } value) WriteWav(value);
    }

    public uint ProcessId { get; }

    public string WavPath => Path.Combine(Folder, $"{ProcessId}.wav");

    // Written aside and moved in, so that no reader sees half a file.
    public void WriteWav(float level)
    {
        using (var writer = new WaveFileWriter(WavPath + ".part", WaveFormat.CreateIeeeFloatWaveFormat(48000, 2)))
        {
            writer.WriteSamples(Enumerable.Repeat(level, 9600).ToArray(), 0, 9600);
        }
        File.Move(WavPath + ".part", WavPath, overwrite: true);
    }

    public void Dispose()
    {
        Process.GetProcessById((int)ProcessId).Kill();
        File.Delete(WavPath);
    }

    public static void WaitUntil(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out");
            Thread.Sleep(50);
        }
    }
}
