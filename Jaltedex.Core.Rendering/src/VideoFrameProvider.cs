using System.Runtime.InteropServices;
using SharpGen.Runtime;
using SharpGen.Runtime.Win32;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.MediaFoundation;
using Format = Vortice.DXGI.Format;

namespace Jaltedex.Core.Rendering;

/// <summary>
/// Emits time-accurate frames from a media file's first video stream for a
/// video background layer: MediaFoundation's synchronous source reader decodes
/// to 32-bit RGB (via the reader's video processing), each frame is uploaded
/// into a dynamic texture, and the frame for a requested timeline time is
/// returned as an SRV. Seeking happens only on the first request or after a
/// backward jump; otherwise the reader simply reads forward.
/// </summary>
public sealed class VideoFrameProvider:IDisposable
{
    /// <summary>
    /// Source reader index (0xFFFFFFFF) that addresses the media source
    /// itself, used to read presentation attributes such as the duration.
    /// </summary>
    private const int MediaSourceStreamIndex = unchecked((int)0xFFFFFFFF);

    /// <summary>Upper bound on probed streams.</summary>
    private const int MaxProbedStreams = 16;

    /// <summary>
    /// Half-width of the reuse band: a request within 8 ms of the cached frame's stamp returns the
    /// cached SRV without decoding.
    /// </summary>
    private const double VideoFrameEpsilonSeconds = 0.008;

    /// <summary>
    /// How far before the target a reseek lands, and how far behind the cached frame a request may
    /// fall before it counts as a backward jump.
    /// </summary>
    private const double BackwardSeekWindow = 0.05;

    private readonly RenderEngine _engine;
    private readonly IMFSourceReader _reader;
    private readonly int _videoStreamIndex;
    private readonly int _sourceWidth;
    private readonly int _sourceHeight;
    private readonly int _stride;
    private readonly bool _bottomUp;
    private ID3D11Texture2D? _currentTexture;
    private ID3D11ShaderResourceView? _currentSrv;
    private double _currentTextureTime = -1;
    private byte[]? _pendingBytes;
    private double _pendingTime = -1;

    public double Duration { get; }

    public int Width => _sourceWidth;

    public int Height => _sourceHeight;

    private VideoFrameProvider(RenderEngine engine, IMFSourceReader reader,
        int videoStreamIndex, double duration, int sourceWidth, int sourceHeight,
        int stride)
    {
        _engine = engine;
        _reader = reader;
        _videoStreamIndex = videoStreamIndex;
        Duration = duration;
        _sourceWidth = sourceWidth;
        _sourceHeight = sourceHeight;
        _stride = stride;
        _bottomUp = stride < 0;
    }

    /// <summary>
    /// Opens a media file's first video stream for frame extraction, or
    /// returns null when the file is missing/unreadable, has no video stream,
    /// or reports no usable frame size or duration.
    /// </summary>
    public static VideoFrameProvider? TryCreate(RenderEngine engine, string path)
    {
        MediaFoundationRuntime.EnsureStarted();
        IMFSourceReader? reader = null;
        try
        {
            using IMFAttributes creation = MediaFactory.MFCreateAttributes(1);
            // Video processing lets the reader convert any decoded format to RGB32 as requested
            // below.
            creation.Set(SourceReaderAttributeKeys.EnableVideoProcessing, true);
            reader = MediaFactory.MFCreateSourceReaderFromURL(path, creation);
            int videoStreamIndex = DiscoverAndIsolateVideoStream(reader);
            if (videoStreamIndex < 0)
            {
                reader.Dispose();
                return null;
            }
            using (IMFMediaType target = MediaFactory.MFCreateMediaType())
            {
                target.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
                target.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.Rgb32);
                reader.SetCurrentMediaType(
                    videoStreamIndex, target);
            }
            int sourceWidth, sourceHeight, stride;
            using (IMFMediaType current = reader.GetCurrentMediaType(
                videoStreamIndex))
            {
                Result size = MediaFactory.MFGetAttributeSize(current,
                    MediaTypeAttributeKeys.FrameSize, out uint w, out uint h);
                if (size.Failure || w == 0 || h == 0)
                {
                    reader.Dispose();
                    return null;
                }
                sourceWidth = (int)w;
                sourceHeight = (int)h;
                // Falls back to 4 bytes per pixel, top-down, when the type has no default stride.
                stride = current.GetUInt32(
                    MediaTypeAttributeKeys.DefaultStride, out uint s).Success
                    ? (int)s : sourceWidth * 4;
            }
            Variant durationValue = reader.GetPresentationAttribute(
                MediaSourceStreamIndex,
                PresentationDescriptionAttributeKeys.Duration);
            // Duration comes in 100 ns units; zero, negative or non-finite values reject the file.
            double duration = Convert.ToInt64(durationValue.Value) / 10_000_000.0;
            if (!double.IsFinite(duration) || duration <= 0)
            {
                reader.Dispose();
                return null;
            }
            return new VideoFrameProvider(engine, reader, videoStreamIndex,
                duration, sourceWidth, sourceHeight, stride);
        }
        catch (SharpGen.Runtime.SharpGenException)
        {
            reader?.Dispose();
            return null;
        }
    }

    /// <summary>
    /// Probes stream indices until the reader refuses one (or the probe limit
    /// is reached), remembers the first video stream, then selects exactly
    /// that stream and deselects all others so audio streams decode nothing.
    /// Returns -1 when there is no video stream.
    /// </summary>
    private static int DiscoverAndIsolateVideoStream(IMFSourceReader reader)
    {
        int streamCount = 0;
        int firstVideoIndex = -1;
        // Probing ends at the first index the reader rejects, so streamCount counts only indices
        // that answered.
        for (int index = 0; index < MaxProbedStreams; index++)
        {
            IMFMediaType? mediaType;
            try
            {
                mediaType = reader.GetCurrentMediaType(index);
            }
            catch (SharpGen.Runtime.SharpGenException)
            {
                break;
            }
            using (mediaType)
            {
                if (firstVideoIndex < 0 && mediaType.MajorType
                    == MediaTypeGuids.Video)
                {
                    firstVideoIndex = index;
                }
            }
            // Counts only indices that answered, so the selection pass below skips out-of-range
            // indices.
            streamCount = index + 1;
        }
        if (firstVideoIndex < 0)
        {
            return -1;
        }
        // Deselecting the other streams keeps ReadSample from buffering their samples.
        for (int index = 0; index < streamCount; index++)
        {
            reader.SetStreamSelection(index,
                index == firstVideoIndex);
        }
        return firstVideoIndex;
    }

    /// <summary>
    /// Returns the SRV for the source-video frame active at <paramref
    /// name="time"/>: the cached frame while time stays inside it, otherwise
    /// decodes forward (reseeking first on the first request or a backward
    /// jump). Null only when no frame could be decoded yet.
    /// </summary>
    public ID3D11ShaderResourceView? GetTexture(double time)
    {
        // Clamps to [0, Duration - 1 ms] so a request at or past the end still maps to the last
        // frame rather than reading into end-of-stream; e.g. Duration 10 s and time 12 gives
        // 9.999.
        double target = Math.Max(0, Math.Min(time, Math.Max(0, Duration - 0.001)));
        if (_currentSrv is not null
            && Math.Abs(target - _currentTextureTime) < VideoFrameEpsilonSeconds)
        {
            return _currentSrv;
        }

        // Backward jumps (export per-frame order is monotonic, so this is
        // rare): restart from a window before the target; forward reads pull
        // samples until the stamp reaches it.
        if (_currentTextureTime < 0 || target < _currentTextureTime -
            BackwardSeekWindow)
        {
            Reseek(target);
        }

        byte[]? bytes = null;
        double stamp = _currentTextureTime;

        // The previous read may have decoded one sample past the cached
        // frame: if it has now caught up to the target it becomes the frame.
        if (_pendingBytes is not null && _pendingTime <= target)
        {
            bytes = _pendingBytes;
            stamp = _pendingTime;
            _pendingBytes = null;
        }

        // Keeps the last sample at or before the target; a sample past the target is only held
        // back when an earlier one is already in hand, otherwise it becomes the frame. A held
        // sample still past the target is the next frame, so nothing further is read.
        while (stamp < target && _pendingBytes is null
            && TryReadSample(out byte[] sampleBytes, out double sampleStamp))
        {
            if (sampleStamp > target && bytes is not null)
            {
                // Stashed rather than dropped, because the reader cannot give it back and the next
                // forward request may need it.
                _pendingBytes = sampleBytes;   // first frame past the target
                _pendingTime = sampleStamp;
                break;
            }
            bytes = sampleBytes;
            stamp = sampleStamp;
            if (sampleStamp >= target)
            {
                break;
            }
        }

        // Null when end-of-stream was hit or nothing newer than the cached stamp was read.
        if (bytes is null)
        {
            return _currentSrv;   // keep the previous frame over the gap
        }
        UploadFrame(bytes);
        _currentTextureTime = stamp;
        return _currentSrv;
    }

    private void Reseek(double time)
    {
        // Any stashed sample belongs to the old position and would be wrong after the seek.
        _pendingBytes = null;
        _pendingTime = -1;
        // Never seeks before zero; a target of 0.02 s seeks to 0.
        double seekTime = Math.Max(0, time - BackwardSeekWindow);
        try
        {
            _reader.SetCurrentPosition((long)(seekTime * 10_000_000.0));
            // Marks the stamp base one window before the target, below it even where the seek
            // clamps to zero, so the forward loop reads from the seek point; a failed seek keeps
            // the old value.
            _currentTextureTime = time - BackwardSeekWindow;
        }
        catch (SharpGen.Runtime.SharpGenException)
        {
            // A refused seek leaves the reader where it is: subsequent reads
            // walk forward normally, and the cached frame covers the gap.
        }
    }

    /// <summary>Reads the next video sample's raw RGB32 bytes and its time stamp.</summary>
    private bool TryReadSample(out byte[] bgrxBytes, out double stamp)
    {
        bgrxBytes = [];
        stamp = 0;
        IMFSample? sample = _reader.ReadSample(_videoStreamIndex, SourceReaderControlFlag.None,
            out _, out SourceReaderFlag flags, out long timestamp);
        // A null sample without end-of-stream (for example a stream tick) is treated as end of
        // data for this request.
        if ((flags & SourceReaderFlag.EndOfStream) != 0 || sample is null)
        {
            return false;
        }
        using (sample)
        using (IMFMediaBuffer buffer = sample.ConvertToContiguousBuffer())
        {
            buffer.Lock(out IntPtr ptr, out int _, out int byteCount);
            try
            {
                bgrxBytes = new byte[byteCount];
                Marshal.Copy(ptr, bgrxBytes, 0, byteCount);
            }
            finally
            {
                buffer.Unlock();
            }
        }
        // Converts 100 ns units to seconds; 400,000 becomes 0.04 s.
        stamp = timestamp / 10_000_000.0;
        return true;
    }

    /// <summary>Copies the decoded frame into the texture, top-down.</summary>
    private void UploadFrame(byte[] bgrxBytes)
    {
        EnsureTexture();
        // A negative stride means bottom-up rows; its magnitude is the byte distance between rows.
        int sourceStride = Math.Abs(_stride);
        // Copies only the visible width even if the source row carries padding.
        int rowBytes = Math.Min(sourceStride, _sourceWidth * 4);
        MappedSubresource mapped = _engine.Context.Map(_currentTexture!, 0,
            MapMode.WriteDiscard, Vortice.Direct3D11.MapFlags.None);
        try
        {
            // MF RGB32 is B,G,R,X: copy as BGRA with alpha forced to 255
            // (a decoder may leave X = 0).
            int pixels = rowBytes / 4;
            for (int row = 0; row < _sourceHeight; row++)
            {
                // Bottom-up frames are flipped so texture row 0 is always the top row.
                int sourceRow = _bottomUp
                    ? _sourceHeight - 1 - row
                    : row;
                int sourceOffset = sourceRow * sourceStride;
                // A short buffer stops the copy; rows already written stay, and the rest keep
                // whatever the discard map left.
                if (sourceOffset + rowBytes > bgrxBytes.Length)
                {
                    return;
                }
                // The destination pitch can exceed the row width, so each row is addressed by
                // RowPitch.
                IntPtr rowPointer = mapped.DataPointer + (nint)(row * mapped.RowPitch);
                Marshal.Copy(bgrxBytes, sourceOffset, rowPointer, rowBytes);
                for (int p = 0; p < pixels; p++)
                {
                    Marshal.WriteByte(rowPointer, p * 4 + 3, 0xFF);
                }
            }
        }
        finally
        {
            _engine.Context.Unmap(_currentTexture!, 0);
        }
    }

    /// <summary>
    /// Created on first upload, once per provider; the size is fixed to the source frame size.
    /// </summary>
    private void EnsureTexture()
    {
        if (_currentTexture is not null)
        {
            return;
        }
        Texture2DDescription description = new()
        {
            Width = (uint)_sourceWidth,
            Height = (uint)_sourceHeight,
            MipLevels = 1,
            ArraySize = 1,
            Format = Format.B8G8R8A8_UNorm,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Dynamic,
            BindFlags = BindFlags.ShaderResource,
            CPUAccessFlags = CpuAccessFlags.Write,
            MiscFlags = ResourceOptionFlags.None
        };
        _currentTexture = _engine.Device.CreateTexture2D(description);
        _currentSrv = _engine.Device.CreateShaderResourceView(_currentTexture);
    }

    /// <summary>
    /// The view is released before the texture it refers to.
    /// </summary>
    public void Dispose()
    {
        _currentSrv?.Dispose();
        _currentTexture?.Dispose();
        _reader.Dispose();
    }
}
