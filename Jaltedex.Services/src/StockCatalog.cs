/*
 * Builds a fixed in-memory catalog of backgrounds, stickers and sample-music entries once, when
 * the shared instance is created, and answers lookups against it. Backgrounds are generated from
 * per-theme color-stop lists, each expanded into four variants with their own pattern, angle,
 * density and seed. Stickers come from a table of symbol names and themes, and sample music
 * mirrors DemoAudioGenerator.Tones. The three lists are joined in that order into Assets, which
 * both the id lookup and the kind, theme and text filter scan from start to end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jaltedex.Model;

namespace Jaltedex.Services;

/// <summary>Themed built-in backgrounds and stickers, plus sample music descriptors.</summary>
public sealed class StockCatalog
{
    /// <summary>
    /// The single instance, since the constructor is private; the whole catalog is generated when
    /// this field is initialized.
    /// </summary>
    public static readonly StockCatalog Shared = new();

    /// <summary>
    /// Ordered with backgrounds first, then stickers, then sample music; lookups and filters return
    /// results in this order.
    /// </summary>
    public IReadOnlyList<CatalogAsset> Assets { get; }

    private StockCatalog()
    {
        // The order of these AddRange calls fixes the order of Assets and so which entry Asset
        // returns if two share an id.
        var built = new List<CatalogAsset>();
        built.AddRange(MakeBackgrounds());
        built.AddRange(MakeStickers());
        built.AddRange(MakeSampleMusic());
        Assets = built;
    }

    /// <summary>
    /// Linear scan that returns the first asset whose id matches exactly (case-sensitive), or null
    /// when none does.
    /// </summary>
    public CatalogAsset? Asset(string id) => Assets.FirstOrDefault(a => a.Id == id);

    /// <summary>
    /// Returns a new list on each call; query must not be null because Trim is called on it.
    /// </summary>
    public IReadOnlyList<CatalogAsset> AssetsFor(CatalogAssetKind kind, CatalogTheme? theme = null, string query = "")
    {
        return Assets.Where(asset =>
        {
            if (asset.Kind != kind) return false;
            // A null theme skips theme filtering, so every theme of the requested kind passes.
            if (theme is { } t && asset.Theme != t) return false;
            var q = query.Trim();
            // An empty or whitespace-only query matches every asset that survived the kind and
            // theme checks.
            if (q.Length == 0) return true;
            // The query also matches the theme's enum name, ignoring case, so "rain" finds every
            // NeonRain asset even when its title lacks the word.
            return asset.Title.Contains(q, StringComparison.OrdinalIgnoreCase)
                || asset.Theme.ToString().Contains(q, StringComparison.OrdinalIgnoreCase);
        }).ToList();
    }

    private static List<CatalogAsset> MakeBackgrounds()
    {
        // Each theme has a list of color-stop sets and one base pattern; every set becomes four
        // backgrounds, so Gradient's four sets give 16 assets and the other themes give 12 each.
        var palettes = new (CatalogTheme Theme, string[][] Stops, BackgroundRecipe.Pattern Pattern)[]
        {
            (CatalogTheme.Space, new[] { new[] { "#05060F", "#1B1F4B", "#4A2C7A" }, new[] { "#000010", "#0B2A5B", "#123E6B" }, new[] { "#0A0118", "#3B0F5E", "#7B2CBF" } }, BackgroundRecipe.Pattern.StarField),
            (CatalogTheme.NeonRain, new[] { new[] { "#12002B", "#FF2E97", "#00E5FF" }, new[] { "#0D0221", "#FF4D6D", "#3A0CA3" }, new[] { "#02010A", "#F72585", "#4CC9F0" } }, BackgroundRecipe.Pattern.Stripes),
            (CatalogTheme.Smoke, new[] { new[] { "#101014", "#3E4E58", "#8D99AE" }, new[] { "#1A1423", "#6B4E71", "#C08497" }, new[] { "#0B0C10", "#45A29E", "#66FCF1" } }, BackgroundRecipe.Pattern.NoiseClouds),
            (CatalogTheme.Gradient, new[] { new[] { "#FF9A8B", "#FF6A88", "#FF99AC" }, new[] { "#43CBFF", "#9708CC" }, new[] { "#FDBB2D", "#22C1C3" }, new[] { "#F6D365", "#FDA085" } }, BackgroundRecipe.Pattern.LinearGradient),
            (CatalogTheme.Nature, new[] { new[] { "#0B3D2E", "#1B7A5A", "#8FD694" }, new[] { "#123C69", "#3E7CB1", "#BFD7EA" }, new[] { "#2C1810", "#8B5E3C", "#D9BF77" } }, BackgroundRecipe.Pattern.MeshBlobs),
            (CatalogTheme.Abstract, new[] { new[] { "#160F29", "#246A73", "#F3DFC1" }, new[] { "#22223B", "#4A4E69", "#C9ADA7" }, new[] { "#1D3557", "#E63946", "#F1FAEE" } }, BackgroundRecipe.Pattern.MeshBlobs),
            (CatalogTheme.Retro, new[] { new[] { "#2B0A3D", "#FF6C11", "#FF3864" }, new[] { "#170B3B", "#FE53BB", "#09FBD3" }, new[] { "#241734", "#F5D547", "#EB5E28" } }, BackgroundRecipe.Pattern.ConcentricRings),
            (CatalogTheme.Minimal, new[] { new[] { "#0F0F0F", "#1C1C1C" }, new[] { "#FAFAFA", "#E5E5E5" }, new[] { "#101820", "#F2AA4C" } }, BackgroundRecipe.Pattern.Grid)
        };

        var assets = new List<CatalogAsset>();
        // Shared across all themes, so every background gets a distinct seed rather than
        // restarting at each palette.
        var seedCounter = 0;

        foreach (var palette in palettes)
        {
            for (var i = 0; i < palette.Stops.Length; i++)
            {
                var stops = palette.Stops[i];
                // Variants 0 to 2 use the theme's pattern and variant 3 uses a radial gradient;
                // angles run 0, 37, 74, 111 and densities 0.25, 0.45, 0.65, 0.85.
                for (var variantIndex = 0; variantIndex < 4; variantIndex++)
                {
                    // Incremented before use, so the first background's seed is 7919 and the
                    // second's is 15838.
                    seedCounter++;
                    var recipe = new BackgroundRecipe
                    {
                        PatternKind = variantIndex == 3 ? BackgroundRecipe.Pattern.RadialGradient : palette.Pattern,
                        Colors = stops.Select(RGBA.FromHex).ToList(),
                        Angle = variantIndex * 37.0,
                        Density = 0.25 + variantIndex * 0.2,
                        Seed = (ulong)(seedCounter * 7919)
                    };
                    // For theme NeonRain, stop set 1 and variant 2, the id is "bg-neonRain-1-2"
                    // and the title is "Neonrain 7", because Capitalized lowercases everything
                    // after the first letter and 1 * 4 + 2 + 1 = 7.
                    assets.Add(new CatalogAsset
                    {
                        Id = $"bg-{LowerCamelThemeName(palette.Theme)}-{i}-{variantIndex}",
                        Kind = CatalogAssetKind.Background,
                        Title = $"{Capitalized(LowerCamelThemeName(palette.Theme))} {i * 4 + variantIndex + 1}",
                        Theme = palette.Theme,
                        Recipe = recipe
                    });
                }
            }
        }

        return assets;
    }

    /// <summary>
    /// Supplies the lowercase-first name used in background ids; any enum value not listed throws
    /// ArgumentOutOfRangeException, which would abort catalog construction.
    /// </summary>
    private static string LowerCamelThemeName(CatalogTheme theme) => theme switch
    {
        CatalogTheme.Space => "space",
        CatalogTheme.NeonRain => "neonRain",
        CatalogTheme.Smoke => "smoke",
        CatalogTheme.Gradient => "gradient",
        CatalogTheme.Nature => "nature",
        CatalogTheme.Abstract => "abstract",
        CatalogTheme.Retro => "retro",
        CatalogTheme.Minimal => "minimal",
        _ => throw new ArgumentOutOfRangeException(nameof(theme))
    };

    /// <summary>
    /// Returns an empty string unchanged; otherwise it upper-cases the first character and
    /// lower-cases the rest using invariant rules, so "neonRain" becomes "Neonrain".
    /// </summary>
    private static string Capitalized(string word) =>
        word.Length == 0 ? word : char.ToUpperInvariant(word[0]) + word[1..].ToLowerInvariant();

    private static List<CatalogAsset> MakeStickers()
    {
        // Each tuple pairs a dotted symbol name with the theme the sticker is filed under.
        var specs = new[]
        {
            ("music.note", CatalogTheme.Minimal), ("music.note.list", CatalogTheme.Minimal), ("music.mic", CatalogTheme.Minimal), ("headphones", CatalogTheme.Minimal), ("hifispeaker.fill", CatalogTheme.Minimal),
            ("waveform", CatalogTheme.Abstract), ("waveform.path", CatalogTheme.Abstract), ("waveform.circle.fill", CatalogTheme.Abstract), ("dial.high.fill", CatalogTheme.Retro), ("slider.horizontal.3", CatalogTheme.Retro),
            ("play.circle.fill", CatalogTheme.Minimal), ("pause.circle.fill", CatalogTheme.Minimal), ("forward.fill", CatalogTheme.Minimal), ("backward.fill", CatalogTheme.Minimal), ("shuffle", CatalogTheme.Minimal), ("repeat", CatalogTheme.Minimal),
            ("heart.fill", CatalogTheme.NeonRain), ("star.fill", CatalogTheme.Space), ("sparkles", CatalogTheme.Space), ("moon.stars.fill", CatalogTheme.Space),
            ("sun.max.fill", CatalogTheme.Nature), ("cloud.fill", CatalogTheme.Nature), ("cloud.rain.fill", CatalogTheme.Nature), ("bolt.fill", CatalogTheme.NeonRain), ("flame.fill", CatalogTheme.Retro),
            ("drop.fill", CatalogTheme.Nature), ("leaf.fill", CatalogTheme.Nature), ("camera.fill", CatalogTheme.Minimal), ("film.fill", CatalogTheme.Retro), ("tv.fill", CatalogTheme.Retro),
            ("radio.fill", CatalogTheme.Retro), ("guitars.fill", CatalogTheme.Abstract), ("pianokeys", CatalogTheme.Abstract), ("metronome.fill", CatalogTheme.Abstract),
            ("bell.fill", CatalogTheme.Minimal), ("megaphone.fill", CatalogTheme.NeonRain), ("bubble.left.fill", CatalogTheme.Minimal), ("quote.opening", CatalogTheme.Minimal), ("quote.closing", CatalogTheme.Minimal),
            ("arrow.up.right", CatalogTheme.Minimal), ("arrow.down.right", CatalogTheme.Minimal), ("arrow.turn.up.right", CatalogTheme.Minimal), ("hand.thumbsup.fill", CatalogTheme.Minimal), ("bell.badge.fill", CatalogTheme.NeonRain),
            ("person.fill", CatalogTheme.Minimal), ("person.2.fill", CatalogTheme.Minimal), ("globe", CatalogTheme.Space), ("location.fill", CatalogTheme.Minimal),
            ("crown.fill", CatalogTheme.Retro), ("rosette", CatalogTheme.Retro), ("trophy.fill", CatalogTheme.Retro), ("gift.fill", CatalogTheme.NeonRain), ("balloon.fill", CatalogTheme.NeonRain), ("party.popper.fill", CatalogTheme.NeonRain),
            ("circle.fill", CatalogTheme.Minimal), ("square.fill", CatalogTheme.Minimal), ("triangle.fill", CatalogTheme.Minimal), ("diamond.fill", CatalogTheme.Minimal), ("hexagon.fill", CatalogTheme.Abstract), ("seal.fill", CatalogTheme.Abstract), ("burst.fill", CatalogTheme.Abstract), ("scribble", CatalogTheme.Abstract), ("scribble.variable", CatalogTheme.Abstract), ("paintbrush.fill", CatalogTheme.Abstract), ("paintpalette.fill", CatalogTheme.Abstract),
            ("wand.and.stars", CatalogTheme.Space), ("sparkle", CatalogTheme.Space), ("rays", CatalogTheme.Space), ("sun.haze.fill", CatalogTheme.Nature), ("mountain.2.fill", CatalogTheme.Nature), ("tree.fill", CatalogTheme.Nature), ("snowflake", CatalogTheme.Nature), ("wind", CatalogTheme.Nature), ("tornado", CatalogTheme.Smoke), ("smoke.fill", CatalogTheme.Smoke), ("aqi.medium", CatalogTheme.Smoke),
            ("timelapse", CatalogTheme.Abstract), ("infinity", CatalogTheme.Abstract), ("circle.hexagongrid.fill", CatalogTheme.Abstract), ("square.grid.3x3.fill", CatalogTheme.Minimal), ("rectangle.stack.fill", CatalogTheme.Minimal), ("photo.fill", CatalogTheme.Minimal), ("video.fill", CatalogTheme.Minimal), ("mic.fill", CatalogTheme.Minimal), ("speaker.wave.3.fill", CatalogTheme.Minimal), ("airpodspro", CatalogTheme.Minimal), ("applewatch", CatalogTheme.Minimal), ("iphone", CatalogTheme.Minimal), ("desktopcomputer", CatalogTheme.Minimal),
            ("cable.connector", CatalogTheme.Retro), ("antenna.radiowaves.left.and.right", CatalogTheme.Retro), ("dot.radiowaves.left.and.right", CatalogTheme.Retro), ("bolt.horizontal.fill", CatalogTheme.NeonRain), ("eye.fill", CatalogTheme.Abstract), ("brain.head.profile", CatalogTheme.Abstract), ("theatermasks.fill", CatalogTheme.Retro), ("ticket.fill", CatalogTheme.Retro), ("beats.headphones", CatalogTheme.Minimal), ("recordingtape", CatalogTheme.Retro), ("opticaldisc.fill", CatalogTheme.Retro),
            ("books.vertical.fill", CatalogTheme.Minimal), ("clock.fill", CatalogTheme.Minimal), ("calendar", CatalogTheme.Minimal), ("map.fill", CatalogTheme.Nature), ("paperplane.fill", CatalogTheme.Space), ("airplane", CatalogTheme.Space), ("car.fill", CatalogTheme.Retro)
        };

        var assets = new List<CatalogAsset>();
        for (var index = 0; index < specs.Length; index++)
        {
            var (symbol, theme) = specs[index];
            // The id is the symbol prefixed with "sticker-", and the title capitalizes each
            // dot-separated part, so "waveform.circle.fill" becomes "Waveform Circle Fill" and
            // "slider.horizontal.3" becomes "Slider Horizontal 3".
            assets.Add(new CatalogAsset
            {
                Id = $"sticker-{symbol}",
                Kind = CatalogAssetKind.Sticker,
                Title = string.Join(" ", symbol.Split('.').Select(Capitalized)),
                Theme = theme,
                SymbolName = symbol
            });
        }
        return assets;
    }

    /// <summary>
    /// Every tone becomes a SampleMusic asset that reuses the tone's id and title and is filed
    /// under the Abstract theme, with no recipe or symbol set.
    /// </summary>
    private static List<CatalogAsset> MakeSampleMusic() =>
        DemoAudioGenerator.Tones.Select(tone => new CatalogAsset
        {
            Id = tone.Id,
            Kind = CatalogAssetKind.SampleMusic,
            Title = tone.Title,
            Theme = CatalogTheme.Abstract
        }).ToList();
}
