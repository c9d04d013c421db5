/*
 * Runs optional follow-up actions on an exported PDF, each gated by its own setting: copy the path
 * to the clipboard, show the file selected in Explorer, and open it with its default application.
 * Each action logs its own failure, so the later ones still run.
 */
using System.Diagnostics;

namespace ScreenShotPro.Services;

public static class PdfPostExportService
{
    public static void Handle(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        var s = App.Settings.Current;
        if (s.PdfCopyPathAfterExport)
        {
            try { System.Windows.Clipboard.SetText(path); }
            catch (Exception ex) { DiagnosticLog.Write("No se pudo copiar la ruta del PDF.", ex); }
        }
        if (s.PdfOpenFolderAfterExport)
        {
            try
            {
                // Explorer's /select switch opens the containing folder with the quoted file
                // highlighted.
                Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + path + "\"") { UseShellExecute = true });
            }
            catch (Exception ex) { DiagnosticLog.Write("No se pudo abrir la carpeta del PDF.", ex); }
        }
        if (s.PdfOpenAfterExport)
        {
            try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
            catch (Exception ex) { DiagnosticLog.Write("No se pudo abrir el PDF exportado.", ex); }
        }
    }
}
