/*
 * Binds a `LogsViewModel` over the app bridge and unsubscribes it when the page unloads.
 */
using System.Windows.Controls;
using LaraFree.ViewModels;

namespace LaraFree.Views;

public partial class LogsPage : Page
{
    public LogsPage()
    {
        InitializeComponent();
        DataContext = new LogsViewModel(((App)System.Windows.Application.Current).Bridge);
        Unloaded += (_, _) => (DataContext as LogsViewModel)?.Unsubscribe();
    }
}
