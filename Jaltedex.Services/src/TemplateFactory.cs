/*
 * Produces the fixed set of built-in templates: Recipes lists one compact recipe per template, and
 * Build expands each recipe into a Project whose text, visualizer, image and effect layers are
 * placed in normalized coordinates. All walks the recipe list, builds a fresh project for each
 * recipe and wraps it with the recipe's id, name, category and aspect. The Add local function
 * inside Recipes turns each list of background hex stops into a background palette before it
 * stores the recipe. Within Build, the optional catalog image layer is appended before the layout
 * switch, and the TrapRing case relies on that when it restyles the last layer.
 */
using Jaltedex.Model;

namespace Jaltedex.Services;

/// <summary>
/// Builds the built-in library of complete templates. Each template records a palette,
/// background treatment, visualizer variant and a layout recipe that turns into real layers.
/// </summary>
public static class TemplateFactory
{
    /// <summary>Every built-in template.</summary>
    public static List<VideoTemplate> All()
    {
        // Nothing is cached between calls. Each call creates a new list, new recipes and new
        // projects, so project Guids differ between calls while template ids stay the same.
        var templates = new List<VideoTemplate>();
        foreach (var recipe in Recipes())
        {
            // Build runs once per recipe in recipe order, so the returned list keeps the order in
            // which Recipes declares them.
            templates.Add(new VideoTemplate(recipe.Id, recipe.Name, recipe.Category, recipe.Aspect, Build(recipe)));
        }
        return templates;
    }

    /// <summary>
    /// Mutable holder for one template's settings, filled only by the Add local function in Recipes
    /// and read by All and Build. Palette colours the visualizer and text layers, Background is the
    /// gradient treatment stored on the project, and a non-null BackgroundAssetId adds a catalog
    /// image layer.
    /// </summary>
    private sealed class Recipe
    {
        public string Id = "";
        public string Name = "";
        public TemplateCategory Category;
        public AspectRatio Aspect;
        /// <summary>
        /// These defaults keep a fresh Recipe from holding a null palette or background, though Add
        /// overwrites both for every recipe.
        /// </summary>
        public Palette Palette = new();
        public BackgroundContent Background = new();
        public VisualizerType Visualizer;
        public Layout LayoutKind;
        /// <summary>
        /// Null means no image layer is built; Add leaves it null when its trailing argument is
        /// omitted.
        /// </summary>
        public string? BackgroundAssetId;

        /// <summary>
        /// Selects the branch of the switch in Build that places the layers. A new value needs a
        /// matching case there, otherwise the project gets only the optional background image
        /// layer.
        /// </summary>
        public enum Layout { TitleOverBars, ArtworkRing, LowerThird, LyricFocus, Podcast, TrapRing }
    }

    /// <summary>
    /// The catalog is written as Add calls that append to the captured result list, so declaration
    /// order is the order All returns. Build compares some ids as literal strings to pick lyric
    /// modes, so renaming ids can change behaviour.
    /// </summary>
    private static List<Recipe> Recipes()
    {
        var result = new List<Recipe>();

        // ── Lo-fi / chill ────────────────────────────────────────────────
        Add("lofi-dusk", "Lo-fi Dusk", TemplateCategory.Lofi, AspectRatio.Landscape16x9,
            new Palette { Mode = Palette.PaletteMode.Gradient2, Primary = RGBA.FromHex("#F6C7A9"), Secondary = RGBA.FromHex("#B08BBB") }, ["#1E1B2E", "#3B2F4A"],
            VisualizerType.Spectrum, Recipe.Layout.TitleOverBars);
        // The optional last argument names a catalog image; recipes that pass one get an extra
        // image layer at the bottom of their layer list.
        Add("lofi-tape", "Lo-fi Tape", TemplateCategory.Lofi, AspectRatio.Landscape16x9,
            new Palette { Mode = Palette.PaletteMode.Gradient2, Primary = RGBA.FromHex("#E0C097"), Secondary = RGBA.FromHex("#B85C38") }, ["#2D2424", "#5C3D2E"],
            VisualizerType.Waveform, Recipe.Layout.LowerThird, "bg-smoke-0-1");
        // This is the only recipe with three background stops, so Add gives it a Gradient3
        // background. Every other recipe passes two stops and gets Gradient2, with the first stop
        // repeated as Tertiary.
        Add("lofi-window", "Lo-fi Window", TemplateCategory.Lofi, AspectRatio.Landscape16x9,
            new Palette { Mode = Palette.PaletteMode.Gradient3, Primary = RGBA.FromHex("#8ECAE6"), Secondary = RGBA.FromHex("#219EBC"), Tertiary = RGBA.FromHex("#FFB703") }, ["#023047", "#126782", "#219EBC"],
            VisualizerType.Circle, Recipe.Layout.ArtworkRing, "bg-gradient-1-0");
        Add("lofi-vinyl", "Lo-fi Vinyl", TemplateCategory.Lofi, AspectRatio.Square1x1,
            new Palette { Mode = Palette.PaletteMode.Gradient2, Primary = RGBA.FromHex("#FFD6A5"), Secondary = RGBA.FromHex("#FF9770") }, ["#20262E", "#3A4750"],
            VisualizerType.Circle, Recipe.Layout.ArtworkRing);
        Add("lofi-rain", "Lo-fi Rain", TemplateCategory.Lofi, AspectRatio.Portrait9x16,
            new Palette { Mode = Palette.PaletteMode.Gradient2, Primary = RGBA.FromHex("#A8DADC"), Secondary = RGBA.FromHex("#457B9D") }, ["#1D3557", "#457B9D"],
            VisualizerType.Waveform, Recipe.Layout.LowerThird, "bg-neonRain-0-2");
        Add("lofi-study", "Lo-fi Study", TemplateCategory.Lofi, AspectRatio.Landscape16x9,
            new Palette { Mode = Palette.PaletteMode.Solid, Primary = RGBA.FromHex("#FFE8D6") }, ["#22223B", "#4A4E69"],
            VisualizerType.ProgressBar, Recipe.Layout.LowerThird);

        // ── EDM / club ──────────────────────────────────────────────────
        Add("edm-pulse", "EDM Pulse", TemplateCategory.Edm, AspectRatio.Landscape16x9,
            new Palette { Mode = Palette.PaletteMode.Gradient3, Primary = RGBA.FromHex("#00F5D4"), Secondary = RGBA.FromHex("#00BBF9"), Tertiary = RGBA.FromHex("#9B5DE5") }, ["#05060F", "#12123A"],
            VisualizerType.Spectrum, Recipe.Layout.TitleOverBars);
        Add("edm-neon", "EDM Neon", TemplateCategory.Edm, AspectRatio.Landscape16x9,
            new Palette { Mode = Palette.PaletteMode.Gradient2, Primary = RGBA.FromHex("#F15BB5"), Secondary = RGBA.FromHex("#FEE440") }, ["#0D0221", "#3A0CA3"],
            VisualizerType.Spectrum, Recipe.Layout.TitleOverBars, "bg-neonRain-1-0");
        Add("edm-orbit", "EDM Orbit", TemplateCategory.Edm, AspectRatio.Landscape16x9,
            new Palette { Mode = Palette.PaletteMode.Gradient2, Primary = RGBA.FromHex("#00E5FF"), Secondary = RGBA.FromHex("#FF2E97") }, ["#000010", "#0B2A5B"],
            VisualizerType.SphericalField, Recipe.Layout.ArtworkRing, "bg-space-1-0");
        Add("edm-drop", "EDM Drop", TemplateCategory.Edm, AspectRatio.Portrait9x16,
            new Palette { Mode = Palette.PaletteMode.Gradient3, Primary = RGBA.FromHex("#FF006E"), Secondary = RGBA.FromHex("#FB5607"), Tertiary = RGBA.FromHex("#FFBE0B") }, ["#0B0C10", "#1F2833"],
            VisualizerType.Spectrum, Recipe.Layout.TitleOverBars);
        Add("edm-grid", "EDM Grid", TemplateCategory.Edm, AspectRatio.Landscape16x9,
            new Palette { Mode = Palette.PaletteMode.Gradient2, Primary = RGBA.FromHex("#09FBD3"), Secondary = RGBA.FromHex("#FE53BB") }, ["#170B3B", "#241734"],
            VisualizerType.Waveform, Recipe.Layout.LowerThird, "bg-retro-1-3");
        Add("edm-sphere", "EDM Sphere", TemplateCategory.Edm, AspectRatio.Square1x1,
            new Palette { Mode = Palette.PaletteMode.Gradient2, Primary = RGBA.FromHex("#4CC9F0"), Secondary = RGBA.FromHex("#F72585") }, ["#02010A", "#12002B"],
            VisualizerType.SphericalField, Recipe.Layout.ArtworkRing);
        // The three TrapRing recipes share the same palette and background stops and differ only
        // in aspect and catalog image. Each one supplies a BackgroundAssetId, which the TrapRing
        // branch in Build needs for its backdrop restyling.
        Add("edm-trap-halo", "Trap Halo", TemplateCategory.Edm, AspectRatio.Landscape16x9,
            new Palette { Mode = Palette.PaletteMode.Gradient3, Primary = RGBA.FromHex("#00E5FF"), Secondary = RGBA.FromHex("#F72585"), Tertiary = RGBA.FromHex("#B14AED") }, ["#05060F", "#12002B"],
            VisualizerType.Circle, Recipe.Layout.TrapRing, "bg-neonRain-2-0");
        Add("edm-trap-vertical", "Trap Halo Vertical", TemplateCategory.Edm, AspectRatio.Portrait9x16,
            new Palette { Mode = Palette.PaletteMode.Gradient3, Primary = RGBA.FromHex("#00E5FF"), Secondary = RGBA.FromHex("#F72585"), Tertiary = RGBA.FromHex("#B14AED") }, ["#05060F", "#12002B"],
            VisualizerType.Circle, Recipe.Layout.TrapRing, "bg-space-2-1");
        Add("edm-trap-ring", "Trap Ring", TemplateCategory.Edm, AspectRatio.Landscape16x9,
            new Palette { Mode = Palette.PaletteMode.Gradient3, Primary = RGBA.FromHex("#00E5FF"), Secondary = RGBA.FromHex("#F72585"), Tertiary = RGBA.FromHex("#B14AED") }, ["#05060F", "#12002B"],
            VisualizerType.Circle, Recipe.Layout.TrapRing, "bg-space-1-0");

        // ── Hip-hop / rap ──────────────────────────────────────────────
        Add("hiphop-gold", "Hip-hop Gold", TemplateCategory.Hiphop, AspectRatio.Landscape16x9,
            new Palette { Mode = Palette.PaletteMode.Gradient2, Primary = RGBA.FromHex("#FFD166"), Secondary = RGBA.FromHex("#F4A261") }, ["#101014", "#26262E"],
            VisualizerType.Spectrum, Recipe.Layout.TitleOverBars);
        Add("hiphop-concrete", "Hip-hop Concrete", TemplateCategory.Hiphop, AspectRatio.Portrait9x16,
            new Palette { Mode = Palette.PaletteMode.Solid, Primary = RGBA.FromHex("#F1FAEE") }, ["#1D1D1D", "#3C3C3C"],
            VisualizerType.Waveform, Recipe.Layout.LowerThird);
        Add("hiphop-chrome", "Hip-hop Chrome", TemplateCategory.Hiphop, AspectRatio.Landscape16x9,
            new Palette { Mode = Palette.PaletteMode.Gradient3, Primary = RGBA.FromHex("#E0E0E0"), Secondary = RGBA.FromHex("#9BA4B5"), Tertiary = RGBA.FromHex("#394867") }, ["#0B0C10", "#212A3E"],
            VisualizerType.Spectrum, Recipe.Layout.TitleOverBars, "bg-minimal-0-1");
        Add("hiphop-heat", "Hip-hop Heat", TemplateCategory.Hiphop, AspectRatio.Landscape16x9,
            new Palette { Mode = Palette.PaletteMode.Gradient2, Primary = RGBA.FromHex("#FF3864"), Secondary = RGBA.FromHex("#FF6C11") }, ["#2B0A3D", "#160F29"],
            VisualizerType.Circle, Recipe.Layout.ArtworkRing, "bg-retro-0-0");
        Add("hiphop-tape", "Hip-hop Tape", TemplateCategory.Hiphop, AspectRatio.Square1x1,
            new Palette { Mode = Palette.PaletteMode.Gradient2, Primary = RGBA.FromHex("#EB5E28"), Secondary = RGBA.FromHex("#F5D547") }, ["#252422", "#403D39"],
            VisualizerType.Spectrum, Recipe.Layout.LowerThird);
        Add("hiphop-noir", "Hip-hop Noir", TemplateCategory.Hiphop, AspectRatio.Landscape16x9,
            new Palette { Mode = Palette.PaletteMode.Solid, Primary = RGBA.FromHex("#FFFFFF") }, ["#000000", "#151515"],
            VisualizerType.Waveform, Recipe.Layout.TitleOverBars);

        // ── Acoustic / indie ───────────────────────────────────────────
        Add("acoustic-warm", "Acoustic Warm", TemplateCategory.Acoustic, AspectRatio.Landscape16x9,
            new Palette { Mode = Palette.PaletteMode.Gradient2, Primary = RGBA.FromHex("#F6BD60"), Secondary = RGBA.FromHex("#F5CAC3") }, ["#2F3E46", "#52796F"],
            VisualizerType.Waveform, Recipe.Layout.LowerThird);
        Add("acoustic-paper", "Acoustic Paper", TemplateCategory.Acoustic, AspectRatio.Square1x1,
            new Palette { Mode = Palette.PaletteMode.Solid, Primary = RGBA.FromHex("#354F52") }, ["#F4F1DE", "#E9C46A"],
            VisualizerType.Waveform, Recipe.Layout.TitleOverBars);
        Add("acoustic-forest", "Acoustic Forest", TemplateCategory.Acoustic, AspectRatio.Landscape16x9,
            new Palette { Mode = Palette.PaletteMode.Gradient2, Primary = RGBA.FromHex("#8FD694"), Secondary = RGBA.FromHex("#1B7A5A") }, ["#0B3D2E", "#1B7A5A"],
            VisualizerType.Circle, Recipe.Layout.ArtworkRing, "bg-nature-0-1");
        Add("acoustic-dawn", "Acoustic Dawn", TemplateCategory.Acoustic, AspectRatio.Portrait9x16,
            new Palette { Mode = Palette.PaletteMode.Gradient3, Primary = RGBA.FromHex("#FFDDD2"), Secondary = RGBA.FromHex("#E29578"), Tertiary = RGBA.FromHex("#006D77") }, ["#EDF6F9", "#83C5BE"],
            VisualizerType.Waveform, Recipe.Layout.LowerThird);
        Add("acoustic-hush", "Acoustic Hush", TemplateCategory.Acoustic, AspectRatio.Landscape16x9,
            new Palette { Mode = Palette.PaletteMode.Solid, Primary = RGBA.FromHex("#FFFFFF") }, ["#14213D", "#233554"],
            VisualizerType.ProgressBar, Recipe.Layout.LowerThird);
        Add("acoustic-ring", "Acoustic Ring", TemplateCategory.Acoustic, AspectRatio.Square1x1,
            new Palette { Mode = Palette.PaletteMode.Gradient2, Primary = RGBA.FromHex("#C08497"), Secondary = RGBA.FromHex("#F7AF9D") }, ["#1A1423", "#3D314A"],
            VisualizerType.Circle, Recipe.Layout.ArtworkRing);

        // ── Podcast / talk ─────────────────────────────────────────────
        Add("podcast-studio", "Podcast Studio", TemplateCategory.Podcast, AspectRatio.Landscape16x9,
            new Palette { Mode = Palette.PaletteMode.Gradient2, Primary = RGBA.FromHex("#4CC9F0"), Secondary = RGBA.FromHex("#4361EE") }, ["#0B132B", "#1C2541"],
            VisualizerType.Waveform, Recipe.Layout.Podcast);
        Add("podcast-warm", "Podcast Warm", TemplateCategory.Podcast, AspectRatio.Landscape16x9,
            new Palette { Mode = Palette.PaletteMode.Gradient2, Primary = RGBA.FromHex("#FFB4A2"), Secondary = RGBA.FromHex("#E5989B") }, ["#6D6875", "#B5838D"],
            VisualizerType.Waveform, Recipe.Layout.Podcast);
        Add("podcast-mono", "Podcast Mono", TemplateCategory.Podcast, AspectRatio.Landscape16x9,
            new Palette { Mode = Palette.PaletteMode.Solid, Primary = RGBA.FromHex("#F2F2F2") }, ["#101820", "#1F2833"],
            VisualizerType.ProgressBar, Recipe.Layout.Podcast);
        Add("podcast-square", "Podcast Square", TemplateCategory.Podcast, AspectRatio.Square1x1,
            new Palette { Mode = Palette.PaletteMode.Gradient2, Primary = RGBA.FromHex("#F2AA4C"), Secondary = RGBA.FromHex("#FFD166") }, ["#101820", "#232D3F"],
            VisualizerType.Spectrum, Recipe.Layout.Podcast);
        Add("podcast-vertical", "Podcast Vertical", TemplateCategory.Podcast, AspectRatio.Portrait9x16,
            new Palette { Mode = Palette.PaletteMode.Gradient2, Primary = RGBA.FromHex("#B8C0FF"), Secondary = RGBA.FromHex("#BBD0FF") }, ["#22223B", "#4A4E69"],
            VisualizerType.Waveform, Recipe.Layout.Podcast);
        Add("podcast-signal", "Podcast Signal", TemplateCategory.Podcast, AspectRatio.Landscape16x9,
            new Palette { Mode = Palette.PaletteMode.Gradient3, Primary = RGBA.FromHex("#06D6A0"), Secondary = RGBA.FromHex("#118AB2"), Tertiary = RGBA.FromHex("#073B4C") }, ["#073B4C", "#0B525B"],
            VisualizerType.Circle, Recipe.Layout.Podcast);

        // ── Lyric ──────────────────────────────────────────────────────
        Add("lyric-classic", "Lyric Classic", TemplateCategory.Lyric, AspectRatio.Landscape16x9,
            new Palette { Mode = Palette.PaletteMode.Solid, Primary = RGBA.FromHex("#FFFFFF") }, ["#0A0A12", "#1B1F3B"],
            VisualizerType.Spectrum, Recipe.Layout.LyricFocus);
        // The ids lyric-karaoke and lyric-scroll are matched literally in Build to choose the
        // lyric display mode, so renaming either one makes it fall back to line-by-line.
        Add("lyric-karaoke", "Lyric Karaoke", TemplateCategory.Lyric, AspectRatio.Landscape16x9,
            new Palette { Mode = Palette.PaletteMode.Gradient2, Primary = RGBA.FromHex("#FFD166"), Secondary = RGBA.FromHex("#EF476F") }, ["#073B4C", "#118AB2"],
            VisualizerType.Waveform, Recipe.Layout.LyricFocus);
        Add("lyric-scroll", "Lyric Scroll", TemplateCategory.Lyric, AspectRatio.Landscape16x9,
            new Palette { Mode = Palette.PaletteMode.Solid, Primary = RGBA.FromHex("#F1FAEE") }, ["#1D3557", "#457B9D"],
            VisualizerType.ProgressBar, Recipe.Layout.LyricFocus, "bg-abstract-1-2");
        Add("lyric-vertical", "Lyric Vertical", TemplateCategory.Lyric, AspectRatio.Portrait9x16,
            new Palette { Mode = Palette.PaletteMode.Gradient2, Primary = RGBA.FromHex("#FFFFFF"), Secondary = RGBA.FromHex("#B8C0FF") }, ["#12002B", "#3A0CA3"],
            VisualizerType.Spectrum, Recipe.Layout.LyricFocus);
        Add("lyric-neon", "Lyric Neon", TemplateCategory.Lyric, AspectRatio.Landscape16x9,
            new Palette { Mode = Palette.PaletteMode.Gradient2, Primary = RGBA.FromHex("#F72585"), Secondary = RGBA.FromHex("#4CC9F0") }, ["#02010A", "#0D0221"],
            VisualizerType.Circle, Recipe.Layout.LyricFocus, "bg-neonRain-2-1");
        Add("lyric-minimal", "Lyric Minimal", TemplateCategory.Lyric, AspectRatio.Square1x1,
            new Palette { Mode = Palette.PaletteMode.Solid, Primary = RGBA.FromHex("#101010") }, ["#FAFAFA", "#E5E5E5"],
            VisualizerType.ProgressBar, Recipe.Layout.LyricFocus);

        // Reached after all Add calls. Add is a local function declared below the return and
        // captures result, so it is usable only inside this method.
        return result;

        // A template carries its own multi-stop background treatment built from its hex stops.
        void Add(string id, string name, TemplateCategory category, AspectRatio aspect, Palette palette, string[] backgroundHexes, VisualizerType visualizer, Recipe.Layout layout, string? backgroundAssetId = null)
        {
            // The stop count picks the mode: three or more give Gradient3, exactly two give
            // Gradient2, and one gives Solid. Any stops beyond the third are ignored.
            var mode = backgroundHexes.Length >= 3 ? Palette.PaletteMode.Gradient3 :
                       backgroundHexes.Length == 2 ? Palette.PaletteMode.Gradient2 : Palette.PaletteMode.Solid;
            // Missing stops repeat the first one, so a single-stop array fills Primary, Secondary
            // and Tertiary with the same colour. An empty array fails when backgroundHexes[0] is
            // read, so at least one stop is required.
            var backgroundPalette = new Palette
            {
                Mode = mode,
                Primary = RGBA.FromHex(backgroundHexes[0]),
                Secondary = RGBA.FromHex(backgroundHexes.Length > 1 ? backgroundHexes[1] : backgroundHexes[0]),
                Tertiary = RGBA.FromHex(backgroundHexes.Length > 2 ? backgroundHexes[2] : backgroundHexes[0])
            };
            // Every recipe gets the same 25 angle on its background gradient. The content palette
            // passed in is stored unchanged and later colours the visualizer and text layers.
            result.Add(new Recipe
            {
                Id = id,
                Name = name,
                Category = category,
                Aspect = aspect,
                Palette = palette,
                Background = new BackgroundContent { Palette = backgroundPalette, Angle = 25 },
                Visualizer = visualizer,
                LayoutKind = layout,
                BackgroundAssetId = backgroundAssetId
            });
        }
    }

    // ── Construction ────────────────────────────────────────────────────────
    private static Project Build(Recipe recipe)
    {
        // A new Guid per build keeps every project distinct, while TemplateId links it back to the
        // stable recipe id.
        var project = new Project
        {
            Id = Guid.NewGuid(),
            Name = recipe.Name,
            AspectRatio = recipe.Aspect,
            Background = recipe.Background,
            TemplateId = recipe.Id
        };

        // Layers are appended in a fixed order for each layout. When an image layer exists it is
        // the first entry, and the TrapRing branch depends on that.
        var layers = new List<Layer>();

        // Catalog background image (abstract/retro/nature/neonRain/space/minimal/smoke/gradient).
        if (recipe.BackgroundAssetId != null)
        {
            // Baseline image treatment: the image fills the canvas with Dim 0.35, Blur 0.02 and
            // KenBurnsIn motion. The TrapRing branch later overrides dim, blur and motion on this
            // same object.
            var image = new ImageContent
            {
                Media = MediaReference.Catalog(recipe.BackgroundAssetId, ""),
                FitMode = MediaFitMode.FillCanvas,
                Adjustments = new ImageAdjustments { Dim = 0.35f, Blur = 0.02f },
                Motion = StillMotion.KenBurnsIn
            };
            // Added before the layout switch, so when present it is the only layer in the list at
            // the moment the switch starts.
            layers.Add(new Layer { Name = "Background", Content = image });
        }

        // Visualizer.
        var visualizer = new VisualizerContent
        {
            Type = recipe.Visualizer,
            Palette = recipe.Palette
        };
        // Spectrum settings are applied to every recipe, even when the visualizer type is not
        // Spectrum. EDM gets 96 bars and every other category gets 64.
        visualizer.Spectrum.BarCount = recipe.Category == TemplateCategory.Edm ? 96 : 64;
        // Hip-hop bars get a corner radius of 0.15, against 0.6 for all other categories.
        visualizer.Spectrum.CornerRadius = recipe.Category == TemplateCategory.Hiphop ? 0.15f : 0.6f;
        // Category-level reactivity: EDM follows the bass band at sensitivity 1.25, and every
        // other category follows the full range at 1.0, both with smoothing 0.35. LyricFocus later
        // changes this object's Sensitivity, and TrapRing replaces the object entirely.
        visualizer.Reactivity = new Reactivity
        {
            Band = recipe.Category == TemplateCategory.Edm ? ReactiveBand.Bass : ReactiveBand.FullRange,
            Sensitivity = recipe.Category == TemplateCategory.Edm ? 1.25f : 1f,
            Smoothing = 0.35f
        };

        // Each case appends its own layers around the one shared visualizer object. A layout
        // without a case here leaves the project with at most the image layer.
        switch (recipe.LayoutKind)
        {
            case Recipe.Layout.TitleOverBars:
                // TitleLayer sizes the box as font size × 1.6, so 0.09 gives a box 0.144 tall at y
                // 0.34, with the subtitle following at 0.45.
                layers.Add(TitleLayer("SONG TITLE", recipe.Palette, 0.34, 0.09, true));
                layers.Add(SubtitleLayer("Artist Name", recipe.Palette, 0.45));
                // The visualizer is placed at a larger y (0.72) than the title and subtitle and
                // spans 0.86 of the width.
                layers.Add(new Layer
                {
                    Name = VisualizerName(recipe.Visualizer),
                    Content = visualizer,
                    Transform = new LayerTransform
                    {
                        Position = new NormalizedPoint(0.5, 0.72),
                        Size = new NormalizedSize(0.86, 0.3)
                    }
                });
                break;

            case Recipe.Layout.ArtworkRing:
                // Artwork is shown inside the ring at inner radius 0.5. These Circle settings are
                // also applied when the type is SphericalField, as in edm-orbit and edm-sphere.
                visualizer.Circle.ShowsArtwork = true;
                visualizer.Circle.InnerRadius = 0.5f;
                // Square 0.6 × 0.6 box at y 0.45, with the title at 0.82 and the subtitle at 0.9
                // placed after it.
                layers.Add(new Layer
                {
                    Name = VisualizerName(recipe.Visualizer),
                    Content = visualizer,
                    Transform = new LayerTransform
                    {
                        Position = new NormalizedPoint(0.5, 0.45),
                        Size = new NormalizedSize(0.6, 0.6)
                    }
                });
                layers.Add(TitleLayer("SONG TITLE", recipe.Palette, 0.82, 0.07, true));
                layers.Add(SubtitleLayer("Artist Name", recipe.Palette, 0.9));
                break;

            case Recipe.Layout.LowerThird:
                // The visualizer takes a 0.92 × 0.42 band at y 0.5, and the title, subtitle and
                // progress bar follow at y 0.79, 0.87 and 0.94.
                layers.Add(new Layer
                {
                    Name = VisualizerName(recipe.Visualizer),
                    Content = visualizer,
                    Transform = new LayerTransform
                    {
                        Position = new NormalizedPoint(0.5, 0.5),
                        Size = new NormalizedSize(0.92, 0.42)
                    }
                });
                layers.Add(TitleLayer("SONG TITLE", recipe.Palette, 0.79, 0.075, true));
                layers.Add(SubtitleLayer("Artist Name", recipe.Palette, 0.87));
                // This progress layer is added regardless of the recipe's visualizer. For
                // lofi-study and acoustic-hush, whose main visualizer is also ProgressBar, the
                // project ends up with two progress-bar layers.
                layers.Add(ProgressLayer(recipe.Palette, 0.94));
                break;

            case Recipe.Layout.LyricFocus:
                // Changes the Reactivity object assigned above. No Lyric recipe is EDM, so the
                // effective change is sensitivity 1.0 to 0.7 on the full range band.
                visualizer.Reactivity.Sensitivity = 0.7f;
                // The visualizer becomes a thin 0.9 × 0.18 strip at y 0.86 with 0.7 opacity, while
                // the lyrics take the middle of the frame.
                layers.Add(new Layer
                {
                    Name = VisualizerName(recipe.Visualizer),
                    Content = visualizer,
                    Transform = new LayerTransform
                    {
                        Position = new NormalizedPoint(0.5, 0.86),
                        Size = new NormalizedSize(0.9, 0.18)
                    },
                    Opacity = 0.7
                });
                // The display mode is picked by exact recipe id: lyric-karaoke gives Karaoke,
                // lyric-scroll gives VerticalScroll, and the other lyric ids (classic, vertical,
                // neon, minimal) give LineByLine. The palette's secondary colour is reused as the
                // karaoke highlight.
                var lyricsContent = new LyricsContent
                {
                    Style = new TextStyle { Color = recipe.Palette.Primary, FontSize = 0.075, Shadow = new ShadowStyle { IsEnabled = true } },
                    Mode = recipe.Id == "lyric-karaoke" ? LyricDisplayMode.Karaoke : recipe.Id == "lyric-scroll" ? LyricDisplayMode.VerticalScroll : LyricDisplayMode.LineByLine,
                    KaraokeHighlight = recipe.Palette.Secondary
                };
                // Lyrics occupy a 0.86 × 0.4 block at y 0.48, between the attribution line and the
                // visualizer strip.
                layers.Add(new Layer
                {
                    Name = "Lyrics",
                    Content = lyricsContent,
                    Transform = new LayerTransform
                    {
                        Position = new NormalizedPoint(0.5, 0.48),
                        Size = new NormalizedSize(0.86, 0.4)
                    }
                });
                // A single combined artist-and-title subtitle goes at y 0.12 and stands in for the
                // separate title layer that the other layouts use.
                layers.Add(SubtitleLayer("Artist — Song Title", recipe.Palette, 0.12));
                break;

            case Recipe.Layout.Podcast:
                // The show name and episode label come first at y 0.28 and 0.38, followed by the
                // visualizer at 0.6 and the progress bar at 0.86.
                layers.Add(TitleLayer("PODCAST NAME", recipe.Palette, 0.28, 0.075, true));
                layers.Add(SubtitleLayer("Episode 01", recipe.Palette, 0.38));
                layers.Add(new Layer
                {
                    Name = VisualizerName(recipe.Visualizer),
                    Content = visualizer,
                    Transform = new LayerTransform
                    {
                        Position = new NormalizedPoint(0.5, 0.6),
                        Size = new NormalizedSize(0.8, 0.24)
                    }
                });
                // For podcast-mono, whose visualizer is ProgressBar, this adds a second
                // progress-bar layer below the first.
                layers.Add(ProgressLayer(recipe.Palette, 0.86));
                break;

            // Only the catalog image layer can exist before the switch, so the last layer is the
            // backdrop whenever a BackgroundAssetId was given. Without one, the pattern match
            // fails and the restyling is skipped.
            case Recipe.Layout.TrapRing:
                // Darkened background image that pumps with the beat.
                if (layers.Count > 0 && layers[^1].Content is ImageContent trapBackdrop)
                {
                    // These values replace the 0.35 dim and 0.02 blur set at construction, and the
                    // motion changes from KenBurnsIn to PulseToBeat at intensity 0.9.
                    trapBackdrop.Adjustments.Dim = 0.45f;
                    trapBackdrop.Adjustments.Blur = 0.05f;
                    trapBackdrop.Motion = StillMotion.PulseToBeat;
                    trapBackdrop.MotionIntensity = 0.9f;
                }

                // A spherical particle nebula forms the backdrop around the artwork.
                var cloud = new VisualizerContent { Type = VisualizerType.SphericalField, Palette = recipe.Palette };
                // The cloud is a separate VisualizerContent, so its spherical settings and its
                // mid-band reactivity at 1.2 leave the main ring visualizer untouched.
                cloud.Spherical.Density = 1400;
                cloud.Spherical.RotationSpeed = 8;
                cloud.Spherical.Displacement = 0.45f;
                cloud.Spherical.ParticleSize = 0.004f;
                cloud.Reactivity = new Reactivity { Band = ReactiveBand.Mid, Sensitivity = 1.2f, Smoothing = 0.35f };
                // Full-frame 1.0 × 1.0 layer at 0.55 opacity, named through VisualizerName for
                // SphericalField whatever the recipe's own visualizer type is.
                layers.Add(new Layer
                {
                    Name = VisualizerName(VisualizerType.SphericalField),
                    Content = cloud,
                    Opacity = 0.55,
                    Transform = new LayerTransform { Position = new NormalizedPoint(0.5, 0.5), Size = new NormalizedSize(1.0, 1.0) }
                });

                // Bold circular spectrum around the centred artwork.
                visualizer.Circle.ShowsArtwork = true;
                // The inner radius matches the ArtworkRing layout; the ray length, count,
                // thickness and rotation are set only in this branch.
                visualizer.Circle.InnerRadius = 0.5f;
                visualizer.Circle.RayLength = 0.5f;
                visualizer.Circle.RayCount = 120;
                visualizer.Circle.RayThickness = 0.85f;
                visualizer.Circle.RotationSpeed = 3;
                // Replaces the category reactivity (bass, 1.25, smoothing 0.35 for EDM) with a
                // stronger bass response at 1.6 and less smoothing at 0.28.
                visualizer.Reactivity = new Reactivity { Band = ReactiveBand.Bass, Sensitivity = 1.6f, Smoothing = 0.28f };
                // Portrait frames get a 0.98 × 0.56 box and landscape gets 0.58 × 0.58. The three
                // TrapRing recipes are either landscape or portrait, so no square case arises.
                layers.Add(new Layer
                {
                    Name = VisualizerName(recipe.Visualizer),
                    Content = visualizer,
                    Transform = new LayerTransform
                    {
                        Position = new NormalizedPoint(0.5, 0.42),
                        Size = recipe.Aspect == AspectRatio.Portrait9x16 ? new NormalizedSize(0.98, 0.56) : new NormalizedSize(0.58, 0.58)
                    }
                });

                // Bloom that pulses on the beat.
                layers.Add(new Layer
                {
                    Name = "Bloom",
                    Content = new EffectContent
                    {
                        EffectKind = EffectKind.Bloom,
                        Intensity = 0.6f,
                        Reactivity = new Reactivity { Band = ReactiveBand.Bass, Sensitivity = 1.4f }
                    }
                });

                // The wordmark, title and subtitle stack at y 0.80, 0.885 and 0.94. The title font
                // here is 0.045, smaller than the 0.07 to 0.09 used in the other layouts.
                layers.Add(WordmarkLayer("JALTEDEX", recipe.Palette, 0.80));
                layers.Add(TitleLayer("SONG TITLE", recipe.Palette, 0.885, 0.045, true));
                layers.Add(SubtitleLayer("Artist Name", recipe.Palette, 0.94));

                // Whole-frame beat shake.
                layers.Add(new Layer
                {
                    Name = "Shake to the beat",
                    Content = new EffectContent
                    {
                        EffectKind = EffectKind.Shake,
                        Intensity = 0.35f,
                        Reactivity = new Reactivity { Band = ReactiveBand.Bass, Sensitivity = 1.5f }
                    }
                });
                // The bloom and shake layers are created without a Transform, so they keep
                // whatever Layer's default transform is.
                break;
        }

        // The finished list is assigned once at the end, so the project receives every layer in
        // its final order.
        project.Layers = layers;
        return project;
    }

    /// <summary>
    /// Maps each visualizer type to a layer name, and any unlisted type throws
    /// ArgumentOutOfRangeException. A new VisualizerType used by a recipe must be added here before
    /// Build can run.
    /// </summary>
    private static string VisualizerName(VisualizerType type) => type switch
    {
        VisualizerType.Spectrum => "Spectrum",
        VisualizerType.Waveform => "Waveform",
        VisualizerType.Circle => "Circle",
        VisualizerType.SphericalField => "Spherical Field",
        VisualizerType.ProgressBar => "Progress Bar",
        _ => throw new ArgumentOutOfRangeException(nameof(type))
    };

    /// <summary>
    /// Slide-up title in the primary colour with 0.04 tracking and a shadow. The box height is the
    /// font size times 1.6, so 0.075 gives 0.12, at a fixed width of 0.9. Every caller passes bold
    /// as true.
    /// </summary>
    private static Layer TitleLayer(string text, Palette palette, double y, double size, bool bold)
    {
        var content = new TextContent
        {
            Text = text,
            Style = new TextStyle
            {
                FontSize = size,
                IsBold = bold,
                Color = palette.Primary,
                Tracking = 0.04,
                Shadow = new ShadowStyle { IsEnabled = true }
            },
            InAnimation = TextAnimation.SlideUp,
            AnimationDuration = 0.8
        };
        return new Layer
        {
            Name = "Title",
            Content = content,
            Transform = new LayerTransform
            {
                Position = new NormalizedPoint(0.5, y),
                Size = new NormalizedSize(0.9, size * 1.6)
            }
        };
    }

    /// <summary>Bold kinetic wordmark that tracks the beat.</summary>
    private static Layer WordmarkLayer(string text, Palette palette, double y)
    {
        // Styled like TitleLayer but with a fixed 0.075 size, wider 0.16 tracking and bass-driven
        // pulse 0.06 and glow 0.5. Shake is explicitly set to 0.
        var content = new TextContent
        {
            Text = text,
            Style = new TextStyle
            {
                FontSize = 0.075,
                IsBold = true,
                Color = palette.Primary,
                Tracking = 0.16,
                Shadow = new ShadowStyle { IsEnabled = true }
            },
            InAnimation = TextAnimation.SlideUp,
            AnimationDuration = 0.8,
            Reactivity = new TextReactivity
            {
                IsEnabled = true,
                Band = ReactiveBand.Bass,
                Pulse = 0.06,
                Shake = 0,
                Glow = 0.5
            }
        };
        // The layer is named Title just like TitleLayer's layers, so a TrapRing project holds two
        // layers named Title, with the wordmark first.
        return new Layer
        {
            Name = "Title",
            Content = content,
            Transform = new LayerTransform
            {
                Position = new NormalizedPoint(0.5, y),
                Size = new NormalizedSize(0.9, 0.12)
            }
        };
    }

    private static Layer SubtitleLayer(string text, Palette palette, double y)
    {
        // Subtitles use the secondary colour at 0.92 alpha, are not bold, and fade in over 1.0,
        // compared with the title's 0.8 slide-up.
        var content = new TextContent
        {
            Text = text,
            Style = new TextStyle
            {
                FontSize = 0.04,
                IsBold = false,
                Color = palette.Secondary.WithAlpha(0.92f),
                Tracking = 0.08
            },
            InAnimation = TextAnimation.Fade,
            AnimationDuration = 1.0
        };
        // The box is a fixed 0.8 × 0.07 at x 0.5 whatever the text length; callers vary only the y
        // position.
        return new Layer
        {
            Name = "Subtitle",
            Content = content,
            Transform = new LayerTransform
            {
                Position = new NormalizedPoint(0.5, y),
                Size = new NormalizedSize(0.8, 0.07)
            }
        };
    }

    private static Layer ProgressLayer(Palette palette, double y)
    {
        // Thin progress-bar visualizer in the recipe palette with thickness 0.35 inside a 0.8 ×
        // 0.03 strip. No Reactivity is assigned here, unlike the main visualizer.
        var progress = new VisualizerContent { Type = VisualizerType.ProgressBar, Palette = palette };
        progress.Progress.Thickness = 0.35f;
        return new Layer
        {
            Name = "Progress Bar",
            Content = progress,
            Transform = new LayerTransform
            {
                Position = new NormalizedPoint(0.5, y),
                Size = new NormalizedSize(0.8, 0.03)
            }
        };
    }
}
