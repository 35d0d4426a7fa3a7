/*
 * Builds the shell window and applies the dark title bar once its native window handle exists.
 */
using System.Windows;
using Launcher.App.Infrastructure;

namespace Launcher.App.Views;

public partial class ShellWindow : Window
{
	public ShellWindow()
	{
		InitializeComponent();
		SourceInitialized += (_, _) => DarkTitleBar.Apply(this);
	}
}
