/*
 * Tests lyric import from LRC, SRT and plain text, and the tap-to-sync session that stamps times
 * onto untimed lines. xUnit builds a new instance for each test, so every test writes into its own
 * temporary folder, which Dispose deletes. Import tests mix good and malformed input and expect
 * the bad entries dropped and the rest sorted by start time. Sync tests drive one LyricSyncSession
 * through Tap, Undo, Restamp, Finalize and Reset, checking the cursor and stamps after each step.
 */
using Jaltedex.Core.Audio;
using Jaltedex.Model;

namespace Jaltedex.Tests.Audio;

public class LyricsTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("jaltedex-lyrics-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private string Write(string name, string text)
    {
        var path = Path.Combine(_dir, name);
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public async Task LrcImportSortsLinesAndSkipsMalformedOnes()
    {
        // The upper-case extension must still be read as LRC. The metadata tag, the non-time tag
        // and the stamp with no text are all expected to vanish. The line with two stamps yields
        // one entry per stamp.
        var path = Write("song.LRC",
            "[ar:Someone]\r\n[00:12.5]third\r\n[ab:cd] malformed\r\n[00:03.45]first\r\n[00:20.00]\r\n[00:07][01:02:250]chorus\n");

        var lines = await LrcSrtImporter.ImportAsync(path);

        Assert.Equal(new[] { "first", "chorus", "third", "chorus" }, lines.Select(l => l.Text));
        // Worked stamps: [00:07] with no fraction gives 7. [01:02:250] is 1 min + 2 s + 250 ms =
        // 62.25, so a colon before a three-digit fraction is read as milliseconds. Rounding hides
        // floating-point noise.
        Assert.Equal(new[] { 3.45, 7, 12.5, 62.25 }, lines.Select(l => Math.Round(l.Start, 6)));
        Assert.All(lines, l => Assert.Null(l.End));
    }

    [Fact]
    public async Task SrtImportSortsBlocksAndSkipsMalformedOnes()
    {
        // Blocks are out of order. The first block's end uses '.' instead of ',' and still reads
        // as 6.5. The block with "xx" is dropped. Two text lines are expected to join with a
        // space.
        var path = Write("song.srt",
            "2\r\n00:00:05,000 --> 00:00:06.500\r\nsecond\r\nline\r\n\r\n" +
            "3\r\n00:00:xx,000 --> 00:00:09,000\r\nmalformed\r\n\r\n" +
            "1\r\n00:00:01,250 --> 00:00:02,000\r\nfirst\r\n");

        var lines = await LrcSrtImporter.ImportAsync(path);

        Assert.Equal(new[] { ("first", 1.25, (double?)2.0), ("second line", 5.0, 6.5) }, lines.Select(l => (l.Text, l.Start, l.End)));
        // A separator line holding spaces or tabs still ends the block.
        Assert.Equal(new[] { "a", "b" }, LrcSrtImporter.ParseSrt("1\n00:00:01,000 --> 00:00:02,000\na\n \t\n2\n00:00:03,000 --> 00:00:04,000\nb\n").Select(l => l.Text));
    }

    [Fact]
    public async Task ImportRejectsMissingAndUnsupportedFiles()
    {
        await Assert.ThrowsAsync<FileNotFoundException>(() => LrcSrtImporter.ImportAsync(Path.Combine(_dir, "none.lrc")));
        // A .txt path is refused by ImportAsync even though ParsePlainText exists.
        await Assert.ThrowsAsync<InvalidOperationException>(() => LrcSrtImporter.ImportAsync(Write("song.txt", "la")));
    }

    [Fact]
    public void PlainTextGivesOneUntimedLinePerNonBlankLine()
    {
        var lines = LrcSrtImporter.ParsePlainText("  one \r\n\r\ntwo\n");

        Assert.Equal(new[] { ("one", 0.0), ("two", 0.0) }, lines.Select(l => (l.Text, l.Start)));
    }

    [Fact]
    public void TapSyncStampsLinesAndFinalizesIntoTimedLines()
    {
        var source = LrcSrtImporter.ParsePlainText("a\nb\nc");
        var session = new LyricSyncSession(source);

        session.Tap(1);
        session.Tap(2);
        Assert.Equal((2, 2.0), (session.Cursor, session.Lines[0].End));
        session.Undo();
        Assert.Equal((1, 0.0, (double?)null), (session.Cursor, session.Lines[1].Start, session.Lines[0].End));
        session.Tap(2.5);
        session.Tap(4);
        Assert.True(session.IsFinished);
        session.Restamp(1, 3);
        Assert.Equal((3.0, (double?)3.0), (session.Lines[1].Start, session.Lines[0].End));
        // Undoing a Restamp keeps the Cursor where it was before it.
        session.Undo();
        Assert.Equal((3, 2.5), (session.Cursor, session.Lines[1].Start));
        session.Restamp(1, 3);

        var timed = session.Finalize(10);

        // Each line's end comes from the next line's start. The last line ends at the time passed
        // to Finalize.
        Assert.Equal(new[] { ("a", 1.0, (double?)3.0), ("b", 3.0, 4.0), ("c", 4.0, 10.0) }, timed.Select(l => (l.Text, l.Start, l.End)));
        // The source lines stay unstamped, so the session must work on its own copies.
        Assert.All(source, l => Assert.Equal((0.0, (double?)null), (l.Start, l.End)));
        session.Reset();
        Assert.Equal(0, session.Cursor);
        Assert.All(session.Lines, l => Assert.Equal((0.0, (double?)null), (l.Start, l.End)));
        session.Undo();
        Assert.Equal((3, 4.0), (session.Cursor, session.Lines[2].Start));
    }

    [Fact]
    public void TapKeepsAnEarlierEndAndClampsNegativeTimes()
    {
        var session = new LyricSyncSession(new[] { new LyricLine { Text = "a", End = 1.5 }, new LyricLine { Text = "b" } });

        session.Tap(-1);
        session.Tap(2);

        Assert.Equal((0.0, (double?)1.5), (session.Lines[0].Start, session.Lines[0].End));
        Assert.Equal(new double?[] { 1.5, 7 }, session.Finalize(7).Select(l => l.End));
    }
}
