/*
 * The rules navigation rests on: the order of NavigationPolicy's checks, HostMatcher patterns,
 * NavigationService's handling of unknown, external and current entries, and the default entry.
 */
using MIRALOR.OneStop.Core.Catalog;
using MIRALOR.OneStop.Core.Models;
using MIRALOR.OneStop.Core.Navigation;

namespace MIRALOR.OneStop.Core.Tests;

public class NavigationTests
{
    /// <summary>
    /// Each case names the portal that makes the request and the expected action. A relative link
    /// and about:srcdoc are blocked while about:blank is allowed. Mail and phone links ask first,
    /// and script links are blocked. A known sign-in page opens outside even from lms, an unknown
    /// host asks, and catalog auth hosts are allowed. Plain HTTP is allowed to the intranet only
    /// for lms, and asks when sent to lms's own host or an auth host.
    /// </summary>
    [Theory]
    [InlineData("lms", "/grades", NavigationAction.Block)]
    [InlineData("lms", "about:blank", NavigationAction.Allow)]
    [InlineData("lms", "about:srcdoc", NavigationAction.Block)]
    [InlineData("lms", "mailto:help@harbor.edu", NavigationAction.ConfirmExternal)]
    [InlineData("ext", "tel:+6321234567", NavigationAction.ConfirmExternal)]
    [InlineData("ext", "javascript:alert(1)", NavigationAction.Block)]
    [InlineData("ext", "https://mail.example.com/inbox", NavigationAction.OpenExternal)]
    [InlineData("lms", "https://www.facebook.com/login", NavigationAction.OpenExternal)]
    [InlineData("lms", "https://accounts.google.com/signin", NavigationAction.OpenExternal)]
    [InlineData("lms", "https://evil.example.com/", NavigationAction.ConfirmExternal)]
    [InlineData("lms", "https://login.harbor.edu/sso", NavigationAction.Allow)]
    [InlineData("lms", "https://sso.local/", NavigationAction.Allow)]
    [InlineData("lms", "http://intranet/page", NavigationAction.Allow)]
    [InlineData("lib", "http://intranet/page", NavigationAction.ConfirmExternal)]
    [InlineData("lms", "http://lms.harbor.edu/", NavigationAction.ConfirmExternal)]
    [InlineData("lms", "http://sso.local/", NavigationAction.ConfirmExternal)]
    public async Task Policy_applies_checks_in_order(string portalId, string target, NavigationAction expected)
    {
        var catalog = await Samples.LoadCatalog();
        var policy = new NavigationPolicy(catalog.Catalog);

        // RelativeOrAbsolute lets "/grades" become a relative Uri instead of throwing.
        var decision = policy.Evaluate(catalog.Find(portalId)!, new Uri(target, UriKind.RelativeOrAbsolute));

        Assert.Equal(expected, decision.Action);
        // IsInsecure is true exactly when an http: target is allowed.
        Assert.Equal(expected == NavigationAction.Allow && target.StartsWith("http:"), decision.IsInsecure);
    }

    /// <summary>
    /// A "*." pattern matches any depth of subdomain, ignoring case, but not the bare domain or a
    /// name that only ends in the same letters. A plain pattern matches only that exact host,
    /// ignoring case, and an empty host never matches.
    /// </summary>
    [Theory]
    [InlineData("lms.harbor.edu", "*.harbor.edu", true)]
    [InlineData("a.b.harbor.edu", "*.harbor.edu", true)]
    [InlineData("LMS.Harbor.EDU", "*.harbor.edu", true)]
    [InlineData("harbor.edu", "*.harbor.edu", false)]
    [InlineData("badharbor.edu", "*.harbor.edu", false)]
    [InlineData("Harbor.edu", "harbor.edu", true)]
    [InlineData("lms.harbor.edu", "harbor.edu", false)]
    [InlineData("", "*.harbor.edu", false)]
    public void Host_patterns_match(string host, string pattern, bool expected) =>
        Assert.Equal(expected, HostMatcher.IsMatch(host, [pattern]));

    [Fact]
    public async Task Navigation_ignores_unknown_and_keeps_section_for_external_or_same()
    {
        // Navigation starts on lib, the default entry.
        var nav = new NavigationService(await Samples.LoadCatalog());
        var sections = 0;
        PortalEntry? external = null;
        nav.SectionChanged += (_, _) => sections++;
        nav.ExternalRequested += (_, e) => external = e;

        // An unknown id returns false and changes nothing.
        Assert.False(nav.NavigateTo("nope"));
        // An external entry returns true and raises ExternalRequested, but the current section
        // stays lib.
        Assert.True(nav.NavigateTo("ext"));
        Assert.Equal("ext", external?.Id);
        Assert.Equal("lib", nav.Current.Id);
        // Navigating to the current entry returns true without raising SectionChanged, so no
        // section event fired in the whole test.
        Assert.True(nav.NavigateTo("lib"));
        Assert.Equal(0, sections);
    }

    [Fact]
    public async Task Default_entry_that_opens_outside_the_app_falls_back_to_the_first_in_app_entry()
    {
        // Makes ext the default and changes its kind to EduroamInfo, so DefaultEntry falls back to
        // lms, the first entry listed.
        var json = Samples.CatalogJson.Replace("\"defaultEntryId\": \"lib\"", "\"defaultEntryId\": \"ext\"")
            .Replace("\"kind\": \"External\"", "\"kind\": \"EduroamInfo\"");

        var service = await PortalCatalogService.LoadAsync(Samples.Stream(json));

        Assert.Equal("lms", service.DefaultEntry.Id);
    }
}
