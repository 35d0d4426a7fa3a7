/*
 * Code-behind that only loads the main screen's markup.
 */
using System.Windows.Controls;

namespace Launcher.App.Views;

public partial class MainView : UserControl
{
	public MainView() => InitializeComponent();
}
