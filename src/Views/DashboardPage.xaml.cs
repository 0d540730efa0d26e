/*
 * Binds a `DashboardViewModel` over the app bridge and unsubscribes it when the page unloads.
 */
using System.Windows.Controls;
using LaraFree.ViewModels;

namespace LaraFree.Views;

public partial class DashboardPage : Page
{
    public DashboardPage()
    {
        InitializeComponent();
        DataContext = new DashboardViewModel(((App)System.Windows.Application.Current).Bridge);
        Unloaded += (_, _) => (DataContext as DashboardViewModel)?.Unsubscribe();
    }
}
