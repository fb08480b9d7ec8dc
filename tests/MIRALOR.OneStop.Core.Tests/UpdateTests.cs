/*
 * Update rules: every check outcome and when the check time is stored, when a check is due, and
 * the download's refusals (checksum, size, redirect) that must leave no file behind.
 */
using MIRALOR.OneStop.Core.Updates;

namespace MIRALOR.OneStop.Core.Tests;

public class UpdateTests
{
    [Theory]
    [InlineData("not configured", UpdateCheckStatus.NotConfigured)]
    [InlineData("unknown channel", UpdateCheckStatus.Failed)]
    [InlineData("http manifest", UpdateCheckStatus.Failed)]
    [InlineData("bad signature", UpdateCheckStatus.Failed)]
    [InlineData("channel mismatch", UpdateCheckStatus.Failed)]
    [InlineData("expired", UpdateCheckStatus.Failed)]
    [InlineData("up to date", UpdateCheckStatus.UpToDate)]
    [InlineData("no package", UpdateCheckStatus.NoPackageForPlatform)]
    [InlineData("host not approved", UpdateCheckStatus.Failed)]
    public async Task Check_outcome_and_stored_time(string scenario, UpdateCheckStatus expected)
    {
        using var rig = new UpdateRig();
        rig.Publish(scenario switch
        {
            "channel mismatch" => UpdateRig.Manifest(channel: "beta"),
            "up to date" => UpdateRig.Manifest(version: "1.0.0+build.9"),
            "no package" => UpdateRig.Manifest(os: "windows"),
            "host not approved" => UpdateRig.Manifest(url: "https://cdn.example.com/app.dmg"),
            _ => UpdateRig.Manifest(),
        }, validSignature: scenario != "bad signature");
        if (scenario == "expired") rig.Clock.Now = new DateTimeOffset(2025, 7, 1, 0, 0, 1, TimeSpan.Zero);
        var options = scenario switch
        {
            "not configured" => rig.Options with { PublicKeyPem = null },
            "http manifest" => rig.Options with { Channels = new() { ["stable"] = new Uri("http://updates.harbor.edu/stable.json") } },
            _ => rig.Options,
        };

        var result = await rig.Service(options).CheckAsync(scenario == "unknown channel" ? "nightly" : null);

        Assert.Equal(expected, result.Status);
        Assert.Equal(expected == UpdateCheckStatus.Failed ? null : rig.Clock.Now, rig.Prefs.LastUpdateCheckUtc);
    }

    [Theory]
    [InlineData(null, 24.0, true)]
    [InlineData(23.9, 24.0, false)]
    [InlineData(24.0, 24.0, true)]
    [InlineData(0.9, 0.0, false)]
    [InlineData(1.0, 0.0, true)]
    [InlineData(-2.0, 24.0, false)]
    public void Check_is_due_after_clamped_interval(double? hoursAgo, double intervalHours, bool due)
    {
        using var rig = new UpdateRig();
        if (hoursAgo is { } h) rig.Prefs.LastUpdateCheckUtc = rig.Clock.Now.AddHours(-h);

        Assert.Equal(due, rig.Service(rig.Options with { CheckIntervalHours = intervalHours }).IsCheckDue());
    }

    [Theory]
    [InlineData("checksum")]
    [InlineData("oversize")]
    [InlineData("redirect")]
    public async Task Download_refusal_leaves_no_file(string scenario)
    {
        using var rig = new UpdateRig();
        rig.Publish(scenario switch
        {
            "checksum" => UpdateRig.Manifest(sha: new string('a', 64)),
            "oversize" => UpdateRig.Manifest(size: UpdateRig.PackageBytes.Length - 1),
            _ => UpdateRig.Manifest(),
        }, packageFinalUrl: scenario == "redirect" ? "https://evil.example.com/app.dmg" : null);
        var service = rig.Service();
        var result = await service.CheckAsync();
        var destination = Path.Combine(rig.Dir, "downloads");

        await Assert.ThrowsAsync<UpdateVerificationException>(() => service.DownloadAsync(result, destination));

        Assert.Empty(Directory.GetFiles(destination));
    }
}
