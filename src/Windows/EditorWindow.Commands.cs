using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Microsoft.Win32;
using ScreenShotPro.Controls;
using ScreenShotPro.Services;

namespace ScreenShotPro.Windows;

/// <summary>Órdenes de la barra de herramientas y del inspector del Editor PRO.</summary>
public partial class EditorWindow
{
    // ---------- Archivo ----------

    /// <summary>La imagen final: imagen base + objetos, sin marcas de selección ni guías.</summary>
    private BitmapSource Compose()
    {
        var selected = _selected;
        var selection = _selectedItems.ToList();
        // Hides handles and guides so they are not rendered. UpdateLayout makes the change take
        // effect before the brush samples the surface.
        foreach (var item in Items) item.SetSelection(false, false);
        EditorSurface.UpdateLayout();
        int width = _source.PixelWidth, height = _source.PixelHeight;
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            // Absolute viewbox and viewport at the image's pixel size, with no stretch, map the
            // surface 1:1. Objects outside the image are cut off.
            var brush = new VisualBrush(EditorSurface)
            {
                Viewbox = new Rect(0, 0, width, height), ViewboxUnits = BrushMappingMode.Absolute,
                Viewport = new Rect(0, 0, width, height), ViewportUnits = BrushMappingMode.Absolute, Stretch = Stretch.None
            };
            dc.DrawRectangle(brush, null, new Rect(0, 0, width, height));
        }
        // At 96 DPI one device-independent unit is one pixel, so the output has the base image's
        // exact pixel size.
        var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        // A frozen bitmap is immutable and can be shared across threads and with the clipboard.
        bitmap.Freeze();
        // Restores the selection saved before rendering, then redraws its handles.
        _selectedItems.UnionWith(selection);
        _selected = selected;
        RefreshSelectionVisuals();
        return bitmap;
    }

    private void Save_Click(object s, RoutedEventArgs e)
    {
        var format = App.Settings.Current.ImageFormat.ToUpperInvariant();
        var dialog = new SaveFileDialog
        {
            Filter = "PNG (*.png)|*.png|JPEG (*.jpg)|*.jpg|GIF (*.gif)|*.gif|BMP (*.bmp)|*.bmp",
            FilterIndex = format == "JPEG" ? 2 : format == "GIF" ? 3 : 1,
            FileName = $"ScreenShot_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}",
            InitialDirectory = Directory.Exists(App.Settings.Current.SaveFolder) ? App.Settings.Current.SaveFolder : ""
        };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            // The image is composed only after the dialog is confirmed, so cancelling renders
            // nothing.
            var image = Compose();
            ImageFileService.Save(image, dialog.FileName);
            if (App.Settings.Current.EditorCopyAfterSave) Clipboard.SetImage(image);
            EditorStatus.Text = LocalizationService.T("Imagen guardada.");
            // The window closes only after the save succeeds.
            if (App.Settings.Current.EditorCloseAfterSave) Close();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, LocalizationService.T("Guardar imagen"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void SaveAnimatedGif_Click(object s, RoutedEventArgs e)
    {
        var arrows = Items.Select(x => x.Payload).OfType<ArrowVisual>().ToList();
        var settings = App.Settings.Current;
        var dialog = new SaveFileDialog { Filter = "GIF (*.gif)|*.gif", FileName = $"ScreenShot_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.gif" };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            // Several frames are rendered only when some arrow is animated; otherwise the GIF has
            // a single frame. The count is clamped to 2..120.
            int count = arrows.Any(x => x.AnimationStyle != "None") ? Math.Clamp(settings.GifFrameCount, 2, 120) : 1;
            var frames = new List<BitmapSource>();
            for (int i = 0; i < count; i++)
            {
                // The phase runs from 0 up to (count-1)/count and never reaches 1, so the loop
                // does not repeat its first frame. For count = 4 the phases are 0, 0.25, 0.5 and
                // 0.75.
                foreach (var arrow in arrows) { arrow.AnimationPhase = (double)i / count; arrow.InvalidateVisual(); }
                frames.Add(Compose());
            }
            // Returns the arrows on the canvas to their resting pose after rendering.
            foreach (var arrow in arrows) { arrow.AnimationPhase = 0; arrow.InvalidateVisual(); }
            using (var stream = File.Create(dialog.FileName))
                AnimatedGifWriter.Write(stream, frames, Math.Clamp(settings.GifFrameDelayMs, 20, 2000), settings.GifLoop);
            EditorStatus.Text = LocalizationService.F("GIF animado guardado: {0} fotogramas.", count);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, LocalizationService.T("GIF animado"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void SavePdf_Click(object s, RoutedEventArgs e)
    {
        try
        {
            var result = PdfExportService.ExportCapture(Compose());
            PdfPostExportService.Handle(result.Path);
            EditorStatus.Text = LocalizationService.T("PDF guardado.");
        }
        catch (Exception ex)
        {
            MessageBox.Show(LocalizationService.T("No se pudo guardar la captura en PDF.") + "\n\n" + ex.Message, "PDF · ScreenShot PRO", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void Copy_Click(object s, RoutedEventArgs e)
    {
        Clipboard.SetImage(Compose());
        EditorStatus.Text = LocalizationService.T("Copiado");
    }

    private void Pin_Click(object s, RoutedEventArgs e) => new PinWindow(Compose()).Show();

    private async void ReadAloud_Click(object s, RoutedEventArgs e)
    {
        var result = await AccessibilitySpeechService.ReadCaptureAsync(Compose());
        EditorStatus.Text = result.Message;
    }

    private void Print_Click(object s, RoutedEventArgs e)
    {
        var dialog = new PrintDialog();
        if (dialog.ShowDialog() != true) return;
        var image = Compose();
        // Scale is capped at 1: large images shrink to fit the printable area and small ones are
        // never enlarged. A 2000 px wide image on a 800 wide area gives 0.4.
        double scale = Math.Min(1, Math.Min(dialog.PrintableAreaWidth / image.Width, dialog.PrintableAreaHeight / image.Height));
        var page = new Image { Source = image, Width = image.Width * scale, Height = image.Height * scale };
        // The element is not in a visual tree, so it must be measured and arranged by hand before
        // it can be printed.
        page.Measure(new Size(page.Width, page.Height));
        page.Arrange(new Rect(0, 0, page.Width, page.Height));
        dialog.PrintVisual(page, "ScreenShot PRO");
    }

    private void Email_Click(object s, RoutedEventArgs e)
    {
        try
        {
            // El cliente de correo no acepta adjuntos por enlace: la imagen se guarda y se muestra para adjuntarla.
            var folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ScreenShot PRO");
            // The name has one-second resolution, so two emails within the same second reuse one
            // file.
            var path = System.IO.Path.Combine(folder, $"ScreenShot_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.png");
            ImageFileService.Save(Compose(), path);
            // Explorer opens with the file highlighted so it can be dragged into the message.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = true });
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("mailto:?subject=" + Uri.EscapeDataString("ScreenShot PRO") + "&body=" + Uri.EscapeDataString(path)) { UseShellExecute = true });
            EditorStatus.Text = LocalizationService.T("Imagen preparada para adjuntar al correo.");
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, LocalizationService.T("Correo"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    // ---------- Insertar ----------

    private void SetCreationTool(Tool tool, string status)
    {
        // Choosing the active tool again returns to selection mode.
        _tool = _tool == tool ? Tool.Select : tool;
        RememberCurrentTool();
        UpdateToolModeVisuals();
        // Clears the selection while a creation tool is active.
        if (_tool != Tool.Select) SelectItem(null);
        EditorStatus.Text = LocalizationService.T(_tool == Tool.Select ? "Modo selección." : status);
    }

    private void AddArrow_Click(object s, RoutedEventArgs e)
    {
        // Cada pulsación pasa de flecha recta a flecha curva hacia arriba, hacia abajo y de vuelta a selección.
        _tool = _tool switch { Tool.Arrow => Tool.ArrowHalfOval, Tool.ArrowHalfOval => Tool.ArrowHalfOvalDown, Tool.ArrowHalfOvalDown => Tool.Select, _ => Tool.Arrow };
        RememberCurrentTool();
        UpdateToolModeVisuals();
        if (_tool != Tool.Select) SelectItem(null);
        EditorStatus.Text = LocalizationService.T(_tool switch
        {
            Tool.Arrow => "Arrastra para dibujar una flecha. Pulsa otra vez para la flecha curva.",
            Tool.ArrowHalfOval => "Arrastra para dibujar una flecha curva. Pulsa otra vez para curvarla hacia abajo.",
            Tool.ArrowHalfOvalDown => "Arrastra para dibujar una flecha curva hacia abajo.",
            _ => "Modo selección."
        });
    }

    private void AddLine_Click(object s, RoutedEventArgs e) => SetCreationTool(Tool.Line, "Arrastra para dibujar una línea.");
    private void AddRect_Click(object s, RoutedEventArgs e) => SetCreationTool(Tool.Rectangle, "Arrastra para dibujar un rectángulo.");
    private void AddEllipse_Click(object s, RoutedEventArgs e) => SetCreationTool(Tool.Ellipse, "Arrastra para dibujar una elipse.");
    private void AddCallout_Click(object s, RoutedEventArgs e) => SetCreationTool(Tool.Callout, "Arrastra para dibujar un bocadillo.");

    private void AddCheckbox_Click(object s, RoutedEventArgs e)
    {
        var dialog = new PromptWindow("Checkbox", "Texto:", LocalizationService.T("Tarea"), false) { Owner = this };
        if (dialog.ShowDialog() != true || string.IsNullOrWhiteSpace(dialog.Value)) return;
        var brush = SelectedBrush();
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The box's Tag starts as false and its mark text starts empty. The tags name the parts of
        // the checkbox.
        var square = new Border
        {
            Width = 28, Height = 28, CornerRadius = new CornerRadius(5), BorderThickness = new Thickness(2), BorderBrush = brush,
            Background = new SolidColorBrush(Color.FromArgb(34, 255, 255, 255)), Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center, Tag = false,
            Child = new TextBlock { Text = "", Foreground = Brushes.White, FontSize = 18, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Tag = "CheckboxMark" }
        };
        var label = new TextBlock { Text = dialog.Value.Trim(), Foreground = brush, FontSize = 22, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center, Tag = "CheckboxLabel" };
        Grid.SetColumn(label, 1);
        grid.Children.Add(square);
        grid.Children.Add(label);
        var payload = new Border { Tag = "Checkbox", Child = grid, Background = Brushes.Transparent, Padding = new Thickness(6) };
        AddDesigner(payload, 40, 40, 320, 56);
    }

    private void AddLabel_Click(object s, RoutedEventArgs e)
    {
        var dialog = new PromptWindow("Insertar rótulo", "Texto:", "", false) { Owner = this };
        if (dialog.ShowDialog() != true || string.IsNullOrWhiteSpace(dialog.Value)) return;
        var payload = new Border
        {
            Tag = "Label", Background = SelectedBrush(), CornerRadius = new CornerRadius(6), Padding = new Thickness(12, 6, 12, 6),
            Child = new TextBlock { Text = dialog.Value.Trim(), Foreground = Brushes.White, FontSize = 24, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center }
        };
        var text = (TextBlock)payload.Child;
        // Width is capped at 600 so long text wraps. The extra 30 and 18 cover the padding (24 and
        // 12) plus 6. The minimum size is 80×44.
        text.Measure(new Size(600, double.PositiveInfinity));
        AddDesigner(payload, 40, 40, Math.Max(80, text.DesiredSize.Width + 30), Math.Max(44, text.DesiredSize.Height + 18));
    }

    private void AddNumber_Click(object s, RoutedEventArgs e)
    {
        var badge = new Grid();
        badge.Children.Add(new Ellipse { Fill = SelectedBrush(), Stroke = Brushes.White, StrokeThickness = 2 });
        // Shows the current number, then increments it.
        badge.Children.Add(new TextBlock { Text = (_number++).ToString(CultureInfo.CurrentCulture), Foreground = Brushes.White, FontSize = 22, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
        // The offset uses the incremented value: badges cascade in 12 px steps that repeat every 8
        // badges. After badge 3, _number is 4 and the badge sits at 88,88.
        AddDesigner(badge, 40 + (_number % 8) * 12, 40 + (_number % 8) * 12, 44, 44);
    }

    private void AddStamp_Click(object s, RoutedEventArgs e)
    {
        var picker = new StampPickerWindow { Owner = this };
        if (picker.ShowDialog() != true) return;
        // ColorHex must be a string ColorConverter accepts.
        var color = (Color)ColorConverter.ConvertFromString(picker.ColorHex);
        var brush = new SolidColorBrush(color);
        // El selector ya añade la fecha y las mayúsculas elegidas.
        var payload = new Border
        {
            Tag = "Stamp", BorderBrush = brush, BorderThickness = new Thickness(4),
            CornerRadius = new CornerRadius(8), Padding = new Thickness(16, 8, 16, 8),
            Background = new SolidColorBrush(Color.FromArgb(20, color.R, color.G, color.B)),
            Child = new TextBlock { Text = picker.StampText, Foreground = brush, FontSize = 32, FontWeight = FontWeights.Black, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
        };
        var stampText = (TextBlock)payload.Child;
        // The unbounded measure keeps the stamp on one line. Of the extra 48 and 28, the padding
        // and 4 px border account for 40 and 24.
        stampText.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var item = AddDesigner(payload, 60, 60, stampText.DesiredSize.Width + 48, stampText.DesiredSize.Height + 28);
        // Only the "Stamp" style is tilted.
        if (picker.StampStyle == "Stamp") item.SetRotation(-8);
    }

    private void AddPixelate_Click(object s, RoutedEventArgs e) => AddEffectPatch("Pixelate");
    private void AddBlur_Click(object s, RoutedEventArgs e) => AddEffectPatch("Blur");

    private void AddEffectPatch(string kind)
    {
        // The zone is at most 240×120, shrinks on smaller images, and starts centred.
        double w = Math.Min(240, _source.PixelWidth), h = Math.Min(120, _source.PixelHeight);
        var image = new Image { Tag = kind, Stretch = Stretch.Fill };
        var item = AddDesigner(image, (_source.PixelWidth - w) / 2, (_source.PixelHeight - h) / 2, w, h);
        // Keeps the blur from bleeding past the edges of the zone.
        item.ClipToBounds = true;
        RefreshEffectPatch(item);
        EditorStatus.Text = LocalizationService.T("Mueve o redimensiona la zona: el efecto se recalcula sobre la imagen.");
    }

    /// <summary>Vuelve a tomar los píxeles de la imagen base bajo una zona de pixelado o difuminado.</summary>
    private void RefreshEffectPatch(DesignerItem item)
    {
        if (item.Payload is not Image { Tag: "Pixelate" or "Blur" } image) return;
        var r = BoundsOf(item);
        // Both clamps keep the crop rectangle inside the base image and at least 1×1, even when
        // the zone hangs off the edge. With a 1000 px wide source, X = -50 and Right = 100 give x
        // = 0 and w = 100. X = 1200 gives x = 999 and w = 1.
        int x = (int)Math.Clamp(r.X, 0, _source.PixelWidth - 1), y = (int)Math.Clamp(r.Y, 0, _source.PixelHeight - 1);
        int w = (int)Math.Clamp(r.Right, x + 1, _source.PixelWidth) - x, h = (int)Math.Clamp(r.Bottom, y + 1, _source.PixelHeight) - y;
        BitmapSource patch = new CroppedBitmap(_source, new Int32Rect(x, y, w, h));
        if (Equals(image.Tag, "Pixelate"))
        {
            // The block size is the larger of 6 px and a twelfth of the short side. For a 240×120
            // zone, 120 / 12 = 10, so the factor is 0.1 and the crop shrinks to 24×12.
            // Stretch.Fill with nearest-neighbour scaling then blows it back up into 10 px blocks.
            double factor = 1.0 / Math.Max(6, Math.Min(w, h) / 12.0);
            // The 1/w and 1/h floors keep each scaled axis at least one pixel wide, even when the
            // zone is very thin.
            patch = new TransformedBitmap(patch, new ScaleTransform(Math.Max(factor, 1.0 / w), Math.Max(factor, 1.0 / h)));
            RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.NearestNeighbor);
            // Clears any blur left from an earlier refresh so only the pixelation shows.
            image.Effect = null;
        }
        else image.Effect = new BlurEffect { Radius = 14, KernelType = KernelType.Gaussian };
        patch.Freeze();
        image.Source = patch;
    }

    private async void SmartRedact_Click(object s, RoutedEventArgs e)
    {
        EditorStatus.Text = LocalizationService.T("Analizando la captura con OCR…");
        OcrDetailedResult result;
        // OCR reads the base image, not the composed one, so existing objects do not hide words.
        try { result = await OcrService.RecognizeDetailedAsync(_source); }
        catch (Exception ex) { EditorStatus.Text = LocalizationService.T("OCR no disponible.") + " " + ex.Message; return; }
        // The pattern is not anchored, so a word matches when any part of it fits one of the
        // alternatives.
        var sensitive = result.Words.Where(w => SensitiveWord().IsMatch(w.Text.Trim())).ToList();
        if (sensitive.Count == 0) { EditorStatus.Text = LocalizationService.T("No se han encontrado datos sensibles que ocultar."); return; }
        var created = new List<DesignerItem>();
        foreach (var word in sensitive)
        {
            var box = new Border { Tag = "Redact", Background = Brushes.Black, CornerRadius = new CornerRadius(2) };
            // Each box extends 3 px past the word on every side.
            created.Add(NewItem(box, word.Bounds.X - 3, word.Bounds.Y - 3, word.Bounds.Width + 6, word.Bounds.Height + 6));
        }
        // All redaction boxes are added and removed together, so one undo step covers the whole
        // batch.
        void AddAll() { foreach (var item in created) ObjectCanvas.Children.Add(item); RefreshLayers(); }
        void RemoveAll() { foreach (var item in created) RemoveRaw(item); RefreshSelectionVisuals(); }
        AddAll();
        PushAction(RemoveAll, AddAll);
        EditorStatus.Text = LocalizationService.F("{0} dato(s) sensible(s) ocultados.", created.Count);
    }

    // Correos, teléfonos y números largos (tarjetas, cuentas, documentos), IBAN y direcciones web.
    [GeneratedRegex(@"(?:[^@\s]+@[^@\s]+\.[A-Za-z]{2,}|\+?\d[\d\-\.]{5,}\d|[A-Z]{2}\d{2}[A-Z0-9]{8,}|https?://\S+|www\.\S+|\d{8}[A-Za-z])", RegexOptions.CultureInvariant)]
    private static partial Regex SensitiveWord();

    private void AddImage_Click(object s, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = ImageFileService.OpenFilter };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            var bitmap = PdfExportService.LoadBitmap(dialog.FileName);
            // Inserted images fit within half the base image on each axis and are never enlarged.
            // A 1600×900 image on a 1920×1080 base gets scale 0.6 and becomes 960×540.
            double scale = Math.Min(1, Math.Min(_source.PixelWidth * 0.5 / bitmap.PixelWidth, _source.PixelHeight * 0.5 / bitmap.PixelHeight));
            AddDesigner(new Image { Source = bitmap, Stretch = Stretch.Fill }, 30, 30, bitmap.PixelWidth * scale, bitmap.PixelHeight * scale);
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, LocalizationService.T("Imagen"), MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    private Border TextPayload(string value, Brush foreground, double fontSize, Brush background)
    {
        var text = new TextBlock { Text = value, Foreground = foreground, FontSize = fontSize, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
        return new Border { Tag = "Text", Background = background, BorderBrush = Brushes.Transparent, CornerRadius = new CornerRadius(5), Padding = new Thickness(9, 6, 9, 6), Child = text };
    }

    private static Size Measure(Border payload)
    {
        // Width is capped at 900 so text wraps. The 6 px margin is added to both dimensions.
        payload.Measure(new Size(900, double.PositiveInfinity));
        return new Size(payload.DesiredSize.Width + 6, payload.DesiredSize.Height + 6);
    }

    private void AddDate_Click(object s, RoutedEventArgs e)
    {
        var payload = TextPayload(WatermarkService.FormattedNow(App.Settings.Current.DateTimeFormat), SelectedBrush(), 24, Brushes.Transparent);
        var size = Measure(payload);
        AddDesigner(payload, 30, 30, size.Width, size.Height);
    }

    /// <summary>Fecha, marca de agua y logo configurados como objetos editables, dentro del área de la captura.</summary>
    private void InsertConfiguredMarks(bool recordUndo)
    {
        var settings = App.Settings.Current;
        var added = new List<DesignerItem>();
        if (settings.AddDateTime && InsertConfiguredDate() is { } date) added.Add(date);
        if (!string.IsNullOrWhiteSpace(settings.WatermarkText) && InsertConfiguredWatermark() is { } mark) added.Add(mark);
        if (settings.AddLogo && InsertConfiguredLogo() is { } logo) added.Add(logo);
        // Assumes each mark in added pushed exactly one undo entry. If that stops holding, these
        // pops remove unrelated steps.
        if (!recordUndo)
        {
            // Al abrir el editor, las marcas forman parte del estado inicial: no se deshacen.
            foreach (var _ in added) _undo.Pop();
        }
        SelectItem(null);
        if (added.Count > 0) EditorStatus.Text = LocalizationService.F("{0} marca(s) configurada(s) insertada(s) como objetos editables.", added.Count);
    }

    private DesignerItem PlaceMark(UIElement payload, Size size, string position, double offsetX, double offsetY)
    {
        // Marks are placed relative to the configured marks area, not the whole image.
        var area = _configuredMarksArea;
        var at = WatermarkService.Position(position, area.Width, area.Height, size.Width, size.Height, offsetX, offsetY);
        return CreateDesigner(payload, area.X + at.X, area.Y + at.Y, size.Width, size.Height);
    }

    private DesignerItem InsertConfiguredDate()
    {
        var s = App.Settings.Current;
        var payload = TextPayload(WatermarkService.FormattedNow(App.Settings.Current.DateTimeFormat), new SolidColorBrush(WatermarkService.ParseColor(s.DateTimeTextColor) ?? Colors.White), Math.Clamp(s.DateTimeFontSize, 8, 200),
            s.DateTimeBackgroundEnabled ? new SolidColorBrush(WatermarkService.ParseColor(s.DateTimeBackgroundColor) ?? Color.FromArgb(150, 0, 0, 0)) : Brushes.Transparent);
        payload.Padding = new Thickness(Math.Max(0, s.DateTimePadding));
        payload.CornerRadius = new CornerRadius(s.DateTimeCornerRadius);
        return PlaceMark(payload, Measure(payload), s.DateTimePosition, s.DateTimeOffsetX, s.DateTimeOffsetY);
    }

    private DesignerItem? InsertConfiguredWatermark()
    {
        var s = App.Settings.Current;
        if (string.IsNullOrWhiteSpace(s.WatermarkText)) { EditorStatus.Text = LocalizationService.T("No hay texto de marca de agua configurado."); return null; }
        var payload = TextPayload(s.WatermarkText.Trim(), new SolidColorBrush(WatermarkService.ParseColor(s.DateTimeTextColor) ?? Colors.White), Math.Clamp(s.DateTimeFontSize, 8, 200),
            s.DateTimeBackgroundEnabled ? new SolidColorBrush(WatermarkService.ParseColor(s.DateTimeBackgroundColor) ?? Color.FromArgb(150, 0, 0, 0)) : Brushes.Transparent);
        var size = Measure(payload);
        // When the date and the watermark share a position, the watermark moves down by its own
        // height plus 6 px so they do not overlap.
        double offsetY = s.WatermarkOffsetY + (s.AddDateTime && string.Equals(s.WatermarkPosition, s.DateTimePosition, StringComparison.OrdinalIgnoreCase) ? size.Height + 6 : 0);
        return PlaceMark(payload, size, s.WatermarkPosition, s.WatermarkOffsetX, offsetY);
    }

    private DesignerItem? InsertConfiguredLogo()
    {
        var s = App.Settings.Current;
        if (!File.Exists(s.LogoPath)) { EditorStatus.Text = LocalizationService.T("No hay un logotipo configurado."); return null; }
        var bitmap = PdfExportService.LoadBitmap(s.LogoPath);
        // Height keeps the logo's aspect ratio, and the width is at least 8. A 400×100 logo at
        // width 120 becomes 30 high. Max(1, …) prevents division by zero.
        double width = Math.Max(8, s.LogoWidth), height = width * bitmap.PixelHeight / Math.Max(1, bitmap.PixelWidth);
        // Opacity never drops below 0.05, so the logo stays visible.
        var image = new Image { Source = bitmap, Stretch = Stretch.Fill, Opacity = Math.Clamp(s.LogoOpacity, 0.05, 1) };
        var item = PlaceMark(image, new Size(width, height), s.LogoPosition, s.LogoOffsetX, s.LogoOffsetY);
        item.SetRotation(s.LogoRotation);
        return item;
    }

    private void InsertConfiguredDate_Click(object s, RoutedEventArgs e) { InsertConfiguredDate(); }
    private void InsertConfiguredLogo_Click(object s, RoutedEventArgs e) { InsertConfiguredLogo(); }
    private void InsertConfiguredWatermark_Click(object s, RoutedEventArgs e) { InsertConfiguredWatermark(); }
    private void InsertConfiguredMarks_Click(object s, RoutedEventArgs e) => InsertConfiguredMarks(true);

    private void Clear_Click(object s, RoutedEventArgs e)
    {
        // Each element is stored with its index. Undo reinserts them in ascending order, which
        // restores the original z-order.
        var removed = ObjectCanvas.Children.OfType<UIElement>().Select((element, index) => (element, index)).ToList();
        if (removed.Count == 0) return;
        if (MessageBox.Show(LocalizationService.T("¿Eliminar todos los objetos del lienzo?"), LocalizationService.T("Limpiar"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        ObjectCanvas.Children.Clear();
        SelectItem(null);
        // As in the other commands, the change is made first; PushAction takes the undo action,
        // then the redo action.
        PushAction(() => { foreach (var (element, index) in removed) AddRaw(element, index); }, () => { ObjectCanvas.Children.Clear(); SelectItem(null); });
        RefreshLayers();
    }

    // ---------- Imagen ----------

    private void OcrPro_Click(object s, RoutedEventArgs e) => new OcrStudioWindow(Compose()) { Owner = this }.Show();

    /// <summary>Sustituye la imagen base (deshacer incluido) y mantiene los objetos dentro de la nueva imagen.</summary>
    private void ReplaceBaseImage(BitmapSource image, Func<Rect, Rect>? mapBounds, string status)
    {
        var beforeImage = _source;
        var beforeBounds = Items.ToDictionary(x => x, BoundsOf);
        var beforeArea = _configuredMarksArea;
        var imageArea = new Rect(0, 0, image.PixelWidth, image.PixelHeight);
        // The marks area follows the same mapping and is clipped to the new image. If nothing is
        // left, for example when a crop excludes it, the whole image is used instead.
        var afterArea = Rect.Intersect(mapBounds?.Invoke(beforeArea) ?? beforeArea, imageArea);
        if (afterArea.IsEmpty) afterArea = imageArea;
        image.Freeze();
        // Each object keeps its size and is pushed back inside the new image when it fits. With a
        // 500 px wide result, an object 120 wide at X 450 moves to X 380. Objects larger than the
        // image are pinned at 0.
        var afterBounds = beforeBounds.ToDictionary(x => x.Key, x =>
        {
            var r = mapBounds?.Invoke(x.Value) ?? x.Value;
            return new Rect(Math.Clamp(r.X, 0, Math.Max(0, image.PixelWidth - r.Width)), Math.Clamp(r.Y, 0, Math.Max(0, image.PixelHeight - r.Height)), r.Width, r.Height);
        });
        // Apply is used for both undo and redo, so it must set every piece of state that depends
        // on the base image.
        void Apply(BitmapSource source, Dictionary<DesignerItem, Rect> bounds, Rect marksArea)
        {
            _source = source;
            _configuredMarksArea = marksArea;
            BaseImage.Source = source;
            // The surfaces take the new pixel size so that Compose and the centring commands use
            // the new dimensions.
            ObjectCanvas.Width = GuideCanvas.Width = EditorSurface.Width = source.PixelWidth;
            ObjectCanvas.Height = GuideCanvas.Height = EditorSurface.Height = source.PixelHeight;
            foreach (var (item, r) in bounds) ApplyBoundsRaw(item, r);
            SyncSelectedProperties();
        }
        Apply(image, afterBounds, afterArea);
        PushAction(() => Apply(beforeImage, beforeBounds, beforeArea), () => Apply(image, afterBounds, afterArea));
        EditorStatus.Text = LocalizationService.T(status);
    }

    private void Crop_Click(object s, RoutedEventArgs e)
    {
        var crop = new CropWindow(_source) { Owner = this };
        if (crop.ShowDialog() != true || crop.Result is null) return;
        // A result that is not a CroppedBitmap gives an origin of 0,0, so objects are not shifted.
        var origin = (crop.Result as CroppedBitmap)?.SourceRect ?? Int32Rect.Empty;
        ReplaceBaseImage(crop.Result, r => new Rect(r.X - origin.X, r.Y - origin.Y, r.Width, r.Height), "Imagen recortada.");
    }

    // Los objetos siguen a la imagen: girar intercambia los ejes sobre el tamaño anterior, voltear refleja en el ancho o el alto.
    private void RotateLeft_Click(object s, RoutedEventArgs e)
    {
        // The old width is read before the image is replaced, because the mapping needs the
        // pre-rotation size. With width 800, (100,50,200,40) becomes (50,500,40,200).
        double w = _source.PixelWidth;
        ReplaceBaseImage(ImageTransformService.Rotate90(_source, false), r => new Rect(r.Y, w - r.Right, r.Height, r.Width), "Imagen girada.");
    }

    private void RotateRight_Click(object s, RoutedEventArgs e)
    {
        // The old height is used here too. With height 600, (100,50,200,40) becomes
        // (510,100,40,200).
        double h = _source.PixelHeight;
        ReplaceBaseImage(ImageTransformService.Rotate90(_source, true), r => new Rect(h - r.Bottom, r.X, r.Height, r.Width), "Imagen girada.");
    }

    private void FlipHorizontal_Click(object s, RoutedEventArgs e)
    {
        double w = _source.PixelWidth;
        ReplaceBaseImage(ImageTransformService.FlipHorizontal(_source), r => new Rect(w - r.Right, r.Y, r.Width, r.Height), "Imagen volteada.");
    }

    private void FlipVertical_Click(object s, RoutedEventArgs e)
    {
        double h = _source.PixelHeight;
        ReplaceBaseImage(ImageTransformService.FlipVertical(_source), r => new Rect(r.X, h - r.Bottom, r.Width, r.Height), "Imagen volteada.");
    }

    private void ResizeImage_Click(object s, RoutedEventArgs e)
    {
        var dialog = new PromptWindow("Redimensionar", "Ancho (px):", _source.PixelWidth.ToString(CultureInfo.CurrentCulture), false) { Owner = this };
        if (dialog.ShowDialog() != true) return;
        // Accepts only whole widths from 8 to 20000, parsed in the current culture.
        if (!int.TryParse(dialog.Value.Trim(), NumberStyles.Integer, CultureInfo.CurrentCulture, out var width) || width < 8 || width > 20000)
        {
            MessageBox.Show(LocalizationService.T("Introduce un ancho válido en píxeles."), LocalizationService.T("Redimensionar"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        double factor = (double)width / _source.PixelWidth;
        // The height keeps the aspect ratio and is never below 1. A 1920×1080 image resized to 960
        // wide becomes 960×540. Objects are scaled by the same factor.
        int height = Math.Max(1, (int)Math.Round(_source.PixelHeight * factor));
        ReplaceBaseImage(ImageTransformService.Resize(_source, width, height), r => new Rect(r.X * factor, r.Y * factor, r.Width * factor, r.Height * factor), "Imagen redimensionada.");
    }

    // ---------- Inspector ----------

    private void ApplyBounds_Click(object s, RoutedEventArgs e)
    {
        if (_selected is null || _selected.IsLocked) return;
        static bool Read(TextBox box, out double value) => double.TryParse(box.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out value);
        if (!Read(XBox, out var x) || !Read(YBox, out var y) || !Read(WBox, out var w) || !Read(HBox, out var h) || w < 1 || h < 1)
        {
            MessageBox.Show(LocalizationService.T("Introduce valores numéricos válidos."), LocalizationService.T("Editor"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        ApplySelectionBounds(new Dictionary<DesignerItem, Rect> { [_selected] = new Rect(x, y, w, h) }, "Posición y tamaño aplicados.");
    }

    private void OpacitySlider_ValueChanged(object s, RoutedPropertyChangedEventArgs<double> e)
    {
        // _syncingProperties is set while the code fills the controls itself, so those updates
        // never record undo steps.
        if (_syncingProperties || _selected is null || _selected.IsLocked) return;
        var item = _selected;
        double before = e.OldValue, after = e.NewValue;
        item.Opacity = after;
        // Un arrastre continuo del control se acumula en un solo paso de deshacer.
        if (_undo.TryPeek(out var last) && ReferenceEquals(last, _lastOpacityAction) && _lastOpacityItem == item)
        {
            _undo.Pop();
            before = _lastOpacityBefore;
        }
        PushAction(() => { item.Opacity = before; SyncSelectedProperties(); }, () => { item.Opacity = after; SyncSelectedProperties(); });
        // Remembers the entry that was just pushed so the next slider change can recognise and
        // replace it.
        _lastOpacityAction = _undo.Peek();
        _lastOpacityItem = item;
        _lastOpacityBefore = before;
    }

    private object? _lastOpacityAction;
    private DesignerItem? _lastOpacityItem;
    private double _lastOpacityBefore;

    private void AlignSelectionCenterH_Click(object s, RoutedEventArgs e) => AlignSelection((r, all) => new Rect(all.Left + (all.Width - r.Width) / 2, r.Y, r.Width, r.Height), "Selección centrada horizontalmente.");
    private void AlignSelectionTop_Click(object s, RoutedEventArgs e) => AlignSelection((r, all) => new Rect(r.X, all.Top, r.Width, r.Height), "Selección alineada arriba.");
    private void AlignSelectionCenterV_Click(object s, RoutedEventArgs e) => AlignSelection((r, all) => new Rect(r.X, all.Top + (all.Height - r.Height) / 2, r.Width, r.Height), "Selección centrada verticalmente.");
    private void AlignSelectionBottom_Click(object s, RoutedEventArgs e) => AlignSelection((r, all) => new Rect(r.X, all.Bottom - r.Height, r.Width, r.Height), "Selección alineada abajo.");

    private void AlignSelection(Func<Rect, Rect, Rect> place, string status)
    {
        var items = EditableSelection();
        // Alignment needs at least two objects. Their combined bounds are the reference.
        if (items.Count < 2) return;
        var all = items.Select(BoundsOf).Aggregate(Rect.Union);
        ApplySelectionBounds(items.ToDictionary(i => i, i => place(BoundsOf(i), all)), status);
    }

    private void DistributeSelectionH_Click(object s, RoutedEventArgs e) => Distribute(horizontal: true);
    private void DistributeSelectionV_Click(object s, RoutedEventArgs e) => Distribute(horizontal: false);

    private void Distribute(bool horizontal)
    {
        // Objects are sorted by their leading edge so the outermost two define the span.
        var items = EditableSelection().OrderBy(i => horizontal ? BoundsOf(i).X : BoundsOf(i).Y).ToList();
        if (items.Count < 3) { EditorStatus.Text = LocalizationService.T("Selecciona al menos tres objetos para distribuirlos."); return; }
        var first = BoundsOf(items[0]);
        var last = BoundsOf(items[^1]);
        double span = horizontal ? last.Right - first.Left : last.Bottom - first.Top;
        double sizes = items.Sum(i => horizontal ? BoundsOf(i).Width : BoundsOf(i).Height);
        // The first and last objects stay where they are and the others get equal gaps between
        // them. Widths 20, 30 and 50 spanning 0..200 give a gap of 50 and X positions 0, 70 and
        // 150. Overlapping objects give a negative gap.
        double gap = (span - sizes) / (items.Count - 1);
        double cursor = horizontal ? first.Left : first.Top;
        var targets = new Dictionary<DesignerItem, Rect>();
        foreach (var item in items)
        {
            var r = BoundsOf(item);
            targets[item] = horizontal ? new Rect(cursor, r.Y, r.Width, r.Height) : new Rect(r.X, cursor, r.Width, r.Height);
            cursor += (horizontal ? r.Width : r.Height) + gap;
        }
        ApplySelectionBounds(targets, horizontal ? "Selección distribuida horizontalmente." : "Selección distribuida verticalmente.");
    }

    private void ApplyColor_Click(object s, RoutedEventArgs e)
    {
        var items = EditableSelection();
        // With no multi-selection, the single unlocked selected object is used.
        if (items.Count == 0 && _selected is { IsLocked: false } one) items.Add(one);
        if (items.Count == 0) return;
        var brush = SelectedBrush();
        // Full before and after states are captured so undo and redo restore them exactly.
        var before = items.ToDictionary(x => x, x => CaptureVisualState(x.Payload));
        foreach (var item in items) ApplyBrush(item.Payload, brush);
        var after = items.ToDictionary(x => x, x => CaptureVisualState(x.Payload));
        PushAction(() => { foreach (var (item, state) in before) ApplyVisualState(item, state); }, () => { foreach (var (item, state) in after) ApplyVisualState(item, state); });
        EditorStatus.Text = LocalizationService.T("Color aplicado.");
    }

    /// <summary>
    /// Cases are tested top to bottom and the first match wins. Borders are split by Tag so that,
    /// for example, a label's style is never pasted onto a stamp.
    /// </summary>
    private static string StyleFamily(UIElement payload) => payload switch
    {
        ArrowVisual => "Arrow",
        LineVisual => "Line",
        Shape => "Shape",
        CalloutVisual => "Callout",
        Border b => "Border:" + b.Tag,
        _ => payload.GetType().Name
    };

    private void CopyStyle_Click(object s, RoutedEventArgs e)
    {
        if (_selected is null) return;
        _copiedStyle = CaptureVisualState(_selected.Payload);
        _copiedStyleFamily = StyleFamily(_selected.Payload);
        EditorStatus.Text = LocalizationService.T("Estilo copiado.");
    }

    private void PasteStyle_Click(object s, RoutedEventArgs e)
    {
        if (_copiedStyle is null) { EditorStatus.Text = LocalizationService.T("Primero copia el estilo de un objeto."); return; }
        var items = EditableSelection().Where(x => StyleFamily(x.Payload) == _copiedStyleFamily).ToList();
        if (items.Count == 0) { EditorStatus.Text = LocalizationService.T("El estilo copiado no es compatible con la selección."); return; }
        // A local copy lets redo reapply this style even if another style is copied later.
        var style = _copiedStyle;
        var before = items.ToDictionary(x => x, x => CaptureVisualState(x.Payload));
        foreach (var item in items) ApplyVisualState(item, style);
        PushAction(() => { foreach (var (item, state) in before) ApplyVisualState(item, state); }, () => { foreach (var item in items) ApplyVisualState(item, style); });
        EditorStatus.Text = LocalizationService.T("Estilo pegado.");
    }

    private void ApplyStylePreset_Click(object s, RoutedEventArgs e)
    {
        if (_selected is null || _selected.IsLocked) return;
        var (color, thickness, fill) = ((StylePresetBox.SelectedItem as ComboBoxItem)?.Tag?.ToString()) switch
        {
            "Minimal" => ("#111827", 2d, false),
            "Alert" => ("#DC2626", 6d, false),
            "Corporate" => ("#2563EB", 4d, true),
            _ => ("#FACC15", 8d, true)
        };
        // The controls are filled without triggering their handlers. The apply commands below then
        // read the values from those controls.
        _syncingProperties = true;
        try { HexColorBox.Text = color; ThicknessSlider.Value = thickness; ShapeFillBox.IsChecked = fill; }
        finally { _syncingProperties = false; }
        if (_selected.Payload is Shape or LineVisual or ArrowVisual or CalloutVisual) ApplyAdvancedStyle_Click(s, e);
        else ApplyColor_Click(s, e);
    }

    private void CenterHorizontal_Click(object s, RoutedEventArgs e) => PlaceSelected(r => new Rect((EditorSurface.Width - r.Width) / 2, r.Y, r.Width, r.Height), "Objeto centrado horizontalmente.");
    private void CenterVertical_Click(object s, RoutedEventArgs e) => PlaceSelected(r => new Rect(r.X, (EditorSurface.Height - r.Height) / 2, r.Width, r.Height), "Objeto centrado verticalmente.");
    private void AlignLeft_Click(object s, RoutedEventArgs e) => PlaceSelected(r => new Rect(0, r.Y, r.Width, r.Height), "Objeto alineado a la izquierda.");
    private void AlignTop_Click(object s, RoutedEventArgs e) => PlaceSelected(r => new Rect(r.X, 0, r.Width, r.Height), "Objeto alineado arriba.");

    private void ApplyQuickPosition_Click(object s, RoutedEventArgs e)
    {
        var position = (QuickPositionBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "Center";
        // Places the object at the chosen position with an 18 px margin on the image.
        PlaceSelected(r => { var at = WatermarkService.Position(position, EditorSurface.Width, EditorSurface.Height, r.Width, r.Height, 18, 18); return new Rect(at.X, at.Y, r.Width, r.Height); }, "Posición aplicada.");
    }

    private void PlaceSelected(Func<Rect, Rect> place, string status)
    {
        if (_selected is null || _selected.IsLocked) return;
        ApplySelectionBounds(new Dictionary<DesignerItem, Rect> { [_selected] = place(BoundsOf(_selected)) }, status);
    }

    private void Lock_Click(object s, RoutedEventArgs e)
    {
        if (_selected is null) return;
        var item = _selected;
        // There is no lock check here, so a locked object can always be unlocked.
        bool after = !item.IsLocked;
        item.SetLocked(after);
        PushAction(() => { item.SetLocked(!after); RefreshSelectionVisuals(); }, () => { item.SetLocked(after); RefreshSelectionVisuals(); });
        RefreshSelectionVisuals();
        RefreshLayers();
        EditorStatus.Text = LocalizationService.T(after ? "Objeto bloqueado." : "Objeto desbloqueado.");
    }
}
