/*
 * Stand-in of the MAUI platform for Linux: the web view's engine. It renders nothing; it does
 * what WebKit does for the portal's delegates: Navigating for each load, redirect and followed
 * link (a cancel is respected), a real HTTP request, RaiseHttpError for 401/403, RaiseCertificateError
 * for a certificate failure, a download for an attachment, then Navigated with Success, Failure or
 * Timeout. It keeps the back/forward history and the page's title and links, which the platform
 * shows and the user can follow.
 */
using System.Net;
using System.Security.Authentication;
using System.Text.RegularExpressions;
using MIRALOR.OneStop.App.Platform;

namespace MIRALOR.OneStop.Host;

public sealed partial class WebEngine : PortalWebViewHandler
{
    private static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(20) };
    private readonly HeadlessPlatform _platform;
    private readonly Stack<Uri> _back = new();
    private readonly Stack<Uri> _forward = new();
    private int _generation;

    public WebEngine(HeadlessPlatform platform) => _platform = platform;

    public Uri? Current { get; private set; }
    public string? Title { get; private set; }
    public IReadOnlyList<(string Text, Uri Href, bool NewWindow)> Links { get; private set; } = [];

    /// <summary>
    /// Returns a bare object, so nothing is drawn; a MAUI web view handler creates the platform's
    /// native web view control here.
    /// </summary>
    protected override object CreatePlatformView() => new object();

    public override void UpdateValue(string property)
    {
        base.UpdateValue(property);
        if (property == nameof(WebView.Source) && VirtualView?.Source is UrlWebViewSource { Url: { } url })
            Load(url, WebNavigationEvent.NewPage, keepHistory: true);
    }

    public override void Invoke(string command, object? args = null)
    {
        switch (command)
        {
            case nameof(IWebView.GoBack) when _back.Count > 0 && Current is not null:
                _forward.Push(Current);
                Load(_back.Pop().AbsoluteUri, WebNavigationEvent.Back, keepHistory: false);
                break;
            case nameof(IWebView.GoForward) when _forward.Count > 0 && Current is not null:
                _back.Push(Current);
                Load(_forward.Pop().AbsoluteUri, WebNavigationEvent.Forward, keepHistory: false);
                break;
            case nameof(IWebView.Reload) when Current is not null:
                Load(Current.AbsoluteUri, WebNavigationEvent.Refresh, keepHistory: false);
                break;
            default:
                base.Invoke(command, args);
                break;
        }
    }

    /// <summary>A click on a link of the page: a new-window link asks for a popup, as WebKit's UI delegate does.</summary>
    public void Follow(Uri href, bool newWindow)
    {
        if (newWindow)
            Portal?.RaisePopupRequested(href);
        else
            Load(href.AbsoluteUri, WebNavigationEvent.NewPage, keepHistory: true);
    }

    /// <summary>Like a platform callback, an exception in the app's handlers reaches the main thread's crash handler.</summary>
    private async void Load(string url, WebNavigationEvent kind, bool keepHistory)
    {
        var view = VirtualView;
        if (view is null || view.Navigating(kind, url))
            return;
        var generation = ++_generation;
        var result = WebNavigationResult.Failure;
        using var busy = _platform.Busy();
        try
        {
            var uri = new Uri(url);
            for (var hop = 0; ; hop++)
            {
                using var response = await Http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead);
                if (generation != _generation) return;
                if ((int)response.StatusCode is >= 300 and < 400 && response.Headers.Location is { } location && hop < 10)
                {
                    uri = new Uri(uri, location);
                    // A redirect is a new navigation decision, as in WebKit.
                    if (view.Navigating(kind, uri.AbsoluteUri)) return;
                    continue;
                }
                if (response.Content.Headers.ContentDisposition?.DispositionType == "attachment")
                {
                    await DownloadAsync(response, uri);
                    return;
                }
                if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                    Portal?.RaiseHttpError((int)response.StatusCode);
                var html = await response.Content.ReadAsStringAsync();
                if (generation != _generation) return;
                if (keepHistory && Current is not null && Current != uri)
                {
                    _back.Push(Current);
                    _forward.Clear();
                }
                Current = uri;
                // The title and links come from regular expressions run over the raw HTML, not
                // from a parsed DOM with scripts run as WebKit does. Links built by script, or
                // written in markup these patterns do not match, never reach Links.
                Title = TitlePattern().Match(html) is { Success: true } m ? WebUtility.HtmlDecode(m.Groups[1].Value.Trim()) : null;
                Links = LinkPattern().Matches(html)
                    .Select(l => (Text: WebUtility.HtmlDecode(TagPattern().Replace(l.Groups[3].Value, "").Trim()),
                        Href: Uri.TryCreate(uri, WebUtility.HtmlDecode(l.Groups[1].Value), out var href) ? href : null,
                        NewWindow: l.Groups[2].Value.Contains("_blank")))
                    .Where(l => l.Href is not null)
                    .Select(l => (l.Text, l.Href!, l.NewWindow))
                    .ToList();
                url = uri.AbsoluteUri;
                result = WebNavigationResult.Success;
                break;
            }
        }
        catch (HttpRequestException ex) when (ex.InnerException is AuthenticationException)
        {
            Portal?.RaiseCertificateError();
        }
        catch (TaskCanceledException)
        {
            result = WebNavigationResult.Timeout;
        }
        catch (Exception ex) when (ex is HttpRequestException or UriFormatException or IOException)
        {
        }
        if (generation != _generation) return;
        view.CanGoBack = _back.Count > 0;
        view.CanGoForward = _forward.Count > 0;
        view.Navigated(kind, url, result);
    }

    private async Task DownloadAsync(HttpResponseMessage response, Uri uri)
    {
        var name = Path.GetFileName(response.Content.Headers.ContentDisposition?.FileNameStar
            ?? response.Content.Headers.ContentDisposition?.FileName?.Trim('"') ?? uri.Segments[^1]);
        try
        {
            var dir = Directory.CreateDirectory(Path.Combine(_platform.Settings.DataDirectory, "Downloads"));
            await using var file = File.Create(Path.Combine(dir.FullName, name));
            await response.Content.CopyToAsync(file);
            Portal?.RaiseDownloadCompleted(name);
        }
        catch (Exception ex) when (ex is IOException or HttpRequestException or UnauthorizedAccessException)
        {
            Portal?.RaiseDownloadFailed(name);
        }
    }

    [GeneratedRegex(@"<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex TitlePattern();

    [GeneratedRegex(@"<a\s[^>]*?href\s*=\s*[""']([^""']*)[""']([^>]*)>(.*?)</a>", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex LinkPattern();

    [GeneratedRegex(@"<[^>]+>")]
    private static partial Regex TagPattern();
}
