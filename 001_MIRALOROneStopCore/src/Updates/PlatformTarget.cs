/*
 * The operating system, architecture and installer formats a package must match. Formats are
 * listed in order of preference; a target with no formats can install nothing.
 */
using System.Runtime.InteropServices;

namespace MIRALOR.OneStop.Core.Updates;

public sealed record PlatformTarget(string Os, string Arch, IReadOnlyList<string> Formats)
{
    public static PlatformTarget Current { get; } = new(
        OperatingSystem.IsMacOS() || OperatingSystem.IsMacCatalyst() ? "macos"
            : OperatingSystem.IsWindows() ? "windows"
            : OperatingSystem.IsLinux() ? "linux"
            : RuntimeInformation.OSDescription,
        RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant(),
        []);

    /// <summary>The package for this OS and architecture in the most preferred format, or null.</summary>
    public UpdatePackage? SelectPackage(IEnumerable<UpdatePackage> packages)
    {
        var matching = packages
            .Where(p => string.Equals(p.Os, Os, StringComparison.OrdinalIgnoreCase)
                && string.Equals(p.Arch, Arch, StringComparison.OrdinalIgnoreCase))
            .ToList();
        foreach (var format in Formats)
        {
            var package = matching.FirstOrDefault(p => string.Equals(p.Format, format, StringComparison.OrdinalIgnoreCase));
            if (package is not null) return package;
        }
        return null;
    }
}
