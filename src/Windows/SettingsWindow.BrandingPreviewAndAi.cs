/*
 * Renders a fixed mock screenshot, passes it through the automatic watermark service and shows the
 * result with a count of the active branding effects. The same file handles the settings window's
 * color-picker buttons, the position assistant buttons, opening the PDF output folder, and testing
 * an AI provider. Several handlers find their target through the clicked button's Tag. The
 * position assistant sets controls while _loadingValues is raised, then refreshes the date options
 * and the live preview once at the end. Each AI test builds its options from the provider's fields
 * and runs under a 35-second timeout.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ScreenShotPro.Services;

namespace ScreenShotPro.Windows;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// The parse result is discarded and only checks the text, so the caller gets the trimmed
    /// original string or the fallback. For example, " #FF0000 " returns "#FF0000", while blank
    /// text or a string ColorConverter rejects returns fallback.
    /// </summary>
    private static string ValidColorOr(string? value, string fallback)
    {
        try
        {
            var text = value?.Trim() ?? "";
            if (!string.IsNullOrWhiteSpace(text))
                _ = (Color)ColorConverter.ConvertFromString(text);
            return string.IsNullOrWhiteSpace(text) ? fallback : text;
        }
        catch { return fallback; }
    }

    private void UpdateBrandingPreview()
    {
        // Calls that arrive before the window has loaded draw nothing.
        if (!IsLoaded || BrandingPreviewImage is null) return;
        try
        {
            // All shapes use fixed coordinates inside a 720×360 canvas, which matches the bitmap
            // size below.
            var visual = new DrawingVisual();
            using (var dc = visual.RenderOpen())
            {
                var bg = new LinearGradientBrush(
                    Color.FromRgb(241, 245, 249),
                    Color.FromRgb(224, 231, 255),
                    new Point(0, 0), new Point(1, 1));
                // The gradient covers the whole canvas, so no transparent area reaches the
                // watermark step.
                dc.DrawRectangle(bg, null, new Rect(0, 0, 720, 360));
                dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromRgb(15, 23, 42)), null,
                    new Rect(28, 26, 664, 62), 12, 12);
                dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromRgb(124, 58, 237)), null,
                    new Rect(48, 45, 170, 24), 8, 8);
                var card = new SolidColorBrush(Color.FromRgb(255, 255, 255));
                dc.DrawRoundedRectangle(card, null, new Rect(28, 108, 210, 218), 14, 14);
                dc.DrawRoundedRectangle(card, null, new Rect(258, 108, 434, 218), 14, 14);
                var line = new SolidColorBrush(Color.FromRgb(203, 213, 225));
                dc.DrawRoundedRectangle(line, null, new Rect(48, 132, 150, 18), 7, 7);
                dc.DrawRoundedRectangle(line, null, new Rect(48, 164, 122, 14), 6, 6);
                dc.DrawRoundedRectangle(line, null, new Rect(48, 194, 142, 14), 6, 6);
                dc.DrawRoundedRectangle(line, null, new Rect(278, 132, 394, 18), 7, 7);
                dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromRgb(226, 232, 240)), null,
                    new Rect(278, 170, 394, 126), 10, 10);
                dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromRgb(124, 58, 237)), null,
                    new Rect(278, 308, 112, 12), 6, 6);
            }

            // At 96 DPI one drawing unit is one pixel, so the rectangles above map directly onto
            // the 720×360 bitmap.
            var bmp = new RenderTargetBitmap(720, 360, 96, 96, PixelFormats.Pbgra32);
            bmp.Render(visual);
            // The bitmap is frozen so it is read-only before it goes to the watermark service.
            bmp.Freeze();
            // The image shown is whatever ApplyAutomatic returns for the mock picture.
            BrandingPreviewImage.Source = WatermarkService.ApplyAutomatic(bmp);
            // The count covers four settings, and the watermark counts only when its text is not
            // blank. With date and frame on and the rest off, states is 2 and the plural text is
            // used; with exactly 1, both suffixes are dropped.
            var states = 0;
            if (App.Settings.Current.AddDateTime) states++;
            if (!string.IsNullOrWhiteSpace(App.Settings.Current.WatermarkText)) states++;
            if (App.Settings.Current.AddLogo) states++;
            if (App.Settings.Current.AddFrame) states++;
            if (BrandingLiveStateText is not null)
                BrandingLiveStateText.Text = states == 0
                    ? "Sin efectos automáticos activos"
                    : $"Vista previa en vivo · {states} efecto{(states == 1 ? "" : "s")} activo{(states == 1 ? "" : "s")}";
        }
        catch
        {
            // Any failure in drawing or watermarking clears the image rather than leaving a stale
            // preview.
            BrandingPreviewImage.Source = null;
            if (BrandingLiveStateText is not null)
                BrandingLiveStateText.Text = "Vista previa temporalmente no disponible";
        }
    }

    private void PickColor_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag holds the name of the target TextBox, which FindName resolves. If the
        // sender is not a Button, the tag is missing or no TextBox has that name, the handler does
        // nothing.
        if (sender is not Button btn) return;
        var tag = btn.Tag as string;
        if (tag is null) return;
        var box = FindName(tag) as TextBox;
        if (box is null) return;

        // The picker opens with the box's current text, and the box is written only when the
        // dialog returns true.
        var picker = new ColorPickerWindow(box.Text) { Owner = this };
        if (picker.ShowDialog() == true)
        {
            box.Text = picker.SelectedHex;
            // Only these named boxes trigger an immediate preview refresh; other color boxes just
            // receive the new hex text.
            if (tag is "DateTextColorBox" or "DateBackgroundColorBox" or "LogoBackgroundColorBox"
                or "FrameGradientColor2Box" or "FrameColorBox" or "FrameBackgroundColorBox" or "FrameGlowColorBox" or "FrameInnerBorderColorBox")
                ApplyBrandingLivePreview();
        }
    }

    private void PositionAssistant_Click(object sender, RoutedEventArgs e)
    {
        // The Tag has the form "Target:Value", such as "Logo:TopLeft". Splitting with a limit of 2
        // keeps any later colons inside the value.
        if (sender is not Button { Tag: string selection } || string.IsNullOrWhiteSpace(selection)) return;
        var parts = selection.Split(':', 2);
        if (parts.Length != 2) return;
        var target = parts[0];
        var value = parts[1];
        // "Reset": se mantiene la posición elegida y solo vuelven sus desplazamientos.
        if (value.Equals("Reset", StringComparison.OrdinalIgnoreCase))
            value = target.Equals("Logo", StringComparison.OrdinalIgnoreCase) ? SelectedTag(LogoPositionBox, "BottomRight") : SelectedTag(DatePositionBox, "BottomLeft");

        // The flag stays raised while the controls change and is cleared in finally even if a step
        // throws. The refresh calls after the block then run once.
        _loadingValues = true;
        try
        {
            // A target that is neither Date nor Logo changes nothing here but still reaches the
            // refresh calls below.
            if (target.Equals("Date", StringComparison.OrdinalIgnoreCase))
            {
                SelectTag(DatePositionBox, value, "BottomLeft");
                // "Manual" keeps the offsets the user typed. Any other position overwrites both
                // offsets with QuickOutputOffset's values, written in invariant culture so the
                // decimal separator does not depend on the user's locale.
                if (!value.Equals("Manual", StringComparison.OrdinalIgnoreCase))
                {
                    var (x, y) = QuickOutputOffset(value);
                    DateOffsetXBox.Text = x.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    DateOffsetYBox.Text = y.ToString(System.Globalization.CultureInfo.InvariantCulture);
                }
            }
            else if (target.Equals("Logo", StringComparison.OrdinalIgnoreCase))
            {
                SelectTag(LogoPositionBox, value, "BottomRight");
                if (!value.Equals("Manual", StringComparison.OrdinalIgnoreCase))
                {
                    var (x, y) = QuickOutputOffset(value);
                    LogoOffsetXBox.Text = x.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    LogoOffsetYBox.Text = y.ToString(System.Globalization.CultureInfo.InvariantCulture);
                }
            }
        }
        finally
        {
            _loadingValues = false;
        }

        UpdateDateOptionsUi();
        ApplyBrandingLivePreview();
    }

    private void OpenPdfFolderNow_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // A blank box falls back to a folder under Documents. CreateDirectory makes the folder
            // when it is missing and leaves an existing one as it is.
            var folder = string.IsNullOrWhiteSpace(PdfFolderBox.Text)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "ScreenShot PRO PDF")
                : PdfFolderBox.Text.Trim();
            Directory.CreateDirectory(folder);
            // The path is quoted so that a folder name with spaces reaches explorer as a single
            // argument.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "\"" + folder + "\"") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // Any failure, from an invalid path to a failed start, is shown as a warning instead
            // of escaping the handler.
            MessageBox.Show(ex.Message, "PDF · ScreenShot PRO", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// The provider comes from the combo box's selected tag, with the same default as the
    /// per-provider buttons.
    /// </summary>
    private async void AiTestSelected_Click(object sender, RoutedEventArgs e)
        => await TestAiProviderAsync(SelectedTag(AiProviderBox, "Ollama"));

    private async void AiTestProvider_Click(object sender, RoutedEventArgs e)
        => await TestAiProviderAsync((sender as FrameworkElement)?.Tag as string ?? "Ollama");

    private async Task TestAiProviderAsync(string provider)
    {
        // If either status control is absent, the test does not run.
        if (AiTestStatusText is null || AiTestSelectedButton is null) return;
        try
        {
            // Only the selected-test button is disabled while a test runs; the per-provider
            // buttons remain clickable.
            AiTestSelectedButton.IsEnabled = false;
            AiTestStatusText.Text = "Probando " + AiVisionService.GetProviderDisplayName(provider, App.Settings.Current) + "…";
            var options = BuildAiTestOptions(provider);
            // Cancellation by this token surfaces as OperationCanceledException, which the first
            // catch turns into the timeout message.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(35));
            var result = await AiVisionService.TestProviderAsync(options, timeout.Token);
            var mode = result.TestedVision ? " · visión OK" : " · conexión OK";
            AiTestStatusText.Text = $"✓ {result.Provider} · {result.Model}{mode} · {result.Elapsed.TotalSeconds:0.0}s · {result.ResponsePreview}";
        }
        catch (OperationCanceledException)
        {
            AiTestStatusText.Text = "✕ La prueba superó 35 segundos. Revisa conexión, URL, modelo o disponibilidad del proveedor.";
        }
        catch (Exception ex)
        {
            // This also reports the InvalidOperationException that BuildAiTestOptions throws for
            // an unknown provider tag.
            AiTestStatusText.Text = "✕ Error: " + ex.Message;
        }
        finally
        {
            // The button is re-enabled on success, timeout and error alike.
            AiTestSelectedButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// In each case a blank model field falls back to that provider's default, and keys are read
    /// from the PasswordBox controls. The local providers pass no key but take a URL with a
    /// default. Custom also supplies a display name, an auth header and a prefix, and its model and
    /// prefix may stay empty.
    /// </summary>
    private AiProviderTestOptions BuildAiTestOptions(string provider)
    {
        // An unchecked or indeterminate checkbox both give false, so the test checks the
        // connection only.
        var visionProbe = AiTestVisionBox.IsChecked == true;
        return provider switch
        {
            "OpenAI" => new AiProviderTestOptions("OpenAI",
                string.IsNullOrWhiteSpace(AiOpenAIModelBox.Text) ? "gpt-4.1-mini" : AiOpenAIModelBox.Text.Trim(),
                AiOpenAIKeyBox.Password, "", "", "Authorization", "Bearer", visionProbe),

            "OpenRouter" => new AiProviderTestOptions("OpenRouter",
                string.IsNullOrWhiteSpace(AiOpenRouterModelBox.Text) ? "openrouter/auto" : AiOpenRouterModelBox.Text.Trim(),
                AiOpenRouterKeyBox.Password, "", "", "Authorization", "Bearer", visionProbe),

            "Gemini" => new AiProviderTestOptions("Gemini",
                string.IsNullOrWhiteSpace(AiGeminiModelBox.Text) ? "gemini-2.5-flash" : AiGeminiModelBox.Text.Trim(),
                AiGeminiKeyBox.Password, "", "", "Authorization", "Bearer", visionProbe),

            "Anthropic" => new AiProviderTestOptions("Anthropic",
                string.IsNullOrWhiteSpace(AiAnthropicModelBox.Text) ? "claude-sonnet-4-6" : AiAnthropicModelBox.Text.Trim(),
                AiAnthropicKeyBox.Password, "", "", "Authorization", "Bearer", visionProbe),

            "Ollama" => new AiProviderTestOptions("Ollama",
                string.IsNullOrWhiteSpace(AiOllamaModelBox.Text) ? "llava" : AiOllamaModelBox.Text.Trim(),
                "", string.IsNullOrWhiteSpace(AiOllamaUrlBox.Text) ? "http://localhost:11434" : AiOllamaUrlBox.Text.Trim(),
                "", "Authorization", "Bearer", visionProbe),

            "LMStudio" => new AiProviderTestOptions("LMStudio",
                string.IsNullOrWhiteSpace(AiLmStudioModelBox.Text) ? "local-model" : AiLmStudioModelBox.Text.Trim(),
                "", string.IsNullOrWhiteSpace(AiLmStudioUrlBox.Text) ? "http://localhost:1234/v1" : AiLmStudioUrlBox.Text.Trim(),
                "", "Authorization", "Bearer", visionProbe),

            "Custom" => new AiProviderTestOptions("Custom",
                AiCustomModelBox.Text?.Trim() ?? string.Empty,
                AiCustomKeyBox.Password,
                string.IsNullOrWhiteSpace(AiCustomUrlBox.Text) ? "http://localhost:8000/v1" : AiCustomUrlBox.Text.Trim(),
                string.IsNullOrWhiteSpace(AiCustomNameBox.Text) ? "Proveedor personalizado" : AiCustomNameBox.Text.Trim(),
                string.IsNullOrWhiteSpace(AiCustomAuthHeaderBox.Text) ? "Authorization" : AiCustomAuthHeaderBox.Text.Trim(),
                AiCustomAuthPrefixBox.Text?.Trim() ?? string.Empty,
                visionProbe),

            _ => throw new InvalidOperationException("Proveedor de IA no soportado.")
        };
    }
}
