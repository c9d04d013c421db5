using System.Windows;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage.Streams;

namespace ScreenShotPro.Services
{
    public sealed record OcrWordInfo(string Text, Rect Bounds);

    public sealed record OcrLineInfo(string Text, Rect Bounds);
}
