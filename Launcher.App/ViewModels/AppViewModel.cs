using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Launcher.App.Infrastructure;
using Launcher.App.Services;
using Launcher.Core;

namespace Launcher.App.ViewModels;

/* Owns the shell: which screen is showing, the cached bootstrap, and language state. */
public sealed class AppViewModel : ObservableObject
{
	private ObservableObject _current;
	private Bootstrap? _bootstrap;
	private bool _isOffline;

	public AppViewModel(AppServices services)
	{
		Services = services;
		Settings = services.Settings.Load();
		// The saved code goes through Normalize before reaching the localizer, so the settings and
		// the localizer hold the same code.
		Settings.Language = Localizer.Normalize(Settings.Language);
		Loc.SetLanguage(Settings.Language);
		// Every language-dependent property is re-raised so bound text re-reads the new language.
		Loc.LanguageChanged += (_, _) =>
		{
			OnPropertyChanged(nameof(Title));
			OnPropertyChanged(nameof(Language));
			OnPropertyChanged(nameof(LanguageItems));
			OnPropertyChanged(nameof(LanguageBadge));
		};
		// Placeholder screen until StartAsync chooses between the gate and the main screen.
		_current = new LoadingViewModel();
	}

	public AppServices Services { get; }

	public Localizer Loc => Services.Localizer;

	public LauncherSettings Settings { get; }

	/* Null disables the periodic bootstrap refresh. */
	public TimeSpan? AutoRefreshInterval { get; init; }

	public ObservableObject Current
	{
		get => _current;
		private set
		{
			ObservableObject old = _current;
			// SetProperty returns false for the same instance, so reassigning the current screen
			// never disposes it.
			if (SetProperty(ref _current, value))
				/* A screen that leaves the shell is disposed, so its subscriptions end and a
				 * no-longer-current screen cannot keep acting on shared state. */
				(old as IDisposable)?.Dispose();
		}
	}

	public Bootstrap? Bootstrap
	{
		get => _bootstrap;
		private set
		{
			// No equality check: every assignment notifies, including reassigning the same cached
			// object after a failed refresh.
			_bootstrap = value;
			OnPropertyChanged(nameof(Bootstrap));
			OnPropertyChanged(nameof(Title));
			BootstrapChanged?.Invoke(this, EventArgs.Empty);
		}
	}

	public event EventHandler? BootstrapChanged;

	/* The initialization of the main screen, observable so a caller can wait on its end. */
	public Task MainInitialization { get; private set; } = Task.CompletedTask;

	public bool IsOffline
	{
		get => _isOffline;
		private set => SetProperty(ref _isOffline, value);
	}

	/* A launcher without a portal cannot authenticate; it must still run its packaged game. */
	public bool HasPortal => Services.Config.IsConfigured;

	public string Language => Loc.Language;

	public IReadOnlyList<LanguageOption> Languages => Localizer.Languages;

	public IReadOnlyList<LanguageItem> LanguageItems =>
		Localizer.Languages.Select(l => new LanguageItem(l.Code, l.NativeName, l.Code == Loc.Language)).ToList();

	public string LanguageBadge => Loc.Language.ToUpperInvariant();

	/* Generic title until a bootstrap names the site; a loaded bootstrap owns the title from then on. */
	public string Title =>
		Bootstrap?.SiteName is { Length: > 0 } site ? Loc.Get("app.title_site", ("site", site)) : Loc["app.title"];

	public async Task StartAsync()
	{
		// The cached bootstrap is shown first so the window has site data before the network
		// answers.
		Bootstrap? cached = SafeLoadCache();
		if (cached is not null) Bootstrap = cached;

		await RefreshBootstrapAsync();

		bool resumed = false;
		// Without a portal no resume is tried; a throwing resume counts as not resumed, and both
		// lead to the gate.
		if (HasPortal)
			try
			{
				resumed = await Services.Auth.TryResumeAsync(Loc.Language);
			}
			catch
			{
				resumed = false;
			}

		if (resumed) await ShowMainAsync();
		else ShowGate();
	}

	public async Task<bool> RefreshBootstrapAsync(CancellationToken ct = default)
	{
		try
		{
			Bootstrap result = await Services.Api.GetBootstrapAsync(Loc.Language, ct);
			try
			{
				// A failed cache write must not turn a successful fetch into offline mode.
				Services.Cache.Save(result);
			}
			catch
			{
			}

			IsOffline = false;
			Bootstrap = result;
			return true;
		}
		catch (OperationCanceledException) when (ct.IsCancellationRequested)
		{
			throw;
		}
		catch
		{
			/* An unreachable portal is an ordinary startup state, not a failure. */
			Bootstrap? cached = Bootstrap ?? SafeLoadCache();
			IsOffline = true;
			Bootstrap = cached;
			return false;
		}
	}

	public async Task ChangeLanguageAsync(string code)
	{
		string normalized = Localizer.Normalize(code);
		// Picking the current language returns early, with no settings save and no refetch.
		if (normalized == Loc.Language) return;

		// The language is set before the refetch because RefreshBootstrapAsync requests content in
		// Loc.Language.
		Loc.SetLanguage(normalized);
		Settings.Language = normalized;
		SaveSettings();

		/* Refetch the bootstrap so its content follows the new language. */
		await RefreshBootstrapAsync();
	}

	public void SaveSettings()
	{
		try
		{
			Services.Settings.Save(Settings);
		}
		catch
		{
		}
	}

	public void ShowGate(LocText? message = null) => Current = new AuthGateViewModel(this, message);

	public Task ShowMainAsync()
	{
		MainViewModel main = new(this);
		Current = main;
		// The auto-refresh starts before initialization, independent of whether InitializeAsync
		// succeeds.
		if (AutoRefreshInterval is { } interval) main.StartAutoRefresh(interval);
		/* Fire-and-track, not fire-and-forget: the Task tells a caller when the main
		 * screen's initialization has finished. */
		MainInitialization = main.InitializeAsync();
		return MainInitialization;
	}

	public async Task SignOutAsync()
	{
		try
		{
			await Services.Auth.LogoutAsync();
		}
		catch
		{
		}

		// The gate is shown even when logout throws.
		ShowGate();
	}

	private Bootstrap? SafeLoadCache()
	{
		try
		{
			return Services.Cache.Load();
		}
		catch
		{
			return null;
		}
	}
}

public sealed record LanguageItem(string Code, string NativeName, bool IsCurrent);

public sealed class LoadingViewModel : ObservableObject;
