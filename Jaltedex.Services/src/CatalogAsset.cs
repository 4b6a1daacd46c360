using System.Text.Json;
using System.Text.Json.Serialization;
using Jaltedex.Model;

namespace Jaltedex.Services;

/// <summary>One downloadable catalog asset.</summary>
public class CatalogAsset : IEquatable<CatalogAsset>
{
    /// <summary>Stable catalog id, e.g. "bg-indigo-wave-044".</summary>
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("kind")]
    public CatalogAssetKind Kind { get; set; }

    [JsonPropertyName("title")]
    public string Title { get; set; } = "";

    [JsonPropertyName("theme")]
    public CatalogTheme? Theme { get; set; }

    /// <summary>SF Symbol name (icons).</summary>
    [JsonPropertyName("symbolName")]
    public string? SymbolName { get; set; }

    /// <summary>Procedural-image description (backgrounds).</summary>
    [JsonPropertyName("recipe")]
    public BackgroundRecipe? Recipe { get; set; }

    /// <summary>When this asset joined the catalog.</summary>
    [JsonPropertyName("addedOn")]
    public string AddedOn { get; set; } = "2026-08";

    /// <summary>
    /// Identity is the Id alone; two assets with the same id but different titles or recipes
    /// compare equal.
    /// </summary>
    public bool Equals(CatalogAsset? other) => other is not null && Id == other.Id;
    public override bool Equals(object? obj) => Equals(obj as CatalogAsset);
    /// <summary>
    /// Kept in step with Equals: only Id feeds the hash.
    /// </summary>
    public override int GetHashCode() => Id.GetHashCode();
}

/// <summary>
/// The procedural-image language: the catalog carries a *description*, clients render the pixels.
/// </summary>
public class BackgroundRecipe : IEquatable<BackgroundRecipe>
{
    /// <summary>Closed vocabulary. The names are wire format.</summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum Pattern
    {
        LinearGradient,
        RadialGradient,
        MeshBlobs,
        StarField,
        NoiseClouds,
        Stripes,
        ConcentricRings,
        Grid,
    }

    [JsonPropertyName("pattern")]
    public Pattern PatternKind { get; set; }

    /// <summary>Palette colors.</summary>
    [JsonPropertyName("colors")]
    public List<RGBA> Colors { get; set; } = new();

    /// <summary>Gradient direction in degrees.</summary>
    [JsonPropertyName("angle")]
    public double Angle { get; set; }

    /// <summary>Pattern-specific knob.</summary>
    [JsonPropertyName("density")]
    public double Density { get; set; } = 0.5;

    /// <summary>The source of variety for seeded patterns.</summary>
    [JsonPropertyName("seed")]
    public ulong Seed { get; set; } = 1;

    /// <summary>
    /// Colors are compared in order, so the same palette reordered counts as a different recipe.
    /// </summary>
    public bool Equals(BackgroundRecipe? other) =>
        other is not null
        && PatternKind == other.PatternKind
        && Colors.SequenceEqual(other.Colors)
        && Angle.Equals(other.Angle)
        && Density.Equals(other.Density)
        && Seed == other.Seed;

    public override bool Equals(object? obj) => Equals(obj as BackgroundRecipe);
    /// <summary>
    /// Colors are left out of the hash but checked in Equals; that is allowed, since equal recipes
    /// still hash alike and only collisions grow.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(PatternKind, Angle, Density, Seed);
}
