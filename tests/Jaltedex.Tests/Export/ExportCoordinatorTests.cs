/*
 * Tests two static helpers of ExportCoordinator inside a fresh temp directory that Dispose
 * deletes. SanitizedFileName removes forbidden characters and trims whitespace, falling back to
 * "jaltedex-video" when nothing is left. UniqueOutputPath picks an .mp4 path in the given folder
 * that no file holds yet.
 */
using Jaltedex.Core.Export;

namespace Jaltedex.Tests.Export;

public sealed class ExportCoordinatorTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("jaltedex-names-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Theory]
    [InlineData("  My: Song?  ", "My Song")]
    [InlineData("a<b>c/d\\e|f*\"g\t", "abcdefg")]
    [InlineData(" ?*: ", "jaltedex-video")]
    public void SanitizedFileNameDropsForbiddenCharactersAndTrims(string name, string expected) =>
        Assert.Equal(expected, ExportCoordinator.SanitizedFileName(name));

    [Fact]
    public void UniqueOutputPathNumbersTakenNames()
    {
        var paths = new List<string>();
        for (int i = 0; i < 3; i++)
        {
            paths.Add(ExportCoordinator.UniqueOutputPath(_root, "Song"));
            // The empty file is what marks the name as taken for the next call; without it, all
            // three calls would return Song.mp4.
            File.WriteAllText(paths[^1], "");
        }

        Assert.Equal(new[] { "Song.mp4", "Song (2).mp4", "Song (3).mp4" }, paths.Select(Path.GetFileName));
        Assert.All(paths, p => Assert.Equal(_root, Path.GetDirectoryName(p)));
    }
}
