/*
 * One temporary root for the whole test run: LfPaths.Root is resolved once per process, from
 * LAFREE_ROOT, so it is set before any test touches LfPaths, and the tests run one at a time.
 * Reset() empties the root between tests; Script() writes the small shell stand-ins for the
 * Windows programs that LaraFree starts.
 */
using System.Runtime.CompilerServices;
using LaraFree.Core;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LaraFree.Tests;

static class TestEnv
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "larafree-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("LAFREE_ROOT", Root);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(Root, true); } catch { } };
    }

    /// <summary>Empties the root, drops a www relocation and lays the folders out again.</summary>
    public static void Reset()
    {
        foreach (var d in Directory.GetDirectories(Root)) Directory.Delete(d, true);
        foreach (var f in Directory.GetFiles(Root)) File.Delete(f);
        LfPaths.Www = null!;
        LfPaths.EnsureAll();
    }

    /// <summary>Writes an executable /bin/sh script at path (folders created) and returns the path.</summary>
    public static string Script(string path, string body)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
        File.SetUnixFileMode(path, (UnixFileMode)0b111_101_101);
        return path;
    }

    /// <summary>A stand-in for bin/&lt;tool&gt;/&lt;version&gt;/&lt;exe&gt;.</summary>
    public static string Tool(string tool, string version, string exe, string body)
        => Script(Path.Combine(LfPaths.ToolBin(tool), version, exe), body);
}
