using System.Text.Json;
using System.Text.RegularExpressions;

namespace Launcher.Core;

/// <summary>
/// String table with English fallback.
///
/// Behaviour:
///   - keys override themselves when no language maps them (Get returns the key)
///   - English fills any key the active language omitted or left empty
///   - {name} and {name:format} fields are replaced, {{ }} escape braces
///   - an unknown {field} is left intact, never thrown on, so a missing argument
///     shows up as visible text rather than as a crash
///   - a missing or malformed locale file is treated as empty, not fatal
/// </summary>
public sealed class Localization
{
    /// <summary>
    /// The escapes come first in the pattern, so {{name}} becomes {name} instead of being read as a
    /// field. A :format part is matched but dropped: {n:D2} with n = "5" gives 5, since arguments
    /// are already strings.
    /// </summary>
    private static readonly Regex Field = new(
        @"\{\{|\}\}|\{([A-Za-z_][A-Za-z0-9_]*)(?::[^{}]*)?\}",
        RegexOptions.Compiled);

    private readonly IReadOnlyDictionary<string, string> _lang;
    private readonly IReadOnlyDictionary<string, string> _en;

    /// <summary>The language that was requested at load.</summary>
    public string Language { get; }

    private Localization(string lang, IReadOnlyDictionary<string, string> langStrings,
                         IReadOnlyDictionary<string, string> en)
    {
        Language = lang;
        _lang = langStrings;
        _en = en;
    }

    /// <summary>
    /// Load the active language and English from <paramref name="localesDir"/>.
    /// </summary>
    public static Localization Load(string localesDir, string lang)
    {
        var en = ReadFile(Path.Combine(localesDir, "en.json"));
        // For "en" both tables are the same dictionary, so the English file is read only once.
        var active = lang == "en" ? en : ReadFile(Path.Combine(localesDir, lang + ".json"));
        return new Localization(lang, active, en);
    }

    public string Get(string key, IReadOnlyDictionary<string, string>? args = null)
    {
        // An empty string in the active language falls back to English. An empty English value is
        // returned as it is.
        var template = _lang.TryGetValue(key, out var v) && !string.IsNullOrEmpty(v)
            ? v
            : _en.TryGetValue(key, out var fb) ? fb : key;
        return Format(template, args);
    }

    /// <summary>
    /// True even when the only value for the key is empty.
    /// </summary>
    public bool Has(string key) => _lang.ContainsKey(key) || _en.ContainsKey(key);

    private static string Format(string template, IReadOnlyDictionary<string, string>? args)
    {
        return Field.Replace(template, m =>
        {
            if (m.Value == "{{") return "{";
            if (m.Value == "}}") return "}";
            var name = m.Groups[1].Value;
            // An unknown or unsupplied field is returned exactly as matched, format part included.
            return args != null && args.TryGetValue(name, out var arg) ? arg : m.Value;
        });
    }

    private static IReadOnlyDictionary<string, string> ReadFile(string path)
    {
        try
        {
            if (!File.Exists(path)) return new Dictionary<string, string>();
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            // Keys are case-sensitive. Values that are not strings are skipped, and a root that is
            // not an object throws into the catch, giving an empty table.
            var d = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var prop in doc.RootElement.EnumerateObject())
            {
                if (prop.Value.ValueKind == JsonValueKind.String)
                    d[prop.Name] = prop.Value.GetString() ?? "";
            }
            return d;
        }
        catch
        {
            return new Dictionary<string, string>();
        }
    }
}
