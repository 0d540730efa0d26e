/*
 * Drives the app-template installer page. Templates are loaded once at construction and the first
 * one is selected, and each selection clears and re-probes that template's dependencies. The probe
 * results feed the summary, the missing-dependency text and the visibility properties. The site
 * name follows the selected template's Id until the user types their own. Install sends the name,
 * template and SSL choice to the bridge and streams progress into a capped log, with IsBusy gating
 * the commands and the last domain kept for the open commands.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using LaraFree.Core;

namespace LaraFree.ViewModels;

public class LogLineVm
{
    public string Text { get; }
    public bool IsError { get; }
    /// <summary>The closing result line of an install.</summary>
    public bool IsResult { get; }
    public LogLineVm(string text, bool isError = false, bool isResult = false)
    {
        Text = text;
        IsError = isError;
        IsResult = isResult;
    }
}

public class DepVm : ViewModelBase
{
    private readonly DepCheck _inner;
    public DepVm(DepCheck inner) => _inner = inner;
    public string Command => _inner.Command;
    public string Detail => _inner.Detail;
    public bool Found => _inner.Found;
}

public class InstallerViewModel : ViewModelBase
{
    private readonly ILarafreeBridge _bridge;
    private readonly Action<string>? _navigate;
    /// <summary>
    /// Upper bound on the log; Append trims the oldest lines once the count passes it.
    /// </summary>
    private const int MaxLines = 2000;

    public ObservableCollection<AppTemplate> Templates { get; } = new();
    public ObservableCollection<DepVm> Deps { get; } = new();
    public ObservableCollection<LogLineVm> Lines { get; } = new();

    private AppTemplate? _selectedTemplate;
    public AppTemplate? SelectedTemplate
    {
        get => _selectedTemplate;
        set
        {
            // Set returns false when the same template is chosen again, so nothing below reruns or
            // re-probes.
            if (!Set(ref _selectedTemplate, value)) return;
            Raise(nameof(TemplateHint));
            Raise(nameof(SuggestedName));
            // Keep following the template while the user hasn't typed their own name.
            if (!_nameTouched) SuggestSiteName(SuggestedName);
            // Old results are cleared before the new probe, so the summary reads as checking
            // instead of showing the previous template's findings.
            Deps.Clear();
            DepsChecked = false;
            RaiseDepsState();
            // Probe the selected template's prerequisites - the list stays empty for a
            // template with none, which DepsSummary then explains in words.
            Fire(CheckDepsAsync);
        }
    }
    /// <summary>
    /// A template whose Requires holds a and b shows its description followed by "  ·  needs a, b";
    /// with no requirements it shows only the description.
    /// </summary>
    public string TemplateHint => SelectedTemplate is { } t
        ? (t.Requires.Length > 0
            ? $"{t.Description}  ·  needs {string.Join(", ", t.Requires)}"
            : t.Description)
        : "";
    public string SuggestedName => SelectedTemplate?.Id ?? "";

    private string _siteName = "";
    public string SiteName
    {
        get => _siteName;
        set
        {
            if (!Set(ref _siteName, value)) return;
            // Our own suggestion writes go through SuggestSiteName and must not count as
            // the user having taken the name over - or switching templates would follow
            // them around by name rather than by template.
            if (!_settingName) _nameTouched = true;
            // CanInstall depends on NameOk, so the install button's state is re-queried on every
            // name change.
            Raise(nameof(CanInstall));
            Raise(nameof(NameHint));
            CommandManager.InvalidateRequerySuggested();
        }
    }

    private bool _nameTouched;

    /// <summary>Writes the template's own name into SiteName without registering it as a
    /// user edit, so SelectedTemplate can keep following the template afterwards.</summary>
    private bool _settingName;
    private void SuggestSiteName(string name)
    {
        _settingName = true;
        SiteName = name;
        _settingName = false;
    }

    /// <summary>
    /// A name is 1 to 64 characters and starts with a lowercase letter or digit; the rest may be
    /// lowercase letters, digits, hyphen, underscore or dot.
    /// </summary>
    private static readonly Regex NamePattern = new("^[a-z0-9][a-z0-9\\-_.]{0,63}$", RegexOptions.Compiled);
    /// <summary>
    /// Only surrounding spaces are removed before matching, so " blog " passes while "Blog" fails
    /// on its capital letter.
    /// </summary>
    public bool NameOk => NamePattern.IsMatch((_siteName ?? "").Trim());
    public bool CanInstall => SelectedTemplate != null && NameOk && !IsBusy;
    public string NameHint => string.IsNullOrWhiteSpace(_siteName)
        ? "A folder by this name appears in www\\ and answers as <name>.test."
        : NameOk
            ? "Site " + _siteName.Trim().ToLowerInvariant() + ".test"
            : "Lowercase letters, digits and - _ . only, starting with a letter or digit.";

    private bool _useSsl;
    public bool UseSsl { get => _useSsl; set => Set(ref _useSsl, value); }

    private bool _isBusy;
    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // Every property derived from IsBusy is raised here, and InvalidateRequerySuggested
            // asks WPF to re-query command state.
            if (!Set(ref _isBusy, value)) return;
            Raise(nameof(IsIdle));
            Raise(nameof(BusyVisibility));
            Raise(nameof(CanInstall));
            CommandManager.InvalidateRequerySuggested();
        }
    }
    public bool IsIdle => !_isBusy;
    public Visibility BusyVisibility => _isBusy ? Visibility.Visible : Visibility.Collapsed;

    private bool _depsChecked;
    /// <summary>True once a probe has completed at least once for the selected template.</summary>
    public bool DepsChecked
    {
        get => _depsChecked;
        private set
        {
            if (Set(ref _depsChecked, value))
            {
                Raise(nameof(DepsSummary));
                Raise(nameof(NothingCheckedVisibility));
            }
        }
    }

    /// <summary>The plain-English reading of the Deps list: every prerequisite the selected
    /// template declares and whether this machine has it.</summary>
    public string DepsSummary
    {
        get
        {
            // The checks run in order: no template gives an empty string, then an unfinished
            // probe, then an empty list, and only then are missing names counted.
            if (SelectedTemplate == null) return "";
            if (!DepsChecked) return "Checking what this template needs...";
            if (Deps.Count == 0) return "Nothing to install first - this one just writes files";

            var missing = MissingNames;
            if (missing.Count == 0)
                return Deps.Count == 1
                    ? "The only thing it needs, " + Deps[0].Command + ", is present"
                    : $"All {Deps.Count} dependencies found";

            // With git and node missing this reads "git and node are missing - the install will
            // fail until they are there."
            return $"{List(missing)} {(missing.Count == 1 ? "is" : "are")} missing - the install will fail until {(missing.Count == 1 ? "it is" : "they are")} there.";
        }
    }

    /// <summary>
    /// Keeps the Deps order, in which CheckDepsAsync puts missing items first.
    /// </summary>
    private List<string> MissingNames => Deps.Where(d => !d.Found).Select(d => d.Command).ToList();

    /// <summary>"a, b and c" - a list a person can say.</summary>
    private static string List(List<string> names) => names.Count switch
    {
        1 => names[0],
        2 => $"{names[0]} and {names[1]}",
        _ => string.Join(", ", names.Take(names.Count - 1)) + " and " + names[^1]
    };

    // A missing dependency gets a short line that points the person to the Tools tab,
    // where it can be downloaded.
    public string MissingText
    {
        get
        {
            // Unlike HasMissingDeps this does not look at DepsChecked; before a probe Deps is
            // empty, so it returns "".
            var missing = MissingNames;
            if (missing.Count == 0) return "";
            return missing.Count == 1
                ? $"{List(missing)} is not installed - open Tools to download it."
                : $"{List(missing)} are not installed - open Tools to download them.";
        }
    }
    public bool HasMissingDeps => DepsChecked && Deps.Any(d => !d.Found);
    public Visibility MissingVisibility => HasMissingDeps ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Shown only while a template is selected and its probe has not yet completed.
    /// </summary>
    public Visibility NothingCheckedVisibility =>
        DepsChecked || SelectedTemplate == null ? Visibility.Collapsed : Visibility.Visible;

    private string _resultText = "";
    public string ResultText
    {
        get => _resultText;
        private set
        {
            if (!Set(ref _resultText, value)) return;
            Raise(nameof(HasResult));
            Raise(nameof(ResultVisibility));
        }
    }
    public bool HasResult => !string.IsNullOrEmpty(_resultText);
    public Visibility ResultVisibility => HasResult ? Visibility.Visible : Visibility.Collapsed;

    private bool _resultOk;
    public bool ResultOk
    {
        get => _resultOk;
        private set
        {
            if (!Set(ref _resultOk, value)) return;
            Raise(nameof(ResultIsError));
            Raise(nameof(ResultIsOk));
        }
    }
    public bool ResultIsOk => _resultOk;
    public bool ResultIsError => !_resultOk;

    /// <summary>
    /// Set by InstallAsync and read by the open-site and open-folder commands; both do nothing
    /// until the first install sets it.
    /// </summary>
    private string _lastDomain = "";
    /// <summary>The last install's SSL choice.</summary>
    private bool _lastSsl;

    public AsyncRelayCommand InstallCommand { get; }
    public AsyncRelayCommand CheckDepsCommand { get; }
    public RelayCommand ClearLogCommand { get; }
    public RelayCommand OpenSiteCommand { get; }
    public RelayCommand OpenFolderCommand { get; }
    public RelayCommand GoToolsCommand { get; }
    public RelayCommand GoSitesCommand { get; }

    public InstallerViewModel(ILarafreeBridge bridge, Action<string>? navigate = null)
    {
        _bridge = bridge;
        _navigate = navigate;

        // Probing is offered only when a template is selected and no other work is running.
        CheckDepsCommand = new AsyncRelayCommand(
            CheckDepsAsync,
            () => SelectedTemplate != null && !IsBusy);
        ClearLogCommand = new RelayCommand(() => Lines.Clear(), () => !IsBusy);
        InstallCommand = new AsyncRelayCommand(InstallAsync, () => CanInstall);

        OpenSiteCommand = new RelayCommand(() =>
        {
            if (_lastDomain.Length == 0) return;
            // UseShellExecute hands the URL (https when the install asked for SSL) to the system's
            // default handler; if the launch fails, an error line goes into this page's log.
            try { Process.Start(new ProcessStartInfo((_lastSsl ? "https://" : "http://") + _lastDomain) { UseShellExecute = true }); }
            catch (Exception ex) { ReportError(new Exception(_lastDomain + " did not open - " + ex.Message)); }
        });

        OpenFolderCommand = new RelayCommand(() =>
        {
            if (_lastDomain.Length == 0) return;
            // Drops the domain's ".test", so "my.blog.test" opens the folder my.blog under
            // LfPaths.Www through the bridge.
            Fire(() => bridge.AppOpenPath(Path.Combine(LfPaths.Www, Path.GetFileNameWithoutExtension(_lastDomain))));
        });

        GoToolsCommand = new RelayCommand(() => _navigate?.Invoke("/tools"));
        GoSitesCommand = new RelayCommand(() => _navigate?.Invoke("/vhosts"));

        Fire(async () =>
        {
            foreach (var t in await _bridge.InstallerGetTemplates()) Templates.Add(t);
            // Selecting here runs the SelectedTemplate setter, which suggests the name and starts
            // the first dependency probe.
            if (Templates.Count > 0) SelectedTemplate = Templates[0];
        });
    }

    /// <summary>Failures are written to this page's own log as an error result line.</summary>
    internal override void ReportError(Exception ex) => Append(ex.Message, isError: true, isResult: true);

    private async Task CheckDepsAsync()
    {
        if (SelectedTemplate is null) return;
        // IsBusy also disables Install and Clear log while the probe runs.
        IsBusy = true;
        try
        {
            var deps = await _bridge.InstallerCheckDeps(SelectedTemplate.Id);
            Deps.Clear();
            // OrderBy on a bool puts false before true, so missing dependencies head the list.
            foreach (var d in deps.OrderBy(d => d.Found)) Deps.Add(new DepVm(d));
            // Reached only if the bridge call returned; a probe that throws leaves DepsChecked
            // false.
            DepsChecked = true;
        }
        finally
        {
            // Runs in finally so the summary and visibility properties update even when the probe
            // throws.
            RaiseDepsState();
            IsBusy = false;
        }
    }

    private void RaiseDepsState()
    {
        Raise(nameof(DepsSummary));
        Raise(nameof(MissingText));
        Raise(nameof(HasMissingDeps));
        Raise(nameof(MissingVisibility));
        Raise(nameof(NothingCheckedVisibility));
    }

    private async Task InstallAsync()
    {
        var name = SiteName.Trim().ToLowerInvariant();
        // " Blog " becomes "blog" and the domain "blog.test", as the site is made.
        _lastDomain = name + ".test";
        _lastSsl = UseSsl;
        // Clearing first hides the previous install's result while this one runs.
        ResultText = "";
        IsBusy = true;
        try
        {
            // Progress<T> captures the synchronisation context current when it is created, so each
            // reported line is appended on that context.
            var progress = new Progress<string>(line => Append(line));
            Append($"=== {SelectedTemplate!.Name} as '{name}' ===");
            var result = await _bridge.InstallerInstall(
                new InstallOptions { Name = name, TemplateId = SelectedTemplate.Id, Ssl = UseSsl },
                progress);
            Append(result.Message, isError: !result.Ok, isResult: true);
            ResultOk = result.Ok;
            ResultText = result.Ok
                ? _lastDomain + " is ready in www\\" + name + "."
                : "Install failed - the log says why.";
            // After a success the name goes back to following the template's Id; after a failure
            // the typed name stays for a retry.
            if (result.Ok)
            {
                _nameTouched = false;
                SuggestSiteName(SuggestedName);
            }
        }
        finally { IsBusy = false; }
    }

    private void Append(string line, bool isError = false, bool isResult = false)
    {
        // Null or empty lines, such as an empty result message, are dropped.
        if (string.IsNullOrEmpty(line)) return;
        Lines.Add(new LogLineVm(line, isError, isResult));
        if (Lines.Count > MaxLines) TrimOldLines();
    }

    private void TrimOldLines()
    {
        // Removes lines from the front until the count is back at MaxLines, at most 500 per call;
        // adding one line to a full log of 2000 lines removes one.
        for (int i = 0; i < 500 && Lines.Count > MaxLines; i++) Lines.RemoveAt(0);
    }
}
