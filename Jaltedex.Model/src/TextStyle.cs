using System.Text.Json.Serialization;

namespace Jaltedex.Model;

/// <summary>Typography and color styling shared by text content and lyrics.</summary>
public class TextStyle
{
    [JsonPropertyName("fontName")] public string FontName { get; set; } = "";

    /// <summary>Size as a fraction of the canvas height, so projects are portable
    /// between resolutions and aspect ratios.</summary>
    [JsonPropertyName("fontSize")] public double FontSize { get; set; } = 0.08;

    [JsonPropertyName("isBold")] public bool IsBold { get; set; } = true;

    [JsonPropertyName("isItalic")] public bool IsItalic { get; set; }

    [JsonPropertyName("color")] public RGBA Color { get; set; } = RGBA.White;

    /// <summary>
    /// Null means a solid Color; Recolored clears this to flatten any gradient.
    /// </summary>
    [JsonPropertyName("gradientEnd")] public RGBA? GradientEnd { get; set; }

    [JsonPropertyName("strokeColor")] public RGBA StrokeColor { get; set; } = RGBA.Black;

    [JsonPropertyName("strokeWidth")] public double StrokeWidth { get; set; }

    [JsonPropertyName("tracking")] public double Tracking { get; set; }

    [JsonPropertyName("shadow")] public ShadowStyle Shadow { get; set; } = new();

    [JsonPropertyName("lineSpacing")] public double LineSpacing { get; set; } = 1.15;

    [JsonPropertyName("alignment")] public TextAlignment Alignment { get; set; } = TextAlignment.Center;

    /// <summary>A copy of this style in a different color — used when a visualizer's
    /// palette follows the text color, so gradients flatten to the single new color.</summary>
    public TextStyle Recolored(RGBA newColor) {
        // MemberwiseClone is shallow, so the copy shares the original's Shadow instance. Editing
        // one shadow changes both.
        var recolored = (TextStyle)MemberwiseClone();
        recolored.Color = newColor;
        recolored.GradientEnd = null;
        return recolored;
    }
}
