/*
 * Builds the layers list and a canvas timeline from the editor's project: a time ruler, an audio
 * waveform with trim shading and handles, scene bars, one time-range bar per layer with keyframe
 * markers, and a playhead. RebuildTimeline clears the draw area and redraws everything. Its width
 * is the viewport width times the zoom, and a time t maps to x as width * (t / duration). Pointer
 * handlers on the draw area either seek or drag a trim handle. Handlers on each layer bar move or
 * resize that layer's range through shared drag fields, and open an interactive change only once
 * the pointer really moves. Ending a drag queues RebuildPanels on the dispatcher rather than
 * rebuilding inside the event.
 */
using System.Text.Unicode;
using Jaltedex.Automation;
using Jaltedex.Core.Audio;
using Jaltedex.Core.Export;
using Jaltedex.Editor;
using Jaltedex.Model;
using Jaltedex.Persistence;
using Jaltedex.Services;
using Jaltedex.UI.Editor;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.Windows.ApplicationModel.DynamicDependency;

#pragma warning disable WMC1110

namespace Jaltedex.UI;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Rebuilds the layer rows from scratch on every call, marking each row selected when its id is
    /// in SelectedLayerIds, then updates the count text, the empty state and the toolbar buttons.
    /// </summary>
    private void RebuildLayerRows()
    {
        if (_editor is null)
            return;

        // Cleared first so repeated rebuilds never duplicate rows.
        _layerRows.Clear();
        var layers = _editor.Project.Layers;
        // Top of list = topmost layer = end of the (bottom-to-top) list.
        for (var i = layers.Count - 1; i >= 0; i--)
        {
            var layer = layers[i];
            _layerRows.Add(LayerRowViewModel.From(layer, _editor.SelectedLayerIds.Contains(layer.Id)));
        }

        // The count is shown against Project.MaxLayers, for example "3 of 8" style text produced
        // by the "layers.count" resource.
        LayerCountText.Text = Strings.Format("layers.count", layers.Count, Project.MaxLayers);
        // The empty-state panel and the list are complementary: exactly one of them is visible.
        LayersEmptyState.Visibility = layers.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        LayersList.Visibility = layers.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

        // Duplicate, delete and both move buttons share one condition: at least one layer
        // selected. Undo follows the editor's own CanUndo instead.
        var any = _editor.SelectedLayerIds.Count > 0;
        DuplicateButton.IsEnabled = any;
        DeleteButton.IsEnabled = any;
        MoveUpButton.IsEnabled = any;
        MoveDownButton.IsEnabled = any;
        UndoButton.IsEnabled = _editor.CanUndo;
    }

    private void OnTimelineScrollViewerSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // The draw-area width is derived from ViewportWidth, so a size change needs a full redraw.
        RebuildTimeline();
    }

    private void OnTimelineZoomOutButtonClick(object sender, RoutedEventArgs e)
    {
        // Zoom moves in whole steps. With no editor the fallback 1.0 is computed, but
        // SetTimelineZoom then returns without doing anything.
        SetTimelineZoom((_editor?.TimelineZoom ?? 1.0) - 1.0);
    }

    private void OnTimelineZoomInButtonClick(object sender, RoutedEventArgs e)
    {
        SetTimelineZoom((_editor?.TimelineZoom ?? 1.0) + 1.0);
    }

    private void SetTimelineZoom(double value)
    {
        if (_editor is null)
            return;

        // Clamped to 1..12. Zooming in at 12 asks for 13 and stays at 12, and zooming out at 1
        // asks for 0 and stays at 1; the timeline is still redrawn in both cases.
        _editor.TimelineZoom = Math.Clamp(value, 1.0, 12.0);
        RebuildTimeline();
        UpdateTimelineZoomLabel();
    }

    private void UpdateTimelineZoomLabel()
    {
        if (_editor is null)
            return;

        // The "0" format shows the zoom as a whole number, e.g. "3x".
        TimelineZoomLabelText.Text = $"{_editor.TimelineZoom:0}x";
    }

    private void OnAddSceneButtonClick(object sender, RoutedEventArgs e)
    {
        _editor?.AddScene();
        // AddScene reports the scene limit through ErrorMessage rather than by throwing.
        if (_editor?.ErrorMessage is { } reason) StatusText.Text = reason;
    }

    private void OnDeleteSceneButtonClick(object sender, RoutedEventArgs e)
    {
        // Only a scene chosen by pressing its bar can be deleted; with nothing chosen the click
        // does nothing.
        if (_editor is null || _selectedTimelineSceneId is not { } id)
            return;

        _editor.DeleteScene(id);
        // Cleared because the id no longer names any scene.
        _selectedTimelineSceneId = null;
    }

    /// <summary>
    /// Redraws the whole timeline: the draw area is the viewport's width times the zoom, and tall
    /// enough for every layer row.
    /// </summary>
    private void RebuildTimeline()
    {
        if (_editor is null)
            return;

        // Removes every element, including the playhead; UpdateTimelinePlayhead later finds the
        // new one by its "Playhead" tag.
        TimelineDrawArea.Children.Clear();
        // The floor of 1 keeps the width positive before the viewport has a size. Example:
        // viewport 600 at zoom 3 gives 1800.
        var width = Math.Max(1, TimelineScrollViewer.ViewportWidth * _editor.TimelineZoom);
        // The same 1 s floor as UpdateTimelinePlayhead, so an empty project never divides by zero.
        var duration = Math.Max(1, _editor.Project.Duration);
        TimelineDrawArea.Width = width;
        // One row slot per layer below TimelineLayerRowsTop; DrawTimelineLayerRows stops at rows
        // that would not fit this height.
        TimelineDrawArea.Height = TimelineLayerRowsTop
            + _editor.Project.Layers.Count * (TimelineLayerRowHeight + TimelineLayerRowSpacing);
        // The layer rows and the playhead read the area's actual size, so the new size is laid
        // out before drawing.
        TimelineDrawArea.UpdateLayout();

        // Later children draw on top, so trim shading covers the waveform and the playhead, added
        // last, sits above every bar.
        DrawTimelineRuler(width, duration);
        DrawTimelineWaveform(width);
        DrawTimelineSceneBars(width, duration);
        DrawTimelineLayerRows(width, duration);
        DrawTimelinePlayhead(width, duration);
        UpdateTimelineZoomLabel();
    }

    private void DrawTimelineRuler(double width, double duration)
    {
        // Aims for roughly one tick every 80 px, never fewer than 2.
        var targetTicks = Math.Max(2, (int)(width / 80.0));
        var rawStep = duration / targetTicks;
        // Round to a "nice" human interval.
        double[] nice = [1, 2, 5, 10, 15, 30, 60, 120, 300, 600];
        // Picks the first nice step at least as large as the raw step, or 900 s if none is.
        // Example: width 800 and duration 47 give 10 ticks, a raw step of 4.7, and so a step of 5
        // (ticks at 0, 5, … 45).
        var step = nice.FirstOrDefault(s => s >= rawStep, 900);
        // The 0.001 tolerance keeps a last tick exactly at the duration despite floating-point
        // accumulation, e.g. a tick at 60 for duration 60 and step 5.
        for (double t = 0; t <= duration + 0.001; t += step)
        {
            var x = width * (t / duration);
            var tick = new Border
            {
                Width = 1, Height = 6, Background = Theme.Brush(Theme.TextTertiary, 0.6), IsHitTestVisible = false,
            };
            Microsoft.UI.Xaml.Controls.Canvas.SetLeft(tick, x);
            // Ticks sit at y 12 under labels at y 0; labels are shifted 3 px right of their tick.
            Microsoft.UI.Xaml.Controls.Canvas.SetTop(tick, 12);
            TimelineDrawArea.Children.Add(tick);

            var labelBlock = new TextBlock
            {
                Text = FormatClock(t), FontSize = 9, Opacity = 0.6, IsHitTestVisible = false,
            };
            Microsoft.UI.Xaml.Controls.Canvas.SetLeft(labelBlock, x + 3);
            Microsoft.UI.Xaml.Controls.Canvas.SetTop(labelBlock, 0);
            TimelineDrawArea.Children.Add(labelBlock);
        }
    }

    private void DrawTimelineWaveform(double width)
    {
        // Background track.
        var trackBg = new Border
        {
            Width = width,
            Height = TimelineWaveformHeight,
            Background = new SolidColorBrush(Colors.Black) { Opacity = 0.25 },
            IsHitTestVisible = false,
        };
        Microsoft.UI.Xaml.Controls.Canvas.SetLeft(trackBg, 0);
        Microsoft.UI.Xaml.Controls.Canvas.SetTop(trackBg, TimelineWaveformTop);
        TimelineDrawArea.Children.Add(trackBg);

        // Bars appear only when the analysis envelope has entries. The hint appears only when the
        // project has no audio, so audio without an envelope yet shows just the empty track. The
        // _editor! here relies on RebuildTimeline's null check.
        var peaks = _analysis?.WaveformEnvelope;
        if (peaks is not null && peaks.Count > 0)
            DrawWaveformBars(width, peaks);
        else if (_editor!.Project.Audio is null)
        {
            var hint = new TextBlock
            {
                Text = Strings.Get("timeline.noAudio"),
                FontSize = 10,
                Foreground = Theme.Brush(Theme.TextTertiary),
                IsHitTestVisible = false,
            };
            Microsoft.UI.Xaml.Controls.Canvas.SetLeft(hint, 8);
            Microsoft.UI.Xaml.Controls.Canvas.SetTop(hint, 36);
            TimelineDrawArea.Children.Add(hint);
        }

        // Drawn after the bars so the shading overlays them.
        DrawTimelineTrimShadingAndHandles(width);
    }

    private void DrawWaveformBars(double width, List<float> peaks)
    {
        // One column per pixel. perColumn can be below 1. Example: 5000 peaks over 1000 px gives 5
        // per column, so column 3 takes the max of peaks 15–19.
        var cols = Math.Max(1, (int)width);
        var perColumn = (double)peaks.Count / cols;
        var centerY = 43.0;

        for (var c = 0; c < cols; c++)
        {
            var start = (int)(c * perColumn);
            // With fewer peaks than pixels, end is forced past start so each column reads at least
            // one peak. Example: 500 peaks over 1000 px gives columns 2 and 3 both reading peak 1.
            var end = Math.Min(peaks.Count, Math.Max(start + 1, (int)((c + 1) * perColumn)));
            var peak = 0f;
            for (var i = start; i < end; i++)
                if (peaks[i] > peak)
                    peak = peaks[i];
            // Peaks above 1 are capped so a bar never exceeds 96% of the waveform height. The
            // floor of 1 px keeps silent columns visible.
            peak = Math.Min(1f, peak);
            var barHeight = Math.Max(1, peak * TimelineWaveformHeight * 0.96);

            var bar = new Border
            {
                Width = 1,
                Height = barHeight,
                Background = Theme.Brush(Theme.Bright, 0.75),
                IsHitTestVisible = false,
            };
            Microsoft.UI.Xaml.Controls.Canvas.SetLeft(bar, c);
            // Bars are centred vertically on y 43.
            Microsoft.UI.Xaml.Controls.Canvas.SetTop(bar, centerY - barHeight / 2);
            TimelineDrawArea.Children.Add(bar);
        }
    }

    private void DrawTimelineTrimShadingAndHandles(double width)
    {
        var audio = _editor!.Project.Audio;
        // A non-positive source duration would divide by zero below, so nothing is drawn.
        if (audio is null || audio.SourceDuration <= 0)
            return;

        // Trim points are mapped against the audio's SourceDuration, not the project duration.
        // Example: source 120 s, trim 30–90 s, width 1200 gives shading over 0–300 and 900–1200.
        var startX = width * (audio.TrimStart / audio.SourceDuration);
        var endX = width * (audio.TrimEnd / audio.SourceDuration);

        var shadeBefore = new Border
        {
            Width = Math.Max(0, startX),
            Height = TimelineWaveformHeight,
            Background = new SolidColorBrush(Colors.Black) { Opacity = 0.45 },
            IsHitTestVisible = false,
            Tag = "TrimShadeBefore",
        };
        Microsoft.UI.Xaml.Controls.Canvas.SetLeft(shadeBefore, 0);
        Microsoft.UI.Xaml.Controls.Canvas.SetTop(shadeBefore, TimelineWaveformTop);
        TimelineDrawArea.Children.Add(shadeBefore);

        var shadeAfter = new Border
        {
            Width = Math.Max(0, width - endX),
            Height = TimelineWaveformHeight,
            Background = new SolidColorBrush(Colors.Black) { Opacity = 0.45 },
            IsHitTestVisible = false,
            Tag = "TrimShadeAfter",
        };
        Microsoft.UI.Xaml.Controls.Canvas.SetLeft(shadeAfter, endX);
        Microsoft.UI.Xaml.Controls.Canvas.SetTop(shadeAfter, TimelineWaveformTop);
        TimelineDrawArea.Children.Add(shadeAfter);

        // One 4 px yellow handle per trim point, shifted left by 2 so it is centred on the trim
        // position.
        foreach (var (x, tag) in new[] { (startX, "TrimHandleStart"), (endX, "TrimHandleEnd") })
        {
            var handle = new Border
            {
                Width = 4,
                Height = TimelineWaveformHeight,
                Background = new SolidColorBrush(Colors.Yellow),
                IsHitTestVisible = false,
                Tag = tag,
            };
            Microsoft.UI.Xaml.Controls.Canvas.SetLeft(handle, x - 2);
            Microsoft.UI.Xaml.Controls.Canvas.SetTop(handle, TimelineWaveformTop);
            TimelineDrawArea.Children.Add(handle);
        }
    }

    private void DrawTimelineSceneBars(double width, double duration)
    {
        foreach (var scene in _editor!.Project.Scenes)
        {
            var x = width * (scene.Start / duration);
            // The 6 px minimum keeps very short scenes visible and pressable.
            var w = Math.Max(6, width * ((scene.End - scene.Start) / duration));
            var isSelected = scene.Id == _selectedTimelineSceneId;
            // Copied into a local so the press handler keeps this scene's id.
            var sceneId = scene.Id;

            var bar = new Border
            {
                Width = w,
                Height = TimelineSceneRowHeight,
                CornerRadius = new CornerRadius(3),
                Background = new SolidColorBrush(Colors.Purple) { Opacity = isSelected ? 0.7 : 0.35 },
                BorderBrush = isSelected ? new SolidColorBrush(Colors.White) : null,
                BorderThickness = new Thickness(isSelected ? 1.5 : 0),
                Child = new TextBlock { Text = scene.Name, FontSize = 9, Margin = new Thickness(4, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false },
            };
            bar.PointerPressed += (_, e) =>
            {
                // Marking the press handled keeps it from bubbling to the draw area's handler, so
                // choosing a scene never seeks.
                e.Handled = true;
                _selectedTimelineSceneId = sceneId;
                // Deferred because the rebuild clears the draw area, which includes the bar still
                // handling this event.
                DispatcherQueue.TryEnqueue(() => RebuildTimeline());
            };
            Microsoft.UI.Xaml.Controls.Canvas.SetLeft(bar, x);
            Microsoft.UI.Xaml.Controls.Canvas.SetTop(bar, TimelineSceneRowTop);
            TimelineDrawArea.Children.Add(bar);
        }
    }

    private void DrawTimelineLayerRows(double width, double duration)
    {
        // Display top layer first, so reverse the project order.
        var ordered = _editor!.Project.Layers.AsEnumerable().Reverse().ToList();
        for (var i = 0; i < ordered.Count; i++)
        {
            var rowTop = TimelineLayerRowsTop + i * (TimelineLayerRowHeight + TimelineLayerRowSpacing);
            // Relies on the UpdateLayout call in RebuildTimeline; with a stale ActualHeight, rows
            // for new layers would be skipped here.
            if (rowTop + TimelineLayerRowHeight > TimelineDrawArea.ActualHeight)
                break;
            var layer = ordered[i];
            var layerId = layer.Id;

            // x, w, lower and upper are captured by the handlers below, so every drag is measured
            // from the bar as it was drawn.
            var (lower, upper) = layer.TimeRange.Resolved(duration);
            var x = width * (lower / duration);
            // The 8 px minimum matches the 8 px edge zones used to pick resize versus move.
            var w = Math.Max(8, width * ((upper - lower) / duration));
            var isSelected = _editor.SelectedLayerIds.Contains(layerId);

            var bar = new Border
            {
                Width = w,
                Height = 16,
                CornerRadius = new CornerRadius(3),
                Background = new SolidColorBrush(isSelected ? Theme.Accent : Theme.TextTertiary) { Opacity = isSelected ? 0.55 : 0.28 },
                Child = new TextBlock { Text = layer.Name, FontSize = 9, Margin = new Thickness(4, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false },
            };
            // Tapping the layer bar also selects it.
            // Dragging it left/right moves its time range (both handles move
            // together, keeping its duration); dragging a bar's edge resizes
            // that one edge, clamped so a layer can never be compressed
            // below 0.2 seconds or pulled outside the timeline.
            bar.PointerPressed += (_, e) =>
            {
                e.Handled = true;
                bar.CapturePointer(e.Pointer);
                _editor.Select(layerId);
                var pointerX = e.GetCurrentPoint(TimelineDrawArea).Position.X;
                var localX = pointerX - x;
                _timelineLayerDragId = layerId;
                // Within 8 px of the left edge resizes the start and within 8 px of the right edge
                // resizes the end; anything else moves the body. Example: w 100 gives start at
                // localX 5, end at 95 and body at 50.
                _timelineLayerDragIsStart = localX < 8 ? true : localX > w - 8 ? false : null;
                // The pointer position and range are snapshotted so each move is computed from the
                // drag origin, not accumulated.
                _timelineLayerDragStartPointerX = pointerX;
                _timelineLayerDragStartRange = (lower, upper);
                _timelineLayerDragCommitted = false;
            };
            bar.PointerMoved += (_, e) =>
            {
                // Ignores moves over this bar when no drag is active or a different layer is being
                // dragged.
                if (_editor is null || _timelineLayerDragId != layerId)
                    return;
                var deltaX = e.GetCurrentPoint(TimelineDrawArea).Position.X - _timelineLayerDragStartPointerX;
                // Lazily open the batched change on the first real movement --
                // a bare click with no drag shouldn't create an undo entry.
                if (!_timelineLayerDragCommitted)
                {
                    if (Math.Abs(deltaX) < 2)
                        return; // sub-2px jitter; ignore until an actual drag
                    _editor.BeginInteractiveChange();
                    _timelineLayerDragCommitted = true;
                }

                // Pixels become seconds: width 1000, duration 50 and deltaX 40 give 2 s.
                var deltaSeconds = deltaX / width * duration;
                double newLower, newUpper;
                if (_timelineLayerDragIsStart == true)
                {
                    // The start stays between 0 and end − 0.2. Example: range 10–12 dragged by −15
                    // s gives 0, and by +5 s gives 11.8.
                    newLower = Math.Max(0, Math.Min(
                        _timelineLayerDragStartRange.end - 0.2,
                        _timelineLayerDragStartRange.start + deltaSeconds));
                    newUpper = _timelineLayerDragStartRange.end;
                }
                else if (_timelineLayerDragIsStart == false)
                {
                    newLower = _timelineLayerDragStartRange.start;
                    // The end stays between start + 0.2 and the project duration.
                    newUpper = Math.Min(duration, Math.Max(
                        _timelineLayerDragStartRange.start + 0.2,
                        _timelineLayerDragStartRange.end + deltaSeconds));
                }
                else
                {
                    // Body drag: move both handles together, preserving the
                    // layer's own duration rather than collapsing it.
                    var layerDuration = _timelineLayerDragStartRange.end - _timelineLayerDragStartRange.start;
                    // Clamped so the end stays within the duration. Example: duration 50, range
                    // 40–48 and +5 s give 42–50.
                    newLower = Math.Max(0, Math.Min(duration - layerDuration,
                        _timelineLayerDragStartRange.start + deltaSeconds));
                    newUpper = newLower + layerDuration;
                }

                // Applies the new range inside the interactive change opened on the first real
                // movement.
                _editor.UpdateLayerInteractive(layerId, l =>
                {
                    l.TimeRange.Start = newLower;
                    l.TimeRange.End = newUpper;
                });

                // Live repaint of just this bar, then the preview and overlay.
                bar.Width = Math.Max(8, width * ((newUpper - newLower) / duration));
                Microsoft.UI.Xaml.Controls.Canvas.SetLeft(bar, width * (newLower / duration));
                RenderAndPresent();
                UpdateSelectionOverlay();
            };
            bar.PointerReleased += (_, e) =>
            {
                bar.ReleasePointerCapture(e.Pointer);
                // Both release and capture loss call EndTimelineLayerDrag; its null check makes
                // the second call do nothing.
                EndTimelineLayerDrag();
            };
            bar.PointerCaptureLost += (_, _) => EndTimelineLayerDrag();
            Microsoft.UI.Xaml.Controls.Canvas.SetLeft(bar, x);
            Microsoft.UI.Xaml.Controls.Canvas.SetTop(bar, rowTop + 2);
            TimelineDrawArea.Children.Add(bar);

            // Keyframe diamonds along the bar.
            foreach (var keyframeTime in layer.Keyframes.AllTimes())
            {
                // Markers are placed by keyframe time on the shared time scale and shifted left 4
                // so the glyph is centred on its time.
                var diamondX = width * (keyframeTime / duration);
                var diamond = new TextBlock { Text = "◆", FontSize = 8, Foreground = new SolidColorBrush(Colors.Yellow), IsHitTestVisible = false };
                Microsoft.UI.Xaml.Controls.Canvas.SetLeft(diamond, diamondX - 4);
                Microsoft.UI.Xaml.Controls.Canvas.SetTop(diamond, rowTop + 10 - 6);
                TimelineDrawArea.Children.Add(diamond);
            }
        }
    }

    private void EndTimelineLayerDrag()
    {
        // No drag in progress means nothing to reset or rebuild.
        if (_timelineLayerDragId is null)
            return;
        _timelineLayerDragId = null;
        _timelineLayerDragIsStart = null;
        _timelineLayerDragCommitted = false;
        // Defer the rebuild: rebuilding synchronously from inside this
        // bar's own PointerReleased handler would destroy the very element currently
        // capturing the pointer mid-frame.
        DispatcherQueue.TryEnqueue(() => RebuildPanels());
    }

    private void DrawTimelinePlayhead(double width, double duration)
    {
        // The line spans at least TimelineLayerRowsTop, or the full draw-area height, and is
        // tagged so UpdateTimelinePlayhead can find it.
        var x = width * (_editor!.PreviewTime / duration);
        var playhead = new Border
        {
            Width = 1.5,
            Height = Math.Max(TimelineLayerRowsTop, TimelineDrawArea.ActualHeight),
            Background = Theme.Brush(Theme.Playhead),
            IsHitTestVisible = false,
            Tag = "Playhead",
        };
        Microsoft.UI.Xaml.Controls.Canvas.SetLeft(playhead, x);
        Microsoft.UI.Xaml.Controls.Canvas.SetTop(playhead, 0);
        TimelineDrawArea.Children.Add(playhead);
    }

    /// <summary>
    /// In-place horizontal update of just the playhead, instead of the full
    /// <see cref="RebuildTimeline"/> (which clears and rebuilds the entire
    /// timeline draw area).
    /// </summary>
    private void UpdateTimelinePlayhead()
    {
        if (_editor is null)
            return;

        // ActualWidth equals the width set by the last rebuild. Before layout it is 0 and the
        // update is skipped.
        var width = TimelineDrawArea.ActualWidth;
        if (width <= 0)
            return;

        // Uses the same 1 s floor as RebuildTimeline so both agree on the playhead position.
        var duration = Math.Max(1, _editor.Project.Duration);
        var x = width * (_editor.PreviewTime / duration);
        var playhead = TimelineDrawArea.Children
            .OfType<Border>()
            .FirstOrDefault(b => (string?)b.Tag == "Playhead");
        // No playhead exists until a rebuild has drawn one.
        if (playhead is null)
            return;

        Microsoft.UI.Xaml.Controls.Canvas.SetLeft(playhead, x);
    }

    private void OnTimelineDrawAreaPointerPressed(object sender, PointerRoutedEventArgs e)
    {
        if (_editor is null)
            return;

        // Capture keeps moves and the release arriving while the pointer leaves the draw area.
        TimelineDrawArea.CapturePointer(e.Pointer);

        // A press on (or very near) a trim handle starts dragging that
        // handle's trim point instead of seeking the transport.
        var point = e.GetCurrentPoint(TimelineDrawArea).Position;
        // True or false means the start or end handle was hit; null means a normal press, which
        // seeks.
        _draggingTrimHandleIsStart = HitTestTrimHandle(point.X, point.Y);
        if (_draggingTrimHandleIsStart is not null)
            return;

        _isDraggingTimeline = true;
        SeekToTimelinePosition(e);
    }

    private void OnTimelineDrawAreaPointerMoved(object sender, PointerRoutedEventArgs e)
    {
        // An active trim drag takes precedence over seeking.
        if (_draggingTrimHandleIsStart is { } isStart)
        {
            DragTrimHandleTo(e.GetCurrentPoint(TimelineDrawArea).Position.X, isStart);
            return;
        }

        if (!_isDraggingTimeline)
            return;

        SeekToTimelinePosition(e);
    }

    private void OnTimelineDrawAreaPointerReleased(object sender, PointerRoutedEventArgs e)
    {
        // Release ends both modes, seeking and trim dragging.
        _isDraggingTimeline = false;
        EndTrimHandleDrag();
        TimelineDrawArea.ReleasePointerCapture(e.Pointer);
    }

    private void OnTimelineDrawAreaPointerCaptureLost(object sender, PointerRoutedEventArgs e)
    {
        _isDraggingTimeline = false;
        EndTrimHandleDrag();
    }

    private void EndTrimHandleDrag()
    {
        // Nothing to do unless a trim drag is active.
        if (_draggingTrimHandleIsStart is null)
            return;

        _draggingTrimHandleIsStart = null;
        // Deferred like EndTimelineLayerDrag, so the rebuild runs after the pointer event has
        // finished.
        DispatcherQueue.TryEnqueue(() => RebuildPanels());
    }
}
