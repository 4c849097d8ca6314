/*
 * Keeps a small, dispatcher-owned collection of toast notifications for views to bind to. Each
 * Show call is posted to the WPF dispatcher, where it appends the toast, trims the oldest entries
 * beyond four, and starts a timer that removes that toast later. Icon and accent brush are derived
 * from the kind each time they are read.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Wpf.Ui.Controls;

namespace LanriVio.UI.Services;

public enum ToastKind { Info, Success, Warning, Error }

public sealed class ToastItem
{
    public required string Title { get; init; }
    public required string Message { get; init; }
    public ToastKind Kind { get; init; }

    /// <summary>
    /// Info and any kind not listed fall back to the info symbol.
    /// </summary>
    public SymbolRegular Icon => Kind switch
    {
        ToastKind.Success => SymbolRegular.CheckmarkCircle24,
        ToastKind.Warning => SymbolRegular.Warning24,
        ToastKind.Error => SymbolRegular.DismissCircle24,
        _ => SymbolRegular.Info24
    };

    /// <summary>
    /// The brush is looked up in application resources on every read; FindResource throws if the
    /// key is missing.
    /// </summary>
    public System.Windows.Media.Brush AccentBrush => (System.Windows.Media.Brush)Application.Current.FindResource(Kind switch
    {
        ToastKind.Success => "AccyanBrush",
        ToastKind.Warning => "WarningBrush",
        ToastKind.Error => "DangerBrush",
        _ => "AccentBrush"
    });
}

public static class ToastService
{
    public static ObservableCollection<ToastItem> Items { get; } = [];

    public static void Success(string title, string message = "") => Show(ToastKind.Success, title, message);
    public static void Info(string title, string message = "") => Show(ToastKind.Info, title, message);
    public static void Warning(string title, string message = "") => Show(ToastKind.Warning, title, message);
    public static void Error(string title, string message = "") => Show(ToastKind.Error, title, message);

    public static void Show(ToastKind kind, string title, string message)
    {
        // Without a running WPF application there is no dispatcher, so the toast is dropped
        // silently.
        if (Application.Current is not { } app) return;

        app.Dispatcher.BeginInvoke(() =>
        {
            var item = new ToastItem { Kind = kind, Title = title, Message = message };
            // With four toasts showing, a fifth Add makes Count 5 and the one at index 0 is
            // removed, leaving four.
            Items.Add(item);
            while (Items.Count > 4) Items.RemoveAt(0);

            // Each toast has its own timer; if the toast was already trimmed, the later Remove
            // simply finds nothing.
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(kind == ToastKind.Error ? 7 : 4.5) };
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                Items.Remove(item);
            };
            timer.Start();
        });
    }
}
