using System.IO;
using System.Windows.Media.Imaging;

namespace ScreenShotPro.Services;

/// <summary>Guarda una imagen con el codificador que corresponde a la extensión del archivo.</summary>
public static class ImageFileService
{
    public static void Save(BitmapSource image, string path)
    {
        BitmapEncoder encoder = Path.GetExtension(path).ToLowerInvariant() switch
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
