/*
 * The app's settings, kept as one JSON object of sections in settings.json under the root. Get
 * reads a typed value with a fallback, Set and Save change and store it quietly, and SetSection
 * and Reset, the Settings page's calls, store and then raise Changed so the configs are rebuilt.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LaraFree.Core;

public class SettingsManager
{
    /// <summary>The values Reset puts back: the fallbacks the readers of each key use.</summary>
    private static readonly Dictionary<string, Dictionary<string, object?>> Defaults = new()
    {
        ["ports"] = new() { ["apache"] = 80, ["https"] = 443, ["mysql"] = 3306, ["redis"] = 6379 },
        ["apache"] = new() { ["autoStart"] = false, ["serverName"] = "localhost" },
        ["php"] = new() { ["displayErrors"] = true, ["memoryLimit"] = "256M", ["uploadMaxSize"] = "64M" },
        ["mysql"] = new() { ["rootPassword"] = "", ["autoStart"] = false },
        ["general"] = new()
        {
            ["startWithWindows"] = false, ["minimizeToTray"] = true, ["autoDetectNewSites"] = true,
            ["editorCmd"] = "", ["wwwDir"] = "",
        },
    };

    public JsonObject Root { get; private set; }

    public event Action? Changed;

    /// <summary>Loads settings.json; a missing or unreadable file gives empty settings.</summary>
    public SettingsManager()
    {
        try { Root = JsonNode.Parse(File.ReadAllText(LfPaths.SettingsFile)) as JsonObject ?? new JsonObject(); }
        catch { Root = new JsonObject(); }
    }

    /// <summary>The stored value, or fallback when the section or key is missing or holds another type.</summary>
    public T Get<T>(string section, string key, T fallback)
    {
        try
        {
            return Root[section] is JsonObject s && s[key] is JsonValue v && v.TryGetValue<T>(out var value)
                ? value : fallback;
        }
        catch { return fallback; }
    }

    public void Set(string section, string key, JsonNode? value)
    {
        if (Root[section] is not JsonObject s) Root[section] = s = new JsonObject();
        s[key] = value;
    }

    public void Save() => File.WriteAllText(LfPaths.SettingsFile,
        Root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));

    /// <summary>Every value keyed "section.key".</summary>
    public Dictionary<string, JsonNode> GetAllFlat()
    {
        var flat = new Dictionary<string, JsonNode>();
        foreach (var (section, node) in Root)
            if (node is JsonObject s)
                foreach (var (key, value) in s)
                    flat[section + "." + key] = value!;
        return flat;
    }

    public void SetSection(string section, Dictionary<string, object?> values)
    {
        SetValues(section, values);
        Save();
        Changed?.Invoke();
    }

    public void Reset()
    {
        foreach (var (section, values) in Defaults) SetValues(section, values);
        Save();
        Changed?.Invoke();
    }

    private void SetValues(string section, Dictionary<string, object?> values)
    {
        foreach (var (key, value) in values) Set(section, key, JsonSerializer.SerializeToNode(value));
    }
}
