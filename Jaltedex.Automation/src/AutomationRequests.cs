namespace Jaltedex.Automation;

// What the API reads: JSON bodies decoded with AutomationDto.DecodeOptions. A field left out stays
// null and leaves its value as it was.

internal sealed class CreateProjectRequest
{
    public string? Name { get; set; }
    public string? AspectRatio { get; set; }
    public string? TemplateId { get; set; }
}

internal sealed class UpdateProjectRequest
{
    public string? Name { get; set; }
    public string? TemplateId { get; set; }
    public string? AspectRatio { get; set; }
    public double? TrimStartSeconds { get; set; }
    public double? TrimEndSeconds { get; set; }
    public double? FadeInSeconds { get; set; }
    public double? FadeOutSeconds { get; set; }
}

internal sealed class UpdateLayerRequest
{
    public string? Name { get; set; }
    public bool? Hidden { get; set; }
    public double? Opacity { get; set; }
    public string? Text { get; set; }
}

internal sealed class CreateExportRequest
{
    public string? Resolution { get; set; }
    public int? FrameRate { get; set; }
    public string? Codec { get; set; }
    public int? AudioBitrate { get; set; }
    public string? FileName { get; set; }
}
