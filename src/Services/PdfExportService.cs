/*
 * Builds PDF files from captured bitmaps by writing the PDF syntax directly. ExportCapture picks a
 * target from the settings' mode. Single mode writes one new, uniquely named file. Daily and
 * session modes store each capture as a PNG in a queue folder for that target, then rebuild the
 * whole PDF from every queued page. Save decorates each page, PreparePage encodes it and works out
 * page size and placement, and WritePdf serialises the objects and the cross-reference table.
 * Queue folders left untouched for 45 days are deleted at the start of each export.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.Windows.Media.Imaging;
using WinMedia = System.Windows.Media;

namespace ScreenShotPro.Services;

public static class PdfExportService
{
    /// <summary>
    /// Computed once when the type is first used, so every session-mode export in one process run
    /// shares this value; the next run starts a new session queue.
    /// </summary>
    private static readonly string SessionId = DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
    /// <summary>Carpeta de los datos de la aplicación: preferencias, registro, historial y colas PDF.</summary>
    internal static readonly string AppDataFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "syvania.es",
        "ScreenShot PRO");
    /// <summary>
    /// Holds one subfolder per target PDF and queue label, named by the hash key built in
    /// AppendPersistent.
    /// </summary>
    private static readonly string QueueRoot = Path.Combine(AppDataFolder, "PdfQueues");

    /// <summary>
    /// A blank PdfMode, or any value other than Daily or Session, falls through to single-file
    /// mode.
    /// </summary>
    public static PdfExportResult ExportCapture(BitmapSource bitmap)
    {
        CleanupOldQueues();
        var settings = App.Settings.Current;
        Directory.CreateDirectory(settings.PdfFolder);
        var mode = string.IsNullOrWhiteSpace(settings.PdfMode) ? "Single" : settings.PdfMode;
        if (mode.Equals("Daily", StringComparison.OrdinalIgnoreCase))
        {
            var fileName = ExpandPattern(settings.PdfDailyFileNamePattern, DateTime.Now, SessionId);
            var pdfPath = EnsurePdfExtension(Path.Combine(settings.PdfFolder, Sanitize(fileName)));
            // The label is fixed, so the queue changes only when the expanded file name does, for
            // example when a date token in the pattern rolls over.
            return AppendPersistent(pdfPath, bitmap, "daily");
        }
        if (mode.Equals("Session", StringComparison.OrdinalIgnoreCase))
        {
            var fileName = ExpandPattern(settings.PdfSessionFileNamePattern, DateTime.Now, SessionId);
            var pdfPath = EnsurePdfExtension(Path.Combine(settings.PdfFolder, Sanitize(fileName)));
            // Because the label includes SessionId, a new run gets an empty queue even when the
            // pattern resolves to the same path as before, and the file is rewritten with this
            // run's pages only.
            return AppendPersistent(pdfPath, bitmap, "session-" + SessionId);
        }

        var single = ExpandPattern(settings.PdfFileNamePattern, DateTime.Now, SessionId);
        // Only single mode avoids overwriting; the persistent modes rewrite their own file on
        // purpose, since it is rebuilt from the queue.
        var path = UniquePath(EnsurePdfExtension(Path.Combine(settings.PdfFolder, Sanitize(single))));
        Save(path, new[] { bitmap });
        return new PdfExportResult(path, 1, false);
    }

    /// <summary>
    /// Writes to exactly the given path, with no unique suffix and no extension check.
    /// </summary>
    public static void SaveSingle(BitmapSource bitmap, string path)
    {
        Save(path, new[] { bitmap });
    }

    public static void Save(string path, IReadOnlyList<BitmapSource> pages)
    {
        // An empty list would produce a page tree with no kids.
        if (pages.Count == 0)
            throw new ArgumentException("El PDF necesita al menos una página.", nameof(pages));

        Directory.CreateDirectory(Path.GetDirectoryName(path) ?? ".");
        // Decoration gets the 1-based page number and the total, and is applied before encoding,
        // so it becomes part of the page image.
        var prepared = pages.Select((page, index) => PreparePage(PdfDecorationService.Apply(page, index + 1, pages.Count))).ToList();
        WritePdf(path, prepared);
    }

    private static PdfExportResult AppendPersistent(string pdfPath, BitmapSource bitmap, string queueLabel)
    {
        Directory.CreateDirectory(QueueRoot);
        // The key is the first 24 hex characters of SHA-256 over the upper-cased path plus label,
        // so paths differing only in letter case share one queue.
        var key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(pdfPath.ToUpperInvariant() + "|" + queueLabel))).Substring(0, 24);
        var queueDirectory = Path.Combine(QueueRoot, key);
        Directory.CreateDirectory(queueDirectory);
        // The millisecond timestamp makes ordinal name order match capture order, and the GUID
        // keeps names distinct within the same millisecond.
        var pagePath = Path.Combine(queueDirectory, $"page_{DateTime.Now:yyyyMMdd_HHmmss_fff}_{Guid.NewGuid():N}.png");
        SaveQueuePng(bitmap, pagePath);

        var pages = Directory.EnumerateFiles(queueDirectory, "*.png").OrderBy(x => Path.GetFileName(x), StringComparer.OrdinalIgnoreCase).ToList();
        // With 503 files, the first 3 in name order (the oldest) are deleted and the last 500
        // kept; a delete that fails leaves the file on disk to be listed again next time.
        if (pages.Count > 500)
        {
            foreach (var old in pages.Take(pages.Count - 500))
            {
                try { File.Delete(old); } catch { }
            }
            pages = pages.Skip(Math.Max(0, pages.Count - 500)).ToList();
        }

        // Every export reloads all queued pages and rewrites the entire PDF. The result is flagged
        // as appended only when it holds more than one page.
        var images = pages.Select(LoadBitmap).ToList();
        Save(pdfPath, images);
        return new PdfExportResult(pdfPath, images.Count, images.Count > 1);
    }

    /// <summary>
    /// Age is judged by each folder's last write time, which adding a page PNG refreshes. Errors
    /// are logged per folder so one failure does not stop the rest, and the outer catch covers
    /// enumeration itself.
    /// </summary>
    private static void CleanupOldQueues()
    {
        try
        {
            if (!Directory.Exists(QueueRoot)) return;
            var cutoff = DateTime.Now.AddDays(-45);
            foreach (var directory in Directory.EnumerateDirectories(QueueRoot))
            {
                try
                {
                    if (Directory.GetLastWriteTime(directory) < cutoff)
                        Directory.Delete(directory, recursive: true);
                }
                catch (Exception ex)
                {
                    DiagnosticLog.Write("No se pudo limpiar una cola PDF antigua: " + directory, ex);
                }
            }
        }
        catch (Exception ex)
        {
            DiagnosticLog.Write("No se pudieron limpiar las colas PDF antiguas.", ex);
        }
    }

    private static EncodedPage PreparePage(BitmapSource source)
    {
        var settings = App.Settings.Current;
        // Any value other than Lossless selects JPEG, with quality held to 55–100.
        var lossless = string.Equals(settings.PdfImageEncoding, "Lossless", StringComparison.OrdinalIgnoreCase);
        var imageData = lossless
            ? EncodeLosslessRgbOnWhite(source)
            : EncodeJpegOnWhite(source, Math.Clamp(settings.PdfJpegQuality, 55, 100));
        var filter = lossless ? "/FlateDecode" : "/DCTDecode";

        var imageWidth = source.PixelWidth;
        var imageHeight = source.PixelHeight;
        // Page size in points is pixels × 72 / DPI, with a DPI of 1 or less treated as 96: 1920 px
        // at 96 DPI gives 1440 pt, at 144 DPI 960 pt.
        var pageWidth = imageWidth * 72.0 / Math.Max(1, source.DpiX <= 1 ? 96 : source.DpiX);
        var pageHeight = imageHeight * 72.0 / Math.Max(1, source.DpiY <= 1 ? 96 : source.DpiY);
        // Millimetres are clamped to 0–50, then converted to points: 10 mm gives 28.35 pt.
        var marginPoints = Math.Clamp(settings.PdfMarginMm, 0, 50) * 72.0 / 25.4;
        // Letter and A4 are fixed portrait sizes in points. Any other value sizes the page to the
        // image plus a margin on each side, at least 72 pt per side.
        var (targetWidth, targetHeight) = (settings.PdfPageSize ?? "A4").ToUpperInvariant() switch
        {
            "LETTER" => (612.0, 792.0),
            "A4" => (595.276, 841.89),
            _ => (Math.Max(72, pageWidth + marginPoints * 2), Math.Max(72, pageHeight + marginPoints * 2))
        };
        var orientation = settings.PdfOrientation ?? "Auto";
        // Landscape, or Auto with a wider-than-tall image, turns a portrait target sideways.
        // Portrait, below, forces the taller shape.
        if ((orientation.Equals("Landscape", StringComparison.OrdinalIgnoreCase)
             || (orientation.Equals("Auto", StringComparison.OrdinalIgnoreCase) && imageWidth > imageHeight))
            && targetHeight > targetWidth)
        {
            (targetWidth, targetHeight) = (targetHeight, targetWidth);
        }
        if (orientation.Equals("Portrait", StringComparison.OrdinalIgnoreCase) && targetWidth > targetHeight)
            (targetWidth, targetHeight) = (targetHeight, targetWidth);

        var maxWidth = Math.Max(1, targetWidth - marginPoints * 2);
        var maxHeight = Math.Max(1, targetHeight - marginPoints * 2);
        // Fit uses the largest scale that keeps the whole image inside the margins. Fill covers
        // the area and may run past it. Actual keeps the size in points. Example: a 1440×810 pt
        // image on A4 with Auto and 10 mm margins becomes 841.89×595.28, maxima 785.2×538.58,
        // scale min(0.5453, 0.6649) = 0.5453, drawn 785.2×441.7.
        double scale = (settings.PdfFitMode ?? "Fit").ToUpperInvariant() switch
        {
            "FILL" => Math.Max(maxWidth / pageWidth, maxHeight / pageHeight),
            "ACTUAL" => 1,
            _ => Math.Min(maxWidth / pageWidth, maxHeight / pageHeight)
        };
        // A zero page dimension makes the ratios infinite or NaN; those cases fall back to 1:1.
        if (double.IsNaN(scale) || double.IsInfinity(scale) || scale <= 0) scale = 1;
        var drawWidth = pageWidth * scale;
        var drawHeight = pageHeight * scale;
        // Centres the image. In the example, drawX = 28.35 and drawY = 76.8. Fill or Actual can
        // give negative offsets, centring an image larger than the page so the page box crops its
        // edges.
        var drawX = (targetWidth - drawWidth) / 2;
        var drawY = (targetHeight - drawHeight) / 2;
        return new EncodedPage(
            imageData,
            filter,
            imageWidth,
            imageHeight,
            targetWidth,
            targetHeight,
            drawX,
            drawY,
            drawWidth,
            drawHeight);
    }

    /// <summary>
    /// Builds the file in memory and writes it with one call. Object 1 is the catalog and object 2
    /// the page tree. Page i uses three consecutive numbers from 3 + 3i (page, content stream,
    /// image), and the info object comes last. Two pages give 3–5, 6–8, info 9 and xref size 10.
    /// </summary>
    private static void WritePdf(string path, IReadOnlyList<EncodedPage> pages)
    {
        using var ms = new MemoryStream();
        void Write(string text)
        {
            var bytes = Encoding.ASCII.GetBytes(text);
            ms.Write(bytes, 0, bytes.Length);
        }
        // Index is the object number; slot 0 stands for the free entry. BeginObj records each
        // object's byte offset for the xref table, and Write emits ASCII bytes only.
        var offsets = new List<long> { 0 };
        void BeginObj(int id)
        {
            while (offsets.Count <= id) offsets.Add(0);
            offsets[id] = ms.Position;
            Write($"{id} 0 obj\n");
        }
        void EndObj() => Write("endobj\n");

        Write("%PDF-1.4\n%ScreenShotPRO\n");
        var firstPageObject = 3;
        var lastObject = firstPageObject + pages.Count * 3 - 1;
        var infoObject = lastObject + 1;

        BeginObj(1);
        Write("<< /Type /Catalog /Pages 2 0 R >>\n");
        EndObj();

        BeginObj(2);
        var kids = string.Join(" ", Enumerable.Range(0, pages.Count)
            .Select(i => $"{firstPageObject + i * 3} 0 R"));
        Write($"<< /Type /Pages /Count {pages.Count} /Kids [ {kids} ] >>\n");
        EndObj();

        for (var index = 0; index < pages.Count; index++)
        {
            var page = pages[index];
            var pageObject = firstPageObject + index * 3;
            var contentObject = pageObject + 1;
            var imageObject = pageObject + 2;

            BeginObj(pageObject);
            // Invariant culture keeps '.' as the decimal separator; 0.### allows up to three
            // decimals.
            Write(string.Create(CultureInfo.InvariantCulture,
                $"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {page.PageWidth:0.###} {page.PageHeight:0.###}] /Resources << /XObject << /Im0 {imageObject} 0 R >> >> /Contents {contentObject} 0 R >>\n"));
            EndObj();

            // The cm matrix maps the image's unit square to the draw size and offset, and Im0
            // matches the name in the page resources.
            var content = string.Create(CultureInfo.InvariantCulture,
                $"q\n{page.DrawWidth:0.###} 0 0 {page.DrawHeight:0.###} {page.DrawX:0.###} {page.DrawY:0.###} cm\n/Im0 Do\nQ\n");
            var contentBytes = Encoding.ASCII.GetBytes(content);
            BeginObj(contentObject);
            // Length counts the content bytes only; the newline before endstream is excluded.
            Write($"<< /Length {contentBytes.Length} >>\nstream\n");
            ms.Write(contentBytes);
            Write("\nendstream\n");
            EndObj();

            BeginObj(imageObject);
            // The data is either a JPEG (DCTDecode) or zlib-compressed raw RGB (FlateDecode), and
            // both are declared as 8-bit DeviceRGB at the source's pixel size.
            Write($"<< /Type /XObject /Subtype /Image /Width {page.PixelWidth} /Height {page.PixelHeight} /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter {page.Filter} /Length {page.ImageData.Length} >>\nstream\n");
            ms.Write(page.ImageData, 0, page.ImageData.Length);
            Write("\nendstream\n");
            EndObj();
        }

        BeginObj(infoObject);
        // PDF date form: an offset written as +01:00 becomes +01'00'.
        var creationDate = DateTime.Now.ToString("yyyyMMddHHmmsszzz", CultureInfo.InvariantCulture).Replace(":", "'") + "'";
        Write($"<< /Title ({PdfLiteral("ScreenShot PRO capture · by syvania.es - @nordarex")}) /Creator ({PdfLiteral("ScreenShot PRO 5.27.0 · by syvania.es - @nordarex")}) /Producer ({PdfLiteral("syvania.es · @nordarex")}) /CreationDate (D:{PdfLiteral(creationDate)}) >>\n");
        EndObj();

        // Each xref entry below is exactly 20 bytes: a 10-digit offset, a 5-digit generation, n,
        // and a newline.
        var xrefOffset = ms.Position;
        Write($"xref\n0 {infoObject + 1}\n");
        Write("0000000000 65535 f \n");
        for (var i = 1; i <= infoObject; i++)
            Write($"{offsets[i]:0000000000} 00000 n \n");
        Write($"trailer\n<< /Size {infoObject + 1} /Root 1 0 R /Info {infoObject} 0 R >>\nstartxref\n{xrefOffset}\n%%EOF\n");
        File.WriteAllBytes(path, ms.ToArray());
    }

    /// <summary>
    /// Backslashes are escaped first so the ones added before parentheses are not doubled.
    /// Characters above 127 become '?', keeping one ASCII byte per character.
    /// </summary>
    private static string PdfLiteral(string value)
    {
        return value
            .Replace("\\", "\\\\")
            .Replace("(", "\\(")
            .Replace(")", "\\)")
            .Select(ch => ch <= 127 ? ch : '?')
            .Aggregate(new StringBuilder(), (sb, ch) => sb.Append(ch))
            .ToString();
    }

    /// <summary>
    /// JPEG has no alpha channel, so the image is first flattened so that transparent areas come
    /// out white.
    /// </summary>
    private static byte[] EncodeJpegOnWhite(BitmapSource source, int quality)
    {
        var rtb = FlattenOnWhite(source);
        var encoder = new JpegBitmapEncoder { QualityLevel = quality };
        encoder.Frames.Add(BitmapFrame.Create(rtb));
        using var ms = new MemoryStream();
        encoder.Save(ms);
        return ms.ToArray();
    }

    /// <summary>La imagen sobre fondo blanco, para los formatos sin transparencia.</summary>
    internal static BitmapSource FlattenOnWhite(BitmapSource source)
    {
        // The minimum of 1 avoids a zero-size render target. Rendering at 96 DPI with the pixel
        // count as size keeps the output pixel size equal to the source's, whatever its DPI.
        var width = Math.Max(1, source.PixelWidth);
        var height = Math.Max(1, source.PixelHeight);
        var visual = new WinMedia.DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            dc.DrawRectangle(WinMedia.Brushes.White, null, new System.Windows.Rect(0, 0, width, height));
            dc.DrawImage(source, new System.Windows.Rect(0, 0, width, height));
        }
        var rtb = new RenderTargetBitmap(width, height, 96, 96, WinMedia.PixelFormats.Pbgra32);
        rtb.Render(visual);
        rtb.Freeze();
        return rtb;
    }

    /// <summary>
    /// Flattens onto white as FlattenOnWhite does, drops alpha through Bgr24, swaps to RGB and
    /// zlib-compresses the result. Rows are packed with no padding, and checked makes an oversized
    /// image throw.
    /// </summary>
    private static byte[] EncodeLosslessRgbOnWhite(BitmapSource source)
    {
        var width = Math.Max(1, source.PixelWidth);
        var height = Math.Max(1, source.PixelHeight);
        var visual = new WinMedia.DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            dc.DrawRectangle(WinMedia.Brushes.White, null, new System.Windows.Rect(0, 0, width, height));
            dc.DrawImage(source, new System.Windows.Rect(0, 0, width, height));
        }
        var rtb = new RenderTargetBitmap(width, height, 96, 96, WinMedia.PixelFormats.Pbgra32);
        rtb.Render(visual);
        rtb.Freeze();

        var converted = new FormatConvertedBitmap(rtb, WinMedia.PixelFormats.Bgr24, null, 0);
        converted.Freeze();
        var stride = checked(width * 3);
        var pixels = new byte[checked(stride * height)];
        converted.CopyPixels(pixels, stride, 0);
        // PDF expects RGB order for DeviceRGB; WPF BGR24 must be reordered.
        for (var i = 0; i < pixels.Length; i += 3)
        {
            (pixels[i], pixels[i + 2]) = (pixels[i + 2], pixels[i]);
        }

        using var ms = new MemoryStream();
        // The zlib stream is disposed before ToArray so its final block is flushed; leaveOpen
        // keeps the memory stream usable.
        using (var zlib = new System.IO.Compression.ZLibStream(ms, System.IO.Compression.CompressionLevel.Optimal, leaveOpen: true))
        {
            zlib.Write(pixels, 0, pixels.Length);
        }
        return ms.ToArray();
    }

    /// <summary>
    /// Pixel sizes feed the image dictionary, and the page and draw values are in points.
    /// </summary>
    private sealed record EncodedPage(byte[] ImageData, string Filter, int PixelWidth, int PixelHeight, double PageWidth, double PageHeight,
        double DrawX, double DrawY, double DrawWidth, double DrawHeight);

    /// <summary>
    /// Queue pages are kept as lossless PNG with alpha; flattening and encoding happen on each
    /// rebuild.
    /// </summary>
    private static void SaveQueuePng(BitmapSource bitmap, string path)
    {
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var fs = File.Create(path);
        encoder.Save(fs);
    }

    /// <summary>
    /// OnLoad reads the file fully and releases it, so trimming can later delete queue files;
    /// Freeze allows use from other threads.
    /// </summary>
    internal static BitmapSource LoadBitmap(string path)
    {
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.UriSource = new Uri(path);
        image.EndInit();
        image.Freeze();
        return image;
    }

    /// <summary>
    /// A blank pattern gets the default. Date tokens match case-sensitively, and {session} matches
    /// in any case.
    /// </summary>
    public static string ExpandPattern(string pattern, DateTime now, string sessionId)
    {
        pattern = string.IsNullOrWhiteSpace(pattern) ? "ScreenShot_{yyyy-MM-dd_HH-mm-ss}" : pattern;
        return pattern
            .Replace("{yyyy-MM-dd_HH-mm-ss}", now.ToString("yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture))
            .Replace("{yyyyMMdd_HHmmss}", now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture))
            .Replace("{yyyy-MM-dd}", now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))
            .Replace("{yyyyMMdd}", now.ToString("yyyyMMdd", CultureInfo.InvariantCulture))
            .Replace("{session}", sessionId, StringComparison.OrdinalIgnoreCase);
    }

    public static string EnsurePdfExtension(string path)
    {
        // report.PDF is kept as is; report becomes report.pdf.
        return path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) ? path : path + ".pdf";
    }

    /// <summary>
    /// Applied to the file name only. Each invalid character, including path separators, becomes
    /// '_', so a pattern cannot create subfolders.
    /// </summary>
    private static string Sanitize(string fileName)
    {
        foreach (var invalid in Path.GetInvalidFileNameChars()) fileName = fileName.Replace(invalid, '_');
        return fileName;
    }

    /// <summary>
    /// Tries name_2.pdf up to name_9999.pdf, then falls back to a GUID suffix; the result always
    /// ends in .pdf.
    /// </summary>
    private static string UniquePath(string path)
    {
        if (!File.Exists(path)) return path;
        var dir = Path.GetDirectoryName(path) ?? ".";
        var name = Path.GetFileNameWithoutExtension(path);
        for (var i = 2; i < 10000; i++)
        {
            var candidate = Path.Combine(dir, $"{name}_{i}.pdf");
            if (!File.Exists(candidate)) return candidate;
        }
        return Path.Combine(dir, $"{name}_{Guid.NewGuid():N}.pdf");
    }
}
