/*
 * Applies inspector values to the selected object and records most changes as undo steps. Style
 * edits snapshot the payload before and after, rotation and z-order keep the old and new value,
 * and deletion keeps each removed item with its canvas index. Most handlers act on _selected,
 * refuse locked objects and write a status line. The tool buttons switch _tool, store it through
 * RememberCurrentTool, and restyle the toolbar via UpdateToolModeVisuals.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using ScreenShotPro.Controls;
using ScreenShotPro.Services;

namespace ScreenShotPro.Windows
{
    public partial class EditorWindow : Window
    {
        /// <summary>
        /// Writes every arrow option from the inspector, restarts the animation phase and rotates
        /// the item to the chosen direction. The payload's visual state and the item's rotation are
        /// captured separately before and after, and both are restored together in each undo
        /// direction. This records a step even when nothing changed.
        /// </summary>
        private void ApplyArrowStyle_Click(object s, RoutedEventArgs e)
        {
            if (_selected?.Payload is not ArrowVisual arrow || _selected.IsLocked) { EditorStatus.Text = LocalizationService.T("Selecciona una flecha para aplicar sus opciones."); return; }
            DesignerItem item = _selected;
            var beforeVisual = CaptureVisualState(arrow);
            double beforeRotation = item.RotationDegrees;
            arrow.Stroke = SelectedBrush();
            arrow.Thickness = ThicknessSlider.Value;
            arrow.DoubleHead = ((ArrowStyleBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() == "Double");
            arrow.Dashed = DashedBox.IsChecked == true;
            // Head size is clamped to 8..48, the same range as the slider.
            arrow.HeadSize = Math.Clamp(ArrowHeadSlider.Value, 8d, 48d);
            arrow.HeadStyle = (ArrowHeadTypeBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "Filled";
            arrow.AnimationStyle = (ArrowAnimationBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "None";
            arrow.AnimationPhase = 0d;
            arrow.InvalidateVisual();
            // With no direction selected, ParseArrowDirection returns the current rotation, so a
            // free angle is kept.
            item.SetRotation(ParseArrowDirection());
            var afterVisual = CaptureVisualState(arrow);
            double afterRotation = item.RotationDegrees;
            PushAction(() => { RestoreVisualState(arrow, beforeVisual); item.SetRotation(beforeRotation); }, () => { RestoreVisualState(arrow, afterVisual); item.SetRotation(afterRotation); });
            SyncSelectedProperties(); KeepSelectionVisible(); EditorStatus.Text = LocalizationService.T("Estilo y orientación de flecha aplicados.");
        }

        /// <summary>
        /// Changes only the head size. A change under 0.01 records nothing, so repeated clicks
        /// don't fill the undo stack. The closures capture the arrow itself, so they still work
        /// after the selection moves on.
        /// </summary>
        private void ApplyArrowHead_Click(object s, RoutedEventArgs e)
        {
            if (_selected?.Payload is not ArrowVisual arrow || _selected.IsLocked)
            {
                EditorStatus.Text = LocalizationService.T("Selecciona una flecha para cambiar el tamaño de la punta.");
                return;
            }

            double before = arrow.HeadSize;
            double after = Math.Clamp(ArrowHeadSlider.Value, 8d, 48d);
            if (Math.Abs(before - after) < .01) return;
            arrow.HeadSize = after;
            arrow.InvalidateVisual();
            PushAction(() => { arrow.HeadSize = before; arrow.InvalidateVisual(); }, () => { arrow.HeadSize = after; arrow.InvalidateVisual(); });
            EditorStatus.Text = LocalizationService.T("Tamaño de punta aplicado.");
        }

        /// <summary>
        /// Applies colour and thickness to whichever stroke-based payload is primary. Arrows take
        /// the dash flag from DashedBox and lines from LineDashedBox. Payloads outside the four
        /// cases change nothing and record no undo step.
        /// </summary>
        private void ApplyAdvancedStyle_Click(object s, RoutedEventArgs e)
        {
            if (_selected is null) return;
            if (_selected.IsLocked) { EditorStatus.Text = LocalizationService.T("El objeto está bloqueado."); return; }

            var item = _selected;
            var before = CaptureVisualState(item.Payload);
            bool dashed = item.Payload is ArrowVisual ? DashedBox.IsChecked == true : LineDashedBox.IsChecked == true;
            bool doubleHead = (ArrowStyleBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() == "Double";
            var brush = SelectedBrush();
            double thickness = ThicknessSlider.Value;
            bool applied = true;

            switch (item.Payload)
            {
                case ArrowVisual arrow:
                    arrow.Stroke = brush;
                    arrow.Thickness = thickness;
                    arrow.DoubleHead = doubleHead;
                    arrow.Dashed = dashed;
                    arrow.InvalidateVisual();
                    break;
                case LineVisual line:
                    line.Stroke = brush;
                    line.Thickness = thickness;
                    line.Dashed = dashed;
                    line.InvalidateVisual();
                    break;
                // Filled shapes use the stroke colour at the fill opacity, as in
                // CreatePayloadForTool.
                case Shape shape:
                    shape.Stroke = brush;
                    shape.StrokeThickness = thickness;
                    shape.Fill = ShapeFillBox.IsChecked == true
                        ? WithOpacity(brush, FillOpacitySlider.Value)
                        : Brushes.Transparent;
                    break;
                case CalloutVisual callout:
                    callout.Stroke = brush;
                    callout.StrokeThickness = thickness;
                    callout.InvalidateVisual();
                    break;
                default:
                    applied = false;
                    break;
            }

            if (applied)
            {
                var after = CaptureVisualState(item.Payload);
                PushAction(() => RestoreVisualState(item.Payload, before), () => RestoreVisualState(item.Payload, after));
            }
            KeepSelectionVisible();
            EditorStatus.Text = applied
                ? LocalizationService.T("Estilo avanzado aplicado.")
                : LocalizationService.T("Este objeto no utiliza estilo de línea o forma.");
        }

        /// <summary>
        /// For a solid brush, returns a new brush whose alpha is the opacity scaled to 0..255 with
        /// a floor of 1, so 0 gives alpha 1 and 0.25 gives 64. Because of the floor,
        /// SyncSelectedProperties still reads such a shape as filled. Other brushes are cloned with
        /// Opacity set, so the source is left unchanged either way.
        /// </summary>
        private static Brush WithOpacity(Brush source, double opacity)
        {
            if (source is SolidColorBrush solid)
            {
                var color = solid.Color;
                return new SolidColorBrush(Color.FromArgb((byte)Math.Clamp((int)Math.Round(opacity * 255), 1, 255), color.R, color.G, color.B));
            }

            var clone = source.Clone();
            clone.Opacity = opacity;
            return clone;
        }
        /// <summary>
        /// Recolours a payload by kind. Stroke payloads also take the thickness slider value.
        /// Tagged Text and Memo Borders colour both border and text, and checkboxes colour their
        /// box and label. Stamps colour the border, then either the background with white text,
        /// when the current background alpha exceeds 80, or only the text. Cases run top to bottom,
        /// so the tagged Border cases must stay above the plain Border case.
        /// </summary>
        private void ApplyBrush(UIElement payload, Brush brush)
        {
            switch (payload)
            {
                case TextBlock tb: tb.Foreground = brush; break;
                case ArrowVisual a: a.Stroke = brush; a.Thickness = ThicknessSlider.Value; a.InvalidateVisual(); break;
                case LineVisual l: l.Stroke = brush; l.Thickness = ThicknessSlider.Value; l.InvalidateVisual(); break;
                case Shape s: s.Stroke = brush; s.StrokeThickness = ThicknessSlider.Value; break;
                case Border b when b.Child is TextBlock freeText &&
                    string.Equals(b.Tag?.ToString(), "Text", StringComparison.OrdinalIgnoreCase):
                    b.BorderBrush = brush; freeText.Foreground = brush; break;
                case Border b when b.Child is TextBlock memoText &&
                    string.Equals(b.Tag?.ToString(), "Memo", StringComparison.OrdinalIgnoreCase):
                    b.BorderBrush = brush; memoText.Foreground = brush; break;
                // The checkbox's box is the first Border in its grid, and it is filled only when
                // its Tag is true. The label is the TextBlock tagged CheckboxLabel; if either part
                // is missing, it is skipped.
                case Border formField when formField.Child is Grid formGrid &&
                    string.Equals(formField.Tag?.ToString(), "Checkbox", StringComparison.OrdinalIgnoreCase):
                    var formBox = formGrid.Children.OfType<Border>().FirstOrDefault();
                    if (formBox is not null)
                    {
                        formBox.BorderBrush = brush;
                        if (formBox.Tag is true)
                            formBox.Background = brush;
                    }
                    var formLabel = formGrid.Children.OfType<TextBlock>().FirstOrDefault(x => string.Equals(x.Tag?.ToString(), "CheckboxLabel", StringComparison.OrdinalIgnoreCase));
                    if (formLabel is not null) formLabel.Foreground = brush;
                    break;
                case Border stamp when stamp.Child is TextBlock stampText &&
                    string.Equals(stamp.Tag?.ToString(), "Stamp", StringComparison.OrdinalIgnoreCase):
                    stamp.BorderBrush = brush;
                    // Keep the selected color visible both for filled and transparent sello styles.
                    if (stamp.Background is SolidColorBrush stampBackground && stampBackground.Color.A > 80)
                    {
                        stamp.Background = brush;
                        stampText.Foreground = Brushes.White;
                    }
                    else stampText.Foreground = brush;
                    break;
                case Border b: b.Background = brush; break;
                case CalloutVisual callout:
                    callout.Stroke = brush;
                    callout.StrokeThickness = ThicknessSlider.Value;
                    callout.InvalidateVisual();
                    break;
                case Grid g when g.Children.OfType<Ellipse>().FirstOrDefault() is { } e: e.Fill = brush; break;
            }
        }

        /// <summary>
        /// Parses RotationBox with the current culture, the same culture SyncSelectedProperties
        /// writes it with, so a comma decimal round-trips in locales that use one.
        /// </summary>
        private void ApplyRotation_Click(object s, RoutedEventArgs e)
        {
            if (_selected is null || _selected.IsLocked) return;
            if (!double.TryParse(RotationBox.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out double angle))
            {
                MessageBox.Show(LocalizationService.T("Introduce un ángulo válido."), LocalizationService.T("Editor"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            SetSelectedRotation(angle);
        }

        /// <summary>
        /// The ±15° steps are relative to the current rotation; SetSelectedRotation handles the
        /// lock check and undo.
        /// </summary>
        private void RotateMinus15_Click(object s, RoutedEventArgs e)
        {
            if (_selected is not null) SetSelectedRotation(_selected.RotationDegrees - 15d);
        }

        private void RotatePlus15_Click(object s, RoutedEventArgs e)
        {
            if (_selected is not null) SetSelectedRotation(_selected.RotationDegrees + 15d);
        }

        private void RotateReset_Click(object s, RoutedEventArgs e)
        {
            if (_selected is not null) SetSelectedRotation(0d);
        }

        /// <summary>
        /// Reads the rotation back after SetRotation rather than reusing angle, so the undo values
        /// match what the item actually stored. A change under 0.01° records nothing. Undo and redo
        /// reselect the item so the inspector follows it.
        /// </summary>
        private void SetSelectedRotation(double angle)
        {
            if (_selected is null || _selected.IsLocked) return;
            DesignerItem item = _selected;
            double before = item.RotationDegrees;
            item.SetRotation(angle);
            double after = item.RotationDegrees;
            if (Math.Abs(before - after) < .01) return;
            PushAction(() => { item.SetRotation(before); SelectItem(item); }, () => { item.SetRotation(after); SelectItem(item); });
            SyncSelectedProperties(); KeepSelectionVisible();
            EditorStatus.Text = LocalizationService.F("Rotación aplicada: {0}°.", Math.Round(after, 1));
        }

        /// <summary>
        /// Moves the item to the last child index, which draws it on top and lists it first in the
        /// layers. The old index is kept so undo restores its exact layer; an item already on top
        /// is left alone.
        /// </summary>
        private void BringFront_Click(object s, RoutedEventArgs e)
        {
            if (_selected is null) return;
            if (_selected.IsLocked) { EditorStatus.Text = LocalizationService.T("El objeto está bloqueado."); return; }
            DesignerItem item = _selected;
            int old = ObjectCanvas.Children.IndexOf(item);
            int next = ObjectCanvas.Children.Count - 1;
            if (old < 0 || old == next) return;
            ReorderRaw(item, next);
            PushAction(() => ReorderRaw(item, old), () => ReorderRaw(item, next));
        }
        /// <summary>
        /// Index 0 is the bottom layer. An item already there, or not on the canvas (index -1), is
        /// left alone.
        /// </summary>
        private void SendBack_Click(object s, RoutedEventArgs e)
        {
            if (_selected is null) return;
            if (_selected.IsLocked) { EditorStatus.Text = LocalizationService.T("El objeto está bloqueado."); return; }
            DesignerItem item = _selected;
            int old = ObjectCanvas.Children.IndexOf(item);
            if (old <= 0) return;
            ReorderRaw(item, 0);
            PushAction(() => ReorderRaw(item, old), () => ReorderRaw(item, 0));
        }

        /// <summary>
        /// Removes and reinserts at a clamped index, so an index taken when the list was longer
        /// still fits. The index counts positions after removal: with 5 children, index 4 puts the
        /// item last. Selecting a DesignerItem afterwards also rebuilds the layer list.
        /// </summary>
        private void ReorderRaw(UIElement item, int index)
        {
            if (!ObjectCanvas.Children.Contains(item)) return;
            ObjectCanvas.Children.Remove(item);
            int safe = Math.Clamp(index, 0, ObjectCanvas.Children.Count);
            ObjectCanvas.Children.Insert(safe, item);
            if (item is DesignerItem d) SelectItem(d); else RefreshLayers();
        }

        private void DeleteSelected_Click(object s, RoutedEventArgs e) => DeleteCurrentSelection();

        /// <summary>
        /// Deletes the unlocked selected items, falling back to the primary item when the set holds
        /// none. If nothing qualifies, the status reports a locked selection.
        /// </summary>
        private void DeleteCurrentSelection()
        {
            var selection = _selectedItems
                .Where(x => ObjectCanvas.Children.Contains(x) && !x.IsLocked)
                .ToList();
            if (selection.Count == 0 && _selected is not null && ObjectCanvas.Children.Contains(_selected) && !_selected.IsLocked)
                selection.Add(_selected);
            if (selection.Count == 0)
            {
                EditorStatus.Text = LocalizationService.T("La selección está bloqueada. Desbloquéala antes de eliminarla.");
                return;
            }

            // Preserve each object's original z-index, otherwise several captures
            // can change their relative back/front order when any single object is undone.
            var removed = selection
                .Select(item => (item, index: ObjectCanvas.Children.IndexOf(item)))
                .Where(x => x.index >= 0)
                .OrderBy(x => x.index)
                .ToList();
            if (removed.Count == 0) return;

            // Removal goes from the highest index down, and undo re-inserts in ascending order, so
            // each recorded index is correct when it is used. Example: items at 1 and 3 are
            // removed as 3 then 1 and restored at 1 then 3.
            foreach (var entry in removed.OrderByDescending(x => x.index)) RemoveRaw(entry.item);
            SelectItem(null);
            PushAction(() =>
            {
                foreach (var entry in removed.OrderBy(x => x.index)) AddRaw(entry.item, entry.index);
                _selectedItems.Clear();
                foreach (var entry in removed) _selectedItems.Add(entry.item);
                // After undo, the restored items are reselected and the one with the highest
                // original index becomes primary.
                _selected = removed.Last().item;
                RefreshSelectionVisuals();
                SyncSelectedProperties();
            }, () =>
            {
                foreach (var entry in removed.OrderByDescending(x => x.index)) RemoveRaw(entry.item);
                SelectItem(null);
            });
            EditorStatus.Text = LocalizationService.F("{0} objeto(s) eliminados.", removed.Count);
            RefreshLayers();
        }
        /// <summary>
        /// Resets all seven tool buttons to the plain style, then highlights the one for the
        /// current tool. The three arrow tools share one button, and any tool without its own
        /// button highlights Select. Theme brushes come from application resources, with built-in
        /// fallbacks when a key is missing or there is no Application.
        /// </summary>
        private void UpdateToolModeVisuals()
        {
            Brush ResourceBrush(string key, Brush fallback) =>
                Application.Current?.TryFindResource(key) as Brush ?? fallback;

            var activeBackground = ResourceBrush("ToolActiveBrush", new SolidColorBrush(Color.FromRgb(237, 233, 254)));
            var activeBorder = ResourceBrush("AccentBrush", new SolidColorBrush(Color.FromRgb(124, 58, 237)));
            var inactiveBackground = Brushes.Transparent;
            var inactiveBorder = Brushes.Transparent;
            var primaryText = ResourceBrush("TextPrimaryBrush", Brushes.Black);
            var activeText = ResourceBrush("AccentTextBrush", activeBorder);

            Button[] buttons = { SelectButton, DrawButton, HighlightButton, ArrowToolButton, LineToolButton, RectToolButton, EllipseToolButton };
            foreach (var b in buttons)
            {
                b.FontWeight = FontWeights.Normal;
                b.Foreground = primaryText;
                b.Background = inactiveBackground;
                b.BorderBrush = inactiveBorder;
            }

            Button active = _tool switch
            {
                Tool.Draw => DrawButton,
                Tool.Highlight => HighlightButton,
                Tool.Arrow or Tool.ArrowHalfOval or Tool.ArrowHalfOvalDown => ArrowToolButton,
                Tool.Line => LineToolButton,
                Tool.Rectangle => RectToolButton,
                Tool.Ellipse => EllipseToolButton,
                _ => SelectButton
            };
            active.FontWeight = FontWeights.SemiBold;
            active.Foreground = activeText;
            active.Background = activeBackground;
            active.BorderBrush = activeBorder;
        }

        /// <summary>
        /// Unlike Draw and Highlight, this never toggles and keeps the current selection.
        /// </summary>
        private void Select_Click(object s, RoutedEventArgs e)
        {
            _tool = Tool.Select;
            RememberCurrentTool();
            UpdateToolModeVisuals();
            KeepSelectionVisible(); EditorStatus.Text = LocalizationService.T("Modo selección activo.");
        }
        /// <summary>
        /// Clicking again toggles back to Select. Entering drawing mode clears the selection.
        /// </summary>
        private void Draw_Click(object s, RoutedEventArgs e)
        {
            _tool = _tool == Tool.Draw ? Tool.Select : Tool.Draw;
            RememberCurrentTool();
            UpdateToolModeVisuals();
            EditorStatus.Text = _tool == Tool.Draw
                ? LocalizationService.T("Modo dibujo libre activo.")
                : LocalizationService.T("Modo selección.");
            if (_tool != Tool.Select) SelectItem(null);
        }
        /// <summary>
        /// Works like Draw_Click, but for the highlighter tool.
        /// </summary>
        private void Highlight_Click(object s, RoutedEventArgs e)
        {
            _tool = _tool == Tool.Highlight ? Tool.Select : Tool.Highlight;
            RememberCurrentTool();
            UpdateToolModeVisuals();
            EditorStatus.Text = _tool == Tool.Highlight
                ? LocalizationService.T("Modo resaltador activo.")
                : LocalizationService.T("Modo selección.");
            if (_tool != Tool.Select) SelectItem(null);
        }

    }
}
