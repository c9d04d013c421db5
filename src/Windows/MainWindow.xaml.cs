using System.ComponentModel;
using System.Windows;
using ScreenShotPro.Services;

namespace ScreenShotPro.Windows;

/// <summary>
/// Ventana principal: el centro desde el que se lanzan las capturas y las herramientas.
/// </summary>
public partial class MainWindow : Window
{
    private bool _exiting;

    public MainWindow()
    {
        InitializeComponent();
        Loaded += (_, _) =>
        {
            LocalizationService.Apply(this);
            ApplySettingsLivePreview(forceAppearance: true);
            ApplyVoiceSetting();
        };
        Closing += OnClosing;
    }

    public void SetStatus(string spanishText) => StatusText.Text = LocalizationService.T(spanishText);

    public void ApplySettingsLivePreview(bool restoreSavedSettings = false, bool forceAppearance = false)
    {
        var settings = App.Settings.Current;
        if (forceAppearance)
        {
            ThemeService.Apply(settings);
            LocalizationService.Apply(this);
        }
        // El arte del personaje no está en el proyecto: se muestra un marcador vacío.
        CharacterPanel.Visibility = settings.ShowSyvaniaCharacter ? Visibility.Visible : Visibility.Collapsed;
        var profile = CaptureProfileService.Profiles.FirstOrDefault(p => string.Equals(p.Id, settings.CaptureProfile, StringComparison.OrdinalIgnoreCase)) ?? CaptureProfileService.Profiles[0];
        ProfileText.Text = LocalizationService.T("Perfil de comportamiento") + ": " + LocalizationService.T(profile.Name);
    }

    public void ApplyVoiceSetting()
    {
    }

    public void ShowFromTray()
    {
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    public void ExitApplication()
    {
        _exiting = true;
        Close();
        Application.Current.Shutdown();
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        if (!_exiting && App.Settings.Current.MinimizeToTray)
        {
            e.Cancel = true;
            Hide();
            return;
        }
        _exiting = true;
        Application.Current.Shutdown();
    }

    public void OpenSettings()
    {
        ShowFromTray();
        new SettingsWindow { Owner = this }.ShowDialog();
    }

    private void Settings_Click(object sender, RoutedEventArgs e) => OpenSettings();

    private void Ruler_Click(object sender, RoutedEventArgs e) => new RulerWindow().Show();

    private void About_Click(object sender, RoutedEventArgs e) => new AboutWindow { Owner = this }.ShowDialog();
}
