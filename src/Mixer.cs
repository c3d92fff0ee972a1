/*
 * Keeps a dedicated background thread writing the mix to the output stream in 10 ms blocks of 48
 * kHz stereo float, paced by a stopwatch. An async loop refreshes the targets once a second
 * through RefreshAsync, which ApplyAsync also calls. RefreshAsync resolves the targets, starts and
 * stops sources, and reports whether the target set changed. The sources dictionary and all
 * statistics counters are shared between these paths under gate, and refreshGate lets only one
 * refresh run at a time. Dispose cancels both loops and waits for them before it disposes the
 * sources.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using NAudio.Wave;

namespace Galdanix.ApplicationAudio;

/// <summary>
/// Captures the targets of a mix config, keeps them in step with the running processes, and writes
/// their mix to the output in real time.
/// </summary>
[SupportedOSPlatform("windows10.0.19041.0")]
internal sealed class Mixer : IDisposable
{
    /// <summary>
    /// Float stereo means 8 bytes per frame, so one block of BlockFrames is 480 × 8 = 3840 bytes on
    /// the output.
    /// </summary>
    public static readonly WaveFormat Format = WaveFormat.CreateIeeeFloatWaveFormat(48000, 2);
    /// <summary>
    /// 480 frames at 48000 Hz are exactly BlockTime, so changing one of them needs the other to
    /// change too.
    /// </summary>
    private const int BlockFrames = 480;
    private static readonly TimeSpan BlockTime = TimeSpan.FromMilliseconds(10);
    private static readonly TimeSpan MaxLag = TimeSpan.FromMilliseconds(100);
    private static readonly TimeSpan RefreshInterval = TimeSpan.FromSeconds(1);
    private readonly Stream output;
    private readonly Action<IReadOnlyDictionary<uint, string>> targetsChanged;
    private readonly Dictionary<uint, MixSource> sources = new();
    private readonly object gate = new();
    /// <summary>
    /// Serialises ApplyAsync and the timer loop, so two refreshes never both find a process without
    /// a source and start it twice.
    /// </summary>
    private readonly SemaphoreSlim refreshGate = new(1, 1);
    private readonly CancellationTokenSource stop = new();
    private readonly Thread thread;
    private readonly Task refreshLoop;
    // Captures nothing until the first config is applied.
    private MixConfig config = new(MixMode.Only, new HashSet<string>(), null);
    private IReadOnlyDictionary<uint, string> targets = new Dictionary<uint, string>();
    private long catchUps, catchUpDroppedFrames, slowWrites, restarts, failedStarts;
    private double maxWriteMs;

    /// <summary>
    /// targetsChanged hears of every change of the target set that the once-a-second refresh finds.
    /// </summary>
    public Mixer(Stream output, Action<IReadOnlyDictionary<uint, string>> targetsChanged)
    {
        this.output = output;
        this.targetsChanged = targetsChanged;
        thread = new Thread(WriteLoop) { IsBackground = true, Name = "Mixer" };
        thread.Start();
        refreshLoop = RefreshLoopAsync();
    }

    /// <summary>
    /// Takes a new config at once and returns the targets it resolves to.
    /// </summary>
    public async Task<IReadOnlyDictionary<uint, string>> ApplyAsync(MixConfig config)
    {
        // The periodic refresh reads this field too, so the new config also stays in force for
        // later refreshes.
        this.config = config;
        await RefreshAsync();
        return targets;
    }

    public MixStats Stats()
    {
        lock (gate)
        {
            return new MixStats(catchUps, catchUpDroppedFrames, slowWrites, maxWriteMs, restarts, failedStarts,
                sources.Values.Select(source => source.Snapshot()).ToArray());
        }
    }

    public void Dispose()
    {
        // Cancelling first wakes the write loop's wait and the refresh delay. Joining the thread
        // and waiting for the refresh before clearing means no Mix runs on, and no refresh adds
        // to, the disposed sources.
        stop.Cancel();
        thread.Join();
        refreshLoop.Wait();
        lock (gate)
        {
            foreach (var source in sources.Values) source.Dispose();
            sources.Clear();
        }
    }

    private void WriteLoop()
    {
        // The block holds 480 frames × 2 channels = 960 floats. bytes is a view of the same
        // memory, so whatever Mix leaves in the block is what gets written.
        var block = new float[BlockFrames * Format.Channels];
        var bytes = MemoryMarshal.AsBytes(block.AsSpan());
        var clock = Stopwatch.StartNew();
        for (long blocks = 0; !stop.IsCancellationRequested; blocks++)
        {
            // Block n is due at n × 10 ms. For example, at block 5 with 47 ms elapsed, behind is
            // −3 ms and the loop sleeps 3 ms. When behind is between zero and MaxLag, the block is
            // written at once, so the loop catches up by writing blocks back to back.
            var behind = clock.Elapsed - BlockTime * blocks;
            if (behind < TimeSpan.Zero)
            {
                // The wait is on the cancellation handle, so Dispose ends it at once rather than
                // after the full delay.
                stop.Token.WaitHandle.WaitOne(-behind);
                if (stop.IsCancellationRequested) return;
            }
            else if (behind > MaxLag)
            {
                // The missed blocks are mixed, so every source's buffer moves on in time, but not
                // written.
                var missed = (long)(behind / BlockTime);
                for (var i = 0; i < missed; i++) Mix(block);
                // Together with the loop's own increment, blocks advances by missed. For example,
                // being 150 ms behind gives missed 15 and 7200 dropped frames, and the next block
                // is due roughly on time.
                blocks += missed - 1;
                lock (gate)
                {
                    catchUps++;
                    catchUpDroppedFrames += missed * BlockFrames;
                }
                continue;
            }

            Mix(block);
            var started = clock.Elapsed;
            // Written outside gate, so a slow output never holds up Stats, Mix or a refresh.
            output.Write(bytes);
            output.Flush();
            var writeMs = (clock.Elapsed - started).TotalMilliseconds;
            lock (gate)
            {
                // A write counts as slow when it takes longer than one block lasts, 10 ms.
                if (writeMs > BlockTime.TotalMilliseconds) slowWrites++;
                maxWriteMs = Math.Max(maxWriteMs, writeMs);
            }
        }
    }

    private void Mix(float[] block)
    {
        // Cleared first, so the block holds only this block's mix; with no sources it stays
        // silence.
        Array.Clear(block);
        // The lock spans all sources, so a refresh cannot add or remove one partway through a
        // block.
        lock (gate)
        {
            foreach (var source in sources.Values) source.MixInto(block);
        }
    }

    private async Task RefreshLoopAsync()
    {
        while (true)
        {
            try
            {
                await Task.Delay(RefreshInterval, stop.Token);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            // Only this loop reports changes; ApplyAsync returns the targets to its caller
            // instead.
            if (await RefreshAsync()) targetsChanged(targets);
        }
    }

    /// <summary>
    /// Resolves the targets anew, starts the new ones and restarts the stopped ones, and disposes
    /// the dropped ones; true when the target set changed.
    /// </summary>
    private async Task<bool> RefreshAsync()
    {
        await refreshGate.WaitAsync();
        try
        {
            var tree = ProcessTree.Capture();
            var helperProcessId = (uint)Environment.ProcessId;
            // The parent of this process, or 0 when the parent is not in the snapshot.
            var selfProcessId = tree.Find(helperProcessId)?.ParentProcessId ?? 0;
            var resolved = MixTargets.Resolve(config, tree, MixAccess.ListSessions(), selfProcessId, helperProcessId);
            foreach (var (processId, exeName) in resolved)
            {
                MixSource? running;
                lock (gate)
                {
                    // A running source is kept as it is. A stopped one is removed and counted as a
                    // restart here, then disposed and started again below.
                    if (sources.TryGetValue(processId, out running))
                    {
                        if (!running.Stopped) continue;
                        sources.Remove(processId);
                        restarts++;
                    }
                }
                // Disposed outside gate, so Mix is not held while it runs.
                running?.Dispose();
                // Once Dispose has cancelled, no new sources are started, but the dropped ones
                // below are still removed.
                if (stop.IsCancellationRequested) break;
                try
                {
                    var source = await MixSource.StartAsync(processId, exeName, Format);
                    lock (gate) sources[processId] = source;
                }
                catch (Exception)
                {
                    // Tried again at the next refresh.
                    lock (gate) failedStarts++;
                }
            }
            List<MixSource> dropped;
            lock (gate)
            {
                // A source whose process left the resolved set is removed under the lock and
                // disposed after it is released.
                dropped = sources.Values.Where(source => !resolved.ContainsKey(source.ProcessId)).ToList();
                foreach (var source in dropped) sources.Remove(source.ProcessId);
            }
            foreach (var source in dropped) source.Dispose();
            // Pairs are compared in key order, so the same entries in another order do not count
            // as a change; a restarted source with the same ID and name does not count either.
            var changed = !resolved.OrderBy(pair => pair.Key).SequenceEqual(targets.OrderBy(pair => pair.Key));
            // Keeps every resolved target, even one whose start failed, so targets can list
            // processes that have no source.
            targets = resolved;
            return changed;
        }
        finally
        {
            refreshGate.Release();
        }
    }
}
