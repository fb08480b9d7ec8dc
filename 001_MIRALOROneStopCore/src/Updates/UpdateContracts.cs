/*
 * The update settings read from update-config.json, the signed manifest a channel publishes, the
 * check outcomes, and the contracts of the update service and of the platform installer.
 */
using System.Text.Json.Serialization;
using MIRALOR.OneStop.Core.Versioning;

namespace MIRALOR.OneStop.Core.Updates;

/// <summary>Update endpoints, pinned key and approved hosts for this build.</summary>
public sealed record UpdateOptions
{
    /// <summary>Channel name → HTTPS manifest URL; the signature sits at the same URL plus ".sig".</summary>
    public Dictionary<string, Uri> Channels { get; init; } = new();
    public string DefaultChannel { get; init; } = "stable";
    public int MaxManifestBytes { get; init; } = 64 * 1024;
    /// <summary>PEM of the ECDSA P-256 public key the manifests are signed with.</summary>
    public string? PublicKeyPem { get; init; }
    public IReadOnlyList<string> AllowedPackageHosts { get; init; } = [];
    public double CheckIntervalHours { get; init; } = 24;

    /// <summary>A build without channels or without a key does not check for updates.</summary>
    [JsonIgnore]
    public bool IsConfigured => Channels.Count > 0 && !string.IsNullOrWhiteSpace(PublicKeyPem);
}

public sealed record UpdateManifest
{
    public int SchemaVersion { get; init; }
    public required string Channel { get; init; }
    public required string Version { get; init; }
    public DateTimeOffset? ExpiresAt { get; init; }
    public string? ReleaseNotes { get; init; }
    public Uri? ReleaseNotesUrl { get; init; }
    public IReadOnlyList<UpdatePackage> Packages { get; init; } = [];
}

public sealed record UpdatePackage
{
    public required string Os { get; init; }
    public required string Arch { get; init; }
    /// <summary>File type, for example "dmg" or "pkg".</summary>
    public required string Format { get; init; }
    public required Uri Url { get; init; }
    public required string Sha256 { get; init; }
    /// <summary>Size in bytes; 0 when unknown.</summary>
    public long Size { get; init; }
}

public enum UpdateCheckStatus
{
    UpToDate,
    UpdateAvailable,
    /// <summary>A newer version exists, but not for this OS, architecture or installer format.</summary>
    NoPackageForPlatform,
    NotConfigured,
    Failed,
}

/// <summary>A manifest, signature or package failed verification.</summary>
public sealed class UpdateVerificationException : Exception
{
    public UpdateVerificationException(string message, Exception? inner = null) : base(message, inner) { }
}

public interface IUpdateService
{
    SemanticVersion CurrentVersion { get; }
    UpdateCheckResult? LastResult { get; }
    bool IsCheckDue();
    Task<UpdateCheckResult> CheckAsync(string? channel = null, CancellationToken ct = default);
    Task<DownloadedUpdate> DownloadAsync(UpdateCheckResult result, string destinationDirectory,
        IProgress<DownloadProgress>? progress = null, CancellationToken ct = default);
}

public enum InstallLaunchResult
{
    LauncherOpened,
    UnsupportedPackage,
    Failed,
}

/// <summary>Hands a verified package to the operating system's installer.</summary>
public interface IUpdateInstaller
{
    bool CanInstall(UpdatePackage package);
    Task<InstallLaunchResult> LaunchAsync(DownloadedUpdate update);
}
