/*
 * Builds and shows a modal dialog for browsing a stock catalog of backgrounds and stickers and
 * applying one to the editor's project. ShowAsync assembles the controls and holds two captured
 * locals, the selected kind and theme. The kind buttons, theme flyout and search box update those
 * locals and then call RefreshEntries, which rebuilds the list from StockCatalog.Shared. Each
 * row's apply button runs a closure that changes the project through the editor and then hides the
 * dialog. Background rows show a thumbnail only when the locator yields a path, while sticker rows
 * always show a glyph.
 */
using System;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Jaltedex.Core.Rendering;
using Jaltedex.Editor;
using Jaltedex.Model;
using Jaltedex.Services;

namespace Jaltedex.UI.Stock;

/// <summary>The Stock Media browser: search/filter the catalog and apply an asset to the
/// project. Selecting a background inserts a new image layer at the bottom of the stack;
/// selecting a sticker adds a new sticker layer.</summary>
public static class StockBrowserDialog
{
    /// <summary>
    /// Completes only after the dialog closes, because it awaits the ContentDialog. The dialog
    /// result is discarded, since the single built-in button is Close and applying happens through
    /// the row buttons instead.
    /// </summary>
    public static async Task ShowAsync(Window owner, EditorViewModel editor, CatalogAssetLocator catalog)
    {
        var dialog = new ContentDialog
        {
            Title = Strings.Get("stock.title"),
            XamlRoot = owner.Content.XamlRoot,
            CloseButtonText = Strings.Get("action.close"),
            DefaultButton = ContentDialogButton.Close,
            MinWidth = 560,
        };

        var content = new StackPanel { Spacing = 10 };
        // Filter state shared by every handler below through closure capture. It starts on
        // backgrounds with no theme filter, and a null theme means all themes.
        var kind = CatalogAssetKind.Background;
        CatalogTheme? theme = null;

        // Top row: kind toggle + theme picker.
        var kindRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        var backgroundButton = new Button();
        var stickerButton = new Button();
        // Prefixes a check mark to the button of the active kind and leaves the other unmarked. It
        // runs after each kind change and once before the dialog is shown.
        void RefreshKindLabels()
        {
            backgroundButton.Content = (kind == CatalogAssetKind.Background ? "✓ " : "")
                + Strings.Get("catalog.kind.background");
            stickerButton.Content = (kind == CatalogAssetKind.Sticker ? "✓ " : "")
                + Strings.Get("catalog.kind.sticker");
        }
        kindRow.Children.Add(backgroundButton);
        kindRow.Children.Add(stickerButton);

        // Keeps this button from taking focus when clicked, so focus stays where it was, such as
        // in the search box.
        var themeButton = new Button { Content = Strings.Get("stock.allThemes"), AllowFocusOnInteraction = false };
        var themeFlyout = new MenuFlyout();

        var searchBox = new TextBox { PlaceholderText = Strings.Get("stock.search") };
        var statusText = new TextBlock { Text = "", TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(Colors.Orange), Opacity = 0.9 };

        var rowsPanel = new StackPanel { Spacing = 10 };
        // The height cap makes long catalogs scroll inside the dialog instead of stretching it.
        var scroller = new ScrollViewer { Content = rowsPanel, MaxHeight = 420 };

        var footer = new TextBlock { Text = Strings.Get("stock.footer"), FontSize = 12, Opacity = 0.7,
            TextWrapping = TextWrapping.Wrap };

        // Rebuilds every row from scratch for the current kind, theme and search text. A null box
        // text is passed as an empty query.
        void RefreshEntries()
        {
            statusText.Text = "";
            string query = searchBox.Text ?? "";
            var entries = StockCatalog.Shared.AssetsFor(kind, theme, query);

            rowsPanel.Children.Clear();
            // With no matches, a single message replaces the list and the loop is skipped.
            if (entries.Count == 0)
            {
                rowsPanel.Children.Add(new TextBlock { Text = Strings.Get("stock.empty"), Opacity = 0.7 });
                return;
            }

            foreach (var asset in entries)
            {
                // Each lambda captures its own asset, because a C# foreach variable is fresh on
                // every iteration.
                Border row;
                if (kind == CatalogAssetKind.Background)
                {
                    row = BuildBackgroundRow(asset, catalog, onAdd: () => {
                        AddBackgroundLayer(editor, asset);
                        // Hiding after one apply ends the awaited ShowAsync, so each opening of
                        // the dialog applies at most one asset.
                        dialog.Hide();
                    });
                }
                else
                {
                    row = BuildStickerRow(asset, onAdd: () => {
                        AddStickerLayer(editor, asset);
                        dialog.Hide();
                    });
                }
                rowsPanel.Children.Add(row);
            }
        }

        // Kind toggle.
        backgroundButton.Click += (s, e) => { kind = CatalogAssetKind.Background; RefreshKindLabels(); RefreshEntries(); };
        // Switching kind relabels both buttons and reloads the list; the chosen theme and the
        // search text stay as they were.
        stickerButton.Click += (s, e) => { kind = CatalogAssetKind.Sticker; RefreshKindLabels(); RefreshEntries(); };

        // Theme flyout items.
        var allItem = new MenuFlyoutItem { Text = Strings.Get("stock.allThemes") };
        // Resets the filter to null, meaning all themes, and restores the button caption.
        allItem.Click += (s, e) => { theme = null; themeButton.Content = Strings.Get("stock.allThemes"); RefreshEntries(); };
        themeFlyout.Items.Add(allItem);
        // Adds one menu item per CatalogTheme value after the all-themes item. Each handler
        // captures its own t and mirrors that label on the theme button.
        foreach (CatalogTheme t in Enum.GetValues<CatalogTheme>())
        {
            var item = new MenuFlyoutItem { Text = ThemeLabel(t) };
            item.Click += (s, e) => { theme = t; themeButton.Content = ThemeLabel(t); RefreshEntries(); };
            themeFlyout.Items.Add(item);
        }
        themeButton.Flyout = themeFlyout;

        // Search refines the list live.
        searchBox.TextChanged += (s, e) => RefreshEntries();

        // Sets the initial check mark before first display, since no click has run yet.
        RefreshKindLabels();

        var themeRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        themeRow.Children.Add(new TextBlock { Text = Strings.Get("stock.theme"),
            VerticalAlignment = VerticalAlignment.Center });
        themeRow.Children.Add(themeButton);

        content.Children.Add(kindRow);
        content.Children.Add(themeRow);
        content.Children.Add(searchBox);
        content.Children.Add(scroller);
        content.Children.Add(statusText);
        content.Children.Add(footer);

        dialog.Content = content;

        // Fills the list once before showing, because no event has fired yet to trigger a refresh.
        RefreshEntries();
        _ = await dialog.ShowAsync();
    }

    // --- Apply -------------------------------------------------------------------

    private static void AddBackgroundLayer(EditorViewModel editor, CatalogAsset asset)
    {
        // The background image is set to fill the canvas and dimmed by 0.2, and the layer takes
        // the asset title as its name.
        var image = new ImageContent
        {
            Media = MediaReference.Catalog(asset.Id, asset.Title),
            FitMode = MediaFitMode.FillCanvas
        };
        image.Adjustments.Dim = 0.2f;
        var layer = new Layer { Name = asset.Title, Content = image };
        // Index 0 places the new layer before all existing ones. The change goes through
        // editor.Mutate rather than editing the project directly.
        editor.Mutate(project => project.Layers.Insert(0, layer));
    }

    private static void AddStickerLayer(EditorViewModel editor, CatalogAsset asset)
    {
        // Falls back to the asset Id when SymbolName is null. BuildStickerRow uses the same
        // fallback, so the preview glyph and the added layer refer to the same symbol.
        string symbol = asset.SymbolName ?? asset.Id;
        var sticker = new StickerContent { CatalogId = symbol, Tint = RGBA.White };
        // The sticker is centred and sized 0.25 by 0.25 in normalized units, with a white tint.
        var layer = new Layer
        {
            Name = asset.Title,
            Content = sticker,
            Transform = new LayerTransform {
                Position = NormalizedPoint.Center,
                Size = new NormalizedSize(0.25, 0.25)
            }
        };
        // Appended after every existing layer, unlike backgrounds, which are inserted at index 0.
        editor.Mutate(project => project.Layers.Add(layer));
    }

    // --- Row builders ------------------------------------------------------------

    private static Border BuildBackgroundRow(CatalogAsset asset, CatalogAssetLocator catalog, Action onAdd)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };

        // Thumbnail, shown only when the asset resolves to a URL.
        string? url = catalog.LocalPath(asset.Id);
        // When the locator returns null, the row has no thumbnail and starts with the title. A
        // non-null value must be an absolute URI string, since new Uri(string) throws on a
        // relative one.
        if (url != null)
        {
            var thumb = new Image
            {
                Width = 64,
                Height = 64,
                Stretch = Microsoft.UI.Xaml.Media.Stretch.UniformToFill,
                Source = new BitmapImage(new Uri(url)),
            };
            row.Children.Add(new Border { Width = 64, Height = 64, CornerRadius = new CornerRadius(4), Child = thumb });
        }

        var meta = new StackPanel { Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        meta.Children.Add(new TextBlock { Text = asset.Title, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
        meta.Children.Add(new TextBlock { Text = ThemeLabel(asset.Theme),
            Foreground = Theme.Brush(Theme.Link), FontSize = 12 });
        row.Children.Add(meta);

        var addButton = BuildAddButton(onAdd);
        addButton.HorizontalAlignment = HorizontalAlignment.Right;
        row.Children.Add(addButton);

        // Wraps the row in a padded, rounded card on the surface brush; sticker rows use the same
        // card.
        return new Border { Padding = new Thickness(10), CornerRadius = new CornerRadius(6),
            Background = Theme.Brush(Theme.Surface), Child = row };
    }

    /// <summary>
    /// Same layout as the background row, but the 64 by 64 tile always appears and holds a 32-point
    /// glyph instead of an image.
    /// </summary>
    private static Border BuildStickerRow(CatalogAsset asset, Action onAdd)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };

        string glyph = StickerRenderer.GlyphFor(asset.SymbolName ?? asset.Id);
        row.Children.Add(new Border {
            Width = 64, Height = 64, CornerRadius = new CornerRadius(4), Background = Theme.Brush(Theme.Surface),
            Child = new TextBlock { Text = glyph, FontSize = 32,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
        });

        var meta = new StackPanel { Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        meta.Children.Add(new TextBlock { Text = asset.Title, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
        meta.Children.Add(new TextBlock { Text = ThemeLabel(asset.Theme),
            Foreground = Theme.Brush(Theme.Link), FontSize = 12 });
        row.Children.Add(meta);

        var addButton = BuildAddButton(onAdd);
        addButton.HorizontalAlignment = HorizontalAlignment.Right;
        row.Children.Add(addButton);

        return new Border { Padding = new Thickness(10), CornerRadius = new CornerRadius(6),
            Background = Theme.Brush(Theme.Surface), Child = row };
    }

    /// <summary>
    /// Shared by both row kinds; clicking simply invokes the apply closure passed in from
    /// RefreshEntries.
    /// </summary>
    private static Button BuildAddButton(Action onAdd)
    {
        var addButton = new Button { Content = Strings.Get("action.apply") };
        addButton.Click += (s, e) => onAdd();
        return addButton;
    }

    /// <summary>
    /// Maps each known theme to its localized label. Any other value falls back to its ToString
    /// text, and a null theme yields an empty string, because ToString on an empty nullable returns
    /// "".
    /// </summary>
    private static string ThemeLabel(CatalogTheme? theme) => theme switch
    {
        CatalogTheme.Space    => Strings.Get("catalog.theme.space"),
        CatalogTheme.NeonRain => Strings.Get("catalog.theme.neonRain"),
        CatalogTheme.Smoke    => Strings.Get("catalog.theme.smoke"),
        CatalogTheme.Gradient => Strings.Get("catalog.theme.gradient"),
        CatalogTheme.Nature   => Strings.Get("catalog.theme.nature"),
        CatalogTheme.Abstract => Strings.Get("catalog.theme.abstract"),
        CatalogTheme.Retro    => Strings.Get("catalog.theme.retro"),
        CatalogTheme.Minimal  => Strings.Get("catalog.theme.minimal"),
        _ => theme.ToString() ?? ""
    };
}
