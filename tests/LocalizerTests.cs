/*
 * Tests Localizer's translations, its choice of language and its text table. The tests change
 * process-wide state, the chosen language and CurrentUICulture, and restore both in finally blocks
 * so the tests after them see English and the saved culture. The last test reads the private Texts
 * table by reflection.
 */
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using CrossDisk;
using Xunit;

namespace CrossDisk.Tests;

public class LocalizerTests
{
    [Fact]
    public void TranslatePicksTheLanguageAndFillsPlaceholders()
    {
        try
        {
            Localizer.Use("ru");
            Assert.Equal("«Data» подключён как M: (только чтение)", Localizer.Translate("mounted_ok", "Data", 'M'));
            Localizer.Use("ro");
            Assert.Equal("„Data” este conectat ca M: (doar citire)", Localizer.Translate("mounted_ok", "Data", 'M'));
            // An unknown key comes back unchanged.
            Assert.Equal("no_such_key", Localizer.Translate("no_such_key"));
        }
        finally { Localizer.Use("en"); }
    }

    [Fact]
    public void PickKeepsOnlyExactCodesAndOtherwiseFollowsTheSystem()
    {
        var saved = CultureInfo.CurrentUICulture;
        try
        {
            foreach (var code in new[] { "en", "ru", "ro" })
                Assert.Equal(code, Localizer.Pick(code));
            // Any choice that is not an exact lower-case code follows the UI culture: Russian and
            // Romanian cultures, "mo" included, give their language and any other gives "en"; "EN"
            // does not count as exact.
            foreach (var (culture, lang) in new[] { ("ru-MD", "ru"), ("ro-RO", "ro"), ("mo", "ro"), ("de-DE", "en") })
            {
                CultureInfo.CurrentUICulture = new CultureInfo(culture);
                foreach (var choice in new[] { "EN", "auto", "", null })
                    Assert.Equal(lang, Localizer.Pick(choice));
            }
        }
        finally { CultureInfo.CurrentUICulture = saved; }
    }

    [Fact]
    public void EveryEntryHasTheSamePlaceholdersInAllThreeLanguages()
    {
        var texts = (Dictionary<string, (string En, string Ru, string Ro)>)typeof(Localizer)
            .GetField("Texts", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        // Holes gives the sorted distinct placeholders, so "{1} at {0} {0}" becomes "{0},{1}" and
        // order or repetition between languages does not matter.
        static string Holes(string s) =>
            string.Join(",", Regex.Matches(s, @"\{\d+\}").Select(m => m.Value).Distinct().Order());
        foreach (var (key, t) in texts)
        {
            Assert.True(Holes(t.En) == Holes(t.Ru), key);
            Assert.True(Holes(t.En) == Holes(t.Ro), key);
        }
    }
}
