/*
 * Hosts one portal entry in an embedded web view, sends every navigation through the navigation
 * policy, and layers loading, error and access overlays over the page. Nothing loads until
 * Activate is called. StartAsync then checks network access, probes campus-only hosts, and only
 * after that sets the browser source. Navigating events are allowed, sent to the system browser,
 * or turned into a confirmation prompt, while Navigated events refresh the host and security
 * display and map each result to an overlay. A single one-shot timer is restarted by ShowLoading
 * and stopped by HideLoading, so every path that hides the loading bar also cancels the timeout.
 */
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Storage;

using MIRALOR.OneStop.App.Services;
using MIRALOR.OneStop.Core.Diagnostics;
using MIRALOR.OneStop.Core.Models;
using MIRALOR.OneStop.Core.Navigation;
using MIRALOR.OneStop.Core.Services;


namespace MIRALOR.OneStop.App.Views;

/// <summary>
/// One tile's browsing page: chrome (back/forward, refresh, home, host + security
/// indicator, open-externally), the <see cref="MIRALOR.OneStop.App.Controls.PortalWebView"/>,
/// plus loading / timeout / error / not-trusted overlays.
/// </summary>
public partial class PortalBrowserView : ContentView
{
    /// <summary>
    /// Measured from the most recent ShowLoading call, not from the first request, because each
    /// allowed navigation restarts the timer.
    /// </summary>
    static readonly TimeSpan LoadTimeout = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Used only for the campus reachability probe in StartAsync, so an off-campus check fails fast
    /// instead of waiting out the full page timeout.
    /// </summary>
    static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(4);

    const string LockIcon = "M18 8h-1V6c0-2.76-2.24-5-5-5S7 3.24 7 6v2H6c-1.1 0-2 .9-2 2v10c0 1.1.9 2 2 2h12c1.1 0 2-.9 2-2V10c0-1.1-.9-2-2-2zm-6 9c-1.1 0-2-.9-2-2s.9-2 2-2 2 .9 2 2-.9 2-2 2zm3.1-9H8.9V6c0-1.71 1.39-3.1 3.1-3.1 1.71 0 3.1 1.39 3.1 3.1v2z";
    const string WarningIcon = "M1 21h22L12 2 1 21zm12-3h-2v-2h2v2zm0-4h-2v-4h2v4z";
    const string CloudOffIcon = "M19.35 10.04C18.67 6.59 15.64 4 12 4c-1.48 0-2.85.43-4.01 1.17l1.46 1.46C10.21 6.23 11.08 6 12 6c3.04 0 5.5 2.46 5.5 5.5v.5H19c1.66 0 3 1.34 3 3 0 1.13-.64 2.11-1.56 2.62l1.45 1.45C23.16 18.16 24 16.68 24 15c0-2.64-2.05-4.78-4.65-4.96zM3 5.27l2.75 2.74C2.56 8.15 0 10.77 0 14c0 3.31 2.69 6 6 6h11.73l2 2L21 20.73 4.27 4 3 5.27zM7.73 10l8 8H6c-2.21 0-4-1.79-4-4s1.79-4 4-4h1.73z";

    readonly PortalEntry _entry;
    readonly NavigationPolicy _policy;
    readonly IConnectivityService _connectivity;
    readonly IDiagnosticsService _diag;
    readonly Notifier _notifier;
    readonly IDispatcherTimer _timeout;

    /// <summary>
    /// Set once by Activate, so showing the tile again does not start a second load.
    /// </summary>
    bool _started;
    /// <summary>
    /// True while the leave-app prompt is open, so further blocked links are dropped instead of
    /// stacking dialogs.
    /// </summary>
    bool _confirming;
    /// <summary>
    /// The last page the web view reported as navigated. It stays null until the first navigation
    /// completes, and Reload and OpenInBrowserAsync fall back to the entry URL or a full restart
    /// while it is null.
    /// </summary>
    Uri? _currentUrl;
    /// <summary>The target of the latest allowed navigation, which the certificate message names.</summary>
    Uri? _pendingUrl;

    public PortalBrowserView(PortalEntry entry, NavigationPolicy policy,
        IConnectivityService connectivity, IDiagnosticsService diag, Notifier notifier)
    {
        InitializeComponent();

        _entry = entry;
        _policy = policy;
        _connectivity = connectivity;
        _diag = diag;
        _notifier = notifier;

        TitleLabel.Text = entry.DisplayName;
        SemanticProperties.SetDescription(Browser, $"{entry.DisplayName} web content");
        UpdateHostDisplay(entry.Url);

        // One-shot timer: it fires OnLoadTimedOut once unless HideLoading stops it first.
        _timeout = Dispatcher.CreateTimer();
        _timeout.Interval = LoadTimeout;
        _timeout.IsRepeating = false;
        _timeout.Tick += (_, _) => OnLoadTimedOut();

        Browser.Navigating += OnNavigating;
        Browser.Navigated += OnNavigated;
        // Popups never open a new window; HandleNavigationRequestAsync either replays them in this
        // view or hands them to the blocked-link flow.
        Browser.PopupRequested += (_, uri) => _ = HandleNavigationRequestAsync(uri, isPopup: true);
        Browser.HttpError += (_, status) => ShowAccessBanner(status);
        Browser.CertificateError += (_, _) => ShowError(
            LockIcon,
            "Connection not trusted",
            $"The security certificate for {(_pendingUrl ?? _currentUrl ?? _entry.Url)?.Host} could not be verified, " +
            "so the page was not loaded. Please report this to the DTO help desk.",
            allowRetry: true);
        Browser.DownloadCompleted += (_, name) => _notifier.Show($"Downloaded “{name}” to your Downloads folder.");
        Browser.DownloadFailed += (_, name) => _notifier.Show($"Download of “{name}” failed.");

        // Connectivity changes while this tile is open retry it when the network returns.
        _connectivity.ConnectivityChanged += (_, _) => MainThread.BeginInvokeOnMainThread(() =>
        {
            // Retries only when an error is showing, the network is back and this tile is visible,
            // so hidden tiles and healthy pages are left alone.
            if (ErrorOverlay.IsVisible && _connectivity.HasNetworkAccess && IsVisible)
                _ = StartAsync();
        });
    }

    // Only load when the tile becomes visible - tiles stay mounted for instant switching,
    // but a portal that's never opened shouldn't burn network or a WebView.
    public void Activate()
    {
        if (_started)
            return;
        _started = true;
        _ = StartAsync();
    }

    public void GoBack()
    {
        if (Browser.CanGoBack) Browser.GoBack();
    }

    public void GoForward()
    {
        if (Browser.CanGoForward) Browser.GoForward();
    }

    public void Reload()
    {
        // Without a committed page or while an error is shown, a browser reload would have nothing
        // to reload, so the full start path runs again, including the offline check and the probe.
        if (ErrorOverlay.IsVisible || _currentUrl is null)
        {
            _ = StartAsync();
            return;
        }
        // Restarts the loading bar and the timeout before the reload so that a hung reload still
        // times out.
        ShowLoading();
        Browser.Reload();
    }

    public void GoHome() => _ = StartAsync();

    public async Task OpenInBrowserAsync()
    {
        var url = _currentUrl ?? _entry.Url;
        if (url is null)
            return;
        await Launcher.Default.OpenAsync(url);
    }

    async Task StartAsync()
    {
        // An entry without a URL leaves the view blank, and Activate has already marked it
        // started.
        if (_entry.Url is null)
            return;

        // Clears any earlier error and banner so a retry begins from a clean state.
        HideError();
        AccessBanner.IsVisible = false;
        ShowLoading();

        if (!_connectivity.HasNetworkAccess)
        {
            ShowOffline();
            return;
        }

        // Campus/VPN-only tiles get a reachability probe first so an off-campus user
        // sees an actionable message instead of a raw browser error page.
        if (_entry.Network == NetworkType.CampusVpn)
        {
            var probe = await _connectivity.ProbeAsync(_entry.Url, ProbeTimeout);
            // A probe result of NetworkUnavailable is reported as offline; every other non-reachable result
            // gets the campus-network message, and its result value is logged.
            if (probe == ReachabilityResult.NetworkUnavailable)
            {
                ShowOffline();
                return;
            }
            if (probe != ReachabilityResult.Reachable)
            {
                HideLoading();
                ShowError(
                    LockIcon,
                    "Campus network required",
                    $"{_entry.DisplayName} is only available on the Harborview College network or through the authorized VPN. " +
                    "Connect to campus Wi-Fi or the VPN, then select Retry.");
                _diag.Info($"{_entry.Id}: campus host unreachable ({probe})");
                return;
            }
        }

        Browser.Source = new UrlWebViewSource { Url = _entry.Url.AbsoluteUri };
    }

    void OnNavigating(object? sender, WebNavigatingEventArgs e)
    {
        // URLs that cannot be parsed as absolute are cancelled silently and never reach the
        // policy.
        if (!Uri.TryCreate(e.Url, UriKind.Absolute, out var uri))
        {
            e.Cancel = true;
            return;
        }

        var decision = _policy.Evaluate(_entry, uri);
        if (decision.Action == NavigationAction.Allow)
        {
            // Allowed navigations clear the access banner of the page before and restart the
            // loading bar and timeout, including link clicks inside the page.
            _pendingUrl = uri;
            AccessBanner.IsVisible = false;
            ShowLoading();
            return;
        }

        // Cancel synchronously while the event is still being raised; the follow-up runs as
        // fire-and-forget.
        e.Cancel = true;
        _diag.Info($"{_entry.Id}: navigation {decision.Action} - {decision.Reason} - {LogRedactor.RedactUrl(uri)}");
        _ = HandleBlockedAsync(uri, decision);
    }

    async Task HandleNavigationRequestAsync(Uri uri, bool isPopup)
    {
        var decision = _policy.Evaluate(_entry, uri);
        if (decision.Action == NavigationAction.Allow)
        {
            // Popup targets are foreign by definition - replay in-place only if allowed.
            Browser.Source = new UrlWebViewSource { Url = uri.AbsoluteUri };
            return;
        }

        _diag.Info($"{_entry.Id}: {(isPopup ? "popup" : "navigation")} {decision.Action} - {decision.Reason} - {LogRedactor.RedactUrl(uri)}");
        await HandleBlockedAsync(uri, decision);
    }

    async Task HandleBlockedAsync(Uri uri, NavigationDecision decision)
    {
        HideLoading();

        // Allow never reaches this method. OpenExternal goes straight to the system browser,
        // ConfirmExternal asks first, and Block is a refusal that leaves the page as it is.
        switch (decision.Action)
        {
            case NavigationAction.OpenExternal:
                if (await Launcher.Default.OpenAsync(uri))
                    _notifier.Show("This sign-in or page opened in your web browser.");
                break;

            case NavigationAction.ConfirmExternal:
                if (_confirming)
                    return; // a dialog is already up - don't stack prompts
                _confirming = true;
                try
                {
                    // Non-web schemes show only the scheme, for example "mailto:" for a mailto
                    // link, because such URIs carry no host.
                    var host = uri.Scheme is "http" or "https" ? uri.Host : $"{uri.Scheme}:";
                    var open = await Dialogs.ConfirmAsync(
                        "Leaving One Stop App",
                        $"This link goes to {host}, which is not an approved destination for {_entry.DisplayName}.\n\n" +
                        "Open it in your web browser?",
                        "Open in browser",
                        "Stay here");
                    if (open)
                        await Launcher.Default.OpenAsync(uri);
                }
                finally
                {
                    // Reset in finally so that a failed dialog or launch does not leave every
                    // later blocked link ignored.
                    _confirming = false;
                }
                break;

            case NavigationAction.Block:
                break;
        }
    }

    void OnNavigated(object? sender, WebNavigatedEventArgs e)
    {
        HideLoading();

        // Only parseable URLs update the current URL and the host display; otherwise the previous
        // values remain.
        if (Uri.TryCreate(e.Url, UriKind.Absolute, out var uri))
        {
            _currentUrl = uri;
            UpdateHostDisplay(uri);
        }

        // Refreshed after every navigation because the history changes with each one.
        BackButton.IsEnabled = Browser.CanGoBack;
        ForwardButton.IsEnabled = Browser.CanGoForward;

        switch (e.Result)
        {
            case WebNavigationResult.Success:
                HideError();
                break;

            case WebNavigationResult.Timeout:
                OnLoadTimedOut();
                break;

            case WebNavigationResult.Failure:
                // Keeps the error that is already showing, such as a certificate error raised for
                // this load, instead of replacing it with a generic failure.
                if (ErrorOverlay.IsVisible)
                    break; // the page that owns the overlay already explained itself
                if (!_connectivity.HasNetworkAccess)
                {
                    ShowOffline();
                }
                else
                {
                    ShowError(
                        CloudOffIcon,
                        "Page couldn't be loaded",
                        $"{_entry.DisplayName} did not respond. The service may be down or unavailable from your network.");
                }
                _diag.Warn($"{_entry.Id}: navigation failed - {LogRedactor.RedactUrl(uri)}");
                break;
        }
    }

    void OnLoadTimedOut()
    {
        HideLoading();
        ShowError(
            CloudOffIcon,
            "This is taking too long",
            $"{_entry.DisplayName} did not finish loading within {LoadTimeout.TotalSeconds:0} seconds.");
        _diag.Warn($"{_entry.Id}: load timed out");
    }

    void ShowOffline() => ShowError(
        CloudOffIcon,
        "You're offline",
        "Check your internet or campus network connection, then select Retry.");

    void ShowAccessBanner(int status)
    {
        // A 401 status gets the sign-in wording and the other branch gets the access-denied
        // wording. The banner sits above the page, so the page content stays visible.
        AccessBannerText.Text = status == 401
            ? $"Sign-in required (HTTP 401). Sign in to {_entry.DisplayName} using your university account."
            : "Access denied (HTTP 403). Your account may not have access, or you may need the campus network/VPN.";
        AccessBanner.IsVisible = true;
        _diag.Info($"{_entry.Id}: HTTP {status}");
    }

    void ShowLoading()
    {
        LoadingOverlay.IsVisible = true;
        LoadingBar.Progress = 0;
        // The bar animates to 85% over 4 seconds and holds there until HideLoading hides the
        // overlay, because real progress is not reported.
        _ = LoadingBar.ProgressTo(0.85, 4000, Easing.CubicOut);
        // Stopping before starting resets the countdown to a full 30 seconds.
        _timeout.Stop();
        _timeout.Start();
    }

    void HideLoading()
    {
        _timeout.Stop();
        LoadingOverlay.IsVisible = false;
    }

    void ShowError(string icon, string title, string message, bool allowRetry = true)
    {
        // Hiding the loading bar also stops the timer, so a later tick cannot replace this error
        // with the timeout message.
        HideLoading();
        ErrorIcon.Data = (Geometry)new PathGeometryConverter().ConvertFromInvariantString(icon)!;
        ErrorTitle.Text = title;
        ErrorMessage.Text = message;
        RetryButton.IsVisible = allowRetry;
        // The open-in-browser escape is offered only for public entries.
        ErrorExternalButton.IsVisible = _entry.Network == NetworkType.Public;
        ErrorOverlay.IsVisible = true;
        // Screen readers hear the title and the message together, because the overlay appears
        // without focus moving to it.
        SemanticScreenReader.Announce($"{title}. {message}");
    }

    void HideError() => ErrorOverlay.IsVisible = false;

    void UpdateHostDisplay(Uri? uri)
    {
        if (uri is null)
            return;

        var secure = uri.Scheme == Uri.UriSchemeHttps;
        HostLabel.Text = uri.IsDefaultPort ? uri.Host : $"{uri.Host}:{uri.Port}";
        SemanticProperties.SetDescription(HostLabel, $"{(secure ? "Secure connection to" : "Unencrypted connection to")} {HostLabel.Text}");

        // Any scheme other than https, including http, gets the warning icon, warning colours and
        // the not-encrypted chip.
        SecurityIcon.Data = (Geometry)new PathGeometryConverter().ConvertFromInvariantString(secure ? LockIcon : WarningIcon)!;
        // The first colour applies to the light theme and the second to the dark theme.
        SecurityIcon.SetAppThemeColor(Shape.FillProperty,
            secure ? Color.FromArgb("#15803D") : Color.FromArgb("#B45309"),
            secure ? Color.FromArgb("#4ADE80") : Color.FromArgb("#FBBF24"));

        InsecureChip.IsVisible = !secure;
    }

    /// <summary>
    /// Click handlers wired from the XAML chrome and overlay buttons; each delegates to the public
    /// method with the same behaviour.
    /// </summary>
    void OnBack(object? sender, EventArgs e) => GoBack();

    void OnForward(object? sender, EventArgs e) => GoForward();

    void OnRefresh(object? sender, EventArgs e) => Reload();

    void OnHome(object? sender, EventArgs e) => GoHome();

    /// <summary>
    /// Retry, whether from the error overlay or the access banner, always reruns the full start
    /// path, not a browser reload.
    /// </summary>
    void OnRetry(object? sender, EventArgs e) => _ = StartAsync();

    async void OnOpenInBrowser(object? sender, EventArgs e) => await OpenInBrowserAsync();
}
