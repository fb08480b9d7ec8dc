/*
 * The embedded browser of a portal page: a WebView whose platform handler reports pop-up requests,
 * HTTP 401/403 responses, certificate failures and finished or failed downloads through events.
 */
namespace MIRALOR.OneStop.App.Controls;

public class PortalWebView : WebView
{
    public event EventHandler<Uri>? PopupRequested;
    public event EventHandler<int>? HttpError;
    public event EventHandler? CertificateError;
    public event EventHandler<string>? DownloadCompleted;
    public event EventHandler<string>? DownloadFailed;

    public void RaisePopupRequested(Uri uri) => PopupRequested?.Invoke(this, uri);
    public void RaiseHttpError(int status) => HttpError?.Invoke(this, status);
    public void RaiseCertificateError() => CertificateError?.Invoke(this, EventArgs.Empty);
    public void RaiseDownloadCompleted(string fileName) => DownloadCompleted?.Invoke(this, fileName);
    public void RaiseDownloadFailed(string fileName) => DownloadFailed?.Invoke(this, fileName);
}
