namespace Galdanix.ApplicationAudio.Tests;

public sealed class MixerTests
{
    private static readonly IReadOnlySet<string> NoNames = new HashSet<string>();

    public MixerTests() => Environment.SetEnvironmentVariable("APPLICATION_AUDIO_STANDIN", Application.Folder);

    [Fact]
    public void SlowWritesAreCountedAndTheLoopCatchesUp()
    {
        // The first write takes 150 ms, so the next block is 140 ms behind. That exceeds MaxLag
        // and drops 14 blocks, 6720 frames, which meets the 4800 asserted below.
        using var mixer = new Mixer(new SlowStream(), _ => { });
        Application.WaitUntil(() => mixer.Stats().CatchUps > 0);

        var stats = mixer.Stats();
        Assert.True(stats.SlowWrites > 0);
        Assert.True(stats.MaxWriteMs >= 150);
        Assert.True(stats.CatchUpDroppedFrames >= 480 * 10);
    }

    [Fact]
    public async Task AStoppedSourceIsRestartedAndAFailedStartTriedAgain()
    {
        using var window = new Application("tone-restart", 0.5f);
        using var mixer = new Mixer(Stream.Null, _ => { });
        Assert.Equal([window.ProcessId], (await mixer.ApplyAsync(new MixConfig(MixMode.Only, NoNames, window.ProcessId))).Keys);
        Assert.Single(mixer.Stats().Sources);

        File.Delete(window.WavPath);
        Application.WaitUntil(() => mixer.Stats() is { Restarts: 1, FailedStarts: > 0, Sources: [] });
        window.WriteWav(0.5f);
        Application.WaitUntil(() => mixer.Stats().Sources.Length == 1);
    }

    private sealed class SlowStream : MemoryStream
    {
        public override void Write(ReadOnlySpan<byte> buffer) => Thread.Sleep(150);
    }
}
