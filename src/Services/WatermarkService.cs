/*
 * Composes the automatic marks on a capture: a date/time label, a text label, a logo and a
 * decorative frame. ApplyAutomatic reads the current settings and draws the image, labels and logo
 * into one new bitmap through Render. It then passes that bitmap to DrawFrame, which builds a
 * larger bitmap around it. Both labels share the date/time font, colour, background and shadow
 * settings, and Position turns an anchor name and margins into a top-left point for labels and
 * logo.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ScreenShotPro.Models;

namespace ScreenShotPro.Services;

/// <summary>
/// Marcas automáticas de una captura: fecha/hora, marca de agua de texto, logotipo y marco.
/// Se recomponen siempre desde la imagen RAW.
/// </summary>
public static class WatermarkService
{
    /// <summary>
    /// Returns the same instance untouched when nothing is enabled; the logo counts only if its
    /// file exists, and the text only if it is not blank.
    /// </summary>
    public static BitmapSource ApplyAutomatic(BitmapSource source)
    {
        var s = App.Settings.Current;
        bool logo = s.AddLogo && File.Exists(s.LogoPath);
        bool text = !string.IsNullOrWhiteSpace(s.WatermarkText);
        if (!s.AddDateTime && !text && !logo && !s.AddFrame) return source;

        var marked = source;
        // Marks are drawn before the frame, so they are placed relative to the capture and end up
        // inside the frame.
        if (s.AddDateTime || text || logo)
        {
            marked = Render(source.PixelWidth, source.PixelHeight, dc =>
            {
                // The image is drawn at its pixel size onto a 96-DPI target, so it fills the
                // bitmap exactly whatever its own DPI.
                dc.DrawImage(source, new Rect(0, 0, source.PixelWidth, source.PixelHeight));
                DrawMarks(dc, source.PixelWidth, source.PixelHeight, s, logo);
            });
        }
        return s.AddFrame ? DrawFrame(marked, s) : marked;
    }

    /// <summary>Solo el marco, con la imagen centrada: (ancho nuevo - ancho original) / 2 es el desplazamiento en X e Y.</summary>
    public static BitmapSource ApplyFrameOnly(BitmapSource source) => DrawFrame(source, App.Settings.Current);

    /// <summary>Esquina superior izquierda de un elemento anclado a una de las nueve posiciones, o X/Y exactos en "Manual".</summary>
    public static Point Position(string position, double width, double height, double itemWidth, double itemHeight, double marginX, double marginY)
    {
        // A null anchor falls back to bottom right, and a name with no recognised prefix or suffix
        // is centred on that axis.
        position ??= "BottomRight";
        if (position.Equals("Manual", StringComparison.OrdinalIgnoreCase)) return new Point(marginX, marginY);
        // Horizontal placement reads the suffix and vertical placement the prefix; for example a
        // 200×50 item at "BottomRight" in a 1920×1080 image with margins 20/10 gets x =
        // 1920−200−20 = 1700 and y = 1080−50−10 = 1020.
        double x = position.EndsWith("Left", StringComparison.OrdinalIgnoreCase) ? marginX
            : position.EndsWith("Right", StringComparison.OrdinalIgnoreCase) ? width - itemWidth - marginX
            : (width - itemWidth) / 2;
        double y = position.StartsWith("Top", StringComparison.OrdinalIgnoreCase) ? marginY
            : position.StartsWith("Bottom", StringComparison.OrdinalIgnoreCase) ? height - itemHeight - marginY
            : (height - itemHeight) / 2;
        return new Point(x, y);
    }

    /// <summary>La fecha y hora actuales con el formato configurado, o el predeterminado si ese formato no es válido.</summary>
    public static string FormattedNow(string format)
    {
        // An invalid custom format throws FormatException, which is caught so a fixed
        // day/month/year pattern is used instead.
        try { return DateTime.Now.ToString(format, CultureInfo.CurrentCulture); }
        catch (FormatException) { return DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss", CultureInfo.CurrentCulture); }
    }

    private static void DrawMarks(DrawingContext dc, double width, double height, AppSettings s, bool logo)
    {
        // Stays null when the date is off, and the text label is then placed normally.
        Rect? dateBox = null;
        if (s.AddDateTime)
        {
            dateBox = DrawLabel(dc, FormattedNow(s.DateTimeFormat), s.DateTimePosition, width, height, s.DateTimeOffsetX, s.DateTimeOffsetY, s, null);
        }
        if (!string.IsNullOrWhiteSpace(s.WatermarkText))
        {
            // Si comparte esquina con la fecha, se apila junto a ella en vez de taparla.
            var stackOn = string.Equals(s.WatermarkPosition, s.DateTimePosition, StringComparison.OrdinalIgnoreCase) ? dateBox : null;
            DrawLabel(dc, s.WatermarkText.Trim(), s.WatermarkPosition, width, height, s.WatermarkOffsetX, s.WatermarkOffsetY, s, stackOn);
        }
        if (logo) DrawLogo(dc, width, height, s);
    }

    private static Rect DrawLabel(DrawingContext dc, string value, string position, double width, double height, double offsetX, double offsetY, AppSettings s, Rect? stackOn)
    {
        // The font size is clamped to 8–200.
        var text = PdfDecorationService.MakeText(value, Math.Clamp(s.DateTimeFontSize, 8, 200), new SolidColorBrush(ParseColor(s.DateTimeTextColor) ?? Colors.White), FontWeights.SemiBold);
        // Padding applies only when a background is enabled, so text without a background sits
        // exactly at the anchor.
        double pad = s.DateTimeBackgroundEnabled ? Math.Max(0, s.DateTimePadding) : 0;
        double boxW = text.Width + pad * 2, boxH = text.Height + pad * 2;
        var at = Position(position, width, height, boxW, boxH, offsetX, offsetY);
        // When stacking, X keeps its anchor value and Y moves 6 px above the date box for bottom
        // anchors, or 6 px below it otherwise; for example a box top of 1020 and a label height of
        // 40 give Y = 1020−40−6 = 974.
        if (stackOn is Rect other)
            at.Y = position.StartsWith("Bottom", StringComparison.OrdinalIgnoreCase) ? other.Top - boxH - 6 : other.Bottom + 6;
        var box = new Rect(at.X, at.Y, boxW, boxH);
        // The shadow is a translucent copy of the box shifted 2 px right and 3 px down, drawn
        // first so it lies underneath.
        if (s.DateTimeShadow)
            dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(70, 0, 0, 0)), null, Offset(box, 2, 3), s.DateTimeCornerRadius, s.DateTimeCornerRadius);
        // Without a background, the shadow becomes a dark copy of the text offset 1.5 px beneath
        // the real text.
        if (s.DateTimeBackgroundEnabled)
            dc.DrawRoundedRectangle(new SolidColorBrush(ParseColor(s.DateTimeBackgroundColor) ?? Color.FromArgb(150, 0, 0, 0)), null, box, s.DateTimeCornerRadius, s.DateTimeCornerRadius);
        else if (s.DateTimeShadow)
            dc.DrawText(PdfDecorationService.MakeText(value, Math.Clamp(s.DateTimeFontSize, 8, 200), new SolidColorBrush(Color.FromArgb(150, 0, 0, 0)), FontWeights.SemiBold), new Point(box.X + pad + 1.5, box.Y + pad + 1.5));
        dc.DrawText(text, new Point(box.X + pad, box.Y + pad));
        return box;
    }

    private static void DrawLogo(DrawingContext dc, double width, double height, AppSettings s)
    {
        BitmapSource image;
        try
        {
            // A logo that cannot be loaded is logged and skipped, and the labels already drawn
            // stay.
            image = PdfExportService.LoadBitmap(s.LogoPath);
        }
        catch (Exception ex) when (ex is IOException or NotSupportedException or UriFormatException)
        {
            DiagnosticLog.Write("No se pudo cargar el logotipo.", ex);
            return;
        }

        // The width is clamped between 8 px and the image width, and the height keeps the aspect
        // ratio; for example a 400×100 logo at width 160 gets height 40.
        double logoW = Math.Clamp(s.LogoWidth, 8, Math.Max(8, width));
        double logoH = logoW * image.PixelHeight / Math.Max(1, image.PixelWidth);
        double pad = Math.Max(0, s.LogoPadding);
        double boxW = logoW + pad * 2, boxH = logoH + pad * 2;
        var at = Position(s.LogoPosition, width, height, boxW, boxH, s.LogoOffsetX, s.LogoOffsetY);
        var box = new Rect(at.X, at.Y, boxW, boxH);

        // The rotation turns about the box centre and the opacity covers shadow, background and
        // image alike; both pushes are undone by the two Pops at the end.
        dc.PushTransform(new RotateTransform(s.LogoRotation, box.X + boxW / 2, box.Y + boxH / 2));
        dc.PushOpacity(Math.Clamp(s.LogoOpacity, 0.05, 1));
        if (s.LogoShadow)
            dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(70, 0, 0, 0)), null, Offset(box, 3, 4), s.LogoCornerRadius, s.LogoCornerRadius);
        if (s.LogoBackgroundEnabled)
            dc.DrawRoundedRectangle(new SolidColorBrush(ParseColor(s.LogoBackgroundColor) ?? Color.FromArgb(204, 255, 255, 255)), null, box, s.LogoCornerRadius, s.LogoCornerRadius);
        dc.DrawImage(image, new Rect(box.X + pad, box.Y + pad, logoW, logoH));
        dc.Pop();
        dc.Pop();
    }

    private static BitmapSource DrawFrame(BitmapSource source, AppSettings s)
    {
        string style = s.FrameStyle ?? "Rounded";
        double w = source.PixelWidth, h = source.PixelHeight;
        double thickness = Math.Clamp(s.FrameThickness, 0, 60);
        // The Neon style forces the glow even when the glow option is off.
        bool glow = s.FrameGlow || style == "Neon";
        // outer is an empty margin kept for the shadow (18 px) or the glow (0–80 px), whichever is
        // larger, so neither effect is cut off by the bitmap edge.
        double outer = Math.Round(Math.Max(s.FrameShadow ? 18 : 0, glow ? Math.Clamp(s.FrameGlowSize, 0, 80) : 0));
        bool chrome = style is "Windows11" or "MacOS" or "Browser";
        double chromeHeight = chrome ? Math.Clamp(s.FrameChromeHeight, 20, 120) : 0;
        // inset is the distance from the bitmap edge to the capture; for example glow 20, padding
        // 16 and thickness 4 give 40.
        double inset = outer + Math.Max(0, s.FramePadding) + thickness;
        // In title-bar styles the bar height stands in for padding when it is larger, so the bar
        // fits between the frame line and the capture.
        if (chrome) inset = Math.Max(inset, outer + thickness + chromeHeight);
        if (style == "Polaroid") inset = Math.Max(inset, outer + 24);
        inset = Math.Ceiling(inset); // La captura queda en píxeles enteros: sin remuestreo a medio píxel.
        bool caption = style == "Polaroid";
        // The Polaroid strip is twice the inset, with a 48 px minimum; for example an inset of 40
        // gives 80.
        double bottomExtra = caption ? Math.Max(48, inset * 2) : 0;
        double newW = w + inset * 2, newH = h + inset * 2 + bottomExtra;
        double radius = style == "Minimal" ? Math.Min(s.FrameCornerRadius, 4) : Math.Max(0, s.FrameCornerRadius);

        var frameColor = ParseColor(s.FrameColor) ?? Color.FromRgb(37, 99, 235);
        var background = ParseColor(s.FrameBackgroundColor) ?? Colors.White;
        var second = ParseColor(s.FrameGradientColor2) ?? Color.FromRgb(237, 233, 254);

        return Render((int)Math.Ceiling(newW), (int)Math.Ceiling(newH), dc =>
        {
            // card is the visible frame body inside the outer margin, and photo is where the
            // capture sits at its exact pixel size.
            var card = new Rect(outer, outer, newW - outer * 2, newH - outer * 2);
            var photo = new Rect(inset, inset, w, h);

            Brush? backgroundBrush = s.FrameBackgroundMode switch
            {
                "Transparent" => null,
                "Gradient" => new LinearGradientBrush(background, second, 45),
                _ => new SolidColorBrush(background)
            };
            if (style == "Glass")
                backgroundBrush = new LinearGradientBrush(Color.FromArgb(150, background.R, background.G, background.B), Color.FromArgb(90, second.R, second.G, second.B), 45);

            if (glow)
            {
                var glowColor = ParseColor(s.FrameGlowColor) ?? Color.FromRgb(124, 58, 237);
                // Six rings run from the widest and faintest (alpha 90/6 = 15) inward to the
                // strongest (alpha 90), each about one sixth of outer thick, building a soft glow.
                for (int i = 6; i >= 1; i--)
                {
                    double grow = outer * i / 6.0;
                    dc.DrawRoundedRectangle(null, new Pen(new SolidColorBrush(Color.FromArgb((byte)(90 / i), glowColor.R, glowColor.G, glowColor.B)), outer / 6.0 + 1), Inflate(card, grow - outer / 12.0), radius + grow, radius + grow);
                }
            }
            if (s.FrameShadow)
            {
                // Six faint layers, each 2 px larger and moved 4 px down, overlap so the shadow
                // darkens towards the card edge.
                for (int i = 1; i <= 6; i++)
                    dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(12, 0, 0, 0)), null, Offset(Inflate(card, i * 2), 0, 4), radius + i * 2, radius + i * 2);
            }

            var cardFill = style == "Polaroid" ? Brushes.White : backgroundBrush;
            dc.DrawRoundedRectangle(cardFill, null, card, radius, radius);

            // The bar spans the card inside the frame line and reaches down to where the capture
            // begins.
            if (chrome) DrawChrome(dc, style, new Rect(card.X + thickness, card.Y + thickness, card.Width - thickness * 2, inset - outer - thickness), frameColor);

            // The clip radius shrinks by thickness and padding so the capture's corners follow the
            // card; when those exceed the radius, the capture stays square.
            dc.PushClip(new RectangleGeometry(photo, Math.Max(0, radius - thickness - Math.Max(0, s.FramePadding)), Math.Max(0, radius - thickness - Math.Max(0, s.FramePadding))));
            dc.DrawImage(source, photo);
            if (s.FrameVignette)
            {
                var vignette = new RadialGradientBrush(Colors.Transparent, Color.FromArgb(110, 0, 0, 0)) { GradientOrigin = new Point(0.5, 0.5), RadiusX = 0.75, RadiusY = 0.75 };
                dc.DrawRectangle(vignette, null, photo);
            }
            dc.Pop();

            if (s.FrameInnerBorder)
                dc.DrawRectangle(null, new Pen(new SolidColorBrush(ParseColor(s.FrameInnerBorderColor) ?? Color.FromArgb(128, 255, 255, 255)), Math.Max(0.5, s.FrameInnerBorderThickness)), photo);

            if (s.FrameReflection && !caption)
            {
                // The reflection is at most a quarter of the capture height and never passes the
                // outer margin; at 2 px or less it is skipped.
                double reflection = Math.Min(h * 0.25, newH - photo.Bottom - outer);
                if (reflection > 2)
                {
                    var area = new Rect(photo.X, photo.Bottom, w, reflection);
                    dc.PushClip(new RectangleGeometry(area));
                    dc.PushOpacityMask(new LinearGradientBrush(Color.FromArgb(90, 0, 0, 0), Colors.Transparent, 90));
                    // Mirrors the capture about its bottom edge; the clip, the fading mask and the
                    // transform are popped together afterwards.
                    dc.PushTransform(new ScaleTransform(1, -1, 0, photo.Bottom));
                    dc.DrawImage(source, photo);
                    dc.Pop(); dc.Pop(); dc.Pop();
                }
            }

            // A pen is centred on its path, so the card is shrunk by half the thickness to keep
            // the whole line inside it.
            if (thickness > 0)
                dc.DrawRoundedRectangle(null, new Pen(new SolidColorBrush(frameColor), thickness), Inflate(card, -thickness / 2), radius, radius);

            if (caption && !string.IsNullOrWhiteSpace(s.FramePolaroidCaption))
            {
                var text = PdfDecorationService.MakeText(s.FramePolaroidCaption.Trim(), Math.Clamp(bottomExtra * 0.32, 14, 48), new SolidColorBrush(Color.FromRgb(51, 65, 85)), FontWeights.Normal);
                // The caption is centred both ways in the gap between the capture bottom and the
                // card bottom.
                dc.DrawText(text, new Point((newW - text.Width) / 2, photo.Bottom + (bottomExtra + inset - outer - text.Height) / 2));
            }
        });
    }

    private static void DrawChrome(DrawingContext dc, string style, Rect bar, Color accent)
    {
        // d is the glyph size, 36% of the bar height capped at 12 px, and cy is the bar's vertical
        // centre.
        double d = Math.Min(12, bar.Height * 0.36), cy = bar.Y + bar.Height / 2;
        if (style == "Windows11")
        {
            var pen = new Pen(new SolidColorBrush(Color.FromRgb(71, 85, 105)), 1.2);
            // A cross, a square and a dash are drawn from right to left, 1.2 bar heights apart.
            double x = bar.Right - bar.Height * 0.6;
            dc.DrawLine(pen, new Point(x - d / 2, cy - d / 2), new Point(x + d / 2, cy + d / 2));
            dc.DrawLine(pen, new Point(x - d / 2, cy + d / 2), new Point(x + d / 2, cy - d / 2));
            x -= bar.Height * 1.2;
            dc.DrawRectangle(null, pen, new Rect(x - d / 2, cy - d / 2, d, d));
            x -= bar.Height * 1.2;
            dc.DrawLine(pen, new Point(x - d / 2, cy), new Point(x + d / 2, cy));
            return;
        }
        var colors = new[] { Color.FromRgb(255, 95, 87), Color.FromRgb(254, 188, 46), Color.FromRgb(40, 200, 64) };
        for (int i = 0; i < 3; i++)
            dc.DrawEllipse(new SolidColorBrush(colors[i]), null, new Point(bar.X + 16 + d / 2 + i * (d + 8), cy), d / 2, d / 2);
        if (style == "Browser")
        {
            // The address pill starts 12 px after the three dots and is 55% of the bar width, at
            // least 20 px.
            var address = new Rect(bar.X + 16 + 3 * (d + 8) + 12, bar.Y + bar.Height * 0.2, Math.Max(20, bar.Width * 0.55), bar.Height * 0.6);
            dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(40, accent.R, accent.G, accent.B)), null, address, address.Height / 2, address.Height / 2);
        }
    }

    private static BitmapSource Render(int width, int height, Action<DrawingContext> draw)
    {
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen()) draw(dc);
        // The size is kept at least 1×1, 96 DPI makes one drawing unit one pixel, and Freeze makes
        // the result read-only and usable from other threads.
        var target = new RenderTargetBitmap(Math.Max(1, width), Math.Max(1, height), 96, 96, PixelFormats.Pbgra32);
        target.Render(visual);
        target.Freeze();
        return target;
    }

    /// <summary>Un color escrito (#RRGGBB, #AARRGGBB o un nombre), o null si no lo es: el llamador pone el de reserva.</summary>
    internal static Color? ParseColor(string? value)
    {
        // Blank text gives null without parsing, and text the converter rejects with
        // FormatException also gives null.
        try { return string.IsNullOrWhiteSpace(value) ? null : (Color)ColorConverter.ConvertFromString(value.Trim()); }
        catch (FormatException) { return null; }
    }

    private static Rect Offset(Rect r, double x, double y) => new(r.X + x, r.Y + y, r.Width, r.Height);
    private static Rect Inflate(Rect r, double by) => new(r.X - by, r.Y - by, Math.Max(0, r.Width + by * 2), Math.Max(0, r.Height + by * 2));
}
