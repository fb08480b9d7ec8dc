/*
 * Adapts MAUI connectivity and preferences to the core service interfaces, and adds a plain event
 * for one-line status messages. The connectivity service re-raises MAUI's change event with itself
 * as sender, and skips the reachability probe when there is no usable network access.
 */
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;
using MIRALOR.OneStop.Core.Diagnostics;
using MIRALOR.OneStop.Core.Services;

namespace MIRALOR.OneStop.App.Services;

public sealed class MauiConnectivityService : IConnectivityService
{
    public MauiConnectivityService()
    {
        Connectivity.Current.ConnectivityChanged += (_, _) => ConnectivityChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Local-only access still counts, so a probe is still tried on a link that has no internet
    /// route.
    /// </summary>
    public bool HasNetworkAccess => Connectivity.Current.NetworkAccess is NetworkAccess.Internet
        or NetworkAccess.ConstrainedInternet or NetworkAccess.Local;

    public event EventHandler? ConnectivityChanged;

    public Task<ReachabilityResult> ProbeAsync(Uri url, TimeSpan timeout, CancellationToken ct = default)
    {
        if (!HasNetworkAccess)
        {
            // Returns at once without opening any connection.
            return Task.FromResult(ReachabilityResult.NetworkUnavailable);
        }
        return TcpProbe.ProbeAsync(url, timeout, ct);
    }
}

public sealed class MauiPreferencesStore : IPreferencesService
{
    public string? GetString(string key) => Preferences.Default.Get<string?>(key, null);

    public void SetString(string key, string? value)
    {
        // Setting null removes the key, so a later GetString returns null instead of a stored
        // value.
        if (value is null)
            Preferences.Default.Remove(key);
        else
            Preferences.Default.Set(key, value);
    }
}

/// <summary>Status-bar style one-line notifications.</summary>
public sealed class Notifier
{
    public event EventHandler<string>? Message;
    public void Show(string message) => Message?.Invoke(this, message);
}
