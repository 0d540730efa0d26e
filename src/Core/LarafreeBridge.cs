/*
 * Single facade the UI calls for every feature. Each method forwards to a subsystem of the
 * injected App and returns a task, so callers can await everything the same way: synchronous work
 * is wrapped in completed tasks, and the heavier catalog and registry work runs on the thread
 * pool. The constructor relays subsystem events outward, and calls that change vhosts raise
 * VHostsChanged only when they succeed. Config access goes through a service allow-list and a
 * file-name resolver that keeps reads and writes inside each service's config folder. The shell
 * helpers launch Explorer, a console or the configured editor, and they report failures as results
 * or swallow them rather than throwing.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LaraFree.Core;

/// <summary>Exposes every capability of the app in one place.</summary>
public class LarafreeBridge : ILarafreeBridge
{
    /// <summary>
    /// Application root whose subsystems every method delegates to; it is assigned once in the
    /// constructor.
    /// </summary>
    readonly App _app;

    public LarafreeBridge(App app)
    {
        _app = app;
        // These subscriptions are not removed anywhere in this class. Status events are re-emitted
        // with a fresh snapshot from GetStatuses instead of forwarding any payload.
        _app.Services.StatusChanged += () =>
            ServiceStatusChanged?.Invoke(_app.Services.GetStatuses());
        _app.VHosts.NewFolderDetected += name => NewFolderDetected?.Invoke(name);
        _app.Settings.Changed += () => SettingsChanged?.Invoke();
    }

    // ----- Services -----
    public event Action<Dictionary<string, ServiceStatus>> ServiceStatusChanged;

    /// <summary>
    /// Synchronous reads are wrapped with Task.FromResult, so they run on the caller's thread; the
    /// catalog, tool-card, removal and extension calls further down use Task.Run instead.
    /// </summary>
    public Task<Dictionary<string, ServiceStatus>> ServicesGetAll()
        => Task.FromResult(_app.Services.GetStatuses());
    public Task<ServiceResult> ServicesStart(string name) => _app.Services.StartAsync(name);
    public Task<ServiceResult> ServicesStop(string name) => _app.Services.StopAsync(name);
    public Task<ServiceResult> ServicesRestart(string name) => _app.Services.RestartAsync(name);
    public Task<Dictionary<string, ServiceResult>> ServicesStartAll() => _app.Services.StartAllAsync();
    public Task<Dictionary<string, ServiceResult>> ServicesStopAll() => _app.Services.StopAllAsync();
    public Task<List<string>> ServicesGetLogs(string name, int lines = 200)
        => Task.FromResult(_app.Services.GetLogs(name, lines));

    // ----- VHosts -----
    public event Action<string> NewFolderDetected;

    public Task<List<VHost>> VHostsList() => Task.FromResult(_app.VHosts.List());
    /// <summary>
    /// VHostsChanged fires only after a successful create; a failed result is returned without
    /// raising any event.
    /// </summary>
    public async Task<VHostResult> VHostsCreate(VHostCreateOptions opts)
    {
        VHostResult r = await _app.VHosts.CreateAsync(opts);
        if (r.Ok) VHostsChanged?.Invoke();
        return r;
    }
    /// <summary>
    /// Remove is synchronous, so its result is passed straight to VHostsWithNotify, which raises
    /// the change event on success.
    /// </summary>
    public Task<VHostResult> VHostsRemove(string name) => VHostsWithNotify(_app.VHosts.Remove(name));
    /// <summary>
    /// On success SslEnabled fires before VHostsChanged, and only when enabling; turning SSL off
    /// raises just VHostsChanged.
    /// </summary>
    public async Task<VHostResult> VHostsSetSSL(string name, bool enabled)
    {
        VHostResult r = await _app.VHosts.SetSslAsync(name, enabled);
        if (r.Ok && enabled) SslEnabled?.Invoke(name);
        if (r.Ok) VHostsChanged?.Invoke();
        return r;
    }
    public Task<List<string>> VHostsScanNew() => Task.FromResult(_app.VHosts.ScanForNewFolders());

    public event Action VHostsChanged;

    Task<VHostResult> VHostsWithNotify(VHostResult result)
    {
        if (result.Ok) VHostsChanged?.Invoke();
        return Task.FromResult(result);
    }
    public event Action<string> SslEnabled;

    // ----- Binaries -----
    public Task<List<ToolStatus>> BinariesGetStatus() => Task.FromResult(_app.Registry.GetStatus());
    public Task<List<PackageInfo>> BinariesGetPackages() => Task.FromResult(_app.Downloader.GetPackages());
    public Task<List<PackageEntry>> BinariesGetCatalog()
        => Task.FromResult(PackageCatalog.GetEntries(_app.Downloader, _app.Registry));
    /// <summary>
    /// Installs one package through the batch installer. The key is matched case-insensitively, and
    /// the single outcome at [0] is mapped to a DownloadResult. Ok is true only for a fresh
    /// install, so an AlreadyInstalled outcome comes back with Ok = false and the installer's
    /// message.
    /// </summary>
    public async Task<DownloadResult> BinariesDownload(string key, IProgress<DownloadProgress> progress,
                                                       CancellationToken ct = default)
    {
        PackageInfo p = FindPackage(key);
        if (p == null) return new DownloadResult { Ok = false, Message = $"Unknown package '{key}'." };
        // InstallAsync reports InstallProgress, so the caller's DownloadProgress sink is wrapped
        // in an adapter; a null sink is passed on as null.
        InstallOutcome o = (await _app.Packages.InstallAsync(
            new[] { p }, progress == null ? null : new InstallToDownloadProgress(progress), ct))[0];
        return new DownloadResult
        {
            Ok = o.State == InstallOutcomeState.Installed,
            Message = o.Message,
            ExtractedTo = o.ExtractedTo,
        };
    }
    /// <summary>
    /// Resolves every key before installing anything. The first unknown key aborts the batch with a
    /// single Failed outcome, e.g. keys [a, bad, c] return one outcome for 'bad' and install
    /// nothing. A null key sequence becomes an empty list for the installer.
    /// </summary>
    public async Task<List<InstallOutcome>> BinariesInstallBatch(IEnumerable<string> keys,
                                                                 IProgress<InstallProgress> progress,
                                                                 CancellationToken ct = default)
    {
        var packages = new List<PackageInfo>();
        foreach (string key in keys ?? Enumerable.Empty<string>())
        {
            PackageInfo p = FindPackage(key);
            if (p == null)
                return new List<InstallOutcome>
                {
                    new InstallOutcome { Key = key, Tool = key, State = InstallOutcomeState.Failed,
                                         Message = $"Unknown package '{key}'." },
                };
            packages.Add(p);
        }
        return await _app.Packages.InstallAsync(packages, progress, ct);
    }
    /// <summary>
    /// Scans the downloader's full package list on each call; returns the first case-insensitive
    /// key match, or null when none matches.
    /// </summary>
    PackageInfo FindPackage(string key)
        => _app.Downloader.GetPackages()
               .FirstOrDefault(p => string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// SetActive runs before the completed task is returned, so any exception it throws reaches the
    /// caller directly rather than through the task.
    /// </summary>
    public Task BinariesSetActive(string tool, string version)
    {
        _app.Registry.SetActive(tool, version);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Runs on the thread pool; withSizes is passed through to GetToolCards unchanged.
    /// </summary>
    public Task<List<ToolCard>> BinariesGetToolCards(bool withSizes = true)
        => Task.Run(() => PackageCatalog.GetToolCards(_app.Downloader, _app.Registry, withSizes));

    public Task<ServiceResult> BinariesRemove(string tool, string version)
        => Task.Run(() => _app.Registry.Remove(tool, version));

    // ----- PHP extensions -----
    public Task<List<PhpExtensionInfo>> PhpExtensionsList()
        => Task.Run(() => PhpExtensions.ReadList(_app.Registry));

    /// <summary>
    /// Apply returns a three-part tuple; only the success flag and message are surfaced and the
    /// third item is discarded.
    /// </summary>
    public Task<ServiceResult> PhpExtensionsApply(IDictionary<string, bool> state)
        => Task.Run(() =>
        {
            (bool ok, string message, _) = PhpExtensions.Apply(_app.Registry, _app.Settings, state);
            return new ServiceResult { Ok = ok, Message = message };
        });

    // ----- SSL -----
    public Task<SslStatus> SslStatus(string domain, string name)
        => Task.FromResult(_app.Ssl.GetStatus(name, domain));
    public async Task SslInstallCA() => await _app.Ssl.InstallCaAsync();

    // ----- Config -----
    static readonly string[] AllowedConfigServices = { "apache", "php", "mysql", "mariadb", "redis" };

    /// <summary>
    /// Exact, case-sensitive membership test, so 'Apache' is rejected with ArgumentException. Every
    /// config entry point runs this check first.
    /// </summary>
    static void ValidateService(string service)
    {
        if (!AllowedConfigServices.Contains(service))
            throw new ArgumentException($"Config access to '{service}' is not allowed.");
    }

    /// <summary>
    /// Maps a bare file name to an absolute path inside the service's config folder. The name must
    /// be non-blank and contain no '..', separator or root. The combined path is then normalised
    /// and must still begin with the base folder. Example: ('redis', 'redis.conf') gives
    /// &lt;Etc&gt;\redis\redis.conf, while ('redis', '..\x') is rejected before any path is built.
    /// </summary>
    string ResolveConfigFile(string service, string fileName)
    {
        ValidateService(service);
        if (string.IsNullOrWhiteSpace(fileName)) throw new ArgumentException("File name required.");
        if (fileName.Contains("..") || Path.IsPathRooted(fileName) || fileName.Contains('/') || fileName.Contains('\\'))
            throw new ArgumentException("Invalid file name.");

        // mysql and mariadb share one folder. php uses the active PHP version folder and falls
        // back to Etc when GetVersionDir returns null.
        string baseDir = service switch
        {
            "apache" => Path.Combine(LfPaths.Etc, "apache"),
            "mysql" or "mariadb" => Path.Combine(LfPaths.Etc, "mysql"),
            "redis" => Path.Combine(LfPaths.Etc, "redis"),
            "php" => _app.Registry.GetVersionDir("php") ?? LfPaths.Etc,
            _ => throw new ArgumentException("Service not allowed."),
        };

        string full = Path.GetFullPath(Path.Combine(baseDir, fileName));
        // The prefix comparison ignores case, matching Windows path semantics.
        if (!full.StartsWith(Path.GetFullPath(baseDir), StringComparison.OrdinalIgnoreCase))
            throw new UnauthorizedAccessException("Path traversal blocked.");
        return full;
    }

    /// <summary>
    /// Lists only config files that exist on disk, because AddFile drops missing ones; an allowed
    /// service with nothing present yields an empty list. For php this call can write to disk: a
    /// missing php.ini is created from a bundled template.
    /// </summary>
    public Task<List<ConfigFileInfo>> ConfigList(string service)
    {
        ValidateService(service);
        var list = new List<ConfigFileInfo>();
        switch (service)
        {
            case "apache":
                AddFile(list, Path.Combine(LfPaths.Etc, "apache", "httpd.conf"));
                // httpd-local.conf sits beside httpd.conf in Etc\apache, so either can later be
                // opened through ResolveConfigFile by bare name.
                AddFile(list, LfPaths.ApacheLocalConf);
                break;
            case "mysql":
                AddFile(list, Path.Combine(LfPaths.Etc, "mysql", "mysql.ini"));
                break;
            case "mariadb":
                AddFile(list, Path.Combine(LfPaths.Etc, "mysql", "mariadb.ini"));
                break;
            case "redis":
                AddFile(list, Path.Combine(LfPaths.Etc, "redis", "redis.conf"));
                break;
            case "php":
            {
                // With no PHP version folder there is no php entry at all; this differs from
                // ResolveConfigFile, which falls back to Etc.
                string phpDir = _app.Registry.GetVersionDir("php");
                if (phpDir != null)
                {
                    string iniPath = Path.Combine(phpDir, "php.ini");
                    if (!File.Exists(iniPath))
                    {
                        // PHP doesn't generate php.ini itself (and can run without one);
                        // seed it from a shipped template so "Edit raw" isn't an empty editor.
                        foreach (string src in new[] { "php.ini-production", "php.ini-development" })
                        {
                            // The production template is tried before the development one, and the
                            // loop stops at the first that exists. If neither exists, no php.ini
                            // is created and AddFile then skips it.
                            string srcPath = Path.Combine(phpDir, src);
                            if (File.Exists(srcPath)) { File.Copy(srcPath, iniPath); break; }
                        }
                    }
                    AddFile(list, iniPath);
                }
                break;
            }
        }
        return Task.FromResult(list);
    }

    /// <summary>
    /// A missing file reads as an empty string instead of throwing; an invalid service or file name
    /// still throws from ResolveConfigFile.
    /// </summary>
    public Task<string> ConfigRead(string service, string file)
    {
        string path = ResolveConfigFile(service, file);
        return Task.FromResult(File.Exists(path) ? File.ReadAllText(path) : "");
    }

    /// <summary>
    /// Creates or fully overwrites the resolved file. Validation exceptions are thrown
    /// synchronously, before anything is written.
    /// </summary>
    public Task ConfigWrite(string service, string file, string content)
    {
        File.WriteAllText(ResolveConfigFile(service, file), content);
        return Task.CompletedTask;
    }

    // ----- Installer -----
    public Task<List<AppTemplate>> InstallerGetTemplates() => Task.FromResult(_app.Installer.Templates);
    public Task<List<DepCheck>> InstallerCheckDeps(string templateId) => Task.FromResult(_app.Installer.CheckDeps(templateId));
    public Task<InstallResult> InstallerInstall(InstallOptions opts, IProgress<string> log)
        => _app.Installer.InstallAsync(opts, log);

    // ----- Settings -----
    public event Action SettingsChanged;

    public Task<Dictionary<string, JsonNode>> SettingsGetAll() => Task.FromResult(_app.Settings.GetAllFlat());
    public Task SettingsSet(string section, Dictionary<string, object> values)
    {
        _app.Settings.SetSection(section, values);
        return Task.CompletedTask;
    }
    public Task SettingsReset()
    {
        _app.Settings.Reset();
        return Task.CompletedTask;
    }

    // ----- App -----
    public Dictionary<string, string> AppGetPaths()
        => new Dictionary<string, string>
        {
            ["root"] = LfPaths.Root,
            ["www"] = LfPaths.Www,
            ["etc"] = LfPaths.Etc,
            ["logs"] = LfPaths.Logs,
            ["bin"] = LfPaths.Bin,
        };
    public Task<AppResult> AppOpenPath(string path)
    {
        string dir = (path == "www" ? LfPaths.Www :
                      path == "root" ? LfPaths.Root :
                      path == "etc" ? LfPaths.Etc :
                      path == "logs" ? LfPaths.Logs :
                      path == "bin" ? LfPaths.Bin :
                      string.IsNullOrWhiteSpace(path) ? LfPaths.Www : path);

        try
        {
            if (!Directory.Exists(dir))
                return Task.FromResult(new AppResult { Ok = false, Message = "Directory not found: " + dir });
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "\"" + dir + "\"") { UseShellExecute = true });
            return Task.FromResult(new AppResult { Ok = true, Message = dir });
        }
        catch (Exception ex) { return Task.FromResult(new AppResult { Ok = false, Message = ex.Message }); }
    }
    public Task AppQuit()
    {
        _app.QuitForReal();
        return Task.CompletedTask;
    }
    /// <summary>
    /// There is no existence check on dir. /K keeps the console open after the command, and cd /D
    /// changes drive as well as folder; launch failures are swallowed.
    /// </summary>
    public Task AppOpenTerminal(string dir)
    {
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("cmd.exe", "/K cd /D \"" + dir + "\"") { UseShellExecute = true }); }
        catch { /* best-effort */ }
        return Task.CompletedTask;
    }
    /// <summary>
    /// Uses the general.editorCmd setting. When that is blank, the folder goes to AppOpenPath, so
    /// symbolic names like 'www' also work there, and its AppResult is lost because this method
    /// returns a plain Task.
    /// </summary>
    public Task AppOpenEditor(string dir)
    {
        string cmd = _app.Settings.Get<string>("general", "editorCmd", "");
        try
        {
            if (string.IsNullOrWhiteSpace(cmd))
                return AppOpenPath(dir);                          // fallback: File Explorer
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(cmd, "\"" + dir + "\"") { UseShellExecute = true });
        }
        catch { /* best-effort */ }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Unlike AppOpenEditor, this checks that the file exists first and falls back to Notepad
    /// rather than Explorer when no editor is set. Launch errors come back as Ok = false with the
    /// exception message.
    /// </summary>
    public Task<AppResult> AppOpenEditorFile(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return Task.FromResult(new AppResult { Ok = false, Message = "File not found." });
        string cmd = _app.Settings.Get<string>("general", "editorCmd", "");
        string exe = string.IsNullOrWhiteSpace(cmd) ? "notepad.exe" : cmd;
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe, "\"" + path + "\"") { UseShellExecute = true });
            return Task.FromResult(new AppResult { Ok = true, Message = path });
        }
        catch (Exception ex) { return Task.FromResult(new AppResult { Ok = false, Message = ex.Message }); }
    }

    /// <summary>
    /// Adapts batch-install progress to the single-download shape: only Phase, Current and Total
    /// are copied, so Key, Index and Count are dropped. A null target turns reports into no-ops.
    /// </summary>
    sealed class InstallToDownloadProgress : IProgress<InstallProgress>
    {
        readonly IProgress<DownloadProgress> _target;
        public InstallToDownloadProgress(IProgress<DownloadProgress> target) { _target = target; }
        public void Report(InstallProgress value) => _target?.Report(new DownloadProgress
        {
            Phase = value.Phase, Current = value.Current, Total = value.Total,
        });
    }

    /// <summary>
    /// Skips paths that do not exist and uses the bare file name as the display Name.
    /// </summary>
    static void AddFile(List<ConfigFileInfo> list, string path)
    {
        if (File.Exists(path)) list.Add(new ConfigFileInfo { Name = Path.GetFileName(path), FullPath = path });
    }
}
