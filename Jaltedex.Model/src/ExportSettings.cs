/*
 * Describes the export choices of resolution, codec, frame rate and audio bitrate, with the enums
 * stored in JSON by name, and derives frame size, video bitrate and an estimated file size from
 * them. PixelSize feeds the resolution's short edge into the aspect ratio's even sizing.
 * VideoBitrate multiplies that pixel count by the frame rate and a per-codec bits-per-pixel
 * factor. EstimatedFileSize adds the audio bitrate and converts bits over the duration into bytes.
 */
using System;
using System.Text.Json.Serialization;

namespace Jaltedex.Model;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ExportResolution
{
    P720,
    P1080,
    P1440,
    P2160
}

public static class ExportResolutionExtensions
{
    public static int ShortEdge(this ExportResolution resolution) => resolution switch
    {
        ExportResolution.P720 => 720,
        ExportResolution.P1080 => 1080,
        ExportResolution.P1440 => 1440,
        ExportResolution.P2160 => 2160,
        _ => 1080
    };

    public static string DisplayName(this ExportResolution resolution) => resolution switch
    {
        ExportResolution.P720 => "720p",
        ExportResolution.P1080 => "1080p",
        ExportResolution.P1440 => "1440p (2K)",
        ExportResolution.P2160 => "2160p (4K)",
        _ => "1080p"
    };
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ExportCodec
{
    H264,
    Hevc
}

public static class ExportCodecExtensions
{
    public static string DisplayName(this ExportCodec codec) => codec switch
    {
        ExportCodec.H264 => "H.264",
        ExportCodec.Hevc => "H.265 (HEVC)",
        _ => "H.264"
    };
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ExportFrameRate
{
    Fps24 = 24,
    Fps30 = 30,
    Fps60 = 60
}

public class ExportSettings
{
    [JsonPropertyName("resolution")]
    public ExportResolution Resolution { get; set; } = ExportResolution.P1080;

    [JsonPropertyName("codec")]
    public ExportCodec Codec { get; set; } = ExportCodec.H264;

    [JsonPropertyName("frameRate")]
    public ExportFrameRate FrameRate { get; set; } = ExportFrameRate.Fps30;

    [JsonPropertyName("audioBitrate")]
    public int AudioBitrate { get; set; } = 256_000;

    public (int width, int height) PixelSize(AspectRatio aspect) =>
        aspect.PixelSize(Resolution.ShortEdge());

    public int VideoBitrate(AspectRatio aspect)
    {
        var (width, height) = PixelSize(aspect);
        // Example: 1920 by 1080 at 30 fps is 62,208,000 pixels per second, and H.264's 0.085 turns
        // that into 5,287,680 bits per second.
        double pixelsPerSecond = (double)width * height * (int)FrameRate;
        // HEVC reaches comparable quality at roughly 60% of the H.264
        // bitrate, so its budget per pixel/frame is a little smaller.
        double bitsPerPixel = Codec == ExportCodec.Hevc ? 0.052 : 0.085;
        return (int)(pixelsPerSecond * bitsPerPixel);
    }

    /// <summary>
    /// Negative durations count as zero; 60 seconds at 5,287,680 plus 256,000 bits per second gives
    /// 41,577,600 bytes.
    /// </summary>
    public long EstimatedFileSize(AspectRatio aspect, double durationSeconds) =>
        (long)((VideoBitrate(aspect) + AudioBitrate) * Math.Max(0, durationSeconds) / 8.0);

    public ExportSettings() { }
}
