using System.Text.Json.Serialization;

namespace Jaltedex.Model;

/// <summary>A formatting-less text block. Only whole blocks animate on entry and exit.</summary>
public class TextContent : LayerContent
{
    [JsonIgnore]
    public override LayerKind Kind => LayerKind.Text;

    [JsonPropertyName("text")] public string Text { get; set; } = "";

    [JsonPropertyName("style")] public TextStyle Style { get; set; } = new();

    /// <summary>
    /// Entry and exit each take AnimationDuration, so a layer shorter than twice that overlaps the
    /// two.
    /// </summary>
    [JsonPropertyName("inAnimation")] public TextAnimation InAnimation { get; set; } = TextAnimation.Fade;

    [JsonPropertyName("outAnimation")] public TextAnimation OutAnimation { get; set; } = TextAnimation.Fade;

    /// <summary>Length of each of the in and out animations, in seconds.</summary>
    [JsonPropertyName("animationDuration")] public double AnimationDuration { get; set; } = 0.6;

    /// <summary>
    /// Text's own reactivity type, disabled by default.
    /// </summary>
    [JsonPropertyName("reactivity")] public TextReactivity Reactivity { get; set; } = new();
}
