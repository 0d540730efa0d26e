/*
 * Binds a `SitesViewModel` whose navigation goes through the main window's `MainViewModel`, and
 * unsubscribes it when the page unloads.
 */
using System.Windows.Controls;

namespace LaraFree.Views;

public partial class SitesPage : Page
{
    public SitesPage()
    {
        InitializeComponent();
        var vm = new ViewModels.SitesViewModel(((App)System.Windows.Application.Current).Bridge, route =>
            (System.Windows.Application.Current.MainWindow?.DataContext as ViewModels.MainViewModel)?.Navigate(route));
        DataContext = vm;
        Unloaded += (_, _) => (DataContext as ViewModels.SitesViewModel)?.Unsubscribe();
    }
}
