/*
 * Tracks the portal section on show, starting from the catalog's default entry, and resolves
 * section ids through the catalog. An unknown id returns false and changes nothing. External
 * and EduroamInfo entries raise ExternalRequested and leave Current alone, while internal entries
 * replace Current and raise SectionChanged carrying the old and new entries.
 */
using MIRALOR.OneStop.Core.Catalog;
using MIRALOR.OneStop.Core.Models;

namespace MIRALOR.OneStop.Core.Navigation;

public sealed class SectionChangedEventArgs : EventArgs
{
    public SectionChangedEventArgs(PortalEntry? previous, PortalEntry current)
    {
        Previous = previous;
        Current = current;
    }

    public PortalEntry? Previous { get; }
    public PortalEntry Current { get; }
}

public sealed class NavigationService : INavigationService
{
    private readonly IPortalCatalogService _catalog;

    public NavigationService(IPortalCatalogService catalog)
    {
        _catalog = catalog;
        Current = catalog.DefaultEntry;
    }

    public PortalEntry Current { get; private set; }

    public event EventHandler<SectionChangedEventArgs>? SectionChanged;

    /// <summary>
    /// Raised for external and EduroamInfo entries; the host decides how to open them so the
    /// intent is visible rather than hidden behind an opaque method.
    /// </summary>
    public event EventHandler<PortalEntry>? ExternalRequested;

    public bool NavigateTo(string entryId)
    {
        var entry = _catalog.Find(entryId);
        if (entry == null)
        {
            return false;
        }

        if (entry.Kind is PortalKind.External or PortalKind.EduroamInfo)
        {
            // Current stays as it was, so the embedded view keeps its section while the host opens
            // this one elsewhere.
            ExternalRequested?.Invoke(this, entry);
            return true;
        }

        // Compared by reference, so picking the section already on show returns true without
        // raising SectionChanged.
        if (ReferenceEquals(entry, Current))
        {
            return true;
        }

        // Current is set before the event fires, so handlers that read Current see the new entry.
        var previous = Current;
        Current = entry;
        SectionChanged?.Invoke(this, new SectionChangedEventArgs(previous, entry));
        return true;
    }
}
