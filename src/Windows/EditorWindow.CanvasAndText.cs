/*
 * Handles pointer input on the annotation canvas, zoom control, and the text, font and checkbox
 * edits applied to the selected item. A mouse press either clears the selection, starts a
 * resizable designer for creation tools, or begins a freehand polyline. Moves resize that designer
 * or extend the line, and release ends the drag and may switch back to Select mode. Zoom handlers
 * turn a percentage slider into the scale transform and can persist it. Text edits check IsLocked,
 * snapshot state before and after each change, and push paired closures through PushAction,
 * sharing _tool, _selected, _creationItem, _creationStart, _stroke and _syncingProperties.
 */
using ScreenShotPro.Services;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using ScreenShotPro.Controls;

namespace ScreenShotPro.Windows;

public partial class EditorWindow : Window
{
    private void Canvas_Down(object s, MouseButtonEventArgs e)
    {
        // In Select mode only a press whose original source is the canvas itself clears the
        // selection; presses on child items are left unhandled here.
        if (_tool == Tool.Select)
        {
            if (e.OriginalSource == ObjectCanvas) SelectItem(null);
            return;
        }

        var p = e.GetPosition(ObjectCanvas);
        if (IsCreationTool(_tool))
        {
            _creationStart = p;
            var payload = CreatePayloadForTool(_tool);
            // Half-oval arrows start taller so the arc and head fit. A head slider of 30 gives
            // max(36, 51) = 51; other shapes start at 20x20 and grow while dragging.
            double initialHeight = _tool is Tool.ArrowHalfOval or Tool.ArrowHalfOvalDown
                ? Math.Max(36, ArrowHeadSlider.Value * 1.7)
                : 20;
            _creationItem = CreateDesigner(payload, p.X, p.Y, 20, initialHeight);
            // Capturing the mouse keeps Move and Up events coming to the canvas even when the
            // pointer leaves it, so the drag can finish.
            ObjectCanvas.CaptureMouse();
            e.Handled = true;
            return;
        }

        // Non-creation tools draw a freehand polyline. Highlight makes it wide and translucent: a
        // thickness slider of 3 gives max(14, 12) = 14 at opacity .35.
        _stroke = new Polyline
        {
            Stroke = SelectedBrush(),
            StrokeThickness = _tool == Tool.Highlight ? Math.Max(14, ThicknessSlider.Value * 4) : ThicknessSlider.Value,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            Opacity = _tool == Tool.Highlight ? .35 : 1
        };
        // The line is seeded with the press position, and Canvas_Move appends further points.
        _stroke.Points.Add(p);
        ObjectCanvas.Children.Add(_stroke);
        ObjectCanvas.CaptureMouse();
        e.Handled = true;
    }

    private void Canvas_Move(object s, MouseEventArgs e)
    {
        // Only acts while the left button is down, and a creation drag is checked before any
        // stroke.
        if (_creationItem != null && e.LeftButton == MouseButtonState.Pressed)
        {
            var p = e.GetPosition(ObjectCanvas);
            var dx = p.X - _creationStart.X;
            var dy = p.Y - _creationStart.Y;
            if (_tool is Tool.ArrowHalfOval or Tool.ArrowHalfOvalDown)
            {
                // Half-oval arrows are laid out along the drag line, sized to the drag length (at
                // least 24), centred on the midpoint and rotated to the drag angle. For example, a
                // start of (0,0) and a pointer at (30,40) give length 50, midpoint (15,20) and
                // left max(0, -10) = 0.
                var distance = Math.Max(24, Math.Sqrt(dx * dx + dy * dy));
                var height = Math.Max(36, _creationItem.Height);
                var midX = (_creationStart.X + p.X) / 2;
                var midY = (_creationStart.Y + p.Y) / 2;
                // Left and top are clamped at 0, so near the canvas edge the shape is shifted off
                // the true midpoint.
                Canvas.SetLeft(_creationItem, Math.Max(0, midX - distance / 2));
                Canvas.SetTop(_creationItem, Math.Max(0, midY - height / 2));
                _creationItem.Width = distance;
                _creationItem.Height = height;

                // Atan2 gives degrees from the x axis, and since y grows downward positive angles
                // turn clockwise. Shift snaps to 15° steps: 37° gives Round(2.47) * 15 = 30°.
                var angle = Math.Atan2(dy, dx) * 180 / Math.PI;
                if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) angle = Math.Round(angle / 15) * 15;
                _creationItem.SetRotation(angle);
                _creationItem.Refresh();
                return;
            }

            // Other shapes span the rectangle between the start and the pointer in any direction,
            // with a minimum of 20x20. A start of (100,100) and a pointer at (60,130) give left
            // 60, top 100, width 40 and height 30.
            var x = Math.Min(_creationStart.X, p.X);
            var y = Math.Min(_creationStart.Y, p.Y);
            var width = Math.Max(20, Math.Abs(dx));
            var finalHeight = Math.Max(20, Math.Abs(dy));
            Canvas.SetLeft(_creationItem, x);
            Canvas.SetTop(_creationItem, y);
            _creationItem.Width = width;
            _creationItem.Height = finalHeight;
            _creationItem.Refresh();
            return;
        }

        // During a stroke, each move with the button pressed appends the pointer position.
        if (_stroke == null || e.LeftButton != MouseButtonState.Pressed) return;
        _stroke.Points.Add(e.GetPosition(ObjectCanvas));
    }

    private void Canvas_Up(object s, MouseButtonEventArgs e)
    {
        if (_creationItem != null)
        {
            ObjectCanvas.ReleaseMouseCapture();
            // _creationItem is cleared before selecting, so later moves no longer resize the
            // finished item.
            var created = _creationItem;
            _creationItem = null;
            SelectItem(created);

            // Unless the settings keep the drawing tool active, the editor returns to Select and
            // stores that tool choice.
            if (!App.Settings.Current.EditorKeepDrawingToolActive)
            {
                _tool = Tool.Select;
                RememberCurrentTool();
                UpdateToolModeVisuals();
                EditorStatus.Text = LocalizationService.T("Objeto creado. Modo selección activo.");
            }
            else
            {
                EditorStatus.Text = LocalizationService.T("Objeto creado. La herramienta sigue activa para continuar anotando.");
            }

            e.Handled = true;
            return;
        }

        if (_stroke == null) return;
        ObjectCanvas.ReleaseMouseCapture();
        var newStroke = _stroke;
        // The index is captured so the second closure re-adds the stroke at its original position
        // among the canvas children. The first closure removes it.
        var index = ObjectCanvas.Children.IndexOf(newStroke);
        PushAction(() => RemoveRaw(newStroke), () => AddRaw(newStroke, index));
        // Clearing _stroke stops Canvas_Move from appending to this line.
        _stroke = null;
        if (!App.Settings.Current.EditorKeepDrawingToolActive)
        {
            _tool = Tool.Select;
            RememberCurrentTool();
            UpdateToolModeVisuals();
        }
        e.Handled = true;
    }

    private void ZoomSlider_ValueChanged(object s, RoutedPropertyChangedEventArgs<double> e)
    {
        // Exits while EditorScale or ZoomText is still null.
        if (EditorScale == null || ZoomText == null) return;
        // The slider works in percent, and the scale is clamped to 0.25–3. A value of 150 gives
        // 1.5, while 400 gives 3 even though the label shows 400 %.
        var scale = Math.Clamp(e.NewValue / 100, .25, 3);
        EditorScale.ScaleX = EditorScale.ScaleY = scale;
        ZoomText.Text = $"{Math.Round(e.NewValue)} %";
        // The zoom is saved only after load, with zoom remembering on and auto-fit on open off.
        if (IsLoaded && App.Settings.Current.EditorRememberZoom && !App.Settings.Current.EditorAutoFitOnOpen)
            App.Settings.Current.EditorLastZoom = e.NewValue;
    }

    private void Zoom100_Click(object s, RoutedEventArgs e) => ZoomSlider.Value = 100;

    private void Fit_ClickSafe()
    {
        // Any exception thrown by the fit is discarded and the zoom stays as it was.
        try
        {
            // We pass empty EventArgs because the logic is agnostic to routing events
            // In Fit_Click, the sender and e parameters are unused
            Fit_Click(this, new RoutedEventArgs());
        }
        catch
        {
        }
    }

    private void Fit_Click(object s, RoutedEventArgs e)
    {
        // Use safe viewport dimensions with sensible fallbacks for initial load
        double availW = EditorScroll.ViewportWidth > 80 ? EditorScroll.ViewportWidth - 54 : (ActualWidth - 420);
        double availH = EditorScroll.ViewportHeight > 80 ? EditorScroll.ViewportHeight - 54 : (ActualHeight - 240);

        // If neither the viewport nor the window gives positive room, the zoom is left unchanged.
        if (availW <= 0 || availH <= 0) return;

        // The smaller of the width and height ratios is used so the whole image fits, and Max(1,
        // …) keeps an empty image from dividing by zero. For example, 1000x600 of space for a
        // 2000x1000 image gives min(0.5, 0.6) = 0.5, so the slider goes to 50 and
        // ZoomSlider_ValueChanged applies the scale.
        var factor = Math.Min(availW / Math.Max(1, _source.PixelWidth),
                              availH / Math.Max(1, _source.PixelHeight));
        ZoomSlider.Value = Math.Clamp(factor * 100, ZoomSlider.Minimum, ZoomSlider.Maximum);
    }

    /// <summary>
    /// Yields the payload only when it is a Border whose tag is exactly "Text" or "Memo", otherwise
    /// null.
    /// </summary>
    private Border? SelectedTextContainer() 
        => _selected?.Payload is Border border && border.Tag?.ToString() is "Text" or "Memo" ? border : null;

    private void TextAppearance_Changed(object s, RoutedEventArgs e)
    {
        // Ignores changes raised while _syncingProperties is set or before load, so filling the
        // panel from a selection records no undo entries.
        if (_syncingProperties || !IsLoaded) return;
        ApplyTextAppearanceCore(recordUndo: true);
    }

    private void ApplyTextAppearance_Click(object s, RoutedEventArgs e) => ApplyTextAppearanceCore(recordUndo: true);

    private void ApplyTextAppearanceCore(bool recordUndo)
    {
        var container = SelectedTextContainer();
        if (container == null || _selected == null) return;
        if (_selected.IsLocked) { EditorStatus.Text = LocalizationService.T("El objeto está bloqueado."); return; }
        var item = _selected;
        // Visual state and padding are captured separately, and the undo closure restores both.
        var before = CaptureVisualState(container);
        var oldPadding = container.Padding;
        var useBackground = TextBackgroundBox.IsChecked == true;
        // The background colour comes from the selected combo item's Tag. A missing or unparsable
        // value falls back to white.
        string hex = (TextBackgroundColorBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "#FFFFFF";
        Color color;
        try { color = (Color)ColorConverter.ConvertFromString(hex); } catch { color = Colors.White; }
        // The opacity slider value is scaled by 255, rounded and clamped to a byte, so 0.5 gives
        // 128.
        byte opacity = (byte)Math.Clamp((int)Math.Round(TextBackgroundOpacitySlider.Value * 255), 0, 255);
        container.Background = useBackground ? new SolidColorBrush(Color.FromArgb(opacity, color.R, color.G, color.B)) : Brushes.Transparent;
        // The border uses the thickness slider (at least 1) and the currently selected colour
        // brush.
        container.BorderThickness = TextBorderBox.IsChecked == true ? new Thickness(Math.Max(1, ThicknessSlider.Value)) : new Thickness(0);
        container.BorderBrush = TextBorderBox.IsChecked == true ? SelectedBrush() : Brushes.Transparent;
        container.Padding = new Thickness(Math.Round(TextPaddingSlider.Value));
        if (recordUndo)
        {
            var after = CaptureVisualState(container);
            var afterPadding = container.Padding;
            PushAction(() => { ApplyVisualState(item, before); container.Padding = oldPadding; item.Refresh(); ObjectCanvas.UpdateLayout(); SelectItem(item); },
                       () => { ApplyVisualState(item, after); container.Padding = afterPadding; item.Refresh(); ObjectCanvas.UpdateLayout(); SelectItem(item); });
        }
        // Auto-fit runs after the after-state has been captured and the undo entry pushed.
        if (TextAutoFitBox.IsChecked == true) AutoFitSelectedText();
        KeepSelectionVisible();
        EditorStatus.Text = LocalizationService.T(useBackground ? "Caja de texto actualizada." : "Fondo del texto eliminado.");
    }

    private void RemoveTextBackground_Click(object s, RoutedEventArgs e)
    {
        if (_selected == null) return;
        // _syncingProperties is set while unchecking, so handlers that test it ignore these
        // changes. ApplyTextAppearanceCore then runs once and records a single undo entry.
        _syncingProperties = true;
        try { TextBackgroundBox.IsChecked = false; TextBorderBox.IsChecked = false; }
        finally { _syncingProperties = false; }
        ApplyTextAppearanceCore(recordUndo: true);
    }

    private void AutoFitText_Click(object s, RoutedEventArgs e)
    {
        if (_selected == null || _selected.IsLocked) return;
        var item = _selected;
        // Bounds before and after auto-fit are compared, and an undo entry is pushed only when
        // they differ.
        var before = BoundsOf(item);
        AutoFitSelectedText();
        var after = BoundsOf(item);
        if (!ApproximatelyEqual(before, after))
            PushAction(() => { ApplyBoundsRaw(item, before); SelectItem(item); }, () => { ApplyBoundsRaw(item, after); SelectItem(item); });
        KeepSelectionVisible();
        SyncSelectedProperties();
    }

    private void ToggleCheckbox_Click(object s, RoutedEventArgs e)
    {
        // The payload must be a Border tagged Checkbox (case-insensitive) with a Grid child. The
        // first Border in that grid is the box, and its TextBlock holds the mark.
        if (_selected?.Payload is not Border checkBorder || checkBorder.Child is not Grid g || !string.Equals(checkBorder.Tag?.ToString(), "Checkbox", StringComparison.OrdinalIgnoreCase))
            return;
        if (_selected.IsLocked) { EditorStatus.Text = LocalizationService.T("El objeto está bloqueado."); return; }
        var square = g.Children.OfType<Border>().FirstOrDefault();
        if (square?.Child is not TextBlock mark) return;

        // The checked state is stored as a bool in the square's Tag, and a missing or non-bool Tag
        // counts as unchecked.
        bool before = square.Tag is bool b && b;
        bool after = !before;

        // Sets the tag, fill and mark together, and the undo and redo closures reuse it.
        void Apply(bool value)
        {
            square.Tag = value;
            square.Background = value
                ? new SolidColorBrush(Color.FromRgb(29, 155, 135))
                : new SolidColorBrush(Color.FromArgb(34, 255, 255, 255));
            mark.Text = value ? "✓" : "";
        }

        var item = _selected;
        Apply(after);
        PushAction(() => { Apply(before); SelectItem(item); }, () => { Apply(after); SelectItem(item); });
        EditorStatus.Text = LocalizationService.T(after ? "Checkbox marcado." : "Checkbox pendiente.");
    }

    private void ApplyFontSize_Click(object s, RoutedEventArgs e)
    {
        if (_selected == null) return;
        if (_selected.IsLocked) { EditorStatus.Text = LocalizationService.T("El objeto está bloqueado."); return; }
        // The size is parsed from the combo item's content text, and non-numeric content leaves
        // the item unchanged.
        if (FontSizeBox.SelectedItem is not ComboBoxItem item || !double.TryParse(item.Content?.ToString(), out double size)) return;

        var target = _selected;
        var before = CaptureVisualState(target.Payload);
        bool applied = false;
        // Case order matters. A Border whose child is a TextBlock matches first, and for checkbox
        // borders only the TextBlock tagged CheckboxLabel is resized, not the mark.
        switch (target.Payload)
        {
            case TextBlock text:
                text.FontSize = size;
                applied = true;
                break;
            case Border border when border.Child is TextBlock borderText:
                borderText.FontSize = size;
                applied = true;
                break;
            case Border border when string.Equals(border.Tag?.ToString(), "Checkbox", StringComparison.OrdinalIgnoreCase) &&
                                    border.Child is Grid g &&
                                    g.Children.OfType<TextBlock>().FirstOrDefault(x => x.Tag?.ToString() == "CheckboxLabel") is { } label:
                label.FontSize = size;
                applied = true;
                break;
            // For Grid payloads only the first TextBlock child changes.
            case Grid g when g.Children.OfType<TextBlock>().FirstOrDefault() is { } text:
                text.FontSize = size;
                applied = true;
                break;
            // The callout draws its own text, so InvalidateVisual is needed for it to repaint with
            // the new size.
            case CalloutVisual callout:
                callout.FontSize = size;
                callout.InvalidateVisual();
                applied = true;
                break;
        }

        // An undo entry is pushed only if a case matched. The status then shows the size with no
        // decimals.
        if (applied)
        {
            var after = CaptureVisualState(target.Payload);
            PushAction(() => { ApplyVisualState(target, before); target.Refresh(); ObjectCanvas.UpdateLayout(); SelectItem(target); }, () => { ApplyVisualState(target, after); target.Refresh(); ObjectCanvas.UpdateLayout(); SelectItem(target); });
        }
        KeepSelectionVisible();
        EditorStatus.Text = applied ? LocalizationService.F("Tamaño de texto aplicado: {0} pt.", size.ToString("0")) : LocalizationService.T("El objeto seleccionado no contiene texto editable.");
    }

    private void ApplyTextStyle_Click(object s, RoutedEventArgs e)
    {
        if (_selected == null) return;
        if (_selected.IsLocked) { EditorStatus.Text = LocalizationService.T("El objeto está bloqueado."); return; }
        var item = _selected;
        var before = CaptureVisualState(item.Payload);
        // Style values are read once. A missing family defaults to Segoe UI, an unparsable
        // alignment to Left, and an unchecked underline sets decorations to null.
        var family = (FontFamilyBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Segoe UI";
        var weight = BoldBox.IsChecked == true ? FontWeights.Bold : FontWeights.Normal;
        var style = ItalicBox.IsChecked == true ? FontStyles.Italic : FontStyles.Normal;
        var alignment = Enum.TryParse<TextAlignment>((TextAlignmentBox.SelectedItem as ComboBoxItem)?.Tag?.ToString(), out var chosen) ? chosen : TextAlignment.Left;
        var underline = UnderlineBox.IsChecked == true ? TextDecorations.Underline : null;
        bool applied = false;

        void Apply(TextBlock text)
        {
            text.FontFamily = new FontFamily(family);
            text.FontWeight = weight;
            text.FontStyle = style;
            text.TextAlignment = alignment;
            text.TextDecorations = underline;
            applied = true;
        }

        switch (_selected.Payload)
        {
            case TextBlock text:
                Apply(text);
                break;
            case Border border when border.Child is TextBlock borderText:
                Apply(borderText);
                break;
            case Border border when string.Equals(border.Tag?.ToString(), "Checkbox", StringComparison.OrdinalIgnoreCase) &&
                                    border.Child is Grid g &&
                                    g.Children.OfType<TextBlock>().FirstOrDefault(x => x.Tag?.ToString() == "CheckboxLabel") is { } label:
                Apply(label);
                break;
            case Grid g when g.Children.OfType<TextBlock>().FirstOrDefault() is { } text:
                Apply(text);
                break;
            // Callouts take family, weight and style only; alignment and underline are not applied
            // to them.
            case CalloutVisual callout:
                callout.FontFamily = new FontFamily(family);
                callout.FontWeight = weight;
                callout.FontStyle = style;
                callout.InvalidateVisual();
                applied = true;
                break;
        }

        if (applied)
        {
            // For a Border tagged Text, an unchecked background box clears the background to
            // transparent. This happens before the after snapshot, so redo repeats it.
            if (item.Payload is Border textBox && string.Equals(textBox.Tag?.ToString(), "Text", StringComparison.OrdinalIgnoreCase))
                textBox.Background = TextBackgroundBox.IsChecked == true ? textBox.Background : Brushes.Transparent;
        }

        if (applied)
        {
            var after = CaptureVisualState(item.Payload);
            PushAction(() => { ApplyVisualState(item, before); item.Refresh(); ObjectCanvas.UpdateLayout(); SelectItem(item); }, () => { ApplyVisualState(item, after); item.Refresh(); ObjectCanvas.UpdateLayout(); SelectItem(item); });
        }
        KeepSelectionVisible();
        EditorStatus.Text = LocalizationService.T(applied ? "Estilo de texto aplicado." : "El objeto seleccionado no contiene texto editable.");
    }

    private void EditSelectedText_Click(object s, RoutedEventArgs e)
    {
        if (_selected == null) return;
        if (_selected.IsLocked) { EditorStatus.Text = LocalizationService.T("El objeto está bloqueado."); return; }
        var current = GetPayloadText(_selected.Payload);
        if (current == null) { EditorStatus.Text = LocalizationService.T("El objeto seleccionado no contiene texto editable."); return; }

        var box = new PromptWindow("Editar texto", "Texto:", current, multiline: true) { Owner = this };
        // A cancelled dialog, or text returned unchanged, leaves no undo entry; a null result
        // counts as empty text.
        if (box.ShowDialog() != true) return;

        var before = current;
        var after = box.Value ?? string.Empty;
        if (before == after) return;
        // The payload is captured so undo and redo target this object even after the selection
        // changes. Those closures only call SetPayloadText, so they do not reverse any height
        // growth from auto-fit.
        var payload = _selected.Payload;
        SetPayloadText(payload, after);
        AutoFitSelectedText();
        PushAction(() => SetPayloadText(payload, before), () => SetPayloadText(payload, after));
        KeepSelectionVisible();
        EditorStatus.Text = LocalizationService.T("Texto actualizado.");
        RefreshLayers();
    }

    /// <summary>
    /// Only grows the selected item's height to fit its text and never shrinks it. Locked items and
    /// payloads without a matching TextBlock are skipped.
    /// </summary>
    private void AutoFitSelectedText()
    {
        if (_selected == null || _selected.IsLocked) return;
        TextBlock? text = _selected.Payload switch
        {
            TextBlock t => t,
            Border { Child: TextBlock t2 } => t2,
            Border { Child: Grid g } checkBorder when string.Equals(checkBorder.Tag?.ToString(), "Checkbox", StringComparison.OrdinalIgnoreCase) => g.Children.OfType<TextBlock>().FirstOrDefault(x => string.Equals(x.Tag?.ToString(), "CheckboxLabel", StringComparison.OrdinalIgnoreCase)),
            Grid g => g.Children.OfType<TextBlock>().FirstOrDefault(),
            _ => null
        };
        if (text == null) return;
        // The text is measured at the item width minus 20 (at least 120) with unlimited height.
        text.Measure(new Size(Math.Max(120, _selected.Width - 20), double.PositiveInfinity));
        // The needed height is the text height plus 24, at least 42 and capped by the space below
        // the item's top. With a desired height of 70, a top of 500 and a surface of 540,
        // Clamp(94, 42, max(42, 40)) gives 42.
        double needed = Math.Clamp(text.DesiredSize.Height + 24, 42, Math.Max(42, EditorSurface.Height - Canvas.GetTop(_selected)));
        if (needed > _selected.Height) _selected.Height = needed;
    }
}
