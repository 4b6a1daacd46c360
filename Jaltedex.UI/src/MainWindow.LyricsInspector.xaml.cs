/*
 * Builds the inspector section for a lyrics layer from a snapshot of its LyricsContent. The
 * section holds a line count, a draft editor for pasted or edited lyric text, sync and import
 * actions, a display-mode menu, fields that depend on the mode, shared style fields and one timing
 * row per line. Every edit goes through _editor.UpdateLayer with the layer id, and each callback
 * re-checks that the layer still holds LyricsContent. The draft lives in the window fields
 * _lyricsDraftLayerId and _lyricsDraftText, so an unfinished edit survives a rebuild of this panel
 * and is shown again.
 */
using System;





using System.Linq;

using System.Text.Json;


using Microsoft.UI;

using Microsoft.UI.Text;

using Microsoft.UI.Windowing;

using Microsoft.UI.Xaml;

using Microsoft.UI.Xaml.Controls;

using Microsoft.UI.Xaml.Input;

using Microsoft.UI.Xaml.Media;

using Microsoft.UI.Xaml.Media.Animation;

using Microsoft.UI.Xaml.Shapes;

using Windows.System;

using Windows.UI;

using Jaltedex.Core.Audio;

using Jaltedex.Editor;

using Jaltedex.Model;

using Jaltedex.Persistence;

using Jaltedex.Services;

using Color = Windows.UI.Color;

namespace Jaltedex.UI;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Returns a new StackPanel each call, and all handlers capture layerId and this content
    /// snapshot.
    /// </summary>
    private Microsoft.UI.Xaml.Controls.StackPanel BuildLyricsSection(LyricsContent content, Guid layerId)
    {
        var section = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 8, Margin = new Microsoft.UI.Xaml.Thickness(0, 8, 0, 0) };

        section.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock { Text = Strings.Get("layer.kind.lyrics"), FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, FontSize = 12 });

        section.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock
        {
            Text = Strings.Format("status.lineCount", content.Lines.Count),
            Opacity = 0.7,
            FontSize = 11,
        });

        // Paste / Edit textarea section (always available)
        var isEditing = _lyricsDraftLayerId == layerId;
        // When the stored draft belongs to this layer, the editor opens with the saved draft text
        // instead of the current lines, and the paste button starts hidden.
        var pasteButton = new Microsoft.UI.Xaml.Controls.Button { Content = Strings.Get("inspector.pasteLyrics"), Visibility = isEditing ? Microsoft.UI.Xaml.Visibility.Collapsed : Microsoft.UI.Xaml.Visibility.Visible };
        // Outside a draft, the box is seeded with the current lines joined by "\n", one lyric per
        // row.
        var draftBox = new Microsoft.UI.Xaml.Controls.TextBox { AcceptsReturn = true, TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap, Height = 100, Text = isEditing ? (_lyricsDraftText ?? "") : string.Join("\n", content.Lines.Select(l => l.Text)) };
        var applyButton = new Microsoft.UI.Xaml.Controls.Button { Content = Strings.Get("action.apply") };
        var cancelButton = new Microsoft.UI.Xaml.Controls.Button { Content = Strings.Get("action.cancel") };
        var actions = new Microsoft.UI.Xaml.Controls.StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 8 };
        actions.Children.Add(applyButton);
        actions.Children.Add(cancelButton);
        var editorPanel = new Microsoft.UI.Xaml.Controls.StackPanel
        {
            Spacing = 6,
            Visibility = isEditing ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed,
        };
        editorPanel.Children.Add(draftBox);
        editorPanel.Children.Add(actions);
        // Every text change records this layer as the draft owner, so the typed text is restored
        // if the panel is rebuilt before Apply or Cancel.
        draftBox.TextChanged += (s, e) => { _lyricsDraftLayerId = layerId; _lyricsDraftText = draftBox.Text; };
        // Reloads the box from the snapshot's lines and discards any earlier draft text, then
        // claims the draft for this layer and swaps the button for the editor.
        pasteButton.Click += (s, e) => {
            draftBox.Text = string.Join("\n", content.Lines.Select(l => l.Text));
            _lyricsDraftLayerId = layerId;
            _lyricsDraftText = draftBox.Text;
            pasteButton.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            editorPanel.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
        };
        cancelButton.Click += (s, e) => {
            // Clearing both fields ends the draft, so a later rebuild shows the paste button
            // again.
            _lyricsDraftLayerId = null; _lyricsDraftText = null;
            editorPanel.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed; pasteButton.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
        };
        applyButton.Click += (s, e) => {
            // Without an editor the click does nothing and the draft stays open.
            if (_editor is null) return;
            var parsed = LrcSrtImporter.ParsePlainText(draftBox.Text);
            // The draft is cleared before the layer update, so any panel built after this point
            // shows the paste button and not the old text.
            _lyricsDraftLayerId = null;
            _lyricsDraftText = null;
            _editor.UpdateLayer(layerId, layer =>
            {
                if (layer.Content is LyricsContent c)
                {
                    var existing = c.Lines;
                    for (var i = 0; i < parsed.Count && i < existing.Count; i++)
                    { parsed[i].Start = existing[i].Start; parsed[i].End = existing[i].End; }
                    c.Lines = parsed;
                }
            });
            editorPanel.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            pasteButton.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
        };
        section.Children.Add(pasteButton);
        section.Children.Add(editorPanel);

        // Sync is enabled only if there is at least one line and the project has audio. This is
        // checked once, when the panel is built.
        var syncButton = new Microsoft.UI.Xaml.Controls.Button { Content = Strings.Get("inspector.lyrics.sync"), IsEnabled = content.Lines.Count > 0 && _editor?.Project.Audio is not null };
        syncButton.Click += (s, e) => ShowLyricSyncAsync();

        var importButton = new Microsoft.UI.Xaml.Controls.Button { Content = Strings.Get("inspector.lyrics.import") };
        var importStatus = new Microsoft.UI.Xaml.Controls.TextBlock { Text = "", TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap, Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Orange), Opacity = 0.9, FontSize = 12 };
        importButton.Click += (s, e) => {
            if (_editor is null) return;
            // The import task is started and its result discarded. Only the layer id is passed, so
            // the import locates its target by id.
            _ = ImportLyricsAsync(layerId);
        };

        var actionStack = new Microsoft.UI.Xaml.Controls.StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 8 };
        actionStack.Children.Add(syncButton);
        actionStack.Children.Add(importButton);
        section.Children.Add(actionStack);
        section.Children.Add(importStatus);

        section.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock { Text = Strings.Get("inspector.lyrics.display"), FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, FontSize = 12, Margin = new Microsoft.UI.Xaml.Thickness(0, 4, 0, 0) });

        var modeButton = new Microsoft.UI.Xaml.Controls.Button { Content = LyricModeLabel(content.Mode), AllowFocusOnInteraction = false };
        var modeFlyout = new Microsoft.UI.Xaml.Controls.MenuFlyout();
        // Each menu item captures its own mode value from the foreach iteration and writes that
        // mode to the layer when clicked.
        foreach (var mode in new[] { LyricDisplayMode.LineByLine, LyricDisplayMode.Karaoke, LyricDisplayMode.VerticalScroll })
        {
            var item = new Microsoft.UI.Xaml.Controls.MenuFlyoutItem { Text = LyricModeLabel(mode) };
            item.Click += (s, e) => {
                if (_editor is null) return;
                _editor.UpdateLayer(layerId, layer => { if (layer.Content is LyricsContent c) c.Mode = mode; });
            };
            modeFlyout.Items.Add(item);
        }
        modeButton.Flyout = modeFlyout;
        section.Children.Add(modeButton);

        // The karaoke highlight colour is only shown in Karaoke mode, and opacity and context
        // only in VerticalScroll mode. Changing the mode shows the other fields only once the
        // panel is rebuilt.
        if (content.Mode == LyricDisplayMode.Karaoke)
        {
            section.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock { Text = Strings.Get("inspector.lyrics.highlight"), Margin = new Microsoft.UI.Xaml.Thickness(0, 4, 0, 0) });
            var colorRow = new Microsoft.UI.Xaml.Controls.StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 8 };
            // Each channel field clamps its input to 0..1 and builds a new RGBA from the layer's
            // current values, so the other channels and alpha are kept. Alpha has no field here.
            // Typing 1.4 for R stores 1.0.
            colorRow.Children.Add(BuildNumericField("R", content.KaraokeHighlight.R, layerId, (l, v) => { if (l.Content is LyricsContent c) c.KaraokeHighlight = new RGBA((float)Math.Clamp(v, 0, 1), c.KaraokeHighlight.G, c.KaraokeHighlight.B, c.KaraokeHighlight.A); }, ThreeUpNumericFieldWidth));
            colorRow.Children.Add(BuildNumericField("G", content.KaraokeHighlight.G, layerId, (l, v) => { if (l.Content is LyricsContent c) c.KaraokeHighlight = new RGBA(c.KaraokeHighlight.R, (float)Math.Clamp(v, 0, 1), c.KaraokeHighlight.B, c.KaraokeHighlight.A); }, ThreeUpNumericFieldWidth));
            colorRow.Children.Add(BuildNumericField("B", content.KaraokeHighlight.B, layerId, (l, v) => { if (l.Content is LyricsContent c) c.KaraokeHighlight = new RGBA(c.KaraokeHighlight.R, c.KaraokeHighlight.G, (float)Math.Clamp(v, 0, 1), c.KaraokeHighlight.A); }, ThreeUpNumericFieldWidth));
            section.Children.Add(colorRow);
        }

        // Scrolling mode: inactive opacity + scroll context
        if (content.Mode == LyricDisplayMode.VerticalScroll)
        {
            // Inactive opacity is clamped to 0..1.
            section.Children.Add(BuildNumericField(Strings.Get("inspector.lyrics.inactiveOpacity"), content.InactiveOpacity, layerId,
                (l, v) => { if (l.Content is LyricsContent c) c.InactiveOpacity = Math.Clamp(v, 0, 1); }, DefaultNumericFieldWidth));
            // Context is truncated to an integer and then clamped to 0..5, so 7.8 becomes 7 and
            // then 5, and -2 becomes 0.
            section.Children.Add(BuildNumericField(Strings.Get("inspector.lyrics.context"), content.ScrollContext, layerId,
                (l, v) => { if (l.Content is LyricsContent c) c.ScrollContext = Math.Clamp((int)v, 0, 5); }, DefaultNumericFieldWidth));
        }

        // Shared style fields: font and base color
        section.Children.Add(BuildTextContentBox(Strings.Get("inspector.font"), content.Style.FontName, layerId,
            (l, v) => { if (l.Content is LyricsContent c) c.Style.FontName = v; }));
        // Font size has a floor of 0.01, so entering 0 or a negative value stores 0.01.
        section.Children.Add(BuildNumericField("Size", content.Style.FontSize, layerId,
            (l, v) => { if (l.Content is LyricsContent c) c.Style.FontSize = Math.Max(0.01, v); }, DefaultNumericFieldWidth));
        var styleColorRow = new Microsoft.UI.Xaml.Controls.StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 8 };
        // The base colour uses the same per-channel clamp-and-rebuild pattern as the karaoke
        // highlight, writing to Style.Color.
        styleColorRow.Children.Add(BuildNumericField("R", content.Style.Color.R, layerId, (l, v) => { if (l.Content is LyricsContent c) c.Style.Color = new RGBA((float)Math.Clamp(v, 0, 1), c.Style.Color.G, c.Style.Color.B, c.Style.Color.A); }, ThreeUpNumericFieldWidth));
        styleColorRow.Children.Add(BuildNumericField("G", content.Style.Color.G, layerId, (l, v) => { if (l.Content is LyricsContent c) c.Style.Color = new RGBA(c.Style.Color.R, (float)Math.Clamp(v, 0, 1), c.Style.Color.B, c.Style.Color.A); }, ThreeUpNumericFieldWidth));
        styleColorRow.Children.Add(BuildNumericField("B", content.Style.Color.B, layerId, (l, v) => { if (l.Content is LyricsContent c) c.Style.Color = new RGBA(c.Style.Color.R, c.Style.Color.G, (float)Math.Clamp(v, 0, 1), c.Style.Color.A); }, ThreeUpNumericFieldWidth));
        section.Children.Add(styleColorRow);

        // The timing list is omitted when there are no lines.
        if (content.Lines.Count > 0)
        {
            section.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock { Text = Strings.Get("inspector.lyrics.timings"), FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, FontSize = 12, Margin = new Microsoft.UI.Xaml.Thickness(0, 4, 0, 0) });
            for (var i = 0; i < content.Lines.Count; i++)
            {
                // The copy gives each row's lambda its own index, because the for-loop variable is
                // shared across iterations.
                var index = i;
                var line = content.Lines[index];
                var lineRow = new Microsoft.UI.Xaml.Controls.StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 4 };
                // Each row shows only the line's Start time next to its text trimmed to 150
                // pixels. End is not shown.
                lineRow.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock { Text = FormatPrecise(line.Start), Width = 66, FontSize = 10, VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center });
                lineRow.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock { Text = line.Text, FontSize = 10, Width = 150, TextTrimming = Microsoft.UI.Xaml.TextTrimming.CharacterEllipsis, VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center });
                var setButton = new Microsoft.UI.Xaml.Controls.Button { Content = "↓", AllowFocusOnInteraction = false };
                setButton.Click += (s, e) => {
                    if (_editor is null) return;
                    _editor.UpdateLayer(layerId, layer =>
                    {
                        // The bounds check covers a line list that was replaced by a shorter one
                        // after this row was built. Only Start is set to the playhead time, and
                        // End is left as it was.
                        if (layer.Content is LyricsContent c && index < c.Lines.Count)
                            c.Lines[index].Start = _editor.PlayheadTime;
                    });
                };
                lineRow.Children.Add(setButton);
                var seekButton = new Microsoft.UI.Xaml.Controls.Button { Content = "▶", AllowFocusOnInteraction = false };
                // Seeks to the Start of the line object captured when the row was built. If Apply
                // later swapped in a new list, the time read here comes from the old line object.
                seekButton.Click += (s, e) => SeekAndRefresh(line.Start);
                lineRow.Children.Add(seekButton);
                section.Children.Add(lineRow);
            }
        }

        // The caller places the finished section in the inspector.
        return section;
    }
}
