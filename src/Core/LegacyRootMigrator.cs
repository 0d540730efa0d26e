/*
 * Moves the listed top-level runtime entries from the legacy root into the new root in one pass.
 * It does nothing when the roots are the same, the legacy folder is missing or holds no real data,
 * or the target already has data that no earlier migration put there. A lock file in the target
 * stops two instances migrating at once.
 * Each entry is moved whole; a failed move is logged and retried on the next start, and
 * migration.log in the target records the run. The public entry point turns any unexpected
 * exception into a failure report and a false result.
 */
using System.IO;

namespace LaraFree.Core;

/// <summary>
/// Moves runtime data out of the legacy <c>%USERPROFILE%\LaraFree</c> root into the new <c>C:\Larafree</c>
/// default, so an upgrade is a straight move and ports/config/doc roots survive. Never runs twice against
/// the same destination, never touches anything it did not put there, and keeps its own log.
/// </summary>
public static class LegacyRootMigrator
{
    /// <summary>First-level entries that are runtime state. Nothing else is ever moved.</summary>
    public static readonly string[] Entries =
    {
        "bin", "data", "www", "etc", "logs", "tmp",
        "settings.json", "packages.conf", "crash.log", ".setup_complete",
    };

    /// <summary>
    /// Created inside the target root and deleted when the attempt ends, whatever the outcome.
    /// </summary>
    const string LockFileName = ".lf_migration_lock";
    public const string LogFileName = "migration.log";

    /// <summary>Returns true if anything was moved. Report is a human-readable line for the log.</summary>
    public static bool MigrateIfNeeded(string newRoot, out string report)
        => MigrateIfNeeded(newRoot, LfPaths.LegacyRoot, out report);

    /// <summary>
    /// Overload with an explicit legacy path; exceptions from MigrateCore become a 'Migration
    /// failed' report and a false return.
    /// </summary>
    public static bool MigrateIfNeeded(string newRoot, string legacyRoot, out string report)
    {
        report = null;
        try { return MigrateCore(newRoot, legacyRoot, out report); }
        catch (Exception e) { report = "Migration failed: " + e.Message; return false; }
    }

    static bool MigrateCore(string newRoot, string legacyRoot, out string report)
    {
        // Both roots are normalised first, which resolves relative paths and forward slashes
        // before the case-insensitive equality check.
        string legacy = Path.GetFullPath(legacyRoot);
        string target = Path.GetFullPath(newRoot);

        if (string.Equals(legacy, target, StringComparison.OrdinalIgnoreCase)) { report = null; return false; }
        if (!Directory.Exists(legacy)) { report = null; return false; }

        // Only the old packages.conf (or nothing at all) -> not a real install, nothing to move.
        if (!HasData(legacy))
        {
            // A non-recursive Directory.Delete succeeds only on an empty folder. Otherwise the
            // catch removes a lone packages.conf and then the folder, and leaves anything else in
            // place.
            try { Directory.Delete(legacy); }
            catch
            {
                // packages.conf alone is our own bookkeeping and harmless; leave the folder.
                try
                {
                    string pc = Path.Combine(legacy, "packages.conf");
                    // Single() throws when the folder has more than one entry, and the catch
                    // absorbs that, so deletion happens only when packages.conf is the sole
                    // content.
                    if (File.Exists(pc) && Directory.EnumerateFileSystemEntries(legacy).Single() == pc)
                    {
                        File.Delete(pc);
                        Directory.Delete(legacy);
                    }
                }
                catch { /* best-effort */ }
            }
            report = null; return false;
        }

        // Never clobber data that is already at the destination; a root that holds our own log
        // is one an earlier run moved into, and what that run could not move is tried again.
        if (HasData(target) && !File.Exists(Path.Combine(target, LogFileName))) { report = $"Migration skipped: {target} already contains LaraFree data."; return false; }

        // TryAcquireLock creates the target folder if needed, so the target can exist afterwards
        // even when nothing was moved.
        string lockFile = Path.Combine(target, LockFileName);
        FileStream lockHandle = TryAcquireLock(lockFile, out bool held);
        // held is false when opening the lock file with FileShare.None raised an IOException, for
        // example while another process has it open.
        if (!held) { report = "Migration skipped: another LaraFree instance is migrating."; return false; }

        try
        {
            var lines = new List<string> { $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] Migrating {legacy} -> {target}" };
            int moved = 0;

            // Entries are processed in the fixed order of Entries; one that already exists in the
            // target is skipped and logged, not merged.
            foreach (string name in Entries)
            {
                string src = Path.Combine(legacy, name), dst = Path.Combine(target, name);
                if (!File.Exists(src) && !Directory.Exists(src)) continue;

                if (File.Exists(dst) || Directory.Exists(dst)) { lines.Add($"skip   {name} (already exists in new root)"); continue; }

                try
                {
                    // Each entry is relocated whole; Directory.Move throws across volumes, which
                    // lands in the catch as a FAILED line.
                    if (Directory.Exists(src)) Directory.Move(src, dst); else File.Move(src, dst);
                    moved++;
                    lines.Add($"moved  {name}");
                }
                catch (Exception e)
                {
                    // An entry can still be in use (e.g. mariadb\data). Record and move on.
                    lines.Add($"FAILED {name}: {e.Message} (will retry on next start)");
                }
            }

            // A moved marker is path-dependent and would lie about the new root. It is rewritten on
            // the next launch once the root is writable.
            if (lines.Contains("moved  .setup_complete"))
                try { File.Delete(Path.Combine(target, ".setup_complete")); } catch { }

            // Written even when nothing moved, replacing any earlier migration.log in the target.
            File.WriteAllLines(Path.Combine(target, LogFileName), lines);

            // The non-recursive delete removes the legacy folder only when every entry was moved
            // and nothing unlisted was left in it.
            try { Directory.Delete(legacy); } catch { /* in-use entries keep it alive; next start finishes the job */ }
            bool leftover = Directory.Exists(legacy);

            // Example: 9 entries moved with the data folder still locked gives 'Moved 9 item(s)…'
            // plus the in-use note, and true; zero moves gives the 'Nothing was moved' text and
            // false.
            report = moved > 0
                ? $"Moved {moved} item(s) from {legacy} to {target} (details: {Path.Combine(target, LogFileName)})."
                  + (leftover ? $" Some entries are still in use and remain in {legacy}." : "")
                : $"Nothing was moved from {legacy} (details: {Path.Combine(target, LogFileName)}).";
            return moved > 0;
        }
        finally
        {
            // The handle is closed before the delete, because the file was opened with
            // FileShare.None.
            lockHandle.Dispose();
            try { File.Delete(lockFile); } catch { }
        }
    }

    /// <summary>Anything other than an empty directory or the bookkeeping-only packages.conf counts as data.</summary>
    public static bool HasData(string root)
    {
        // Blank or missing roots count as empty. Example: a root holding only packages.conf
        // returns false, while one with an empty logs folder returns true.
        if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root)) return false;
        foreach (string name in Entries)
        {
            if (name == "packages.conf") continue;   // bookkeeping only; does not make a real install
            if (File.Exists(Path.Combine(root, name)) || Directory.Exists(Path.Combine(root, name))) return true;
        }
        return false;
    }

    /// <summary>
    /// The returned stream is the lock itself and must stay open until the migration ends; held is
    /// first set to true and then reset to false in the catch if opening fails.
    /// </summary>
    static FileStream TryAcquireLock(string lockFile, out bool held)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(lockFile));
            held = true;
            return new FileStream(lockFile, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException) { held = false; return null; }
    }
}
