/*
 * Page that binds a `ToolsViewModel` built on the application bridge.
 */
using System.Windows.Controls;

namespace LaraFree.Views;

public partial class ToolsPage : Page
{
    public ToolsPage()
    {
        InitializeComponent();
        DataContext = new ViewModels.ToolsViewModel(((App)System.Windows.Application.Current).Bridge);
    }
}
