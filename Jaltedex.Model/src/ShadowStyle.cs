using System.Text.Json;
using System.Text.Json.Serialization;

namespace Jaltedex.Model;

/// <summary>Directional shadow. Disable for flat, high-contrast text.</summary>
public class ShadowStyle
{
    [JsonPropertyName("isEnabled")] public bool IsEnabled { get; set; }

    [JsonPropertyName("color")] public RGBA Color { get; set; } = new(0f, 0f, 0f, 0.6f);

    /// <summary>Offset as a fraction of the text block's size.</summary>
    [JsonPropertyName("offset")] public NormalizedPoint Offset { get; set; } = new(0.004, 0.006);

    /// <summary>Blur radius as a fraction of the text block's size.</summary>
    [JsonPropertyName("blur")] public double Blur { get; set; } = 0.008;
}
