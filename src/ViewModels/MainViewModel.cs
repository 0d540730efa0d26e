/*
 * Builds the shell's navigation list and the four status dots in the sidebar. NavigateCommand
 * marks exactly one NavItem as selected and passes its route to the navigate delegate the host
 * supplies. Service statuses are read once synchronously at construction and then arrive through
 * ServiceStatusChanged. Apply maps the five services onto four dots, merging MySQL and MariaDB
 * into one. A NewFolderDetected event asks the user and can create a .test virtual host for the
 * new folder.
 */
using System.Windows;
using System.Windows.Media;
using LaraFree.Core;

namespace LaraFree.ViewModels;

public class NavItem : ViewModelBase
{
    public string Label { get; }
    public string Route { get; }
    public string Glyph { get; }
    private bool _isSelected;
    public bool IsSelected { get => _isSelected; set => Set(ref _isSelected, value); }

    public NavItem(string label, string route, string glyph)
    {
        Label = label; Route = route; Glyph = glyph;
    }
}

public class ServiceDot : ViewModelBase
{
    public string Label { get; }
    private Brush _dot = Frozen("#4b5563");
    public Brush Dot { get => _dot; set => Set(ref _dot, value); }

    public ServiceDot(string label) => Label = label;

    /// <summary>
    /// Running, the two transitional states, Error and every other state each get one fixed colour,
    /// the same mapping the service cards use.
    /// </summary>
    public void SetState(ServiceState state) => Dot = state switch
    {
        ServiceState.Running => Frozen("#22c55e"),
        ServiceState.Starting or ServiceState.Stopping => Frozen("#f59e0b"),
        ServiceState.Error => Frozen("#ef4444"),
        _ => Frozen("#4b5563")
    };

    private static Brush Frozen(string hex)
    {
        var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        b.Freeze();
        return b;
    }
}

public class MainViewModel : ViewModelBase
{
    private readonly Action<string> _navigate;
    private readonly ILarafreeBridge _bridge;
    /// <summary>
    /// Holds the same objects as ServiceDots, indexed by position, so Apply depends on the order in
    /// which they are added below.
    /// </summary>
    private readonly ServiceDot[] _dots;

    public RelayCommand<NavItem> NavigateCommand { get; }
    public System.Collections.ObjectModel.ObservableCollection<NavItem> NavItems { get; } = new();
    public System.Collections.ObjectModel.ObservableCollection<ServiceDot> ServiceDots { get; } = new();

    public MainViewModel(ILarafreeBridge bridge, Action<string> navigate)
    {
        _bridge = bridge;
        _navigate = navigate;
        NavItems.Add(new NavItem("Dashboard", "/", "⌂"));
        NavItems.Add(new NavItem("Tools", "/tools", "⚙"));
        NavItems.Add(new NavItem("Sites", "/vhosts", "⬡"));
        NavItems.Add(new NavItem("App Templates", "/installer", "⚡"));
        NavItems.Add(new NavItem("Config", "/config", "✎"));
        NavItems.Add(new NavItem("Logs", "/logs", "☰"));
        NavItems.Add(new NavItem("Settings", "/settings", "✱"));
        NavigateCommand = new RelayCommand<NavItem>(n =>
        {
            // Clearing every item first keeps a single item selected.
            foreach (var i in NavItems) i.IsSelected = false;
            n.IsSelected = true;
            _navigate(n.Route);
        });

        ServiceDots.Add(new ServiceDot("Apache"));
        ServiceDots.Add(new ServiceDot("PHP"));
        ServiceDots.Add(new ServiceDot("MySQL/MariaDB"));
        ServiceDots.Add(new ServiceDot("Redis"));
        // Index 0 is Apache, 1 is PHP, 2 is MySQL/MariaDB and 3 is Redis.
        _dots = ServiceDots.ToArray();

        if (bridge is not null)
        {
            _bridge.ServiceStatusChanged += statuses =>
                Application.Current?.Dispatcher.BeginInvoke(new Action(() => Apply(statuses)));
            // Blocks until the bridge returns the first snapshot, so the dots show real states
            // from the start instead of waiting for the first event.
            Apply(_bridge.ServicesGetAll().GetAwaiter().GetResult());
            _bridge.NewFolderDetected += name =>
                Application.Current?.Dispatcher.BeginInvoke(new Action(async () =>
                {
                    // Marshalled to the UI thread to show the dialog; only a Yes answer creates a
                    // virtual host named after the folder.
                    var answer = Views.FrontDialog.ShowYesNo($"New folder '{name}' detected in www/.\nCreate virtual host {name}.test?", MessageBoxImage.Question);
                    if (answer == MessageBoxResult.Yes) await _bridge.VHostsCreate(new VHostCreateOptions { Name = name });
                }));
        }
    }

    public void SelectFirst() => NavigateCommand.Execute(NavItems[0]);

    public void Navigate(string route)
    {
        // Routes compare case-insensitively; a route with no menu item still navigates but leaves
        // the current selection unchanged.
        var n = NavItems.FirstOrDefault(n => string.Equals(n.Route, route, StringComparison.OrdinalIgnoreCase));
        if (n is not null)
            NavigateCommand.Execute(n);
        else
            _navigate(route);
    }

    private void Apply(Dictionary<string, ServiceStatus>? s)
    {
        Get(s, "apache", out var ap);
        Get(s, "php", out var php);
        Get(s, "mysql", out var my);
        Get(s, "mariadb", out var mdb);
        Get(s, "redis", out var rd);
        // A service missing from the snapshot, or a null snapshot, shows as Stopped.
        _dots[0].SetState(ap?.State ?? ServiceState.Stopped);
        _dots[1].SetState(php?.State ?? ServiceState.Stopped);
        _dots[2].SetState(Combine(my?.State ?? ServiceState.Stopped,
                                   mdb?.State ?? ServiceState.Stopped));
        _dots[3].SetState(rd?.State ?? ServiceState.Stopped);
    }

    private static void Get(Dictionary<string, ServiceStatus>? d, string key, out ServiceStatus? s)
    {
        s = null;
        // With a null dictionary the call is skipped and s stays null.
        d?.TryGetValue(key, out s);
    }

    private static ServiceState Combine(ServiceState a, ServiceState b)
    {
        // The more active state wins, in the order Running, Starting, Stopping, Error, Stopped.
        // MySQL Stopped with MariaDB Running shows Running, and Error with Stopped shows Error.
        if (a == ServiceState.Running || b == ServiceState.Running) return ServiceState.Running;
        if (a == ServiceState.Starting || b == ServiceState.Starting) return ServiceState.Starting;
        if (a == ServiceState.Stopping || b == ServiceState.Stopping) return ServiceState.Stopping;
        if (a == ServiceState.Error || b == ServiceState.Error) return ServiceState.Error;
        return ServiceState.Stopped;
    }
}

public class PhpExtensionItem : ViewModelBase
{
    private readonly Action? _changed;
    public string Name { get; }
    private bool _enabled;
    public bool Enabled
    {
        get => _enabled;
        // The callback fires only on a real change, never for the initial value the constructor
        // sets.
        set { if (Set(ref _enabled, value)) _changed?.Invoke(); }
    }
    public PhpExtensionItem(string name, bool enabled, Action? changed)
    {
        Name = name;
        _enabled = enabled;
        _changed = changed;
    }
}
