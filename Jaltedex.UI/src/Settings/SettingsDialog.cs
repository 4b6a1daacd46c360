/*
 * Builds and shows a modal settings dialog that displays one tab at a time and rebuilds that tab
 * from scratch whenever it is opened. ShowAsync creates the tab buttons and opens General. It
 * keeps a local selected-tab variable that Open updates. Tab builders read live state from
 * AppState and the passed services each time they run, so calling Open again is how every view
 * refreshes. Font edits and automation server changes both re-run Open for their tab instead of
 * patching individual controls. The automation Changed handler is attached just before the dialog
 * is shown and removed when it closes, even if showing throws.
 */
using System.Diagnostics;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Jaltedex.Automation;
using Jaltedex.Core.Export;
using Jaltedex.Persistence;
using Jaltedex.Services;

namespace Jaltedex.UI.Settings;

/// <summary>
/// Settings — tabs for General (export folder, analytics, per-user language override, tour replay), Fonts,
/// Storage (on-disk sizes plus destructive clears for the export checkpoints dir and the catalog cache),
/// Automation and About. Shown on the owner window's XamlRoot; the folder and file pickers need its
/// window handle. Font edits go straight through the shared <c>FontManager</c>; the export queue
/// supplies the unfinished job ids that checkpoint pruning keeps.
/// </summary>
public static class SettingsDialog
{
    private enum Tab { General, Fonts, Storage, Automation, About }

    /// <summary>
    /// Left-to-right order of the tab bar. A Tab missing here gets no button, and TabLabelKey needs
    /// a key for each entry or it throws while the dialog is built.
    /// </summary>
    private static readonly Tab[] TabOrder =
        [Tab.General, Tab.Fonts, Tab.Storage, Tab.Automation, Tab.About];

    /// <summary>
    /// Returns once the dialog closes. A null analytics recorder, export queue or automation server
    /// is tolerated: each affected tab does less instead of failing. startAutomationServer is
    /// called with a port whenever the server should be started again.
    /// </summary>
    public static async Task ShowAsync(
        Microsoft.UI.Xaml.Window owner, AppState appState, LocalAnalyticsRecorder? analytics,
        ExportQueue? exportQueue, ProjectStore projectStore, FontManager fonts,
        CatalogAssetLocator catalog, AutomationServer? automationServer,
        Action<int> startAutomationServer)
    {
        // Close is the only button; each control applies its change when it is used, so there is
        // no save or cancel step.
        ContentDialog dialog = new()
        {
            Title = Strings.Get("home.settings"),
            XamlRoot = owner.Content.XamlRoot,
            CloseButtonText = Strings.Get("action.close"),
            DefaultButton = ContentDialogButton.Close,
            MinWidth = 520,
        };

        var content = new StackPanel { Spacing = 14 };
        var tabBar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        // Holds exactly one child, the current tab's content, which Open swaps.
        Grid contentHost = new();
        content.Children.Add(tabBar);
        content.Children.Add(contentHost);
        dialog.Content = content;

        // Filled by the loop below; HighlightSelectedTab walks it, so it must be populated before
        // the first Open paints the accent.
        Dictionary<Tab, Button> tabButtons = [];
        // Shared by Open, HighlightSelectedTab and the automation callback. That callback reaches
        // it through the dispatcher, so it is only touched on the UI thread.
        Tab selected = Tab.General;

        void HighlightSelectedTab()
        {
            // A null Background returns every non-selected button to its default style.
            foreach (KeyValuePair<Tab, Button> kv in tabButtons)
                kv.Value.Background = kv.Key == selected ? Theme.Brush(Theme.Accent) : null;
        }

        // Rebuilds the tab from current state every time and discards the previous content along
        // with any unapplied input in it, such as a typed but unapplied port. The Fonts builder
        // gets a callback to this method so its add and delete actions can redraw the list.
        void Open(Tab tab)
        {
            selected = tab;
            HighlightSelectedTab();
            contentHost.Children.Clear();
            // The fallback arm only shows the enum name for a value that no builder handles.
            contentHost.Children.Add(tab switch
            {
                Tab.General => BuildGeneralTab(owner, appState, analytics),
                Tab.Fonts => BuildFontsTab(owner, fonts, () => Open(Tab.Fonts)),
                Tab.Storage => BuildStorageTab(projectStore, exportQueue, catalog),
                Tab.Automation => BuildAutomationTab(appState, automationServer, startAutomationServer),
                Tab.About => BuildAboutTab(),
                _ => new TextBlock { Text = tab.ToString() },
            });
        }

        foreach (Tab tab in TabOrder)
        {
            // AllowFocusOnInteraction false keeps a click from moving keyboard focus onto the
            // button; the same setting is used on the dialog's other buttons.
            Button button = new()
            {
                Content = Strings.Get(TabLabelKey(tab)),
                AllowFocusOnInteraction = false,
            };
            Tab thisTab = tab;
            button.Click += (_, _) => Open(thisTab);
            tabButtons[tab] = button;
            tabBar.Children.Add(button);
        }
        // Opening General here also applies the first accent highlight, which needs tabButtons
        // already filled.
        Open(Tab.General);

        // Live repaint while the dialog is open.
        // Refreshes the Automation tab on off-thread status changes — only
        // if that tab is the one on screen (otherwise the refresh is the
        // next open of the tab, which reads the same live state).
        void AutomationStateChanged() => owner.DispatcherQueue.TryEnqueue(() =>
        {
            if (selected == Tab.Automation) Open(Tab.Automation);
        });
        // Without a server there is no event to listen to, and the Automation tab shows only help
        // text.
        if (automationServer is not null)
        {
            automationServer.Changed += AutomationStateChanged;
        }

        // The finally removes the handler however the dialog ends, so later server changes stop
        // enqueuing rebuilds for a closed dialog.
        try
        {
            await dialog.ShowAsync();
        }
        finally
        {
            if (automationServer is not null)
            {
                automationServer.Changed -= AutomationStateChanged;
            }
        }
    }

    /// <summary>
    /// Maps each tab to its string key; an undefined Tab value throws rather than producing an
    /// empty label.
    /// </summary>
    private static string TabLabelKey(Tab tab) => tab switch
    {
        Tab.General => "settings.general",
        Tab.Fonts => "settings.fonts",
        Tab.Storage => "settings.storage",
        Tab.Automation => "settings.automation",
        Tab.About => "settings.about",
        _ => throw new ArgumentOutOfRangeException(nameof(tab)),
    };

    /// <summary>
    /// Each control writes through AppState as soon as it is used. The shown folder path is updated
    /// locally because this tab is not rebuilt after a pick.
    /// </summary>
    private static FrameworkElement BuildGeneralTab(
        Microsoft.UI.Xaml.Window owner, AppState appState, LocalAnalyticsRecorder? analytics)
    {
        var panel = new StackPanel { Spacing = 14, Padding = new Thickness(4) };

        panel.Children.Add(new TextBlock { Text = Strings.Get("settings.exportFolder"), FontWeight = FontWeights.SemiBold });
        // With no saved directory this shows the user's Videos folder; that fallback is only
        // displayed, never saved.
        TextBlock folderValueText = new()
        {
            Text = appState.DefaultExportDirectory ?? Environment.GetFolderPath(Environment.SpecialFolder.MyVideos),
            Opacity = 0.75,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Button changeButton = new() { Content = Strings.Get("export.choose"), AllowFocusOnInteraction = false };
        changeButton.Click += async (_, _) =>
        {
            // A FolderPicker needs at least one file-type filter, and "*" admits all of them.
            Windows.Storage.Pickers.FolderPicker picker = new() { FileTypeFilter = { "*" } };
            WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(owner));
            Windows.Storage.StorageFolder? folder = await picker.PickSingleFolderAsync();
            // Cancelling the picker returns null and leaves both the saved and the shown folder
            // unchanged.
            if (folder is not null)
            {
                appState.SetDefaultExportDirectory(folder.Path);
                folderValueText.Text = folder.Path;
            }
        };
        StackPanel folderRow = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
        folderRow.Children.Add(folderValueText);
        folderRow.Children.Add(changeButton);
        panel.Children.Add(folderRow);

        // The toggle starts from the persisted flag; after that it tracks its own state and does
        // not re-read AppState.
        Button analyticsToggle = BuildToggleRow("settings.analytics", appState.AnalyticsEnabled, isOn =>
        {
            appState.SetAnalyticsEnabled(isOn);
            // The setting is persisted even without a recorder; when a recorder exists, its flag
            // changes in the same click.
            if (analytics is not null) analytics.IsEnabled = isOn;
            // Turning analytics off also deletes what was recorded so far.
            if (!isOn) analytics?.Clear();
        });
        panel.Children.Add(analyticsToggle);
        panel.Children.Add(HelpText("settings.analytics.help"));

        // Language — a change only reaches UI built afterwards; elements that already exist keep
        // the old strings. Surface this honestly via the restart-note below.
        panel.Children.Add(new TextBlock { Text = Strings.Get("settings.language"), FontWeight = FontWeights.SemiBold });
        panel.Children.Add(BuildLanguageRow(appState));
        panel.Children.Add(HelpText("settings.language.restartNote"));

        Button replayTour = new() { Content = Strings.Get("settings.replayTour"), AllowFocusOnInteraction = false };
        // ResetOnboarding is the whole action; nothing here closes the dialog or starts the tour
        // directly.
        replayTour.Click += (_, _) => appState.ResetOnboarding();
        panel.Children.Add(replayTour);

        // MaxHeight makes a tall tab scroll inside the dialog instead of growing it. Every tab
        // uses the same 380 limit.
        return new ScrollViewer { Content = panel, MaxHeight = 380 };
    }

    /// <summary>
    /// A null code means following the system language. A null option code and a null saved
    /// override map to the same dictionary key, so the System button carries the check mark when no
    /// override is saved. Example: with override "vi", only the Vietnamese button is marked;
    /// clicking System saves null and moves the mark to it.
    /// </summary>
    private static StackPanel BuildLanguageRow(AppState appState)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        (string? Code, string Key)[] options = [(null, "settings.language.system"), ("en", "settings.language.english"), ("vi", "settings.language.vietnamese")];
        Dictionary<string, (Button Button, string Key)> buttons = [];
        foreach ((string? code, string key) in options)
        {
            Button button = new() { AllowFocusOnInteraction = false };
            button.Click += (_, _) =>
            {
                appState.SetLanguageOverride(code);
                OnChanged();
            };
            buttons[code ?? ""] = (button, key);
            row.Children.Add(button);
        }
        // Paints labels and the initial check mark before the row is returned. OnChanged is a
        // local function, so calling it above its declaration is legal.
        OnChanged();
        void OnChanged()
        {
            string current = appState.LanguageOverride ?? "";
            foreach (KeyValuePair<string, (Button Button, string Key)> kv in buttons)
                kv.Value.Button.Content = (kv.Key == current ? "✓ " : "") + Strings.Get(kv.Value.Key);
        }
        return row;
    }

    // Fonts tab — "Add Font…": file picker → import → refresh list; per-row delete.
    private static FrameworkElement BuildFontsTab(Microsoft.UI.Xaml.Window owner, FontManager fonts, Action refresh)
    {
        var panel = new StackPanel { Spacing = 10, Padding = new Thickness(4) };
        panel.Children.Add(new TextBlock { Text = Strings.Get("settings.fonts.title"), FontWeight = FontWeights.SemiBold });
        panel.Children.Add(HelpText("settings.fonts.help"));

        // An empty list shows a hint instead of rows; the Add button is added in both cases.
        if (fonts.CustomFonts.Count == 0)
        {
            panel.Children.Add(HelpText("settings.fonts.empty"));
        }
        else
        {
            foreach (FontManager.CustomFont font in fonts.CustomFonts)
            {
                var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
                row.Children.Add(new TextBlock { Text = font.DisplayName, Width = 260, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center });
                var delete = new Button { Content = "🗑", AllowFocusOnInteraction = false };
                // Remove, then refresh: the row disappears because the tab is rebuilt, not because
                // it is taken out of the panel.
                delete.Click += (_, _) => { fonts.Remove(font); refresh(); };
                row.Children.Add(delete);
                panel.Children.Add(row);
            }
        }

        var add = new Button { Content = Strings.Get("settings.fonts.add"), AllowFocusOnInteraction = false };
        add.Click += async (_, _) =>
        {
            Windows.Storage.Pickers.FileOpenPicker picker = new();
            // Limits the picker to .ttf, .otf and .ttc files.
            foreach (string ext in new[] { ".ttf", ".otf", ".ttc" }) picker.FileTypeFilter.Add(ext);
            WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(owner));
            Windows.Storage.StorageFile? file = await picker.PickSingleFileAsync();
            // The rebuild re-reads CustomFonts and LastError, so the result of the import appears
            // on the new tab.
            if (file is not null) { fonts.ImportFont(file.Path); refresh(); }
        };
        panel.Children.Add(add);
        // Shown whenever FontManager holds an error at build time, not only right after an import.
        if (fonts.LastError is string error)
            panel.Children.Add(new TextBlock { Text = error, FontSize = 12, Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.OrangeRed), TextWrapping = TextWrapping.Wrap });

        return new ScrollViewer { Content = panel, MaxHeight = 380 };
    }

    // Storage tab — on-disk sizes of the project store, the export checkpoints root and the catalog-asset
    // disk cache, with a destructive clear for the latter two. Pruning keeps the checkpoints of the queue's
    // unfinished jobs.
    private static FrameworkElement BuildStorageTab(ProjectStore projectStore, ExportQueue? exportQueue, CatalogAssetLocator catalog)
    {
        var panel = new StackPanel { Spacing = 14, Padding = new Thickness(4) };
        // The projects row passes no clear action, so it only shows a size.
        panel.Children.Add(BuildStorageRow("settings.storage.projects", () => DirectorySize(projectStore.ProjectsDirectory), null));
        panel.Children.Add(BuildStorageRow("settings.storage.checkpoints", () => DirectorySize(ExportCheckpoint.DefaultRoot), () =>
        {
            // Ids of jobs whose status is not terminal are passed to Prune as the ones to keep.
            // With no queue the keep list is empty.
            ExportCheckpoint.Prune(
                (exportQueue?.Jobs ?? Array.Empty<ExportJob>()).Where(j => !j.Status.IsTerminal()).Select(j => j.Id), null);
        }));
        // The Clear button recomputes the size right after ClearCache returns.
        panel.Children.Add(BuildStorageRow("settings.storage.catalog", () => DirectorySize(catalog.CacheDirectory), catalog.ClearCache));
        panel.Children.Add(HelpText("settings.storage.help"));
        return new ScrollViewer { Content = panel, MaxHeight = 380 };
    }

    /// <summary>
    /// Converts bytes to mebibytes with one decimal: 1,572,864 / 1024 / 1024 = 1.5, formatted as
    /// "1.5" in the current culture and inserted into the localized template.
    /// </summary>
    private static string FormatSizeInMB(long bytes) =>
        Strings.Format("settings.storage.sizeInMB", (bytes / 1024.0 / 1024.0).ToString("0.0"));

    /// <summary>
    /// The size is computed once when the row is built and again only after a clear, so it does not
    /// follow changes made elsewhere while the tab is open. The computation runs synchronously
    /// while the tab is built. A null clear action leaves out the button.
    /// </summary>
    internal static FrameworkElement BuildStorageRow(string labelKey, Func<long> computeBytes, Action? clear)
    {
        TextBlock sizeText = new()
        {
            Text = FormatSizeInMB(computeBytes()),
            VerticalAlignment = VerticalAlignment.Center,
            Opacity = 0.8,
        };
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        row.Children.Add(new TextBlock { Text = Strings.Get(labelKey), Width = 160, FontWeight = FontWeights.SemiBold });
        row.Children.Add(sizeText);
        if (clear is not null)
        {
            Button clearButton = new() { Content = Strings.Get("settings.storage.clear"), AllowFocusOnInteraction = false };
            // clear runs first so the recomputed size reflects what it removed.
            clearButton.Click += (_, _) => { clear(); sizeText.Text = FormatSizeInMB(computeBytes()); };
            row.Children.Add(clearButton);
        }
        return row;
    }

    /// <summary>
    /// Sums file lengths recursively. A missing directory gives 0. Any exception while enumerating
    /// or reading a length also gives 0 for the whole directory, not a partial sum.
    /// </summary>
    private static long DirectorySize(string path)
    {
        try
        {
            return Directory.Exists(path) ? Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories).Sum(f => new System.IO.FileInfo(f).Length) : 0L;
        }
        catch { return 0L; }
    }

    /// <summary>
    /// Automation tab — enable toggle (starts or stops the process-
    /// wide loopback server immediately), port (saved on apply,
    /// restarting the server when automation is enabled), token
    /// (reveal/copy/rotate — masked until revealed), the committed
    /// endpoint file + "Show in File Explorer", the live server
    /// status, and request counters once any request was served.
    /// </summary>
    private static FrameworkElement BuildAutomationTab(
        AppState appState, AutomationServer? automationServer, Action<int> startAutomationServer)
    {
        var panel = new StackPanel { Spacing = 14, Padding = new Thickness(4) };

        // Without a server object there is nothing to control, so the tab shows only the help
        // text.
        if (automationServer is null)
        {
            panel.Children.Add(HelpText("settings.automation.help"));
            return new ScrollViewer { Content = panel, MaxHeight = 380 };
        }

        // The flag is persisted before the server is started with the saved port or stopped.
        panel.Children.Add(BuildToggleRow("settings.automation.enable", appState.AutomationEnabled, isOn =>
        {
            appState.SetAutomationEnabled(isOn);
            if (isOn) startAutomationServer(appState.AutomationPort);
            else automationServer.Stop();
        }));
        panel.Children.Add(HelpText("settings.automation.help"));

        // Status row — painted once per build; server changes rebuild the tab.
        TextBlock statusValue = new() { VerticalAlignment = VerticalAlignment.Center, IsTextSelectionEnabled = true };
        RepaintStatus(automationServer, statusValue);
        var statusRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        statusRow.Children.Add(new TextBlock
        {
            Text = Strings.Get("settings.automation.status"),
            Width = 110,
            FontWeight = FontWeights.SemiBold,
        });
        statusRow.Children.Add(statusValue);
        panel.Children.Add(statusRow);

        // Port — takes effect on explicit Apply: saves immediately,
        // restarts the server only when automation is enabled.
        TextBox portBox = new()
        {
            Text = appState.AutomationPort.ToString(System.Globalization.CultureInfo.InvariantCulture),
            Width = 90,
        };
        Button applyPortButton = new() { Content = Strings.Get("action.apply"), AllowFocusOnInteraction = false };
        // Apply is disabled only when the box parses to the saved port. Example: with 8765 saved,
        // the text "8765" disables it, while "8766", an empty box or "abc" enable it; an invalid
        // value is then rejected on click.
        void RefreshPortApplyState()
        {
            applyPortButton.IsEnabled = !(int.TryParse(portBox.Text, out int typed)
                && typed == appState.AutomationPort);
        }
        RefreshPortApplyState();
        portBox.TextChanged += (_, _) => RefreshPortApplyState();
        applyPortButton.Click += (_, _) =>
        {
            // Non-numbers and ports outside 1024–65535 are not saved; the box is reset to the
            // saved port instead. Example: "80" is rejected and the text returns to the saved
            // value.
            if (!int.TryParse(portBox.Text, out int port) || port < 1024 || port > 65535)
            {
                portBox.Text = appState.AutomationPort.ToString(System.Globalization.CultureInfo.InvariantCulture);
                return;
            }
            appState.SetAutomationPort(port);
            // When automation is off the port is only saved; the toggle uses it the next time it
            // starts the server.
            if (appState.AutomationEnabled) startAutomationServer(port);
            // Re-evaluated here because the text did not change but the saved port did, which now
            // disables Apply.
            RefreshPortApplyState();
        };
        var portRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        portRow.Children.Add(new TextBlock
        {
            Text = Strings.Get("settings.automation.port"),
            Width = 110,
            FontWeight = FontWeights.SemiBold,
        });
        portRow.Children.Add(portBox);
        portRow.Children.Add(applyPortButton);
        panel.Children.Add(portRow);

        // Token — masked by default; reveal is presence gating.
        bool revealsToken = false;
        // The reveal flag lives only in this build of the tab, so any rebuild, including one
        // caused by a server change, masks the token again.
        TextBlock tokenValue = new() { VerticalAlignment = VerticalAlignment.Center, IsTextSelectionEnabled = true, FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Consolas") };
        Button revealButton = new() { AllowFocusOnInteraction = false };
        void RefreshToken()
        {
            // The mask is a fixed 16 bullets whatever the token's length. The token is read from
            // the server on each refresh, so a rotated value appears once revealed.
            tokenValue.Text = revealsToken ? automationServer.CurrentToken() : new string('•', 16);
            revealButton.Content = Strings.Get(revealsToken ? "settings.automation.hide" : "settings.automation.reveal");
        }
        RefreshToken();
        revealButton.Click += (_, _) => { revealsToken = !revealsToken; RefreshToken(); };
        Button copyButton = new() { Content = Strings.Get("settings.automation.copy"), AllowFocusOnInteraction = false };
        copyButton.Click += (_, _) =>
        {
            // Copy always reads the current token from the server, whether or not it is revealed.
            Windows.ApplicationModel.DataTransfer.DataPackage package = new();
            package.SetText(automationServer.CurrentToken());
            Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(package);
        };
        Button regenerateButton = new() { Content = Strings.Get("settings.automation.regenerate"), AllowFocusOnInteraction = false };
        // Rotate, then redraw; a masked token stays masked.
        regenerateButton.Click += (_, _) => { automationServer.RotateToken(); RefreshToken(); };
        var tokenRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        tokenRow.Children.Add(new TextBlock
        {
            Text = Strings.Get("settings.automation.token"),
            Width = 110,
            FontWeight = FontWeights.SemiBold,
        });
        tokenRow.Children.Add(tokenValue);
        tokenRow.Children.Add(revealButton);
        // The 118 left margin is the 110-wide label plus the row's 8 spacing, which lines the copy
        // and regenerate buttons up under the token value.
        var tokenButtons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(118, 6, 0, 0) };
        tokenButtons.Children.Add(copyButton);
        tokenButtons.Children.Add(regenerateButton);
        panel.Children.Add(tokenRow);
        panel.Children.Add(tokenButtons);
        panel.Children.Add(HelpText("settings.automation.regenerate.help"));

        // Endpoint file — reveal button. The button surfaces the
        // committed file; it never mints anything.
        Button revealFileButton = new()
        {
            Content = Strings.Get("settings.automation.showInFinder"),
            AllowFocusOnInteraction = false,
            IsEnabled = System.IO.File.Exists(automationServer.EndpointFilePath),
        };
        // The file's existence is checked once per build, so the button becomes enabled only on a
        // later rebuild after the file appears.
        revealFileButton.Click += (_, _) => RevealInExplorer(automationServer.EndpointFilePath);
        var fileRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        fileRow.Children.Add(new TextBlock
        {
            Text = Strings.Get("settings.automation.configFile"),
            Width = 110,
            FontWeight = FontWeights.SemiBold,
        });
        fileRow.Children.Add(revealFileButton);
        panel.Children.Add(fileRow);
        panel.Children.Add(HelpText("settings.automation.configFile.help"));

        // Counters appear only after the first served request; the last-request row also needs a
        // summary to exist.
        if (automationServer.ServedRequests > 0)
        {
            panel.Children.Add(LabeledRow(
                "settings.automation.requests",
                automationServer.ServedRequests.ToString(System.Globalization.CultureInfo.InvariantCulture)));
            if (automationServer.LastRequestSummary is { } last)
                panel.Children.Add(LabeledRow("settings.automation.lastRequest", last));
        }

        return new ScrollViewer { Content = panel, MaxHeight = 380 };
    }

    /// <summary>
    /// Sets text and colour from the server's state kind. Running shows the base URL for the
    /// reported port. Failed shows the failure message, or nothing when there is none. A kind not
    /// listed here leaves the freshly built TextBlock blank with its default colour.
    /// </summary>
    private static void RepaintStatus(AutomationServer server, TextBlock statusValue)
    {
        AutomationServerState state = server.State;
        switch (state.Kind)
        {
            case AutomationServerStateKind.Stopped:
                statusValue.Text = Strings.Get("settings.automation.status.stopped");
                statusValue.Foreground = Theme.Brush(Theme.TextTertiary);
                break;
            case AutomationServerStateKind.Starting:
                statusValue.Text = Strings.Get("settings.automation.status.starting");
                statusValue.Foreground = Theme.Brush(Theme.TextTertiary);
                break;
            case AutomationServerStateKind.Running:
                statusValue.Text = AutomationServer.BaseUrl(state.Port);
                statusValue.Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.SeaGreen);
                break;
            case AutomationServerStateKind.Failed:
                statusValue.Text = state.FailureMessage ?? "";
                statusValue.Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.OrangeRed);
                break;
        }
    }

    /// <summary>
    /// Opens the File Explorer window with <paramref name="path"/>
    /// selected — the row-level reveal for the committed automation
    /// endpoint file. Best-effort: a launch failure is swallowed.
    /// </summary>
    private static void RevealInExplorer(string path)
    {
        try
        {
            // With UseShellExecute false, explorer.exe is started directly with the /select switch
            // and the quoted path.
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo("explorer.exe", $"/select,\"{path}\"")
                {
                    UseShellExecute = false,
                });
        }
        catch
        {
        }
    }

    /// <summary>
    /// Fixed content apart from the version; each button hands a fixed link to OpenUrl.
    /// </summary>
    private static FrameworkElement BuildAboutTab()
    {
        var panel = new StackPanel { Spacing = 14, Padding = new Thickness(4) };
        panel.Children.Add(LabeledRow("settings.appName", "Jaltedex — Music Studio Visualizer"));
        panel.Children.Add(LabeledRow("settings.version", AppVersion()));

        // Single support channel — `settings.support` opens a mail draft; terms/privacy link out.
        Button supportButton = new() { Content = Strings.Get("settings.support"), AllowFocusOnInteraction = false };
        // A mail link opens a draft in the default mail client through the shell.
        supportButton.Click += (_, _) => OpenUrl("mailto:support@studio.example?subject=Jaltedex%20Support");
        panel.Children.Add(supportButton);

        var legal = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        Button terms = new() { Content = Strings.Get("settings.terms"), AllowFocusOnInteraction = false };
        terms.Click += (_, _) => OpenUrl("https://studio.example/jaltedex/terms");
        Button privacy = new() { Content = Strings.Get("settings.privacy"), AllowFocusOnInteraction = false };
        privacy.Click += (_, _) => OpenUrl("https://studio.example/jaltedex/privacy");
        legal.Children.Add(terms);
        legal.Children.Add(privacy);
        panel.Children.Add(legal);

        return new ScrollViewer { Content = panel, MaxHeight = 380 };
    }

    /// <summary>
    /// Assembly version, or "dev" when it has none.
    /// </summary>
    private static string AppVersion() => typeof(SettingsDialog).Assembly.GetName().Version?.ToString() ?? "dev";

    /// <summary>
    /// UseShellExecute must be true for a web or mail link to reach its registered handler; with
    /// false, .NET tries to run the string as an executable.
    /// </summary>
    private static void OpenUrl(string url)
    {
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch { /* Mail client / browser unavailable — row just does nothing, no crash. */ }
    }

    /// <summary>
    /// A read-only label and value pair; the label is localized but the value is shown as given.
    /// </summary>
    private static FrameworkElement LabeledRow(string labelKey, string value)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        row.Children.Add(new TextBlock { Text = Strings.Get(labelKey), Width = 100, FontWeight = FontWeights.SemiBold });
        row.Children.Add(new TextBlock { Text = value, Opacity = 0.8, VerticalAlignment = VerticalAlignment.Center });
        return row;
    }

    /// <summary>
    /// Small, dimmed, wrapping text for a localized key, so long help wraps within the dialog's
    /// width.
    /// </summary>
    private static TextBlock HelpText(string key) =>
        new() { Text = Strings.Get(key), FontSize = 12, Opacity = 0.7, TextWrapping = TextWrapping.Wrap };

    /// <summary>
    /// A button that acts as a checkbox: each click flips a local flag, redraws the box glyph, then
    /// calls onChanged with the new value. The flag starts from initial and is never re-synced from
    /// outside; it only matches stored state again when the tab is rebuilt.
    /// </summary>
    private static Button BuildToggleRow(string labelKey, bool initial, Action<bool> onChanged)
    {
        bool isOn = initial;
        Button button = new() { AllowFocusOnInteraction = false };
        void Refresh() => button.Content = (isOn ? "☑ " : "☐ ") + Strings.Get(labelKey);
        Refresh();
        // The glyph is redrawn before onChanged runs, so it already shows the new value even if
        // the callback throws.
        button.Click += (_, _) => { isOn = !isOn; Refresh(); onChanged(isOn); };
        return button;
    }
}
