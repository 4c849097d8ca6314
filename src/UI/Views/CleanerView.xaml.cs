/*
 * Code-behind for the cleaner view; it only loads its XAML markup.
 */
using System.Windows.Controls;

namespace LanriVio.UI.Views
{
    public partial class CleanerView : UserControl
    {
        public CleanerView()
        {
            InitializeComponent();
        }
    }
}
