/*
 * Keeps the app's preferences as strings in a key/value store and exposes them as typed
 * properties. InMemoryPreferencesService is a dictionary-backed store. AppPreferences reads the
 * store on every get and substitutes a default for missing or unparsable text. Every set goes
 * through Set, which writes the value and then raises Changed with the key.
 */
namespace MIRALOR.OneStop.Core.Services;

/// <summary>
/// An in-memory preferences store, used in tests and as a fallback before the
/// host has wired up persistent storage.
/// </summary>
public sealed class InMemoryPreferencesService : IPreferencesService
{
    private readonly Dictionary<string, string> _values = new();

    /// <inheritdoc />
    public string? GetString(string key) => _values.GetValueOrDefault(key);

    /// <inheritdoc />
    public void SetString(string key, string? value)
    {
        // A null value removes the key, so later reads return null exactly as for a key never set.
        if (value is null) _values.Remove(key);
        else _values[key] = value;
    }
}

/// <summary>
/// Strongly-typed access to the app's non-secret preferences.
/// </summary>
/// <param name="store">Persistent key/value store.</param>
public sealed class AppPreferences(IPreferencesService store)
{
    /// <summary>Stored theme choice key.</summary>
    public const string ThemeKey = "ui.theme";
    /// <summary>Stored sidebar-collapsed key.</summary>
    public const string SidebarCollapsedKey = "ui.sidebarCollapsed";
    /// <summary>Stored automatic-update-check toggle key.</summary>
    public const string AutoCheckKey = "updates.autoCheck";
    /// <summary>Stored update channel key.</summary>
    public const string ChannelKey = "updates.channel";
    /// <summary>Stored last-update-check timestamp key (UTC ISO-8601).</summary>
    public const string LastCheckKey = "updates.lastCheckUtc";

    /// <summary>Raised when any preference changes. The argument is the key.</summary>
    public event EventHandler<string>? Changed;

    /// <summary>Theme preference. Defaults to <see cref="ThemePreference.System"/>.</summary>
    public ThemePreference Theme
    {
        // Missing or unparsable text falls back to System.
        get => Enum.TryParse<ThemePreference>(store.GetString(ThemeKey), out var value) ? value : ThemePreference.System;
        set => Set(ThemeKey, value.ToString());
    }

    /// <summary>Whether the sidebar is currently collapsed.</summary>
    public bool SidebarCollapsed
    {
        // Only the exact text "true" reads as collapsed, so a missing value means expanded.
        get => store.GetString(SidebarCollapsedKey) == "true";
        set => Set(SidebarCollapsedKey, value ? "true" : "false");
    }

    /// <summary>Whether to check for updates at launch. Defaults to enabled.</summary>
    public bool AutoCheckForUpdates
    {
        // This test is inverted: anything except the exact text "false", absence included, means
        // enabled.
        get => store.GetString(AutoCheckKey) != "false";
        set => Set(AutoCheckKey, value ? "true" : "false");
    }

    /// <summary>Selected update channel, or <c>null</c> to use the build default.</summary>
    public string? UpdateChannel
    {
        get => store.GetString(ChannelKey);
        // Null is handed to the store; the in-memory store then removes the key, and CheckAsync
        // falls back to the build default.
        set => Set(ChannelKey, value);
    }

    /// <summary>UTC time of the most recent successful update check.</summary>
    public DateTimeOffset? LastUpdateCheckUtc
    {
        // Text without an offset is taken as UTC, and unparsable text reads as null, which
        // IsCheckDue treats as due.
        get => DateTimeOffset.TryParse(store.GetString(LastCheckKey), System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal, out var value) ? value : null;
        // The value is written in round-trip "O" format after conversion to UTC; null clears it.
        set => Set(LastCheckKey, value?.ToUniversalTime().ToString("O"));
    }

    private void Set(string key, string? value)
    {
        store.SetString(key, value);
        // Changed fires after every write, even when the value did not change.
        Changed?.Invoke(this, key);
    }
}
