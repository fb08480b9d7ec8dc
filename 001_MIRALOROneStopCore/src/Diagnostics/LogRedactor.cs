/*
 * Shortens a URL for the log: the user name and password, the query string and the fragment are
 * dropped, and long digit runs in the path (student or account numbers) are masked.
 */
using System.Text.RegularExpressions;

namespace MIRALOR.OneStop.Core.Diagnostics;

public static partial class LogRedactor
{
    public static string RedactUrl(Uri? uri)
    {
        if (uri is null) return "(none)";
        if (!uri.IsAbsoluteUri) return "(relative URL)";
        if (uri.Scheme is not ("http" or "https")) return uri.Scheme + ":…";
        var path = LongNumber().Replace(uri.AbsolutePath, "***");
        var query = uri.Query.Length > 0 || uri.Fragment.Length > 0 ? "?…" : "";
        var port = uri.IsDefaultPort ? "" : $":{uri.Port}";
        return $"{uri.Scheme}://{uri.Host}{port}{path}{query}";
    }

    [GeneratedRegex(@"\d{5,}")]
    private static partial Regex LongNumber();
}
