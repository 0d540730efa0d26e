/*
 * Runs the first-run setup window: once it has loaded, it lists the installed tools, mkcert, the
 * default certificate and any missing recommended packages, then tries to set up mkcert's local CA
 * and the default HTTPS certificate. The install button downloads the missing recommended packages
 * with a progress bar and a cancel button, then runs the checks and the CA setup again. `_pkgInfo`
 * links progress reports to the result lines by their 1-based package index. `_cts` is shared with
 * the cancel button. `_finishing` tells `OnClosing` whether the wizard is closing through Finish
 * or through the window's own close.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Windows;
using LaraFree.Core;

namespace LaraFree.Views;

public partial class FirstRunWizard : Window
{
    /// <summary>
    /// Set only by `Finish_Click` just before `Close`, so `OnClosing` neither prompts nor writes
    /// the setup marker a second time.
    /// </summary>
    private bool _finishing;
    /// <summary>
    /// Created again for each install run and null until the first run, which is why the cancel
    /// handler uses a null-conditional call.
    /// </summary>
    private CancellationTokenSource? _cts;
    // index -> (key, size MB, first and last report) for per-package timing lines
    private readonly Dictionary<int, (string Key, double Mb, DateTime Start, DateTime End)> _pkgInfo = new();

    private App App => (App)Application.Current;

    public FirstRunWizard()
    {
        InitializeComponent();
        AddLine("Directories created under " + LfPaths.Root);
        AddLine("Running environment checks…");
        // The work starts on `Loaded` so the window is already on screen. The lambda is async
        // void, so any exception from either step is caught here and written to the log rather
        // than escaping the handler.
        Loaded += async (_, _) =>
        {
            try
            {
                await RunChecksAsync();
                await EnsureCaAndCertAsync();      // auto-install local CA + default cert (non-fatal)
            }
            catch (Exception ex)
            {
                AddLine("check failed: " + ex.Message);
            }
        };
    }

    public void AddStartupNote(string note) => AddLine(note);

    // ---------------------------------------------------------------------------------------

    private async Task RunChecksAsync()
    {
        await Task.Yield();                         // keep the window responsive while we inspect PATH/registry
        AddLine("");
        AddLine("=== Environment check ===");
        // One line per tool from the registry, with the tool name left-aligned in 8 characters and
        // "-" when no version is active.
        foreach (var st in App.Registry.GetStatus())
        {
            var state = st.Installed ? $"{st.Versions.Count} version(s), active: {st.Active ?? "-"}" : "not installed";
            AddLine($"  {st.Tool,-8} {state}");
        }
        AddLine(App.Ssl.IsInstalled ? "  mkcert   found: " + App.Ssl.ExePath : "  mkcert   NOT found - use 'Install recommended packages' (or the Tools page)");
        AddLine(CertExists() ? "  default  certificate exists (etc\\apache\\default-cert)" : "  default  certificate missing - set up automatically, or use 'Generate default certificate'");
        var missing = MissingRecommendedPackages();
        AddLine($"missing recommended: {missing.Count}");
        foreach (var p in missing) AddLine("  - " + p.Key);
        AddLine("Tip: click 'Install recommended packages (N)' to download packages here, or use the Tools page.");
        // Recomputes the missing list, so the button caption and enabled state match the lines
        // just printed.
        UpdateButtons();
    }

    private void UpdateButtons()
    {
        int n = MissingRecommendedPackages().Count;
        InstallMissingButton.Content = $"Install recommended packages ({n})";
        // With nothing missing the button is disabled; `InstallMissing_Click` also checks this
        // itself.
        InstallMissingButton.IsEnabled = n > 0;
        GenCertButton.Visibility = CertExists() ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Keeps only packages marked Recommended whose state is exactly `NotInstalled`; every other
    /// install state is left out.
    /// </summary>
    private List<PackageInfo> MissingRecommendedPackages() =>
        PackageCatalog.GetEntries(App.Downloader, App.Registry)
            .Where(e => e.Package.Recommended && e.State == PackageInstallState.NotInstalled)
            .Select(e => e.Package).ToList();

    private async void InstallMissing_Click(object sender, RoutedEventArgs e)
    {
        // Both guards are needed: `SetBusyUi(false)` re-enables the button without checking the
        // count, so the list is checked again here.
        if (!InstallMissingButton.IsEnabled) return;
        var wanted = MissingRecommendedPackages();
        if (wanted.Count == 0) return;

        _cts = new CancellationTokenSource();
        // Clearing the table stops sizes and start times from a previous run from leaking into
        // this run's result lines.
        _pkgInfo.Clear();
        SetBusyUi(true, showCancel: true);
        AddLine("");
        AddLine($"Installing {wanted.Count} recommended package(s)…");

        // `Progress` created on the UI thread posts its callbacks back to that thread, so touching
        // controls here is allowed. The first report for an index records the start time and logs
        // the "downloading" line.
        var progress = new Progress<InstallProgress>(p =>
        {
            if (!_pkgInfo.TryGetValue(p.Index, out var info))
            {
                info = (p.Key, 0, DateTime.Now, DateTime.Now);
                AddLine($"[{p.Index}/{p.Count}] {p.Key} … downloading");
            }
            if (p.Phase == "download" && p.Total > 0) info.Mb = p.Total / 1e6;
            _pkgInfo[p.Index] = (info.Key, info.Mb, info.Start, DateTime.Now);
            if (p.Phase == "extract") AddLine($"[{p.Index}/{p.Count}] {p.Key} … extracting");
            // Each package gets an equal share of the bar, split 80% for download and 20% for
            // extraction. For example, package 2 of 4 halfway through extraction gives within =
            // 0.8 + 0.1 = 0.9, so the bar shows (1 + 0.9) / 4 × 100 = 47.5.
            double within = p.Phase == "download" ? (p.Total > 0 ? 0.8 * p.Current / p.Total : 0) : 0.8 + (p.Total > 0 ? 0.2 * p.Current / p.Total : 0);
            InstallBar.Value = ((p.Index - 1) + within) / p.Count * 100;
        });

        List<InstallOutcome> results;
        // The `finally` block restores the buttons even if `InstallAsync` throws.
        try { results = await App.Packages.InstallAsync(wanted, progress, _cts.Token); }
        finally { SetBusyUi(false, showCancel: false); }
        // Closed while installing: the run was cancelled and there is no window left to report to.
        if (!IsVisible) return;

        int ok = 0, fail = 0, cancelled = 0;
        for (int i = 0; i < results.Count; i++)
        {
            var o = results[i];
            // Result i is paired with progress index i + 1, which assumes results come back in
            // package order. A package that never reported progress gets the default tuple.
            var info = _pkgInfo.GetValueOrDefault(i + 1);
            AddLine($"[{i + 1}/{results.Count}] {o.Key} … {OutcomeText(o, info)}");
            switch (o.State)
            {
                case InstallOutcomeState.Installed: ok++; break;
                case InstallOutcomeState.Failed: fail++; break;
                case InstallOutcomeState.Cancelled: cancelled++; break;
            }
        }
        // The bar is cleared only when the run was cancelled with no failures; in every other case
        // it is left full.
        InstallBar.Value = (fail == 0 && cancelled > 0) ? 0 : 100;
        AddLine($"run finished: {ok} installed, {fail} failed, {cancelled} cancelled");

        // Rechecking refreshes the lists and buttons after the install, and CA setup runs next
        // because mkcert may only just have been installed.
        await RunChecksAsync();
        await EnsureCaAndCertAsync();
    }

    private async Task EnsureCaAndCertAsync()
    {
        // Without mkcert this method does nothing, and it never throws for a missing tool.
        if (!App.Ssl.IsInstalled) return;
        SetBusyUi(true, showCancel: false);
        try
        {
            if (!CaFileExists())
            {
                AddLine("Installing local CA… (if a 'Security Warning' dialog appears, please click Yes)");
                var (caOk, caMsg) = await App.Ssl.InstallCaAsync();
                // The outcome is judged from the trust store and then the CA file on disk, not
                // from `caOk`; `caMsg` is shown only when `caOk` is false.
                if (CaInStore())
                    AddLine("✔ local CA installed and trusted in Windows.");
                else if (CaFileExists())
                {
                    AddLine("⚠ local CA was created but is not trusted (the security dialog was declined). Browsers will not trust local HTTPS");
                    AddLine("  certificates until it is. Retry later from the Sites page (SSL toggle), or re-run this wizard.");
                }
                else
                    AddLine("✘ local CA install failed" + (caOk ? "" : ": " + caMsg.Trim()) + " - retry from the Sites page (SSL toggle), or re-run this wizard.");
            }
            // This also runs when the CA already existed, so a missing certificate is generated on
            // every check while the CA file is present.
            if (CaFileExists() && !CertExists())
            {
                AddLine("Generating default certificate…");
                var (certOk, certMsg) = await App.Ssl.EnsureDefaultCertAsync();
                AddLine((certOk ? "✔ " : "✘ ") + certMsg.Trim());
                // On success the default virtual host is ensured and `UpdateButtons` hides the
                // generate button.
                if (certOk) { App.Config.EnsureDefaultVHost(); UpdateButtons(); }
            }
        }
        finally
        {
            SetBusyUi(false, showCancel: false);
            // The status lines are refreshed even when a step throws; `RunChecksAsync` also calls
            // `UpdateButtons`.
            await RunChecksAsync();                      // refresh the status lines
        }
    }

    private bool CaFileExists()
    {
        // Every call starts an mkcert process, and `EnsureCaAndCertAsync` calls this up to three
        // times.
        var caroot = CarootPath();
        return caroot != null && File.Exists(Path.Combine(caroot, "rootCA.pem"));
    }

    /// A mkcert root CA is actually present in the Windows Root store (trusted).
    private static bool CaInStore()
    {
        try
        {
            using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            // Any certificate in the current user's Root store whose subject contains "mkcert", in
            // any letter case, counts as trusted. A failure to open the store counts as not
            // trusted.
            return store.Certificates.Cast<X509Certificate2>()
                .Any(c => c.Subject.Contains("mkcert", StringComparison.OrdinalIgnoreCase));
        }
        catch { return false; }
    }

    private string? CarootPath()
    {
        try
        {
            // Runs `mkcert -CAROOT` with no window and reads its standard output as the CA folder
            // path.
            var psi = new ProcessStartInfo(App.Ssl.ExePath, "-CAROOT")
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true,
            };
            using var p = Process.Start(psi)!;
            string o = p.StandardOutput.ReadToEnd().Trim();
            p.WaitForExit();
            // Empty output, or any exception such as a missing executable, yields null, which
            // makes `CaFileExists` return false.
            return o.Length > 0 ? o : null;
        }
        catch { return null; }
    }

    private static bool CertExists()
    {
        string dir = Path.Combine(LfPaths.Etc, "apache", "default-cert");
        // The certificate counts as present only when both `default.crt` and `default.key` exist.
        return File.Exists(Path.Combine(dir, "default.crt")) && File.Exists(Path.Combine(dir, "default.key"));
    }

    /// <summary>
    /// Does the same certificate steps as `EnsureCaAndCertAsync` but skips the CA check, and hides
    /// the button directly instead of calling `UpdateButtons`.
    /// </summary>
    private async void GenCert_Click(object sender, RoutedEventArgs e)
    {
        if (!App.Ssl.IsInstalled)
        {
            MessageBox.Show(this, "mkcert is not installed.\r\n\r\nInstall it first - it is one of the recommended packages - then generate the default certificate.",
                "Generate default certificate", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        SetBusyUi(true, showCancel: false);
        try
        {
            AddLine("Generating default certificate…");
            var (ok, msg) = await App.Ssl.EnsureDefaultCertAsync();
            AddLine((ok ? "✔ " : "✘ ") + msg.Trim());
            if (ok)
            {
                App.Config.EnsureDefaultVHost();
                GenCertButton.Visibility = Visibility.Collapsed;
            }
        }
        finally { SetBusyUi(false, showCancel: false); }
    }

    /// <summary>
    /// Before the first install run `_cts` is null, so clicking Cancel does nothing.
    /// </summary>
    private void CancelRun_Click(object sender, RoutedEventArgs e) => _cts?.Cancel();

    private void SetBusyUi(bool on, bool showCancel)
    {
        CancelButton.Visibility = showCancel ? Visibility.Visible : Visibility.Collapsed;
        // Busy mode disables all three action buttons; leaving busy mode enables them all without
        // checking the package count or the certificate.
        InstallMissingButton.IsEnabled = !on;
        GenCertButton.IsEnabled = !on;
        FinishButton.IsEnabled = !on;
    }

    private void Finish_Click(object sender, RoutedEventArgs e)
    {
        _finishing = true;
        // The marker file holds the current UTC time in round-trip ("O") format; the same marker
        // is written by the close path.
        File.WriteAllText(LfPaths.SetupComplete, DateTime.UtcNow.ToString("O"));
        App.ShowMainWindow();
        Close();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // The prompt appears only for a user-initiated close, not while the app is quitting or
        // after Finish. Answering No cancels the close; answering Yes marks setup complete just as
        // Finish does, and cancels a running install.
        if (!App.IsQuitting && !_finishing)
        {
            var res = MessageBox.Show(this, "Close the first-run wizard and open the main window?\r\n(You can still install packages from the wizard or the Tools page.)",
                "First Run", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (res != MessageBoxResult.Yes) { e.Cancel = true; return; }
            _cts?.Cancel();
            File.WriteAllText(LfPaths.SetupComplete, DateTime.UtcNow.ToString("O"));
            App.ShowMainWindow();
        }
        base.OnClosing(e);
    }

    /// <summary>
    /// The elapsed time runs from the first progress report for that index to its last one.
    /// </summary>
    private static string OutcomeText(InstallOutcome o, (string Key, double Mb, DateTime Start, DateTime End) info) => o.State switch
    {
        InstallOutcomeState.Installed => $"done ({info.Mb:F1} MB, {(info.End - info.Start).TotalSeconds:F1} s)",
        InstallOutcomeState.Failed => "FAILED: " + o.Message,
        _ => "cancelled",
    };

    private void AddLine(string s) { Output.Text += s + Environment.NewLine; Output.ScrollToEnd(); }
}
