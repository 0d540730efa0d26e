/*
 * Holds what one service card shows: a state caption, a status dot colour and running and managed
 * flags. It also holds start, stop and restart commands that call the bridge with the card's
 * service name. The card is built once per service, and Update then rewrites all its display
 * properties from each new ServiceStatus.
 */
using System.Windows.Media;
using LaraFree.Core;

namespace LaraFree.ViewModels;

public class ServiceCardVm : ViewModelBase
{
    private readonly ILarafreeBridge _bridge;

    public string Name { get; }
    public string DisplayName { get; }

    private string _stateText = "…";
    public string StateText { get => _stateText; set => Set(ref _stateText, value); }

    private Brush _dot = Frozen("#4b5563");
    public Brush Dot { get => _dot; set => Set(ref _dot, value); }

    private bool _isRunning;
    public bool IsRunning { get => _isRunning; set => Set(ref _isRunning, value); }

    private bool _managed;
    public bool Managed { get => _managed; set => Set(ref _managed, value); }

    public AsyncRelayCommand StartCommand { get; }
    public AsyncRelayCommand StopCommand { get; }
    public AsyncRelayCommand RestartCommand { get; }

    public ServiceCardVm(string name, ILarafreeBridge bridge)
    {
        _bridge = bridge;
        Name = name;
        // Only the first character is capitalised, so "apache" shows as "Apache"; an empty name
        // throws here.
        DisplayName = char.ToUpper(name[0]) + name[1..];
        StartCommand = new AsyncRelayCommand(() => _bridge.ServicesStart(Name));
        StopCommand = new AsyncRelayCommand(() => _bridge.ServicesStop(Name));
        RestartCommand = new AsyncRelayCommand(() => _bridge.ServicesRestart(Name));
    }

    public void Update(ServiceStatus? s)
    {
        // A null status leaves every property as it was, so a service missing from a snapshot
        // keeps its last shown state.
        if (s is null) return;
        Managed = s.ManagedByApache;
        IsRunning = s.State == ServiceState.Running;
        // For example, Running with Pid 1234 reads "running · PID 1234", while a Pid of 0 or less
        // drops the PID part.
        StateText = s.State switch
        {
            ServiceState.Running => "running" + (s.Pid > 0 ? $" · PID {s.Pid}" : ""),
            ServiceState.Starting => "starting…",
            ServiceState.Stopping => "stopping…",
            ServiceState.Error => "error: " + (s.Error ?? "unknown"),
            _ => "stopped"
        };
        Dot = s.State switch
        {
            ServiceState.Running => Frozen("#22c55e"),
            ServiceState.Starting or ServiceState.Stopping => Frozen("#f59e0b"),
            ServiceState.Error => Frozen("#ef4444"),
            _ => Frozen("#4b5563")
        };
    }

    private static Brush Frozen(string hex)
    {
        // A frozen brush is read-only and can be shared across threads; each call still builds a
        // new brush.
        var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        b.Freeze();
        return b;
    }
}
