using System.IO;
using System.Windows.Media.Imaging;

namespace ScreenShotPro.Services;

/// <summary>Guarda una imagen con el codificador que corresponde a la extensión del archivo.</summary>
public static class ImageFileService
{
    /// <summary>Carga una imagen del disco sin dejar el archivo bloqueado.</summary>
    public static BitmapSource Load(string path)
    {
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.UriSource = new Uri(Path.GetFullPath(path));
        image.EndInit();
        image.Freeze();
        return image;
    }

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
