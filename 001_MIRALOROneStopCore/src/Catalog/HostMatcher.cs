/*
 * Matches a host name against a list of host patterns, ignoring case. A pattern is either an exact
 * host or "*.example.edu", which matches any subdomain of example.edu but not example.edu itself.
 */
namespace MIRALOR.OneStop.Core.Catalog;

public static class HostMatcher
{
    public static bool IsMatch(string host, IEnumerable<string> patterns)
    {
        if (string.IsNullOrEmpty(host)) return false;
        foreach (var pattern in patterns)
        {
            if (pattern.StartsWith("*.", StringComparison.Ordinal))
            {
                // Keeps the dot, so "*.example.edu" does not match "badexample.edu".
                if (host.EndsWith(pattern[1..], StringComparison.OrdinalIgnoreCase)) return true;
            }
            else if (string.Equals(host, pattern, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }
}
