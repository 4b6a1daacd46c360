/*
 * Supplies fixed, ready-made visualizer looks, eight for each of five visualizer types, each a
 * complete VisualizerContent paired with an id and display name. Every entry is built once, in
 * static field initializers, through Make, which creates content for the given type, lets a lambda
 * fill in the palette, optional reactivity and that type's parameter object, then pins the type
 * again. MakePalette turns two or three hex strings into a two- or three-stop gradient. Presets
 * picks the list for a requested type.
 */
using Jaltedex.Model;

namespace Jaltedex.Services;

// Preset visualizer: 8 per tipe.
// Tiap preset adalah VisualizerContent lengkap (palette + reactivity + type-params).
internal static class VisualizerPresetCatalog
{
    /// <summary>
    /// Returns the shared static list itself, not a copy, so a caller that adds, removes or edits
    /// entries changes what every later call sees. Any other VisualizerType value gets a fresh
    /// empty list on each call, so callers get an empty result rather than null.
    /// </summary>
    public static List<VisualizerPreset> Presets(VisualizerType type) => type switch
    {
        VisualizerType.Spectrum => Spectrum,
        VisualizerType.Waveform => Waveform,
        VisualizerType.Circle => Circle,
        VisualizerType.SphericalField => Spherical,
        VisualizerType.ProgressBar => Progress,
        _ => new(),
    };

    /// <summary>
    /// Whether a third colour is passed selects the mode: two hexes give Gradient2 with Tertiary
    /// left unset, three give Gradient3. For example Radial Burst passes "#FF006E", "#FB5607",
    /// "#FFBE0B" and gets Gradient3, while Classic Bars passes two and gets Gradient2. No Solid
    /// palette can come from here, which is why the Monochrome presets build their Palette by hand.
    /// </summary>
    static Palette MakePalette(string primaryHex, string secondaryHex, string? tertiaryHex = null)
        => tertiaryHex is null
            ? new Palette { Mode = Palette.PaletteMode.Gradient2, Primary = RGBA.FromHex(primaryHex), Secondary = RGBA.FromHex(secondaryHex) }
            : new Palette { Mode = Palette.PaletteMode.Gradient3, Primary = RGBA.FromHex(primaryHex), Secondary = RGBA.FromHex(secondaryHex), Tertiary = RGBA.FromHex(tertiaryHex) };

    // Bungkus content lengkap jadi preset. `configure` mengatur palette +
    // params tipe; Type ditetapkan otomatis di sini agar preset tak bisa
    // salah-konfigurasi tipe.
    static VisualizerPreset Make(string id, string name, VisualizerType type, Action<VisualizerContent> configure)
    {
        // Type is set before configure runs, so the lambda receives content already marked with
        // the preset's type.
        var content = new VisualizerContent { Type = type };
        configure(content);
        content.Type = type;   // jaga konsistensi: tipe menentukan params yang aktif
        // The same type argument feeds both the preset record and its content, so the two always
        // agree.
        return new VisualizerPreset(id, name, type, content);
    }

    // MARK: - Spectrum (8)
    static readonly List<VisualizerPreset> Spectrum = new()
    {
        Make("spectrum-classic", "Classic Bars", VisualizerType.Spectrum, c =>
        {
            // Each entry only sets what differs: any SpectrumParams property not named keeps its
            // default, and content fields the lambda never touches, such as Reactivity here, keep
            // the VisualizerContent defaults.
            c.Palette = MakePalette("#3AA0FF", "#FF5FBF");
            c.Spectrum = new SpectrumParams { BarCount = 64, Gap = 0.25f, CornerRadius = 0.4f };
        }),
        Make("spectrum-thin", "Thin Lines", VisualizerType.Spectrum, c =>
        {
            c.Palette = MakePalette("#FFFFFF", "#9BA4B5");
            c.Spectrum = new SpectrumParams { BarCount = 128, Gap = 0.55f, CornerRadius = 0f };
        }),
        Make("spectrum-mirror", "Mirrored", VisualizerType.Spectrum, c =>
        {
            c.Palette = MakePalette("#00F5D4", "#9B5DE5");
            // Across the eight Spectrum presets BarCount runs from 32 (Bass Slam) to 160 (Glass
            // Wall) and Gap from 0.1 to 0.55; CornerRadius 1 is an int literal converted to float.
            c.Spectrum = new SpectrumParams { BarCount = 72, Gap = 0.30f, CornerRadius = 1, Direction = SpectrumDirection.Mirrored };
        }),
        Make("spectrum-dots", "Dot Columns", VisualizerType.Spectrum, c =>
        {
            c.Palette = MakePalette("#FEE440", "#F15BB5");
            c.Spectrum = new SpectrumParams { BarCount = 40, Gap = 0.35f, CornerRadius = 1, Style = SpectrumBarStyle.Dots };
        }),
        Make("spectrum-radial", "Radial Burst", VisualizerType.Spectrum, c =>
        {
            // One of two Spectrum presets given a third hex, Glass Wall being the other, so its
            // palette is Gradient3.
            c.Palette = MakePalette("#FF006E", "#FB5607", "#FFBE0B");
            c.Spectrum = new SpectrumParams { BarCount = 96, Gap = 0.2f, CornerRadius = 1, Direction = SpectrumDirection.Radial };
        }),
        Make("spectrum-drop", "Drop Down", VisualizerType.Spectrum, c =>
        {
            c.Palette = MakePalette("#4CC9F0", "#4361EE");
            c.Spectrum = new SpectrumParams { BarCount = 80, Gap = 0.2f, CornerRadius = 0.6f, Direction = SpectrumDirection.Down };
        }),
        Make("spectrum-bass", "Bass Slam", VisualizerType.Spectrum, c =>
        {
            c.Palette = MakePalette("#FF3864", "#2B0A3D");
            // Reactivity is replaced with a new object rather than edited, so any setting not
            // listed takes the Reactivity class default; Bass Slam, Bass Pulse, Bass Ring and Bass
            // Bloom all target ReactiveBand.Bass with Sensitivity between 1.4 and 1.6.
            c.Reactivity = new Reactivity { Band = ReactiveBand.Bass, Sensitivity = 1.6f, Smoothing = 0.2f };
            c.Spectrum = new SpectrumParams { BarCount = 32, Gap = 0.18f, CornerRadius = 0.2f };
        }),
        Make("spectrum-glass", "Glass Wall", VisualizerType.Spectrum, c =>
        {
            c.Palette = MakePalette("#E0E0E0", "#8ECAE6", "#219EBC");
            // Glass Wall combines the highest bar count with the smallest gap, 0.1, and draws bars
            // in Outline style.
            c.Spectrum = new SpectrumParams { BarCount = 160, Gap = 0.1f, CornerRadius = 0.1f, Style = SpectrumBarStyle.Outline };
        }),
    };

    // MARK: - Waveform (8)
    static readonly List<VisualizerPreset> Waveform = new()
    {
        Make("waveform-line", "Single Line", VisualizerType.Waveform, c =>
        {
            c.Palette = MakePalette("#FFFFFF", "#B8C0FF");
            // PointCount is set only by Hairline (320) and Airy (400); the other Waveform presets
            // keep the WaveformParams default.
            c.Waveform = new WaveformParams { Thickness = 0.05f, Smoothness = 0.6f, Style = WaveformStyle.Line };
        }),
        Make("waveform-mirror", "Mirror Wave", VisualizerType.Waveform, c =>
        {
            c.Palette = MakePalette("#00E5FF", "#FF2E97");
            c.Waveform = new WaveformParams { Thickness = 0.05f, Smoothness = 0.5f, Style = WaveformStyle.Mirrored };
        }),
        Make("waveform-solid", "Solid Fill", VisualizerType.Waveform, c =>
        {
            c.Palette = MakePalette("#F6BD60", "#F28482");
            c.Waveform = new WaveformParams { Thickness = 0.1f, Smoothness = 0.35f, Style = WaveformStyle.Filled };
        }),
        Make("waveform-hair", "Hairline", VisualizerType.Waveform, c =>
        {
            c.Palette = MakePalette("#F1FAEE", "#A8DADC");
            c.Waveform = new WaveformParams { Thickness = 0.015f, Smoothness = 0.85f, Style = WaveformStyle.Line, PointCount = 320 };
        }),
        Make("waveform-neon", "Neon Ribbon", VisualizerType.Waveform, c =>
        {
            c.Palette = MakePalette("#09FBD3", "#FE53BB");
            c.Waveform = new WaveformParams { Thickness = 0.09f, Smoothness = 0.7f, Style = WaveformStyle.Mirrored };
        }),
        Make("waveform-pulse", "Bass Pulse", VisualizerType.Waveform, c =>
        {
            c.Palette = MakePalette("#FFD166", "#EF476F");
            c.Reactivity = new Reactivity { Band = ReactiveBand.Bass, Sensitivity = 1.4f, Smoothing = 0.15f };
            c.Waveform = new WaveformParams { Thickness = 0.12f, Smoothness = 0.2f, Style = WaveformStyle.Filled };
        }),
        Make("waveform-air", "Airy", VisualizerType.Waveform, c =>
        {
            c.Palette = MakePalette("#BBD0FF", "#B8C0FF", "#FFFFFF");
            // Airy is the only preset reacting to Treble, and its Smoothing of 0.6 is the highest
            // of any preset that sets Reactivity.
            c.Reactivity = new Reactivity { Band = ReactiveBand.Treble, Sensitivity = 1.2f, Smoothing = 0.6f };
            c.Waveform = new WaveformParams { Thickness = 0.03f, Smoothness = 0.9f, Style = WaveformStyle.Mirrored, PointCount = 400 };
        }),
        Make("waveform-ink", "Ink Stroke", VisualizerType.Waveform, c =>
        {
            // Same two hexes as Minimal Ring; each MakePalette call still builds its own Palette
            // object, so the two presets share no palette instance.
            c.Palette = MakePalette("#101010", "#3C3C3C");
            c.Waveform = new WaveformParams { Thickness = 0.07f, Smoothness = 0.45f, Style = WaveformStyle.Line };
        }),
    };

    // MARK: - Circle (8)
    static readonly List<VisualizerPreset> Circle = new()
    {
        Make("circle-classic", "Classic Ring", VisualizerType.Circle, c =>
        {
            c.Palette = MakePalette("#3AA0FF", "#FF5FBF");
            // An empty initializer keeps every CircleParams default; the other Circle presets
            // override InnerRadius, RayLength and RayCount on top of those defaults.
            c.Circle = new CircleParams();
        }),
        Make("circle-artwork", "Album Ring", VisualizerType.Circle, c =>
        {
            c.Palette = MakePalette("#FFD166", "#EF476F");
            // Album Ring is the only preset that sets ShowsArtwork.
            c.Circle = new CircleParams { InnerRadius = 0.55f, RayLength = 0.3f, RayCount = 120, ShowsArtwork = true };
        }),
        Make("circle-spikes", "Spikes", VisualizerType.Circle, c =>
        {
            c.Palette = MakePalette("#00F5D4", "#00BBF9");
            c.Circle = new CircleParams { InnerRadius = 0.3f, RayLength = 0.6f, RayCount = 64, RayThickness = 0.35f };
        }),
        Make("circle-dense", "Dense Halo", VisualizerType.Circle, c =>
        {
            c.Palette = MakePalette("#FFFFFF", "#9BA4B5");
            c.Circle = new CircleParams { InnerRadius = 0.5f, RayLength = 0.22f, RayCount = 240, RayThickness = 0.8f };
        }),
        Make("circle-slow", "Slow Orbit", VisualizerType.Circle, c =>
        {
            c.Palette = MakePalette("#8ECAE6", "#219EBC", "#FFB703");
            // Among Circle presets that set RotationSpeed it spans 0 in Minimal Ring, set
            // explicitly, to 40 in Fast Spin; the rest use the default.
            c.Circle = new CircleParams { InnerRadius = 0.45f, RayLength = 0.4f, RayCount = 96, RotationSpeed = 3 };
        }),
        Make("circle-fast", "Fast Spin", VisualizerType.Circle, c =>
        {
            c.Palette = MakePalette("#F72585", "#4CC9F0");
            c.Circle = new CircleParams { InnerRadius = 0.42f, RayLength = 0.45f, RayCount = 80, RotationSpeed = 40 };
        }),
        Make("circle-bass", "Bass Ring", VisualizerType.Circle, c =>
        {
            c.Palette = MakePalette("#FF6C11", "#FF3864");
            c.Reactivity = new Reactivity { Band = ReactiveBand.Bass, Sensitivity = 1.5f, Smoothing = 0.25f };
            c.Circle = new CircleParams { InnerRadius = 0.48f, RayLength = 0.5f, RayCount = 48, RayThickness = 0.9f };
        }),
        Make("circle-minimal", "Minimal Ring", VisualizerType.Circle, c =>
        {
            c.Palette = MakePalette("#101010", "#3C3C3C");
            c.Circle = new CircleParams { InnerRadius = 0.6f, RayLength = 0.15f, RayCount = 180, RayThickness = 0.45f, RotationSpeed = 0 };
        }),
    };

    // MARK: - Spherical (8)
    static readonly List<VisualizerPreset> Spherical = new()
    {
        Make("sphere-classic", "Particle Sphere", VisualizerType.SphericalField, c =>
        {
            c.Palette = MakePalette("#00E5FF", "#FF2E97");
            // Like Classic Ring, an empty initializer keeps every SphericalParams default.
            c.Spherical = new SphericalParams();
        }),
        Make("sphere-dense", "Dense Cloud", VisualizerType.SphericalField, c =>
        {
            c.Palette = MakePalette("#9B5DE5", "#00BBF9");
            // Density ranges from 320 in Constellation to 2200 here; ParticleSize is set only by
            // Dense Cloud (0.004), Constellation (0.012) and Gold Dust (0.005).
            c.Spherical = new SphericalParams { Density = 2200, RotationSpeed = 8, Displacement = 0.2f, ParticleSize = 0.004f };
        }),
        Make("sphere-sparse", "Constellation", VisualizerType.SphericalField, c =>
        {
            c.Palette = MakePalette("#FFFFFF", "#8ECAE6");
            c.Spherical = new SphericalParams { Density = 320, RotationSpeed = 6, Displacement = 0.35f, ParticleSize = 0.012f };
        }),
        Make("sphere-bass", "Bass Bloom", VisualizerType.SphericalField, c =>
        {
            c.Palette = MakePalette("#FF006E", "#FFBE0B");
            c.Reactivity = new Reactivity { Band = ReactiveBand.Bass, Sensitivity = 1.5f, Smoothing = 0.2f };
            c.Spherical = new SphericalParams { Density = 1200, RotationSpeed = 14, Displacement = 0.5f };
        }),
        Make("sphere-slow", "Slow Drift", VisualizerType.SphericalField, c =>
        {
            c.Palette = MakePalette("#B8C0FF", "#BBD0FF", "#FFFFFF");
            c.Spherical = new SphericalParams { Density = 900, RotationSpeed = 3, Displacement = 0.18f };
        }),
        Make("sphere-fast", "Hyper Spin", VisualizerType.SphericalField, c =>
        {
            c.Palette = MakePalette("#09FBD3", "#FE53BB");
            c.Spherical = new SphericalParams { Density = 1400, RotationSpeed = 45, Displacement = 0.3f };
        }),
        Make("sphere-gold", "Gold Dust", VisualizerType.SphericalField, c =>
        {
            c.Palette = MakePalette("#FFD166", "#F4A261");
            c.Spherical = new SphericalParams { Density = 1800, RotationSpeed = 10, Displacement = 0.26f, ParticleSize = 0.005f };
        }),
        Make("sphere-mono", "Monochrome", VisualizerType.SphericalField, c =>
        {
            // Built without MakePalette because that helper only yields gradients; Solid mode sets
            // just Primary, leaving Secondary and Tertiary at their defaults.
            c.Palette = new Palette { Mode = Palette.PaletteMode.Solid, Primary = RGBA.FromHex("#FFFFFF") };
            c.Spherical = new SphericalParams { Density = 1000, RotationSpeed = 12, Displacement = 0.24f };
        }),
    };

    // MARK: - Progress (8)
    static readonly List<VisualizerPreset> Progress = new()
    {
        Make("progress-rounded", "Rounded", VisualizerType.ProgressBar, c =>
        {
            c.Palette = MakePalette("#3AA0FF", "#FF5FBF");
            // An empty initializer keeps every ProgressParams default, including its style,
            // thickness and label settings.
            c.Progress = new ProgressParams();
        }),
        Make("progress-flat", "Flat Bar", VisualizerType.ProgressBar, c =>
        {
            c.Palette = MakePalette("#FFFFFF", "#FFFFFF");
            // Both stops use the same hex, so the palette stays in Gradient2 mode with identical
            // Primary and Secondary.
            c.Progress = new ProgressParams { Style = ProgressBarStyle.Bar, Thickness = 0.1f };
        }),
        Make("progress-dots", "Dot Track", VisualizerType.ProgressBar, c =>
        {
            c.Palette = MakePalette("#FFD166", "#EF476F");
            c.Progress = new ProgressParams { Style = ProgressBarStyle.Dots, Thickness = 0.35f };
        }),
        Make("progress-thin", "Thin Line", VisualizerType.ProgressBar, c =>
        {
            c.Palette = MakePalette("#A8DADC", "#457B9D");
            // LabelSize is set only by Thin Line (0.025) and Bold Player (0.05).
            c.Progress = new ProgressParams { Style = ProgressBarStyle.Rounded, Thickness = 0.06f, LabelSize = 0.025f };
        }),
        Make("progress-noLabels", "No Labels", VisualizerType.ProgressBar, c =>
        {
            c.Palette = MakePalette("#F1FAEE", "#A8DADC");
            // The only Progress preset that sets ShowsElapsed and ShowsRemaining, turning both
            // off.
            c.Progress = new ProgressParams { Style = ProgressBarStyle.Rounded, Thickness = 0.2f, ShowsElapsed = false, ShowsRemaining = false };
        }),
        Make("progress-neon", "Neon Track", VisualizerType.ProgressBar, c =>
        {
            c.Palette = MakePalette("#09FBD3", "#FE53BB");
            // TrackColor is given as raw float components instead of a hex; only Neon Track and
            // Monochrome set it, with alpha 0.1 and 0.15.
            c.Progress = new ProgressParams { Style = ProgressBarStyle.Rounded, Thickness = 0.28f, TrackColor = new RGBA(1f, 1f, 1f, 0.1f) };
        }),
        Make("progress-bold", "Bold Player", VisualizerType.ProgressBar, c =>
        {
            c.Palette = MakePalette("#FF6C11", "#FF3864");
            c.Progress = new ProgressParams { Style = ProgressBarStyle.Rounded, Thickness = 0.45f, LabelSize = 0.05f };
        }),
        Make("progress-mono", "Monochrome", VisualizerType.ProgressBar, c =>
        {
            // Same hand-built Solid pattern as the Monochrome sphere preset, with a different
            // primary hex.
            c.Palette = new Palette { Mode = Palette.PaletteMode.Solid, Primary = RGBA.FromHex("#101010") };
            c.Progress = new ProgressParams { Style = ProgressBarStyle.Bar, Thickness = 0.12f, TrackColor = new RGBA(0, 0, 0, 0.15f) };
        }),
    };
}
