/*
 * Turns LRC and SRT lyric files, or plain text, into LyricLine lists. ImportAsync checks that the
 * file exists and dispatches on extension to ImportLrcAsync or ImportSrtAsync. Those read the
 * whole file, hand the text to ParseLrc or ParseSrt, and wrap any failure in
 * InvalidOperationException. Both parsers give each line a new Guid and return the lines ordered
 * by Start through SortByStart. ParsePlainText keeps input order and sets no timing.
 */
namespace Jaltedex.Core.Audio;

using Jaltedex.Model;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

public class LrcSrtImporter
{
    /// <summary>
    /// Matches tags like [1:05], [01:05.50] or [01:05:500]: one to three minute digits, one or two
    /// second digits, and an optional fraction after a dot or a colon.
    /// </summary>
    private static readonly Regex LrcTimestampPattern = new Regex(@"\[(\d{1,3}):(\d{1,2})(?:[.:](\d{1,3}))?\]", RegexOptions.Compiled);

    public static async Task<List<LyricLine>> ImportLrcAsync(string filePath)
    {
        try
        {
            string text = await File.ReadAllTextAsync(filePath);
            return ParseLrc(text);
        }
        catch (System.Exception ex)
        {
            throw new System.InvalidOperationException($"Failed to import LRC file: {ex.Message}", ex);
        }
    }

    public static List<LyricLine> ParseLrc(string text)
    {
        List<LyricLine> lines = new List<LyricLine>();
        // Splitting on CR and LF separately turns each CRLF into an extra empty entry, which the
        // length check below skips.
        string[] rawLines = text.Split(new[] { '\n', '\r' });
        foreach (string rawLine in rawLines)
        {
            string line = rawLine.Trim();
            if (line.Length == 0) continue;

            var matches = LrcTimestampPattern.Matches(line);
            if (matches.Count == 0) continue;

            // Text after the last tag is the lyric, so a line with several leading tags becomes
            // one LyricLine per tag, all sharing that text; lines holding only tags are dropped.
            Match lastMatch = matches[matches.Count - 1];
            string lyricText = line.Substring(lastMatch.Index + lastMatch.Length).Trim();
            if (lyricText.Length == 0) continue;

            foreach (Match match in matches)
            {
                int minutes = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
                int seconds = int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
                string fractionText = match.Groups[3].Success ? match.Groups[3].Value : "";
                // Fraction digits are read as a decimal fraction, so .5 and .50 are both 0.5 s and
                // .05 is 0.05 s; [01:02.50] gives 60 + 2 + 0.5 = 62.5.
                double fraction = double.Parse("0." + (fractionText.Length == 0 ? "0" : fractionText), System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture);
                double start = minutes * 60 + seconds + fraction;
                // LRC lines get only a Start; End stays unset here.
                lines.Add(new LyricLine
                {
                    Id = System.Guid.NewGuid(),
                    Start = start,
                    Text = lyricText
                });
            }
        }
        // OrderBy is stable, so lines with equal starts keep their file order.
        return SortByStart(lines);
    }

    public static async Task<List<LyricLine>> ImportSrtAsync(string filePath)
    {
        try
        {
            string text = await File.ReadAllTextAsync(filePath);
            return ParseSrt(text);
        }
        catch (System.Exception ex)
        {
            throw new System.InvalidOperationException($"Failed to import SRT file: {ex.Message}", ex);
        }
    }

    public static List<LyricLine> ParseSrt(string text)
    {
        List<LyricLine> lines = new List<LyricLine>();
        // CRLF is normalized first so the blank-line split and the per-line split below see only
        // LF.
        string normalized = text.Replace("\r\n", "\n");
        // Blocks split on one blank line, which may hold spaces or tabs.
        string[] blocks = Regex.Split(normalized, "\n[ \t]*\n");
        foreach (string block in blocks)
        {
            // Whitespace-only lines are dropped, and a block needs at least two remaining lines;
            // the first line containing --> is taken as the timing line, so the index number line
            // is optional.
            string[] blockLines = block.Split('\n').Where(l => l.Trim().Length > 0).ToArray();
            if (blockLines.Length < 2) continue;
            int timestampLineIndex = System.Array.FindIndex(blockLines, l => l.Contains("-->"));
            if (timestampLineIndex < 0) continue;
            string[] timestampParts = blockLines[timestampLineIndex].Split(new[] { "-->" }, System.StringSplitOptions.None);
            if (timestampParts.Length != 2) continue;
            double? start = ParseSrtTimestamp(timestampParts[0]);
            double? end = ParseSrtTimestamp(timestampParts[1]);
            if (!start.HasValue || !end.HasValue) continue;
            // All lines after the timing line are joined with single spaces into one lyric; lines
            // before it are ignored.
            string lyricText = string.Join(" ", blockLines.Skip(timestampLineIndex + 1)).Trim();
            if (lyricText.Length == 0) continue;
            lines.Add(new LyricLine { Id = System.Guid.NewGuid(), Start = start.Value, End = end.Value, Text = lyricText });
        }
        return SortByStart(lines);
    }

    /// <summary>
    /// Accepts hh:mm:ss,mmm or hh:mm:ss.mmm, e.g. 00:01:02,500 gives 0 + 60 + 2.5 = 62.5; anything
    /// other than three parseable colon parts returns null, and the caller then skips the block.
    /// </summary>
    private static double? ParseSrtTimestamp(string raw)
    {
        string[] colonParts = raw.Trim().Replace(",", ".").Split(':');
        if (colonParts.Length != 3) return null;
        if (!double.TryParse(colonParts[0], System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out double hours)) return null;
        if (!double.TryParse(colonParts[1], System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out double minutes)) return null;
        if (!double.TryParse(colonParts[2], System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out double seconds)) return null;
        return hours * 3600 + minutes * 60 + seconds;
    }

    private static List<LyricLine> SortByStart(List<LyricLine> lines)
    {
        return lines.OrderBy(l => l.Start).ToList();
    }

    /// <summary>
    /// Each non-blank line becomes one LyricLine with Start 0 and no Id assigned here, in input
    /// order.
    /// </summary>
    public static List<LyricLine> ParsePlainText(string text)
    {
        return text.Split(new[] { '\n', '\r' })
            .Select(line => line.Trim())
            .Where(line => line.Length > 0)
            .Select(line => new LyricLine { Text = line, Start = 0 })
            .ToList();
    }

    /// <summary>
    /// The extension match is case-insensitive, and any extension other than .lrc or .srt throws.
    /// </summary>
    public static async Task<List<LyricLine>> ImportAsync(string filePath)
    {
        if (!File.Exists(filePath)) throw new System.IO.FileNotFoundException($"Lyric file not found: {filePath}");

        string ext = Path.GetExtension(filePath).ToLowerInvariant();
        switch (ext)
        {
            case ".lrc":
                return await ImportLrcAsync(filePath);
            case ".srt":
                return await ImportSrtAsync(filePath);
            default:
                throw new System.InvalidOperationException($"Unsupported lyric format: {ext}");
        }
    }
}
