/*
 * Manages the editor's objects on ObjectCanvas. The DesignerItem children form the layers in
 * back-to-front order. The selection is the _selectedItems set plus one primary _selected item.
 * Edits made here are recorded through PushAction as undo/redo closure pairs, and the two stacks
 * pass actions back and forth. A drag always runs OnItemInteractionStarted, then OnItemMoved any
 * number of times, then OnItemInteractionCompleted; these share _interactionStart and _snapOffset
 * and yield one undo step for the whole drag. After selection or stack changes, RefreshLayers,
 * RefreshSelectionVisuals and SyncSelectedProperties bring the layer list, item highlights and
 * inspector back in line with the canvas.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using ScreenShotPro.Controls;
using ScreenShotPro.Services;

namespace ScreenShotPro.Windows;

/// <summary>Núcleo del Editor PRO: objetos, selección, deshacer/rehacer, capas, guías y teclado.</summary>
public partial class EditorWindow
{
    /// <summary>Estado de una búsqueda de guía magnética: la distancia máxima en píxeles.</summary>
    private struct SnapSearch
    {
        public double tolerance;
        public SnapSearch(double tolerance) => this.tolerance = tolerance;
    }

    /// <summary>
    /// Fills every inspector combo box and slider with its choices and starting value. For each
    /// ComboBoxItem, Tag is the value the rest of the editor reads back (hex colour, style keyword
    /// or angle in degrees), while Content is only the visible label.
    /// </summary>
    private void FillEditorOptions()
    {
        // Local helper that adds one ComboBoxItem per (label, tag) pair and then selects the given
        // index, so that index must be below the number of pairs passed.
        static void Fill(ComboBox box, int selected, params (string Content, string Tag)[] items)
        {
            foreach (var (content, tag) in items) box.Items.Add(new ComboBoxItem { Content = content, Tag = tag });
            box.SelectedIndex = selected;
        }
        Fill(ColorBox, 0, ("Rojo", "#EF4444"), ("Amarillo", "#FACC15"), ("Verde", "#22C55E"), ("Cian", "#06B6D4"), ("Azul", "#2563EB"), ("Morado", "#7C3AED"), ("Negro", "#000000"), ("Blanco", "#FFFFFF"));
        // Font sizes get no Tag, only Content. They are formatted with the invariant culture so
        // the labels are plain digits in any locale.
        foreach (var size in new[] { 12, 14, 16, 18, 20, 24, 28, 32, 40, 48, 64, 72 }) FontSizeBox.Items.Add(new ComboBoxItem { Content = size.ToString(CultureInfo.InvariantCulture) });
        // Index 6 of the size list above is 28.
        FontSizeBox.SelectedIndex = 6;
        // SyncSelectedProperties matches these entries by Content against FontFamily.Source. A
        // text object's family shows in the box only if its name is spelled exactly as here.
        foreach (var family in new[] { "Segoe UI", "Arial", "Calibri", "Consolas", "Georgia", "Segoe Print", "Times New Roman", "Verdana" }) FontFamilyBox.Items.Add(new ComboBoxItem { Content = family });
        FontFamilyBox.SelectedIndex = 0;
        Fill(ArrowStyleBox, 0, ("Una punta", "Single"), ("Doble punta", "Double"));
        Fill(ArrowHeadTypeBox, 0, ("Rellena", "Filled"), ("Abierta", "Open"), ("Chevron", "Chevron"));
        // Tags are rotation angles in degrees, read with the invariant culture by
        // ParseArrowDirection. SyncSelectedProperties selects an entry by the rounded rotation, so
        // only these eight exact values ever match.
        Fill(ArrowDirectionBox, 0, ("Derecha", "0"), ("Abajo derecha", "45"), ("Abajo", "90"), ("Abajo izquierda", "135"), ("Izquierda", "180"), ("Arriba izquierda", "-135"), ("Arriba", "-90"), ("Arriba derecha", "-45"));
        Fill(ArrowAnimationBox, 0, ("Ninguna", "None"), ("Pulso", "Pulse"), ("Parpadeo", "Blink"), ("Flujo", "Flow"));
        Fill(TextAlignmentBox, 0, ("Izquierda", "Left"), ("Centro", "Center"), ("Derecha", "Right"));
        Fill(TextBackgroundColorBox, 0, ("Blanco", "#FFFFFF"), ("Negro", "#000000"), ("Amarillo", "#FEF3C7"), ("Azul", "#DBEAFE"), ("Rojo", "#FEE2E2"), ("Verde", "#DCFCE7"));
        Fill(StylePresetBox, 0, ("Resaltado amarillo", "Highlight"), ("Negro minimalista", "Minimal"), ("Rojo aviso", "Alert"), ("Azul corporativo", "Corporate"));
        Fill(QuickPositionBox, 0, ("Arriba izquierda", "TopLeft"), ("Arriba centro", "TopCenter"), ("Arriba derecha", "TopRight"), ("Centro izquierda", "MiddleLeft"), ("Centro", "Center"), ("Centro derecha", "MiddleRight"), ("Abajo izquierda", "BottomLeft"), ("Abajo centro", "BottomCenter"), ("Abajo derecha", "BottomRight"));
        // Local helper that sets a slider's range and starting value. Zoom runs 25..300 from 100;
        // the opacity sliders work in fractions, with item opacity starting at 1 and shape fill at
        // 0.25.
        static void Range(Slider slider, double min, double max, double value) { slider.Minimum = min; slider.Maximum = max; slider.Value = value; }
        Range(ZoomSlider, 25, 300, 100);
        Range(ThicknessSlider, 1, 24, 5);
        Range(ArrowHeadSlider, 8, 48, 18);
        Range(OpacitySlider, 0.1, 1, 1);
        Range(FillOpacitySlider, 0, 1, 0.25);
        Range(TextBackgroundOpacitySlider, 0, 1, 0.85);
        Range(TextPaddingSlider, 0, 40, 8);
    }

    /// <summary>
    /// Records an edit that has already been applied, so neither closure runs here. The redo stack
    /// is cleared because redo entries made before this edit no longer follow from the current
    /// state.
    /// </summary>
    private void PushAction(Action undo, Action redo)
    {
        _undo.Push(new EditorAction(undo, redo));
        _redo.Clear();
    }

    /// <summary>
    /// Pops the newest action, runs its undo closure and moves it onto the redo stack, so redo
    /// replays actions in the reverse order they were undone. The closures change canvas objects
    /// directly, which is why the layer list, highlights and inspector are refreshed afterwards.
    /// </summary>
    private void Undo_Click(object s, RoutedEventArgs e)
    {
        if (_undo.Count == 0) { EditorStatus.Text = LocalizationService.T("Nada que deshacer."); return; }
        var action = _undo.Pop();
        action.Undo();
        _redo.Push(action);
        RefreshLayers(); RefreshSelectionVisuals(); SyncSelectedProperties();
    }

    /// <summary>
    /// Mirror of Undo_Click. The action returns to the undo stack after its redo closure runs, so
    /// the same action can be undone and redone repeatedly.
    /// </summary>
    private void Redo_Click(object s, RoutedEventArgs e)
    {
        if (_redo.Count == 0) { EditorStatus.Text = LocalizationService.T("Nada que rehacer."); return; }
        var action = _redo.Pop();
        action.Redo();
        _undo.Push(action);
        RefreshLayers(); RefreshSelectionVisuals(); SyncSelectedProperties();
    }

    /// <summary>
    /// Designer items in canvas child order, back to front. Children of any other element type are
    /// skipped.
    /// </summary>
    private IEnumerable<DesignerItem> Items => ObjectCanvas.Children.OfType<DesignerItem>();

    private void SelectItem(DesignerItem? item) => SelectItem(item, additive: false);

    /// <summary>
    /// With additive false the selection is replaced. With additive true, clicking an item that is
    /// already selected while more than one is selected removes it and its group; any other
    /// additive click adds it. Example: A and B selected, an additive click on B leaves only A, and
    /// A becomes primary. An item that is null or not on the canvas ends with no primary item.
    /// </summary>
    private void SelectItem(DesignerItem? item, bool additive)
    {
        if (!additive) _selectedItems.Clear();
        if (item is not null && ObjectCanvas.Children.Contains(item))
        {
            // The Count > 1 test stops a lone selected item from being deselected by an additive
            // click; it falls to Add instead, which changes nothing.
            if (additive && _selectedItems.Contains(item) && _selectedItems.Count > 1)
            {
                _selectedItems.RemoveWhere(x => x == item || (x.GroupId is not null && x.GroupId == item.GroupId));
                // If the removal emptied the set (the others were all in the same group),
                // LastOrDefault returns null and no primary item remains.
                item = _selectedItems.LastOrDefault();
            }
            else _selectedItems.Add(item);
            // Seleccionar un objeto de un grupo selecciona el grupo entero.
            if (item?.GroupId is { } group)
                foreach (var member in Items.Where(x => x.GroupId == group)) _selectedItems.Add(member);
        }
        // A null item, or one already removed from the canvas, clears the primary selection. This
        // is how Escape and deletion drop it.
        _selected = item is not null && ObjectCanvas.Children.Contains(item) ? item : null;
        RefreshSelectionVisuals();
        SyncSelectedProperties();
        RefreshLayers();
    }

    /// <summary>
    /// First drops selection entries whose items have left the canvas, for example after undo or
    /// delete. Then each item gets two flags: selected if it is in the set or primary, and primary
    /// only for _selected. The lock button label follows only the primary item's lock state.
    /// </summary>
    private void RefreshSelectionVisuals()
    {
        _selectedItems.RemoveWhere(x => !ObjectCanvas.Children.Contains(x));
        if (_selected is not null && !ObjectCanvas.Children.Contains(_selected)) _selected = null;
        foreach (var item in Items) item.SetSelection(_selectedItems.Contains(item) || item == _selected, item == _selected);
        if (LockButton is not null) LockButton.Content = LocalizationService.T(_selected?.IsLocked == true ? "Desbloquear" : "Bloquear");
    }

    /// <summary>
    /// Copies the primary item's position, size, rotation, opacity and style into the inspector,
    /// and shows only the option panels that apply to its payload type. _syncingProperties is set
    /// for the whole update and cleared in finally, so it cannot stay set if a step throws.
    /// </summary>
    private void SyncSelectedProperties()
    {
        _syncingProperties = true;
        try
        {
            var item = _selected;
            var payload = item?.Payload;
            SelectedTypeText.Text = item is null ? LocalizationService.T("Sin selección") : LocalizationService.T(DescribePayload(payload!));
            var r = item is null ? Rect.Empty : BoundsOf(item);
            // Values are rounded and written with the current culture, the same culture
            // ApplyRotation_Click uses to parse RotationBox. With no selection the boxes are
            // emptied.
            XBox.Text = item is null ? "" : Math.Round(r.X).ToString(CultureInfo.CurrentCulture);
            YBox.Text = item is null ? "" : Math.Round(r.Y).ToString(CultureInfo.CurrentCulture);
            WBox.Text = item is null ? "" : Math.Round(r.Width).ToString(CultureInfo.CurrentCulture);
            HBox.Text = item is null ? "" : Math.Round(r.Height).ToString(CultureInfo.CurrentCulture);
            RotationBox.Text = item is null ? "" : Math.Round(item.RotationDegrees, 1).ToString(CultureInfo.CurrentCulture);
            // Opacity is clamped into the slider range 0.1..1, so an item at 0.05 shows as 0.1.
            if (item is not null) OpacitySlider.Value = Math.Clamp(item.Opacity, OpacitySlider.Minimum, OpacitySlider.Maximum);
            // El inspector muestra el color y el estilo de texto del objeto elegido.
            var state = item is null ? null : CaptureVisualState(payload!);
            // Only solid brushes are reflected, and the alpha channel is dropped from the hex.
            // Example: R=239, G=68, B=68 formats as #EF4444, which is the first ColorBox tag;
            // HexColorBox receives the exact value either way.
            if (state?.Primary is SolidColorBrush { Color: var color })
            {
                var hex = $"#{color.R:X2}{color.G:X2}{color.B:X2}";
                SettingsWindow.SelectTag(ColorBox, hex, null);
                HexColorBox.Text = hex;
            }
            if (state?.FontFamily is { } family)
            {
                // FirstOrDefault yields null when the family is not listed, which leaves the font
                // box with no selection.
                FontFamilyBox.SelectedItem = FontFamilyBox.Items.OfType<ComboBoxItem>().FirstOrDefault(x => Equals(x.Content, family.Source));
                // Any weight of SemiBold (600) or heavier counts as bold, so Medium (500) shows
                // unchecked.
                BoldBox.IsChecked = state.FontWeight.ToOpenTypeWeight() >= FontWeights.SemiBold.ToOpenTypeWeight();
                ItalicBox.IsChecked = state.FontStyle == FontStyles.Italic;
            }
            if (state?.Alignment is { } alignment) SettingsWindow.SelectTag(TextAlignmentBox, alignment.ToString(), null);

            bool isArrow = payload is ArrowVisual;
            bool isShape = payload is Shape or LineVisual or CalloutVisual;
            // Text means a TextBlock, a callout, a Border wrapping a TextBlock, or a Grid holding
            // at least one TextBlock. A callout is also a shape here, so both its panels show.
            bool isText = payload is TextBlock || payload is CalloutVisual || payload is Border { Child: TextBlock } || payload is Grid { Children.Count: > 0 } g && g.Children.OfType<TextBlock>().Any();
            // Checkbox objects are Borders tagged Checkbox, compared ignoring case. They show the
            // text panel as well as their own.
            bool isCheckbox = payload is Border cb && string.Equals(cb.Tag?.ToString(), "Checkbox", StringComparison.OrdinalIgnoreCase);
            ArrowOptionsPanel.Visibility = isArrow ? Visibility.Visible : Visibility.Collapsed;
            ShapeOptionsPanel.Visibility = isShape ? Visibility.Visible : Visibility.Collapsed;
            TextOptionsPanel.Visibility = isText || isCheckbox ? Visibility.Visible : Visibility.Collapsed;
            CheckboxOptionsPanel.Visibility = isCheckbox ? Visibility.Visible : Visibility.Collapsed;

            if (payload is ArrowVisual arrow)
            {
                ThicknessSlider.Value = arrow.Thickness;
                ArrowHeadSlider.Value = Math.Clamp(arrow.HeadSize, ArrowHeadSlider.Minimum, ArrowHeadSlider.Maximum);
                DashedBox.IsChecked = arrow.Dashed;
                SettingsWindow.SelectTag(ArrowStyleBox, arrow.DoubleHead ? "Double" : "Single", null);
                SettingsWindow.SelectTag(ArrowHeadTypeBox, arrow.HeadStyle, null);
                SettingsWindow.SelectTag(ArrowAnimationBox, arrow.AnimationStyle, null);
                // The direction entry is chosen by rotation rounded to whole degrees. For example,
                // 44.6° gives "45" and selects down-right, while 30° matches no tag and is handled
                // by the next line.
                var angle = Math.Round(item!.RotationDegrees).ToString(CultureInfo.InvariantCulture);
                SettingsWindow.SelectTag(ArrowDirectionBox, angle, null);
                if (!Equals((ArrowDirectionBox.SelectedItem as ComboBoxItem)?.Tag, angle)) ArrowDirectionBox.SelectedIndex = -1; // un ángulo libre no coincide con ninguna dirección
            }
            else if (payload is LineVisual line) { ThicknessSlider.Value = line.Thickness; LineDashedBox.IsChecked = line.Dashed; }
            else if (payload is Shape shape) { ThicknessSlider.Value = Math.Max(ThicknessSlider.Minimum, shape.StrokeThickness); ShapeFillBox.IsChecked = shape.Fill is SolidColorBrush { Color.A: > 0 }; }
            // Background, border and padding are read only for Borders tagged exactly Text or
            // Memo. Unlike the checkbox test, this comparison is case-sensitive, and only the left
            // padding and left border thickness are read.
            if (payload is Border { Child: TextBlock } textBorder && textBorder.Tag?.ToString() is "Text" or "Memo")
            {
                TextBackgroundBox.IsChecked = textBorder.Background is SolidColorBrush { Color.A: > 0 };
                TextBorderBox.IsChecked = textBorder.BorderThickness.Left > 0 && textBorder.BorderBrush is SolidColorBrush { Color.A: > 0 };
                TextPaddingSlider.Value = Math.Clamp(textBorder.Padding.Left, TextPaddingSlider.Minimum, TextPaddingSlider.Maximum);
            }
        }
        finally { _syncingProperties = false; }
    }

    /// <summary>
    /// Maps a payload to its type label. The first matching arm wins, so the tagged Image and
    /// Border arms must stay above the plain Image arm and the default. A Border with any other
    /// tag, such as Text, falls through to "Texto", and curved-arrow Paths report as arrows.
    /// </summary>
    private static string DescribePayload(UIElement payload) => payload switch
    {
        ArrowVisual => "Flecha",
        Path => "Flecha",
        LineVisual => "Línea",
        Rectangle => "Rectángulo",
        Ellipse => "Elipse",
        CalloutVisual => "Bocadillo",
        Image { Tag: "Pixelate" } => "Pixelar",
        Image { Tag: "Blur" } => "Difuminar",
        Image => "Imagen",
        Border { Tag: "Memo" } => "Memo",
        Border { Tag: "Checkbox" } => "Checkbox",
        Border { Tag: "Stamp" } => "Sello",
        Border { Tag: "Label" } => "Rótulo",
        Border { Tag: "Redact" } => "Ocultar",
        Grid => "Número",
        _ => "Texto"
    };

    /// <summary>
    /// Rebuilds the layer list from scratch, topmost item first, because canvas children run back
    /// to front. Each row's Tag holds its item for LayersList_SelectionChanged. _syncingLayers
    /// stays set while rows are added and the current row is selected, so that handler ignores
    /// these changes.
    /// </summary>
    private void RefreshLayers()
    {
        if (LayersList is null) return;
        _syncingLayers = true;
        try
        {
            LayersList.Items.Clear();
            foreach (var item in Items.Reverse())
            {
                var text = GetPayloadText(item.Payload);
                var name = LocalizationService.T(DescribePayload(item.Payload));
                // Text longer than 24 characters is cut to its first 24 plus an ellipsis. The lock
                // mark is then prepended, and the group mark goes in front of that.
                if (!string.IsNullOrWhiteSpace(text)) name += " · " + (text.Length > 24 ? text[..24] + "…" : text);
                if (item.IsLocked) name = "🔒 " + name;
                if (item.GroupId is not null) name = "⛓ " + name;
                var row = new ListBoxItem { Content = name, Tag = item };
                LayersList.Items.Add(row);
                if (item == _selected) LayersList.SelectedItem = row;
            }
        }
        finally { _syncingLayers = false; }
    }

    private void LayersList_SelectionChanged(object s, SelectionChangedEventArgs e)
    {
        // Skips events raised while RefreshLayers rebuilds the list. Without this, SelectItem
        // would call RefreshLayers again from inside its own loop.
        if (_syncingLayers || LayersList.SelectedItem is not ListBoxItem { Tag: DesignerItem item }) return;
        // Choosing a layer switches to the select tool so the item can be edited straight away.
        _tool = Tool.Select;
        UpdateToolModeVisuals();
        SelectItem(item);
    }

    private void RememberCurrentTool()
    {
        // Stores the tool's enum member name, e.g. "Arrow", but only when the setting asks for it.
        if (App.Settings.Current.EditorRememberLastTool) App.Settings.Current.EditorLastTool = _tool.ToString();
    }

    /// <summary>
    /// Uses the explicit Width and Height, falling back to ActualWidth and ActualHeight when they
    /// are NaN. Left and Top come from the Canvas attached properties, which NewItem always sets.
    /// </summary>
    private static Rect BoundsOf(DesignerItem item)
    {
        double w = double.IsNaN(item.Width) ? item.ActualWidth : item.Width;
        double h = double.IsNaN(item.Height) ? item.ActualHeight : item.Height;
        return new Rect(Canvas.GetLeft(item), Canvas.GetTop(item), w, h);
    }

    /// <summary>
    /// Applies bounds without recording undo, for use inside undo/redo closures. Width and height
    /// are floored at 1, so a collapsed rect never gives a zero or negative size.
    /// </summary>
    private void ApplyBoundsRaw(DesignerItem item, Rect bounds)
    {
        Canvas.SetLeft(item, bounds.X);
        Canvas.SetTop(item, bounds.Y);
        item.Width = Math.Max(1, bounds.Width);
        item.Height = Math.Max(1, bounds.Height);
        item.Refresh();
        RefreshEffectPatch(item);
    }

    /// <summary>
    /// Half-pixel tolerance on each of the four values, so sub-pixel jitter from a click without a
    /// real drag counts as no change.
    /// </summary>
    private static bool ApproximatelyEqual(Rect a, Rect b)
        => Math.Abs(a.X - b.X) < 0.5 && Math.Abs(a.Y - b.Y) < 0.5 && Math.Abs(a.Width - b.Width) < 0.5 && Math.Abs(a.Height - b.Height) < 0.5;

    /// <summary>
    /// Re-inserts without recording undo. The index is clamped into 0..Count so it still fits after
    /// other removals, and an element already present is left where it is rather than inserted
    /// twice.
    /// </summary>
    private void AddRaw(UIElement element, int index)
    {
        if (ObjectCanvas.Children.Contains(element)) return;
        ObjectCanvas.Children.Insert(Math.Clamp(index, 0, ObjectCanvas.Children.Count), element);
        RefreshLayers();
    }

    /// <summary>
    /// Removes without recording undo and also clears the item from both selection fields, so
    /// nothing off the canvas stays selected.
    /// </summary>
    private void RemoveRaw(UIElement element)
    {
        ObjectCanvas.Children.Remove(element);
        if (element is DesignerItem item)
        {
            _selectedItems.Remove(item);
            if (_selected == item) _selected = null;
        }
        RefreshLayers();
    }

    /// <summary>
    /// Adds the item on top as the last child and records that index, so redo puts it back at the
    /// same layer while undo simply removes it. The new item becomes the only selection.
    /// </summary>
    private DesignerItem CreateDesigner(UIElement payload, double x, double y, double w, double h)
    {
        var item = NewItem(payload, x, y, w, h);
        ObjectCanvas.Children.Add(item);
        var index = ObjectCanvas.Children.IndexOf(item);
        PushAction(() => RemoveRaw(item), () => AddRaw(item, index));
        SelectItem(item);
        return item;
    }

    /// <summary>Un objeto nuevo, conectado a la selección, las guías y deshacer, aún fuera del lienzo.</summary>
    private DesignerItem NewItem(UIElement payload, double x, double y, double w, double h)
    {
        var item = new DesignerItem(payload) { Width = Math.Max(1, w), Height = Math.Max(1, h) };
        Canvas.SetLeft(item, x);
        Canvas.SetTop(item, y);
        // Selection clicks are ignored unless the select tool is active, so clicking while another
        // tool is on leaves the selection unchanged.
        item.SelectRequested += (target, additive) =>
        {
            if (_tool != Tool.Select) return;
            SelectItem(target, additive);
        };
        // These three handlers form the drag cycle: start takes snapshots, each move applies
        // snapping and group movement, and completion records undo.
        item.InteractionStarted += OnItemInteractionStarted;
        item.Moved += OnItemMoved;
        item.InteractionCompleted += OnItemInteractionCompleted;
        return item;
    }

    /// <summary>
    /// Clamps the position so the object starts inside the surface: with width 800, w 200 and x
    /// 700, x becomes 600. For an object wider than the surface, Math.Max pins the upper bound at 0
    /// so Clamp never gets a max below its min, which would throw.
    /// </summary>
    private DesignerItem AddDesigner(UIElement payload, double x, double y, double w, double h)
    {
        x = Math.Clamp(x, 0, Math.Max(0, EditorSurface.Width - w));
        y = Math.Clamp(y, 0, Math.Max(0, EditorSurface.Height - h));
        var item = CreateDesigner(payload, x, y, w, h);
        _tool = Tool.Select;
        UpdateToolModeVisuals();
        EditorStatus.Text = LocalizationService.T("Objeto insertado. Puedes moverlo, redimensionarlo o girarlo.");
        return item;
    }

    /// <summary>
    /// Resets the snap offset and snapshots bounds and rotation of every object moving with this
    /// one. OnItemMoved treats the keys as peers to drag, SnapItem skips them as snap targets, and
    /// the values become the undo "before" state.
    /// </summary>
    private void OnItemInteractionStarted(DesignerItem item)
    {
        _snapOffset = default;
        _interactionStart.Clear();
        foreach (var target in MovingSet(item)) _interactionStart[target] = new DesignerState(BoundsOf(target), target.RotationDegrees);
    }

    /// <summary>
    /// The dragged item always moves, even if locked. Unlocked co-selected items join only when the
    /// dragged item is itself selected; unlocked group members always join. The HashSet removes
    /// duplicates when an item is both selected and grouped.
    /// </summary>
    private IEnumerable<DesignerItem> MovingSet(DesignerItem item)
    {
        var set = new HashSet<DesignerItem> { item };
        if (_selectedItems.Contains(item)) set.UnionWith(_selectedItems.Where(x => !x.IsLocked));
        if (item.GroupId is { } group) set.UnionWith(Items.Where(x => x.GroupId == group && !x.IsLocked));
        return set;
    }

    /// <summary>Ajuste a la guía del arrastre en curso, aparte del movimiento del puntero.</summary>
    private Vector _snapOffset;

    private void OnItemMoved(DesignerItem item, double dx, double dy)
    {
        // Keeps this handler from running again while it is repositioning the item and its peers.
        if (_syncingGroupMove) return;
        // La guía se busca desde donde lleva el puntero, sin el ajuste anterior: así el objeto se suelta al seguir moviendo.
        Canvas.SetLeft(item, Canvas.GetLeft(item) - _snapOffset.X);
        Canvas.SetTop(item, Canvas.GetTop(item) - _snapOffset.Y);
        // The snap result is the correction that puts the nearest edge or centre onto a guide, or
        // zero when snapping is off.
        var snap = App.Settings.Current.EditorSnapEnabled ? SnapItem(item) : (0d, 0d);
        // change is how far the correction moved since the last call. Peers get the pointer delta
        // plus this change. Example: dx 5, old offset 3 and new offset 0 give a change of -3, so
        // each peer moves 2.
        var change = new Vector(snap.Item1, snap.Item2) - _snapOffset;
        _snapOffset = new Vector(snap.Item1, snap.Item2);
        _syncingGroupMove = true;
        try
        {
            Canvas.SetLeft(item, Canvas.GetLeft(item) + snap.Item1);
            Canvas.SetTop(item, Canvas.GetTop(item) + snap.Item2);
            foreach (var peer in _interactionStart.Keys.Where(x => x != item))
            {
                Canvas.SetLeft(peer, Canvas.GetLeft(peer) + dx + change.X);
                Canvas.SetTop(peer, Canvas.GetTop(peer) + dy + change.Y);
            }
        }
        finally { _syncingGroupMove = false; }
        SyncSelectedProperties();
    }

    /// <summary>Ajusta el objeto a los bordes y el centro del lienzo y de los demás objetos, y muestra las guías.</summary>
    private (double, double) SnapItem(DesignerItem item)
    {
        var r = BoundsOf(item);
        // The tolerance is floored at 1 pixel, and the same struct goes by ref to both axis
        // searches.
        var search = new SnapSearch(Math.Max(1, App.Settings.Current.EditorSnapTolerance));
        var xs = new List<double> { 0, EditorSurface.Width / 2, EditorSurface.Width };
        var ys = new List<double> { 0, EditorSurface.Height / 2, EditorSurface.Height };
        // Candidates are the surface's edges and centre, plus the left, centre and right (or top,
        // middle and bottom) of every object that is not moving. Moving objects are excluded
        // because their snapshot keys are in _interactionStart.
        foreach (var other in Items.Where(x => !_interactionStart.ContainsKey(x) && x != item))
        {
            var o = BoundsOf(other);
            xs.AddRange(new[] { o.Left, o.Left + o.Width / 2, o.Right });
            ys.AddRange(new[] { o.Top, o.Top + o.Height / 2, o.Bottom });
        }
        // Each axis tests the item's three lines against the candidates. A null target hides that
        // axis's guide.
        var (dx, targetX) = ClosestSnap(new[] { r.Left, r.Left + r.Width / 2, r.Right }, xs, ref search);
        var (dy, targetY) = ClosestSnap(new[] { r.Top, r.Top + r.Height / 2, r.Bottom }, ys, ref search);
        ShowGuide(VerticalSnapGuide, targetX, true);
        ShowGuide(HorizontalSnapGuide, targetY, false);
        return (dx, dy);
    }

    /// <summary>
    /// A vertical guide spans the full surface height at x = value, and a horizontal one the full
    /// width at y = value.
    /// </summary>
    private void ShowGuide(Line guide, double? at, bool vertical)
    {
        if (at is not double value) { guide.Visibility = Visibility.Collapsed; return; }
        guide.X1 = vertical ? value : 0; guide.X2 = vertical ? value : EditorSurface.Width;
        guide.Y1 = vertical ? 0 : value; guide.Y2 = vertical ? EditorSurface.Height : value;
        guide.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Hides the guides and compares the snapshot with the current bounds and rotation. It records
    /// one undo action for all moved items, but only if something changed by at least half a pixel
    /// or 0.01°.
    /// </summary>
    private void OnItemInteractionCompleted(DesignerItem item)
    {
        VerticalSnapGuide.Visibility = HorizontalSnapGuide.Visibility = Visibility.Collapsed;
        // The snapshot is copied before the shared dictionary is cleared, because the undo
        // closures must keep their own states after the next drag reuses the field.
        var before = _interactionStart.ToDictionary(x => x.Key, x => x.Value);
        _interactionStart.Clear();
        var after = before.Keys.ToDictionary(x => x, x => new DesignerState(BoundsOf(x), x.RotationDegrees));
        if (before.All(x => ApproximatelyEqual(x.Value.Bounds, after[x.Key].Bounds) && Math.Abs(x.Value.Rotation - after[x.Key].Rotation) < 0.01)) return;
        foreach (var moved in after.Keys) RefreshEffectPatch(moved);
        // Restores positions, sizes and rotations from one snapshot; it serves both directions of
        // the undo action.
        void Apply(Dictionary<DesignerItem, DesignerState> states)
        {
            foreach (var (target, state) in states) { ApplyBoundsRaw(target, state.Bounds); target.SetRotation(state.Rotation); }
            RefreshSelectionVisuals(); SyncSelectedProperties();
        }
        PushAction(() => Apply(before), () => Apply(after));
        SyncSelectedProperties();
    }

    private void ApplyVisualState(DesignerItem item, VisualState state) => RestoreVisualState(item.Payload, state);

    /// <summary>
    /// The tools for which CreatePayloadForTool builds a dedicated payload.
    /// </summary>
    private static bool IsCreationTool(Tool tool) => tool is Tool.Arrow or Tool.ArrowHalfOval or Tool.ArrowHalfOvalDown or Tool.Line or Tool.Rectangle or Tool.Ellipse or Tool.Callout;

    /// <summary>
    /// Builds an unplaced payload from the current inspector values. Callout, and any other tool
    /// not matched by a case, falls through to the callout branch, whose stroke is half the
    /// thickness with a floor of 1 (5 gives 2.5).
    /// </summary>
    private UIElement CreatePayloadForTool(Tool tool)
    {
        var brush = SelectedBrush();
        double thickness = ThicknessSlider.Value;
        switch (tool)
        {
            case Tool.Arrow:
                return new ArrowVisual
                {
                    Stroke = brush, Thickness = thickness, HeadSize = ArrowHeadSlider.Value, Dashed = DashedBox.IsChecked == true,
                    DoubleHead = (ArrowStyleBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() == "Double",
                    HeadStyle = (ArrowHeadTypeBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "Filled",
                    AnimationStyle = (ArrowAnimationBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "None"
                };
            case Tool.ArrowHalfOval:
            case Tool.ArrowHalfOvalDown:
                return CurvedArrow(brush, thickness, tool == Tool.ArrowHalfOvalDown);
            case Tool.Line:
                return new LineVisual { Stroke = brush, Thickness = thickness, Dashed = LineDashedBox.IsChecked == true };
            case Tool.Rectangle:
                // Filled shapes use the stroke colour at the fill-opacity value: 0.25 becomes
                // alpha 64. Unfilled shapes get a transparent fill.
                return new Rectangle { Stroke = brush, StrokeThickness = thickness, RadiusX = 4, RadiusY = 4, Fill = ShapeFillBox.IsChecked == true ? WithOpacity(brush, FillOpacitySlider.Value) : Brushes.Transparent };
            case Tool.Ellipse:
                return new Ellipse { Stroke = brush, StrokeThickness = thickness, Fill = ShapeFillBox.IsChecked == true ? WithOpacity(brush, FillOpacitySlider.Value) : Brushes.Transparent };
            default:
                return new CalloutVisual { Stroke = brush, StrokeThickness = Math.Max(1, thickness / 2), Text = LocalizationService.T("Texto") };
        }
    }

    /// <summary>Flecha en media elipse (hacia arriba o hacia abajo) que se estira con el objeto.</summary>
    private Path CurvedArrow(Brush brush, double thickness, bool down)
    {
        // The path is drawn in a unit square that Stretch.Fill scales to the item, so the head is
        // a fraction of it: a slider value of 18 gives 0.45.
        double head = ArrowHeadSlider.Value / 40;
        var figure = new PathFigure { StartPoint = new Point(0, down ? 0 : 1) };
        // A half-ellipse from bottom-left to bottom-right bulging upward (clockwise), or from
        // top-left to top-right bulging downward. Radii of 0.5 by 1 make it span the whole box.
        figure.Segments.Add(new ArcSegment(new Point(1, down ? 0 : 1), new Size(0.5, 1), 0, false, down ? SweepDirection.Counterclockwise : SweepDirection.Clockwise, true));
        var tipY = down ? 0 : 1;
        // The head is a second open figure through the tip at (1, tipY). With head 0.45 pointing
        // up it runs (0.55, 0.55) → (1, 1) → (1.09, 0.46), slightly beyond x = 1, and that point
        // joins the bounds that get stretched.
        var headFigure = new PathFigure { StartPoint = new Point(1 - head, tipY + (down ? head : -head)) };
        headFigure.Segments.Add(new LineSegment(new Point(1, tipY), true));
        headFigure.Segments.Add(new LineSegment(new Point(1 + head * 0.2, tipY + (down ? head * 1.2 : -head * 1.2)), true));
        return new Path
        {
            Data = new PathGeometry(new[] { figure, headFigure }), Stretch = Stretch.Fill, Stroke = brush, StrokeThickness = thickness,
            StrokeLineJoin = PenLineJoin.Round, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, Fill = Brushes.Transparent
        };
    }

    /// <summary>
    /// Reads degrees from the selected direction tag. With no entry selected (a free angle), it
    /// keeps the primary item's rotation, or 0 when nothing is selected.
    /// </summary>
    private double ParseArrowDirection()
        => double.TryParse((ArrowDirectionBox.SelectedItem as ComboBoxItem)?.Tag?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var degrees)
            ? degrees
            : _selected?.RotationDegrees ?? 0;

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Keys typed into a TextBox are left alone, so shortcuts such as Delete or the arrow keys
        // don't interfere with editing.
        if (e.OriginalSource is TextBox) return;
        bool ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        bool shift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
        switch (e.Key)
        {
            case Key.Z when ctrl: Undo_Click(this, e); break;
            case Key.Y when ctrl: Redo_Click(this, e); break;
            case Key.C when ctrl: Copy_Click(this, e); break;
            case Key.S when ctrl: Save_Click(this, e); break;
            case Key.D when ctrl: DuplicateSelected_Click(this, e); break;
            case Key.Delete: DeleteCurrentSelection(); break;
            case Key.Escape:
                _tool = Tool.Select;
                UpdateToolModeVisuals();
                SelectItem(null);
                break;
            // Nudges use the large step when Shift is held. With no selection the guard fails, the
            // key reaches default, and the event stays unhandled. Example: step 1 and Left give dx
            // -1, dy 0.
            case Key.Left or Key.Right or Key.Up or Key.Down when _selectedItems.Count > 0 || _selected is not null:
                var step = shift ? App.Settings.Current.EditorNudgeLargeStep : App.Settings.Current.EditorNudgeStep;
                double dx = e.Key == Key.Left ? -step : e.Key == Key.Right ? step : 0;
                double dy = e.Key == Key.Up ? -step : e.Key == Key.Down ? step : 0;
                var targets = EditableSelection();
                // Falls back to the primary item when EditableSelection returns nothing, but only
                // if that item is unlocked.
                if (targets.Count == 0 && _selected is { IsLocked: false } one) targets.Add(one);
                ApplySelectionBounds(targets.ToDictionary(x => x, x => { var r = BoundsOf(x); return new Rect(r.X + dx, r.Y + dy, r.Width, r.Height); }), "Objeto desplazado.");
                break;
            default: return;
        }
        // Reached only by handled keys; default returns before this line.
        e.Handled = true;
    }
}
