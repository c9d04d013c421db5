namespace ScreenShotPro.Services
{
    public static partial class LocalizationService
    {
        // Texto ORIGINAL de cada control (en el idioma con el que se diseñó la app).
        private sealed class OriginalTexts
        {
            public string? Text;
            public string? Content;
            public string? Header;
            public string? Title;
            public string? ToolTip;
        }
    }
}
