using System.Globalization;
using System.IO;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace ScreenShotPro.Services;

/// <summary>
/// Devuelve una miniatura ligera y congelada para la biblioteca.
/// No toca el editor ni la captura original: solo usa un BitmapImage con
/// DecodePixelWidth para no decodificar PNGs gigantes a tamaño completo.
/// </summary>
public sealed class LibraryThumbnailConverter : IValueConverter
{
    /// <summary>
    /// Maps each cache key to a weak reference, so a thumbnail no longer held by the UI can be
    /// collected; its dead entry stays until pruning.
    /// </summary>
    private static readonly Dictionary<string, WeakReference<BitmapSource>> Cache =
        new(StringComparer.OrdinalIgnoreCase);
    private static readonly object Sync = new();

    public object? Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is not string path || string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return null;

        // The key joins the path, the width parameter and the file's last write ticks, so an
        // edited file or a different width decodes a new entry.
        var cacheKey = path + "|" + parameter + "|" + File.GetLastWriteTimeUtc(path).Ticks;
        lock (Sync)
        {
            if (Cache.TryGetValue(cacheKey, out var weak) && weak.TryGetTarget(out var existing))
                return existing;
        }

        try
        {
            var target = 320;
            // A non-string or unparseable parameter keeps 320; otherwise "50" becomes 96 and
            // "1000" becomes 720.
            if (parameter is string raw && int.TryParse(raw, out var requested))
                target = Math.Clamp(requested, 96, 720);

            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad reads the image fully during EndInit, so the file is not kept open
            // afterwards.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
            bitmap.DecodePixelWidth = target;
            bitmap.UriSource = new Uri(path, UriKind.Absolute);
            bitmap.EndInit();
            // Freezing makes the bitmap immutable and usable from any thread.
            bitmap.Freeze();

            lock (Sync)
            {
                Cache[cacheKey] = new WeakReference<BitmapSource>(bitmap);
                // Above 1200 entries, up to 300 collected ones are removed; live entries remain,
                // so the count can stay above 1200.
                if (Cache.Count > 1200)
                {
                    var stale = Cache.Where(x => !x.Value.TryGetTarget(out _)).Select(x => x.Key).Take(300).ToList();
                    foreach (var key in stale) Cache.Remove(key);
                }
            }
            return bitmap;
        }
        catch
        {
            // Load or decode failures return null like a missing file, and nothing is cached.
            return null;
        }
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
}
