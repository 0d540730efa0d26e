/*
 * Makes sure a folder exists and is usable, falling back to an elevated command prompt that
 * creates it and grants full control when the current user is refused access.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;

namespace LaraFree.Core
{
    public static class RootProvisioning
    {
        private const int ElevationTimeoutMs = 90000;

        /// <summary>
        /// Blank paths fail. CreateDirectory also succeeds on an existing folder, and its success
        /// returns true without a write test; only access-denied errors lead to elevation, and
        /// other errors return false.
        /// </summary>
        public static bool EnsureWritableRoot(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return false;
            try
            {
                Directory.CreateDirectory(path);
                return true;
            }
            catch (UnauthorizedAccessException)
            {
                return ElevateAndGrant(path);
            }
            catch
            {
                return false;
            }
        }

        private static bool ElevateAndGrant(string path)
        {
            try
            {
                // The path is embedded in a cmd.exe command line, so quote, percent and line-break
                // characters are rejected. Because of '&&', icacls runs only if mkdir succeeds.
                // The outcome is judged by the write probe, not by the exit code, and a declined
                // prompt throws and returns false.
                if (path.IndexOfAny(new[] { '"', '%', '\r', '\n' }) >= 0) return false;
                var owner = WindowsIdentity.GetCurrent().Name;
                var args = $"/c mkdir \"{path}\" 2>nul && icacls \"{path}\" /grant \"{owner}\":(OI)(CI)F /grant \"NT AUTHORITY\\SYSTEM\":(OI)(CI)F";
                var psi = new ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    Arguments = args,
                    UseShellExecute = true,
                    Verb = "runas"
                };
                using var proc = Process.Start(psi);
                if (proc == null || !proc.WaitForExit(ElevationTimeoutMs)) return false;
                return Directory.Exists(path) && CanWrite(path);
            }
            catch
            {
                return false;
            }
        }

        private static bool CanWrite(string dir)
        {
            try
            {
                var probe = Path.Combine(dir, ".lf_write_probe_" + Guid.NewGuid().ToString("N"));
                File.WriteAllText(probe, "ok");
                File.Delete(probe);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
