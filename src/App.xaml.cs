/*
 * Starts the app by hooking a catch-all for UI-thread exceptions, which logs the error, shows its
 * message and marks it handled so the app keeps running. It then builds settings, language and
 * theme before the main window and tray, and disposes the tray on exit.
 */
using System.Windows;
using ScreenShotPro.Services;
using ScreenShotPro.Windows;

namespace ScreenShotPro;

public partial class App : Application
{
    public static SettingsService Settings { get; private set; } = null!;
    public static TrayService Tray { get; private set; } = null!;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        DispatcherUnhandledException += (_, args) =>
        {
            DiagnosticLog.Write("Error no controlado.", args.Exception);
            MessageBox.Show(args.Exception.Message, "ScreenShot PRO", MessageBoxButton.OK, MessageBoxImage.Error);
            args.Handled = true;
        };

        // Cada ventana se traduce al cargarse, también las que no llaman a LocalizationService.Apply.
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler((sender, _) => LocalizationService.Apply((Window)sender)));

        // Settings must exist before localization, theme and the tray read them, and DiagnosticLog
        // writes nothing until this is assigned.
        Settings = new SettingsService();
        LocalizationService.Initialize(Settings.Current.Language);
        ThemeService.Apply(Settings.Current);

        var main = new MainWindow();
        MainWindow = main;
        Tray = new TrayService(main);
        main.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        Tray?.Dispose();
        base.OnExit(e);
    }
}
