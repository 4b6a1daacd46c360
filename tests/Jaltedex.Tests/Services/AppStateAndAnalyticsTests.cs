/*
 * Tests AppState persistence and LocalAnalyticsRecorder under a unique temp root. AppState reads
 * its JSON file on construction, and each setter saves at once, so a new instance on the same path
 * sees every change. Unparsable, null or partial files all yield defaults, and the next save
 * replaces them. The recorder appends one JSON object per event and writes nothing while disabled.
 */
using System.Text.Json;
using Jaltedex.Services;

namespace Jaltedex.Tests.Services;

public sealed class AppStateAndAnalyticsTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "jaltedex-appstate-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_root)) Directory.Delete(_root, recursive: true);
    }

    private string StatePath => Path.Combine(_root, "Jaltedex", "app-state.json");

    private static void AssertDefaults(AppState state) =>
        Assert.Equal((false, true, (string?)null, (string?)null, false, 8787),
            (state.HasCompletedOnboarding, state.AnalyticsEnabled, state.LanguageOverride, state.DefaultExportDirectory,
                state.AutomationEnabled, state.AutomationPort));

    [Fact]
    public void AppStateStartsAtDefaultsAndSavesEachChangeForTheNextLoad()
    {
        var state = new AppState(StatePath);
        AssertDefaults(state);
        // Construction alone creates no file; only a setter does.
        Assert.False(File.Exists(StatePath));

        state.MarkOnboardingCompleted();
        state.SetAnalyticsEnabled(false);
        state.SetLanguageOverride("de-DE");
        state.SetDefaultExportDirectory("/videos");
        state.SetAutomationEnabled(true);
        state.SetAutomationPort(9000);

        var loaded = new AppState(StatePath);
        Assert.Equal((true, false, "de-DE", "/videos", true, 9000),
            (loaded.HasCompletedOnboarding, loaded.AnalyticsEnabled, loaded.LanguageOverride, loaded.DefaultExportDirectory,
                loaded.AutomationEnabled, loaded.AutomationPort));

        loaded.ResetOnboarding();
        // ResetOnboarding is saved too, and other settings survive it.
        Assert.False(new AppState(StatePath).HasCompletedOnboarding);
        Assert.Equal("de-DE", new AppState(StatePath).LanguageOverride);
    }

    [Theory]
    [InlineData("{ not json")]
    [InlineData("null")]
    [InlineData("{\"hasCompletedOnboarding\":false}")]
    public void UnreadableOrPartialStateFileFallsBackToDefaults(string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(StatePath)!);
        File.WriteAllText(StatePath, text);

        var state = new AppState(StatePath);
        AssertDefaults(state);

        state.SetAutomationPort(9100);
        // After a fallback, the first save overwrites the bad file, and the next load reads the
        // new value.
        Assert.Equal(9100, new AppState(StatePath).AutomationPort);
    }

    [Fact]
    public void RecorderWritesOneJsonLinePerEventAndNothingWhenDisabled()
    {
        string path = Path.Combine(_root, "Jaltedex", "analytics.jsonl");
        var recorder = new LocalAnalyticsRecorder(path);

        recorder.Record(new AnalyticsEvent.AppOpened());
        recorder.Record(new AnalyticsEvent.ProjectCreated());
        recorder.Record(new AnalyticsEvent.ExportStarted("1080p", 30, "h264"));

        // Reading each line into Dictionary<string, string> would throw on any non-string value,
        // so every field, including fps 30, is stored as a string.
        var lines = File.ReadAllLines(path).Select(l => JsonSerializer.Deserialize<Dictionary<string, string>>(l)!).ToList();
        Assert.Equal(new[] { "app_opened", "project_created", "export_started" }, lines.Select(l => l["event"]));
        // ProjectCreated with no argument records the template "blank".
        Assert.Equal("blank", lines[1]["template"]);
        Assert.Equal(("1080p", "30", "h264"), (lines[2]["resolution"], lines[2]["fps"], lines[2]["codec"]));
        Assert.All(lines, l => Assert.True(DateTimeOffset.TryParse(l["timestamp"], out _)));
        Assert.All(lines, l => Assert.False(string.IsNullOrEmpty(l["app_version"])));

        recorder.Clear();
        recorder.IsEnabled = false;
        recorder.Record(new AnalyticsEvent.AppOpened());
        // Clear deletes the file, and a disabled recorder does not recreate it.
        Assert.False(File.Exists(path));
    }
}
