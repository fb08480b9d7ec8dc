/*
 * Test helpers: the app started by the host in stubs/ on its own data folder, with optional
 * saved preferences and a catalog whose Student Portal points at a small web site served here
 * (with a link to an HTTPS server whose certificate is not trusted).
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using MIRALOR.OneStop.Host;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MIRALOR.OneStop.App.Tests;

/// <summary>
/// Each instance runs its own app in a fresh temp folder: data/ holds preferences and logs, and
/// package/config holds the configs the host reads. Dispose stops the test servers and deletes the
/// folder.
/// </summary>
sealed class Session : IDisposable
{
    /// <summary>The sidebar's version line, shown only while the sidebar is expanded.</summary>
    public const string ExpandedSidebar = "Version 1.0.0";

    private readonly string _dir = Directory.CreateTempSubdirectory("onestop-app-").FullName;
    private readonly HttpListener? _site;
    private readonly TcpListener? _untrusted;

    public Session(Dictionary<string, string>? preferences = null, bool localPortal = false, string? updateConfig = null)
    {
        var data = Directory.CreateDirectory(Path.Combine(_dir, "data")).FullName;
        // Preferences are a flat string-to-string JSON object, the same shape Preference reads
        // back.
        if (preferences is not null)
            File.WriteAllText(Path.Combine(data, "preferences.json"), JsonSerializer.Serialize(preferences));
        // Creating package/config and taking its parent gives the package folder with its config
        // subfolder in place.
        var package = Directory.CreateDirectory(Path.Combine(_dir, "package", "config")).Parent!.FullName;
        if (updateConfig is not null)
            File.WriteAllText(Path.Combine(package, "config", "update-config.json"), updateConfig);
        if (localPortal)
        {
            // The untrusted server starts first because the site's home page needs its port for
            // the Secure link.
            _untrusted = StartUntrustedHttps();
            (_site, SiteUrl) = StartSite(((IPEndPoint)_untrusted.LocalEndpoint).Port);
            var catalog = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "config", "portal-catalog.json")))!;
            var portal = catalog["entries"]!.AsArray().First(e => (string?)e!["id"] == "student-portal")!;
            portal["url"] = SiteUrl;
            portal["allowedHosts"] = new JsonArray("127.0.0.1", "localhost");
            portal["allowInsecureHttp"] = true;
            File.WriteAllText(Path.Combine(package, "config", "portal-catalog.json"), catalog.ToJsonString());
        }
        App = HeadlessPlatform.Start(new HostSettings(data, package));
    }

    public HeadlessPlatform App { get; }
    /// <summary>
    /// Stays empty unless localPortal started the site.
    /// </summary>
    public string SiteUrl { get; } = "";
    public string DataDir => App.Settings.DataDirectory;

    public string Do(string command) => App.Do(command);

    /// <summary>The screen once it holds the text (loads and probes finish after the step settles).</summary>
    public string WaitFor(string text, int seconds = 15)
    {
        // Polls every 100 ms until the text appears or the deadline passes. On timeout it still
        // returns the last screen, so the caller's assertion shows what was there.
        var end = DateTime.UtcNow.AddSeconds(seconds);
        string screen;
        while (!(screen = App.Screen()).Contains(text) && DateTime.UtcNow < end)
            Thread.Sleep(100);
        return screen;
    }

    /// <summary>
    /// Null when the preferences file does not exist yet or the key is absent.
    /// </summary>
    public string? Preference(string key) => File.Exists(Path.Combine(DataDir, "preferences.json"))
        ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Path.Combine(DataDir, "preferences.json")))!.GetValueOrDefault(key)
        : null;

    public string Log => File.ReadAllText(Path.Combine(DataDir, "data", "logs", "onestop.log"));

    /// <summary>A page with links the navigation policy allows, asks about, hands out or refuses, and a page that asks for sign-in.</summary>
    private static (HttpListener, string) StartSite(int untrustedPort)
    {
        // Starts at a random port from 41000 to 42999 and steps up until HttpListener binds; a
        // taken port throws HttpListenerException and the next one is tried.
        for (var port = 41000 + Random.Shared.Next(2000); ; port++)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            try { listener.Start(); }
            catch (HttpListenerException) { continue; }
            _ = Task.Run(async () =>
            {
                // Serves one request at a time until Close makes GetContextAsync throw, which ends
                // the loop.
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await listener.GetContextAsync(); }
                    catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException) { return; }
                    // "/" is the home page with one link of each kind the tests follow, "/grades"
                    // is a plain page, "/locked" answers 401, and any other path gets 404.
                    var (status, body) = context.Request.Url!.AbsolutePath switch
                    {
                        "/" => (200, """
                            <title>Portal Home</title><a href="/grades">Grades</a> <a href="/grades" target="_blank">Grades in new window</a>
                            <a href="https://elsewhere.example.org/">Partner</a> <a href="/locked">Records</a> <a href="mailto:registrar@miralor.example">Email</a>
                            <a href="https://accounts.google.com/signin">Sign in with Google</a> <a href="ftp://files.miralor.example/">Files</a>
                            """ + $"<a href=\"https://localhost:{untrustedPort}/\">Secure</a>"),
                        "/grades" => (200, "<title>Grades</title>"),
                        "/locked" => (401, "<title>Sign in</title>"),
                        _ => (404, "<title>Not found</title>"),
                    };
                    context.Response.StatusCode = status;
                    context.Response.ContentType = "text/html";
                    await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body));
                    context.Response.Close();
                }
            });
            return (listener, $"http://127.0.0.1:{port}/");
        }
    }

    /// <summary>An HTTPS server on this machine whose self-signed certificate no client trusts.</summary>
    private static TcpListener StartUntrustedHttps()
    {
        // Port 0 lets the system choose a free port, which the constructor reads back from
        // LocalEndpoint.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        using var key = RSA.Create(2048);
        // The self-signed certificate is valid from a day ago to a day ahead. It is exported to
        // PFX and reloaded so SslStream gets a certificate with its private key in a usable form.
        var certificate = X509CertificateLoader.LoadPkcs12(new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256,
            RSASignaturePadding.Pkcs1).CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1)).Export(X509ContentType.Pfx), null);
        _ = Task.Run(async () =>
        {
            while (true)
            {
                TcpClient accepted;
                try { accepted = await listener.AcceptTcpClientAsync(); }
                catch (Exception ex) when (ex is SocketException or ObjectDisposedException) { return; }
                using var client = accepted;
                // Only the TLS handshake is offered, and the client rejects the certificate. The
                // server's side of that failure is swallowed, and the connection is closed with no
                // HTTP served.
                try { await new SslStream(client.GetStream()).AuthenticateAsServerAsync(certificate); }
                catch (Exception ex) when (ex is IOException or AuthenticationException) { }
            }
        });
        return listener;
    }

    public void Dispose()
    {
        _site?.Close();
        _untrusted?.Stop();
        // Deleting the temp folder can fail while files are still in use; that IOException is
        // ignored.
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }
}
