/*
 * Code-behind that only loads the language menu's markup.
 */
using System.Windows.Controls;

namespace Launcher.App.Views;

public partial class LanguageMenu : UserControl
{
	public LanguageMenu() => InitializeComponent();
}
