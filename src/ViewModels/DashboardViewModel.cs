/*
 * Keeps one ServiceCardVm per known service and refreshes the cards from two sources, the pushed
 * ServiceStatusChanged event and a two-second polling timer. Both sources end in Apply.
 * Unsubscribe must be called when the view goes away, to stop the timer and detach the event
 * handler.
 */
using System.Windows.Threading;
using LaraFree.Core;

namespace LaraFree.ViewModels;

public class DashboardViewModel : ViewModelBase
{
    private readonly ILarafreeBridge _bridge;
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Kept in a field so that Unsubscribe can remove the same delegate instance that was added.
    /// </summary>
    private Action<Dictionary<string, ServiceStatus>>? _statusHandler;

    private static readonly string[] Order = { "apache", "php", "mysql", "mariadb", "redis" };

    public System.Collections.ObjectModel.ObservableCollection<ServiceCardVm> Cards { get; } = new();
    public AsyncRelayCommand StartAllCommand { get; }
    public AsyncRelayCommand StopAllCommand { get; }
    public RelayCommand OpenWwwCommand { get; }

    public DashboardViewModel(ILarafreeBridge bridge)
    {
        _bridge = bridge;
        foreach (var n in Order) Cards.Add(new ServiceCardVm(n, bridge));

        StartAllCommand = new AsyncRelayCommand(() => _bridge.ServicesStartAll());
        StopAllCommand = new AsyncRelayCommand(() => _bridge.ServicesStopAll());
        OpenWwwCommand = new RelayCommand(() => Fire(() => _bridge.AppOpenPath("www")));

        // BeginInvoke queues Apply on the UI dispatcher whichever thread raises the event; with no
        // current Application the update is dropped.
        _statusHandler = statuses =>
            System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() => Apply(statuses)));
        _bridge.ServiceStatusChanged += _statusHandler;
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        // A failed poll is skipped; the next tick asks again.
        _timer.Tick += async (_, _) => { try { await RefreshAsync(); } catch { } };
        _timer.Start();
        Fire(() => RefreshAsync());
    }

    public void Unsubscribe()
    {
        _timer.Stop();
        _bridge.ServiceStatusChanged -= _statusHandler;
    }

    public async Task RefreshAsync() => Apply(await _bridge.ServicesGetAll());

    private void Apply(Dictionary<string, ServiceStatus> statuses)
    {
        // A service absent from the dictionary passes null, which leaves its card unchanged.
        foreach (var c in Cards)
            c.Update(statuses.TryGetValue(c.Name, out var s) ? s : null);
    }
}
