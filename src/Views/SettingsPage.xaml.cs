/*
 * Page that binds a `SettingsViewModel` built on the application bridge.
 */
using System.Windows.Controls;

namespace LaraFree.Views;

public partial class SettingsPage : Page
{
    public SettingsPage()
    {
        InitializeComponent();
        DataContext = new ViewModels.SettingsViewModel(((App)System.Windows.Application.Current).Bridge);
    }
}
