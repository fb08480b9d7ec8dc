/*
 * Path markup for the icon keys that catalog entries name, drawn on a 24x24 grid. Unknown keys get
 * the globe.
 */
namespace MIRALOR.OneStop.App.Controls;

public static class AppIcons
{
    /// <summary>
    /// Fallback path for null or unknown keys. It is also stored under "globe", so naming it and
    /// naming nothing give the same drawing.
    /// </summary>
    private const string Globe = "M12 2 C6.5 2 2 6.5 2 12 C2 17.5 6.5 22 12 22 C17.5 22 22 17.5 22 12 C22 6.5 17.5 2 12 2 Z M4 11 H8 C8.2 8 9 5.5 10.3 4.2 C7 4.9 4.5 7.6 4 11 Z M10 11 H14 C13.8 8 13 5.5 12 4 C11 5.5 10.2 8 10 11 Z M16 11 H20 C19.5 7.6 17 4.9 13.7 4.2 C15 5.5 15.8 8 16 11 Z M4 13 C4.5 16.4 7 19.1 10.3 19.8 C9 18.5 8.2 16 8 13 Z M10 13 C10.2 16 11 18.5 12 20 C13 18.5 13.8 16 14 13 Z M16 13 C15.8 16 15 18.5 13.7 19.8 C17 19.1 19.5 16.4 20 13 Z";

    /// <summary>
    /// Keys compare with OrdinalIgnoreCase, so "WiFi", "wifi" and "WIFI" all find the same entry.
    /// All coordinates lie on the 24x24 grid.
    /// </summary>
    private static readonly Dictionary<string, string> Icons = new(StringComparer.OrdinalIgnoreCase)
    {
        ["flag"] = "M5 2 H7 V22 H5 Z M8 3 H19 L16 7.5 L19 12 H8 Z",
        ["phone"] = "M6 2 H10 L11 7 L8.5 8.5 C9.5 11 13 14.5 15.5 15.5 L17 13 L22 14 V18 C22 20 20 22 18 22 C9 22 2 15 2 6 C2 4 4 2 6 2 Z",
        ["gear"] = "M10 2 H14 L14.5 5 L17 6.5 L20 5.3 L22 8.7 L19.6 10.7 V13.3 L22 15.3 L20 18.7 L17 17.5 L14.5 19 L14 22 H10 L9.5 19 L7 17.5 L4 18.7 L2 15.3 L4.4 13.3 V10.7 L2 8.7 L4 5.3 L7 6.5 L9.5 5 Z M12 8.5 C10 8.5 8.5 10 8.5 12 C8.5 14 10 15.5 12 15.5 C14 15.5 15.5 14 15.5 12 C15.5 10 14 8.5 12 8.5 Z",
        ["school"] = "M12 3 L1 9 L12 15 L21 10.1 V17 H23 V9 Z M5 13.2 V17.2 L12 21 L19 17.2 V13.2 L12 17 Z",
        ["book"] = "M4 3 H18 C19.1 3 20 3.9 20 5 V21 H6 C4.9 21 4 20.1 4 19 Z M6 17 V19 H18 V17 Z M8 6 V8 H16 V6 Z",
        ["library"] = "M3 20 H21 V22 H3 Z M4 8 H7 V18 H4 Z M10.5 8 H13.5 V18 H10.5 Z M17 8 H20 V18 H17 Z M12 1 L21 6 H3 Z",
        ["wifi"] = "M1 9 L3 11 C8 6 16 6 21 11 L23 9 C17 3 7 3 1 9 Z M5 13 L7 15 C9.8 12.2 14.2 12.2 17 15 L19 13 C15 9 9 9 5 13 Z M9 17 L12 20 L15 17 C13.3 15.4 10.7 15.4 9 17 Z",
        ["globe"] = Globe,
    };

    /// <summary>
    /// This never returns null. A missing key or an unregistered one, such as "map", yields Globe.
    /// </summary>
    public static string ForKey(string? key) =>
        key is not null && Icons.TryGetValue(key, out var path) ? path : Globe;
}
