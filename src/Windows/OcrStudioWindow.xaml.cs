/*
 * Runs OCR on one capture. The image surface is sized to the capture's pixel dimensions and drag
 * positions are used directly as pixel coordinates. Recognition runs once on load and again on
 * each request. RecognizeAsync reads either the whole image or a zone dragged while the zone
 * button is on, keeps the raw text, and ShowText derives the displayed text from it with optional
 * reading layout. Copy and translate work on the possibly edited text in the box, not on the raw
 * result.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using ScreenShotPro.Services;

namespace ScreenShotPro.Windows;

/// <summary>OCR local de una captura: imagen completa o una zona, modo rápido o PRO, maquetación, copia y traducción.</summary>
public partial class OcrStudioWindow : Window
{
    private readonly BitmapSource _source;
    private Point? _dragStart;
    private Int32Rect? _zone;
    /// <summary>
    /// The last OCR output before layout, so toggling layout can reformat without recognizing
    /// again. Toggling replaces any manual edits in the box.
    /// </summary>
    private string _rawText = "";

    public OcrStudioWindow(BitmapSource source)
    {
        InitializeComponent();
        _source = source;
        SourceImage.Source = source;
        // Making the surface size equal the pixel size is what lets drag positions be used as
        // pixel coordinates.
        ImageSurface.Width = source.PixelWidth;
        ImageSurface.Height = source.PixelHeight;
        var settings = App.Settings.Current;
        // Any stored mode other than Pro, compared without regard to case, selects the first item.
        ModeBox.SelectedIndex = settings.OcrMode.Equals("Pro", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
        LayoutBox.IsChecked = settings.OcrAutoLayoutForReading;
        Loaded += async (_, _) =>
        {
            await RecognizeAsync();
        };
    }

    private async Task RecognizeAsync()
    {
        // A zone is always cropped from the original image, never from an earlier crop.
        var image = _zone is Int32Rect zone ? new CroppedBitmap(_source, zone) : _source;
        image.Freeze();
        // Pro mode is read from the selected item's Tag. Auto-rotation is only requested in Pro
        // mode and when it is enabled in settings.
        bool pro = (ModeBox.SelectedItem as ComboBoxItem)?.Tag as string == "Pro";
        // Disabled during recognition and re-enabled in finally, even after an error.
        RecognizeButton.IsEnabled = false;
        StateText.Text = LocalizationService.T("Analizando la captura con OCR…");
        try
        {
            var settings = App.Settings.Current;
            var result = await OcrService.RecognizeProAsync(image, pro, settings.OcrLanguageTag, autoRotate: pro && settings.OcrAutoRotate);
            _rawText = result.Text;
            ShowText();
            InfoText.Text = $"{result.LanguageName} · {LocalizationService.T(result.PassName)} · {result.WordCount} {LocalizationService.T("palabras")} · {result.LineCount} · {result.ElapsedMilliseconds} ms";
            // Zero words reports that no readable text was found; otherwise the user is invited to
            // correct the text before translating.
            StateText.Text = LocalizationService.T(result.WordCount == 0 ? "No se ha detectado texto legible." : "OCR completado. Puedes corregir el texto antes de traducirlo.");
        }
        catch (Exception ex)
        {
            DiagnosticLog.Write("Error en OCR PRO.", ex);
            StateText.Text = LocalizationService.T("OCR no disponible.") + " " + ex.Message;
        }
        finally
        {
            RecognizeButton.IsEnabled = true;
        }
    }

    private void ShowText() => ResultBox.Text = LayoutBox.IsChecked == true ? OcrTextLayoutService.FormatForReading(_rawText) : _rawText;

    private async void Recognize_Click(object sender, RoutedEventArgs e) => await RecognizeAsync();

    private void Layout_Click(object sender, RoutedEventArgs e) => ShowText();

    private void Zone_Click(object sender, RoutedEventArgs e)
        => StateText.Text = LocalizationService.T(ZoneButton.IsChecked == true ? "Reconocer solo una parte de la captura" : "OCR preparado.");

    private async void FullImage_Click(object sender, RoutedEventArgs e)
    {
        _zone = null;
        // Clears the zone and leaves zone mode before recognizing the whole image again.
        ZoneButton.IsChecked = false;
        ZoneRect.Visibility = Visibility.Collapsed;
        await RecognizeAsync();
    }

    private void Surface_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Dragging only starts in zone mode. Capturing the mouse keeps move and button-up events
        // arriving even outside the surface.
        if (ZoneButton.IsChecked != true) return;
        _dragStart = e.GetPosition(ImageSurface);
        ImageSurface.CaptureMouse();
        UpdateZone(_dragStart.Value);
        ZoneRect.Visibility = Visibility.Visible;
    }

    private void Surface_MouseMove(object sender, MouseEventArgs e)
    {
        if (_dragStart != null) UpdateZone(e.GetPosition(ImageSurface));
    }

    private async void Surface_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (_dragStart is not Point start) return;
        ImageSurface.ReleaseMouseCapture();
        _dragStart = null;
        var end = e.GetPosition(ImageSurface);
        // Turns the drag into a rectangle inside the image: the corner is clamped to the last
        // pixel and the size to what remains. For example, on an 800×600 image a drag from
        // (790,10) to (900,50) gives x 790, y 10, w 10, h 40.
        int x = (int)Math.Clamp(Math.Min(start.X, end.X), 0, _source.PixelWidth - 1);
        int y = (int)Math.Clamp(Math.Min(start.Y, end.Y), 0, _source.PixelHeight - 1);
        int w = (int)Math.Clamp(Math.Abs(end.X - start.X), 1, _source.PixelWidth - x);
        int h = (int)Math.Clamp(Math.Abs(end.Y - start.Y), 1, _source.PixelHeight - y);
        // A drag under 4 pixels in either direction is treated as a click and ignored. The
        // previous zone stays set.
        if (w < 4 || h < 4) return;
        _zone = new Int32Rect(x, y, w, h);
        await RecognizeAsync();
    }

    private void UpdateZone(Point current)
    {
        // On mouse down, start equals current, which gives a zero-size rectangle.
        var start = _dragStart ?? current;
        Canvas.SetLeft(ZoneRect, Math.Min(start.X, current.X));
        Canvas.SetTop(ZoneRect, Math.Min(start.Y, current.Y));
        ZoneRect.Width = Math.Abs(current.X - start.X);
        ZoneRect.Height = Math.Abs(current.Y - start.Y);
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        // Copies the box text, including any manual corrections.
        if (string.IsNullOrEmpty(ResultBox.Text)) return;
        Clipboard.SetText(ResultBox.Text);
        StateText.Text = LocalizationService.T("Copiado");
    }

    private async void Translate_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(ResultBox.Text)) return;
        var settings = App.Settings.Current;
        StateText.Text = LocalizationService.T("Traduciendo…");
        try
        {
            // Translates the edited box text; the box itself is left unchanged.
            var translated = await TranslationService.TranslateAsync(ResultBox.Text, settings.OcrTranslationSource, settings.OcrTranslationTarget);
            new TextResultWindow(LocalizationService.T("Traducción"), translated) { Owner = this }.Show();
            StateText.Text = LocalizationService.T("Traducción completada. El original se conserva sin modificar.");
        }
        catch (Exception ex)
        {
            StateText.Text = LocalizationService.T("No disponible");
            MessageBox.Show(ex.Message, LocalizationService.T("Traducción"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
