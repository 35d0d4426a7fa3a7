/*
 * Drives the sign-in screen. It holds the email, password, busy and error state, and exposes
 * commands whose availability follows the shared AppViewModel's portal, offline and bootstrap
 * state. Signing in calls the auth service, clears the password and hands off to the main screen,
 * and any failure becomes a localized error. Language changes and AppViewModel's Bootstrap and
 * IsOffline notifications make it re-raise all its properties and command states. Dispose removes
 * both subscriptions, and AppViewModel calls it when this screen leaves the shell.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using Launcher.App.Infrastructure;
using Launcher.App.State;

namespace Launcher.App.ViewModels;

public sealed class AuthGateViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject, IDisposable
{
	private readonly AppViewModel _app;
	private string _email = "";
	private string _password = "";
	private bool _isBusy;
	private bool _isPasswordVisible;
	/// <summary>
	/// A message passed to ShowGate is the screen's first error.
	/// </summary>
	private LocText? _error;

	public AuthGateViewModel(AppViewModel app, LocText? message = null)
	{
		_app = app;
		_error = message;

		SignInCommand = new AsyncRelayCommand(SignInAsync, () => CanSignIn);
		TogglePasswordCommand = new RelayCommand(() => IsPasswordVisible = !IsPasswordVisible);
		// CanExecute is only re-checked on NotifyCanExecuteChanged, which RefreshAll raises when
		// the bootstrap changes, and that predicate guards the null-forgiving URL.
		CreateAccountCommand = new RelayCommand(() => _app.Services.Platform.OpenUrl(RegisterUrl!),
			() => RegisterUrl is not null);
		ForgotPasswordCommand = new RelayCommand(() => _app.Services.Platform.OpenUrl(ResetUrl!),
			() => ResetUrl is not null);
		// Going on offline needs a cached or fetched bootstrap, and either an unreachable portal
		// or none configured.
		ContinueOfflineCommand = new AsyncRelayCommand(() => _app.ShowMainAsync(),
			() => CanContinueOffline);
		RetryCommand = new AsyncRelayCommand(RetryAsync, () => IsOffline && _app.HasPortal);
		SetLanguageCommand = new AsyncRelayCommand<string>(code => _app.ChangeLanguageAsync(code!));

		_app.Loc.LanguageChanged += OnRefresh;
		_app.PropertyChanged += OnAppChanged;
	}

	public IAsyncRelayCommand SignInCommand { get; }
	public IRelayCommand TogglePasswordCommand { get; }
	public IRelayCommand CreateAccountCommand { get; }
	public IRelayCommand ForgotPasswordCommand { get; }
	public IAsyncRelayCommand ContinueOfflineCommand { get; }
	public IAsyncRelayCommand RetryCommand { get; }
	public IAsyncRelayCommand<string> SetLanguageCommand { get; }

	public AppViewModel App => _app;

	public string Email
	{
		get => _email;
		set
		{
			// A null from the binding is stored as empty, so CanSignIn never reads a null string.
			if (SetProperty(ref _email, value ?? "")) SignInCommand.NotifyCanExecuteChanged();
		}
	}

	public string Password
	{
		get => _password;
		set
		{
			if (SetProperty(ref _password, value ?? "")) SignInCommand.NotifyCanExecuteChanged();
		}
	}

	public bool IsPasswordVisible
	{
		get => _isPasswordVisible;
		set => SetProperty(ref _isPasswordVisible, value);
	}

	public bool IsBusy
	{
		get => _isBusy;
		private set
		{
			if (SetProperty(ref _isBusy, value))
			{
				OnPropertyChanged(nameof(SignInLabel));
				SignInCommand.NotifyCanExecuteChanged();
			}
		}
	}

	public LocText? Error
	{
		get => _error;
		private set
		{
			_error = value;
			OnPropertyChanged(nameof(Error));
			OnPropertyChanged(nameof(ErrorText));
			OnPropertyChanged(nameof(HasError));
		}
	}

	public string? ErrorText => _app.Loc.Render(_error);

	public bool HasError => _error is not null;

	/// <summary>
	/// A whitespace-only email such as "  " fails this check, but a single-character password
	/// passes, since the password is neither trimmed nor checked further.
	/// </summary>
	public bool CanSignIn => !IsBusy && _app.HasPortal && !string.IsNullOrWhiteSpace(Email) && Password.Length > 0;

	public string SignInLabel => _app.Loc[IsBusy ? "gate.signing_in" : "gate.sign_in"];

	public bool IsOffline => _app.IsOffline;

	public bool NotConfigured => !_app.HasPortal;

	public bool CanContinueOffline => _app.Bootstrap is not null && (_app.IsOffline || !_app.HasPortal);

	public string SiteName => _app.Bootstrap?.SiteName ?? "";

	public string VersionText => _app.Loc.Get("gate.version", ("version", _app.Services.LauncherVersion));

	public string Language => _app.Loc.Language;

	public IReadOnlyList<LanguageItem> LanguageItems => _app.LanguageItems;

	public string LanguageBadge => _app.LanguageBadge;

	private string? RegisterUrl => NonEmpty(_app.Bootstrap?.Links?.Register);

	private string? ResetUrl => NonEmpty(_app.Bootstrap?.Links?.Reset);

	private async Task SignInAsync()
	{
		// This is a second guard beside CanSignIn, in case the method is entered while a sign-in
		// is still running.
		if (IsBusy) return;

		IsBusy = true;
		Error = null;

		try
		{
			// The email is trimmed, but the password is sent exactly as typed.
			await _app.Services.Auth.LoginAsync(Email.Trim(), Password, _app.Loc.Language);
			// The password is cleared before leaving the screen, and the view pushes the empty
			// value back into its PasswordBox.
			Password = "";
			await _app.ShowMainAsync();
		}
		catch (Exception exception)
		{
			// Any exception is mapped here, including one from ShowMainAsync, and is shown as a
			// localized message on the gate.
			Error = AuthErrorMapper.Map(exception);
		}
		finally
		{
			IsBusy = false;
		}
	}

	private async Task RetryAsync()
	{
		await _app.RefreshBootstrapAsync();
		// The error is cleared only when the refresh reached the portal, so a retry that stays
		// offline keeps its message.
		if (!_app.IsOffline) Error = null;
	}

	private void OnRefresh(object? sender, EventArgs e) => RefreshAll();

	private void OnAppChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
	{
		if (e.PropertyName is nameof(AppViewModel.Bootstrap) or nameof(AppViewModel.IsOffline))
			RefreshAll();
	}

	private void RefreshAll()
	{
		// An empty property name tells bindings that every property changed, which covers values
		// derived from the app such as SiteName and LanguageItems.
		OnPropertyChanged(string.Empty);
		CreateAccountCommand.NotifyCanExecuteChanged();
		ForgotPasswordCommand.NotifyCanExecuteChanged();
		ContinueOfflineCommand.NotifyCanExecuteChanged();
		RetryCommand.NotifyCanExecuteChanged();
		SignInCommand.NotifyCanExecuteChanged();
	}

	private static string? NonEmpty(string? s) => string.IsNullOrWhiteSpace(s) ? null : s;

	public void Dispose()
	{
		_app.Loc.LanguageChanged -= OnRefresh;
		_app.PropertyChanged -= OnAppChanged;
	}
}
