/*
 * Shared test helpers: the sample portal catalog, a fake HTTP handler that serves bytes by path,
 * a settable clock, and an update rig that signs manifests with a fresh ECDSA P-256 key.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using MIRALOR.OneStop.Core.Catalog;
using MIRALOR.OneStop.Core.Diagnostics;
using MIRALOR.OneStop.Core.Services;
using MIRALOR.OneStop.Core.Updates;
using MIRALOR.OneStop.Core.Versioning;

namespace MIRALOR.OneStop.Core.Tests;

static class Samples
{
    public const string CatalogJson = """
        { // portal-catalog.json
          "catalogVersion": "2025.1",
          "authHosts": ["login.harbor.edu", "sso.local"],
          "defaultEntryId": "lib",
          "entries": [
            { "id": "lms", "displayName": "LMS", "url": "https://lms.harbor.edu/", "kind": "inApp",
              "allowedHosts": ["*.harbor.edu", "intranet", "*.facebook.com"], "allowInsecureHttp": true },
            { "id": "lib", "displayName": "Library", "url": "https://lib.harbor.edu/", "network": "campusVpn",
              "allowedHosts": ["*.harbor.edu", "intranet"] },
            { "id": "ext", "displayName": "Mail", "url": "https://mail.example.com/", "kind": "External" },
          ],
        }
        """;

    public static MemoryStream Stream(string text) => new(Encoding.UTF8.GetBytes(text));

    public static Task<PortalCatalogService> LoadCatalog() => PortalCatalogService.LoadAsync(Stream(CatalogJson));
}

/// <summary>Serves registered bodies by URL path, whatever the scheme or host.</summary>
sealed class FakeHandler : HttpMessageHandler
{
    private readonly Dictionary<string, (byte[] Body, string? FinalUrl)> _routes = new();

    public void Serve(string path, byte[] body, string? finalUrl = null) => _routes[path] = (body, finalUrl);

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
        Task.FromResult(_routes.TryGetValue(request.RequestUri!.AbsolutePath, out var r)
            ? new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new ByteArrayContent(r.Body),
                RequestMessage = r.FinalUrl is null ? request : new HttpRequestMessage(HttpMethod.Get, r.FinalUrl),
            }
            : new HttpResponseMessage(HttpStatusCode.NotFound));
}

sealed class Clock(DateTimeOffset now) : TimeProvider
{
    public DateTimeOffset Now { get; set; } = now;
    public override DateTimeOffset GetUtcNow() => Now;
}

/// <summary>An update service over the fake handler, with its key, clock, preferences and temp folder.</summary>
sealed class UpdateRig : IDisposable
{
    public static readonly byte[] PackageBytes = Encoding.UTF8.GetBytes("installer image bytes");
    private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    public FakeHandler Http { get; } = new();
    public Clock Clock { get; } = new(new DateTimeOffset(2025, 6, 1, 12, 0, 0, TimeSpan.Zero));
    public AppPreferences Prefs { get; } = new(new InMemoryPreferencesService());
    public string Dir { get; } = Directory.CreateTempSubdirectory("onestop-tests-").FullName;

    public UpdateOptions Options => new()
    {
        Channels = { ["stable"] = new Uri("https://updates.harbor.edu/stable.json") },
        PublicKeyPem = _key.ExportSubjectPublicKeyInfoPem(),
        AllowedPackageHosts = ["dl.harbor.edu"],
    };

    public UpdateService Service(UpdateOptions? options = null) => new(new HttpClient(Http), options ?? Options,
        new SemanticVersion(1, 0, 0), new PlatformTarget("macos", "arm64", ["dmg"]), Prefs,
        new DiagnosticsService(Path.Combine(Dir, "logs")), Clock);

    public static string Manifest(string version = "1.1.0", string channel = "stable", string os = "macos",
        string url = "https://dl.harbor.edu/app.dmg", string? sha = null, long? size = null) => $$"""
        { "schemaVersion": 1, "channel": "{{channel}}", "version": "{{version}}", "expiresAt": "2025-07-01T00:00:00Z",
          "packages": [ { "os": "{{os}}", "arch": "arm64", "format": "dmg", "url": "{{url}}",
            "sha256": "{{sha ?? Convert.ToHexString(SHA256.HashData(PackageBytes))}}",
            "size": {{size ?? PackageBytes.Length}} } ] }
        """;

    /// <summary>Serves the manifest, its .sig (over other bytes when the signature should fail) and the package.</summary>
    public void Publish(string manifest, bool validSignature = true, string? packageFinalUrl = null)
    {
        var bytes = Encoding.UTF8.GetBytes(manifest);
        var signed = validSignature ? bytes : Encoding.UTF8.GetBytes(manifest + " ");
        var signature = _key.SignData(signed, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        Http.Serve("/stable.json", bytes);
        Http.Serve("/stable.json.sig", Encoding.ASCII.GetBytes(Convert.ToBase64String(signature)));
        Http.Serve("/app.dmg", PackageBytes, packageFinalUrl);
    }

    public void Dispose()
    {
        _key.Dispose();
        Directory.Delete(Dir, recursive: true);
    }
}
