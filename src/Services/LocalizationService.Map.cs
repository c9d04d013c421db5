namespace ScreenShotPro.Services;

public static partial class LocalizationService
{
    // Clave en español -> [en, fr, de, pt, it], en el orden del índice de T().
    static LocalizationService()
    {
        Map = new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
        };
    }
}
