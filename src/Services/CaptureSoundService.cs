using System.Media;

namespace ScreenShotPro.Services;

/// <summary>Sonido de captura. Usa los sonidos que Windows ya trae para cada estilo.</summary>
public static class CaptureSoundService
{
    public static void Play(string style, bool force = false)
    {
        if (!force && !App.Settings.Current.CaptureSoundEnabled) return;
        var sound = style switch
        {
            "Soft" => SystemSounds.Beep,
            "Alert" => SystemSounds.Exclamation,
            _ => SystemSounds.Asterisk
        };
        sound.Play();
    }
}
