/*
 * Plain settable classes with no logic of their own, one per JSON object the API returns.
 * ProjectDto nests an AudioDto and lists of LayerDto and ExportRecordDto, and ExportJobDto nests
 * an ExportSettingsDto. Non-nullable strings, lists and the nested settings start as empty values,
 * so a member the router never sets still goes out as "" or [] rather than null. The nullable
 * members go out as an explicit null.
 */
namespace Jaltedex.Automation;

// What the API sends: the router fills these and AutomationDto.EncodeOptions writes them.

internal sealed class HealthDto
{
    public string Status { get; set; } = "";
    public string App { get; set; } = "";
    public string Version { get; set; } = "";
    public string Build { get; set; } = "";
    public int ApiVersion { get; set; }
    public string Plan { get; set; } = "";
    public bool RendererAvailable { get; set; }
    public string? RendererError { get; set; }
    public int ProjectCount { get; set; }
    /// <summary>
    /// Nullable, so unlike the counts around it this can reach the client as a JSON null.
    /// </summary>
    public int? RemainingFreeExportsToday { get; set; }
    public string MaxResolution { get; set; } = "";
    public bool AddsWatermark { get; set; }
    public int PendingExports { get; set; }
    /// <summary>
    /// Starts empty, so clients get [] rather than null when no entry is added.
    /// </summary>
    public List<string> OpenInEditor { get; set; } = [];
}

internal sealed class TemplateDto
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Category { get; set; } = "";
    public bool Premium { get; set; }
    public string DesignedFor { get; set; } = "";
}

internal sealed class ProjectSummaryDto
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string AspectRatio { get; set; } = "";
    public double DurationSeconds { get; set; }
    /// <summary>
    /// Dates here and in the other classes are written in the one date format that the shared
    /// encode options set.
    /// </summary>
    public DateTime ModifiedAt { get; set; }
    public bool HasAudio { get; set; }
    public bool OpenInEditor { get; set; }
}

internal sealed class ProjectDto
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string AspectRatio { get; set; } = "";
    public double DurationSeconds { get; set; }
    public string? TemplateId { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime ModifiedAt { get; set; }
    public bool OpenInEditor { get; set; }
    /// <summary>
    /// Null unless the router fills it, and then sent as null rather than omitted, because the
    /// encode options ignore no member.
    /// </summary>
    public AudioDto? Audio { get; set; }
    public List<LayerDto> Layers { get; set; } = [];
    public List<ExportRecordDto> ExportHistory { get; set; } = [];
}

internal sealed class AudioDto
{
    public string FileName { get; set; } = "";
    public double SourceDurationSeconds { get; set; }
    public double TrimStartSeconds { get; set; }
    public double TrimEndSeconds { get; set; }
    public double FadeInSeconds { get; set; }
    public double FadeOutSeconds { get; set; }
    public bool Analyzed { get; set; }
}

internal sealed class LayerDto
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Kind { get; set; } = "";
    public bool Hidden { get; set; }
    public double Opacity { get; set; }
    public bool Premium { get; set; }
    public string? Text { get; set; }
    /// <summary>
    /// Nullable, as is Text above, so either can be sent as an explicit null.
    /// </summary>
    public int? LyricLineCount { get; set; }
}

internal sealed class ExportRecordDto
{
    public string Id { get; set; } = "";
    public string FileName { get; set; } = "";
    public DateTime CompletedAt { get; set; }
    public long FileSizeBytes { get; set; }
    public string Resolution { get; set; } = "";
    public int FrameRate { get; set; }
    public string Codec { get; set; } = "";
}

internal sealed class ExportJobDto
{
    public string Id { get; set; } = "";
    public string ProjectId { get; set; } = "";
    public string ProjectName { get; set; } = "";
    public string Status { get; set; } = "";
    public double Progress { get; set; }
    /// <summary>
    /// Nullable like ErrorMessage, FinishedAt and FileSizeBytes below, so each can appear as null
    /// in a job's JSON.
    /// </summary>
    public double? EstimatedSecondsRemaining { get; set; }
    public string? ErrorMessage { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? FinishedAt { get; set; }
    public string FileName { get; set; } = "";
    public long? FileSizeBytes { get; set; }
    public string DownloadPath { get; set; } = "";
    /// <summary>
    /// Starts as a fresh instance, so the nested object is present even if the router assigns none.
    /// </summary>
    public ExportSettingsDto Settings { get; set; } = new();
    public bool OmitsPremiumLayers { get; set; }
}

internal sealed class ExportSettingsDto
{
    public string Resolution { get; set; } = "";
    public int FrameRate { get; set; }
    public string Codec { get; set; } = "";
    public int AudioBitrate { get; set; }
    public bool Watermark { get; set; }
}
