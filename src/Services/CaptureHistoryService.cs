using System.IO;

namespace ScreenShotPro.Services;

/// <summary>Historial local de capturas RAW: un PNG por captura, las más recientes primero, hasta el límite configurado.</summary>
public sealed class CaptureHistoryService
{
    public CaptureHistoryService(string? folder = null)
    {
        Folder = folder ?? Path.Combine(PdfExportService.AppDataFolder, "Historial");
    }

    public string Folder { get; }

    /// <summary>Ruta libre para la captura de este momento.</summary>
    public string NextPath(DateTime now)
    {
        Directory.CreateDirectory(Folder);
        var baseName = now.ToString("yyyyMMdd_HHmmss_fff", System.Globalization.CultureInfo.InvariantCulture);
        var path = Path.Combine(Folder, baseName + ".png");
        for (int i = 2; File.Exists(path); i++) path = Path.Combine(Folder, $"{baseName}_{i}.png");
        return path;
    }

    public IReadOnlyList<string> List()
        => Directory.Exists(Folder)
            ? Directory.GetFiles(Folder, "*.png").OrderByDescending(File.GetLastWriteTimeUtc).ThenByDescending(Path.GetFileName, StringComparer.Ordinal).ToList()
            : Array.Empty<string>();

    /// <summary>Borra las capturas más antiguas que pasen del límite.</summary>
    public void Trim(int limit)
    {
        foreach (var old in List().Skip(Math.Max(1, limit))) File.Delete(old);
    }

    public void Clear()
    {
        foreach (var path in List()) File.Delete(path);
    }
}
