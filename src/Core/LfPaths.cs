/*
 * Resolves the runtime root folder and every path derived from it. Init picks the root once, from
 * a command-line flag, an environment variable, a portable marker or the default, and checks that
 * it is writable; if it is not, the legacy per-user folder is used and FallbackUsed is set. If a
 * path is read before Init, Root resolves lazily and skips the writability check. Every other
 * property is recomputed from Root on each access, except Www, which a settings override can
 * redirect. EnsureAll creates the full folder layout under whichever root is current.
 */
using System.IO;

namespace LaraFree.Core;

/// <summary>Runtime root. One root = binaries + www + config + data + logs + marker.</summary>
public static class LfPaths
{
    /// <summary>
    /// When this file is present in the app folder, ResolveRoot switches to portable mode and uses
    /// that folder as the root.
    /// </summary>
    public const string MarkerFileName = ".larafree_root";
    public const string DefaultRoot = @"C:\Larafree";

    // Earlier versions stored everything in %USERPROFILE%\LaraFree.
    public static string LegacyRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "LaraFree");

    /// <summary>True when <see cref="LegacyRoot"/> had to be used because the preferred root was not writable.</summary>
    public static bool FallbackUsed { get; private set; }

    /// <summary>
    /// Serialises Init and the lazy fallback so that root resolution happens once per process.
    /// </summary>
    static readonly object Gate = new object();

    /// <summary>
    /// Once Init sets _root, Root returns it and no longer consults _lazyRoot.
    /// </summary>
    static string _root;                      // set by Init()
    static string _lazyRoot;                  // fallback when Init() has not run
    static string _wwwOverride;

    /// <summary>Runtime root.</summary>
    public static string Root
    {
        // Double-checked read: the unlocked check is the fast path after Init, and the lock makes
        // LazyResolve run at most once.
        get
        {
            if (_root != null) return _root;
            lock (Gate)
            {
                if (_root != null) return _root;
                if (_lazyRoot == null) _lazyRoot = LazyResolve();
                return _lazyRoot;
            }
        }
    }

    public static string Bin => Path.Combine(Root, "bin");
    /// <summary>Site/scratch folder. Defaults to <c>&lt;root&gt;\www</c>, relocatable via settings.</summary>
    public static string Www { get { return _wwwOverride ?? Path.Combine(Root, "www"); } set { _wwwOverride = value; } }
    public static string Etc => Path.Combine(Root, "etc");
    public static string Data => Path.Combine(Root, "data");
    public static string Logs => Path.Combine(Root, "logs");
    public static string Tmp => Path.Combine(Root, "tmp");

    public static string SettingsFile => Path.Combine(Root, "settings.json");
    public static string PackagesConf => Path.Combine(Root, "packages.conf");
    /// <summary>
    /// Fixed system location; it does not depend on Root.
    /// </summary>
    public static string HostsFile => @"C:\Windows\System32\drivers\etc\hosts";
    public static string SetupComplete => Path.Combine(Root, ".setup_complete");

    public static string ToolBin(string tool) => Path.Combine(Bin, tool);
    public static string ActiveFile(string tool) => Path.Combine(Bin, tool, "_active.txt");

    public static string LogFile(string service) => Path.Combine(Logs, service + ".log");
    public static string VHostConf(string name) => Path.Combine(Etc, "apache", "vhosts", name + ".conf");
    public static string VHostDir => Path.Combine(Etc, "apache", "vhosts");
    public static string ApacheLocalConf => Path.Combine(Etc, "apache", "httpd-local.conf");

    /// <summary>Resolves and remembers the root for this process. Call once at startup.</summary>
    public static void Init(System.Windows.StartupEventArgs e) => Init(e?.Args);

    /// <summary>Resolves and remembers the root for this process. Call once at startup.</summary>
    public static void Init(string[] args)
    {
        // A second call returns at once, so the first resolved root is kept and the Www override
        // is cleared only by the first call.
        lock (Gate)
        {
            if (_root != null) return;

            string preferred;
            // Any exception from ResolveRoot, such as a --root or LAFREE_ROOT value that
            // GetFullPath rejects, is treated as an unusable root and leads to the legacy
            // fallback.
            try { preferred = ResolveRoot(args ?? Array.Empty<string>(), Environment.GetEnvironmentVariable, AppContext.BaseDirectory); }
            catch { preferred = null; }

            // EnsureWritableRoot must accept the preferred root before it is adopted; otherwise
            // the legacy folder is used and FallbackUsed records that.
            if (preferred != null && RootProvisioning.EnsureWritableRoot(preferred))
            {
                _root = preferred;
                FallbackUsed = false;
            }
            else
            {
                // Last resort — never refuse to start. This is user data, not an app file, so using it
                // is correct; it just means the chosen root could not be used this session.
                try { Directory.CreateDirectory(LegacyRoot); } catch { /* nothing else to try */ }
                _root = LegacyRoot;
                FallbackUsed = true;
            }
            // Drops any Www relocation made before Init, so www starts under the newly chosen
            // root.
            _wwwOverride = null;
        }
    }

    /// <summary>
    /// Decides the root. Priority: --root flag → LAFREE_ROOT env → the app folder if it holds the
    /// marker file (portable mode) → C:\Larafree (the default for everyone — installed or dev).
    /// </summary>
    public static string ResolveRoot(string[] args, Func<string, string> env, string appDir)
    {
        if (args != null)
        {
            // Stops one short of the end so that --root always has a value after it; a trailing
            // --root is ignored and the first one wins. Example: ['--root', '"D:\lf"'] resolves to
            // D:\lf.
            for (int i = 0; i < args.Length - 1; i++)
                if (string.Equals(args[i], "--root", StringComparison.OrdinalIgnoreCase))
                    return Path.GetFullPath(Unquote(args[i + 1]));
        }

        string fromEnv = env?.Invoke("LAFREE_ROOT");
        if (!string.IsNullOrWhiteSpace(fromEnv)) return Path.GetFullPath(Unquote(fromEnv));

        if (!string.IsNullOrWhiteSpace(appDir)
            && File.Exists(Path.Combine(appDir, MarkerFileName)))
        {
            // Trailing separators are trimmed, but for a drive root such as 'E:\' the trimmed 'E:'
            // (length 2) would be drive-relative, so the untrimmed full path is returned instead.
            string t = Path.GetFullPath(appDir).TrimEnd('\\', '/');
            return t.Length > 2 ? t : Path.GetFullPath(appDir);
        }

        return DefaultRoot;
    }

    /// <summary>Creates every directory of the layout. Idempotent.</summary>
    public static void EnsureAll()
    {
        // CreateDirectory creates missing parents and ignores folders that already exist, so the
        // order of this list does not matter and reruns are harmless.
        string[] dirs =
        {
            Root, Bin, Www, Etc, Data, Logs, Tmp,
            Path.Combine(Etc, "apache"),
            Path.Combine(Etc, "apache", "vhosts"),
            Path.Combine(Etc, "apache", "default-site"),
            Path.Combine(Etc, "apache", "default-cert"),
            Path.Combine(Etc, "mysql"),
            Path.Combine(Etc, "redis"),
            ToolBin("apache"), ToolBin("php"), ToolBin("mysql"), ToolBin("mariadb"),
            ToolBin("redis"), ToolBin("node"), ToolBin("mkcert"), ToolBin("composer"),
            Path.Combine(Data, "mysql"), Path.Combine(Data, "mariadb"),
        };
        foreach (string d in dirs) Directory.CreateDirectory(d);
    }

    /// <summary>MySQL/Apache configs want forward slashes even on Windows.</summary>
    public static string Fwd(string path) => path.Replace('\\', '/');

    /// <summary>
    /// Only creates the resolved folder and does not check writability; any exception falls back to
    /// the legacy root and sets FallbackUsed.
    /// </summary>
    static string LazyResolve()
    {
        try
        {
            string r = ResolveRoot(null, Environment.GetEnvironmentVariable, AppContext.BaseDirectory);
            Directory.CreateDirectory(r);
            return r;
        }
        catch
        {
            try { Directory.CreateDirectory(LegacyRoot); } catch { /* nothing else to try */ }
            FallbackUsed = true;
            return LegacyRoot;
        }
    }

    /// <summary>
    /// Trims whitespace and then surrounding double quotes, so '  "C:\x" ' becomes C:\x; null stays
    /// null.
    /// </summary>
    static string Unquote(string s) => s?.Trim().Trim('"');
}
