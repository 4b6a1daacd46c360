/*
 * Builds, lays out and edits the preview canvas of the main window, and keeps the open project,
 * its audio analysis and its autosave in step with the editor. Loading a project replaces the
 * editor, trims the analysis cache to the new audio file and refreshes every panel. Layout sizes
 * the canvas in DIPs and the swap chain and offscreen target in physical pixels. Pointer handlers
 * turn presses and drags into selection, move-with-snapping or resize edits through the editor's
 * interactive change calls. Editor change events redraw the canvas, rebuild panels and arm a
 * one-shot autosave timer whose save clears the dirty flag only if no edit came in during the
 * write.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.Storage.Pickers;
using Microsoft.UI.Xaml.Input;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Jaltedex.Automation;
using Jaltedex.Core.Audio;
using Jaltedex.Core.Export;
using Jaltedex.Core.Rendering;
using Jaltedex.Editor;
using Jaltedex.Model;
using Jaltedex.Persistence;
using Jaltedex.Services;
using WinRT.Interop;

namespace Jaltedex.UI;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Creates the built-in project and its analysis, stores it in the project store and returns it
    /// with its bundle path. Loading it into the editor is left to the caller.
    /// </summary>
    private async System.Threading.Tasks.Task<(Project project, string filePath)> BuildAndLoadFixtureProjectAsync()
    {
        // The caller awaited store init before calling this, so _projectStore
        // is guaranteed non-null. The explicit check just makes that contract
        // visible instead of relying on ! suppression alone.
        if (_projectStore is null) throw new InvalidOperationException(
            "BuildAndLoadFixtureProjectAsync requires _projectStore to already be constructed.");

        var project = BuildHardcodedProject();
        // The analysis is cached under the project's audio path, so a later LoadProjectAsync for
        // this project finds it already cached and skips analyzing the file.
        _analysis = BuildHardcodedAnalysis();
        var key = project.Audio?.Media.WindowsFilePath;
        if (key is not null) _analysisByPath[key] = _analysis;

        // The bundle path is derived from the project id, so saving this project again overwrites
        // the same bundle.
        var path = _projectStore.BundlePath(project.Id);
        await _projectStore.SaveAsync(project, path);
        return (project, path);
    }

    /// <summary>
    /// Swaps in a new editor for the given project and refreshes all dependent UI. A null filePath
    /// leaves the project with no save location, so FlushAutosaveAsync will not write it.
    /// </summary>
    private async System.Threading.Tasks.Task LoadProjectAsync(Project project, string? filePath)
    {
        // A pending autosave belongs to the outgoing editor, so the timer is dropped before the
        // editor is replaced.
        _autosaveTimer?.Stop();
        _autosaveTimer = null;

        if (_editor is not null)
        {
            // The old editor is unhooked before it is replaced, so its change events no longer
            // drive this window, and its player is disposed.
            _editor.Changed -= OnEditorChanged;
            _editor.Player.Dispose();
        }

        // The previous project's token is released before a token for the incoming project id is
        // taken, and no token is taken when there is no open-projects registry.
        _openProjectToken?.Dispose();
        _openProjectToken = _openProjects is not null
            ? new OpenProjectToken(_openProjects, project.Id)
            : null;

        _editor = new EditorViewModel(project);
        _editor.Changed += OnEditorChanged;
        _currentProjectFilePath = filePath;
        _selectedTimelineSceneId = null;

        var incomingAudioPath = project.Audio?.Media.WindowsFilePath;
        // Keeps only the entry for the incoming audio file, so after this loop the cache holds at
        // most one analysis. ToList copies the keys first because the dictionary is modified
        // inside the loop.
        foreach (var staleKey in _analysisByPath.Keys.Where(p => p != incomingAudioPath).ToList())
            _analysisByPath.Remove(staleKey);

        var audioPath = project.Audio?.Media.WindowsFilePath;
        // Analysis runs only for an audio file that exists on disk and is not already cached, such
        // as one seeded by BuildAndLoadFixtureProjectAsync.
        if (audioPath is not null && System.IO.File.Exists(audioPath) && !_analysisByPath.ContainsKey(audioPath))
            await AnalyzeAudioFileAsync(audioPath);

        await ReconcileImageLayersAsync(project);
        // Runs after the image reconcile and the optional analysis, so _analysis reflects the
        // cache as it stands once loading is done.
        ResolveAnalysisForCurrentProject();

        // Layout goes first because the panels and the selection overlay read the canvas size it
        // sets.
        UpdateCanvasLayout();
        UpdateZoomLabel();
        RebuildPanels();
        UpdateTransportDisplay();
        UpdateProjectChrome();
    }

    private void OnCanvasContainerSizeChanged(object sender, SizeChangedEventArgs e) => UpdateCanvasLayout();

    private void OnCanvasCompositionScaleChanged(SwapChainPanel sender, object args) => UpdateCanvasLayout();

    /// <summary>
    /// Sizes the canvas and overlay to fit the container, creates or resizes the GPU buffers to
    /// match, then redraws. It returns early, without drawing, until there is an editor, an engine
    /// and a positive container size.
    /// </summary>
    private void UpdateCanvasLayout()
    {
        if (_editor is null || _engine is null) return;

        // Recorded before the size check, so OnEditorChanged compares later aspect-ratio changes
        // against this value even when layout could not run yet.
        _lastLaidOutAspectRatio = _editor.Project.AspectRatio;

        var containerWidth = CanvasContainer.ActualWidth;
        // The transport bar takes the bottom of the container, so only the height above it is
        // available to the canvas.
        var containerHeight = CanvasContainer.ActualHeight - TransportBarHeight;
        if (containerWidth <= 0 || containerHeight <= 0) return;

        var aspectRatio = _editor.Project.AspectRatio.Ratio();
        var (fittedWidth, fittedHeight) = ComputeFitSize(
            containerWidth, containerHeight, aspectRatio,
            _editor.CanvasZoom, _editor.IsCanvasFitToWindow);

        Canvas.Width = fittedWidth;
        Canvas.Height = fittedHeight;
        SelectionOverlay.Width = fittedWidth;
        SelectionOverlay.Height = fittedHeight;
        // Centred in the space above the transport bar, which sits at the container's bottom.
        Canvas.Margin = SelectionOverlay.Margin = new Thickness(0, 0, 0, TransportBarHeight);

        // Canvas / SelectionOverlay Width/Height are DIPs, but the swap chain
        // and render-target buffer sizes must be in PHYSICAL pixels. At 150%/
        // 200% DPI, feeding DIPs directly into CreateSwapChainForComposition
        // upscales the render (blurry preview) and into CreateOffscreenTarget
        // mis-sizes the buffers relative to what the panel actually presents.
        var dipToPixelX = Canvas.CompositionScaleX > 0 ? Canvas.CompositionScaleX : 1.0;
        // A composition scale of 0 or less is treated as 1, so the buffer size falls back to the
        // DIP size.
        var dipToPixelY = Canvas.CompositionScaleY > 0 ? Canvas.CompositionScaleY : 1.0;
        // Example: a fitted width of 1000 DIPs at a scale of 1.5 gives 1500 pixels, and a height
        // of 562.5 gives 843.75, rounded to 844. Max keeps each side at 1 or more.
        var pixelWidth = Math.Max(1, (int)Math.Round(fittedWidth * dipToPixelX));
        var pixelHeight = Math.Max(1, (int)Math.Round(fittedHeight * dipToPixelY));

        // On the first layout both buffers are created and the swap chain is attached to the
        // panel. Every later layout only resizes them.
        if (_target is null || _swapChain is null)
        {
            _target = _engine.CreateOffscreenTarget(pixelWidth, pixelHeight, Format.R8G8B8A8_UNorm);
            _swapChain = Interop.CompositionSwapChainFactory.Create(_engine, pixelWidth, pixelHeight);
            Interop.SwapChainPanelInterop.AttachSwapChain(Canvas, _swapChain);
        }
        else
        {
            ResizeRenderTargets(pixelWidth, pixelHeight);
        }
        // The panel shows one buffer pixel per DIP, so the inverse scale brings the
        // physical-pixel buffers back to the canvas's DIP size.
        using (var swapChain2 = _swapChain.QueryInterface<IDXGISwapChain2>())
            swapChain2.MatrixTransform = System.Numerics.Matrix3x2.CreateScale((float)(1 / dipToPixelX), (float)(1 / dipToPixelY));

        // Redraws at the new size, then redraws the selection box, which depends on Canvas.Width
        // and Canvas.Height.
        RenderAndPresent();
        UpdateSelectionOverlay();
        UpdateTransportDisplay();
    }

    /// <summary>
    /// Fits the canvas into the container (minus a margin) at the given aspect ratio,
    /// then applies the zoom factor unless the canvas is fit to the window.
    /// </summary>
    private static (double width, double height) ComputeFitSize(
        double containerWidth, double containerHeight, double aspectRatio, double zoom, bool isFitToWindow)
    {
        // 64 DIPs are taken from each dimension as margin, and Max keeps each dimension at 1 or
        // more so the division below is never by zero.
        var availableWidth = Math.Max(1, containerWidth - 64);
        var availableHeight = Math.Max(1, containerHeight - 64);

        var width = availableWidth;
        // Fits by width first and falls back to fitting by height when the canvas would be too
        // tall. Example: a 1064x664 container at 16:9 leaves 1000x600, and the width-first fit
        // gives 1000x562.5, which fits.
        var height = width / aspectRatio;
        if (height > availableHeight)
        {
            height = availableHeight;
            width = height * aspectRatio;
        }

        // Zoom scales the fitted size only when fit-to-window is off, so a zoom of 2 turns
        // 1000x562.5 into 2000x1125.
        if (!isFitToWindow)
        {
            width *= zoom;
            height *= zoom;
        }

        return (width, height);
    }

    /// <summary>
    /// Resizes the swap chain buffers and rebuilds the offscreen target so both match
    /// the new physical size after a DPI or size change.
    /// </summary>
    private void ResizeRenderTargets(int pixelWidth, int pixelHeight)
    {
        if (_engine is null || _swapChain is null || _target is null) return;
        // Nothing is done when the target already has the requested size. After a failed resize
        // the target keeps its old size, so the next layout at this size tries again.
        if (_target.Width == pixelWidth && _target.Height == pixelHeight) return;

        SharpGen.Runtime.Result hr;
        // The lock serializes the resize with any other code that locks the same engine object.
        // The buffer count is 2 and the format matches the one used when the target is created.
        lock (_engine) hr = _swapChain.ResizeBuffers(2, (uint)pixelWidth, (uint)pixelHeight, Format.R8G8B8A8_UNorm, SwapChainFlags.None);
        if (hr.Failure)
        {
            StatusText.Text = Strings.Format("status.canvasResizeFailed", $"{hr} (0x{hr.Code:X8})");
            return;
        }

        // The offscreen target is only rebuilt after the swap chain resized successfully, and the
        // old one is disposed before the new one is created.
        _target.Dispose();
        _target = null;
        _target = _engine.CreateOffscreenTarget(pixelWidth, pixelHeight, Format.R8G8B8A8_UNorm);
    }

    /// <summary>
    /// Starts a resize or move drag, or changes the selection. It records the pointer position and
    /// each dragged layer's starting transform, and OnCanvasPointerMoved measures every move
    /// against these.
    /// </summary>
    private void OnCanvasPointerPressed(object sender, PointerRoutedEventArgs e)
    {
        if (_editor is null) return;
        e.Handled = true;   // the canvas handles drag/hit-testing itself — don't let the press bubble to the container
        var point = e.GetCurrentPoint(Canvas);
        _dragStartPointerPos = point.Position;
        _dragCommitted = false;
        _activeHandle = null;
        _dragStartTransforms.Clear();

        // Check resize handles on current primary selection first
        var primary = _editor.PrimarySelection;
        // Handles belong only to the unlocked primary selection, and a handle hit takes priority
        // over selecting whatever layer lies under the pointer.
        if (primary is not null && !primary.IsLocked)
        {
            var transform = primary.ResolvedTransform(PreviewTimeSeconds);
            var box = LayerBoxInCanvasSpace(transform);
            // The hit test receives the box's centre and size, which are computed from its
            // top-left corner here.
            var handle = CanvasInteraction.HitTestHandle(
                point.Position.X, point.Position.Y,
                box.x + box.w / 2, box.y + box.h / 2,
                box.w, box.h);

            if (handle is not null)
            {
                _activeHandle = handle.Value;
                // A resize drag records only the primary layer, which is why the move handler can
                // take the first key as the layer to resize.
                _dragStartTransforms[primary.Id] = transform;
                Canvas.CapturePointer(e.Pointer);
                return;
            }
        }

        // Hit test for a new selection
        var normalized = CanvasInteraction.ToNormalized(
            point.Position.X, point.Position.Y, Canvas.Width, Canvas.Height);
        // The pointer is converted to canvas-relative coordinates so the hit test can compare it
        // with the layers' normalized transforms at the current preview time.
        var hit = CanvasInteraction.HitTestLayer(_editor.Project.Layers, normalized, PreviewTimeSeconds);

        if (hit is null)
        {
            _editor.Select(null);
            RebuildPanels();
            return;
        }

        // A click on a layer that is already selected keeps the whole selection, so a
        // multi-selection can be dragged together.
        if (!_editor.SelectedLayerIds.Contains(hit.Id))
            _editor.Select(hit.Id);
        RebuildPanels();

        // Every selected layer that can be moved is recorded, so a move drag moves the whole
        // selection together.
        foreach (var layer in _editor.SelectedLayers.Where(l => l.Kind.IsDirectlyManipulable() && !l.IsLocked))
            _dragStartTransforms[layer.Id] = layer.ResolvedTransform(PreviewTimeSeconds);
        // If no selected layer can be moved, the dictionary stays empty and later moves are
        // ignored, though the pointer is still captured.
        Canvas.CapturePointer(e.Pointer);
    }

    /// <summary>
    /// Applies the drag as an offset from the start position rather than from the last move, so
    /// rounding does not build up over many move events.
    /// </summary>
    private void OnCanvasPointerMoved(object sender, PointerRoutedEventArgs e)
    {
        if (_editor is null || _dragStartTransforms.Count == 0) return;

        var point = e.GetCurrentPoint(Canvas).Position;

        // The first move past the dead zone opens one interactive change, and the rest of the
        // drag's edits go into it.
        if (!_dragCommitted)
        {
            var dx = point.X - _dragStartPointerPos.X;
            var dy = point.Y - _dragStartPointerPos.Y;
            // 2px dead zone so a click without movement doesn't commit a change
            if (Math.Sqrt(dx * dx + dy * dy) < DragThreshold)
                return;

            _editor.BeginInteractiveChange();
            _dragCommitted = true;
        }

        // The pixel offset is normalized by the canvas size. Example: 80 pixels on an
        // 800-pixel-wide canvas gives 0.1, moving a layer that started at X 0.3 to 0.4. Max keeps
        // a zero size from being used as a divisor.
        var deltaX = (point.X - _dragStartPointerPos.X) / Math.Max(1, Canvas.Width);
        var deltaY = (point.Y - _dragStartPointerPos.Y) / Math.Max(1, Canvas.Height);

        double? snapX = null, snapY = null;

        if (_activeHandle is not null)
        {
            // Resize drag — single layer only
            var id = _dragStartTransforms.Keys.First();
            var start = _dragStartTransforms[id];
            var (size, position) = CanvasInteraction.ApplyResize(
                _activeHandle.Value, start, deltaX, deltaY);
            _editor.UpdateLayerInteractive(id, l =>
            {
                l.Transform.Size = size;
                l.Transform.Position = position;
            });
        }
        else
        {
            // Move drag — possibly multi-selection
            var otherCenters = _editor.Project.Layers
                .Where(l => !_dragStartTransforms.ContainsKey(l.Id) && l.Kind.IsDirectlyManipulable())
                .Select(l => l.ResolvedTransform(PreviewTimeSeconds).Position)
                .ToList();

            var xThresholds = new List<double> { 0.5 };
            xThresholds.AddRange(otherCenters.Select(c => c.X));
            var yThresholds = new List<double> { 0.5 };
            yThresholds.AddRange(otherCenters.Select(c => c.Y));

            foreach (var (id, start) in _dragStartTransforms)
            {
                var proposed = start.Position.Offset(deltaX, deltaY);
                var (newX, snappedX) = CanvasInteraction.SnapAxis(proposed.X, xThresholds);
                var (newY, snappedY) = CanvasInteraction.SnapAxis(proposed.Y, yThresholds);

                // With several layers dragged, the guide shows the snap value of the last dragged
                // layer that snapped on each axis.
                if (snappedX) snapX = newX;
                if (snappedY) snapY = newY;

                var finalPosition = new NormalizedPoint(newX, newY);
                _editor.UpdateLayerInteractive(id, l => l.Transform.Position = finalPosition);
            }
        }

        // The guides are drawn after UpdateSelectionOverlay because that call clears the overlay
        // first.
        RenderAndPresent();
        UpdateSelectionOverlay();
        UpdateSnapGuides(snapX, snapY);
    }

    private void OnCanvasPointerReleased(object sender, PointerRoutedEventArgs e)
    {
        Canvas.ReleasePointerCapture(e.Pointer);
        // EndCanvasDrag may run again when capture is lost. A second call finds nothing committed
        // and only clears state that is already empty.
        EndCanvasDrag();
    }

    private void OnCanvasPointerCaptureLost(object sender, PointerRoutedEventArgs e) => EndCanvasDrag();

    /// <summary>
    /// Clears the drag state. The panels are rebuilt only when the drag actually changed something,
    /// so a plain click does not trigger a second rebuild.
    /// </summary>
    private void EndCanvasDrag()
    {
        var committed = _dragCommitted;
        _dragStartTransforms.Clear();
        _activeHandle = null;
        _dragCommitted = false;
        if (committed)
            RebuildPanels();
    }

    /// <summary>
    /// A press on the container outside the canvas clears the selection. It does nothing when
    /// nothing is selected, which avoids an unneeded rebuild.
    /// </summary>
    private void OnCanvasContainerPointerPressed(object sender, PointerRoutedEventArgs e)
    {
        if (_editor is null || _editor.SelectedLayerIds.Count == 0) return;
        _editor.Select(null);
        RebuildPanels();
    }

    /// <summary>
    /// Turns a centre-based normalized transform into a top-left box in canvas DIPs. Example:
    /// position 0.5 and width 0.7 on a 1000-DIP canvas give x = 150 and w = 700.
    /// </summary>
    private (double x, double y, double w, double h) LayerBoxInCanvasSpace(LayerTransform transform)
    {
        var canvasWidth = Canvas.Width;
        var canvasHeight = Canvas.Height;
        return (
            (transform.Position.X - transform.Size.Width / 2) * canvasWidth,
            (transform.Position.Y - transform.Size.Height / 2) * canvasHeight,
            transform.Size.Width * canvasWidth,
            transform.Size.Height * canvasHeight);
    }

    private void UpdateSelectionOverlay()
    {
        // The overlay is rebuilt from scratch on each call, which also removes any snap guides
        // drawn earlier.
        SelectionOverlay.Children.Clear();
        var layer = _editor?.PrimarySelection;

        // Only directly manipulable layers get a selection box and handles.
        if (layer is null || !layer.Kind.IsDirectlyManipulable()) return;

        var transform = layer.ResolvedTransform(PreviewTimeSeconds);
        var box = LayerBoxInCanvasSpace(transform);

        var rectangle = new Border
        {
            BorderBrush = Theme.Brush(layer.IsLocked ? Theme.Locked : Theme.Bright),
            BorderThickness = new Thickness(1.5),
            Width = Math.Max(0, box.w),
            Height = Math.Max(0, box.h),
            IsHitTestVisible = false,
        };
        Microsoft.UI.Xaml.Controls.Canvas.SetLeft(rectangle, box.x);
        Microsoft.UI.Xaml.Controls.Canvas.SetTop(rectangle, box.y);
        SelectionOverlay.Children.Add(rectangle);

        // A locked layer gets a box drawn in the locked colour but no handles, which matches the
        // press handler ignoring handles on locked layers.
        if (layer.IsLocked) return;

        const double handleSize = 9;
        foreach (var handle in CanvasInteraction.AllHandles)
        {
            var (dx, dy) = handle.Offset();
            // Each handle's offset is scaled by half the box size from its centre, so an offset of
            // 1 lands on the right or bottom edge and 0 on the middle.
            var cx = box.x + box.w / 2 + dx * box.w / 2;
            var cy = box.y + box.h / 2 + dy * box.h / 2;

            var knob = new Border
            {
                Width = handleSize,
                Height = handleSize,
                CornerRadius = new CornerRadius(handleSize / 2),
                Background = new SolidColorBrush(Colors.White),
                BorderBrush = Theme.Brush(Theme.Bright),
                BorderThickness = new Thickness(1.5),
                IsHitTestVisible = false,
            };
            // Each knob is shifted by half its size so that it is centred on the handle point.
            Microsoft.UI.Xaml.Controls.Canvas.SetLeft(knob, cx - handleSize / 2);
            Microsoft.UI.Xaml.Controls.Canvas.SetTop(knob, cy - handleSize / 2);
            SelectionOverlay.Children.Add(knob);
        }
    }

    /// <summary>
    /// Draws one vertical and/or one horizontal guide line across the canvas at the snapped
    /// normalized coordinate.
    /// </summary>
    private void UpdateSnapGuides(double? snapX, double? snapY)
    {
        if (snapX is double sx)
        {
            var line = new Border
            {
                Width = 1,
                Height = Canvas.Height,
                Background = new SolidColorBrush(Colors.HotPink),
                IsHitTestVisible = false,
            };
            Microsoft.UI.Xaml.Controls.Canvas.SetLeft(line, sx * Canvas.Width);
            Microsoft.UI.Xaml.Controls.Canvas.SetTop(line, 0);
            SelectionOverlay.Children.Add(line);
        }
        if (snapY is double sy)
        {
            var line = new Border
            {
                Width = Canvas.Width,
                Height = 1,
                Background = new SolidColorBrush(Colors.HotPink),
                IsHitTestVisible = false,
            };
            Microsoft.UI.Xaml.Controls.Canvas.SetLeft(line, 0);
            Microsoft.UI.Xaml.Controls.Canvas.SetTop(line, sy * Canvas.Height);
            SelectionOverlay.Children.Add(line);
        }
    }

    /// <summary>
    /// Sets _analysis to the cached analysis for the current audio path, or to null when there is
    /// no editor, no audio or no cache entry.
    /// </summary>
    private void ResolveAnalysisForCurrentProject()
    {
        var key = _editor?.Project.Audio?.Media.WindowsFilePath;
        _analysis = key is not null && _analysisByPath.TryGetValue(key, out var cached)
            ? cached
            : null;
    }

    private void UpdateProjectChrome()
    {
        if (_editor is null)
        {
            Title = "Jaltedex";
            SaveStateText.Text = "";
            return;
        }

        Title = _editor.IsDirty
            ? $"Jaltedex - {_editor.Project.Name} {Strings.Get("editor.unsavedSuffix")}"
            : $"Jaltedex - {_editor.Project.Name}";
        // While the project is dirty the label reads as saving, because an autosave is already
        // armed for it.
        SaveStateText.Text = _editor.IsDirty ? Strings.Get("editor.saving") : $"✓ {Strings.Get("editor.saved")}";

        // The name box is updated only while unfocused, so text the user is typing is not
        // overwritten.
        if (ProjectNameBox.FocusState == FocusState.Unfocused && ProjectNameBox.Text != _editor.Project.Name)
            ProjectNameBox.Text = _editor.Project.Name;

        UpdateMusicChrome();
    }

    /// <summary>
    /// Reacts to every editor change. Image layers are reconciled first, so the redraw that follows
    /// can use any newly added images.
    /// </summary>
    private async void OnEditorChanged()
    {
        if (_editor is not null)
            await ReconcileImageLayersAsync(_editor.Project);

        ResolveAnalysisForCurrentProject();
        // A change of aspect ratio needs a full layout, which also redraws. Otherwise a redraw
        // alone is enough.
        if (_editor is not null && _editor.Project.AspectRatio != _lastLaidOutAspectRatio)
            UpdateCanvasLayout();   // aspect ratio changed — reflow the canvas box first
        else
            RenderAndPresent();
        UpdateTransportDisplay();
        UpdateProjectChrome();
        // Arming does nothing while a timer is pending, so a save happens one interval after the
        // first unsaved change, not after the last one.
        ArmAutosaveTimer();

        // A live trim or layer-bar drag mutates the project on every pointer move and already
        // updates the clip visually — rebuilding the whole panel mid-drag would
        // tear down the very Border being dragged and cancel the gesture.
        if (_draggingTrimHandleIsStart is not null || _timelineLayerDragId is not null) return;
        RebuildPanels();
    }

    /// <summary>
    /// Starts a one-shot timer on the window's dispatcher queue, so the save runs on the UI thread.
    /// </summary>
    private void ArmAutosaveTimer()
    {
        if (_autosaveTimer is not null) return;
        _autosaveTimer = DispatcherQueue.CreateTimer();
        _autosaveTimer.Interval = AutosaveInterval;
        _autosaveTimer.IsRepeating = false;
        _autosaveTimer.Tick += async (_, _) =>
        {
            // The field is cleared before saving, so an edit made during the write arms a new
            // timer.
            _autosaveTimer = null;
            await FlushAutosaveAsync();
        };
        _autosaveTimer.Start();
    }

    private async System.Threading.Tasks.Task FlushAutosaveAsync()
    {
        // Only a project with a save path is written, and only when it has unsaved changes.
        if (_editor is null || _projectStore is null || _currentProjectFilePath is null) return;
        if (!_editor.IsDirty) return;

        // The generation is read before the write starts, so ClearDirtyIfCurrent can tell whether
        // an edit came in while the save was awaited.
        var generation = _editor.EditGeneration;
        try
        {
            await _projectStore.SaveAsync(_editor.Project, _currentProjectFilePath);
            // Only clear if no edit happened *during* the write; otherwise edits made
            // while saving would be marked as saved without having been written.
            _editor.ClearDirtyIfCurrent(generation);
            UpdateProjectChrome();
        }
        catch (Exception ex)
        {
            // On failure the project stays dirty and is saved again the next time a change arms
            // the timer.
            StatusText.Text = Strings.Format("status.autosaveFailed", ex.Message);
        }
    }

    /// <summary>
    /// The layer list, the inspector, the overlay and the timeline are rebuilt in this order from
    /// the current editor state.
    /// </summary>
    private void RebuildPanels()
    {
        RebuildLayerRows();
        RebuildInspector();
        UpdateSelectionOverlay();
        RebuildTimeline();
    }

    private void OnAddSpectrumLayerClick(object sender, RoutedEventArgs e)
    {
        if (_editor is null) return;
        // The new layer is numbered from the current layer count and is centred on the canvas,
        // with a green eight-bar spectrum.
        var layer = new Layer
        {
            Name = $"Visualizer {_editor.Project.Layers.Count + 1}",
            Transform = new LayerTransform { Position = NormalizedPoint.Center, Size = new NormalizedSize(0.7, 0.4), Rotation = 0 },
            Content = new VisualizerContent
            {
                Type = VisualizerType.Spectrum,
                Palette = new Palette { Mode = Palette.PaletteMode.Solid, Primary = new RGBA(0f, 1f, 0f, 1f) },
                Spectrum = new SpectrumParams { BarCount = 8 },
            },
        };
        // AddLayer may refuse the layer. When it does, its error message, if there is one, is
        // shown. Only layers that were added are recorded in analytics, under their lowercased
        // kind.
        if (!_editor.AddLayer(layer))
        {
            var reason = _editor.ErrorMessage;
            if (reason is not null) StatusText.Text = reason;
        }
        else _analytics?.Record(new AnalyticsEvent.LayerAdded(layer.Kind.ToString().ToLowerInvariant()));
    }

    private void OnAddTextLayerClick(object sender, RoutedEventArgs e)
    {
        if (_editor is null) return;
        // The title is placed above centre, at 35% of the canvas height, with the localized
        // placeholder text.
        var layer = new Layer
        {
            Name = $"Title {_editor.Project.Layers.Count + 1}",
            Transform = new LayerTransform { Position = new NormalizedPoint(0.5, 0.35), Size = new NormalizedSize(0.8, 0.15), Rotation = 0 },
            Content = new TextContent { Text = Strings.Get("text.placeholder") },
        };
        if (!_editor.AddLayer(layer))
        {
            var reason = _editor.ErrorMessage;
            if (reason is not null) StatusText.Text = reason;
        }
        else _analytics?.Record(new AnalyticsEvent.LayerAdded(layer.Kind.ToString().ToLowerInvariant()));
    }

    /// <summary>
    /// A new lyrics layer starts with no cues; they are authored separately.
    /// </summary>
    private void OnAddLyricsLayerClick(object sender, RoutedEventArgs e)
    {
        if (_editor is null) return;
        var layer = new Layer
        {
            Name = $"Lyrics {_editor.Project.Layers.Count + 1}",
            Transform = new LayerTransform
            {
                Position = NormalizedPoint.Center,
                Size = new NormalizedSize(0.86, 0.4),
                Rotation = 0,
            },
            Content = new LyricsContent(),
        };
        if (!_editor.AddLayer(layer))
        {
            var reason = _editor.ErrorMessage;
            if (reason is not null) StatusText.Text = reason;
        }
        else _analytics?.Record(new AnalyticsEvent.LayerAdded(layer.Kind.ToString().ToLowerInvariant()));
    }

    private async void OnAddImageLayerClick(object sender, RoutedEventArgs e) =>
        await ImportImageAsync();

    private void OnAddShapeLayerClick(object sender, RoutedEventArgs e)
    {
        if (_editor is null) return;
        // A new shape is a rectangle, centred, at 30% of the canvas width and 15% of its height.
        var layer = new Layer
        {
            Name = $"Shape {_editor.Project.Layers.Count + 1}",
            Transform = new LayerTransform { Position = NormalizedPoint.Center, Size = new NormalizedSize(0.3, 0.15), Rotation = 0 },
            Content = new ShapeContent { ShapeKind = ShapeKind.Rectangle },
        };
        if (!_editor.AddLayer(layer))
        {
            var reason = _editor.ErrorMessage;
            if (reason is not null) StatusText.Text = reason;
        }
        else _analytics?.Record(new AnalyticsEvent.LayerAdded(layer.Kind.ToString().ToLowerInvariant()));
    }

    private void OnAddEffectLayerClick(object sender, RoutedEventArgs e)
    {
        if (_editor is null) return;
        // At most five effect layers are allowed. This check runs before AddLayer, so a sixth
        // effect layer is refused with a localized message.
        if (_editor.Project.Layers.Count(l => l.Content is EffectContent) >= 5)
        {
            StatusText.Text = Strings.Get("error.effectLimit");
            return;
        }
        // Unlike the other layer kinds, an effect layer is created without a transform, so it
        // keeps the Layer type's default transform.
        var layer = new Layer
        {
            Name = $"Effect {_editor.Project.Layers.Count + 1}",
            Content = new EffectContent { EffectKind = EffectKind.Vignette },
        };
        if (!_editor.AddLayer(layer))
        {
            var reason = _editor.ErrorMessage;
            if (reason is not null) StatusText.Text = reason;
        }
        else _analytics?.Record(new AnalyticsEvent.LayerAdded(layer.Kind.ToString().ToLowerInvariant()));
    }

    /// <summary>
    /// Decodes the image at path to BGRA8 pixels and registers them with the compositor under key.
    /// It returns success, or an error message when there is no compositor or decoding fails.
    /// </summary>
    private async System.Threading.Tasks.Task<(bool succeeded, string? error)> DecodeAndRegisterImageAsync(string path, string key)
    {
        if (_compositor is null) return (false, "no compositor");
        try
        {
            var (width, height, bytes) = await ImageDecoder.DecodeBgra8Async(path);
            _compositor.RegisterDecodedImage(key, width, height, bytes);
            return (true, null);
        }
        catch (Exception ex)
        {
            // On a decode failure the key is marked missing in the compositor, and the exception's
            // message is returned instead of being thrown.
            _compositor.MarkImageMissing(key);
            return (false, ex.Message);
        }
    }
}
