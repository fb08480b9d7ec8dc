/*
 * One test for each of the app's jobs (A1–A11), through the app as the host in stubs/ starts it:
 * clicks and dialogs as a user gives them, and what the screen then shows.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using MIRALOR.OneStop.App.Controls;
using MIRALOR.OneStop.App.Views;

namespace MIRALOR.OneStop.App.Tests;

public class AppJobTests
{
    [Fact]
    public void A1_Start_ShowsTheWindowFromPackageConfig_AppliesSavedTheme_AndLogsLostErrors()
    {
        // The saved theme is written to preferences.json before the host starts, so the
        // UserAppTheme assertion below checks that the app applies the saved choice at start-up.
        using var s = new Session(new() { ["ui.theme"] = "Dark" });
        var screen = s.App.Screen();
        // The screen text opens with the window's title line, and "Our Vision" shows that the
        // start page is Mission & Vision.
        Assert.StartsWith("==== One Stop App", screen);
        Assert.IsType<MainPage>(s.App.Window.Page);
        Assert.Contains("Our Vision", screen);
        Assert.Equal(AppTheme.Dark, Application.Current!.UserAppTheme);

        // The faulted task is only reported once the GC finalizes it, and finalization timing is
        // not fixed. The loop therefore forces collections up to 20 times, about a second of
        // sleeps in all, until the app's handler has logged it.
        LoseAFaultedTask();
        for (var i = 0; i < 20 && !s.Log.Contains("Unobserved task exception"); i++)
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
            Thread.Sleep(50);
        }
        Assert.Contains("Unobserved task exception", s.Log);
    }

    /// <summary>
    /// NoInlining keeps the task reference in this method's own frame. Once the method returns, the
    /// task is unreachable and can be finalized; inlined into the test, the JIT could keep it alive
    /// there.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void LoseAFaultedTask()
    {
        // Waiting on the AsyncWaitHandle lets the task finish without observing its exception.
        // Wait() or Result would rethrow it and mark it observed, and then nothing would be
        // logged.
        var task = Task.Run(() => throw new InvalidOperationException("lost"));
        ((IAsyncResult)task).AsyncWaitHandle.WaitOne();
    }

    [Fact]
    public void A2_Sidebar_SelectionFollowsNavigation_AndTheToggleIsSaved()
    {
        using var s = new Session();
        // The trailing bar marks the selected sidebar entry; after the click it must move to
        // Hotlines and leave Mission & Vision.
        Assert.Contains("[Mission & Vision]  ▌", s.App.Screen());
        var screen = s.Do("click Hotlines");
        Assert.Contains("[Hotlines]  ▌", screen);
        Assert.DoesNotContain("[Mission & Vision]  ▌", screen);

        // Collapsing hides the sidebar's version line, and the choice is saved as the string
        // "true".
        Assert.DoesNotContain(Session.ExpandedSidebar, s.Do("click Collapse navigation"));
        Assert.Equal("true", s.Preference("ui.sidebarCollapsed"));
        Assert.Contains(Session.ExpandedSidebar, s.Do("click Expand navigation"));
    }

    [Fact]
    public void A3_Sections_AreShownCached_AndClearingBrowserDataRebuildsPortals()
    {
        // localPortal points Student Portal at the local test site so its pages load without a
        // network.
        using var s = new Session(localPortal: true);
        Assert.Contains("Emergency & campus hotlines", s.Do("click Hotlines"));
        Assert.Contains("Appearance", s.Do("click Settings"));
        // Campus Wi-Fi is an external entry. It opens the system browser and shows a notice, while
        // the screen stays on Settings, as the "Appearance" check on the same screen shows.
        var wifi = s.Do("click Campus Wi-Fi");
        Assert.Contains("system browser opens: https://wifi.miralor.example/eduroam", s.App.Reports);
        Assert.Contains("Campus Wi-Fi (eduroam) opened in your web browser.", wifi);
        Assert.Contains("Appearance", wifi);

        s.Do("click Student Portal");
        s.WaitFor("web page: Portal Home");
        s.Do("follow Grades");
        s.WaitFor("web page: Grades");
        s.Do("click Hotlines");
        // Going to Hotlines and back still shows Grades, so the portal view is kept between visits
        // rather than rebuilt at its start URL.
        Assert.Contains("web page: Grades", s.Do("click Student Portal"));

        // The view is fetched on the loop's thread because the visual tree belongs to it. After
        // the data is cleared, its Handler is null and the next visit starts again at Portal Home,
        // which shows a new view replaced the old one.
        var oldBrowser = s.App.Loop.Invoke(() => s.App.Window.Page!.GetVisualTreeDescendants().OfType<PortalWebView>().Single());
        s.Do("click Settings");
        s.Do("click Clear browsing data");
        s.Do("answer Clear data");
        Assert.Null(oldBrowser.Handler);
        s.Do("click Student Portal");
        Assert.Contains("web page: Portal Home", s.WaitFor("web page: Portal Home"));
    }

    [Fact]
    public void A4_ExternalEntry_OpensInTheSystemBrowserWithANotice()
    {
        using var s = new Session();
        var screen = s.Do("click MIRALOR Website");
        Assert.Contains("system browser opens: https://www.miralor.example/", s.App.Reports);
        Assert.Contains("MIRALOR Website opened in your web browser.", screen);
        Assert.Contains("Our Vision", screen);

        // SetDefault is not public, so it is called through reflection to install NoBrowser as the
        // launcher. From then on every open reports false, and the app must show its failure
        // notice.
        typeof(Launcher).GetMethod("SetDefault", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [new NoBrowser()]);
        Assert.Contains("Your web browser could not be opened.", s.Do("click MIRALOR Website"));
    }

    /// <summary>A system where no application takes the address.</summary>
    private sealed class NoBrowser : ILauncher
    {
        public Task<bool> CanOpenAsync(string uri) => Task.FromResult(false);
        public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(false);
        /// <summary>
        /// Every member answers false whatever the input, so the app cannot tell a refused launch
        /// from a missing browser.
        /// </summary>
        public Task<bool> OpenAsync(string uri) => Task.FromResult(false);
        public Task<bool> OpenAsync(Uri uri) => Task.FromResult(false);
        public Task<bool> OpenAsync(OpenFileRequest request) => Task.FromResult(false);
        public Task<bool> TryOpenAsync(string uri) => Task.FromResult(false);
        public Task<bool> TryOpenAsync(Uri uri) => Task.FromResult(false);
    }

    [Fact]
    public void A5_MenuBar_GoesToEntries_AndActsOnTheView()
    {
        using var s = new Session();
        var screen = s.App.Screen();
        // The Go menu lists every catalog entry in sidebar order, then Settings.
        Assert.Contains("Menu Go: Mission & Vision | Student Portal | Learning Hub (LMS) | Library (Koha) | MIRALOR Website | Campus Wi-Fi (eduroam) | Hotlines | Settings", screen);
        Assert.Contains("Menu View: Back | Forward | Reload | Portal Home | Open in Browser |  | Toggle Sidebar", screen);
        // The first Go item, Mission & Vision, must carry Ctrl+1 as its first accelerator.
        var first = (MenuFlyoutItem)s.App.Window.Page!.MenuBarItems[0][0];
        Assert.Equal(("1", KeyboardAcceleratorModifiers.Ctrl), (first.KeyboardAccelerators[0].Key, first.KeyboardAccelerators[0].Modifiers));

        // "Go > Hotlines" names a menu and its item for the host's click command.
        Assert.Contains("Emergency & campus hotlines", s.Do("click Go > Hotlines"));
        Assert.DoesNotContain(Session.ExpandedSidebar, s.Do("click View > Toggle Sidebar"));
    }

    [Fact]
    public void A6_Toast_ShowsTheNotice_ThenFadesAway()
    {
        using var s = new Session();
        s.Do("click Hotlines");
        Assert.Contains("National emergency: 911 copied.", s.Do("click 911"));
        // The notice must be gone after 4 seconds, so the toast's show-and-fade time has to fit
        // within that.
        Thread.Sleep(4000);
        Assert.DoesNotContain("911 copied", s.App.Screen());
    }

    [Fact]
    public void A7_MissionVision_ShowsContentAndNotice_AndQuickAccessNavigates()
    {
        using var s = new Session();
        var screen = s.App.Screen();
        Assert.Contains("awaiting approval", screen);
        Assert.Contains("Our Mission", screen);
        Assert.Contains("Opens in browser", screen);
        // The quick-access button navigates in the app and moves the sidebar selection to Student
        // Portal.
        Assert.Contains("[Student Portal]  ▌", s.Do("click Open Student Portal"));
    }

    [Fact]
    public void A8_Hotlines_ShowTheDirectory_AndANumberIsCopied()
    {
        using var s = new Session();
        var screen = s.Do("click Hotlines");
        Assert.Contains("Verified 2026-11 by the Digital Transformation Office", screen);
        // A number shows as a bracketed button, and an entry without verification carries "Not yet
        // verified.".
        Assert.Contains("[(000) 555-0100]", screen);
        Assert.Contains("Not yet verified.", screen);
        s.Do("click (000) 555-0110");
        // Clicking a number copies it; the host reports each clipboard write.
        Assert.Contains("clipboard: (000) 555-0110", s.App.Reports);
    }

    [Fact]
    public void A9_PortalBrowser_LoadsAllowedPages_AsksBeforeLeaving_AndShowsSignIn()
    {
        using var s = new Session(localPortal: true);
        s.Do("click Student Portal");
        // The local site is plain HTTP, which the catalog allows for this entry, so the page loads
        // with a "Not encrypted" mark.
        Assert.Contains("Not encrypted", s.WaitFor("web page: Portal Home"));

        s.Do("follow Partner");
        // Partner's host is not in allowedHosts, so the leave dialog asks first and names the
        // host.
        Assert.Contains("This link goes to elsewhere.example.org", s.WaitFor("Leaving One Stop App"));
        s.Do("answer Stay here");
        s.Do("follow Partner");
        s.WaitFor("Leaving One Stop App");
        s.Do("answer Open in browser");
        // Exactly one report shows that "Stay here" opened nothing and "Open in browser" opened
        // the page once.
        Assert.Equal(["system browser opens: https://elsewhere.example.org/"], s.App.Reports.Where(r => r.Contains("elsewhere")));

        s.Do("follow Records");
        // /locked answers 401, which the engine raises as an HTTP error. Going back must clear the
        // sign-in overlay along with returning to Portal Home.
        Assert.Contains("Sign-in required (HTTP 401)", s.WaitFor("HTTP 401"));
        var back = s.Do("click Back");
        Assert.Contains("web page: Portal Home", back);
        Assert.DoesNotContain("HTTP 401", back);
    }

    [Fact]
    public void A10_Settings_ThemeChannelAutoCheckStatusDiagnosticsAndClearing()
    {
        // The update config gives two channels on .invalid hosts, so "pilot" can be picked without
        // any update server being reached.
        using var s = new Session(updateConfig: """{ "channels": { "stable": "https://updates.invalid/stable.json", "pilot": "https://updates.invalid/pilot.json" } }""");
        s.Do("click Settings");
        s.Do("click Dark");
        Assert.Equal((AppTheme.Dark, "Dark"), (Application.Current!.UserAppTheme, s.Preference("ui.theme")));
        s.Do("pick pilot");
        Assert.Equal("pilot", s.Preference("updates.channel"));
        // Auto-check starts on, so one click saves "false".
        s.Do("click Check for updates automatically");
        Assert.Equal("false", s.Preference("updates.autoCheck"));
        Assert.Contains("Automatic updates are not configured for this build.", s.Do("click Check for updates"));

        s.Do("click Copy diagnostics");
        // The copied diagnostics start with the app name and version and include the catalog
        // version.
        Assert.Contains(s.App.Reports, r => r.StartsWith("clipboard: One Stop App 1.0.0") && r.Contains("catalog 2026.12-1"));
        Assert.Contains("---- Dialog: Clear browsing data", s.Do("click Clear browsing data"));
        Assert.Contains("Browsing data cleared.", s.Do("answer Clear data"));

        // A second SettingsView is built and its Light command run on the loop thread. This shows
        // that a new view's command writes the same saved preference the first view used.
        var light = s.App.Loop.Invoke(() => ((Layout)new SettingsView().Content).OfType<Button>().First(b => b.Text == "Light"));
        s.App.Loop.Invoke(() => light.Command.Execute(light.CommandParameter));
        Assert.Equal("Light", s.Preference("ui.theme"));
    }

    [Fact]
    public void A11_UpdateCoordinator_ChecksWhenTheWindowIsCreated_OnlyWithAutoCheckOn()
    {
        // With default preferences, creating the window runs a check that records lastCheckUtc.
        // With autoCheck "false", no check runs and the key never appears. Each session is
        // disposed before the next one starts.
        using (var on = new Session())
            Assert.NotNull(on.Preference("updates.lastCheckUtc"));
        using (var off = new Session(new() { ["updates.autoCheck"] = "false" }))
            Assert.Null(off.Preference("updates.lastCheckUtc"));
    }
}
