/*
 * Times lyric lines by tapping along with playback. A cursor walks the lines, each Tap stamps the
 * current line's start and closes the previous line, and Restamp corrects any line afterwards. The
 * session works on its own deep copy of the input. Every Tap, Restamp and Reset first pushes a
 * cloned snapshot of lines and cursor, so Undo can restore them. Finalize returns a sorted copy
 * with missing ends filled in.
 */
namespace Jaltedex.Core.Audio;

using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Jaltedex.Model;

public sealed class LyricSyncSession
{
    private List<LyricLine> _lines;
    public IReadOnlyList<LyricLine> Lines => _lines;
    public int Cursor { get; private set; }

    /// <summary>
    /// Unbounded; each entry holds a full clone of every line.
    /// </summary>
    private readonly List<(List<LyricLine> Lines, int Cursor)> _undoStack = new List<(List<LyricLine> Lines, int Cursor)>();
    public LyricSyncSession(IEnumerable<LyricLine> lines)
    {
        _lines = CloneLines(lines.ToList());
    }

    public bool IsFinished => Cursor >= _lines.Count;
    public LyricLine? CurrentLine => Cursor >= 0 && Cursor < _lines.Count ? _lines[Cursor] : null;

    public void Tap(double time)
    {
        if (Cursor < 0 || Cursor >= _lines.Count)
        {
            return;
        }
        PushUndoSnapshot();
        _lines[Cursor].Start = System.Math.Max(0, time);
        if (Cursor > 0)
        {
            double? end = _lines[Cursor - 1].End;
            // True when End is null or later than the tap, so an End already at or before the tap
            // is kept; e.g. previous Start 10, End null, tap at 12 sets End to 12.
            if (!(end <= time))
            {
                // Taking the max with the previous Start keeps End from falling before Start when
                // a tap lands earlier.
                _lines[Cursor - 1].End = System.Math.Max(_lines[Cursor - 1].Start, time);
            }
        }
        Cursor++;
    }

    /// <summary>
    /// Unlike Tap, this always overwrites the previous line's End and leaves Cursor and this line's
    /// own End unchanged.
    /// </summary>
    public void Restamp(int index, double time)
    {
        if (index < 0 || index >= _lines.Count)
        {
            return;
        }
        PushUndoSnapshot();
        _lines[index].Start = System.Math.Max(0, time);
        if (index > 0)
        {
            _lines[index - 1].End = System.Math.Max(_lines[index - 1].Start, time);
        }
    }

    public void Undo()
    {
        if (_undoStack.Count == 0)
        {
            return;
        }
        // Restores the lines and the Cursor as they were before the undone Tap, Restamp or Reset.
        (_lines, Cursor) = _undoStack.Last();
        _undoStack.RemoveAt(_undoStack.Count - 1);
    }

    public void Reset()
    {
        PushUndoSnapshot();
        foreach (LyricLine line in _lines)
        {
            line.Start = 0;
            line.End = null;
        }
        Cursor = 0;
    }

    /// <summary>
    /// Lines without End take the next line's Start in sorted order, and the last takes the
    /// duration; e.g. starts 0, 4, 9 with duration 12 give ends 4, 9, 12. The session's own lines
    /// are left unchanged.
    /// </summary>
    public List<LyricLine> Finalize(double duration)
    {
        List<LyricLine> ordered = CloneLines(_lines.OrderBy(l => l.Start).ToList());
        for (int i = 0; i < ordered.Count; i++)
        {
            if (!ordered[i].End.HasValue)
            {
                ordered[i].End = (i + 1 < ordered.Count) ? ordered[i + 1].Start : duration;
            }
        }
        return ordered;
    }

    private void PushUndoSnapshot()
    {
        _undoStack.Add((CloneLines(_lines), Cursor));
    }

    private static List<LyricLine> CloneLines(List<LyricLine> lines)
    {
        // Deep copy through a JSON round-trip.
        string json = JsonSerializer.Serialize(lines);
        return JsonSerializer.Deserialize<List<LyricLine>>(json)
            ?? throw new System.InvalidOperationException("LyricLine list clone deserialized to null.");
    }
}
