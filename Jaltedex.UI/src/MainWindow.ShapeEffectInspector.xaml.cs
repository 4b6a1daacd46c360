/*
 * Builds the inspector panels for shape layers and effect layers, plus a text box helper that
 * other inspector sections can use. Each control is seeded from the content object passed in, but
 * every edit goes through _editor.UpdateLayer with the layer id. Each setter re-checks the layer's
 * live content type before it writes, so it changes nothing if that layer no longer holds the
 * expected content. Numeric setters clamp their input to a fixed range, and any click or commit
 * made while _editor is null does nothing.
 */
using System;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Jaltedex.Automation;
using Jaltedex.Core.Audio;
using Jaltedex.Core.Export;
using Jaltedex.Core.Rendering;
using Jaltedex.Editor;
using Jaltedex.Model;
using WinRT.Interop;
using Color = Windows.UI.Color;

namespace Jaltedex.UI;

public sealed partial class MainWindow : Window
{
    // ── Inspector sections for shape and effect content ─────────────────────

    private StackPanel BuildShapeSection(ShapeContent content, Guid layerId)
    {
        var panel = new StackPanel { Spacing = 8, Margin = new Thickness(0, 8, 0, 0) };
        panel.Children.Add(new TextBlock
        {
            Text = Jaltedex.Services.Strings.Get("inspector.shape"),
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            FontSize = 12,
        });

        // Shape kind picker
        var kindButton = new Button { AllowFocusOnInteraction = false, Content = ShapeKindLabel(content.ShapeKind) };
        // The button text comes from the content as it was when the panel was built; clicking an
        // item updates the layer, not this label.
        var kindFlyout = new MenuFlyout();
        // Each iteration has its own loop variable, so each item's click handler writes its own
        // kind rather than the last one in the array.
        foreach (var kind in new[] { ShapeKind.Ellipse, ShapeKind.Rectangle, ShapeKind.Triangle })
        {
            var item = new MenuFlyoutItem { Text = ShapeKindLabel(kind) };
            item.Click += (_, _) =>
            {
                if (_editor is null)
                {
                    return;
                }

                _editor.UpdateLayer(layerId, l =>
                {
                    // The pattern check runs against the layer's current content at update time,
                    // so a layer whose content is no longer a ShapeContent is left untouched.
                    if (l.Content is ShapeContent sc)
                    {
                        sc.ShapeKind = kind;
                    }
                });
            };

            kindFlyout.Items.Add(item);
        }

        kindButton.Flyout = kindFlyout;
        panel.Children.Add(kindButton);

        // Fill color (gradient stops)
        panel.Children.Add(new TextBlock { Text = Jaltedex.Services.Strings.Get("inspector.fill"), Margin = new Thickness(0, 4, 0, 0) });
        var modeButton = new Button { AllowFocusOnInteraction = false, Content = PaletteModeLabel(content.Fill.Mode) };
        var modeFlyout = new MenuFlyout();
        // Only these three fill modes are offered here, in this order.
        foreach (var mode in new[] { Jaltedex.Model.Palette.PaletteMode.Solid, Jaltedex.Model.Palette.PaletteMode.Gradient2, Jaltedex.Model.Palette.PaletteMode.Gradient3 })
        {
            var item = new MenuFlyoutItem { Text = PaletteModeLabel(mode) };
            item.Click += (_, _) =>
            {
                if (_editor is null)
                {
                    return;
                }

                _editor.UpdateLayer(layerId, l =>
                {
                    if (l.Content is ShapeContent sc)
                    {
                        sc.Fill.Mode = mode;
                    }
                });
            };

            modeFlyout.Items.Add(item);
        }

        modeButton.Flyout = modeFlyout;
        panel.Children.Add(modeButton);

        // All three stop rows are added whatever the current fill mode is. Each getter reads the
        // stop from the layer and falls back to the default color when the content is not a
        // ShapeContent. Each setter writes only when it is.
        AddPaletteColorRows(panel, Jaltedex.Services.Strings.Get("palette.stop1"), content.Fill.Primary, layerId,
            l => (l.Content as ShapeContent)?.Fill.Primary ?? default,
            (l, c) => { if (l.Content is ShapeContent sc) sc.Fill.Primary = c; });
        AddPaletteColorRows(panel, Jaltedex.Services.Strings.Get("palette.stop2"), content.Fill.Secondary, layerId,
            l => (l.Content as ShapeContent)?.Fill.Secondary ?? default,
            (l, c) => { if (l.Content is ShapeContent sc) sc.Fill.Secondary = c; });
        AddPaletteColorRows(panel, Jaltedex.Services.Strings.Get("palette.stop3"), content.Fill.Tertiary, layerId,
            l => (l.Content as ShapeContent)?.Fill.Tertiary ?? default,
            (l, c) => { if (l.Content is ShapeContent sc) sc.Fill.Tertiary = c; });

        // The value is clamped as a double and then cast to float, so an entry of 1.4 is stored as
        // 1 and -0.2 as 0.
        panel.Children.Add(BuildNumericField(Jaltedex.Services.Strings.Get("inspector.cornerRadius"), content.CornerRadius, layerId, (l, v) => { if (l.Content is ShapeContent sc) sc.CornerRadius = (float)System.Math.Clamp(v, 0, 1); }, DefaultNumericFieldWidth));
        // Stroke width is limited to 0..0.05, so 0.2 becomes 0.05 and -0.1 becomes 0.
        panel.Children.Add(BuildNumericField(Jaltedex.Services.Strings.Get("inspector.strokeWidth"), content.StrokeWidth, layerId, (l, v) => { if (l.Content is ShapeContent sc) sc.StrokeWidth = (float)System.Math.Clamp(v, 0, 0.05); }, DefaultNumericFieldWidth));
        // The stroke color rows appear only when the width passed in is above zero. A width of
        // exactly 0 leaves them out of this panel.
        if (content.StrokeWidth > 0f)
        {
            panel.Children.Add(new TextBlock { Text = Jaltedex.Services.Strings.Get("inspector.strokeColor") });

            // Only the stroke color passes includeAlpha: true; the fill stops above use the
            // default for that parameter.
            AddPaletteColorRows(panel, Jaltedex.Services.Strings.Get("inspector.strokeColor"), content.StrokeColor, layerId,
                l => (l.Content as ShapeContent)?.StrokeColor ?? default,
                (l, c) => { if (l.Content is ShapeContent sc) sc.StrokeColor = c; }, includeAlpha: true);
        }

        // Reactive section
        panel.Children.Add(new TextBlock
        {
            Text = Jaltedex.Services.Strings.Get("inspector.shapeReactive"),
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            FontSize = 12,
            Margin = new Thickness(0, 4, 0, 0),
        });
        // The check mark or empty box reflects IsEnabled as it was when the panel was built.
        var reactButton = new Button
        {
            AllowFocusOnInteraction = false,
            Content = (content.Reactivity.IsEnabled ? "✓ " : "☐ ") + Jaltedex.Services.Strings.Get("inspector.reactToMusic"),
        };
        reactButton.Click += (_, _) =>
        {
            if (_editor is null)
            {
                return;
            }

            _editor.UpdateLayer(layerId, l =>
            {
                if (l.Content is ShapeContent sc)
                {
                    // The toggle flips the layer's current value instead of the captured one, so
                    // repeated clicks alternate between on and off.
                    sc.Reactivity.IsEnabled = !sc.Reactivity.IsEnabled;
                }
            });
        };
        panel.Children.Add(reactButton);

        var bandButton = new Button { AllowFocusOnInteraction = false, Content = BandLabel(content.Reactivity.Band) };
        var bandFlyout = new MenuFlyout();
        // The same four bands, in the same order, are offered in the effect section.
        foreach (var band in new[] { ReactiveBand.FullRange, ReactiveBand.Bass, ReactiveBand.Mid, ReactiveBand.Treble })
        {
            var bandItem = new MenuFlyoutItem { Text = BandLabel(band) };
            bandItem.Click += (_, _) =>
            {
                if (_editor is null)
                {
                    return;
                }

                _editor.UpdateLayer(layerId, l =>
                {
                    if (l.Content is ShapeContent sc)
                    {
                        sc.Reactivity.Band = band;
                    }
                });
            };

            bandFlyout.Items.Add(bandItem);
        }

        bandButton.Flyout = bandFlyout;
        panel.Children.Add(new TextBlock { Text = Jaltedex.Services.Strings.Get("inspector.band") });
        panel.Children.Add(bandButton);
        // Pulse is clamped to 0..0.6 and glow to 0..1. For example, a pulse of 0.9 is stored as
        // 0.6.
        panel.Children.Add(BuildNumericField(Jaltedex.Services.Strings.Get("inspector.pulse"), content.Reactivity.Pulse, layerId, (l, v) => { if (l.Content is ShapeContent sc) sc.Reactivity.Pulse = System.Math.Clamp(v, 0, 0.6); }, DefaultNumericFieldWidth));
        panel.Children.Add(BuildNumericField(Jaltedex.Services.Strings.Get("inspector.glow"), content.Reactivity.Glow, layerId, (l, v) => { if (l.Content is ShapeContent sc) sc.Reactivity.Glow = System.Math.Clamp(v, 0, 1); }, DefaultNumericFieldWidth));

        return panel;
    }

    private StackPanel BuildEffectSection(EffectContent content, Guid layerId)
    {
        var panel = new StackPanel { Spacing = 8, Margin = new Thickness(0, 8, 0, 0) };
        panel.Children.Add(new TextBlock
        {
            Text = Jaltedex.Services.Strings.Get("inspector.effect"),
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            FontSize = 12,
        });

        panel.Children.Add(new TextBlock
        {
            Text = Jaltedex.Services.Strings.Get("inspector.effect.help"),
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.7,
            FontSize = 11,
        });

        var renderingEffectBody = new TextBlock
        {
            Text = "",
            TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(Colors.Orange),
            Opacity = 0.9,
            FontSize = 12,
        };

        var kindButton = new Button { AllowFocusOnInteraction = false, Content = EffectKindLabel(content.EffectKind) };
        var kindFlyout = new MenuFlyout();
        // These eight effect kinds are the only choices this picker offers.
        foreach (var kind in new[]
        {
            EffectKind.Shake,
            EffectKind.PulseZoom,
            EffectKind.Bloom,
            EffectKind.Grain,
            EffectKind.VhsGlitch,
            EffectKind.ChromaticAberration,
            EffectKind.Vignette,
            EffectKind.Mirror,
        })
        {
            var item = new MenuFlyoutItem { Text = EffectKindLabel(kind) };
            item.Click += (_, _) =>
            {
                if (_editor is null)
                {
                    return;
                }

                // Effect setters check for EffectContent, so an effect-kind click on a layer that
                // now holds other content writes nothing.
                _editor.UpdateLayer(layerId, l =>
                {
                    if (l.Content is EffectContent ec)
                    {
                        ec.EffectKind = kind;
                    }
                });
            };

            kindFlyout.Items.Add(item);
        }

        kindButton.Flyout = kindFlyout;
        panel.Children.Add(kindButton);
        panel.Children.Add(renderingEffectBody);

        // Intensity is clamped to 0..1 before the float cast, so 1.5 is stored as 1.
        panel.Children.Add(BuildNumericField(Jaltedex.Services.Strings.Get("inspector.intensity"), content.Intensity, layerId, (l, v) => { if (l.Content is EffectContent ec) ec.Intensity = (float)System.Math.Clamp(v, 0, 1); }, DefaultNumericFieldWidth));

        var bandButton = new Button { AllowFocusOnInteraction = false, Content = BandLabel(content.Reactivity.Band) };
        var bandFlyout = new MenuFlyout();
        foreach (var band in new[] { ReactiveBand.FullRange, ReactiveBand.Bass, ReactiveBand.Mid, ReactiveBand.Treble })
        {
            var bandItem = new MenuFlyoutItem { Text = BandLabel(band) };
            bandItem.Click += (_, _) =>
            {
                if (_editor is null)
                {
                    return;
                }

                _editor.UpdateLayer(layerId, l =>
                {
                    if (l.Content is EffectContent ec)
                    {
                        ec.Reactivity.Band = band;
                    }
                });
            };

            bandFlyout.Items.Add(bandItem);
        }

        bandButton.Flyout = bandFlyout;
        panel.Children.Add(new TextBlock { Text = Jaltedex.Services.Strings.Get("inspector.band"), Margin = new Thickness(0, 4, 0, 0) });
        panel.Children.Add(bandButton);
        // Sensitivity accepts 0..4, so 5 is stored as 4 and -1 as 0.
        panel.Children.Add(BuildNumericField(Jaltedex.Services.Strings.Get("inspector.sensitivity"), content.Reactivity.Sensitivity, layerId, (l, v) => { if (l.Content is EffectContent ec) ec.Reactivity.Sensitivity = (float)System.Math.Clamp(v, 0, 4); }, DefaultNumericFieldWidth));

        return panel;
    }

    /// <summary>
    /// The caller supplies the setter that writes the text into the layer. Multiline boxes accept
    /// Return, wrap their text and have a fixed height of 60.
    /// </summary>
    private TextBox BuildTextContentBox(string header, string value, Guid layerId, Action<Layer, string> setter, bool multiline = false)
    {
        var box = new TextBox { Header = header };
        if (multiline)
        {
            box.AcceptsReturn = true;
            box.TextWrapping = TextWrapping.Wrap;
            box.Height = 60;
        }

        // The initial text is assigned before the TextChanged handler is attached, so this
        // assignment does not touch the commit flag.
        box.Text = value;

        // Set once a value has been sent, so the LostFocus that follows an Enter commit (or a
        // second LostFocus) does not push the same text again. Any later edit clears it, so the
        // next focus loss sends that edit.
        var committed = false;
        box.TextChanged += (_, _) => committed = false;
        box.LostFocus += (_, _) =>
        {
            // Skipping when _editor is null leaves committed false, so a later focus loss can
            // still send the text.
            if (committed || _editor is null)
            {
                return;
            }

            committed = true;
            // The text is copied into a local before the update runs, so the setter receives the
            // value as it was at the moment of the commit.
            var newVal = box.Text;
            _editor.UpdateLayer(layerId, l => setter(l, newVal));
        };

        // Enter commits only in single-line boxes. In multiline boxes Return inserts a line break,
        // so those boxes commit on focus loss alone.
        if (!multiline)
        {
            box.KeyDown += (_, e) =>
            {
                if (e.Key == Windows.System.VirtualKey.Enter)
                {
                    // Clearing the flag first means every Enter press sends the text, even when
                    // nothing was edited since the last send. For example, typing "abc" and
                    // pressing Enter sends "abc" and sets the flag, so the next focus loss sends
                    // nothing. Editing to "abcd" then clears the flag through TextChanged, so the
                    // following focus loss sends "abcd".
                    committed = false;
                    // With no editor the flag stays false, so a later Enter or focus loss can
                    // still send this text.
                    if (_editor is null)
                    {
                        return;
                    }

                    committed = true;
                    var newVal = box.Text;
                    _editor.UpdateLayer(layerId, l => setter(l, newVal));
                }
            };
        }

        return box;
    }
}
