/*
 * Checks Localizer against the locales.json catalog copied next to the tests. Every offered
 * language must hold all English keys. Switching Language changes the texts returned, and unknown
 * keys and languages fall back.
 */
using System.Globalization;
using System.Text.Json;
using Torlevio.Windows;

namespace Torlevio.Tests;

public sealed class LocalizerTests
{
    [Fact]
    public void EveryOfferedLanguageHasEveryEnglishKey()
    {
        var catalog = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(
            File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Resources", "locales.json")))!;
        foreach (var language in new[] { "en", "zh-Hans", "es", "fr", "ar", "ru", "de", "ja", "pt", "hi", "ko" })
        {
            // No English key may be missing from the language, while extra keys in the language do
            // not fail the check.
            Assert.Empty(catalog["en"].Keys.Except(catalog[language].Keys));
            Assert.Equal(language, new Localizer { Language = language }.Code);
        }
    }

    [Fact]
    public void LanguageSwitchesTextsAndFallsBack()
    {
        var text = new Localizer { Language = "de" };
        Assert.Equal("Loslegen", text.StartUsing);
        var german = text.Get("volume");
        text.Language = "en";
        Assert.Equal("Start using Torlevio", text.StartUsing);
        Assert.Equal("Volume", text.Get("volume"));
        Assert.NotEqual(german, text.Get("volume"));
        // A missing key comes back as the key itself, and an unknown language code falls back to
        // en.
        Assert.Equal("no_such_key", text.Get("no_such_key"));
        text.Language = "xx";
        Assert.Equal("en", text.Code);

        var culture = CultureInfo.CurrentUICulture;
        try
        {
            // With "system", Code is worked out from CurrentUICulture when read, so changing the
            // culture afterwards changes the result: ja-JP maps to ja and zh-CN to zh-Hans. The
            // finally block restores the culture for later tests.
            text.Language = "system";
            CultureInfo.CurrentUICulture = new CultureInfo("ja-JP");
            Assert.Equal("ja", text.Code);
            CultureInfo.CurrentUICulture = new CultureInfo("zh-CN");
            Assert.Equal("zh-Hans", text.Code);
        }
        finally { CultureInfo.CurrentUICulture = culture; }
    }
}
