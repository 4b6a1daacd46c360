using System.Text.Json.Serialization;

namespace Jaltedex.Model;

/// <summary>
/// Stored as member names, so renaming a member breaks existing files.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ExportResolution { P720, P1080, P1440, P2160 }
/// <summary>
/// The underlying values equal the frame rate, so an int cast gives frames per second.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ExportFrameRate { Fps30 = 30, Fps60 = 60 }
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ExportCodec { H264, Hevc }

/// <summary>The settings used for the next export. Defaults target the balanced preset.</summary>
public class ExportSettings
{
    /// <summary>
    /// Defaults to 1080p. HeightFor maps any unrecognized value to 2160.
    /// </summary>
    [JsonPropertyName("resolution")] public ExportResolution Resolution { get; set; } = ExportResolution.P1080;

    [JsonPropertyName("frameRate")] public ExportFrameRate FrameRate { get; set; } = ExportFrameRate.Fps30;

    /// <summary>Average video bitrate in megabits per second.</summary>
    [JsonPropertyName("bitrateMbps")] public int BitrateMbps { get; set; } = 10;

    [JsonPropertyName("codec")] public ExportCodec Codec { get; set; } = ExportCodec.H264;

    [JsonPropertyName("bundleID")] public string BundleId { get; set; } = "local.jaltedex";

    /// <summary>Factory defaults for a project with no export history yet.</summary>
    public static ExportSettings Default => new();

    /// <summary>Maps a resolution to its 16:9 pixel height; the width follows the project's
    /// aspect ratio at export time.</summary>
    public static int HeightFor(ExportResolution resolution) => resolution switch {
        ExportResolution.P720 => 720,
        ExportResolution.P1080 => 1080,
        ExportResolution.P1440 => 1440,
        _ => 2160,
    };
}
