/*
 * Starts, stops and watches the local services, and holds the plain status and result types that
 * its calls and the app operations return (each result pairs an Ok flag with a message for
 * display). apache, mysql, mariadb and redis each run as a process from the active version of
 * their tool; php has no process of its own (php-cgi runs under Apache's mod_fcgid), so it reports
 * Apache's status and its start, stop and restart act on Apache. Statuses live in memory and
 * StatusChanged is raised after every change of state. The output of mysql, mariadb and redis is
 * appended to logs/<name>.log, while Apache writes that file itself and php's errors land in it. A
 * start that fails, or finds no installed tool, leaves Error with the reason. A database's empty data
 * folder is initialized before its first start, and once the server accepts connections the root
 * password from the settings is applied.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using MySqlConnector;

namespace LaraFree.Core;

public class ServiceStatus
{
    public string Name { get; set; }
    public ServiceState State { get; set; }
    public int Pid { get; set; }
    public string Error { get; set; }
    public bool ManagedByApache { get; set; }
}

public class ServiceResult
{
    public bool Ok { get; set; }
    public string Message { get; set; }
}

public class AppResult
{
    public bool Ok { get; set; }
    public string Message { get; set; }
}

public class ServiceController
{
    /// <summary>The services with a process of their own; php is reported from apache.</summary>
    private static readonly string[] Own = { "apache", "mysql", "mariadb", "redis" };

    /// <summary>A process that exits within this time after its start failed to start.</summary>
    private static readonly TimeSpan StartupGrace = TimeSpan.FromSeconds(2);

    /// <summary>How long a database may then take to accept connections on its port.</summary>
    private static readonly TimeSpan DbReadyTimeout = TimeSpan.FromSeconds(60);

    private readonly BinaryRegistry _registry;
    private readonly SettingsManager _settings;
    private readonly ConfigManager _config;

    /// <summary>
    /// Guards _statuses and _procs: the Exited handlers run on pool threads.
    /// </summary>
    private readonly object _gate = new();
    private readonly Dictionary<string, ServiceStatus> _statuses = new();
    private readonly Dictionary<string, Process> _procs = new();
    private readonly object _logGate = new();

    /// <summary>
    /// The last line Apache wrote on its error stream, where httpd reports what stops it before
    /// its ErrorLog is open; kept in memory, since httpd holds logs/apache.log itself.
    /// </summary>
    private string? _apacheError;

    public event Action? StatusChanged;

    public ServiceController(BinaryRegistry registry, SettingsManager settings, ConfigManager config)
    {
        _registry = registry;
        _settings = settings;
        _config = config;
        foreach (var n in Own) _statuses[n] = new ServiceStatus { Name = n, State = ServiceState.Stopped };
    }

    /// <summary>
    /// A snapshot: one copy per service, in the Dashboard's order, with php mirroring apache.
    /// </summary>
    public Dictionary<string, ServiceStatus> GetStatuses()
    {
        lock (_gate)
        {
            var all = new Dictionary<string, ServiceStatus>();
            foreach (var n in new[] { "apache", "php", "mysql", "mariadb", "redis" })
            {
                var s = _statuses[n == "php" ? "apache" : n];
                all[n] = new ServiceStatus
                {
                    Name = n, State = s.State, Pid = s.Pid, Error = s.Error, ManagedByApache = n == "php",
                };
            }
            return all;
        }
    }

    public async Task<ServiceResult> StartAsync(string name)
    {
        if (name == "php") name = "apache";
        if (!_statuses.ContainsKey(name)) return Fail($"Unknown service '{name}'.");
        string? exe = _registry.GetExePath(name);
        if (exe == null)
        {
            // The Dashboard card shows why, from the status.
            string reason = $"{name} is not installed (no active version).";
            SetState(name, ServiceState.Error, reason);
            return Fail(reason);
        }

        lock (_gate)
        {
            var state = _statuses[name].State;
            if (state == ServiceState.Starting || state == ServiceState.Running)
                return Ok($"{name} is already running.");
            _statuses[name].State = ServiceState.Starting;
            _statuses[name].Error = null!;
        }
        StatusChanged?.Invoke();

        try
        {
            bool isDb = name == "mysql" || name == "mariadb";
            if (name == "apache") _config.BuildApache();
            else if (isDb) _config.BuildDbIni(name);
            else _config.BuildRedisConf();

            if (isDb)
            {
                string? initError = await InitializeIfEmptyAsync(name, exe);
                if (initError != null) return Failed(name, initError);
            }

            long logStart = LogLength(name);
            string args = name switch
            {
                "apache" => $"-f \"{Path.Combine(LfPaths.Etc, "apache", "httpd.conf")}\"",
                "redis" => $"\"{Path.Combine(LfPaths.Etc, "redis", "redis.conf")}\"",
                _ => $"--defaults-file=\"{DbIni(name)}\" --console",
            };
            // Apache writes its own log (httpd.conf's ErrorLog is logs/apache.log).
            if (name == "apache") _apacheError = null;
            var p = Launch(name, exe, args, toLog: name != "apache");
            lock (_gate) _procs[name] = p;
            p.Exited += (_, _) => OnExited(name, p, logStart);
            p.EnableRaisingEvents = true;

            Task exited = p.WaitForExitAsync();
            if (await Task.WhenAny(exited, Task.Delay(StartupGrace)) != exited && isDb)
                await WaitForPortAsync(Port, exited);

            // Checked under the lock so that an exit is seen either here or by OnExited.
            bool failed;
            lock (_gate)
            {
                failed = p.HasExited;
                if (failed) _procs.Remove(name);
                else
                {
                    _statuses[name].State = ServiceState.Running;
                    _statuses[name].Pid = p.Id;
                }
            }
            if (failed)
            {
                await exited;
                return Failed(name, LastLineSince(name, logStart) ?? (name == "apache" ? _apacheError : null)
                    ?? $"exited with code {p.ExitCode}");
            }
            StatusChanged?.Invoke();

            string? passwordError = isDb ? await ApplyRootPasswordAsync() : null;
            return Ok(passwordError == null ? $"{name} started." : $"{name} started, but {passwordError}");
        }
        catch (Exception ex)
        {
            lock (_gate) _procs.Remove(name);
            return Failed(name, ex.Message);
        }
    }

    public async Task<ServiceResult> StopAsync(string name)
    {
        if (name == "php") name = "apache";
        if (!_statuses.ContainsKey(name)) return Fail($"Unknown service '{name}'.");

        Process? p;
        lock (_gate)
        {
            if (!_procs.Remove(name, out p)) return Ok($"{name} is not running.");
            _statuses[name].State = ServiceState.Stopping;
        }
        StatusChanged?.Invoke();

        try { p.Kill(entireProcessTree: true); }
        catch (InvalidOperationException) { /* it has already exited */ }
        await p.WaitForExitAsync();
        p.Dispose();
        SetState(name, ServiceState.Stopped, null);
        return Ok($"{name} stopped.");
    }

    public async Task<ServiceResult> RestartAsync(string name)
    {
        await StopAsync(name);
        return await StartAsync(name);
    }

    /// <summary>
    /// Apache, one database (mysql when it has an active version, else mariadb: they share a port)
    /// and Redis, each only when its tool has an active version.
    /// </summary>
    public async Task<Dictionary<string, ServiceResult>> StartAllAsync()
    {
        var results = new Dictionary<string, ServiceResult>();
        string db = _registry.GetExePath("mysql") != null ? "mysql" : "mariadb";
        foreach (var n in new[] { "apache", db, "redis" })
            if (_registry.GetExePath(n) != null) results[n] = await StartAsync(n);
        return results;
    }

    public async Task<Dictionary<string, ServiceResult>> StopAllAsync()
    {
        string[] running;
        lock (_gate) running = _procs.Keys.ToArray();
        var results = new Dictionary<string, ServiceResult>();
        foreach (var n in running) results[n] = await StopAsync(n);
        return results;
    }

    /// <summary>
    /// The last lines of logs/&lt;name&gt;.log; no file gives an empty list. php's errors land in
    /// Apache's log, since php-cgi runs inside Apache.
    /// </summary>
    public List<string> GetLogs(string name, int lines)
    {
        if (name == "php") name = "apache";
        string path = LfPaths.LogFile(name);
        if (!File.Exists(path)) return new List<string>();
        var all = ReadFrom(path, 0).Split('\n').Select(l => l.TrimEnd('\r')).ToList();
        if (all.Count > 0 && all[^1] == "") all.RemoveAt(all.Count - 1);
        return all.Skip(Math.Max(0, all.Count - lines)).ToList();
    }

    /// <summary>
    /// An exit after the start succeeded: code 0 reads as stopped, anything else as an error. The
    /// start and stop paths handle the exits they cause themselves.
    /// </summary>
    private void OnExited(string name, Process p, long logStart)
    {
        lock (_gate)
        {
            if (!_procs.TryGetValue(name, out var current) || current != p ||
                _statuses[name].State != ServiceState.Running) return;
            _procs.Remove(name);
        }
        p.WaitForExit();    // lets the redirected output reach the log
        if (p.ExitCode == 0) SetState(name, ServiceState.Stopped, null);
        else SetState(name, ServiceState.Error, LastLineSince(name, logStart) ?? $"exited with code {p.ExitCode}");
    }

    /// <summary>
    /// Runs the flavor's initialization while its data folder is empty; returns the failure, or
    /// null.
    /// </summary>
    private async Task<string?> InitializeIfEmptyAsync(string flavor, string mysqld)
    {
        // The folder BuildDbIni made: Data/<flavor>/<version folder>.
        string dataDir = Path.Combine(LfPaths.Data, flavor, Path.GetFileName(_registry.GetVersionDir(flavor)!));
        if (Directory.EnumerateFileSystemEntries(dataDir).Any()) return null;

        long logStart = LogLength(flavor);
        using var p = flavor == "mysql"
            ? Launch(flavor, mysqld, $"--defaults-file=\"{DbIni(flavor)}\" --initialize-insecure", toLog: true)
            : Launch(flavor, Path.Combine(Path.GetDirectoryName(mysqld)!, "mariadb-install-db.exe"),
                     $"--datadir=\"{dataDir}\"", toLog: true);
        await p.WaitForExitAsync();
        return p.ExitCode == 0 ? null
            : "initializing the data folder failed: " + (LastLineSince(flavor, logStart) ?? $"exit code {p.ExitCode}");
    }

    /// <summary>
    /// Applies a non-empty mysql.rootPassword. Root logging in with it means it is in place;
    /// logging in with no password means a fresh server, whose account gets it. Returns why it
    /// could not be applied, or null.
    /// </summary>
    private async Task<string?> ApplyRootPasswordAsync()
    {
        string password = _settings.Get<string>("mysql", "rootPassword", "");
        if (string.IsNullOrEmpty(password)) return null;
        try
        {
            await using var c = new MySqlConnection(ConnectionString(password));
            await c.OpenAsync();
            return null;
        }
        catch (MySqlException) { /* not set yet: try the empty password below */ }
        try
        {
            await using var c = new MySqlConnection(ConnectionString(""));
            await c.OpenAsync();
            // The password goes on the account this login matched: with skip-name-resolve a TCP
            // login from 127.0.0.1 never matches root@localhost on MariaDB 10.11, but root@127.0.0.1
            // (which Debian's mariadb-install-db creates). ALTER USER CURRENT_USER() is no way
            // round that: MariaDB 10.11 stores an empty password for it.
            await using var who = new MySqlCommand("SELECT CURRENT_USER()", c);
            string account = (string)(await who.ExecuteScalarAsync())!;
            int at = account.LastIndexOf('@');
            // Positional parameters, since @user@@host would read as a system variable.
            await using var cmd = new MySqlCommand("ALTER USER ?@? IDENTIFIED BY ?", c);
            cmd.Parameters.Add(new MySqlParameter { Value = account[..at] });
            cmd.Parameters.Add(new MySqlParameter { Value = account[(at + 1)..] });
            cmd.Parameters.Add(new MySqlParameter { Value = password });
            await cmd.ExecuteNonQueryAsync();
            return null;
        }
        catch (Exception ex)
        {
            return "the root password could not be applied: " + ex.Message;
        }
    }

    private string ConnectionString(string password) => new MySqlConnectionStringBuilder
    {
        Server = "127.0.0.1",
        Port = (uint)Port,
        UserID = "root",
        Password = password,
        Pooling = false,
        ConnectionTimeout = 5,
        // MySQL 8's default authentication needs the server key when the connection has no TLS.
        AllowPublicKeyRetrieval = true,
    }.ConnectionString;

    private int Port => _settings.Get<int>("ports", "mysql", 3306);

    /// <summary>Returns once the port accepts a connection, the process exits, or time runs out.</summary>
    private static async Task WaitForPortAsync(int port, Task exited)
    {
        var until = DateTime.UtcNow + DbReadyTimeout;
        while (!exited.IsCompleted && DateTime.UtcNow < until)
        {
            try
            {
                using var client = new TcpClient();
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(1));
                await client.ConnectAsync("127.0.0.1", port, cts.Token);
                return;
            }
            catch (Exception) { await Task.Delay(250); }
        }
    }

    private Process Launch(string name, string exe, string args, bool toLog)
    {
        var p = new Process
        {
            StartInfo = new ProcessStartInfo(exe, args)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = toLog,
                RedirectStandardError = toLog || name == "apache",
            },
        };
        if (toLog)
        {
            p.OutputDataReceived += (_, e) => AppendLog(name, e.Data);
            p.ErrorDataReceived += (_, e) => AppendLog(name, e.Data);
        }
        else if (name == "apache")
            p.ErrorDataReceived += (_, e) => { if (!string.IsNullOrWhiteSpace(e.Data)) _apacheError = e.Data.Trim(); };
        p.Start();
        if (toLog) p.BeginOutputReadLine();
        if (p.StartInfo.RedirectStandardError) p.BeginErrorReadLine();
        return p;
    }

    private void AppendLog(string name, string? line)
    {
        if (line == null) return;
        lock (_logGate) File.AppendAllText(LfPaths.LogFile(name), line + Environment.NewLine);
    }

    private static long LogLength(string name)
    {
        var f = new FileInfo(LfPaths.LogFile(name));
        return f.Exists ? f.Length : 0;
    }

    /// <summary>The last non-empty line written to the log since offset, or null.</summary>
    private static string? LastLineSince(string name, long offset)
    {
        string path = LfPaths.LogFile(name);
        if (!File.Exists(path)) return null;
        return ReadFrom(path, offset).Split('\n').Select(l => l.Trim()).LastOrDefault(l => l != "");
    }

    /// <summary>
    /// Reads while a service may still be writing (Apache keeps its log open); an offset past the
    /// end, as after the file was emptied, reads the whole file.
    /// </summary>
    private static string ReadFrom(string path, long offset)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        fs.Position = offset <= fs.Length ? offset : 0;
        using var reader = new StreamReader(fs);
        return reader.ReadToEnd();
    }

    private static string DbIni(string flavor) => Path.Combine(LfPaths.Etc, "mysql", flavor + ".ini");

    private ServiceResult Failed(string name, string reason)
    {
        SetState(name, ServiceState.Error, reason);
        return Fail($"{name} failed to start: {reason}");
    }

    private void SetState(string name, ServiceState state, string? error)
    {
        lock (_gate)
        {
            _statuses[name].State = state;
            _statuses[name].Error = error!;
            if (state != ServiceState.Running) _statuses[name].Pid = 0;
        }
        StatusChanged?.Invoke();
    }

    private static ServiceResult Ok(string message) => new ServiceResult { Ok = true, Message = message };
    private static ServiceResult Fail(string message) => new ServiceResult { Ok = false, Message = message };
}
