using System.IO;
using System.Text.Json.Nodes;

namespace LaraFree.Core;

/// <summary>
/// The "Manage php.ini Extensions" list: every <c>extension=name</c> line in the
/// PHP version's own php.ini (active or commented out), plus LaraFree's saved
/// enabled/disabled state for each.
/// </summary>
public static class PhpExtensions
{
    private const string SettingsSection = "php";
    private const string SettingsKey = "extensions";

    /// <summary>
    /// Every extension listed in php.ini, de-duplicated by name and sorted by name.
    /// An extension counts as enabled if any of its lines is active. Empty when PHP
    /// isn't installed yet.
    /// </summary>
    public static List<PhpExtensionInfo> ReadList(BinaryRegistry registry)
    {
        var result = new List<PhpExtensionInfo>();
        var phpDir = registry.GetVersionDir("php");
        if (phpDir is null) return result;
        var phpIni = Path.Combine(phpDir, "php.ini");
        if (!File.Exists(phpIni)) return result;
        var byName = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        // php.ini may list the same extension more than once, e.g. once active and once
        // commented out. De-dupe by OR'ing the enabled flag across every line for the same name.
        foreach (var raw in File.ReadAllLines(phpIni))
        {
            if (!TryParseExtensionLine(raw, out var name, out var commented)) continue;
            var enabled = !commented; // active line = enabled
            if (byName.TryGetValue(name, out var prev)) byName[name] = prev || enabled;
            else byName[name] = enabled;
        }
        // Stable alphabetical ordering so the manage list never reshuffles itself between
        // app launches.
        foreach (var kv in byName.OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase))
            result.Add(new PhpExtensionInfo { Name = kv.Key, Enabled = kv.Value });
        return result;
    }

    /// <summary>
    /// Accepts an active <c>extension=X</c> line or a commented-out <c>;extension=X</c>
    /// line. Returns the trimmed extension name, without an inline comment, and whether the
    /// line was commented out (disabled). Values that contain a path separator or end in
    /// ".dll" are skipped.
    /// </summary>
    private static bool TryParseExtensionLine(string line, out string? name, out bool commented)
    {
        name = null; commented = false;
        var l = line.TrimStart();
        if (l.StartsWith(";extension=", StringComparison.OrdinalIgnoreCase))
        {
            commented = true;
            l = l.Substring(";extension=".Length).Trim();
        }
        else if (l.StartsWith("extension=", StringComparison.OrdinalIgnoreCase))
        {
            l = l.Substring("extension=".Length).Trim();
        }
        else return false;
        l = PhpIniTuner.WithoutInlineComment(l);
        if (l.Length == 0 || l.Contains('\\') || l.Contains('/') || l.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
            return false;
        name = l;
        return true;
    }

    /// <summary>The persisted per-extension state, name → enabled. Empty when nothing
    /// has been saved yet.</summary>
    public static Dictionary<string, bool> GetUserState(SettingsManager settings)
    {
        var result = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (settings.Root[SettingsSection] is JsonObject phpSection
                && phpSection[SettingsKey] is JsonObject ext)
            {
                foreach (var kv in ext)
                {
                    if (kv.Value is JsonValue v && v.GetValueKind() is System.Text.Json.JsonValueKind.True or System.Text.Json.JsonValueKind.False)
                        result[kv.Key] = v.GetValue<bool>();
                }
            }
        }
        catch { }
        return result;
    }

    /// <summary>
    /// Persists the per-extension state and re-runs the php.ini tuning for the active
    /// PHP version (see PhpIniTuner.EnsureForActiveVersion).
    /// </summary>
    public static (bool Ok, string Message, string? PhpVersion) Apply(BinaryRegistry registry, SettingsManager settings, IDictionary<string, bool> state)
    {
        var version = registry.GetActive("php");
        if (version is null) return (false, "No active PHP version - install PHP first.", null);
        try
        {
            SetUserState(settings, state);
            PhpIniTuner.EnsureForActiveVersion(registry, settings);
            return (true, "php.ini updated (" + version + ").", version);
        }
        catch (Exception ex) { return (false, "php.ini update failed: " + ex.Message, null); }
    }

    public static void SetUserState(SettingsManager settings, IDictionary<string, bool> state)
    {
        var obj = new JsonObject();
        foreach (var kv in state) obj[kv.Key] = kv.Value;
        settings.Set(SettingsSection, SettingsKey, obj);
        settings.Save();
    }
}
