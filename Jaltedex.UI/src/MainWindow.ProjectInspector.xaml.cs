/*
 * Lets the user trim and seek on the audio timeline and builds the project inspector's frame,
 * audio and background controls. Timeline code maps between pixels and seconds by scaling pointer
 * or trim positions against `TimelineDrawArea.ActualWidth`: trims use the audio's
 * `SourceDuration`, and seeks use the project's `Duration`. Trim drags go through
 * `_editor.SetTrim` and then move the shade and handle borders, which are found by their `Tag`
 * strings. Inspector controls are appended to `InspectorContent`. Chips and menu items apply their
 * change through `_editor.Mutate`, while numeric fields commit once through
 * `BuildProjectNumericField` as an interactive, undo-grouped mutation.
 */
using System.Globalization;
using Jaltedex.Automation;
using Jaltedex.Editor;
using Jaltedex.Model;
using Jaltedex.Persistence;
using Jaltedex.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using WinRT.Interop;
using Windows.Storage.Pickers;
using System.Runtime.InteropServices;
using PaletteMode = Jaltedex.Model.Palette.PaletteMode;

namespace Jaltedex.UI;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Returns true near the start handle, false near the end handle and null elsewhere, within a 6
    /// px tolerance and only inside the waveform band. Example: width 600, SourceDuration 60,
    /// TrimStart 10 gives startPx 100, so x = 104 returns true. The start is tested first, so when
    /// both handles lie within reach the start wins.
    /// </summary>
    private bool? HitTestTrimHandle(double x, double y)
    {
        // The `!` assumes an editor exists, unlike `UpdateTimelineTrimVisuals`, which checks for
        // null.
        AudioTrackRef? audio = _editor!.Project.Audio;
        if (audio == null || audio.SourceDuration <= 0) return null;
        if (y < TimelineWaveformTop || y > TimelineSceneRowTop) return null;
        double width = TimelineDrawArea.ActualWidth;
        if (width <= 0) return null;
        double startPx = width * (audio.TrimStart / audio.SourceDuration);
        double endPx = width * (audio.TrimEnd / audio.SourceDuration);
        if (Math.Abs(x - startPx) <= 6) return true;
        if (Math.Abs(x - endPx) <= 6) return false;
        return null;
    }

    /// <summary>
    /// Converts the pointer to a time in the source and changes only the dragged end; the other end
    /// is passed through unchanged.
    /// </summary>
    private void DragTrimHandleTo(double pointerX, bool isStart)
    {
        AudioTrackRef? audio = _editor!.Project.Audio;
        if (audio == null) return;
        double width = TimelineDrawArea.ActualWidth;
        if (width <= 0) return;
        // The ratio is clamped to 0..1, so dragging past either edge pins the value to 0 or to
        // SourceDuration. Example: width 600, duration 60, x = 300 gives 30; x = -20 gives 0.
        double value = Math.Clamp(pointerX / width, 0, 1) * audio.SourceDuration;
        if (isStart) _editor.SetTrim(value, audio.TrimEnd);
        else _editor.SetTrim(audio.TrimStart, value);
        // Refreshes the shades, handles and playhead at once so they follow the drag.
        UpdateTimelineTrimVisuals();
        UpdateTimelinePlayhead();
    }

    /// <summary>
    /// Repositions up to four Borders identified by their Tag values; any that are absent are
    /// simply skipped. This silently does nothing when there is no editor, no audio, a zero
    /// duration or an unmeasured canvas.
    /// </summary>
    private void UpdateTimelineTrimVisuals()
    {
        if (_editor == null) return;
        AudioTrackRef? audio = _editor.Project.Audio;
        if (audio == null || audio.SourceDuration <= 0) return;
        double width = TimelineDrawArea.ActualWidth;
        if (width <= 0) return;
        double startPx = width * (audio.TrimStart / audio.SourceDuration);
        double endPx = width * (audio.TrimEnd / audio.SourceDuration);
        // Takes one snapshot of the Border children, so all four lookups search the same list.
        var children = TimelineDrawArea.Children.OfType<Border>().ToList();
        Border? shadeBefore = children.FirstOrDefault(b => (string?)b.Tag == "TrimShadeBefore");
        if (shadeBefore != null) shadeBefore.Width = Math.Max(0, startPx);
        Border? shadeAfter = children.FirstOrDefault(b => (string?)b.Tag == "TrimShadeAfter");
        if (shadeAfter != null)
        {
            // The after-shade spans from the end handle to the right edge; `Math.Max` keeps the
            // width from going negative if `endPx` exceeds the width.
            shadeAfter.Width = Math.Max(0, width - endPx);
            Microsoft.UI.Xaml.Controls.Canvas.SetLeft(shadeAfter, endPx);
        }
        Border? hStart = children.FirstOrDefault(b => (string?)b.Tag == "TrimHandleStart");
        // Each handle is placed 2 px left of its trim point.
        if (hStart != null) Microsoft.UI.Xaml.Controls.Canvas.SetLeft(hStart, startPx - 2);
        Border? hEnd = children.FirstOrDefault(b => (string?)b.Tag == "TrimHandleEnd");
        if (hEnd != null) Microsoft.UI.Xaml.Controls.Canvas.SetLeft(hEnd, endPx - 2);
    }

    /// <summary>
    /// Seeks proportionally across the whole project duration. With a zero-width canvas the ratio
    /// is 0, so the seek goes to the start. Example: x = 150 on a 600 px canvas with a 40 s project
    /// seeks to 10 s.
    /// </summary>
    private void SeekToTimelinePosition(PointerRoutedEventArgs e)
    {
        if (_editor == null) return;
        var point = e.GetCurrentPoint(TimelineDrawArea);
        double x = point.Position.X;
        double ratio = TimelineDrawArea.ActualWidth > 0
            ? Math.Clamp(x / TimelineDrawArea.ActualWidth, 0, 1)
            : 0;
        double t = ratio * _editor.Project.Duration;
        _editor.Seek(t);
        // After the seek, the transport readout, rendered frame, selection overlay and playhead
        // are refreshed in that order.
        UpdateTransportDisplay();
        RenderAndPresent();
        UpdateSelectionOverlay();
        UpdateTimelinePlayhead();
    }


    /// <summary>
    /// Appends three panes in order: frame aspect, audio and background. Each control writes back
    /// through a project-lambda, so it edits whatever project the editor holds when the change is
    /// applied.
    /// </summary>
    private void BuildProjectInspector()
    {
        if (_editor == null) return;
        Project p = _editor.Project;

        InspectorContent.Children.Add(SectionHeader("inspector.project"));
        InspectorContent.Children.Add(FieldCaption("newProject.frame"));
        var aspectRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        foreach (var (aspect, label) in new[]
        {
            (AspectRatio.Landscape16x9, "16:9"),
            (AspectRatio.Portrait9x16, "9:16"),
            (AspectRatio.Square1x1, "1:1"),
        })
        {
            // The chip for the current aspect ratio gets the accent background and white text.
            bool isCurrent = p.AspectRatio == aspect;
            var chip = new Button
            {
                Content = label,
                FontSize = 12,
                Padding = new Thickness(10, 4, 10, 4),
                AllowFocusOnInteraction = false,
                Background = isCurrent ? Theme.Brush(Theme.Accent) : null,
                Foreground = Theme.Brush(isCurrent ? Microsoft.UI.Colors.White : Theme.Text),
            };
            // Each iteration of the deconstructing foreach has its own `aspect` variable, so every
            // chip sets its own ratio.
            chip.Click += (_, _) => _editor?.Mutate(pp => pp.AspectRatio = aspect);
            aspectRow.Children.Add(chip);
        }
        InspectorContent.Children.Add(aspectRow);

        // Audio pane.
        InspectorContent.Children.Add(SectionHeader("inspector.audio"));
        // With audio loaded, the pane shows the file name, trimmed duration, fade fields and a
        // replace button; otherwise it shows a single accent "add audio" button. Both buttons
        // share the same import handler.
        if (p.Audio is { } audio)
        {
            InspectorContent.Children.Add(new TextBlock
            {
                Text = audio.Media.FileName,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
            InspectorContent.Children.Add(new TextBlock
            {
                Text = Strings.Format("inspector.audio.duration", FormatClock(audio.TrimmedDuration)),
                FontSize = 12,
                Foreground = Theme.Brush(Theme.TextTertiary),
            });
            var fadeRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            // Fades are clamped to 0..5. The setter re-checks `pp.Audio` because the project's
            // audio may have changed between building the field and committing it.
            fadeRow.Children.Add(BuildProjectNumericField(
                Strings.Get("inspector.fadeIn"), audio.FadeIn,
                (pp, v) => { if (pp.Audio is { } a) a.FadeIn = Math.Clamp(v, 0, 5); }));
            fadeRow.Children.Add(BuildProjectNumericField(
                Strings.Get("inspector.fadeOut"), audio.FadeOut,
                (pp, v) => { if (pp.Audio is { } a) a.FadeOut = Math.Clamp(v, 0, 5); }));
            InspectorContent.Children.Add(fadeRow);
            var replaceButton = new Button
            {
                Content = Strings.Get("inspector.replaceAudio"),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                AllowFocusOnInteraction = false,
            };
            replaceButton.Click += OnImportAudioButtonClick;
            InspectorContent.Children.Add(replaceButton);
        }
        else
        {
            var addAudio = new Button
            {
                Content = Strings.Get("inspector.addAudio"),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Height = 32,
                Background = Theme.Brush(Theme.Accent),
                Foreground = new SolidColorBrush(Microsoft.UI.Colors.White),
                BorderThickness = new Thickness(0),
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                AllowFocusOnInteraction = false,
            };
            addAudio.Click += OnImportAudioButtonClick;
            InspectorContent.Children.Add(addAudio);
        }

        // Background pane: palette mode + per-stop colour + gradient angle.
        InspectorContent.Children.Add(SectionHeader("inspector.background"));
        // The button caption shows the current palette mode, and its flyout offers the three
        // modes.
        var paletteButton = new Button
        {
            Content = PaletteModeLabel(p.Background.Palette.Mode),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            AllowFocusOnInteraction = false,
        };
        var flyout = new MenuFlyout();
        foreach (var paletteMode in new[]
        {
            PaletteMode.Solid, PaletteMode.Gradient2, PaletteMode.Gradient3,
        })
        {
            var item = new MenuFlyoutItem { Text = PaletteModeLabel(paletteMode) };
            item.Click += (_, _) => _editor?.Mutate(pp => pp.Background.Palette.Mode = paletteMode);
            flyout.Items.Add(item);
        }
        paletteButton.Flyout = flyout;
        InspectorContent.Children.Add(paletteButton);
        AddProjectPaletteColorRows(Strings.Get("palette.stop1"), p.Background.Palette.Primary,
            pp => pp.Background.Palette.Primary,
            (pp, c) => pp.Background.Palette.Primary = c);
        // The second stop appears for every mode except Solid; the third appears only for
        // Gradient3.
        if (p.Background.Palette.Mode != PaletteMode.Solid)
        {
            AddProjectPaletteColorRows(Strings.Get("palette.stop2"), p.Background.Palette.Secondary,
                pp => pp.Background.Palette.Secondary,
                (pp, c) => pp.Background.Palette.Secondary = c);
        }
        if (p.Background.Palette.Mode == PaletteMode.Gradient3)
        {
            AddProjectPaletteColorRows(Strings.Get("palette.stop3"), p.Background.Palette.Tertiary,
                pp => pp.Background.Palette.Tertiary,
                (pp, c) => pp.Background.Palette.Tertiary = c);
        }
        // Wraps any angle into [0, 360). Example: -90 becomes (-90 + 360) % 360 = 270, and 725
        // becomes (5 + 360) % 360 = 5.
        InspectorContent.Children.Add(BuildProjectNumericField(
            Strings.Get("inspector.gradientAngle"), p.Background.Angle,
            (pp, v) => pp.Background.Angle = ((v % 360) + 360) % 360));
    }

    /// Localized muted header used to separate project-inspector panes.
    private static TextBlock SectionHeader(string key) => new()
    {
        Text = Strings.Get(key),
        FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
        FontSize = 12,
        Foreground = Theme.Brush(Theme.TextSecondary),
        Margin = new Thickness(0, 6, 0, 0),
    };

    /// <summary>
    /// Localized small caption drawn in the tertiary text colour.
    /// </summary>
    private static TextBlock FieldCaption(string key) => new()
    {
        Text = Strings.Get(key),
        FontSize = 12,
        Foreground = Theme.Brush(Theme.TextTertiary),
    };

    /// <summary>
    /// The field is seeded in invariant format with at most three decimals; for example, 1.23456
    /// displays as "1.235".
    /// </summary>
    private TextBox BuildProjectNumericField(string header, double value, Action<Project, double> setter, double width = DefaultNumericFieldWidth)
    {
        // The committed-flag guards against a double commit: `Enter` marks the
        // edit committed and clears focus, which immediately fires the
        // deferred `LostFocus` below — without the flag that second event
        // would re-apply the value.
        string seededText = value.ToString("0.###", CultureInfo.InvariantCulture);
        // `Commit` captures `box` before it is assigned, which is why it starts as `null!`;
        // `Commit` runs only after the assignment below.
        TextBox box = null!;
        // The flag is never reset, so each TextBox commits at most once.
        bool committed = false;

        void Commit()
        {
            if (committed) return;
            committed = true;
            string text = (box.Text ?? "").Trim();
            // Parsing tries the current culture first and then the invariant one. Under a culture
            // with a comma decimal, "1.5" fails the first parse because `NumberStyles.Float`
            // disallows group separators, and the invariant parse then yields 1.5. Text that fails
            // both parses re-applies the original value.
            double v = double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out var parsed)
                ? parsed
                : double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var invariantParsed)
                    ? invariantParsed
                    : value;
            // Opening an interactive change before an interactive mutate groups the edit into one
            // undo entry rather than pushing one per keystroke or commit.
            _editor?.BeginInteractiveChange();  // one coalesced undo entry per edit session
            _editor?.MutateInteractive(p => setter(p, v));
        }

        box = new TextBox { Header = header, Text = seededText, Width = width };
        // If `DispatcherQueue` is null, focus loss commits nothing.
        box.LostFocus += (_, _) =>
        {
            // Defer the actual mutation: the whole inspector gets rebuilt on
            // every edit, so applying synchronously here would tear this very
            // TextBox out of the visual tree while focus is still moving.
            DispatcherQueue?.TryEnqueue(Commit);
        };
        // Enter commits synchronously before clearing focus. The LostFocus commit that this
        // triggers then sees `committed` and returns.
        box.KeyDown += (_, args) =>
        {
            if (args.Key == Windows.System.VirtualKey.Enter)
            {
                Commit();
                InputFocusHelper.ClearFocus(box);
                args.Handled = true;
            }
        };
        return box;
    }

    /// One labelled R/G/B triple for a single palette stop (project background);
    /// each component is an independent 0...1 `TextBox` committed on
    /// Enter / focus loss.
    private void AddProjectPaletteColorRows(string label, RGBA seed,
        Func<Project, RGBA> getColor, Action<Project, RGBA> setColor)
    {
        // R and G share one row and B sits alone on a second row. Alpha has no field and is
        // carried over unchanged.
        var rg = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // Each setter reads the colour from the project at commit time rather than from `seed`, so
        // edits to other components are kept. The edited component is clamped to 0..1 and cast to
        // float.
        rg.Children.Add(BuildProjectNumericField(label + " R", seed.R,
            (p, v) => { var c = getColor(p); setColor(p, new RGBA((float)Math.Clamp(v, 0, 1), c.G, c.B, c.A)); }));
        rg.Children.Add(BuildProjectNumericField(label + " G", seed.G,
            (p, v) => { var c = getColor(p); setColor(p, new RGBA(c.R, (float)Math.Clamp(v, 0, 1), c.B, c.A)); }));
        InspectorContent.Children.Add(rg);
        var b = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        b.Children.Add(BuildProjectNumericField(label + " B", seed.B,
            (p, v) => { var c = getColor(p); setColor(p, new RGBA(c.R, c.G, (float)Math.Clamp(v, 0, 1), c.A)); }));
        InspectorContent.Children.Add(b);
    }
}
