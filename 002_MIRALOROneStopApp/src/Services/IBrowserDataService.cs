/*
 * Clears the embedded browser's stored data (cookies, cache, site storage) for every portal.
 */
namespace MIRALOR.OneStop.App.Services;

public interface IBrowserDataService
{
    Task ClearAsync();
}
