using System.Text.Json.Serialization;
using Jaltedex.Model;

namespace Jaltedex.Core.Export;

/// <summary>
/// Serialized as names, so renaming a member changes the stored JSON.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ExportJobStatus { Queued, Running, Completed, Failed, Cancelled }

public enum ExportStage { RenderingVideo, EncodingAudio, Combining }

public static class ExportJobStatusExtensions
{
    /// <summary>Completed, Failed and Cancelled jobs never run again.</summary>
    public static bool IsTerminal(this ExportJobStatus status) =>
        status is ExportJobStatus.Completed or ExportJobStatus.Failed or ExportJobStatus.Cancelled;
}

/// <summary>
/// One export in the queue, stored in the queue's state file. It carries the project as submitted,
/// the audio path and the custom font paths so it can run again after a restart; the decoded
/// images and the analysis are kept in its checkpoint folder (ExportCheckpoint).
/// </summary>
public class ExportJob
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid ProjectId { get; set; }
    public string ProjectName { get; set; } = "";
    public ExportSettings Settings { get; set; } = new();
    public string OutputPath { get; set; } = "";
    public ExportJobStatus Status { get; set; } = ExportJobStatus.Queued;

    /// <summary>0…1, following the frames rendered.</summary>
    public double Fraction { get; set; }

    public double? EstimatedSecondsRemaining { get; set; }
    public string? ErrorMessage { get; set; }

    /// <summary>UTC, like the model's timestamps.</summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    public DateTime? FinishedAt { get; set; }

    /// <summary>A copy of the project taken at submission, so later edits don't reach the export.</summary>
    public Project Project { get; set; } = new();

    public string AudioPath { get; set; } = "";
    public List<string> CustomFontPaths { get; set; } = new();

    /// <summary>Carried from submission; nothing is gated on it.</summary>
    public bool IncludesPremiumLayers { get; set; }

    /// <summary>A copy the queue hands out, so readers never see a job the worker is changing.</summary>
    internal ExportJob Snapshot() => (ExportJob)MemberwiseClone();
}
