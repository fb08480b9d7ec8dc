/*
 * Registers the iOS application delegate, which builds the app from the shared MAUI program setup.
 */
using Foundation;

namespace MIRALOR.OneStop.App;

/// <summary>
/// The iOS application delegate class.
/// </summary>
[Register("AppDelegate")]
public class AppDelegate : MauiUIApplicationDelegate
{
    protected override Microsoft.Maui.Hosting.MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
}
