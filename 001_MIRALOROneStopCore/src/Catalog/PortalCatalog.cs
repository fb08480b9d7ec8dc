/*
 * The portal catalog read from portal-catalog.json, and the service that loads it and finds its
 * entries. The default entry is the one named by DefaultEntryId, or else the first in-app entry.
 */
using System.Net;
using System.Net.Sockets;
using MIRALOR.OneStop.Core.Models;

namespace MIRALOR.OneStop.Core.Catalog;

public sealed record PortalCatalog
{
    public string CatalogVersion { get; init; } = "";
    /// <summary>Sign-in hosts that every portal may show.</summary>
    public IReadOnlyList<string> AuthHosts { get; init; } = [];
    public string? DefaultEntryId { get; init; }
    public IReadOnlyList<PortalEntry> Entries { get; init; } = [];
}

public interface IPortalCatalogService
{
    IReadOnlyList<PortalEntry> Entries { get; }
    PortalEntry DefaultEntry { get; }
    PortalEntry? Find(string id);
}

public sealed class PortalCatalogService : IPortalCatalogService
{
    public PortalCatalogService(PortalCatalog catalog)
    {
        if (catalog.Entries.Count == 0) throw new InvalidDataException("The portal catalog has no entries.");
        var duplicate = catalog.Entries.GroupBy(e => e.Id, StringComparer.OrdinalIgnoreCase).FirstOrDefault(g => g.Count() > 1);
        if (duplicate is not null) throw new InvalidDataException($"The portal catalog lists '{duplicate.Key}' twice.");
        Catalog = catalog;
        DefaultEntry = (catalog.DefaultEntryId is { } id && Find(id) is { Kind: PortalKind.InApp } named ? named : null)
            ?? catalog.Entries.FirstOrDefault(e => e.Kind == PortalKind.InApp)
            ?? throw new InvalidDataException("The portal catalog has no in-app entry to start with.");
    }

    public PortalCatalog Catalog { get; }
    public IReadOnlyList<PortalEntry> Entries => Catalog.Entries;
    public PortalEntry DefaultEntry { get; }

    public PortalEntry? Find(string id) =>
        Catalog.Entries.FirstOrDefault(e => string.Equals(e.Id, id, StringComparison.OrdinalIgnoreCase));

    public static async Task<PortalCatalogService> LoadAsync(Stream stream, CancellationToken ct = default) =>
        new(await ConfigLoader.LoadAsync<PortalCatalog>(stream, ct).ConfigureAwait(false));

    /// <summary>
    /// True for hosts of a private network: localhost, single-label and ".local" names, and
    /// loopback, private and link-local addresses.
    /// </summary>
    public static bool IsPrivateHost(string host)
    {
        host = host.Trim('[', ']');
        if (!IPAddress.TryParse(host, out var ip))
        {
            return host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
                || !host.Contains('.')
                || host.EndsWith(".local", StringComparison.OrdinalIgnoreCase);
        }
        if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
        if (IPAddress.IsLoopback(ip)) return true;
        if (ip.AddressFamily == AddressFamily.InterNetworkV6)
        {
            // fc00::/7 unique local addresses.
            return ip.IsIPv6LinkLocal || ip.IsIPv6SiteLocal || (ip.GetAddressBytes()[0] & 0xFE) == 0xFC;
        }
        var b = ip.GetAddressBytes();
        return b[0] == 10
            || (b[0] == 172 && b[1] >= 16 && b[1] <= 31)
            || (b[0] == 192 && b[1] == 168)
            || (b[0] == 169 && b[1] == 254);
    }
}
