/*
 * Hands a verified update package to the operating system. On Mac Catalyst a disk image or
 * installer package is opened with the system's default handler (Finder mounts a .dmg, Installer
 * opens a .pkg and checks its signature). The plain net10.0 build installs no formats unless the
 * platform it runs on sets them before MauiProgram.CreateMauiApp().
 */
using MIRALOR.OneStop.Core.Updates;

namespace MIRALOR.OneStop.App.Platform;

public sealed class PlatformUpdateInstaller : IUpdateInstaller
{
    /// <summary>Package formats this platform can install, most preferred first.</summary>
#if MACCATALYST
    public static IReadOnlyList<string> SupportedFormats { get; } = ["pkg", "dmg"];
#else
    public static IReadOnlyList<string> SupportedFormats { get; set; } = [];
#endif

    public bool CanInstall(UpdatePackage package) =>
        SupportedFormats.Contains(package.Format, StringComparer.OrdinalIgnoreCase);

    public async Task<InstallLaunchResult> LaunchAsync(DownloadedUpdate update)
    {
        if (!CanInstall(update.Package)) return InstallLaunchResult.UnsupportedPackage;
        try
        {
            var opened = await Launcher.Default.OpenAsync(
                new OpenFileRequest("Install One Stop App", new ReadOnlyFile(update.FilePath)));
            return opened ? InstallLaunchResult.LauncherOpened : InstallLaunchResult.Failed;
        }
        catch (Exception)
        {
            return InstallLaunchResult.Failed;
        }
    }
}
