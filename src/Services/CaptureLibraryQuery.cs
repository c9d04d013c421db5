namespace ScreenShotPro.Services;

/// <summary>Filtros y orden de una búsqueda en la Biblioteca de Capturas.</summary>
public sealed record CaptureLibraryQuery(
    string? Text,
    DateTime? From,
    DateTime? To,
    string? FileType,
    string? Source,
    long MinBytes,
    long MaxBytes,
    bool FavoritesOnly,
    string Sort,
    int Limit);
