/*
 * Drives the sites page. SitesViewModel fetches the vhost list from the bridge and wraps each
 * entry in a SiteVm card, and it handles adding, rescanning, SSL toggles and removal through
 * bridge calls. After add, remove or a successful SSL change it does not edit Sites itself; it
 * relies on the VHostsChanged broadcast to run LoadAsync and rebuild every card. SslEnabled
 * broadcasts prompt for an Apache restart, and ServiceStatusChanged triggers a fresh query of
 * Apache's state for the banner. Cards reach back into the owner only through its internal
 * methods, and the handlers stay attached until Unsubscribe.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using LaraFree.Core;
using LaraFree.Views;

namespace LaraFree.ViewModels;

// One site card. Launches the browser / opens the folder / opens the editor itself, but
// never mutates another VM - deletion returns to the owner, which owns the list.
public class SiteVm : ViewModelBase
{
    private readonly SitesViewModel _owner;
    /// <summary>
    /// The constructor seeds this field directly instead of going through Ssl, so building a card
    /// never triggers EnableSsl.
    /// </summary>
    private bool _ssl;

    public string Name { get; }
    public string Domain { get; }
    public string SiteDir { get; }
    public string ConfigPath { get; }
    /// <summary>
    /// For example, the name "blog" gives "www\blog" on Windows.
    /// </summary>
    public string FolderHint => $"www{Path.DirectorySeparatorChar}{Name}";
    public string ConfigFile => string.IsNullOrEmpty(ConfigPath) ? "no vhost config" : Path.GetFileName(ConfigPath);
    /// <summary>
    /// The first character is uppercased, and an empty name shows "?".
    /// </summary>
    public string Monogram => Name.Length > 0 ? Name[..1].ToUpper() : "?";

    public bool FolderMissing { get; }
    public bool NoConfig { get; }
    public bool Healthy => !FolderMissing && !NoConfig;
    public string Url => (_ssl ? "https://" : "http://") + Domain;

    // the toggle binds TwoWay; the set guard keeps an unchanged value from being written again
    public bool Ssl
    {
        get => _ssl;
        set
        {
            // Only a real change reaches the owner; assigning the current value returns here.
            if (!Set(ref _ssl, value)) return;
            Raise(nameof(Url));
            Raise(nameof(SslLabel));
            // Url and the label already show the new state before the bridge answers; if the call
            // fails, the owner's reload rebuilds the card from the stored state.
            _owner.EnableSsl(this, value);
        }
    }

    public string SslLabel => _ssl ? "SSL on" : "SSL off";

    public RelayCommand OpenFolderCommand { get; }
    public RelayCommand OpenEditorCommand { get; }
    public RelayCommand OpenBrowserCommand { get; }
    public RelayCommand RemoveCommand { get; }

    internal SiteVm(SitesViewModel owner, ILarafreeBridge bridge, VHost vh)
    {
        _owner = owner;
        Name = vh.Name;
        Domain = vh.Domain;
        SiteDir = vh.SiteDir;
        ConfigPath = vh.ConfigPath;
        _ssl = vh.SslEnabled;
        // Both checks read the disk once at construction, so a folder deleted later only shows as
        // missing after the next reload.
        FolderMissing = string.IsNullOrEmpty(SiteDir) || !Directory.Exists(SiteDir);
        NoConfig = string.IsNullOrEmpty(ConfigPath) || !File.Exists(ConfigPath);

        OpenBrowserCommand = new RelayCommand(() =>
        {
            // Shell execution hands the URL to the default browser; a launch failure is reported
            // through the owner's status line instead of being thrown.
            try { Process.Start(new ProcessStartInfo(Url) { UseShellExecute = true }); }
            catch (Exception ex) { _owner.ReportOpenFailure(Domain, ex); }
        });
        OpenFolderCommand = new RelayCommand(() => Fire(() => bridge.AppOpenPath(SiteDir)));
        OpenEditorCommand = new RelayCommand(() => Fire(() => bridge.AppOpenEditor(SiteDir)));
        // The card only asks the owner; it never removes itself from Sites.
        RemoveCommand = new RelayCommand(() => _owner.RemoveSite(this));
    }

    // problem line: missing folder wins over missing vhost
    public Visibility ProblemVisibility => Healthy ? Visibility.Collapsed : Visibility.Visible;
    /// <summary>
    /// When both folder and config are missing, only the folder text appears; a healthy card gives
    /// null.
    /// </summary>
    public string? ProblemText =>
        FolderMissing ? $"folder {FolderHint} is gone" :
        NoConfig ? $"{ConfigFile} is missing - the domain will not answer" : null;
}

// The sites list + the add form, wired to the ILarafreeBridge; listens to vhost, SSL and
// service broadcasts until Unsubscribe.
public class SitesViewModel : ViewModelBase
{
    private readonly ILarafreeBridge _bridge;
    private readonly Action<string>? _navigate;
    private readonly Action<string> _sslEnabledHandler;
    private readonly Action _vhostsChangedHandler;
    private readonly Action<System.Collections.Generic.Dictionary<string, ServiceStatus>>? _serviceHandler;

    public ObservableCollection<SiteVm> Sites { get; } = new();

    private string _newName = "";
    public string NewName
    {
        get => _newName;
        set
        {
            if (!Set(ref _newName, value)) return;
            Raise(nameof(CanCreateName));
            Raise(nameof(NameHint));
            // This makes WPF query AddCommand again, since its can-execute depends on
            // CanCreateName.
            System.Windows.Input.CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>
    /// A null name is treated as empty; "blog2" passes, while "My-Site" fails because uppercase
    /// letters are rejected.
    /// </summary>
    public bool CanCreateName => NamePattern.IsMatch((_newName ?? "").Trim());
    /// <summary>
    /// An empty name shows the generic hint, a valid "blog" shows "Site blog.test", and an invalid
    /// name shows the allowed characters.
    /// </summary>
    public string NameHint => !string.IsNullOrWhiteSpace(_newName)
        ? (CanCreateName ? "Site " + _newName.Trim().ToLowerInvariant() + ".test"
                         : "Lowercase letters, digits and - _ . only, starting with a letter or digit.")
        : "A folder appears in www\\ and the site answers as <name>.test.";

    private bool _newSsl;
    public bool NewSsl { get => _newSsl; set => Set(ref _newSsl, value); }

    private string _statusMessage = "";
    public string StatusMessage
    {
        get => _statusMessage;
        set
        {
            if (!Set(ref _statusMessage, value)) return;
            Raise(nameof(HasStatus));
            Raise(nameof(StatusVisibility));
        }
    }
    public bool HasStatus => !string.IsNullOrEmpty(_statusMessage);
    public Visibility StatusVisibility => HasStatus ? Visibility.Visible : Visibility.Collapsed;

    private bool _statusIsError;
    public bool StatusIsError { get => _statusIsError; set => Set(ref _statusIsError, value); }

    /// <summary>
    /// This starts as true so the down banner stays hidden until the first status query answers.
    /// </summary>
    private bool _apacheRunning = true;
    public bool ApacheRunning
    {
        get => _apacheRunning;
        private set => Set(ref _apacheRunning, value);
    }
    /// <summary>
    /// The banner is shown only when Apache is down and at least one site exists.
    /// </summary>
    public bool ApacheDownBanner => !ApacheRunning && Sites.Count > 0;
    public bool NoSites => Sites.Count == 0;

    public AsyncRelayCommand AddCommand { get; }
    public AsyncRelayCommand RescanCommand { get; }
    public AsyncRelayCommand StartApacheCommand { get; }
    public RelayCommand GoToolsCommand { get; }

    public SitesViewModel(ILarafreeBridge bridge, Action<string>? navigate = null)
    {
        _bridge = bridge;
        _navigate = navigate;
        AddCommand = new AsyncRelayCommand(AddAsync, () => CanCreateName);
        RescanCommand = new AsyncRelayCommand(RescanAsync);
        StartApacheCommand = new AsyncRelayCommand(async () =>
        {
            var r = await _bridge.ServicesStart("apache");
            Say(r.Message, !r.Ok);
            await RefreshApacheAsync();
        });
        GoToolsCommand = new RelayCommand(() => _navigate?.Invoke("/tools"));
        // the vhost list changed: reload the cards. The broadcasts arrive on a worker
        // thread - marshal to the dispatcher.
        _vhostsChangedHandler = () => Application.Current?.Dispatcher.InvokeAsync(async () =>
        { await LoadAsync(); Raise(nameof(ApacheDownBanner)); Raise(nameof(NoSites)); });
        _bridge.VHostsChanged += _vhostsChangedHandler;
        _sslEnabledHandler = name => Application.Current?.Dispatcher.InvokeAsync(async () =>
        {
            // The prompt appears on every SslEnabled broadcast; answering No only skips the
            // restart.
            if (FrontDialog.ShowYesNo(
                    "Apache needs to be restarted for this change to take effect. Would you like to restart it?",
                    MessageBoxImage.Information) == MessageBoxResult.Yes)
            {
                var r = await _bridge.ServicesRestart("apache");
                Say(r.Message, !r.Ok);
            }
        });
        _bridge.SslEnabled += _sslEnabledHandler;
        // track Apache up/down so the banner above the cards is honest
        _serviceHandler = statuses => Application.Current?.Dispatcher.BeginInvoke(
            new Action(async () => await RefreshApacheAsync()));
        _bridge.ServiceStatusChanged += _serviceHandler;
        // Sites load first, then Apache's state, so the banner sees the real site count.
        Fire(async () => { await LoadAsync(); await RefreshApacheAsync(); });
    }

    // detaches the bridge handlers
    public void Unsubscribe()
    {
        _bridge.SslEnabled -= _sslEnabledHandler;
        _bridge.VHostsChanged -= _vhostsChangedHandler;
        // The owner must call this when the page goes away, or the bridge events keep references
        // to this instance and keep reloading it.
        _bridge.ServiceStatusChanged -= _serviceHandler!;
    }

    private void Say(string message, bool isError = false)
    {
        // The error flag is set before the message, so anything reacting to the message change
        // already sees the right flag.
        StatusIsError = isError;
        StatusMessage = message;
    }

    internal override void ReportError(Exception ex)
    {
        StatusIsError = true;
        StatusMessage = ex.Message;
    }

    private async Task RefreshApacheAsync()
    {
        var st = await _bridge.ServicesGetAll();
        // A null dictionary or a missing "apache" entry counts as not running.
        var running = st is not null && st.TryGetValue("apache", out var a)
                      && a.State == ServiceState.Running;
        // When the state is unchanged, no notifications are raised.
        if (ApacheRunning == running) return;
        ApacheRunning = running;
        Raise(nameof(ApacheDownBanner));
    }

    public async Task LoadAsync()
    {
        // The list is cleared after the await, together with the refill, so overlapping reloads
        // each replace it; fresh cards each time also reset every toggle to the bridge's state.
        var list = await _bridge.VHostsList();
        Sites.Clear();
        foreach (var vh in list) Sites.Add(new SiteVm(this, _bridge, vh));
        Raise(nameof(NoSites));
        Raise(nameof(ApacheDownBanner));
    }

    private async Task AddAsync()
    {
        // AddCommand runs only when CanCreateName holds, so the trimmed name already matches
        // NamePattern; the list itself is not refreshed here.
        var r = await _bridge.VHostsCreate(new VHostCreateOptions { Name = NewName.Trim(), Ssl = NewSsl });
        Say(r.Message, !r.Ok);
        // On success the name box is cleared; on failure the text stays for editing.
        if (r.Ok) NewName = "";
    }

    // folders dropped into www\ after startup get a vhost
    private async Task RescanAsync()
    {
        var fresh = await _bridge.VHostsScanNew();
        if (fresh.Count == 0)
        {
            Say($"No new folders in www\\ - {Sites.Count} site{(Sites.Count == 1 ? "" : "s")} listed.");
            return;
        }
        // With a single folder, all is null and the per-folder prompt below decides; with several
        // folders, one Yes creates every vhost, while No sets all to false and skips every folder
        // without asking again.
        bool? all = fresh.Count <= 1 ? null
            : FrontDialog.ShowYesNo(
                $"{fresh.Count} folders in www/ have no virtual host:\n\n" + string.Join("\n", fresh.Select(n => "  " + n)) +
                "\n\nCreate a virtual host for all of them?", MessageBoxImage.Question) == MessageBoxResult.Yes;
        var created = 0;
        foreach (var name in fresh)
        {
            if (all ?? FrontDialog.ShowYesNo($"Folder '{name}' in www/ has no virtual host.\nCreate {name}.test?", MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                var r = await _bridge.VHostsCreate(new VHostCreateOptions { Name = name });
                // A failure does not stop the loop; the last failure message stays visible unless
                // some creation succeeded and the summary below replaces it.
                if (r.Ok) created++; else Say(r.Message, true);
            }
        }
        if (created > 0) Say($"{created} site{(created == 1 ? "" : "s")} added from www\\.");
        // The reload runs whether or not anything was created.
        await LoadAsync();
    }

    // TwoWay properties SET the entity (site configs are per-site files, not one bulk write)
    internal void EnableSsl(SiteVm site, bool enabled) => Fire(async () =>
    {
        var r = await _bridge.VHostsSetSSL(site.Name, enabled);
        Say(r.Message, !r.Ok);
        // The reload rebuilds the cards from the bridge, which puts the toggle back to the stored
        // SSL state.
        if (!r.Ok) await LoadAsync(); // revert the checkbox to the truth
    });

    internal void RemoveSite(SiteVm site) => Fire(async () =>
    {
        // Removal stops unless the user answers Yes.
        if (MessageBox.Show($"Remove virtual host '{site.Name}' ({site.Domain})?\nThe site folder in www/ is kept.",
                "LaraFree", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        var r = await _bridge.VHostsRemove(site.Name);
        // The card stays in Sites until a reload rebuilds the list.
        Say(r.Message, !r.Ok);
    });

    internal void ReportOpenFailure(string domain, Exception ex) =>
        Say($"{domain} did not open - {ex.Message}. Is Apache running?", true);

    public void GoToTools() => _navigate?.Invoke("/tools");

    /// <summary>
    /// The first character must be a lowercase letter or digit, followed by up to 63 more of a-z,
    /// 0-9, '-', '_' or '.', so names are 1 to 64 characters long; "a" passes, while ".site" or a
    /// 65-character name fails.
    /// </summary>
    private static readonly Regex NamePattern = new(@"^[a-z0-9][a-z0-9\-_.]{0,63}$", RegexOptions.Compiled);
}
