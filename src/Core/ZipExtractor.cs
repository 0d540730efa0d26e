/*
 * Unpacks a package zip into parentDir/name. When every entry sits under one top-level folder,
 * that folder is dropped so the package's files land directly in parentDir/name; an archive with
 * more at its top is extracted as it is.
 */
using System.IO;
using System.IO.Compression;

namespace LaraFree.Core;

public static class ZipExtractor
{
    /// <summary>Extracts, overwriting files already there, reporting (entries done, entries in all); returns the target folder.</summary>
    public static string Extract(string zipPath, string parentDir, string name, Action<int, int>? progress)
    {
        var dest = Path.GetFullPath(Path.Combine(parentDir, name));
        Directory.CreateDirectory(dest);
        using var zip = ZipFile.OpenRead(zipPath);
        var entries = zip.Entries;
        var prefix = CommonTopFolder(entries);
        for (int i = 0; i < entries.Count; i++)
        {
            var entry = entries[i];
            var rel = entry.FullName.Replace('\\', '/')[prefix.Length..];
            if (rel.Length > 0)
            {
                var target = Path.Combine(dest, rel);
                if (rel.EndsWith('/'))
                    Directory.CreateDirectory(target);
                else
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    entry.ExtractToFile(target, overwrite: true);
                }
            }
            progress?.Invoke(i + 1, entries.Count);
        }
        return dest;
    }

    /// <summary>"folder/" when every entry lies under that one folder, else "".</summary>
    private static string CommonTopFolder(IReadOnlyList<ZipArchiveEntry> entries)
    {
        string? top = null;
        foreach (var e in entries)
        {
            var path = e.FullName.Replace('\\', '/');
            var slash = path.IndexOf('/');
            if (slash <= 0) return "";
            var first = path[..(slash + 1)];
            if (top == null) top = first;
            else if (!string.Equals(top, first, StringComparison.Ordinal)) return "";
        }
        return top ?? "";
    }
}
