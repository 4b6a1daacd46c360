/*
 * Builds the onboarding screen: a gradient backdrop holding a mock audio preview, a title and
 * subtitle, and a start button that runs the caller's callback. The preview is a row of gradient
 * bars whose heights a dispatcher timer rewrites about thirty times a second from one shared phase
 * value. Root starts collapsed, so the host decides when it appears. Start must be called on a
 * thread that has a dispatcher queue, and Stop halts the animation.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Jaltedex.Services;

namespace Jaltedex.UI.Screens;

/// <summary>Onboarding: welcome + a mock audio demo.
/// No encoder here.</summary>
public sealed class OnboardingScreen
{
    public Grid Root { get; }

    /// <summary>
    /// Sizes both the bar array and every loop over it, so the array, the visual row and the
    /// animation always agree on the count.
    /// </summary>
    private const int BarCount = 40;
    /// <summary>
    /// Serves as the timer interval and as the amount the phase advances per tick.
    /// </summary>
    private const double TickSeconds = 1.0 / 30.0;
    private readonly Border[] _bars = new Border[BarCount];
    private readonly Grid _demoArea;
    private DispatcherQueueTimer? _timer;
    /// <summary>
    /// Accumulated animation time in seconds; Stop never resets it, so a later Start resumes the
    /// wave where it left off.
    /// </summary>
    private double _phase;

    public OnboardingScreen(Action onStart)
    {
        Root = new Grid { Background = new LinearGradientBrush
        {
            StartPoint = new Windows.Foundation.Point(0, 0),
            EndPoint = new Windows.Foundation.Point(0, 1),
            GradientStops =
            {
                new GradientStop { Color = Theme.Window, Offset = 0 },
                new GradientStop { Color = Windows.UI.Color.FromArgb(0xFF, 0x2B, 0x44, 0x61), Offset = 1 },
            },
        }};

        _demoArea = BuildDemoArea();

        var title = new TextBlock
        {
            Text = Strings.Get("onboarding.title"), FontSize = 30, FontWeight = FontWeights.Bold,
            HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center,
        };
        var subtitle = new TextBlock
        {
            Text = Strings.Get("onboarding.subtitle"), FontSize = 16, Opacity = 0.7,
            HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap, MaxWidth = 520,
        };
        var textStack = new StackPanel { Spacing = 10, HorizontalAlignment = HorizontalAlignment.Center };
        textStack.Children.Add(title);
        textStack.Children.Add(subtitle);

        var start = new Button
        {
            Content = Strings.Get("onboarding.start"), MinWidth = 220,
            HorizontalAlignment = HorizontalAlignment.Center, AllowFocusOnInteraction = false,
            Background = Theme.Brush(Theme.Accent),
            Foreground = new SolidColorBrush(Microsoft.UI.Colors.White),
            Padding = new Thickness(20, 10, 20, 10),
        };
        // Only the callback runs on click; the screen does not hide itself or stop its timer.
        start.Click += (_, _) => onStart();

        var stack = new StackPanel
        {
            Spacing = 26,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        stack.Children.Add(_demoArea);
        stack.Children.Add(textStack);
        stack.Children.Add(start);

        Root.Children.Add(stack);
        // Hidden until the host makes it visible.
        Root.Visibility = Visibility.Collapsed;
    }

    /// <summary>A mock audio preview: animated bars + "now playing", no encoder involved.</summary>
    private Grid BuildDemoArea()
    {
        var grid = new Grid
        {
            Width = 420, Height = 236, CornerRadius = new CornerRadius(14),
            Background = new LinearGradientBrush
            {
                StartPoint = new Windows.Foundation.Point(0, 0), EndPoint = new Windows.Foundation.Point(0, 1),
                GradientStops =
                {
                    new GradientStop { Color = Windows.UI.Color.FromArgb(0xFF, 0x14, 0x14, 0x28), Offset = 0 },
                    new GradientStop { Color = Windows.UI.Color.FromArgb(0xFF, 0x2A, 0x1B, 0x4D), Offset = 1 },
                },
            },
            BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(0x40, 0x80, 0x80, 0x80)),
            BorderThickness = new Thickness(1),
        };

        var barsRow = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 3,
            VerticalAlignment = VerticalAlignment.Bottom, HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 24),
        };
        for (int i = 0; i < BarCount; i++)
        {
            // Height 8 shows only until the first tick replaces it.
            var bar = new Border
            {
                Width = 6, Height = 8, CornerRadius = new CornerRadius(2),
                VerticalAlignment = VerticalAlignment.Bottom,
                Background = new LinearGradientBrush
                {
                    StartPoint = new Windows.Foundation.Point(0, 1), EndPoint = new Windows.Foundation.Point(0, 0),
                    GradientStops =
                    {
                        new GradientStop { Color = Theme.Bright, Offset = 0 },
                        new GradientStop { Color = Theme.Pink, Offset = 1 },
                    },
                },
            };
            // Kept so OnTick can resize each bar without searching the visual tree.
            _bars[i] = bar;
            barsRow.Children.Add(bar);
        }
        grid.Children.Add(barsRow);

        var labels = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Bottom,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 60),
        };
        labels.Children.Add(new TextBlock { Text = Strings.Get("onboarding.demoTitle"), FontSize = 18, FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(Microsoft.UI.Colors.White), HorizontalAlignment = HorizontalAlignment.Center });
        labels.Children.Add(new TextBlock { Text = Strings.Get("onboarding.demoArtist"), FontSize = 13,
            Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(0xBF, 0xFF, 0xFF, 0xFF)),
            HorizontalAlignment = HorizontalAlignment.Center });
        grid.Children.Add(labels);

        return grid;
    }

    public void Start()
    {
        // Stopping first means a repeated Start replaces the old timer instead of leaving two
        // timers both firing OnTick.
        Stop();
        // Uses the calling thread's dispatcher queue, so ticks arrive on that thread, where the
        // bars may be changed.
        _timer = DispatcherQueue.GetForCurrentThread().CreateTimer();
        _timer.Interval = TimeSpan.FromSeconds(TickSeconds);
        _timer.Tick += OnTick;
        _timer.Start();
    }

    public void Stop()
    {
        if (_timer is null) return;
        _timer.Stop();
        // Detaching the handler lets the dropped timer hold no reference back to this screen.
        _timer.Tick -= OnTick;
        _timer = null;
    }

    private void OnTick(DispatcherQueueTimer sender, object args)
    {
        // Advances by the nominal interval, not measured time, so late ticks slow the animation
        // rather than skipping ahead.
        _phase += TickSeconds;
        for (int i = 0; i < BarCount; i++)
        {
            // The sine maps to 0 to 1, is scaled to 0 to 0.75 and raised by 0.08, giving 0.08 to
            // 0.83. The i * 0.32 offset shifts each bar's phase, so the peak travels along the
            // row. Example: at phase 0, bar 0 gets sin 0 = 0, so level = 0.5 * 0.75 + 0.08 =
            // 0.455.
            double level = (Math.Sin(_phase * 2.4 + i * 0.32) * 0.5 + 0.5) * 0.75 + 0.08;
            // Converts the level to pixels: 0.455 gives about 59.1, and the level range gives
            // roughly 10.4 to 107.7, with a floor of 2.
            _bars[i].Height = Math.Max(2, 129.8 * level);
        }
    }
}
