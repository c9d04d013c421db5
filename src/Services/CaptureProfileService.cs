/*
 * Lists the fixed set of three capture profiles shown to the user, each with an Id plus a Spanish
 * display name and description.
 */
namespace ScreenShotPro.Services;

/// <summary>
/// Id values have no spaces or accents, unlike Name.
/// </summary>
public sealed record CaptureProfile(string Id, string Name, string Description);

/// <summary>Perfiles de comportamiento: qué ocurre al terminar una captura. [0] es el predeterminado.</summary>
public static class CaptureProfileService
{
    public static IReadOnlyList<CaptureProfile> Profiles { get; } = new[]
    {
        new CaptureProfile("Normal", "Normal", "Usa tus preferencias de captura: barra rápida, Editor, guardado y copia según los ajustes."),
        new CaptureProfile("CaptureOnly", "Solo captura", "Captura y copia al portapapeles sin mostrar barra, Editor ni ventana principal."),
        new CaptureProfile("SilentFile", "Captura silenciosa + archivo", "Captura y guarda la imagen automáticamente sin interrumpir tu trabajo.")
    };
}
