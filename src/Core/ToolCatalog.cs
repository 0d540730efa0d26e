/*
 * What the Tools page shows about each tool LaraFree manages: its display name, the group its card
 * sits in, a one-line blurb, the Dashboard service that runs it and whether it is a single
 * versionless file. Cards sort in BinaryRegistry.Tools order; a tool that packages.conf names and
 * this catalog does not know gets a plain entry under its own name and sorts last.
 */
namespace LaraFree.Core;

public record ToolInfo(string DisplayName, string Group, string Blurb, string? ManagedService, bool Versionless);

public static class ToolCatalog
{
    private static readonly Dictionary<string, ToolInfo> Known = new(StringComparer.OrdinalIgnoreCase)
    {
        ["apache"]   = new("Apache", "Web server", "HTTP server for your .test sites.", "apache", false),
        // PHP runs as php-cgi inside Apache's mod_fcgid, so Apache's service runs it.
        ["php"]      = new("PHP", "Language", "PHP runtime, run by Apache through mod_fcgid.", "apache", false),
        ["mysql"]    = new("MySQL", "Database engine", "MySQL database server.", "mysql", false),
        ["mariadb"]  = new("MariaDB", "Database engine", "MariaDB database server.", "mariadb", false),
        ["redis"]    = new("Redis", "Cache", "In-memory key-value store.", "redis", false),
        ["node"]     = new("Node.js", "Language", "JavaScript runtime with npm.", null, false),
        ["mkcert"]   = new("mkcert", "Utility", "Local certificate authority for HTTPS sites.", null, true),
        ["composer"] = new("Composer", "Utility", "PHP dependency manager.", null, true),
    };

    public static ToolInfo Get(string tool) =>
        Known.TryGetValue(tool, out var info) ? info : new ToolInfo(tool, "Other", "", null, false);

    public static bool IsVersionless(string tool) => Get(tool).Versionless;

    public static bool IsFlatFile(string tool) => BinaryRegistry.IsFlatExe(tool);

    public static int OrderOf(string tool)
    {
        var i = Array.FindIndex(BinaryRegistry.Tools, t => string.Equals(t, tool, StringComparison.OrdinalIgnoreCase));
        return i < 0 ? int.MaxValue : i;
    }
}
