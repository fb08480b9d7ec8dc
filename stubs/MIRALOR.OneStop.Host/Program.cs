/*
 * Stand-in of the MAUI platform for Linux: the console a user drives the app from. It starts the
 * app, prints the screen, then reads one command a line from standard input and prints the screen
 * after each. Settings: ONESTOP_DATA_DIR (app data, cache, preferences, downloads; default
 * ~/.local/share/MIRALOR.OneStop) and ONESTOP_PACKAGE_DIR (a folder whose config/*.json files
 * replace the app package's own).
 */
using MIRALOR.OneStop.Host;

var dataDir = Environment.GetEnvironmentVariable("ONESTOP_DATA_DIR")
    ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MIRALOR.OneStop");
var platform = HeadlessPlatform.Start(new HostSettings(dataDir, Environment.GetEnvironmentVariable("ONESTOP_PACKAGE_DIR")));
platform.OnReport += Console.WriteLine;
Console.WriteLine(platform.Screen());
Console.WriteLine("Type: click <text or name>, pick <item>, answer <button>, follow <link>, resize <width>, quit");
while (!platform.Closed && Console.ReadLine() is { } line)
    Console.WriteLine(platform.Do(line));
