/*
 * Checks that SettingsService saves settings to a JSON file, starts from defaults when the file is
 * damaged, and resets to defaults. Each instance uses a fresh temporary folder, which Dispose
 * deletes.
 */
using ScreenShotPro.Services;

namespace ScreenShotPro.Tests;

public sealed class SettingsServiceTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "ssp-settings-" + Guid.NewGuid().ToString("N"));
    private string SettingsPath => Path.Combine(_folder, "settings.json");

    public void Dispose()
    {
        if (Directory.Exists(_folder)) Directory.Delete(_folder, recursive: true);
    }

    [Fact]
    public void Saved_values_come_back_in_a_new_store()
    {
        var store = new SettingsService(SettingsPath);
        store.Current.RegionHotkey = "CTRL+ALT+S";
        store.Current.HistoryLimit = 12;
        store.Current.Language = "de";
        store.Save();

        // A second service on the same path has to read every value back from disk.
        var reloaded = new SettingsService(SettingsPath).Current;

        Assert.Equal("CTRL+ALT+S", reloaded.RegionHotkey);
        Assert.Equal(12, reloaded.HistoryLimit);
        Assert.Equal("de", reloaded.Language);
    }

    [Fact]
    public void A_damaged_file_starts_with_the_defaults()
    {
        Directory.CreateDirectory(_folder);
        // The file is deliberately not valid JSON, so loading has to fall back to the defaults
        // rather than fail.
        File.WriteAllText(SettingsPath, "{ not json");

        Assert.Equal("RCTRL+P", new SettingsService(SettingsPath).Current.RegionHotkey);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void Reset_keeps_ai_keys_and_library_folder_only_when_asked(bool preserveUserData)
    {
        var store = new SettingsService(SettingsPath);
        store.Current.AiOpenAIApiKeyProtected = "secret-openai";
        store.Current.AiCustomApiKeyProtected = "secret-custom";
        store.Current.CaptureLibraryFolder = "/captures/library";
        store.Current.ImageFormat = "JPEG";

        // Ordinary settings such as ImageFormat return to their defaults either way. The AI keys
        // and the library folder survive only when preserveUserData is true; otherwise the keys
        // become empty strings.
        store.ResetToDefaults(preserveUserData);

        // The default library folder is read from a fresh AppSettings rather than written out in
        // the test.
        var defaults = new ScreenShotPro.Models.AppSettings();
        Assert.Equal("PNG", store.Current.ImageFormat);
        Assert.Equal(preserveUserData ? "secret-openai" : "", store.Current.AiOpenAIApiKeyProtected);
        Assert.Equal(preserveUserData ? "secret-custom" : "", store.Current.AiCustomApiKeyProtected);
        Assert.Equal(preserveUserData ? "/captures/library" : defaults.CaptureLibraryFolder, store.Current.CaptureLibraryFolder);
    }
}
