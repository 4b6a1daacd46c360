using System.Globalization;
using System.Threading;
using Microsoft.UI.Xaml;
using Jaltedex.Services;

namespace Jaltedex.UI;

/// <summary>The app: one copy at a time, in the saved language, showing the main window.</summary>
public partial class App : Application
{
    private Mutex? _instanceMutex;
    private Window? _window;

    public App()
    {
        InitializeComponent();
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        // A second copy would fight the first over the automation port and endpoint file, so it
        // quits. Without a mutex (Windows refused one) the app runs unguarded.
        _instanceMutex = InstanceMutex.TryCreate();
        bool first;
        // A copy that ended without releasing the mutex leaves it abandoned: this copy then owns it.
        try { first = _instanceMutex?.WaitOne(0) ?? true; }
        catch (AbandonedMutexException) { first = true; }
        if (!first)
        {
            Exit();
            return;
        }

        // Settings saves the language and says a restart applies it: this is where it applies.
        if (new AppState().LanguageOverride is { } language)
            Strings.Culture = new CultureInfo(language);

        _window = new MainWindow();
        _window.Activate();
    }
}
