/*
 * Captures one process's audio, with its process tree, through a WASAPI loopback recorder and
 * keeps the float samples in a jitter buffer that a mixer later sums into its output. StartAsync
 * builds and starts the recorder, and the constructor routes each captured packet to Append.
 * Append, MixInto and Snapshot share one lock on the buffer.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;
using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading.Tasks;

namespace Galdanix.ApplicationAudio
{
    /// <summary>
    /// One per-process loopback recorder feeding a jitter-buffered float-stereo ring.
    /// </summary>
    internal sealed class MixSource : IDisposable
    {
        private readonly WasapiRecorder recorder;
        private readonly StereoJitterBuffer buffer = new();
        /// <summary>
        /// Guards buffer, because capture callbacks write to it on the recorder's thread while
        /// MixInto and Snapshot read from the mixer's side.
        /// </summary>
        private readonly object gate = new();

        private MixSource(uint processId, string exeName, WasapiRecorder recorder)
        {
            ProcessId = processId;
            ExeName = exeName;
            this.recorder = recorder;

            recorder.DataAvailable += (data, flags, _, _) =>
            {
                Append(data, flags);
            };

            recorder.RecordingStopped += (_, _) => Stopped = true;
        }

        public uint ProcessId { get; }

        public string ExeName { get; }

        /// <summary>
        /// Set when <see cref="WasapiRecorder.RecordingStopped"/> fires.
        /// </summary>
        public bool Stopped { get; private set; }

        [SupportedOSPlatform("windows10.0.19041.0")]
        public static async Task<MixSource> StartAsync(uint processId, string exeName, WaveFormat format)
        {
            // The builder is awaited inside Task.Run, so its setup runs on the thread pool rather
            // than on the caller's context.
            var recorder = await Task.Run(async () =>
            {
                return await new WasapiRecorderBuilder()
                    .WithProcessLoopback(processId, ProcessLoopbackMode.IncludeTargetProcessTree)
                    .WithFormat(format)
                    .WithBufferLength(50)
                    .WithMmcssThreadPriority("Audio")
                    .BuildAsync();
            });

            // The source is built before StartRecording so its handlers are attached before the
            // first DataAvailable callback. If starting throws, the recorder is disposed and the
            // exception rethrown, so no capture is left running.
            var source = new MixSource(processId, exeName, recorder);
            try
            {
                recorder.StartRecording();
            }
            catch
            {
                recorder.Dispose();
                throw;
            }

            return source;
        }

        private void Append(ReadOnlySpan<byte> data, AudioClientBufferFlags flags)
        {
            // Reinterprets the bytes as 32-bit floats without copying, and any trailing bytes
            // short of a whole float are ignored. The Silent flag is passed on so the buffer can
            // treat the packet as silence.
            var floats = MemoryMarshal.Cast<byte, float>(data);
            var silent = (flags & AudioClientBufferFlags.Silent) != 0;
            lock (gate)
            {
                buffer.Write(floats, silent);
            }
        }

        public MixSourceStats Snapshot()
        {
            lock (gate)
            {
                // Buffer Overflows and DroppedFrames fill the Trims and TrimmedFrames fields.
                // Buffered frames are divided by 48 and rounded, so 960 frames are reported as 20.
                return new MixSourceStats(
                    ProcessId,
                    ExeName,
                    buffer.Underruns,
                    buffer.Overflows,
                    buffer.DroppedFrames,
                    (int)Math.Round(buffer.BufferedFrames / 48.0),
                    Math.Round(buffer.Rate, 5));
            }
        }

        public void MixInto(Span<float> mix)
        {
            lock (gate)
            {
                buffer.MixInto(mix);
            }
        }

        public void Dispose()
        {
            // Stop failures are swallowed so that Dispose still reaches recorder.Dispose.
            try
            {
                recorder.StopRecording();
            }
            catch
            {
            }

            recorder.Dispose();
        }
    }
}
