/*
 * Application root that applies the saved theme, sends unhandled and unobserved task exceptions to
 * the diagnostics log, and builds the main window from the service container. ApplyTheme sets the
 * MAUI app theme, then sets the same choice on each realized WinUI window's root content and
 * raises ThemeApplied. Window activation re-applies the stored preference to the native content.
 */
namespace MIRALOR.OneStop.App;

using Microsoft.Extensions.DependencyInjection;
using MIRALOR.OneStop.App.Services;
using MIRALOR.OneStop.App.Views;
using MIRALOR.OneStop.Core.Diagnostics;
using MIRALOR.OneStop.Core.Services;
#if WINDOWS
using FrameworkElement = Microsoft.UI.Xaml.FrameworkElement;
using ElementTheme = Microsoft.UI.Xaml.ElementTheme;
#endif

public partial class App : global::Microsoft.Maui.Controls.Application
{
    public static event EventHandler? ThemeApplied;
    readonly IServiceProvider _services;

    public App(IServiceProvider services, AppPreferences prefs, IDiagnosticsService diag)
    {
        InitializeComponent();
        _services = services;
        ApplyTheme(prefs.Theme);
        AppDomain.CurrentDomain.UnhandledException += (_, e) => diag.Error("Unhandled exception", e.ExceptionObject as Exception);
        // SetObserved marks the exception as handled after logging, so the runtime does not
        // escalate it further.
        TaskScheduler.UnobservedTaskException += (_, e) => { diag.Error("Unobserved task exception", e.Exception); e.SetObserved(); };

        diag.Info($"One Stop App {AppVersion.Current} starting on {DeviceInfo.Current.Platform} {DeviceInfo.Current.VersionString}");
    }

    public static void ApplyTheme(ThemePreference theme)
    {
        // When there is no current application this returns early, and ThemeApplied is not raised
        // either.
        if (Application.Current is not { } app) return;

        // Any value other than Light or Dark maps to Unspecified, which follows the system theme.
        app.UserAppTheme = theme switch
        {
            ThemePreference.Light => AppTheme.Light,
            ThemePreference.Dark => AppTheme.Dark,
            _ => AppTheme.Unspecified
        };
        ApplyNativeWindowTheme(theme);
        ThemeApplied?.Invoke(null, EventArgs.Empty);
    }

    static void ApplyNativeWindowTheme(ThemePreference theme)
    {
#if WINDOWS
        foreach (var window in Application.Current?.Windows ?? [])
        {
            // Windows without a handler yet, or whose platform view is not a WinUI window, are
            // skipped, so only already-realized windows change here.
            if (window.Handler?.PlatformView is not Microsoft.UI.Xaml.Window platformWindow) continue;
            if (platformWindow.Content is FrameworkElement content)
                content.RequestedTheme = theme switch
                {
                    ThemePreference.Light => ElementTheme.Light,
                    ThemePreference.Dark => ElementTheme.Dark,
                    _ => ElementTheme.Default
                };
        }
#endif
    }

    protected override Window CreateWindow(IActivationState? activationState)
    {
        var page = _services.GetRequiredService<MainPage>();
        var window = new Window(page)
        {
            Title = "One Stop App",
            Width = 1280, Height = 820,
            MinimumWidth = 720, MinimumHeight = 520
        };
        // The update coordinator is resolved only once the window exists, and it receives that
        // window's dispatcher.
        window.Created += (_, _) => _services.GetRequiredService<UpdateCoordinator>().Start(window.Dispatcher);
        // Re-applies the stored theme on every activation, covering native content that was not
        // ready when ApplyTheme last ran.
        window.Activated += (_, _) => ApplyNativeWindowTheme(_services.GetRequiredService<AppPreferences>().Theme);
        return window;
    }
}
