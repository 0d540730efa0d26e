/*
 * The start-up steps that run on Linux, in App's order: the root is resolved, a legacy root is
 * moved into it, the shipped catalog seeds or updates the root's packages.conf, and the configs
 * are rebuilt from the moved settings.
 */
using LaraFree.Core;
using Xunit;

namespace LaraFree.Tests;

public class StartupTests
{
    static readonly string Shipped = Path.Combine(AppContext.BaseDirectory, "packages.conf");
    const string DeadApache = "https://www.apachelounge.com/download/VS18/binaries/httpd-2.4.68-260827-Win64-VS18.zip";
    const string DeadPhp84 = "https://windows.php.net/downloads/releases/archives/php-8.4.12-nts-Win32-vs17-x64.zip";

    static string ShippedLine(string key) =>
        File.ReadAllLines(Shipped).Single(l => l.TrimStart('*').StartsWith(key + "="));

    [Fact]
    public void Startup_MovesLegacyRootThenUpdatesCatalogAndConfigs()
    {
        TestEnv.Reset();
        foreach (var d in Directory.GetDirectories(TestEnv.Root)) Directory.Delete(d, true);
        var legacy = Path.Combine(TestEnv.Root, "old-home");
        TestEnv.Script(Path.Combine(legacy, "bin", "redis", "5.0", "redis-server.exe"), "exit 0");
        File.WriteAllText(Path.Combine(legacy, "settings.json"), "{\"ports\":{\"redis\":6380}}");
        File.WriteAllText(Path.Combine(legacy, "packages.conf"), $"# Apache\n*Apache-2.4.68={DeadApache}\n---\n");
        File.WriteAllText(Path.Combine(legacy, ".setup_complete"), "");

        // 1. The legacy root moves whole into the new one; the path-bound marker is dropped.
        Assert.True(LegacyRootMigrator.MigrateIfNeeded(LfPaths.Root, legacy, out var report));
        LfPaths.EnsureAll();
        Assert.StartsWith("Moved 4 item(s)", report);
        Assert.False(Directory.Exists(legacy));
        Assert.False(File.Exists(LfPaths.SetupComplete));
        Assert.Contains("moved  settings.json", File.ReadAllText(Path.Combine(LfPaths.Root, LegacyRootMigrator.LogFileName)));

        // 2-5. The moved catalog is kept and its dead pin repointed; the moved settings reach the configs.
        var settings = new SettingsManager();
        PackageCatalog.EnsureCatalogCurrent(settings);
        Assert.StartsWith($"# Apache\n{ShippedLine("Apache-2.4.70")}\n---\n", File.ReadAllText(LfPaths.PackagesConf));
        var registry = new BinaryRegistry();
        var config = new ConfigManager(registry, settings);
        config.RegenerateAll();
        Assert.Contains("port 6380", File.ReadAllText(Path.Combine(LfPaths.Etc, "redis", "redis.conf")));
        Assert.Equal("5.0", registry.GetActive("redis"));
    }

    [Fact]
    public void Migration_LeavesRootsAloneWhenNothingIsToMove()
    {
        TestEnv.Reset();
        var legacy = Path.Combine(TestEnv.Root, "old-home");
        var fresh = Path.Combine(TestEnv.Root, "fresh");

        // A legacy root holding only its packages.conf is no install: it is removed, nothing moves.
        Directory.CreateDirectory(legacy);
        File.WriteAllText(Path.Combine(legacy, "packages.conf"), "");
        Assert.False(LegacyRootMigrator.MigrateIfNeeded(fresh, legacy, out var report));
        Assert.Null(report);
        Assert.False(Directory.Exists(legacy));
        Assert.False(Directory.Exists(fresh));

        // A new root that already has data is never written over; the legacy data stays put.
        Directory.CreateDirectory(Path.Combine(legacy, "www"));
        Assert.False(LegacyRootMigrator.MigrateIfNeeded(LfPaths.Root, legacy, out report));
        Assert.StartsWith("Migration skipped", report);
        Assert.True(Directory.Exists(Path.Combine(legacy, "www")));
        // After an earlier run of ours (its log in the new root), a next start moves what that run
        // could not, and keeps the new root's setup marker.
        File.WriteAllText(Path.Combine(legacy, "settings.json"), "{}");
        File.WriteAllText(Path.Combine(LfPaths.Root, LegacyRootMigrator.LogFileName), "FAILED settings.json");
        File.WriteAllText(LfPaths.SetupComplete, "");
        Assert.True(LegacyRootMigrator.MigrateIfNeeded(LfPaths.Root, legacy, out report));
        Assert.True(File.Exists(Path.Combine(LfPaths.Root, "settings.json")));
        Assert.True(File.Exists(LfPaths.SetupComplete));
        // The legacy root itself in use as the root (the fallback) moves nothing.
        Assert.False(LegacyRootMigrator.MigrateIfNeeded(legacy, Path.Combine(TestEnv.Root, ".", "old-home"), out report));
        Assert.Null(report);
    }

    [Fact]
    public void ResolveRoot_FlagThenEnvironmentThenMarkerThenDefault()
    {
        TestEnv.Reset();
        var app = Path.Combine(TestEnv.Root, "app");
        Directory.CreateDirectory(app);
        File.WriteAllText(Path.Combine(app, LfPaths.MarkerFileName), "");
        Func<string, string> env = name => name == "LAFREE_ROOT" ? " \"/srv/env-root\" " : null!;

        Assert.Equal("/srv/flag-root", LfPaths.ResolveRoot(new[] { "--ROOT", "\"/srv/flag-root\"" }, env, app));
        // A --root with no value after it is ignored.
        Assert.Equal("/srv/env-root", LfPaths.ResolveRoot(new[] { "--root" }, env, app));
        Assert.Equal(app, LfPaths.ResolveRoot(Array.Empty<string>(), _ => "  ", app + "/"));
        Assert.Equal(LfPaths.DefaultRoot, LfPaths.ResolveRoot(null!, _ => null!, TestEnv.Root));
    }

    [Fact]
    public void ShippedCatalog_SeedsAFreshRootAsItIs()
    {
        TestEnv.Reset();
        File.Copy(Shipped, LfPaths.PackagesConf);
        var settings = new SettingsManager();
        PackageCatalog.EnsureCatalogCurrent(settings);

        Assert.Equal(File.ReadAllText(Shipped), File.ReadAllText(LfPaths.PackagesConf));
        var packages = new PackageDownloader().GetPackages();
        // The first-run wizard installs the recommended set: one of each.
        Assert.Equal(new[] { "apache", "php", "mariadb", "mkcert", "composer" },
            packages.Where(p => p.Recommended).Select(p => p.Tool));
        Assert.Equal(PackageCatalog.MkcertPackageUrl, packages.Single(p => p.Tool == "mkcert").Url);
        Assert.Equal(packages.Count, settings.Get("catalog", "knownKeys", "").Split(';').Length);
    }

    [Fact]
    public void EnsureCatalogCurrent_RepairsDeadPinAndAddsShippedPinsOnce()
    {
        TestEnv.Reset();
        File.WriteAllText(LfPaths.PackagesConf,
            $"# PHP\r\nPHP-8.4={DeadPhp84}\r\nPHP-7.4=https://example.invalid/php-7.4.zip\r\n---\r\n");
        PackageCatalog.EnsureCatalogCurrent(new SettingsManager());

        // The dead line takes the shipped URL but keeps the user's (absent) star; missing PHP pins
        // go before the section's ---, missing sections after it (a blank line between them),
        // with the file's line endings.
        var shipped = File.ReadAllLines(Shipped);
        int php = Array.IndexOf(shipped, "# PHP");
        int phpLines = shipped.Skip(php).TakeWhile(l => l != "---").Count() + 1;
        var others = shipped.Take(php).Concat(shipped.Skip(php + phpLines));
        var expected = "# PHP\r\n" + ShippedLine("PHP-8.4").TrimStart('*') + "\r\n"
            + "PHP-7.4=https://example.invalid/php-7.4.zip\r\n"
            + ShippedLine("PHP-8.3") + "\r\n" + ShippedLine("PHP-8.2") + "\r\n---\r\n"
            + string.Join("\r\n", others).Replace("---\r\n#", "---\r\n\r\n#") + "\r\n";
        Assert.Equal(expected, File.ReadAllText(LfPaths.PackagesConf));
        // A user file whose last --- has no line ending gets the same pins on lines of their own.
        TestEnv.Reset();
        File.WriteAllText(LfPaths.PackagesConf,
            $"# PHP\r\nPHP-8.4={DeadPhp84}\r\nPHP-7.4=https://example.invalid/php-7.4.zip\r\n---");
        PackageCatalog.EnsureCatalogCurrent(new SettingsManager());
        Assert.Equal(expected, File.ReadAllText(LfPaths.PackagesConf));

        // A shipped pin the user then deletes stays deleted on the next start.
        var edited = expected.Replace(ShippedLine("PHP-8.2") + "\r\n", "");
        File.WriteAllText(LfPaths.PackagesConf, edited);
        PackageCatalog.EnsureCatalogCurrent(new SettingsManager());
        Assert.Equal(edited, File.ReadAllText(LfPaths.PackagesConf));
    }
}
