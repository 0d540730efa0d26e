using System.IO;

namespace LaraFree.Core;

/// <summary>
/// Drives a package install queue sequentially with per-package progress. Every
/// install is serialized through a shared process-wide gate - two concurrent
/// downloads can land in the same <c>bin/&lt;tool&gt;/</c> folder
/// and corrupt the extraction.
/// </summary>
public class PackageInstaller
{
    // Global serializer shared by every installer instance. Any call goes through
    // await GlobalLock.WaitAsync() and a matching Release() in a finally block.
    private static readonly SemaphoreSlim GlobalLock = new(1, 1);

    private readonly PackageDownloader _downloader;
    private readonly BinaryRegistry _registry;

    public PackageInstaller(PackageDownloader downloader, BinaryRegistry registry)
    {
        _downloader = downloader;
        _registry = registry;
    }

    /// <summary>
    /// Downloads and installs each package in <paramref name="packages"/>, in order,
    /// reporting installer-level progress. Returns one outcome per package. On
    /// cancellation, every still-pending package gets a Cancelled outcome.
    /// </summary>
    public async Task<List<InstallOutcome>> InstallAsync(
        IEnumerable<PackageInfo>? packages,
        IProgress<InstallProgress>? progress,
        CancellationToken ct = default)
    {
        var list = (packages ?? Enumerable.Empty<PackageInfo>()).ToList();
        var outcomes = new List<InstallOutcome>(list.Count);
        if (list.Count == 0) return outcomes;

        bool locked = false;
        try
        {
            await GlobalLock.WaitAsync(ct);
            locked = true;
            for (var i = 0; i < list.Count; i++)
            {
                var pkg = list[i];
                if (ct.IsCancellationRequested) { outcomes.Add(CancelledOutcome(pkg)); continue; }
                var forwarding = new ForwardedProgress(pkg, i + 1, list.Count, progress);
                var result = await _downloader.DownloadAsync(pkg, forwarding, ct);
                if (result.Ok)
                {
                    ActivateFreshVersion(pkg, result);
                    outcomes.Add(new InstallOutcome
                    {
                        Key = pkg.Key, Tool = pkg.Tool, State = InstallOutcomeState.Installed, Message = result.Message,
                        Version = VersionOf(pkg, result), ExtractedTo = result.ExtractedTo
                    });
                }
                else if (ct.IsCancellationRequested)
                {
                    outcomes.Add(CancelledOutcome(pkg));
                }
                else
                {
                    outcomes.Add(new InstallOutcome { Key = pkg.Key, Tool = pkg.Tool, State = InstallOutcomeState.Failed, Message = result.Message });
                }
            }
        }
        catch (OperationCanceledException)
        {
            // fall through - mark remaining as cancelled below
        }
        finally
        {
            if (locked) GlobalLock.Release();
        }

        // Anything not processed (cancellation mid-queue) gets a Cancelled outcome so
        // the caller always has one entry per requested package.
        for (var i = outcomes.Count; i < list.Count; i++)
            outcomes.Add(CancelledOutcome(list[i]));

        return outcomes;
    }

    private static InstallOutcome CancelledOutcome(PackageInfo pkg)
        => new() { Key = pkg.Key, Tool = pkg.Tool, State = InstallOutcomeState.Cancelled, Message = pkg.Key + " cancelled." };

    /// <summary>
    /// Every versioned install is its own folder, so downloading one package
    /// can silently shadow another - e.g. picking the x64-ts-vs18 PHP archive
    /// while an x86-nts-vs18 one was already installed.
    /// Marking the new version active here keeps everything that goes through
    /// BinaryRegistry.GetActive pointing at exactly what was just installed.
    /// </summary>
    private void ActivateFreshVersion(PackageInfo pkg, DownloadResult result)
    {
        if (BinaryRegistry.IsFlatExe(pkg.Tool)) return;
        var version = VersionOf(pkg, result);
        if (version == null) return;
        if (!_registry.GetInstalledVersions(pkg.Tool).Contains(version)) return;
        _registry.SetActive(pkg.Tool, version);
    }

    /// <summary>Deepest folder name of a zip package is its version (bin/php/php-8.3.30 → "php-8.3.30").</summary>
    private static string? VersionOf(PackageInfo pkg, DownloadResult result)
    {
        if (BinaryRegistry.IsFlatExe(pkg.Tool)) return null;
        return Path.GetFileName(result.ExtractedTo?.TrimEnd('\\', '/'));
    }

    /// <summary>
    /// Adapter that relabels <see cref="DownloadProgress"/> reports as installer-level
    /// progress so the caller's <see cref="InstallProgress"/> handler sees a uniform
    /// stream of (Key, Index, Phase, Current, Total) events.
    /// </summary>
    private sealed class ForwardedProgress : IProgress<DownloadProgress>
    {
        private readonly string _key;
        private readonly int _index;
        private readonly int _count;
        private readonly IProgress<InstallProgress>? _target;

        public ForwardedProgress(PackageInfo pkg, int index, int count, IProgress<InstallProgress>? target)
        {
            _key = pkg.Key;
            _index = index;
            _count = count;
            _target = target;
        }

        public void Report(DownloadProgress value) =>
            _target?.Report(new InstallProgress
            {
                Key = _key, Index = _index, Count = _count, Phase = value.Phase, Current = value.Current, Total = value.Total
            });
    }
}
