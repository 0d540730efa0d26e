/*
 * Declares the contract a control panel uses to drive the back end, with one group of operations
 * per area: services, sites, tool binaries and PHP extensions, certificates, config files, the app
 * installer, settings and app actions. Almost every operation returns a Task, so callers await it.
 * Besides answering calls, the back end can raise events when service status, sites or settings
 * change.
 */
namespace LaraFree.Core;

using System.Text.Json.Nodes;

/// <summary>
/// Operations the front end uses to drive the back end.
/// </summary>
public interface ILarafreeBridge
{
    // ---------- SERVICES ----------
    Task<Dictionary<string, ServiceStatus>> ServicesGetAll();
    Task<ServiceResult> ServicesStart(string name);
    Task<ServiceResult> ServicesStop(string name);
    Task<ServiceResult> ServicesRestart(string name);
    /// <summary>
    /// The start-all and stop-all calls return a dictionary of ServiceResult values rather than a
    /// single result, so each entry can report its own outcome.
    /// </summary>
    Task<Dictionary<string, ServiceResult>> ServicesStartAll();
    Task<Dictionary<string, ServiceResult>> ServicesStopAll();
    /// <summary>
    /// When the caller omits lines, 200 is passed.
    /// </summary>
    Task<List<string>> ServicesGetLogs(string name, int lines = 200);
    /// <summary>
    /// Handlers receive a status dictionary of the same type that ServicesGetAll returns.
    /// </summary>
    event Action<Dictionary<string, ServiceStatus>> ServiceStatusChanged;

    // ---------- VHOSTS ----------
    Task<List<VHost>> VHostsList();
    Task<VHostResult> VHostsCreate(VHostCreateOptions opts);
    Task<VHostResult> VHostsRemove(string name);
    Task<VHostResult> VHostsSetSSL(string name, bool enabled);
    Task<List<string>> VHostsScanNew();
    event Action VHostsChanged;
    event Action<string> NewFolderDetected;
    event Action<string> SslEnabled;

    // ---------- BINARIES ----------
    Task<List<ToolStatus>> BinariesGetStatus();
    Task<List<PackageInfo>> BinariesGetPackages();
    Task<List<PackageEntry>> BinariesGetCatalog();
    /// <summary>
    /// Progress may be null, and ct defaults to none, so callers opt in to cancellation.
    /// </summary>
    Task<DownloadResult> BinariesDownload(string key, IProgress<DownloadProgress>? progress, CancellationToken ct = default);
    /// <summary>
    /// Returns a list of InstallOutcome values for the batch as a whole.
    /// </summary>
    Task<List<InstallOutcome>> BinariesInstallBatch(IEnumerable<string> keys, IProgress<InstallProgress>? progress, CancellationToken ct = default);
    Task BinariesSetActive(string tool, string version);
    /// <summary>
    /// Omitting withSizes passes true.
    /// </summary>
    Task<List<ToolCard>> BinariesGetToolCards(bool withSizes = true);
    Task<ServiceResult> BinariesRemove(string tool, string version);

    Task<List<PhpExtensionInfo>> PhpExtensionsList();
    /// <summary>
    /// Takes a map from string keys to on/off flags in a single call.
    /// </summary>
    Task<ServiceResult> PhpExtensionsApply(IDictionary<string, bool> state);

    // ---------- SSL ----------
    Task<SslStatus> SslStatus(string domain, string name);
    Task SslInstallCA();

    // ---------- CONFIG ----------
    Task<List<ConfigFileInfo>> ConfigList(string service);
    Task<string> ConfigRead(string service, string file);
    Task ConfigWrite(string service, string file, string content);

    // ---------- INSTALLER ----------
    Task<List<AppTemplate>> InstallerGetTemplates();
    Task<List<DepCheck>> InstallerCheckDeps(string templateId);
    /// <summary>
    /// Log may be null.
    /// </summary>
    Task<InstallResult> InstallerInstall(InstallOptions opts, IProgress<string>? log);

    // ---------- SETTINGS ----------
    Task<Dictionary<string, JsonNode>> SettingsGetAll();
    /// <summary>
    /// Values are typed object?, so null entries are allowed.
    /// </summary>
    Task SettingsSet(string section, Dictionary<string, object?> values);
    Task SettingsReset();
    event Action SettingsChanged;

    // ---------- APP ----------
    Dictionary<string, string> AppGetPaths();
    Task<AppResult> AppOpenPath(string path);
    Task AppQuit();
    Task AppOpenTerminal(string dir);
    Task AppOpenEditor(string dir);
    Task<AppResult> AppOpenEditorFile(string path);
}
