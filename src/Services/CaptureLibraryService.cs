/*
 * Keeps a library of image files under a root folder, alongside a SQLite table that records each
 * file's relative path, dimensions, size, source and user metadata. Add encodes a bitmap to a new
 * PNG and AddExternalFile copies an existing file; each then inserts a row and returns the item it
 * built. Query, GetSources, GetStats and GetTypeStats read rows back, while the update, favorite
 * and delete methods change them. Each public method that touches the database takes the shared
 * lock and calls EnsureReady first, so the folder, table, indexes and OcrText column exist before
 * any statement runs. Each then opens its own short-lived connection through Open.
 */
using System.Globalization;
using System.IO;
using System.Windows.Media.Imaging;
using Microsoft.Data.Sqlite;
using ScreenShotPro.Models;

namespace ScreenShotPro.Services;

public static class CaptureLibraryService
{
    /// <summary>
    /// Serialises all file and database work in this class. Monitor locks are reentrant, so methods
    /// that already hold it can still call EnsureReady, which locks it again.
    /// </summary>
    private static readonly object Sync = new();

    /// <summary>
    /// Read from settings on every access, so changing the setting changes where new files and the
    /// database go. A configured value is trimmed, and a blank or whitespace value falls back to
    /// the Pictures folder.
    /// </summary>
    public static string RootFolder
    {
        get
        {
            var configured = App.Settings.Current.CaptureLibraryFolder?.Trim();
            if (!string.IsNullOrWhiteSpace(configured)) return configured;
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "ScreenShot PRO", "Biblioteca");
        }
    }

    /// <summary>
    /// The database sits inside the root folder, so a different root means a different database.
    /// </summary>
    public static string DatabasePath => Path.Combine(RootFolder, "ScreenShotLibrary.db");

    /// <summary>
    /// Idempotent: the IF NOT EXISTS clauses make repeated calls harmless. CREATE TABLE IF NOT
    /// EXISTS leaves an existing table untouched, so EnsureColumn then adds OcrText to tables
    /// created without it.
    /// </summary>
    public static void EnsureReady()
    {
        lock (Sync)
        {
            Directory.CreateDirectory(RootFolder);
            using var cn = Open();
            using var cmd = cn.CreateCommand();
            cmd.CommandText = """
CREATE TABLE IF NOT EXISTS Captures (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    CreatedLocal TEXT NOT NULL,
    RelativePath TEXT NOT NULL UNIQUE,
    FileName TEXT NOT NULL,
    Width INTEGER NOT NULL,
    Height INTEGER NOT NULL,
    FileSize INTEGER NOT NULL,
    Source TEXT NOT NULL DEFAULT 'Captura',
    Tags TEXT NOT NULL DEFAULT '',
    Notes TEXT NOT NULL DEFAULT '',
    OcrText TEXT NOT NULL DEFAULT '',
    Favorite INTEGER NOT NULL DEFAULT 0
);
CREATE INDEX IF NOT EXISTS IX_Captures_CreatedLocal ON Captures(CreatedLocal DESC);
CREATE INDEX IF NOT EXISTS IX_Captures_FileName ON Captures(FileName);
CREATE INDEX IF NOT EXISTS IX_Captures_Source ON Captures(Source);
""";
            cmd.ExecuteNonQuery();
            EnsureColumn(cn, "OcrText", "TEXT NOT NULL DEFAULT ''");
        }
    }

    private static void EnsureColumn(SqliteConnection cn, string name, string definition)
    {
        using var check = cn.CreateCommand();
        check.CommandText = "PRAGMA table_info(Captures)";
        using var reader = check.ExecuteReader();
        bool exists = false;
        while (reader.Read()) if (string.Equals(reader.GetString(1), name, StringComparison.OrdinalIgnoreCase)) { exists = true; break; }
        reader.Close();
        if (exists) return;
        using var alter = cn.CreateCommand();
        alter.CommandText = $"ALTER TABLE Captures ADD COLUMN {name} {definition}";
        alter.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns null without writing anything when the library is disabled. The file goes to
    /// Capturas, or Capturas\yyyy-MM when monthly folders are on. Its name is a millisecond
    /// timestamp plus the first six hex characters of a new GUID.
    /// </summary>
    public static CaptureLibraryItem? Add(BitmapSource bitmap, string source = "Captura")
    {
        if (!App.Settings.Current.CaptureLibraryEnabled) return null;
        lock (Sync)
        {
            EnsureReady();
            // Local time, stored with the round-trip "O" format; Query compares these strings as
            // text for its date filters and sorting.
            var created = DateTime.Now;
            var folder = App.Settings.Current.CaptureLibraryUseMonthlyFolders ? Path.Combine("Capturas", created.ToString("yyyy-MM")) : "Capturas";
            var dir = Path.Combine(RootFolder, folder);
            Directory.CreateDirectory(dir);
            var name = $"ScreenShot_{created:yyyy-MM-dd_HH-mm-ss-fff}_{Guid.NewGuid().ToString("N")[..6]}.png";
            var full = Path.Combine(dir, name);
            // Stored relative to the root, so Read can rejoin it with whatever RootFolder is
            // current.
            var rel = Path.GetRelativePath(RootFolder, full);

            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            // FileMode.CreateNew throws instead of overwriting if the generated name already
            // exists. The stream is closed before FileInfo reads the length, so FileSize is the
            // encoded PNG size.
            using (var fs = new FileStream(full, FileMode.CreateNew, FileAccess.Write, FileShare.Read)) encoder.Save(fs);

            var fi = new FileInfo(full);
            using var cn = Open();
            using var cmd = cn.CreateCommand();
            // The scalar comes from the SELECT, giving the new row's Id. Tags, Notes and OcrText
            // start empty and Favorite starts at 0.
            cmd.CommandText = """
INSERT INTO Captures(CreatedLocal,RelativePath,FileName,Width,Height,FileSize,Source,Tags,Notes,OcrText,Favorite)
VALUES($created,$path,$file,$w,$h,$size,$source,'','','',0);
SELECT last_insert_rowid();
""";
            cmd.Parameters.AddWithValue("$created", created.ToString("O"));
            cmd.Parameters.AddWithValue("$path", rel);
            cmd.Parameters.AddWithValue("$file", name);
            cmd.Parameters.AddWithValue("$w", bitmap.PixelWidth);
            cmd.Parameters.AddWithValue("$h", bitmap.PixelHeight);
            cmd.Parameters.AddWithValue("$size", fi.Length);
            // A blank source becomes "Captura". The assignment inside the argument also updates
            // the local, so the returned item matches the stored row.
            cmd.Parameters.AddWithValue("$source", source = string.IsNullOrWhiteSpace(source) ? "Captura" : source);
            var id = (long)(cmd.ExecuteScalar() ?? 0L);
            return new CaptureLibraryItem { Id = id, CreatedLocal = created, RelativePath = rel, FullPath = full, FileName = name, Width = bitmap.PixelWidth, Height = bitmap.PixelHeight, FileSize = fi.Length, Source = source };
        }
    }

    /// <summary>
    /// Returns null when the library is disabled or the source file is missing. The copy keeps the
    /// source extension lowercased, or ".bin" when it has none. Caller-supplied sizes are clamped
    /// to at least 1, e.g. a width of 0 is stored as 1. Copy with overwrite false throws if the
    /// name exists.
    /// </summary>
    public static CaptureLibraryItem? AddExternalFile(string sourceFilePath, int width, int height, string source = "Archivo")
    {
        if (!App.Settings.Current.CaptureLibraryEnabled) return null;
        if (string.IsNullOrWhiteSpace(sourceFilePath) || !File.Exists(sourceFilePath)) return null;
        lock (Sync)
        {
            EnsureReady();
            var created = DateTime.Now;
            var folder = App.Settings.Current.CaptureLibraryUseMonthlyFolders ? Path.Combine("Capturas", created.ToString("yyyy-MM")) : "Capturas";
            var dir = Path.Combine(RootFolder, folder);
            Directory.CreateDirectory(dir);

            var extension = Path.GetExtension(sourceFilePath);
            if (string.IsNullOrWhiteSpace(extension)) extension = ".bin";
            var name = $"ScreenShot_{created:yyyy-MM-dd_HH-mm-ss-fff}_{Guid.NewGuid().ToString("N")[..6]}{extension.ToLowerInvariant()}";
            var full = Path.Combine(dir, name);
            File.Copy(sourceFilePath, full, overwrite: false);
            var rel = Path.GetRelativePath(RootFolder, full);
            var fi = new FileInfo(full);

            using var cn = Open();
            using var cmd = cn.CreateCommand();
            cmd.CommandText = """
INSERT INTO Captures(CreatedLocal,RelativePath,FileName,Width,Height,FileSize,Source,Tags,Notes,OcrText,Favorite)
VALUES($created,$path,$file,$w,$h,$size,$source,'','','',0);
SELECT last_insert_rowid();
""";
            cmd.Parameters.AddWithValue("$created", created.ToString("O"));
            cmd.Parameters.AddWithValue("$path", rel);
            cmd.Parameters.AddWithValue("$file", name);
            cmd.Parameters.AddWithValue("$w", Math.Max(1, width));
            cmd.Parameters.AddWithValue("$h", Math.Max(1, height));
            cmd.Parameters.AddWithValue("$size", fi.Length);
            cmd.Parameters.AddWithValue("$source", source = string.IsNullOrWhiteSpace(source) ? "Archivo" : source);
            var id = (long)(cmd.ExecuteScalar() ?? 0L);
            return new CaptureLibraryItem { Id = id, CreatedLocal = created, RelativePath = rel, FullPath = full, FileName = name, Width = Math.Max(1, width), Height = Math.Max(1, height), FileSize = fi.Length, Source = source };
        }
    }

    /// <summary>
    /// A days value of zero or less means no date limit. Otherwise the lower bound is now minus
    /// days, e.g. 7 keeps rows created in the last seven days, sorted newest first.
    /// </summary>
    public static IReadOnlyList<CaptureLibraryItem> Query(string? text = null, int days = 0, bool favoritesOnly = false, int limit = 2000)
        => Query(new CaptureLibraryQuery(text, days <= 0 ? null : System.DateTime.Now.AddDays(-days), null, null, null, 0, 0, favoritesOnly, "DateDesc", limit));

    /// <summary>
    /// Each filter that is set adds one clause, and the clauses are joined with AND; all values are
    /// bound as parameters.
    /// </summary>
    public static IReadOnlyList<CaptureLibraryItem> Query(CaptureLibraryQuery options)
    {
        lock (Sync)
        {
            EnsureReady();
            using var cn = Open();
            using var cmd = cn.CreateCommand();
            var where = new List<string>();
            // Substring match across five columns. SQLite LIKE ignores ASCII case by default, and
            // % or _ typed into the text act as wildcards.
            if (!string.IsNullOrWhiteSpace(options.Text))
            {
                where.Add("(FileName LIKE $q OR Tags LIKE $q OR Notes LIKE $q OR Source LIKE $q OR OcrText LIKE $q)");
                cmd.Parameters.AddWithValue("$q", "%" + options.Text.Trim() + "%");
            }
            // From is inclusive and To exclusive, both compared as "O" formatted strings.
            if (options.From.HasValue)
            {
                where.Add("CreatedLocal >= $from");
                cmd.Parameters.AddWithValue("$from", options.From.Value.ToString("O"));
            }
            if (options.To.HasValue)
            {
                where.Add("CreatedLocal < $to");
                cmd.Parameters.AddWithValue("$to", options.To.Value.ToString("O"));
            }
            if (!string.IsNullOrWhiteSpace(options.FileType))
            {
                // A leading dot is ignored. "JPG" and "JPEG" both match .jpg and .jpeg names; any
                // other value, e.g. "png", becomes the pattern "%.png".
                var normalized = options.FileType.Trim().TrimStart('.');
                if (normalized.Equals("JPG", StringComparison.OrdinalIgnoreCase) || normalized.Equals("JPEG", StringComparison.OrdinalIgnoreCase))
                {
                    where.Add("(FileName LIKE $typeJpg OR FileName LIKE $typeJpeg)");
                    cmd.Parameters.AddWithValue("$typeJpg", "%.jpg");
                    cmd.Parameters.AddWithValue("$typeJpeg", "%.jpeg");
                }
                else
                {
                    where.Add("FileName LIKE $type");
                    cmd.Parameters.AddWithValue("$type", "%." + normalized);
                }
            }
            if (!string.IsNullOrWhiteSpace(options.Source))
            {
                where.Add("Source = $source");
                cmd.Parameters.AddWithValue("$source", options.Source.Trim());
            }
            // MinBytes is inclusive and MaxBytes exclusive; zero or negative disables either
            // bound.
            if (options.MinBytes > 0)
            {
                where.Add("FileSize >= $minBytes");
                cmd.Parameters.AddWithValue("$minBytes", options.MinBytes);
            }
            if (options.MaxBytes > 0)
            {
                where.Add("FileSize < $maxBytes");
                cmd.Parameters.AddWithValue("$maxBytes", options.MaxBytes);
            }
            if (options.FavoritesOnly) where.Add("Favorite = 1");

            // Any unrecognised Sort value falls back to newest first. Size and resolution sorts
            // break ties by newest first.
            var orderBy = options.Sort switch
            {
                "DateAsc" => "CreatedLocal ASC",
                "NameAsc" => "FileName COLLATE NOCASE ASC",
                "NameDesc" => "FileName COLLATE NOCASE DESC",
                "SizeDesc" => "FileSize DESC, CreatedLocal DESC",
                "SizeAsc" => "FileSize ASC, CreatedLocal DESC",
                "ResolutionDesc" => "(Width * Height) DESC, CreatedLocal DESC",
                _ => "CreatedLocal DESC"
            };

            // Only orderBy is interpolated, and it comes from the fixed strings above; every value
            // goes through a parameter.
            cmd.CommandText = $"SELECT Id,CreatedLocal,RelativePath,FileName,Width,Height,FileSize,Source,Tags,Notes,OcrText,Favorite FROM Captures" +
                              (where.Count > 0 ? " WHERE " + string.Join(" AND ", where) : "") +
                              $" ORDER BY {orderBy} LIMIT $limit";
            // Keeps the limit between 1 and 10000, e.g. 0 becomes 1 and 50000 becomes 10000.
            cmd.Parameters.AddWithValue("$limit", Math.Clamp(options.Limit, 1, 10000));
            var list = new List<CaptureLibraryItem>();
            using var rd = cmd.ExecuteReader();
            while (rd.Read()) list.Add(Read(rd));
            return list;
        }
    }

    /// <summary>
    /// Returns distinct non-blank sources, ordered case-insensitively, e.g. for a source filter
    /// list.
    /// </summary>
    public static IReadOnlyList<string> GetSources()
    {
        lock (Sync)
        {
            EnsureReady();
            using var cn = Open();
            using var cmd = cn.CreateCommand();
            cmd.CommandText = "SELECT DISTINCT Source FROM Captures WHERE TRIM(Source) <> '' ORDER BY Source COLLATE NOCASE";
            var sources = new List<string>();
            using var rd = cmd.ExecuteReader();
            while (rd.Read()) sources.Add(rd.GetString(0));
            return sources;
        }
    }

    /// <summary>
    /// Uses FullPath when set, otherwise joins RelativePath to the current root. Items built by
    /// Read always have FullPath set.
    /// </summary>
    public static string ResolvePath(CaptureLibraryItem item)
    {
        if (string.IsNullOrWhiteSpace(item.FullPath)) return Path.Combine(RootFolder, item.RelativePath);
        return item.FullPath;
    }

    /// <summary>
    /// Overwrites all three fields together; null text is stored as an empty string. An unknown id
    /// updates no rows and raises no error.
    /// </summary>
    public static void UpdateMetadata(long id, string? tags, string? notes, bool favorite)
    {
        lock (Sync)
        {
            EnsureReady();
            using var cn = Open();
            using var cmd = cn.CreateCommand();
            cmd.CommandText = "UPDATE Captures SET Tags=$tags, Notes=$notes, Favorite=$favorite WHERE Id=$id";
            cmd.Parameters.AddWithValue("$tags", tags?.Trim() ?? "");
            cmd.Parameters.AddWithValue("$notes", notes?.Trim() ?? "");
            cmd.Parameters.AddWithValue("$favorite", favorite ? 1 : 0);
            cmd.Parameters.AddWithValue("$id", id);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Null becomes an empty string, so OcrText never holds NULL from this method.
    /// </summary>
    public static void UpdateOcrText(long id, string? ocrText)
    {
        lock (Sync)
        {
            EnsureReady();
            using var cn = Open();
            using var cmd = cn.CreateCommand();
            cmd.CommandText = "UPDATE Captures SET OcrText=$ocr WHERE Id=$id";
            cmd.Parameters.AddWithValue("$ocr", ocrText?.Trim() ?? "");
            cmd.Parameters.AddWithValue("$id", id);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Duplicate ids are removed, and an empty set returns before taking the lock. All updates run
    /// in one transaction, so they commit together.
    /// </summary>
    public static void SetFavorite(IEnumerable<long> ids, bool favorite)
    {
        var values = ids.Distinct().ToList();
        if (values.Count == 0) return;
        lock (Sync)
        {
            EnsureReady();
            using var cn = Open();
            using var tx = cn.BeginTransaction();
            foreach (var id in values)
            {
                using var cmd = cn.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = "UPDATE Captures SET Favorite=$favorite WHERE Id=$id";
                cmd.Parameters.AddWithValue("$favorite", favorite ? 1 : 0);
                cmd.Parameters.AddWithValue("$id", id);
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
        }
    }

    /// <summary>
    /// The row is deleted before the file. A file deletion failure is logged and swallowed, so the
    /// row stays removed while the file may remain.
    /// </summary>
    public static void Delete(CaptureLibraryItem item, bool deleteFile)
    {
        lock (Sync)
        {
            EnsureReady();
            using var cn = Open();
            using var cmd = cn.CreateCommand();
            cmd.CommandText = "DELETE FROM Captures WHERE Id=$id";
            cmd.Parameters.AddWithValue("$id", item.Id);
            cmd.ExecuteNonQuery();
            if (deleteFile)
            {
                var full = ResolvePath(item);
                try { if (File.Exists(full)) File.Delete(full); }
                catch (Exception ex) { DiagnosticLog.Write("No se pudo borrar el archivo de Biblioteca.", ex); }
            }
        }
    }

    /// <summary>
    /// Snapshots the sequence first. Each item is then deleted with its own lock and connection,
    /// not in a single transaction.
    /// </summary>
    public static void DeleteMany(IEnumerable<CaptureLibraryItem> items, bool deleteFiles)
    {
        foreach (var item in items.ToList()) Delete(item, deleteFiles);
    }

    /// <summary>
    /// COALESCE gives 0 bytes instead of NULL when the table is empty.
    /// </summary>
    public static (int Count, long Bytes) GetStats()
    {
        lock (Sync)
        {
            EnsureReady();
            using var cn = Open();
            using var cmd = cn.CreateCommand();
            cmd.CommandText = "SELECT COUNT(*), COALESCE(SUM(FileSize),0) FROM Captures";
            using var rd = cmd.ExecuteReader();
            return rd.Read() ? (rd.GetInt32(0), rd.GetInt64(1)) : (0, 0L);
        }
    }

    /// <summary>
    /// Classifies by file name extension in C#. .jpg and .jpeg count together as Jpeg, and anything
    /// else, such as .bin, counts as Other.
    /// </summary>
    public static (int Png, int Jpeg, int Gif, int Other) GetTypeStats()
    {
        lock (Sync)
        {
            EnsureReady();
            using var cn = Open();
            using var cmd = cn.CreateCommand();
            cmd.CommandText = "SELECT FileName FROM Captures";
            int png = 0, jpeg = 0, gif = 0, other = 0;
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                var ext = Path.GetExtension(rd.GetString(0)).ToLowerInvariant();
                switch (ext)
                {
                    case ".png": png++; break;
                    case ".jpg":
                    case ".jpeg": jpeg++; break;
                    case ".gif": gif++; break;
                    default: other++; break;
                }
            }
            return (png, jpeg, gif, other);
        }
    }

    /// <summary>
    /// Column indexes follow the SELECT order in Query. An unparseable CreatedLocal leaves the
    /// default value, which is replaced with the current time. FullPath is rebuilt from the current
    /// root.
    /// </summary>
    private static CaptureLibraryItem Read(SqliteDataReader rd)
    {
        DateTime.TryParse(rd.GetString(1), null, DateTimeStyles.RoundtripKind, out var created);
        var rel = rd.GetString(2);
        return new CaptureLibraryItem
        {
            Id = rd.GetInt64(0),
            CreatedLocal = created == default ? DateTime.Now : created,
            RelativePath = rel,
            FullPath = Path.Combine(RootFolder, rel),
            FileName = rd.GetString(3),
            Width = rd.GetInt32(4),
            Height = rd.GetInt32(5),
            FileSize = rd.GetInt64(6),
            Source = rd.GetString(7),
            Tags = rd.GetString(8),
            Notes = rd.GetString(9),
            OcrText = rd.IsDBNull(10) ? "" : rd.GetString(10),
            Favorite = rd.GetInt32(11) != 0
        };
    }

    /// <summary>
    /// Opens a new connection on every call with a shared cache. ReadWriteCreate creates the
    /// database file if it is missing, and the caller disposes the connection.
    /// </summary>
    private static SqliteConnection Open()
    {
        var builder = new SqliteConnectionStringBuilder { DataSource = DatabasePath, Mode = SqliteOpenMode.ReadWriteCreate, Cache = SqliteCacheMode.Shared };
        var cn = new SqliteConnection(builder.ToString());
        cn.Open();
        return cn;
    }
}
