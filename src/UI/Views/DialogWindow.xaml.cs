/*
 * Modal confirm or alert dialog. The constructor fills in the texts, and passing a null cancelText
 * leaves a single button. danger swaps in the Danger resources and a delete icon. Each button sets
 * DialogResult, which closes a dialog opened with ShowDialog and becomes its return value.
 */
using System.Windows;
using System.Windows.Input;
using Wpf.Ui.Controls;

namespace LanriVio.UI.Views
{
    public partial class DialogWindow : Window
    {
        public DialogWindow(string title, string message, string okText, string? cancelText, bool danger)
        {
            InitializeComponent();
            TitleText.Text = title;
            MessageText.Text = message;
            OkButton.Content = okText;

            if (cancelText == null)
            {
                CancelButton.Visibility = Visibility.Collapsed;
            }
            else
            {
                CancelButton.Content = cancelText;
            }

            if (danger)
            {
                // Each cast throws if the resource is missing or has another type.
                OkButton.Style = (Style)FindResource("DangerButton");
                IconPlate.Background = (System.Windows.Media.Brush)FindResource("DangerSoft");
                GlyphIcon.Foreground = (System.Windows.Media.Brush)FindResource("Danger");
                GlyphIcon.Symbol = SymbolRegular.Delete28;
            }

            // Lets the dialog be dragged from any point on its surface.
            MouseLeftButtonDown += Window_MouseLeftButtonDown;
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult throws unless the window was opened with ShowDialog.
            DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }
    }
}
