using System.Text.Json.Serialization;

namespace Jaltedex.Model;

/// <summary>One entry in the project's export history — a video that was rendered
/// from this project, kept so it can be picked up again.</summary>
public class ExportRecord
{
    /// <summary>
    /// A fresh id is made on construction; loading a file replaces it with the stored one.
    /// </summary>
    [JsonPropertyName("id")] public Guid Id { get; set; } = Guid.NewGuid();

    [JsonPropertyName("fileName")] public string FileName { get; set; } = "";

    /// <summary>Display-only fallback path from export time.</summary>
    [JsonPropertyName("lastKnownPath")] public string LastKnownPath { get; set; } = "";

    /// <summary>Security-scoped bookmark. Null when bookmark creation failed at export time.</summary>
    [JsonPropertyName("bookmark")] public string? Bookmark { get; set; }

    [JsonPropertyName("fileSizeBytes")] public long FileSizeBytes { get; set; }

    [JsonPropertyName("settings")] public ExportSettings Settings { get; set; } = new();

    /// <summary>
    /// Always UTC. The construction-time default is overwritten when the file carries a value.
    /// </summary>
    [JsonPropertyName("completedAt")] public DateTime CompletedAt { get; set; } = DateTime.UtcNow;
}
