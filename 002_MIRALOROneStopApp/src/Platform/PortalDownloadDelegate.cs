/*
 * Chooses where a WebKit download is saved and reports the outcome to the portal.
 * DecideDestination builds a cleaned, unused path in the user's Downloads folder, stores the
 * chosen name in _fileName and gives the URL to WebKit; Finished and Failed later report that
 * name.
 */
using System.Runtime.InteropServices;
using Foundation;
using WebKit;
using UIKit;

namespace MIRALOR.OneStop.App.Platform;

// Handles WKDownload events and saves files to the Downloads folder.
internal sealed class PortalDownloadDelegate : WKDownloadDelegate
{
    private readonly PortalWebViewHandler _handler;
    /// <summary>
    /// Stays "download" if a download ends before a destination is chosen.
    /// </summary>
    private string _fileName;

    public PortalDownloadDelegate(PortalWebViewHandler handler)
    {
        _handler = handler;
        _fileName = "download";
    }

    public override void DecideDestination(WKDownload download, NSUrlResponse response, string suggestedFilename, Action<NSUrl> completionHandler)
    {
        // Falls back to ~/Downloads when the file manager returns no URL.
        var downloadsDir = NSFileManager.DefaultManager.GetUrls(NSSearchPathDirectory.DownloadsDirectory, NSSearchPathDomain.User)
                           .FirstOrDefault()?.Path
                           ?? System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");

        // Keeps only the last path segment, so "a/b.pdf" becomes "b.pdf".
        var safeName = System.IO.Path.GetFileName(suggestedFilename);
        safeName = new string(safeName.Select(c => System.IO.Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray()).Trim('.', ' ');
        if (string.IsNullOrEmpty(safeName)) safeName = "download";

        var destPath = System.IO.Path.Combine(downloadsDir, safeName);
        int uniq = 1;
        // Each candidate is built from safeName, so if "report.pdf" exists the next tries are
        // "report (1).pdf", then "report (2).pdf".
        while (System.IO.File.Exists(destPath))
        {
            destPath = System.IO.Path.Combine(downloadsDir, $"{System.IO.Path.GetFileNameWithoutExtension(safeName)} ({uniq}){System.IO.Path.GetExtension(safeName)}");
            uniq++;
        }

        _fileName = System.IO.Path.GetFileName(destPath);
        completionHandler(NSUrl.FromFilename(destPath));
    }

    [Export("downloadDidFinish:")]
    public void Finished(WKDownload download)
    {
        // Nothing is raised when Portal is null.
        _handler.Portal?.RaiseDownloadCompleted(_fileName);
    }

    [Export("download:didFailWithError:resumeData:")]
    public void Failed(WKDownload download, NSError error, NSData resumeData)
    {
        _handler.Portal?.RaiseDownloadFailed(_fileName);
    }
}
