/*
 * Clears the embedded browser's cookies, cache and site data. On Mac Catalyst this empties
 * WebKit's default website data store; the plain net10.0 build keeps no browser data, so there is
 * nothing to clear.
 */
using MIRALOR.OneStop.App.Services;

namespace MIRALOR.OneStop.App.Platform;

public sealed class PlatformBrowserDataService : IBrowserDataService
{
    public Task ClearAsync()
    {
#if MACCATALYST
        return MainThread.InvokeOnMainThreadAsync(() =>
        {
            var done = new TaskCompletionSource();
            WebKit.WKWebsiteDataStore.DefaultDataStore.RemoveDataOfTypes(
                WebKit.WKWebsiteDataStore.AllWebsiteDataTypes, Foundation.NSDate.DistantPast, () => done.SetResult());
            return done.Task;
        });
#else
        return Task.CompletedTask;
#endif
    }
}
