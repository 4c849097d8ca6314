/*
 * Code-behind for the app installer view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace LanriVio.UI.Views
{
    public partial class AppInstallerView : UserControl
    {
        public AppInstallerView()
        {
            InitializeComponent();
        }
    }
}
