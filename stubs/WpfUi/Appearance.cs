// Stand-in for the WPF-UI library (Wpf.Ui.Appearance), which is not served here: only the members
// this app calls, in their plainest working form.
using System.Windows;
using System.Windows.Media;

namespace Wpf.Ui.Appearance;

public enum ApplicationTheme { Unknown, Dark, Light, HighContrast }

public static class ApplicationAccentColorManager
{
    /// <summary>Puts the accent colour and its brush into the application resources.</summary>
    public static void Apply(Color accent, ApplicationTheme theme)
    {
        if (Application.Current is not { } app) return;
        app.Resources["SystemAccentColor"] = accent;
        app.Resources["SystemAccentBrush"] = new SolidColorBrush(accent);
    }
}
