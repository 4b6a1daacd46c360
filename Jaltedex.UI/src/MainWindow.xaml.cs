/*
 * Hosts the app window, which switches among onboarding, home and editor screens and routes
 * keyboard input for the editor. When the canvas loads, OnCanvasLoaded creates the rendering,
 * persistence, font, template, analytics, export and automation services, lays the onboarding and
 * home screens over the editor grid, and then navigates to the editor for a test fixture or else
 * to home or onboarding. Navigate sets the shared _route field, shows or hides editor panels,
 * starts or stops onboarding, and enables editor accelerators only on the editor route. Both key
 * handlers read _route and do nothing off the editor, and the Space handler also reads
 * _lyricSyncDialogOpen, which ShowLyricSyncAsync keeps true while its dialog is shown.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Vortice.DXGI;
using Windows.Storage;
using Windows.System;
using Windows.UI.Core;
using Jaltedex.Editor;
using Jaltedex.Core.Audio;
using Jaltedex.Core.Rendering;
using Jaltedex.Model;
using Jaltedex.Persistence;
using Jaltedex.Services;
using Jaltedex.Core.Export;
using Jaltedex.UI.Editor;
using Windows.UI;

namespace Jaltedex.UI;

/// <summary>The app window: onboarding, home and editor screens.</summary>
public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Assigned in OnCanvasLoaded; until the canvas has loaded, this and the other service fields
    /// are null, which is why later methods null-check them.
    /// </summary>
    private RenderEngine? _engine;
    private FrameCompositor? _compositor;
    private IDXGISwapChain1? _swapChain;
    private OffscreenTarget? _target;
    private EditorViewModel? _editor;
    private AudioAnalysis? _analysis;
    /// <summary>
    /// Keys use the default string comparer, which is ordinal and case-sensitive, so the same file
    /// spelled differently gets a separate entry.
    /// </summary>
    private readonly Dictionary<string, AudioAnalysis> _analysisByPath = new();
    /// <summary>
    /// Bound as LayersList.ItemsSource in the constructor, so edits to this collection appear in
    /// the list without rebinding.
    /// </summary>
    private readonly ObservableCollection<LayerRowViewModel> _layerRows = new();
    /// <summary>
    /// Starts as Editor, but OnCanvasLoaded moves to Home or Onboarding unless the test-fixture
    /// flag is given.
    /// </summary>
    private AppRoute _route = AppRoute.Editor;
    private Jaltedex.Automation.OpenProjectRegistry? _openProjects;
    private Jaltedex.Automation.OpenProjectToken? _openProjectToken;
    private Jaltedex.Automation.AutomationServer? _automationServer;
    private Microsoft.UI.Dispatching.DispatcherQueueTimer? _transportTimer;
    private bool _isScrubbing;
    private const double TransportBarHeight = 80;
    private bool _isDraggingTimeline;
    private bool? _draggingTrimHandleIsStart;
    private Guid? _selectedTimelineSceneId;
    private Guid? _lyricsDraftLayerId;
    private string? _lyricsDraftText;
    private Guid? _timelineLayerDragId;
    private bool? _timelineLayerDragIsStart;
    private double _timelineLayerDragStartPointerX;
    private (double start, double end) _timelineLayerDragStartRange;
    private bool _timelineLayerDragCommitted;

    private bool _importInProgress;
    private bool _lyricSyncDialogOpen;   // gates the Space play/pause shortcut while modal

    private ExportQueue? _exportQueue;
    private LocalAnalyticsRecorder? _analytics;
    private FontManager? _fonts;
    private TemplateLibrary? _templates;
    private CatalogAssetLocator? _catalog;
    private VisualizerPresetStore? _presets;
    private UI.Templates.TemplatePreviewRenderer? _templatePreviews;
    private ProjectStore? _projectStore;
    private string? _currentProjectFilePath;
    private AppState? _appState;
    private Screens.OnboardingScreen? _onboardingScreen;
    private Screens.HomeScreen? _homeScreen;
    /// <summary>
    /// Falls back to 0 when no editor is loaded, so callers get a usable time before any project
    /// opens.
    /// </summary>
    private double PreviewTimeSeconds => _editor?.PreviewTime ?? 0;

    private Microsoft.UI.Dispatching.DispatcherQueueTimer? _autosaveTimer;

    private ResizeHandle? _activeHandle;     // null while not dragging
    private Windows.Foundation.Point _dragStartPointerPos;   // pointer position at drag start
    private bool _dragCommitted;             // set after Δ > threshold
    private readonly Dictionary<Guid, LayerTransform> _dragStartTransforms = new();
    private const double DragThreshold = 2;

    // Keyboard accelerators for transport + Ctrl zoom.
    private const VirtualKey CommaKey = (VirtualKey)188;
    /// <summary>
    /// VirtualKey has no named members for these punctuation keys, hence the casts from raw codes.
    /// </summary>
    private const VirtualKey PeriodKey = (VirtualKey)190;
    private const VirtualKey MinusKey = (VirtualKey)189;
    private const VirtualKey EqualsKey = (VirtualKey)187;

    private AspectRatio? _lastLaidOutAspectRatio;

    // Timeline geometry.
    private const double TimelineRulerHeight = 18;
    /// <summary>
    /// Rows stack without overlap below the ruler: the waveform starts at 20 and ends at 20 + 46 =
    /// 66, the scene row runs from 66 to 66 + 18 = 84, and layer rows start at 84.
    /// </summary>
    private const double TimelineWaveformTop = 20;
    private const double TimelineWaveformHeight = 46;
    private const double TimelineSceneRowTop = 66;
    private const double TimelineSceneRowHeight = 18;
    private const double TimelineLayerRowsTop = 84;
    private const double TimelineLayerRowHeight = 20;
    private const double TimelineLayerRowSpacing = 1;

    // Single numeric-field width baseline for the numeric inspector builder.
    private const double DefaultNumericFieldWidth = 115;
    private const double ThreeUpNumericFieldWidth = 78;

    /// <summary>
    /// Returns AudioImportFileTypeFilter itself, so callers see the same list that
    /// IsSupportedAudioPath checks.
    /// </summary>
    internal static IReadOnlyList<string> SupportedAudioExtensions => AudioImportFileTypeFilter;

    /// <summary>
    /// Path.GetExtension keeps the dot, so "Song.MP3" becomes ".mp3"; a match needs filter entries
    /// written lower case with the leading dot.
    /// </summary>
    internal static bool IsSupportedAudioPath(string path) =>
        AudioImportFileTypeFilter.Contains(Path.GetExtension(path).ToLowerInvariant());

    public MainWindow()
    {
        InitializeComponent();
        Title = "Jaltedex";
        LayersList.ItemsSource = _layerRows;
        // Service setup waits for the canvas Loaded event rather than running in the constructor.
        Canvas.Loaded += OnCanvasLoaded;
        Closed += OnClosed;
        RootGrid.KeyDown += OnRootGridKeyDown;
        // Also listen for keys a focused control already handled, so Space can still toggle playback.
        RootGrid.AddHandler(UIElement.KeyDownEvent, new KeyEventHandler(OnRootGridKeyDownEvenIfHandled), true);
    }

    /// <summary>
    /// Acts only on the editor route: comma and period step without Ctrl, Ctrl with minus or equals
    /// zooms, and other keys stay unhandled.
    /// </summary>
    private void OnRootGridKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (_route != AppRoute.Editor)
        {
            return;
        }

        // Reads the live Ctrl state for the current thread when the key event is handled.
        bool ctrlDown = Microsoft.UI.Input.InputKeyboardSource
            .GetKeyStateForCurrentThread(VirtualKey.Control)
            .HasFlag(CoreVirtualKeyStates.Down);

        if (!ctrlDown && (e.Key == CommaKey || e.Key == PeriodKey))
        {
            // Leave comma/period to text entry.
            if (FocusManager.GetFocusedElement(RootGrid.XamlRoot) is TextBox)
            {
                return;
            }

            e.Handled = true;
            // Comma steps by -1 and period by +1; Ctrl with comma or period matches neither branch
            // and stays unhandled.
            StepAndRefresh(e.Key == CommaKey ? -1 : 1);
            return;
        }

        if (ctrlDown && (e.Key == MinusKey || e.Key == EqualsKey))
        {
            // Marked handled so the zoom keys go no further up the tree.
            e.Handled = true;
            if (e.Key == MinusKey)
            {
                ZoomOut();
            }
            else
            {
                ZoomIn();
            }
        }
    }

    /// <summary>
    /// Registered with handledEventsToo, so it sees Space presses that a focused control already
    /// consumed and turns them into play/pause on the editor route.
    /// </summary>
    private void OnRootGridKeyDownEvenIfHandled(object sender, KeyRoutedEventArgs e)
    {
        if (_route != AppRoute.Editor)
        {
            return;
        }

        // Returns unless Handled is already true, so it acts only on Space presses another element
        // consumed.
        if (e.Key != VirtualKey.Space || !e.Handled)
        {
            return;
        }

        // While the lyric sync dialog is open, Space is left to it; the dialog gets its own
        // transport callbacks from ShowLyricSyncAsync.
        if (_lyricSyncDialogOpen)
        {
            return;
        }

        // Ctrl, Shift or Alt (Menu) held down leaves Space alone, so modified Space combinations
        // are not taken as play/pause.
        bool modifierDown =
            Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Control).HasFlag(CoreVirtualKeyStates.Down)
            || Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Shift).HasFlag(CoreVirtualKeyStates.Down)
            || Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Menu).HasFlag(CoreVirtualKeyStates.Down);
        if (modifierDown)
        {
            return;
        }

        ToggleTransportPlayPause();
    }

    /// <summary>
    /// As an async void handler it has no caller to catch errors, so the try/catch ends setup on
    /// any exception, including fixture loading, and writes the exception type and message to
    /// StatusText.
    /// </summary>
    private async void OnCanvasLoaded(object sender, RoutedEventArgs e)
    {
        try
        {
            _engine = new RenderEngine();
            _compositor = new FrameCompositor(_engine);
            _projectStore = new ProjectStore(null);
            _fonts = new FontManager(null);
            // Pushes the current custom font paths once, then the Changed subscription keeps the
            // compositor in step with later font changes.
            _compositor.UpdateCustomFontPaths(_fonts.CustomFonts.Select(f => f.FilePath).ToList());
            _fonts.Changed += customFonts =>
                _compositor?.UpdateCustomFontPaths(customFonts.Select(f => f.FilePath).ToList());
            _catalog = new CatalogAssetLocator(null);
            _presets = new VisualizerPresetStore(null);
            _templates = new TemplateLibrary(null, null);
            _appState = new AppState(null);
            // The enabled flag comes from AppState before AppOpened is recorded, so the first
            // event already respects the user's setting.
            _analytics = new LocalAnalyticsRecorder(null) { IsEnabled = _appState.AnalyticsEnabled };
            _analytics.Record(new AnalyticsEvent.AppOpened());
            _exportQueue = new ExportQueue(_engine, null, _analytics);
            _exportQueue.ResumeInterruptedJobs();
            _openProjects = new Jaltedex.Automation.OpenProjectRegistry();
            _automationServer = new Jaltedex.Automation.AutomationServer(null);
            // The server starts here only when enabled in AppState; the settings dialog receives
            // StartAutomationServer to start it later.
            if (_appState.AutomationEnabled)
            {
                StartAutomationServer(_appState.AutomationPort);
            }

            _onboardingScreen = new Screens.OnboardingScreen(OnOnboardingStarted);
            // The home screen gets callbacks instead of editor fields; the project path getter is
            // read at call time, so it sees whichever project is open then.
            _homeScreen = new Screens.HomeScreen(
                this,
                _projectStore,
                _exportQueue,
                _templates,
                () => _currentProjectFilePath,
                () => NewProjectAsync(null, null),
                path => OpenProjectFromPathAsync(path),
                () => ShowSettingsAsync(),
                () => ChooseMusicForNewProjectAsync(),
                template => NewProjectAsync(null, template),
                () => TemplatePreviews());
            // A dropped music file starts a new project from that path with no template.
            _homeScreen.MusicFileDropped += path => NewProjectAsync(path, null);

            // Spanning all three columns and rows lets each screen cover the whole editor grid
            // when visible.
            Grid.SetColumnSpan(_onboardingScreen.Root, 3);
            Grid.SetColumnSpan(_homeScreen.Root, 3);
            Grid.SetRowSpan(_onboardingScreen.Root, 3);
            Grid.SetRowSpan(_homeScreen.Root, 3);
            RootGrid.Children.Add(_onboardingScreen.Root);
            RootGrid.Children.Add(_homeScreen.Root);

            // The test-fixture flag skips onboarding and home and opens a built fixture project in
            // the editor.
            if (Environment.GetCommandLineArgs().Contains("--test-fixture"))
            {
                var (project, filePath) = await BuildAndLoadFixtureProjectAsync();
                await LoadProjectAsync(project, filePath);
                Navigate(AppRoute.Editor);
                return;
            }

            bool onboarded = _appState.HasCompletedOnboarding;
            Navigate(onboarded ? AppRoute.Home : AppRoute.Onboarding);
            if (onboarded)
            {
                _homeScreen.Refresh();
            }
        }
        catch (Exception ex)
        {
            StatusText.Text = Strings.Format("status.setupFailed", ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Completion is stored and recorded before the home list refreshes and the route switches.
    /// </summary>
    private void OnOnboardingStarted()
    {
        _appState?.MarkOnboardingCompleted();
        _analytics?.Record(new AnalyticsEvent.OnboardingCompleted());
        _homeScreen?.Refresh();
        Navigate(AppRoute.Home);
    }

    private async Task ShowSettingsAsync()
    {
        // Returns without showing anything if setup has not finished or failed part way.
        if (_appState is null || _projectStore is null || _fonts is null || _catalog is null)
        {
            return;
        }

        await Settings.SettingsDialog.ShowAsync(
            this, _appState, _analytics, _exportQueue, _projectStore, _fonts, _catalog, _automationServer, StartAutomationServer);
    }

    private void StartAutomationServer(int port)
    {
        if (_automationServer is null || _projectStore is null || _templates is null
            || _openProjects is null || _fonts is null || _catalog is null)
        {
            return;
        }

        // With no analytics recorder, a disabled one is passed so the router always receives a
        // recorder.
        var analytics = _analytics ?? new LocalAnalyticsRecorder(null) { IsEnabled = false };
        var router = new Jaltedex.Automation.AutomationRouter(
            _projectStore, _templates, _exportQueue, null, _openProjects, analytics, _fonts, _catalog, null);
        // The window's DispatcherQueue goes to the request handler together with the router.
        _automationServer.Start(port, new Automation.AutomationUiRequestHandler(DispatcherQueue, router));
    }

    private async Task ShowLyricSyncAsync()
    {
        if (_editor is null)
        {
            return;
        }

        // Set before the dialog shows and cleared in the finally block, so the Space shortcut is
        // restored even if the dialog throws.
        _lyricSyncDialogOpen = true;
        try
        {
            await Lyrics.LyricSyncDialog.ShowAsync(
                this, _editor, ToggleTransportPlayPause, PlayFromHere, PauseTransportUnconditionally);
        }
        finally
        {
            _lyricSyncDialogOpen = false;
        }
    }

    /// <summary>
    /// Views are shown or hidden rather than rebuilt, so editor state survives a trip to home and
    /// back.
    /// </summary>
    private void Navigate(AppRoute route)
    {
        _route = route;
        var editorVisibility = route == AppRoute.Editor ? Visibility.Visible : Visibility.Collapsed;
        LayersPanelColumn.Visibility = editorVisibility;
        CanvasColumn.Visibility = editorVisibility;
        InspectorPanelColumn.Visibility = editorVisibility;
        EditorToolbar.Visibility = editorVisibility;
        StatusStrip.Visibility = editorVisibility;

        if (_onboardingScreen != null)
        {
            _onboardingScreen.Root.Visibility = route == AppRoute.Onboarding ? Visibility.Visible : Visibility.Collapsed;
            if (route == AppRoute.Onboarding)
            {
                _onboardingScreen.Start();
            }
            else
            {
                _onboardingScreen.Stop();
            }
        }

        if (_homeScreen != null)
        {
            _homeScreen.Root.Visibility = route == AppRoute.Home ? Visibility.Visible : Visibility.Collapsed;
        }

        // Accelerators stay registered but are disabled off the editor route, so editor shortcuts
        // cannot fire over home or onboarding.
        foreach (var accelerator in AllEditorAccelerators())
        {
            accelerator.IsEnabled = route == AppRoute.Editor;
        }
    }

    /// <summary>
    /// Yields the root grid's accelerators first, then those of the listed buttons; a button with
    /// accelerators missing from this list would keep them active on other screens.
    /// </summary>
    private IEnumerable<KeyboardAccelerator> AllEditorAccelerators()
    {
        foreach (var accelerator in RootGrid.KeyboardAccelerators)
        {
            yield return accelerator;
        }

        var buttons = new[]
        {
            DuplicateButton, DeleteButton, UndoButton, ImportAudioButton, QueueButton, ExportButton,
            ZoomFitButton, ToStartButton, SkipBackButton, PlayPauseButton, SkipForwardButton,
        };
        foreach (var button in buttons)
        {
            foreach (var accelerator in button.KeyboardAccelerators)
            {
                yield return accelerator;
            }
        }
    }

    private async void OnBackToProjectsButtonClick(object sender, RoutedEventArgs e)
    {
        // Toggle is called only after confirming playback, since on a paused player it would start
        // playing.
        if (_editor?.Player.IsPlaying == true)
        {
            ToggleTransportPlayPause();
        }

        // The save is awaited before the refresh, so the home list reflects the saved project.
        await FlushAutosaveAsync();
        _homeScreen?.Refresh();
        Navigate(AppRoute.Home);

        // Still dirty means the save failed; surface the status message on the home screen.
        if (_editor is { IsDirty: true })
        {
            _homeScreen?.ShowError(StatusText.Text);
        }
    }
}
