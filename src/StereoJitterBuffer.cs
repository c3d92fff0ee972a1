/*
 * Buffers stereo audio in a ring of 32768 frames that Write fills and MixInto drains, adding
 * linearly interpolated samples into a mix. writeIndex and readPosition only grow; their
 * difference is the buffered level, and array slots are taken modulo the capacity. A
 * proportional-integral loop nudges the read rate within ±1% to hold about 2400 frames buffered.
 * Playback waits for that level, fades in, fades out on underrun, and skips ahead when more than
 * 14400 frames pile up.
 */
namespace Galdanix.ApplicationAudio;

internal sealed class StereoJitterBuffer
{
    private const int Channels = 2;
    private const int SampleRate = 48000;
    public const int TargetFrames = 2400;
    private const int MaxFrames = 14400;
    private const int CapacityFrames = 32768;
    private const int FadeFrames = 240;
    private const double MaxRateDeviation = 0.01;
    private const double LevelSmoothing = 0.011;
    private const double ProportionalGain = 0.005;
    private const double IntegralGain = 0.00001;
    private readonly float[] left = new float[CapacityFrames];
    private readonly float[] right = new float[CapacityFrames];
    private long writeIndex;
    private double readPosition;
    private double smoothedLevel = TargetFrames;
    private bool playing;
    private float gain;
    private double rate = 1;
    private double rateOffset;

    public long Underruns { get; private set; }

    public long Overflows { get; private set; }

    public long DroppedFrames { get; private set; }

    public double BufferedFrames => writeIndex - readPosition;

    public double Rate => rate;

    public void Write(ReadOnlySpan<float> samples, bool silent)
    {
        var frames = samples.Length / Channels;
        var offset = 0;
        // Keeps only the last 18368 frames, so up to 14400 unread frames plus the new ones still
        // fit in the ring. For example, 20000 frames skip 1632 frames (3264 samples) and count
        // them as dropped.
        if (frames > CapacityFrames - MaxFrames)
        {
            offset = (frames - CapacityFrames + MaxFrames) * Channels;
            DroppedFrames += frames - (CapacityFrames - MaxFrames);
            frames = CapacityFrames - MaxFrames;
        }
        for (var i = 0; i < frames; i++)
        {
            var index = (int)((writeIndex + i) % CapacityFrames);
            // Silent writes store zeros but still advance the write position.
            left[index] = silent ? 0f : samples[offset + i * Channels];
            right[index] = silent ? 0f : samples[offset + i * Channels + 1];
        }
        writeIndex += frames;

        // Jumps the read position to leave exactly the target. For example, 15000 buffered drops
        // 12600 frames. Gain restarts at 0 so reading fades back in.
        if (BufferedFrames > MaxFrames)
        {
            var dropped = BufferedFrames - TargetFrames;
            readPosition += dropped;
            Overflows++;
            DroppedFrames += (long)Math.Round(dropped);
            smoothedLevel = TargetFrames;
            gain = 0f;
        }
    }

    public void MixInto(Span<float> mix)
    {
        var frameCount = mix.Length / Channels;
        if (!playing)
        {
            // Leaves the mix untouched until the target is buffered.
            if (BufferedFrames < TargetFrames) return;
            playing = true;
            gain = 0f;
            smoothedLevel = BufferedFrames;
        }

        smoothedLevel += (BufferedFrames - smoothedLevel) * LevelSmoothing;
        // For example, a smoothed level of 3600 gives an error of 0.5, a proportional term of
        // 0.0025 and 0.000005 more integral per call. The resulting rate of about 1.0025 reads
        // faster and drains the excess.
        var error = (smoothedLevel - TargetFrames) / TargetFrames;
        rateOffset = Math.Clamp(rateOffset + error * IntegralGain,
            -MaxRateDeviation, MaxRateDeviation);
        rate = 1 + Math.Clamp(error * ProportionalGain + rateOffset,
            -MaxRateDeviation, MaxRateDeviation);

        // Interpolation reads one frame past the last position, hence the +1. For example, 480
        // frames at rate 1.01 need more than 485.8 buffered.
        if (BufferedFrames < frameCount * rate + 1)
        {
            MixUnderrun(mix, frameCount);
            return;
        }

        for (var i = 0; i < frameCount; i++)
        {
            var index = (long)Math.Floor(readPosition);
            var fraction = (float)(readPosition - index);
            var first = (int)(index % CapacityFrames);
            var second = (int)((index + 1) % CapacityFrames);
            mix[i * Channels] += (left[first] + (left[second] - left[first]) * fraction) * gain;
            mix[i * Channels + 1] += (right[first] + (right[second] - right[first]) * fraction) * gain;
            // Gain climbs by 1/240 per frame, reaching full volume after 240 frames.
            if (gain < 1) gain = Math.Min(1, gain + 1f / FadeFrames);
            readPosition += rate;
        }
    }

    private void MixUnderrun(Span<float> mix, int frameCount)
    {
        // Plays out at most frameCount whole frames with a linear fade to zero. For example, 4
        // buffered frames get weights 0.75, 0.5, 0.25 and 0 times the gain. Playback then stops
        // until the target refills; the integral offset is kept.
        var buffered = (int)Math.Clamp(Math.Floor(BufferedFrames), 0, frameCount);
        var readIndex = (long)Math.Floor(readPosition);
        for (var i = 0; i < buffered; i++)
        {
            var index = (int)((readIndex + i) % CapacityFrames);
            var value = gain * (1f - (i + 1f) / buffered);
            mix[i * Channels] += left[index] * value;
            mix[i * Channels + 1] += right[index] * value;
        }
        readPosition = readIndex + buffered;
        playing = false;
        gain = 0f;
        rate = 1;
        Underruns++;
    }
}
