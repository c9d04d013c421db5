/*
 * Appends a timestamped message and the full exception text to a log in the app data folder, but
 * only when settings exist and enable it.
 */
using System.IO;

namespace ScreenShotPro.Services;

/// <summary>
/// Registro local de errores, solo cuando el usuario activa "EnableLocalDiagnosticLog".
/// </summary>
public static class DiagnosticLog
{
    private static readonly object Gate = new();

    public static string LogPath { get; } = Path.Combine(PdfExportService.AppDataFolder, "diagnostic.log");

    public static void Write(string message, Exception ex)
    {
        // Settings may still be null early in startup, and nothing is written then.
        if (App.Settings?.Current.EnableLocalDiagnosticLog != true) return;
        // The lock serialises appends across threads, and I/O and access failures are swallowed so
        // that logging never throws.
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
                File.AppendAllText(LogPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}{Environment.NewLine}{ex}{Environment.NewLine}{Environment.NewLine}");
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
