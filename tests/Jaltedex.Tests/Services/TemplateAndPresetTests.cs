/*
 * Tests template and visualizer preset services against temp folders. Results are compared as JSON
 * written with the project store's options. Applying a template to a project keeps the project's
 * identity, audio and export history and takes a copy of the template's layout. The template
 * itself stays unchanged. Saving a user template strips song-specific data from the copy, and a
 * fresh library reads that copy back from disk. Visualizer presets are written to disk, listed
 * after the built-in ones and deleted again. Several library instances over one folder see each
 * other's files only when they load.
 */
using System.Text.Json;
using Jaltedex.Model;
using Jaltedex.Persistence;
using Jaltedex.Services;

namespace Jaltedex.Tests.Services;

public sealed class TemplateAndPresetTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "jaltedex-services-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_root)) Directory.Delete(_root, recursive: true);
    }

    /// <summary>
    /// Every call builds a new library over the same MyTemplates folder, so a second instance
    /// stands in for a restart of the app.
    /// </summary>
    private TemplateLibrary NewLibrary() => new(userProvider: new UserTemplateProvider(Path.Combine(_root, "MyTemplates")));

    /// <summary>
    /// Serializing with the store's own options gives a deep comparison of model objects without
    /// relying on their Equals.
    /// </summary>
    private static string Json(object? value) => JsonSerializer.Serialize(value, ProjectStore.JsonOptions);

    /// <summary>
    /// The project holds audio, export history, layers, scenes and last export settings, so the
    /// tests can tell which parts Apply and SaveAsMyTemplate keep, replace or drop.
    /// </summary>
    private static Project SongProject() => new()
    {
        Name = "My Song",
        AspectRatio = AspectRatio.Portrait9x16,
        CreatedAt = new DateTime(2024, 5, 1, 0, 0, 0, DateTimeKind.Utc),
        ModifiedAt = new DateTime(2024, 5, 1, 0, 0, 0, DateTimeKind.Utc),
        Audio = new AudioTrackRef { Media = new MediaReference { FileName = "song.wav" }, SourceDuration = 20 },
        ExportHistory = { new ExportRecord { FileName = "song.mp4" } },
        Layers = { new Layer { Content = new TextContent { Text = "old" } } },
        Scenes = { new SceneItem { Name = "Intro", End = 5 } },
        LastExportSettings = new ExportSettings(),
    };

    [Fact]
    public void ApplyKeepsTheProjectsIdentityAndTakesTheTemplatesLayout()
    {
        var library = NewLibrary();
        var template = library.Templates().First(t => t.Id == "lofi-dusk");
        // A snapshot of the template taken before Apply, used to show that Apply does not change
        // it.
        string templateBefore = Json(template.Project);
        var project = SongProject();
        // The references are captured so later asserts can require the very same instances, not
        // equal copies.
        var (id, audio, history) = (project.Id, project.Audio, project.ExportHistory);

        library.Apply(template, project);

        Assert.Equal((id, "My Song", new DateTime(2024, 5, 1, 0, 0, 0, DateTimeKind.Utc), AspectRatio.Portrait9x16),
            (project.Id, project.Name, project.CreatedAt, project.AspectRatio));
        Assert.Same(audio, project.Audio);
        Assert.Same(history, project.ExportHistory);
        Assert.Equal("lofi-dusk", project.TemplateId);
        Assert.True(project.ModifiedAt > new DateTime(2024, 5, 1, 0, 0, 0, DateTimeKind.Utc));

        Assert.Equal(Json(template.Project.Background), Json(project.Background));
        Assert.Equal(Json(template.Project.Scenes), Json(project.Scenes));
        // Apply clears the last export settings.
        Assert.Null(project.LastExportSettings);
        Assert.Equal(template.Project.Layers.Select(l => Json(l.Content)), project.Layers.Select(l => Json(l.Content)));
        // Copied layers get new ids, so none clashes with the template's.
        Assert.Empty(project.Layers.Select(l => l.Id).Intersect(template.Project.Layers.Select(l => l.Id)));
        // None of the project's layer contents is found among the template's content objects, so
        // editing the project cannot reach the template.
        Assert.All(project.Layers, l => Assert.DoesNotContain(l.Content, template.Project.Layers.Select(t => t.Content)));
        Assert.Equal(templateBefore, Json(template.Project));
    }

    [Fact]
    public void SavedUserTemplateIsListedByAFreshLibraryThenDeleted()
    {
        var library = NewLibrary();
        int changes = 0;
        library.Changed += () => changes++;
        var project = SongProject();

        var saved = library.SaveAsMyTemplate(project, "Mine");
        // A corrupt file in the folder must be skipped when loading, since the fresh library lists
        // exactly one template.
        File.WriteAllText(Path.Combine(_root, "MyTemplates", "broken.json"), "{ not json");

        var fresh = NewLibrary();
        var listed = Assert.Single(fresh.Mine);
        // The saved template takes its category as Lyric and its DesignedFor from the project's
        // aspect ratio.
        Assert.Equal((saved.Id, "Mine", TemplateCategory.Lyric, AspectRatio.Portrait9x16), (listed.Id, listed.Name, listed.Category, listed.DesignedFor));
        Assert.Null(listed.Project.Audio);
        Assert.Null(listed.Project.TemplateId);
        Assert.Empty(listed.Project.ExportHistory);
        Assert.Equal(Json(project.Layers), Json(listed.Project.Layers));
        // The source project still has its audio and history, so only the saved copy was stripped.
        Assert.NotNull(project.Audio);
        Assert.Single(project.ExportHistory);
        Assert.DoesNotContain(fresh.BuiltIn, t => t.Id == saved.Id);

        library.DeleteMyTemplate(saved.Id);
        Assert.Empty(library.Mine);
        // Two events fired, one for the save and one for the delete.
        Assert.Equal(2, changes);
        // The fresh library still holds its earlier listing until Reload reads the folder again.
        fresh.Reload();
        Assert.Empty(fresh.Mine);
    }

    [Fact]
    public void VisualizerPresetIsSavedReloadedByAFreshStoreAndApplied()
    {
        string dir = Path.Combine(_root, "Presets");
        var content = new VisualizerContent { Type = VisualizerType.Waveform, Waveform = { Thickness = 0.12f, Style = WaveformStyle.Filled } };
        string savedJson = Json(content);

        var preset = new VisualizerPresetStore(dir).Save(content, "Thick wave");
        // Changing the source after Save checks that the stored preset does not follow later edits
        // to that object.
        content.Waveform.Thickness = 0.5f;

        var store = new VisualizerPresetStore(dir);
        var loaded = Assert.Single(store.Custom);
        Assert.Equal((preset.Id, "Thick wave", VisualizerType.Waveform), (loaded.Id, loaded.Name, loaded.Type));
        Assert.Equal(savedJson, Json(loaded.Content));
        // Custom presets come after the built-in ones for their visualizer type.
        Assert.Same(loaded, store.Presets(VisualizerType.Waveform).Last());
        Assert.Equal(store.BuiltIn(VisualizerType.Waveform).Count + 1, store.Presets(VisualizerType.Waveform).Count);
        Assert.DoesNotContain(loaded, store.Presets(VisualizerType.Spectrum));

        var layer = new Layer { Content = content };
        layer.Content = VisualizerPresetStore.CloneContent(loaded.Content);
        Assert.Equal(savedJson, Json(layer.Content));
        // CloneContent returns an equal but separate object, so editing the layer cannot change
        // the preset.
        Assert.NotSame(loaded.Content, layer.Content);

        store.Delete(loaded);
        Assert.Empty(store.Custom);
        // Delete removes the preset's file from disk as well as from the list.
        Assert.Empty(Directory.GetFiles(dir));
    }
}
