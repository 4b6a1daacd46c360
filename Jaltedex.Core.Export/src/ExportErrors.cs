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

/// <summary>
/// Thrown by ExportCoordinator.Submit when it refuses an export; nothing is queued.
/// </summary>
public sealed class ExportDenialException : Exception
{
    public ExportDenialKind Kind { get; }

    /// <summary>The kind in snake_case (render_unavailable, no_audio, not_enough_disk_space), as the API answers it.</summary>
    public string Code => System.Text.Json.JsonNamingPolicy.SnakeCaseLower.ConvertName(Kind.ToString());

    public ExportDenialException(ExportDenialKind kind, string message) : base(message)
    {
        Kind = kind;
    }
}
