/*
 * Draws optional PDF page decorations over a captured bitmap: a rotated watermark, a bordered
 * stamp, a header line, and a footer with optional page numbers. Apply reads the current app
 * settings and returns the source untouched when none of these is enabled. Otherwise it draws the
 * image, then each enabled decoration, into one DrawingContext in a fixed order, so later layers
 * paint over earlier ones. Each helper sizes its text through MakeText relative to the page's
 * pixel size. The result is rasterized into a frozen bitmap of the same pixel dimensions.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ScreenShotPro.Models;

namespace ScreenShotPro.Services;

/// <summary>Render-time PDF decorations.</summary>
public static class PdfDecorationService
{
    public static BitmapSource Apply(BitmapSource source, int pageNumber, int totalPages)
    {
        var settings = App.Settings.Current;
        bool any = settings.PdfWatermarkEnabled || settings.PdfStampEnabled ||
                   !string.IsNullOrWhiteSpace(settings.PdfHeaderText) ||
                   !string.IsNullOrWhiteSpace(settings.PdfFooterText) || settings.PdfPageNumbers;
        // With nothing enabled, the original bitmap is returned rather than a rendered copy.
        if (!any) return source;

        // Clamping to at least 1 keeps the RenderTargetBitmap size valid for an empty source.
        int width = Math.Max(1, source.PixelWidth);
        int height = Math.Max(1, source.PixelHeight);
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            // The white fill comes first, so any transparent source pixels come out white instead
            // of transparent.
            dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, width, height));
            dc.DrawImage(source, new Rect(0, 0, width, height));
            if (settings.PdfWatermarkEnabled && !string.IsNullOrWhiteSpace(settings.PdfWatermarkText)) DrawWatermark(dc, width, height, settings);
            if (settings.PdfStampEnabled && !string.IsNullOrWhiteSpace(settings.PdfStampText)) DrawStamp(dc, width, height, settings);
            // This call is unconditional because DrawHeaderFooter checks its own settings and
            // draws nothing when there is no header, footer or page number.
            DrawHeaderFooter(dc, width, height, pageNumber, totalPages, settings);
        }

        // At 96 DPI one device-independent unit equals one pixel, so the drawing coordinates above
        // map directly to source pixels.
        var target = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        target.Render(visual);
        target.Freeze();
        return target;
    }

    private static void DrawWatermark(DrawingContext dc, double width, double height, AppSettings s)
    {
        Color watermarkColor;
        try { watermarkColor = (Color)ColorConverter.ConvertFromString(s.PdfWatermarkColor); }
        catch { watermarkColor = Color.FromRgb(71, 85, 105); }
        // Opacity is clamped to 0.03..0.95 and then scaled to a byte. For example, 0.4 gives 102,
        // and 0.01 is raised to 0.03, which rounds to 8.
        byte alpha = (byte)Math.Clamp((int)Math.Round(Math.Clamp(s.PdfWatermarkOpacity, 0.03, 0.95) * 255), 8, 242);
        var brush = new SolidColorBrush(Color.FromArgb(alpha, watermarkColor.R, watermarkColor.G, watermarkColor.B));
        string text = s.PdfWatermarkText.Trim();
        // The upper bound is 22% of the shorter side but never below 24. On a 1000×800 page, the
        // size is kept between 18 and 176.
        var fontSize = Math.Clamp(s.PdfWatermarkFontSize, 18, Math.Max(24, Math.Min(width, height) * 0.22));
        var formatted = MakeText(text, fontSize, brush, FontWeights.Bold);
        // The text is shrunk to fit 76% of the page width, but never below a quarter of its size.
        // For example, 1500 px of text on a 1000 px page gives a scale of about 0.507.
        double scale = Math.Min(1, Math.Max(0.25, width * 0.76 / Math.Max(1, formatted.Width)));
        if (scale < 0.999) { fontSize *= scale; formatted = MakeText(text, fontSize, brush, FontWeights.Bold); }

        var location = WatermarkService.Position(s.PdfWatermarkPosition, width, height, formatted.Width, formatted.Height, 28, 28);
        double cx = location.X + formatted.Width / 2, cy = location.Y + formatted.Height / 2;
        // The rotation pivots on the text centre, and the Pop below removes it so later drawing is
        // not rotated.
        dc.PushTransform(new RotateTransform(s.PdfWatermarkRotation, cx, cy));
        dc.DrawText(formatted, new Point(location.X, location.Y));
        dc.Pop();
    }

    private static void DrawStamp(DrawingContext dc, double width, double height, AppSettings s)
    {
        string value = s.PdfStampText.Trim();
        if (s.PdfStampIncludeDate) value += " · " + DateTime.Now.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.CurrentCulture);
        Color stampColor;
        try { stampColor = (Color)ColorConverter.ConvertFromString(s.PdfStampColor); } catch { stampColor = Colors.RoyalBlue; }
        byte alpha = (byte)Math.Clamp((int)Math.Round(Math.Clamp(s.PdfStampOpacity, 0.10, 1.0) * 255), 26, 255);
        var brush = new SolidColorBrush(Color.FromArgb(alpha, stampColor.R, stampColor.G, stampColor.B));
        // Any style other than Solid or Rounded gets an outline with small corners.
        bool solid = string.Equals(s.PdfStampStyle, "Solid", StringComparison.OrdinalIgnoreCase);
        bool rounded = string.Equals(s.PdfStampStyle, "Rounded", StringComparison.OrdinalIgnoreCase);
        var foreground = solid ? Brushes.White : brush;
        // On a 1000×800 page, the font size is 800 × 0.036 = 28.8, within the 20..42 range.
        var formatted = MakeText(value.ToUpperInvariant(), Math.Clamp(Math.Min(width, height) * 0.036, 20, 42), foreground, FontWeights.Bold);
        double padX = 17, padY = 12;
        // The lower bound never exceeds the upper one, so Clamp cannot throw. On a 1000 px page,
        // the stamp width stays between 150 and 620.
        double stampWidth = Math.Clamp(formatted.Width + padX * 2, Math.Min(150, width * 0.8), Math.Min(width * 0.8, 620));
        double stampHeight = Math.Clamp(formatted.Height + padY * 2, 54, 110);
        var location = WatermarkService.Position(s.PdfStampPosition, width, height, stampWidth, stampHeight, 24, 24);
        var rect = new Rect(location.X, location.Y, stampWidth, stampHeight);
        double cx = rect.X + rect.Width / 2, cy = rect.Y + rect.Height / 2;
        dc.PushTransform(new RotateTransform(s.PdfStampRotation, cx, cy));
        var fill = solid ? (Brush)brush : null;
        double radius = rounded ? Math.Min(28, stampHeight / 2) : 9;
        dc.DrawRoundedRectangle(fill, new Pen(brush, solid ? 2 : 4), rect, radius, radius);
        // The text is centred inside the stamp rectangle, so wide text clamped at 620 can overflow
        // the box evenly on both sides.
        dc.DrawText(formatted, new Point(rect.X + (rect.Width - formatted.Width) / 2, rect.Y + (rect.Height - formatted.Height) / 2));
        dc.Pop();
    }

    private static void DrawHeaderFooter(DrawingContext dc, double width, double height, int page, int total, AppSettings s)
    {
        var brush = new SolidColorBrush(Color.FromArgb(205, 30, 41, 59));
        double fontSize = Math.Clamp(Math.Min(width, height) * 0.018, 13, 22);
        if (!string.IsNullOrWhiteSpace(s.PdfHeaderText))
        {
            var formatted = MakeText(s.PdfHeaderText.Trim(), fontSize, brush, FontWeights.SemiBold);
            dc.DrawText(formatted, new Point(14, 14));
        }

        string footer = s.PdfFooterText?.Trim() ?? "";
        if (s.PdfPageNumbers)
        {
            // The total is shown only for multi-page output, such as "Página 2/5".
            string pageText = total > 1 ? $"Página {page}/{total}" : $"Página {page}";
            footer = string.IsNullOrWhiteSpace(footer) ? pageText : footer + " · " + pageText;
        }
        if (!string.IsNullOrWhiteSpace(footer))
        {
            var formatted = MakeText(footer, fontSize, brush, FontWeights.Normal);
            // The footer sits 14 px above the bottom edge, but never higher than y = 14 on very
            // short pages.
            dc.DrawText(formatted, new Point(14, Math.Max(14, height - formatted.Height - 14)));
        }
    }

    internal static FormattedText MakeText(string text, double fontSize, Brush brush, FontWeight weight)
    {
        var typeface = new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal, weight, FontStretches.Normal);
        return new FormattedText(text, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, typeface, fontSize, brush, 1.0);
    }
}

public sealed record PdfExportResult(string Path, int PageCount, bool Appended);
