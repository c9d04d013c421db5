/*
 * Copies edits from the settings window into the shared App.Settings.Current object the moment a
 * control changes, so the running app reflects them before anything is saved. Combo boxes carry
 * their stored value in each item's Tag, read through SelectTag and SelectedTag, while numeric
 * text boxes are parsed, clamped, or left at the current value when unreadable. Every live handler
 * returns early while _loadingValues is set or the window is not yet loaded, so filling the
 * controls from settings never writes back into them. After writing, the handlers ask the owning
 * MainWindow to apply a live preview, and the voice-related ones also reapply voice settings.
 */
using ScreenShotPro.Models;
using ScreenShotPro.Services;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace ScreenShotPro.Windows;

public partial class SettingsWindow : Window
{
    private void PopulateOcrLanguages()
    {
        // Clearing first lets this be called again without duplicating entries.
        OcrLanguageBox.Items.Clear();
        // The first entry has an empty Tag, which SelectedTag returns unchanged, so an empty
        // OcrLanguageTag stands for the automatic choice.
        OcrLanguageBox.Items.Add(new ComboBoxItem { Content = LocalizationService.T("Automático (idiomas de Windows)"), Tag = "" });

        foreach (var language in OcrService.GetAvailableLanguages())
        {
            // Each entry shows the display name and tag, while Tag holds only the language tag
            // that gets stored.
            OcrLanguageBox.Items.Add(new ComboBoxItem
            {
                Content = $"{language.DisplayName} · {language.Tag}",
                Tag = language.Tag
            });
        }

        // The automatic entry is selected by default; a stored tag can be restored later through
        // SelectTag.
        OcrLanguageBox.SelectedIndex = 0;
    }

    /// <summary>
    /// Selects the first item whose Tag matches, ignoring case, and uses fallback only when tag is
    /// null. A null Tag compares as "", so tag "" picks the automatic OCR entry. If nothing
    /// matches, the first item is selected, e.g. tag "Custom" in a box without that item selects
    /// index 0.
    /// </summary>
    internal static void SelectTag(ComboBox box, string? tag, string? fallback)
    {
        var wanted = tag ?? fallback;
        foreach (var raw in box.Items)
        {
            if (raw is ComboBoxItem item && string.Equals(item.Tag?.ToString() ?? "", wanted, StringComparison.OrdinalIgnoreCase))
            {
                box.SelectedItem = item;
                return;
            }
        }
        box.SelectedIndex = 0;
    }

    /// <summary>
    /// Returns fallback when nothing is selected or the selected item has no Tag; an empty-string
    /// Tag is returned as it is.
    /// </summary>
    internal static string SelectedTag(ComboBox box, string fallback)
        => (box.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? fallback;

    /// <summary>
    /// Parses whole numbers only. "5000" with the default range becomes 4000, while "12.5" or "abc"
    /// returns fallback rather than a clamped value.
    /// </summary>
    private static int IntValue(TextBox box, int fallback, int min = 0, int max = 4000)
        => int.TryParse(box.Text, out var value) ? Math.Clamp(value, min, max) : fallback;

    /// <summary>
    /// Parses with the current culture, so the decimal separator follows the user's regional
    /// settings. Text that does not parse yields fallback, and parsed values are clamped, e.g. a
    /// rotation of 250 becomes 180.
    /// </summary>
    private static double DoubleValue(TextBox box, double fallback, double min, double max)
        => double.TryParse(box.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out var value) ? Math.Clamp(value, min, max) : fallback;

    private void ImageFormat_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Selection events can fire while the window is still being built, before the named
        // controls exist.
        if (!IsLoaded || FormatBox == null) return;
        UpdateImageFormatUi();
    }

    private void CompressionPreset_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_loadingValues || !IsLoaded || CompressionPresetBox == null || QualitySlider == null) return;
        // Choosing a preset moves the slider to that preset's number. That raises
        // QualitySlider_ValueChanged, which maps 98, 92 or 72 back to the same preset, so the
        // selection stays. "Custom" or an unknown tag leaves the slider where it is.
        var preset = SelectedTag(CompressionPresetBox, "Balanced");
        if (preset == "Maximum") QualitySlider.Value = 98;
        else if (preset == "Balanced") QualitySlider.Value = 92;
        else if (preset == "Compact") QualitySlider.Value = 72;
        UpdateImageFormatUi();
    }

    private void QualitySlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The percentage label updates even while values are loading; only the preset sync is
        // skipped then.
        if (QualityValueText != null) QualityValueText.Text = $"{(int)Math.Round(e.NewValue)}%";
        if (!_loadingValues && IsLoaded && CompressionPresetBox != null)
        {
            var rounded = (int)Math.Round(e.NewValue);
            // Only the three exact preset values keep a named preset. Dragging to 80, for example,
            // selects "Custom", or the first item if the box has none.
            var preset = rounded == 98 ? "Maximum" : rounded == 92 ? "Balanced" : rounded == 72 ? "Compact" : "Custom";
            SelectTag(CompressionPresetBox, preset, "Custom");
        }
    }

    /// <summary>
    /// Only JPEG enables the quality slider and presets, only GIF shows the GIF options, and any
    /// other format gets the PNG explanation.
    /// </summary>
    private void UpdateImageFormatUi()
    {
        if (FormatBox == null || QualitySlider == null || CompressionPresetBox == null || GifOptionsPanel == null || CompressionInfoText == null) return;
        var format = SelectedTag(FormatBox, "PNG");
        var isJpeg = format.Equals("JPEG", StringComparison.OrdinalIgnoreCase);
        var isGif = format.Equals("GIF", StringComparison.OrdinalIgnoreCase);

        QualitySlider.IsEnabled = isJpeg;
        CompressionPresetBox.IsEnabled = isJpeg;
        GifOptionsPanel.Visibility = isGif ? Visibility.Visible : Visibility.Collapsed;
        CompressionInfoText.Text = isJpeg
            ? "JPEG: la calidad controla directamente la relación entre nitidez y tamaño. Los presets cambian el porcentaje real del codificador."
            : isGif
                ? "GIF: usa compresión LZW propia del formato. En Editor PRO puede exportar flechas y anotaciones animadas sin grabar vídeo."
                : "PNG: compresión sin pérdida. Se conserva la imagen exacta; no se ofrece un porcentaje ficticio de calidad.";
    }

    /// <summary>
    /// Handles both the theme combo box and the follow-Windows check box.
    /// </summary>
    private void ThemePreview_Changed(object sender, RoutedEventArgs e)
    {
        if (_loadingValues || !IsLoaded || ThemeBox == null || FollowWindowsThemeBox == null) return;
        var theme = SelectedTag(ThemeBox, "Light");
        var follow = FollowWindowsThemeBox.IsChecked == true;

        // Previsualización inmediata, sin guardar hasta pulsar Guardar.
        App.Settings.Current.AppTheme = theme;
        App.Settings.Current.FollowWindowsTheme = follow;
        // The preview object carries only the two theme fields and leaves all other settings at
        // their defaults.
        var preview = new AppSettings { AppTheme = theme, FollowWindowsTheme = follow };
        ThemeService.Apply(preview);
        UpdateActiveThemeText(preview);
    }

    private void UpdateActiveThemeText(AppSettings preview)
    {
        if (ActiveThemeText == null) return;
        // With FollowWindowsTheme set, the resolved theme can differ from the one picked in the
        // box, so the label shows the resolved one.
        var effective = ThemeService.GetThemeDisplayName(ThemeService.ResolveThemeId(preview));
        effective = LocalizationService.T(effective);
        ActiveThemeText.Text = preview.FollowWindowsTheme
            ? LocalizationService.F("Tema activo: {0} · siguiendo Windows", effective)
            : LocalizationService.F("Tema activo: {0}", effective);
    }

    /// <summary>
    /// Lets SelectionChanged events share the theme logic above by forwarding a fresh
    /// RoutedEventArgs.
    /// </summary>
    private void ThemePreview_Changed(object sender, SelectionChangedEventArgs e)
    {
        ThemePreview_Changed(sender, new RoutedEventArgs());
    }

    private void LanguagePreview_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_loadingValues || !IsLoaded || LanguageBox == null) return;
        var language = SelectedTag(LanguageBox, "auto");
        App.Settings.Current.Language = language;
        // Localization is reinitialized before open windows are refreshed so that they pick up the
        // new language.
        LocalizationService.Initialize(language);
        LocalizationService.ApplyAllOpenWindows();
        // The active theme label is localized text, so it is rebuilt in the new language from the
        // current theme controls.
        UpdateActiveThemeText(new AppSettings { AppTheme = SelectedTag(ThemeBox, "Light"), FollowWindowsTheme = FollowWindowsThemeBox.IsChecked == true });
        App.Tray.RefreshLanguage();
    }

    /// <summary>
    /// A JSON round trip yields an independent copy of every serialized property. A null result
    /// falls back to a fresh default AppSettings.
    /// </summary>
    private static AppSettings CloneSettings(AppSettings source)
        => JsonSerializer.Deserialize<AppSettings>(JsonSerializer.Serialize(source)) ?? new AppSettings();

    private static void CopySettings(AppSettings source, AppSettings target)
    {
        // Copies every public readable and writable property through reflection. Reference-typed
        // values are assigned, not duplicated, so both objects then share them.
        foreach (var property in typeof(AppSettings).GetProperties().Where(p => p.CanRead && p.CanWrite))
            property.SetValue(target, property.GetValue(source));
    }

    // Las casillas se aplican de inmediato, en el mismo instante en que el usuario
    // las marca; no esperan al botón Guardar ni a cerrar la ventana.
    private void RuntimeCheckBox_Click(object sender, RoutedEventArgs e)
    {
        // These are routed events, so the original source is checked to react only to an actual
        // check box.
        if (e.OriginalSource is not CheckBox changed) return;
        ApplyOperationalSettingsLive();
        // For the microphone and voice boxes, the settings are written first so that
        // ApplyVoiceSetting reads the new values.
        if (ReferenceEquals(changed, MicrophoneAccessBox) ||
            ReferenceEquals(changed, AccessibilityVoiceModeBox) ||
            ReferenceEquals(changed, VoiceBox) ||
            ReferenceEquals(changed, VoiceNaturalCommandsBox))
        {
            (Owner as MainWindow)?.ApplyVoiceSetting();
        }
    }

    private void RuntimeSelection_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Only selection changes that come from a ComboBox trigger a live apply.
        if (e.OriginalSource is ComboBox) ApplyOperationalSettingsLive();
    }

    private void RuntimeText_Changed(object sender, TextChangedEventArgs e)
    {
        // Only text changes that come from a TextBox trigger a live apply.
        if (e.OriginalSource is TextBox) ApplyOperationalSettingsLive();
    }

    private void RuntimeSlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Only value changes that come from a Slider trigger a live apply.
        if (e.OriginalSource is Slider) ApplyOperationalSettingsLive();
    }

    // Mantiene la configuración operativa en vivo sin invalidar casillas que
    // todavía no han sido persistidas con el botón Guardar.
    private void ApplyOperationalSettingsLive()
    {
        // Besides the loading guard, returning while FormatBox or OcrModeBox is still null avoids
        // touching controls that do not exist yet.
        if (_loadingValues || !IsLoaded || FormatBox == null || OcrModeBox == null) return;
        var s = App.Settings.Current;
        // Folder, pattern and text fields are replaced only by non-blank input, so clearing a box
        // keeps the previous value instead of storing an empty one.
        if (!string.IsNullOrWhiteSpace(FolderBox.Text)) s.SaveFolder = FolderBox.Text.Trim();
        s.AutoSave = AutoSaveBox.IsChecked == true;
        s.ImageFormat = SelectedTag(FormatBox, "PNG");
        s.ImageCompressionPreset = SelectedTag(CompressionPresetBox, "Balanced");
        s.JpegQuality = (int)Math.Round(QualitySlider.Value);
        // For each numeric box, the current setting is the fallback, so invalid text keeps it.
        // Valid text is clamped, e.g. a delay of 10 ms becomes 20.
        s.GifFrameDelayMs = IntValue(GifDelayBox, s.GifFrameDelayMs, 20, 2000);
        s.GifFrameCount = IntValue(GifFramesBox, s.GifFrameCount, 4, 120);
        s.GifLoop = GifLoopBox.IsChecked == true;
        if (!string.IsNullOrWhiteSpace(FileNamePatternBox.Text)) s.FileNamePattern = FileNamePatternBox.Text.Trim();
        s.KeepHistory = HistoryBox.IsChecked == true;
        s.HistoryLimit = IntValue(HistoryLimitBox, s.HistoryLimit, 1, 200);
        s.CaptureLibraryEnabled = CaptureLibraryBox.IsChecked == true;
        if (!string.IsNullOrWhiteSpace(CaptureLibraryFolderBox.Text)) s.CaptureLibraryFolder = CaptureLibraryFolderBox.Text.Trim();
        s.CaptureLibraryUseMonthlyFolders = CaptureLibraryMonthlyBox.IsChecked == true;
        if (!string.IsNullOrWhiteSpace(PdfFolderBox.Text)) s.PdfFolder = PdfFolderBox.Text.Trim();
        s.AutoExportPdf = AutoPdfBox.IsChecked == true;
        s.PdfMode = SelectedTag(PdfModeBox, "Single");
        s.PdfPageSize = SelectedTag(PdfPageSizeBox, "A4");
        s.PdfOrientation = SelectedTag(PdfOrientationBox, "Auto");
        s.PdfFitMode = SelectedTag(PdfFitBox, "Fit");
        s.PdfImageEncoding = SelectedTag(PdfEncodingBox, "Lossless");
        s.PdfMarginMm = DoubleValue(PdfMarginBox, s.PdfMarginMm, 0, 50);
        s.PdfJpegQuality = (int)Math.Round(PdfQualitySlider.Value);
        if (!string.IsNullOrWhiteSpace(PdfFileNamePatternBox.Text)) s.PdfFileNamePattern = PdfFileNamePatternBox.Text.Trim();
        if (!string.IsNullOrWhiteSpace(PdfDailyPatternBox.Text)) s.PdfDailyFileNamePattern = PdfDailyPatternBox.Text.Trim();
        if (!string.IsNullOrWhiteSpace(PdfSessionPatternBox.Text)) s.PdfSessionFileNamePattern = PdfSessionPatternBox.Text.Trim();
        s.PdfOpenAfterExport = PdfOpenBox.IsChecked == true;
        s.PdfOpenFolderAfterExport = PdfOpenFolderBox.IsChecked == true;
        s.PdfCopyPathAfterExport = PdfCopyPathBox.IsChecked == true;
        s.PdfWatermarkEnabled = PdfWatermarkBox.IsChecked == true;
        if (!string.IsNullOrWhiteSpace(PdfWatermarkTextBox.Text)) s.PdfWatermarkText = PdfWatermarkTextBox.Text.Trim();
        // Opacities come from sliders and are clamped as well, so the stored watermark opacity
        // stays between 0.03 and 0.8.
        s.PdfWatermarkOpacity = Math.Clamp(PdfWatermarkOpacitySlider.Value, 0.03, 0.8);
        s.PdfWatermarkRotation = DoubleValue(PdfWatermarkRotationBox, s.PdfWatermarkRotation, -180, 180);
        s.PdfWatermarkFontSize = IntValue(PdfWatermarkFontSizeBox, s.PdfWatermarkFontSize, 18, 240);
        // The current color is passed as the fallback for the typed color text.
        s.PdfWatermarkColor = ValidColorOr(PdfWatermarkColorBox.Text, s.PdfWatermarkColor);
        s.PdfWatermarkPosition = SelectedTag(PdfWatermarkPositionBox, "Center");
        s.PdfStampEnabled = PdfStampBox.IsChecked == true;
        if (!string.IsNullOrWhiteSpace(PdfStampTextBox.Text)) s.PdfStampText = PdfStampTextBox.Text.Trim();
        s.PdfStampColor = ValidColorOr(PdfStampColorBox.Text, s.PdfStampColor);
        s.PdfStampPosition = SelectedTag(PdfStampPositionBox, "TopRight");
        s.PdfStampOpacity = Math.Clamp(PdfStampOpacitySlider.Value, 0.1, 1);
        s.PdfStampRotation = DoubleValue(PdfStampRotationBox, s.PdfStampRotation, -180, 180);
        s.PdfStampIncludeDate = PdfStampDateBox.IsChecked == true;
        s.PdfStampStyle = SelectedTag(PdfStampStyleBox, "Stamp");
        // Unlike the other text fields, header and footer accept an empty value, which clears
        // them.
        s.PdfHeaderText = PdfHeaderTextBox.Text?.Trim() ?? "";
        s.PdfFooterText = PdfFooterTextBox.Text?.Trim() ?? "";
        s.PdfPageNumbers = PdfPageNumbersBox.IsChecked == true;
        s.CaptureProfile = SelectedTag(CaptureProfileSettingsBox, s.CaptureProfile);
        s.EditorAutoFitOnOpen = EditorAutoFitBox.IsChecked == true;
        s.EditorRememberZoom = EditorRememberZoomBox.IsChecked == true;
        s.EditorRememberLastTool = EditorRememberToolBox.IsChecked == true;
        s.EditorKeepDrawingToolActive = EditorKeepToolBox.IsChecked == true;
        s.EditorSnapEnabled = EditorSnapBox.IsChecked == true;
        s.EditorSnapTolerance = IntValue(EditorSnapToleranceBox, s.EditorSnapTolerance, 1, 30);
        s.EditorNudgeStep = IntValue(EditorNudgeBox, s.EditorNudgeStep, 1, 25);
        s.EditorNudgeLargeStep = IntValue(EditorNudgeLargeBox, s.EditorNudgeLargeStep, 2, 100);
        s.EditorCopyAfterSave = EditorCopyAfterSaveBox.IsChecked == true;
        s.EditorCloseAfterSave = EditorCloseAfterSaveBox.IsChecked == true;
        // An empty tag here means the automatic OCR language entry.
        s.OcrLanguageTag = SelectedTag(OcrLanguageBox, "");
        s.OcrMode = SelectedTag(OcrModeBox, "Pro");
        s.OcrAutoRotate = OcrAutoRotateBox.IsChecked == true;
        s.OcrAutoLayoutForReading = OcrAutoLayoutBox.IsChecked == true;
        s.OcrTranslationSource = SelectedTag(OcrTranslationSourceBox, "auto");
        s.OcrTranslationTarget = SelectedTag(OcrTranslationTargetBox, "es");
        s.MinimizeToTray = TrayBox.IsChecked == true;
        s.EnableLocalDiagnosticLog = DiagnosticLogBox.IsChecked == true;
        s.ShowSyvaniaCharacter = ShowSyvaniaCharacterBox.IsChecked == true;
        s.EnableOriginalHotkey = OriginalHotkeyBox.IsChecked == true;
        s.EnablePrintScreenHotkeys = PrintScreenHotkeyBox.IsChecked == true;
        // Each hotkey is normalized from the typed chord, with the current chord passed as the
        // fallback.
        s.RegionHotkey = HotkeyService.NormalizeChord(RegionHotkeyBox.Text, s.RegionHotkey);
        s.RepeatRegionHotkey = HotkeyService.NormalizeChord(RepeatHotkeyBox.Text, s.RepeatRegionHotkey);
        s.SmartCaptureHotkey = HotkeyService.NormalizeChord(SmartHotkeyBox.Text, s.SmartCaptureHotkey);
        s.ActiveWindowHotkey = HotkeyService.NormalizeChord(ActiveWindowHotkeyBox.Text, s.ActiveWindowHotkey);
        s.CurrentMonitorHotkey = HotkeyService.NormalizeChord(CurrentMonitorHotkeyBox.Text, s.CurrentMonitorHotkey);
        s.ReadCaptureHotkey = HotkeyService.NormalizeChord(ReadCaptureHotkeyBox.Text, s.ReadCaptureHotkey);
        s.DescribeCaptureHotkey = HotkeyService.NormalizeChord(DescribeCaptureHotkeyBox.Text, s.DescribeCaptureHotkey);
        s.MicrophoneAccessEnabled = MicrophoneAccessBox.IsChecked == true;
        s.ReadAloudAfterCapture = ReadAfterCaptureBox.IsChecked == true;
        s.ReadAloudShowQuickAction = ReadQuickActionBox.IsChecked == true;
        s.ReadAloudVoiceName = SelectedTag(ReadVoiceBox, "");
        s.ReadAloudRate = IntValue(ReadRateBox, s.ReadAloudRate, -10, 10);
        s.ReadAloudVolume = IntValue(ReadVolumeBox, s.ReadAloudVolume, 0, 100);
        s.ReadAloudMaxCharacters = IntValue(ReadMaxCharsBox, s.ReadAloudMaxCharacters, 500, 50000);
        s.AccessibilityVoiceModeEnabled = AccessibilityVoiceModeBox.IsChecked == true;
        s.AccessibilityVoiceConfirmActions = AccessibilityVoiceConfirmBox.IsChecked == true;
        s.AccessibilityVoiceSpeakErrors = AccessibilityVoiceErrorsBox.IsChecked == true;
        s.AccessibilityAiDescriptionEnabled = AccessibilityAiDescriptionBox.IsChecked == true;
        // Refreshes the format-dependent controls, then hands the updated settings to the owning
        // MainWindow as a live preview.
        UpdateImageFormatUi();
        (Owner as MainWindow)?.ApplySettingsLivePreview(false);
    }

    /// <summary>
    /// Here the handler compares sender, not the routed original source, to decide whether voice
    /// settings must be reapplied after the write.
    /// </summary>
    private void CaptureFlowSetting_Click(object sender, RoutedEventArgs e)
    {
        ApplyCaptureFlowLive();
        if (sender == VoiceBox || sender == VoiceNaturalCommandsBox)
            (Owner as MainWindow)?.ApplyVoiceSetting();
    }

    private void CaptureFlowSelection_Changed(object sender, SelectionChangedEventArgs e)
        => ApplyCaptureFlowLive();

    private void CaptureFlowText_Changed(object sender, TextChangedEventArgs e)
        => ApplyCaptureFlowLive();

    /// <summary>
    /// The voice phrase is reapplied on focus loss, and only when voice capture or accessibility
    /// voice mode is enabled.
    /// </summary>
    private void VoicePhrase_LostFocus(object sender, RoutedEventArgs e)
    {
        ApplyCaptureFlowLive();
        if (App.Settings.Current.VoiceCaptureEnabled ||
            App.Settings.Current.AccessibilityVoiceModeEnabled)
        {
            (Owner as MainWindow)?.ApplyVoiceSetting();
        }
    }

    // El flujo de captura y los comandos por voz se aplican en cuanto se marcan;
    // no esperan al botón Guardar ni a cerrar la ventana.
    // Mantiene el MainWindow en vivo. Las casillas todavía no
    // persistidas se previsualizan sin marcarlas como guardadas.
    private void ApplyCaptureFlowLive()
    {
        // QuickBarBox stands in for the capture-flow controls: if it is still null, nothing is
        // written.
        if (_loadingValues || !IsLoaded || QuickBarBox == null) return;
        var s = App.Settings.Current;
        s.TrayDoubleClickAction = SelectedTag(TrayActionBox, "Region");
        // Unlike the other capture-flow fields, the capture profile is null-checked, and the
        // current profile is the fallback.
        if (CaptureProfileSettingsBox != null) s.CaptureProfile = SelectedTag(CaptureProfileSettingsBox, s.CaptureProfile);
        s.ShowQuickBarAfterCapture = QuickBarBox.IsChecked == true;
        s.SilentCaptureMode = SilentCaptureModeBox.IsChecked == true;
        s.QuickBarCloseAfterAction = QuickBarCloseBox.IsChecked == true;
        s.SmartCapturePreferControls = SmartControlsBox.IsChecked == true;
        s.RegionShowExactControls = ExactRegionBox.IsChecked == true;
        s.RegionLockAspectRatio = AspectLockBox.IsChecked == true;
        s.RegionMagnifierEnabled = RegionMagnifierBox.IsChecked == true;
        s.RegionMagnifierSize = SelectedTag(RegionMagnifierSizeBox, "Compact");
        // The zoom is read from the selected item's tag, so tag "12" is stored as 10, and a tag
        // that does not parse stores 6.
        s.RegionMagnifierZoom = int.TryParse(SelectedTag(RegionMagnifierZoomBox, "6"), out var magnifierZoom) ? Math.Clamp(magnifierZoom, 4, 10) : 6;
        s.RegionMagnifierShowColor = RegionMagnifierColorBox.IsChecked == true;
        s.RegionMagnifierShowSelectionSize = RegionMagnifierSelectionBox.IsChecked == true;
        s.RegionMagnifierShowCoordinates = RegionMagnifierCoordsBox.IsChecked == true;
        s.LongCaptureSpeed = SelectedTag(LongCaptureSpeedBox, "Balanced");
        s.LongCaptureShowPreview = LongCapturePreviewBox.IsChecked == true;
        s.LongCaptureBlendSeams = LongCaptureBlendBox.IsChecked == true;
        s.LongCaptureSeamBlendPixels = IntValue(LongCaptureBlendPixelsBox, s.LongCaptureSeamBlendPixels, 0, 24);
        // Ajustes visibles rápidos: también se aplican al instante y no obligan a volver abajo.
        s.CopyAfterCapture = CopyBox.IsChecked == true;
        s.IncludeCursor = IncludeCursorBox.IsChecked == true;
        s.CaptureSoundEnabled = CaptureSoundBox.IsChecked == true;
        s.CaptureSoundStyle = SelectedTag(CaptureSoundStyleBox, "Shutter");
        s.OpenEditorAfterCapture = OpenEditorBox.IsChecked == true;
        s.VoiceCaptureEnabled = VoiceBox.IsChecked == true;
        // A blank phrase does not keep the previous value; it resets to the built-in default
        // phrase.
        s.VoicePhrase = string.IsNullOrWhiteSpace(VoicePhraseBox.Text) ? "captura la pantalla ahora" : VoicePhraseBox.Text.Trim();
        s.VoiceNaturalCommandsEnabled = VoiceNaturalCommandsBox.IsChecked == true;
        s.VoiceCaptureTarget = SelectedTag(VoiceTargetBox, "CurrentMonitor");
        s.VoiceAfterCaptureAction = SelectedTag(VoiceAfterActionBox, "Normal");
        s.VoicePinPosition = SelectedTag(VoicePinPositionBox, "TopRight");
        s.VoicePinWidthPercent = IntValue(VoicePinWidthBox, s.VoicePinWidthPercent, 15, 85);
        // Delay text that does not parse keeps the current delay, and parsed values are clamped,
        // so 0 becomes 1 and 300 becomes 120.
        s.CaptureDelaySeconds = int.TryParse(DelayBox.Text, out var delay) ? Math.Clamp(delay, 1, 120) : s.CaptureDelaySeconds;
        // The capture-flow controls are refreshed before MainWindow gets the live preview.
        UpdateCaptureFlowUi();
        (Owner as MainWindow)?.ApplySettingsLivePreview(false);
    }


    private void GeneralSetting_Click(object sender, RoutedEventArgs e)
    {
        // Only the character visibility flag is written here, guarded against loading like the
        // other live handlers.
        if (_loadingValues || !IsLoaded) return;
        App.Settings.Current.ShowSyvaniaCharacter = ShowSyvaniaCharacterBox.IsChecked == true;
        (Owner as MainWindow)?.ApplySettingsLivePreview(false);
    }
}
