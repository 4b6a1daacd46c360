/*
 * Defines a source that hands back video templates, plus the enums that tag catalog entries by
 * asset kind, template genre and visual theme, each written to JSON as its member name.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Jaltedex.Persistence;
using Vortice.Mathematics;

namespace Jaltedex.Services;

public interface ITemplateProviding
{
    List<VideoTemplate> Templates();
}

// Jenis aset di katalog: background, sticker, & musik sampel.
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum CatalogAssetKind { Background, Sticker, SampleMusic }

/// <summary>
/// JSON holds the member names, so renaming a member breaks reading values already stored.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum TemplateCategory { Lofi, Edm, Hiphop, Acoustic, Podcast, Lyric }

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum CatalogTheme { Space, NeonRain, Smoke, Gradient, Nature, Abstract, Retro, Minimal }
