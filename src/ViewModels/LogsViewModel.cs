/*
 * Shows the last 200 log lines of the selected service, reloading them every 1.5 seconds and again
 * at once when the selection changes.
 */
using System.Collections.Generic;
using System.Windows.Threading;
using LaraFree.Core;

namespace LaraFree.ViewModels;

public class LogsViewModel : ViewModelBase
{
    private readonly ILarafreeBridge _bridge;
    private readonly DispatcherTimer _timer;
    private string _selectedService = "apache";
    private string _text = "";

    public List<string> Services { get; } = new() { "apache", "php", "mysql", "mariadb", "redis" };

    public string SelectedService
    {
        get => _selectedService;
        set { if (Set(ref _selectedService, value)) Fire(() => RefreshAsync()); }
    }

    public string Text { get => _text; private set => Set(ref _text, value); }

    public RelayCommand ClearCommand { get; }

    public LogsViewModel(ILarafreeBridge bridge)
    {
        _bridge = bridge;
        // Clearing only empties the view; the next timer tick reloads the lines.
        ClearCommand = new RelayCommand(() => Text = "");
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1500) };
        _timer.Tick += async (_, _) => await RefreshAsync();
        _timer.Start();
        Fire(() => RefreshAsync());
    }

    /// <summary>
    /// Stops polling; call it when the page is left, since the timer keeps ticking otherwise.
    /// </summary>
    public void Unsubscribe() => _timer.Stop();

    public async Task RefreshAsync()
    {
        var lines = await _bridge.ServicesGetLogs(SelectedService, 200);
        Text = string.Join(Environment.NewLine, lines);
    }
}
