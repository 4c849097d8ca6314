/*
 * Code-behind for a WPF user control; its interface is declared in XAML.
 */
using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media.Animation;

namespace LanriVio.UI.Views;

public partial class SettingsView : UserControl
{
	public SettingsView()
	{
		// Instantiates the XAML elements and wires up their named references.
		InitializeComponent();
	}
}
