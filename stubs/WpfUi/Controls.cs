// Stand-in for the WPF-UI library (Wpf.Ui.Controls), which is not served here: only the members
// this app calls, in their plainest working form.
using System.Windows;
using System.Windows.Controls;

namespace Wpf.Ui.Controls;

/// <summary>Stand-in for WPF-UI's Fluent window: a plain WPF window.</summary>
public class FluentWindow : Window
{
}

/// <summary>The Fluent icon names the app uses.</summary>
public enum SymbolRegular
{
    BoxDismiss24, ChartMultiple24, Checkmark24, CheckmarkCircle24, Delete24, Delete28, DesktopPulse24,
    DismissCircle24, DocumentTableSearch24, Games24, HardDrive24, HeartPulse24, HistoryDismiss24, Home24,
    Info24, Network24, Person24, PhoneLaptop24, PlayCircle24, QuestionCircle24, Settings24, Wand24,
    Warning24, WeatherMoon24, Wifi124, Memory24, HardDrive20, Grid24, Settings20, Rocket20, CheckmarkCircle20,
    Timer20, Timer24, Wifi120, Stopwatch20, FullScreenMaximize24, ShieldDismiss24,
}

/// <summary>Stand-in for WPF-UI's icon control: without the Fluent icon font it shows no glyph.</summary>
public class SymbolIcon : TextBlock
{
    public static readonly DependencyProperty SymbolProperty =
        DependencyProperty.Register(nameof(Symbol), typeof(SymbolRegular), typeof(SymbolIcon));

    public SymbolRegular Symbol
    {
        get => (SymbolRegular)GetValue(SymbolProperty);
        set => SetValue(SymbolProperty, value);
    }
}
