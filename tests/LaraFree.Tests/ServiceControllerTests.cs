/*
 * ServiceController through stand-ins: a redis-server.exe that stays up, one that fails at once and
 * one that dies later, tools that are not installed, an httpd.exe that fails on its error stream,
 * and MariaDB's first start and root password
 * against Debian's mariadbd behind mysqld.exe and mariadb-install-db.exe stand-ins.
 */
using System.Net;
using System.Net.Sockets;
using LaraFree.Core;
using MySqlConnector;
using Xunit;

namespace LaraFree.Tests;

/// <summary>
/// Drives ServiceController's start, stop, restart, status, log and event behaviour against short
/// shell scripts written as the tools' executables. Process launch, output capture and exit
/// detection therefore run for real, on Linux, as the /proc check shows. State is read through
/// GetStatuses, and transitions are observed through the StatusChanged event. IAsyncLifetime's
/// DisposeAsync stops anything a test started, even when an assertion fails first. The MariaDB test
/// also needs the system's mariadbd and mariadb-install-db binaries on the machine.
/// </summary>
public class ServiceControllerTests : IAsyncLifetime
{
    private readonly SettingsManager _settings;
    private readonly ServiceController _services;

    /// <summary>
    /// The controller takes the registry, the settings and the config, so it is built last; the
    /// config lets a start write the tool's config file, as the redis.conf check shows.
    /// </summary>
    public ServiceControllerTests()
    {
        TestEnv.Reset();
        // Built as App builds them.
        _settings = new SettingsManager();
        var registry = new BinaryRegistry();
        var config = new ConfigManager(registry, _settings);
        _services = new ServiceController(registry, _settings, config);
    }

    /// <summary>
    /// No async setup is needed; the interface is there for DisposeAsync.
    /// </summary>
    public Task InitializeAsync() => Task.CompletedTask;

    // Whatever a test left running is stopped.
    public Task DisposeAsync() => _services.StopAllAsync();

    [Fact]
    public async Task Redis_starts_shows_its_log_and_stops()
    {
        // Prints ready and its first argument, then execs a long sleep, so the process stays up
        // with the same pid.
        TestEnv.Tool("redis", "7.2", "redis-server.exe", "echo ready; echo \"config $1\"; exec sleep 600");
        var seen = new List<ServiceState>();
        // Records the redis state at every event, so the full order of transitions can be checked
        // at the end.
        _services.StatusChanged += () => seen.Add(_services.GetStatuses()["redis"].State);

        var start = await _services.StartAsync("redis");
        Assert.True(start.Ok, start.Message);
        var status = _services.GetStatuses()["redis"];
        Assert.Equal(ServiceState.Running, status.State);
        Assert.True(status.Pid > 0);
        // A second start finds it running and leaves it alone.
        Assert.True((await _services.StartAsync("redis")).Ok);
        // The same pid shows that no second process was launched.
        Assert.Equal(status.Pid, _services.GetStatuses()["redis"].Pid);

        string conf = Path.Combine(LfPaths.Etc, "redis", "redis.conf");
        Assert.True(File.Exists(conf));
        // Both stdout lines are kept in order, and the argument passed to the process is the path
        // of the generated redis.conf.
        Assert.Equal(new[] { "ready", "config " + conf }, _services.GetLogs("redis", 200));
        // The count takes the newest lines: 1 returns only the last.
        Assert.Equal(new[] { "config " + conf }, _services.GetLogs("redis", 1));
        // A service that never ran gives an empty log, not an error.
        Assert.Empty(_services.GetLogs("mysql", 200));

        Assert.True((await _services.StopAsync("redis")).Ok);
        Assert.Equal(ServiceState.Stopped, _services.GetStatuses()["redis"].State);
        // A live process has a /proc/<pid> folder on Linux, so its absence shows the process
        // really ended and was not just marked Stopped.
        Assert.False(Directory.Exists("/proc/" + status.Pid));
        Assert.Equal(new[] { ServiceState.Starting, ServiceState.Running, ServiceState.Stopping, ServiceState.Stopped }, seen);
        // Stopping a service that is already stopped also reports Ok.
        Assert.True((await _services.StopAsync("redis")).Ok);
    }

    [Fact]
    public async Task A_process_that_exits_ends_in_error_with_its_last_line()
    {
        // Its two lines go out on two pipes; the pause keeps their order in the log.
        TestEnv.Tool("redis", "7.2", "redis-server.exe", "echo starting; sleep 0.3; echo 'Bind failed: port in use' >&2; exit 1");
        var start = await _services.StartAsync("redis");
        Assert.False(start.Ok);
        Assert.Contains("Bind failed: port in use", start.Message);
        Assert.Equal(ServiceState.Error, _services.GetStatuses()["redis"].State);
        // Error keeps only the last line, the stderr one, not "starting" from stdout.
        Assert.Equal("Bind failed: port in use", _services.GetStatuses()["redis"].Error);

        // Dying after a good start is noticed too, with this run's last line.
        TestEnv.Tool("redis", "7.2", "redis-server.exe", "echo up; sleep 4; echo 'Out of memory'; exit 3");
        // Completed from the handler once redis reaches Error; TrySetResult ignores any later
        // events.
        var died = new TaskCompletionSource();
        _services.StatusChanged += () =>
        {
            if (_services.GetStatuses()["redis"].State == ServiceState.Error) died.TrySetResult();
        };
        // The script is still up when the start returns, so the start reports Ok; it dies 4
        // seconds later.
        Assert.True((await _services.StartAsync("redis")).Ok);
        // The bounded wait makes a missed exit fail the test instead of hanging it.
        await died.Task.WaitAsync(TimeSpan.FromSeconds(20));
        // The earlier run's "Bind failed: port in use" is not carried over.
        Assert.Equal("Out of memory", _services.GetStatuses()["redis"].Error);
    }

    [Fact]
    public async Task Missing_tools_and_unknown_names_are_refused()
    {
        // With nothing installed, StartAllAsync starts nothing and returns an empty result.
        Assert.Empty(await _services.StartAllAsync());
        var changes = 0;
        _services.StatusChanged += () => changes++;
        var r = await _services.StartAsync("mariadb");
        Assert.False(r.Ok);
        // The Dashboard card reads why from the status.
        var mariadb = _services.GetStatuses()["mariadb"];
        Assert.Equal(ServiceState.Error, mariadb.State);
        Assert.Equal("mariadb is not installed (no active version).", mariadb.Error);
        Assert.Equal(mariadb.Error, r.Message);
        // A refused start of a known service still fires StatusChanged once.
        Assert.Equal(1, changes);
        // php runs under Apache, so starting it needs Apache.
        r = await _services.StartAsync("php");
        Assert.False(r.Ok);
        Assert.Equal(r.Message, _services.GetStatuses()["php"].Error);
        Assert.Contains("apache", r.Message);
        r = await _services.StartAsync("nginx");
        Assert.False(r.Ok);
        Assert.Contains("nginx", r.Message);
        // php's refusal brings the count to 2, and the unknown nginx adds none.
        Assert.Equal(2, changes);
        // Services the test never touched stay Stopped.
        Assert.Equal(ServiceState.Stopped, _services.GetStatuses()["redis"].State);
    }

    [Fact]
    public async Task Apache_that_exits_at_once_gives_its_error_stream_line_and_php_shows_its_log()
    {
        TestEnv.Tool("apache", "2.4", "bin/httpd.exe",
            "echo 'AH00526: Syntax error on line 22 of httpd-local.conf:' >&2; echo 'Invalid command' >&2; exit 1");
        var start = await _services.StartAsync("apache");
        Assert.False(start.Ok);
        // The last stderr line becomes Error, not the AH00526 line before it.
        Assert.Equal("Invalid command", _services.GetStatuses()["apache"].Error);
        // The failed start wrote no apache log file, so the php log below comes only from the file
        // this test writes.
        Assert.False(File.Exists(LfPaths.LogFile("apache")));

        // php-cgi runs inside Apache, so php's log is Apache's.
        File.WriteAllText(LfPaths.LogFile("apache"), "[fcgid:warn] PHP Warning: Undefined variable\n");
        // Reading php's log gives the lines of the apache log file without the trailing newline.
        Assert.Equal(new[] { "[fcgid:warn] PHP Warning: Undefined variable" }, _services.GetLogs("php", 200));
    }

    [Fact]
    public async Task MariaDb_first_start_initializes_and_sets_the_root_password()
    {
        // The socket path under the test's tmp folder keeps the server off any system-wide socket.
        string sock = Path.Combine(LfPaths.Tmp, "mysqld.sock");
        // Each script passes on the controller's arguments and adds what the system binaries need
        // to run as root from /usr.
        TestEnv.Tool("mariadb", "10.11", "mysqld.exe",
            $"exec /usr/sbin/mariadbd \"$@\" --basedir=/usr --user=root --socket={sock}");
        TestEnv.Tool("mariadb", "10.11", "mariadb-install-db.exe",
            "exec /usr/bin/mariadb-install-db \"$@\" --basedir=/usr --user=root --auth-root-authentication-method=normal");
        // The port and password are set before any start, so both reach the generated config and
        // the first-run setup.
        int port = FreePort();
        _settings.SetSection("ports", new Dictionary<string, object?> { ["mysql"] = port });
        _settings.SetSection("mysql", new Dictionary<string, object?> { ["rootPassword"] = "s3cret" });

        // Only MariaDB is installed, so Start all starts just that.
        var all = await _services.StartAllAsync();
        // Keys lists only the services that were actually started.
        Assert.Equal(new[] { "mariadb" }, all.Keys);
        Assert.True(all["mariadb"].Ok, all["mariadb"].Message);
        Assert.DoesNotContain("could not", all["mariadb"].Message);
        // The installer created the mysql system-table folder in the per-version data directory.
        Assert.True(Directory.Exists(Path.Combine(LfPaths.Data, "mariadb", "10.11", "mysql")));
        await LoginAsync(port, "s3cret");
        // The empty password is refused, so root really has s3cret and was not left blank.
        await Assert.ThrowsAsync<MySqlException>(() => LoginAsync(port, ""));

        // Already in place: nothing to do. A password root cannot use: the start says so.
        var again = await _services.RestartAsync("mariadb");
        Assert.True(again.Ok);
        Assert.DoesNotContain("could not", again.Message);
        _settings.SetSection("mysql", new Dictionary<string, object?> { ["rootPassword"] = "other" });
        // With the setting changed to "other", the restart still succeeds but warns, and root
        // still logs in with s3cret, so its password was left unchanged.
        var other = await _services.RestartAsync("mariadb");
        Assert.True(other.Ok);
        Assert.Contains("root password could not be applied", other.Message);
        await LoginAsync(port, "s3cret");

        // StopAllAsync reports only the services it stopped.
        Assert.Equal(new[] { "mariadb" }, (await _services.StopAllAsync()).Keys);
        Assert.Equal(ServiceState.Stopped, _services.GetStatuses()["mariadb"].State);
    }

    /// <summary>
    /// Pooling=false closes the connection on dispose rather than keeping it idle in a pool, so no
    /// connection stays open to the server.
    /// </summary>
    private static async Task LoginAsync(int port, string password)
    {
        await using var c = new MySqlConnection(
            $"Server=127.0.0.1;Port={port};User ID=root;Password={password};Pooling=false");
        await c.OpenAsync();
    }

    /// <summary>
    /// Asks the OS for a free loopback port by binding to 0, then releases it for MariaDB to take.
    /// </summary>
    private static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }
}
