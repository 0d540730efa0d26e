/*
 * Rewrites a PHP version's php.ini so a fixed set of extensions and settings is active, then
 * checks the running interpreter. Ensure first edits existing lines in place, uncommenting or
 * overwriting matching directives. It then writes only what is still unmet into one
 * marker-delimited block, which replaces any earlier block at the same spot. Per-user extension
 * choices arrive as a name-to-enabled map that can switch extras on and comment built-in ones out.
 * Verify does not read the file: it launches the PHP executable several times and turns its output
 * into labelled pass/fail rows.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace LaraFree.Core
{
    public class PhpIniTuner
    {
        /// <summary>
        /// Both markers are matched against trimmed lines with ordinal, case-sensitive comparison,
        /// so changing their text leaves blocks already written to existing files unrecognised.
        /// </summary>
        public const string BlockStart = "; --- LaraFree (phpMyAdmin compatibility) ---";
        public const string BlockEnd = "; --- end LaraFree ---";

        private readonly string _versionDir;

        /// <summary>
        /// Built-in extensions are processed in this order, and a user entry set to false overrides
        /// any of them.
        /// </summary>
        private static readonly string[] Extensions =
            { "mbstring", "zip", "gd", "openssl", "curl", "mysqli", "fileinfo", "intl", "pdo_mysql", "pdo_sqlite" };

        private static readonly (string Key, string Value)[] Directives =
        {
            ("allow_url_fopen", "On"),
            ("session.upload_progress.enabled", "On"),
        };

        private const string ExtensionDirKey = "extension_dir";
        private const string ExtensionDirValue = "ext";

        private static string SessionsDir => Path.Combine(LfPaths.Data, "php-sessions");
        private static string UploadsDir => Path.Combine(LfPaths.Data, "php-tmp");

        /// <summary>
        /// Built on every call so the paths follow the current data folder; each path goes through
        /// LfPaths.Fwd and is wrapped in double quotes, which ValueEq strips again when comparing.
        /// </summary>
        private static (string Key, string Value)[] PinnedTempDirs() =>
            new[]
            {
                ("session.save_path", "\"" + LfPaths.Fwd(SessionsDir) + "\""),
                ("upload_tmp_dir", "\"" + LfPaths.Fwd(UploadsDir) + "\""),
            };

        /// <summary>
        /// The Settings page's PHP fields, with the same defaults the page uses; none without
        /// settings.
        /// </summary>
        private static (string Key, string Value)[] PinnedSettings(SettingsManager? settings) =>
            settings == null ? Array.Empty<(string, string)>() : new[]
            {
                ("display_errors", settings.Get("php", "displayErrors", true) ? "On" : "Off"),
                ("memory_limit", settings.Get("php", "memoryLimit", "256M")),
                ("upload_max_filesize", settings.Get("php", "uploadMaxSize", "64M")),
                // PHP refuses a request body over post_max_size, so it follows the upload size.
                ("post_max_size", settings.Get("php", "uploadMaxSize", "64M")),
            };

        public string VersionDir => _versionDir;
        public string IniPath => Path.Combine(_versionDir, "php.ini");

        public PhpIniTuner(string versionDir) => _versionDir = versionDir;

        /// <summary>
        /// Tunes the php.ini of whichever PHP version the registry reports and does nothing when
        /// there is none. Every exception is swallowed, so a failed edit never reaches the caller.
        /// Without settings, no per-user extension state or PHP setting is applied.
        /// </summary>
        public static void EnsureForActiveVersion(BinaryRegistry registry, SettingsManager? settings = null)
        {
            try
            {
                var dir = registry.GetVersionDir("php");
                if (dir == null) return;
                new PhpIniTuner(dir).Ensure(settings == null ? null : PhpExtensions.GetUserState(settings), settings);
            }
            catch { }
        }

        public void Ensure(IDictionary<string, bool>? userExtensions = null, SettingsManager? settings = null)
        {
            EnsureFileExists();
            var pinned = PinnedTempDirs().Concat(PinnedSettings(settings)).ToArray();

            var lines = new List<string>(File.ReadAllLines(IniPath));

            int start = IndexOf(lines, l => string.Equals(l.Trim(), BlockStart, StringComparison.Ordinal));
            int end = IndexOf(lines, l => string.Equals(l.Trim(), BlockEnd, StringComparison.Ordinal));
            // Drop the previous block before editing. With both markers in order, start through
            // end are removed inclusive, so markers at 10 and 14 remove five lines. A start with
            // no end, or an end above it, removes everything from start to the end of the file,
            // and a lone end marker is removed by itself.
            if (start >= 0 && (end < 0 || end < start))
                lines.RemoveRange(start, lines.Count - start);
            else if (start >= 0)
                lines.RemoveRange(start, end - start + 1);
            else if (end >= 0)
                lines.RemoveAt(end);

            // The pinned session and upload folders are created before the ini points at them;
            // CreateDirectory does nothing when they already exist.
            Directory.CreateDirectory(SessionsDir);
            Directory.CreateDirectory(UploadsDir);

            // In the in-place pass, a user-disabled name has its active line commented out and any
            // other name has a commented line uncommented. These helpers only replace lines and
            // never insert or delete, so start still marks where the old block stood.
            foreach (var name in UserAwareExtensions(userExtensions))
            {
                if (UserDisabled(userExtensions, name)) EnsureExtensionDisabled(name, lines);
                else EnsureExtension(name, lines);
            }
            EnsureDirective(ExtensionDirKey, ExtensionDirValue, lines);
            foreach (var (key, value) in Directives) EnsureDirective(key, value, lines);
            foreach (var (key, value) in pinned) EnsureDirective(key, value, lines);

            // The block holds only what the in-place pass could not satisfy; a file containing
            // ';extension=gd' had that line uncommented above, so gd is not repeated here.
            var block = new List<string> { BlockStart };
            if (!SatisfiedIn(lines, ExtensionDirKey, ExtensionDirValue))
                block.Add($"{ExtensionDirKey} = \"{ExtensionDirValue}\"");
            foreach (var ext in Extensions)
                if (!UserDisabled(userExtensions, ext) && !SatisfiedIn(lines, "extension", ext))
                    block.Add($"extension={ext}");
            // User-only extensions are appended only when enabled, not already active, and named
            // somewhere in the file on an extension line, commented or not; a name the file never
            // mentions is skipped.
            if (userExtensions != null)
                foreach (var kv in userExtensions)
                    if (!Array.Exists(Extensions, e => string.Equals(e, kv.Key, StringComparison.OrdinalIgnoreCase))
                        && kv.Value
                        && !SatisfiedIn(lines, "extension", kv.Key)
                        && ExtensionKnown(lines, kv.Key))
                        block.Add($"extension={kv.Key}");
            foreach (var (key, value) in Directives)
                if (!SatisfiedIn(lines, key, value))
                    block.Add($"{key} = {value}");
            foreach (var (key, value) in pinned)
                if (!SatisfiedIn(lines, key, value))
                    block.Add($"{key} = {value}");
            block.Add(BlockEnd);

            // Reinsert at the old block's position, or at the end when there was none; the file is
            // always written with CRLF endings and a trailing newline.
            lines.InsertRange(start >= 0 ? start : lines.Count, block);
            File.WriteAllText(IniPath, string.Join("\r\n", lines) + "\r\n");
        }

        /// <summary>
        /// Activates an extension only by uncommenting an existing mention, keeping its
        /// indentation; when there is none, the block in Ensure supplies it instead.
        /// </summary>
        private void EnsureExtension(string name, List<string> lines)
        {
            var activeLine = $"extension={name}";
            if (SatisfiedIn(lines, "extension", name)) return;

            int idx = FindCommentedExtension(lines, name);
            if (idx >= 0)
            {
                var indent = IndentOf(lines[idx]);
                lines[idx] = indent + activeLine;
            }
        }

        /// <summary>
        /// Comments out only the first active extension line for this name, matched
        /// case-insensitively.
        /// </summary>
        private void EnsureExtensionDisabled(string name, List<string> lines)
        {
            var idx = IndexOf(lines, l => TryParseDirective(l, out var k, out var v, out var c)
                && !c
                && k.Equals("extension", StringComparison.OrdinalIgnoreCase)
                && v.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (idx < 0) return;
            var indent = IndentOf(lines[idx]);
            lines[idx] = indent + $";extension={name}";
        }

        /// <summary>
        /// Yields built-in names first, then user keys that differ from all of them ignoring case,
        /// so each extension is handled once.
        /// </summary>
        private static IEnumerable<string> UserAwareExtensions(IDictionary<string, bool>? userExtensions)
        {
            foreach (var e in Extensions) yield return e;
            if (userExtensions == null) yield break;
            foreach (var key in userExtensions.Keys)
                if (!Array.Exists(Extensions, e => string.Equals(e, key, StringComparison.OrdinalIgnoreCase)))
                    yield return key;
        }

        /// <summary>
        /// Only an explicit false counts as disabled; a missing entry or a null map leaves the
        /// extension enabled.
        /// </summary>
        private static bool UserDisabled(IDictionary<string, bool>? userExtensions, string name)
        {
            if (userExtensions == null) return false;
            return userExtensions.TryGetValue(name, out var enabled) && !enabled;
        }

        private static bool ExtensionKnown(IReadOnlyList<string> lines, string name)
        {
            foreach (var l in lines)
                if (TryParseDirective(l, out var k, out var v, out _) && k.Equals("extension", StringComparison.OrdinalIgnoreCase) && v.Equals(name, StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        /// <summary>
        /// Already satisfied keys are left alone. Otherwise an active line holding another value is
        /// preferred over a commented line for the key, and the chosen line is rewritten as
        /// 'key = value'. With neither, nothing changes here and the block supplies the directive.
        /// </summary>
        private void EnsureDirective(string key, string value, List<string> lines)
        {
            if (SatisfiedIn(lines, key, value)) return;

            var activeIdx = IndexOf(lines, l =>
                TryParseDirective(l, out var k, out _, out var c) && !c && k.Equals(key, StringComparison.OrdinalIgnoreCase));
            var target = activeIdx >= 0 ? activeIdx : FindCommentedDirective(lines, key);
            if (target < 0) return;
            var indent = IndentOf(lines[target]);
            lines[target] = indent + $"{key} = {value}";
        }

        /// <summary>
        /// Looks first for the canonical ';extension=name' form, then falls back to any commented
        /// form such as '// extension = name'.
        /// </summary>
        private static int FindCommentedExtension(List<string> lines, string name)
        {
            int hit = IndexOf(lines, l => l.TrimStart().StartsWith(";extension=", StringComparison.OrdinalIgnoreCase)
                && TryParseDirective(l, out _, out var v, out _) && v.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (hit >= 0) return hit;
            return IndexOf(lines, l => TryParseDirective(l, out var k, out var v, out var c)
                && c && k.Equals("extension", StringComparison.OrdinalIgnoreCase) && v.Equals(name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Prefers lines where the key follows ';' directly and is followed by '=' or whitespace,
        /// so ';upload_tmp_dir =' matches but ';upload_tmp_dirx' does not; then any commented line
        /// that parses to this key.
        /// </summary>
        private static int FindCommentedDirective(List<string> lines, string key)
        {
            int hit = IndexOf(lines, l =>
            {
                var t = l.TrimStart();
                return t.StartsWith(";" + key, StringComparison.OrdinalIgnoreCase)
                    && t.Length > 1 + key.Length
                    && (t[1 + key.Length] == '=' || char.IsWhiteSpace(t[1 + key.Length]));
            });
            if (hit >= 0) return hit;
            return IndexOf(lines, l => TryParseDirective(l, out var k, out _, out var c)
                && c && k.Equals(key, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Needs an active line. Keys and values match case-insensitively and ignore one pair of
        /// quotes, so 'extension_dir = "ext"' satisfies ext.
        /// </summary>
        private static bool SatisfiedIn(IReadOnlyList<string> lines, string key, string value) =>
            lines.Any(l => TryParseDirective(l, out var k, out var v, out var c)
                && !c && k.Equals(key, StringComparison.OrdinalIgnoreCase) && ValueEq(v, value));

        /// <summary>
        /// Seeds a missing php.ini from the production template, then the development one, and only
        /// failing both writes a single comment line.
        /// </summary>
        private void EnsureFileExists()
        {
            if (File.Exists(IniPath)) return;
            foreach (var template in new[] { "php.ini-production", "php.ini-development" })
            {
                var src = Path.Combine(_versionDir, template);
                if (File.Exists(src))
                {
                    File.Copy(src, IniPath);
                    return;
                }
            }
            File.WriteAllText(IniPath, "; php.ini created by LaraFree (no php.ini-production template found)\r\n");
        }

        /// <summary>
        /// Each row is a check label, its result and a detail string. A missing path yields one
        /// failed row and stops. After that every check runs even when earlier ones fail, because
        /// Run returns an empty string instead of throwing.
        /// </summary>
        public static List<(string Check, bool Ok, string Detail)> Verify(string? phpExePath)
        {
            var results = new List<(string Check, bool Ok, string Detail)>();

            if (string.IsNullOrWhiteSpace(phpExePath) || !File.Exists(phpExePath))
            {
                results.Add(("PHP installed", false, string.IsNullOrWhiteSpace(phpExePath) ? "no PHP installed" : $"executable not found: {phpExePath}"));
                return results;
            }

            var version = Run(phpExePath, "-v");
            // For output starting 'PHP 8.2.12 (cli)', the second word parses to 8.2.12, which is
            // at least 7.2.5.
            var versionOk = TryParseVersion(version, out var parsed);
            results.Add(("PHP >= 7.2.5", versionOk, FirstLine(version) ?? "php -v failed"));

            var modules = Run(phpExePath, "-m");
            // php -m prints one module per line; names are trimmed and lowercased so carriage
            // returns and letter case do not affect the lookups below.
            var loaded = new HashSet<string>(modules.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim().ToLowerInvariant()));
            var core = new[] { "session", "spl", "hash", "ctype", "json", "libxml", "mbstring", "zip", "gd", "openssl", "curl", "mysqli", "fileinfo", "intl", "pdo_mysql", "pdo_sqlite" };
            foreach (var m in core)
                results.Add((m, loaded.Contains(m), loaded.Contains(m) ? "loaded" : "not loaded"));

            // ini_get returns '1' for an enabled boolean, so anything else fails, including empty
            // output from a failed run.
            var urlFopen = Run(phpExePath, "-r", "echo ini_get('allow_url_fopen');").Trim();
            results.Add(("allow_url_fopen on", urlFopen == "1", $"ini_get: '{urlFopen}'"));

            var progress = Run(phpExePath, "-r", "echo ini_get('session.upload_progress.enabled');").Trim();
            results.Add(("session.upload_progress.enabled on", progress == "1", $"ini_get: '{progress}'"));

            foreach (var (key, label) in new[] { ("session.save_path", "session.save_path writable"), ("upload_tmp_dir", "upload_tmp_dir writable") })
            {
                // Prints the configured path, a bar, then 1 or 0. An unset path prints '|0', where
                // sep is 0, so the row fails and the detail shows the whole output.
                var phpExpr = $"$p = ini_get('{key}'); echo $p, '|', (is_dir($p) && is_writable($p)) ? '1' : '0';";
                var r = Run(phpExePath, "-r", phpExpr).Trim();
                var sep = r.IndexOf('|');
                var cur = sep > 0 ? r[..sep] : r;
                var ok = sep > 0 && r[(sep + 1)..] == "1";
                results.Add((label, ok, $"ini_get: '{cur}'"));
            }

            return results;
        }

        /// <summary>
        /// Starts the executable without a shell, adding each argument separately so no quoting is
        /// needed, and returns its standard output; standard error is read and discarded. A failed
        /// start, a timeout after 15 seconds or any exception returns an empty string.
        /// </summary>
        private static string Run(string phpExe, params string[] args)
        {
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = phpExe,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                };
                foreach (var a in args) psi.ArgumentList.Add(a);
                using var proc = Process.Start(psi);
                if (proc == null) return "";
                var stdout = proc.StandardOutput.ReadToEndAsync();
                proc.StandardError.ReadToEndAsync();
                if (!proc.WaitForExit(15_000))
                {
                    try { proc.Kill(); } catch { }
                    return "";
                }
                return stdout.Result;
            }
            catch
            {
                return "";
            }
        }

        private static bool TryParseVersion(string? output, out Version? version)
        {
            version = null;
            var line = FirstLine(output);
            if (line == null) return false;
            var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Fails when the line has fewer than two words, when the second is not a dotted
            // version, or when it is below 7.2.5.
            return parts.Length >= 2 && Version.TryParse(parts[1], out version) && version >= new Version(7, 2, 5);
        }

        private static string? FirstLine(string? output)
        {
            if (output == null) return null;
            // Returns the first non-blank line, trimmed, or null when there is none.
            return output.Split('\n').Select(s => s.Trim()).FirstOrDefault(s => s.Length > 0);
        }

        /// <summary>
        /// Splits 'key = value' after removing one leading ';' or '//' marker, which sets
        /// commented; '; extension = gd' gives extension, gd, true. The value drops an inline
        /// comment (WithoutInlineComment). A line with no '=' or with '=' first returns false,
        /// leaving key and value null.
        /// </summary>
        private static bool TryParseDirective(string line, out string key, out string value, out bool commented)
        {
            key = null!;
            value = null!;
            commented = false;
            var t = line.TrimStart();
            if (t.StartsWith("//", StringComparison.Ordinal)) { commented = true; t = t[2..].TrimStart(); }
            else if (t.StartsWith(";")) { commented = true; t = t[1..].TrimStart(); }
            var eq = t.IndexOf('=');
            if (eq <= 0) return false;
            key = t[..eq].Trim();
            value = WithoutInlineComment(t[(eq + 1)..].Trim());
            return key.Length > 0;
        }

        /// <summary>
        /// An unquoted value ends at an inline ';' comment; a quoted one such as "N;/path" stays
        /// whole. PhpExtensions reads extension lines by the same rule.
        /// </summary>
        internal static string WithoutInlineComment(string value)
        {
            int semi = value.IndexOf(';');
            return semi >= 0 && !value.StartsWith('"') ? value[..semi].TrimEnd() : value;
        }

        private static bool ValueEq(string a, string b) =>
            string.Equals(Unquote(a), Unquote(b), StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Strips one matching pair of double or single quotes after trimming; a lone quote
        /// character stays.
        /// </summary>
        private static string Unquote(string s)
        {
            s = s.Trim();
            if (s.Length >= 2 && ((s[0] == '"' && s[^1] == '"') || (s[0] == '\'' && s[^1] == '\'')))
                s = s[1..^1];
            return s;
        }

        /// <summary>
        /// Returns the leading spaces and tabs, so rewritten lines keep their original indentation.
        /// </summary>
        private static string IndentOf(string line)
        {
            int i = 0;
            while (i < line.Length && (line[i] == ' ' || line[i] == '\t')) i++;
            return line[..i];
        }

        /// <summary>
        /// Returns the index of the first matching line, or -1.
        /// </summary>
        private static int IndexOf(IReadOnlyList<string> lines, Func<string, bool> pred)
        {
            for (int i = 0; i < lines.Count; i++)
                if (pred(lines[i])) return i;
            return -1;
        }
    }
}
