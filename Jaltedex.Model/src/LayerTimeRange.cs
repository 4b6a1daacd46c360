/*
 * Bounds a layer in time with an optional start and end, and fades it in and out over Fade seconds
 * at each bound that is set. A null bound leaves that side open, so Whole() covers all time.
 */
using System;
using System.Text.Json.Serialization;

namespace Jaltedex.Model;

public class LayerTimeRange
{
    [JsonPropertyName("start")]
    public double? Start { get; set; }

    [JsonPropertyName("end")]
    public double? End { get; set; }

    [JsonPropertyName("fade")]
    public double Fade { get; set; }

    public static LayerTimeRange Whole() => new();

    public bool Contains(double time)
    {
        if (Start.HasValue && time < Start.Value) return false;
        // Both bounds are inclusive, so a time equal to End still counts as contained.
        if (End.HasValue && time > End.Value) return false;
        return true;
    }

    // Multiplied into a layer's opacity alongside its own keyframed opacity.
    public double OpacityMultiplier(double time)
    {
        if (!Contains(time)) return 0;
        if (Fade <= 0) return 1;

        double multiplier = 1;
        // Example: Start 2, End 10 and Fade 1 give 0.5 at time 2.5 and 0.25 at time 9.75.
        if (Start.HasValue && time < Start.Value + Fade)
            multiplier = Math.Min(multiplier, (time - Start.Value) / Fade);
        if (End.HasValue && time > End.Value - Fade)
            multiplier = Math.Min(multiplier, (End.Value - time) / Fade);
        return Math.Max(0, Math.Min(1, multiplier));
    }

    // Start/end clamped to a concrete duration.
    public (double start, double end) Resolved(double duration)
    {
        double start = Math.Max(0, Start ?? 0);
        double end = Math.Min(duration, End ?? duration);
        // If End falls before Start, the range collapses to zero length at start.
        return (start, Math.Max(start, end));
    }
}
