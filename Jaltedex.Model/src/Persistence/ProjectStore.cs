using System.Text.Json;
using Jaltedex.Model;

namespace Jaltedex.Persistence;

/// <summary>
/// Stores each project as one JSON file named by its id in <see cref="ProjectsDirectory"/>, so a
/// rename never moves the file. <see cref="JsonOptions"/> is also the one setup for every JSON
/// clone (undo snapshots, templates, presets).
/// </summary>
public class ProjectStore
{
    public const int CurrentSchemaVersion = Project.CurrentSchemaVersion;

    private const string FileExtension = ".json";

    /// <summary>Names come from the model's own [JsonPropertyName] attributes and enums carry their
    /// own string converters; the web defaults only cover members added without a name.</summary>
    public static JsonSerializerOptions JsonOptions { get; } = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public ProjectStore(string? projectsDirectory = null)
    {
        ProjectsDirectory = projectsDirectory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Jaltedex", "Projects");
    }

    public string ProjectsDirectory { get; }

    public string BundlePath(Guid projectId) => Path.Combine(ProjectsDirectory, projectId + FileExtension);

    /// <summary>Every readable project file in the folder; unreadable files are skipped, and a
    /// missing folder gives an empty list.</summary>
    public IReadOnlyList<ProjectMetadata> ListProjects()
    {
        var list = new List<ProjectMetadata>();
        if (!Directory.Exists(ProjectsDirectory)) return list;
        try
        {
            foreach (string file in Directory.GetFiles(ProjectsDirectory, "*" + FileExtension))
            {
                try
                {
                    var project = JsonSerializer.Deserialize<Project>(File.ReadAllText(file), JsonOptions);
                    if (project is null) continue;
                    var palette = project.Background?.Palette;
                    list.Add(new ProjectMetadata(project.Id, file, project.Name, project.AspectRatio,
                        project.Duration, project.HasAudio, project.ModifiedAt,
                        palette?.ColorAt(0).ToHex() ?? "", palette?.ColorAt(1).ToHex() ?? ""));
                }
                catch (Exception)
                {
                    // Skipped: one unreadable file must not hide the others.
                }
            }
        }
        catch (Exception)
        {
            // The folder vanished or cannot be read; what was listed so far is returned.
        }
        return list;
    }

    /// <summary>Reads a project file. A file written with an older schema sets
    /// <see cref="Project.UpgradedFrom"/>; the project keeps the version it was written with.</summary>
    public async Task<Project> LoadAsync(string path)
    {
        string json = await File.ReadAllTextAsync(path).ConfigureAwait(false);
        Project project;
        try
        {
            project = JsonSerializer.Deserialize<Project>(json, JsonOptions)
                ?? throw new JsonException("The file holds no project.");
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException($"'{Path.GetFileName(path)}' is not a readable project file: {ex.Message}", ex);
        }
        if (project.SchemaVersion < CurrentSchemaVersion)
            project.UpgradedFrom = project.SchemaVersion;
        return project;
    }

    public async Task<Project> OpenAsync(string path)
    {
        var project = await LoadAsync(path).ConfigureAwait(false);
        await RehydrateMediaAsync(project, path).ConfigureAwait(false);
        return project;
    }

    /// <summary>
    /// Serialises before the first await, so the caller may go on editing the object, then writes a
    /// temporary file and moves it over the old one, so overlapping saves never leave a half-written
    /// file. No await resumes on the caller's context, so blocking on the task cannot deadlock.
    /// </summary>
    public async Task SaveAsync(Project project, string path)
    {
        string json = JsonSerializer.Serialize(project, JsonOptions);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        await File.WriteAllTextAsync(temp, json).ConfigureAwait(false);
        File.Move(temp, path, overwrite: true);
    }

    /// <summary>
    /// For each audio, image and video reference whose Windows path is missing on disk, tries the
    /// last known path, then the bundle-relative path and the file name beside the project file,
    /// and records the first that exists. Catalog assets are left to CatalogAssetLocator. Returns
    /// how many references were found.
    /// </summary>
    public Task<int> RehydrateMediaAsync(Project project, string projectPath) => Task.Run(() =>
    {
        string directory = Path.GetDirectoryName(projectPath) ?? "";
        var references = project.Layers
            .Select(layer => layer.Content switch
            {
                ImageContent image => image.Media,
                VideoContent video => video.Media,
                _ => null
            })
            .Prepend(project.Audio?.Media);
        int found = 0;
        foreach (var media in references)
        {
            if (media is null || media.IsCatalogAsset || File.Exists(media.WindowsFilePath)) continue;
            string? hit = new[]
            {
                media.LastKnownPath,
                string.IsNullOrEmpty(media.BundleRelativePath) ? null : Path.Combine(directory, media.BundleRelativePath),
                string.IsNullOrEmpty(media.FileName) ? null : Path.Combine(directory, media.FileName),
            }.FirstOrDefault(File.Exists);
            if (hit is null) continue;
            media.WindowsFilePath = hit;
            found++;
        }
        return found;
    });

    /// <summary>Renames in place; the file keeps its id-based name.</summary>
    public async Task RenameAsync(string path, string newName)
    {
        var project = await LoadAsync(path).ConfigureAwait(false);
        project.Name = newName;
        project.Touch();
        await SaveAsync(project, path).ConfigureAwait(false);
    }

    /// <summary>Writes a copy under a new id in the same folder as the original.</summary>
    public async Task DuplicateAsync(string path)
    {
        var project = await LoadAsync(path).ConfigureAwait(false);
        project.Id = Guid.NewGuid();
        string copyPath = Path.Combine(Path.GetDirectoryName(path) ?? "", project.Id + FileExtension);
        await SaveAsync(project, copyPath).ConfigureAwait(false);
    }

    public void Delete(string path) => File.Delete(path);
}
