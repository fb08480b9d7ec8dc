/*
 * Stand-in of the MAUI platform for Linux: the Essentials the app calls. On the plain net10.0
 * target MAUI's own ones throw, so these take their place through MAUI's internal setters
 * (reached by reflection): app info, device info, file system, preferences, launcher, clipboard,
 * connectivity, screen reader and the main thread. What the launcher opens, what is copied and
 * what is announced is reported to the platform, which prints it.
 */
using System.Globalization;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Text.Json;
using Microsoft.Maui.Accessibility;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;

namespace MIRALOR.OneStop.Host;

internal static class Essentials
{
    public static void Install(HeadlessPlatform platform, HostSettings settings)
    {
        var appAssembly = typeof(MIRALOR.OneStop.App.MauiProgram).Assembly;
        Set(typeof(AppInfo), "SetCurrent", new HostAppInfo(appAssembly));
        Set(typeof(DeviceInfo), "SetCurrent", new HostDeviceInfo());
        Set(typeof(FileSystem), "SetCurrent", new HostFileSystem(settings));
        Set(typeof(Preferences), "SetDefault", new HostPreferences(Path.Combine(settings.DataDirectory, "preferences.json")));
        Set(typeof(Launcher), "SetDefault", new HostLauncher(platform));
        Set(typeof(Clipboard), "SetDefault", new HostClipboard(platform));
        Set(typeof(Connectivity), "SetCurrent", new HostConnectivity());
        Set(typeof(SemanticScreenReader), "SetDefault", new HostScreenReader(platform));
        var loop = platform.Loop;
        typeof(MainThread).GetMethod("SetCustomImplementation", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static)!
            .Invoke(null, [new Func<bool>(() => loop.IsMainThread), new Action<Action>(loop.Enqueue)]);
    }

    private static void Set(Type type, string setter, object implementation) =>
        type.GetMethod(setter, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static)!
            .Invoke(null, [implementation]);
}

internal sealed class HostAppInfo(Assembly app) : IAppInfo
{
    private readonly Version _version = app.GetName().Version ?? new Version(0, 0, 0, 0);
    public string PackageName => app.GetName().Name!;
    public string Name => "One Stop App";
    public string VersionString => _version.ToString(3);
    public Version Version => _version;
    public string BuildString => _version.Revision.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// Does nothing here, unlike MAUI's AppInfo.ShowSettingsUI, which opens the app's page in the
    /// system settings.
    /// </summary>
    public void ShowSettingsUI() { }
    /// <summary>
    /// Always Light here, while MAUI reports the theme the system is currently using.
    /// </summary>
    public AppTheme RequestedTheme => AppTheme.Light;
    public AppPackagingModel PackagingModel => AppPackagingModel.Unpackaged;
    public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;
}

internal sealed class HostDeviceInfo : IDeviceInfo
{
    public string Model => "Headless";
    public string Manufacturer => "Linux";
    public string Name => Environment.MachineName;
    public string VersionString => Environment.OSVersion.Version.ToString();
    public Version Version => Environment.OSVersion.Version;
    public DevicePlatform Platform => DevicePlatform.Create("Linux");
    public DeviceIdiom Idiom => DeviceIdiom.Desktop;
    public DeviceType DeviceType => DeviceType.Physical;
}

/// <summary>
/// App package files come from the built app's output (its <c>config/</c> assets), unless the
/// package folder setting holds a file of the same name.
/// </summary>
internal sealed class HostFileSystem(HostSettings settings) : IFileSystem
{
    public string CacheDirectory => Directory.CreateDirectory(Path.Combine(settings.DataDirectory, "cache")).FullName;
    public string AppDataDirectory => Directory.CreateDirectory(Path.Combine(settings.DataDirectory, "data")).FullName;

    public Task<Stream> OpenAppPackageFileAsync(string filename) =>
        Task.FromResult<Stream>(File.OpenRead(Resolve(filename) ?? throw new FileNotFoundException("Not in the app package", filename)));

    public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(Resolve(filename) is not null);

    private string? Resolve(string filename)
    {
        foreach (var dir in new[] { settings.PackageDirectory, AppContext.BaseDirectory })
        {
            if (dir is null) continue;
            var path = Path.Combine(dir, filename);
            if (File.Exists(path)) return path;
        }
        return null;
    }
}

/// <summary>Preferences kept in a JSON file in the data folder, read once and written on each change.</summary>
internal sealed class HostPreferences(string file) : IPreferences
{
    private readonly Dictionary<string, string> _values = File.Exists(file)
        ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file)) ?? []
        : [];

    private void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, JsonSerializer.Serialize(_values));
    }

    private static string Key(string key, string? sharedName) => sharedName is null ? key : $"{sharedName}/{key}";

    public bool ContainsKey(string key, string? sharedName = null)
    {
        lock (_values) return _values.ContainsKey(Key(key, sharedName));
    }

    public void Remove(string key, string? sharedName = null)
    {
        lock (_values) { _values.Remove(Key(key, sharedName)); Save(); }
    }

    public void Clear(string? sharedName = null)
    {
        lock (_values)
        {
            foreach (var key in _values.Keys.Where(k => sharedName is null || k.StartsWith(sharedName + "/")).ToList())
                _values.Remove(key);
            Save();
        }
    }

    public void Set<T>(string key, T value, string? sharedName = null)
    {
        lock (_values)
        {
            _values[Key(key, sharedName)] = Convert.ToString(value, CultureInfo.InvariantCulture)!;
            Save();
        }
    }

    public T Get<T>(string key, T defaultValue, string? sharedName = null)
    {
        lock (_values)
        {
            if (!_values.TryGetValue(Key(key, sharedName), out var text)) return defaultValue;
            var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            return (T)Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}

/// <summary>The system browser and the system installer: report what they would open.</summary>
internal sealed class HostLauncher(HeadlessPlatform platform) : ILauncher
{
    /// <summary>
    /// Both overloads answer true for any URI here, unlike MAUI, which asks the system whether some
    /// app can handle it.
    /// </summary>
    public Task<bool> CanOpenAsync(string uri) => Task.FromResult(true);
    public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(true);
    public Task<bool> OpenAsync(string uri) => OpenAsync(new Uri(uri));
    public Task<bool> OpenAsync(OpenFileRequest request) => Open(request.File?.FullPath ?? "", "installer opens");
    public Task<bool> TryOpenAsync(string uri) => OpenAsync(uri);
    public Task<bool> TryOpenAsync(Uri uri) => OpenAsync(uri);
    /// <summary>
    /// Nothing is opened here: the URI is only reported and true is returned, whereas MAUI hands it
    /// to the system.
    /// </summary>
    public Task<bool> OpenAsync(Uri uri) => Open(uri.AbsoluteUri);

    private Task<bool> Open(string target, string opener = "system browser opens")
    {
        platform.Report(opener, target);
        return Task.FromResult(true);
    }
}

internal sealed class HostClipboard(HeadlessPlatform platform) : IClipboard
{
    /// <summary>
    /// The text lives only in this field and is never placed on the system clipboard, unlike MAUI's
    /// Clipboard, which writes to and reads from the system one.
    /// </summary>
    private string? _text;
    public bool HasText => !string.IsNullOrEmpty(_text);
    public event EventHandler<EventArgs>? ClipboardContentChanged;
    public Task<string?> GetTextAsync() => Task.FromResult(_text);

    public Task SetTextAsync(string? text)
    {
        _text = text;
        platform.Report("clipboard", text ?? "");
        ClipboardContentChanged?.Invoke(this, EventArgs.Empty);
        return Task.CompletedTask;
    }
}

internal sealed class HostConnectivity : IConnectivity
{
    public HostConnectivity() => NetworkChange.NetworkAvailabilityChanged +=
        (_, _) => ConnectivityChanged?.Invoke(this, new ConnectivityChangedEventArgs(NetworkAccess, ConnectionProfiles));

    /// <summary>
    /// Always a single Ethernet profile here, whereas MAUI lists the kinds of connection actually
    /// in use.
    /// </summary>
    public IEnumerable<ConnectionProfile> ConnectionProfiles => [ConnectionProfile.Ethernet];

    public NetworkAccess NetworkAccess => NetworkInterface.GetIsNetworkAvailable() ? NetworkAccess.Internet : NetworkAccess.Local;

    public event EventHandler<ConnectivityChangedEventArgs>? ConnectivityChanged;
}

internal sealed class HostScreenReader(HeadlessPlatform platform) : ISemanticScreenReader
{
    /// <summary>
    /// Nothing is spoken here; the text is only reported, unlike MAUI, which passes it to the
    /// platform's screen reader.
    /// </summary>
    public void Announce(string text) => platform.Report("screen reader", text);
}
