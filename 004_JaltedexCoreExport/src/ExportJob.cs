using System.Text.Json.Serialization;

namespace Jaltedex.Core.Export;

/// <summary>
/// Serialized as names, so renaming a member changes the stored JSON.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ExportJobStatus { Queued, Running, Completed, Failed, Cancelled }

public enum ExportStage { RenderingVideo, EncodingAudio, Combining }
