/*
 * The generated configs: httpd.conf, the database inis and redis.conf from the installed tools,
 * the PHP extensions job through PhpExtensions and PhpIniTuner, and the Settings page's PHP fields
 * reaching php.ini. Subsystems are created and joined as App joins them.
 */
using LaraFree.Core;
using Xunit;

namespace LaraFree.Tests;

public class ConfigTests
{
    readonly SettingsManager _settings;
    readonly BinaryRegistry _registry;
    readonly ConfigManager _config;

    public ConfigTests()
    {
        TestEnv.Reset();
        _settings = new SettingsManager();
        _registry = new BinaryRegistry();
        _config = new ConfigManager(_registry, _settings);
    }

    /// <summary>Lays out bin/php/PHP-8.4 with the given php.ini and returns its folder.</summary>
    static string Php(string ini)
    {
        var dir = Path.GetDirectoryName(TestEnv.Tool("php", "PHP-8.4", "php-cgi.exe", "exit 0"))!;
        File.WriteAllText(Path.Combine(dir, "php.ini"), ini);
        return dir;
    }

    static string Etc(params string[] parts) => File.ReadAllText(Path.Combine(LfPaths.Etc, Path.Combine(parts)));

    [Fact]
    public void RegenerateAll_WritesConfigsForInstalledTools()
    {
        var apache = Path.GetDirectoryName(Path.GetDirectoryName(
            TestEnv.Tool("apache", "Apache-2.4.70", "bin/httpd.exe", "exit 0")))!;
        TestEnv.Tool("mariadb", "mariadb-12.3.2", "bin/mysqld.exe", "exit 0");
        TestEnv.Tool("redis", "Redis-5.0.14.1", "redis-server.exe", "exit 0");
        var php = Php("");

        // Without mod_fcgid PHP is left out, with a warning saying why.
        _config.RegenerateAll();
        var conf = Etc("apache", "httpd.conf");
        Assert.Contains($"ServerRoot \"{apache}\"", conf);
        Assert.Contains("WARNING: mod_fcgid.so not found", conf);
        Assert.DoesNotContain("LoadModule fcgid_module", conf);
        Assert.DoesNotContain("FcgidWrapper", conf);
        var dataDir = Path.Combine(LfPaths.Data, "mariadb", "mariadb-12.3.2");
        Assert.Contains($"datadir = {dataDir}", Etc("mysql", "mariadb.ini"));
        Assert.True(Directory.Exists(dataDir));
        Assert.False(File.Exists(Path.Combine(LfPaths.Etc, "mysql", "mysql.ini")));
        Assert.Contains("port 6379", Etc("redis", "redis.conf"));

        // With mod_fcgid, the active PHP runs as its FastCGI wrapper, reading its own php.ini.
        Directory.CreateDirectory(Path.Combine(apache, "modules"));
        File.WriteAllText(Path.Combine(apache, "modules", "mod_fcgid.so"), "");
        _config.RegenerateAll();
        conf = Etc("apache", "httpd.conf");
        Assert.Contains("LoadModule fcgid_module modules/mod_fcgid.so", conf);
        Assert.Contains($"FcgidInitialEnv PHPRC \"{php}\"", conf);
        Assert.Contains($"FcgidWrapper \"{php}/php-cgi.exe\" .php", conf);
        Assert.DoesNotContain("WARNING", conf);
        Assert.Contains("extension=mbstring", File.ReadAllText(Path.Combine(php, "php.ini")));
    }

    [Fact]
    public void PhpExtensions_ListThenApplyTunesPhpIni()
    {
        var noPhp = PhpExtensions.Apply(_registry, _settings, new Dictionary<string, bool> { ["gd"] = true });
        Assert.False(noPhp.Ok);

        var dir = Php("extension_dir = \"ext\"\nextension=curl\n;extension=gd\n;extension=sodium\n;extension=C:\\php\\ext\\php_x.dll\n" +
            ";extension=exif      ; Must be after mbstring as it depends on it\n");
        Assert.Equal(new[] { "curl:True", "exif:False", "gd:False", "sodium:False" },
            PhpExtensions.ReadList(_registry).Select(e => $"{e.Name}:{e.Enabled}"));

        var result = PhpExtensions.Apply(_registry, _settings, new Dictionary<string, bool> { ["curl"] = false, ["sodium"] = true, ["exif"] = true });
        Assert.True(result.Ok, result.Message);
        var ini = File.ReadAllLines(Path.Combine(dir, "php.ini"));
        // Lines are switched in place; built-ins the file never names go into LaraFree's block.
        Assert.Equal(new[] { ";extension=curl", "extension=gd", "extension=sodium" }, ini[1..4]);
        Assert.Equal("extension=exif", ini[5]);
        Assert.Contains("extension=mbstring", ini[5..]);
        Assert.DoesNotContain("extension=curl", ini);

        // The saved choice holds through the rebuild every settings change runs.
        _config.RegenerateAll();
        Assert.Equal(new[] { "curl:False", "gd:True", "sodium:True" },
            PhpExtensions.ReadList(_registry).Where(e => e.Name is "curl" or "gd" or "sodium").Select(e => $"{e.Name}:{e.Enabled}"));
    }

    [Fact]
    public void PhpSettings_ReachTheActivePhpIni()
    {
        var dir = Php("display_errors = Off\n;memory_limit = 128M\npost_max_size = 8M\n" +
            ";session.save_path = \"/tmp\"\nsession.save_path = \"/old/php-sessions\"\n");
        var iniPath = Path.Combine(dir, "php.ini");

        // The defaults: in place where php.ini names the directive, else in LaraFree's block.
        _config.RegenerateAll();
        var ini = File.ReadAllLines(iniPath);
        Assert.Equal(new[] { "display_errors = On", "memory_limit = 256M", "post_max_size = 64M" }, ini[..3]);
        Assert.Contains("upload_max_filesize = 64M", ini[3..]);
        // An active line with an old value is the one rewritten, not a commented mention above it.
        Assert.Equal($"session.save_path = \"{LfPaths.Fwd(Path.Combine(LfPaths.Data, "php-sessions"))}\"", ini[4]);

        _settings.SetSection("php", new Dictionary<string, object?>
        { ["displayErrors"] = false, ["memoryLimit"] = "512M", ["uploadMaxSize"] = "128M" });
        ini = File.ReadAllLines(iniPath);
        Assert.Equal(new[] { "display_errors = Off", "memory_limit = 512M", "post_max_size = 128M" }, ini[..3]);
        Assert.Equal("upload_max_filesize = 128M", ini.Single(l => l.StartsWith("upload_max_filesize")));
    }
}
