/*
 * Registers a scene delegate that adds nothing to the MAUI base behavior.
 */
using Foundation;
using WebKit;
using UIKit;

namespace MIRALOR.OneStop.App
{
	[Register("SceneDelegate")]
	public class SceneDelegate : MauiUISceneDelegate
	{
	}
}
