using System.IO;
using System.Windows.Media.Imaging;

namespace ScreenShotPro.Services;

/// <summary>Guarda una imagen con el codificador que corresponde a la extensión del archivo.</summary>
public static class ImageFileService
{
    /// <summary>Los formatos que se pueden abrir (ventana principal y editor).</summary>
    public const string OpenFilter = "Imágenes|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff";

    public static void Save(BitmapSource image, string path)
    {
        var extension = Path.GetExtension(path).ToLowerInvariant();
        // JPEG, GIF y BMP no guardan la transparencia (esquinas redondeadas, sombra): se aplanan sobre blanco.
        if (extension is ".jpg" or ".jpeg" or ".gif" or ".bmp") image = PdfExportService.FlattenOnWhite(image);
        BitmapEncoder encoder = extension switch
        {
            ".jpg" or ".jpeg" => new JpegBitmapEncoder { QualityLevel = Math.Clamp(App.Settings.Current.JpegQuality, 1, 100) },
            ".gif" => new GifBitmapEncoder(),
            ".bmp" => new BmpBitmapEncoder(),
            _ => new PngBitmapEncoder()
        };
        encoder.Frames.Add(BitmapFrame.Create(image));
        var folder = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
        using var stream = File.Create(path);
        encoder.Save(stream);
    }
}
