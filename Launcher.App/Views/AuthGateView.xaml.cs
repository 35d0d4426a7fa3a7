/*
 * Code-behind for the sign-in screen. It focuses the email box on load and keeps the PasswordBox
 * and the view model's Password in step, re-subscribing whenever the DataContext changes.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Launcher.App.ViewModels;

namespace Launcher.App.Views;

public partial class AuthGateView : UserControl
{
	private AuthGateViewModel? _vm;

	public AuthGateView()
	{
		InitializeComponent();
		DataContextChanged += OnDataContextChanged;
		Loaded += (_, _) => EmailBox.Focus();
	}

	private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
	{
		// Unsubscribing first stops a replaced view model from still pushing values here.
		if (_vm is not null) _vm.PropertyChanged -= OnVmChanged;
		_vm = DataContext as AuthGateViewModel;

		/* PasswordBox.Password cannot be bound, so the password is synced by hand in both directions. */
		if (_vm is not null) _vm.PropertyChanged += OnVmChanged;
	}

	private void OnVmChanged(object? sender, PropertyChangedEventArgs e)
	{
		// An empty or null name means every property changed, as RefreshAll raises. The inequality
		// checks in both handlers stop each write from echoing back.
		if (_vm is not null && (e.PropertyName is nameof(AuthGateViewModel.Password) or "" or null)
			&& PasswordInput.Password != _vm.Password)
			PasswordInput.Password = _vm.Password;
	}

	private void OnPasswordChanged(object sender, RoutedEventArgs e)
	{
		if (_vm is not null && _vm.Password != PasswordInput.Password) _vm.Password = PasswordInput.Password;
	}
}
