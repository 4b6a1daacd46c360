using Jaltedex.Model;

namespace Jaltedex.Persistence;

/// <summary>What the home cards and the automation API show of a stored project, read from its
/// file. Duration is in seconds; ModifiedAt is UTC; the background colours are hex strings, ""
/// when there is no background.</summary>
public sealed record ProjectMetadata(
    Guid Id,
    string FilePath,
    string Name,
    AspectRatio AspectRatio,
    double Duration,
    bool HasAudio,
    DateTime ModifiedAt,
    string BackgroundStart,
    string BackgroundEnd);
