using System;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using Launcher.App.Infrastructure;
using Launcher.App.Services;
using Launcher.App.ViewModels;
using Launcher.App.Views;
using Velopack;

namespace Launcher.App;

/* Entry and shell lifecycle live here; services live in AppServices and view logic in the view models.
 *
 * Single-instance contract: Program.Main claims the named instance channel before the
 * application is built and holds it until the shell has exited. */
public partial class App : Application
{
	/* The loaded configuration; Program.Main supplies it. A null Config leaves OnStartup
	 * free to load one of its own. */
	public AppConfig? Config { get; init; }

	protected override void OnStartup(StartupEventArgs e)
	{
		base.OnStartup(e);
		// Hooked before the view model starts, so exceptions raised on the dispatcher during the
		// first bootstrap fetch and sign-in resume also reach the crash trail.
		DispatcherUnhandledException += OnUnhandled;

		AppViewModel viewModel = new(Composition.Create(Config ?? AppConfig.Load(AppContext.BaseDirectory)))
			{ AutoRefreshInterval = TimeSpan.FromSeconds(60) };
		ShellWindow window = new() { DataContext = viewModel };
		MainWindow = window;
		window.Show();
		// Not awaited: OnStartup returns with the window already showing, while the cache load,
		// bootstrap fetch and resume continue on the dispatcher.
		viewModel.StartAsync();
	}


	/* Raising the resident process to the user is part of the single-instance contract:
	 * a second start hands off here and then exits. Called on the dispatcher so the
	 * native calls in WindowActivation run on the shell thread. */
	public void ActivateMainWindow()
	{
		try
		{
			// Queued rather than waited on, so the caller hands off without blocking on the shell
			// thread.
			Dispatcher.BeginInvoke(() =>
			{
				if (MainWindow is { } shell) WindowActivation.BringToFront(new WpfActivationTarget(shell));
			});
		}
		catch
		{
		}
	}

	private static void OnUnhandled(object sender, DispatcherUnhandledExceptionEventArgs e)
	{
		try
		{
			/* The dotnet host is windowless, so a crash otherwise vanishes. Leave a trail. */
			string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
				"RealmLauncher");
			Directory.CreateDirectory(dir);
			File.AppendAllText(Path.Combine(dir, "launcher-errors.log"),
				$"{DateTime.UtcNow:O} {e.Exception.GetType().FullName}: {e.Exception.Message}{Environment.NewLine}");
		}
		catch
		{
		}

		// Marking it handled keeps the shell running after the exception instead of letting the
		// process terminate.
		e.Handled = true;
	}
}

public static class Program
{
	[STAThread]
	public static void Main(string[] args)
	{
		/* argv is owned by VelopackApp: Velopack lifecycle switches (install, updated,
		 * uninstall, firstrun) are machine-driven and must run first, quickly and headless.
		 * They are not user arguments and no other command-line convention exists to honor. */
		VelopackApp.Build().Run();

		AppConfig config = AppConfig.Load(AppContext.BaseDirectory);

		// Stays null until the App is built; the activation callback uses app?. so a second start
		// that arrives earlier is dropped.
		App app = null!;

		/* The channel stays claimed for the whole shell lifetime; releasing it on exit is what
		 * lets a later start win the single-instance race. */
		using NamedInstanceChannel ipc = new(SingleInstance.NameFor(config.PackId));

		// False means another copy holds the channel; this process exits without building any UI.
		if (!SingleInstance.Start(ipc, () => app?.ActivateMainWindow()))
		{
			return;
		}

		Localizer.Current = new Localizer("en");

		// Passing the loaded config means OnStartup does not load the configuration a second time.
		app = new App { Config = config };
		app.InitializeComponent();
		app.Run();
	}
}
