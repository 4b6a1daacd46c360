using System.Runtime.InteropServices;
using Jaltedex.Core.Rendering;
using Jaltedex.Model;
using Vortice.MediaFoundation;

namespace Jaltedex.Core.Export;

/// <summary>
/// Writes one H.264 or HEVC segment whose timestamps restart at zero; calls are expected in order
/// WriteFrame..., Finish, Dispose.
/// </summary>
public sealed class VideoSegmentWriter : IDisposable
{
    private readonly IMFSinkWriter _sinkWriter;
    private readonly int _streamIndex;
    private readonly int _width, _height;
    private readonly int _fps;
    private readonly byte[] _bgraScratch;
    private bool _finished;

    public VideoSegmentWriter(string path, int width, int height, int fps, int bitrateBps, ExportCodec codec)
    {
        MediaFoundationRuntime.EnsureStarted();
        _width = width; _height = height; _fps = fps;
        // One reusable BGRX buffer per writer; its length, width*height*4, is also the exact size
        // WriteFrame requires of every input frame.
        _bgraScratch = new byte[width * height * 4];
        _sinkWriter = CreateSinkWriter(path, ExportErrorKind.WriterSetupFailed);

        using (var outType = MediaFactory.MFCreateMediaType())
        {
            outType.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
            outType.Set(MediaTypeAttributeKeys.Subtype, codec == ExportCodec.Hevc ? VideoFormatGuids.Hevc : VideoFormatGuids.H264);
            MediaFactory.MFSetAttributeSize(outType, MediaTypeAttributeKeys.FrameSize, (uint)width, (uint)height);
            MediaFactory.MFSetAttributeRatio(outType, MediaTypeAttributeKeys.FrameRate, (uint)fps, 1);
            MediaFactory.MFSetAttributeRatio(outType, MediaTypeAttributeKeys.PixelAspectRatio, 1, 1);
            outType.Set(MediaTypeAttributeKeys.InterlaceMode, (uint)VideoInterlaceMode.Progressive);
            outType.Set(MediaTypeAttributeKeys.AvgBitrate, (uint)bitrateBps);
            try { _streamIndex = _sinkWriter.AddStream(outType); }
            // A rejected type releases the sink writer, and with it the output file, before the error goes up.
            catch (Exception ex) { _sinkWriter.Dispose(); throw new ExportException(ExportErrorKind.WriterSetupFailed, $"video output type rejected: {ex.Message}", ex); }

            using var inType = MediaFactory.MFCreateMediaType();
            inType.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
            inType.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.Rgb32);
            MediaFactory.MFSetAttributeSize(inType, MediaTypeAttributeKeys.FrameSize, (uint)width, (uint)height);
            MediaFactory.MFSetAttributeRatio(inType, MediaTypeAttributeKeys.FrameRate, (uint)fps, 1);
            MediaFactory.MFSetAttributeRatio(inType, MediaTypeAttributeKeys.PixelAspectRatio, 1, 1);
            inType.Set(MediaTypeAttributeKeys.InterlaceMode, (uint)VideoInterlaceMode.Progressive);
            // Positive stride of four bytes per pixel marks the rows as top-down and tightly
            // packed, matching the scratch buffer layout.
            inType.Set(MediaTypeAttributeKeys.DefaultStride, (uint)(width * 4));
            try
            {
                _sinkWriter.SetInputMediaType(_streamIndex, inType, null);
                // BeginWriting must follow SetInputMediaType; no frame can be written before the
                // constructor returns.
                _sinkWriter.BeginWriting();
            }
            catch (Exception ex) { _sinkWriter.Dispose(); throw new ExportException(ExportErrorKind.WriterSetupFailed, $"video input type rejected: {ex.Message}", ex); }
        }
    }

    public void WriteFrame(byte[] rgba, int frameIndexInSegment)
    {
        // Writing after Finalize is refused here instead of reaching the sink writer.
        if (_finished) throw new InvalidOperationException("Cannot write a frame after Finish() was called.");
        if (rgba.Length != _bgraScratch.Length) throw new ArgumentException($"Expected {_bgraScratch.Length} bytes ({_width}x{_height}x4), got {rgba.Length}.", nameof(rgba));

        SwizzleRgbaToBgrx(rgba, _bgraScratch);

        // Time is in 100-ns units and computed from the frame index, so rounding never
        // accumulates; at 30 fps frame 1 starts at 333333 and frame 2 at 666666.
        long sampleTime = frameIndexInSegment * 10_000_000L / _fps;
        // Duration is the gap to the next frame's start, so samples tile with no gaps or overlaps
        // even when 10^7/fps isn't whole (333333, then 333333, then 333334).
        long sampleDuration = ((frameIndexInSegment + 1) * 10_000_000L / _fps) - sampleTime;

        using var sample = CreateSample(_bgraScratch, _bgraScratch.Length, sampleTime, sampleDuration);
        try { _sinkWriter.WriteSample(_streamIndex, sample); }
        catch (Exception ex) { throw new ExportException(ExportErrorKind.FrameWriteFailed, $"frame {frameIndexInSegment} write failed: {ex.Message}", ex); }
    }

    /// <summary>A sink writer over a fresh file at the path; a failure to create it is reported as <paramref name="failure"/>.</summary>
    internal static IMFSinkWriter CreateSinkWriter(string path, ExportErrorKind failure)
    {
        // Any existing file at the path is deleted first, so each output starts empty rather than
        // appending to old output.
        if (File.Exists(path)) File.Delete(path);
        using var attr = MediaFactory.MFCreateAttributes(1);
        // Throttling is off so WriteSample doesn't block on encoder pacing; samples are pushed as
        // fast as they are produced.
        attr.Set(SinkWriterAttributeKeys.DisableThrottling, 1u);

        try { return MediaFactory.MFCreateSinkWriterFromURL(path, null, attr); }
        catch (Exception ex) { throw new ExportException(failure, $"sink writer creation failed: {ex.Message}", ex); }
    }

    /// <summary>A sample holding the first length bytes, at the time and for the duration given (100-ns units).</summary>
    internal static IMFSample CreateSample(byte[] bytes, int length, long time, long duration)
    {
        using var buffer = MediaFactory.MFCreateMemoryBuffer(length);
        buffer.Lock(out var ptr, out _, out _);
        try { Marshal.Copy(bytes, 0, ptr, length); }
        finally { buffer.Unlock(); }
        // Without setting the current length the buffer counts as holding zero valid bytes and the
        // sample carries no data.
        buffer.CurrentLength = length;

        var sample = MediaFactory.MFCreateSample();
        try
        {
            sample.AddBuffer(buffer);
            sample.SampleTime = time;
            sample.SampleDuration = duration;
            return sample;
        }
        catch
        {
            sample.Dispose();
            throw;
        }
    }

    private static void SwizzleRgbaToBgrx(byte[] rgba, byte[] bgrx)
    {
        // RGBA -> BGRA (BGR order + alpha slot). The video input MediaType is
        // 32-bit RGB, which in MF is BGRA at the byte level.
        for (int i = 0; i < rgba.Length; i += 4)
        {
            bgrx[i + 0] = rgba[i + 2]; // B
            bgrx[i + 1] = rgba[i + 1]; // G
            bgrx[i + 2] = rgba[i + 0]; // R
            bgrx[i + 3] = 255;         // A (alpha is dropped by the encoder; set for defined memory)
        }
    }

    /// <summary>Call after the last WriteFrame. Do not call Dispose without this.</summary>
    public void Finish()
    {
        if (_finished) return;
        // _finished is set only after Finalize succeeds, so a failed Finish leaves Dispose to
        // retry it.
        try { _sinkWriter.Finalize(); }
        catch (Exception ex) { throw new ExportException(ExportErrorKind.WriterSetupFailed, $"segment did not finalize: {ex.Message}", ex); }
        _finished = true;
    }

    public void Dispose()
    {
        if (!_finished)
        {
            // Best-effort finalize so the file is at least readable if the caller
            // forgets Finish() (e.g. abort-without-completion).
            try { _sinkWriter.Finalize(); } catch { }
        }
        _sinkWriter.Dispose();
    }
}
