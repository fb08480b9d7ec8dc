/*
 * Tests whether a TCP connection to a URL's host and port opens within a time limit, and reports
 * timeouts and socket errors as ReachabilityResult values instead of throwing.
 */
using System.Net.Sockets;

namespace MIRALOR.OneStop.Core.Services;

/// <summary>
/// A bounded TCP reachability probe for offline/firewall detection.
/// </summary>
public static class TcpProbe
{
    /// <summary>Attempt a connect within <paramref name="timeout"/> and report the outcome.</summary>
    /// <remarks>
    /// A blocked or unreachable endpoint must never hang the UI; callers rely on the
    /// timeout to bound the wait.
    /// </remarks>
    public static async Task<ReachabilityResult> ProbeAsync(Uri url, TimeSpan timeout, CancellationToken ct = default)
    {
        // The linked source fires on the caller's token or after the timeout. The catch filter
        // below tells them apart: only the timeout becomes TimedOut, and caller cancellation
        // propagates.
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(timeout);
        try
        {
            using var client = new TcpClient();
            // Uri.Port gives the scheme's default port when none is written, for example 443 for
            // https.
            await client.ConnectAsync(url.Host, url.Port, timeoutCts.Token).ConfigureAwait(false);
            return ReachabilityResult.Reachable;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return ReachabilityResult.TimedOut;
        }
        catch (SocketException ex) when (ex.SocketErrorCode is SocketError.NetworkDown or SocketError.NetworkUnreachable)
        {
            return ReachabilityResult.Offline;
        }
        catch (SocketException)
        {
            return ReachabilityResult.Unreachable;
        }
    }
}
