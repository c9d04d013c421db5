/*
 * Converts the capture to 32-bit BGRA and copies its pixels into a tight buffer with a stride of
 * width*4. ZXing then searches it for several codes, trying rotations and inverted colours, and
 * each non-empty text is returned with its format name.
 */
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ZXing;
using ZXing.Common;

namespace ScreenShotPro.Services;

public sealed record BarcodeReadResult(string Text, string Format);

/// <summary>Lee códigos QR y de barras de una captura con ZXing.Net (todos los formatos, varios por imagen).</summary>
public static class BarcodeService
{
    public static IReadOnlyList<BarcodeReadResult> Read(BitmapSource image)
    {
        var bgra = image.Format == PixelFormats.Bgra32 ? image : new FormatConvertedBitmap(image, PixelFormats.Bgra32, null, 0);
        int width = bgra.PixelWidth, height = bgra.PixelHeight, stride = width * 4;
        var pixels = new byte[stride * height];
        bgra.CopyPixels(pixels, stride, 0);

        var reader = new BarcodeReaderGeneric
        {
            AutoRotate = true,
            Options = new DecodingOptions { TryHarder = true, TryInverted = true }
        };
        var source = new RGBLuminanceSource(pixels, width, height, RGBLuminanceSource.BitmapFormat.BGRA32);
        // A null result means nothing was found, and it becomes an empty list.
        var found = reader.DecodeMultiple(source) ?? Array.Empty<Result>();
        // Distinct compares record values, so the same text in the same format appears only once.
        return found
            .Where(r => !string.IsNullOrEmpty(r.Text))
            .Select(r => new BarcodeReadResult(r.Text, r.BarcodeFormat.ToString()))
            .Distinct()
            .ToList();
    }
}
