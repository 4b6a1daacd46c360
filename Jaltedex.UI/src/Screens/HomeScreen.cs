/*
 * Builds the start screen's whole widget tree in code and keeps it in step with the project store.
 * Refresh re-reads the store newest first, resets the banner and selection, and hands off to
 * RebuildBody. RebuildBody shows either the first-launch drop zone or the music hero above a card
 * grid filtered by the search text. The grid re-lays itself out as the scroller's width changes.
 * Card selection is tracked by file path in shared fields. Card menu actions call the store and
 * then Refresh, while opening, new projects, settings, music and templates are passed to the host
 * through the constructor callbacks and the MusicFileDropped event.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Shapes;
using Jaltedex.Core.Export;
using Jaltedex.Model;
using Jaltedex.Persistence;
using Jaltedex.Services;
using Jaltedex.UI.Export;
using Jaltedex.UI.ProjectLifecycle;
using Jaltedex.UI.Templates;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.UI;
using TextAlignment = Microsoft.UI.Xaml.TextAlignment;

namespace Jaltedex.UI.Screens;

// The start screen shown until a project opens: the recent-projects library,
// "New Project", music drop target, templates and the export queue.
public sealed class HomeScreen
{
	/// <summary>
	/// Three rows: header, error banner and body host. The grid starts collapsed, and nothing in
	/// this class makes it visible again.
	/// </summary>
	public Grid Root { get; }

	/// <summary>
	/// Used in the column-count formula in RebuildBody's SizeChanged handler, so a card is never
	/// laid out narrower than this.
	/// </summary>
	private const double CardMinWidth = 240;
	private const double CardTileHeight = 132;

	private readonly Microsoft.UI.Xaml.Window _owner;
	private readonly ProjectStore _store;
	private readonly ExportQueue _exportQueue;
	private readonly TemplateLibrary _templates;
	/// <summary>
	/// Queried each time a card menu is built, so rename and delete can be disabled for the project
	/// that is currently open.
	/// </summary>
	private readonly Func<string?> _currentProjectFilePath;
	private readonly Action _onNewProjectRequested;
	private readonly Action<string> _onOpenProjectRequested;
	private readonly Action _onSettingsRequested;
	private readonly Action _onChooseMusicRequested;
	private readonly Action<VideoTemplate> _onTemplateRequested;
	/// <summary>
	/// A factory rather than a value, so the renderer may be absent (null); it is asked again for
	/// each template card and each picker.
	/// </summary>
	private readonly Func<TemplatePreviewRenderer?> _templatePreviews;
	private readonly TextBlock _errorBanner;
	private readonly Button _exportsButton;
	private readonly TextBox _searchBox;
	private readonly Grid _bodyHost;
	/// <summary>
	/// Never null, because the TextChanged handler maps a null Text to "".
	/// </summary>
	private string _searchText = "";
	/// <summary>
	/// The list from the last Refresh, newest first; search filters this cached copy without going
	/// back to the store.
	/// </summary>
	private List<ProjectMetadata> _projects = new();
	/// <summary>
	/// Cleared by Refresh; compared with card paths by exact string equality in
	/// RefreshCardSelection.
	/// </summary>
	private string? _selectedFilePath;
	/// <summary>
	/// Null whenever no project section is shown (empty store or no search match); LayoutCards and
	/// the SizeChanged handler return early in that case.
	/// </summary>
	private Grid? _cardGrid;
	private ScrollViewer? _cardScroller;
	/// <summary>
	/// Each laid-out card paired with its project path, in layout order, so the selection border
	/// can be re-applied; emptied whenever the grid or body is rebuilt.
	/// </summary>
	private readonly List<(string FilePath, Border Card)> _cards = new();

	public HomeScreen(
		Microsoft.UI.Xaml.Window owner,
		ProjectStore store,
		ExportQueue exportQueue,
		TemplateLibrary templates,
		Func<string?> currentProjectFilePath,
		Action onNewProjectRequested,
		Action<string> onOpenProjectRequested,
		Action onSettingsRequested,
		Action onChooseMusicRequested,
		Action<VideoTemplate> onTemplateRequested,
		Func<TemplatePreviewRenderer?> templatePreviews)
	{
		_owner = owner;
		_store = store;
		_exportQueue = exportQueue;
		_templates = templates;
		_currentProjectFilePath = currentProjectFilePath;
		_onNewProjectRequested = onNewProjectRequested;
		_onOpenProjectRequested = onOpenProjectRequested;
		_onSettingsRequested = onSettingsRequested;
		_onChooseMusicRequested = onChooseMusicRequested;
		_onTemplateRequested = onTemplateRequested;
		_templatePreviews = templatePreviews;

		Root = new Grid { Background = Theme.Brush(Theme.Window) };
		// Header strip
		Root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
		// Error banner
		Root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
		// Content
		Root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

		_searchBox = new TextBox { PlaceholderText = Strings.Get("home.search"), Width = 260, Height = 32, VerticalAlignment = VerticalAlignment.Center };
		// Every keystroke rebuilds the whole body from the cached _projects, not from the store.
		_searchBox.TextChanged += (_, _) =>
		{
			_searchText = _searchBox.Text ?? "";
			RebuildBody();
		};

		// Stays hidden until Refresh finds at least one job in the export queue.
		_exportsButton = new Button { AllowFocusOnInteraction = false, Visibility = Visibility.Collapsed };
		_exportsButton.Click += async (_, _) => await ExportQueueDialog.ShowAsync(_owner, _exportQueue);

		// The header strip with its bottom border, replacing the plain title bar.
		Root.Children.Add(BuildHeader());

		_errorBanner = new TextBlock
		{
			Margin = new Thickness(24, 0, 24, 10),
			Foreground = Theme.Brush(Theme.Error),
			TextWrapping = TextWrapping.Wrap,
			Visibility = Visibility.Collapsed
		};
		// Row 1 sits between the header and the body, so an error pushes the content down rather
		// than overlaying it.
		Grid.SetRow(_errorBanner, 1);
		Root.Children.Add(_errorBanner);

		_bodyHost = new Grid();
		Grid.SetRow(_bodyHost, 2);
		Root.Children.Add(_bodyHost);

		// Refresh does not touch Root.Visibility, so the owner must make it visible itself.
		Root.Visibility = Visibility.Collapsed;
	}

	// The header strip: a small mark, the app title, search + exports +
	// settings and the New Project button, with a bottom border.
	private Grid BuildHeader()
	{
		var header = new Grid
		{
			Height = 64,
			Padding = new Thickness(24, 0, 24, 0),
			ColumnSpacing = 10,
			Background = Theme.Brush(Theme.Panel),
			BorderThickness = new Thickness(0, 0, 0, 1),
			BorderBrush = Theme.Brush(Theme.SurfaceHigh)
		};
		// Six auto columns; column 2 is then made star-sized and left empty as a spacer, so it
		// takes the spare width and pushes exports, settings and New Project to the right edge.
		for (var i = 0; i < 6; i++)
			header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		header.ColumnDefinitions[2].Width = new GridLength(1, GridUnitType.Star);

		var left = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, VerticalAlignment = VerticalAlignment.Center };
		left.Children.Add(new TextBlock
		{
			Text = "███", FontSize = 11, Foreground = Theme.Brush(Theme.Bright),
			VerticalAlignment = VerticalAlignment.Center
		});
		left.Children.Add(new TextBlock
		{
			Text = Strings.Get("home.title"), FontSize = 20, FontWeight = FontWeights.Bold,
			VerticalAlignment = VerticalAlignment.Center
		});
		Grid.SetColumn(left, 0);
		// The search box and exports button are created in the constructor before this runs; they
		// are only placed here.
		Grid.SetColumn(_searchBox, 1);
		Grid.SetColumn(_exportsButton, 3);

		var settings = new Button
		{
			Content = "⚙", Width = 36, Height = 32, Padding = new Thickness(0),
			AllowFocusOnInteraction = false
		};
		settings.Click += (_, _) => _onSettingsRequested();
		Grid.SetColumn(settings, 4);

		var newButton = PrimaryButton(Strings.Get("home.newProject"));
		newButton.Click += (_, _) => _onNewProjectRequested();
		Grid.SetColumn(newButton, 5);

		header.Children.Add(left);
		header.Children.Add(_searchBox);
		header.Children.Add(_exportsButton);
		header.Children.Add(settings);
		header.Children.Add(newButton);
		Grid.SetRow(header, 0);
		return header;
	}

	// The hero drop target: a round badge with a music note, the hero message,
	// the "choose music" and "start from template" buttons. The whole block
	// is a drop target for music.
	private Border BuildMusicHero()
	{
		var badge = new Border
		{
			Width = 56, Height = 56, CornerRadius = new CornerRadius(28),
			Background = Theme.Brush(Theme.Bright, 0.15),
			VerticalAlignment = VerticalAlignment.Center,
			Child = new TextBlock
			{
				Text = "♫", FontSize = 26, Foreground = Theme.Brush(Theme.Bright),
				HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
			}
		};
		var text = new StackPanel { Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
		text.Children.Add(new TextBlock { Text = Strings.Get("home.hero.title"), FontSize = 18, FontWeight = FontWeights.SemiBold });
		text.Children.Add(new TextBlock { Text = Strings.Get("home.hero.message"), Foreground = Theme.Brush(Theme.TextSecondary), TextWrapping = TextWrapping.Wrap });
		var addButton = PrimaryButton($"♫  {Strings.Get("home.chooseMusic")}", 36);
		addButton.Click += (_, _) => _onChooseMusicRequested();
		var templateButton = new Button
		{
			Content = Strings.Get("home.startFromTemplate"),
			Height = 36,
			Padding = new Thickness(14, 0, 14, 0),
			AllowFocusOnInteraction = false
		};
		// Offers the video templates as an alternative to picking music:
		// the chosen template starts a new project with it.
		templateButton.Click += async (_, _) => await ShowTemplatePickerAsync();
		var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, VerticalAlignment = VerticalAlignment.Center };
		actions.Children.Add(addButton);
		actions.Children.Add(templateButton);
		// Badge and actions keep their natural width while the star middle column lets the message
		// wrap.
		var grid = new Grid { ColumnSpacing = 24 };
		grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		Grid.SetColumn(badge, 0);
		Grid.SetColumn(text, 1);
		Grid.SetColumn(actions, 2);
		grid.Children.Add(badge);
		grid.Children.Add(text);
		grid.Children.Add(actions);
		var zone = new Border
		{
			Padding = new Thickness(24),
			CornerRadius = new CornerRadius(8),
			Background = Theme.Brush(Theme.Surface),
			BorderThickness = new Thickness(1.5),
			BorderBrush = Theme.Brush(Theme.Bright, 0.45),
			Child = grid,
			AllowDrop = true
		};
		// Hooks up the DragOver and Drop handlers for this zone; a rebuilt body gets fresh
		// handlers on its fresh zone.
		WireDropTarget(zone);
		return zone;
	}

	// The empty/first-launch state: a centred drop zone with a music badge,
	// a short message, "choose music" and "new project" buttons, followed by
	// up to three built-in templates.
	private FrameworkElement BuildEmptyState()
	{
		var badge = new Border
		{
			Width = 72, Height = 72, CornerRadius = new CornerRadius(36),
			Background = Theme.Brush(Theme.Bright, 0.15),
			HorizontalAlignment = HorizontalAlignment.Center,
			Child = new TextBlock
			{
				Text = "♫", FontSize = 34, Foreground = Theme.Brush(Theme.Bright),
				HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
			}
		};
		var chooseButton = PrimaryButton($"♫  {Strings.Get("home.chooseMusic")}", 36);
		chooseButton.Click += (_, _) => _onChooseMusicRequested();
		var newButton = new Button
		{
			Content = Strings.Get("home.empty.action"),
			Height = 36,
			Padding = new Thickness(16, 0, 16, 0),
			AllowFocusOnInteraction = false
		};
		newButton.Click += (_, _) => _onNewProjectRequested();
		var actions = new StackPanel
		{
			Orientation = Orientation.Horizontal, Spacing = 10,
			HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 8, 0, 0)
		};
		actions.Children.Add(chooseButton);
		actions.Children.Add(newButton);
		var column = new StackPanel
		{
			Spacing = 16,
			HorizontalAlignment = HorizontalAlignment.Center,
			VerticalAlignment = VerticalAlignment.Center,
			MaxWidth = 620,
			Children =
			{
				badge,
				new TextBlock
				{
					Text = Strings.Get("home.empty.title"), FontSize = 22, FontWeight = FontWeights.SemiBold,
					HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center
				},
				new TextBlock
				{
					Text = Strings.Get("home.empty.message"), Foreground = Theme.Brush(Theme.TextSecondary),
					TextWrapping = TextWrapping.Wrap, MaxWidth = 520,
					HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center
				},
				actions,
				new TextBlock
				{
					Text = Strings.Get("home.formats"), FontSize = 12, Foreground = Theme.Brush(Theme.TextTertiary),
					HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center
				}
			}
		};
		var zone = new Border
		{
			Padding = new Thickness(40, 44, 40, 44),
			CornerRadius = new CornerRadius(12),
			Background = Theme.Brush(Theme.Surface),
			BorderThickness = new Thickness(1.5),
			BorderBrush = Theme.Brush(Theme.Bright, 0.45),
			MaxWidth = 760,
			HorizontalAlignment = HorizontalAlignment.Center,
			Child = column,
			AllowDrop = true
		};
		WireDropTarget(zone);

		var page = new StackPanel
		{
			Spacing = 28,
			HorizontalAlignment = HorizontalAlignment.Center,
			VerticalAlignment = VerticalAlignment.Center,
			Children = { zone }
		};
		// A null library or an empty BuiltIn list yields no templates, and the whole "or start
		// from template" section is then left out.
		var templates = _templates?.BuiltIn.Take(3).ToList() ?? new List<VideoTemplate>();
		if (templates.Count > 0)
		{
			var templateSection = new StackPanel { Spacing = 12, HorizontalAlignment = HorizontalAlignment.Center };
			templateSection.Children.Add(new TextBlock
			{
				Text = Strings.Get("home.orStartFromTemplate"), FontSize = 12, Foreground = Theme.Brush(Theme.TextTertiary),
				HorizontalAlignment = HorizontalAlignment.Center
			});
			var templateRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16 };
			foreach (var template in templates)
				templateRow.Children.Add(BuildTemplateCard(template));
			templateSection.Children.Add(templateRow);
			page.Children.Add(templateSection);
		}
		return new Grid { Children = { page } };
	}

	// One built-in video template: a tile shaped by the template's aspect ratio
	// in its background colours, its name underneath; clicking it starts a new
	// project with those settings.
	private FrameworkElement BuildTemplateCard(VideoTemplate template)
	{
		// The tile stays 84 high and its width follows the ratio with a floor of 48: a ratio of
		// 0.5625 gives 47.25, so 48 is used, while 1.0 gives an 84 by 84 square.
		var ratio = template.DesignedFor.Ratio();
		var tile = new Border
		{
			Width = Math.Max(48, 84 * ratio),
			Height = 84,
			CornerRadius = new CornerRadius(6),
			Background = TileBrush(
				template.Project.Background.Palette.ColorAt(0).ToHex(),
				template.Project.Background.Palette.ColorAt(1).ToHex()),
			BorderThickness = new Thickness(1),
			BorderBrush = Theme.Brush(Theme.SurfaceHigh)
		};
		// With no renderer the tile simply keeps its gradient.
		var renderer = _templatePreviews();
		if (renderer is not null)
			FillTemplateTileAsync(renderer, template, tile);
		var column = new StackPanel { Spacing = 6, HorizontalAlignment = HorizontalAlignment.Center };
		column.Children.Add(tile);
		column.Children.Add(new TextBlock
		{
			Text = template.Name, FontSize = 12, Foreground = Theme.Brush(Theme.TextSecondary),
			HorizontalAlignment = HorizontalAlignment.Center
		});
		var card = new Button
		{
			Content = column,
			Padding = new Thickness(6),
			Background = null,
			BorderThickness = new Thickness(0),
			AllowFocusOnInteraction = false
		};
		// The template is captured per card, so each button starts a project from its own
		// template.
		card.Click += (_, _) => _onTemplateRequested(template);
		return card;
	}

	// Replaces the coloured tile with a preview of the template's background;
	// the gradient stays as the fallback until it arrives.
	private static async Task FillTemplateTileAsync(TemplatePreviewRenderer previews, VideoTemplate template, Border tile)
	{
		// A null preview leaves the gradient in place.
		var source = await previews.PreviewAsync(template);
		if (source is not null)
			tile.Child = new Image { Source = source, Stretch = Stretch.UniformToFill };
	}

	/// <summary>
	/// Builds the "recent" header (title, count badge, right-aligned hint) over a fresh card grid,
	/// replacing _cardGrid with the new one.
	/// </summary>
	private FrameworkElement BuildProjectSection(List<ProjectMetadata> projects)
	{
		var header = new Grid { ColumnSpacing = 10, Margin = new Thickness(0, 0, 0, 12) };
		header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		var headerTitle = new TextBlock
		{
			Text = Strings.Get("home.recent"), FontSize = 16, FontWeight = FontWeights.SemiBold,
			VerticalAlignment = VerticalAlignment.Center
		};
		Grid.SetColumn(headerTitle, 0);
		var badge = new Border
		{
			CornerRadius = new CornerRadius(10), Background = Theme.Brush(Theme.SurfaceHigh),
			Padding = new Thickness(8, 1, 8, 1), VerticalAlignment = VerticalAlignment.Center,
			Child = new TextBlock { Text = projects.Count.ToString(), FontSize = 12, Foreground = Theme.Brush(Theme.TextSecondary) }
		};
		Grid.SetColumn(badge, 1);
		var hint = new TextBlock
		{
			Text = Strings.Get("home.cardHint"), FontSize = 12, Foreground = Theme.Brush(Theme.TextTertiary),
			HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center,
			TextTrimming = TextTrimming.CharacterEllipsis
		};
		Grid.SetColumn(hint, 2);
		header.Children.Add(headerTitle);
		header.Children.Add(badge);
		header.Children.Add(hint);

		_cardGrid = new Grid { ColumnSpacing = 16, RowSpacing = 16 };
		// Starts with four columns; the scroller's SizeChanged handler corrects this once the real
		// width is known.
		LayoutCards(projects, 4);

		var section = new StackPanel();
		section.Children.Add(header);
		section.Children.Add(_cardGrid);
		return section;
	}

	/// <summary>
	/// Tears the grid down and rebuilds every card, so any earlier card references in _cards are
	/// dropped.
	/// </summary>
	private void LayoutCards(List<ProjectMetadata> projects, int columns)
	{
		if (_cardGrid is null) return;
		// A floor of one column keeps the row and position arithmetic below from dividing by zero.
		columns = Math.Max(1, columns);
		_cardGrid.Children.Clear();
		_cardGrid.ColumnDefinitions.Clear();
		_cardGrid.RowDefinitions.Clear();
		_cards.Clear();

		for (var c = 0; c < columns; c++)
			_cardGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		// Ceiling division: 5 projects in 4 columns give (5+3)/4 = 2 rows, and 0 projects give 0
		// rows.
		var rows = (projects.Count + columns - 1) / columns;
		for (var r = 0; r < rows; r++)
			_cardGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

		for (var i = 0; i < projects.Count; i++)
		{
			var card = BuildProjectCard(projects[i]);
			// Row-major placement: index 5 with 4 columns lands in column 1 of row 1.
			Grid.SetColumn(card, i % columns);
			Grid.SetRow(card, i / columns);
			_cardGrid.Children.Add(card);
			_cards.Add((projects[i].FilePath, card));
		}
		// New cards are built with the plain border, so the current selection is painted back on.
		RefreshCardSelection();
	}

	private Border BuildProjectCard(ProjectMetadata meta)
	{
		// Only the top corners are rounded, so the tile meets the text area under it flush inside
		// the card's rounded border.
		var tile = new Border
		{
			Height = CardTileHeight,
			CornerRadius = new CornerRadius(8, 8, 0, 0),
			Background = TileBrush(meta.BackgroundStart, meta.BackgroundEnd)
		};
		// This flyout is built once, when the card is built, so its enabled states reflect the
		// project that was open then; right-click builds a fresh menu instead.
		var menuButton = new Button
		{
			Content = "⋯", Width = 28, Height = 28, Padding = new Thickness(0),
			HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
			Margin = new Thickness(0, 8, 8, 0), Background = Theme.Brush(Theme.Window, 0.75),
			BorderThickness = new Thickness(0), AllowFocusOnInteraction = false,
			Flyout = BuildCardMenu(meta)
		};
		// Clicking the menu button also selects its card, matching the right-click path.
		menuButton.Click += (_, _) => Select(meta.FilePath);
		var tileGrid = new Grid();
		tileGrid.Children.Add(tile);
		tileGrid.Children.Add(menuButton);

		var text = new StackPanel { Spacing = 2, Padding = new Thickness(12, 10, 12, 12) };
		text.Children.Add(new TextBlock
		{
			Text = meta.Name, FontSize = 15, FontWeight = FontWeights.SemiBold,
			TextTrimming = TextTrimming.CharacterEllipsis
		});
		text.Children.Add(new TextBlock
		{
			Text = $"{MainWindow.FormatClock(meta.Duration)} · {Strings.Get(AspectRatioLocalizationKey(meta.AspectRatio))} · {meta.ModifiedAt.ToLocalTime():g}",
			FontSize = 12, Foreground = Theme.Brush(Theme.TextTertiary), TextTrimming = TextTrimming.CharacterEllipsis
		});

		var content = new Grid();
		content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
		content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
		Grid.SetRow(tileGrid, 0);
		Grid.SetRow(text, 1);
		content.Children.Add(tileGrid);
		content.Children.Add(text);

		var card = new Border
		{
			CornerRadius = new CornerRadius(8), Background = Theme.Brush(Theme.Surface),
			BorderThickness = new Thickness(1), BorderBrush = Theme.Brush(Theme.SurfaceHigh),
			Child = content
		};
		// The path is copied into a local that the three handlers capture.
		var path = meta.FilePath;
		// A single press only selects; a double tap asks the host to open; a right tap selects and
		// shows a newly built menu at the pointer position.
		card.PointerPressed += (_, _) => Select(path);
		card.DoubleTapped += (_, _) => _onOpenProjectRequested(path);
		card.RightTapped += (_, e) =>
		{
			Select(path);
			BuildCardMenu(meta).ShowAt(card, new FlyoutShowOptions { Position = e.GetPosition(card) });
		};
		return card;
	}

	private MenuFlyout BuildCardMenu(ProjectMetadata meta)
	{
		// Case-insensitive path match against the open project. When the callback returns null
		// nothing matches, and every item stays enabled.
		var isCurrent = string.Equals(meta.FilePath, _currentProjectFilePath(), StringComparison.OrdinalIgnoreCase);
		var menu = new MenuFlyout();
		var open = new MenuFlyoutItem { Text = Strings.Get("action.open") };
		open.Click += (_, _) => _onOpenProjectRequested(meta.FilePath);
		// Rename and delete are disabled for the open project; open and duplicate stay available.
		var rename = new MenuFlyoutItem { Text = Strings.Get("action.rename"), IsEnabled = !isCurrent };
		rename.Click += async (_, _) => await RenameAsync(meta.FilePath);
		var duplicate = new MenuFlyoutItem { Text = Strings.Get("action.duplicate") };
		duplicate.Click += async (_, _) => await DuplicateAsync(meta.FilePath);
		var delete = new MenuFlyoutItem { Text = Strings.Get("action.delete"), IsEnabled = !isCurrent };
		delete.Click += async (_, _) => await DeleteAsync(meta.FilePath);
		menu.Items.Add(open);
		menu.Items.Add(rename);
		menu.Items.Add(duplicate);
		menu.Items.Add(new MenuFlyoutSeparator());
		menu.Items.Add(delete);
		return menu;
	}

	// Stored background colours are hex strings; missing colours fall back to
	// the neutral surface tile.
	private static Brush TileBrush(string startHex, string endHex)
	{
		// Either colour missing or empty falls back to a solid SurfaceHigh tile instead of a
		// gradient.
		if (string.IsNullOrEmpty(startHex) || string.IsNullOrEmpty(endHex))
			return Theme.Brush(Theme.SurfaceHigh);
		var start = ToColor(RGBA.FromHex(startHex));
		var end = ToColor(RGBA.FromHex(endHex));
		// Points are relative to the element, so (0,0) to (0,1) runs the gradient from top to
		// bottom.
		var brush = new LinearGradientBrush { StartPoint = new Windows.Foundation.Point(0, 0), EndPoint = new Windows.Foundation.Point(0, 1) };
		brush.GradientStops.Add(new GradientStop { Color = start, Offset = 0 });
		brush.GradientStops.Add(new GradientStop { Color = end, Offset = 1 });
		return brush;
	}

	/// <summary>
	/// Channels are floats clamped to 0..1, scaled to 255 and rounded: 0.5 gives 127.5, which
	/// rounds to even, 128; 1.2 clamps to 1 and gives 255.
	/// </summary>
	private static Windows.UI.Color ToColor(RGBA rgba) => Windows.UI.Color.FromArgb(
		(byte)Math.Round(Math.Clamp(rgba.A, 0f, 1f) * 255),
		(byte)Math.Round(Math.Clamp(rgba.R, 0f, 1f) * 255),
		(byte)Math.Round(Math.Clamp(rgba.G, 0f, 1f) * 255),
		(byte)Math.Round(Math.Clamp(rgba.B, 0f, 1f) * 255));

	/// <summary>
	/// The accent-filled, white-text button style shared by New Project and Choose Music; not
	/// taking focus on click leaves keyboard focus where it was, such as in the search box.
	/// </summary>
	private static Button PrimaryButton(string content, double height = 32) => new()
	{
		Content = content, Height = height, Padding = new Thickness(16, 0, 16, 0),
		Background = Theme.Brush(Theme.Accent),
		Foreground = new SolidColorBrush(Colors.White),
		BorderThickness = new Thickness(0),
		FontWeight = FontWeights.SemiBold,
		AllowFocusOnInteraction = false
	};

	/// <summary>
	/// Raised with the path of the first supported audio file dropped on either the hero or the
	/// empty-state zone.
	/// </summary>
	public event Action<string>? MusicFileDropped;

	// Lets music be dropped onto the given element.
	private void WireDropTarget(UIElement element)
	{
		element.AllowDrop = true;
		element.DragOver += (_, e) =>
		{
			// Copy is offered for any payload while dragging; non-file and non-audio drops are
			// only filtered out in the drop handler.
			e.AcceptedOperation = DataPackageOperation.Copy;
			e.DragUIOverride.Caption = Strings.Get("home.chooseMusic");
			e.DragUIOverride.IsGlyphVisible = false;
		};
		element.Drop += OnHeroDrop;
	}

	/// <summary>
	/// An async void event handler, so every failure is caught here and shown in the error banner
	/// rather than escaping.
	/// </summary>
	private async void OnHeroDrop(object sender, DragEventArgs e)
	{
		// Drops that carry no storage items, such as plain text, are ignored.
		if (!e.DataView.Contains(StandardDataFormats.StorageItems))
			return;
		try
		{
			// OfType skips folders; the first file whose path passes the audio check wins, and if
			// none does the drop does nothing.
			var musicPath = (await e.DataView.GetStorageItemsAsync()).OfType<StorageFile>()
				.Select(f => f.Path).FirstOrDefault(MainWindow.IsSupportedAudioPath);
			if (musicPath is not null)
				MusicFileDropped?.Invoke(musicPath);
		}
		catch (Exception ex)
		{
			ShowError(Strings.Format("status.importFailed", ex.Message));
		}
	}

	public void Refresh()
	{
		// Clears the previous error and selection, because the cards they referred to are about to
		// be rebuilt.
		_errorBanner.Visibility = Visibility.Collapsed;
		_selectedFilePath = null;
		// With a null queue the lifted comparison is false, so the button stays collapsed; it
		// shows the pending count while jobs are pending and the plain label otherwise.
		_exportsButton.Visibility = _exportQueue?.Jobs.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
		_exportsButton.Content = _exportQueue?.PendingCount > 0
			? Strings.Format("home.exporting", _exportQueue.PendingCount)
			: Strings.Get("home.exports");
		// Reads the store afresh on each call and sorts by modification time, newest first, so the
		// first card is the most recently changed project.
		_projects = _store.ListProjects().OrderByDescending(p => p.ModifiedAt).ToList();
		RebuildBody();
	}

	private void RebuildBody()
	{
		// Nulling _cardGrid makes LayoutCards and the size handler no-ops until
		// BuildProjectSection creates a new grid.
		_bodyHost.Children.Clear();
		_cards.Clear();
		_cardGrid = null;

		// An empty store hides the search box, but _searchText keeps its value for when projects
		// reappear.
		if (_projects.Count == 0)
		{
			_searchBox.Visibility = Visibility.Collapsed;
			_bodyHost.Children.Add(BuildEmptyState());
		}
		else
		{
			_searchBox.Visibility = Visibility.Visible;
			// Whitespace-only search shows everything; otherwise the trimmed text is matched as a
			// case-insensitive substring of the project name.
			var visible = string.IsNullOrWhiteSpace(_searchText)
				? _projects
				: _projects.Where(p => p.Name.Contains(_searchText.Trim(), StringComparison.CurrentCultureIgnoreCase)).ToList();
			var column = new StackPanel { Spacing = 24, Padding = new Thickness(24) };
			column.Children.Add(BuildMusicHero());
			// No match shows a message instead of a section, so _cardGrid stays null and resizing
			// changes nothing.
			if (visible.Count == 0)
			{
				column.Children.Add(new TextBlock
				{
					Text = Strings.Get("home.search.empty"), Foreground = Theme.Brush(Theme.TextSecondary),
					Margin = new Thickness(0, 8, 0, 0)
				});
			}
			else
			{
				column.Children.Add(BuildProjectSection(visible));
			}
			// Disabling horizontal scrolling keeps the content as wide as the viewport, which the
			// column formula relies on.
			_cardScroller = new ScrollViewer { Content = column, HorizontalScrollMode = ScrollMode.Disabled };
			_cardScroller.SizeChanged += (_, e) =>
			{
				if (_cardGrid is null) return;
				// The 48 is the column's 24 padding on each side; adding one 16 gap allows n cards
				// to need only n-1 gaps. A width of 1100 gives (1100-32)/256 = 4.17, so 4 columns;
				// a width of 200 gives 0, and the floor raises it to 1.
				var columns = Math.Max(1, (int)((e.NewSize.Width - 48 + 16) / (CardMinWidth + 16)));
				// Relayout only when the column count changes, reusing the filtered list captured
				// by this rebuild.
				if (columns != _cardGrid.ColumnDefinitions.Count)
					LayoutCards(visible, columns);
			};
			_bodyHost.Children.Add(_cardScroller);
		}
	}

	/// <summary>
	/// The message stays until the next Refresh; the body underneath is left as it is.
	/// </summary>
	public void ShowError(string message)
	{
		_errorBanner.Text = message;
		_errorBanner.Visibility = Visibility.Visible;
	}

	private void Select(string filePath)
	{
		_selectedFilePath = filePath;
		RefreshCardSelection();
	}

	private void RefreshCardSelection()
	{
		foreach (var (filePath, card) in _cards)
		{
			// Exact, case-sensitive path comparison; the selected card gets a thicker Bright
			// border and all others the default.
			var isSelected = filePath == _selectedFilePath;
			card.BorderBrush = Theme.Brush(isSelected ? Theme.Bright : Theme.SurfaceHigh);
			card.BorderThickness = new Thickness(isSelected ? 1.5 : 1);
		}
	}

	/// <summary>
	/// Any value other than portrait or square, including values not listed here, gets the
	/// landscape label.
	/// </summary>
	private static string AspectRatioLocalizationKey(AspectRatio ratio) => ratio switch
	{
		AspectRatio.Portrait9x16 => "aspect.portrait",
		AspectRatio.Square1x1 => "aspect.square",
		_ => "aspect.landscape"
	};

	private async Task ShowTemplatePickerAsync()
	{
		// Without a template library the button does nothing.
		if (_templates is null)
			return;
		// The renderer may be null and is passed on as it is; a null result leaves the home screen
		// unchanged.
		var template = await TemplateBrowserDialog.PickAsync(_owner, _templates, _templatePreviews());
		if (template is not null)
			_onTemplateRequested(template);
	}

	private async Task RenameAsync(string path)
	{
		// Looks the project up in the store again by exact path to get its current name; if it has
		// gone, Refresh drops the stale card instead of opening the dialog.
		var meta = _store.ListProjects().FirstOrDefault(p => p.FilePath == path);
		if (meta is null)
		{
			Refresh();
			return;
		}
		try
		{
			var name = await ProjectDialogs.ShowRenameDialogAsync(_owner, meta.Name);
			// A null name from the dialog skips the rename.
			if (name is not null)
				await _store.RenameAsync(path, name);
		}
		catch (Exception ex)
		{
			await ProjectDialogs.ShowActionFailedAsync(_owner, "rename", ex);
		}
		// Runs after success, cancellation and failure alike, so the cards always reflect the
		// store.
		Refresh();
	}

	private async Task DuplicateAsync(string path)
	{
		try
		{
			// Failures are reported in a dialog; the list is refreshed either way, so any copy
			// created shows up.
			await _store.DuplicateAsync(path);
		}
		catch (Exception ex)
		{
			await ProjectDialogs.ShowActionFailedAsync(_owner, "duplicate", ex);
		}
		Refresh();
	}

	private async Task DeleteAsync(string path)
	{
		try
		{
			// The project is deleted only when the confirmation dialog returns true; a failure
			// shows a dialog, and Refresh then runs in every case.
			if (await ProjectDialogs.ShowConfirmDeleteAsync(_owner))
				_store.Delete(path);
		}
		catch (Exception ex)
		{
			await ProjectDialogs.ShowActionFailedAsync(_owner, "delete", ex);
		}
		Refresh();
	}
}
