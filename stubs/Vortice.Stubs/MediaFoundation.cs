// Stand-in for the Vortice.MediaFoundation 3.8.3 package (namespace Vortice.MediaFoundation), used
// on non-Windows builds only; Windows builds reference the real package.
//
// Written from the calls the application makes (MediaFoundationRuntime and VideoFrameProvider in
// Jaltedex.Core.Rendering, VideoSegmentWriter and ExportPipeline in Jaltedex.Core.Export). Only
// those types and members are declared, with the names, parameter types and return types the real
// 3.8.3 API has (UINT32 is uint there, DWORD is int), so the same caller code compiles against
// either. SharpGen.Runtime.Result, SharpGenException and SharpGen.Runtime.Win32.Variant come from
// the served packages.
//
// Behaviour — there is no Media Foundation here:
// - MediaFactory.MFStartup answers a failed Result (E_NOTIMPL) instead of throwing;
// - attribute stores and media types (MFCreateAttributes, MFCreateMediaType and the
//   MFGet/SetAttribute* helpers) work in memory, as they need no media runtime — so a caller can
//   describe a stream and reach its own error handling for the step that fails;
// - every factory of an object that decodes, encodes or carries media (source reader, sink
//   writer, sample, memory buffer) throws SharpGenException.
// So VideoFrameProvider.TryCreate returns null, and a VideoSegmentWriter fails with its own
// WriterSetupFailed error when it asks for the sink writer.
//
// To extend: add the member to the class it belongs to below; a factory of a media object throws
// MediaFactory.Unavailable(...), an attribute read or write goes through IMFAttributes' store.

using SharpGen.Runtime;
using SharpGen.Runtime.Win32;
using Vortice.Stubs;

namespace Vortice.MediaFoundation;

// ---------------------------------------------------------------------------------------------
// Entry point: MediaFactory (the MF* functions)
// ---------------------------------------------------------------------------------------------

public static class MediaFactory
{
    /// <summary>
    /// Starts Media Foundation. The stand-in has no runtime, so it answers a failed Result
    /// (E_NOTIMPL) and does not throw.
    /// </summary>
    public static Result MFStartup(bool useLightVersion = false) => Result.NotImplemented;

    /// <summary>An empty in-memory attribute store.</summary>
    public static IMFAttributes MFCreateAttributes(uint initialSize) => new();

    /// <summary>An empty in-memory media type.</summary>
    public static IMFMediaType MFCreateMediaType() => new();

    public static IMFSourceReader MFCreateSourceReaderFromURL(string url, IMFAttributes? attributes)
        => throw Unavailable(nameof(MFCreateSourceReaderFromURL));

    public static IMFSinkWriter MFCreateSinkWriterFromURL(string outputURL, IMFByteStream? byteStream,
        IMFAttributes? attributes)
        => throw Unavailable(nameof(MFCreateSinkWriterFromURL));

    public static IMFSample MFCreateSample() => throw Unavailable(nameof(MFCreateSample));

    public static IMFMediaBuffer MFCreateMemoryBuffer(int maxLength) => throw Unavailable(nameof(MFCreateMemoryBuffer));

    /// <summary>Reads a size packed in a UINT64 attribute (width in the high 32 bits).</summary>
    public static Result MFGetAttributeSize(IMFAttributes attributes, Guid guidKey, out uint width, out uint height)
    {
        Result result = attributes.GetUInt64(guidKey, out ulong packed);
        width = result.Success ? (uint)(packed >> 32) : 0;
        height = result.Success ? (uint)packed : 0;
        return result;
    }

    /// <summary>Writes a size packed in a UINT64 attribute (width in the high 32 bits).</summary>
    public static Result MFSetAttributeSize(IMFAttributes attributes, Guid guidKey, uint width, uint height)
    {
        attributes.Set(guidKey, ((ulong)width << 32) | height);
        return Result.Ok;
    }

    /// <summary>Writes a ratio packed in a UINT64 attribute (numerator in the high 32 bits).</summary>
    public static Result MFSetAttributeRatio(IMFAttributes attributes, Guid guidKey, uint numerator, uint denominator)
    {
        attributes.Set(guidKey, ((ulong)numerator << 32) | denominator);
        return Result.Ok;
    }

    /// <summary>The exception every media-object factory of the stand-in throws.</summary>
    internal static SharpGenException Unavailable(string function) =>
        new(Result.NotImplemented, $"{function}: Media Foundation is not available on this platform.", null!);
}

// ---------------------------------------------------------------------------------------------
// Enumerations
// ---------------------------------------------------------------------------------------------

/// <summary>Stream flags ReadSample reports.</summary>
[Flags]
public enum SourceReaderFlag
{
    EndOfStream = 0x2,
}

/// <summary>Control flags ReadSample takes.</summary>
[Flags]
public enum SourceReaderControlFlag
{
    None = 0,
}

public enum VideoInterlaceMode
{
    Progressive = 2,
}

// ---------------------------------------------------------------------------------------------
// GUIDs: attribute keys, major types, subtypes
// ---------------------------------------------------------------------------------------------

public static class MediaTypeAttributeKeys
{
    public static readonly Guid MajorType = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
    public static readonly Guid Subtype = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
    public static readonly Guid FrameSize = new("1652c33d-d6b2-4012-b834-72030849a37d");
    public static readonly Guid FrameRate = new("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");
    public static readonly Guid PixelAspectRatio = new("c6376a1e-8d0a-4027-be45-6d9a0ad39bb6");
    public static readonly Guid InterlaceMode = new("e2724bb8-e676-4806-b4b2-a8d6efb44ccd");
    public static readonly Guid AvgBitrate = new("20332624-fb0d-4d9e-bd0d-cbf6786c102e");
    public static readonly Guid DefaultStride = new("644b4e48-1e02-4516-b0eb-c01ca9d49ac6");
    public static readonly Guid AudioNumChannels = new("37e48bf5-645e-4c5b-89de-ada9e29b696a");
    public static readonly Guid AudioSamplesPerSecond = new("5faeeae7-0290-4c31-9e8a-c534f68d9dba");
    public static readonly Guid AudioAvgBytesPerSecond = new("1aab75c8-cfef-451c-ab95-ac034b8e1731");
    public static readonly Guid AudioBlockAlignment = new("322de230-9eeb-43bd-ab7a-ff412251541d");
    public static readonly Guid AudioBitsPerSample = new("f2deb57f-40fa-4764-aa33-ed4f2d1ff669");
}

public static class SourceReaderAttributeKeys
{
    public static readonly Guid EnableVideoProcessing = new("fb394f3d-ccf1-42ee-bbb3-f9b845d5681d");
}

public static class SinkWriterAttributeKeys
{
    public static readonly Guid DisableThrottling = new("08b845d8-2b74-4afe-9d53-be16d2d5ae4f");
}

public static class PresentationDescriptionAttributeKeys
{
    public static readonly Guid Duration = new("6c990d33-bb8e-477a-8598-0d5d96fcd88a");
}

public static class MediaTypeGuids
{
    public static readonly Guid Video = new("73646976-0000-0010-8000-00aa00389b71");
    public static readonly Guid Audio = new("73647561-0000-0010-8000-00aa00389b71");
}

public static class VideoFormatGuids
{
    public static readonly Guid Rgb32 = new("00000016-0000-0010-8000-00aa00389b71");
    public static readonly Guid H264 = new("34363248-0000-0010-8000-00aa00389b71");
    public static readonly Guid Hevc = new("43564548-0000-0010-8000-00aa00389b71");
}

public static class AudioFormatGuids
{
    public static readonly Guid Pcm = new("00000001-0000-0010-8000-00aa00389b71");
    public static readonly Guid Aac = new("00001610-0000-0010-8000-00aa00389b71");
}

// ---------------------------------------------------------------------------------------------
// Attribute stores and media types (in memory)
// ---------------------------------------------------------------------------------------------

/// <summary>
/// A key/value store. As in Media Foundation, bool, int, uint and enum values are kept as UINT32
/// and long/ulong values as UINT64; anything else (Guid, string, …) is kept as given.
/// </summary>
public class IMFAttributes : StubComObject
{
    /// <summary>MF_E_ATTRIBUTENOTFOUND.</summary>
    private static readonly Result AttributeNotFound = new(unchecked((int)0xC00D36E6));

    private readonly Dictionary<Guid, object> _values = new();

    internal IMFAttributes()
    {
    }

    public void Set<T>(Guid guidKey, T value)
    {
        ArgumentNullException.ThrowIfNull(value);
        object stored = value switch
        {
            bool b => b ? 1u : 0u,
            int i => unchecked((uint)i),
            Enum e => Convert.ToUInt32(e),
            long l => unchecked((ulong)l),
            _ => value,
        };
        _values[guidKey] = stored;
    }

    public Result GetUInt32(Guid guidKey, out uint value)
    {
        if (_values.TryGetValue(guidKey, out object? stored) && stored is uint u)
        {
            value = u;
            return Result.Ok;
        }
        value = 0;
        return stored is null ? AttributeNotFound : Result.InvalidArg;
    }

    internal Result GetUInt64(Guid guidKey, out ulong value)
    {
        if (_values.TryGetValue(guidKey, out object? stored) && stored is ulong u)
        {
            value = u;
            return Result.Ok;
        }
        value = 0;
        return stored is null ? AttributeNotFound : Result.InvalidArg;
    }

    internal Guid GetGuidOrThrow(Guid guidKey)
    {
        if (_values.TryGetValue(guidKey, out object? stored) && stored is Guid g)
        {
            return g;
        }
        throw new SharpGenException(stored is null ? AttributeNotFound : Result.InvalidArg,
            $"Attribute {guidKey} is not set to a GUID.", null!);
    }
}

public class IMFMediaType : IMFAttributes
{
    internal IMFMediaType()
    {
    }

    /// <summary>The major type (the MF_MT_MAJOR_TYPE attribute); throws when it is not set.</summary>
    public Guid MajorType => GetGuidOrThrow(MediaTypeAttributeKeys.MajorType);
}

// ---------------------------------------------------------------------------------------------
// Media objects (never created by the stand-in: their factories throw)
// ---------------------------------------------------------------------------------------------

public class IMFByteStream : StubComObject
{
    internal IMFByteStream()
    {
    }
}

public class IMFMediaBuffer : StubComObject
{
    internal IMFMediaBuffer()
    {
    }

    public int CurrentLength { get; set; }

    public void Lock(out IntPtr buffer, out int maxLength, out int currentLength)
        => throw MediaFactory.Unavailable(nameof(Lock));

    public void Unlock() => throw MediaFactory.Unavailable(nameof(Unlock));
}

public class IMFSample : IMFAttributes
{
    internal IMFSample()
    {
    }

    /// <summary>Presentation time, in 100-ns units.</summary>
    public long SampleTime { get; set; }

    /// <summary>Duration, in 100-ns units.</summary>
    public long SampleDuration { get; set; }

    public void AddBuffer(IMFMediaBuffer buffer) => throw MediaFactory.Unavailable(nameof(AddBuffer));

    public IMFMediaBuffer ConvertToContiguousBuffer() => throw MediaFactory.Unavailable(nameof(ConvertToContiguousBuffer));
}

public class IMFSourceReader : StubComObject
{
    internal IMFSourceReader()
    {
    }

    public void SetStreamSelection(int streamIndex, bool selected)
        => throw MediaFactory.Unavailable(nameof(SetStreamSelection));

    public IMFMediaType GetCurrentMediaType(int streamIndex)
        => throw MediaFactory.Unavailable(nameof(GetCurrentMediaType));

    public void SetCurrentMediaType(int streamIndex, IMFMediaType mediaType)
        => throw MediaFactory.Unavailable(nameof(SetCurrentMediaType));

    /// <summary>Seeks to a position in 100-ns units.</summary>
    public void SetCurrentPosition(long position)
        => throw MediaFactory.Unavailable(nameof(SetCurrentPosition));

    public IMFSample ReadSample(int streamIndex, SourceReaderControlFlag controlFlags, out int actualStreamIndex,
        out SourceReaderFlag streamFlags, out long timestamp)
        => throw MediaFactory.Unavailable(nameof(ReadSample));

    public Variant GetPresentationAttribute(int streamIndex, Guid guidAttribute)
        => throw MediaFactory.Unavailable(nameof(GetPresentationAttribute));
}

public class IMFSinkWriter : StubComObject
{
    internal IMFSinkWriter()
    {
    }

    /// <summary>Adds an output stream and answers its index.</summary>
    public int AddStream(IMFMediaType targetMediaType) => throw MediaFactory.Unavailable(nameof(AddStream));

    public void SetInputMediaType(int streamIndex, IMFMediaType inputMediaType, IMFAttributes? encodingParameters)
        => throw MediaFactory.Unavailable(nameof(SetInputMediaType));

    public void BeginWriting() => throw MediaFactory.Unavailable(nameof(BeginWriting));

    public void WriteSample(int streamIndex, IMFSample sample) => throw MediaFactory.Unavailable(nameof(WriteSample));

    // IMFSinkWriter::Finalize keeps its native name, as in the real package.
#pragma warning disable CS0465 // A method named Finalize is not meant as a destructor here.
    public void Finalize() => throw MediaFactory.Unavailable(nameof(Finalize));
#pragma warning restore CS0465
}
