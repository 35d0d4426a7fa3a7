/*
 * Resolves UI strings by key from embedded JSON locale resources, which are parsed once per
 * language into a static cache shared by all instances. Get looks in the current language, then in
 * English, then returns the key itself. It then fills {name} fields from named arguments, with {{
 * and }} as literal braces. SetLanguage swaps the current table and raises PropertyChanged for
 * "Item[]" and then Language, so indexer bindings such as those made by TrExtension re-read their
 * text. LanguageChanged is raised last.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Launcher.App.Infrastructure;

/// <summary>
/// Looks up UI strings from the embedded locale files, falling back to English and then to the key.
/// </summary>
public sealed class Localizer : INotifyPropertyChanged
{
    public const string DefaultLanguage = "en";

    /// <summary>
    /// Escaped braces are tried first, so "{{name}}" yields "{name}" rather than a field. Only
    /// identifier names match, so "{0}" or "{a b}" stay as plain text.
    /// </summary>
    private static readonly Regex Field =
        new(@"\{\{|\}\}|\{([A-Za-z_][A-Za-z0-9_]*)\}", RegexOptions.Compiled);

    /// <summary>
    /// Keyed by the language code as passed and guarded by the lock in LoadEmbedded.
    /// </summary>
    private static readonly Dictionary<string, IReadOnlyDictionary<string, string>> Cache = new();

    public static readonly IReadOnlyList<LanguageOption> Languages = new LanguageOption[]
    {
        new LanguageOption("en", "English"),
        new LanguageOption("de", "Deutsch"),
        new LanguageOption("fr", "Français"),
        new LanguageOption("es", "Español"),
        new LanguageOption("pl", "Polski"),
        new LanguageOption("it", "Italiano"),
        new LanguageOption("pt", "Português"),
    };

    /// <summary>
    /// TrExtension captures whichever instance is here when its binding is built, so replacing
    /// Current later does not move existing bindings.
    /// </summary>
    public static Localizer Current { get; set; } = new Localizer("en");

    private IReadOnlyDictionary<string, string> _strings;
    private readonly IReadOnlyDictionary<string, string> _en;

    /// <summary>
    /// English is loaded first as the fallback table; an unknown language normalizes to "en" and so
    /// shares that same cached map.
    /// </summary>
    public Localizer(string language = "en")
    {
        _en = LoadEmbedded(DefaultLanguage);
        Language = Normalize(language);
        _strings = LoadEmbedded(Language);
    }

    public string Language { get; private set; }

    public CultureInfo Culture => CultureInfo.GetCultureInfo(Language);

    public event EventHandler? LanguageChanged;
    public event PropertyChangedEventHandler? PropertyChanged;

    public string this[string key] => Get(key);

    /// <summary>
    /// Examples: " DE-at " gives "de", "pt_BR" gives "pt", "zh" gives "en", and null or blank gives
    /// "en".
    /// </summary>
    public static string Normalize(string? lang)
    {
        if (string.IsNullOrWhiteSpace(lang)) return DefaultLanguage;
        var code = lang.Trim().ToLowerInvariant().Split('-', '_')[0];
        return Languages.Any(l => l.Code == code) ? code : DefaultLanguage;
    }

    public void SetLanguage(string? lang)
    {
        var code = Normalize(lang);
        // A request that normalizes to the current code, such as "de-CH" while on "de", raises no
        // events.
        if (code == Language) return;
        Language = code;
        _strings = LoadEmbedded(code);
        // "Item[]" is the property name WPF watches for indexer bindings, so every "[key]" binding
        // refreshes.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Language)));
        LanguageChanged?.Invoke(this, EventArgs.Empty);
    }

    public string Get(string key, params (string Name, object? Value)[] args)
    {
        // An empty local string falls through to English, but an empty English string is returned
        // as is. A key missing from both tables comes back unchanged.
        var text = _strings.TryGetValue(key, out var local) && !string.IsNullOrEmpty(local)
            ? local
            : _en.TryGetValue(key, out var fallback) ? fallback : key;

        // Braces in the text still need the regex pass even without arguments, so that "{{"
        // becomes "{".
        if (args.Length == 0 && !text.Contains('{') && !text.Contains('}')) return text;

        return Field.Replace(text, m =>
        {
            if (m.Value == "{{") return "{";
            if (m.Value == "}}") return "}";
            var field = m.Groups[1].Value;
            foreach (var (name, value) in args)
            {
                if (name != field) continue;
                // The first argument with a matching name wins. Nested LocText renders with this
                // localizer, and IFormattable values use Culture, so 1234.5 under "de" renders as
                // "1234,5".
                return value switch
                {
                    null => "",
                    LocText loc => loc.Render(this),
                    IFormattable formattable => formattable.ToString(null, Culture),
                    _ => value.ToString() ?? "",
                };
            }
            // An unknown field name is left in the output literally, braces included.
            return m.Value;
        });
    }

    public string Render(LocText? text) => text is not null ? text.Render(this) : "";

    public static string ResourceName(string lang) => "Locales." + lang + ".json";

    /// <summary>
    /// Strips the prefix and suffix that ResourceName adds, so "Locales.de.json" lists as "de".
    /// </summary>
    public static IReadOnlyList<string> EmbeddedLanguages()
    {
        const string prefix = "Locales.";
        const string suffix = ".json";
        return typeof(Localizer).Assembly.GetManifestResourceNames()
            .Where(n => n.StartsWith(prefix, StringComparison.Ordinal) && n.EndsWith(suffix, StringComparison.Ordinal))
            .Select(n => n[prefix.Length..^suffix.Length])
            .OrderBy(n => n, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// The lock makes concurrent first loads parse only once. Non-string JSON values are skipped,
    /// and a repeated key keeps its last value.
    /// </summary>
    public static IReadOnlyDictionary<string, string> LoadEmbedded(string lang)
    {
        lock (Cache)
        {
            if (Cache.TryGetValue(lang, out var cached)) return cached;

            var map = new Dictionary<string, string>(StringComparer.Ordinal);
            using (var stream = typeof(Localizer).Assembly.GetManifestResourceStream(ResourceName(lang)))
            {
                if (stream is not null)
                {
                    using var doc = JsonDocument.Parse(stream);
                    foreach (var prop in doc.RootElement.EnumerateObject())
                    {
                        if (prop.Value.ValueKind == JsonValueKind.String)
                            map[prop.Name] = prop.Value.GetString() ?? "";
                    }
                }
            }

            // A missing resource is cached as an empty map, so it is never looked up again. A
            // parse exception leaves nothing cached.
            Cache[lang] = map;
            return map;
        }
    }
}
