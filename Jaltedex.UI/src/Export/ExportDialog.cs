/*
 * Shows a modal export dialog where the user picks resolution, frame rate and codec from rows of
 * toggle buttons built from enum values, then a file name and a destination folder. Pressing start
 * builds the settings and a unique output path, decodes the project's image layers, and submits a
 * job to the caller's queue through ExportCoordinator. The dialog then stays open and mirrors that
 * job's progress onto a bar and a status line whenever the queue raises Changed. The selections,
 * the destination, the controls and the submitted job are captured locals shared by the closures.
 * The Changed handler is attached only while the dialog is showing.
 */
using Jaltedex.Core.Export;
using Jaltedex.Model;
using Jaltedex.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

using Microsoft.UI.Windowing;

namespace Jaltedex.UI.Export;

public static class ExportDialog
{
    /// Export settings and queue progress in one dialog. `queue` is owned
    /// by the caller so it outlives this dialog.
    public static async Task ShowAsync(
        Microsoft.UI.Xaml.Window owner,
        Project project,
        ExportQueue? queue,
        string? renderEngineError,
        Jaltedex.Core.Audio.AudioAnalysis? analysis,
        AppState? appState = null,
        FontManager? fonts = null,
        CatalogAssetLocator? catalog = null)
    {
        // Initial selections come from resolving a blank ExportSettings, so the highlighted
        // buttons match whatever defaults the coordinator fills in.
        var defaults = ExportCoordinator.ResolvedSettings(new ExportSettings());
        var selectedResolution = defaults.Resolution;
        var selectedFrameRate = defaults.FrameRate;
        var selectedCodec = defaults.Codec;
        // Falls back to the user's Videos folder when there is no app state or it has no default
        // directory (null).
        var destinationDirectory = appState?.DefaultExportDirectory
            ?? Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);

        var dialog = new ContentDialog
        {
            Title = Strings.Get("export.title"),
            XamlRoot = owner.Content.XamlRoot,
            PrimaryButtonText = Strings.Get("export.start"),
            CloseButtonText = Strings.Get("action.cancel"),
            DefaultButton = ContentDialogButton.Primary
        };
        var stack = new StackPanel { Spacing = 10, Width = 380 };
        var statusText = new TextBlock { Text = "", TextWrapping = TextWrapping.Wrap, Opacity = 0.85 };

        var resHost = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        var resolutionButtons = new Dictionary<ExportResolution, Button>();
        foreach (var r in Enum.GetValues<ExportResolution>())
        {
            // Each click handler captures its own enum value, so a click selects that button's
            // resolution and then re-highlights the whole row.
            var thisRes = r;
            var btn = new Button { Content = thisRes.DisplayName() };
            btn.Click += (_, _) => { selectedResolution = thisRes; RefreshResolutionButtons(); };
            resolutionButtons[thisRes] = btn;
            resHost.Children.Add(btn);
        }
        // Called once after the row is built so the default is highlighted before any click; a C#
        // local function can be called before its declaration.
        RefreshResolutionButtons();
        void RefreshResolutionButtons()
        {
            // Only the selected button gets the accent brush; every other button gets a null
            // background and so falls back to its default style.
            foreach (var (k, btn) in resolutionButtons)
                btn.Background = k == selectedResolution ? Theme.Brush(Theme.Accent) : null;
        }

        var fpsHost = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        var frameRateButtons = new Dictionary<ExportFrameRate, Button>();
        foreach (var f in Enum.GetValues<ExportFrameRate>())
        {
            var thisFr = f;
            // The label passes the enum member's integer value into the localized "export.fpsUnit"
            // format.
            var btn = new Button { Content = Strings.Format("export.fpsUnit", (int)thisFr) };
            btn.Click += (_, _) => { selectedFrameRate = thisFr; RefreshFpsButtons(); };
            frameRateButtons[thisFr] = btn;
            fpsHost.Children.Add(btn);
        }
        RefreshFpsButtons();
        void RefreshFpsButtons()
        {
            foreach (var (k, btn) in frameRateButtons)
                btn.Background = k == selectedFrameRate ? Theme.Brush(Theme.Accent) : null;
        }

        var codecHost = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        var codecButtons = new Dictionary<ExportCodec, Button>();
        foreach (var c in Enum.GetValues<ExportCodec>())
        {
            var thisCodec = c;
            var btn = new Button { Content = thisCodec.DisplayName() };
            btn.Click += (_, _) => { selectedCodec = thisCodec; RefreshCodecButtons(); };
            codecButtons[thisCodec] = btn;
            codecHost.Children.Add(btn);
        }
        RefreshCodecButtons();
        void RefreshCodecButtons()
        {
            foreach (var (k, btn) in codecButtons)
                btn.Background = k == selectedCodec ? Theme.Brush(Theme.Accent) : null;
        }

        // Defaults to the sanitized project name, or "jaltedex-video" when the name is null, empty
        // or whitespace.
        var fileNameBox = new TextBox
        {
            Header = Strings.Get("export.fileName"),
            Text = ExportCoordinator.SanitizedFileName(
                string.IsNullOrWhiteSpace(project.Name) ? "jaltedex-video" : project.Name)
        };

        var folderPathText = new TextBlock
        {
            Text = destinationDirectory,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        var chooseFolderButton = new Button { Content = Strings.Get("export.choose") };
        chooseFolderButton.Click += async (_, _) =>
        {
            // In a WinUI 3 desktop app the picker must be tied to the owner's window handle before
            // it is shown, and FolderPicker needs at least one file type filter. A cancelled pick
            // returns null and leaves the destination unchanged. A chosen folder is also saved as
            // the app's default.
            var picker = new Windows.Storage.Pickers.FolderPicker();
            picker.FileTypeFilter.Add("*");
            WinRT.Interop.InitializeWithWindow.Initialize(
                picker, WinRT.Interop.WindowNative.GetWindowHandle(owner));
            var result = await picker.PickSingleFolderAsync();
            if (result is not null)
            {
                destinationDirectory = result.Path;
                folderPathText.Text = destinationDirectory;
                appState?.SetDefaultExportDirectory(destinationDirectory);
            }
        };
        var folderRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8
        };
        folderRow.Children.Add(folderPathText);
        folderRow.Children.Add(chooseFolderButton);

        // Progress bar: a track + fill, shown while a job is in flight.
        var barWidth = 380.0;
        var barTrack = new Border
        {
            Height = 8,
            CornerRadius = new CornerRadius(4),
            Width = barWidth,
            Background = Theme.Brush(Theme.Track),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        var barFill = new Border
        {
            Height = 8,
            CornerRadius = new CornerRadius(4),
            Width = 0,
            Background = Theme.Brush(Theme.Bright),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        // Both borders sit in the same Grid cell, so the fill overlays the track and, being
        // left-aligned, grows from the left. It stays collapsed until a job is submitted.
        var progressHost = new Grid { Visibility = Visibility.Collapsed };
        progressHost.Children.Add(barTrack);
        progressHost.Children.Add(barFill);

        stack.Children.Add(new TextBlock { Text = Strings.Get("export.resolution"), FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
        stack.Children.Add(resHost);
        stack.Children.Add(new TextBlock { Text = Strings.Get("export.frameRate"), FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
        stack.Children.Add(fpsHost);
        stack.Children.Add(new TextBlock { Text = Strings.Get("export.codec"), FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
        stack.Children.Add(codecHost);
        stack.Children.Add(fileNameBox);
        stack.Children.Add(new TextBlock { Text = Strings.Get("export.saveTo"), FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
        stack.Children.Add(folderRow);
        stack.Children.Add(progressHost);
        stack.Children.Add(statusText);
        dialog.Content = stack;

        // The job, if one was started.
        ExportJob? job = null;

        // Events that arrive before a job exists are ignored. The job is looked up by Id in the
        // queue's current list so the latest state is read, and the work runs on the owner's UI
        // dispatcher because it touches controls. For example, a Fraction of 0.4237 with 12.8 s
        // remaining gives a fill width of about 161 and the text "Rendering... 42% (12s left)".
        // Clamp keeps the fill inside the track, and an unlisted status leaves the text as it is.
        void onQueueChanged()
        {
            owner.DispatcherQueue.TryEnqueue(() =>
            {
                if (job == null) return;
                var current = queue?.Jobs.FirstOrDefault(j => j.Id == job.Id);
                if (current == null) return;
                barFill.Width = barWidth * Math.Clamp(current.Fraction, 0, 1);
                statusText.Text = current.Status switch
                {
                    ExportJobStatus.Queued => "Queued...",
                    ExportJobStatus.Running =>
                        current.EstimatedSecondsRemaining is { } s
                            ? $"Rendering... {(int)(current.Fraction * 100)}% ({(int)s}s left)"
                            : $"Rendering... {(int)(current.Fraction * 100)}%",
                    ExportJobStatus.Completed => "Done: " + current.OutputPath,
                    ExportJobStatus.Failed => "Failed: " + current.ErrorMessage,
                    ExportJobStatus.Cancelled => "Cancelled.",
                    _ => statusText.Text
                };
            });
        }

        /// Decodes BGRA pixels for every image the render needs.
        async Task<Dictionary<string, (int Width, int Height, byte[] Pixels)>> decodeImagesAsync()
        {
            // Keyed by ImageRenderer.ResolveKey, so layers that share a key are decoded once and
            // layers with an empty key are skipped. Images whose path is missing or fails to
            // decode are left out of the dictionary.
            var result = new Dictionary<string, (int Width, int Height, byte[] Pixels)>();
            foreach (var layer in project.Layers)
            {
                if (layer.Content is not ImageContent image) continue;
                var key = Jaltedex.Core.Rendering.ImageRenderer.ResolveKey(image.Media);
                if (string.IsNullOrEmpty(key) || result.ContainsKey(key)) continue;
                // A catalog id with a locator resolves its local path on the thread pool. A
                // catalog id without a locator yields null and the image is skipped. Without a
                // catalog id, the media's Windows file path is used.
                var path = image.Media.CatalogId switch
                {
                    { } catalogId when catalog is not null =>
                        await Task.Run(() => catalog.LocalPath(catalogId)),
                    { } => null,
                    null => image.Media.WindowsFilePath
                };
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) continue;
                try
                {
                    result[key] = await ImageDecoder.DecodeBgra8Async(path);
                }
                catch { /* a missing image just doesn't appear in the export */ }
            }
            return result;
        }

        dialog.PrimaryButtonClick += async (s, e) =>
        {
            // Once a job exists, further presses only keep the dialog open, so a second job is
            // never submitted from the same dialog.
            if (job != null) { e.Cancel = true; return; } // already running, don't close

            // The deferral makes the dialog wait for the async work below before it acts on
            // e.Cancel.
            var deferral = e.GetDeferral();
            try
            {
                var settings = new ExportSettings
                {
                    Resolution = selectedResolution,
                    FrameRate = selectedFrameRate,
                    Codec = selectedCodec
                };
                // The text box is sanitized again because the user may have edited it;
                // UniqueOutputPath then combines it with the chosen folder.
                var safeName = ExportCoordinator.SanitizedFileName(fileNameBox.Text);
                var outputPath = ExportCoordinator.UniqueOutputPath(destinationDirectory, safeName);
                // Null when the project has no audio.
                var audioPath = project.Audio?.Media.WindowsFilePath;
                var decodedImages = await decodeImagesAsync();
                job = ExportCoordinator.Submit(
                    project, settings, outputPath, queue, renderEngineError, analysis,
                    audioPath, decodedImages: decodedImages,
                    customFontPaths: fonts?.CustomFonts.Select(f => f.FilePath).ToList());
                progressHost.Visibility = Visibility.Visible;
                statusText.Text = Strings.Get("export.queued");
            }
            catch (ExportDenialException denial)
            {
                // On either failure, job stays null, so the user can adjust the settings and press
                // start again.
                statusText.Text = denial.Message;
            }
            catch (Exception ex)
            {
                statusText.Text = $"Export failed to start: {ex.Message}";
            }
            finally
            {
                // Set on every path, so the primary button never closes the dialog; only the close
                // button does.
                e.Cancel = true; // stay open to show progress
                deferral.Complete();
            }
        };

        // Subscribed just before showing and removed in finally when the dialog closes, so the
        // caller-owned queue holds no reference to these closures afterward. Nothing here cancels
        // a submitted job when the dialog closes.
        if (queue != null) queue.Changed += onQueueChanged;
        try
        {
            await dialog.ShowAsync();
        }
        finally
        {
            if (queue != null) queue.Changed -= onQueueChanged;
        }
    }
}
