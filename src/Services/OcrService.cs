/*
 * Runs Windows.Media.Ocr on WPF bitmaps, picking an engine for a requested language tag and
 * falling back to the user-profile languages. RecognizeProAsync recognizes the original image and,
 * in pro mode, several preprocessed variants (enlarged, contrast-stretched gray, Otsu black/white,
 * and inverted for dark images), optionally followed by rotations, and keeps the text with the
 * highest ScoreText. RecognizeDetailedAsync does a single pass and maps word and line boxes back
 * to source pixels. Every image goes through PrepareForEngine to respect the engine's size limit,
 * then reaches the engine as PNG bytes decoded into a SoftwareBitmap.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage.Streams;

namespace ScreenShotPro.Services;

public static class OcrService
{
    /// <summary>
    /// Languages are sorted by display name, and a blank name falls back to the tag. Any exception
    /// gives an empty list.
    /// </summary>
    public static IReadOnlyList<OcrLanguageInfo> GetAvailableLanguages()
    {
        try
        {
            return OcrEngine.AvailableRecognizerLanguages
                .Select(l => new OcrLanguageInfo(l.LanguageTag, string.IsNullOrWhiteSpace(l.DisplayName) ? l.LanguageTag : l.DisplayName))
                .OrderBy(l => l.DisplayName, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }
        catch { return Array.Empty<OcrLanguageInfo>(); }
    }

    /// <summary>
    /// Mode, language and auto-rotate come from App.Settings.Current. "Pro" is compared
    /// case-insensitively, and only the text is returned.
    /// </summary>
    public static async Task<string> RecognizeAsync(BitmapSource source)
    {
        var result = await RecognizeProAsync(source, App.Settings.Current.OcrMode.Equals("Pro", StringComparison.OrdinalIgnoreCase), App.Settings.Current.OcrLanguageTag, autoRotate: App.Settings.Current.OcrAutoRotate);
        return result.Text;
    }

    /// <summary>
    /// When no engine can be created, the message is returned as the Text, with empty word and line
    /// lists.
    /// </summary>
    public static async Task<OcrDetailedResult> RecognizeDetailedAsync(BitmapSource source)
    {
        var engine = CreateEngine(App.Settings.Current.OcrLanguageTag);
        if (engine is null) return new OcrDetailedResult("No hay un idioma OCR compatible instalado en Windows.", Array.Empty<OcrWordInfo>(), Array.Empty<OcrLineInfo>());
        return await RecognizeDetailedWithEngineAsync(source, engine);
    }

    /// <summary>
    /// Returns the best text, the engine's actual language, the winning pass name, its word and
    /// line counts, and the elapsed milliseconds. The token is checked between passes.
    /// </summary>
    public static async Task<OcrProResult> RecognizeProAsync(
        BitmapSource source,
        bool proMode,
        string? languageTag = null,
        CancellationToken cancellationToken = default,
        bool autoRotate = false)
    {
        var sw = Stopwatch.StartNew();
        var engine = CreateEngine(languageTag);
        if (engine is null)
            return new OcrProResult("No hay un idioma OCR compatible instalado en Windows.", languageTag ?? "", "", "Sin motor OCR", 0, 0, sw.ElapsedMilliseconds);

        // The reported language is the engine's own, which may differ from the requested tag after
        // the profile-language fallback.
        var langTag = engine.RecognizerLanguage?.LanguageTag ?? languageTag ?? "";
        var langName = engine.RecognizerLanguage?.DisplayName ?? langTag;

        var passes = new List<(string name, BitmapSource image)>
        {
            ("Original", PrepareForEngine(source, engine))
        };

        if (proMode)
        {
            var min = Math.Min(source.PixelWidth, source.PixelHeight);
            // The enlarged pass is added only when the shorter side is under 2200 pixels. For
            // example, 1920 × 1080 becomes 3456 × 1944, which PrepareForEngine may shrink again to
            // fit the engine limit.
            if (min < 2200) passes.Add(("Ampliada", PrepareForEngine(Scale(source, 1.8), engine)));

            var contrast = EnhanceContrast(source, invert: false);
            passes.Add(("Contraste", PrepareForEngine(contrast, engine)));

            var bw = BinarizeOtsu(source);
            passes.Add(("B/N adaptativo", PrepareForEngine(bw, engine)));

            // Average luminance is on a 0–255 scale, so below 115 means a mostly dark image, such
            // as light text on a dark theme.
            var avg = EstimateAverageLuminance(source);
            if (avg < 115)
                passes.Add(("Modo oscuro", PrepareForEngine(EnhanceContrast(source, invert: true), engine)));
        }

        var bestText = "";
        var bestPass = passes[0].name;
        // Starting at int.MinValue lets the first pass win even with empty text, which scores 0.
        // Later passes replace it only with a strictly higher score.
        var bestScore = int.MinValue;
        var bestWords = 0;
        var bestLines = 0;

        foreach (var pass in passes)
        {
            // Cancellation is checked only before each pass, so a recognition already in progress
            // finishes first.
            cancellationToken.ThrowIfCancellationRequested();
            var r = await RecognizeWithEngineAsync(pass.image, engine);
            var text = r.Text ?? "";
            var words = r.Lines.Sum(l => l.Words.Count);
            var lines = r.Lines.Count;
            var score = ScoreText(text, words, lines);
            if (score > bestScore)
            {
                bestScore = score;
                bestText = text;
                bestPass = pass.name;
                bestWords = words;
                bestLines = lines;
            }
        }

        // Intenta giros sólo si no hubo suficiente texto útil.
        if (proMode && autoRotate && (bestWords < 10 || bestText.Length < 48))
        {
            // Rotations are tried in the order 90, 270, 180 and are applied to the original
            // source, not to the preprocessed variants. Each must still beat the best unrotated
            // score.
            foreach (var angle in new[] { 90, 270, 180 })
            {
                cancellationToken.ThrowIfCancellationRequested();
                var rotated = Rotate(source, angle);
                var r = await RecognizeWithEngineAsync(PrepareForEngine(rotated, engine), engine);
                var text = r.Text ?? "";
                var words = r.Lines.Sum(l => l.Words.Count);
                var lines = r.Lines.Count;
                var score = ScoreText(text, words, lines);
                if (score > bestScore)
                {
                    bestScore = score;
                    bestText = text;
                    bestPass = $"Girada {angle}°";
                    bestWords = words;
                    bestLines = lines;
                }
            }
        }

        sw.Stop();
        return new OcrProResult(bestText, langTag, langName, bestPass, bestWords, bestLines, sw.ElapsedMilliseconds);
    }

    private static int ScoreText(string text, int words, int lines)
    {
        if (string.IsNullOrWhiteSpace(text)) return 0;
        int letters = text.Count(char.IsLetterOrDigit);
        int punct = text.Count(char.IsPunctuation);
        int odd = text.Count(ch => ch == '\uFFFD');
        return letters + words * 5 + lines * 2 + Math.Min(punct, words * 2) - odd * 20;
    }

    /// <summary>
    /// A tag that is invalid or not installed is ignored, and the profile-language engine is used
    /// instead. The result is null when no language is available at all.
    /// </summary>
    private static OcrEngine? CreateEngine(string? requestedTag)
    {
        if (!string.IsNullOrWhiteSpace(requestedTag))
        {
            try
            {
                var lang = new Language(requestedTag);
                var engine = OcrEngine.TryCreateFromLanguage(lang);
                if (engine is not null) return engine;
            }
            catch { }
        }
        return OcrEngine.TryCreateFromUserProfileLanguages();
    }

    /// <summary>
    /// Word boxes come back in the coordinates of the possibly downscaled image, so they are
    /// multiplied by source/prepared. For example, a 4000-pixel-wide source prepared at 2000 gives
    /// scaleX 2, so a word at X = 100 maps to 200.
    /// </summary>
    private static async Task<OcrDetailedResult> RecognizeDetailedWithEngineAsync(BitmapSource source, OcrEngine engine)
    {
        var prepared = PrepareForEngine(source, engine);
        var result = await RecognizeWithEngineAsync(prepared, engine);
        var words = new List<OcrWordInfo>();
        var lines = new List<OcrLineInfo>();
        double scaleX = source.PixelWidth / (double)Math.Max(1, prepared.PixelWidth);
        double scaleY = source.PixelHeight / (double)Math.Max(1, prepared.PixelHeight);
        foreach (var line in result.Lines)
        {
            Rect? lineBounds = null;
            foreach (var word in line.Words)
            {
                var r = word.BoundingRect;
                var rect = new Rect(r.X * scaleX, r.Y * scaleY, r.Width * scaleX, r.Height * scaleY);
                words.Add(new OcrWordInfo(word.Text ?? string.Empty, rect));
                // A line's box is the union of its word boxes, and a line with no words is left
                // out.
                lineBounds = lineBounds is null ? rect : Rect.Union(lineBounds.Value, rect);
            }
            if (lineBounds.HasValue)
                lines.Add(new OcrLineInfo(string.Join(" ", line.Words.Select(w => w.Text)), lineBounds.Value));
        }
        return new OcrDetailedResult(result.Text ?? string.Empty, words, lines);
    }

    /// <summary>
    /// The bitmap is encoded as PNG in managed memory, copied into a WinRT in-memory stream, and
    /// decoded as a premultiplied Bgra8 SoftwareBitmap, which is the form OcrEngine.RecognizeAsync
    /// accepts.
    /// </summary>
    private static async Task<OcrResult> RecognizeWithEngineAsync(BitmapSource source, OcrEngine engine)
    {
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(source));
        using var managed = new MemoryStream();
        encoder.Save(managed);
        var pngBytes = managed.ToArray();

        using var ras = new InMemoryRandomAccessStream();
        using (var output = ras.GetOutputStreamAt(0))
        using (var writer = new DataWriter(output))
        {
            writer.WriteBytes(pngBytes);
            await writer.StoreAsync();
            await writer.FlushAsync();
        }

        // This rewinds the stream so the decoder reads the PNG from its first byte.
        ras.Seek(0);
        var decoder = await global::Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(ras);
        using SoftwareBitmap software = await decoder.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);
        return await engine.RecognizeAsync(software);
    }

    /// <summary>
    /// Shrinks the image uniformly, only when a side exceeds max(512, OcrEngine.MaxImageDimension),
    /// using the smaller of the two axis ratios so both sides fit. For example, an image of 2M × M
    /// with a limit M is scaled by 0.5.
    /// </summary>
    private static BitmapSource PrepareForEngine(BitmapSource source, OcrEngine engine)
    {
        int max = (int)Math.Max(512, OcrEngine.MaxImageDimension);
        if (source.PixelWidth <= max && source.PixelHeight <= max) return source;
        var factor = Math.Min(max / (double)source.PixelWidth, max / (double)source.PixelHeight);
        return Scale(source, factor);
    }

    /// <summary>
    /// The factor is clamped to the range 0.05 to 4.
    /// </summary>
    private static BitmapSource Scale(BitmapSource source, double factor)
    {
        factor = Math.Clamp(factor, 0.05, 4.0);
        var transformed = new TransformedBitmap(source, new ScaleTransform(factor, factor));
        transformed.Freeze();
        return transformed;
    }

    private static BitmapSource Rotate(BitmapSource source, double angle)
    {
        var transformed = new TransformedBitmap(source, new RotateTransform(angle));
        transformed.Freeze();
        return transformed;
    }

    /// <summary>
    /// Converts to gray using BT.601 weights, then stretches about mid-gray by a factor of 1.55,
    /// optionally inverts, and forces alpha to opaque. For example, luma 200 becomes 239 and luma
    /// 50 becomes 7.
    /// </summary>
    private static BitmapSource EnhanceContrast(BitmapSource source, bool invert)
    {
        var bgra = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
        int width = bgra.PixelWidth, height = bgra.PixelHeight, stride = width * 4;
        var pixels = new byte[stride * height];
        bgra.CopyPixels(pixels, stride, 0);

        for (int i = 0; i < pixels.Length; i += 4)
        {
            double b = pixels[i], g = pixels[i + 1], r = pixels[i + 2];
            int luma = (int)Math.Clamp(0.114 * b + 0.587 * g + 0.299 * r, 0, 255);
            int v = (int)Math.Clamp((luma - 128) * 1.55 + 128.0, 0, 255);
            if (invert) v = 255 - v;
            pixels[i] = pixels[i + 1] = pixels[i + 2] = (byte)v;
            pixels[i + 3] = 255;
        }

        var wb = new WriteableBitmap(width, height, bgra.DpiX, bgra.DpiY, PixelFormats.Bgra32, null);
        wb.WritePixels(new Int32Rect(0, 0, width, height), pixels, stride, 0);
        wb.Freeze();
        return wb;
    }

    /// <summary>
    /// Picks the Otsu threshold, which maximizes the between-class variance weightB·weightF·(meanB
    /// − meanF)². Pixels at or above the threshold become white and the rest black. An empty image
    /// is returned unchanged.
    /// </summary>
    private static BitmapSource BinarizeOtsu(BitmapSource source)
    {
        var bgra = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
        int width = bgra.PixelWidth, height = bgra.PixelHeight, stride = width * 4;
        var pixels = new byte[stride * height];
        bgra.CopyPixels(pixels, stride, 0);
        if (pixels.Length == 0) return source;

        Span<int> histogram = stackalloc int[256];
        long sum = 0;
        int luminanceCount = 0;
        for (int i = 0; i < pixels.Length; i += 4)
        {
            int v = (int)Math.Clamp(0.114 * pixels[i] + 0.587 * pixels[i + 1] + 0.299 * pixels[i + 2], 0, 255);
            histogram[v]++;
            sum += v;
            luminanceCount++;
        }

        long sumB = 0, weightB = 0;
        double maxVariance = -1;
        int threshold = 128;
        for (int t = 0; t < 256; t++)
        {
            weightB += histogram[t];
            if (weightB == 0) continue;
            long weightF = luminanceCount - weightB;
            // Stopping once the upper class is empty avoids dividing by zero. For an image with a
            // single gray level this happens at the first non-empty bin, so the threshold stays at
            // 128.
            if (weightF == 0) break;
            sumB += (long)t * histogram[t];
            double meanB = (double)sumB / weightB;
            double meanF = (double)(sum - sumB) / weightF;
            double variance = (double)weightB * weightF * Math.Pow(meanB - meanF, 2);
            if (variance > maxVariance) { maxVariance = variance; threshold = t; }
        }

        // When the mean luma is below 115, black and white are swapped so the output is dark text
        // on a light background.
        bool invert = (double)sum / Math.Max(1, luminanceCount) < 115.0;

        for (int i = 0; i < pixels.Length; i += 4)
        {
            int luma = (int)Math.Clamp(0.114 * pixels[i] + 0.587 * pixels[i + 1] + 0.299 * pixels[i + 2], 0, 255);
            bool light = luma >= threshold;
            byte v = (byte)((invert ? !light : light) ? 255 : 0);
            pixels[i] = pixels[i + 1] = pixels[i + 2] = v;
            pixels[i + 3] = 255;
        }

        var wb = new WriteableBitmap(width, height, bgra.DpiX, bgra.DpiY, PixelFormats.Bgra32, null);
        wb.WritePixels(new Int32Rect(0, 0, width, height), pixels, stride, 0);
        wb.Freeze();
        return wb;
    }

    /// <summary>
    /// Scales the image so its longer side is at most 160 pixels, then returns the mean BT.601
    /// luma. For example, 1920 × 1080 is probed at 160 × 90. An empty image reports 255.
    /// </summary>
    private static double EstimateAverageLuminance(BitmapSource source)
    {
        var small = Math.Min(1.0, 160.0 / Math.Max(source.PixelWidth, source.PixelHeight));
        var probe = new FormatConvertedBitmap(small < 1 ? Scale(source, small) : source, PixelFormats.Bgra32, null, 0);
        int stride = probe.PixelWidth * 4;
        var pixels = new byte[stride * probe.PixelHeight];
        probe.CopyPixels(pixels, stride, 0);
        if (pixels.Length == 0) return 255;
        double sum = 0;
        int luminanceCount = 0;
        for (int i = 0; i < pixels.Length; i += 4)
        {
            sum += 0.114 * pixels[i] + 0.587 * pixels[i + 1] + 0.299 * pixels[i + 2];
            luminanceCount++;
        }
        return luminanceCount == 0 ? 255 : sum / luminanceCount;
    }
}
