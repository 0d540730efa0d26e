/*
 * Binds an `InstallerViewModel` that navigates through the main window's `MainViewModel`, and
 * scrolls the log on every line change.
 */
using System.Windows.Controls;

namespace LaraFree.Views;

public partial class InstallerPage : Page
{
    public InstallerPage()
    {
        InitializeComponent();
        var vm = new ViewModels.InstallerViewModel(((App)System.Windows.Application.Current).Bridge, route =>
            (System.Windows.Application.Current.MainWindow?.DataContext as ViewModels.MainViewModel)?.Navigate(route));
        DataContext = vm;
        vm.Lines.CollectionChanged += (_, _) => LogScroll.ScrollToEnd();
    }
}
