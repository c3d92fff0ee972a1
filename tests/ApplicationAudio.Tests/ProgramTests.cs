using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Galdanix.ApplicationAudio.Tests;

/// <summary>
/// The built program as its caller starts it: commands on stdin, replies on stderr, the mix on stdout.
/// </summary>
public sealed class ProgramTests
{
    private static readonly string Program = Path.Combine(AppContext.BaseDirectory, "ApplicationAudio.dll");

    [Fact]
    public void StartsReadyAndListsSessionsWithTheWindowsApplication()
    {
        using var playing = new Application("tone-quiet", 0.25f);
        using var window = new Application("tone-window", null);
        using var helper = new Helper();
        // The first line reports the same 48000 Hz stereo format as Mixer.Format.
        Assert.Equal("""{"event":"ready","sampleRate":48000,"channels":2}""", helper.NextLine());

        var reply = helper.Send($$"""{"cmd":"sessions","windowHandle":"{{window.ProcessId}}"}""");
        Assert.Contains($$"""{"processId":{{playing.ProcessId}},"exe":"tone-quiet","path":"/usr/bin/sleep","title":"","active":true,"peak":0.25}""", reply);
        Assert.EndsWith($$$"""window":{"processId":{{{window.ProcessId}}},"exe":"tone-window","path":"/usr/bin/sleep","title":"","active":false,"peak":0}}""", reply);
    }

    [Fact]
    public void MixesTheSelectedApplicationsFollowsThemAndStops()
    {
        using var selected = new Application("tone-selected", 0.25f);
        using var other = new Application("tone-other", 0.5f);
        using var helper = new Helper();
        helper.NextLine();

        // The upper-case name is expected to select tone-selected.
        Assert.Equal("""{"event":"mixing","mixing":true}""", helper.Send("""{"cmd":"mix","mode":"Only","names":["TONE-SELECTED"]}"""));
        var targets = $$$"""{"event":"targets","targets":{"{{{selected.ProcessId}}}":"tone-selected"}}""";
        // The targets event comes from the once-a-second refresh, not from the mix reply.
        Assert.Equal(targets, helper.NextLine());
        // A second process with the same name joins the targets. Killing it and deleting its WAV
        // brings the targets back to the first set.
        var second = new Application("tone-selected", 0.125f);
        Assert.Contains($"\"{second.ProcessId}\":", helper.NextLine());
        second.Dispose();
        Assert.Equal(targets, helper.NextLine());

        Assert.Contains($"\"sources\":[{{\"processId\":{selected.ProcessId},", helper.Send("""{"cmd":"stats"}"""));
        Assert.Equal("""{"event":"mixing","mixing":false}""", helper.Send("""{"cmd":"stop"}"""));
        // The selected levels, 0.25 and for a while 0.25 + 0.125, never with the other's 0.5.
        Assert.InRange(helper.Finish().Max(), 0.249f, 0.376f);
    }

    [Fact]
    public void AnswersBadCommandsWithAnErrorAndReadsOn()
    {
        using var helper = new Helper();
        helper.NextLine();
        // Each malformed or invalid line is answered with an error, and the helper keeps reading
        // commands afterwards.
        foreach (var line in new[] { "not json", """{"cmd":"bogus"}""", "{}", """{"cmd":"mix","mode":"loud"}""",
                     """{"cmd":"mix","mode":"only","windowHandle":"0x10"}""" })
        {
            Assert.StartsWith("""{"event":"error","message":""", helper.Send(line));
        }
        Assert.StartsWith("""{"event":"stats","catchUps":0,""", helper.Send("""{"cmd":"stats"}"""));
        // No mix was ever started, so nothing reached stdout.
        Assert.Empty(helper.Finish());
    }

    [Fact]
    public void AppliesAnUpdateAndStartsIt()
    {
        var folder = Directory.CreateTempSubdirectory("application-audio-update").FullName;
        var (source, target) = (Path.Combine(folder, "new"), Path.Combine(folder, "app"));
        File.WriteAllText(target, "old");
        File.WriteAllText(source, "#!/bin/sh\ntouch \"$0.started\"\n");
        File.SetUnixFileMode(source, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        // Without --source the update is refused with exit code 2.
        Assert.Equal(2, Run("--apply-update", "--target", target, "--pid", "999999"));
        // The source is moved over the target and started. Its script touches "$0.started", so the
        // marker appears next to the target path.
        Assert.Equal(0, Run("--apply-update", "--source", source, "--target", target, "--pid", "999999"));
        Assert.False(File.Exists(source));
        Application.WaitUntil(() => File.Exists(target + ".started"));
    }

    private static int Run(params string[] args)
    {
        using var process = Process.Start("dotnet", [Program, .. args]);
        process.WaitForExit();
        return process.ExitCode;
    }

    private sealed class Helper : IDisposable
    {
        private readonly Process process;
        private readonly MemoryStream output = new();
        private readonly Task copy;

        public Helper()
        {
            var info = new ProcessStartInfo("dotnet", [Program])
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            info.Environment["APPLICATION_AUDIO_STANDIN"] = Application.Folder;
            process = Process.Start(info)!;
            // Stdout is drained in the background, so the helper never blocks on a full pipe while
            // writing the mix.
            copy = process.StandardOutput.BaseStream.CopyToAsync(output);
        }

        public string NextLine()
        {
            // Waits at most 10 s, so a missing reply fails the test instead of hanging it.
            var line = process.StandardError.ReadLineAsync();
            Assert.True(line.Wait(TimeSpan.FromSeconds(10)), "no reply");
            return line.Result!;
        }

        public string Send(string line)
        {
            process.StandardInput.WriteLine(line);
            return NextLine();
        }

        /// <summary>
        /// Ends the input and returns the mix that the helper wrote.
        /// </summary>
        public float[] Finish()
        {
            // Closing stdin ends the helper. Waiting for the copy then ensures every written byte
            // is in output before the bytes are read back as floats.
            process.StandardInput.Close();
            process.WaitForExit();
            copy.Wait();
            return MemoryMarshal.Cast<byte, float>(output.ToArray()).ToArray();
        }

        public void Dispose() => process.Kill();
    }
}
