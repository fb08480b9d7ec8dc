/*
 * Backs the settings page. It covers the theme choice, the update channel and the auto-check
 * preference stored in AppPreferences, the check, download and install flow run through
 * UpdateCoordinator, clearing browsing data, and copying a diagnostics report. Update state is not
 * kept here. RefreshFromResult rebuilds the status text, the release notes and the
 * CanDownload/CanInstall flags from the coordinator's LastResult and Downloaded. It runs at
 * construction, after each check, after a successful download, and on StateChanged, marshalled to
 * the main thread. Changes to IsBusy, CanDownload and CanInstall re-query the command guards, so
 * the buttons follow those flags.
 */
using System.Globalization;
using System.Security;
using System.Windows.Input;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Devices;
using MIRALOR.OneStop.App.Services;
using MIRALOR.OneStop.Core.Diagnostics;
using MIRALOR.OneStop.Core.Models;
using MIRALOR.OneStop.Core.Services;
using MIRALOR.OneStop.Core.Updates;

namespace MIRALOR.OneStop.App.ViewModels;

public sealed class SettingsViewModel : ObservableObject
{
    private readonly AppPreferences _prefs;
    private readonly UpdateCoordinator _updates;
    private readonly UpdateOptions _options;
    private readonly IBrowserDataService _browserData;
    private readonly BrowserDataEvents _browserEvents;
    private readonly IDiagnosticsService _diag;
    private readonly Notifier _notifier;
    /// <summary>
    /// Non-null only while DownloadAsync runs. The cancel command uses ?., so pressing cancel
    /// outside a download does nothing.
    /// </summary>
    private CancellationTokenSource? _downloadCts;
    private bool _isBusy;
    private bool _isDownloading;
    private double _downloadProgress;
    private string _updateStatus = "";
    private string _releaseNotes = "";
    private string _downloadText = "";
    private bool _canDownload;
    private bool _canInstall;

    /// <summary>The instance the container made last, for views built without one.</summary>
    public static SettingsViewModel? Instance { get; private set; }

    public SettingsViewModel(
        AppPreferences prefs,
        UpdateCoordinator updates,
        AppConfiguration config,
        IBrowserDataService browserData,
        BrowserDataEvents browserEvents,
        IDiagnosticsService diag,
        Notifier notifier)
    {
        _prefs = prefs;
        _updates = updates;
        _options = config.Updates;
        _browserData = browserData;
        _browserEvents = browserEvents;
        _diag = diag;
        _notifier = notifier;
        Instance = this;

        // Both catalog values are captured once here and are not recomputed later.
        CatalogVersion = config.Catalog.Catalog.CatalogVersion;
        PendingVerificationCount = config.Catalog.Entries.Count(e => !e.Verified);

        SetThemeCommand = new Command<string>(SetTheme);
        // DownloadAsync also sets IsBusy, so a check cannot start while a download is in progress.
        CheckCommand = new Command(async () => await CheckAsync(), () => !IsBusy);
        DownloadCommand = new Command(async () => await DownloadAsync(), () => CanDownload && !IsBusy);
        CancelDownloadCommand = new Command(() => _downloadCts?.Cancel());
        InstallCommand = new Command(async () => await InstallAsync(), () => CanInstall);
        ClearDataCommand = new Command(async () => await ClearBrowsingDataAsync());
        CopyDiagnosticsCommand = new Command(async () => await CopyDiagnosticsAsync());
        OpenReleaseNotesCommand = new Command(async () =>
        {
            // Only https release-note links are opened; a null link or any other scheme is
            // ignored.
            var url = _updates.LastResult?.Manifest?.ReleaseNotesUrl;
            if (url is not null && url.Scheme == "https") await Launcher.Default.OpenAsync(url);
        });

        // Property changes raised from the refresh happen on the main thread regardless of which
        // thread raises StateChanged.
        _updates.StateChanged += (_, _) => MainThread.BeginInvokeOnMainThread(RefreshFromResult);
        // Populates status, notes and button states from whatever result the coordinator already
        // holds.
        RefreshFromResult();
    }

    public ICommand SetThemeCommand { get; }

    /// <summary>Exactly one is true; the user picks another with SetTheme.</summary>
    public bool IsLightTheme => _prefs.Theme == ThemePreference.Light;
    public bool IsDarkTheme => _prefs.Theme == ThemePreference.Dark;
    public bool IsSystemTheme => _prefs.Theme == ThemePreference.System;

    private void SetTheme(string? value)
    {
        // Expects a ThemePreference member name such as "Dark". A null or unparsable value, or the
        // theme already in use, returns with no change and no notification.
        if (!Enum.TryParse<ThemePreference>(value, out var next) || next == _prefs.Theme) return;
        _prefs.Theme = next;
        App.ApplyTheme(next);
        // The three theme flags are computed, so each needs its own change notification.
        OnPropertyChanged(nameof(IsLightTheme));
        OnPropertyChanged(nameof(IsDarkTheme));
        OnPropertyChanged(nameof(IsSystemTheme));
        _notifier.Show(next switch
        {
            ThemePreference.Light => "Light mode on",
            ThemePreference.Dark => "Dark mode on",
            _ => "Following your system appearance",
        });
    }

    public string CurrentVersion => AppVersion.Current.ToString();
    public bool UpdatesConfigured => _options.IsConfigured;

    public IReadOnlyList<string> Channels => _options.Channels.Keys.ToList();

    /// <summary>
    /// Index of the selected channel. Setting it stores the new channel name.
    /// </summary>
    public int ChannelIndex
    {
        // The stored channel falls back to DefaultChannel. If that name is not among the
        // configured channels, IndexOf gives -1 and Math.Max shows the first channel instead.
        get => Math.Max(0, Channels.ToList().IndexOf(_prefs.UpdateChannel ?? _options.DefaultChannel));
        set
        {
            // Out-of-range indexes, such as -1 from a cleared picker, are ignored.
            if (value < 0 || value >= Channels.Count) return;
            var next = Channels[value];
            // Picking the channel already in effect writes nothing, so a default channel is not
            // saved as an explicit choice.
            if (next == (_prefs.UpdateChannel ?? _options.DefaultChannel)) return;
            _prefs.UpdateChannel = next;
            _prefs.LastUpdateCheckUtc = null;   // re-check promptly with the new channel
            OnPropertyChanged();
        }
    }

    public bool AutoCheck
    {
        get => _prefs.AutoCheckForUpdates;
        set { _prefs.AutoCheckForUpdates = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// Shown in local time using the current culture's full date and short time pattern.
    /// </summary>
    public string LastChecked =>
        _prefs.LastUpdateCheckUtc is { } t
            ? t.ToLocalTime().ToString("f", CultureInfo.CurrentCulture)
            : "Never";

    public string UpdateStatus
    {
        get => _updateStatus;
        private set => SetProperty(ref _updateStatus, value);
    }

    public string ReleaseNotes
    {
        get => _releaseNotes;
        // HasReleaseNotes reads _releaseNotes, so it is re-announced whenever the notes change.
        private set { SetProperty(ref _releaseNotes, value); OnPropertyChanged(nameof(HasReleaseNotes)); }
    }

    /// <summary>
    /// True when there is non-blank note text or the last manifest carries a notes URL, whatever
    /// the check status.
    /// </summary>
    public bool HasReleaseNotes =>
        !string.IsNullOrWhiteSpace(_releaseNotes) ||
        _updates.LastResult?.Manifest?.ReleaseNotesUrl is not null;

    public bool HasReleaseNotesUrl => _updates.LastResult?.Manifest?.ReleaseNotesUrl is not null;

    public bool IsBusy
    {
        get => _isBusy;
        // Commands are re-queried only when SetProperty reports an actual change.
        private set { if (SetProperty(ref _isBusy, value)) RefreshCommands(); }
    }

    public bool IsDownloading
    {
        get => _isDownloading;
        private set => SetProperty(ref _isDownloading, value);
    }

    public double DownloadProgress
    {
        get => _downloadProgress;
        private set => SetProperty(ref _downloadProgress, value);
    }

    public string DownloadText
    {
        get => _downloadText;
        private set => SetProperty(ref _downloadText, value);
    }

    public bool CanDownload
    {
        get => _canDownload;
        private set { if (SetProperty(ref _canDownload, value)) RefreshCommands(); }
    }

    public bool CanInstall
    {
        get => _canInstall;
        private set { if (SetProperty(ref _canInstall, value)) RefreshCommands(); }
    }

    public ICommand CheckCommand { get; }
    public ICommand DownloadCommand { get; }
    public ICommand CancelDownloadCommand { get; }
    public ICommand InstallCommand { get; }
    public ICommand OpenReleaseNotesCommand { get; }
    public ICommand ClearDataCommand { get; }
    public ICommand CopyDiagnosticsCommand { get; }

    public string LogLocation => _diag.LogFilePath ?? "Logging to file is unavailable";
    public string CatalogVersion { get; }
    public int PendingVerificationCount { get; }

    public string Platform =>
        $"{DeviceInfo.Current.Platform} {DeviceInfo.Current.VersionString} · {PlatformTarget.Current.Arch}";

    private async Task CheckAsync()
    {
        // Setting IsBusy first disables the check and download commands for the duration of the
        // call.
        IsBusy = true;
        UpdateStatus = "Checking for updates…";
        try
        {
            await _updates.CheckNowAsync();
        }
        finally
        {
            // Runs whether CheckNowAsync completes or throws. IsBusy must be cleared before the
            // refresh, because RefreshFromResult leaves UpdateStatus untouched while busy.
            IsBusy = false;
            RefreshFromResult();
        }
    }

    private void RefreshFromResult()
    {
        OnPropertyChanged(nameof(LastChecked));
        var result = _updates.LastResult;
        // Release notes are shown only for an UpdateAvailable result; any other status clears them.
        ReleaseNotes = result?.Status == UpdateCheckStatus.UpdateAvailable
            ? result.Manifest?.ReleaseNotes ?? ""
            : "";
        OnPropertyChanged(nameof(HasReleaseNotesUrl));

        var pkg = result?.Status == UpdateCheckStatus.UpdateAvailable ? result.Package : null;
        // Download is offered only for an UpdateAvailable result with a package the coordinator accepts,
        // and only while nothing is downloaded yet. Once a download exists, CanInstall takes over.
        CanDownload = pkg is not null && _updates.CanInstall(pkg) && _updates.Downloaded is null;
        CanInstall = _updates.Downloaded is not null;

        // While busy, the "Checking…" or "Downloading…" text stays, but the flags above are still
        // updated.
        if (IsBusy) return;
        // A null result means no check has run yet. The downloaded case must come before the plain
        // UpdateAvailable arm or it would never match. The fallback arm covers every other status and
        // uses the result's Error when present.
        UpdateStatus = result?.Status switch
        {
            UpdateCheckStatus.UpToDate => "You have the latest version.",
            UpdateCheckStatus.UpdateAvailable when _updates.Downloaded is not null
                => $"Version {result.Manifest!.Version} is downloaded and verified. Ready to install.",
            UpdateCheckStatus.UpdateAvailable => $"Version {result!.Manifest!.Version} is available.",
            UpdateCheckStatus.NoPackageForPlatform
                => $"Version {result!.Manifest!.Version} is not yet available for this computer.",
            UpdateCheckStatus.NotConfigured => "Automatic updates are not configured for this build.",
            null => _options.IsConfigured ? "Not checked yet." : "Automatic updates are not configured for this build.",
            _ => result!.Error ?? "Update check failed. You can keep using the current version.",
        };
    }

    private async Task DownloadAsync()
    {
        var result = _updates.LastResult;
        // With no check result there is nothing to download.
        if (result is null) return;
        IsBusy = true;
        IsDownloading = true;
        _downloadCts = new CancellationTokenSource();
        // Progress<T> posts callbacks to the context it was created on, so these property updates
        // reach the UI thread. Sizes use 1048576 bytes per MB: 5242880 of 10485760 bytes shows
        // "5.0 MB of 10.0 MB". A null Fraction leaves the bar at 0.
        var progress = new Progress<DownloadProgress>(p =>
        {
            DownloadProgress = p.Fraction ?? 0;
            DownloadText = p.TotalBytes is { } total
                ? $"{p.BytesReceived / 1048576.0:0.0} MB of {total / 1048576.0:0.0} MB"
                : $"{p.BytesReceived / 1048576.0:0.0} MB";
        });
        try
        {
            UpdateStatus = "Downloading…";
            await _updates.DownloadAsync(result, progress, _downloadCts.Token);
        }
        catch (OperationCanceledException)
        {
            // A cancellation is reported to the user but not logged as a failure.
            UpdateStatus = "Download cancelled.";
        }
        catch (Exception ex)
        {
            _diag.Warn("Update download failed", ex);
            // Verification failures show their own message. Any other error gets a generic
            // message, and its details go only to the log.
            UpdateStatus = ex is UpdateVerificationException
                ? ex.Message
                : "Download failed. The current version is unchanged; please try again later.";
        }
        finally
        {
            IsDownloading = false;
            IsBusy = false;
            // Disposed and nulled so a later cancel press finds no source.
            _downloadCts.Dispose();
            _downloadCts = null;
            // After a successful download, the full refresh disables download, enables install and
            // shows the ready message.
            if (_updates.Downloaded is not null)
            {
                RefreshFromResult();
            }
            else
            {
                // Without a download, the retry button is re-enabled whenever the last result is
                // UpdateAvailable.
                CanDownload = _updates.LastResult?.Status == UpdateCheckStatus.UpdateAvailable;
            }
        }
    }

    private async Task InstallAsync()
    {
        var update = _updates.Downloaded;
        // Installing needs a verified download held by the coordinator.
        if (update is null) return;
        if (!await Dialogs.ConfirmAsync(
                "Install update",
                $"Install One Stop App {update.Manifest.Version}? The system installer will open and verify the package signature. " +
                "Your settings are kept. Save any work in open portals first.",
                "Install", "Cancel"))
        {
            return;
        }

        // The outcome of launching the installer is mapped to a status line. Any result other than
        // the two named ones is treated as a failure to start.
        var result = await _updates.InstallAsync(update);
        UpdateStatus = result switch
        {
            InstallLaunchResult.LauncherOpened => "The installer has opened. Follow its prompts; One Stop App may need to close.",
            InstallLaunchResult.UnsupportedPackage => "This package type can't be installed automatically. Please contact the IT help desk.",
            _ => "The installer could not be started. The current version is unchanged.",
        };
    }

    private async Task ClearBrowsingDataAsync()
    {
        if (!await Dialogs.ConfirmAsync(
                "Clear browsing data",
                "This signs you out of all portals and removes cookies, cache and saved site data from One Stop App. Continue?",
                "Clear data", "Cancel"))
        {
            return;
        }
        try
        {
            await _browserData.ClearAsync();
            // Raised only after ClearAsync succeeds, because an exception skips straight to the
            // catch. Listeners are then told to drop their signed-in state.
            _browserEvents.RaiseCleared();
            _diag.Info("Browsing data cleared by user.");
            _notifier.Show("Browsing data cleared. You are signed out of all portals.");
        }
        catch (Exception ex)
        {
            // The failure is logged as an error, and the user gets an alert rather than the toast.
            _diag.Error("Clearing browsing data failed", ex);
            await Dialogs.AlertAsync("Clear browsing data", "Browsing data could not be cleared. Restart One Stop App and try again.");
        }
    }

    private async Task CopyDiagnosticsAsync()
    {
        // Each recent entry becomes one line: a round-trip ISO 8601 timestamp, the level in
        // brackets, then the message.
        var lines = _diag.Recent.Select(e => $"{e.Timestamp:O} [{e.Level}] {e.Message}");
        // A header line with version, platform and catalog comes first. With no recent entries,
        // the report is the header plus a trailing newline.
        var report = string.Join(
            Environment.NewLine,
            $"One Stop App {CurrentVersion} · {Platform} · catalog {CatalogVersion}",
            string.Join(Environment.NewLine, lines));
        await Clipboard.Default.SetTextAsync(report);
        _notifier.Show("Diagnostics copied. They contain no passwords or student records.");
    }

    /// <summary>
    /// Only the three guarded commands need re-querying. The casts hold because each was
    /// constructed as a Command.
    /// </summary>
    private void RefreshCommands()
    {
        ((Command)CheckCommand).ChangeCanExecute();
        ((Command)DownloadCommand).ChangeCanExecute();
        ((Command)InstallCommand).ChangeCanExecute();
    }
}
