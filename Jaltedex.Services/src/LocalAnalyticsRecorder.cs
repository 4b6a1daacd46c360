using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.IO;

namespace Jaltedex.Services
{
    /// <summary>
    /// The default analytics recorder. It writes each event as one line of JSON to a local
    /// file (never leaves the machine) and is entirely silent when analytics is disabled.
    /// </summary>
    public sealed class LocalAnalyticsRecorder : IAnalyticsRecording
    {
        private readonly string _filePath;
        private readonly object _writeLock = new object();

        public bool IsEnabled { get; set; } = true;

        public LocalAnalyticsRecorder(string? filePath = null)
        {
            // Defaults to a file under the user's roaming AppData "Jaltedex" folder; a
            // caller-supplied path replaces it entirely.
            _filePath = filePath ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Jaltedex",
                "analytics.jsonl");
        }

        public void Record(AnalyticsEvent @event)
        {
            if (!IsEnabled)
            {
                return;
            }

            // Parameters are copied first and the fixed fields are set afterwards, so the fixed
            // fields win on any key clash.
            var payload = new Dictionary<string, string>(@event.Parameters)
            {
                ["event"] = @event.Name,
                ["timestamp"] = DateTimeOffset.UtcNow.ToString("o", CultureInfo.InvariantCulture),
                ["app_version"] = typeof(LocalAnalyticsRecorder).Assembly.GetName().Version?.ToString() ?? "dev",
            };

            try
            {
                // Serializes appends from concurrent callers so lines from different threads never
                // interleave within one file, and with Clear, so an append that was turned off while
                // it waited does not recreate the cleared file.
                lock (_writeLock)
                {
                    if (!IsEnabled)
                    {
                        return;
                    }

                    var directory = Path.GetDirectoryName(_filePath);
                    if (!string.IsNullOrEmpty(directory))
                    {
                        Directory.CreateDirectory(directory);
                    }

                    // One JSON object per line; the trailing newline keeps each event on its own
                    // line for line-by-line reading.
                    File.AppendAllText(_filePath, JsonSerializer.Serialize(payload) + Environment.NewLine);
                }
            }
            catch
            {
                // Analytics must never affect app behavior — a failed write is dropped.
            }
        }

        /// <summary>Deletes locally recorded events (used when the user turns analytics off/resets).</summary>
        public void Clear()
        {
            try
            {
                // Deleting a missing file is skipped, so calling this twice or before any event is
                // harmless.
                lock (_writeLock)
                {
                    if (File.Exists(_filePath))
                    {
                        File.Delete(_filePath);
                    }
                }
            }
            catch
            {
                // Nothing to clear, or unable to — either way the app carries on.
            }
        }
    }
}
