/*
 * Starts the iOS app by handing control to UIKit, naming the application delegate type that builds
 * the MAUI app.
 */
using UIKit;

namespace MIRALOR.OneStop.App
{
	public static class Program
	{
		// This is the main entry point of the application.
		static void Main(string[] args)
		{
			// if you want to use a different Application Delegate class from "AppDelegate"
			// you can specify it here.
			UIApplication.Main(args, null, typeof(AppDelegate));
		}
	}
}
