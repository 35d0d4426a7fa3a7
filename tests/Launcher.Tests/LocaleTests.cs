/*
 * Checks that every language the launcher lists ships an embedded table with exactly the English
 * keys. Each translation must also keep the same set of named placeholders as its English text.
 */
using System.Text.RegularExpressions;
using Launcher.App.Infrastructure;

namespace Launcher.Tests;

/// <summary>The launcher's locale tables against English.</summary>
public class LocaleTests
{
    /// <summary>
    /// Matches escaped braces before names so they capture nothing: in "{{x}} {count}" only count
    /// is captured.
    /// </summary>
    private static readonly Regex Field = new(@"\{\{|\}\}|\{([A-Za-z_][A-Za-z0-9_]*)\}");

    [Fact]
    public void Every_language_has_the_english_keys_and_keeps_their_fields()
    {
        Assert.Equal(Localizer.Languages.Select(l => l.Code).Order(StringComparer.Ordinal), Localizer.EmbeddedLanguages());

        var en = Localizer.LoadEmbedded("en");
        Assert.NotEmpty(en);
        foreach (var language in Localizer.Languages)
        {
            var table = Localizer.LoadEmbedded(language.Code);
            // Compares sorted key lists, so one missing or extra key fails the language.
            Assert.Equal(en.Keys.Order(StringComparer.Ordinal), table.Keys.Order(StringComparer.Ordinal));
            foreach (var (key, text) in en)
                Assert.True(Fields(text).SetEquals(Fields(table[key])),
                    $"{language.Code} {key}: \"{table[key]}\" lost or changed the fields of \"{text}\"");
        }
    }

    private static HashSet<string> Fields(string text) =>
        Field.Matches(text).Where(m => m.Groups[1].Success).Select(m => m.Groups[1].Value).ToHashSet();
}
