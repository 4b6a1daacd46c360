using System.Text.Json.Serialization;

namespace Jaltedex.Model;

/// <summary>The project's audio source, referenced by a security-scoped bookmark.</summary>
public class AudioTrackRef
{
    [JsonPropertyName("media")] public MediaReference Media { get; set; } = new();

    /// <summary>Total duration of the source file, in seconds.</summary>
    [JsonPropertyName("sourceDuration")]
    public double SourceDuration { get; set; }

    /// <summary>Start of the used range, in seconds.</summary>
    [JsonPropertyName("trimStart")]
    public double TrimStart { get; set; }

    /// <summary>End of the used range, in seconds.</summary>
    [JsonPropertyName("trimEnd")]
    public double TrimEnd { get; set; }

    /// <summary>
    /// Fade lengths are in seconds of video time, and zero disables that fade.
    /// </summary>
    [JsonPropertyName("fadeIn")]
    public double FadeIn { get; set; }

    [JsonPropertyName("fadeOut")]
    public double FadeOut { get; set; }

    /// <summary>The trimmed length — the video duration.</summary>
    [JsonIgnore]
    public double TrimmedDuration => Math.Max(0, TrimEnd - TrimStart);

    /// <summary>Source time for a given video time.</summary>
    public double SourceTime(double videoTime) => TrimStart + Math.Max(0, videoTime);

    /// <summary>Fade gain (0…1) for a given video time, for both the preview clock
    /// and the export mix. Linear, additionally capped at the clip ends.</summary>
    public double FadeGain(double videoTime) {
        // With FadeIn 2 at time 0.5, gain is 0.25. When fades overlap, Math.Min keeps the quieter
        // one.
        double gain = 1.0;
        if (FadeIn > 0 && videoTime < FadeIn)
            gain = Math.Min(gain, Math.Max(0, videoTime / FadeIn));
        // Goes negative past the trimmed end, where gain clamps to 0. For example, trimmed 10,
        // FadeOut 3 and time 8.5 leave 1.5 remaining, so gain is 0.5.
        var remaining = TrimmedDuration - videoTime;
        if (FadeOut > 0 && remaining < FadeOut)
            gain = Math.Min(gain, Math.Max(0, remaining / FadeOut));
        return gain;
    }
}
