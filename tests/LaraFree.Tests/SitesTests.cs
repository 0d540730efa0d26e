/*
 * The Sites page's jobs through VHostManager and SslManager, built as the app builds them: create
 * a site with and without SSL, list, scan and watch www, switch SSL, follow a change of ports,
 * remove, and the refusals the page shows. mkcert.exe is a stand-in over Debian's mkcert with its own CAROOT and no trust
 * store; the hosts file under C:\Windows cannot be changed here, which is the "by hand" branch.
 */
using LaraFree.Core;
using Xunit;

namespace LaraFree.Tests;

/// <summary>
/// Runs the Sites flows against real files under LfPaths. VHostManager writes one .conf per site in
/// VHostDir and reads the site list back from those files. SslManager issues certificates by
/// running an mkcert.exe script, and ConfigManager writes the catch-all _default.conf. VHostManager
/// shares the SettingsManager and ConfigManager instances, so a SetSection in a test reaches
/// existing sites. Tests that need certificates call Mkcert first; without it SslManager reports
/// mkcert as not installed, and sites are made without SSL.
/// </summary>
public class SitesTests
{
    readonly SettingsManager _settings;
    readonly ConfigManager _config;
    readonly SslManager _ssl;
    readonly VHostManager _vhosts;

    public SitesTests()
    {
        TestEnv.Reset();
        _settings = new SettingsManager();
        var registry = new BinaryRegistry();
        _config = new ConfigManager(registry, _settings);
        _ssl = new SslManager(registry);
        // The same settings instance goes to both the config and the vhosts, so a port change seen
        // by one is seen by the other.
        _vhosts = new VHostManager(_config, _ssl, new HostsFileService(), _settings);
    }

    /// <summary>
    /// Points mkcert's CAROOT at the test's tmp folder instead of its default location.
    /// </summary>
    static string CaRoot => Path.Combine(LfPaths.Tmp, "caroot");

    // TRUST_STORES names no store mkcert knows, so -install only creates the CA in CAROOT.
    static void Mkcert() => TestEnv.Script(Path.Combine(LfPaths.ToolBin("mkcert"), "mkcert.exe"),
        $"export CAROOT='{CaRoot}' TRUST_STORES=none\nexec mkcert \"$@\"");

    /// <summary>
    /// The collection expression puts LfPaths.Www ahead of the parts in one array for Path.Combine.
    /// </summary>
    static string Www(params string[] parts) => Path.Combine([LfPaths.Www, .. parts]);

    [Fact]
    public async Task CreateSite_WritesVhostAndFolder_AndListsIt()
    {
        // Because shop/public exists before creation, it becomes the site's root; blog has no
        // public folder and is served from its own folder.
        Directory.CreateDirectory(Www("shop", "public"));   // a Laravel app serves from public
        // A catch-all file in VHostDir that List must not report as a site.
        File.WriteAllText(Path.Combine(LfPaths.VHostDir, "_default.conf"), "ServerName _larafree_default_");

        // The spaces around the name are trimmed, giving the domain shop.test.
        var r = await _vhosts.CreateAsync(new VHostCreateOptions { Name = " shop " });
        Assert.True(r.Ok, r.Message);
        Assert.Equal("shop.test", r.Domain);
        Assert.Contains("127.0.0.1 shop.test", r.Message);   // the hosts file is out of reach here
        Assert.True((await _vhosts.CreateAsync(new VHostCreateOptions { Name = "blog" })).Ok);
        // Creating a site also creates its folder under www when it is missing.
        Assert.True(Directory.Exists(Www("blog")));

        var list = _vhosts.List();
        // blog is listed before shop although shop was created first, and _default does not
        // appear.
        Assert.Equal(["blog", "shop"], list.Select(v => v.Name));
        var shop = list[1];
        Assert.Equal("shop.test", shop.Domain);
        Assert.Equal(Www("shop", "public"), shop.SiteDir);
        Assert.Equal(Www("blog"), list[0].SiteDir);
        Assert.False(shop.SslEnabled);
        Assert.Equal(LfPaths.VHostConf("shop"), shop.ConfigPath);
    }

    [Fact]
    public async Task CreateSiteWithSsl_IssuesItsCertificate()
    {
        Mkcert();
        var r = await _vhosts.CreateAsync(new VHostCreateOptions { Name = "secure", Ssl = true });
        Assert.True(r.Ok, r.Message);
        Assert.DoesNotContain("SSL is off", r.Message);

        Assert.True(_vhosts.List().Single().SslEnabled);
        // The status takes both the site name and the domain, and the certificate file is named
        // after the site.
        var st = _ssl.GetStatus("secure", "secure.test");
        Assert.True(st.CertExists);
        Assert.Equal(Path.Combine(LfPaths.VHostDir, "secure.crt"), st.CertPath);
        // The expiry read from the issued certificate lies more than a year ahead.
        Assert.True(st.ExpiresUtc > DateTime.UtcNow.AddYears(1));
        // The vhost refers to the certificate with forward slashes, as LfPaths.Fwd produces, and
        // the spacing after SSLCertificateFile must match exactly.
        Assert.Contains($"SSLCertificateFile    \"{LfPaths.Fwd(st.CertPath)}\"", File.ReadAllText(LfPaths.VHostConf("secure")));
    }

    [Fact]
    public async Task SslToggle_InstallsCa_ThenSwitchesTheVhost()
    {
        Mkcert();
        await _vhosts.CreateAsync(new VHostCreateOptions { Name = "app" });
        // Made without SSL, so no certificate exists yet.
        Assert.False(_ssl.GetStatus("app", "app.test").CertExists);

        var on = await _vhosts.SetSslAsync("app", true);
        Assert.True(on.Ok, on.Message);
        // Turning SSL on also set up the CA, creating rootCA.pem in CAROOT, before the site's
        // certificate was issued.
        Assert.True(File.Exists(Path.Combine(CaRoot, "rootCA.pem")));
        Assert.True(_ssl.GetStatus("app", "app.test").CertExists);
        var site = _vhosts.List().Single();
        Assert.True(site.SslEnabled);
        Assert.Equal(Www("app"), site.SiteDir);   // read back from the SSL block

        var off = await _vhosts.SetSslAsync("app", false);
        Assert.True(off.Ok, off.Message);
        // Turning SSL off rewrites the vhost without its SSL block; the certificate file is not
        // checked here.
        Assert.False(_vhosts.List().Single().SslEnabled);

        // The first-run wizard's default certificate, which gives the catch-all vhost its HTTPS block.
        var (ok, msg) = await _ssl.EnsureDefaultCertAsync();
        Assert.True(ok, msg);
        // EnsureDefaultVHost is called after the default certificate exists, so _default.conf
        // gains its HTTPS block.
        _config.EnsureDefaultVHost();
        Assert.Contains("SSLEngine on", File.ReadAllText(Path.Combine(LfPaths.VHostDir, "_default.conf")));
    }

    [Fact]
    public async Task PortsChange_MovesExistingSitesAndTheDefaultVhost()
    {
        Mkcert();
        Directory.CreateDirectory(Www("shop", "public"));
        await _vhosts.CreateAsync(new VHostCreateOptions { Name = "shop", Ssl = true });

        // Changing both ports rewrites the existing vhosts: the HTTP block moves to 8080 and
        // redirects to https on 8443, and _default.conf follows.
        _settings.SetSection("ports", new Dictionary<string, object?> { ["apache"] = 8080, ["https"] = 8443 });

        var conf = File.ReadAllText(LfPaths.VHostConf("shop"));
        Assert.Contains("<VirtualHost *:8080>", conf);
        Assert.Contains("Redirect permanent / https://shop.test:8443/", conf);
        Assert.Contains("<VirtualHost *:8443>", conf);
        var site = _vhosts.List().Single();
        Assert.True(site.SslEnabled);
        // The public folder is still found as the root after the rewrite.
        Assert.Equal(Www("shop", "public"), site.SiteDir);
        Assert.Contains("<VirtualHost *:8080>", File.ReadAllText(Path.Combine(LfPaths.VHostDir, "_default.conf")));
    }

    [Fact]
    public async Task RemoveSite_DeletesVhostAndCertificate_KeepsFolder()
    {
        Mkcert();
        await _vhosts.CreateAsync(new VHostCreateOptions { Name = "gone", Ssl = true });
        // A file in the site's folder, to show that removal leaves www content alone.
        File.WriteAllText(Www("gone", "index.php"), "<?php");

        var r = _vhosts.Remove("gone");
        Assert.True(r.Ok, r.Message);
        Assert.Empty(_vhosts.List());
        // No file at all is left in VHostDir, so the certificate went with the vhost.
        Assert.Empty(Directory.GetFiles(LfPaths.VHostDir));
        Assert.True(File.Exists(Www("gone", "index.php")));
    }

    [Fact]
    public async Task Refusals_BadName_Duplicate_UnknownSite()
    {
        // Each name breaks a different rule: uppercase and a hyphen, a leading dot, a space,
        // empty, 65 characters, and a path climb.
        foreach (var bad in new[] { "My-Site", ".site", "a b", "", new string('a', 65), "../etc" })
        {
            var r = await _vhosts.CreateAsync(new VHostCreateOptions { Name = bad });
            Assert.False(r.Ok, bad);
            Assert.Contains("not a valid site name", r.Message);
        }
        // 64 characters is accepted, one fewer than the 65 refused above.
        Assert.True((await _vhosts.CreateAsync(new VHostCreateOptions { Name = new string('a', 64) })).Ok);

        Assert.True((await _vhosts.CreateAsync(new VHostCreateOptions { Name = "blog" })).Ok);
        var dup = await _vhosts.CreateAsync(new VHostCreateOptions { Name = "blog" });
        Assert.False(dup.Ok);
        Assert.Contains("already exists", dup.Message);

        // _default.conf is no site, and a name outside the list touches no file.
        File.WriteAllText(Path.Combine(LfPaths.VHostDir, "_default.conf"), "");
        // Neither a missing site, the _default file's name, nor a path that reaches a real site
        // through .. is acted on by Remove or SetSslAsync.
        foreach (var unknown in new[] { "nosuch", "_default", "../vhosts/blog" })
        {
            Assert.False(_vhosts.Remove(unknown).Ok);
            Assert.False((await _vhosts.SetSslAsync(unknown, false)).Ok);
        }
        // Both the 64-character site and blog remain, and _default.conf is untouched.
        Assert.Equal(2, _vhosts.List().Count);
        Assert.True(File.Exists(Path.Combine(LfPaths.VHostDir, "_default.conf")));
    }

    [Fact]
    public async Task WithoutMkcert_SslCallsAnswerNotInstalled()
    {
        // Mkcert is not called in this test, so there is no mkcert.exe, and both SSL calls answer
        // with the same tuple.
        Assert.False(_ssl.IsInstalled);
        Assert.Equal((false, "mkcert is not installed"), await _ssl.InstallCaAsync());
        Assert.Equal((false, "mkcert is not installed"), await _ssl.EnsureDefaultCertAsync());

        // The site is still made, without SSL, and says why.
        var r = await _vhosts.CreateAsync(new VHostCreateOptions { Name = "plain", Ssl = true });
        // The site is still created with Ok true, and the reason is given in the message.
        Assert.True(r.Ok);
        Assert.Contains("mkcert is not installed", r.Message);
        Assert.False(_vhosts.List().Single().SslEnabled);

        // Turning SSL on for an existing site fails outright instead of falling back, and the
        // vhost stays plain.
        var on = await _vhosts.SetSslAsync("plain", true);
        Assert.False(on.Ok);
        Assert.Contains("mkcert is not installed", on.Message);
        Assert.False(_vhosts.List().Single().SslEnabled);
    }

    [Fact]
    public async Task ScanAndWatcher_OfferOnlyNewFoldersThatCanBeSites()
    {
        // known has a vhost, so the scan must skip its folder.
        await _vhosts.CreateAsync(new VHostCreateOptions { Name = "known" });
        foreach (var d in new[] { "beta", "alpha", "Bad Name" }) Directory.CreateDirectory(Www(d));
        File.WriteAllText(Www("file.txt"), "");
        // Only new folders with valid names are offered: "Bad Name" fails the rule, file.txt is
        // not a folder, and known has a vhost; the result reads alpha, beta, not the creation
        // order.
        Assert.Equal(["alpha", "beta"], _vhosts.ScanForNewFolders());

        var seen = new System.Collections.Concurrent.ConcurrentQueue<string>();
        // The event passes the folder name; a ConcurrentQueue is used because the watcher may
        // raise it off the test's thread.
        _vhosts.NewFolderDetected += seen.Enqueue;
        _vhosts.StartWatching();

        Directory.CreateDirectory(Www("Upper"));                                // fails the rule
        await _vhosts.CreateAsync(new VHostCreateOptions { Name = "made" });    // has its vhost already
        Directory.CreateDirectory(Www("fresh"));
        // Polls for up to 5 seconds (50 × 100 ms) for the first event, then waits 300 ms more so
        // that any late event for Upper or made would show up.
        for (int i = 0; i < 50 && seen.IsEmpty; i++) await Task.Delay(100);
        await Task.Delay(300);
        Assert.Equal(["fresh"], seen);

        // With autoDetectNewSites off, the watcher reports nothing for quiet within 500 ms, but a
        // scan still offers it.
        _settings.Set("general", "autoDetectNewSites", false);
        Directory.CreateDirectory(Www("quiet"));
        await Task.Delay(500);
        Assert.Equal(["fresh"], seen);
        Assert.Contains("quiet", _vhosts.ScanForNewFolders());
    }
}
