/*
 * Opens modal DialogWindow instances owned by the main window, either returning whether the user
 * confirmed or waiting for an informational one to close.
 */
using System.Windows;
using LanriVio.Models;
using LanriVio.UI.Views;

namespace LanriVio.UI.Services;

public static class DialogService
{
    public static bool Confirm(string title, string message,
        string confirmText = "Continuă", string cancelText = "Anulează", bool danger = false)
    {
        var window = new DialogWindow(title, message, confirmText, cancelText, danger)
        {
            Owner = Application.Current.MainWindow
        };
        // ShowDialog returns a nullable bool, so a window closed without a result counts as
        // cancel.
        return window.ShowDialog() == true;
    }

    public static void Info(string title, string message)
    {
        var window = new DialogWindow(title, message, c.lj.fro(), null, false) { Owner = Application.Current.MainWindow };
        window.ShowDialog();
    }
}
