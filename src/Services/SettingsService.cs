using System.IO;
using System.Text.Json;
using ScreenShotPro.Models;

namespace ScreenShotPro.Services;

/// <summary>
/// Guarda las preferencias (<see cref="AppSettings"/>) como JSON junto a los demás datos de la aplicación.
/// </summary>
public sealed class SettingsService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly string _path;

    public SettingsService(string? path = null)
    {
        _path = path ?? Path.Combine(PdfExportService.AppDataFolder, "settings.json");
        Current = Load();
    }

    public AppSettings Current { get; private set; }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var temp = _path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(Current, JsonOptions));
        File.Move(temp, _path, overwrite: true);
    }

    public void ResetToDefaults(bool preserveUserData)
    {
        var defaults = new AppSettings();
        if (preserveUserData)
        {
            // Las claves de IA guardadas y la carpeta de la Biblioteca son datos del usuario, no preferencias.
            defaults.AiOpenAIApiKeyProtected = Current.AiOpenAIApiKeyProtected;
            defaults.AiOpenRouterApiKeyProtected = Current.AiOpenRouterApiKeyProtected;
            defaults.AiGeminiApiKeyProtected = Current.AiGeminiApiKeyProtected;
            defaults.AiAnthropicApiKeyProtected = Current.AiAnthropicApiKeyProtected;
            defaults.AiCustomApiKeyProtected = Current.AiCustomApiKeyProtected;
            defaults.CaptureLibraryFolder = Current.CaptureLibraryFolder;
        }
        Current = defaults;
    }

    private AppSettings Load()
    {
        try
        {
            if (File.Exists(_path))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(_path)) ?? new AppSettings();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // Un archivo dañado no impide arrancar: se usan los valores predeterminados.
        }
        return new AppSettings();
    }
}
