/*
 * Builds a template browser inside a `ContentDialog` and runs it either as an apply action on the
 * open editor or as a picker that returns the chosen template. Three pieces of local state drive
 * it: the built-in/mine toggle, the selected category and the search text. Every change to any of
 * them calls `Rebuild`, which filters the library again and regenerates all rows. Each row's Apply
 * either hands the template to a callback or mutates the editor's project through
 * `templates.Apply`, then hides the dialog. Swatches start as a palette gradient and are replaced
 * by a real render when a `TemplatePreviewRenderer` is supplied.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Jaltedex.Editor;
using Jaltedex.Model;
using Jaltedex.Services;

namespace Jaltedex.UI.Templates;

/// <summary>The video-template browser: filter
/// built-in/mine by category, search by name, preview the look over the real
/// `RenderEngine`, apply to a fresh copy of the project. Also a new-project
/// shortcut — `PickAsync` returns the chosen template instead of applying it.</summary>
public static class TemplateBrowserDialog
{
    /// <summary>
    /// Fixed swatch height; `BuildRow` derives the width from this and the template's aspect ratio.
    /// </summary>
    private const double PreviewHeight = 104;

    /// <summary>The browser as an Apply action (templates command).</summary>
    public static Task ShowAsync(Window owner, TemplateLibrary templates, EditorViewModel editor, TemplatePreviewRenderer? previews = null)
        => RunAsync(owner, templates, editor, onPicked: null, previews);

    /// <summary>Pick a template for a new project (null when cancelled).</summary>
    public static async Task<VideoTemplate?> PickAsync(Window owner, TemplateLibrary templates, TemplatePreviewRenderer? previews = null)
    {
        // Only the Apply callback assigns this, so closing the dialog with the Close button leaves
        // it null.
        VideoTemplate? picked = null;
        // Passing a null editor with a non-null callback makes every Apply take the callback
        // branch, so `editor!` is never dereferenced here.
        await RunAsync(owner, templates, editor: null, t => picked = t, previews);
        return picked;
    }

    /// <summary>
    /// When `onPicked` is null, `editor` must be non-null, because Apply then calls
    /// `editor!.Mutate`.
    /// </summary>
    private static async Task RunAsync(Window owner, TemplateLibrary templates, EditorViewModel? editor, Action<VideoTemplate>? onPicked, TemplatePreviewRenderer? previews)
    {
        // The only dialog button is Close; Apply lives on each row and closes the dialog through
        // `Hide`.
        var dialog = new ContentDialog
        {
            Title = Strings.Get("templates.title"),
            XamlRoot = owner.Content.XamlRoot,
            MinWidth = 560,
            CloseButtonText = Strings.Get("action.close"),
            DefaultButton = ContentDialogButton.Close,
        };

        // Starts false, so the dialog opens on built-in templates.
        var showsMine = false;
        var content = new StackPanel { Spacing = 10 };
        var segment = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        var builtInButton = new Button();
        var mineButton = new Button();
        segment.Children.Add(builtInButton);
        segment.Children.Add(mineButton);

        var categoryRowA = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        var categoryRowB = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        var categories = new StackPanel { Spacing = 6 };
        categories.Children.Add(categoryRowA);
        categories.Children.Add(categoryRowB);
        // Pairs each button with its filter key; the null key is the "all categories" button.
        var categoryButtons = new List<(TemplateCategory? Key, Button Button)>();
        var categoryAll = new Button();
        categoryButtons.Add((null, categoryAll));
        categoryRowA.Children.Add(categoryAll);
        var allCategories = Enum.GetValues<TemplateCategory>();
        // Enum values at index 0–2 join row A after All, and index 3 onwards go to row B, keeping
        // each row short.
        for (var i = 0; i < allCategories.Length; i++)
        {
            var button = new Button();
            categoryButtons.Add((allCategories[i], button));
            (i < 3 ? categoryRowA : categoryRowB).Children.Add(button);
        }
        // Null means no category filter.
        TemplateCategory? category = null;
        var searchBox = new TextBox { PlaceholderText = Strings.Get("templates.search") };
        var rowsPanel = new StackPanel { Spacing = 10 };
        var scroll = new ScrollViewer { Content = rowsPanel, MaxHeight = 420 };
        var statusText = new TextBlock { Text = "", TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(Microsoft.UI.Colors.Orange), Opacity = 0.9 };
        var footer = new TextBlock { Text = Strings.Get("templates.footer"), FontSize = 12, Opacity = 0.7, TextWrapping = TextWrapping.Wrap };

        void UpdateSegment()
        {
            // The checkmark prefix marks the active segment; exactly one of the two carries it.
            builtInButton.Content = (showsMine ? "" : "✓ ") + Strings.Get("templates.builtIn");
            mineButton.Content = (showsMine ? "✓ " : "") + Strings.Get("templates.mine");
        }

        void UpdateCategories()
        {
            // Nullable comparison: with `category` null, only the All button (key null) gets the
            // checkmark.
            foreach (var (key, button) in categoryButtons)
                button.Content = (key == category ? "✓ " : "") + CategoryLabel(key);
        }

        void Rebuild()
        {
            statusText.Text = "";
            var candidates = showsMine ? templates.Mine : templates.BuiltIn;
            // Guards against a null `Text` so the trim below cannot throw.
            var query = searchBox.Text ?? "";
            // An empty or whitespace-only query matches everything; otherwise the trimmed query is
            // a case-insensitive substring test, so " lo " matches "Lofi Rain".
            var list = candidates
                .Where(t => (category is null || t.Category == category.Value)
                            && (query.Trim().Length == 0 || t.Name.Contains(query.Trim(), StringComparison.OrdinalIgnoreCase)))
                .ToList();
            // Old rows and their handlers are dropped each time; the renderer's per-id cache keeps
            // re-requested previews cheap.
            rowsPanel.Children.Clear();
            if (list.Count == 0)
            {
                rowsPanel.Children.Add(new TextBlock { Text = Strings.Get("templates.empty"), Opacity = 0.7 });
                return;
            }
            // Remove is offered only in the Mine view; it deletes by id, then rebuilds so the row
            // disappears.
            foreach (var template in list)
                rowsPanel.Children.Add(BuildRow(
                    template,
                    previews,
                    async () =>
                    {
                        // The callback takes precedence over the editor, which is how `PickAsync`
                        // avoids touching a project.
                        if (onPicked is not null)
                            onPicked(template);
                        else
                            editor!.Mutate(project => templates.Apply(template, project));
                        // Hiding completes the awaited `ShowAsync` below, so `RunAsync` returns
                        // right after an Apply.
                        dialog.Hide();
                    },
                    showsMine ? () => { templates.DeleteMyTemplate(template.Id); Rebuild(); } : null));
        }

        // Switching segments keeps the current category and search text.
        builtInButton.Click += (s, e) => { showsMine = false; UpdateSegment(); Rebuild(); };
        mineButton.Click += (s, e) => { showsMine = true; UpdateSegment(); Rebuild(); };
        // Each closure captures its own deconstructed `key`, so every button sets its own filter.
        foreach (var (key, button) in categoryButtons)
            button.Click += (s, e) => { category = key; UpdateCategories(); Rebuild(); };
        // Every keystroke refilters and rebuilds all rows.
        searchBox.TextChanged += (s, e) => Rebuild();

        // Labels must be set before the first display, because the buttons are created empty.
        UpdateSegment();
        UpdateCategories();
        content.Children.Add(segment);
        content.Children.Add(categories);
        content.Children.Add(searchBox);
        content.Children.Add(scroll);
        content.Children.Add(statusText);
        content.Children.Add(footer);
        dialog.Content = content;
        // Fills the rows once before showing, using the initial state: built-in, all categories,
        // empty search.
        Rebuild();

        // Waits until the dialog closes, whether by Close or by an Apply calling `Hide`.
        await dialog.ShowAsync();
    }

    /// <summary>One row: a light swatch preview (real render when `previews`
    /// is supplied), the name, the category, and Apply/Remove.</summary>
    private static Border BuildRow(VideoTemplate template, TemplatePreviewRenderer? previews, Func<Task> onApply, Action? onDelete)
    {
        var panel = new StackPanel { Spacing = 6 };
        // Width is max(48, 104 × ratio): a ratio of 2 gives 208, and 0.25 gives 26, which is
        // raised to 48.
        var preview = new Border
        {
            Height = PreviewHeight,
            Width = Math.Max(48, PreviewHeight * template.DesignedFor.Ratio()),
            HorizontalAlignment = HorizontalAlignment.Left,
            CornerRadius = new CornerRadius(4),
            Background = PaletteTileBrush(template),
            BorderThickness = new Thickness(1),
            BorderBrush = Theme.Brush(Theme.SurfaceHigh),
        };
        panel.Children.Add(preview);
        // Fire-and-forget; the gradient stays visible until the render finishes, and a failed
        // render leaves it in place.
        if (previews is not null)
            _ = LoadPreviewAsync(previews, template, preview);
        panel.Children.Add(new TextBlock { Text = template.Name, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
        panel.Children.Add(new TextBlock { Text = CategoryLabel(template.Category), Foreground = Theme.Brush(Theme.Link), FontSize = 12 });
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, HorizontalAlignment = HorizontalAlignment.Right };
        var apply = new Button { Content = Strings.Get("action.apply") };
        // Awaits the apply action so the project mutation runs before the dialog is hidden.
        apply.Click += async (s, e) => await onApply();
        actions.Children.Add(apply);
        // Non-null only in the Mine view, so built-in rows never get a Remove button.
        if (onDelete is not null)
        {
            var remove = new Button { Content = Strings.Get("action.remove") };
            remove.Click += (s, e) => onDelete();
            actions.Children.Add(remove);
        }
        panel.Children.Add(actions);
        return new Border
        {
            Padding = new Thickness(10),
            CornerRadius = new CornerRadius(6),
            Background = Theme.Brush(Theme.Surface),
            Child = panel,
        };
    }

    /// <summary>The pre-render swatch: the project palette as a vertical gradient.</summary>
    private static Brush PaletteTileBrush(VideoTemplate template)
    {
        // Uses palette entries 0 and 1 as the top and bottom colours of the gradient.
        var palette = template.Project.Background.Palette;
        var brush = new LinearGradientBrush { StartPoint = new Windows.Foundation.Point(0, 0), EndPoint = new Windows.Foundation.Point(0, 1) };
        brush.GradientStops.Add(new GradientStop { Color = ToColor(palette.ColorAt(0)), Offset = 0 });
        brush.GradientStops.Add(new GradientStop { Color = ToColor(palette.ColorAt(1)), Offset = 1 });
        return brush;
    }

    /// <summary>
    /// Float channels are clamped to 0–1 and scaled to bytes; 1.2 becomes 255, and 0.5 gives 127.5,
    /// which `Math.Round` rounds to even as 128.
    /// </summary>
    private static Windows.UI.Color ToColor(RGBA rgba) => Windows.UI.Color.FromArgb(
        (byte)Math.Round(Math.Clamp(rgba.A, 0f, 1f) * 255f),
        (byte)Math.Round(Math.Clamp(rgba.R, 0f, 1f) * 255f),
        (byte)Math.Round(Math.Clamp(rgba.G, 0f, 1f) * 255f),
        (byte)Math.Round(Math.Clamp(rgba.B, 0f, 1f) * 255f));

    /// <summary>Renders the look offscreen and swaps it into the swatch.</summary>
    private static async Task LoadPreviewAsync(TemplatePreviewRenderer previews, VideoTemplate template, Border host)
    {
        // Returns a cached image when one exists; otherwise it renders one template at a time.
        var image = await previews.PreviewAsync(template);
        // A null image leaves the gradient swatch in place.
        if (image is null) return;  // keep the swatch
        // Replaces the Border's child, and `UniformToFill` crops the render to the swatch's size.
        host.Child = new Image { Source = image, Stretch = Microsoft.UI.Xaml.Media.Stretch.UniformToFill };
    }

    /// <summary>
    /// Null maps to the "all categories" label; an enum value without a case falls back to its
    /// name.
    /// </summary>
    private static string CategoryLabel(TemplateCategory? category) => category switch
    {
        null => Strings.Get("newProject.allCategories"),
        TemplateCategory.Lofi => Strings.Get("template.category.lofi"),
        TemplateCategory.Edm => Strings.Get("template.category.edm"),
        TemplateCategory.Hiphop => Strings.Get("template.category.hiphop"),
        TemplateCategory.Acoustic => Strings.Get("template.category.acoustic"),
        TemplateCategory.Podcast => Strings.Get("template.category.podcast"),
        TemplateCategory.Lyric => Strings.Get("template.category.lyric"),
        _ => category.ToString() ?? "",
    };
}
