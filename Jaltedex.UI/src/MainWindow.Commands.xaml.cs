/*
 * Routes the main window's buttons and keyboard accelerators into the shared editor and its
 * dialogs: layer selection, duplicate, delete, reorder, undo/redo, nudging, renaming, zoom,
 * transport, export, templates and the export queue. Creating or opening a project first flushes
 * autosave, then writes or reads the bundle, loads it into the editor and navigates to the editor
 * route. Every transport action changes the editor's time and then refreshes the transport
 * display, the rendered canvas, the selection overlay and the timeline playhead, in that order.
 * During playback, a 60 Hz dispatcher timer created on first use repeats that refresh. Audio
 * import decodes and analyses in one streaming pass on a background thread, caches the result by
 * file path, and swaps the project's audio track as a single mutation.
 */
using System.Globalization;
using System.IO;
using System.Numerics;
using System.Text.Json;
using Jaltedex.Core.Audio;
using Jaltedex.Core.Export;
using Jaltedex.Core.Rendering;
using Jaltedex.Model;
using Jaltedex.Persistence;
using Jaltedex.Services;
using Jaltedex.UI.Editor;
using Jaltedex.UI.Export;
using Jaltedex.UI.ProjectLifecycle;
using Jaltedex.UI.Templates;
using Windows.Graphics.DirectX;
using WinPoint = Windows.Foundation.Point;
using WinRect = Windows.Foundation.Rect;
using Jaltedex.UI.Stock;
using Microsoft.UI.Dispatching;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Graphics.DirectX.Direct3D11;
using Windows.Graphics.Effects;
using Windows.Graphics.Imaging;
using Windows.Media.Core;
using Windows.Media.Playback;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.System;
using Windows.UI;
using Windows.UI.Text;
using WinRT.Interop;

namespace Jaltedex.UI;

public sealed partial class MainWindow
{
    private async Task ReconcileImageLayersAsync(Project project)
    {
        // With no compositor yet, reconciliation is skipped rather than deferred, so image layers
        // are only reconciled by a later call.
        if (_compositor == null) return;
        await ImageLayerReconciler.ReconcileAsync(project, _compositor, _catalog);
    }

    private async void OnAddVideoLayerClick(object sender, RoutedEventArgs e)
    {
        await ImportVideoAsync();
    }

    private async void OnAddStockBackgroundClick(object sender, RoutedEventArgs e)
    {
        // The stock dialog needs both the editor and the catalog; if either is missing, the click
        // does nothing.
        if (_editor == null || _catalog == null) return;
        await StockBrowserDialog.ShowAsync(this, _editor, _catalog);
    }

    // ---- Images, text, layers ----

    private void OnLayerItemClick(object sender, ItemClickEventArgs e)
    {
        // Clicks that arrive before an editor exists, or on items that are not layer rows, are
        // ignored.
        if (_editor == null || e.ClickedItem is not LayerRowViewModel row) return;
        _editor.Select(row.Id, false);
        // Panels are rebuilt after the selection changes so that they show the newly selected
        // layer.
        RebuildPanels();
    }

    private void OnDuplicateButtonClick(object sender, RoutedEventArgs e) => DuplicateSelection();

    private void OnDuplicateAccelerator(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
    {
        // Marking the accelerator handled keeps the key press from also reaching other handlers.
        args.Handled = true;
        DuplicateSelection();
    }

    private void DuplicateSelection()
    {
        if (_editor == null) return;
        _editor.DuplicateSelectedLayers();
        // Duplication reports failure through the editor's ErrorMessage rather than by throwing.
        // Only a non-null message replaces the status text, so a successful duplicate leaves the
        // status bar unchanged.
        string? error = _editor.ErrorMessage;
        if (error != null)
            StatusText.Text = error;
    }

    private void OnDeleteButtonClick(object sender, RoutedEventArgs e) => _editor?.DeleteSelectedLayers();

    private void OnDeleteAccelerator(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
    {
        args.Handled = true;
        _editor?.DeleteSelectedLayers();
    }

    private void OnMoveUpButtonClick(object sender, RoutedEventArgs e) => MoveSelection(+1);

    private void OnMoveDownButtonClick(object sender, RoutedEventArgs e) => MoveSelection(-1);

    /// <summary>
    /// realIndexDelta is added to the primary selection's position in Project.Layers, and the Up
    /// button passes +1. For example, a layer at index 2 moved up calls MoveLayer(2, 3). The target
    /// index is not range-checked here.
    /// </summary>
    private void MoveSelection(int realIndexDelta)
    {
        if (_editor == null) return;
        var layer = _editor.PrimarySelection;
        if (layer == null) return;
        // The match is by Id, not by reference. If the selected layer is no longer in the project,
        // the index is -1 and no move is made.
        int index = _editor.Project.Layers.FindIndex(l => l.Id == layer.Id);
        if (index < 0) return;
        _editor.MoveLayer(index, index + realIndexDelta);
    }

    private void OnUndoButtonClick(object sender, RoutedEventArgs e) => _editor?.Undo();

    private void OnRedoButtonClick(object sender, RoutedEventArgs e) => _editor?.Redo();

    private void OnProjectNameLostFocus(object sender, RoutedEventArgs e) => CommitProjectName();

    private void OnProjectNameKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key != VirtualKey.Enter) return;
        e.Handled = true;
        CommitProjectName();
    }

    /// <summary>Fold the typed title into the document as one undoable edit; an empty entry restores the last name.</summary>
    private void CommitProjectName()
    {
        if (_editor == null) return;
        // Null text is treated as empty, and surrounding whitespace is dropped, so "  Demo "
        // commits "Demo".
        string typed = (ProjectNameBox.Text ?? "").Trim();
        if (typed.Length == 0)
        {
            ProjectNameBox.Text = _editor.Project.Name;   // revert an abandoned rename
            return;
        }
        // Enter commits, and the focus loss that follows commits again with the same text. This
        // check stops that second call from recording a duplicate edit.
        if (typed == _editor.Project.Name) return;
        _editor.Mutate(p => p.Name = typed);
    }

    /// <summary>Chrome that lives outside the rebuilt panel trees: the music button's label and the center's music-required card.</summary>
    private void UpdateMusicChrome()
    {
        if (_editor == null) return;
        // When there is no audio track or its file name is null or empty, the button shows the
        // localized open-music label; otherwise it shows a note glyph followed by the file name.
        string? fileName = _editor.Project.Audio?.Media.FileName;
        ImportAudioButton.Content = string.IsNullOrEmpty(fileName) ? Strings.Get("menu.openMusic") : "♫  " + fileName;
        // The music-required card is visible exactly when the project has no audio track.
        NoMusicCard.Visibility = _editor.Project.Audio == null ? Visibility.Visible : Visibility.Collapsed;
    }

    // ---- Keyboard shortcuts ----

    private void OnUndoAccelerator(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
    {
        args.Handled = true;
        _editor?.Undo();
    }

    private void OnRedoAccelerator(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
    {
        args.Handled = true;
        _editor?.Redo();
    }

    private void OnNudgeLeftAccelerator(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
    {
        args.Handled = true;
        // Nudge offsets are ±0.001 for the plain shortcut and ±0.010, ten times larger, for the
        // far variant. Negative x pairs with left and negative y with up.
        _editor?.NudgeSelection(-0.001, 0);
    }

    private void OnNudgeLeftFarAccelerator(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
    {
        args.Handled = true;
        _editor?.NudgeSelection(-0.010, 0);
    }

    private void OnNudgeRightAccelerator(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
    {
        args.Handled = true;
        _editor?.NudgeSelection(+0.001, 0);
    }

    private void OnNudgeRightFarAccelerator(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
    {
        args.Handled = true;
        _editor?.NudgeSelection(+0.010, 0);
    }

    private void OnNudgeUpAccelerator(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
    {
        args.Handled = true;
        _editor?.NudgeSelection(0, -0.001);
    }

    private void OnNudgeUpFarAccelerator(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
    {
        args.Handled = true;
        _editor?.NudgeSelection(0, -0.010);
    }

    private void OnNudgeDownAccelerator(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
    {
        args.Handled = true;
        _editor?.NudgeSelection(0, +0.001);
    }

    private void OnNudgeDownFarAccelerator(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
    {
        args.Handled = true;
        _editor?.NudgeSelection(0, +0.010);
    }

    private async void OnExportButtonClick(object sender, RoutedEventArgs e)
    {
        await ShowExportDialogAsync();
    }

    private async Task ShowExportDialogAsync()
    {
        if (_editor == null) return;
        // Opens the export dialog on the live project together with the shared export queue,
        // analysis, app state, fonts and catalog. With no editor loaded, nothing opens.
        await ExportDialog.ShowAsync(this, _editor.Project, _exportQueue, null, _analysis, _appState, _fonts, _catalog);
    }

    private async void OnExportAccelerator(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
    {
        args.Handled = true;
        await ShowExportDialogAsync();
    }

    // ---- Templates ----

    private async void OnTemplatesButtonClick(object sender, RoutedEventArgs e) => await ShowTemplatesAsync();

    private async Task ShowTemplatesAsync()
    {
        if (_editor == null || _templates == null) return;
        // TemplatePreviews can return null while the engine is not yet built, and the dialog
        // receives that null.
        await TemplateBrowserDialog.ShowAsync(this, _templates, _editor, TemplatePreviews());
    }

    // ---- Export queue ----

    private async void OnQueueButtonClick(object sender, RoutedEventArgs e) => await ShowExportQueueDialogAsync();

    private async Task ShowExportQueueDialogAsync()
    {
        await ExportQueueDialog.ShowAsync(this, _exportQueue);
    }

    private async void OnQueueAccelerator(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
    {
        args.Handled = true;
        await ShowExportQueueDialogAsync();
    }

    /// <summary>Lazily build the shared preview renderer — needs the engine and the catalog, so the slot stays null until the editor spins up.</summary>
    private TemplatePreviewRenderer? TemplatePreviews()
    {
        // Once built, the renderer is cached and reused. While _engine is null, null is returned
        // without caching, so a later call after the engine exists builds the renderer.
        if (_templatePreviews != null) return _templatePreviews;
        if (_engine == null) return null;
        _templatePreviews = new TemplatePreviewRenderer(_engine, _catalog);
        return _templatePreviews;
    }

    // ---- Projects ----

    private async Task ChooseMusicForNewProjectAsync()
    {
        // Without a project store this returns early; otherwise it opens the new-project flow with
        // no preselected track.
        if (_projectStore == null) return;
        // NewProjectAsync shows the details dialog, whose music row picks the song.
        await NewProjectAsync();
    }

    /// <summary>
    /// Create a project bundle and switch the editor straight into it. <paramref name="initialAudioPath"/> is the track the
    /// New Project Details Dialog already collected, analyzed once the new session is loaded by the same path as any other change.
    /// </summary>
    private async Task NewProjectAsync(string? initialAudioPath = null, VideoTemplate? fromTemplate = null)
    {
        if (_projectStore == null) return;
        // The flush runs before the details dialog, while the current project is still the one
        // loaded in the editor.
        await FlushAutosaveAsync();
        var details = await ProjectDialogs.ShowNewProjectDetailsAsync(this, initialAudioPath, _templates, TemplatePreviews());
        // A cancelled dialog yields null, so nothing is created, saved or recorded.
        if (details == null) return;
        var newProject = new Project
        {
            Name = details.Name,
            AspectRatio = details.AspectRatio,
        };
        // The template supplies a starting structure only: it is copied layer-by-layer with fresh IDs, so this
        // project shares no identity with the template and can never write through to it.
        VideoTemplate? template = fromTemplate ?? details.Template;
        // A template passed by the caller takes priority over one picked in the dialog, and it is
        // applied only when the template service exists.
        if (template != null && _templates != null)
            _templates.Apply(template, newProject);
        // The bundle path is derived from the new project's Id, so it can only be computed after
        // the project object has been built.
        string newFilePath = _projectStore.BundlePath(newProject.Id);
        try
        {
            await _projectStore.SaveAsync(newProject, newFilePath);
        }
        catch (Exception ex)
        {
            // A failed save stops before analytics, loading or navigation, and the current editor
            // session stays loaded.
            StatusText.Text = Strings.Format("status.createFailed", ex.Message);
            return;
        }
        // The creation event is recorded only after the save succeeds; its template Id is null
        // when no template was used.
        _analytics?.Record(new AnalyticsEvent.ProjectCreated(template?.Id));

        // The project is loaded before the audio import because ImportAudioAsync needs a live
        // editor and mutates the project the editor holds.
        await LoadProjectAsync(newProject, newFilePath);
        Navigate(AppRoute.Editor);
        StatusText.Text = Strings.Format("status.created", newProject.Name);

        // The track is imported last, once the editor holds the new project, so the audio mutation
        // lands in the new project rather than the previous one.
        if (details.AudioPath is { } audioPath)
            await ImportAudioAsync(audioPath);
    }

    private async void OnNewProjectAccelerator(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
    {
        args.Handled = true;
        await NewProjectAsync();
    }

    /// <summary>Load a bundle from disk and switch the editor into it. Used by the switcher; the new-project wizard calls LoadProjectAsync directly because it has the document in hand already.</summary>
    private async Task OpenProjectFromPathAsync(string path)
    {
        if (_projectStore == null) return;
        await FlushAutosaveAsync();
        Project loaded;
        try
        {
            loaded = await _projectStore.LoadAsync(path);
        }
        catch (Exception ex)
        {
            // On a load failure the editor does not switch, so the error is also shown on the home
            // screen when one exists.
            StatusText.Text = Strings.Format("status.openFailed", ex.Message);
            _homeScreen?.ShowError(StatusText.Text);
            return;
        }
        // The returned count drives the status message: zero chooses the plain opened message, and
        // any other value chooses the resolved-media message with that count.
        int resolved = await _projectStore.RehydrateMediaAsync(loaded, path);
        await LoadProjectAsync(loaded, path);
        Navigate(AppRoute.Editor);
        var name = Strings.Format("menu.recent.upToDate", loaded.Name);
        // The upgraded label is used only when UpgradedFrom has a value below
        // CurrentSchemaVersion. For example, UpgradedFrom 2 with a current version of 3 gives the
        // upgraded message naming version 2.
        if (loaded.UpgradedFrom is int oldVersion && oldVersion < ProjectStore.CurrentSchemaVersion)
            name = Strings.Format("menu.recent.upgraded", loaded.Name, oldVersion);
        StatusText.Text = resolved == 0 ? Strings.Format("status.opened", name) : Strings.Format("status.resolvedMedia", name, resolved);
    }

    // ---- Save ----

    private async Task SaveCurrentProjectAsync()
    {
        // A save needs an editor, a store and a current file path; with no path recorded, nothing
        // is written.
        if (_editor == null || _projectStore == null || _currentProjectFilePath == null) return;
        // Cancel the armed write so it cannot land on top of this one and clobber it.
        _autosaveTimer?.Stop();
        _autosaveTimer = null;
        // Snapshot the edit generation so edits made during the write keep the project dirty.
        int generation = _editor.EditGeneration;
        try
        {
            await _projectStore.SaveAsync(_editor.Project, _currentProjectFilePath);
            // The dirty flag is cleared only if no edit has advanced the generation since the
            // snapshot.
            _editor.ClearDirtyIfCurrent(generation);
            UpdateProjectChrome();
            StatusText.Text = Strings.Format("status.saved", _editor.Project.Name);
        }
        catch (Exception ex)
        {
            // On failure ClearDirtyIfCurrent is skipped, so the project stays dirty.
            StatusText.Text = Strings.Format("status.saveFailed", ex.Message);
        }
    }

    private async void OnSaveAccelerator(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
    {
        args.Handled = true;
        await SaveCurrentProjectAsync();
    }

    // ---- Zoom ----

    private void OnZoomOutButtonClick(object sender, RoutedEventArgs e) => ZoomOut();

    /// <summary>
    /// Zoom moves in 0.25 steps from the current zoom, with a missing editor treated as 1. SetZoom
    /// clamps the result, so 4.0 + 0.25 stays at 4.0.
    /// </summary>
    private void ZoomOut() => SetZoom((_editor?.CanvasZoom ?? 1) - 0.25);

    private void OnZoomInButtonClick(object sender, RoutedEventArgs e) => ZoomIn();

    private void ZoomIn() => SetZoom((_editor?.CanvasZoom ?? 1) + 0.25);

    private void OnZoomFitButtonClick(object sender, RoutedEventArgs e) => ZoomFit();

    private void ZoomFit()
    {
        if (_editor == null) return;
        // Fit mode resets the stored zoom to 1.0, so zooming in from Fit goes to 1.25.
        _editor.IsCanvasFitToWindow = true;
        _editor.CanvasZoom = 1.0;
        UpdateCanvasLayout();
        UpdateZoomLabel();
    }

    private void OnZoomFitAccelerator(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
    {
        args.Handled = true;
        ZoomFit();
    }

    private void SetZoom(double value)
    {
        if (_editor == null) return;
        // Any explicit zoom leaves fit mode before the clamped value is stored in the range 0.5 to
        // 4.0.
        _editor.IsCanvasFitToWindow = false;
        _editor.CanvasZoom = Math.Clamp(value, 0.5, 4.0);
        UpdateCanvasLayout();
        UpdateZoomLabel();
    }

    private void UpdateZoomLabel()
    {
        if (_editor == null) return;
        // The label shows "Fit" in fit mode; otherwise it shows the truncated percentage, so 1.25
        // shows "125%".
        ZoomLabelText.Text = _editor.IsCanvasFitToWindow ? "Fit" : $"{(int)(_editor.CanvasZoom * 100)}%";
    }

    // ---- Transport: play/pause, timecode, scrub ----

    private void OnToStartButtonClick(object sender, RoutedEventArgs e) => SeekAndRefresh(0);

    private void OnToStartAccelerator(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
    {
        args.Handled = true;
        SeekAndRefresh(0);
    }

    /// <summary>
    /// Skips move by 5 seconds in either direction through the editor's Skip.
    /// </summary>
    private void OnSkipBackButtonClick(object sender, RoutedEventArgs e) => SkipAndRefresh(-5);

    private void OnSkipBackAccelerator(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
    {
        args.Handled = true;
        SkipAndRefresh(-5);
    }

    private void OnSkipForwardButtonClick(object sender, RoutedEventArgs e) => SkipAndRefresh(+5);

    private void OnSkipForwardAccelerator(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
    {
        args.Handled = true;
        SkipAndRefresh(+5);
    }

    /// <summary>
    /// The editor's time changes first, so each refresh that follows reads the new time.
    /// </summary>
    private void SeekAndRefresh(double time)
    {
        if (_editor == null) return;
        _editor.Seek(time);
        UpdateTransportDisplay();
        RenderAndPresent();
        UpdateSelectionOverlay();
        UpdateTimelinePlayhead();
    }

    /// <summary>Seek to the given time and start playback if it is not already running.</summary>
    private void PlayFromHere(double time)
    {
        if (_editor == null) return;
        SeekAndRefresh(time);
        // Playback starts only if it is not already running. The timer is created on demand, which
        // is why the null-forgiving start is valid.
        if (!_editor.Player.IsPlaying)
        {
            _editor.Player.Play();
            UpdateTransportDisplay();
            EnsureTransportTimer();
            _transportTimer!.Start();
        }
    }

    private void SkipAndRefresh(double seconds)
    {
        if (_editor == null) return;
        _editor.Skip(seconds);
        UpdateTransportDisplay();
        RenderAndPresent();
        UpdateSelectionOverlay();
        UpdateTimelinePlayhead();
    }

    private void StepAndRefresh(int frames)
    {
        if (_editor == null) return;
        // Steps by frames through the editor and then runs the same refresh sequence as a seek.
        _editor.Step(frames, 30);
        UpdateTransportDisplay();
        RenderAndPresent();
        UpdateSelectionOverlay();
        UpdateTimelinePlayhead();
    }

    private void OnPlayPauseButtonClick(object sender, RoutedEventArgs e) => ToggleTransportPlayPause();

    private void ToggleTransportPlayPause()
    {
        if (_editor == null) return;
        _editor.TogglePlayPause();
        UpdateTransportDisplay();
        // The play state is read back from Player after the toggle. If it is playing, the timer
        // starts; if not, PauseTransport stops the timer and draws one settling frame.
        if (_editor.Player.IsPlaying)
        {
            EnsureTransportTimer();
            _transportTimer!.Start();
        }
        else PauseTransport();
    }

    /// <summary>Stop the play clock, settling the canvas on the frozen playhead.</summary>
    private void PauseTransport()
    {
        _transportTimer?.Stop();
        // One last settling pass, so the canvas matches the frozen playhead.
        RenderAndPresent();
        UpdateSelectionOverlay();
        UpdateTimelinePlayhead();
    }

    private void OnPauseAccelerator(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
    {
        args.Handled = true;
        PauseTransportUnconditionally();
    }

    private void PauseTransportUnconditionally()
    {
        if (_editor == null) return;
        // Unlike the toggle, this always pauses, so calling it while already paused still repaints
        // the frozen frame.
        _editor.Player.Pause();
        UpdateTransportDisplay();
        PauseTransport();
    }

    private void OnPlayPauseAccelerator(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
    {
        args.Handled = true;
        // The key is marked handled before the check, so while the lyric sync dialog is open it
        // neither toggles playback nor reaches other handlers.
        if (_lyricSyncDialogOpen) return;
        ToggleTransportPlayPause();
    }

    private void EnsureTransportTimer()
    {
        if (_transportTimer != null) return;
        // The timer is created once on the window's dispatcher queue, so its ticks run on the UI
        // thread, where the controls can be updated.
        _transportTimer = DispatcherQueue.CreateTimer();
        // 1/60 s is about 16.7 ms, which gives roughly 60 refreshes per second.
        _transportTimer.Interval = TimeSpan.FromSeconds(1.0 / 60.0);
        // Because the timer is created only once, exactly one Tick handler is ever attached.
        _transportTimer.Tick += (_, _) => OnTransportTimerTick();
    }

    private void OnTransportTimerTick()
    {
        if (_editor == null) return;
        // Tick advances playback; the refresh sequence that follows draws the new time.
        _editor.Tick();
        UpdateTransportDisplay();
        RenderAndPresent();
        UpdateSelectionOverlay();
        UpdateTimelinePlayhead();
        // The clock stops on its own when playback reaches the end of the timeline.
        if (!_editor.Player.IsPlaying)
            _transportTimer?.Stop();
    }

    private void UpdateTransportDisplay()
    {
        if (_editor == null) return;
        double duration = _editor.Project.Duration;
        double time = _editor.PreviewTime;
        PlayPauseButton.Content = _editor.Player.IsPlaying ? "⏸" : "▶";
        TransportTimeText.Text = FormatClock(time) + " / " + FormatClock(duration);
        // The fill is proportional to elapsed time and clamped to the track. For example, 30 s
        // into 120 s on a 400 px track gives a 100 px fill. A duration of zero or less gives an
        // empty fill.
        double fraction = duration > 0 ? Math.Clamp(time / duration, 0, 1) : 0;
        ScrubFill.Width = ScrubTrack.ActualWidth * fraction;
    }

    /// <summary>Clock for the transport bar and the timeline: "m:ss" (minutes unpadded), or "h:mm:ss" once a project runs to an hour or more.</summary>
    internal static string FormatClock(double seconds)
    {
        // NaN, infinite or negative input shows as 0:00. Seconds are floored, so 65.9 shows "1:05"
        // and 3725 shows "1:02:05".
        if (double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds < 0) seconds = 0;
        int total = (int)Math.Floor(seconds);
        int hours = total / 3600;
        int minutes = (total % 3600) / 60;
        int secs = total % 60;
        return hours > 0 ? $"{hours}:{minutes:D2}:{secs:D2}" : $"{minutes}:{secs:D2}";
    }

    /// <summary>
    /// "m:ss.SSS" — the shared editor clock format, for any numeric entry box that shows a time. Distinct from
    /// <see cref="FormatClock"/>, which is for the transport/timeline READOUT and keeps no milliseconds and no padded minutes.
    /// </summary>
    internal static string FormatPrecise(double seconds)
    {
        if (double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds < 0) seconds = 0;
        // Minutes are never split into hours, so 3700 s gives "61:40.000". The remainder uses the
        // invariant culture, so the decimal point stays a period: 75.25 gives "1:15.250".
        int minutes = (int)(seconds / 60);
        double secs = seconds - minutes * 60;
        return $"{minutes}:{secs.ToString("00.000", CultureInfo.InvariantCulture)}";
    }

    private void OnTransportBarPointerPressed(object sender, PointerRoutedEventArgs e)
    {
        // Handling the press stops it from bubbling up to the transport bar's ancestors.
        e.Handled = true;
    }

    private void OnScrubHostPointerPressed(object sender, PointerRoutedEventArgs e)
    {
        if (_editor == null) return;
        _isScrubbing = true;
        // Capturing the pointer keeps move events arriving when the drag leaves the scrub host,
        // until release or capture loss.
        ScrubHost.CapturePointer(e.Pointer);
        SeekToScrubPosition(e);
    }

    private void OnScrubHostPointerMoved(object sender, PointerRoutedEventArgs e)
    {
        if (!_isScrubbing) return;
        SeekToScrubPosition(e);
    }

    private void OnScrubHostPointerReleased(object sender, PointerRoutedEventArgs e)
    {
        _isScrubbing = false;
        ScrubHost.ReleasePointerCapture(e.Pointer);
    }

    /// <summary>
    /// Losing capture ends the drag without a release event, so the flag is cleared here as well.
    /// </summary>
    private void OnScrubHostPointerCaptureLost(object sender, PointerRoutedEventArgs e) => _isScrubbing = false;

    private void SeekToScrubPosition(PointerRoutedEventArgs e)
    {
        if (_editor == null) return;
        double x = e.GetCurrentPoint(ScrubHost).Position.X;
        // The pointer's x position becomes a fraction of the host width. For example, x = 150 on a
        // 600 px host gives 0.25, which seeks to 30 s of a 120 s project. A host of zero width
        // seeks to 0.
        double fraction = ScrubHost.ActualWidth > 0 ? Math.Clamp(x / ScrubHost.ActualWidth, 0, 1) : 0;
        _editor.Seek(fraction * _editor.Project.Duration);
        UpdateTransportDisplay();
        RenderAndPresent();
        UpdateSelectionOverlay();
        UpdateTimelinePlayhead();
    }

    private async void OnImportAudioButtonClick(object sender, RoutedEventArgs e)
    {
        await ImportAudioViaPickerAsync();
    }

    /// <summary>Accept a dragged file for import while the editor is showing.</summary>
    private void OnCanvasDragOver(object sender, DragEventArgs e)
    {
        // Outside the editor route the accepted operation is left unchanged, so the drag is not
        // accepted as a copy.
        if (_route != AppRoute.Editor) return;
        e.AcceptedOperation = DataPackageOperation.Copy;
        e.DragUIOverride.Caption = Strings.Get("menu.openMusic");
        e.DragUIOverride.IsGlyphVisible = false;
    }

    private async Task ImportAudioViaPickerAsync()
    {
        if (_editor == null) return;

        var picker = new FileOpenPicker();
        // A desktop WinUI picker must be tied to the window handle before it can show.
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
        picker.SuggestedStartLocation = PickerLocationId.MusicLibrary;
        picker.FileTypeFilter.Add(".mp3");
        picker.FileTypeFilter.Add(".m4a");
        picker.FileTypeFilter.Add(".aac");
        picker.FileTypeFilter.Add(".wav");
        picker.FileTypeFilter.Add(".flac");
        picker.FileTypeFilter.Add(".ogg");
        picker.FileTypeFilter.Add(".aiff");
        StorageFile? file;
        try { file = await picker.PickSingleFileAsync(); } catch { return; }   // pick can fail when the picker is already open
        if (file == null) return;

        await ImportAudioAsync(file.Path);
    }

    private async void OnImportAudioAccelerator(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
    {
        args.Handled = true;
        await ImportAudioViaPickerAsync();
    }

    /// <summary>
    /// Bounds on what one import is willing to read. Decoding runs off the UI thread, so a file that is merely slow still gets through; these stop one that would run away with the process or with disk space.
    /// </summary>
    private const long MaxImportFileSizeBytes = 2L * 1024 * 1024 * 1024;

    /// <inheritdoc cref="MaxImportFileSizeBytes"/>
    private const double MaxImportDurationSeconds = 4.0 * 3600;

    /// <summary>
    /// Decode and analyse off the UI thread, then swap the project's audio track to the new file. Only runs once the editor is up — every edit downstream needs a project to record
    /// it in. One streaming pass decodes and analyses, so a long file keeps a constant memory footprint instead of one the size of the decoded PCM.
    /// </summary>
    private async Task ImportAudioAsync(string filePath)
    {
        if (_editor == null) return;
        try
        {
            using var decoder = new AudioFileDecoder(filePath);
            await decoder.OpenAsync();
            // Duration is checked before file size. Both limits throw InvalidOperationException,
            // which the catch below turns into the import-failed status. The size message divides
            // by 1e9, so 2.5e9 bytes reads "2.5GB".
            if (decoder.DurationSeconds > MaxImportDurationSeconds)
                throw new InvalidOperationException($"Audio is too long ({decoder.DurationSeconds / 3600.0:0.#}h) -- the limit is 4h.");
            long fileSize = new FileInfo(filePath).Length;
            if (fileSize > MaxImportFileSizeBytes)
                throw new InvalidOperationException($"File is too large ({fileSize / 1e9:0.#}GB) -- the limit is 2GB.");
            double durationSeconds = decoder.DurationSeconds;
            // Channels and totalSamples are floored at 1 so that the chunk buffer is never empty
            // and the percentage never divides by zero.
            int channels = Math.Max(1, decoder.Channels);
            int sampleRate = decoder.SampleRate;
            int totalSamples = Math.Max(1, decoder.TotalSamples);

            var analysis = await RunStreamingAnalysisAsync(decoder, durationSeconds, channels, sampleRate, totalSamples);

            var newTrack = new AudioTrackRef
            {
                Media = new MediaReference
                {
                    FileName = Path.GetFileName(filePath),
                    WindowsFilePath = filePath,
                },
                SourceDuration = durationSeconds,
                TrimStart = 0,
                TrimEnd = durationSeconds,
                FadeIn = 0,
                FadeOut = 0,
            };
            // Cached by path so this same track need not be decoded again.
            _analysisByPath[filePath] = analysis;
            // The audio swap goes through Mutate, so it is a single edit in the same path as other
            // project changes.
            _editor.Mutate(p => p.Audio = newTrack);
            _editor.RestoreAudio();
            // The duration readout uses h:mm:ss for tracks of an hour or more and mm:ss below
            // that.
            StatusText.Text = Strings.Format("status.imported", newTrack.Media.FileName, TimeSpan.FromSeconds(durationSeconds).ToString(durationSeconds >= 3600 ? @"h\:mm\:ss" : @"mm\:ss"));
            // The extension is reported lowercased without its dot, so "Song.MP3" records "mp3".
            _analytics?.Record(new AnalyticsEvent.AudioImported((int)durationSeconds, Path.GetExtension(filePath).TrimStart('.').ToLowerInvariant()));
        }
        catch (Exception ex)
        {
            StatusText.Text = Strings.Format("status.importFailed", ex.Message);
        }
    }

    /// <summary>
    /// Run streaming analysis on a background thread, reporting progress so the status bar can show a percentage while the thread grinds.
    /// </summary>
    private Task<AudioAnalysis> RunStreamingAnalysisAsync(AudioFileDecoder decoder, double durationSeconds, int channels, int sampleRate, int totalSamples)
    {
        return Task.Run(() =>
        {
            var analyzer = new StreamingAudioAnalyzer(sampleRate, channels, 30);

            const int ChunkSamples = 44_100;   // one second of frames at 44.1 kHz
            // The buffer holds ChunkSamples frames interleaved across all channels; for stereo
            // that is 88,200 floats.
            var chunk = new float[ChunkSamples * channels];
            long framesRead = 0;
            int lastReportedPercent = -1;

            int read;
            while ((read = decoder.ReadSamples(chunk, 0, chunk.Length)) > 0)
            {
                analyzer.ProcessChunk(chunk, read);
                // ReadSamples counts interleaved samples, so dividing by channels gives frames.
                // For example, 88,200 stereo samples are 44,100 frames, and 441,000 frames out of
                // 4,410,000 report 10%.
                framesRead += read / channels;
                int percent = (int)Math.Clamp(framesRead * 100.0 / totalSamples, 0, 100);
                // A status update is queued only when the whole-number percentage changes, which
                // caps the queued updates at 101 however long the file is.
                if (percent != lastReportedPercent)
                {
                    lastReportedPercent = percent;
                    // StatusText must be set on the UI thread, so the update is queued to the
                    // dispatcher. Each closure captures its own per-iteration percent.
                    DispatcherQueue.TryEnqueue(() => StatusText.Text = Strings.Format("status.analyzing", percent));
                }
            }
            // The analysis is finalized before the result is requested for the decoded duration.
            analyzer.FinalizeAnalysis();
            return analyzer.GetAnalysis(durationSeconds);
        });
    }

    /// <summary>
    /// Analyze one file and cache the result by its path.
    /// </summary>
    private async Task AnalyzeAudioFileAsync(string filePath)
    {
        // This follows the same decode-and-stream path as import, with its progress updates, but
        // applies no size or length limits, leaves the project unchanged, and discards any
        // failure. A success only fills the path cache.
        try
        {
            using var decoder = new AudioFileDecoder(filePath);
            await decoder.OpenAsync();
            double durationSeconds = decoder.DurationSeconds;
            int channels = Math.Max(1, decoder.Channels);
            int sampleRate = decoder.SampleRate;
            int totalSamples = Math.Max(1, decoder.TotalSamples);
            var analysis = await RunStreamingAnalysisAsync(decoder, durationSeconds, channels, sampleRate, totalSamples);
            _analysisByPath[filePath] = analysis;
        }
        catch
        {
            // Analysis is best-effort.
        }
    }
}
