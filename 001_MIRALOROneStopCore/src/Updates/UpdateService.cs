/*
 * Checks an update channel and downloads the package for this platform, in two steps connected by
 * an UpdateCheckResult. CheckAsync resolves the channel and fetches the manifest and its detached
 * .sig, each read under a size cap. It passes both to ManifestVerifier, and Evaluate then compares
 * the manifest with the running version and picks a package. DownloadAsync accepts only an
 * UpdateAvailable result and re-checks the package URL. It streams the body into a .partial file
 * while hashing and counting bytes, and renames the file only after the SHA-256 matches. The
 * last-check time kept in AppPreferences drives IsCheckDue.
 */
using System.Security.Cryptography;
using MIRALOR.OneStop.Core.Catalog;
using MIRALOR.OneStop.Core.Diagnostics;
using MIRALOR.OneStop.Core.Services;
using MIRALOR.OneStop.Core.Versioning;

namespace MIRALOR.OneStop.Core.Updates;

/// <summary>Outcome of comparing the running version against a channel.</summary>
public sealed record UpdateCheckResult(
    UpdateCheckStatus Status,
    UpdateManifest? Manifest = null,
    UpdatePackage? Package = null,
    string? Error = null)
{
    /// <summary>The version offered by the manifest (when reachable).</summary>
    public SemanticVersion? AvailableVersion =>
        Manifest is not null && SemanticVersion.TryParse(Manifest.Version, out var parsed) ? parsed : null;
}

/// <summary>Progress of a package download.</summary>
public sealed record DownloadProgress(long BytesReceived, long? TotalBytes)
{
    /// <summary>Fraction complete in <c>[0, 1]</c>, or <c>null</c> when the total is unknown.</summary>
    public double? Fraction => TotalBytes is > 0 ? (double)BytesReceived / TotalBytes.Value : null;
}

/// <summary>A verified, downloaded package ready to hand to the platform installer.</summary>
public sealed record DownloadedUpdate(UpdateManifest Manifest, UpdatePackage Package, string FilePath);

/// <summary>
/// Checks an update channel, downloads, and verifies platform packages.
/// </summary>
/// <remarks>
/// <para>
/// Update integrity rests on two independent checks: the manifest (and its detached
/// signature) must verify against a public key embedded in the build, and the
/// downloaded package bytes must match the manifest's SHA-256. A compromised download
/// path alone therefore cannot install code.
/// </para>
/// <para>
/// This service only acquires and proves a file is authentic.
/// </para>
/// </remarks>
/// <param name="http">HTTP client (timeout and proxy preconfigured by the host).</param>
/// <param name="options">Endpoints, pinned key and approved hosts for this build.</param>
/// <param name="currentVersion">Running version.</param>
/// <param name="platform">OS/architecture to select a package for.</param>
/// <param name="preferences">Persists last-check time and channel.</param>
/// <param name="diagnostics">Trace sink.</param>
public sealed class UpdateService(
    HttpClient http,
    UpdateOptions options,
    SemanticVersion currentVersion,
    PlatformTarget platform,
    AppPreferences preferences,
    IDiagnosticsService diagnostics,
    TimeProvider? time = null) : IUpdateService
{
    /// <summary>
    /// Serves due checks, manifest expiry and the stored check time; a supplied TimeProvider
    /// replaces the system clock for all three.
    /// </summary>
    private readonly TimeProvider _time = time ?? TimeProvider.System;

    /// <inheritdoc />
    public SemanticVersion CurrentVersion { get; } = currentVersion;

    /// <inheritdoc />
    public UpdateCheckResult? LastResult { get; private set; }

    /// <inheritdoc />
    public bool IsCheckDue()
    {
        var last = preferences.LastUpdateCheckUtc;
        // No stored time is read as due. LastUpdateCheckUtc also returns null for unparsable text,
        // so that case is due as well.
        if (last is null) return true;
        // The interval is clamped to at least one hour, so a zero or negative setting cannot make
        // every call due; for example, CheckIntervalHours = 0 gives one hour.
        var interval = TimeSpan.FromHours(Math.Max(1, options.CheckIntervalHours));
        // Example: last check 10:00 UTC, interval 24 h, now 09:59 the next day gives 23 h 59 min,
        // so it is not due. If the clock goes backwards the difference is negative, which is also
        // not due.
        return _time.GetUtcNow() - last.Value >= interval;
    }

    /// <inheritdoc />
    public async Task<UpdateCheckResult> CheckAsync(string? channel = null, CancellationToken ct = default)
    {
        // Precedence is the explicit argument, then the user's stored channel, then the build
        // default.
        channel ??= preferences.UpdateChannel ?? options.DefaultChannel;
        var result = await CheckCoreAsync(channel, ct).ConfigureAwait(false);
        // LastResult is replaced on every outcome, failures included.
        LastResult = result;
        // Up-to-date, no-package and not-configured outcomes all count as completed checks here
        // and postpone the next one.
        if (result.Status != UpdateCheckStatus.Failed)
        {
            // Only a completed comparison counts; network errors retry next launch.
            preferences.LastUpdateCheckUtc = _time.GetUtcNow();
        }
        diagnostics.Info($"Update check ({channel}): {result.Status}"
            + (result.Error is null ? "" : " - " + result.Error));
        return result;
    }

    /// <summary>
    /// Turns configuration, channel, network and verification problems into Failed or NotConfigured
    /// results. Cancellation requested by the caller is rethrown, and exception types not caught
    /// below propagate.
    /// </summary>
    private async Task<UpdateCheckResult> CheckCoreAsync(string channel, CancellationToken ct)
    {
        if (!options.IsConfigured)
        {
            return new UpdateCheckResult(UpdateCheckStatus.NotConfigured,
                Error: "Update service has not been configured for this build.");
        }
        // The name must be a key in the build's channel map; an unknown name fails instead of
        // falling back to the default channel.
        if (!options.Channels.TryGetValue(channel, out var manifestUrl))
        {
            return new UpdateCheckResult(UpdateCheckStatus.Failed, Error: $"Unknown update channel '{channel}'.");
        }
        // The scheme is checked before any request is sent.
        if (manifestUrl.Scheme != Uri.UriSchemeHttps)
        {
            return new UpdateCheckResult(UpdateCheckStatus.Failed, Error: "Update manifest must be served over HTTPS.");
        }

        try
        {
            var manifestBytes = await GetBytesLimitedAsync(manifestUrl, options.MaxManifestBytes, ct)
                .ConfigureAwait(false);
            // The signature sits at the manifest URL with ".sig" appended; for example, a manifest
            // at …/stable.json has its signature at …/stable.json.sig.
            var signatureUrl = new Uri(manifestUrl.AbsoluteUri + ".sig");
            // The signature is capped at 4 KiB and decoded as ASCII text for the verifier.
            var signatureBytes = await GetBytesLimitedAsync(signatureUrl, 4 * 1024, ct).ConfigureAwait(false);
            var signature = System.Text.Encoding.ASCII.GetString(signatureBytes);

            // A rejection raised here as UpdateVerificationException is turned into a Failed
            // result by the first handler below, with its message kept.
            var manifest = ManifestVerifier.VerifyAndParse(manifestBytes, signature, options.PublicKeyPem);
            return Evaluate(manifest, channel);
        }
        catch (UpdateVerificationException ex)
        {
            diagnostics.Warn($"Rejected update manifest: {ex.Message}");
            return new UpdateCheckResult(UpdateCheckStatus.Failed, Error: ex.Message);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            // A TaskCanceledException without caller cancellation, such as an HttpClient timeout,
            // is reported as an unreachable server instead.
            if (ct.IsCancellationRequested) throw;
            return new UpdateCheckResult(UpdateCheckStatus.Failed,
                Error: "Could not reach the update server. You can keep using the current version.");
        }
    }

    /// <summary>Compare a verified manifest against the running version.</summary>
    internal UpdateCheckResult Evaluate(UpdateManifest manifest, string channel)
    {
        // Checks run in order: schema, channel, expiry, version, platform package, then package
        // fields. The first failure decides the status.
        if (manifest.SchemaVersion != 1)
        {
            return new UpdateCheckResult(UpdateCheckStatus.Failed,
                Error: $"Unsupported manifest schema {manifest.SchemaVersion}.");
        }
        // A correctly signed manifest for a different channel is still rejected. Names are
        // compared ignoring case.
        if (!string.Equals(manifest.Channel, channel, StringComparison.OrdinalIgnoreCase))
        {
            return new UpdateCheckResult(UpdateCheckStatus.Failed, Error: "Manifest channel does not match the requested channel.");
        }
        // ExpiresAt is optional; a manifest without it never expires here.
        if (manifest.ExpiresAt is { } expires && expires < _time.GetUtcNow())
        {
            return new UpdateCheckResult(UpdateCheckStatus.Failed, Error: "Manifest has expired.");
        }
        if (!SemanticVersion.TryParse(manifest.Version, out var available))
        {
            return new UpdateCheckResult(UpdateCheckStatus.Failed, Error: "Manifest version is not a valid semantic version.");
        }
        // Equal or older versions are UpToDate. The manifest is still attached, so
        // AvailableVersion can report what the channel offers.
        if (available <= CurrentVersion)
        {
            return new UpdateCheckResult(UpdateCheckStatus.UpToDate, manifest);
        }

        // A null package gives NoPackageForPlatform rather than Failed, so CheckAsync still
        // records the check time.
        var package = platform.SelectPackage(manifest.Packages);
        if (package is null)
        {
            return new UpdateCheckResult(UpdateCheckStatus.NoPackageForPlatform, manifest,
                Error: $"No package for {platform.Os}/{platform.Arch} in this release.");
        }

        var packageProblem = ValidatePackage(package);
        if (packageProblem is not null)
        {
            return new UpdateCheckResult(UpdateCheckStatus.Failed, manifest, Error: packageProblem);
        }

        return new UpdateCheckResult(UpdateCheckStatus.UpdateAvailable, manifest, package);
    }

    /// <summary>
    /// Returns null when the package passes, otherwise a user-facing message. Both Evaluate and
    /// DownloadAsync use it.
    /// </summary>
    private string? ValidatePackage(UpdatePackage package)
    {
        if (package.Url.Scheme != Uri.UriSchemeHttps)
        {
            return "Package URL must use HTTPS.";
        }
        // Only hosts accepted by HostMatcher against the build's approved list may serve packages.
        if (!HostMatcher.IsMatch(package.Url.Host, options.AllowedPackageHosts))
        {
            return "Package host is not approved.";
        }
        // A SHA-256 hex digest is exactly 64 hex characters. Either case is accepted, because the
        // final comparison ignores case.
        if (package.Sha256.Length != 64 || !package.Sha256.All(Uri.IsHexDigit))
        {
            return "Package checksum is malformed.";
        }
        return null;
    }

    /// <inheritdoc />
    public async Task<DownloadedUpdate> DownloadAsync(
        UpdateCheckResult result,
        string destinationDirectory,
        IProgress<DownloadProgress>? progress = null,
        CancellationToken ct = default)
    {
        // The property pattern also guarantees that Manifest and Package are non-null for the rest
        // of the method.
        if (result is not { Status: UpdateCheckStatus.UpdateAvailable, Manifest: not null, Package: not null })
        {
            throw new InvalidOperationException("No update is available to download.");
        }
        var manifest = result.Manifest;
        var package = result.Package;

        // Re-validate immediately before downloading (defence in depth, TOCTOU).
        var problem = ValidatePackage(package);
        // Unlike Evaluate, a problem here throws instead of returning a result.
        if (problem is not null) throw new UpdateVerificationException(problem);

        Directory.CreateDirectory(destinationDirectory);
        // Any character other than a letter, digit, '-', '.' or '_' becomes '_', so manifest
        // values cannot add path separators. For example, version 1.2.0+b/7 becomes 1.2.0_b_7.
        var safeName = SafeFileName($"MIRALOR-OneStop-{manifest.Version}-{package.Os}-{package.Arch}.{package.Format}");
        var finalPath = Path.Combine(destinationDirectory, safeName);
        // Bytes land in a side file, so finalPath only ever receives content that passed the
        // checksum.
        var tempPath = finalPath + ".partial";

        try
        {
            Uri finalUrl;
            // ResponseHeadersRead lets the body be streamed and checked chunk by chunk instead of
            // buffered whole.
            using (var response = await http.GetAsync(package.Url, HttpCompletionOption.ResponseHeadersRead, ct)
                       .ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                // The approved-host allowlist is a security boundary: a redirect must not be able to
                // exfiltrate the download to an unapproved host. HttpClient follows redirects by
                // default, so verify the FINAL response URI, not the requested one.
                finalUrl = response.RequestMessage?.RequestUri ?? package.Url;
                if (finalUrl.Scheme != Uri.UriSchemeHttps
                    || !HostMatcher.IsMatch(finalUrl.Host, options.AllowedPackageHosts))
                {
                    throw new UpdateVerificationException("Package download was redirected to an unapproved host.");
                }
                // The progress total prefers Content-Length and falls back to the manifest size.
                // When both are absent or zero, Fraction reports null.
                var total = response.Content.Headers.ContentLength
                    ?? (package.Size > 0 ? package.Size : null);

                using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                await using var source = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                // File.Create truncates any leftover .partial file from an earlier attempt.
                await using var target = File.Create(tempPath);

                var buffer = new byte[81920];
                long received = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                    // The hash is fed exactly the bytes written to disk, so the digest describes
                    // the file.
                    sha.AppendData(buffer, 0, read);
                    received += read;
                    // An oversize body is stopped as soon as it passes the declared size; a body
                    // that is too short is caught only by the checksum. A Size of zero disables
                    // this check.
                    if (package.Size > 0 && received > package.Size)
                    {
                        throw new UpdateVerificationException("Package is larger than the manifest declares.");
                    }
                    progress?.Report(new DownloadProgress(received, total));
                }

                // The digest is produced in lowercase hex and compared ignoring case, so an
                // uppercase digest in the manifest still matches.
                var actual = Convert.ToHexStringLower(sha.GetHashAndReset());
                if (!string.Equals(actual, package.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    throw new UpdateVerificationException(
                        "Downloaded package failed SHA-256 verification and was discarded.");
                }
            }

            // Runs after the using block has disposed the file stream, so the rename does not
            // collide with an open handle.
            File.Move(tempPath, finalPath, overwrite: true);
            diagnostics.Info($"Downloaded and verified update {manifest.Version} ({package.Os}/{package.Arch}).");
            return new DownloadedUpdate(manifest, package, finalPath);
        }
        catch (Exception ex)
        {
            // Every failure, cancellation included, removes the partial file and then rethrows the
            // original exception.
            TryDelete(tempPath);
            diagnostics.Warn("Update download failed: " + ex.Message);
            throw;
        }
    }

    /// <summary>
    /// Buffers a whole response in memory under maxBytes. It checks a declared Content-Length
    /// before reading and the running total while reading, because the header can be missing or
    /// understated.
    /// </summary>
    private async Task<byte[]> GetBytesLimitedAsync(Uri url, int maxBytes, CancellationToken ct)
    {
        using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct)
            .ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        // Defence in depth: a compromised proxy or CDN must not be able to walk the
        // manifest fetch off HTTPS via a redirect.
        var finalUrl = response.RequestMessage?.RequestUri;
        if (finalUrl is not null && finalUrl.Scheme != Uri.UriSchemeHttps)
        {
            throw new UpdateVerificationException("Update server redirected to a non-HTTPS address.");
        }
        if (response.Content.Headers.ContentLength > maxBytes)
        {
            throw new UpdateVerificationException("Update file is too large.");
        }
        await using var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using var ms = new MemoryStream();
        var buffer = new byte[16 * 1024];
        int read;
        while ((read = await stream.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
        {
            ms.Write(buffer, 0, read);
            // For example, with maxBytes 4096, a body arriving as 3000 then 2000 bytes fails on
            // the second chunk at 5000.
            if (ms.Length > maxBytes) throw new UpdateVerificationException("Update file is too large.");
        }
        return ms.ToArray();
    }

    private static string SafeFileName(string name) =>
        string.Concat(name.Select(c => char.IsLetterOrDigit(c) || c is '-' or '.' or '_' ? c : '_'));

    /// <summary>
    /// Best-effort cleanup. IO and access errors are swallowed so that the exception DownloadAsync
    /// rethrows is the original one.
    /// </summary>
    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
