/*
 * Tracks which versions of each tool are installed under its bin folder and which one is active,
 * storing the choice in a per-tool marker file. Versioned tools keep one subfolder per version,
 * and a folder counts only if it holds a marker executable at its top level or in a bin subfolder.
 * mkcert and composer are single files placed directly in the tool folder and have no version
 * choice. GetActive reconciles the marker file with what is on disk, SetActive and Remove update
 * the choice and raise ActiveChanged, and the path lookups build on the resolved active version.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace LaraFree.Core
{
    public class BinaryRegistry
    {
        public const string Mkcert = "mkcert";
        public const string Composer = "composer";

        /// <summary>
        /// The order of this array is the order of rows returned by GetStatus. nginx has a marker
        /// entry but is not listed here, so GetStatus never reports it.
        /// </summary>
        public static readonly string[] Tools = new[] { "apache", "php", "mysql", "mariadb", "redis", "node", "mkcert", "composer" };

        /// <summary>
        /// Tools whose single file sits directly in ToolBin(tool) with no version subfolder; every
        /// public method checks this set before anything else.
        /// </summary>
        private static readonly HashSet<string> FlatExeTools = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { Mkcert, Composer };

        /// <summary>
        /// The file whose presence proves that a folder holds a usable install; it is also the
        /// executable GetExePath returns for "main". A tool missing from this map makes the indexer
        /// lookups in HasMarker, GetExePath and the flat-tool branches throw KeyNotFoundException.
        /// </summary>
        private static readonly Dictionary<string, string> MarkerExe =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["apache"]   = "httpd.exe",
                ["php"]      = "php-cgi.exe",
                ["mysql"]    = "mysqld.exe",
                ["mariadb"]  = "mysqld.exe",
                ["redis"]    = "redis-server.exe",
                ["node"]     = "node.exe",
                ["nginx"]    = "nginx.exe",
                ["mkcert"]   = "mkcert.exe",
                ["composer"] = "composer.phar"
            };

        public static bool IsFlatExe(string tool) => FlatExeTools.Contains(tool);

        public static string? GetMarkerExe(string tool) =>
            MarkerExe.TryGetValue(tool, out var v) ? v : null;

        /// <summary>
        /// Raised with the tool name after SetActive, after removing a flat tool, and after
        /// removing the active version; ConfigManager subscribes to rebuild its configs.
        /// </summary>
        public event Action<string>? ActiveChanged;

        /// <summary>
        /// For flat tools the list holds only the marker file name, and only if that file exists.
        /// Otherwise it holds the names of the subfolders that pass HasMarker, sorted as plain
        /// strings, so "8.10" sorts before "8.9".
        /// </summary>
        public List<string> GetInstalledVersions(string tool)
        {
            var list = new List<string>();
            string dir = LfPaths.ToolBin(tool);
            if (!Directory.Exists(dir)) return list;

            if (IsFlatExe(tool))
            {
                string exe = MarkerExe[tool];
                if (File.Exists(Path.Combine(dir, exe)))
                    list.Add(exe);
                return list;
            }

            // Folders without the marker executable, such as an unfinished extract, are skipped
            // and never count as installed.
            foreach (var sub in Directory.GetDirectories(dir))
            {
                string name = Path.GetFileName(sub);
                if (name == "_active.txt") continue;
                if (HasMarker(sub, tool))
                    list.Add(name);
            }
            return list.OrderBy(x => x).ToList();
        }

        /// <summary>
        /// Resolves the active version and repairs the marker file along the way. A stale or empty
        /// choice is dropped, and when exactly one version is installed it is picked automatically
        /// and written back. With two or more versions and no valid marker the result is null until
        /// SetActive is called. Example: the marker holds "8.2" while "8.1" and "8.3" are
        /// installed, so the marker is deleted and null is returned.
        /// </summary>
        public string? GetActive(string tool)
        {
            if (IsFlatExe(tool))
            {
                string exe = MarkerExe[tool];
                return File.Exists(Path.Combine(LfPaths.ToolBin(tool), exe)) ? exe : null;
            }

            var avail = GetInstalledVersions(tool);
            string? selected = null;
            string marker = LfPaths.ActiveFile(tool);

            // With nothing installed, a leftover marker is removed so that a later install does
            // not inherit it; a failed delete is ignored.
            if (avail.Count == 0)
            {
                if (File.Exists(marker)) { try { File.Delete(marker); } catch { } }
                return null;
            }

            if (File.Exists(marker))
                selected = File.ReadAllText(marker).Trim();

            if (string.IsNullOrEmpty(selected) ||
                !avail.Any(v => string.Equals(v, selected, StringComparison.OrdinalIgnoreCase)))
            {
                if (!string.IsNullOrEmpty(selected))
                {
                    try { File.Delete(marker); } catch { }
                }
                if (avail.Count == 1)
                {
                    selected = avail[0];
                    // Stores the automatic pick so that later calls read it straight from the
                    // marker.
                    File.WriteAllText(marker, selected);
                }
                else
                {
                    selected = null;
                }
            }
            else
            {
                // Returns the folder's own spelling rather than the marker's, because the match is
                // case-insensitive.
                selected = avail.First(v => string.Equals(v, selected, StringComparison.OrdinalIgnoreCase));
            }

            return selected;
        }

        /// <summary>
        /// Does nothing for flat tools and raises no event for them. Otherwise the version must
        /// match an installed folder case-insensitively, or ArgumentException is thrown; the
        /// folder's own spelling is what gets stored.
        /// </summary>
        public void SetActive(string tool, string version)
        {
            if (IsFlatExe(tool))
            {
                return;
            }

            var avail = GetInstalledVersions(tool);
            var pick = avail.FirstOrDefault(v => string.Equals(v, version, StringComparison.OrdinalIgnoreCase));
            if (pick == null)
                throw new ArgumentException($"Version '{version}' of {tool} is not installed.");

            Directory.CreateDirectory(LfPaths.ToolBin(tool));
            File.WriteAllText(LfPaths.ActiveFile(tool), pick);
            ActiveChanged?.Invoke(tool);
        }

        /// <summary>
        /// Flat tools resolve to the tool folder itself. Versioned tools resolve to
        /// ToolBin/&lt;active&gt;, or to null when there is no active choice; the call goes through
        /// GetActive and may rewrite the marker.
        /// </summary>
        public string? GetVersionDir(string tool)
        {
            if (IsFlatExe(tool))
                return LfPaths.ToolBin(tool);

            var v = GetActive(tool);
            return v == null ? null : Path.Combine(LfPaths.ToolBin(tool), v);
        }

        /// <summary>
        /// "main" stands for the tool's marker executable, and any other name is used as given. The
        /// active version folder is searched first, then its bin subfolder, the same two places
        /// HasMarker accepts. Example: for mysql it checks &lt;version&gt;/mysqld.exe and then
        /// &lt;version&gt;/bin/mysqld.exe.
        /// </summary>
        public string? GetExePath(string tool, string exeName = "main")
        {
            if (IsFlatExe(tool))
            {
                string exe = MarkerExe[tool];
                string f = Path.Combine(LfPaths.ToolBin(tool), exe);
                return File.Exists(f) ? f : null;
            }

            string? dir = GetVersionDir(tool);
            if (dir == null) return null;
            string name = exeName == "main" ? MarkerExe[tool] : exeName;

            string direct = Path.Combine(dir, name);
            if (File.Exists(direct)) return direct;
            string inBin = Path.Combine(dir, "bin", name);
            if (File.Exists(inBin)) return inBin;
            return null;
        }

        /// <summary>
        /// Builds one row per entry in Tools. Each row scans the disk several times, and its
        /// GetActive call may rewrite marker files.
        /// </summary>
        public List<ToolStatus> GetStatus() =>
            Tools.Select(t => new ToolStatus
            {
                Tool = t,
                Versions = GetInstalledVersions(t),
                Active = GetActive(t),
                ExePath = GetExePath(t, "main")
            }).ToList();

        private static bool HasMarker(string dir, string tool)
        {
            string exe = MarkerExe[tool];
            return File.Exists(Path.Combine(dir, exe)) ||
                   File.Exists(Path.Combine(dir, "bin", exe));
        }

        /// <summary>
        /// Sums file sizes recursively. Unreadable files and enumeration errors are skipped, so the
        /// total can come out lower than the real size. Null, empty or missing paths give 0.
        /// </summary>
        public static long DirectorySize(string? path)
        {
            long total = 0;
            if (string.IsNullOrEmpty(path) || !Directory.Exists(path)) return 0;
            try
            {
                foreach (var f in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
                {
                    try { total += new FileInfo(f).Length; } catch { }
                }
            }
            catch { }
            return total;
        }

        /// <summary>
        /// A flat tool is removed by deleting its single file. A versioned tool is removed by
        /// recursively deleting its version folder, after checking that the name is installed and
        /// that the folder lies inside the tool directory. All failures come back as Ok = false
        /// with a message instead of an exception.
        /// </summary>
        public ServiceResult Remove(string tool, string? version)
        {
            if (IsFlatExe(tool))
            {
                string exePath = Path.Combine(LfPaths.ToolBin(tool), MarkerExe[tool]);
                if (!File.Exists(exePath)) return NotOk($"{tool} is not installed.");
                try { File.Delete(exePath); }
                catch (Exception ex) { return NotOk($"Could not remove {exePath}: {ex.Message}"); }
                ActiveChanged?.Invoke(tool);
                return new ServiceResult { Ok = true, Message = $"{ToolCatalog.Get(tool).DisplayName} removed." };
            }

            // Rejecting invalid filename characters and requiring a match in the installed list
            // keeps path separators and relative segments out of the combined path.
            string? v = string.IsNullOrWhiteSpace(version) || version.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
                ? null
                : GetInstalledVersions(tool).FirstOrDefault(x => string.Equals(x, version, StringComparison.OrdinalIgnoreCase));
            if (v == null) return NotOk($"{tool} {version} is not installed.");

            string target = Path.GetFullPath(Path.Combine(LfPaths.ToolBin(tool), v));
            // The trailing separator makes the check require a path strictly below the tool
            // folder, so neither the folder itself nor a sibling sharing its name prefix can
            // match.
            string rootGuard = Path.GetFullPath(LfPaths.ToolBin(tool)) + Path.DirectorySeparatorChar;
            if (!target.StartsWith(rootGuard, StringComparison.OrdinalIgnoreCase))
                return NotOk($"Refusing to delete outside {LfPaths.ToolBin(tool)}.");

            try { Directory.Delete(target, true); }
            catch (Exception ex) { return NotOk($"Could not delete {target}: {ex.Message}"); }

            string marker = LfPaths.ActiveFile(tool);
            string? current = null;
            try { if (File.Exists(marker)) current = File.ReadAllText(marker).Trim(); } catch { }
            // Only when the removed version was the active one: the marker is cleared, GetActive
            // picks the remaining version automatically if exactly one is left, and listeners are
            // notified. Removing an inactive version keeps the current choice and raises no event.
            if (string.Equals(current, v, StringComparison.OrdinalIgnoreCase))
            {
                try { File.Delete(marker); } catch { }
                GetActive(tool);
                ActiveChanged?.Invoke(tool);
            }

            return new ServiceResult { Ok = true, Message = $"{ToolCatalog.Get(tool).DisplayName} {v} removed." };
        }

        private static ServiceResult NotOk(string message) => new ServiceResult { Ok = false, Message = message };
    }
}
