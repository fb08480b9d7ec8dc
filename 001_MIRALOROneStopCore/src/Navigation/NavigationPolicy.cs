/*
 * Evaluate checks a target URI against a portal entry through a fixed series of tests and returns
 * the first decision that applies. Relative URIs are blocked, only about:blank is allowed among
 * about: URLs, mail, phone and text links need confirmation, and schemes other than http and https
 * are blocked. Web targets go to the system browser for external portals and listed sign-in hosts.
 * Other hosts must be approved by the portal's own host list or by the catalog's shared auth
 * hosts, and plain HTTP is allowed only for private hosts.
 */
using MIRALOR.OneStop.Core.Catalog;
using MIRALOR.OneStop.Core.Models;

namespace MIRALOR.OneStop.Core.Navigation;

/// <summary>What the host should do with a navigation target.</summary>
public enum NavigationAction
{
    Allow,
    /// <summary>Hand off to the system browser without asking.</summary>
    OpenExternal,
    /// <summary>Ask the user first.</summary>
    ConfirmExternal,
    Block,
}

/// <summary>
/// Decides where a navigation is allowed to go. The navigation guard is a
/// security boundary, not a convenience: the embedded browser renders
/// institutional content and must never be steered onto arbitrary sites.
/// </summary>
public sealed record NavigationDecision(
    NavigationAction Action,
    string Reason,
    bool IsInsecure = false);

public sealed class NavigationPolicy
{
    /// <summary>Schemes handed to the OS without in-shell involvement.</summary>
    private static readonly HashSet<string> ExternalSchemes = new(StringComparer.OrdinalIgnoreCase)
    {
        "mailto", "tel", "sms",
    };

    /// <summary>
    /// Hosts whose sign-in pages must open in the system browser regardless
    /// of the approved-host list. Identity providers (and Facebook in
    /// particular) block or label embedded browser frames for phishing
    /// protection; an approved host list cannot flip that behavior.
    /// </summary>
    private static readonly string[] SystemBrowserHosts =
    [
        "*.facebook.com", "*.fb.com", "*.messenger.com",
        "accounts.google.com", "*.accounts.google.com",
        "login.microsoftonline.com", "login.live.com",
        "appleid.apple.com",
    ];

    /// <summary>
    /// Supplies AuthHosts, a host list shared by every portal that approves a target just as the
    /// portal's own list does.
    /// </summary>
    private readonly PortalCatalog _catalog;

    public NavigationPolicy(PortalCatalog catalog) => _catalog = catalog;

    public NavigationDecision Evaluate(PortalEntry portal, Uri target)
    {
        // Uri.Scheme and Uri.Host throw on relative URIs, so this test must come before either is
        // read.
        if (!target.IsAbsoluteUri)
        {
            return new(NavigationAction.Block, "Relative URL");
        }

        // Lowering the scheme lets the plain string comparisons below ignore the case of the
        // input.
        var scheme = target.Scheme.ToLowerInvariant();

        if (scheme == "about")
        {
            // The whole URI must match, so "about:blank#top" or "about:srcdoc" is blocked.
            return target.AbsoluteUri.Equals("about:blank", StringComparison.OrdinalIgnoreCase)
                ? new(NavigationAction.Allow, "about:blank")
                : new(NavigationAction.Block, "about: URL");
        }

        // Checked before the http/https filter, so these links reach the user prompt instead of
        // being blocked.
        if (ExternalSchemes.Contains(scheme))
        {
            return new(NavigationAction.ConfirmExternal, $"{scheme}: link");
        }

        if (scheme is not ("http" or "https"))
        {
            return new(NavigationAction.Block, $"Scheme '{scheme}' is not permitted");
        }

        // Comes after the scheme tests, so a javascript: link on an external portal is still
        // blocked, not handed out.
        if (portal.Kind == PortalKind.External)
        {
            return new(NavigationAction.OpenExternal, "Portal opens in the system browser");
        }

        // Checked before approval, so adding one of these hosts to AllowedHosts cannot keep its
        // sign-in page embedded.
        if (HostMatcher.IsMatch(target.Host, SystemBrowserHosts))
        {
            return new(NavigationAction.OpenExternal, "Provider does not support embedded browsers");
        }

        var approved = HostMatcher.IsMatch(target.Host, portal.AllowedHosts)
            || HostMatcher.IsMatch(target.Host, _catalog.AuthHosts);

        if (!approved)
        {
            return new(NavigationAction.ConfirmExternal, "Host is not on the approved list");
        }

        // Only approved hosts reach here. A host approved only through the catalog's AuthHosts
        // fails the second test, so HTTP to it asks the user.
        if (scheme == "http")
        {
            var internalHost = portal.AllowInsecureHttp
                && HostMatcher.IsMatch(target.Host, portal.AllowedHosts)
                && PortalCatalogService.IsPrivateHost(target.Host);

            return internalHost
                ? new(NavigationAction.Allow, "Approved internal host (HTTP)", IsInsecure: true)
                : new(NavigationAction.ConfirmExternal, "Unencrypted connection to a public host");
        }

        return new(NavigationAction.Allow, "Approved host");
    }
}
