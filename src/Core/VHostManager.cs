/*
 * The sites: a site is a folder www/<name>, a vhost file LfPaths.VHostConf(name) and the domain
 * <name>.test with a hosts entry. The vhost files are the record of which sites exist, so List
 * reads them back. Creating, removing and switching SSL write the vhost through ConfigManager, the
 * certificates through SslManager and the hosts entry through HostsFileService; a hosts file that
 * cannot be changed leaves the site in place with a message saying what to add by hand. A settings
 * change writes every site's vhost again, so the sites follow the ports. A watcher on www reports
 * new folders that could become sites.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Text.RegularExpressions;

namespace LaraFree.Core;

public class VHostManager
{
    /// <summary>The rule the Sites page and the installer check, applied to the trimmed name.</summary>
    internal static readonly Regex NamePattern = new(@"^[a-z0-9][a-z0-9\-_.]{0,63}$", RegexOptions.Compiled);

    // The first ServerName and DocumentRoot are the site's: with SSL the port-80 block has no
    // DocumentRoot, and both blocks name the same domain.
    private static readonly Regex ServerNameLine = new(@"^\s*ServerName\s+(\S+)", RegexOptions.Multiline | RegexOptions.IgnoreCase);
    private static readonly Regex DocumentRootLine = new(@"^\s*DocumentRoot\s+""?([^""\r\n]+)""?", RegexOptions.Multiline | RegexOptions.IgnoreCase);
    private static readonly Regex SslEngineOn = new(@"^\s*SSLEngine\s+on\b", RegexOptions.Multiline | RegexOptions.IgnoreCase);

    private readonly ConfigManager _config;
    private readonly SslManager _ssl;
    private readonly HostsFileService _hosts;
    private readonly SettingsManager _settings;
    private FileSystemWatcher? _watcher;

    /// <summary>The folders AppInstaller is installing into, which the watcher does not offer meanwhile.</summary>
    internal readonly ConcurrentDictionary<string, bool> Installing = new();

    /// <summary>Raised on a watcher thread with the name of a new folder in www.</summary>
    public event Action<string>? NewFolderDetected;

    public VHostManager(ConfigManager config, SslManager ssl, HostsFileService hosts, SettingsManager settings)
    {
        _config = config;
        _ssl = ssl;
        _hosts = hosts;
        _settings = settings;
        _settings.Changed += () =>
        {
            foreach (var v in List()) _config.WriteVhost(v.Name, v.Domain, v.SiteDir, v.SslEnabled);
        };
    }

    /// <summary>One entry per .conf in the vhost folder except _default.conf, sorted by name.</summary>
    public List<VHost> List()
    {
        var list = new List<VHost>();
        if (!Directory.Exists(LfPaths.VHostDir)) return list;
        foreach (string path in Directory.GetFiles(LfPaths.VHostDir, "*.conf"))
        {
            string name = Path.GetFileNameWithoutExtension(path);
            if (name == "_default") continue;
            string text = File.ReadAllText(path);
            var server = ServerNameLine.Match(text);
            var docRoot = DocumentRootLine.Match(text);
            list.Add(new VHost
            {
                Name = name,
                Domain = server.Success ? server.Groups[1].Value : "",
                // The file holds forward slashes; the page opens and checks this folder.
                SiteDir = docRoot.Success ? docRoot.Groups[1].Value.Trim().Replace('/', Path.DirectorySeparatorChar) : "",
                SslEnabled = SslEngineOn.IsMatch(text),
                ConfigPath = path
            });
        }
        return list.OrderBy(v => v.Name, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// A failed certificate does not stop the site: it is made without SSL and the message says
    /// why. The vhost is written before the folder is created, so the www watcher does not offer
    /// the new folder as a site of its own.
    /// </summary>
    public async Task<VHostResult> CreateAsync(VHostCreateOptions opts)
    {
        string name = (opts.Name ?? "").Trim();
        if (!NamePattern.IsMatch(name))
            return Fail($"'{name}' is not a valid site name: use lowercase letters, digits and - _ . only, starting with a letter or digit.");
        if (File.Exists(LfPaths.VHostConf(name)))
            return Fail($"Site '{name}' already exists.");

        string domain = name + ".test";
        string folder = Path.Combine(LfPaths.Www, name);
        // A Laravel app serves from its public folder.
        string publicDir = Path.Combine(folder, "public");
        string docRoot = Directory.Exists(publicDir) ? publicDir : folder;

        var notes = new List<string>();
        bool ssl = false;
        if (opts.Ssl)
        {
            var (certOk, certMsg) = await _ssl.CreateSiteCertAsync(name, domain);
            if (certOk) ssl = true;
            else notes.Add("SSL is off, the certificate could not be made: " + certMsg);
        }

        _config.WriteVhost(name, domain, docRoot, ssl);
        Directory.CreateDirectory(folder);
        if (!_hosts.EnsureEntry(domain))
            notes.Add($"The hosts file could not be changed: add the line '127.0.0.1 {domain}' to it by hand.");

        string message = $"Site {domain} created in www{Path.DirectorySeparatorChar}{name}.";
        if (notes.Count > 0) message += " " + string.Join(" ", notes);
        return new VHostResult { Ok = true, Message = message, Domain = domain };
    }

    /// <summary>Deletes the vhost, the site's certificate and the hosts entry; the folder in www stays.</summary>
    public VHostResult Remove(string name)
    {
        var site = Find(name);
        if (site == null) return Fail($"There is no site named '{name}'.");

        File.Delete(site.ConfigPath);
        var cert = _ssl.GetStatus(site.Name, site.Domain);
        File.Delete(cert.CertPath);
        File.Delete(cert.KeyPath);

        string message = $"Site {site.Domain} removed; its folder in www is kept.";
        if (!_hosts.RemoveEntry(site.Domain))
            message += $" The hosts file could not be changed: remove the line '127.0.0.1 {site.Domain}' by hand.";
        return new VHostResult { Ok = true, Message = message, Domain = site.Domain };
    }

    /// <summary>
    /// Enabling installs the local CA first, since the SSL toggle is where a user whose CA install
    /// failed is sent to retry. A CA that is still not trusted does not stop the certificate, as in
    /// the first-run wizard; only a certificate that cannot be made refuses the switch.
    /// </summary>
    public async Task<VHostResult> SetSslAsync(string name, bool enabled)
    {
        var site = Find(name);
        if (site == null) return Fail($"There is no site named '{name}'.");

        string message;
        if (enabled)
        {
            var (caOk, caMsg) = await _ssl.InstallCaAsync();
            var (certOk, certMsg) = await _ssl.CreateSiteCertAsync(site.Name, site.Domain);
            if (!certOk) return Fail($"SSL for {site.Domain} could not be turned on: {certMsg}");
            message = $"SSL is on: https://{site.Domain}";
            if (!caOk) message += $" (the local CA is not trusted yet, browsers will warn: {caMsg})";
        }
        else
        {
            message = $"SSL is off: http://{site.Domain}";
        }

        _config.WriteVhost(site.Name, site.Domain, site.SiteDir, enabled);
        return new VHostResult { Ok = true, Message = message, Domain = site.Domain };
    }

    /// <summary>Folders in www without a vhost whose name passes the rule, sorted.</summary>
    public List<string> ScanForNewFolders()
    {
        if (!Directory.Exists(LfPaths.Www)) return new List<string>();
        return Directory.GetDirectories(LfPaths.Www)
            .Select(d => Path.GetFileName(d))
            .Where(n => NamePattern.IsMatch(n) && !File.Exists(LfPaths.VHostConf(n)))
            .OrderBy(n => n, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Watches www for new and renamed folders; the app calls this once at startup. The setting is
    /// read on each event, so switching auto-detection off takes effect at once.
    /// </summary>
    public void StartWatching()
    {
        Directory.CreateDirectory(LfPaths.Www);
        _watcher = new FileSystemWatcher(LfPaths.Www)
        {
            NotifyFilter = NotifyFilters.DirectoryName,
            IncludeSubdirectories = false
        };
        _watcher.Created += (_, e) => OnFolderAppeared(e.Name);
        _watcher.Renamed += (_, e) => OnFolderAppeared(e.Name);
        _watcher.EnableRaisingEvents = true;
    }

    private void OnFolderAppeared(string? name)
    {
        if (name == null || Installing.ContainsKey(name) || !_settings.Get<bool>("general", "autoDetectNewSites", true)) return;
        if (ScanForNewFolders().Contains(name)) NewFolderDetected?.Invoke(name);
    }

    /// <summary>Looks the name up among the listed sites, so only an existing site's files are touched.</summary>
    private VHost? Find(string name) => List().FirstOrDefault(v => v.Name == name);

    private static VHostResult Fail(string message) => new VHostResult { Ok = false, Message = message };
}
