/*
 * The jobs that issue #2's parts carry: the Settings page's round trip into the configs, the
 * package zip's folder rule, and the Tools page's install, listing and removal of a package served
 * from a loopback HttpListener.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using LaraFree.Core;
using Xunit;

namespace LaraFree.Tests;

/// <summary>
/// Exercises three jobs against real files under TestEnv's folders: settings flowing into
/// httpd.conf, zip extraction into a version folder, and installing packages served over HTTP. The
/// settings test expects that building a ConfigManager with the SettingsManager is enough for each
/// SetSection to rewrite httpd.conf with no further call. The install test serves archives from a
/// background loop on a loopback port. It then reads the result back through BinaryRegistry and
/// PackageCatalog, and removes it again.
/// </summary>
public class BuildJobsTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so this runs before every test and each one
    /// starts from the state TestEnv.Reset sets up.
    /// </summary>
    public BuildJobsTests() => TestEnv.Reset();

    /// <summary>
    /// Read fresh on each access, so every assertion sees the file as the last settings change left
    /// it.
    /// </summary>
    static string HttpdConf => File.ReadAllText(Path.Combine(LfPaths.Etc, "apache", "httpd.conf"));

    [Fact]
    public void SettingsPageRoundTripReachesHttpdConf()
    {
        // An installed apache version gives ConfigManager something to write httpd.conf for; the
        // empty script body is never run in this test.
        TestEnv.Tool("apache", "2.4", "httpd.exe", "");
        var settings = new SettingsManager();
        var registry = new BinaryRegistry();
        // The instance is discarded on purpose: only its construction is needed, and the Listen
        // 8080 assertion below checks that it took effect.
        _ = new ConfigManager(registry, settings);
        int changed = 0;
        settings.Changed += () => changed++;

        settings.SetSection("ports", new Dictionary<string, object?> { ["apache"] = 8080 });
        settings.SetSection("general", new Dictionary<string, object?> { ["editorCmd"] = "code", ["minimizeToTray"] = false });

        // Changed fires once per SetSection call, not once per key: the second call sets two keys
        // and still adds only one.
        Assert.Equal(2, changed);
        Assert.Equal(8080, settings.GetAllFlat()["ports.apache"].GetValue<int>());
        Assert.False(settings.GetAllFlat()["general.minimizeToTray"].GetValue<bool>());
        Assert.Contains("Listen 8080", HttpdConf);
        // Saved to settings.json: a new manager reads the same values back.
        var reloaded = new SettingsManager();
        // The stored value is an int, so it wins over the int fallback 80.
        Assert.Equal(8080, reloaded.Get("ports", "apache", 80));
        Assert.Equal("code", reloaded.Get("general", "editorCmd", ""));
        // A missing key or a value of another type gives the fallback.
        Assert.Equal("x", reloaded.Get("ports", "apache", "x"));
        Assert.Equal(6379, reloaded.Get("ports", "redis", 6379));

        // Reset raises Changed once more, taking the count from 2 to 3.
        settings.Reset();
        Assert.Equal(3, changed);
        // After Reset the defaults win over the fallbacks: the port reads 80 although 0 is passed,
        // and minimizeToTray reads true although false is passed.
        Assert.Equal(80, settings.Get("ports", "apache", 0));
        Assert.True(settings.Get("general", "minimizeToTray", false));
        Assert.Equal("", settings.Get("general", "editorCmd", "?"));
        // Carriage returns are stripped so the check holds with either line ending, and the
        // trailing \n keeps "Listen 80" from matching inside "Listen 8080".
        Assert.Contains("Listen 80\n", HttpdConf.Replace("\r", ""));
    }

    [Fact]
    public void UnreadableSettingsFileGivesEmptySettings()
    {
        File.WriteAllText(LfPaths.SettingsFile, "{ not json");
        var settings = new SettingsManager();
        // Malformed JSON gives an empty manager rather than an exception, and Get falls back key
        // by key.
        Assert.Empty(settings.GetAllFlat());
        Assert.Equal(443, settings.Get("ports", "https", 443));
    }

    /// <summary>
    /// Each entry holds "content of " plus its own name, so a test can tell which entry an
    /// extracted file came from; the path is returned so the call can be passed straight to
    /// Extract.
    /// </summary>
    static string MakeZip(string path, params string[] entries)
    {
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var e in entries)
        {
            // Disposing the writer at the end of each loop closes the entry before the next
            // CreateEntry, since a ZipArchive in Create mode allows only one open entry.
            using var w = new StreamWriter(zip.CreateEntry(e).Open());
            w.Write("content of " + e);
        }
        return path;
    }

    [Fact]
    public void ZipExtractorDropsOnlyASingleTopFolder()
    {
        string parent = Path.Combine(LfPaths.Tmp, "x");
        // A stale php-cgi.exe that the extraction must overwrite, as the content check below
        // shows.
        Directory.CreateDirectory(Path.Combine(parent, "PHP-8.4"));
        File.WriteAllText(Path.Combine(parent, "PHP-8.4", "php-cgi.exe"), "old");
        var reports = new List<(int, int)>();

        // Both entries share the single top folder php-8.4.1, so it is dropped and the files land
        // directly in parent/PHP-8.4; the callback receives (index, total), giving (1,2) then
        // (2,2).
        string one = ZipExtractor.Extract(MakeZip(Path.Combine(LfPaths.Tmp, "one.zip"), "php-8.4.1/php-cgi.exe", "php-8.4.1/ext/php_gd.dll"),
            parent, "PHP-8.4", (i, n) => reports.Add((i, n)));
        Assert.Equal(Path.Combine(parent, "PHP-8.4"), one);
        Assert.Equal("content of php-8.4.1/php-cgi.exe", File.ReadAllText(Path.Combine(one, "php-cgi.exe")));
        Assert.True(File.Exists(Path.Combine(one, "ext", "php_gd.dll")));
        Assert.Equal(new[] { (1, 2), (2, 2) }, reports);

        // The two top folders a and b leave no single one to drop, so both keep their names; null
        // is accepted as the progress callback.
        string two = ZipExtractor.Extract(MakeZip(Path.Combine(LfPaths.Tmp, "two.zip"), "a/httpd.exe", "b/readme.txt"),
            parent, "Apache", null);
        Assert.True(File.Exists(Path.Combine(two, "a", "httpd.exe")));
        Assert.True(File.Exists(Path.Combine(two, "b", "readme.txt")));
    }

    [Fact]
    public async Task ToolsPageInstallsListsAndRemovesAPackage()
    {
        byte[] zip = File.ReadAllBytes(MakeZip(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".zip"),
            "Redis-x64-7.4.2/redis-server.exe", "Redis-x64-7.4.2/redis.windows.conf"));
        // Binding to port 0 lets the OS pick a free port, and the listener is stopped at once so
        // HttpListener can take that number.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var http = new HttpListener();
        http.Prefixes.Add($"http://127.0.0.1:{port}/");
        http.Start();
        // Serves requests until the listener stops; disposing http at the end of the test ends the
        // loop.
        _ = Task.Run(async () =>
        {
            while (http.IsListening)
            {
                var ctx = await http.GetContextAsync();
                // redis.zip returns the archive, page.zip returns HTML with status 200, and any
                // other path, such as gone.zip, returns 404.
                byte[] body = ctx.Request.Url!.AbsolutePath switch
                {
                    "/redis.zip" => zip,
                    "/page.zip" => Encoding.UTF8.GetBytes("<html>not here</html>"),
                    _ => null!,
                };
                if (body == null) ctx.Response.StatusCode = 404;
                else await ctx.Response.OutputStream.WriteAsync(body);
                ctx.Response.Close();
            }
        });
        // The # heading becomes the card's DisplayName, checked below; the three version lines
        // lead to a valid zip, an HTML page and a 404.
        File.WriteAllText(LfPaths.PackagesConf,
            $"# Redis\n*Redis-7.4=http://127.0.0.1:{port}/redis.zip\nRedis-7.2=http://127.0.0.1:{port}/page.zip\n" +
            $"Redis-7.0=http://127.0.0.1:{port}/gone.zip\n---\n");

        var registry = new BinaryRegistry();
        var downloader = new PackageDownloader();
        var installer = new PackageInstaller(downloader, registry);
        // Outcomes come back in the order of the lines in the file, which the indexes below rely
        // on.
        var outcomes = await installer.InstallAsync(downloader.GetPackages(), null);

        Assert.Equal(InstallOutcomeState.Installed, outcomes[0].State);
        Assert.Equal("Redis-7.4", outcomes[0].Version);
        Assert.Equal(InstallOutcomeState.Failed, outcomes[1].State);
        // The HTML page has status 200, so it is rejected by its content, not by its status.
        Assert.Contains("not return a ZIP", outcomes[1].Message);
        Assert.Equal(InstallOutcomeState.Failed, outcomes[2].State);
        // The archive's top folder Redis-x64-7.4.2 is dropped, and the version key Redis-7.4 names
        // the install folder.
        Assert.True(File.Exists(Path.Combine(LfPaths.ToolBin("redis"), "Redis-7.4", "redis-server.exe")));

        var card = PackageCatalog.GetToolCards(downloader, registry, true).Single(c => c.Tool == "redis");
        Assert.Equal("Redis", card.DisplayName);
        Assert.Equal("Redis-7.4", card.ActiveVersion);
        var row = card.Versions.Single(v => v.Key == "Redis-7.4");
        Assert.Equal(PackageInstallState.Active, row.State);
        Assert.True(row.SizeBytes > 0);
        Assert.Equal("Redis-7.2", card.PrimaryInstallKey);

        // Removal succeeds once; a second removal of the same key reports Ok false instead of
        // throwing.
        var removed = registry.Remove("redis", "Redis-7.4");
        Assert.True(removed.Ok, removed.Message);
        Assert.Empty(registry.GetInstalledVersions("redis"));
        Assert.False(registry.Remove("redis", "Redis-7.4").Ok);
    }
}
