using System;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Launcher.App.Infrastructure;
using Launcher.Core;

namespace Launcher.App.ViewModels;

/// <summary>Launch-settings popover. It is opened and closed through its own commands.
///
/// Its dependencies are injected rather than read back from <see cref="AppViewModel"/>.
/// It needs the install to derive its default folder, the manifest's launch block to
/// verify a server's own tool, and a way to route the confirmation through the status
/// line.</summary>
public sealed class LaunchSettingsViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Install and manifest are read through delegates at each use, so Open and Browse see the
    /// current values rather than those present at construction.
    /// </summary>
    private readonly AppViewModel _app;
    private readonly Func<ClientInstall> _install;
    private readonly Func<ClientManifest> _manifest;
    private readonly Action<LocText> _saved;

    private bool _isOpen;
    private LaunchMode _mode;
    private string _path = "";
    private string _args = "";
    private LocText? _error;
    private ManifestToolCheck _tool = new(false, null, null, default);

    public LaunchSettingsViewModel(
        AppViewModel app,
        Func<ClientInstall> install,
        Func<ClientManifest> manifest,
        Action<LocText> saved)
    {
        _app = app;
        _install = install;
        _manifest = manifest;
        _saved = saved;

        OpenCommand = new RelayCommand(Open);
        CloseCommand = new RelayCommand(() => IsOpen = false);
        BrowseCommand = new RelayCommand(Browse);
        // Save returns whether it persisted; the command discards that result.
        SaveCommand = new RelayCommand(() => Save());

        // Released in Dispose. Without that, the localizer keeps this instance alive.
        _app.Loc.LanguageChanged += OnLanguageChanged;
    }

    private Localizer Loc => _app.Loc;

    public IRelayCommand OpenCommand { get; }
    public IRelayCommand CloseCommand { get; }
    public IRelayCommand BrowseCommand { get; }
    public IRelayCommand SaveCommand { get; }

    public bool IsOpen { get => _isOpen; private set => SetProperty(ref _isOpen, value); }

    public LaunchMode Mode
    {
        get => _mode;
        set
        {
            // Only a real change clears the error and re-raises the three radio flags.
            // Re-selecting the same mode does neither.
            if (!SetProperty(ref _mode, value)) return;
            Error = null;
            OnPropertyChanged(nameof(IsAuto));
            OnPropertyChanged(nameof(IsDirect));
            OnPropertyChanged(nameof(IsExternal));
        }
    }

    // RadioButton two-way onto the enum: each choice gets an explicit side and
    // only `true` selects.
    public bool IsAuto
    {
        get => _mode == LaunchMode.Auto;
        set { if (value) Mode = LaunchMode.Auto; }
    }

    public bool IsDirect
    {
        get => _mode == LaunchMode.Direct;
        set { if (value) Mode = LaunchMode.Direct; }
    }

    public bool IsExternal
    {
        get => _mode == LaunchMode.External;
        set { if (value) Mode = LaunchMode.External; }
    }

    public string ExternalPath
    {
        get => _path;
        // Null becomes "", so Save and Browse can trim without a null check. Any edit clears a
        // pending error.
        set { if (SetProperty(ref _path, value ?? "")) Error = null; }
    }

    public string ExternalArgs
    {
        get => _args;
        set => SetProperty(ref _args, value ?? "");
    }

    /// <summary>Stored, not rendered, so <see cref="ErrorText"/> renders it again in
    /// the current language after a language change.</summary>
    public LocText? Error
    {
        get => _error;
        private set
        {
            // Raises even when the value is unchanged, unlike SetProperty, so the rendered text
            // always refreshes.
            _error = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(ErrorText));
            OnPropertyChanged(nameof(HasError));
        }
    }

    public string? ErrorText => Loc.Render(_error);
    public bool HasError => _error is not null;

    /// <summary>What a server names for this build, and whether the client
    /// trusts it.</summary>
    public ManifestToolCheck ServerTool => _tool;
    public bool HasServerTool => _tool.Named;

    public string ServerToolText
    {
        get
        {
            if (!_tool.Named) return Loc["launch_settings.server_tool_none"];
            return _tool.Verified
                ? Loc.Get("launch_settings.server_tool_ok", ("path", _tool.Path!))
                : Loc.Get(_tool.Rejection == ExternalRejection.Missing
                    ? "launch_settings.server_tool_missing"
                    : "launch_settings.server_tool_bad",
                    ("path", _tool.Path!));
        }
    }

    // ---- actions -------------------------------------------------------------

    /// <summary>Loads the current settings each time the popover opens: edited but
    /// unsaved values are discarded rather than carried into the next visit.</summary>
    public void Open()
    {
        var s = _app.Settings;
        // Fields are written directly to skip the setters' side effects. The single empty-name
        // notification below refreshes every binding at once.
        _mode = s.LaunchMode;
        _path = s.ExternalPath ?? "";
        _args = s.ExternalArgs ?? "";
        _error = null;

        try
        {
            // Either source may be null. Any failure counts as "no tool named", so the popover
            // still opens.
            _tool = LaunchModeResolver.CheckManifestTool(_manifest()?.Launch, _install()?.Root);
        }
        catch
        {
            _tool = new ManifestToolCheck(false, null, null, default);
        }

        IsOpen = true;
        OnPropertyChanged(string.Empty);
    }

    private void Browse()
    {
        // Default the picker to wherever this path already points, else the install:
        // a player re-pointing the choice should not start from the desktop.
        var current = _path.Trim();
        string? initial = null;
        try
        {
            // Only a fully qualified path seeds the picker. A relative one would resolve against
            // the working directory.
            if (current.Length > 0 && Path.IsPathFullyQualified(current))
                initial = Path.GetDirectoryName(current);
        }
        catch
        {
            initial = null;
        }
        initial ??= _install()?.Root;

        var picked = _app.Services.Platform.PickFile(
            Loc["launch_settings.picker_title"], Loc["launch_settings.picker_filter"], initial);
        if (picked is null) return;  // Cancel keeps the previous choice

        ExternalPath = picked;
        // Picking a program implies External mode, whatever was selected before.
        Mode = LaunchMode.External;
    }

    /// <returns>Whether the settings were persisted. A bad path refuses here, at the
    /// point of saving, rather than the launch failing later.</returns>
    public bool Save()
    {
        var path = _path.Trim();

        // No external path is only acceptable while the server names a trusted
        // tool: selecting External with an empty path means "use the server's".
        if (_mode == LaunchMode.External)
        {
            if (path.Length == 0 && !_tool.Verified)
            {
                Error = new LocText("launch_settings.path_required");
                return false;
            }

            // A non-empty path is validated even when the server's tool is trusted.
            if (path.Length > 0 && !IsUsableProgram(path))
            {
                Error = new LocText("launch_settings.path_invalid");
                return false;
            }
        }

        var s = _app.Settings;
        s.LaunchMode = _mode;
        // Empty path and blank args are stored as null, meaning "not set".
        s.ExternalPath = path.Length == 0 ? null : path;
        s.ExternalArgs = string.IsNullOrWhiteSpace(_args) ? null : _args.Trim();
        // Settings are persisted before the popover closes and the confirmation is reported.
        _app.SaveSettings();

        Error = null;
        IsOpen = false;
        _saved(new LocText("launch_settings.saved"));
        return true;
    }

    /// <summary>An absolute path naming an existing program, so the popover can
    /// explain a refusal in words instead of discovering it when the player next
    /// clicks Launch.</summary>
    public static bool IsUsableProgram(string path)
    {
        try
        {
            // For example, "C:\Tools\run.exe" passes if the file exists. "run.exe" fails as
            // relative, and "C:\Tools\run.bat" fails on the extension.
            return Path.IsPathFullyQualified(path)
                && path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                && File.Exists(path);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The refresh is posted through the platform rather than raised inside the event handler.
    /// </summary>
    private void OnLanguageChanged(object? sender, EventArgs e) => _app.Services.Platform.Post(() => OnPropertyChanged(string.Empty));

    public void Dispose() => _app.Loc.LanguageChanged -= OnLanguageChanged;
}
