/*
 * Shows a Yes/No box owned by the main window after making that window visible, topmost and
 * active, then restores the window's earlier topmost flag.
 */
using System.Windows;

namespace LaraFree.Views;

/// <summary>
/// Borderless/tray apps (where Start -> ShowMainWindow is broken) end up running with no
/// visible, activatable window - MessageBox.Show(null owner) then spawns an unowned dialog BEHIND
/// everything. Popups must win the race even against a window that is mid-load: show + briefly topmost +
/// activate before showing (restoring topmost afterwards) so a line/reconcile dialog lands in front with
/// a real Yes/No you can always answer.
/// </summary>
internal static class FrontDialog
{
    public static MessageBoxResult ShowYesNo(string text, MessageBoxImage image)
    {
        var w = Application.Current?.MainWindow;
        // With no main window, the box is shown unowned.
        if (w == null) return MessageBox.Show(text, "LaraFree", MessageBoxButton.YesNo, image);
        bool wasTopmost = w.Topmost;
        if (!w.IsVisible) w.Show();
        if (!wasTopmost) w.Topmost = true;
        w.Activate();
        // The topmost flag is restored even if `Show` throws; a window that was shown here stays
        // visible.
        try { return MessageBox.Show(w, text, "LaraFree", MessageBoxButton.YesNo, image); }
        finally { if (!wasTopmost) w.Topmost = false; }
    }
}
