using System.Text.Json.Serialization;

namespace Jaltedex.Model;

/// <summary>The single project file that holds everything about a video: background,
/// audio, layers, scenes, and the export settings used last time.</summary>
public class Project
{
    /// <summary>
    /// New projects stamp this into SchemaVersion. Loaded files keep whatever version they were
    /// written with.
    /// </summary>
    [JsonIgnore] public const int CurrentSchemaVersion = 1;

    /// <summary>File-size and stacking guard. No feature in v1 comes close.</summary>
    [JsonIgnore] public const int MaxLayers = 50;
    /// <summary>
    /// These caps are only constants. Nothing in this class rejects lists that are longer.
    /// </summary>
    [JsonIgnore] public const int MaxScenes = 20;

    [JsonPropertyName("id")] public Guid Id { get; set; } = Guid.NewGuid();

    [JsonPropertyName("schemaVersion")] public int SchemaVersion { get; set; } = CurrentSchemaVersion;

    /// <summary>Provenance sentinel: "windows-v1" for Windows projects.</summary>
    [JsonPropertyName("formatOrigin")] public string FormatOrigin { get; set; } = "windows-v1";

    [JsonPropertyName("name")] public string Name { get; set; } = "Untitled";

    [JsonPropertyName("aspectRatio")] public AspectRatio AspectRatio { get; set; } = AspectRatio.Landscape16x9;

    [JsonPropertyName("background")] public BackgroundContent Background { get; set; } = new();

    /// <summary>
    /// Null means no audio track; Duration then falls back to 30 seconds.
    /// </summary>
    [JsonPropertyName("audio")] public AudioTrackRef? Audio { get; set; }

    /// <summary>Layers. The artwork camera is identified by content type
    /// (ImageContent with IsArtwork), not by a flag on the layer.</summary>
    [JsonPropertyName("layers")] public List<Layer> Layers { get; set; } = new();

    /// <summary>
    /// Scenes may overlap; SceneAt returns the first match in list order.
    /// </summary>
    [JsonPropertyName("scenes")] public List<SceneItem> Scenes { get; set; } = new();

    /// <summary>Records of videos this project rendered.</summary>
    [JsonPropertyName("exportHistory")] public List<ExportRecord> ExportHistory { get; set; } = new();

    [JsonPropertyName("templateID")] public string? TemplateId { get; set; }

    [JsonPropertyName("createdAt")] public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    [JsonPropertyName("modifiedAt")] public DateTime ModifiedAt { get; set; } = DateTime.UtcNow;

    /// <summary>The export settings used last time; null until the first export.</summary>
    [JsonPropertyName("lastExportSettings")] public ExportSettings? LastExportSettings { get; set; }

    /// <summary>The schema version the file was written with, when it was older than
    /// <see cref="CurrentSchemaVersion"/>; set by the project store on load.</summary>
    [JsonIgnore] public int? UpgradedFrom { get; set; }

    // ---- Derived ----

    /// <summary>The video's duration is the trimmed length of the audio track;
    /// 30 seconds without audio.</summary>
    [JsonIgnore] public double Duration => Audio?.TrimmedDuration ?? 30.0;

    [JsonIgnore] public bool HasAudio => Audio is not null;

    /// <summary>
    /// Linear scan. List order decides the winner when scenes overlap, and null means no scene
    /// covers the time.
    /// </summary>
    public SceneItem? SceneAt(double time) =>
        Scenes.FirstOrDefault(s => s.Contains(time));

    /// <summary>Every enabled layer visible at the time that belongs to no scene
    /// or to the scene active at that time.</summary>
    public IEnumerable<Layer> VisibleLayers(double time) {
        // When no scene is active, the id is null, so only layers with no scene pass the filter.
        var activeSceneId = SceneAt(time)?.Id;
        return Layers.Where(layer =>
            layer.IsVisibleAt(time) &&
            (layer.SceneId is null || layer.SceneId == activeSceneId));
    }

    /// <summary>The layer carried by <see cref="ImageContent.IsArtwork"/>, if any.</summary>
    [JsonIgnore]
    public Layer? ArtworkLayer => Layers.FirstOrDefault(l => l.Content is ImageContent { IsArtwork: true });

    /// <summary>The canvas-filling background photo, if any.</summary>
    [JsonIgnore]
    public Layer? BackgroundImageLayer => Layers.FirstOrDefault(l =>
        l.Content is ImageContent { FitMode: MediaFitMode.FillCanvas });

    /// <summary>Layers remaining before the cap.</summary>
    [JsonIgnore] public int LayerCountRemaining => Math.Max(0, MaxLayers - Layers.Count);

    /// <summary>
    /// Returns the first match; a duplicated id hides the later layers.
    /// </summary>
    public Layer? LayerById(Guid id) => Layers.FirstOrDefault(l => l.Id == id);

    /// <summary>
    /// Call after each edit; the timestamp is UTC.
    /// </summary>
    public void Touch() { ModifiedAt = DateTime.UtcNow; }
}
