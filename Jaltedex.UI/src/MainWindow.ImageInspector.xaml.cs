/*
 * Builds the image-layer part of the inspector as a StackPanel of buttons, flyout menus and
 * numeric fields, all seeded from the ImageContent snapshot passed in. Each control writes back
 * through _editor.UpdateLayer with the layer's id. Each edit lambda checks that the layer still
 * holds ImageContent before it writes, and numeric input is clamped into a fixed range first.
 * Whether the optional rows (border colour, motion intensity) appear is decided from the snapshot
 * when the section is built. The static label helpers turn enum values into localized strings
 * through Strings.Get and fall back to the enum name for any value they don't list.
 */
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;

using Jaltedex.Automation;
using Jaltedex.Core.Audio;
using Jaltedex.Core.Export;
using Jaltedex.Editor;
using Jaltedex.Model;
using Jaltedex.Persistence;
using Jaltedex.Services;

using Windows.Graphics;
using Windows.Graphics.DirectX;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.UI;

namespace Jaltedex.UI;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Builds the per-layer image inspector section: replace action, fit mode dropdown,
    /// artwork toggle, corner radius, border width/color, the photo adjustment stack
    /// (filter / brightness / contrast / saturation / blur / dim) and the still motion.
    /// </summary>
    private StackPanel BuildImageSection(ImageContent content, Guid layerId)
    {
        var section = new StackPanel { Spacing = 8, Margin = new Thickness(0, 8, 0, 0) };

        section.Children.Add(new TextBlock
        {
            Text = Jaltedex.Services.Strings.Get("layer.kind.image"),
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            FontSize = 12,
            Margin = new Thickness(0, 4, 0, 0),
        });

        // The file name is shown dimmed and is cut with a character-level ellipsis when it is
        // wider than the panel allows.
        section.Children.Add(new TextBlock
        {
            Text = content.Media.FileName,
            FontSize = 11,
            Opacity = 0.7,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });

        var replaceButton = new Button { Content = Jaltedex.Services.Strings.Get("inspector.replaceImage"), AllowFocusOnInteraction = false };
        // The target is looked up by layerId when the click happens, not captured as the content
        // object, so the replace acts on whatever layer holds that id at that moment.
        replaceButton.Click += async (_, _) => await ReplaceLayerImageAsync(layerId);
        section.Children.Add(replaceButton);

        // Fit-mode dropdown — Fit / Fill Canvas / Stretch.
        var fitModeButton = new Button { Content = FitModeLabel(content.FitMode), AllowFocusOnInteraction = false };
        var fitFlyout = new MenuFlyout();
        // A fixed array sets which fit modes are offered and their menu order. Because each
        // foreach iteration gets its own variable, every item's click lambda captures its own
        // mode.
        foreach (var mode in new[] { MediaFitMode.Fit, MediaFitMode.FillCanvas, MediaFitMode.Stretch })
        {
            var item = new MenuFlyoutItem { Text = FitModeLabel(mode) };
            // If _editor is null the click does nothing. If the layer's content is no longer
            // ImageContent, the update runs but changes nothing.
            item.Click += (_, _) => _editor?.UpdateLayer(layerId, l =>
            {
                if (l.Content is ImageContent ic) ic.FitMode = mode;
            });
            fitFlyout.Items.Add(item);
        }
        fitModeButton.Flyout = fitFlyout;
        section.Children.Add(fitModeButton);

        var artworkButton = new Button
        {
            Content = (content.IsArtwork ? "✓ " : "☐ ") + Jaltedex.Services.Strings.Get("inspector.isArtwork"),
            AllowFocusOnInteraction = false,
        };
        // The toggle flips the layer's current IsArtwork at update time, not the snapshot value.
        // The ✓/☐ label, however, reflects the snapshot the section was built from.
        artworkButton.Click += (_, _) => _editor?.UpdateLayer(layerId, l =>
        {
            if (l.Content is ImageContent ic) ic.IsArtwork = !ic.IsArtwork;
        });
        section.Children.Add(artworkButton);

        // Corner radius is clamped to 0..1 and stored as float, so entering 1.5 stores 1.
        section.Children.Add(BuildNumericField(
            Jaltedex.Services.Strings.Get("inspector.cornerRadius"), content.CornerRadius, layerId,
            (l, v) => { if (l.Content is ImageContent ic) ic.CornerRadius = (float)Math.Clamp(v, 0, 1.0); },
            width: DefaultNumericFieldWidth));

        // Border — stroke width + R/G/B edge colour. Each colour field keeps the other channels
        // and the alpha as they are.
        section.Children.Add(BuildNumericField(
            Jaltedex.Services.Strings.Get("inspector.borderWidth"), content.BorderWidth, layerId,
            (l, v) => { if (l.Content is ImageContent ic) ic.BorderWidth = (float)Math.Clamp(v, 0, 0.05); },
            width: DefaultNumericFieldWidth));

        // Border width input is clamped to 0..0.05, so 0.2 stores 0.05. The colour row is added
        // only when the snapshot width is above zero, and this check runs once, when the section
        // is built.
        if (content.BorderWidth > 0)
        {
            var colorRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            // Each channel field rebuilds the RGBA from the layer's current other channels and
            // alpha at update time. For example, with a colour of (0.2, 0.4, 0.6, 1), entering 1.3
            // for R stores (1, 0.4, 0.6, 1).
            colorRow.Children.Add(BuildNumericField("R", content.BorderColor.R, layerId,
                (l, v) => { if (l.Content is ImageContent ic) ic.BorderColor = new RGBA((float)Math.Clamp(v, 0, 1), ic.BorderColor.G, ic.BorderColor.B, ic.BorderColor.A); },
                width: ThreeUpNumericFieldWidth));
            colorRow.Children.Add(BuildNumericField("G", content.BorderColor.G, layerId,
                (l, v) => { if (l.Content is ImageContent ic) ic.BorderColor = new RGBA(ic.BorderColor.R, (float)Math.Clamp(v, 0, 1), ic.BorderColor.B, ic.BorderColor.A); },
                width: ThreeUpNumericFieldWidth));
            colorRow.Children.Add(BuildNumericField("B", content.BorderColor.B, layerId,
                (l, v) => { if (l.Content is ImageContent ic) ic.BorderColor = new RGBA(ic.BorderColor.R, ic.BorderColor.G, (float)Math.Clamp(v, 0, 1), ic.BorderColor.A); },
                width: ThreeUpNumericFieldWidth));
            section.Children.Add(colorRow);
        }

        section.Children.Add(new TextBlock
        {
            Text = Jaltedex.Services.Strings.Get("inspector.adjustments"),
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            FontSize = 12,
            Margin = new Thickness(0, 4, 0, 0),
        });

        // Filter selector — one entry per ImageFilter preset.
        var filterButton = new Button { Content = FilterLabel(content.Adjustments.Filter), AllowFocusOnInteraction = false };
        var filterFlyout = new MenuFlyout();
        // Enum.GetValues lists every ImageFilter value in declaration order. A value that
        // FilterLabel does not name still gets an entry, labelled with its enum name.
        foreach (var filter in Enum.GetValues<ImageFilter>())
        {
            var item = new MenuFlyoutItem { Text = FilterLabel(filter) };
            item.Click += (_, _) => _editor?.UpdateLayer(layerId, l =>
            {
                if (l.Content is ImageContent ic) ic.Adjustments.Filter = filter;
            });
            filterFlyout.Items.Add(item);
        }
        filterButton.Flyout = filterFlyout;
        section.Children.Add(filterButton);

        // Brightness, contrast and saturation are signed and clamped to -1..1, so entering -3 for
        // brightness stores -1.
        section.Children.Add(BuildNumericField(Jaltedex.Services.Strings.Get("inspector.brightness"), content.Adjustments.Brightness, layerId,
            (l, v) => { if (l.Content is ImageContent ic) ic.Adjustments.Brightness = (float)Math.Clamp(v, -1, 1); },
            width: DefaultNumericFieldWidth));
        section.Children.Add(BuildNumericField(Jaltedex.Services.Strings.Get("inspector.contrast"), content.Adjustments.Contrast, layerId,
            (l, v) => { if (l.Content is ImageContent ic) ic.Adjustments.Contrast = (float)Math.Clamp(v, -1, 1); },
            width: DefaultNumericFieldWidth));
        section.Children.Add(BuildNumericField(Jaltedex.Services.Strings.Get("inspector.saturation"), content.Adjustments.Saturation, layerId,
            (l, v) => { if (l.Content is ImageContent ic) ic.Adjustments.Saturation = (float)Math.Clamp(v, -1, 1); },
            width: DefaultNumericFieldWidth));
        // Blur and dim are clamped to 0..1, so a negative entry stores 0 and 2 stores 1.
        section.Children.Add(BuildNumericField(Jaltedex.Services.Strings.Get("inspector.blur"), content.Adjustments.Blur, layerId,
            (l, v) => { if (l.Content is ImageContent ic) ic.Adjustments.Blur = (float)Math.Clamp(v, 0, 1); },
            width: DefaultNumericFieldWidth));
        section.Children.Add(BuildNumericField(Jaltedex.Services.Strings.Get("inspector.dim"), content.Adjustments.Dim, layerId,
            (l, v) => { if (l.Content is ImageContent ic) ic.Adjustments.Dim = (float)Math.Clamp(v, 0, 1); },
            width: DefaultNumericFieldWidth));

        // Image motion — same dropdown pattern as the fit-mode selector above: a Button with
        // an attached MenuFlyout. The intensity field is only added while motion is not None,
        // since there's nothing for it to drive.
        var motionButton = new Button { Content = MotionLabel(content.Motion), AllowFocusOnInteraction = false };
        var motionFlyout = new MenuFlyout();
        // This fixed list sets which motions the menu offers and in what order; a StillMotion
        // value left out of it cannot be chosen here.
        foreach (var motion in new[]
        {
            StillMotion.None,
            StillMotion.KenBurnsIn,
            StillMotion.KenBurnsOut,
            StillMotion.Sway,
            StillMotion.SlowRotate,
            StillMotion.PulseToBeat,
        })
        {
            var item = new MenuFlyoutItem { Text = MotionLabel(motion) };
            item.Click += (_, _) => _editor?.UpdateLayer(layerId, l =>
            {
                if (l.Content is ImageContent ic) ic.Motion = motion;
            });
            motionFlyout.Items.Add(item);
        }
        motionButton.Flyout = motionFlyout;
        section.Children.Add(motionButton);

        if (content.Motion != StillMotion.None)
        {
            // Motion intensity is clamped to 0..1. The field's presence depends on the snapshot's
            // Motion, not on the value picked from the menu afterwards.
            section.Children.Add(BuildNumericField(Jaltedex.Services.Strings.Get("inspector.motionIntensity"), content.MotionIntensity, layerId,
                (l, v) => { if (l.Content is ImageContent ic) ic.MotionIntensity = (float)Math.Clamp(v, 0, 1); },
                width: DefaultNumericFieldWidth));
        }

        return section;
    }

    /// <summary>
    /// Maps each listed StillMotion to its localized label, and any other value to its enum name.
    /// </summary>
    private static string MotionLabel(StillMotion motion) => motion switch
    {
        StillMotion.None => Jaltedex.Services.Strings.Get("motion.none"),
        StillMotion.KenBurnsIn => Jaltedex.Services.Strings.Get("motion.kenBurnsIn"),
        StillMotion.KenBurnsOut => Jaltedex.Services.Strings.Get("motion.kenBurnsOut"),
        StillMotion.Sway => Jaltedex.Services.Strings.Get("motion.sway"),
        StillMotion.SlowRotate => Jaltedex.Services.Strings.Get("motion.slowRotate"),
        StillMotion.PulseToBeat => Jaltedex.Services.Strings.Get("motion.pulseToBeat"),
        _ => motion.ToString(),
    };

    /// <summary>
    /// Maps each listed ReactiveBand to its localized label, and any other value to its enum name.
    /// </summary>
    private static string BandLabel(ReactiveBand band) => band switch
    {
        ReactiveBand.FullRange => Jaltedex.Services.Strings.Get("band.fullRange"),
        ReactiveBand.Bass => Jaltedex.Services.Strings.Get("band.bass"),
        ReactiveBand.Mid => Jaltedex.Services.Strings.Get("band.mid"),
        ReactiveBand.Treble => Jaltedex.Services.Strings.Get("band.treble"),
        _ => band.ToString(),
    };

    /// <summary>
    /// Maps each listed LyricDisplayMode to its localized label, and any other value to its enum
    /// name.
    /// </summary>
    private static string LyricModeLabel(LyricDisplayMode mode) => mode switch
    {
        LyricDisplayMode.LineByLine => Jaltedex.Services.Strings.Get("lyrics.mode.lineByLine"),
        LyricDisplayMode.Karaoke => Jaltedex.Services.Strings.Get("lyrics.mode.karaoke"),
        LyricDisplayMode.VerticalScroll => Jaltedex.Services.Strings.Get("lyrics.mode.verticalScroll"),
        _ => mode.ToString(),
    };

    /// <summary>
    /// Maps each listed ImageFilter to its localized label. The fallback gives its enum name to
    /// filters that are enumerated in the adjustment menu but not listed here.
    /// </summary>
    private static string FilterLabel(ImageFilter filter) => filter switch
    {
        ImageFilter.None => Jaltedex.Services.Strings.Get("filter.none"),
        ImageFilter.Mono => Jaltedex.Services.Strings.Get("filter.mono"),
        ImageFilter.Noir => Jaltedex.Services.Strings.Get("filter.noir"),
        ImageFilter.Vintage => Jaltedex.Services.Strings.Get("filter.vintage"),
        ImageFilter.Warm => Jaltedex.Services.Strings.Get("filter.warm"),
        ImageFilter.Cool => Jaltedex.Services.Strings.Get("filter.cool"),
        ImageFilter.Fade => Jaltedex.Services.Strings.Get("filter.fade"),
        ImageFilter.Vivid => Jaltedex.Services.Strings.Get("filter.vivid"),
        ImageFilter.Sepia => Jaltedex.Services.Strings.Get("filter.sepia"),
        ImageFilter.Cyberpunk => Jaltedex.Services.Strings.Get("filter.cyberpunk"),
        ImageFilter.Sunset => Jaltedex.Services.Strings.Get("filter.sunset"),
        ImageFilter.Forest => Jaltedex.Services.Strings.Get("filter.forest"),
        ImageFilter.Dreamy => Jaltedex.Services.Strings.Get("filter.dreamy"),
        ImageFilter.Matte => Jaltedex.Services.Strings.Get("filter.matte"),
        ImageFilter.CrossProcess => Jaltedex.Services.Strings.Get("filter.crossProcess"),
        ImageFilter.Infrared => Jaltedex.Services.Strings.Get("filter.infrared"),
        _ => filter.ToString(),
    };

    /// <summary>
    /// Maps each listed MediaFitMode to its localized label. The order of cases here has no effect
    /// on the menu, whose order comes from the array in BuildImageSection.
    /// </summary>
    private static string FitModeLabel(MediaFitMode mode) => mode switch
    {
        MediaFitMode.FillCanvas => Jaltedex.Services.Strings.Get("media.fit.fillCanvas"),
        MediaFitMode.Fit => Jaltedex.Services.Strings.Get("media.fit.fit"),
        MediaFitMode.Stretch => Jaltedex.Services.Strings.Get("media.fit.stretch"),
        _ => mode.ToString(),
    };
}
