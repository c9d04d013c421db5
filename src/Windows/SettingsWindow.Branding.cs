/*
 * Keeps the settings window's dependent controls consistent, and copies the branding controls into
 * the live settings. The Update*Ui methods only enable, disable or annotate controls based on the
 * state of other controls. The click and change handlers write settings first and then call those
 * methods. ApplyBrandingLivePreview reads every date, watermark, logo and frame control into
 * App.Settings.Current, then refreshes the local preview and the owning MainWindow. Bulk writes to
 * controls (defaults reset, logo and frame resets, presets) raise _loadingValues, and for presets
 * also _applyingFramePreset, so control events are ignored. They clear the flags in finally and
 * then apply once.
 */
using ScreenShotPro.Services;
using System.Windows;
using System.Windows.Controls;
namespace ScreenShotPro.Windows;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Recomputes which capture-flow, voice and magnifier controls are usable, based on the check
    /// state of the controls they depend on.
    /// </summary>
    private void UpdateCaptureFlowUi()
    {
        // Returns early while any of these three controls is still unassigned, so the method can
        // be called before all named controls exist.
        if (QuickBarBox == null || QuickBarCloseBox == null || SilentCaptureModeBox == null) return;
        var silent = SilentCaptureModeBox.IsChecked == true;
        QuickBarBox.IsEnabled = !silent;
        // Silent mode disables both quick-bar options. Otherwise the close option also needs the
        // quick bar on. Example: silent off and quick bar off leaves QuickBarBox enabled and
        // QuickBarCloseBox disabled.
        QuickBarCloseBox.IsEnabled = !silent && QuickBarBox.IsChecked == true;
        // The tooltip gives the reason only while the box is disabled. Null removes it again when
        // silent mode is turned off.
        QuickBarBox.ToolTip = silent ? LocalizationService.T("El modo captura silenciosa tiene prioridad y oculta siempre la barra rápida.") : null;
        if (LongCaptureBlendBox != null && LongCaptureBlendPixelsBox != null)
            LongCaptureBlendPixelsBox.IsEnabled = LongCaptureBlendBox.IsChecked == true;
        // With the null-conditional, a missing microphone box counts as not allowed, which
        // disables the voice options below.
        var microphoneAllowed = MicrophoneAccessBox?.IsChecked == true;
        if (VoiceBox != null) VoiceBox.IsEnabled = microphoneAllowed;
        // Natural voice commands need both microphone permission and voice capture checked.
        if (VoiceNaturalCommandsBox != null) VoiceNaturalCommandsBox.IsEnabled = microphoneAllowed && VoiceBox.IsChecked == true;
        if (VoiceMicrophoneHint != null)
        {
            VoiceMicrophoneHint.Text = microphoneAllowed
                ? LocalizationService.T("Micrófono permitido. Solo se escucha mientras la captura por voz o el modo accesible estén activos.")
                : LocalizationService.T("El micrófono está desactivado por privacidad. Puedes habilitarlo en Accesibilidad.");
            // Success colour when the microphone is allowed, secondary text colour when not. Gray
            // is used if the resource is not found or is not a Brush.
            VoiceMicrophoneHint.Foreground = TryFindResource(microphoneAllowed ? "SuccessBrush" : "TextSecondaryBrush") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Gray;
        }
        if (VoicePinPositionBox != null && VoicePinWidthBox != null && VoiceAfterActionBox != null)
        {
            // Pin position and width only matter when the after-capture action tag is "Pin",
            // compared ignoring case, with "Normal" passed as the fallback tag.
            var pinSelected = SelectedTag(VoiceAfterActionBox, "Normal").Equals("Pin", StringComparison.OrdinalIgnoreCase);
            VoicePinPositionBox.IsEnabled = pinSelected;
            VoicePinWidthBox.IsEnabled = pinSelected;
        }
        if (RegionMagnifierBox != null)
        {
            // Only RegionMagnifierBox is null-checked here. The five magnifier sub-settings follow
            // its check state.
            var magnifierEnabled = RegionMagnifierBox.IsChecked == true;
            RegionMagnifierSizeBox.IsEnabled = magnifierEnabled;
            RegionMagnifierZoomBox.IsEnabled = magnifierEnabled;
            RegionMagnifierColorBox.IsEnabled = magnifierEnabled;
            RegionMagnifierSelectionBox.IsEnabled = magnifierEnabled;
            RegionMagnifierCoordsBox.IsEnabled = magnifierEnabled;
        }
    }

    /// <summary>
    /// Handles every accessibility checkbox. It pushes the change into the live settings, then
    /// re-derives the enabled state of both the accessibility and capture-flow sections.
    /// </summary>
    private void AccessibilitySetting_Click(object sender, RoutedEventArgs e)
    {
        // Ignores clicks raised while values are being loaded or before the window is loaded, so
        // populating controls does not apply settings.
        if (_loadingValues || !IsLoaded) return;
        // Revoking microphone access also unchecks voice capture and the accessible voice mode.
        // This happens before the apply calls, so no voice feature is saved as on without the
        // microphone.
        if (MicrophoneAccessBox.IsChecked != true)
        {
            VoiceBox.IsChecked = false;
            AccessibilityVoiceModeBox.IsChecked = false;
        }
        // Settings are applied before the UI refresh and before the main window reloads its voice
        // setting, so both see the updated values.
        ApplyOperationalSettingsLive();
        ApplyCaptureFlowLive();
        UpdateAccessibilityUi();
        UpdateCaptureFlowUi();
        if (Owner is MainWindow main) main.ApplyVoiceSetting();
    }

    /// <summary>
    /// Accessible voice mode needs microphone access. Its three sub-options need both the
    /// microphone and the mode itself.
    /// </summary>
    private void UpdateAccessibilityUi()
    {
        if (MicrophoneAccessBox == null || AccessibilityVoiceModeBox == null) return;
        var microphone = MicrophoneAccessBox.IsChecked == true;
        AccessibilityVoiceModeBox.IsEnabled = microphone;
        var enabled = microphone && AccessibilityVoiceModeBox.IsChecked == true;
        AccessibilityVoiceConfirmBox.IsEnabled = enabled;
        AccessibilityVoiceErrorsBox.IsEnabled = enabled;
        AccessibilityAiDescriptionBox.IsEnabled = enabled;
    }

    /// <summary>
    /// Restores default preferences after confirmation, then reloads every control and re-applies
    /// theme, language and previews from the reset settings.
    /// </summary>
    private void ResetDefaults_Click(object sender, RoutedEventArgs e)
    {
        // Any answer other than Yes leaves all settings untouched.
        if (MessageBox.Show(LocalizationService.T("Se restaurarán las preferencias predeterminadas. No se borrarán capturas, archivos de la Biblioteca ni las claves de IA guardadas. ¿Continuar?"), LocalizationService.T("Restablecer preferencias"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        App.Settings.ResetToDefaults(preserveUserData: true);
        // LoadValues writes many controls. The flag keeps their handlers from writing half-loaded
        // values back into settings. The finally clears it even if loading throws.
        _loadingValues = true;
        try { LoadValues(); }
        finally { _loadingValues = false; }
        // Theme and language are applied again because the reset may have changed them.
        // ApplyAllOpenWindows then relocalizes the other open windows too.
        ThemeService.Apply(App.Settings.Current);
        LocalizationService.Initialize(App.Settings.Current.Language);
        LocalizationService.ApplyAllOpenWindows();
        // The enable/disable refreshes run after the flag is cleared, since LoadValues ran with
        // handlers suppressed.
        UpdateCaptureFlowUi();
        UpdateAccessibilityUi();
        UpdateDateOptionsUi();
        UpdateBrandingPreview();
        if (Owner is MainWindow main)
        {
            main.ApplyVoiceSetting();
            main.ApplySettingsLivePreview(forceAppearance: true);
        }
    }

    /// <summary>
    /// Enables the date background colour only when the date background is on. It also sets the
    /// offset tooltips according to the chosen anchors.
    /// </summary>
    private void UpdateDateOptionsUi()
    {
        if (DateBackgroundBox == null || DateBackgroundColorBox == null) return;
        DateBackgroundColorBox.IsEnabled = DateBackgroundBox.IsChecked == true;
        // A "Manual" position changes what the X/Y offsets mean: absolute pixel coordinates
        // instead of a margin from the anchor. The date and logo anchors are checked separately.
        var manualDate = SelectedTag(DatePositionBox, "BottomLeft").Equals("Manual", StringComparison.OrdinalIgnoreCase);
        var manualLogo = SelectedTag(LogoPositionBox, "BottomRight").Equals("Manual", StringComparison.OrdinalIgnoreCase);
        DateOffsetXBox.ToolTip = DateOffsetYBox.ToolTip = manualDate
            ? "Coordenada absoluta en píxeles desde la esquina superior izquierda."
            : "Margen/desplazamiento respecto al anclaje elegido.";
        LogoOffsetXBox.ToolTip = LogoOffsetYBox.ToolTip = manualLogo
            ? "Coordenada absoluta en píxeles desde la esquina superior izquierda."
            : "Margen/desplazamiento respecto al anclaje elegido.";
    }

    /// <summary>
    /// Checkbox and selection changes mark the frame preset as Custom when needed, apply the
    /// preview, and refresh the frame and date enabling, because these controls can change which
    /// options are usable.
    /// </summary>
    private void BrandingSetting_Click(object sender, RoutedEventArgs e) { MarkFramePresetCustom(sender); ApplyBrandingLivePreview(); UpdateFrameOptionsUi(); UpdateDateOptionsUi(); }
    private void BrandingSelection_Changed(object sender, SelectionChangedEventArgs e) { MarkFramePresetCustom(sender); ApplyBrandingLivePreview(); UpdateFrameOptionsUi(); UpdateDateOptionsUi(); }
    /// <summary>
    /// Slider moves only update the preview. They never switch the frame preset to Custom.
    /// </summary>
    private void BrandingSlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e) => ApplyBrandingLivePreview();
    /// <summary>
    /// Text edits can switch the preset to Custom but do not refresh enabled states.
    /// </summary>
    private void BrandingText_Changed(object sender, TextChangedEventArgs e) { MarkFramePresetCustom(sender); ApplyBrandingLivePreview(); }

    /// <summary>
    /// Switches the frame preset to Custom when the user edits an individual frame control.
    /// </summary>
    private void MarkFramePresetCustom(object? sender)
    {
        if (_loadingValues || _applyingFramePreset || FramePresetBox == null) return;
        // Only controls whose Name starts with "Frame" count. Example: editing FrameColorBox sets
        // Custom, while editing DateFontSizeBox leaves the preset alone.
        var fromFrameControl = sender is FrameworkElement element && !string.IsNullOrWhiteSpace(element.Name) && element.Name.StartsWith("Frame", StringComparison.Ordinal);
        // The preset selector itself and the frame on/off box are excluded. Choosing a preset or
        // toggling the frame therefore keeps the preset name.
        if (!fromFrameControl || ((FrameworkElement)sender!).Name is "FramePresetBox" or "FrameBox") return;
        // Suppresses FramePresetBox_SelectionChanged while Custom is selected in code. The finally
        // restores the flag.
        _loadingValues = true;
        try { SelectTag(FramePresetBox, "Custom", "Custom"); }
        finally { _loadingValues = false; }
        // The setting is written directly because ApplyBrandingLivePreview returns early while
        // _loadingValues is set.
        App.Settings.Current.FramePreset = "Custom";
    }

    /// <summary>
    /// Restores the seven logo effect controls to fixed values, then applies the preview once.
    /// </summary>
    private void ResetLogoEffects_Click(object sender, RoutedEventArgs e)
    {
        // The flag stops each assignment from triggering its own preview. The single apply after
        // the finally works because the flag is then clear.
        _loadingValues = true;
        try
        {
            LogoPaddingBox.Text = "8";
            LogoRotationBox.Text = "0";
            LogoShadowBox.IsChecked = false;
            LogoBackgroundBox.IsChecked = false;
            LogoBackgroundColorBox.Text = "#CCFFFFFF";
            LogoCornerRadiusBox.Text = "8";
            LogoOpacitySlider.Value = 0.92;
        }
        finally { _loadingValues = false; }
        ApplyBrandingLivePreview();
    }

    /// <summary>
    /// Restores all frame detail controls to fixed values and selects the Custom preset. FrameBox
    /// is not touched, so whether a frame is added stays as it was.
    /// </summary>
    private void ResetFrame_Click(object sender, RoutedEventArgs e)
    {
        _loadingValues = true;
        try
        {
            SelectTag(FramePresetBox, "Custom", "Custom");
            SelectTag(FrameStyleBox, "Rounded", "Rounded");
            SelectTag(FrameBackgroundModeBox, "Solid", "Solid");
            FrameColorBox.Text = "#2563EB";
            FrameBackgroundColorBox.Text = "#FFFFFFFF";
            FrameGradientColor2Box.Text = "#EDE9FE";
            FrameThicknessBox.Text = "3";
            FrameCornerRadiusBox.Text = "12";
            FramePaddingBox.Text = "0";
            FrameShadowBox.IsChecked = false;
            FrameGlowBox.IsChecked = false;
            FrameGlowColorBox.Text = "#7C3AED";
            FrameGlowSizeBox.Text = "14";
            FrameInnerBorderBox.IsChecked = false;
            FrameInnerBorderColorBox.Text = "#80FFFFFF";
            FrameInnerBorderThicknessBox.Text = "1";
            FrameVignetteBox.IsChecked = false;
            FrameReflectionBox.IsChecked = false;
            FrameChromeHeightBox.Text = "38";
            FramePolaroidCaptionBox.Text = "";
        }
        finally { _loadingValues = false; }
        // Enabled states are refreshed afterwards because style, glow and inner-border settings
        // changed while handlers were suppressed.
        UpdateFrameOptionsUi();
        ApplyBrandingLivePreview();
    }


    /// <summary>
    /// Applies a named frame preset by filling the frame controls, then saves the preset name and
    /// updates the preview.
    /// </summary>
    private void FramePresetBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loadingValues || _applyingFramePreset || !IsLoaded) return;
        string tag = SelectedTag(FramePresetBox, "Custom");
        // Choosing Custom only records the name and keeps the current control values.
        if (tag.Equals("Custom", StringComparison.OrdinalIgnoreCase))
        {
            App.Settings.Current.FramePreset = "Custom";
            return;
        }
        // _loadingValues silences the per-control handlers. _applyingFramePreset also stops
        // MarkFramePresetCustom from overwriting the preset while the fields are filled.
        _applyingFramePreset = true;
        _loadingValues = true;
        try
        {
            // Every preset turns the frame on.
            FrameBox.IsChecked = true;
            // Each preset sets only some fields. The rest keep their current values. Example:
            // Minimal leaves the background and gradient colours unchanged. A tag not listed here
            // only checks FrameBox.
            switch (tag)
            {
                case "Documentation":
                    SelectTag(FrameStyleBox, "RoundedPro", "RoundedPro");
                    SelectTag(FrameBackgroundModeBox, "Solid", "Solid");
                    FrameColorBox.Text = "#CBD5E1"; FrameBackgroundColorBox.Text = "#FFFFFFFF"; FrameGradientColor2Box.Text = "#F8FAFC";
                    FrameThicknessBox.Text = "1"; FrameCornerRadiusBox.Text = "14"; FramePaddingBox.Text = "20";
                    FrameShadowBox.IsChecked = true; FrameGlowBox.IsChecked = false; FrameInnerBorderBox.IsChecked = true; FrameInnerBorderColorBox.Text = "#70FFFFFF"; FrameInnerBorderThicknessBox.Text = "1"; FrameVignetteBox.IsChecked = false; FrameReflectionBox.IsChecked = false;
                    break;
                case "Minimal":
                    SelectTag(FrameStyleBox, "Minimal", "Minimal");
                    SelectTag(FrameBackgroundModeBox, "Transparent", "Transparent");
                    FrameColorBox.Text = "#94A3B8"; FrameThicknessBox.Text = "1"; FrameCornerRadiusBox.Text = "4"; FramePaddingBox.Text = "8";
                    FrameShadowBox.IsChecked = false; FrameGlowBox.IsChecked = false; FrameInnerBorderBox.IsChecked = false; FrameVignetteBox.IsChecked = false; FrameReflectionBox.IsChecked = false;
                    break;
                case "Dark":
                    SelectTag(FrameStyleBox, "Presentation", "Presentation");
                    SelectTag(FrameBackgroundModeBox, "Solid", "Solid");
                    FrameColorBox.Text = "#475569"; FrameBackgroundColorBox.Text = "#111827"; FrameThicknessBox.Text = "1.5"; FrameCornerRadiusBox.Text = "16"; FramePaddingBox.Text = "28";
                    FrameShadowBox.IsChecked = true; FrameGlowBox.IsChecked = false; FrameInnerBorderBox.IsChecked = true; FrameInnerBorderColorBox.Text = "#35FFFFFF"; FrameInnerBorderThicknessBox.Text = "1"; FrameVignetteBox.IsChecked = true; FrameReflectionBox.IsChecked = false;
                    break;
                case "Neon":
                    SelectTag(FrameStyleBox, "Neon", "Neon");
                    SelectTag(FrameBackgroundModeBox, "Gradient", "Gradient");
                    FrameColorBox.Text = "#A78BFA"; FrameBackgroundColorBox.Text = "#0F172A"; FrameGradientColor2Box.Text = "#312E81"; FrameThicknessBox.Text = "2"; FrameCornerRadiusBox.Text = "18"; FramePaddingBox.Text = "34";
                    FrameShadowBox.IsChecked = false; FrameGlowBox.IsChecked = true; FrameGlowColorBox.Text = "#7C3AED"; FrameGlowSizeBox.Text = "20"; FrameInnerBorderBox.IsChecked = true; FrameInnerBorderColorBox.Text = "#60FFFFFF"; FrameInnerBorderThicknessBox.Text = "1"; FrameVignetteBox.IsChecked = true; FrameReflectionBox.IsChecked = false;
                    break;
                case "Browser":
                    SelectTag(FrameStyleBox, "Browser", "Browser");
                    SelectTag(FrameBackgroundModeBox, "Solid", "Solid");
                    FrameColorBox.Text = "#CBD5E1"; FrameBackgroundColorBox.Text = "#F8FAFC"; FrameThicknessBox.Text = "1"; FrameCornerRadiusBox.Text = "14"; FramePaddingBox.Text = "24"; FrameChromeHeightBox.Text = "38";
                    FrameShadowBox.IsChecked = true; FrameGlowBox.IsChecked = false; FrameInnerBorderBox.IsChecked = false; FrameVignetteBox.IsChecked = false; FrameReflectionBox.IsChecked = false;
                    break;
                case "Social":
                    SelectTag(FrameStyleBox, "Material", "Material");
                    SelectTag(FrameBackgroundModeBox, "Gradient", "Gradient");
                    FrameColorBox.Text = "#C4B5FD"; FrameBackgroundColorBox.Text = "#FFFFFFFF"; FrameGradientColor2Box.Text = "#EDE9FE"; FrameThicknessBox.Text = "1.5"; FrameCornerRadiusBox.Text = "18"; FramePaddingBox.Text = "32";
                    FrameShadowBox.IsChecked = true; FrameGlowBox.IsChecked = false; FrameInnerBorderBox.IsChecked = true; FrameInnerBorderColorBox.Text = "#80FFFFFF"; FrameInnerBorderThicknessBox.Text = "1"; FrameVignetteBox.IsChecked = false; FrameReflectionBox.IsChecked = false;
                    break;
            }
        }
        finally { _loadingValues = false; _applyingFramePreset = false; }
        // The name is stored after the flags are cleared. The preview apply then reads all the
        // filled controls in one pass.
        App.Settings.Current.FramePreset = tag;
        UpdateFrameOptionsUi();
        ApplyBrandingLivePreview();
    }

    /// <summary>
    /// Enables only the frame options that the selected style, background mode and toggles actually
    /// use.
    /// </summary>
    private void UpdateFrameOptionsUi()
    {
        if (FrameStyleBox == null || FrameBackgroundModeBox == null) return;
        var style = SelectedTag(FrameStyleBox, "Rounded");
        var mode = SelectedTag(FrameBackgroundModeBox, "Solid");
        // Chrome height applies only to the Windows11, MacOS and Browser styles.
        var usesChrome = style is "Windows11" or "MacOS" or "Browser";
        FrameChromeHeightBox.IsEnabled = usesChrome;
        FramePolaroidCaptionBox.IsEnabled = style == "Polaroid";
        // The second gradient colour is used by the Gradient background mode or the Glass style.
        FrameGradientColor2Box.IsEnabled = mode == "Gradient" || style == "Glass";
        // Glow colour and size stay editable for the Neon style even when the glow checkbox is
        // off.
        FrameGlowColorBox.IsEnabled = FrameGlowBox.IsChecked == true || style == "Neon";
        FrameGlowSizeBox.IsEnabled = FrameGlowColorBox.IsEnabled;
        FrameInnerBorderColorBox.IsEnabled = FrameInnerBorderBox.IsChecked == true;
        FrameInnerBorderThicknessBox.IsEnabled = FrameInnerBorderBox.IsChecked == true;
    }

    /// <summary>
    /// Copies every date, watermark, logo and frame control into App.Settings.Current, then
    /// refreshes the local preview and the owner window.
    /// </summary>
    private void ApplyBrandingLivePreview()
    {
        // Skipped during bulk loading or before the window is loaded, so partly filled controls
        // are never saved.
        if (_loadingValues || !IsLoaded || DateBox == null || FrameBox == null) return;
        var settings = App.Settings.Current;
        settings.AddDateTime = DateBox.IsChecked == true;
        settings.AddFrame = FrameBox.IsChecked == true;
        // A blank format falls back to "dd/MM/yyyy HH:mm:ss". Otherwise the trimmed text is used.
        settings.DateTimeFormat = string.IsNullOrWhiteSpace(DateFormatBox.Text) ? "dd/MM/yyyy HH:mm:ss" : DateFormatBox.Text.Trim();
        settings.DateTimePosition = SelectedTag(DatePositionBox, "BottomLeft");
        // Each numeric box is read through IntValue or DoubleValue. The current setting is passed
        // as the fallback, with a range, e.g. -4000..4000 for offsets and 10..96 for font size.
        settings.DateTimeOffsetX = IntValue(DateOffsetXBox, settings.DateTimeOffsetX, -4000, 4000);
        settings.DateTimeOffsetY = IntValue(DateOffsetYBox, settings.DateTimeOffsetY, -4000, 4000);
        settings.DateTimeFontSize = IntValue(DateFontSizeBox, settings.DateTimeFontSize, 10, 96);
        // Colours go through ValidColorOr with the current colour passed as the alternative.
        settings.DateTimeTextColor = ValidColorOr(DateTextColorBox.Text, settings.DateTimeTextColor);
        settings.DateTimeBackgroundEnabled = DateBackgroundBox.IsChecked == true;
        settings.DateTimeBackgroundColor = ValidColorOr(DateBackgroundColorBox.Text, settings.DateTimeBackgroundColor);
        settings.DateTimePadding = IntValue(DatePaddingBox, settings.DateTimePadding, 0, 48);
        settings.DateTimeCornerRadius = DoubleValue(DateCornerRadiusBox, settings.DateTimeCornerRadius, 0, 40);
        settings.DateTimeShadow = DateShadowBox.IsChecked == true;
        // The watermark text is stored as typed, without trimming, unlike the logo path.
        settings.WatermarkText = WatermarkBox.Text;
        settings.WatermarkPosition = SelectedTag(WatermarkPositionBox, "BottomLeft");
        settings.WatermarkOffsetX = IntValue(WatermarkOffsetXBox, settings.WatermarkOffsetX, -4000, 4000);
        settings.WatermarkOffsetY = IntValue(WatermarkOffsetYBox, settings.WatermarkOffsetY, -4000, 4000);
        settings.AddLogo = AddLogoBox.IsChecked == true;
        settings.LogoPath = LogoBox.Text.Trim();
        settings.LogoPosition = SelectedTag(LogoPositionBox, "BottomRight");
        settings.LogoOffsetX = IntValue(LogoOffsetXBox, settings.LogoOffsetX, -4000, 4000);
        settings.LogoOffsetY = IntValue(LogoOffsetYBox, settings.LogoOffsetY, -4000, 4000);
        // The logo width slider value is truncated to an int. Opacity is stored as the raw slider
        // value.
        settings.LogoWidth = (int)LogoWidthSlider.Value;
        settings.LogoOpacity = LogoOpacitySlider.Value;
        settings.LogoPadding = IntValue(LogoPaddingBox, settings.LogoPadding, 0, 80);
        settings.LogoRotation = DoubleValue(LogoRotationBox, settings.LogoRotation, -180, 180);
        settings.LogoBackgroundEnabled = LogoBackgroundBox.IsChecked == true;
        settings.LogoBackgroundColor = ValidColorOr(LogoBackgroundColorBox.Text, settings.LogoBackgroundColor);
        settings.LogoCornerRadius = DoubleValue(LogoCornerRadiusBox, settings.LogoCornerRadius, 0, 60);
        settings.LogoShadow = LogoShadowBox.IsChecked == true;
        settings.FrameStyle = SelectedTag(FrameStyleBox, "Rounded");
        settings.FrameColor = ValidColorOr(FrameColorBox.Text, settings.FrameColor);
        settings.FrameBackgroundColor = ValidColorOr(FrameBackgroundColorBox.Text, settings.FrameBackgroundColor);
        settings.FrameThickness = DoubleValue(FrameThicknessBox, settings.FrameThickness, .5, 30);
        settings.FrameCornerRadius = DoubleValue(FrameCornerRadiusBox, settings.FrameCornerRadius, 0, 80);
        settings.FramePadding = IntValue(FramePaddingBox, settings.FramePadding, 0, 220);
        settings.FrameShadow = FrameShadowBox.IsChecked == true;
        // If no preset is selected, the stored preset name is kept.
        settings.FramePreset = SelectedTag(FramePresetBox, settings.FramePreset);
        settings.FrameBackgroundMode = SelectedTag(FrameBackgroundModeBox, "Solid");
        settings.FrameGradientColor2 = ValidColorOr(FrameGradientColor2Box.Text, settings.FrameGradientColor2);
        settings.FrameGlow = FrameGlowBox.IsChecked == true;
        settings.FrameGlowColor = ValidColorOr(FrameGlowColorBox.Text, settings.FrameGlowColor);
        settings.FrameGlowSize = DoubleValue(FrameGlowSizeBox, settings.FrameGlowSize, 2, 60);
        settings.FrameInnerBorder = FrameInnerBorderBox.IsChecked == true;
        settings.FrameInnerBorderColor = ValidColorOr(FrameInnerBorderColorBox.Text, settings.FrameInnerBorderColor);
        settings.FrameInnerBorderThickness = DoubleValue(FrameInnerBorderThicknessBox, settings.FrameInnerBorderThickness, .5, 12);
        settings.FrameVignette = FrameVignetteBox.IsChecked == true;
        settings.FrameReflection = FrameReflectionBox.IsChecked == true;
        settings.FrameChromeHeight = IntValue(FrameChromeHeightBox, settings.FrameChromeHeight, 28, 72);
        // A null caption text becomes an empty string.
        settings.FramePolaroidCaption = FramePolaroidCaptionBox.Text?.Trim() ?? "";
        settings.OpenEditorWithEditableAutomaticMarks = OpenEditorEditableMarksBox.IsChecked == true;
        // The local preview is updated first. The main window is then forced to re-apply its
        // appearance from the updated settings.
        UpdateBrandingPreview();
        if (Owner is MainWindow main) main.ApplySettingsLivePreview(forceAppearance: true);
    }

}
