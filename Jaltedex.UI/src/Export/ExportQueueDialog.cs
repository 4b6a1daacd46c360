/*
 * Builds and shows a modal dialog that lists an export queue's jobs and lets the user cancel,
 * remove, open or reveal them. ShowAsync assembles a fixed frame of toolbar, scrolling rows panel
 * and error line. A local Refresh function then rebuilds every row from queue.Jobs through
 * BuildRow. Refresh runs once before showing, on each queue Changed event, and right after a row's
 * cancel or remove. Open and reveal failures are written into the shared error line.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Jaltedex.Core.Export;
using Jaltedex.Model;
using Jaltedex.Services;

namespace Jaltedex.UI.Export;

/// <summary>
/// Shows all export jobs — running, queued, completed, failed, or cancelled —
/// with per-job progress, a cancel button, and open/reveal/remove actions for
/// finished jobs.
/// </summary>
public static class ExportQueueDialog
{

    /// <summary>
    /// Shows the dialog modally. Returns after the user closes it. Safe to call
    /// on a null queue (shows a placeholder in that case).
    /// </summary>
    public static async Task ShowAsync(Window owner, ExportQueue? queue)
    {
        var dialog = new ContentDialog
        {
            Title = Strings.Get("menu.exportQueue"),
            XamlRoot = owner.Content.XamlRoot,
            CloseButtonText = Strings.Get("action.close"),
            DefaultButton = ContentDialogButton.Close,
            MinWidth = 520,
        };

        var stack = new StackPanel { Spacing = 10 };

        // A toolbar row above the scroll area keeps its button out of the way
        // of the content column.
        var toolbar = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        var clearFinishedButton = new Button { Content = Strings.Get("queue.clearFinished") };
        toolbar.Children.Add(clearFinishedButton);

        // Rows go into their own panel inside a scroller capped at 420 pixels, so a long queue
        // scrolls while the toolbar and error line stay in place.
        var rowsPanel = new StackPanel { Spacing = 10 };
        var scroller = new ScrollViewer { Content = rowsPanel, MaxHeight = 420 };

        // This is the shared error line. Each action clears it before running, and a failing open
        // or reveal sets it, so it shows at most the latest failure.
        var errorText = new TextBlock
        {
            Text = "",
            TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(Colors.Orange),
            Opacity = 0.9,
        };

        stack.Children.Add(toolbar);
        stack.Children.Add(scroller);
        stack.Children.Add(errorText);
        dialog.Content = stack;

        // With no queue there is nothing to list or subscribe to. The dialog shows a single
        // placeholder with the clear button disabled and returns once it is closed.
        if (queue is null)
        {
            rowsPanel.Children.Add(new TextBlock
            {
                Text = Strings.Get("queue.unavailable"),
                Opacity = 0.7,
            });
            clearFinishedButton.IsEnabled = false;
            await dialog.ShowAsync();
            return;
        }

        // Refresh rebuilds the whole row list from the current queue.Jobs instead of patching
        // rows, so each call reflects every status and progress change at once.
        void Refresh()
        {
            var jobs = queue.Jobs;
            // The clear button is enabled only while some job reports a terminal status.
            clearFinishedButton.IsEnabled = jobs.Any(j => j.Status.IsTerminal());
            rowsPanel.Children.Clear();
            if (jobs.Count == 0)
            {
                rowsPanel.Children.Add(new TextBlock
                {
                    Text = Strings.Get("queue.empty"),
                    Opacity = 0.7,
                });
                return;
            }
            foreach (var job in jobs)
            {
                // Each row gets Refresh as its change callback and a setter for the shared error
                // line, so its buttons can rebuild the list and report failures.
                rowsPanel.Children.Add(BuildRow(job, queue, onChanged: Refresh, onError: msg => errorText.Text = msg));
            }
        }

        // This handler does not call Refresh itself, so after ClearFinished the list is rebuilt
        // only through the Changed handler.
        clearFinishedButton.Click += (_, _) =>
        {
            errorText.Text = "";
            queue.ClearFinished();
        };

        // Refresh promptly on any queue transition. The callback can fire off
        // the UI thread, so marshal back before rebuilding the row list.
        void OnQueueChanged() => owner.DispatcherQueue.TryEnqueue(Refresh);
        // The subscription is made before the first Refresh and before the dialog opens, so no
        // transition between them is missed.
        queue.Changed += OnQueueChanged;
        try
        {
            Refresh();
            await dialog.ShowAsync();
        }
        finally
        {
            // Unsubscribing in finally, whether the dialog closed normally or ShowAsync threw,
            // stops later queue transitions from enqueuing refreshes of a dialog that is gone.
            queue.Changed -= OnQueueChanged;
        }
    }

    // MARK: - Row construction

    private static Border BuildRow(
        ExportJob job,
        ExportQueue queue,
        Action onChanged,
        Action<string> onError)
    {
        // The row layout runs top to bottom: project name, status subtitle, progress and time left
        // while running, error text if failed, then the action buttons for the status.
        var vstack = new StackPanel { Spacing = 6 };

        vstack.Children.Add(new TextBlock
        {
            Text = job.ProjectName,
            FontWeight = FontWeights.SemiBold,
        });

        // The frame rate's enum value is its frames per second, so Fps30 shows as 30.
        var subtitle = $"{StatusLabel(job.Status)} · {job.Settings.Resolution.DisplayName()} · {Strings.Format("export.fpsUnit", (int)job.Settings.FrameRate)} · {job.Settings.Codec.DisplayName()}";
        vstack.Children.Add(new TextBlock
        {
            Text = subtitle,
            Foreground = new SolidColorBrush(StatusColor(job.Status)),
            FontSize = 12,
        });

        if (job.Status == ExportJobStatus.Running)
        {
            // Thin determinate progress bar drawn with two nested borders.
            var track = new Border
            {
                Height = 6,
                CornerRadius = new CornerRadius(3),
                Width = 300,
                Background = new SolidColorBrush(Windows.UI.Color.FromArgb(0xFF, 0x37, 0x37, 0x41)),
                HorizontalAlignment = HorizontalAlignment.Left,
            };
            // Fill width is the clamped fraction of the 300-pixel track. For example, Fraction 0.4
            // gives 120 pixels, and clamping keeps values outside 0 to 1 from overflowing the
            // track or going negative.
            var fill = new Border
            {
                Height = 6,
                CornerRadius = new CornerRadius(3),
                Width = 300.0 * System.Math.Clamp(job.Fraction, 0.0, 1.0),
                Background = new SolidColorBrush(Colors.SteelBlue),
                HorizontalAlignment = HorizontalAlignment.Left,
            };
            var barGrid = new Grid();
            barGrid.Children.Add(track);
            barGrid.Children.Add(fill);
            vstack.Children.Add(barGrid);

            // The cast truncates, so Fraction 0.456 shows "45%", not "46%". This text is not
            // clamped the way the bar is.
            var pct = $"{(int)(job.Fraction * 100)}%";
            var eta = job.EstimatedSecondsRemaining;
            // Time left appears only when an estimate exists and exceeds one second. For example,
            // 12.7 shows as "12s left"; otherwise only the percentage is shown.
            vstack.Children.Add(new TextBlock
            {
                Text = eta is { } secondsLeft && secondsLeft > 1 ? $"{pct} · {(int)secondsLeft}s left" : pct,
                FontSize = 11,
                Opacity = 0.7,
            });
        }

        if (job.Status == ExportJobStatus.Failed && job.ErrorMessage is { } msg)
        {
            vstack.Children.Add(new TextBlock
            {
                Text = msg,
                Foreground = new SolidColorBrush(Colors.Orange),
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap,
            });
        }

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            HorizontalAlignment = HorizontalAlignment.Right,
        };

        // Buttons depend on status: Queued and Running get cancel; Completed gets open, reveal and
        // remove; Failed and Cancelled get remove only; any other value gets none.
        switch (job.Status)
        {
            case ExportJobStatus.Queued:
            case ExportJobStatus.Running:
            {
                var cancel = new Button { Content = Strings.Get("action.cancel") };
                cancel.Click += (_, _) =>
                {
                    onError("");
                    // Calling the change callback right after the queue call updates the list
                    // without waiting for the Changed event.
                    queue.Cancel(job.Id);
                    onChanged();
                };
                actions.Children.Add(cancel);
                break;
            }
            case ExportJobStatus.Completed:
            {
                var open = new Button { Content = Strings.Get("export.preview") };
                open.Click += (_, _) =>
                {
                    onError("");
                    LaunchDefaultPlayer(job.OutputPath, onError);
                };
                var reveal = new Button { Content = Strings.Get("action.reveal") };
                reveal.Click += (_, _) =>
                {
                    onError("");
                    RevealInExplorer(job.OutputPath, onError);
                };
                var remove = new Button { Content = Strings.Get("action.remove") };
                remove.Click += (_, _) =>
                {
                    onError("");
                    queue.Remove(job.Id);
                    onChanged();
                };
                actions.Children.Add(open);
                actions.Children.Add(reveal);
                actions.Children.Add(remove);
                break;
            }
            case ExportJobStatus.Failed:
            case ExportJobStatus.Cancelled:
            {
                var remove = new Button { Content = Strings.Get("action.remove") };
                remove.Click += (_, _) =>
                {
                    onError("");
                    queue.Remove(job.Id);
                    onChanged();
                };
                actions.Children.Add(remove);
                break;
            }
        }

        vstack.Children.Add(actions);

        return new Border
        {
            Padding = new Thickness(10),
            CornerRadius = new CornerRadius(6),
            Background = Theme.Brush(Theme.Surface),
            Child = vstack,
        };
    }

    /// <summary>
    /// Status values not listed here fall back to their enum name instead of a localized string.
    /// </summary>
    private static string StatusLabel(ExportJobStatus status) => status switch
    {
        ExportJobStatus.Queued => Strings.Get("export.status.queued"),
        ExportJobStatus.Running => Strings.Get("export.status.running"),
        ExportJobStatus.Completed => Strings.Get("export.status.completed"),
        ExportJobStatus.Failed => Strings.Get("export.status.failed"),
        ExportJobStatus.Cancelled => Strings.Get("export.status.cancelled"),
        _ => status.ToString(),
    };

    private static Windows.UI.Color StatusColor(ExportJobStatus status) => status switch
    {
        ExportJobStatus.Completed => Colors.LightGreen,
        ExportJobStatus.Failed => Colors.Orange,
        ExportJobStatus.Cancelled => Theme.TextTertiary,
        _ => Theme.Bright,
    };

    // MARK: - File system helpers

    private static void LaunchDefaultPlayer(string path, Action<string> onError)
    {
        try
        {
            // UseShellExecute makes the shell open the file with its associated program instead of
            // trying to run it as an executable.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // Exceptions, such as a missing file or no associated program, become a message in the
            // dialog's error line instead of escaping the click handler.
            onError($"Could not open \"{path}\": {ex.Message}");
        }
    }

    private static void RevealInExplorer(string path, Action<string> onError)
    {
        try
        {
            // The /select switch opens Explorer on the containing folder with the file
            // highlighted. The path is quoted so spaces don't split the argument.
            Process.Start("explorer.exe", $"/select,\"{path}\"");
        }
        catch (Exception ex)
        {
            onError($"Could not reveal \"{path}\": {ex.Message}");
        }
    }
}
