using System.Buffers.Binary;
using System.Diagnostics;
using Jaltedex.Core.Audio;
using Jaltedex.Core.Rendering;
using Jaltedex.Model;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using Vortice.MediaFoundation;

namespace Jaltedex.Core.Export;

/// <summary>
/// Runs one job's three ExportStage steps on the queue's worker: the video rendered into segments
/// in the job's checkpoint folder, the audio encoded to AAC beside them, and both copied (not
/// re-encoded) into the output MP4.
/// </summary>
internal static class ExportPipeline
{
    /// <summary>Seconds of video per segment, so a resumed job renders again at most this much.</summary>
    private const int SegmentSeconds = 10;

    private const string AudioFileName = "audio.m4a";

    /// <summary>
    /// Every use of the engine's immediate context takes lock (engine): the window renders its
    /// preview with the same engine on the UI thread, and must take the same lock.
    /// </summary>
    internal static void Run(RenderEngine engine, ExportJob job, string folder, CancellationToken token,
        Action<double, double?> onProgress)
    {
        RenderVideo(engine, job, folder, token, onProgress);
        EncodeAudio(job, folder, token);
        Combine(job, folder, token);
    }

    private static (int Fps, int TotalFrames, int FramesPerSegment, int SegmentCount) Layout(ExportJob job)
    {
        int fps = (int)job.Settings.FrameRate;
        int totalFrames = (int)Math.Ceiling(job.Project.Duration * fps);
        int framesPerSegment = SegmentSeconds * fps;
        return (fps, totalFrames, framesPerSegment, (totalFrames + framesPerSegment - 1) / framesPerSegment);
    }

    /// <summary>A cancelled token (the user's cancel, or the queue shutting down) stops the job here.</summary>
    private static void ThrowIfCancelled(CancellationToken token)
    {
        if (token.IsCancellationRequested)
            throw new ExportException(ExportErrorKind.Cancelled, "The export was cancelled.");
    }

    // Stage 1: RenderingVideo.
    private static void RenderVideo(RenderEngine engine, ExportJob job, string folder, CancellationToken token,
        Action<double, double?> onProgress)
    {
        var (fps, totalFrames, framesPerSegment, segmentCount) = Layout(job);
        var (width, height) = job.Settings.PixelSize(job.Project.AspectRatio);
        int bitrate = job.Settings.VideoBitrate(job.Project.AspectRatio);
        var (analysis, images) = ExportCheckpoint.LoadInputs(folder);
        var clock = Stopwatch.StartNew();
        int renderedThisRun = 0;
        FrameCompositor? compositor = null;
        OffscreenTarget? target = null;
        try
        {
            for (int segment = 0; segment < segmentCount; segment++)
            {
                int first = segment * framesPerSegment;
                int count = Math.Min(framesPerSegment, totalFrames - first);
                string path = ExportCheckpoint.SegmentPath(folder, segment);
                if (File.Exists(path))
                {
                    onProgress((double)(first + count) / totalFrames, null);
                    continue;
                }

                if (compositor is null)
                {
                    lock (engine)
                    {
                        compositor = new FrameCompositor(engine);
                        foreach (var (key, (imageWidth, imageHeight, pixels)) in images)
                            compositor.RegisterDecodedImage(key, imageWidth, imageHeight, pixels);
                        compositor.UpdateCustomFontPaths(job.CustomFontPaths);
                        target = engine.CreateOffscreenTarget(width, height);
                    }
                }

                string partialPath = ExportCheckpoint.PartialSegmentPath(folder, segment);
                using (var writer = new VideoSegmentWriter(partialPath, width, height, fps, bitrate, job.Settings.Codec))
                {
                    for (int i = 0; i < count; i++)
                    {
                        ThrowIfCancelled(token);
                        byte[] rgba;
                        lock (engine)
                        {
                            compositor.Render(job.Project, analysis, (double)(first + i) / fps, target!);
                            rgba = engine.ReadPixelsRgba(target!);
                        }
                        writer.WriteFrame(rgba, i);
                        renderedThisRun++;
                        int done = first + i + 1;
                        onProgress((double)done / totalFrames,
                            clock.Elapsed.TotalSeconds / renderedThisRun * (totalFrames - done));
                    }
                    writer.Finish();
                }
                File.Move(partialPath, path, overwrite: true);
            }
        }
        finally
        {
            lock (engine)
            {
                target?.Dispose();
                compositor?.Dispose();
            }
        }
    }

    // Stage 2: EncodingAudio. The project's audio from TrimStart to TrimEnd, times the fade gain.
    private static void EncodeAudio(ExportJob job, string folder, CancellationToken token)
    {
        MediaFoundationRuntime.EnsureStarted();
        AudioTrackRef? track = job.Project.Audio;
        using var decoder = new AudioFileDecoder(job.AudioPath);
        decoder.OpenAsync().GetAwaiter().GetResult();
        decoder.Seek(track?.TrimStart ?? 0);
        // The AAC encoder takes only 44.1 or 48 kHz, mono or stereo: more channels are mixed down to
        // stereo, and any other rate is resampled to 48 kHz.
        ISampleProvider samples = new DecodedSamples(decoder);
        if (samples.WaveFormat.SampleRate is not (44100 or 48000)) samples = new WdlResamplingSampleProvider(samples, 48000);
        int rate = samples.WaveFormat.SampleRate, channels = samples.WaveFormat.Channels;

        IMFSinkWriter writer = VideoSegmentWriter.CreateSinkWriter(Path.Combine(folder, AudioFileName), ExportErrorKind.AudioSetupFailed);
        try
        {
            int stream;
            try
            {
                using (var outType = MediaFactory.MFCreateMediaType())
                {
                    outType.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Audio);
                    outType.Set(MediaTypeAttributeKeys.Subtype, AudioFormatGuids.Aac);
                    outType.Set(MediaTypeAttributeKeys.AudioBitsPerSample, 16u);
                    outType.Set(MediaTypeAttributeKeys.AudioSamplesPerSecond, (uint)rate);
                    outType.Set(MediaTypeAttributeKeys.AudioNumChannels, (uint)channels);
                    // The Media Foundation AAC encoder takes only 12000, 16000, 20000 or 24000 bytes
                    // per second (96 to 192 kbps), so the setting is rounded down into that set.
                    outType.Set(MediaTypeAttributeKeys.AudioAvgBytesPerSecond,
                        (uint)Math.Clamp(job.Settings.AudioBitrate / 8 / 4000 * 4000, 12_000, 24_000));
                    stream = writer.AddStream(outType);
                }
                using (var inType = MediaFactory.MFCreateMediaType())
                {
                    inType.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Audio);
                    inType.Set(MediaTypeAttributeKeys.Subtype, AudioFormatGuids.Pcm);
                    inType.Set(MediaTypeAttributeKeys.AudioBitsPerSample, 16u);
                    inType.Set(MediaTypeAttributeKeys.AudioSamplesPerSecond, (uint)rate);
                    inType.Set(MediaTypeAttributeKeys.AudioNumChannels, (uint)channels);
                    inType.Set(MediaTypeAttributeKeys.AudioBlockAlignment, (uint)(channels * 2));
                    inType.Set(MediaTypeAttributeKeys.AudioAvgBytesPerSecond, (uint)(rate * channels * 2));
                    writer.SetInputMediaType(stream, inType, null);
                }
                writer.BeginWriting();
            }
            catch (Exception ex)
            {
                throw new ExportException(ExportErrorKind.AudioSetupFailed,
                    $"audio encoder rejected {rate} Hz, {channels} channels: {ex.Message}", ex);
            }

            long totalFrames = (long)Math.Round(job.Project.Duration * rate);
            float[] chunk = new float[rate * channels];
            byte[] pcm = new byte[chunk.Length * 2];
            long written = 0;
            while (written < totalFrames)
            {
                ThrowIfCancelled(token);
                int frames = samples.Read(chunk, 0, (int)Math.Min(rate, totalFrames - written) * channels) / channels;
                // A file shorter than its trim ends the audio early.
                if (frames == 0) break;
                for (int f = 0; f < frames; f++)
                {
                    float gain = (float)(track?.FadeGain((written + f) / (double)rate) ?? 1.0);
                    for (int c = 0; c < channels; c++)
                    {
                        float value = Math.Clamp(chunk[f * channels + c] * gain * 32767f, -32768f, 32767f);
                        BinaryPrimitives.WriteInt16LittleEndian(pcm.AsSpan((f * channels + c) * 2), (short)value);
                    }
                }
                long time = written * 10_000_000L / rate;
                using (var sample = VideoSegmentWriter.CreateSample(pcm, frames * channels * 2, time, (written + frames) * 10_000_000L / rate - time))
                    writer.WriteSample(stream, sample);
                written += frames;
            }
            writer.Finalize();
        }
        finally
        {
            writer.Dispose();
        }
    }

    // Stage 3: Combining. The segments one after the other, and the audio, into the output file.
    private static void Combine(ExportJob job, string folder, CancellationToken token)
    {
        MediaFoundationRuntime.EnsureStarted();
        var (fps, _, framesPerSegment, segmentCount) = Layout(job);
        IMFSinkWriter writer = VideoSegmentWriter.CreateSinkWriter(job.OutputPath, ExportErrorKind.WriterSetupFailed);
        IMFSourceReader? video = null, audio = null;
        int segment = 0;
        try
        {
            video = MediaFactory.MFCreateSourceReaderFromURL(ExportCheckpoint.SegmentPath(folder, 0), null);
            audio = MediaFactory.MFCreateSourceReaderFromURL(Path.Combine(folder, AudioFileName), null);
            int videoStream, audioStream;
            // No decoder is set on the readers, so their current types are the compressed ones and
            // the sink writer copies the samples without encoding them again.
            using (IMFMediaType type = video.GetCurrentMediaType(0)) videoStream = writer.AddStream(type);
            using (IMFMediaType type = audio.GetCurrentMediaType(0)) audioStream = writer.AddStream(type);
            writer.BeginWriting();

            // Samples go out in time order, so the two streams stay interleaved in the file.
            IMFSample? nextVideo = NextVideo(), nextAudio = ReadNext(audio);
            while (nextVideo is not null || nextAudio is not null)
            {
                ThrowIfCancelled(token);
                if (nextVideo is not null && (nextAudio is null || nextVideo.SampleTime <= nextAudio.SampleTime))
                {
                    using (nextVideo) writer.WriteSample(videoStream, nextVideo);
                    nextVideo = NextVideo();
                }
                else
                {
                    using (nextAudio) writer.WriteSample(audioStream, nextAudio!);
                    nextAudio = ReadNext(audio);
                }
            }
            writer.Finalize();
        }
        finally
        {
            video?.Dispose();
            audio?.Dispose();
            writer.Dispose();
        }

        // Each segment's times restart at zero, so they are moved to where the segment's first frame falls.
        IMFSample? NextVideo()
        {
            while (true)
            {
                IMFSample? sample = ReadNext(video!);
                if (sample is not null)
                {
                    sample.SampleTime += (long)segment * framesPerSegment * 10_000_000L / fps;
                    return sample;
                }
                if (++segment >= segmentCount) return null;
                video!.Dispose();
                video = MediaFactory.MFCreateSourceReaderFromURL(ExportCheckpoint.SegmentPath(folder, segment), null);
            }
        }
    }

    /// <summary>The next sample of the reader's only stream; null at its end.</summary>
    private static IMFSample? ReadNext(IMFSourceReader reader)
    {
        IMFSample? sample = reader.ReadSample(0, SourceReaderControlFlag.None, out _, out SourceReaderFlag flags, out _);
        if ((flags & SourceReaderFlag.EndOfStream) == 0) return sample;
        sample?.Dispose();
        return null;
    }

    /// <summary>The decoder's samples, with more than two channels mixed down to stereo.</summary>
    private sealed class DecodedSamples(AudioFileDecoder decoder) : ISampleProvider
    {
        private readonly int _channels = decoder.Channels;
        private float[] _frames = [];

        public WaveFormat WaveFormat { get; } =
            WaveFormat.CreateIeeeFloatWaveFormat(decoder.SampleRate, Math.Min(decoder.Channels, 2));

        public int Read(float[] buffer, int offset, int count)
        {
            if (_channels <= 2) return decoder.ReadSamples(buffer, offset, count);
            int frames = count / 2;
            if (_frames.Length < frames * _channels) _frames = new float[frames * _channels];
            frames = decoder.ReadSamples(_frames, 0, frames * _channels) / _channels;
            // The first two channels are left and right; each other channel goes to both at -3 dB,
            // and the sum is scaled so that full-scale input stays in range.
            const float Shared = 0.7071f;
            float scale = 1f / (1f + (_channels - 2) * Shared);
            for (int f = 0; f < frames; f++)
            {
                int first = f * _channels;
                float both = 0;
                for (int c = 2; c < _channels; c++) both += _frames[first + c] * Shared;
                buffer[offset + f * 2] = (_frames[first] + both) * scale;
                buffer[offset + f * 2 + 1] = (_frames[first + 1] + both) * scale;
            }
            return frames * 2;
        }
    }
}
