/*
 * Builds and shows the home window's modal dialogs and returns what the user chose, or null or
 * false when it is dismissed. The new-project dialog keeps its choices in locals: the audio path,
 * the selected ratio and the start mode. Button handlers change these locals and small refresh
 * functions redraw the controls. The locals are read only after the dialog returns Primary. If a
 * template start was chosen, the template browser then opens as a second dialog. Every dialog is
 * attached to the owner window's XamlRoot, and the file picker is bound to the owner's window
 * handle.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Jaltedex.Model;
using Jaltedex.Services;
using Jaltedex.UI.Templates;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace Jaltedex.UI.ProjectLifecycle;

// The home window's dialogs: new project, rename, confirm delete, reporting a failed
// action.
public static class ProjectDialogs
{
    /// <summary>
    /// Result of the new-project dialog; AudioPath is null when no music was picked, and Template
    /// is null when the project starts blank.
    /// </summary>
    public sealed record NewProjectDetails(
        string Name, AspectRatio AspectRatio, string? AudioPath, VideoTemplate? Template);

    // Name + frame ratio, optionally music. Null when dismissed.
    public static async Task<NewProjectDetails?> ShowNewProjectDetailsAsync(
        Window owner, string? initialAudioPath = null, TemplateLibrary? templates = null,
        TemplatePreviewRenderer? previews = null)
    {
        // Captured by ChooseMusic and RefreshMusicRow. It changes with each successful pick and is
        // read again when the result is built.
        string? audioPath = initialAudioPath;
        var startsFromTemplate = false;

        // The name is prefilled from the starting audio file, so "C:\music\song.mp3" gives "song";
        // without audio it is the untitled string.
        var nameBox = new TextBox
        {
            Text = audioPath is null ? Strings.Get("project.untitled") : Path.GetFileNameWithoutExtension(audioPath),
            PlaceholderText = Strings.Get("newProject.name"),
        };

        // The music row: a disc icon, the (optional) file, and the pick button.
        TextBlock musicName;
        // Both controls are declared before the local function that uses them but assigned further
        // down. RefreshMusicRow may only run after those assignments, which is why its first call
        // comes after them.
        Button musicButton;
        void RefreshMusicRow()
        {
            var hasMusic = audioPath is not null;
            musicName.Text = hasMusic ? Path.GetFileName(audioPath) : Strings.Get("newProject.chooseMusic");
            musicName.Foreground = Theme.Brush(hasMusic ? Theme.Text : Theme.TextTertiary);
            musicButton.Content = hasMusic ? Strings.Get("inspector.replaceAudio") : Strings.Get("home.chooseMusic");
        }

        // Cancelling the picker leaves the current path and name untouched. A new pick replaces
        // the name only when the box is blank or still holds the untitled default. So the untitled
        // default becomes "song" after picking song.mp3, but a typed "My trip" stays.
        async void ChooseMusic(object s, RoutedEventArgs e)
        {
            var path = await PickAudioFileAsync(owner);
            if (path is null)
            {
                return;
            }

            audioPath = path;
            if (string.IsNullOrWhiteSpace(nameBox.Text) || nameBox.Text == Strings.Get("project.untitled"))
            {
                nameBox.Text = Path.GetFileNameWithoutExtension(path);
            }

            RefreshMusicRow();
        }

        var musicIcon = new Border
        {
            Width = 28, Height = 28, CornerRadius = new CornerRadius(14), Background = Theme.Brush(Theme.Bright, 0.15),
            Child = new TextBlock
            {
                Text = "♫", Foreground = Theme.Brush(Theme.Bright),
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            },
        };
        musicName = new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, FontWeight = FontWeights.SemiBold };
        musicButton = new Button { AllowFocusOnInteraction = false, VerticalAlignment = VerticalAlignment.Center };
        musicButton.Click += ChooseMusic;
        // This first draw must come after both controls are assigned, because RefreshMusicRow
        // dereferences them.
        RefreshMusicRow();

        var musicRow = new Grid
        {
            ColumnSpacing = 10, Padding = new Thickness(10, 8, 10, 8),
            ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Auto }, new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }, new ColumnDefinition { Width = GridLength.Auto } },
        };
        // The icon and button columns size to their content, and the name takes the star column so
        // long file names are trimmed with an ellipsis.
        Grid.SetColumn(musicIcon, 0); Grid.SetColumn(musicName, 1); Grid.SetColumn(musicButton, 2);
        musicRow.Children.Add(musicIcon); musicRow.Children.Add(musicName); musicRow.Children.Add(musicButton);

        var musicBox = new Border
        {
            CornerRadius = new CornerRadius(4), Background = Theme.Brush(Theme.Surface),
            BorderThickness = new Thickness(1), BorderBrush = Theme.Brush(Theme.ControlBorder),
            Child = musicRow,
        };

        // Aspect selection as toggle-style buttons.
        var selected = AspectRatio.Landscape16x9;
        var ratios = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        var buttons = new List<(AspectRatio Ratio, Button Button)>();
        foreach (var (ratio, label) in new[] { (AspectRatio.Landscape16x9, Strings.Get("aspect.landscape")), (AspectRatio.Portrait9x16, Strings.Get("aspect.portrait")), (AspectRatio.Square1x1, Strings.Get("aspect.square")) })
        {
            var button = new Button { Content = label, Padding = new Thickness(10, 4, 10, 4), AllowFocusOnInteraction = false };
            // Each lambda captures its own loop variable, so each button sets its own ratio. It
            // then repaints all three so only one looks selected.
            button.Click += (_, _) => { selected = ratio; RefreshAspect(); };
            buttons.Add((ratio, button));
            ratios.Children.Add(button);
        }

        void RefreshAspect()
        {
            foreach (var (ratio, button) in buttons)
            {
                // Unselected buttons get a null background, which falls back to the default button
                // look.
                button.Background = ratio == selected ? Theme.Brush(Theme.Accent) : null;
                button.Foreground = Theme.Brush(ratio == selected ? Colors.White : Theme.Text);
            }
        }
        // Paints the initial state, with Landscape16x9 highlighted before any click.
        RefreshAspect();

        // Starting point: a blank video, or a predesigned template.
        var blankButton = new Button { AllowFocusOnInteraction = false, Padding = new Thickness(10, 4, 10, 4) };
        var templateButton = new Button { AllowFocusOnInteraction = false, Padding = new Thickness(10, 4, 10, 4) };

        void RefreshStart()
        {
            // Exactly one of the two buttons carries the check mark, matching startsFromTemplate.
            blankButton.Content = (startsFromTemplate ? "" : "✓ ") + Strings.Get("newProject.blankVideo");
            templateButton.Content = (startsFromTemplate ? "✓ " : "") + Strings.Get("newProject.aTemplate");
        }

        blankButton.Click += (_, _) => { startsFromTemplate = false; RefreshStart(); };
        templateButton.Click += (_, _) => { startsFromTemplate = true; RefreshStart(); };
        RefreshStart();

        var starts = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        starts.Children.Add(blankButton);
        // The template choice is shown only when a library is passed. The flag is checked against
        // the library again once the dialog closes.
        if (templates is not null)
        {
            starts.Children.Add(templateButton);
        }

        var panel = new StackPanel { Spacing = 6 };
        panel.Children.Add(FieldLabel("inspector.name"));
        panel.Children.Add(nameBox);
        panel.Children.Add(FieldLabel("inspector.audio", topMargin: 10));
        panel.Children.Add(musicBox);
        panel.Children.Add(new TextBlock
        {
            Text = Strings.Get("newProject.music.optional"), FontSize = 12,
            Foreground = Theme.Brush(Theme.TextTertiary), TextWrapping = TextWrapping.Wrap,
        });
        panel.Children.Add(FieldLabel("newProject.frame", topMargin: 10));
        panel.Children.Add(ratios);
        if (templates is not null)
        {
            panel.Children.Add(FieldLabel("newProject.startFrom", topMargin: 10));
            panel.Children.Add(starts);
        }

        var dialog = new ContentDialog
        {
            Title = Strings.Get("newProject.title"), Content = panel,
            PrimaryButtonText = Strings.Get("newProject.create"),
            CloseButtonText = Strings.Get("action.cancel"),
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = owner.Content.XamlRoot,
            MinWidth = 480,
        };
        // The Close button or Escape returns null here, before any template browser opens, so a
        // cancelled dialog picks nothing.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return null;
        }

        // A template only counts when the chosen start asks for one; a dismissed pick
        // falls back to a blank video.
        VideoTemplate? template = null;
        if (startsFromTemplate && templates is not null)
        {
            // If the browser returns null, template stays null and the project starts blank.
            template = await TemplateBrowserDialog.PickAsync(owner, templates, previews);
        }

        // A blank or whitespace-only name becomes the untitled string. Any other name is trimmed,
        // so "  Trip " becomes "Trip".
        var name = string.IsNullOrWhiteSpace(nameBox.Text) ? Strings.Get("project.untitled") : nameBox.Text.Trim();
        return new NewProjectDetails(name, selected, audioPath, template);
    }

    /// <summary>
    /// A small caption placed above each field. topMargin adds space between sections, so only the
    /// first label sits flush.
    /// </summary>
    private static TextBlock FieldLabel(string key, double topMargin = 0) => new()
    {
        Text = Strings.Get(key), FontSize = 12,
        Foreground = Theme.Brush(Theme.TextSecondary), Margin = new Thickness(0, topMargin, 0, 0),
    };

    // The new-project sheet's music button.
    private static async Task<string?> PickAudioFileAsync(Window owner)
    {
        var picker = new FileOpenPicker();
        // The filter accepts only the extensions listed in MainWindow.SupportedAudioExtensions.
        foreach (var ext in MainWindow.SupportedAudioExtensions)
        {
            picker.FileTypeFilter.Add(ext);
        }

        // In a desktop WinUI app the picker must be bound to a window handle before it can be
        // shown; here it is the owner's handle.
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(owner));
        var file = await picker.PickSingleFileAsync();
        // A cancelled pick yields a null file, which becomes a null path.
        return file?.Path;
    }

    internal static async Task<string?> ShowRenameDialogAsync(Window owner, string currentName)
    {
        var nameBox = new TextBox { Text = currentName };
        var dialog = new ContentDialog
        {
            Title = Strings.Get("home.rename.title"),
            Content = nameBox,
            PrimaryButtonText = Strings.Get("action.rename"),
            CloseButtonText = Strings.Get("action.cancel"),
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = owner.Content.XamlRoot,
            MinWidth = 360,
        };

        // The text is returned exactly as typed, untrimmed and possibly empty or unchanged; null
        // means the dialog was cancelled.
        return await dialog.ShowAsync() == ContentDialogResult.Primary ? nameBox.Text : null;
    }

    internal static async Task<bool> ShowConfirmDeleteAsync(Window owner)
    {
        // DefaultButton is Close, so pressing Enter cancels instead of deleting. Only an explicit
        // click on the primary button returns true.
        var dialog = new ContentDialog
        {
            Title = Strings.Get("home.delete.title"),
            Content = Strings.Get("home.delete.message"),
            PrimaryButtonText = Strings.Get("action.delete"),
            CloseButtonText = Strings.Get("action.cancel"),
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = owner.Content.XamlRoot,
        };

        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }

    internal static async Task ShowActionFailedAsync(Window owner, string action, Exception ex)
    {
        // The three known action keys map to localized verbs. Any other string is used unchanged
        // as the verb.
        var verb = action switch
        {
            "rename" => Strings.Get("action.rename"),
            "duplicate" => Strings.Get("action.duplicate"),
            "delete" => Strings.Get("action.delete"),
            _ => action,
        };
        // The verb is formatted into the title and the exception's own message becomes the body.
        // Only an OK button is offered, and the task completes once the dialog closes.
        var dialog = new ContentDialog
        {
            Title = Strings.Format("action.failedTitle", verb),
            Content = ex.Message,
            CloseButtonText = Strings.Get("action.ok"),
            XamlRoot = owner.Content.XamlRoot,
        };
        await dialog.ShowAsync();
    }
}
