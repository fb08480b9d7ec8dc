/*
 * Steers the embedded browser's navigation. It decides which main-frame actions and responses
 * become downloads and gives each download its own download delegate. It also reports 401/403
 * responses and certificate failures through the handler's portal. A request passes the action
 * check first and then the response check. A response turned into a download is neither reported
 * nor allowed, and sub-frame loads are allowed without any download handling.
 */
using WebKit;
using UIKit;
using Foundation;
using Microsoft.Maui.Platform;

namespace MIRALOR.OneStop.App.Platform;

internal sealed class PortalNavigationDelegate : MauiWebViewNavigationDelegate
{
    private PortalWebViewHandler handler;

    public PortalNavigationDelegate(PortalWebViewHandler handler) : base(handler)
    {
        this.handler = handler;
    }

    public override void DecidePolicy(WKWebView webView, WKNavigationAction navigationAction,
        Action<WKNavigationActionPolicy> decisionHandler)
    {
        var targetFrame = navigationAction.TargetFrame;
        // A null target frame, as for a request to open a new window, is not treated as a
        // sub-frame and goes on to the download check.
        if (targetFrame is not null && !targetFrame.MainFrame)
        {
            decisionHandler(WKNavigationActionPolicy.Allow);
            return;
        }

        if (navigationAction.ShouldPerformDownload)
        {
            decisionHandler(WKNavigationActionPolicy.Download);
            return;
        }

        base.DecidePolicy(webView, navigationAction, decisionHandler);
    }

    [Export("webView:decidePolicyForNavigationResponse:decisionHandler:")]
    public void DecidePolicy(WKWebView webView, WKNavigationResponse navigationResponse,
        Action<WKNavigationResponsePolicy> decisionHandler)
    {
        // A non-HTTP response gives null here, so the header lookup and the status check below
        // both fall through to Allow.
        var httpResponse = navigationResponse.Response as NSHttpUrlResponse;

        // Check for Content-Disposition: attachment — force download regardless of MIME type
        var contentDisposition = httpResponse?.AllHeaderFields?["Content-Disposition"]?.ToString() ?? "";

        if (navigationResponse.IsForMainFrame)
        {
            // CanShowMimeType is false for MIME types WKWebView cannot render inline.
            // Restrict to main-frame loads only, so sub-resources are not turned into downloads.
            if (!navigationResponse.CanShowMimeType || contentDisposition.StartsWith("attachment", StringComparison.OrdinalIgnoreCase))
            {
                // For example, "Attachment; filename=a.pdf" matches case-insensitively, while a
                // missing header becomes an empty string and matches nothing; returning here also
                // skips the 401/403 report below.
                decisionHandler(WKNavigationResponsePolicy.Download);
                return;
            }
        }

        // Report HTTP 401/403 only for main-frame responses.
        if (navigationResponse.IsForMainFrame && httpResponse?.StatusCode is 401 or 403)
            handler.Portal?.RaiseHttpError((int)httpResponse.StatusCode);

        // Sub-frame responses always reach this point and are allowed.
        decisionHandler(WKNavigationResponsePolicy.Allow);
    }

    [Export("webView:navigationResponse:didBecomeDownload:")]
    public void NavigationResponseDidBecomeDownload(WKWebView webView,
        WKNavigationResponse navigationResponse, WKDownload download)
    {
        // Both download paths attach a new download delegate built from the same handler, one per
        // download.
        download.Delegate = new PortalDownloadDelegate(handler);
    }

    [Export("webView:navigationAction:didBecomeDownload:")]
    public void NavigationActionDidBecomeDownload(WKWebView webView,
        WKNavigationAction navigationAction, WKDownload download)
    {
        download.Delegate = new PortalDownloadDelegate(handler);
    }

    public override void DidFailProvisionalNavigation(WKWebView webView,
        WKNavigation navigation, NSError error)
    {
        // NSURLErrorDomain codes -1200 through -1206 are treated as certificate failures; for
        // example, -1202 matches, while -1001 does not.
        if (error.Domain == (string)NSError.NSUrlErrorDomain && error.Code is >= -1206 and <= -1200)
        {
            handler.Portal?.RaiseCertificateError();
        }
        // The base handler still runs for every provisional failure, whether it was reported or
        // not.
        base.DidFailProvisionalNavigation(webView, navigation, error);
    }
}
