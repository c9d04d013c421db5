using System.Collections.Concurrent;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Application = System.Windows.Application;
using Brush = System.Windows.Media.Brush;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;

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
