/*
 * Exercises ProjectStore against a Projects folder under a unique temp root: saving to BundlePath,
 * listing metadata, opening, renaming, duplicating, deleting, handling corrupt and older files,
 * and finding moved media. NewProject builds a square project with a Sunset palette, trimmed audio
 * and one layer of each content kind, giving the metadata and round-trip checks real values to
 * compare.
 */
using System.Text.Json;
using Jaltedex.Model;
using Jaltedex.Persistence;

namespace Jaltedex.Tests.Persistence;

public sealed class ProjectStoreTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "jaltedex-store-" + Guid.NewGuid().ToString("N"));
    private readonly ProjectStore _store;

    public ProjectStoreTests() => _store = new ProjectStore(Path.Combine(_root, "Projects"));

    public void Dispose()
    {
        // Guarded because the root may not exist when Dispose runs.
        if (Directory.Exists(_root)) Directory.Delete(_root, recursive: true);
    }

    private static Project NewProject(string name = "Song") => new()
    {
        Name = name,
        AspectRatio = AspectRatio.Square1x1,
        Background = new BackgroundContent { Palette = Palette.Sunset() },
        Audio = new AudioTrackRef { Media = new MediaReference { FileName = "song.wav", LastKnownPath = "/gone/song.wav" }, SourceDuration = 20, TrimStart = 2, TrimEnd = 14 },
        Layers =
        {
            new Layer { Content = new VisualizerContent(), Opacity = 0.5 },
            new Layer { Content = new TextContent { Text = "Hi" } },
            new Layer { Content = new LyricsContent { Lines = { new LyricLine { Text = "la", Start = 1, End = 2 } } } },
            new Layer { Content = new ImageContent { IsArtwork = true, Motion = StillMotion.Sway } },
            new Layer { Content = new VideoContent { PlaybackRate = 2 } },
            new Layer { Content = new ShapeContent { ShapeKind = ShapeKind.Ellipse } },
            new Layer { Content = new StickerContent { CatalogId = "star" } },
            new Layer { Content = new EffectContent { EffectKind = EffectKind.Grain } },
        },
    };

    private async Task<string> SaveNewAsync(Project project)
    {
        // BundlePath(Id) lies in ProjectsDirectory, the folder that ListProjects reads.
        string path = _store.BundlePath(project.Id);
        await _store.SaveAsync(project, path);
        return path;
    }

    [Fact]
    public async Task SavedProjectIsListedWithItsMetadataAndOpensBackEqual()
    {
        var project = NewProject();
        string path = await SaveNewAsync(project);

        var meta = Assert.Single(_store.ListProjects());
        // Metadata carries id, path, name, aspect, the 12-second trimmed duration, a flag, the
        // modification time and two colour strings, which the test expects from the Sunset
        // palette.
        Assert.Equal(new ProjectMetadata(project.Id, path, "Song", AspectRatio.Square1x1, 12, true,
            project.ModifiedAt, "#FF7A00", "#FF2D95"), meta);
        Assert.Equal(DateTimeKind.Utc, meta.ModifiedAt.Kind);

        var opened = await _store.OpenAsync(path);
        // Equality is checked through JSON with the store's own options. The single file left in
        // the directory shows that saving leaves no other files behind.
        Assert.Equal(JsonSerializer.Serialize(project, ProjectStore.JsonOptions), JsonSerializer.Serialize(opened, ProjectStore.JsonOptions));
        Assert.Equal(project.Layers.Select(l => l.Kind), opened.Layers.Select(l => l.Kind));
        Assert.Null(opened.UpgradedFrom);
        Assert.Equal(new[] { path }, Directory.GetFiles(_store.ProjectsDirectory));
    }

    [Fact]
    public async Task RenameDuplicateAndDeleteShowInTheList()
    {
        string path = await SaveNewAsync(NewProject("Old"));

        // Renaming changes the stored name but keeps the file path.
        await _store.RenameAsync(path, "New");
        Assert.Equal(("New", path), _store.ListProjects().Select(m => (m.Name, m.FilePath)).Single());

        // The copy gets a new Id, its own BundlePath file and the same name.
        await _store.DuplicateAsync(path);
        var both = _store.ListProjects();
        Assert.Equal(2, both.Select(m => m.Id).Distinct().Count());
        Assert.All(both, m => Assert.Equal("New", m.Name));
        Assert.All(both, m => Assert.Equal(_store.BundlePath(m.Id), m.FilePath));

        _store.Delete(path);
        // Deleting the original leaves only the copy.
        Assert.NotEqual(path, Assert.Single(_store.ListProjects()).FilePath);
    }

    [Fact]
    public async Task CorruptFileIsSkippedByListAndFailsToLoad()
    {
        Assert.Empty(_store.ListProjects());
        await SaveNewAsync(NewProject());
        string corrupt = _store.BundlePath(Guid.NewGuid());
        File.WriteAllText(corrupt, "{ not json");

        // ListProjects skips the corrupt file without throwing. LoadAsync on it throws
        // InvalidDataException naming the file, and a missing path throws FileNotFoundException.
        Assert.Single(_store.ListProjects());
        var ex = await Assert.ThrowsAsync<InvalidDataException>(() => _store.LoadAsync(corrupt));
        Assert.Contains(Path.GetFileName(corrupt), ex.Message);
        await Assert.ThrowsAsync<FileNotFoundException>(() => _store.LoadAsync(_store.BundlePath(Guid.NewGuid())));
    }

    [Fact]
    public async Task OlderSchemaVersionOpensWithUpgradedFromSet()
    {
        var project = NewProject();
        // Saved at schema 0, the project loads with UpgradedFrom = 0, while SchemaVersion on the
        // loaded object stays 0.
        project.SchemaVersion = 0;
        string path = await SaveNewAsync(project);

        var loaded = await _store.LoadAsync(path);

        Assert.Equal(0, loaded.UpgradedFrom);
        Assert.Equal(0, loaded.SchemaVersion);
    }

    [Fact]
    public async Task RehydrateFindsMovedMediaBesideTheProjectFile()
    {
        var project = NewProject();
        // The audio path points to a missing folder, but a song.wav sits beside the project file.
        // The image is found by its BundleRelativePath under the project folder. The catalog video
        // has no file, so it stays null, and the count of media found is 2.
        project.Audio!.Media.WindowsFilePath = Path.Combine(_root, "moved-away", "song.wav");
        var image = (ImageContent)project.Layers[3].Content;
        image.Media = new MediaReference { FileName = "pic.png", BundleRelativePath = Path.Combine("media", "pic.png") };
        var video = (VideoContent)project.Layers[4].Content;
        video.Media = MediaReference.Catalog("clip");
        string path = await SaveNewAsync(project);
        File.WriteAllBytes(Path.Combine(_store.ProjectsDirectory, "song.wav"), new byte[44]);
        Directory.CreateDirectory(Path.Combine(_store.ProjectsDirectory, "media"));
        File.WriteAllBytes(Path.Combine(_store.ProjectsDirectory, "media", "pic.png"), new byte[8]);

        var loaded = await _store.LoadAsync(path);
        int found = await _store.RehydrateMediaAsync(loaded, path);

        Assert.Equal(2, found);
        Assert.Equal(Path.Combine(_store.ProjectsDirectory, "song.wav"), loaded.Audio!.Media.WindowsFilePath);
        Assert.Equal(Path.Combine(_store.ProjectsDirectory, "media", "pic.png"), ((ImageContent)loaded.Layers[3].Content).Media.WindowsFilePath);
        Assert.Null(((VideoContent)loaded.Layers[4].Content).Media.WindowsFilePath);
    }
}
