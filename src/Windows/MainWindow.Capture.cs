/*
 * Runs the capture flows of the main window. Buttons, hotkeys and voice commands all go through
 * GrabAsync, which picks a capture method from a mode string and returns an image, or null.
 * RunCapture and VoiceCaptureAsync share the _capturing flag, so only one of them runs at a time.
 * Both first hide the main window and any leftover quick bars, and show the window again when
 * nothing was captured. AfterCapture applies automatic watermarks and then runs the post-capture
 * steps chosen by the settings and the capture profile. Voice recognition is built from the custom
 * phrase and the natural commands, and it hands recognised text to OnVoiceCommand on the UI
 * dispatcher.
 */
using System.IO;
using System.Speech.Recognition;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using ScreenShotPro.Services;
using Drawing = System.Drawing;

namespace ScreenShotPro.Windows;

/// <summary>Modos de captura, el flujo posterior a cada captura y las órdenes de voz.</summary>
public partial class MainWindow
{
    /// <summary>
    /// True for the whole of a RunCapture or VoiceCaptureAsync call. A second request that arrives
    /// meanwhile, such as a hotkey pressed during the countdown, is dropped rather than queued.
    /// </summary>
    private bool _capturing;
    /// <summary>
    /// The live speech engine, or null when voice is off. StopVoice cancels and disposes it before
    /// a new one is built.
    /// </summary>
    private SpeechRecognitionEngine? _recognizer;

    private void Region_Click(object sender, RoutedEventArgs e) => RunCapture("Region");
    private void RepeatRegion_Click(object sender, RoutedEventArgs e) => RunCapture("RepeatRegion");
    private void Smart_Click(object sender, RoutedEventArgs e) => RunCapture("Smart");
    private void ActiveWindow_Click(object sender, RoutedEventArgs e) => RunCapture("ActiveWindow");
    private void CurrentMonitor_Click(object sender, RoutedEventArgs e) => RunCapture("CurrentMonitor");
    private void AllScreens_Click(object sender, RoutedEventArgs e) => RunCapture("AllScreens");
    private void Long_Click(object sender, RoutedEventArgs e) => RunCapture("Long");
    private void Timed_Click(object sender, RoutedEventArgs e) => RunCapture("Timed");

    private void TimedModeBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Skips changes made before the window is loaded, items without a string Tag, and a value
        // equal to the stored one. Because of this, selecting the box from the saved value does
        // not trigger a save.
        if (!IsLoaded || TimedModeBox.SelectedItem is not ComboBoxItem { Tag: string mode } || mode == App.Settings.Current.TimedCaptureMode) return;
        App.Settings.Current.TimedCaptureMode = mode;
        // A failed save is only logged, and the new mode stays set in the current settings object.
        try { App.Settings.Save(); }
        catch (IOException ex) { DiagnosticLog.Write("No se pudo guardar el modo de captura temporizada.", ex); }
    }

    /// <summary>Ejecuta un modo de captura (botones, bandeja, atajos): Region, RepeatRegion, Smart, ActiveWindow, CurrentMonitor, AllScreens, Timed, Long u OpenMain.</summary>
    public async void RunCapture(string mode)
    {
        // OpenMain is handled before the busy check, so the window can be reopened even while a
        // capture is running.
        if (mode == "OpenMain") { ShowFromTray(); return; }
        if (_capturing) return;
        _capturing = true;
        // A minimized window counts as not visible, so it is not brought back after the capture.
        bool wasVisible = IsVisible && WindowState != WindowState.Minimized;
        try
        {
            await HideForCaptureAsync(wasVisible);
            if (mode == "Timed")
            {
                // Waits CaptureDelaySeconds and then captures with the stored TimedCaptureMode.
                // For example, a delay of 3 with mode ActiveWindow shows 3, 2, 1 and then captures
                // the active window.
                await CountdownAsync(App.Settings.Current.CaptureDelaySeconds);
                mode = App.Settings.Current.TimedCaptureMode;
            }
            // GrabAsync returns null when the user cancels, or when a region action (codes,
            // translation) has already handled the image. In that case only the window is
            // restored.
            var (image, source) = await GrabAsync(mode);
            if (image is not null) AfterCapture(image, source, wasVisible);
            else if (wasVisible) ShowFromTray();
        }
        catch (Exception ex)
        {
            // A failure is logged, spoken if voice error reporting is on, and shown in a message
            // box. The finally block still clears the busy flag, so later captures keep working.
            DiagnosticLog.Write("Error durante la captura.", ex);
            if (wasVisible) ShowFromTray();
            SpeakError(ex.Message);
            MessageBox.Show(LocalizationService.T("No se pudo completar la captura.") + "\n" + ex.Message, "ScreenShot PRO", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally { _capturing = false; }
    }

    /// <summary>Quita de la pantalla la ventana principal y las barras rápidas de capturas anteriores, que son topmost.</summary>
    private async Task HideForCaptureAsync(bool wasVisible)
    {
        // Collects the open quick bars before closing them; their count decides below whether to
        // wait.
        var bars = Application.Current.Windows.OfType<QuickCaptureBar>().ToList();
        bars.ForEach(bar => bar.Close());
        if (wasVisible) Hide();
        // The 250 ms pause only happens when a window was actually removed, so the screen can
        // repaint without it before the screenshot.
        if (wasVisible || bars.Count > 0) await Task.Delay(250);
    }

    private static async Task CountdownAsync(int seconds)
    {
        // A delay of zero or less means capture at once, with no overlay.
        if (seconds <= 0) return;
        var overlay = new CountdownOverlayWindow();
        overlay.Show();
        // Shows seconds, seconds−1 … down to 1, one second each. For example, 3 shows 3, 2, 1 and
        // takes about three seconds.
        for (int left = seconds; left > 0; left--)
        {
            overlay.SetSeconds(left);
            await Task.Delay(1000);
        }
        overlay.Close();
        // A short pause after closing the overlay so it has left the screen before the capture.
        await Task.Delay(150);
    }

    /// <summary>La imagen del modo pedido, o null si el usuario cancela o la acción ya se ha resuelto (códigos, traducción).</summary>
    private async Task<(BitmapSource? Image, string Source)> GrabAsync(string mode)
    {
        var settings = App.Settings.Current;
        switch (mode)
        {
            // These three modes capture directly and honour IncludeCursor. The second tuple item
            // is the source label passed to the Library with the capture.
            case "ActiveWindow": return (ScreenCaptureService.CaptureActiveWindow(settings.IncludeCursor), "Ventana");
            case "CurrentMonitor": return (ScreenCaptureService.CaptureCurrentMonitor(settings.IncludeCursor), "Monitor");
            case "AllScreens": return (ScreenCaptureService.CaptureVirtualScreen(settings.IncludeCursor), "Pantalla completa");
            // Reuses the saved absolute rectangle only when a positive size was stored. Otherwise
            // the guard fails, control falls through to default, and a new region is requested.
            case "RepeatRegion" when settings.LastRegionWidth > 0 && settings.LastRegionHeight > 0:
                return (ScreenCaptureService.Capture(new Drawing.Rectangle(settings.LastRegionX, settings.LastRegionY, settings.LastRegionWidth, settings.LastRegionHeight), settings.IncludeCursor), "Repetir región");
            case "Smart":
            {
                // Smart capture works on a snapshot without the cursor and returns the dialog's
                // Result only when the dialog closes with true.
                var full = ScreenCaptureService.CaptureVirtualScreen(false);
                var smart = new SmartCaptureWindow(full);
                return (smart.ShowDialog() == true ? smart.Result : null, "Captura inteligente");
            }
            case "Long":
            {
                // Long capture selects an area without the quick tools. LongCaptureWindow is shown
                // modeless, so a TaskCompletionSource turns its Closed event into an awaitable
                // result.
                var area = SelectRegion(showQuickTools: false);
                if (area is not { } rect) return (null, "");
                var window = new LongCaptureWindow(rect);
                var done = new TaskCompletionSource<BitmapSource?>();
                // The awaited value is whatever Result holds when the window closes, possibly
                // null.
                window.Closed += (_, _) => done.TrySetResult(window.Result);
                window.Show();
                return (await done.Task, "Captura larga");
            }
            default:
            {
                // Default covers Region, and also RepeatRegion when no size was saved. The
                // snapshot includes the cursor when IncludeCursor is set.
                var full = ScreenCaptureService.CaptureVirtualScreen(settings.IncludeCursor);
                var region = new RegionCaptureWindow(full);
                // Cancelling or making no selection yields null with an empty source label.
                if (region.ShowDialog() != true || region.SelectedPixelRect is not { } selected) return (null, "");
                RememberRegion(selected);
                // Prefers the dialog's own Result. Otherwise it crops the selected pixels from the
                // snapshot, whose coordinates are relative to the virtual screen's top-left
                // corner.
                var crop = region.Result ?? new CroppedBitmap(full, selected);
                // Frozen so the bitmap becomes immutable and can be read from any thread.
                crop.Freeze();
                // Barcode and Translate are handled here and return null, so the caller treats
                // them like a cancel and no post-capture steps run.
                switch (region.RequestedAction)
                {
                    case RegionCaptureAction.Barcode:
                        ShowCodes(crop);
                        return (null, "");
                    case RegionCaptureAction.Translate:
                        await TranslateRegionAsync(crop);
                        return (null, "");
                    default:
                        return (crop, "Región");
                }
            }
        }
    }

    /// <summary>Selección de una región de pantalla, en coordenadas absolutas del escritorio virtual.</summary>
    private Drawing.Rectangle? SelectRegion(bool showQuickTools)
    {
        // Uses the same selection UI as Region, but the snapshot never includes the cursor. The
        // result is made absolute by adding the virtual screen origin. For example, origin (-1920,
        // 0) and selection (100, 50) give (-1820, 50).
        var full = ScreenCaptureService.CaptureVirtualScreen(false);
        var region = new RegionCaptureWindow(full, showQuickTools);
        if (region.ShowDialog() != true || region.SelectedPixelRect is not { } selected) return null;
        RememberRegion(selected);
        var origin = ScreenCaptureService.VirtualScreenBounds.Location;
        return new Drawing.Rectangle(origin.X + selected.X, origin.Y + selected.Y, selected.Width, selected.Height);
    }

    /// <summary>
    /// Stores the selection in absolute desktop coordinates, which RepeatRegion later passes to
    /// ScreenCaptureService.Capture. A failed save is only logged.
    /// </summary>
    private static void RememberRegion(Int32Rect selected)
    {
        var settings = App.Settings.Current;
        var origin = ScreenCaptureService.VirtualScreenBounds.Location;
        settings.LastRegionX = origin.X + selected.X;
        settings.LastRegionY = origin.Y + selected.Y;
        settings.LastRegionWidth = selected.Width;
        settings.LastRegionHeight = selected.Height;
        try { App.Settings.Save(); }
        catch (IOException ex) { DiagnosticLog.Write("No se pudo guardar la última región.", ex); }
    }

    private async Task TranslateRegionAsync(BitmapSource image)
    {
        var settings = App.Settings.Current;
        SetStatus("Analizando la captura con OCR…");
        var text = await OcrService.RecognizeAsync(image);
        // When OCR finds no text, the method reports it and stops before translating.
        if (string.IsNullOrWhiteSpace(text)) { SetStatus("No se ha detectado texto legible."); return; }
        // The optional reading layout is applied before translation, so the translator receives
        // the reflowed text.
        if (settings.OcrAutoLayoutForReading) text = OcrTextLayoutService.FormatForReading(text);
        try
        {
            SetStatus("Traduciendo…");
            var translated = await TranslationService.TranslateAsync(text, settings.OcrTranslationSource, settings.OcrTranslationTarget);
            new TextResultWindow(LocalizationService.T("Traducción"), translated).Show();
            SetStatus("Traducido");
        }
        catch (Exception ex)
        {
            // Sin traducción, el texto reconocido sigue siendo útil.
            new TextResultWindow(LocalizationService.T("OCR local"), text).Show();
            SetStatus("No disponible");
            DiagnosticLog.Write("No se pudo traducir la región.", ex);
        }
    }

    /// <summary>Lo que ocurre tras cada captura, en el orden de las preferencias y del perfil de comportamiento.</summary>
    private void AfterCapture(BitmapSource raw, string source, bool showMainAgain)
    {
        // Order matters here. Watermarks come first, so the clipboard, the saved file, the Library
        // and the PDF all get the marked image, while history below keeps the raw one.
        var s = App.Settings.Current;
        CaptureSoundService.Play(s.CaptureSoundStyle);
        var marked = WatermarkService.ApplyAutomatic(raw);
        // If ApplyAutomatic returns the same instance, no marks were added. Any other instance
        // means automatic marks exist, which lets the editor open the raw image with editable
        // marks.
        bool automaticMarks = !ReferenceEquals(marked, raw);
        // Profile ids are compared without regard to case. CaptureOnly forces copying and
        // SilentFile forces saving, whatever the separate options say, and both suppress the
        // windows below.
        bool captureOnly = string.Equals(s.CaptureProfile, "CaptureOnly", StringComparison.OrdinalIgnoreCase);
        bool silentFile = string.Equals(s.CaptureProfile, "SilentFile", StringComparison.OrdinalIgnoreCase);

        if (s.CopyAfterCapture || captureOnly) Clipboard.SetImage(marked);
        if (s.AutoSave || silentFile) SaveToFolder(marked);
        // Library and PDF failures are logged and do not stop the remaining steps.
        try { CaptureLibraryService.Add(marked, source); }
        catch (Exception ex) { DiagnosticLog.Write("No se pudo añadir la captura a la Biblioteca.", ex); }
        if (s.AutoExportPdf)
        {
            try { PdfPostExportService.Handle(PdfExportService.ExportCapture(marked).Path); }
            catch (Exception ex) { DiagnosticLog.Write("No se pudo exportar la captura a PDF.", ex); }
        }
        AddToHistory(raw);
        ShowLastCapture(marked, raw, automaticMarks);
        SetStatus("Captura lista");

        // In silent mode the main window stays hidden and neither the quick bar nor the editor
        // opens. Reading aloud below still runs.
        bool silent = s.SilentCaptureMode || captureOnly || silentFile;
        if (!silent)
        {
            if (showMainAgain) ShowFromTray();
            if (s.ShowQuickBarAfterCapture) new QuickCaptureBar(marked, raw, automaticMarks).Show();
            if (s.OpenEditorAfterCapture)
            {
                // Editable marks need both the setting and marks actually added. In that case the
                // editor receives the raw image.
                bool editable = s.OpenEditorWithEditableAutomaticMarks && automaticMarks;
                new EditorWindow(editable ? raw : marked, editable).Show();
            }
        }
        // Reading is not awaited, so AfterCapture returns right away.
        if (s.ReadAloudAfterCapture) _ = ReadCaptureAsync(marked);
    }

    private void SaveToFolder(BitmapSource image)
    {
        var s = App.Settings.Current;
        // Any format other than JPEG, JPG or GIF, compared without regard to case, is saved as
        // PNG.
        var extension = s.ImageFormat.ToUpperInvariant() switch { "JPEG" or "JPG" => ".jpg", "GIF" => ".gif", _ => ".png" };
        try
        {
            Directory.CreateDirectory(s.SaveFolder);
            var name = PdfExportService.ExpandPattern(s.FileNamePattern, DateTime.Now, "");
            var path = Path.Combine(s.SaveFolder, name + extension);
            // Never overwrites an existing file. If name.png exists, it tries name_2.png, then
            // name_3.png, and so on until a free name is found.
            for (int i = 2; File.Exists(path); i++) path = Path.Combine(s.SaveFolder, $"{name}_{i}{extension}");
            ImageFileService.Save(image, path);
        }
        catch (Exception ex)
        {
            // Errors, including an unusable folder or name pattern, are logged and shown in the
            // status bar. They do not interrupt the other post-capture steps.
            DiagnosticLog.Write("No se pudo guardar la captura automáticamente.", ex);
            SetStatus("No se pudo guardar la captura automáticamente.");
        }
    }

    /// <summary>
    /// Reading and describing use the last capture. If there is none yet, they capture the current
    /// monitor without the cursor.
    /// </summary>
    private BitmapSource CaptureForSpeech() => _lastCapture ?? ScreenCaptureService.CaptureCurrentMonitor(false);

    private async Task ReadCaptureAsync(BitmapSource image)
    {
        SetStatus("Lectura en voz alta");
        var result = await AccessibilitySpeechService.ReadCaptureAsync(image);
        // The service's message is shown as it is, without the translation that SetStatus applies.
        StatusText.Text = result.Message;
    }

    private async Task DescribeCaptureAsync(BitmapSource image)
    {
        var result = await AccessibilitySpeechService.DescribeCaptureAsync(image);
        StatusText.Text = result.Message;
    }

    // ---------- Voz ----------

    public void ApplyVoiceSetting()
    {
        // Always tears down the previous engine first. Calling this again after a settings change
        // either rebuilds the engine from scratch or leaves voice off.
        StopVoice();
        var s = App.Settings.Current;
        // Voice needs microphone access plus either voice capture or accessibility voice mode.
        if (!s.MicrophoneAccessEnabled || !(s.VoiceCaptureEnabled || s.AccessibilityVoiceModeEnabled)) return;
        try
        {
            var installed = SpeechRecognitionEngine.InstalledRecognizers();
            // Prefers a Spanish recognizer and falls back to the first installed one of any
            // language.
            var info = installed.FirstOrDefault(r => r.Culture.TwoLetterISOLanguageName == "es") ?? installed.FirstOrDefault();
            if (info is null) { SetStatus("No hay un reconocedor de voz instalado en Windows."); return; }
            var phrases = new List<string>();
            if (s.VoiceCaptureEnabled && !string.IsNullOrWhiteSpace(s.VoicePhrase)) phrases.Add(s.VoicePhrase.Trim());
            if (NaturalVoiceCommands) phrases.AddRange(VoiceCommandService.NaturalCommands.Keys);
            // With nothing to listen for, no engine is created. This happens, for example, when
            // voice capture is on with a blank phrase and natural commands are off.
            if (phrases.Count == 0) return;
            _recognizer = new SpeechRecognitionEngine(info);
            // Distinct drops a custom phrase that repeats a natural command.
            _recognizer.LoadGrammar(new Grammar(new GrammarBuilder(new Choices(phrases.Distinct().ToArray())) { Culture = info.Culture }));
            _recognizer.SetInputToDefaultAudioDevice();
            _recognizer.SpeechRecognized += (_, e) =>
            {
                // Results below 0.6 confidence are ignored. Accepted ones are posted to the
                // window's dispatcher because the handler touches the UI.
                if (e.Result.Confidence >= 0.6) Dispatcher.BeginInvoke(() => OnVoiceCommand(e.Result.Text));
            };
            // Multiple mode keeps listening after each recognition instead of stopping after the
            // first phrase.
            _recognizer.RecognizeAsync(RecognizeMode.Multiple);
            SetStatus("Escuchando órdenes de voz.");
        }
        catch (Exception ex)
        {
            DiagnosticLog.Write("No se pudo iniciar el reconocimiento de voz.", ex);
            // Undoes any partial setup so that _recognizer is not left half-built.
            StopVoice();
            SetStatus("No se pudo iniciar el reconocimiento de voz.");
            SpeakError(LocalizationService.T("No se pudo iniciar el reconocimiento de voz."));
        }
    }

    /// <summary>
    /// Accessibility voice mode also turns natural commands on.
    /// </summary>
    private static bool NaturalVoiceCommands => App.Settings.Current.VoiceNaturalCommandsEnabled || App.Settings.Current.AccessibilityVoiceModeEnabled;

    private void StopVoice()
    {
        if (_recognizer is null) return;
        // An InvalidOperationException from cancelling is ignored, so the engine is still disposed
        // and the field cleared.
        try { _recognizer.RecognizeAsyncCancel(); } catch (InvalidOperationException) { }
        _recognizer.Dispose();
        _recognizer = null;
    }

    private async void OnVoiceCommand(string heard)
    {
        var s = App.Settings.Current;
        // The custom phrase only counts when voice capture is enabled. A command not listed in the
        // switch does nothing.
        var command = VoiceCommandService.Resolve(heard, s.VoiceCaptureEnabled ? s.VoicePhrase : "", NaturalVoiceCommands);
        try
        {
            switch (command)
            {
                // Capture and CaptureAndRead use the configured target. VoiceCaptureAsync replaces
                // any target other than the three direct modes with CurrentMonitor.
                case VoiceCommand.Capture: await VoiceCaptureAsync(s.VoiceCaptureTarget, read: false); break;
                case VoiceCommand.CaptureMonitor: await VoiceCaptureAsync("CurrentMonitor", read: false); break;
                case VoiceCommand.CaptureAllScreens: await VoiceCaptureAsync("AllScreens", read: false); break;
                case VoiceCommand.CaptureWindow: await VoiceCaptureAsync("ActiveWindow", read: false); break;
                case VoiceCommand.CaptureAndRead: await VoiceCaptureAsync(s.VoiceCaptureTarget, read: true); break;
                case VoiceCommand.ReadCapture: await ReadCaptureAsync(CaptureForSpeech()); break;
                case VoiceCommand.DescribeCapture: await DescribeCaptureAsync(CaptureForSpeech()); break;
                case VoiceCommand.StopReading: AccessibilitySpeechService.Stop(); SetStatus("Lectura detenida."); break;
                case VoiceCommand.Status: await AccessibilitySpeechService.SpeakAsync(ProfileText.Text + ". " + StatusText.Text); break;
                case VoiceCommand.Help: await AccessibilitySpeechService.SpeakAsync(AccessibilitySpeechService.GetVoiceHelpText()); break;
            }
        }
        catch (Exception ex)
        {
            // This method is async void and nothing awaits it, so errors, including ones rethrown
            // by VoiceCaptureAsync, are logged and spoken here.
            DiagnosticLog.Write("Error en una orden de voz.", ex);
            SpeakError(ex.Message);
        }
    }

    private async Task VoiceCaptureAsync(string target, bool read)
    {
        var s = App.Settings.Current;
        // Shares the busy flag with RunCapture, so a voice command during another capture is
        // silently ignored.
        if (_capturing) return;
        _capturing = true;
        bool wasVisible = IsVisible && WindowState != WindowState.Minimized;
        try
        {
            await HideForCaptureAsync(wasVisible);
            // Voice never opens interactive selection. Only CurrentMonitor, AllScreens and
            // ActiveWindow pass through; anything else, such as Region, becomes CurrentMonitor.
            var (image, source) = await GrabAsync(target is "CurrentMonitor" or "AllScreens" or "ActiveWindow" ? target : "CurrentMonitor");
            if (image is null) { if (wasVisible) ShowFromTray(); return; }
            AfterCapture(image, source, wasVisible);
        }
        catch { if (wasVisible) ShowFromTray(); throw; }
        finally { _capturing = false; }
        // These follow-up steps run after the busy flag is cleared. They use _lastCapture, which
        // AfterCapture has just set to the marked image.
        if (string.Equals(s.VoiceAfterCaptureAction, "Pin", StringComparison.OrdinalIgnoreCase) && _lastCapture is not null)
        {
            var pin = new PinWindow(_lastCapture);
            pin.PlaceAt(s.VoicePinPosition, s.VoicePinWidthPercent);
            pin.Show();
        }
        if (s.AccessibilityVoiceModeEnabled && s.AccessibilityVoiceConfirmActions && !read)
            await AccessibilitySpeechService.SpeakAsync(LocalizationService.T("Captura realizada."));
        // Skipped when ReadAloudAfterCapture is on, because AfterCapture has already started
        // reading; this avoids reading twice.
        if (read && !s.ReadAloudAfterCapture && _lastCapture is not null) await ReadCaptureAsync(_lastCapture);
    }

    private static void SpeakError(string message)
    {
        var s = App.Settings.Current;
        // Errors are spoken only when both accessibility voice mode and error speaking are on, and
        // the speech is not awaited.
        if (s.AccessibilityVoiceModeEnabled && s.AccessibilityVoiceSpeakErrors) _ = AccessibilitySpeechService.SpeakAsync(message);
    }
}
