/*
 * Tests which audio sessions get picked for mixing, how ancestor walks through the process tree
 * end, and how the stereo jitter buffer handles priming, overflow and underrun. A fixed process
 * tree and a session list that includes process 99, which has no process, feed a helper that
 * resolves targets and returns their process ids in sorted order.
 */
namespace Galdanix.ApplicationAudio.Tests;

public sealed class RulesTests
{
    private const uint Self = 30, Helper = 31;

    // 99 is a session whose process has gone.
    private static readonly ProcessTree Tree = new([
        new(1, 0, "explorer.exe"), new(10, 1, "host.exe"), new(11, 10, "game.exe"), new(20, 1, "music.exe"),
        new(Self, 1, "app.exe"), new(Helper, Self, "helper.exe"), new(32, Self, "overlay.exe"), new(40, 1, "chat.exe"),
    ]);

    /// <summary>
    /// Every session differs only in its process id, so each result depends on the rules alone.
    /// </summary>
    private static readonly AudioSessionInfo[] Sessions =
        [.. new uint[] { 10, 11, 20, Helper, 32, 99 }.Select(id => new AudioSessionInfo(id, true, 0.5f))];

    /// <summary>
    /// The helper id is always Helper, but the self id varies; passing 0 shows what is dropped only
    /// because of the self subtree.
    /// </summary>
    private static uint[] Resolve(MixMode mode, uint? window, uint self, params string[] names) =>
        [.. MixTargets.Resolve(new MixConfig(mode, new HashSet<string>(names, StringComparer.OrdinalIgnoreCase), window),
            Tree, Sessions, self, Helper).Keys.Order()];

    [Fact]
    public void AllExceptDropsTheNamedProgramsTheirAncestorsTheSelfSubtreeAndStaleSessions()
    {
        // Excluding game.exe also drops its ancestor host.exe (10), the self subtree drops 31 and
        // 32, and 99 is stale, leaving only 20.
        Assert.Equal([20u], Resolve(MixMode.AllExcept, null, Self, "GAME.EXE"));
        Assert.Equal([20u, 32u], Resolve(MixMode.AllExcept, null, 0, "game.exe"));
    }

    [Fact]
    public void OnlyTakesTheNamedSessionsAndTheWindowsProcessButNeverTheHelperOrTheSelfSubtree()
    {
        // overlay.exe (32) sits under Self and is dropped, helper.exe is never taken, and 40 comes
        // from the window argument.
        Assert.Equal([20u, 40u], Resolve(MixMode.Only, 40, Self, "music.exe", "overlay.exe", "helper.exe"));
        Assert.Equal([20u, 32u, 40u], Resolve(MixMode.Only, 40, 0, "music.exe", "overlay.exe", "helper.exe"));
    }

    [Fact]
    public void ATargetNestedUnderAnotherIsSkipped()
    {
        // The window's process 11 is nested under the named host.exe (10), so only 10 is kept.
        Assert.Equal([10u], Resolve(MixMode.Only, 11, Self, "host.exe"));
    }

    [Fact]
    public void AncestorsEndAtALoopAndAtAMissingParent()
    {
        var tree = new ProcessTree([new(5, 7, "a"), new(6, 5, "b"), new(7, 6, "c"), new(8, 100, "d")]);

        // From 6 the walk visits 5, then 7, and stops when it would return to 6; 8's parent 100 is
        // missing, so its list is empty.
        Assert.Equal([5u, 7u], tree.Ancestors(6));
        Assert.Empty(tree.Ancestors(8));
        // A process counts as its own descendant, but not of a parent missing from the tree.
        Assert.True(tree.IsDescendantOf(6, 7) && tree.IsDescendantOf(8, 8) && !tree.IsDescendantOf(8, 100));
    }

    [Fact]
    public void TheBufferIsSilentUntilPrimedThenFadesIn()
    {
        var buffer = new StereoJitterBuffer();
        var mix = new float[960];
        // One frame short of TargetFrames is not enough to prime the buffer, so the mix stays
        // silent.
        buffer.Write(Level(StereoJitterBuffer.TargetFrames - 1), silent: false);
        buffer.MixInto(mix);
        Assert.All(mix, sample => Assert.Equal(0f, sample));

        buffer.Write(Level(1), silent: false);
        buffer.MixInto(mix);
        // The 960-sample mix holds 480 stereo frames, fading in from zero to full level.
        Assert.Equal(0f, mix[0]);
        Assert.Equal(1f, mix[^1], 0.01f);
    }

    [Fact]
    public void AnOverflowTrimsToTheTargetAndIsCounted()
    {
        var buffer = new StereoJitterBuffer();
        buffer.Write(Level(14401), silent: false);

        // Writing 14401 frames at once trims the buffer to TargetFrames and counts the excess as
        // dropped.
        Assert.Equal((1, 14401 - StereoJitterBuffer.TargetFrames, StereoJitterBuffer.TargetFrames),
            (buffer.Overflows, buffer.DroppedFrames, buffer.BufferedFrames));
    }

    [Fact]
    public void AnUnderrunFadesOutIsCountedAndWaitsToBePrimedAgain()
    {
        var buffer = new StereoJitterBuffer();
        buffer.Write(Level(StereoJitterBuffer.TargetFrames), silent: false);
        var mix = new float[960];
        while (buffer.Underruns == 0)
        {
            Array.Clear(mix);
            buffer.MixInto(mix);
        }

        var played = mix.Count(sample => sample > 0);
        Assert.InRange(played, 2, 959);
        // The last partial block fades down and then stays at zero.
        Assert.True(mix[0] > mix[played - 1] && mix[played..].All(sample => sample == 0));
        buffer.Write(Level(480), silent: false);
        Array.Clear(mix);
        buffer.MixInto(mix);
        // After an underrun, 480 new frames do not re-prime the buffer, so the output stays
        // silent.
        Assert.All(mix, sample => Assert.Equal(0f, sample));
    }

    /// <summary>
    /// Interleaved stereo at full level, with two samples per frame.
    /// </summary>
    private static float[] Level(int frames) => Enumerable.Repeat(1f, frames * 2).ToArray();
}
