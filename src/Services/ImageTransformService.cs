/*
 * Makes rotated, mirrored or resized copies of a bitmap and freezes each result so it can be read
 * from other threads. Rotation wraps the source in a TransformedBitmap. Flips and resizing instead
 * draw the source into a DrawingVisual and pass it to Render, which rasterizes the drawing into a
 * new bitmap of the requested pixel size.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ScreenShotPro.Services
{
    public static class ImageTransformService
    {
        public static BitmapSource Rotate90(BitmapSource source, bool clockwise)
        {
            // A positive angle turns clockwise in WPF, and a 90-degree turn swaps the width and
            // height of the result.
            var transformed = new TransformedBitmap(source, new RotateTransform(clockwise ? 90 : -90));
            transformed.Freeze();
            return transformed;
        }

        public static BitmapSource FlipHorizontal(BitmapSource source)
        {
            return Render(source.PixelWidth, source.PixelHeight, dc =>
            {
                // Scaling by -1 about the center mirrors the image in place; about the origin it
                // would land at negative x, outside the bitmap.
                dc.PushTransform(new ScaleTransform(-1, 1, source.PixelWidth / 2.0, source.PixelHeight / 2.0));
                dc.DrawImage(source, new Rect(0, 0, source.PixelWidth, source.PixelHeight));
                dc.Pop();
            });
        }

        public static BitmapSource FlipVertical(BitmapSource source)
        {
            return Render(source.PixelWidth, source.PixelHeight, dc =>
            {
                dc.PushTransform(new ScaleTransform(1, -1, source.PixelWidth / 2.0, source.PixelHeight / 2.0));
                dc.DrawImage(source, new Rect(0, 0, source.PixelWidth, source.PixelHeight));
                dc.Pop();
            });
        }

        public static BitmapSource Resize(BitmapSource source, int width, int height)
        {
            // Clamping keeps RenderTargetBitmap from receiving a zero or negative size: a request
            // of 0 by 50 becomes 1 by 50.
            width = Math.Max(1, width);
            height = Math.Max(1, height);
            return Render(width, height, dc => dc.DrawImage(source, new Rect(0, 0, width, height)));
        }

        private static BitmapSource Render(int width, int height, Action<DrawingContext> draw)
        {
            var visual = new DrawingVisual();
            using (var dc = visual.RenderOpen())
            {
                draw(dc);
            }
            // At 96 DPI one device-independent unit equals one pixel, so drawing rectangles sized
            // in pixels fill the bitmap exactly.
            var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            bitmap.Freeze();
            return bitmap;
        }
    }
}
