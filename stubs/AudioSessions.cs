// Stand-in for NAudio's session types on machines without Windows' audio engine: the default render
// endpoint holds one active session for each live process P that has <dir>/P.wav, where <dir> is
// $APPLICATION_AUDIO_STANDIN, and its peak is the largest absolute sample in that file.
using NAudio.CoreAudioApi.Interfaces;
using NAudio.Wave;

namespace NAudio.CoreAudioApi;

internal sealed class MMDeviceEnumerator : IDisposable
{
    public MMDevice GetDefaultAudioEndpoint(DataFlow dataFlow, Role role) => new();

    public void Dispose()
    {
    }
}

internal sealed class MMDevice : IDisposable
{
    public AudioSessionManager AudioSessionManager { get; } = new();

    public void Dispose()
    {
    }
}

internal sealed class AudioSessionManager
{
    public SessionCollection Sessions
    {
        get
        {
            var sessions = new List<AudioSessionControl>();
            foreach (var file in Directory.EnumerateFiles(WasapiRecorderBuilder.Folder, "*.wav"))
            {
                if (!uint.TryParse(Path.GetFileNameWithoutExtension(file), out var processId) ||
                    !Directory.Exists($"/proc/{processId}")) continue;
                try
                {
                    sessions.Add(new AudioSessionControl(processId, new AudioMeterInformation(Peak(file))));
                }
                catch (IOException)
                {
                    // removed since the folder was listed: no session
                }
            }
            return new SessionCollection(sessions);
        }
    }

    private static float Peak(string file)
    {
        using var reader = new WaveFileReader(file);
        var samples = reader.ToSampleProvider();
        var buffer = new float[4800];
        var peak = 0f;
        for (int read; (read = samples.Read(buffer)) > 0; )
        {
            for (var i = 0; i < read; i++) peak = Math.Max(peak, Math.Abs(buffer[i]));
        }
        return peak;
    }
}

internal sealed class SessionCollection(List<AudioSessionControl> sessions)
{
    public int Count => sessions.Count;

    public AudioSessionControl this[int index] => sessions[index];
}

internal sealed class AudioSessionControl(uint processId, AudioMeterInformation meter)
{
    public uint GetProcessID => processId;

    public bool IsSystemSoundsSession => false;

    public AudioSessionState State => AudioSessionState.AudioSessionStateActive;

    public AudioMeterInformation AudioMeterInformation => meter;
}

internal sealed class AudioMeterInformation(float peak)
{
    public float MasterPeakValue => peak;
}
