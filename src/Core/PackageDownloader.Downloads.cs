using System.IO;
using System.Net;
using System.Net.Http;

namespace LaraFree.Core;

public class PackageDownloader
{
    // ApacheLounge's own mod_fcgid build. Bundled into the Apache package at install time,
    // without which the FcgidModule / LoadModule directives in httpd.conf break apache.exe's
    // config parse and the service exits on launch.
    private const string ApacheFcgidModuleUrl =
        "https://www.apachelounge.com/download/VS18/modules/mod_fcgid-2.3.10-win64-VS18.zip";
    // Single static HttpClient with redirects and cookies enabled. Mirrors may hand out
    // 302s; AllowAutoRedirect follows them and the CookieContainer carries any session
    // cookie across the chain.
    // One client for the launcher's lifetime - HttpClient is meant to be reused, not per-call.
    private static readonly HttpClient Http = CreateClient();

    private static HttpClient CreateClient()
    {
        var handler = new HttpClientHandler
        {
            AllowAutoRedirect = true,
            UseCookies = true,
            CookieContainer = new CookieContainer()
        };
        var c = new HttpClient(handler);
        // curl-style UA - some download mirrors block browser-spoofed Mozilla strings
        // but pass curl/wget through. Cookies are still preserved because the
        // CookieContainer above is wired up; only the outgoing UA changes.
        c.DefaultRequestHeaders.UserAgent.ParseAdd("curl/8.5.0");
        c.DefaultRequestHeaders.Accept.ParseAdd("*/*");
        c.Timeout = TimeSpan.FromMinutes(30); // big binaries over slow mirrors
        return c;
    }

    public List<PackageInfo> GetPackages()
    {
        var list = new List<PackageInfo>();
        if (!File.Exists(LfPaths.PackagesConf)) return list;
        var section = "";
        foreach (var raw in File.ReadAllLines(LfPaths.PackagesConf))
        {
            var line = raw.Trim();
            if (line.Length == 0) continue;
            if (line.StartsWith('#')) { section = line.TrimStart('#', ' '); continue; }
            if (line == "---") continue;
            // '*' prefix marks a recommended/default option; strip it before parsing key=value.
            var reco = false;
            if (line.StartsWith('*')) { reco = true; line = line[1..]; }
            var eq = line.IndexOf('=');
            if (eq <= 0) continue;
            var key = line[..eq].Trim();
            var url = line[(eq + 1)..].Trim();
            var tool = key.Split('-')[0].ToLowerInvariant();
            list.Add(new PackageInfo { Key = key, Url = url, Tool = tool, Recommended = reco, Section = section });
        }
        return list;
    }

    /// <summary>Downloads and extracts one package into LaraFree/bin/&lt;tool&gt;/.</summary>
    public async Task<DownloadResult> DownloadAsync(PackageInfo pkg, IProgress<DownloadProgress>? progress, CancellationToken ct = default)
    {
        // Normally a ZIP goes to a temp file, then gets unpacked; a single-file package
        // (.exe or .phar) skips the extraction step entirely and is just saved.
        var tmpFile = Path.Combine(LfPaths.Tmp, Sanitize(pkg.Key) + (IsFlatFile(pkg) ? Path.GetExtension(pkg.Url) : ".zip"));
        var toolDir = LfPaths.ToolBin(pkg.Tool);
        Directory.CreateDirectory(toolDir);
        Directory.CreateDirectory(LfPaths.Tmp);
        try
        {
            await DownloadFileAsync(pkg.Url, tmpFile, progress, ct);
            if (IsFlatFile(pkg))
                return await InstallFlatExeAsync(tmpFile, pkg, toolDir);

            // Validate that the download is actually a ZIP archive before we feed it to
            // ZipFile.Open, otherwise URLs that resolve to an HTML page or directory listing
            // produce a confusing "end of central directory record could not be found" error.
            VerifyZipMagic(tmpFile);
            string? dest = null;
            await Task.Run(() =>
            {
                dest = ZipExtractor.Extract(tmpFile, toolDir, pkg.Key,
                    (i, t) => progress?.Report(new DownloadProgress { Phase = "extract", Current = i, Total = t }));
                dest = FlattenPayload(dest, pkg.Tool);
            }, ct);
            // Apache for Windows ships its own dlls but NOT mod_fcgid - bundle it here
            // so the httpd.conf LaraFree writes (which loads it) can actually start.
            if (pkg.Tool == "apache" && dest != null)
                await EnsureApacheFcgidAsync(dest, progress, ct);
            return new DownloadResult { Ok = true, Message = $"{pkg.Key} installed to {dest}", ExtractedTo = dest };
        }
        catch (Exception e) { return new DownloadResult { Ok = false, Message = "Download failed: " + e.Message }; }
        finally { try { if (File.Exists(tmpFile)) File.Delete(tmpFile); } catch { } }
    }

    /// <summary>
    /// For single-file packages (.exe or .phar): the downloaded file IS the install, so it
    /// is copied as-is into the tool's bin folder under a stable filename LaraFree can
    /// locate it by (see <see cref="BinaryRegistry.GetMarkerExe"/>), instead of being
    /// extracted.
    /// </summary>
    private async Task<DownloadResult> InstallFlatExeAsync(string tmpFile, PackageInfo pkg, string toolDir)
    {
        var exeName = BinaryRegistry.GetMarkerExe(pkg.Tool) ?? Sanitize(pkg.Key) + ".exe";
        var dest = Path.Combine(toolDir, exeName);
        // Copy the temp file straight into place.
        await Task.Run(() => File.Copy(tmpFile, dest, overwrite: true));
        return new DownloadResult { Ok = true, Message = $"{pkg.Key} installed to {dest}", ExtractedTo = toolDir };
    }

    private static bool IsFlatFile(PackageInfo pkg) =>
        pkg.Url.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ||
        pkg.Url.EndsWith(".phar", StringComparison.OrdinalIgnoreCase);

    public async Task DownloadFileAsync(string url, string destFile, IProgress<DownloadProgress>? progress, CancellationToken ct = default)
    {
        using var resp = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        resp.EnsureSuccessStatusCode();
        var total = resp.Content.Headers.ContentLength ?? -1L;
        await using var src = await resp.Content.ReadAsStreamAsync(ct);
        await using var dst = File.Create(destFile);
        var buf = new byte[64 * 1024];
        long read = 0; int n;
        while ((n = await src.ReadAsync(buf, ct)) > 0)
        {
            await dst.WriteAsync(buf.AsMemory(0, n), ct);
            read += n;
            progress?.Report(new DownloadProgress { Phase = "download", Current = read, Total = total });
        }
    }

    private static string Sanitize(string name)
    {
        foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
        return name;
    }

    /// <summary>Ensure the file at <paramref name="file"/> starts with the ZIP magic bytes
    /// (PK\x03\x04 for normal archives, PK\x05\x06 for empty ones, PK\x07\x08 for spanned
    /// ones); an empty file is let through. Some download URLs hand back an HTML page
    /// rather than a binary, and that would otherwise surface as a confusing ZipFile.Open
    /// "end of central directory record" error.</summary>
    private static void VerifyZipMagic(string file)
    {
        var header = new byte[4];
        using (var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            int read = 0;
            while (read < 4)
            {
                int n = fs.Read(header, read, 4 - read);
                if (n == 0) break;
                read += n;
            }
            var isZip = read >= 4
                && header[0] == 0x50 && header[1] == 0x4B
                && (header[2] == 0x03 || header[2] == 0x05 || header[2] == 0x07);
            if (!isZip && read != 0)
                throw new InvalidDataException("server did not return a ZIP archive (check the package URL in packages.conf)");
        }
    }

    /// <summary>
    /// Some upstream archives bake in a wrapper folder that ZipExtractor's own stripping
    /// does not remove. After extraction, if the tool's install dir does not have the
    /// expected exe at the top (or in its bin/ folder) but exactly one subfolder does,
    /// promote that wrapper subfolder up one level.
    /// </summary>
    private static string FlattenPayload(string dest, string tool)
    {
        if (string.IsNullOrEmpty(dest) || !Directory.Exists(dest)) return dest;
        // Look for a wrapper only when the package does NOT look like a normal install
        // (no top-level expected exe and no top-level bin/ folder holding it).
        var marker = BinaryRegistry.GetMarkerExe(tool);
        if (marker == null) return dest;
        var topHasMarker = File.Exists(Path.Combine(dest, marker))
                           || File.Exists(Path.Combine(dest, "bin", marker));
        if (topHasMarker) return dest;

        // Find a single wrapper folder containing the expected tool layout.
        var candidates = new List<string>();
        foreach (var sub in Directory.GetDirectories(dest))
        {
            if (File.Exists(Path.Combine(sub, marker))
                || File.Exists(Path.Combine(sub, "bin", marker)))
                candidates.Add(sub);
        }
        if (candidates.Count != 1) return dest; // ambiguous; leave it alone

        var keep = candidates[0];
        // Copy every item in 'keep' up into 'dest', overwriting same-named files.
        // The wrapper folder is then deleted.
        CopyDirOverwrite(keep, dest);
        try { Directory.Delete(keep, recursive: true); } catch { }
        return dest;
    }

    private static void CopyDirOverwrite(string src, string dst)
    {
        Directory.CreateDirectory(dst);
        foreach (var f in Directory.GetFiles(src))
            File.Copy(f, Path.Combine(dst, Path.GetFileName(f)), overwrite: true);
        foreach (var d in Directory.GetDirectories(src))
            CopyDirOverwrite(d, Path.Combine(dst, Path.GetFileName(d)));
    }

    /// <summary>
    /// Download ApacheLounge's mod_fcgid into apacheDir/modules/mod_fcgid.so if it isn't already
    /// there. The httpd.conf LoadModule fcgid_module line points at that filename,
    /// so apache.exe refuses to start without it.
    /// </summary>
    private async Task EnsureApacheFcgidAsync(string apacheDir, IProgress<DownloadProgress>? progress, CancellationToken ct)
    {
        var modulesDir = Path.Combine(apacheDir, "modules");
        if (File.Exists(Path.Combine(modulesDir, "mod_fcgid.so"))) return;
        var modZip = Path.Combine(LfPaths.Tmp, "apache-mod-fcgid.zip");
        var modRoot = Path.Combine(LfPaths.Tmp, "fcgid-" + Guid.NewGuid().ToString("N"));
        try
        {
            await DownloadFileAsync(ApacheFcgidModuleUrl, modZip, null, ct);
            ZipExtractor.Extract(modZip, modRoot, "mod_fcgid", null);
            var dll = Directory.EnumerateFiles(modRoot, "mod_fcgid.so", SearchOption.AllDirectories).FirstOrDefault();
            if (dll != null)
            {
                Directory.CreateDirectory(modulesDir);
                File.Copy(dll, Path.Combine(modulesDir, "mod_fcgid.so"), overwrite: true);
            }
        }
        catch { /* best-effort - the user can re-run the Apache install to get it again */ }
        finally
        {
            try { if (Directory.Exists(modRoot)) Directory.Delete(modRoot, recursive: true); } catch { }
            try { if (File.Exists(modZip)) File.Delete(modZip); } catch { }
        }
    }
}
