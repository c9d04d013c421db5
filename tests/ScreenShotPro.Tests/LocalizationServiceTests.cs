/*
 * Checks the static LocalizationService: T translates Spanish source text, F formats the
 * translation, and Initialize picks the language. The collection attribute makes xUnit run these
 * tests serially with the rest of that collection, since the chosen language is shared state.
 */
using System.Globalization;
using ScreenShotPro.Services;

namespace ScreenShotPro.Tests;

[Collection("Localization")]
public class LocalizationServiceTests
{
    /// <summary>
    /// Keys are the Spanish text. A missing translation falls back to English, as Japanese does,
    /// and text with no English translation comes back unchanged.
    /// </summary>
    [Theory]
    [InlineData("en", "Guardar", "Save")]
    [InlineData("de", "Nada que deshacer.", "Nichts rückgängig zu machen.")]
    [InlineData("ca", "Guardar", "Desar")]
    [InlineData("ja", "Nada que deshacer.", "Nothing to undo.")]
    [InlineData("es", "Guardar", "Guardar")]
    [InlineData("fr", "Texto que nadie tradujo", "Texto que nadie tradujo")]
    public void T_follows_the_path_of_each_language(string language, string key, string expected)
    {
        LocalizationService.Initialize(language);
        Assert.Equal(expected, LocalizationService.T(key));
    }

    [Fact]
    public void F_formats_the_translated_text()
    {
        LocalizationService.Initialize("it");
        Assert.Equal("Tema attivo: Scuro", LocalizationService.F("Tema activo: {0}", "Scuro"));
    }

    /// <summary>
    /// Both auto and an empty value follow the Windows UI culture. A configured code is read
    /// without regard to case and without its region, an unknown code gives English, and the
    /// Valencian culture maps to va.
    /// </summary>
    [Theory]
    [InlineData("auto", "pt-BR", "pt")]
    [InlineData("auto", "ca-ES-valencia", "va")]
    [InlineData("ZH-CN", "es-ES", "zh")]
    [InlineData("xx", "es-ES", "en")]
    [InlineData("", "de-DE", "de")]
    public void Initialize_resolves_the_configured_or_windows_language(string configured, string windowsCulture, string expected)
    {
        // The UI culture is restored afterwards, so later tests see the original.
        var previous = CultureInfo.CurrentUICulture;
        try
        {
            CultureInfo.CurrentUICulture = new CultureInfo(windowsCulture);
            LocalizationService.Initialize(configured);
            Assert.Equal(expected, LocalizationService.CurrentLanguage);
        }
        finally { CultureInfo.CurrentUICulture = previous; }
    }
}
