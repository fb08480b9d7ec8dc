/*
 * One entry of the portal catalog: a section of the app (an in-app portal, a page of the app, or
 * a service that opens in the system browser), with the hosts it may show and how it is listed.
 */
namespace MIRALOR.OneStop.Core.Models;

public enum PortalKind
{
    /// <summary>Shown inside the app (a portal in the embedded browser, or one of the app's pages).</summary>
    InApp,
    /// <summary>Opens in the system browser.</summary>
    External,
    /// <summary>Information about the campus Wi-Fi, which opens in the system browser.</summary>
    EduroamInfo,
}

public enum NetworkType
{
    Public,
    /// <summary>Reachable only on the campus network or through the authorized VPN.</summary>
    CampusVpn,
}

public sealed record PortalEntry
{
    public required string Id { get; init; }
    public required string DisplayName { get; init; }
    public string? Description { get; init; }
    public Uri? Url { get; init; }
    public PortalKind Kind { get; init; }
    public NetworkType Network { get; init; }
    /// <summary>Key of the icon, resolved by the host.</summary>
    public string Icon { get; init; } = "";
    /// <summary>Hosts the embedded browser may show; "*.example.edu" matches subdomains.</summary>
    public IReadOnlyList<string> AllowedHosts { get; init; } = [];
    /// <summary>Plain HTTP is allowed for this entry's own private hosts.</summary>
    public bool AllowInsecureHttp { get; init; }
    /// <summary>Listed at the bottom of the sidebar.</summary>
    public bool PinnedBottom { get; init; }
    /// <summary>Shown among the quick-access cards.</summary>
    public bool QuickAccess { get; init; }
    /// <summary>False until the entry's address has been confirmed.</summary>
    public bool Verified { get; init; }
}
