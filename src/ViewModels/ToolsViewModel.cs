/*
 * Holds the view-model state for tool cards, their per-version rows, the install-queue popup and
 * the group headings. ToolCardVm.Apply takes a ToolCard snapshot, reuses or creates one
 * ToolVersionVm per row key, and rebuilds Rows in the snapshot's order. It then recomputes the
 * header text and the one-click install label and tooltip. Each row's commands hand the row itself
 * to the owning ToolsViewModel, and the row's internal setters and SetError let assembly code
 * report progress and failures. Because most display properties are computed, the Apply methods
 * raise their change notifications explicitly. ToolsViewModel, at the end, loads the snapshots into
 * the cards, groups them and runs the install, activate, remove and open actions the rows hand it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using LaraFree.Core;

namespace LaraFree.ViewModels;

/// <summary>One row per downloadable setup: a cached setup file or an unpacked
/// version folder under bin\&lt;tool&gt;\.</summary>
public class ToolVersionVm : ViewModelBase
{
    /// <summary>
    /// Every command on this row forwards to this owner, and the row itself does no install,
    /// activate or remove work.
    /// </summary>
    private readonly ToolsViewModel _owner;
    private PackageInstallState _state;
    private string _version;
    private bool _isFailed;          // set by SetError
    private string? _errorText;      // one reason line, shown while IsFailed

    public PackageInfo? Pkg { get; }
    public string Key { get; }
    public string Tool { get; }
    public string Url { get; }
    public bool Recommended { get; }

    /// <summary>
    /// State changes only through Apply, so a row's install state always comes from the latest
    /// snapshot.
    /// </summary>
    public PackageInstallState State { get => _state; private set => Set(ref _state, value); }
    public string Version { get => _version; private set => Set(ref _version, value); }
    public string StateChip => State switch
    {
        PackageInstallState.Installed => "Installed",
        PackageInstallState.Active => "Active",
        _ => "Not installed",
    };

    /// <summary>The bin\&lt;tool&gt;\ subfolder this version unpacks to.</summary>
    public string FolderName => Version ?? "";

    /// <summary>True when the last attempt ended in a reported failure.</summary>
    public bool IsFailed
    {
        get => _isFailed;
        internal set
        {
            // Dependent labels are re-raised only when Set reports an actual change, so a repeated
            // assignment of the same value stays quiet.
            if (Set(ref _isFailed, value))
            {
                Raise(nameof(InstallLabel));
                Raise(nameof(ErrorText));
                Raise(nameof(InstallVisible));
            }
        }
    }

    /// <summary>The failure reason, displayed directly under the attempt that failed;
    /// null when the attempt succeeded.</summary>
    public string? ErrorText => IsFailed ? _errorText : null;

    private string _statusText = "";
    public string StatusText { get => _statusText; internal set => Set(ref _statusText, value); }

    private bool _isRunning;

    /// <summary>True while this version is downloading/verifying/extracting.</summary>
    public bool IsRunning
    {
        get => _isRunning;
        internal set
        {
            // ProgressVisible and InstallVisible are both derived from IsRunning and have no
            // setter of their own, so they are raised here.
            if (Set(ref _isRunning, value)) { Raise(nameof(ProgressVisible)); Raise(nameof(InstallVisible)); }
        }
    }

    private double _progressValue;

    /// <summary>Progress of the running attempt, 0-100.</summary>
    public double ProgressValue { get => _progressValue; internal set => Set(ref _progressValue, value); }

    public bool ProgressVisible => IsRunning;

    // State flags
    public bool IsCurrent   => State == PackageInstallState.Active;
    public bool NotInstalled => State == PackageInstallState.NotInstalled;

    /// <summary>Install button label: "Retry" after a failed attempt.</summary>
    public string InstallLabel => IsFailed ? "Retry" : "Install";
    /// <summary>
    /// For example, a not-installed row that failed and is idle shows "Retry", and while an attempt
    /// runs the button is hidden whatever the state.
    /// </summary>
    public bool InstallVisible => !IsRunning && (NotInstalled || IsFailed);
    public bool CanActivate    => State == PackageInstallState.Installed;
    /// <summary>
    /// This is true for both Installed and Active rows.
    /// </summary>
    public bool CanRemove      => State != PackageInstallState.NotInstalled;
    public string SizeText { get; private set; } = "";

    // Commands
    public ICommand InstallCommand { get; }
    public ICommand ActivateCommand { get; }
    public ICommand RemoveCommand { get; }
    public ICommand OpenFolderCommand { get; }

    /// <summary>
    /// Url and Recommended fall back to "" and false when the row has no package, and they are
    /// fixed for the row's lifetime because Apply never touches them.
    /// </summary>
    internal ToolVersionVm(ToolsViewModel owner, ToolVersionRow row)
    {
        _owner = owner;
        Pkg = row.Package;
        Key = row.Key;
        Tool = row.Tool;
        Url = row.Package?.Url ?? "";
        Recommended = row.Package?.Recommended ?? false;
        Apply(row);

        // The lambdas capture this row, so the owner always receives the exact row whose button
        // was pressed.
        InstallCommand = new AsyncRelayCommand(() => _owner.InstallAsync(this));
        ActivateCommand = new AsyncRelayCommand(() => _owner.ActivateAsync(this));
        RemoveCommand = new AsyncRelayCommand(() => _owner.RemoveAsync(this));
        OpenFolderCommand = new RelayCommand(() => _owner.OpenFolderOf(this));
    }

    /// <summary>
    /// This refreshes an existing row from a newer snapshot without replacing the instance, so
    /// bindings and in-flight progress survive a refresh.
    /// </summary>
    internal void Apply(ToolVersionRow row)
    {
        State = row.State;
        Version = row.Version;
        SizeText = row.SizeBytes > 0 ? ToolsViewModel.HumanSize(row.SizeBytes) : "";
        // A version that is now on disk settles any earlier failure report about it.
        if (row.State != PackageInstallState.NotInstalled && !IsRunning)
        {
            IsFailed = false;
            _errorText = null;
            ProgressValue = 100;
        }
        // The computed flags and labels have no setters, so each one is raised here after State
        // and Version change.
        Raise(nameof(StateChip)); Raise(nameof(IsCurrent)); Raise(nameof(NotInstalled));
        Raise(nameof(CanActivate)); Raise(nameof(CanRemove)); Raise(nameof(InstallLabel));
        Raise(nameof(InstallVisible)); Raise(nameof(ErrorText)); Raise(nameof(FolderName));
        Raise(nameof(SizeText));
    }

    /// <summary>Records a failure so the reason shows right under the failed attempt.</summary>
    internal void SetError(string message)
    {
        // The message is stored before IsFailed flips, because that setter raises ErrorText, which
        // must already read the new reason.
        _errorText = message;
        IsFailed = true;
        StatusText = "";
    }
}

/// <summary>One tool's card: header facts + its version rows. Extra rows live behind
/// the "Versions (n)" toggle.</summary>
public class ToolCardVm : ViewModelBase
{
    private readonly ToolsViewModel _owner;
    private string? _activeVersion;
    private bool _isExpanded;
    /// <summary>
    /// The case-insensitive key map keeps row instances across Apply calls, so "PHP-8.3" and
    /// "php-8.3" resolve to the same row.
    /// </summary>
    private readonly Dictionary<string, ToolVersionVm> _rows = new(StringComparer.OrdinalIgnoreCase);

    public string Tool { get; }
    public string DisplayName { get; }
    public string Group { get; }

    /// <summary>Circular mark instead of third-party logos.</summary>
    public string Monogram => DisplayName.Length > 0
        ? DisplayName.Substring(0, 1).ToUpper() : "?";
    public string Blurb { get; }
    public string ManagedService { get; }

    /// <summary>bin\&lt;tool&gt;\ — where all of this tool's versions live; shared by the
    /// whole-card Open button.</summary>
    public string CatalogPath { get; }

    public string? ActiveVersion { get => _activeVersion; private set => Set(ref _activeVersion, value); }
    public bool Active => !string.IsNullOrEmpty(ActiveVersion);

    /// <summary>Installed version(s) exist but none is active.</summary>
    public bool NoActiveVersion => Installed && !Active;
    public string NameLine { get; private set; } = "";

    /// <summary>Muted note next to the name when something is installed but not
    /// active, so the header sentence cannot read as "Not installed."</summary>
    public string HeaderNote => NoActiveVersion ? $"{InstalledCount} installed, none active" : "";
    public string SizeText { get; private set; } = "";

    /// <summary>Number of versions of this tool that are on disk.</summary>
    public int InstalledCount { get; private set; }
    public bool Installed => InstalledCount > 0;
    public bool IsEmpty => Rows.Count == 0;

    /// <summary>Key the collapsed one-click install (top-right of the card) targets,
    /// null when this card has no row to install.</summary>
    public string? PrimaryInstallKey { get; private set; }

    public string PrimaryInstallLabel { get; private set; } = "Install";
    public string PrimaryInstallTooltip { get; private set; } = "";
    /// <summary>
    /// The one-click install appears only while nothing is installed and the card is collapsed.
    /// </summary>
    public bool HasPrimaryInstall => PrimaryInstallKey is not null && !Installed && !IsExpanded;

    public bool IsPhp => string.Equals(Tool, "php", StringComparison.OrdinalIgnoreCase);

    public bool IsExpanded { get => _isExpanded; set { if (Set(ref _isExpanded, value)) { Raise(nameof(Caret)); Raise(nameof(IsCollapsed)); Raise(nameof(HasPrimaryInstall)); } } }
    public string ToggleLabel => $"Versions ({Rows.Count})";
    public string Caret => IsExpanded ? "▴" : "▾";
    public bool IsCollapsed => !IsExpanded;

    /// <summary>What this tool is doing right now beyond its rows. Shown under the card
    /// header because it concerns the whole card, not one version row.</summary>
    public string ActivityText { get; private set; } = "";
    public bool HasActivity => !string.IsNullOrEmpty(ActivityText);

    public ObservableCollection<ToolVersionVm> Rows { get; } = new();

    public RelayCommand ToggleCommand { get; }

    /// <summary>Card-level install: installs <see cref="PrimaryInstallKey"/> directly,
    /// without expanding.</summary>
    public RelayCommand InstallDefaultCommand { get; }

    /// <summary>Opens the PHP extensions; only available when something is installed.</summary>
    public RelayCommand ExtensionsCommand { get; }

    public RelayCommand OpenFolderCommand { get; }

    internal ToolCardVm(ToolsViewModel owner, ToolCard card)
    {
        _owner = owner;
        Tool = card.Tool;
        DisplayName = card.DisplayName;
        Group = card.Group;
        Blurb = card.Blurb;
        ManagedService = card.ManagedService;
        CatalogPath = LfPaths.ToolBin(card.Tool);

        ToggleCommand = new RelayCommand(() => IsExpanded = !IsExpanded);
        InstallDefaultCommand = new RelayCommand(() =>
        {
            // The target is found with an exact, case-sensitive == match against Rows, unlike the
            // case-insensitive _rows map.
            var target = PrimaryInstallKey is null ? null : Rows.FirstOrDefault(r => r.Key == PrimaryInstallKey);
            // The command is disabled while the owner is busy and runs the install through the
            // owner's Fire.
            if (target is not null) _owner.Fire(() => _owner.InstallAsync(target));
        }, () => !_owner.IsBusy);
        // The command can run only when at least one version is installed.
        ExtensionsCommand = new RelayCommand(() => _owner.OpenPhpExtensions(), () => Installed);
        OpenFolderCommand = new RelayCommand(() => _owner.OpenPath(CatalogPath));
        Apply(card);
    }

    internal void Apply(ToolCard card)
    {
        ActiveVersion = card.ActiveVersion;
        SizeText = card.SizeBytes > 0 ? ToolsViewModel.HumanSize(card.SizeBytes) : "";
        // This counts installed and active versions alike, meaning every snapshot row whose
        // NotInstalled is false.
        InstalledCount = card.Versions.Count(v => !v.NotInstalled);
        PrimaryInstallKey = card.PrimaryInstallKey;

        foreach (var row in card.Versions)
        {
            // Existing rows are updated in place, and unseen keys get a new row that is registered
            // for later snapshots.
            if (!_rows.TryGetValue(row.Key, out var vm))
            {
                vm = new ToolVersionVm(_owner, row);
                _rows[row.Key] = vm;
            }
            else
            {
                vm.Apply(row);
            }
        }

        // Rows is rebuilt in snapshot order, and a key missing from this snapshot leaves Rows but
        // stays in _rows.
        Rows.Clear();
        foreach (var row in card.Versions)
            Rows.Add(_rows[row.Key]);

        // This must follow the Rows rebuild because ActiveVersionSuffix searches Rows for the
        // active row.
        NameLine = DisplayName + ActiveVersionSuffix();
        Raise(nameof(NameLine));
        Raise(nameof(Active));
        Raise(nameof(NoActiveVersion));
        Raise(nameof(HeaderNote));
        Raise(nameof(Installed));
        Raise(nameof(IsEmpty));
        Raise(nameof(HasPrimaryInstall));
        Raise(nameof(Monogram));
        Raise(nameof(SizeText));
        Raise(nameof(ToggleLabel));

        // Tell the user in one plain line
        // what the card-level button will actually install, including the number.
        var primaryRow = PrimaryInstallKey is null ? null : Row(PrimaryInstallKey);
        // The package's catalog version is preferred, and without a package the row's folder-name
        // Version is used.
        string version = primaryRow?.Pkg is null ? primaryRow?.Version ?? ""
                       : PackageCatalog.KeyVersion(primaryRow.Pkg);
        // A version that does not start with a digit is dropped, so "latest" gives the label
        // "Install" rather than "Install latest".
        if (version.Length > 0 && !char.IsDigit(version[0])) version = "";
        var versionName = version.Length > 0 ? $"{DisplayName} {version}" : DisplayName;
        // "Retry" outranks the versioned label whenever the targeted row's last attempt failed.
        PrimaryInstallLabel = primaryRow is { IsFailed: true } ? "Retry"
                            : version.Length > 0 ? $"Install {version}" : "Install";
        // For example, DisplayName "PHP", version "8.3.1", Tool "php" and 4 rows give: Installs
        // PHP 8.3.1 into bin\php. Other versions are under "Versions (4)". The tooltip is empty
        // when there is no target or something is already installed.
        PrimaryInstallTooltip = primaryRow is null || Installed ? ""
            : $"Installs {versionName} into bin\\{Tool}. "
              + $"Other versions are under \"Versions ({Rows.Count})\".";
        Raise(nameof(PrimaryInstallLabel)); Raise(nameof(PrimaryInstallTooltip));
    }

    /// <summary>
    /// A null key returns null instead of reaching the dictionary lookup.
    /// </summary>
    internal ToolVersionVm? Row(string key) => key is not null && _rows.TryGetValue(key, out var r) ? r : null;

    // Appended to NameLine so the collapsed card shows the active
    // version in the header.
    private string ActiveVersionSuffix()
    {
        var active = Rows.FirstOrDefault(r => r.State == PackageInstallState.Active);
        if (active is null) return "";
        // A package's catalog version is used as-is whenever it is non-empty.
        var label = active.Pkg is not null ? PackageCatalog.KeyVersion(active.Pkg) : "";
        if (!string.IsNullOrEmpty(label)) return " " + label;
        // For example, with Tool "php" and Version "php-8.3.1", the prefix strip gives "-8.3.1",
        // TrimStart gives "8.3.1", and the suffix becomes " 8.3.1".
        label = active.Version ?? "";
        var prefix = Tool;
        if (label.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            label = label.Substring(prefix.Length).TrimStart('-', '_', '.');
        // A label without a dot is dropped, so Version "current" adds nothing to the name line.
        return label.Contains('.') ? " " + label : "";
    }

    // Sets the card-wide activity line; null clears it.
    internal void SetActivity(string? text)
    {
        // ActivityText has a private auto-setter without notification, so both it and HasActivity
        // are raised by hand.
        ActivityText = text ?? "";
        Raise(nameof(ActivityText)); Raise(nameof(HasActivity));
    }
}

/// <summary>Install queue popup state.
/// Title/Detail/IsVisible/Percent drive the popup directly.</summary>
public class InstallQueueVm : ViewModelBase
{
    private string _title = "";
    private string _detail = "";
    private double _percent;
    private bool _isVisible;

    public string Title { get => _title; set => Set(ref _title, value); }
    public string Detail { get => _detail; set => Set(ref _detail, value); }
    public double Percent { get => _percent; set => Set(ref _percent, value); }
    public bool IsVisible { get => _isVisible; set => Set(ref _isVisible, value); }
}

/// <summary>One group heading + its tool cards (Tools dialog body).</summary>
public class ToolGroupVm : ViewModelBase
{
    public string Group { get; }
    public ObservableCollection<ToolCardVm> Cards { get; } = new();

    /// <summary>Group caption note: MySQL/MariaDB exclusivity.</summary>
    public string Note { get; }
    public bool HasNote => !string.IsNullOrEmpty(Note);

    public ToolGroupVm(string group)
    {
        Group = group;
        // Only the exact group name "Database engine" gets a note, and every other group's Note is
        // null, which makes HasNote false.
        Note = group == "Database engine"
            ? "MySQL and MariaDB share port 3306 - keep one active and stop the other before switching."
            : null!;
    }
}

/// <summary>The Tools page: every tool card under its group heading, the actions its rows hand
/// over, and the install queue popup.</summary>
public class ToolsViewModel : ViewModelBase
{
    private readonly ILarafreeBridge _bridge;
    /// <summary>One card per tool, kept across loads so a later snapshot updates the same
    /// instance (and its rows, expansion and running progress).</summary>
    private readonly Dictionary<string, ToolCardVm> _cards = new(StringComparer.OrdinalIgnoreCase);
    private int _running;            // installs started and not yet finished

    public ObservableCollection<ToolGroupVm> Groups { get; } = new();
    public InstallQueueVm Queue { get; } = new();

    /// <summary>True while at least one install runs.</summary>
    public bool IsBusy => _running > 0;

    public ToolsViewModel(ILarafreeBridge bridge)
    {
        _bridge = bridge;
        Fire(LoadAsync);
    }

    private async Task LoadAsync()
    {
        var snapshot = await _bridge.BinariesGetToolCards();
        foreach (var card in snapshot)
        {
            if (_cards.TryGetValue(card.Tool, out var vm)) vm.Apply(card);
            else _cards[card.Tool] = new ToolCardVm(this, card);
        }

        // The groups and their card lists are rebuilt only when their order or membership changed,
        // so a plain refresh leaves the page's items in place.
        var order = snapshot.Select(c => c.Group).Distinct().ToList();
        if (!Groups.Select(g => g.Group).SequenceEqual(order))
        {
            Groups.Clear();
            foreach (var name in order) Groups.Add(new ToolGroupVm(name));
        }
        foreach (var group in Groups)
        {
            var cards = snapshot.Where(c => c.Group == group.Group).Select(c => _cards[c.Tool]).ToList();
            if (group.Cards.SequenceEqual(cards)) continue;
            group.Cards.Clear();
            foreach (var c in cards) group.Cards.Add(c);
        }
    }

    internal async Task InstallAsync(ToolVersionVm row)
    {
        // The card's one-click install and the row's own button can both reach the same row.
        if (row.IsRunning) return;
        _cards.TryGetValue(row.Tool, out var card);
        var done = false;
        // Progress<T> posts to the UI thread; reports still queued when the install has ended are
        // dropped so they cannot bring back the finished row's progress.
        var progress = new Progress<InstallProgress>(p =>
        {
            if (done) return;
            var percent = p.Total > 0 ? Math.Min(100.0, p.Current * 100.0 / p.Total) : 0;
            var text = p.Phase switch
            {
                "download" => p.Total > 0
                    ? $"Downloading {HumanSize(p.Current)} of {HumanSize(p.Total)}"
                    : $"Downloading {HumanSize(p.Current)}",
                "extract" => $"Extracting {p.Current} of {p.Total} files",
                _ => p.Phase,
            };
            row.ProgressValue = percent;
            row.StatusText = text;
            card?.SetActivity($"{row.Key}: {text}");
            Queue.Title = $"Installing {p.Key}";
            Queue.Detail = text;
            Queue.Percent = percent;
        });

        // A retry hides the earlier failure while the new attempt runs.
        row.IsFailed = false;
        row.IsRunning = true;
        row.ProgressValue = 0;
        row.StatusText = "Queued";
        card?.SetActivity($"{row.Key}: queued");
        Queue.Title = $"Installing {row.Key}";
        Queue.Detail = "Queued";
        Queue.Percent = 0;
        Queue.IsVisible = true;
        _running++;
        Raise(nameof(IsBusy));
        CommandManager.InvalidateRequerySuggested();
        try
        {
            var outcomes = await _bridge.BinariesInstallBatch(new[] { row.Key }, progress);
            done = true;
            row.IsRunning = false;
            row.StatusText = "";
            var outcome = outcomes.FirstOrDefault();
            if (outcome is { State: InstallOutcomeState.Failed }) row.SetError(outcome.Message);
        }
        catch (Exception ex)
        {
            done = true;
            row.IsRunning = false;
            row.SetError(ex.Message);
        }
        finally
        {
            card?.SetActivity(null);
            _running--;
            if (_running == 0) Queue.IsVisible = false;
            Raise(nameof(IsBusy));
            CommandManager.InvalidateRequerySuggested();
        }
        // The reload runs after IsRunning is cleared, so the fresh snapshot settles the row.
        await LoadAsync();
    }

    internal async Task ActivateAsync(ToolVersionVm row)
    {
        await _bridge.BinariesSetActive(row.Tool, row.FolderName);
        await LoadAsync();
    }

    internal async Task RemoveAsync(ToolVersionVm row)
    {
        var name = _cards.TryGetValue(row.Tool, out var card) ? card.DisplayName : row.Tool;
        var what = BinaryRegistry.IsFlatExe(row.Tool) ? name : $"{name} {row.FolderName}";
        if (Views.FrontDialog.ShowYesNo($"Remove {what}?\nIts files are deleted from bin\\{row.Tool}.",
                MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        var r = await _bridge.BinariesRemove(row.Tool, row.FolderName);
        // A reload would settle a still-installed row and wipe the reason, so only a successful
        // removal reloads.
        if (!r.Ok) { row.SetError(r.Message); return; }
        await LoadAsync();
    }

    /// <summary>Single-file tools live directly in bin\&lt;tool&gt;\; the others in their version
    /// folder.</summary>
    internal void OpenFolderOf(ToolVersionVm row) => OpenPath(BinaryRegistry.IsFlatExe(row.Tool)
        ? LfPaths.ToolBin(row.Tool)
        : Path.Combine(LfPaths.ToolBin(row.Tool), row.FolderName));

    internal void OpenPath(string path) => Fire(() => _bridge.AppOpenPath(path));

    /// <summary>Edits the active PHP version's extensions; a save reloads the cards.</summary>
    internal void OpenPhpExtensions() => Fire(async () =>
    {
        var list = await _bridge.PhpExtensionsList();
        var version = _cards.TryGetValue("php", out var php) ? php.ActiveVersion ?? "" : "";
        var dialog = new Views.PhpExtensionsDialog(_bridge, version, list);
        dialog.ShowDialog();
        if (dialog.ViewModel.AppliedOk) await LoadAsync();
    });

    /// <summary>830 KB, 12.4 MB, 1.1 GB.</summary>
    public static string HumanSize(long bytes)
    {
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        if (bytes < 1024) return bytes.ToString(inv) + " B";
        if (bytes < 1024L * 1024) return (bytes / 1024.0).ToString("F0", inv) + " KB";
        if (bytes < 1024L * 1024 * 1024) return (bytes / (1024.0 * 1024)).ToString("F1", inv) + " MB";
        return (bytes / (1024.0 * 1024 * 1024)).ToString("F1", inv) + " GB";
    }
}
