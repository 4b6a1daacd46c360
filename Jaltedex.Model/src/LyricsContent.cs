using System.Text.Json.Serialization;

namespace Jaltedex.Model;

public class LyricLine
{
    [JsonPropertyName("id")] public Guid Id { get; set; } = Guid.NewGuid();

    [JsonPropertyName("text")] public string Text { get; set; } = "";

    [JsonPropertyName("start")] public double Start { get; set; }

    /// <summary>
    /// Null means the line lasts until the next line's Start.
    /// </summary>
    [JsonPropertyName("end")] public double? End { get; set; }

    /// <summary>A line is synced once it has a nonzero start or an explicit end.
    /// Zero start before anything else has synced is plain unsynced text.</summary>
    [JsonIgnore] public bool IsSynced => Start > 0 || End.HasValue;
}

/// <summary>Lyrics, synced or plain.</summary>
public class LyricsContent : LayerContent
{
    [JsonIgnore]
    public override LayerKind Kind => LayerKind.Lyrics;

    [JsonPropertyName("lines")] public List<LyricLine> Lines { get; set; } = new();

    [JsonPropertyName("style")] public TextStyle Style { get; set; } = new() { FontSize = 0.065 };

    /// <summary>
    /// Defaults to the first member, LineByLine.
    /// </summary>
    [JsonPropertyName("mode")] public LyricDisplayMode Mode { get; set; }

    [JsonPropertyName("karaokeHighlight")] public RGBA KaraokeHighlight { get; set; } = RGBA.FromHex("#FFD166");

    [JsonPropertyName("inactiveOpacity")] public double InactiveOpacity { get; set; } = 0.35;

    /// <summary>Lines visible above and below the current one in Vertical Scroll mode.</summary>
    [JsonPropertyName("scrollContext")] public int ScrollContext { get; set; } = 2;

    /// <summary>Layout preset id.</summary>
    [JsonPropertyName("presetID")] public string PresetId { get; set; } = "classic";

    /// <summary>The line under the playhead, or null when no line covers the time.
    /// No renderer state.</summary>
    public int? ActiveLineIndex(double time) {
        for (var i = 0; i < Lines.Count; i++) {
            // Without an End, the last line never ends here. Lines are assumed sorted by Start,
            // since the first match wins.
            var end = Lines[i].End ?? (i + 1 < Lines.Count ? Lines[i + 1].Start : double.MaxValue);
            if (time >= Lines[i].Start && time < end) return i;
        }
        return null;
    }

    /// <summary>0…1 progress through a line's own time span, for the karaoke fill.</summary>
    public double ProgressOfLine(int index, double time) {
        // An out-of-range index yields 0 rather than throwing.
        if (index < 0 || index >= Lines.Count) return 0;
        var line = Lines[index];
        // A last line without End gets a 4-second span, so karaoke fill completes after 4 s while
        // the line stays active. For example, start 10 at time 12 gives 0.5.
        var end = line.End ?? (index + 1 < Lines.Count ? Lines[index + 1].Start : line.Start + 4.0);
        var span = end - line.Start;
        // A zero or negative span counts as fully sung.
        return span <= 0 ? 1 : Math.Clamp((time - line.Start) / span, 0, 1);
    }
}
