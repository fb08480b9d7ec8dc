/*
 * Opens four bundled config files from the app package and builds one configuration object from
 * them, each file handed to its own loader. A second class carries one event that other code can
 * raise when browser data is cleared.
 */
using Microsoft.Maui.Storage;
using MIRALOR.OneStop.Core.Catalog;
using MIRALOR.OneStop.Core.Models;
using MIRALOR.OneStop.Core.Updates;

namespace MIRALOR.OneStop.App.Services;

public sealed class AppConfiguration
{
    public required PortalCatalogService Catalog { get; init; }
    public required MissionVisionContent MissionVision { get; init; }
    public required HotlineDirectory Hotlines { get; init; }
    public required UpdateOptions Updates { get; init; }

    public static async Task<AppConfiguration> LoadAsync()
    {
        // All four streams stay open until the method returns, because the loaders in the
        // initializer below read them only after every stream has been opened.
        await using var catalogStream = await FileSystem.OpenAppPackageFileAsync("config/portal-catalog.json");
        await using var mvStream = await FileSystem.OpenAppPackageFileAsync("config/mission-vision.json");
        await using var hotlineStream = await FileSystem.OpenAppPackageFileAsync("config/hotlines.json");
        await using var updatesStream = await FileSystem.OpenAppPackageFileAsync("config/update-config.json");

        // The loaders run one after another, in initializer order. Because every property is
        // required, the object cannot be built unless all four are set.
        return new AppConfiguration
        {
            Catalog = await PortalCatalogService.LoadAsync(catalogStream),
            MissionVision = await ConfigLoader.LoadAsync<MissionVisionContent>(mvStream),
            Hotlines = await ConfigLoader.LoadAsync<HotlineDirectory>(hotlineStream),
            Updates = await ConfigLoader.LoadAsync<UpdateOptions>(updatesStream)
        };
    }
}

public sealed class BrowserDataEvents
{
    public event EventHandler? Cleared;
    /// <summary>
    /// Does nothing when no handler is attached.
    /// </summary>
    public void RaiseCleared() => Cleared?.Invoke(this, EventArgs.Empty);
}
