using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Launcher.Core;

/// <summary>
/// LaunchModeChoice is stored under the JSON name LaunchMode. The computed LaunchMode and the
/// ExternalPath alias are ignored by the serializer, so each value is written once.
/// </summary>
public sealed class LauncherSettings
{
    public string? ClientPath { get; set; }
    public string Language { get; set; } = "en";
    public ConnectionMode Connection { get; set; } = ConnectionMode.None;

    /// <summary>The external connection helper path; see <see cref="LauncherSettings.ExternalPath"/>.</summary>
    public string? ExternalPatcherPath { get; set; }

    /// <summary>Space-separated arguments passed to the external helper.</summary>
    public string? ExternalArgs { get; set; }

    /// <summary>The stored launch mode, or null when none was ever chosen.</summary>
    [JsonPropertyName("LaunchMode")]
    public LaunchMode? LaunchModeChoice { get; set; }

    /// <summary>
    /// The effective launch mode. Without a stored choice it follows <see cref="Connection"/>;
    /// setting it keeps <see cref="Connection"/> in step.
    /// </summary>
    [JsonIgnore]
    public LaunchMode LaunchMode
    {
        get
        {
            var choice = LaunchModeChoice;
            // Settings saved before a launch mode existed map External to External and everything
            // else to Auto.
            if (!choice.HasValue)
                return Connection == ConnectionMode.External ? LaunchMode.External : LaunchMode.Auto;
            return choice.Value;
        }
        set
        {
            LaunchModeChoice = value;
            // Any mode other than External sets Connection to None, so both properties always
            // agree after a set.
            Connection = value == LaunchMode.External ? ConnectionMode.External : ConnectionMode.None;
        }
    }

    [JsonIgnore]
    public string? ExternalPath
    {
        get => ExternalPatcherPath;
        set => ExternalPatcherPath = value;
    }
}

/// <summary>Reads and writes <see cref="LauncherSettings"/> as JSON in a per-user folder.</summary>
public sealed class SettingsStore
{
    public const string FileName = "settings.json";

    /// <summary>
    /// Enums are written as names. A name that no longer exists makes Load fall back to defaults.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly string _dir;

    public SettingsStore(string dir)
    {
        _dir = dir;
    }

    public string Path => System.IO.Path.Combine(_dir, FileName);

    public static SettingsStore Default()
    {
        var baseDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        // When no roaming application data folder is reported, settings go under the profile's
        // .config folder.
        if (string.IsNullOrEmpty(baseDir))
            baseDir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config");
        return new SettingsStore(System.IO.Path.Combine(baseDir, "RealmLauncher"));
    }

    /// <summary>
    /// Never throws. A missing, unreadable or invalid file, or a literal JSON null, all give fresh
    /// defaults.
    /// </summary>
    public LauncherSettings Load()
    {
        try
        {
            if (!File.Exists(Path))
                return new LauncherSettings();
            return JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(Path), Json) ?? new LauncherSettings();
        }
        catch
        {
            return new LauncherSettings();
        }
    }

    /// <summary>
    /// Unlike Load, I/O errors propagate. The file is written as UTF-8 without a byte order mark.
    /// </summary>
    public void Save(LauncherSettings settings)
    {
        Directory.CreateDirectory(_dir);
        File.WriteAllText(Path, JsonSerializer.Serialize(settings, Json), new UTF8Encoding(false));
    }
}
