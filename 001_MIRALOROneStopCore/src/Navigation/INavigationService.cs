/*
 * The section navigation the app's views use: the section on show, its change, and entries that
 * the host opens outside the app.
 */
using MIRALOR.OneStop.Core.Models;

namespace MIRALOR.OneStop.Core.Navigation;

public interface INavigationService
{
    PortalEntry Current { get; }
    event EventHandler<SectionChangedEventArgs>? SectionChanged;
    event EventHandler<PortalEntry>? ExternalRequested;
    bool NavigateTo(string entryId);
}
