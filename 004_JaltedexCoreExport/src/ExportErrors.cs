namespace Jaltedex.Core.Export;

/// <summary>
/// Failure causes carried by ExportException; Cancelled shares this type with genuine errors.
/// </summary>
public enum ExportErrorKind
{
    WriterSetupFailed,
    AudioSetupFailed,
    PixelBufferCreationFailed,
    FrameWriteFailed,
    RenderUnavailable,
    NotEnoughDiskSpace,
    MissingAudio,
    Cancelled,
}

/// <summary>
/// Reasons an export is refused before it begins.
/// </summary>
public enum ExportDenialKind
{
    RenderUnavailable,
    NoAudio,
    NotEnoughDiskSpace,
}

public sealed class ExportException : Exception
{
    public ExportErrorKind Kind { get; }

    public ExportException(ExportErrorKind kind, string message, Exception? inner = null) : base(message, inner)
    {
        Kind = kind;
    }
}
