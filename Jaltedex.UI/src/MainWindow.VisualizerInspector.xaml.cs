/*
 * Builds the inspector panel for one visualizer layer: a type picker, preset controls, reactivity
 * and palette settings, then a block of settings for the layer's current visualizer type. Every
 * control takes its starting value from the VisualizerContent passed in, but every edit goes
 * through _editor.UpdateLayer with the layer id. Edits therefore apply to whatever content that
 * layer holds when the user acts, not to the snapshot. Each edit first checks that the layer's
 * content is still a VisualizerContent and does nothing otherwise. Numeric inputs are clamped to
 * fixed ranges before they are stored, and which type-specific block appears is decided once, when
 * the panel is built.
 */
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using System;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Pickers;
using Jaltedex.Core.Audio;
using Jaltedex.Model;
using Jaltedex.Persistence;
using Jaltedex.Services;
using WinRT.Interop;
using PaletteMode = Jaltedex.Model.Palette.PaletteMode;

namespace Jaltedex.UI;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Returns a new StackPanel on each call. content only supplies the values shown initially,
    /// while layerId is captured by every handler so that later edits reach that layer.
    /// </summary>
    private Microsoft.UI.Xaml.Controls.StackPanel BuildVisualizerSection(VisualizerContent content, Guid layerId)
    {
        // Spacing separates the stacked controls, and the top margin separates this section from
        // whatever the caller places above it.
        var panel = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 8, Margin = new Thickness(0, 8, 0, 0) };

        // The hint starts empty and is handed to the presets builder before it is added to the
        // panel, so it appears directly below the presets section that receives it.
        var hint = new Microsoft.UI.Xaml.Controls.TextBlock
        {
            Text = string.Empty,
            TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap,
            Foreground = new SolidColorBrush(Microsoft.UI.Colors.Orange),
            Opacity = 0.9,
            FontSize = 12,
        };

        // The button shows the type from the build-time snapshot. Picking an item updates the
        // model but does not change this label here.
        var typeButton = new Microsoft.UI.Xaml.Controls.Button { Content = VisualizerTypeLabel(content.Type) };
        // With this off, clicking the button does not take keyboard focus from the control that
        // had it. The same setting is used on every picker button below.
        typeButton.AllowFocusOnInteraction = false;
        var typeFlyout = new Microsoft.UI.Xaml.Controls.MenuFlyout();
        // Only these five types are offered. Any other VisualizerType value falls through to the
        // Spectrum branch further down.
        foreach (var type in new[] { VisualizerType.Spectrum, VisualizerType.Waveform, VisualizerType.Circle, VisualizerType.SphericalField, VisualizerType.ProgressBar })
        {
            var item = new Microsoft.UI.Xaml.Controls.MenuFlyoutItem { Text = VisualizerTypeLabel(type) };
            // foreach gives each iteration its own type variable, so each item's handler applies
            // the type it was created for, not the last one in the array.
            item.Click += (_, _) =>
            {
                // No editor means there is no project to change, so the click is ignored.
                if (_editor is null) return;
                // Artwork presence is read at click time, outside the mutation, so the Circle
                // default reflects the project as it is now.
                var hasArt = _editor.Project.ArtworkLayer is not null;
                // The mutation runs against the layer found by id. If no such layer exists, what
                // happens is up to UpdateLayer.
                _editor.UpdateLayer(layerId, l =>
                {
                    // The layer may have been switched to another content kind since the panel was
                    // built, and then nothing is written.
                    if (l.Content is not VisualizerContent v) return;
                    v.Type = type;
                    // Switching to Circle resets ShowsArtwork to match whether artwork
                    // exists. Any earlier manual choice is lost, and switching to other types
                    // leaves the flag untouched.
                    if (type == VisualizerType.Circle) v.Circle.ShowsArtwork = hasArt;
                });
            };
            typeFlyout.Items.Add(item);
        }
        typeButton.Flyout = typeFlyout;
        panel.Children.Add(typeButton);

        // Setting presets.
        panel.Children.Add(BuildVisualizerPresetsSection(content, layerId, hint));

        panel.Children.Add(hint);

        panel.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock { Text = Strings.Get("inspector.reactivity"), FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, FontSize = 12, Margin = new Thickness(0, 4, 0, 0) });
        // The band button follows the same pattern as the type picker: its label comes from the
        // snapshot, and each item writes its band through UpdateLayer.
        var bandButton = new Microsoft.UI.Xaml.Controls.Button { Content = BandLabel(content.Reactivity.Band) };
        bandButton.AllowFocusOnInteraction = false;
        var bandFlyout = new Microsoft.UI.Xaml.Controls.MenuFlyout();
        foreach (var band in new[] { ReactiveBand.Bass, ReactiveBand.Mid, ReactiveBand.Treble, ReactiveBand.FullRange })
        {
            var item = new Microsoft.UI.Xaml.Controls.MenuFlyoutItem { Text = BandLabel(band) };
            // The null-conditional call makes the click a no-op when there is no editor, matching
            // the explicit check in the type handler.
            item.Click += (_, _) => _editor?.UpdateLayer(layerId, l => { if (l.Content is VisualizerContent v) v.Reactivity.Band = band; });
            bandFlyout.Items.Add(item);
        }
        bandButton.Flyout = bandFlyout;
        panel.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock { Text = Strings.Get("inspector.band"), Margin = new Thickness(0, 8, 0, 0) });
        panel.Children.Add(bandButton);
        // Sensitivity is kept in 0 to 4. Entering 5 stores 4 and entering -1 stores 0, and the
        // double is narrowed to float.
        panel.Children.Add(BuildNumericField(Strings.Get("inspector.sensitivity"), content.Reactivity.Sensitivity, layerId,
            (l, v) => { if (l.Content is VisualizerContent vc) vc.Reactivity.Sensitivity = (float)Math.Clamp(v, 0, 4); }, DefaultNumericFieldWidth));
        // Smoothing is capped below 1: entering 1.0 stores 0.95, so the smoothed value always
        // takes part of each new value.
        panel.Children.Add(BuildNumericField(Strings.Get("inspector.smoothing"), content.Reactivity.Smoothing, layerId,
            (l, v) => { if (l.Content is VisualizerContent vc) vc.Reactivity.Smoothing = (float)Math.Clamp(v, 0, 0.95); }, DefaultNumericFieldWidth));

        // Palette.
        panel.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock { Text = Strings.Get("inspector.palette"), FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, FontSize = 12, Margin = new Thickness(0, 4, 0, 0) });

        // The mode label is also fixed at build time. Choosing a mode only writes Palette.Mode.
        var modeButton = new Microsoft.UI.Xaml.Controls.Button { Content = PaletteModeLabel(content.Palette.Mode) };
        modeButton.AllowFocusOnInteraction = false;
        var modeFlyout = new Microsoft.UI.Xaml.Controls.MenuFlyout();
        foreach (var mode in new[] { PaletteMode.Solid, PaletteMode.Gradient2, PaletteMode.Gradient3, PaletteMode.AutoFromArtwork })
        {
            var item = new Microsoft.UI.Xaml.Controls.MenuFlyoutItem { Text = PaletteModeLabel(mode) };
            // Only Mode changes here. The Primary, Secondary and Tertiary colours are kept
            // whichever mode is picked.
            item.Click += (_, _) => _editor?.UpdateLayer(layerId, l => { if (l.Content is VisualizerContent v) v.Palette.Mode = mode; });
            modeFlyout.Items.Add(item);
        }
        modeButton.Flyout = modeFlyout;
        panel.Children.Add(modeButton);

        // The artwork hint is shown based on the mode at build time. Picking AutoFromArtwork from
        // the flyout only shows it after a rebuild.
        if (content.Palette.Mode == PaletteMode.AutoFromArtwork)
        {
            panel.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock
            {
                Text = Strings.Get("inspector.palette.artworkHint"),
                Opacity = 0.7,
                TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap,
                FontSize = 12
            });
        }

        // All three colour rows are added whatever the palette mode is, so Solid still lists three
        // stops. The getter reads the stop from the live layer and yields the default colour if
        // the content is no longer a visualizer. The setter writes it back.
        AddPaletteColorRows(panel, Strings.Get("palette.stop1"), content.Palette.Primary, layerId,
            l => l.Content is VisualizerContent v ? v.Palette.Primary : default,
            (l, c) => { if (l.Content is VisualizerContent v) v.Palette.Primary = c; });
        AddPaletteColorRows(panel, Strings.Get("palette.stop2"), content.Palette.Secondary, layerId,
            l => l.Content is VisualizerContent v ? v.Palette.Secondary : default,
            (l, c) => { if (l.Content is VisualizerContent v) v.Palette.Secondary = c; });
        // The third stop is added the same way, with its own getter and setter pair.
        AddPaletteColorRows(panel, Strings.Get("palette.stop3"), content.Palette.Tertiary, layerId,
            l => l.Content is VisualizerContent v ? v.Palette.Tertiary : default,
            (l, c) => { if (l.Content is VisualizerContent v) v.Palette.Tertiary = c; });

        // Type-specific section.
        if (content.Type == VisualizerType.Waveform)
        {
            panel.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock { Text = Strings.Get("inspector.waveform"), FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, FontSize = 12, Margin = new Thickness(0, 4, 0, 0) });
            // Thickness is clamped to 0.005 to 0.3. Entering 0 stores 0.005, so the line never
            // reaches zero width.
            panel.Children.Add(BuildNumericField("Thickness", content.Waveform.Thickness, layerId,
                (l, v) => { if (l.Content is VisualizerContent vc) vc.Waveform.Thickness = (float)Math.Clamp(v, 0.005, 0.3); }, DefaultNumericFieldWidth));
            // Smoothness is kept in 0 to 1. Entering 2 stores 1.
            panel.Children.Add(BuildNumericField("Smoothness", content.Waveform.Smoothness, layerId,
                (l, v) => { if (l.Content is VisualizerContent vc) vc.Waveform.Smoothness = (float)Math.Clamp(v, 0, 1); }, DefaultNumericFieldWidth));

            var styleButton = new Microsoft.UI.Xaml.Controls.Button { Content = WaveformStyleLabel(content.Waveform.Style) };
            styleButton.AllowFocusOnInteraction = false;
            var styleFlyout = new Microsoft.UI.Xaml.Controls.MenuFlyout();
            // Each style item writes only Waveform.Style and leaves the thickness and smoothness
            // values alone.
            foreach (var style in new[] { WaveformStyle.Line, WaveformStyle.Mirrored, WaveformStyle.Filled })
            {
                var item = new Microsoft.UI.Xaml.Controls.MenuFlyoutItem { Text = WaveformStyleLabel(style) };
                item.Click += (_, _) => _editor?.UpdateLayer(layerId, l => { if (l.Content is VisualizerContent v) v.Waveform.Style = style; });
                styleFlyout.Items.Add(item);
            }
            styleButton.Flyout = styleFlyout;
            panel.Children.Add(styleButton);
        }
        else if (content.Type == VisualizerType.Circle)
        {
            panel.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock { Text = Strings.Get("inspector.circle"), FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, FontSize = 12, Margin = new Thickness(0, 4, 0, 0) });
            // Inner radius stays between 0.05 and 0.95. Entering 1 stores 0.95.
            panel.Children.Add(BuildNumericField("Inner Radius", content.Circle.InnerRadius, layerId,
                (l, v) => { if (l.Content is VisualizerContent vc) vc.Circle.InnerRadius = (float)Math.Clamp(v, 0.05, 0.95); }, DefaultNumericFieldWidth));
            panel.Children.Add(BuildNumericField("Ray Length", content.Circle.RayLength, layerId,
                (l, v) => { if (l.Content is VisualizerContent vc) vc.Circle.RayLength = (float)Math.Clamp(v, 0.02, 1.0); }, DefaultNumericFieldWidth));
            // The value is clamped first and then cast, which truncates: 12.7 stores 12, 400
            // stores 360 and 3 stores 8.
            panel.Children.Add(BuildNumericField("Ray Count", content.Circle.RayCount, layerId,
                (l, v) => { if (l.Content is VisualizerContent vc) vc.Circle.RayCount = (int)Math.Clamp(v, 8, 360); }, DefaultNumericFieldWidth));
            panel.Children.Add(BuildNumericField("Ray Thickness", content.Circle.RayThickness, layerId,
                (l, v) => { if (l.Content is VisualizerContent vc) vc.Circle.RayThickness = (float)Math.Clamp(v, 0.05, 2.0); }, DefaultNumericFieldWidth));
            // Rotation speed may be negative. It is clamped to -90 to 90, so entering -120 stores
            // -90.
            panel.Children.Add(BuildNumericField("Rotation Speed", content.Circle.RotationSpeed, layerId,
                (l, v) => { if (l.Content is VisualizerContent vc) vc.Circle.RotationSpeed = (float)Math.Clamp(v, -90, 90); }, DefaultNumericFieldWidth));

            // The check mark reflects the flag in the snapshot and is not redrawn by the click
            // handler here.
            var artButton = new Microsoft.UI.Xaml.Controls.Button { Content = (content.Circle.ShowsArtwork ? "✓ " : "☐ ") + Strings.Get("inspector.showArtwork") };
            artButton.AllowFocusOnInteraction = false;
            // The toggle flips the layer's current flag rather than the snapshot value, so two
            // clicks always return it to where it started.
            artButton.Click += (_, _) => _editor?.UpdateLayer(layerId, l => { if (l.Content is VisualizerContent v) v.Circle.ShowsArtwork = !v.Circle.ShowsArtwork; });
            panel.Children.Add(artButton);
        }
        else if (content.Type == VisualizerType.ProgressBar)
        {
            panel.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock { Text = Strings.Get("export.progress"), FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, FontSize = 12, Margin = new Thickness(0, 4, 0, 0) });

            // The local name styleButton holds the button itself, while the loop variable style is the
            // enum value.
            var styleButton = new Microsoft.UI.Xaml.Controls.Button { Content = ProgressBarStyleLabel(content.Progress.Style) };
            // This picker works like the waveform one, with the Progress style enum.
            styleButton.AllowFocusOnInteraction = false;
            var flyout = new Microsoft.UI.Xaml.Controls.MenuFlyout();
            foreach (var style in new[] { ProgressBarStyle.Bar, ProgressBarStyle.Rounded, ProgressBarStyle.Dots })
            {
                var item = new Microsoft.UI.Xaml.Controls.MenuFlyoutItem { Text = ProgressBarStyleLabel(style) };
                // Only Progress.Style is written. Thickness and track colour are kept.
                item.Click += (_, _) => _editor?.UpdateLayer(layerId, l => { if (l.Content is VisualizerContent v) v.Progress.Style = style; });
                flyout.Items.Add(item);
            }
            styleButton.Flyout = flyout;
            panel.Children.Add(styleButton);

            // Progress thickness is clamped to 0.02 to 1.0. Entering 0 stores 0.02.
            panel.Children.Add(BuildNumericField("Thickness", content.Progress.Thickness, layerId,
                (l, v) => { if (l.Content is VisualizerContent vc) vc.Progress.Thickness = (float)Math.Clamp(v, 0.02, 1.0); }, DefaultNumericFieldWidth));
            // The track colour uses the same colour-row helper as the palette stops.
            AddPaletteColorRows(panel, Strings.Get("inspector.trackColor"), content.Progress.TrackColor, layerId,
                l => l.Content is VisualizerContent v ? v.Progress.TrackColor : default,
                (l, c) => { if (l.Content is VisualizerContent v) v.Progress.TrackColor = c; });
        }
        else if (content.Type == VisualizerType.SphericalField)
        {
            panel.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock { Text = Strings.Get("inspector.spherical"), FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, FontSize = 12, Margin = new Thickness(0, 4, 0, 0) });
            // Density is an integer clamped to 60 to 3000, and the cast truncates a fractional
            // entry such as 100.9 to 100.
            panel.Children.Add(BuildNumericField(Strings.Get("inspector.density"), content.Spherical.Density, layerId,
                (l, v) => { if (l.Content is VisualizerContent vc) vc.Spherical.Density = (int)Math.Clamp(v, 60, 3000); }, DefaultNumericFieldWidth));
            // Unlike the other fields in this method, rotation speed is stored without clamping
            // and is only narrowed to float.
            panel.Children.Add(BuildNumericField(Strings.Get("inspector.rotationSpeed"), content.Spherical.RotationSpeed, layerId,
                (l, v) => { if (l.Content is VisualizerContent vc) vc.Spherical.RotationSpeed = (float)v; }, DefaultNumericFieldWidth));
            panel.Children.Add(BuildNumericField(Strings.Get("inspector.displacement"), content.Spherical.Displacement, layerId,
                (l, v) => { if (l.Content is VisualizerContent vc) vc.Spherical.Displacement = (float)Math.Clamp(v, 0, 1); }, DefaultNumericFieldWidth));
            // Particle size is kept between 0.001 and 0.05. Entering 0.1 stores 0.05.
            panel.Children.Add(BuildNumericField(Strings.Get("inspector.particleSize"), content.Spherical.ParticleSize, layerId,
                (l, v) => { if (l.Content is VisualizerContent vc) vc.Spherical.ParticleSize = (float)Math.Clamp(v, 0.001, 0.05); }, DefaultNumericFieldWidth));
        }
        else // Spectrum
        {
            // This branch also handles any type outside the four checked above, so it shows
            // Spectrum settings for those values too.
            panel.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock { Text = Strings.Get("inspector.spectrum"), FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, FontSize = 12, Margin = new Thickness(0, 4, 0, 0) });
            // Bar count is clamped to 16 to 256 and then cast to int. Entering 300 stores 256, and
            // 20.5 stores 20.
            panel.Children.Add(BuildNumericField(Strings.Get("inspector.barCount"), content.Spectrum.BarCount, layerId,
                (l, v) => { if (l.Content is VisualizerContent vc) vc.Spectrum.BarCount = (int)Math.Clamp(v, 16, 256); }, DefaultNumericFieldWidth));
            // Gap is capped at 0.9. Entering 1 stores 0.9.
            panel.Children.Add(BuildNumericField(Strings.Get("inspector.gap"), content.Spectrum.Gap, layerId,
                (l, v) => { if (l.Content is VisualizerContent vc) vc.Spectrum.Gap = (float)Math.Clamp(v, 0, 0.9); }, DefaultNumericFieldWidth));
            // Corner radius is kept in 0 to 1.
            panel.Children.Add(BuildNumericField(Strings.Get("inspector.cornerRadius"), content.Spectrum.CornerRadius, layerId,
                (l, v) => { if (l.Content is VisualizerContent vc) vc.Spectrum.CornerRadius = (float)Math.Clamp(v, 0, 1); }, DefaultNumericFieldWidth));

            // Direction and bar style are separate pickers, and each writes one Spectrum field
            // through UpdateLayer.
            var directionButton = new Microsoft.UI.Xaml.Controls.Button { Content = SpectrumDirectionLabel(content.Spectrum.Direction) };
            directionButton.AllowFocusOnInteraction = false;
            var directionFlyout = new Microsoft.UI.Xaml.Controls.MenuFlyout();
            foreach (var direction in new[] { SpectrumDirection.Up, SpectrumDirection.Down, SpectrumDirection.Mirrored, SpectrumDirection.Radial })
            {
                var item = new Microsoft.UI.Xaml.Controls.MenuFlyoutItem { Text = SpectrumDirectionLabel(direction) };
                item.Click += (_, _) => _editor?.UpdateLayer(layerId, l => { if (l.Content is VisualizerContent v) v.Spectrum.Direction = direction; });
                directionFlyout.Items.Add(item);
            }
            directionButton.Flyout = directionFlyout;
            panel.Children.Add(directionButton);

            var barStyleButton = new Microsoft.UI.Xaml.Controls.Button { Content = SpectrumBarStyleLabel(content.Spectrum.Style) };
            barStyleButton.AllowFocusOnInteraction = false;
            var barStyleFlyout = new Microsoft.UI.Xaml.Controls.MenuFlyout();
            // The bar style loop builds one item per style value in the same way as the direction
            // loop.
            foreach (var style in new[] { SpectrumBarStyle.Solid, SpectrumBarStyle.Dots, SpectrumBarStyle.Outline })
            {
                var item = new Microsoft.UI.Xaml.Controls.MenuFlyoutItem { Text = SpectrumBarStyleLabel(style) };
                item.Click += (_, _) => _editor?.UpdateLayer(layerId, l => { if (l.Content is VisualizerContent v) v.Spectrum.Style = style; });
                barStyleFlyout.Items.Add(item);
            }
            barStyleButton.Flyout = barStyleFlyout;
            panel.Children.Add(barStyleButton);
        }

        // The caller receives the finished panel. No handler here rebuilds it, so the labels and
        // which type block is shown stay as they were at build time.
        return panel;
    }
}
