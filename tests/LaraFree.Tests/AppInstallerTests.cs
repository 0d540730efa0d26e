/*
 * The App Templates page through AppInstaller, built as App builds it: the blank and laravel
 * installs (laravel through stand-ins for php.exe and composer.phar), the dependency probe, the
 * refusals that must leave www and the vhosts untouched, a failing composer run, and the www
 * watcher leaving the installer's own folder alone.
 */
using LaraFree.Core;
using Xunit;

namespace LaraFree.Tests;

public class AppInstallerTests
{
    private readonly VHostManager _vhosts;
    private readonly AppInstaller _installer;

    /// <summary>
    /// xUnit builds a new instance for each test, so Reset runs before every test and the settings,
    /// registry, config, SSL and vhost managers are then created over a freshly emptied root,
    /// joined in the same way App joins them.
    /// </summary>
    public AppInstallerTests()
    {
        TestEnv.Reset();
        var settings = new SettingsManager();
        var registry = new BinaryRegistry();
        var config = new ConfigManager(registry, settings);
        var ssl = new SslManager(registry);
        // The same VHostManager goes to the installer and is kept here, so tests can list the
        // sites an install has added.
        _vhosts = new VHostManager(config, ssl, new HostsFileService(), settings);
        _installer = new AppInstaller(registry, _vhosts);
    }

    /// <summary>Collects the streamed log as it is reported (Progress&lt;T&gt; would post later).</summary>
    private sealed class Log : List<string>, IProgress<string>
    {
        /// <summary>
        /// Report may be called from more than one thread, so Add is done under a lock on the list
        /// itself.
        /// </summary>
        public void Report(string value) { lock (this) Add(value); }
    }

    private static string Www(string name) => Path.Combine(LfPaths.Www, name);

    /// <summary>PHP 8.3 (php-cgi.exe is the registry's marker) with the given php.exe, and composer.phar.</summary>
    private static (string Php, string Composer) LaravelTools(string phpBody)
    {
        // php-cgi.exe comes first because its presence is what makes the registry count 8.3 as
        // installed; php.exe beside it is the CLI that runs composer.
        TestEnv.Tool("php", "8.3", "php-cgi.exe", "exit 0");
        var php = TestEnv.Tool("php", "8.3", "php.exe", phpBody);
        // composer.phar goes straight into composer's tool folder, with no version subfolder, and
        // its path is what php.exe is expected to receive.
        var composer = Path.Combine(LfPaths.ToolBin("composer"), "composer.phar");
        File.WriteAllText(composer, "<?php // stand-in");
        return (php, composer);
    }

    [Fact]
    public async Task Blank_WritesPhpinfoPageAndMakesTheSite()
    {
        // An empty folder of that name is no obstacle, and the name is trimmed.
        Directory.CreateDirectory(Www("blog"));
        var log = new Log();

        // " blog " is trimmed to "blog", which gives the domain blog.test, and the empty blog
        // folder made above is reused.
        var r = await _installer.InstallAsync(new InstallOptions { Name = " blog ", TemplateId = "blank" }, log);

        Assert.True(r.Ok, r.Message);
        Assert.Equal("blog.test", r.Domain);
        Assert.Contains("phpinfo()", File.ReadAllText(Path.Combine(Www("blog"), "index.php")));
        Assert.NotEmpty(log);
        var site = Assert.Single(_vhosts.List());
        Assert.Equal("blog", site.Name);
        Assert.Equal("blog.test", site.Domain);
        Assert.Equal(LfPaths.Fwd(Www("blog")), LfPaths.Fwd(site.SiteDir));
        // A blank install leaves SSL off for the new site.
        Assert.False(site.SslEnabled);
    }

    [Fact]
    public async Task Laravel_RunsComposerCreateProjectAndServesPublic()
    {
        // Like create-project: makes the folder it is given, with public/, and talks on both streams.
        var argsFile = Path.Combine(TestEnv.Root, "php-args.txt");
        // The script writes its working directory and then each argument to argsFile, creates
        // $4/public/index.php ($4 being the target folder), and prints one line to stdout and one
        // to stderr.
        var (_, composer) = LaravelTools(
            $"pwd > '{argsFile}'; for a in \"$@\"; do echo \"$a\" >> '{argsFile}'; done\n" +
            "mkdir -p \"$4/public\" && echo '<?php' > \"$4/public/index.php\"\n" +
            "echo 'Creating a \"laravel/laravel\" project'; echo 'Installing dependencies' >&2");
        var log = new Log();

        var r = await _installer.InstallAsync(new InstallOptions { Name = "shop", TemplateId = "laravel" }, log);

        Assert.True(r.Ok, r.Message);
        Assert.Equal("shop.test", r.Domain);
        // The expected lines show that composer runs from the www folder and is given the absolute
        // path of the project folder as its target.
        Assert.Equal(
            [Path.GetFullPath(LfPaths.Www), composer, "create-project", "laravel/laravel", Www("shop")],
            File.ReadAllLines(argsFile));
        Assert.Contains("Creating a \"laravel/laravel\" project", log);
        Assert.Contains("Installing dependencies", log);
        var site = Assert.Single(_vhosts.List());
        // For laravel the site is served from the project's public folder, not from the project
        // folder itself.
        Assert.Equal(LfPaths.Fwd(Path.Combine(Www("shop"), "public")), LfPaths.Fwd(site.SiteDir));
    }

    [Fact]
    public async Task Install_IsNotOfferedByTheWatcher_WhileAFolderMadeByHandIs()
    {
        // Like create-project: the folder first, public/ a while later.
        LaravelTools("mkdir -p \"$4\"; sleep 1; mkdir -p \"$4/public\"");
        var seen = new System.Collections.Concurrent.ConcurrentQueue<string>();
        _vhosts.NewFolderDetected += seen.Enqueue;
        // Watching starts before the install, so any report about shop would already be queued
        // when the loop below checks.
        _vhosts.StartWatching();

        var r = await _installer.InstallAsync(new InstallOptions { Name = "shop", TemplateId = "laravel" }, null);
        Assert.True(r.Ok, r.Message);
        Directory.CreateDirectory(Www("mine"));
        // Polls up to 50 times at 100 ms, about five seconds, and stops at the first reported
        // folder.
        for (int i = 0; i < 50 && seen.IsEmpty; i++) await Task.Delay(100);
        // Only mine is reported; had shop been reported first, the loop would have stopped on it
        // and this check would fail.
        Assert.Equal(["mine"], seen);
    }

    [Fact]
    public void CheckDeps_FindsPhpCliAndComposerOfTheActiveVersion()
    {
        Assert.Empty(_installer.CheckDeps("blank"));
        // Blank needs no tools, and an unknown template id gives an empty list rather than a
        // refusal.
        Assert.Empty(_installer.CheckDeps("nope"));

        var none = _installer.CheckDeps("laravel");
        // The order is php then composer, which the [0] index below relies on.
        Assert.Equal(["php", "composer"], none.Select(d => d.Command));
        Assert.All(none, d => { Assert.False(d.Found); Assert.Contains("not installed", d.Detail); });

        // php-cgi.exe alone makes PHP installed, but create-project needs the CLI beside it.
        TestEnv.Tool("php", "8.3", "php-cgi.exe", "exit 0");
        Assert.False(_installer.CheckDeps("laravel")[0].Found);

        var (php, composer) = LaravelTools("exit 0");
        var found = _installer.CheckDeps("laravel");
        Assert.All(found, d => Assert.True(d.Found));
        // Once a tool is found, Detail holds its full path.
        Assert.Equal([php, composer], found.Select(d => d.Detail));
    }

    [Fact]
    public async Task Refusals_WriteNothing()
    {
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Www("taken")).FullName, "keep.txt"), "mine");
        // In order: an unknown template, an uppercase letter, a leading hyphen, a name that is
        // blank after trimming, 65 characters, a folder that already holds a file, and laravel
        // without its tools.
        var refused = new[]
        {
            new InstallOptions { Name = "site", TemplateId = "wordpress" },
            new InstallOptions { Name = "Blog", TemplateId = "blank" },
            new InstallOptions { Name = "-blog", TemplateId = "blank" },
            new InstallOptions { Name = "  ", TemplateId = "blank" },
            new InstallOptions { Name = new string('a', 65), TemplateId = "blank" },
            new InstallOptions { Name = "taken", TemplateId = "blank" },
            // Neither php nor composer is installed.
            new InstallOptions { Name = "shop", TemplateId = "laravel" },
        };

        foreach (var opts in refused)
        {
            var r = await _installer.InstallAsync(opts, null);
            // The name and template go into the failure message so the failing case can be told
            // apart.
            Assert.False(r.Ok, opts.Name + "/" + opts.TemplateId);
            Assert.False(string.IsNullOrWhiteSpace(r.Message));
        }

        // After every refusal, www holds only taken with its single file, and no site has been
        // added.
        Assert.Equal([Www("taken")], Directory.GetFileSystemEntries(LfPaths.Www));
        Assert.Equal(["keep.txt"], Directory.GetFileSystemEntries(Www("taken")).Select(Path.GetFileName));
        Assert.Empty(_vhosts.List());
    }

    [Fact]
    public async Task Laravel_FailingComposerGivesItsExitCodeAndNoSite()
    {
        LaravelTools("echo 'Could not find package laravel/laravel' >&2; exit 3");
        var log = new Log();

        var r = await _installer.InstallAsync(new InstallOptions { Name = "shop", TemplateId = "laravel" }, log);

        Assert.False(r.Ok);
        // The script's exit code 3 reaches the result message and its stderr line reaches the log,
        // while no site is created.
        Assert.Contains("exit code 3", r.Message);
        Assert.Contains("Could not find package laravel/laravel", log);
        Assert.Empty(_vhosts.List());
    }
}
