/*
 * The web view handler of PortalWebView. On Mac Catalyst it installs the portal's WebKit
 * navigation and UI delegates, which report pop-ups, HTTP 401/403, certificate failures and
 * downloads back to the control. Elsewhere it is the plain MAUI web view handler.
 */
using MIRALOR.OneStop.App.Controls;
using Microsoft.Maui.Handlers;

namespace MIRALOR.OneStop.App.Platform;

public class PortalWebViewHandler : WebViewHandler
{
    /// <summary>The control this handler serves, or null once it is disconnected.</summary>
    public PortalWebView? Portal => VirtualView as PortalWebView;

#if MACCATALYST
    protected override void ConnectHandler(WebKit.WKWebView platformView)
    {
        base.ConnectHandler(platformView);
        platformView.NavigationDelegate = new PortalNavigationDelegate(this);
        platformView.UIDelegate = new PortalUIDelegate(this);
    }
#endif
}
