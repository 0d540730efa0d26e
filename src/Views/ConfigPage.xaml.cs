/*
 * Page that binds a `ConfigViewModel` built on the application bridge.
 */
using System.Windows.Controls;

namespace LaraFree.Views;

public partial class ConfigPage : Page
{
    public ConfigPage()
    {
        InitializeComponent();
        DataContext = new ViewModels.ConfigViewModel(((App)System.Windows.Application.Current).Bridge);
    }
}
