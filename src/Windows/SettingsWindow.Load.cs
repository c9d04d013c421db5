using ScreenShotPro.Models;
using ScreenShotPro.Services;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace ScreenShotPro.Windows
{
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// Fills the form from App.Settings.Current. The order matters: each combo's items are
        /// built first, then a tag is selected, and the UI-state updates run last.
        /// </summary>
        private void LoadValues()
        {
            // Both language and voice lists are built before SelectTag runs on OcrLanguageBox and
            // ReadVoiceBox below. Selecting first would find no matching item.
            PopulateOcrLanguages();
            PopulateSpeechVoices();
            var s = App.Settings.Current;
            // Profiles must exist before SelectTag on CaptureProfileSettingsBox and before
            // UpdateCaptureProfileDescription.
            PopulateCaptureProfiles();
            FolderBox.Text = s.SaveFolder; AutoSaveBox.IsChecked = s.AutoSave;
            SelectTag(FormatBox, s.ImageFormat, "PNG"); SelectTag(CompressionPresetBox, s.ImageCompressionPreset, "Balanced"); QualitySlider.Value = s.JpegQuality; QualityValueText.Text = $"{s.JpegQuality}%"; GifDelayBox.Text = s.GifFrameDelayMs.ToString(CultureInfo.InvariantCulture); GifFramesBox.Text = s.GifFrameCount.ToString(CultureInfo.InvariantCulture); GifLoopBox.IsChecked = s.GifLoop; FileNamePatternBox.Text = s.FileNamePattern;
            HistoryBox.IsChecked = s.KeepHistory; HistoryLimitBox.Text = s.HistoryLimit.ToString(CultureInfo.InvariantCulture);
            CaptureLibraryBox.IsChecked = s.CaptureLibraryEnabled; CaptureLibraryFolderBox.Text = s.CaptureLibraryFolder; CaptureLibraryMonthlyBox.IsChecked = s.CaptureLibraryUseMonthlyFolders;
            // Fractional values use "0.##" with the current culture, so the separator follows the
            // user's locale: 12.5 shows as "12.5" or "12,5", and 10 shows as "10". Whole numbers
            // are written with the invariant culture.
            PdfFolderBox.Text = s.PdfFolder; AutoPdfBox.IsChecked = s.AutoExportPdf; SelectTag(PdfModeBox, s.PdfMode, "Single"); SelectTag(PdfPageSizeBox, s.PdfPageSize, "A4"); SelectTag(PdfOrientationBox, s.PdfOrientation, "Auto"); SelectTag(PdfFitBox, s.PdfFitMode, "Fit"); SelectTag(PdfEncodingBox, s.PdfImageEncoding, "Lossless"); PdfMarginBox.Text = s.PdfMarginMm.ToString("0.##", CultureInfo.CurrentCulture); PdfQualitySlider.Value = s.PdfJpegQuality; PdfFileNamePatternBox.Text = s.PdfFileNamePattern; PdfDailyPatternBox.Text = s.PdfDailyFileNamePattern; PdfSessionPatternBox.Text = s.PdfSessionFileNamePattern; PdfOpenBox.IsChecked = s.PdfOpenAfterExport; PdfOpenFolderBox.IsChecked = s.PdfOpenFolderAfterExport; PdfCopyPathBox.IsChecked = s.PdfCopyPathAfterExport;
            PdfWatermarkBox.IsChecked = s.PdfWatermarkEnabled; PdfWatermarkTextBox.Text = s.PdfWatermarkText; PdfWatermarkOpacitySlider.Value = s.PdfWatermarkOpacity; PdfWatermarkRotationBox.Text = s.PdfWatermarkRotation.ToString("0.#", CultureInfo.CurrentCulture); PdfWatermarkFontSizeBox.Text = s.PdfWatermarkFontSize.ToString(CultureInfo.InvariantCulture); PdfWatermarkColorBox.Text = s.PdfWatermarkColor; SelectTag(PdfWatermarkPositionBox, s.PdfWatermarkPosition, "Center");
            PdfStampBox.IsChecked = s.PdfStampEnabled; PdfStampTextBox.Text = s.PdfStampText; PdfStampColorBox.Text = s.PdfStampColor; SelectTag(PdfStampPositionBox, s.PdfStampPosition, "TopRight"); PdfStampOpacitySlider.Value = s.PdfStampOpacity; PdfStampRotationBox.Text = s.PdfStampRotation.ToString("0.#", CultureInfo.CurrentCulture); PdfStampDateBox.IsChecked = s.PdfStampIncludeDate;
            SelectTag(PdfStampStyleBox, s.PdfStampStyle, "Stamp");
            PdfHeaderTextBox.Text = s.PdfHeaderText;
            PdfFooterTextBox.Text = s.PdfFooterText;
            PdfPageNumbersBox.IsChecked = s.PdfPageNumbers;
            DateBox.IsChecked = s.AddDateTime; FrameBox.IsChecked = s.AddFrame; DateFormatBox.Text = s.DateTimeFormat; SelectTag(DatePositionBox, s.DateTimePosition, "BottomLeft"); DateOffsetXBox.Text = s.DateTimeOffsetX.ToString(CultureInfo.InvariantCulture); DateOffsetYBox.Text = s.DateTimeOffsetY.ToString(CultureInfo.InvariantCulture); DateFontSizeBox.Text = s.DateTimeFontSize.ToString(CultureInfo.InvariantCulture); DateTextColorBox.Text = s.DateTimeTextColor; DateBackgroundBox.IsChecked = s.DateTimeBackgroundEnabled; DateBackgroundColorBox.Text = s.DateTimeBackgroundColor; DatePaddingBox.Text = s.DateTimePadding.ToString(CultureInfo.InvariantCulture); DateCornerRadiusBox.Text = s.DateTimeCornerRadius.ToString("0.#", CultureInfo.CurrentCulture); DateShadowBox.IsChecked = s.DateTimeShadow;
            WatermarkBox.Text = s.WatermarkText; SelectTag(WatermarkPositionBox, s.WatermarkPosition, "BottomLeft"); WatermarkOffsetXBox.Text = s.WatermarkOffsetX.ToString(CultureInfo.InvariantCulture); WatermarkOffsetYBox.Text = s.WatermarkOffsetY.ToString(CultureInfo.InvariantCulture);
            AddLogoBox.IsChecked = s.AddLogo; LogoBox.Text = s.LogoPath; SelectTag(LogoPositionBox, s.LogoPosition, "BottomRight"); LogoOffsetXBox.Text = s.LogoOffsetX.ToString(CultureInfo.InvariantCulture); LogoOffsetYBox.Text = s.LogoOffsetY.ToString(CultureInfo.InvariantCulture); LogoWidthSlider.Value = s.LogoWidth; LogoOpacitySlider.Value = s.LogoOpacity; LogoPaddingBox.Text = s.LogoPadding.ToString(CultureInfo.InvariantCulture); LogoRotationBox.Text = s.LogoRotation.ToString("0.#", CultureInfo.CurrentCulture); LogoBackgroundBox.IsChecked = s.LogoBackgroundEnabled; LogoBackgroundColorBox.Text = s.LogoBackgroundColor; LogoCornerRadiusBox.Text = s.LogoCornerRadius.ToString("0.#", CultureInfo.CurrentCulture); LogoShadowBox.IsChecked = s.LogoShadow;
            SelectTag(FrameStyleBox, s.FrameStyle, "Rounded"); FrameColorBox.Text = s.FrameColor; FrameBackgroundColorBox.Text = s.FrameBackgroundColor; FrameThicknessBox.Text = s.FrameThickness.ToString("0.#", CultureInfo.CurrentCulture); FrameCornerRadiusBox.Text = s.FrameCornerRadius.ToString("0.#", CultureInfo.CurrentCulture); FramePaddingBox.Text = s.FramePadding.ToString(CultureInfo.InvariantCulture); FrameShadowBox.IsChecked = s.FrameShadow;
            SelectTag(FramePresetBox, s.FramePreset, "Custom");
            SelectTag(FrameBackgroundModeBox, s.FrameBackgroundMode, "Solid");
            FrameGradientColor2Box.Text = s.FrameGradientColor2;
            FrameGlowBox.IsChecked = s.FrameGlow;
            FrameGlowColorBox.Text = s.FrameGlowColor;
            FrameGlowSizeBox.Text = s.FrameGlowSize.ToString("0.#", CultureInfo.CurrentCulture);
            FrameInnerBorderBox.IsChecked = s.FrameInnerBorder;
            FrameInnerBorderColorBox.Text = s.FrameInnerBorderColor;
            FrameInnerBorderThicknessBox.Text = s.FrameInnerBorderThickness.ToString("0.#", CultureInfo.CurrentCulture);
            FrameVignetteBox.IsChecked = s.FrameVignette;
            FrameReflectionBox.IsChecked = s.FrameReflection;
            FrameChromeHeightBox.Text = s.FrameChromeHeight.ToString(CultureInfo.InvariantCulture);
            FramePolaroidCaptionBox.Text = s.FramePolaroidCaption;
            OpenEditorEditableMarksBox.IsChecked = s.OpenEditorWithEditableAutomaticMarks;
            SelectTag(TrayActionBox, s.TrayDoubleClickAction, "Region"); OriginalHotkeyBox.IsChecked = s.EnableOriginalHotkey; PrintScreenHotkeyBox.IsChecked = s.EnablePrintScreenHotkeys; QuickBarBox.IsChecked = s.ShowQuickBarAfterCapture; SilentCaptureModeBox.IsChecked = s.SilentCaptureMode; QuickBarCloseBox.IsChecked = s.QuickBarCloseAfterAction; SmartControlsBox.IsChecked = s.SmartCapturePreferControls; ExactRegionBox.IsChecked = s.RegionShowExactControls;
            AspectLockBox.IsChecked = s.RegionLockAspectRatio;
            RegionMagnifierBox.IsChecked = s.RegionMagnifierEnabled;
            SelectTag(RegionMagnifierSizeBox, s.RegionMagnifierSize, "Compact");
            // Tags are strings, so the numeric zoom is turned into text to match, e.g. 6 becomes
            // "6". An unknown value falls back to "6".
            SelectTag(RegionMagnifierZoomBox, s.RegionMagnifierZoom.ToString(CultureInfo.InvariantCulture), "6");
            RegionMagnifierColorBox.IsChecked = s.RegionMagnifierShowColor;
            RegionMagnifierSelectionBox.IsChecked = s.RegionMagnifierShowSelectionSize;
            RegionMagnifierCoordsBox.IsChecked = s.RegionMagnifierShowCoordinates;
            SelectTag(LongCaptureSpeedBox, s.LongCaptureSpeed, "Balanced");
            LongCapturePreviewBox.IsChecked = s.LongCaptureShowPreview;
            LongCaptureBlendBox.IsChecked = s.LongCaptureBlendSeams;
            LongCaptureBlendPixelsBox.Text = s.LongCaptureSeamBlendPixels.ToString(CultureInfo.InvariantCulture);
            CopyBox.IsChecked = s.CopyAfterCapture; IncludeCursorBox.IsChecked = s.IncludeCursor; CaptureSoundBox.IsChecked = s.CaptureSoundEnabled; SelectTag(CaptureSoundStyleBox, s.CaptureSoundStyle, "Shutter"); OpenEditorBox.IsChecked = s.OpenEditorAfterCapture;
            VoiceBox.IsChecked = s.VoiceCaptureEnabled; VoicePhraseBox.Text = s.VoicePhrase; VoiceNaturalCommandsBox.IsChecked = s.VoiceNaturalCommandsEnabled; SelectTag(VoiceTargetBox, s.VoiceCaptureTarget, "CurrentMonitor"); SelectTag(VoiceAfterActionBox, s.VoiceAfterCaptureAction, "Normal"); SelectTag(VoicePinPositionBox, s.VoicePinPosition, "TopRight"); VoicePinWidthBox.Text = s.VoicePinWidthPercent.ToString(CultureInfo.InvariantCulture);
            DelayBox.Text = s.CaptureDelaySeconds.ToString(CultureInfo.InvariantCulture);
            SelectTag(CaptureProfileSettingsBox, s.CaptureProfile, "Normal");
            UpdateCaptureProfileDescription();
            EditorAutoFitBox.IsChecked = s.EditorAutoFitOnOpen; EditorRememberZoomBox.IsChecked = s.EditorRememberZoom; EditorRememberToolBox.IsChecked = s.EditorRememberLastTool; EditorKeepToolBox.IsChecked = s.EditorKeepDrawingToolActive; EditorSnapBox.IsChecked = s.EditorSnapEnabled; EditorSnapToleranceBox.Text = s.EditorSnapTolerance.ToString(CultureInfo.InvariantCulture); EditorNudgeBox.Text = s.EditorNudgeStep.ToString(CultureInfo.InvariantCulture); EditorNudgeLargeBox.Text = s.EditorNudgeLargeStep.ToString(CultureInfo.InvariantCulture); EditorCopyAfterSaveBox.IsChecked = s.EditorCopyAfterSave; EditorCloseAfterSaveBox.IsChecked = s.EditorCloseAfterSave;
            // The "" fallback matches the first item of a list built with an empty tag. For
            // voices, that is the default Windows voice entry added in PopulateSpeechVoices.
            SelectTag(OcrLanguageBox, s.OcrLanguageTag, "");
            SelectTag(OcrModeBox, s.OcrMode, "Pro");
            OcrAutoRotateBox.IsChecked = s.OcrAutoRotate;
            OcrAutoLayoutBox.IsChecked = s.OcrAutoLayoutForReading;
            SelectTag(OcrTranslationSourceBox, s.OcrTranslationSource, "auto");
            SelectTag(OcrTranslationTargetBox, s.OcrTranslationTarget, "es");
            AiVisualEnabledBox.IsChecked = s.AiVisualEnabled;
            AiVisualQuickBarBox.IsChecked = s.AiVisualShowQuickBarAction;
            AiVisualIncludeImageBox.IsChecked = s.AiVisualIncludeImage;
            AiVisualIncludeOcrBox.IsChecked = s.AiVisualIncludeOcrContext;
            AiVisualAskCloudBox.IsChecked = s.AiVisualAskBeforeCloudSend;
            AiVisualCloudPrivacyBox.IsChecked = s.AiVisualCloudPrivacyConfirmed;
            SelectTag(AiProviderBox, s.AiVisualProvider, "Ollama");
            AiDefaultPromptBox.Text = s.AiVisualDefaultPrompt;
            AiOpenAIModelBox.Text = s.AiOpenAIModel;
            // Keys are stored in protected form and only unprotected into the PasswordBox here.
            AiOpenAIKeyBox.Password = AiSecretProtector.Unprotect(s.AiOpenAIApiKeyProtected);
            AiOpenRouterModelBox.Text = s.AiOpenRouterModel;
            AiOpenRouterKeyBox.Password = AiSecretProtector.Unprotect(s.AiOpenRouterApiKeyProtected);
            AiGeminiModelBox.Text = s.AiGeminiModel;
            AiGeminiKeyBox.Password = AiSecretProtector.Unprotect(s.AiGeminiApiKeyProtected);
            AiAnthropicModelBox.Text = s.AiAnthropicModel;
            AiAnthropicKeyBox.Password = AiSecretProtector.Unprotect(s.AiAnthropicApiKeyProtected);
            AiOllamaUrlBox.Text = s.AiOllamaUrl;
            AiOllamaModelBox.Text = s.AiOllamaModel;
            AiLmStudioUrlBox.Text = s.AiLmStudioUrl;
            AiLmStudioModelBox.Text = s.AiLmStudioModel;
            AiCustomNameBox.Text = s.AiCustomName;
            AiCustomUrlBox.Text = s.AiCustomBaseUrl;
            AiCustomModelBox.Text = s.AiCustomModel;
            AiCustomKeyBox.Password = AiSecretProtector.Unprotect(s.AiCustomApiKeyProtected);
            AiCustomAuthHeaderBox.Text = s.AiCustomAuthHeader;
            AiCustomAuthPrefixBox.Text = s.AiCustomAuthPrefix;
            // Always starts checked; it is not read from settings.
            AiTestVisionBox.IsChecked = true;
            SelectTag(LanguageBox, s.Language, "auto");
            FollowWindowsThemeBox.IsChecked = s.FollowWindowsTheme;
            SelectTag(ThemeBox, s.AppTheme, "Light");
            // Gets a fresh AppSettings carrying only the two theme fields, not the live settings
            // object.
            UpdateActiveThemeText(new AppSettings { AppTheme = s.AppTheme, FollowWindowsTheme = s.FollowWindowsTheme });
            StartupBox.IsChecked = s.StartWithWindows; TrayBox.IsChecked = s.MinimizeToTray;
            DiagnosticLogBox.IsChecked = s.EnableLocalDiagnosticLog;
            ShowSyvaniaCharacterBox.IsChecked = s.ShowSyvaniaCharacter;
            MicrophoneAccessBox.IsChecked = s.MicrophoneAccessEnabled;
            ReadAfterCaptureBox.IsChecked = s.ReadAloudAfterCapture;
            ReadQuickActionBox.IsChecked = s.ReadAloudShowQuickAction;
            SelectTag(ReadVoiceBox, s.ReadAloudVoiceName, "");
            ReadRateBox.Text = s.ReadAloudRate.ToString(CultureInfo.InvariantCulture);
            ReadVolumeBox.Text = s.ReadAloudVolume.ToString(CultureInfo.InvariantCulture);
            ReadMaxCharsBox.Text = s.ReadAloudMaxCharacters.ToString(CultureInfo.InvariantCulture);
            AccessibilityVoiceModeBox.IsChecked = s.AccessibilityVoiceModeEnabled;
            AccessibilityVoiceConfirmBox.IsChecked = s.AccessibilityVoiceConfirmActions;
            AccessibilityVoiceErrorsBox.IsChecked = s.AccessibilityVoiceSpeakErrors;
            AccessibilityAiDescriptionBox.IsChecked = s.AccessibilityAiDescriptionEnabled;
            RegionHotkeyBox.Text = s.RegionHotkey; RepeatHotkeyBox.Text = s.RepeatRegionHotkey; SmartHotkeyBox.Text = s.SmartCaptureHotkey; ActiveWindowHotkeyBox.Text = s.ActiveWindowHotkey; CurrentMonitorHotkeyBox.Text = s.CurrentMonitorHotkey; ReadCaptureHotkeyBox.Text = s.ReadCaptureHotkey; DescribeCaptureHotkeyBox.Text = s.DescribeCaptureHotkey;
            // Runs after every value is set, so dependent controls reflect the loaded format and
            // frame options.
            UpdateImageFormatUi();
            UpdateFrameOptionsUi();
        }
        /// <summary>
        /// Rebuilds the voice list from scratch; Clear keeps repeated calls from duplicating
        /// entries. The leading item with Tag "" stands for the default Windows voice.
        /// </summary>
        private void PopulateSpeechVoices()
        {
            if (ReadVoiceBox is null) return;
            ReadVoiceBox.Items.Clear();
            ReadVoiceBox.Items.Add(new ComboBoxItem { Content = "Voz predeterminada de Windows", Tag = "" });
            foreach (string voice in AccessibilitySpeechService.GetInstalledVoiceNames())
                ReadVoiceBox.Items.Add(new ComboBoxItem { Content = voice, Tag = voice });
        }
        /// <summary>
        /// Ignored while values are being loaded. Settings are applied before the sample is spoken.
        /// </summary>
        private async void TestReadVoice_Click(object sender, RoutedEventArgs e)
        {
            if (_loadingValues) return;
            ApplyOperationalSettingsLive();
            // This is an async void handler, so the failure is caught here and shown as a warning
            // instead of escaping to the dispatcher.
            try { await AccessibilitySpeechService.SpeakSampleAsync(); }
            catch (Exception ex) { MessageBox.Show(ex.Message, LocalizationService.T("Leer captura"), MessageBoxButton.OK, MessageBoxImage.Warning); }
        }
        private void StopReadVoice_Click(object sender, RoutedEventArgs e) => AccessibilitySpeechService.Stop();
        private async void SpeakVoiceHelp_Click(object sender, RoutedEventArgs e)
        {
            ApplyOperationalSettingsLive();
            await AccessibilitySpeechService.SpeakAsync(AccessibilitySpeechService.GetVoiceHelpText());
        }
        /// <summary>
        /// Fits the window to the work area. MinWidth is clamped to 620..720 and MinHeight to
        /// 420..480. For a 1366-wide area: MinWidth 720, Width 980. For 640: MinWidth 640, Width
        /// 640. For 500: MinWidth 620, which is wider than the area.
        /// </summary>
        private void AdaptToWorkArea()
        {
            var area = SystemParameters.WorkArea;
            // Limits are lifted first so a previous maximum cannot conflict with the sizes set
            // below.
            MaxWidth = double.PositiveInfinity;
            MaxHeight = double.PositiveInfinity;
            // SystemParameters.WorkArea es una referencia lógica, no una resolución física/DPI-aware.
            // Aceptar medidas mínimas grandes aquí provoca layouts o medidas imposibles y WPF puede
            // pasar un tamaño no finito a DrawingContext.PushOpacityMask / RenderTargetBitmap.
            MinWidth = Math.Min(720, Math.Max(620, area.Width));
            MinHeight = Math.Min(480, Math.Max(420, area.Height));
            // Only a normal window is resized, leaving maximized or minimized windows as they are.
            if (WindowState == WindowState.Normal)
            {
                // Keeps a 24-unit margin but never goes below the minimum. A 1920 area gives
                // min(980, 1896) = 980.
                Width = Math.Min(980, Math.Max(MinWidth, area.Width - 24));
                Height = Math.Min(760, Math.Max(MinHeight, area.Height - 24));
            }
        }
        /// <summary>
        /// Tag holds the profile Id that SelectTag and the settings use. Only Content and ToolTip
        /// are localized.
        /// </summary>
        private void PopulateCaptureProfiles()
        {
            if (CaptureProfileSettingsBox is null) return;
            CaptureProfileSettingsBox.Items.Clear();
            foreach (var profile in CaptureProfileService.Profiles)
            {
                CaptureProfileSettingsBox.Items.Add(new ComboBoxItem
                {
                    Content = LocalizationService.T(profile.Name),
                    Tag = profile.Id,
                    ToolTip = LocalizationService.T(profile.Description)
                });
            }
        }
        /// <summary>
        /// Skips events raised while loading or before the window is loaded. Otherwise, the choice
        /// goes straight into App.Settings.Current.
        /// </summary>
        private void CaptureProfileSettings_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_loadingValues || !IsLoaded || CaptureProfileSettingsBox is null) return;
            App.Settings.Current.CaptureProfile = SelectedTag(CaptureProfileSettingsBox, "Normal");
            UpdateCaptureProfileDescription();
        }
        private void UpdateCaptureProfileDescription()
        {
            if (CaptureProfileSettingsDescription is null) return;
            // Without the combo, the stored profile is used instead.
            string profileId = CaptureProfileSettingsBox is null ? App.Settings.Current.CaptureProfile : SelectedTag(CaptureProfileSettingsBox, App.Settings.Current.CaptureProfile);
            // Ids compare case-insensitively. An unknown id shows the first profile's description,
            // so Profiles must not be empty.
            var profile = CaptureProfileService.Profiles.FirstOrDefault(x => string.Equals(x.Id, profileId, StringComparison.OrdinalIgnoreCase)) ?? CaptureProfileService.Profiles[0];
            CaptureProfileSettingsDescription.Text = LocalizationService.T(profile.Description);
        }
    }
}
