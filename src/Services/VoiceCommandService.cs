/*
 * Maps recognised speech to a VoiceCommand by comparing normalised text. The heard text and the
 * configured phrase both pass through Normalize, so case, accents, punctuation and spacing do not
 * matter. The configured phrase is checked before the fixed natural phrases, which apply only when
 * enabled.
 */
using System.Globalization;
using System.Text;

namespace ScreenShotPro.Services;

public enum VoiceCommand { None, Capture, CaptureMonitor, CaptureAllScreens, CaptureWindow, CaptureAndRead, ReadCapture, DescribeCapture, Status, StopReading, Help }

/// <summary>Traduce lo que se ha oído en una orden: la frase configurada o, si están activas, las órdenes naturales de la ayuda de voz.</summary>
public static class VoiceCommandService
{
    /// <summary>
    /// Keys are written already normalised, because they are matched exactly against the output of
    /// Normalize.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, VoiceCommand> NaturalCommands = new Dictionary<string, VoiceCommand>
    {
        ["captura"] = VoiceCommand.Capture,
        ["captura monitor"] = VoiceCommand.CaptureMonitor,
        ["captura todas las pantallas"] = VoiceCommand.CaptureAllScreens,
        ["captura ventana"] = VoiceCommand.CaptureWindow,
        ["captura y lee"] = VoiceCommand.CaptureAndRead,
        ["lee la captura"] = VoiceCommand.ReadCapture,
        ["describe la captura"] = VoiceCommand.DescribeCapture,
        ["estado"] = VoiceCommand.Status,
        ["para lectura"] = VoiceCommand.StopReading,
        ["ayuda de voz"] = VoiceCommand.Help
    };

    public static VoiceCommand Resolve(string heard, string phrase, bool naturalCommands)
    {
        var text = Normalize(heard);
        if (text.Length == 0) return VoiceCommand.None;
        // The configured phrase is checked first, so it yields Capture even if it equals one of
        // the natural phrases.
        if (text == Normalize(phrase)) return VoiceCommand.Capture;
        return naturalCommands && NaturalCommands.TryGetValue(text, out var command) ? command : VoiceCommand.None;
    }

    /// <summary>Minúsculas, sin tildes ni signos, con un espacio entre palabras.</summary>
    public static string Normalize(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return "";
        var builder = new StringBuilder();
        // FormD splits an accented letter into its base letter and a combining mark, and the mark
        // is then dropped; for example "¡Captura  Ventana!" becomes "captura ventana".
        foreach (var c in text.Normalize(NormalizationForm.FormD).ToLowerInvariant())
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
            builder.Append(char.IsLetterOrDigit(c) ? c : ' ');
        }
        return string.Join(' ', builder.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }
}
