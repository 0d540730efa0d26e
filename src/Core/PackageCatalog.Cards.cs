/*
 * Joins the package list from PackageDownloader with the installed-version status from
 * BinaryRegistry, so each catalog entry is shown as not installed, installed or active, together
 * with the installed version it matches. GetEntries gives that flat per-package view. GetToolCards
 * groups it per tool, adds rows for installed versions that no catalog entry claims, and sums disk
 * sizes. EnsureCatalogCurrent keeps the user's packages.conf in line with the copy shipped beside
 * the application. It first repoints known dead download lines, then inserts shipped entries the
 * user has neither got nor seen before, tracking them through a semicolon-separated knownKeys
 * setting.
 */
using System.IO;

namespace LaraFree.Core;

/// <summary>
/// One row of a ToolCard: either a catalog package with its matched state, or an installed version
/// that no package claimed, in which case Package stays null and Key equals the version.
/// </summary>
public class ToolVersionRow
{
    public PackageInfo? Package { get; set; }
    public string Key { get; set; }
    public string Tool { get; set; }
    public string? Version { get; set; }
    public PackageInstallState State { get; set; }
    public bool IsCurrent => State == PackageInstallState.Active;
    public bool NotInstalled => State == PackageInstallState.NotInstalled;
    public long SizeBytes { get; set; }
}

public class ToolCard
{
    public string Tool { get; set; }
    public string DisplayName { get; set; }
    public string Group { get; set; }
    public string Blurb { get; set; }
    public string ManagedService { get; set; }
    public bool Versionless { get; set; }
    public List<ToolVersionRow> Versions { get; set; } = new();

    /// <summary>Version currently set as active for this tool.</summary>
    public string? ActiveVersion { get; set; }
    public long SizeBytes { get; set; }
    public bool Installed => Versions.Any(v => !v.NotInstalled);

    /// <summary>
    /// Key to offer for a one-click install: the first recommended package not yet installed, else
    /// the first uninstalled one, else null when every row is installed.
    /// </summary>
    public string? PrimaryInstallKey =>
        (Versions.FirstOrDefault(v => (v.Package?.Recommended ?? false) && v.NotInstalled)
         ?? Versions.FirstOrDefault(v => v.NotInstalled))?.Key;
}

public static class PackageCatalog
{
    public const string MkcertPackageUrl =
        "https://github.com/FiloSottile/mkcert/releases/download/v1.4.4/mkcert-v1.4.4-windows-amd64.exe";

    public static List<PackageEntry> GetEntries(
        PackageDownloader downloader, BinaryRegistry registry)
    {
        var statuses = registry.GetStatus()
            .ToDictionary(s => s.Tool, s => s, StringComparer.OrdinalIgnoreCase);
        var packages = downloader.GetPackages();
        // Packages are grouped per tool up front because MatchState needs the sibling packages of
        // a versionless tool to decide which one owns an unmatched installed version.
        var pins = PinsByTool(packages);
        var entries = new List<PackageEntry>(packages.Count);
        foreach (var pkg in packages)
            entries.Add(Build(pkg, statuses.TryGetValue(pkg.Tool, out var st) ? st : null, pins));
        return entries;
    }

    private static Dictionary<string, List<PackageInfo>> PinsByTool(
        IEnumerable<PackageInfo> packages) =>
        packages.GroupBy(p => p.Tool, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);

    public static PackageEntry Build(PackageInfo pkg, ToolStatus? status,
        IReadOnlyDictionary<string, List<PackageInfo>>? pinsByTool = null)
    {
        var (state, version) = MatchState(pkg, status, pinsByTool);
        return new PackageEntry { Package = pkg, State = state, Version = version };
    }

    private static (PackageInstallState State, string? Version) MatchState(
        PackageInfo pkg, ToolStatus? status,
        IReadOnlyDictionary<string, List<PackageInfo>>? pinsByTool = null)
    {
        if (status == null || status.Versions.Count == 0)
            return (PackageInstallState.NotInstalled, null);
        var keyVersion = KeyVersion(pkg);
        string? version;
        // A key with no version part after the tool prefix matches the first installed version,
        // whatever it is.
        if (keyVersion.Length == 0)
        {
            version = status.Versions[0];
        }
        else
        {
            // Matching is by substring: for tool PHP and key PHP-8.4 the key version is 8.4, so an
            // installed version string 8.4.12 matches.
            version = status.Versions.FirstOrDefault(v => v.Contains(keyVersion, StringComparison.OrdinalIgnoreCase));
            // For a versionless tool whose installed versions name no version of this pin, only
            // the recommended pin (or the first pin) claims one. It takes the first installed
            // version containing no other pin's key version, else the first installed. Example:
            // with pins tool-1.4 (recommended) and tool-1.5 and installed 1.5.0 and custom,
            // tool-1.5 matches 1.5.0 by substring and tool-1.4 gets custom.
            if (version == null && ToolCatalog.IsVersionless(pkg.Tool) &&
                pinsByTool != null && pinsByTool.TryGetValue(pkg.Tool, out var pins))
            {
                var current = pins.FirstOrDefault(p => p.Recommended) ?? pins.FirstOrDefault();
                if (string.Equals(current?.Key, pkg.Key, StringComparison.OrdinalIgnoreCase))
                    version = status.Versions.FirstOrDefault(v => !pins.Any(p =>
                        !string.Equals(p.Key, pkg.Key, StringComparison.OrdinalIgnoreCase) &&
                        KeyVersion(p).Length > 0 &&
                        v.Contains(KeyVersion(p), StringComparison.OrdinalIgnoreCase)))
                        ?? status.Versions[0];
            }
        }

        if (version == null)
            return (PackageInstallState.NotInstalled, null);
        return (string.Equals(status.Active, version, StringComparison.OrdinalIgnoreCase)
            ? PackageInstallState.Active
            : PackageInstallState.Installed, version);
    }

    /// <summary>
    /// Version part of a key after the tool name and a dash: PHP-8.4 gives 8.4, while a key without
    /// that prefix, or exactly PHP-, gives an empty string.
    /// </summary>
    public static string KeyVersion(PackageInfo pkg)
    {
        var prefix = pkg.Tool + "-";
        return pkg.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && pkg.Key.Length > prefix.Length
            ? pkg.Key[prefix.Length..] : "";
    }

    public static List<ToolCard> GetToolCards(
        PackageDownloader downloader, BinaryRegistry registry, bool withSizes = true)
    {
        var statuses = registry.GetStatus()
            .ToDictionary(s => s.Tool, s => s, StringComparer.OrdinalIgnoreCase);
        var packages = downloader.GetPackages();
        // Tools come from the package list plus any known tool whose bin folder exists, so a tool
        // installed outside the catalog still gets a card; names differing only by case collapse
        // before ToolCatalog.OrderOf sorts them.
        var order = packages.Select(e => e.Tool)
            .Concat(BinaryRegistry.Tools.Where(t => Directory.Exists(LfPaths.ToolBin(t))))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(ToolCatalog.OrderOf).ToList();

        var cards = new List<ToolCard>();
        var pins = PinsByTool(packages);
        foreach (var tool in order)
        {
            var info = ToolCatalog.Get(tool);
            statuses.TryGetValue(tool, out var st);
            var card = new ToolCard
            {
                Tool = tool,
                DisplayName = info.DisplayName,
                Group = info.Group,
                Blurb = info.Blurb,
                ManagedService = info.ManagedService,
                Versionless = info.Versionless,
                ActiveVersion = registry.GetActive(tool)
            };
            // One row per catalog package for this tool, in package-list order; size is measured
            // only for matched rows and only when withSizes is set, so callers can skip the
            // directory walk.
            foreach (var pkg in packages.Where(e => string.Equals(e.Tool, tool, StringComparison.OrdinalIgnoreCase)))
            {
                var (state, version) = MatchState(pkg, st, pins);
                card.Versions.Add(new ToolVersionRow
                {
                    Package = pkg,
                    Key = pkg.Key,
                    Tool = tool,
                    Version = version,
                    State = state,
                    SizeBytes = withSizes && version != null ? SizeOf(tool, version) : 0
                });
            }

            // Installed versions that no package row matched get their own row with no Package,
            // and their state is compared against registry.GetActive rather than status.Active.
            foreach (var v in (st?.Versions ?? new List<string>()).Where(v =>
                         !card.Versions.Any(r => string.Equals(r.Version, v, StringComparison.OrdinalIgnoreCase))))
            {
                card.Versions.Add(new ToolVersionRow
                {
                    Key = v,
                    Tool = tool,
                    Version = v,
                    State = string.Equals(card.ActiveVersion, v, StringComparison.OrdinalIgnoreCase)
                        ? PackageInstallState.Active : PackageInstallState.Installed,
                    SizeBytes = withSizes ? SizeOf(tool, v) : 0
                });
            }

            // Card size is the sum of its rows, so it stays 0 when withSizes is false.
            card.SizeBytes = card.Versions.Sum(v => v.SizeBytes);
            cards.Add(card);
        }
        return cards;
    }

    private static long SizeOf(string tool, string version)
    {
        // Flat-file tools keep a single marker executable directly in their bin folder, so only
        // that file is measured and the version is ignored; a missing or unreadable file counts as
        // 0.
        if (ToolCatalog.IsFlatFile(tool))
        {
            var marker = Path.Combine(LfPaths.ToolBin(tool), BinaryRegistry.GetMarkerExe(tool));
            try { return File.Exists(marker) ? new FileInfo(marker).Length : 0; }
            catch { return 0; }
        }
        // Other tools keep one subfolder per version under the tool's bin folder.
        return BinaryRegistry.DirectorySize(Path.Combine(LfPaths.ToolBin(tool), version));
    }

    public static void EnsureCatalogCurrent(SettingsManager? settings = null)
    {
        try
        {
            // Repair runs first because a repointed line can carry a different key (the Apache
            // entry moves to the 2.4.70 line), and AddMissingPins then sees that key as present
            // instead of appending it again. Any exception is swallowed, and each step writes its
            // file in a single call.
            RepairDeadPins();
            AddMissingPins(settings);
        }
        catch
        {
        }
    }
    /// <summary>
    /// An entry whose key equals the first field and whose URL equals the second is rewritten to
    /// the shipped line stored under the third key, which may differ from the old key.
    /// </summary>
    private static readonly (string OldKey, string OldUrl, string NewKey)[] DeadPins =
    {
        ("Apache-2.4.68",  "https://www.apachelounge.com/download/VS18/binaries/httpd-2.4.68-260827-Win64-VS18.zip", "Apache-2.4.70"),
        ("PHP-8.4",        "https://windows.php.net/downloads/releases/archives/php-8.4.12-nts-Win32-vs17-x64.zip",   "PHP-8.4"),
        ("PHP-8.3",        "https://windows.php.net/downloads/releases/archives/php-8.3.28-nts-Win32-vs16-x64.zip",   "PHP-8.3"),
        ("PHP-8.2",        "https://windows.php.net/downloads/releases/archives/php-8.2.33-nts-Win32-vs16-x64.zip",   "PHP-8.2"),
        ("mariadb-12.3.2", "https://mirror.mariadb.org/mariadb-12.3.2/winx64-packages/mariadb-12.3.2-winx64.zip",        "mariadb-12.3.2"),
    };

    /// <summary>The current lines the packages.conf shipped with this build (section + key + line).</summary>
    private static List<ShippedPin> ShippedCatalogPins()
    {
        // Reads the packages.conf next to the executable; a missing file yields an empty list,
        // which makes AddMissingPins do nothing.
        var list = new List<ShippedPin>();
        var file = Path.Combine(AppContext.BaseDirectory, "packages.conf");
        if (!File.Exists(file)) return list;
        string section = "";
        foreach (var raw in File.ReadAllLines(file))
        {
            var trimmed = raw.Trim();
            if (trimmed == "---") continue;
            // A # line opens a section named by the rest of the line; entries before any header
            // fall into the empty-named section.
            if (trimmed.StartsWith('#')) { section = trimmed[1..].Trim(); continue; }
            var key = CatalogEntryKey(trimmed);
            if (key != null) list.Add(new ShippedPin(section, key, trimmed));
        }
        return list;
    }

    /// <summary>Adds a binary shipped after the user's last catalog save</summary>
    /// <param name="settings">The knownKeys ledger (null skips ledger bookkeeping)</param>
    private static void AddMissingPins(SettingsManager? settings)
    {
        if (!File.Exists(LfPaths.PackagesConf)) return;
        var shipped = ShippedCatalogPins();
        if (shipped.Count == 0) return;

        // Lines are split with their endings kept, so untouched lines are written back unchanged.
        var lines = SplitKeepEndings(File.ReadAllText(LfPaths.PackagesConf));
        var present = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var l in lines)
        {
            var key = CatalogEntryKey(l.Text);
            if (key != null) present.Add(key);
        }

        // knownKeys records every shipped key the user has already had, so a shipped key the user
        // deleted stays in the ledger and is not re-added.
        var knownList = settings?.Get("catalog", "knownKeys", "") ?? "";
        var known = new HashSet<string>(
            knownList.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
            StringComparer.OrdinalIgnoreCase);

        // Missing means shipped but absent from both the user's file and the ledger, grouped by
        // shipped section so each pin can be inserted beside its siblings.
        var missing = shipped
            .Where(p => !present.Contains(p.Key) && !known.Contains(p.Key))
            .GroupBy(p => p.Section, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);
        if (missing.Count > 0)
        {
            var rebuilt = new List<(string Text, string Ending)>(lines.Count + missing.Count);
            var fallbackEnding = lines.LastOrDefault(l => l.Ending.Length > 0).Ending ?? Environment.NewLine;
            var current = ""; // section of the user's catalog the loop is in
            foreach (var l in lines)
            {
                var trimmed = l.Text.Trim();
                // New pins for a section go just before that section's --- line and reuse its
                // ending (the file's own when that --- ends the file without one); removing the
                // section from missing stops a later --- under the same header from inserting them
                // twice.
                if (trimmed.StartsWith('#'))
                    current = trimmed[1..].Trim();
                else if (trimmed == "---" &&
                         missing.TryGetValue(current, out var add))
                {
                    foreach (var p in add) rebuilt.Add((p.Line, l.Ending.Length > 0 ? l.Ending : fallbackEnding));
                    missing.Remove(current);
                }
                rebuilt.Add(l);
            }
            // Sections the user's catalog lacks are appended at the end with their header and pins.
            foreach (var kv in missing)
            {
                // A blank line separates the appended block from non-blank text before it, and the
                // empty-named section gets no header.
                if (rebuilt.Count > 0 && rebuilt[^1].Text.Trim().Length > 0)
                    rebuilt.Add(("", fallbackEnding));
                if (kv.Key.Length > 0)
                    rebuilt.Add(("# " + kv.Key, fallbackEnding));
                foreach (var p in kv.Value) rebuilt.Add((p.Line, fallbackEnding));
                rebuilt.Add(("---", fallbackEnding));
            }

            File.WriteAllText(LfPaths.PackagesConf, string.Concat(rebuilt.Select(l => l.Text + l.Ending)));
        }

        // Ledger update: every shipped key now belongs to the user's current catalog.
        if (settings != null && shipped.Any(p => !known.Contains(p.Key)))
        {
            // The ledger is rewritten when it lacks a shipped key (pins were added, a repaired pin
            // took a new key, or it was empty), which on first use seeds it with the user's
            // present keys plus all shipped keys.
            settings.Set("catalog", "knownKeys",
                string.Join(';', present.Concat(shipped.Select(p => p.Key)).Distinct(StringComparer.OrdinalIgnoreCase)));
            settings.Save();
        }
    }

    /// <summary>
    /// The key of a catalog line (strips a leading * and takes the text left of '='); null
    /// when raw is not an entry (blank, comment, --- separator).
    /// </summary>
    private static string? CatalogEntryKey(string rawLine)
    {
        var trimmed = rawLine.Trim();
        // Example: *PHP-8.4=url gives PHP-8.4, while a line starting with = has eq 0 and gives
        // null.
        if (trimmed.Length == 0 || trimmed.StartsWith('#') || trimmed == "---") return null;
        var line = trimmed.TrimStart('*');
        var eq = line.IndexOf('=');
        return eq <= 0 ? null : line[..eq].Trim();
    }

    /// <summary>
    /// Repoints catalog lines whose URL the vendor killed to the versions still offered.
    /// </summary>
    public static bool RepairDeadPins()
    {
        if (!File.Exists(LfPaths.PackagesConf)) return false;
        var shipped = ShippedCatalogLines();
        if (shipped.Count == 0) return false;

        var lines = SplitKeepEndings(File.ReadAllText(LfPaths.PackagesConf));
        bool changed = false;
        for (int i = 0; i < lines.Count; i++)
        {
            var trimmed = lines[i].Text.Trim();
            if (trimmed.Length == 0 || trimmed.StartsWith('#') || trimmed == "---") continue;
            bool star = trimmed.StartsWith('*');
            var line = star ? trimmed[1..] : trimmed;
            var eq = line.IndexOf('=');
            if (eq <= 0) continue;
            var key = line[..eq].Trim();
            var url = line[(eq + 1)..].Trim();
            // DeadPins.OldKey is compared with the line's key; with no match FirstOrDefault
            // returns a default tuple whose NewKey is null, so the line is skipped.
            var dead = DeadPins.FirstOrDefault(p =>
                string.Equals(p.OldKey, key, StringComparison.OrdinalIgnoreCase)
                && string.Equals(p.OldUrl, url, StringComparison.OrdinalIgnoreCase));
            if (dead.NewKey == null || !shipped.TryGetValue(dead.NewKey, out var replacement)) continue;
            // The user's leading star is kept and the shipped line's own star dropped, so key and
            // URL come from the shipped line while the star stays as the user had it.
            var fresh = (star ? "*" : "") + replacement.TrimStart('*');
            // Writing only when some line really differs lets the return value tell callers
            // whether the file changed.
            if (fresh != lines[i].Text)
            {
                lines[i] = (fresh, lines[i].Ending);
                changed = true;
            }
        }

        if (!changed) return false;
        File.WriteAllText(LfPaths.PackagesConf, string.Concat(lines.Select(l => l.Text + l.Ending)));
        return true;
    }

    /// <summary>
    /// Shipped catalog lines keyed by their entry key, without sections.
    /// </summary>
    private static Dictionary<string, string> ShippedCatalogLines()
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var file = Path.Combine(AppContext.BaseDirectory, "packages.conf");
        if (!File.Exists(file)) return map;
        foreach (var raw in File.ReadAllLines(file))
        {
            var trimmed = raw.Trim();
            if (trimmed.Length == 0 || trimmed.StartsWith('#') || trimmed == "---") continue;
            var line = trimmed.TrimStart('*');
            var eq = line.IndexOf('=');
            if (eq <= 0) continue;
            // A later shipped line with the same key overwrites an earlier one, and the stored
            // value keeps any leading star.
            map[line[..eq].Trim()] = trimmed;
        }

        return map;
    }

    /// <summary>
    /// Splits text into segments keeping each segment's own line ending
    /// </summary>
    private static List<(string Text, string Ending)> SplitKeepEndings(string text)
    {
        var list = new List<(string Text, string Ending)>();
        int start = 0;
        while (true)
        {
            // Only \n splits a line, and a \r just before it becomes part of the ending. Example:
            // a\r\nb\n gives (a, \r\n), (b, \n) and a final empty segment with no ending, so
            // joining text and endings rebuilds the input exactly.
            int i = text.IndexOf('\n', start);
            if (i < 0)
            {
                list.Add((text[start..], ""));
                break;
            }

            bool cr = i > start && text[i - 1] == '\r';
            list.Add((text[start..(cr ? i - 1 : i)], cr ? "\r\n" : "\n"));
            start = i + 1;
        }
        return list;
    }

    /// <summary>One shipped-catalog line: its # category, its key, and the raw line.</summary>
    private sealed record ShippedPin(string Section, string Key, string Line);
}
