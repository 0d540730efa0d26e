/*
 * Shows and edits the app's settings. LoadAsync pulls a flat dictionary of dotted keys from the
 * bridge into plain properties, and SaveAsync validates the four ports and then writes the values
 * back, one bridge call per section. ResetAsync asks the bridge to restore defaults and then
 * reloads. The properties raise no change notification of their own, so the form only learns about
 * loaded values through RaiseAll at the end of LoadAsync. Saving also mirrors the
 * start-with-Windows flag into the current user's Run registry key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using LaraFree.Core;
using Microsoft.Win32;

namespace LaraFree.ViewModels;

// The settings form. LoadAsync and SaveAsync read and write the settings store keys.
public class SettingsViewModel : ViewModelBase
{
    private readonly ILarafreeBridge _bridge;

    public string ApachePort { get; set; } = "80";
    public string HttpsPort { get; set; } = "443";
    public string MysqlPort { get; set; } = "3306";
    public string RedisPort { get; set; } = "6379";
    public string ServerName { get; set; } = "localhost";
    public bool AutoStartApache { get; set; }
    public bool AutoStartMysql { get; set; }
    public string RootPassword { get; set; } = "";
    public bool DisplayErrors { get; set; } = true;
    public string MemoryLimit { get; set; } = "256M";
    public string UploadMaxSize { get; set; } = "64M";
    public bool StartWithWindows { get; set; }
    public bool MinimizeToTray { get; set; } = true;
    public bool AutoDetectNewSites { get; set; } = true;
    public string EditorCmd { get; set; } = "";
    public string WwwDir { get; set; } = "";

    /// <summary>
    /// Both are set once in the constructor from LfPaths, and nothing later changes them.
    /// </summary>
    public string DataDirectory { get; private set; } = "";
    public string DataDirectoryWarning { get; private set; } = "";

    private string _status = "";
    public string Status
    {
        get => _status;
        set => Set(ref _status, value);
    }

    public AsyncRelayCommand SaveCommand { get; }
    public AsyncRelayCommand ResetCommand { get; }

    public SettingsViewModel(ILarafreeBridge bridge)
    {
        _bridge = bridge;
        SaveCommand = new AsyncRelayCommand(SaveAsync);
        ResetCommand = new AsyncRelayCommand(ResetAsync);

        DataDirectory = LfPaths.Root;
        // The warning text is filled only when LfPaths reports that it fell back to another root;
        // otherwise it stays empty.
        if (LfPaths.FallbackUsed)
        {
            DataDirectoryWarning =
                "C:\\Larafree could not be created, so LaraFree is using " + LfPaths.Root +
                " instead. Create the folder (or grant your user write access) and restart the app to switch back.";
        }

        // Loading starts without being awaited, so the defaults above show until LoadAsync
        // finishes and RaiseAll pushes the stored values.
        Fire(() => LoadAsync());
    }

    private async Task LoadAsync()
    {
        var a = await _bridge.SettingsGetAll();
        // Ports are stored as ints and turned into text for the boxes; a missing or non-int value
        // gives the default, so an absent "ports.mysql" shows "3306".
        ApachePort = Int(a, "ports.apache", 80).ToString();
        HttpsPort = Int(a, "ports.https", 443).ToString();
        MysqlPort = Int(a, "ports.mysql", 3306).ToString();
        RedisPort = Int(a, "ports.redis", 6379).ToString();
        ServerName = Str(a, "apache.serverName", "localhost");
        AutoStartApache = Bool(a, "apache.autoStart");
        AutoStartMysql = Bool(a, "mysql.autoStart");
        RootPassword = Str(a, "mysql.rootPassword", "");
        DisplayErrors = Bool(a, "php.displayErrors", true);
        MemoryLimit = Str(a, "php.memoryLimit", "256M");
        UploadMaxSize = Str(a, "php.uploadMaxSize", "64M");
        StartWithWindows = Bool(a, "general.startWithWindows");
        MinimizeToTray = Bool(a, "general.minimizeToTray", true);
        AutoDetectNewSites = Bool(a, "general.autoDetectNewSites", true);
        EditorCmd = Str(a, "general.editorCmd", "");
        WwwDir = Str(a, "general.wwwDir", "");
        // This is required because the auto-properties never raise PropertyChanged themselves.
        RaiseAll();
    }

    private async Task SaveAsync()
    {
        // validate the ports before anything is written
        foreach (var (label, text) in new[] {
            ("Apache HTTP port", ApachePort), ("Apache HTTPS port", HttpsPort),
            ("MySQL port", MysqlPort), ("Redis port", RedisPort)})
        {
            // Text is trimmed before parsing, so " 8080 " passes while "", "0" or "70000" stop the
            // save before anything is written; this also guarantees that the int.Parse calls below
            // succeed.
            if (!int.TryParse(text?.Trim(), out var p) || p < 1 || p > 65535)
            { Status = $"'{label}' must be a number between 1 and 65535 (got '{text}')."; return; }
        }

        var ports = new Dictionary<string, object?>
        {
            ["apache"] = int.Parse(ApachePort.Trim()),
            ["https"] = int.Parse(HttpsPort.Trim()),
            ["mysql"] = int.Parse(MysqlPort.Trim()),
            ["redis"] = int.Parse(RedisPort.Trim()),
        };
        // Sections are written one after another; if a call throws, sections already sent stay
        // stored, and the remaining sections, the registry step and the status message are
        // skipped.
        await _bridge.SettingsSet("ports", ports);
        await _bridge.SettingsSet("apache", new Dictionary<string, object?>
        { ["autoStart"] = AutoStartApache, ["serverName"] = ServerName });
        await _bridge.SettingsSet("php", new Dictionary<string, object?>
        { ["displayErrors"] = DisplayErrors, ["memoryLimit"] = MemoryLimit, ["uploadMaxSize"] = UploadMaxSize });
        await _bridge.SettingsSet("mysql", new Dictionary<string, object?>
        { ["rootPassword"] = RootPassword, ["autoStart"] = AutoStartMysql });
        await _bridge.SettingsSet("general", new Dictionary<string, object?>
        {
            ["startWithWindows"] = StartWithWindows, ["minimizeToTray"] = MinimizeToTray,
            ["autoDetectNewSites"] = AutoDetectNewSites, ["editorCmd"] = EditorCmd, ["wwwDir"] = WwwDir,
        });
        // The registry is touched only after every section has been stored.
        ApplyStartWithWindows();
        Status = "Saved. Port changes take effect after restarting services; the MySQL root password after a MySQL/MariaDB restart; the custom www dir after restarting the app.";
    }

    private async Task ResetAsync()
    {
        await _bridge.SettingsReset();
        // The reload shows the values the bridge now holds after the reset.
        await LoadAsync();
        Status = "Settings reset to defaults.";
    }

    // startWithWindows -> the per-user startup Run key. Per-user - never needs elevation.
    private void ApplyStartWithWindows()
    {
        try
        {
            // The key is opened writable; if it cannot be found, nothing is registered.
            using var run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true);
            if (run is null) return;
            if (StartWithWindows)
            {
                var exe = Environment.ProcessPath;
                // ProcessPath can be null or empty, and in that case no Run entry is written.
                if (string.IsNullOrEmpty(exe)) return;
                // dotnet LaraFree.dll (dev runs) needs the host + dll pair, not the bare host
                var cmd = exe.EndsWith("dotnet.exe", StringComparison.OrdinalIgnoreCase)
                    ? $"\"{exe}\" \"{Path.Combine(AppContext.BaseDirectory, "LaraFree.dll")}\""
                    : $"\"{exe}\"";
                run.SetValue("LaraFree", cmd);
            }
            else
            {
                // Passing false means a missing value raises no exception, so turning the option
                // off twice is harmless.
                run.DeleteValue("LaraFree", false);
            }
        }
        catch { /* registry unavailable - the setting is stored, the OS registration is best-effort */ }
    }

    private void RaiseAll()
    {
        foreach (var p in new[] {
            nameof(ApachePort), nameof(HttpsPort), nameof(MysqlPort), nameof(RedisPort), nameof(ServerName),
            nameof(AutoStartApache), nameof(AutoStartMysql), nameof(RootPassword), nameof(DisplayErrors),
            nameof(MemoryLimit), nameof(UploadMaxSize), nameof(StartWithWindows), nameof(MinimizeToTray),
            nameof(AutoDetectNewSites), nameof(EditorCmd), nameof(WwwDir), nameof(DataDirectory), nameof(DataDirectoryWarning) })
            Raise(p);
    }

    // settings values come back as JsonNode, so every getter reads the CLR type itself
    private static bool Bool(Dictionary<string, JsonNode?> d, string key, bool fallback = false)
    {
        // GetValue throws when the node holds another JSON type, and the catch turns that into the
        // fallback; a null node or a missing key also gives the fallback.
        try { return d.TryGetValue(key, out var n) && n is not null ? n.GetValue<bool>() : fallback; }
        catch { return fallback; }
    }
    private static int Int(Dictionary<string, JsonNode?> d, string key, int fallback)
    {
        // A missing key, a null node or a node GetValue cannot read as int all yield the fallback.
        try { return d.TryGetValue(key, out var n) && n is not null ? n.GetValue<int>() : fallback; }
        catch { return fallback; }
    }
    private static string Str(Dictionary<string, JsonNode?> d, string key, string fallback)
    {
        // A stored number or bool under a string key gives the fallback instead of its text.
        try { return d.TryGetValue(key, out var n) && n is not null ? n.GetValue<string>() : fallback; }
        catch { return fallback; }
    }
}
