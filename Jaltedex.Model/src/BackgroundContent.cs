using System.Text.Json.Serialization;

namespace Jaltedex.Model;

/// <summary>The project backdrop — always present, not a layer.</summary>
public class BackgroundContent
{
    /// <summary>
    /// Starts as a solid dark fill. Angle only matters for modes that use it.
    /// </summary>
    [JsonPropertyName("palette")] public Palette Palette { get; set; } =
        new() { Mode = Palette.PaletteMode.Solid, Primary = RGBA.FromHex("#0A0A12") };

    /// <summary>Degrees; used by Gradient and Album mode.</summary>
    [JsonPropertyName("angle")]
    public double Angle { get; set; } = 0.0;
}
