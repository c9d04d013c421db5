/*
 * These records hold OCR text plus its bounding rectangle; OcrService fills them in source-image
 * pixels.
 */
using System.Windows;

namespace ScreenShotPro.Services
{
    public sealed record OcrWordInfo(string Text, Rect Bounds);

    public sealed record OcrLineInfo(string Text, Rect Bounds);
}
