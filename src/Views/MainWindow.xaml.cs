/*
 * The main window: binds a MainViewModel over the app bridge whose navigate delegate puts a new
 * page for the route into the frame, which keeps no back history, and selects the first menu item
 * once the window has loaded.
 */
using System.Windows;
using System.Windows.Controls;
using LaraFree.ViewModels;

namespace LaraFree.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        var vm = new MainViewModel(((App)Application.Current).Bridge, Navigate);
        DataContext = vm;
        Loaded += (_, _) => vm.SelectFirst();
        // No back history: an earlier page's view model has stopped, so Backspace, Alt+Left and
        // the mouse's back button must not return to it.
        PageFrame.Navigated += (_, _) =>
        {
            while (PageFrame.CanGoBack) PageFrame.RemoveBackEntry();
        };
    }

    /// <summary>
    /// Each visit builds a fresh page, so its view model loads current data; an unknown route
    /// leaves the current page.
    /// </summary>
    private void Navigate(string route)
    {
        Page? page = route switch
        {
            "/" => new DashboardPage(),
            "/tools" => new ToolsPage(),
            "/vhosts" => new SitesPage(),
            "/installer" => new InstallerPage(),
            "/config" => new ConfigPage(),
            "/logs" => new LogsPage(),
            "/settings" => new SettingsPage(),
            _ => null,
        };
        if (page != null) PageFrame.Navigate(page);
    }
}
