/*
 * Builds the MAUI host: it registers the custom portal web view handler and loads the
 * configuration before registering any service. Every service then goes into the container as a
 * singleton. The loaded configuration supplies the catalog, the navigation policy and the update
 * settings. The update service is put together by a factory from the shared HttpClient, the
 * preferences and diagnostics.
 */
namespace MIRALOR.OneStop.App;

using Microsoft.Extensions.DependencyInjection;
using MIRALOR.OneStop.App.Controls;
using MIRALOR.OneStop.App.Platform;
using MIRALOR.OneStop.App.Services;
using MIRALOR.OneStop.App.ViewModels;
using MIRALOR.OneStop.App.Views;
using MIRALOR.OneStop.Core.Catalog;
using MIRALOR.OneStop.Core.Diagnostics;
using MIRALOR.OneStop.Core.Navigation;
using MIRALOR.OneStop.Core.Services;
using MIRALOR.OneStop.Core.Updates;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder(true);
        builder.UseMauiApp<App>()
            .ConfigureMauiHandlers(h => h.AddHandler<PortalWebView, PortalWebViewHandler>());

        // Runs the async load on the thread pool and blocks until it finishes, so its
        // continuations do not need the blocked caller's context. A load failure is rethrown here
        // and stops startup.
        var config = Task.Run(AppConfiguration.LoadAsync).GetAwaiter().GetResult();

        var services = builder.Services;
        services.AddSingleton(config);
        services.AddSingleton<IPortalCatalogService>(config.Catalog);
        // The policy is built once, from the catalog loaded at startup.
        services.AddSingleton(new NavigationPolicy(config.Catalog.Catalog));
        services.AddSingleton<INavigationService, NavigationService>();

        services.AddSingleton<IPreferencesService, MauiPreferencesStore>();
        services.AddSingleton<AppPreferences>();

        // The factory puts the log directory under the app-data folder and defers construction
        // until first resolution.
        services.AddSingleton<IDiagnosticsService>(_ =>
            new DiagnosticsService(Path.Combine(FileSystem.AppDataDirectory, "logs")));

        services.AddSingleton<IConnectivityService, MauiConnectivityService>();

        services.AddSingleton(_ =>
        {
            // Raises HttpClient's default 100-second timeout to ten minutes. This single client is
            // shared by everything that resolves HttpClient, including the update service.
            var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd($"MIRALOR-OneStop/{AppVersion.Current}");
            return http;
        });
        // Copies the current platform target, with its formats replaced by those the platform
        // installer supports.
        var platformTarget = PlatformTarget.Current with { Formats = PlatformUpdateInstaller.SupportedFormats };
        // An explicit factory is needed because the update settings, the version and the target
        // are plain values rather than container services.
        services.AddSingleton<IUpdateService>(sp => new UpdateService(
            sp.GetRequiredService<HttpClient>(),
            config.Updates, AppVersion.Current, platformTarget,
            sp.GetRequiredService<AppPreferences>(), sp.GetRequiredService<IDiagnosticsService>()));
        services.AddSingleton<IUpdateInstaller, PlatformUpdateInstaller>();
        services.AddSingleton<UpdateCoordinator>();

        services.AddSingleton<IBrowserDataService, PlatformBrowserDataService>();
        services.AddSingleton<BrowserDataEvents>();

        services.AddSingleton<Notifier>();
        services.AddSingleton<ShellViewModel>();
        services.AddSingleton<SettingsViewModel>();
        services.AddSingleton<MainPage>();

        return builder.Build();
    }
}
