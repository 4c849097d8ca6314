/*
 * Main window of the app. It is sized to fit the screen's work area and bound to a MainViewModel,
 * and it animates each page change with a fade and an upward slide. Closing it either hides it to
 * the tray or starts the application exit, depending on App.IsExiting and the MinimizeToTray
 * setting. Hiding slows hardware polling to 2500 ms and restoring sets it back to 1000 ms.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;
using LanriVio.Core.Analytics;
using LanriVio.Core.Hardware;
using LanriVio.Core.Gaming;
using LanriVio.UI;
using LanriVio.UI.Services;
using LanriVio.UI.ViewModels;
using Wpf.Ui.Controls;

namespace LanriVio
{
    /// <summary>
    /// Logica di interazione per MainWindow.xaml
    /// </summary>
    public partial class MainWindow : FluentWindow
    {
        private readonly MainViewModel _vm;

        public MainWindow()
        {
            InitializeComponent();

            // evita che la finestra (un po' alta) superi lo schermo su monitor piccoli
            var wa = SystemParameters.WorkArea;
            // Math.Min can only shrink the XAML sizes. For example, with a work area 700 high, a
            // minimum height of 760 becomes 680 and the height is capped at 670.
            MinHeight = Math.Min(MinHeight, wa.Height - 20);
            MinWidth = Math.Min(MinWidth, wa.Width - 20);
            Width = Math.Min(Width, wa.Width - 40);
            Height = Math.Min(Height, wa.Height - 30);

            _vm = new MainViewModel();
            DataContext = _vm;
            // Both animations restart from their start values on every CurrentPage change, so even
            // a quick second navigation replays the effect.
            _vm.PropertyChanged += (_, args) =>
            {
                if (args.PropertyName != nameof(MainViewModel.CurrentPage)) return;
                var fade = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut };
                PageHost.BeginAnimation(OpacityProperty,
                    new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(260)) { EasingFunction = fade });
                PageSlide.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty,
                    new System.Windows.Media.Animation.DoubleAnimation(16, 0, TimeSpan.FromMilliseconds(320)) { EasingFunction = fade });
            };
            // The first navigation waits for Loaded, which for a window started in the tray comes
            // only when it is first shown.
            Loaded += (_, _) => _vm.Navigate(N.Dashboard);
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                // DragMove throws unless the left button is down, hence the check above.
                DragMove();
            }
        }

        /// <summary>
        /// There are three cases. While exiting, the window closes normally. With MinimizeToTray
        /// set, the close is cancelled and the window hides. Otherwise ExitApp marks the app as
        /// exiting and queues Shutdown while this close goes ahead.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            if (!App.IsExiting && Core.SettingsManager.Current.MinimizeToTray)
            {
                e.Cancel = true;
                EnterTrayMode(showHint: true);
                return;
            }
            else if (!App.IsExiting)
            {
                App.ExitApp();
            }

            base.OnClosing(e);
        }

        /// <summary>
        /// Used both for a cancelled close and for a start with --tray.
        /// </summary>
        public void EnterTrayMode(bool showHint)
        {
            Hide();

            // Throttle polling while idle in tray
            HardwareMonitor.Instance.IntervalMs = 2500;

            // Release working-set when hiding to tray
            try { Core.NativeMethods.EmptyWorkingSet(Core.NativeMethods.GetCurrentProcess()); } catch { }

            var s = Core.SettingsManager.Current;
            // The hint appears once. The flag is saved immediately so that it persists even if the
            // app later ends without OnExit.
            if (showHint && !s.TrayHintShown)
            {
                s.TrayHintShown = true;
                Core.SettingsManager.Save();
                TrayService.ShowBalloon("LanriVio Pro è ancora attivo",
                    "L'app rimane in esecuzione in background e tiene le ottimizzazioni. Usa l'icona nella barra di sistema accanto all'orologio per riaprirla o chiuderla.");
            }
        }

        public void ShowFromTray()
        {
            HardwareMonitor.Instance.IntervalMs = 1000;
            if (!IsVisible) Show();
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            Activate();
            // Turning Topmost on and then off raises the window above the others without leaving
            // it pinned there.
            Topmost = true;
            Topmost = false;
            Focus();
        }
    }
}
