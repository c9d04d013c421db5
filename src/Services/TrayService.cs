/*
 * Shows a notification-area icon whose context menu and double-click forward to methods of the
 * main window. The constructor makes the icon visible and fills the menu, RefreshLanguage rebuilds
 * the items with translated texts, and Dispose hides the icon before releasing it.
 */
using Forms = System.Windows.Forms;

namespace ScreenShotPro.Services;

/// <summary>
/// Icono de la bandeja del sistema con el menú de acciones de ScreenShot PRO.
/// </summary>
public sealed class TrayService : IDisposable
{
    /// <summary>
    /// Each entry pairs the menu text with the capture mode name passed to RunCapture; the text is
    /// translated only when the menu is built.
    /// </summary>
    private static readonly (string Text, string Mode)[] CaptureActions =
    {
        ("Capturar área", "Region"), ("Repetir última región", "RepeatRegion"), ("Captura inteligente", "Smart"),
        ("Ventana activa", "ActiveWindow"), ("Monitor", "CurrentMonitor"), ("Escritorio completo", "AllScreens"),
        ("Captura temporizada", "Timed"), ("Captura larga / desplazamiento", "Long")
    };

    private readonly Forms.NotifyIcon _icon;
    private readonly Windows.MainWindow _main;

    public TrayService(Windows.MainWindow main)
    {
        _main = main;
        _icon = new Forms.NotifyIcon
        {
            Icon = System.Drawing.SystemIcons.Application,
            Text = "ScreenShot PRO",
            Visible = true,
            ContextMenuStrip = new Forms.ContextMenuStrip()
        };
        // The double-click action is read from settings on each click, so changing it needs no
        // menu rebuild.
        _icon.DoubleClick += (_, _) => _main.RunCapture(App.Settings.Current.TrayDoubleClickAction);
        RefreshLanguage();
    }

    public void RefreshLanguage()
    {
        var menu = _icon.ContextMenuStrip!;
        // Clearing first keeps repeated calls from duplicating items.
        menu.Items.Clear();
        foreach (var (text, mode) in CaptureActions)
            menu.Items.Add(LocalizationService.T(text), null, (_, _) => _main.RunCapture(mode));
        menu.Items.Add(new Forms.ToolStripSeparator());
        menu.Items.Add(LocalizationService.T("Biblioteca de Capturas"), null, (_, _) => _main.OpenLibrary());
        menu.Items.Add(LocalizationService.T("Abrir programa"), null, (_, _) => _main.ShowFromTray());
        menu.Items.Add(LocalizationService.T("Preferencias"), null, (_, _) => _main.OpenSettings());
        menu.Items.Add(new Forms.ToolStripSeparator());
        menu.Items.Add(LocalizationService.T("Salir"), null, (_, _) => _main.ExitApplication());
    }

    public void Dispose()
    {
        // The icon is hidden before disposal so it leaves the tray at once.
        _icon.Visible = false;
        _icon.Dispose();
    }
}
