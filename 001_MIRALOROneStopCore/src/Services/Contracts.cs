/*
 * Service contracts the host implements: a string key/value preferences store and connectivity,
 * with the theme choice and reachability outcomes they use.
 */
namespace MIRALOR.OneStop.Core.Services;

public interface IPreferencesService
{
    /// <summary>The stored text, or null when the key is not set.</summary>
    string? GetString(string key);
    /// <summary>Stores the text; null removes the key.</summary>
    void SetString(string key, string? value);
}

public enum ThemePreference
{
    System,
    Light,
    Dark,
}

public enum ReachabilityResult
{
    Reachable,
    TimedOut,
    /// <summary>The network is down or has no route.</summary>
    Offline,
    /// <summary>The host refused or could not be reached.</summary>
    Unreachable,
    /// <summary>The device has no network access at all, so nothing was tried.</summary>
    NetworkUnavailable,
}

public interface IConnectivityService
{
    bool HasNetworkAccess { get; }
    event EventHandler? ConnectivityChanged;
    Task<ReachabilityResult> ProbeAsync(Uri url, TimeSpan timeout, CancellationToken ct = default);
}
