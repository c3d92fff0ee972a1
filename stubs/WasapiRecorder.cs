// Stand-in for NAudio's process-loopback recorder on machines without Windows' audio engine: the
// recorder of process P plays <dir>/P.wav, where <dir> is $APPLICATION_AUDIO_STANDIN, looping, in real
// time as 10 ms packets, and stops when the file or the process goes away.
using System.Diagnostics;
using NAudio.CoreAudioApi;

namespace NAudio.Wave;

internal sealed class WasapiRecorderBuilder
{
    private uint processId;
    private WaveFormat? format;

    /// <summary>
    /// The folder of the applications' WAVs, which the session stand-in reads too.
    /// </summary>
    internal static string Folder => Environment.GetEnvironmentVariable("APPLICATION_AUDIO_STANDIN") ?? ".";

    public WasapiRecorderBuilder WithProcessLoopback(uint processId, ProcessLoopbackMode mode)
    {
        this.processId = processId;
        return this;
    }

    public WasapiRecorderBuilder WithFormat(WaveFormat format)
    {
        this.format = format;
        return this;
    }

    public WasapiRecorderBuilder WithBufferLength(int milliseconds) => this;

    public WasapiRecorderBuilder WithMmcssThreadPriority(string taskName) => this;

    public Task<WasapiRecorder> BuildAsync()
    {
        var path = Path.Combine(Folder, $"{processId}.wav");
        using var reader = new WaveFileReader(path);
        if (!reader.WaveFormat.Equals(format)) throw new InvalidDataException($"{path} is not {format}");
        var data = new byte[reader.Length];
        reader.ReadExactly(data);
        return Task.FromResult(new WasapiRecorder(processId, path, data));
    }
}

internal sealed class WasapiRecorder(uint processId, string path, byte[] data) : IDisposable
{
    private const int PacketBytes = 480 * 8;
    private readonly CancellationTokenSource stop = new();
    private Thread? thread;
    private int stopped;

    public event CaptureDataAvailableHandler? DataAvailable;

    public event EventHandler<StoppedEventArgs>? RecordingStopped;

    public void StartRecording()
    {
        thread = new Thread(Play) { IsBackground = true };
        thread.Start();
    }

    public void StopRecording()
    {
        stop.Cancel();
        RaiseStopped();
    }

    public void Dispose()
    {
        stop.Cancel();
        thread?.Join();
    }

    private void Play()
    {
        var packet = new byte[PacketBytes];
        var clock = Stopwatch.StartNew();
        for (long count = 0; !stop.IsCancellationRequested; count++)
        {
            if (!File.Exists(path) || !Directory.Exists($"/proc/{processId}"))
            {
                RaiseStopped();
                return;
            }
            for (var i = 0; i < PacketBytes; i++) packet[i] = data[(count * PacketBytes + i) % data.Length];
            DataAvailable?.Invoke(packet, AudioClientBufferFlags.None, count * 480, clock.Elapsed.Ticks);
            var wait = TimeSpan.FromMilliseconds(10 * (count + 1)) - clock.Elapsed;
            if (wait > TimeSpan.Zero) stop.Token.WaitHandle.WaitOne(wait);
        }
    }

    private void RaiseStopped()
    {
        if (Interlocked.Exchange(ref stopped, 1) == 0) RecordingStopped?.Invoke(this, new StoppedEventArgs());
    }
}
