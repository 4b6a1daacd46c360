using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Jaltedex.Core.Audio;
using Jaltedex.Editor;
using Jaltedex.Model;
using Jaltedex.Services;
using Windows.System;

namespace Jaltedex.UI.Lyrics;

/// <summary>Live tap-sync of the first LyricsContent layer. Transport plays independently (transport play-pause button)
/// while each tap (Tap button or Space) stamps the current preview clock into the sync session.
/// Apply rewrites layer.Content.Lines to the stamped set; Cancel / closing the dialog pauses playback and leaves lines untouched.
/// A 60 Hz clock label ticks while open (component-scoped DispatcherQueueTimer — stopped on Closed, never static).</summary>
public static class LyricSyncDialog {
    /// <summary>Target = the first layer whose Content is LyricsContent. No lyrics layer → return.
    /// toggleTransportPlayPause is the parent's existing play/pause action (not the preview-clock toggle); playFromHere seeks to a timestamp then plays from there.</summary>
    public static async Task ShowAsync(Window owner, EditorViewModel editor, Action toggleTransportPlayPause, Action<double> playFromHere, Action pauseTransportUnconditionally) {
        var target = editor.Project.Layers.FirstOrDefault(l => l.Content is LyricsContent);
        // A second pattern match is needed to bind lyrics, even though the filter above already
        // checked the content type. With no lyrics layer the method returns without showing any
        // dialog.
        if (target is null || target.Content is not LyricsContent lyrics) return;

        var layerId = target.Id;
        // The session is seeded from the layer's current lines. Those lines change only through
        // Apply.
        var session = new LyricSyncSession(lyrics.Lines);
        int? editingIndex = null;

        StackPanel root;
        TextBlock clockText = null!;
        StackPanel linesPanel = null!;
        Button tapButton = null!;
        Button playPauseButton = null!;
        ContentDialog dialog = null!;
        root = new StackPanel { Spacing = 14, Padding = new Thickness(4), IsTabStop = true };

        // Header row: title + help on the left, live clock on the right.
        var headerGrid = new Grid();
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var headerStack = new StackPanel { Spacing = 2 };
        headerStack.Children.Add(new TextBlock { Text = Strings.Get("lyricSync.title"), FontSize = 18, FontWeight = FontWeights.SemiBold });
        headerStack.Children.Add(new TextBlock { Text = Strings.Get("lyricSync.help"), FontSize = 11, Opacity = 0.7, TextWrapping = TextWrapping.Wrap });
        Grid.SetColumn(headerStack, 0);
        clockText = new TextBlock { FontSize = 16, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
        Grid.SetColumn(clockText, 1);
        headerGrid.Children.Add(headerStack);
        headerGrid.Children.Add(clockText);
        root.Children.Add(headerGrid);
        root.Children.Add(new Border { Height = 1, Background = new SolidColorBrush(Microsoft.UI.Colors.Gray) { Opacity = 0.3 }, Margin = new Thickness(0, 2, 0, 2) });

        linesPanel = new StackPanel { Spacing = 4 };
        var scroller = new ScrollViewer { Content = linesPanel, Height = 320, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        root.Children.Add(scroller);
        root.Children.Add(new Border { Height = 1, Background = new SolidColorBrush(Microsoft.UI.Colors.Gray) { Opacity = 0.3 }, Margin = new Thickness(0, 2, 0, 2) });

        // Footer: a horizontally scrollable row — Play/Pause · Tap · Undo · Reset · Cancel · Apply. Transport is paused on any close path — see the Closed handler.
        var footer = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };

        // The vertical scroll mode and bar are disabled, so the footer row can only scroll
        // sideways when the buttons overflow 640 px.
        var footerScroller = new ScrollViewer { Content = footer, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollMode = ScrollMode.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled };
        root.Children.Add(footerScroller);

        dialog = new ContentDialog { XamlRoot = owner.Content.XamlRoot, Content = root };
        // This resource raises the dialog's default maximum width so the five-column rows and the
        // footer have room.
        dialog.Resources["ContentDialogMaxWidth"] = 640d;

        // AllowFocusOnInteraction is false on every button, so clicking never moves focus off
        // root. This keeps Space reaching root's KeyDown, and stops a focused button from also
        // acting on Space.
        playPauseButton = new Button { Content = Strings.Get("transport.play"), AllowFocusOnInteraction = false };
        // The transport toggle does not change the session. The refresh updates the Play/Pause
        // label at once, without waiting for the next clock tick.
        playPauseButton.Click += (_, _) => { toggleTransportPlayPause(); RefreshLines(); };
        footer.Children.Add(playPauseButton);

        tapButton = new Button { Content = Strings.Get("lyricSync.tap"), AllowFocusOnInteraction = false, MinWidth = 140 };
        tapButton.Click += (_, _) => { session.Tap(editor.PreviewTime); RefreshLines(); };
        footer.Children.Add(tapButton);

        var undoButton = new Button { Content = Strings.Get("action.undo"), AllowFocusOnInteraction = false };
        undoButton.Click += (_, _) => { session.Undo(); RefreshLines(); };
        footer.Children.Add(undoButton);

        var resetButton = new Button { Content = Strings.Get("lyricSync.reset"), AllowFocusOnInteraction = false };
        resetButton.Click += (_, _) => { session.Reset(); RefreshLines(); };
        footer.Children.Add(resetButton);

        // Visual separator between the transport-coupled controls (Play / Tap / Undo / Reset) and the dialog-close buttons (Cancel / Apply).
        var closeGroup = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Margin = new Thickness(24, 0, 0, 0) };
        var cancelButton = new Button { Content = Strings.Get("action.cancel"), AllowFocusOnInteraction = false };
        cancelButton.Click += (_, _) => dialog.Hide();
        var applyButton = new Button { Content = Strings.Get("action.apply"), AllowFocusOnInteraction = false };
        // Finalize receives the project duration, and the resulting lines replace the layer's
        // lines in a single UpdateLayer call. Cancel and the other close paths never reach this,
        // so those paths leave the layer unchanged.
        applyButton.Click += (_, _) => {
            var finalized = session.Finalize(editor.Project.Duration);
            // The layer is looked up by its id, and the content type is checked again inside the
            // update. If the layer no longer holds LyricsContent, the update does nothing.
            editor.UpdateLayer(layerId, l => { if (l.Content is LyricsContent lc) lc.Lines = finalized; });
            dialog.Hide();
        };
        closeGroup.Children.Add(cancelButton);
        closeGroup.Children.Add(applyButton);
        footer.Children.Add(closeGroup);

        // Space = tap while the dialog has focus, unless a timestamp TextBox is being edited.
        root.KeyDown += (_, e) => {
            if (e.Key != VirtualKey.Space) return;
            var focused = FocusManager.GetFocusedElement(root.XamlRoot);
            // While a stamp TextBox has focus, Space must type a character rather than stamp.
            // Returning without setting Handled lets the key reach the box.
            if (focused is TextBox) return; // a stamp TextBox owns its own Space keystrokes while being edited
            // Handled is set so that Space is not also processed as a click on whatever control
            // holds focus.
            e.Handled = true;
            session.Tap(editor.PreviewTime); RefreshLines();
        };

        // 60 Hz clock label — component-scoped DispatcherQueueTimer, stopped on Closed.
        var timer = owner.DispatcherQueue.CreateTimer();
        // 1000 / 60 gives about 16.67 ms per tick, roughly one label update per frame at 60 Hz.
        timer.Interval = TimeSpan.FromMilliseconds(1000.0 / 60.0);
        timer.Tick += (_, _) => RefreshClock();
        timer.Start();

        void RefreshClock() {
            clockText.Text = MainWindow.FormatPrecise(editor.PreviewTime);
            // The null checks guard against a tick arriving before the buttons are assigned. Tap
            // stays disabled once the session reports that it is finished.
            if (tapButton is not null) tapButton.IsEnabled = !session.IsFinished;
            if (playPauseButton is not null) playPauseButton.Content = editor.Player.IsPlaying ? Strings.Get("transport.pause") : Strings.Get("transport.play");
        }

        UIElement BuildLineRow(int index) {
            var line = session.Lines[index];
            var grid = new Grid { Margin = new Thickness(0, 2, 0, 2) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Column 0 — state glyph (✓ stamped / ▶ current / • upcoming) + current-line accent color.
            string glyph = index < session.Cursor ? "✓" : index == session.Cursor ? "▶" : "•";
            var stateColor = index < session.Cursor ? Microsoft.UI.Colors.LimeGreen : index == session.Cursor ? Theme.Link : Theme.TextTertiary;
            var glyphText = new TextBlock { Text = glyph, Foreground = new SolidColorBrush(stateColor), Width = 20, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(glyphText, 0);
            grid.Children.Add(glyphText);

            // Column 1 — timestamp (display or editable TextBox), click-to-edit while that index holds the editing token.
            // Only one row can be in edit mode at a time, the one whose index equals editingIndex.
            // A tap on another stamp moves the editing token to that row.
            if (editingIndex == index) {
                // The seed text uses invariant culture so it matches the invariant TryParse in
                // Commit. A comma-decimal locale would otherwise change how the text parses back.
                var seededText = line.Start.ToString("0.###", CultureInfo.InvariantCulture);
                var box = new TextBox { Text = seededText, Width = 74, VerticalAlignment = VerticalAlignment.Center };
                bool committed = false;
                // Commit can fire twice: Enter commits and then moves focus, which also raises
                // LostFocus. The committed flag ensures Restamp and RefreshLines run only once per
                // edit.
                void Commit() {
                    if (committed) return;
                    committed = true;
                    editingIndex = null;
                    // An unchanged string is skipped, so a round-trip through "0.###" never
                    // rewrites the stored value. For example, 12.34567 is shown as 12.346 and kept
                    // as 12.34567 if left alone. Text that fails to parse is dropped silently, and
                    // the old stamp stays.
                    if (box.Text != seededText && double.TryParse(box.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed))
                        session.Restamp(index, parsed);
                    // RefreshLines rebuilds every row, which discards this TextBox. The
                    // editingIndex value must be cleared before the rebuild, otherwise the row
                    // would come back in edit mode.
                    RefreshLines();
                    // Focus returns to root so that Space taps again after an edit.
                    root.Focus(FocusState.Programmatic); // return focus to the dialog root, kill the stray caret
                }
                box.LostFocus += (_, _) => Commit();
                box.KeyDown += (_, e) => { if (e.Key == VirtualKey.Enter) { e.Handled = true; Commit(); } };
                Grid.SetColumn(box, 1);
                grid.Children.Add(box);
            } else {
                var stampBlock = new TextBlock { Text = MainWindow.FormatPrecise(line.Start), Width = 74, VerticalAlignment = VerticalAlignment.Center, Opacity = 0.8 };
                stampBlock.Tapped += (_, _) => { editingIndex = index; RefreshLines(); };
                Grid.SetColumn(stampBlock, 1);
                grid.Children.Add(stampBlock);
            }

            // Column 2 — line text, trimmed.
            var textBlock = new TextBlock { Text = line.Text, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 8, 0) };
            Grid.SetColumn(textBlock, 2);
            grid.Children.Add(textBlock);

            // Column 3 — ▶ seek + play from this timestamp.
            var playButton = new Button { Content = "▶", AllowFocusOnInteraction = false };
            // The captured line is the row's value at the moment the row was built. This stays
            // current because every session change rebuilds all rows.
            playButton.Click += (_, _) => playFromHere(line.Start);
            Grid.SetColumn(playButton, 3);
            grid.Children.Add(playButton);

            // Column 4 — ↓ Stamp: restamp this row to the current clock.
            var restampButton = new Button { Content = "↓", AllowFocusOnInteraction = false, Margin = new Thickness(4, 0, 0, 0) };
            restampButton.Click += (_, _) => { session.Restamp(index, editor.PreviewTime); RefreshLines(); };
            Grid.SetColumn(restampButton, 4);
            grid.Children.Add(restampButton);

            return grid;
        }

        void RefreshLines() {
            linesPanel.Children.Clear();
            UIElement? currentRow = null;
            // Every row is rebuilt on every change, so the cost grows with the line count. Row
            // handlers capture their index, so indices stay valid only until the next rebuild.
            for (int i = 0; i < session.Lines.Count; i++) {
                var row = BuildLineRow(i);
                // A cursor past the last line leaves currentRow null, and in that case no row is
                // scrolled into view.
                if (i == session.Cursor) currentRow = row;
                linesPanel.Children.Add(row);
            }
            RefreshClock();
            (currentRow as FrameworkElement)?.StartBringIntoView(new BringIntoViewOptions { VerticalAlignmentRatio = 0.5 });
        }

        // Focus is set on Opened so Space works without first clicking inside the dialog. The root
        // is focusable because IsTabStop is true.
        dialog.Opened += (_, _) => { root.Focus(FocusState.Programmatic); };
        // Every close path ends up here, including Cancel, Apply, and Escape. Stopping the timer
        // ends the ticks that reference this dialog, and playback is paused whatever its state.
        dialog.Closed += (_, _) => { timer.Stop(); pauseTransportUnconditionally(); };

        // The rows are filled before ShowAsync, so the first frame already shows the list and the
        // clock.
        RefreshLines();
        await dialog.ShowAsync();
    }
}
