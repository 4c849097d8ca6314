/*
 * Puts a notification-area icon on screen with a dark themed context menu that opens the main
 * window, purges standby memory, toggles the game booster setting and exits. Initialize builds
 * everything once and keeps the icon and booster item in static fields that the refresh methods
 * read. The booster item is reread from settings whenever the menu opens. The icon's hover text
 * follows GameBoostService state changes, marshalled to the WPF dispatcher. Any failure during
 * setup is logged as a warning and leaves no tray icon.
 */
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Media;
using LanriVio.Core;
using LanriVio.Core.Gaming;
using LanriVio.UI.Views;
using Application = System.Windows.Application;

namespace LanriVio.UI.Services;

/// <summary>
/// Pictograma din bara de sistem + meniu contextual. Clic stânga pe pictogramă
/// deschide aplicația; click-dreapta oferă Game Booster on/off, curățarea memoriei și ieșire.
/// </summary>
public static class TrayService
{
    /// <summary>
    /// A null _icon means the tray was never created or was disposed; every method that touches it
    /// checks this first.
    /// </summary>
    private static NotifyIcon? _icon;
    private static ToolStripMenuItem? _boosterItem;

    public static void Initialize()
    {
        if (_icon != null) return;
        try
        {
            // A missing or unreadable icon resource throws here and ends in the catch below.
            using var iconStream = Application.GetResourceStream(new Uri("pack://application:,,,/Assets/Branding/LanriVio.ico"))!.Stream;
            // Picks the frame that matches the system's small icon size from the .ico.
            var icon = new Icon(iconStream, SystemInformation.SmallIconSize);

            var menu = new ContextMenuStrip
            {
                Renderer = new TraySignalRenderer(),
                ShowImageMargin = false,
                Font = new Font("Segoe UI Variable Text", 9.75f),
                Padding = new System.Windows.Forms.Padding(4)
            };

            var open = new ToolStripMenuItem(c.lj.fqm())
            { Font = new Font("Segoe UI Variable Text", 9.75f, FontStyle.Bold) };
            open.Click += (_, _) => App.ShowMainWindow();

            var boost = new ToolStripMenuItem(c.lj.fqn());
            // The handler awaits the purge, which runs on the thread pool, so the menu's UI thread
            // is not blocked.
            boost.Click += async (_, _) => await PurgeStandbyAsync();

            _boosterItem = new ToolStripMenuItem(c.lj.fqo());
            _boosterItem.Click += (_, _) => ToggleBooster();

            var exit = new ToolStripMenuItem(c.lj.fqp());
            exit.Click += (_, _) => App.ExitApp();

            menu.Items.AddRange(new ToolStripItem[]
            {
                open, new ToolStripSeparator(), boost, _boosterItem,
                new ToolStripSeparator(), exit
            });
            // Gives every entry, separators included, the same light text color and padding.
            foreach (ToolStripItem entry in menu.Items)
            {
                entry.ForeColor = System.Drawing.Color.FromArgb(238, 241, 247);
                entry.Padding = new System.Windows.Forms.Padding(6, 5, 6, 5);
            }

            // Refreshing on Opening keeps the booster label in step with settings changed
            // elsewhere, not only through this menu.
            menu.Opening += (_, _) => RefreshBoosterItem();

            _icon = new NotifyIcon
            {
                Icon = icon,
                Text = c.lj.fqq(),
                ContextMenuStrip = menu,
                Visible = true
            };
            _icon.MouseClick += (_, args) =>
            {
                // Click stânga: deschide aplicația.
                if (args.Button == MouseButtons.Left) App.ShowMainWindow();
            };

            // Sets the booster label before the menu is first opened.
            RefreshBoosterItem();
            // Eticheta cu jocul detectat (actualizată la change-ul de stare al boosterului).
            GameBoostService.StateChanged += () =>
            {
                // When Application.Current is null, for example during shutdown, the update is
                // skipped.
                if (Application.Current is not { } current) return;
                current.Dispatcher.BeginInvoke(RefreshTrayText);
            };
        }
        catch (Exception exception)
        {
            Logger.Warn(c.lj.fqr(), exception);
        }
    }

    private static void RefreshBoosterItem()
    {
        if (_boosterItem == null) return;
        var enabled = SettingsManager.Current.GameBoosterEnabled;
        _boosterItem.Text = enabled ? c.lj.fqs() : c.lj.fqt();
        _boosterItem.Checked = enabled;
    }

    /// <summary>Eticheta din tray cu jocul detectat, tăiată la 120 de caractere.</summary>
    private static void RefreshTrayText()
    {
        if (_icon == null) return;
        var game = GameDetector.Current;
        var text = game != null ? c.lj.fqv() + Path.GetFileNameWithoutExtension(game.ExeName) : c.lj.fqu();
        // NotifyIcon throws on text of 128 characters or more, so longer labels are cut to their
        // first 120.
        _icon.Text = text.Length > 120 ? text[..120] : text;
    }

    private static void ToggleBooster()
    {
        var settings = SettingsManager.Current;
        // The new value is saved before listeners are notified, so handlers reading settings see
        // the new state.
        settings.GameBoosterEnabled = !settings.GameBoosterEnabled;
        SettingsManager.Save();
        // Turning the booster off also ends any game session in progress.
        if (!settings.GameBoosterEnabled)
            GameDetector.EndSession();
        GameBoostService.NotifyStateChanged();
        Logger.Info(c.lj.fqw() + (settings.GameBoosterEnabled ? c.lj.fqy() : c.lj.fqx()) + c.lj.fqz());
        ShowBalloon(c.lj.fqo(), settings.GameBoosterEnabled ? c.lj.fra() : c.lj.frb());
    }

    /// <summary>
    /// Golește lista standby a memoriei pe un fir de fundal și anunță rezultatul printr-un balon.
    /// </summary>
    private static async Task PurgeStandbyAsync()
    {
        // The purge runs on a background thread; its success flag picks the balloon title and its
        // message is shown unchanged.
        var (success, mbFreed, message) = await System.Threading.Tasks.Task.Run(
            () => LanriVio.Core.Gaming.MemoryCleaner.PurgeStandby(c.lj.frc()));
        ShowBalloon(success ? c.lj.frd() : c.lj.fre(), message);
    }

    public static void ShowBalloon(string title, string text)
    {
        try
        {
            // The balloon shows for 3500 ms; the null-conditional call does nothing when there is
            // no icon.
            _icon?.ShowBalloonTip(3500, title, text, ToolTipIcon.None);
        }
        catch { /* baloanele nu sunt vitale */ }
    }
    public static void Dispose()
    {
        if (_icon == null) return;
        // Hiding before disposing removes the icon from the notification area at once.
        _icon.Visible = false;
        _icon.Dispose();
        _icon = null;
    }
    private sealed class TraySignalRenderer : ToolStripProfessionalRenderer
    {
        public TraySignalRenderer() : base(new SignalColors())
        {
            RoundedEdges = true;
        }

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            e.TextColor = e.Item.Enabled ? System.Drawing.Color.FromArgb(238, 241, 247) : System.Drawing.Color.Gray;
            base.OnRenderItemText(e);
        }

        /// <summary>
        /// Leaving this empty suppresses the check mark, so the booster state shows only through
        /// the item's text.
        /// </summary>
        protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e)
        {
            // Nu se desenează bifa.
        }
    }

    private sealed class SignalColors : ProfessionalColorTable
    {
        private static readonly System.Drawing.Color DarkBackground = System.Drawing.Color.FromArgb(24, 29, 39);
        /// <summary>
        /// An alpha of 60 out of 255 makes the orange selection highlight translucent over the dark
        /// background.
        /// </summary>
        private static readonly System.Drawing.Color SignalSelection = System.Drawing.Color.FromArgb(60, 255, 90, 31);
        private static readonly System.Drawing.Color SeparatorTone = System.Drawing.Color.FromArgb(45, 52, 70);

        public override System.Drawing.Color ToolStripDropDownBackground => DarkBackground;
        public override System.Drawing.Color MenuBorder => SeparatorTone;
        public override System.Drawing.Color MenuItemBorder => System.Drawing.Color.FromArgb(255, 90, 31);
        public override System.Drawing.Color MenuItemSelected => SignalSelection;
        public override System.Drawing.Color MenuItemSelectedGradientBegin => SignalSelection;
        public override System.Drawing.Color MenuItemSelectedGradientEnd => SignalSelection;
        public override System.Drawing.Color ImageMarginGradientBegin => DarkBackground;
        public override System.Drawing.Color ImageMarginGradientMiddle => DarkBackground;
        public override System.Drawing.Color ImageMarginGradientEnd => DarkBackground;
        public override System.Drawing.Color SeparatorDark => SeparatorTone;
        public override System.Drawing.Color SeparatorLight => DarkBackground;
    }
}
