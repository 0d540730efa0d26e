using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;

namespace LaraFree.Core
{
    public class HostsFileService
    {
        private const string BeginMark = "# LaraFree vhosts";
        private const string EndMark = "# /LaraFree vhosts";

        /// <summary>
        /// The entry is added only if the identical line is not already in the block
        /// (case-insensitive), but the file is rewritten, and elevation requested, even when
        /// nothing changed.
        /// </summary>
        public bool EnsureEntry(string domain)
        {
            try
            {
                var (lines, current) = ReadCurrent();
                string entry = "127.0.0.1 " + domain;
                if (!current.Contains(entry, StringComparer.OrdinalIgnoreCase))
                    current.Add(entry);
                return WriteHosts(lines, current);
            }
            catch { return false; }
        }

        public bool RemoveEntry(string domain)
        {
            try
            {
                var (lines, current) = ReadCurrent();
                current.RemoveAll(l => l.Trim().EndsWith(" " + domain, StringComparison.OrdinalIgnoreCase));
                return WriteHosts(lines, current);
            }
            catch { return false; }
        }

        private static (List<string> lines, List<string> current) ReadCurrent()
        {
            string content = File.Exists(LfPaths.HostsFile) ? File.ReadAllText(LfPaths.HostsFile) : "";
            var lines = content.Replace("\r", "").Split('\n').ToList();
            var current = new List<string>();
            // IndexOf finds the first line that equals each marker exactly. The block is read only
            // when the begin marker comes before the end marker.
            int b = lines.IndexOf(BeginMark), e = lines.IndexOf(EndMark);
            if (b >= 0 && e > b)
            {
                for (int i = b + 1; i < e; i++)
                    if (!string.IsNullOrWhiteSpace(lines[i]))
                        current.Add(lines[i].Trim());
                // The block is removed together with both markers, so that WriteHosts can append a
                // fresh copy at the end.
                lines.RemoveRange(b, e - b + 1);
            }
            return (lines, current);
        }

        private static bool WriteHosts(List<string> lines, List<string> block)
        {
            var newLines = new List<string>(lines);
            // Blank lines left at the end, where the old block stood, give way to the one below.
            while (newLines.Count > 0 && string.IsNullOrWhiteSpace(newLines[^1])) newLines.RemoveAt(newLines.Count - 1);
            newLines.Add("");
            newLines.Add(BeginMark);
            newLines.AddRange(block);
            newLines.Add(EndMark);

            // The temp file is limited to the current user and SYSTEM, with inherited rules cut
            // off, before any content goes into it. If any of those steps throws, the fallback
            // writes the same text without a BOM and without the custom ACL.
            string tmp = Path.Combine(LfPaths.Tmp, "hosts.larafree.tmp");
            try
            {
                Directory.CreateDirectory(LfPaths.Tmp);
                var acl = new FileSecurity();
                acl.SetAccessRuleProtection(true, false);
                acl.AddAccessRule(new FileSystemAccessRule(
                        WindowsIdentity.GetCurrent().Name, FileSystemRights.FullControl,
                        InheritanceFlags.None, PropagationFlags.None, AccessControlType.Allow));
                acl.AddAccessRule(new FileSystemAccessRule("SYSTEM", FileSystemRights.FullControl,
                        InheritanceFlags.None, PropagationFlags.None, AccessControlType.Allow));
                using (File.Create(tmp)) { }
                new FileInfo(tmp).SetAccessControl(acl);
                using (var fs = new FileStream(tmp, FileMode.Open, FileAccess.Write))
                    fs.Write(Encoding.UTF8.GetBytes(string.Join("\r\n", newLines)));
            }
            catch
            {
                File.WriteAllText(tmp, string.Join("\r\n", newLines), new UTF8Encoding(false));
            }

            return CopyWithElevation(tmp, LfPaths.HostsFile);
        }

        private static bool CopyWithElevation(string src, string dst)
        {
            try
            {
                // Doubling single quotes keeps the paths intact inside PowerShell single-quoted
                // strings.
                string srcArg = src.Replace("'", "''");
                string dstArg = dst.Replace("'", "''");
                var psi = new ProcessStartInfo
                {
                    FileName = "powershell.exe",
                    Arguments = $"-NoProfile -Command \"Copy-Item -LiteralPath '{srcArg}' -Destination '{dstArg}' -Force\"",
                    UseShellExecute = true,
                    Verb = "RunAs",
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                using var proc = Process.Start(psi);
                if (proc == null) return false;
                if (!proc.WaitForExit(20000)) return false;
                return proc.ExitCode == 0;
            }
            catch { return false; }
        }
    }
}
