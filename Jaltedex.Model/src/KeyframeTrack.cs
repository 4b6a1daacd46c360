using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace Jaltedex.Model;

public static class EasingExtensions
{
    // t in 0...1 maps to a `progress` in 0...1 shaped by the easing.
    public static double Apply(this Easing easing, double t)
    {
        // Input is clamped, so every result stays within 0...1.
        double u = Math.Clamp(t, 0.0, 1.0);
        return easing switch
        {
            Easing.Linear => u,
            // Hold jumps to the target at the end of the segment, so none of
            // the interpolation between them is ever shown.
            Easing.Hold => 0.0,
            Easing.EaseIn => u * u,
            Easing.EaseOut => 1.0 - (1.0 - u) * (1.0 - u),
            Easing.EaseInOut => u < 0.5 ? 2.0 * u * u : 1.0 - Math.Pow(-2.0 * u + 2.0, 2.0) / 2.0,
            _ => u
        };
    }
}

/// <summary>
/// Value uses default! so JSON can fill it; a newly constructed keyframe holds the type's default.
/// </summary>
public class Keyframe<TValue>
{
    [JsonPropertyName("time")]
    public double Time { get; set; }

    [JsonPropertyName("value")]
    public TValue Value { get; set; } = default!;

    [JsonPropertyName("easing")]
    public Easing Easing { get; set; } = Easing.Linear;

    // Stable identity used to move a keyframe. Assigned once at creation and
    // preserved by JSON round-trips.
    [JsonPropertyName("id")]
    public Guid Id { get; set; } = Guid.NewGuid();

    public Keyframe() { }
}

public class KeyframeTrack<TValue>
{
    [JsonPropertyName("keyframes")]
    public List<Keyframe<TValue>> Keyframes { get; set; } = new();

    [JsonIgnore]
    public bool IsEmpty => Keyframes.Count == 0;

    // Adds or replaces the keyframe at `time` (any keyframe within `tolerance`
    // counts as "the same spot", so 2.0000001 edits the keyframe at 2.0).
    public void Set(TValue value, double time, Easing easing = Easing.Linear, double tolerance = 1e-3)
    {
        // Matches the first keyframe within tolerance in list order, so when two lie close
        // together only the earlier one is edited.
        var existing = Keyframes.FirstOrDefault(k => Math.Abs(k.Time - time) <= tolerance);
        if (existing != null)
        {
            existing.Value = value;
            existing.Easing = easing;
            return;
        }
        // Re-sorting after each add keeps the ascending order that ValueAt's segment search
        // depends on.
        Keyframes.Add(new Keyframe<TValue> { Time = time, Value = value, Easing = easing });
        Keyframes.Sort((a, b) => a.Time.CompareTo(b.Time));
    }

    public void Remove(double time, double tolerance = 1e-3)
    {
        // Removes every keyframe within tolerance, not only the nearest.
        Keyframes.RemoveAll(k => Math.Abs(k.Time - time) <= tolerance);
    }

    public void Move(Guid id, double time)
    {
        var keyframe = Keyframes.FirstOrDefault(k => k.Id == id);
        // An unknown id is ignored silently.
        if (keyframe == null) return;
        // Times are kept non-negative. Moving onto an existing time can leave two keyframes at the
        // same instant.
        keyframe.Time = Math.Max(0, time);
        Keyframes.Sort((a, b) => a.Time.CompareTo(b.Time));
    }

    // Holds before the first keyframe and after the last.
    public TValue ValueAt(double time, TValue fallback, Func<TValue, TValue, double, TValue> interpolate)
    {
        if (Keyframes.Count == 0) return fallback;
        if (Keyframes.Count == 1) return Keyframes[0].Value;
        if (time <= Keyframes[0].Time) return Keyframes[0].Value;
        if (time >= Keyframes[Keyframes.Count - 1].Time) return Keyframes[Keyframes.Count - 1].Value;

        // Segment endpoints are the keyframes `time` falls between; the easing
        // belongs to the earlier keyframe's outgoing segment.
        int index = 0;
        // Scans the whole list and keeps the last keyframe at or before time, so with duplicate
        // times the later one is used.
        for (int i = 0; i < Keyframes.Count; i++)
            if (Keyframes[i].Time <= time) index = i;

        var from = Keyframes[index];
        var to = Keyframes[Math.Min(index + 1, Keyframes.Count - 1)];
        double span = to.Time - from.Time;
        // A zero span occurs only when two keyframes share a time; the later value wins instead of
        // dividing by zero.
        if (span <= 0) return to.Value;

        double progress = from.Easing.Apply((time - from.Time) / span);
        return interpolate(from.Value, to.Value, progress);
    }
}

// Keyframe tracks for a layer's transform and opacity; each resolves against
// a base value passed in by the caller.
public class KeyframeTrackSet
{
    [JsonPropertyName("position")]
    public KeyframeTrack<NormalizedPoint> Position { get; set; } = new();

    [JsonPropertyName("size")]
    public KeyframeTrack<NormalizedSize> Size { get; set; } = new();

    [JsonPropertyName("rotation")]
    public KeyframeTrack<double> Rotation { get; set; } = new();

    [JsonPropertyName("opacity")]
    public KeyframeTrack<double> Opacity { get; set; } = new();

    [JsonIgnore]
    public bool IsEmpty => Position.IsEmpty && Size.IsEmpty && Rotation.IsEmpty && Opacity.IsEmpty;

    // Every distinct keyframe time across all tracks, ascending.
    public List<double> AllTimes()
    {
        // The SortedSet both removes duplicate times and orders them.
        var set = new SortedSet<double>();
        foreach (var keyframe in Position.Keyframes) set.Add(keyframe.Time);
        foreach (var keyframe in Size.Keyframes) set.Add(keyframe.Time);
        foreach (var keyframe in Rotation.Keyframes) set.Add(keyframe.Time);
        foreach (var keyframe in Opacity.Keyframes) set.Add(keyframe.Time);
        return set.ToList();
    }

    private static double InterpolateDouble(double a, double b, double t) => a + (b - a) * t;

    public LayerTransform ResolvedTransform(double time, LayerTransform baseTransform)
    {
        // Opacity is resolved separately and is not part of LayerTransform.
        return new LayerTransform
        {
            Position = Position.ValueAt(time, baseTransform.Position, NormalizedPoint.Interpolate),
            Size = Size.ValueAt(time, baseTransform.Size, NormalizedSize.Interpolate),
            Rotation = Rotation.ValueAt(time, baseTransform.Rotation, InterpolateDouble),
        };
    }

    public double ResolvedOpacity(double time, double baseOpacity) =>
        Opacity.ValueAt(time, baseOpacity, InterpolateDouble);
}
