/*
 * Joins a vertical series of captured screen segments into one tall bitmap. For each adjacent
 * pair, FindVerticalOverlapDetailed looks for the band where the bottom of the previous segment
 * repeats in the next one, allowing for a skipped band at the top of the next segment.
 * RefineTrimForSeam then shifts that cut by a few rows so the seam rows line up. StitchVertical
 * first measures every seam and the total height, then draws each segment under the last with its
 * repeated rows cut off, optionally fading a short strip across the seam. FrameDifference gives a
 * coarse mean colour difference between two frames, and all pixel comparisons read BGRA byte
 * copies made through ToBgra.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Color = System.Windows.Media.Color;
using Point = System.Windows.Point;

namespace ScreenShotPro.Services
{
    /// <summary>
    /// For n input segments, Overlaps and Confidences hold n-1 entries, one per seam in order; they
    /// are empty when a single segment is passed through.
    /// </summary>
    public sealed record StitchInfo(BitmapSource Image, IReadOnlyList<int> Overlaps, IReadOnlyList<double> Confidences);

    /// <summary>
    /// Pixels is the number of rows to cut from the top of the next segment, which the detailed
    /// search sets to TopSkip + MatchedOverlap. Score is the mean per-pixel difference, where lower
    /// is better. A Confidence of 0 with Pixels 0 means no usable overlap was found.
    /// </summary>
    public sealed record OverlapMatch(int Pixels, double Score, double Confidence, int TopSkip = 0, int MatchedOverlap = 0);

    public static class LongCaptureService
    {
        /// <summary>
        /// Each segment is drawn at x = 0 at its own pixel size, so a segment narrower than
        /// maxWidth leaves the rest of its rows unpainted in the Pbgra32 result. An empty list
        /// throws.
        /// </summary>
        public static StitchInfo StitchVertical(IReadOnlyList<BitmapSource> segments, bool blendSeams = true, int seamBlendPixels = 8)
        {
            if (segments.Count == 0)
                throw new ArgumentException("No hay tramos para unir.");
            // A single segment is returned as is, without rendering.
            if (segments.Count == 1)
                return new StitchInfo(segments[0], Array.Empty<int>(), Array.Empty<double>());

            var overlaps = new List<OverlapMatch>();
            var overlapPixels = new List<int>();
            var confidences = new List<double>();
            // The height is the full first segment plus, for each later segment, its height minus
            // the trimmed rows, never less than 1. For example, two 1000-row segments with a
            // 300-row match give 1000 + 700 = 1700.
            int totalHeight = segments[0].PixelHeight;
            int maxWidth = segments.Max(x => x.PixelWidth);

            for (int index = 1; index < segments.Count; index++)
            {
                var match = FindVerticalOverlapDetailed(segments[index - 1], segments[index]);
                if (match.Pixels > 0 && match.Confidence > 0.0)
                {
                    // Refinement runs only when a real match was found, and uses a radius of 8
                    // rows. TopSkip is capped at the refined trim so that MatchedOverlap stays
                    // non-negative. For example, TopSkip 32 with Pixels 332 refined to 328 gives
                    // TopSkip 32 and MatchedOverlap 296.
                    int refined = RefineTrimForSeam(segments[index - 1], segments[index], match.Pixels, 8);
                    if (refined > 0)
                    {
                        int refinedSkip = Math.Min(match.TopSkip, refined);
                        match = match with { Pixels = refined, TopSkip = refinedSkip, MatchedOverlap = Math.Max(0, refined - refinedSkip) };
                    }
                }
                overlaps.Add(match);
                overlapPixels.Add(match.Pixels);
                confidences.Add(match.Confidence);
                totalHeight += Math.Max(1, segments[index].PixelHeight - match.Pixels);
            }

            // The limit is checked on the computed height before anything is drawn or allocated.
            if (totalHeight > 30_000)
                throw new InvalidOperationException("La captura resultante supera 30.000 píxeles de alto. Finaliza antes o usa menos tramos.");

            // Se mantiene la franja de fusión en un rango estrecho.
            seamBlendPixels = Math.Clamp(seamBlendPixels, 0, 24);

            // Drawing is recorded into a DrawingVisual and rasterized afterwards, and y is the
            // output row where the next segment starts.
            var visual = new DrawingVisual();
            using (var dc = visual.RenderOpen())
            {
                int y = 0;
                dc.DrawImage(segments[0], new Rect(0, 0, segments[0].PixelWidth, segments[0].PixelHeight));
                y += segments[0].PixelHeight;

                for (int index = 1; index < segments.Count; index++)
                {
                    var segment = segments[index];
                    var match = overlaps[index - 1];
                    // Both clamps leave at least one row of the segment visible, matching the
                    // minimum of 1 row used when totalHeight was summed.
                    int topSkip = Math.Clamp(match.TopSkip, 0, Math.Max(0, segment.PixelHeight - 1));
                    int matchedOverlap = Math.Clamp(match.MatchedOverlap, 0, Math.Max(0, segment.PixelHeight - topSkip - 1));
                    // When the split into skip and matched rows leaves no matched rows but a trim
                    // exists, the whole trim is treated as matched overlap with no skip, so
                    // blending can still use it.
                    if (matchedOverlap <= 0 && match.Pixels > 0)
                    {
                        topSkip = 0;
                        matchedOverlap = Math.Min(match.Pixels, Math.Max(0, segment.PixelHeight - 1));
                    }
                    int trim = Math.Clamp(topSkip + matchedOverlap, 0, Math.Max(0, segment.PixelHeight - 1));
                    int visibleHeight = Math.Max(1, segment.PixelHeight - trim);

                    // El blending reconstruye sólo la franja detectada como
                    // traslape real.
                    int blendHeight = blendSeams ? Math.Min(seamBlendPixels, matchedOverlap) : 0;
                    // A blend strip needs at least two rows for the gradient to mean anything.
                    if (blendHeight >= 2)
                    {
                        // The strip is the last blendHeight rows of the trimmed region, that is,
                        // the rows just above the first visible row, and it never reaches into the
                        // skipped top band. For example, topSkip 20, matchedOverlap 300 and blend
                        // 8 give trim 320 and a strip of rows 312 to 319, drawn over the last 8
                        // rows already output.
                        int blendStartInChild = Math.Max(topSkip, trim - blendHeight);
                        int available = Math.Min(blendHeight, segment.PixelHeight - blendStartInChild);
                        if (available > 0)
                        {
                            var overlap = new CroppedBitmap(segment, new Int32Rect(0, blendStartInChild, segment.PixelWidth, available));
                            overlap.Freeze();
                            // This vertical mask goes from transparent at the top of the strip, to
                            // about 86% opaque (alpha 220) at 72%, to fully opaque at the bottom.
                            // The strip therefore fades from the previous image into the new
                            // segment as it nears the seam.
                            var mask = new LinearGradientBrush
                            {
                                StartPoint = new Point(0, 0),
                                EndPoint = new Point(0, 1)
                            };
                            mask.GradientStops.Add(new GradientStop(Colors.Transparent, 0));
                            mask.GradientStops.Add(new GradientStop(Color.FromArgb(220, 255, 255, 255), 0.72));
                            mask.GradientStops.Add(new GradientStop(Colors.White, 1));
                            dc.PushOpacityMask(mask);
                            // The strip is placed at y - available, on top of rows of the previous
                            // segment that were already drawn.
                            dc.DrawImage(overlap, new Rect(0, y - available, overlap.PixelWidth, overlap.PixelHeight));
                            dc.Pop();
                        }
                    }

                    // With a trim of zero the whole segment is drawn; otherwise only rows from
                    // trim downward are drawn.
                    BitmapSource drawable = trim > 0
                        ? new CroppedBitmap(segment, new Int32Rect(0, trim, segment.PixelWidth, visibleHeight))
                        : segment;
                    drawable.Freeze();
                    dc.DrawImage(drawable, new Rect(0, y, drawable.PixelWidth, drawable.PixelHeight));
                    y += drawable.PixelHeight;
                }
            }

            // A DPI of 96 makes device-independent units equal pixels, so the pixel-based
            // rectangles used while drawing map one to one.
            var target = new RenderTargetBitmap(maxWidth, totalHeight, 96, 96, PixelFormats.Pbgra32);
            target.Render(visual);
            target.Freeze();
            // The overlaps returned are the refined trims, not the raw search results.
            return new StitchInfo(target, overlapPixels, confidences);
        }

        /// <summary>
        /// Returns only the total number of rows to cut from the top of current, or 0 when no match
        /// was found.
        /// </summary>
        public static int FindVerticalOverlap(BitmapSource previous, BitmapSource current)
        {
            return FindVerticalOverlapDetailed(previous, current).Pixels;
        }

        /// <summary>
        /// Runs a coarse-to-fine grid search over two values: top, the rows skipped at the top of
        /// current, and overlap, the rows of the previous frame's bottom band that reappear after
        /// that skip. It returns no match when the shared area is under 40 pixels wide or 80 rows
        /// tall, or when the best mean difference is above 46.
        /// </summary>
        public static OverlapMatch FindVerticalOverlapDetailed(BitmapSource previous, BitmapSource current)
        {
            int compareWidth = Math.Min(previous.PixelWidth, current.PixelWidth);
            int compareHeight = Math.Min(previous.PixelHeight, current.PixelHeight);
            if (compareWidth < 40 || compareHeight < 80) return new OverlapMatch(0, double.MaxValue, 0.0);

            var prev = ToBgra(previous);
            var cur = ToBgra(current);
            int prevStride = prev.PixelWidth * 4;
            int curStride = cur.PixelWidth * 4;
            var prevBytes = new byte[prevStride * prev.PixelHeight];
            var curBytes = new byte[curStride * cur.PixelHeight];
            prev.CopyPixels(prevBytes, prevStride, 0);
            cur.CopyPixels(curBytes, curStride, 0);

            // For example, a shared height of 900 gives minOverlap max(28, 40) = 40 and maxTop
            // min(180, 225) = 180.
            int minOverlap = Math.Max(28, compareHeight / 22);
            int maxTop = Math.Min(180, Math.Max(0, compareHeight / 4));
            double best = double.MaxValue;
            int bestOverlap = 0;
            int bestTop = 0;

            // Primera pasada gruesa; la segunda refina con paso de 2
            // alrededor del mejor candidato.
            for (int top = 0; top <= maxTop; top += 16)
            {
                // This keeps 10 rows of current below the matched band and caps the band at 88% of
                // the height. At height 900 and top 0 that is min(890, 792) = 792.
                int maxOverlap = Math.Min(compareHeight - top - 10, (int)(compareHeight * 0.88));
                if (maxOverlap <= minOverlap) continue;
                for (int overlap = minOverlap; overlap <= maxOverlap; overlap += 6)
                {
                    double score = Score(prevBytes, curBytes, prevStride, curStride, compareWidth, previous.PixelHeight, overlap, top);
                    if (score < best) { best = score; bestOverlap = overlap; bestTop = top; }
                }
            }

            // The refine window is ±18 rows of skip and ±12 rows of overlap, in steps of 2. It
            // starts from the coarse best score, and only a strictly lower score replaces it.
            int topRefineStart = Math.Max(0, bestTop - 18);
            int topRefineStop = Math.Min(maxTop, bestTop + 18);
            int overlapRefineStart = Math.Max(minOverlap, bestOverlap - 12);
            int overlapRefineStop = Math.Min(compareHeight - 10, bestOverlap + 12);
            for (int top = topRefineStart; top <= topRefineStop; top += 2)
            {
                int maxOverlap = Math.Min(compareHeight - top - 10, overlapRefineStop);
                for (int overlap = overlapRefineStart; overlap <= maxOverlap; overlap += 2)
                {
                    double score = Score(prevBytes, curBytes, prevStride, curStride, compareWidth, previous.PixelHeight, overlap, top);
                    if (score < best) { best = score; bestOverlap = overlap; bestTop = top; }
                }
            }

            // Confidence falls linearly from 100 at score 0. Score 26 gives 50, and the accepted
            // limit of 46 gives about 11.5; the result is never below 1.
            if (bestOverlap <= 0 || best > 46.0) return new OverlapMatch(0, best, 0.0);
            double confidence = Math.Clamp(100.0 * (1.0 - best / 52.0), 1.0, 100.0);
            // The returned trim is skip plus overlap, capped at one row less than the shared
            // height.
            return new OverlapMatch(Math.Min(compareHeight - 1, bestTop + bestOverlap), best, confidence, bestTop, bestOverlap);
        }

        /// <summary>
        /// Gives the mean absolute difference per RGB channel, on a 0–255 scale, over a grid of
        /// about 48 × 32 sample points; alpha is ignored. It returns double.MaxValue when either
        /// image has no area.
        /// </summary>
        public static double FrameDifference(BitmapSource first, BitmapSource second)
        {
            int compareWidth = Math.Min(first.PixelWidth, second.PixelWidth);
            int compareHeight = Math.Min(first.PixelHeight, second.PixelHeight);
            if (compareWidth <= 0 || compareHeight <= 0) return double.MaxValue;

            var one = ToBgra(first);
            var two = ToBgra(second);
            int oneStride = one.PixelWidth * 4;
            int twoStride = two.PixelWidth * 4;
            var left = new byte[oneStride * one.PixelHeight];
            var right = new byte[twoStride * two.PixelHeight];
            one.CopyPixels(left, oneStride, 0);
            two.CopyPixels(right, twoStride, 0);

            // El resultado es la media de la diferencia absoluta en canales
            // RGB sobre una muestra reducida de píxeles.
            int stepX = Math.Max(1, compareWidth / 48);
            // For example, 960 × 640 gives steps of 20 in both directions, starting at pixel 10 of
            // each axis.
            int stepY = Math.Max(1, compareHeight / 32);
            long total = 0;
            long samples = 0;
            for (int y = stepY / 2; y < compareHeight; y += stepY)
            {
                for (int x = stepX / 2; x < compareWidth; x += stepX)
                {
                    int a = y * oneStride + x * 4;
                    int b = y * twoStride + x * 4;
                    total += Math.Abs(left[a] - right[b]);
                    total += Math.Abs(left[a + 1] - right[b + 1]);
                    total += Math.Abs(left[a + 2] - right[b + 2]);
                    samples += 3;
                }
            }

            return samples == 0 ? double.MaxValue : (double)total / samples;
        }

        /// <summary>
        /// Tries each trim from baseTrim − radius to baseTrim + radius. It keeps the one where the
        /// three rows just above the first visible row of current best match the last three rows of
        /// previous, so that the seam continues the previous image. It returns baseTrim unchanged
        /// when the images are too small to sample.
        /// </summary>
        private static int RefineTrimForSeam(BitmapSource previous, BitmapSource current, int baseTrim, int searchRadius)
        {
            int compareWidth = Math.Min(previous.PixelWidth, current.PixelWidth);
            if (compareWidth < 16 || previous.PixelHeight < 4 || current.PixelHeight < 6) return baseTrim;

            var prev = ToBgra(previous);
            var cur = ToBgra(current);
            int prevStride = prev.PixelWidth * 4;
            int curStride = cur.PixelWidth * 4;
            var prevBytes = new byte[prevStride * prev.PixelHeight];
            var curBytes = new byte[curStride * cur.PixelHeight];
            prev.CopyPixels(prevBytes, prevStride, 0);
            cur.CopyPixels(curBytes, curStride, 0);

            int radius = Math.Max(1, searchRadius);
            // A lower bound of 3 keeps candidate − 3 at or above row 0. For example, baseTrim 300
            // and radius 8 test trims 292 through 308.
            int low = Math.Max(3, baseTrim - radius);
            int high = Math.Min(current.PixelHeight - 2, baseTrim + radius);
            // Only the middle 88% of the width is sampled, in about 64 columns.
            int left = Math.Max(2, (int)(compareWidth * 0.06));
            int right = Math.Min(compareWidth - 2, (int)(compareWidth * 0.94));
            int stepX = Math.Max(1, Math.Max(1, right - left) / 64);
            double best = double.MaxValue;
            // The comparison is strict, so on equal scores the lowest candidate wins.
            int bestTrim = Math.Clamp(baseTrim, low, high);

            for (int candidate = low; candidate <= high; candidate++)
            {
                long total = 0;
                long samples = 0;
                for (int sample = 0; sample < 3; sample++)
                {
                    int py = previous.PixelHeight - 3 + sample;
                    int cy = candidate - 3 + sample;
                    if (cy < 0 || cy >= current.PixelHeight) continue;
                    for (int x = left; x < right; x += stepX)
                    {
                        int pi = py * prevStride + x * 4;
                        int ci = cy * curStride + x * 4;
                        total += Math.Abs(prevBytes[pi] - curBytes[ci]);
                        total += Math.Abs(prevBytes[pi + 1] - curBytes[ci + 1]);
                        total += Math.Abs(prevBytes[pi + 2] - curBytes[ci + 2]);
                        samples += 3;
                    }
                }
                if (samples == 0) continue;
                double score = (double)total / samples;
                if (score < best)
                {
                    best = score;
                    bestTrim = candidate;
                }
            }

            return bestTrim;
        }

        /// <summary>
        /// Compares 16 evenly spaced row pairs across the band: row (heightA − overlap + offset) of
        /// the first image against row (skip + offset) of the second. Columns span 8% to 92% of the
        /// width in about 34 steps. Each sample is the integer average of the three channel
        /// differences, and the result is their mean.
        /// </summary>
        private static double Score(byte[] a, byte[] b, int strideA, int strideB, int width, int heightA, int overlap, int currentTopSkip)
        {
            int left = Math.Max(2, (int)(width * 0.08));
            int right = Math.Min(width - 2, (int)(width * 0.92));
            int stepX = Math.Max(1, Math.Max(1, right - left) / 34);
            long total = 0;
            long samples = 0;
            for (int sample = 0; sample < 16; sample++)
            {
                // The offsets run from 0 to overlap − 1. For example, an overlap of 100 gives 0,
                // 7, 13 and so on up to 99, so both edges of the band are always compared.
                int yOffset = (int)Math.Round((overlap - 1) * sample / 15.0);
                int yA = heightA - overlap + yOffset;
                int yB = currentTopSkip + yOffset;
                for (int x = left; x < right; x += stepX)
                {
                    int ia = yA * strideA + x * 4;
                    int ib = yB * strideB + x * 4;
                    int diff = Math.Abs(a[ia] - b[ib]) + Math.Abs(a[ia + 1] - b[ib + 1]) + Math.Abs(a[ia + 2] - b[ib + 2]);
                    total += diff / 3;
                    samples++;
                }
            }
            return samples == 0 ? double.MaxValue : (double)total / samples;
        }

        /// <summary>
        /// Bgra32 and Pbgra32 are both returned unchanged, so byte offsets 0, 1 and 2 are always
        /// blue, green and red. Any other format is converted to Bgra32 and frozen.
        /// </summary>
        private static BitmapSource ToBgra(BitmapSource src)
        {
            if (src.Format == PixelFormats.Bgra32 || src.Format == PixelFormats.Pbgra32) return src;
            var converted = new FormatConvertedBitmap(src, PixelFormats.Bgra32, null, 0);
            converted.Freeze();
            return converted;
        }
    }
}
