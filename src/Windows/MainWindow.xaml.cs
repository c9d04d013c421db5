/*
 * Holds the main window's state: the global hotkey service, the local history and the last
 * capture. ApplySettingsLivePreview pushes the current settings into the UI, re-registers hotkeys,
 * refreshes history and can rebuild voice recognition. Closing either hides the window to the tray
 * or shuts the whole application down, depending on MinimizeToTray and whether an explicit exit
 * was requested. The buttons that act on the last capture read the fields set by ShowLastCapture
 * and do nothing until a capture exists.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using ScreenShotPro.Services;

namespace ScreenShotPro.Windows;

/// <summary>
/// Ventana principal: el centro desde el que se lanzan las capturas y las herramientas,
/// con la última captura y el historial local.
/// </summary>
public partial class MainWindow : Window
{
    private readonly CaptureHistoryService _history = new();
    private readonly GlobalHotkeyService _hotkeys;
    private bool _exiting;
    /// <summary>
    /// _lastCapture is the image with automatic marks and _lastRaw the unmarked one.
    /// _lastAutomaticMarks says whether they differ, which decides what the editor opens.
    /// </summary>
    private BitmapSource? _lastCapture;
    private BitmapSource? _lastRaw;
    private bool _lastAutomaticMarks;

    public MainWindow()
    {
        InitializeComponent();
        // Hotkey callbacks are posted to the UI dispatcher, so bound actions run on the window's
        // thread.
        _hotkeys = new GlobalHotkeyService(action => Dispatcher.BeginInvoke(action));
        Loaded += (_, _) =>
        {
            ApplySettingsLivePreview(); // App ya aplicó el tema, y cada ventana se traduce al cargarse
            ApplyVoiceSetting();
        };
        Closing += OnClosing;
        // Hotkeys and the recognizer are released only on Closed, not when the window hides to the
        // tray, so they keep working while it is hidden.
        Closed += (_, _) => { _hotkeys.Dispose(); StopVoice(); };
    }

    /// <summary>
    /// Status strings are written in Spanish and translated when displayed.
    /// </summary>
    public void SetStatus(string spanishText) => StatusText.Text = LocalizationService.T(spanishText);

    /// <summary>
    /// restoreSavedSettings also restarts voice recognition. forceAppearance re-applies the theme
    /// and the window's language.
    /// </summary>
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
        // An unknown profile id falls back to the first profile; this only affects the text shown.
        var profile = CaptureProfileService.Profiles.FirstOrDefault(p => string.Equals(p.Id, settings.CaptureProfile, StringComparison.OrdinalIgnoreCase)) ?? CaptureProfileService.Profiles[0];
        ProfileText.Text = LocalizationService.T("Perfil de comportamiento") + ": " + LocalizationService.T(profile.Name);
        // Selecting the item whose Tag equals the stored mode makes the selection handler see an
        // equal value and skip saving. If no item matches, the first one is selected.
        TimedModeBox.SelectedItem = TimedModeBox.Items.OfType<ComboBoxItem>().FirstOrDefault(i => Equals(i.Tag, settings.TimedCaptureMode)) ?? TimedModeBox.Items[0];
        // Runs on every settings preview, so hotkeys follow changed settings immediately.
        RegisterHotkeys();
        RefreshHistory();
        if (restoreSavedSettings) ApplyVoiceSetting();
    }

    /// <summary>
    /// Rebuilds the full binding list each time and hands it to SetBindings. With both options off,
    /// the list is empty.
    /// </summary>
    private void RegisterHotkeys()
    {
        var s = App.Settings.Current;
        var bindings = new List<(string, Action)>();
        if (s.EnableOriginalHotkey)
        {
            bindings.Add((s.RegionHotkey, () => RunCapture("Region")));
            bindings.Add((s.RepeatRegionHotkey, () => RunCapture("RepeatRegion")));
            bindings.Add((s.SmartCaptureHotkey, () => RunCapture("Smart")));
            bindings.Add((s.ActiveWindowHotkey, () => RunCapture("ActiveWindow")));
            bindings.Add((s.CurrentMonitorHotkey, () => RunCapture("CurrentMonitor")));
            // Read and describe are not awaited. They use the last capture or a fresh monitor
            // capture.
            bindings.Add((s.ReadCaptureHotkey, () => _ = ReadCaptureAsync(CaptureForSpeech())));
            bindings.Add((s.DescribeCaptureHotkey, () => _ = DescribeCaptureAsync(CaptureForSpeech())));
        }
        if (s.EnablePrintScreenHotkeys)
        {
            // Print Screen opens region selection and Alt+Print Screen captures the active window,
            // alongside the custom hotkeys.
            bindings.Add(("PRINTSCREEN", () => RunCapture("Region")));
            bindings.Add(("ALT+PRINTSCREEN", () => RunCapture("ActiveWindow")));
        }
        _hotkeys.SetBindings(bindings);
    }

    public void ShowFromTray()
    {
        Show();
        // Also restores a minimized window, since Show alone leaves it minimized.
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    public void ExitApplication()
    {
        // Makes OnClosing skip the hide-to-tray path.
        _exiting = true;
        Close();
        Application.Current.Shutdown();
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        // Without an explicit exit and with MinimizeToTray on, closing only hides the window; the
        // application and its hotkeys keep running.
        if (!_exiting && App.Settings.Current.MinimizeToTray)
        {
            e.Cancel = true;
            Hide();
            return;
        }
        // Any real close ends the whole application, including its other open windows.
        _exiting = true;
        Application.Current.Shutdown();
    }

    public void OpenSettings()
    {
        ShowFromTray();
        new SettingsWindow { Owner = this }.ShowDialog();
    }

    public void OpenLibrary()
    {
        ShowFromTray();
        new CaptureLibraryWindow { Owner = this }.Show();
    }

    // ---------- Última captura e historial ----------

    private void ShowLastCapture(BitmapSource marked, BitmapSource raw, bool automaticMarks)
    {
        _lastCapture = marked;
        _lastRaw = raw;
        _lastAutomaticMarks = automaticMarks;
        LastCaptureImage.Source = marked;
        LastCapturePanel.IsEnabled = true;
    }

    private void AddToHistory(BitmapSource raw)
    {
        var settings = App.Settings.Current;
        if (!settings.KeepHistory) return;
        try
        {
            // History stores the raw, unmarked image under a path based on the current time, then
            // trims to HistoryLimit. Failures are logged and the list is refreshed anyway.
            ImageFileService.Save(raw, _history.NextPath(DateTime.Now));
            _history.Trim(settings.HistoryLimit);
        }
        catch (Exception ex) { DiagnosticLog.Write("No se pudo guardar la captura en el historial.", ex); }
        RefreshHistory();
    }

    private void RefreshHistory()
    {
        // With history turned off, the list shows empty, but no files are deleted.
        HistoryList.ItemsSource = App.Settings.Current.KeepHistory ? _history.List() : Array.Empty<string>();
    }

    private void ClearHistory_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(LocalizationService.T("¿Vaciar el historial local de capturas?"), LocalizationService.T("Historial"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        bool cleared = true;
        try { _history.Clear(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { cleared = false; DiagnosticLog.Write("No se pudo vaciar el historial.", ex); }
        RefreshHistory();
        SetStatus(cleared ? "Historial vaciado." : "No se pudo vaciar el historial.");
    }

    private void HistoryList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Opens the selected history file in the editor. An unreadable file shows a message
        // instead.
        if (HistoryList.SelectedItem is string path && LoadImage(path) is { } image) new EditorWindow(image).Show();
    }

    private static BitmapSource? LoadImage(string path)
    {
        try
        {
            // IO, unsupported-format and bad-URI errors show a warning and return null; other
            // exceptions propagate.
            return PdfExportService.LoadBitmap(path);
        }
        catch (Exception ex) when (ex is IOException or NotSupportedException or UriFormatException)
        {
            MessageBox.Show(LocalizationService.T("No se pudo abrir la imagen.") + "\n" + ex.Message, "ScreenShot PRO", MessageBoxButton.OK, MessageBoxImage.Warning);
            return null;
        }
    }

    private void OpenImage_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = ImageFileService.OpenFilter };
        if (dialog.ShowDialog(this) == true && LoadImage(dialog.FileName) is { } image)
        {
            // An opened file becomes the last capture, with marked and raw the same and no
            // automatic marks.
            ShowLastCapture(image, image, false);
            new EditorWindow(image).Show();
        }
    }

    private void Edit_Click(object sender, RoutedEventArgs e)
    {
        if (_lastCapture is null || _lastRaw is null) return;
        // Same rule as after a capture: the raw image with editable marks only when the setting is
        // on and the last capture had automatic marks.
        bool editableMarks = App.Settings.Current.OpenEditorWithEditableAutomaticMarks && _lastAutomaticMarks;
        new EditorWindow(editableMarks ? _lastRaw : _lastCapture, editableMarks).Show();
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        if (_lastCapture is null) return;
        Clipboard.SetImage(_lastCapture);
        SetStatus("Copiado");
    }

    private void Pin_Click(object sender, RoutedEventArgs e) { if (_lastCapture is not null) new PinWindow(_lastCapture).Show(); }
    private void Ocr_Click(object sender, RoutedEventArgs e) { if (_lastCapture is not null) new OcrStudioWindow(_lastCapture).Show(); }
    private void Social_Click(object sender, RoutedEventArgs e) { if (_lastCapture is not null) new SocialTemplateWindow(_lastCapture) { Owner = this }.Show(); }
    private void Read_Click(object sender, RoutedEventArgs e) { if (_lastCapture is not null) _ = ReadCaptureAsync(_lastCapture); }
    private void Ai_Click(object sender, RoutedEventArgs e)
    {
        if (_lastCapture is null) return;
        // When AI is disabled, the user is offered Preferences instead, and the assistant does not
        // open even after accepting.
        if (!App.Settings.Current.AiVisualEnabled)
        {
            if (MessageBox.Show(LocalizationService.T("IA Visual PRO está desactivada. ¿Quieres abrir Preferencias para configurarla?"), "IA Visual PRO", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                OpenSettings();
            return;
        }
        new AiAssistantWindow(_lastCapture).Show();
    }

    private void Codes_Click(object sender, RoutedEventArgs e) { if (_lastCapture is not null) ShowCodes(_lastCapture); }

    private void ShowCodes(BitmapSource image)
    {
        var results = BarcodeService.Read(image);
        // An empty result shows an information message rather than an empty results window.
        if (results.Count == 0)
        {
            MessageBox.Show(LocalizationService.T("No se encontró ningún QR o código de barras."), "ScreenShot PRO", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        new BarcodeResultWindow(results).Show();
    }

    private void Library_Click(object sender, RoutedEventArgs e) => OpenLibrary();
    private void Settings_Click(object sender, RoutedEventArgs e) => OpenSettings();
    private void Ruler_Click(object sender, RoutedEventArgs e) => new RulerWindow().Show();
    private void About_Click(object sender, RoutedEventArgs e) => new AboutWindow { Owner = this }.ShowDialog();
}
