/*
 * Turns a page's request for a new window into a pop-up notification on the handler's portal,
 * without opening a second browser view.
 */
using WebKit;
using UIKit;
using Foundation;
using Microsoft.Maui.Platform;

namespace MIRALOR.OneStop.App.Platform;

internal sealed class PortalUIDelegate : MauiWebViewUIDelegate
{
    private PortalWebViewHandler handler;

    public PortalUIDelegate(PortalWebViewHandler handler) : base(handler)
    {
        this.handler = handler;
    }

    public override WKWebView? CreateWebView(WKWebView webView,
        WKWebViewConfiguration configuration, WKNavigationAction navigationAction,
        WKWindowFeatures windowFeatures)
    {
        var url = navigationAction.Request.Url?.AbsoluteString;
        // Only an absolute URL is reported; a missing or unparsable one is dropped.
        if (url is not null && Uri.TryCreate(url, UriKind.Absolute, out var uri))
            handler.Portal?.RaisePopupRequested(uri);
        // Returning null tells WebKit to create no new view.
        return null;
    }
}
