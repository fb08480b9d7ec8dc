/*
 * The rules the app's jobs rest on: the sidebar's collapse rule across the 900 px breakpoint, the
 * portal view's handling of each navigation decision and of unreachable pages, the update banner,
 * the settings screen's status text for each check result, and download then install through
 * the host's installer until a later check retires the download.
 */
using MIRALOR.OneStop.App.Services;
using MIRALOR.OneStop.App.ViewModels;
using MIRALOR.OneStop.Core.Catalog;
using MIRALOR.OneStop.Core.Diagnostics;
using MIRALOR.OneStop.Core.Navigation;
using MIRALOR.OneStop.Core.Services;
using MIRALOR.OneStop.Core.Updates;
using MIRALOR.OneStop.Core.Versioning;

namespace MIRALOR.OneStop.App.Tests;

public class AppRuleTests
{
    [Fact]
    public void Sidebar_CollapsesBelow900_ExpandsOnlyForTheNarrowSpell_AndWideRestoresTheSavedChoice()
    {
        // Trace: 900 counts as wide, so the sidebar stays expanded, and 899 collapses it. An
        // expansion made while narrow holds at 850 and is not saved. Widening to 1280 restores the
        // saved choice, which is none, so the sidebar is expanded. Narrowing to 800 collapses it
        // again because the earlier expansion only lasted for that narrow spell.
        using var s = new Session();
        Assert.Contains(Session.ExpandedSidebar, s.Do("resize 900"));
        Assert.DoesNotContain(Session.ExpandedSidebar, s.Do("resize 899"));
        Assert.Contains(Session.ExpandedSidebar, s.Do("click Expand navigation"));
        Assert.Contains(Session.ExpandedSidebar, s.Do("resize 850"));
        Assert.Null(s.Preference("ui.sidebarCollapsed"));
        Assert.Contains(Session.ExpandedSidebar, s.Do("resize 1280"));
        Assert.DoesNotContain(Session.ExpandedSidebar, s.Do("resize 800"));
    }

    [Fact]
    public void PortalLinks_SignInHandedOut_MailAsked_OtherSchemesRefused_UntrustedHostNamed_AllowedPopupsReplayedInPlace()
    {
        using var s = new Session(localPortal: true);
        s.Do("click Student Portal");
        s.WaitFor("web page: Portal Home");

        // The Google sign-in link is handed to the system browser with a notice instead of loading
        // in the portal.
        Assert.Contains("This sign-in or page opened in your web browser.", s.Do("follow Sign in with Google"));
        Assert.Contains("system browser opens: https://accounts.google.com/signin", s.App.Reports);

        Assert.Contains("This link goes to mailto:", s.Do("follow Email"));
        s.Do("answer Stay here");

        // The ftp link is refused silently: no dialog, the page stays, and the check below finds
        // no launch for ftp or mailto.
        var screen = s.Do("follow Files");
        Assert.DoesNotContain("---- Dialog", screen);
        Assert.Contains("web page: Portal Home", screen);
        Assert.DoesNotContain(s.App.Reports, r => r.Contains("ftp:") || r.Contains("mailto:"));

        s.Do("follow Secure");
        // The Secure link goes to the session's self-signed HTTPS server, so the handshake fails
        // and the overlay names localhost.
        Assert.Contains("The security certificate for localhost could not be verified", s.WaitFor("Connection not trusted"));

        s.Do("follow Grades in new window");
        // A target=_blank link to an allowed host requests a popup, which is loaded in place in
        // the same view.
        Assert.Contains("web page: Grades", s.WaitFor("web page: Grades"));
    }

    [Fact]
    public void Portal_UnreachableCampusHost_AndDeadPublicHost_ShowTheirOwnOverlays()
    {
        // Without localPortal, the catalog's own addresses are used. The long waits allow for
        // failing lookups and the engine's 20-second request timeout.
        using var s = new Session();
        s.Do("click Learning Hub");
        var campus = s.WaitFor("Campus network required", 20);
        Assert.Contains("Campus network required", campus);
        // The campus overlay offers no "Open in browser", unlike the dead public host below.
        Assert.DoesNotContain("[Open in browser]", campus);

        s.Do("click Student Portal");
        var dead = s.WaitFor("Page couldn't be loaded", 40);
        Assert.Contains("Page couldn't be loaded", dead);
        Assert.Contains("[Retry]  [Open in browser]", dead);
    }

    [Fact]
    public async Task UpdateAvailable_RaisesTheBanner_WhichOpensSettingsAndClears()
    {
        using var s = new Session();
        var sp = s.App.Services;
        // The shell view model is built on the loop around a coordinator whose check always finds
        // 1.1.0. WaitUntilSettled lets the banner update posted to the loop land before the
        // assertion.
        var updates = Coordinator(sp, UpdateCheckStatus.UpdateAvailable);
        var shell = s.App.Loop.Invoke(() => new ShellViewModel(sp.GetRequiredService<IPortalCatalogService>(),
            sp.GetRequiredService<INavigationService>(), sp.GetRequiredService<AppPreferences>(), updates));
        await updates.CheckNowAsync();
        s.App.WaitUntilSettled();
        Assert.Equal("One Stop App 1.1.0 is available.", shell.UpdateBanner);

        // The banner's command both clears the banner and navigates to the settings entry.
        s.App.Loop.Invoke(() => shell.OpenSettingsFromBannerCommand.Execute(null));
        Assert.Null(shell.UpdateBanner);
        Assert.Equal("settings", sp.GetRequiredService<INavigationService>().Current.Id);
    }

    /// <summary>
    /// Each status maps to its own text. Failed shows the service's error when there is one and a
    /// general message when it is null, and the version comes from the 1.1.0 manifest.
    /// </summary>
    [Theory]
    [InlineData(UpdateCheckStatus.UpToDate, null, "You have the latest version.")]
    [InlineData(UpdateCheckStatus.UpdateAvailable, null, "Version 1.1.0 is available.")]
    [InlineData(UpdateCheckStatus.NoPackageForPlatform, null, "Version 1.1.0 is not yet available for this computer.")]
    [InlineData(UpdateCheckStatus.NotConfigured, null, "Automatic updates are not configured for this build.")]
    [InlineData(UpdateCheckStatus.Failed, "The update signature is not valid.", "The update signature is not valid.")]
    [InlineData(UpdateCheckStatus.Failed, null, "Update check failed. You can keep using the current version.")]
    public void SettingsStatus_NamesEachCheckResult(UpdateCheckStatus status, string? error, string expected)
    {
        using var s = new Session();
        var vm = Settings(s, Coordinator(s.App.Services, status, error));
        s.App.Loop.Invoke(() => vm.CheckCommand.Execute(null));
        s.App.WaitUntilSettled();
        Assert.Equal(expected, vm.UpdateStatus);
    }

    [Fact]
    public void Download_ThenInstall_HandsTheVerifiedPackageToTheInstaller_UntilANewCheckRetiresIt()
    {
        using var s = new Session();
        // FixedUpdates writes a.dmg itself and never fetches Url, so the empty Sha256 and the
        // localhost address are never used for a transfer.
        var package = new UpdatePackage { Os = "linux", Arch = "x64", Format = "dmg", Url = new Uri("https://localhost/a.dmg"), Sha256 = "" };
        var updates = Coordinator(s.App.Services, UpdateCheckStatus.UpdateAvailable, package: package);
        var vm = Settings(s, updates);
        s.App.Loop.Invoke(() => vm.CheckCommand.Execute(null));
        s.App.WaitUntilSettled();
        s.App.Loop.Invoke(() => vm.DownloadCommand.Execute(null));
        s.App.WaitUntilSettled();
        Assert.Equal("Version 1.1.0 is downloaded and verified. Ready to install.", vm.UpdateStatus);

        s.App.Loop.Invoke(() => vm.InstallCommand.Execute(null));
        s.App.WaitUntilSettled();
        // The install asks for confirmation first; the host's installer then reports a path under
        // the data directory ending in a.dmg.
        s.Do("answer Install");
        Assert.Contains(s.App.Reports, r => r.StartsWith("installer opens: " + s.DataDir) && r.EndsWith("a.dmg"));

        ((FixedUpdates)updates.Service).Result = new UpdateCheckResult(UpdateCheckStatus.UpToDate, new UpdateManifest { Channel = "stable", Version = "1.0.0" });
        // A new check that finds the app up to date retires the downloaded package, so CanInstall
        // turns false.
        s.App.Loop.Invoke(() => vm.CheckCommand.Execute(null));
        s.App.WaitUntilSettled();
        Assert.Equal(("You have the latest version.", false), (vm.UpdateStatus, vm.CanInstall));
    }

    /// <summary>
    /// The view model is built on the loop from the app's own services, except for the coordinator
    /// the test passes in.
    /// </summary>
    private static SettingsViewModel Settings(Session s, UpdateCoordinator updates)
    {
        var sp = s.App.Services;
        return s.App.Loop.Invoke(() => new SettingsViewModel(sp.GetRequiredService<AppPreferences>(),
            updates, sp.GetRequiredService<AppConfiguration>(), sp.GetRequiredService<IBrowserDataService>(),
            sp.GetRequiredService<BrowserDataEvents>(), sp.GetRequiredService<IDiagnosticsService>(), sp.GetRequiredService<Notifier>()));
    }

    /// <summary>
    /// Every check made through this coordinator returns the given status with a 1.1.0 manifest,
    /// the optional package and error. The installer, preferences and diagnostics are the app's
    /// own.
    /// </summary>
    private static UpdateCoordinator Coordinator(IServiceProvider sp, UpdateCheckStatus status, string? error = null,
        UpdatePackage? package = null) => new(
        new FixedUpdates(new UpdateCheckResult(status, new UpdateManifest { Channel = "stable", Version = "1.1.0" }, package, error)),
        sp.GetRequiredService<IUpdateInstaller>(), sp.GetRequiredService<AppPreferences>(), sp.GetRequiredService<IDiagnosticsService>());

    /// <summary>An update service whose every check ends with the given result.</summary>
    private sealed class FixedUpdates(UpdateCheckResult result) : IUpdateService
    {
        /// <summary>
        /// Settable so a test can change what later checks return. CheckAsync records each result
        /// as LastResult, and IsCheckDue always answers true.
        /// </summary>
        public UpdateCheckResult Result { get; set; } = result;
        public SemanticVersion CurrentVersion => new(1, 0, 0);
        public UpdateCheckResult? LastResult { get; private set; }
        public bool IsCheckDue() => true;
        public Task<UpdateCheckResult> CheckAsync(string? channel = null, CancellationToken ct = default) => Task.FromResult(LastResult = Result);
        public Task<DownloadedUpdate> DownloadAsync(UpdateCheckResult r, string destinationDirectory,
            IProgress<DownloadProgress>? progress = null, CancellationToken ct = default)
        {
            // Creates the destination directory if it is missing and writes a small file named
            // a.dmg. It returns that path with the result's manifest and package, which must not
            // be null.
            var path = Path.Combine(Directory.CreateDirectory(destinationDirectory).FullName, "a.dmg");
            File.WriteAllText(path, "package");
            return Task.FromResult(new DownloadedUpdate(r.Manifest!, r.Package!, path));
        }
    }
}
