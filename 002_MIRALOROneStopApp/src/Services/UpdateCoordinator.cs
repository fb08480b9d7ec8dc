/*
 * Shows alerts and confirmations on the first window's page, reads the app version as a semantic
 * version, and coordinates update checks, downloads and installer launches. The coordinator runs
 * one check when started and then one each hour; each is skipped when auto-check is off or the
 * update service says no check is due, and only one check runs at a time. A finished check raises
 * StateChanged, and also UpdateAvailable when an update exists. A download first clears its cache
 * folder, then stores its result in Downloaded, and InstallAsync passes a downloaded update to the
 * installer.
 */
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;
using MIRALOR.OneStop.Core.Diagnostics;
using MIRALOR.OneStop.Core.Services;
using MIRALOR.OneStop.Core.Versioning;
using MIRALOR.OneStop.Core.Updates;

namespace MIRALOR.OneStop.App.Services;

/// <summary>
/// MAUI dialog surface shown on the first window's page.
/// </summary>
public static class Dialogs
{
    private static Page? Root => Application.Current?.Windows.FirstOrDefault()?.Page;

    /// <summary>
    /// With no window or page, the result is false, as if the user had cancelled.
    /// </summary>
    public static Task<bool> ConfirmAsync(string title, string message, string accept, string cancel = "Cancel")
        => Root?.DisplayAlertAsync(title, message, accept, cancel) ?? Task.FromResult(false);

    /// <summary>
    /// Completes at once when there is no page to show the alert on.
    /// </summary>
    public static Task AlertAsync(string title, string message)
        => Root?.DisplayAlertAsync(title, message, "OK") ?? Task.CompletedTask;
}

public static class AppVersion
{
    public static SemanticVersion Current
    {
        get
        {
            var v = AppInfo.Current.VersionString;
            if (SemanticVersion.TryParse(v, out var parsed))
                return parsed;
            var parts = v.Split('.');
            if (parts.Length < 3 || !int.TryParse(parts[0], out var major) ||
                !int.TryParse(parts[1], out var minor) || !int.TryParse(parts[2], out var patch))
                return new SemanticVersion(0, 0, 0);
            return new SemanticVersion(major, minor, patch);
        }
    }
}

/// <summary>
/// Owns the hourly auto-check timer; raises <see cref="UpdateAvailable"/>.
/// </summary>
public sealed class UpdateCoordinator
{
    private readonly IUpdateService _updates;
    private readonly IUpdateInstaller _installer;
    private readonly AppPreferences _preferences;
    private readonly IDiagnosticsService _diagnostics;
    private IDispatcherTimer? _timer;
    /// <summary>
    /// Holds 1 while a check runs and 0 otherwise, and is swapped atomically in CheckNowAsync.
    /// </summary>
    private int _checking;

    public UpdateCoordinator(IUpdateService updates, IUpdateInstaller installer, AppPreferences preferences,
        IDiagnosticsService diagnostics)
    {
        _updates = updates;
        _installer = installer;
        _preferences = preferences;
        _diagnostics = diagnostics;
    }

    public IUpdateService Service => _updates;
    public event EventHandler<UpdateCheckResult>? UpdateAvailable;
    public event EventHandler? StateChanged;
    public UpdateCheckResult? LastResult => _updates.LastResult;
    public DownloadedUpdate? Downloaded { get; private set; }

    public void Start(IDispatcher dispatcher)
    {
        // The first check is started without awaiting it, so Start returns without waiting on it.
        _ = AutoCheckAsync();
        _timer = dispatcher.CreateTimer();
        _timer.Interval = TimeSpan.FromHours(1);
        // Each tick still passes the preference and due-check gates, so an hourly tick may do
        // nothing.
        _timer.Tick += async (_, _) => await AutoCheckAsync();
        _timer.Start();
    }

    private async Task AutoCheckAsync()
    {
        if (!_preferences.AutoCheckForUpdates || !_updates.IsCheckDue())
            return;
        await CheckNowAsync();
    }

    public async Task<UpdateCheckResult?> CheckNowAsync(CancellationToken ct = default)
    {
        // A caller who arrives during a running check gets null at once instead of starting a
        // second check. Null also means an unexpected failure, so a caller cannot tell the two
        // apart.
        if (Interlocked.Exchange(ref _checking, 1) == 1)
            return null;
        try
        {
            var result = await _updates.CheckAsync(null, ct);
            // A completed check that offers another package (or none) retires the earlier download.
            if (Downloaded is not null && result.Status != UpdateCheckStatus.Failed && result.Package != Downloaded.Package)
                Downloaded = null;
            StateChanged?.Invoke(this, EventArgs.Empty);
            if (result.Status == UpdateCheckStatus.UpdateAvailable)
                UpdateAvailable?.Invoke(this, result);
            return result;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _diagnostics.Error("Update check failed unexpectedly", ex);
            return null;
        }
        finally
        {
            // Cleared in finally, so a failed or cancelled check does not block every later check.
            Interlocked.Exchange(ref _checking, 0);
        }
    }

    public async Task<DownloadedUpdate> DownloadAsync(UpdateCheckResult result, IProgress<DownloadProgress> progress, CancellationToken ct)
    {
        // Each download goes into a fresh folder. An IOException while deleting the old folder is
        // ignored, and the download goes on into whatever is left.
        var dir = Path.Combine(FileSystem.CacheDirectory, "updates");
        try
        {
            if (Directory.Exists(dir))
                Directory.Delete(dir, true);
        }
        catch (IOException) { }
        // Downloaded changes only on success. If the download throws, the earlier value stays and
        // StateChanged is not raised.
        Downloaded = await _updates.DownloadAsync(result, dir, progress, ct);
        StateChanged?.Invoke(this, EventArgs.Empty);
        return Downloaded;
    }

    public Task<InstallLaunchResult> InstallAsync(DownloadedUpdate update) => _installer.LaunchAsync(update);
    public bool CanInstall(UpdatePackage package) => _installer.CanInstall(package);
}
