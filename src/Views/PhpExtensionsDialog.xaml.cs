/*
 * Dialog owned by the main window; its view model gets the bridge, the version label, the
 * extension list and a callback that closes the dialog.
 */
using System.Collections.Generic;
using System.Windows;
using LaraFree.Core;
using LaraFree.ViewModels;

namespace LaraFree.Views;

public partial class PhpExtensionsDialog : Window
{
    public PhpExtensionsDialogViewModel ViewModel { get; }

    public PhpExtensionsDialog(ILarafreeBridge bridge, string versionLabel, List<PhpExtensionInfo> info)
    {
        InitializeComponent();
        ViewModel = new PhpExtensionsDialogViewModel(bridge, versionLabel, info, () => Close());
        DataContext = ViewModel;
        Owner = System.Windows.Application.Current.MainWindow;
    }
}
