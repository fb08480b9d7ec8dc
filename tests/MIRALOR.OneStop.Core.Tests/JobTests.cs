/*
 * One test per Core library job (C1..C9 in JOBS.md), each through the public calls the app makes.
 */
using System.Net;
using System.Net.Sockets;
using MIRALOR.OneStop.Core.Catalog;
using MIRALOR.OneStop.Core.Diagnostics;
using MIRALOR.OneStop.Core.Models;
using MIRALOR.OneStop.Core.Navigation;
using MIRALOR.OneStop.Core.Services;
using MIRALOR.OneStop.Core.Updates;

namespace MIRALOR.OneStop.Core.Tests;

public class JobTests
{
    [Fact]
    public async Task C1_catalog_loads_and_finds_entries()
    {
        // Samples lists lms, lib and ext in that order, with lib as the default.
        var service = await Samples.LoadCatalog();

        Assert.Equal(["lms", "lib", "ext"], service.Entries.Select(e => e.Id));
        Assert.Equal("lib", service.DefaultEntry.Id);
        // Find ignores case, since "LIB" finds lib, and an unknown id gives null.
        Assert.Equal(NetworkType.CampusVpn, service.Find("LIB")!.Network);
        Assert.Equal(PortalKind.External, service.Find("ext")!.Kind);
        Assert.Null(service.Find("nope"));
        Assert.Equal("2025.1", service.Catalog.CatalogVersion);
        Assert.Equal(["login.harbor.edu", "sso.local"], service.Catalog.AuthHosts);
        Assert.All(["localhost", "intranet", "printer.local", "10.1.2.3", "172.16.0.1", "192.168.0.9", "[fd00::1]"],
            h => Assert.True(PortalCatalogService.IsPrivateHost(h), h));
        Assert.All(["lms.harbor.edu", "8.8.8.8", "172.32.0.1", "[2001:db8::1]"],
            h => Assert.False(PortalCatalogService.IsPrivateHost(h), h));
    }

    [Fact]
    public async Task C2_config_files_load_and_empty_is_refused()
    {
        // Property names match without regard to case, as "Vision" shows.
        var mv = await ConfigLoader.LoadAsync<MissionVisionContent>(Samples.Stream(
            """{ "Vision": "V", "coreValues": { "heading": "Values", "items": ["A"] }, "goals": [{ "title": "G", "text": "T" }], "approved": true }"""));
        var hotlines = await ConfigLoader.LoadAsync<HotlineDirectory>(Samples.Stream(
            """{ "verifiedOn": "2025", "hotlines": [{ "name": "Clinic", "numbers": ["111", "222"], "verified": true }] }"""));
        var updates = await ConfigLoader.LoadAsync<UpdateOptions>(Samples.Stream(
            """{ "channels": { "stable": "https://u.harbor.edu/s.json" }, "publicKeyPem": "PEM", "checkIntervalHours": 6 }"""));

        Assert.Equal(("V", "Values", "G", true), (mv.Vision, mv.CoreValues!.Heading, mv.Goals[0].Title, mv.Approved));
        Assert.Equal(["111", "222"], hotlines.Hotlines[0].Numbers);
        Assert.True(updates.IsConfigured);
        Assert.Equal((6d, "stable"), (updates.CheckIntervalHours, updates.DefaultChannel));
        // A JSON null document is refused with InvalidDataException instead of coming back as
        // null.
        await Assert.ThrowsAsync<InvalidDataException>(() => ConfigLoader.LoadAsync<HotlineDirectory>(Samples.Stream("null")));
    }

    [Fact]
    public async Task C3_policy_allows_every_in_app_entry_its_own_address()
    {
        var service = await Samples.LoadCatalog();
        var policy = new NavigationPolicy(service.Catalog);

        // Only InApp entries are checked, each against its own URL.
        Assert.All(service.Entries.Where(e => e.Kind == PortalKind.InApp),
            e => Assert.Equal(NavigationAction.Allow, policy.Evaluate(e, e.Url!).Action));
    }

    [Fact]
    public async Task C4_navigation_switches_section()
    {
        var nav = new NavigationService(await Samples.LoadCatalog());
        SectionChangedEventArgs? change = null;
        nav.SectionChanged += (_, e) => change = e;

        // Navigation starts on the default entry lib, so the event reports lib as Previous and lms
        // as Current.
        Assert.True(nav.NavigateTo("lms"));
        Assert.Equal(("lib", "lms", "lms"), (change!.Previous!.Id, change.Current.Id, nav.Current.Id));
    }

    [Fact]
    public void C5_preferences_are_stored_as_text_and_announced()
    {
        var store = new InMemoryPreferencesService();
        var prefs = new AppPreferences(store);
        var changed = new List<string>();
        prefs.Changed += (_, key) => changed.Add(key);

        // Each setter raises Changed once with its key, in the order the values were set.
        prefs.Theme = ThemePreference.Dark;
        prefs.SidebarCollapsed = true;
        prefs.AutoCheckForUpdates = false;
        prefs.UpdateChannel = "beta";
        prefs.LastUpdateCheckUtc = new DateTimeOffset(2025, 1, 2, 8, 0, 0, TimeSpan.FromHours(8));

        // A second AppPreferences over the same store reads back every typed value from the stored
        // text.
        var fresh = new AppPreferences(store);
        Assert.Equal((ThemePreference.Dark, true, false, "beta"),
            (fresh.Theme, fresh.SidebarCollapsed, fresh.AutoCheckForUpdates, fresh.UpdateChannel));
        // The timestamp is stored in UTC in round-trip form, so 08:00 at +08:00 becomes 00:00 at
        // +00:00.
        Assert.Equal("2025-01-02T00:00:00.0000000+00:00", store.GetString(AppPreferences.LastCheckKey));
        Assert.Equal([AppPreferences.ThemeKey, AppPreferences.SidebarCollapsedKey, AppPreferences.AutoCheckKey,
            AppPreferences.ChannelKey, AppPreferences.LastCheckKey], changed);
        // Setting the channel to null removes the key from the store.
        prefs.UpdateChannel = null;
        Assert.Null(store.GetString(AppPreferences.ChannelKey));
    }

    [Fact]
    public async Task C6_probe_reports_open_and_closed_ports()
    {
        // Port 0 gets a free port, and the same URL is probed while listening and again after
        // Stop.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        var url = new Uri($"https://127.0.0.1:{port}/");
        try
        {
            Assert.Equal(ReachabilityResult.Reachable, await TcpProbe.ProbeAsync(url, TimeSpan.FromSeconds(5)));
        }
        finally
        {
            listener.Stop();
        }
        // With the listener stopped, the connection is refused and the probe reports Unreachable
        // within the 5 s limit.
        Assert.Equal(ReachabilityResult.Unreachable, await TcpProbe.ProbeAsync(url, TimeSpan.FromSeconds(5)));
    }

    [Fact]
    public async Task C7_check_finds_signed_update_for_platform()
    {
        using var rig = new UpdateRig();
        rig.Publish(UpdateRig.Manifest());
        var service = rig.Service();

        // The check picks the macos arm64 dmg package for version 1.1.0 from the signed manifest.
        var result = await service.CheckAsync("stable");

        Assert.Equal(UpdateCheckStatus.UpdateAvailable, result.Status);
        Assert.Equal("1.1.0", result.AvailableVersion!.ToString());
        Assert.Equal(("macos", "arm64", "dmg"), (result.Package!.Os, result.Package.Arch, result.Package.Format));
        Assert.Same(result, service.LastResult);
        // The check stamps the rig clock's time into preferences, so a check right after it is not
        // due.
        Assert.Equal(rig.Clock.Now, rig.Prefs.LastUpdateCheckUtc);
        Assert.False(service.IsCheckDue());
    }

    [Fact]
    public async Task C8_download_writes_verified_package()
    {
        using var rig = new UpdateRig();
        rig.Publish(UpdateRig.Manifest());
        var service = rig.Service();
        var destination = Path.Combine(rig.Dir, "downloads");

        // The check without a channel uses the default one, and its result feeds the download.
        var update = await service.DownloadAsync(await service.CheckAsync(), destination);

        // The file is named from the version, system, architecture and format.
        Assert.Equal(Path.Combine(destination, "MIRALOR-OneStop-1.1.0-macos-arm64.dmg"), update.FilePath);
        Assert.Equal(UpdateRig.PackageBytes, File.ReadAllBytes(update.FilePath));
        // The downloads folder holds only the package afterwards.
        Assert.Single(Directory.GetFiles(destination));
    }

    [Fact]
    public void C9_diagnostics_write_log_file_and_recent()
    {
        var dir = Directory.CreateTempSubdirectory("onestop-tests-").FullName;
        try
        {
            // The log lives in logs/onestop.log under the given folder, one line per entry.
            var log = new DiagnosticsService(Path.Combine(dir, "logs"));
            log.Info("started");
            log.Warn("slow", new TimeoutException("late"));
            log.Error("failed");

            Assert.Equal(Path.Combine(dir, "logs", "onestop.log"), log.LogFilePath);
            Assert.Equal([DiagnosticLevel.Info, DiagnosticLevel.Warn, DiagnosticLevel.Error], log.Recent.Select(e => e.Level));
            var lines = File.ReadAllLines(log.LogFilePath!);
            Assert.Equal(3, lines.Length);
            // A warning with an exception ends with the exception type and message in parentheses.
            Assert.EndsWith("[Warn] slow (TimeoutException: late)", lines[1]);
        }
        finally
        {
            Directory.Delete(dir, recursive: true);
        }
    }
}
