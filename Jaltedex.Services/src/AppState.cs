using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Jaltedex.Services
{
    /// <summary>
    /// Persisted app-level state — onboarding, user preferences, and the opt-in analytics
    /// flag. Stored as a small JSON file in the user's AppData folder, alongside (not inside)
    /// any single project, since this applies to the whole app.
    /// </summary>
    public sealed class AppState
    {
        private readonly string _stateFilePath;
        /// <summary>
        /// Replaced only by Load; every setter mutates this one instance in place and then writes
        /// it out whole.
        /// </summary>
        private State _state;

        public bool HasCompletedOnboarding => _state.HasCompletedOnboarding;

        public bool AnalyticsEnabled => _state.AnalyticsEnabled;

        public string? LanguageOverride => _state.LanguageOverride;

        public string? DefaultExportDirectory => _state.DefaultExportDirectory;

        public bool AutomationEnabled => _state.AutomationEnabled;

        public int AutomationPort => _state.AutomationPort;

        /// <summary>
        /// Passing a path lets callers point state at another file; otherwise it lives beside the
        /// analytics file in the same AppData folder.
        /// </summary>
        public AppState(string? stateFilePath = null)
        {
            _stateFilePath = stateFilePath ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Jaltedex",
                "app-state.json");

            // Load never throws, so construction always succeeds even with a missing or corrupt
            // file.
            _state = Load();
        }

        public void MarkOnboardingCompleted()
        {
            _state.HasCompletedOnboarding = true;
            // Each setter saves immediately, so every change reaches disk on its own with no
            // separate flush step.
            Save();
        }

        /// <summary>Re-opens Getting Started without clearing anything else.</summary>
        public void ResetOnboarding()
        {
            _state.HasCompletedOnboarding = false;
            Save();
        }

        public void SetAnalyticsEnabled(bool enabled)
        {
            _state.AnalyticsEnabled = enabled;
            Save();
        }

        public void SetLanguageOverride(string? cultureName)
        {
            _state.LanguageOverride = cultureName;
            Save();
        }

        /// <summary>Remembers the folder Export All renders into, so it needn't be re-picked.</summary>
        public void SetDefaultExportDirectory(string? directoryPath)
        {
            _state.DefaultExportDirectory = directoryPath;
            Save();
        }

        public void SetAutomationEnabled(bool enabled)
        {
            _state.AutomationEnabled = enabled;
            Save();
        }

        public void SetAutomationPort(int port)
        {
            _state.AutomationPort = port;
            Save();
        }

        private State Load()
        {
            try
            {
                if (!File.Exists(_stateFilePath))
                {
                    return new State();
                }

                // A file holding the JSON literal null deserializes to null, which also falls back
                // to defaults.
                return JsonSerializer.Deserialize<State>(File.ReadAllText(_stateFilePath), JsonOptions)
                    ?? new State();
            }
            catch
            {
                return new State();
            }
        }

        private void Save()
        {
            try
            {
                // A bare file name has no directory part, so creation is skipped and the write
                // goes to the working directory.
                var directory = Path.GetDirectoryName(_stateFilePath);
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // Overwrites the whole file each time, so the file always mirrors the full
                // in-memory state.
                File.WriteAllText(_stateFilePath, JsonSerializer.Serialize(_state, JsonOptions));
            }
            catch
            {
                // App state is non-critical — falling back to in-memory defaults is acceptable.
            }
        }

        /// <summary>
        /// The explicit JsonPropertyName attributes already fix each field name, so the naming
        /// policy matters only for properties added without one.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        };

        private sealed class State
        {
            [JsonPropertyName("hasCompletedOnboarding")]
            public bool HasCompletedOnboarding { get; set; }

            // Analytics defaults to on; declared explicitly so old state files without this
            // field still deserialize with the right default rather than silently turning off.
            [JsonPropertyName("analyticsEnabled")]
            public bool AnalyticsEnabled { get; set; } = true;

            [JsonPropertyName("languageOverride")]
            public string? LanguageOverride { get; set; }

            [JsonPropertyName("defaultExportDirectory")]
            public string? DefaultExportDirectory { get; set; }

            [JsonPropertyName("automationEnabled")]
            public bool AutomationEnabled { get; set; }

            [JsonPropertyName("automationPort")]
            public int AutomationPort { get; set; } = 8787;
        }
    }
}
