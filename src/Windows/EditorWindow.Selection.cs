using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using ScreenShotPro.Controls;
using ScreenShotPro.Services;

namespace ScreenShotPro.Windows;

public partial class EditorWindow : Window
{
    private static string? GetPayloadText(UIElement payload) =>
        payload switch { TextBlock t => t.Text, Border b when b.Child is TextBlock t => t.Text, Border b when string.Equals(b.Tag?.ToString(), "Checkbox", StringComparison.OrdinalIgnoreCase) && b.Child is Grid checkboxGrid => checkboxGrid.Children.OfType<TextBlock>().FirstOrDefault(x => string.Equals(x.Tag?.ToString(), "CheckboxLabel", StringComparison.OrdinalIgnoreCase))?.Text, Grid g => g.Children.OfType<TextBlock>().FirstOrDefault()?.Text, CalloutVisual c => c.Text, _ => null };

    private static void SetPayloadText(UIElement payload, string text)
    {
        switch (payload)
        {
            case TextBlock t: t.Text = text; break;
            case Border b when b.Child is TextBlock t: t.Text = text; break;
            case Border b when string.Equals(b.Tag?.ToString(), "Checkbox", StringComparison.OrdinalIgnoreCase) && b.Child is Grid checkboxGrid && checkboxGrid.Children.OfType<TextBlock>().FirstOrDefault(x => string.Equals(x.Tag?.ToString(), "CheckboxLabel", StringComparison.OrdinalIgnoreCase)) is { } checkboxLabel: checkboxLabel.Text = text; break;
            case Grid g when g.Children.OfType<TextBlock>().FirstOrDefault() is { } labelText: labelText.Text = text; break;
            case CalloutVisual c: c.Text = text; c.InvalidateVisual(); break;
        }
    }

    private UIElement? ClonePayload(UIElement payload)
    {
        switch (payload)
        {
            case TextBlock t:
                return new TextBlock { Text = t.Text, Foreground = t.Foreground, Background = t.Background, FontSize = t.FontSize, FontWeight = t.FontWeight, FontStyle = t.FontStyle, TextWrapping = t.TextWrapping, Margin = t.Margin, TextAlignment = t.TextAlignment };
            case ArrowVisual a:
                return new ArrowVisual { Stroke = a.Stroke, Thickness = a.Thickness, DoubleHead = a.DoubleHead, Dashed = a.Dashed, HeadSize = a.HeadSize, HeadStyle = a.HeadStyle, AnimationStyle = a.AnimationStyle };
            case LineVisual l:
                return new LineVisual { Stroke = l.Stroke, Thickness = l.Thickness, Dashed = l.Dashed };
            case CalloutVisual c:
                return new CalloutVisual { Text = c.Text, Fill = c.Fill, Stroke = c.Stroke, TextBrush = c.TextBrush, StrokeThickness = c.StrokeThickness, FontSize = c.FontSize, FontFamily = c.FontFamily, FontWeight = c.FontWeight, FontStyle = c.FontStyle };
            case Rectangle r:
                return new Rectangle { Stroke = r.Stroke, StrokeThickness = r.StrokeThickness, Fill = r.Fill, Margin = r.Margin, RadiusX = r.RadiusX, RadiusY = r.RadiusY };
            case Ellipse e:
                return new Ellipse { Stroke = e.Stroke, StrokeThickness = e.StrokeThickness, Fill = e.Fill, Margin = e.Margin };
            case Border b when string.Equals(b.Tag?.ToString(), "Checkbox", StringComparison.OrdinalIgnoreCase) && b.Child is Grid checkboxGrid:
            {
                var cloneGrid = new Grid { Margin = checkboxGrid.Margin };
                foreach (var column in checkboxGrid.ColumnDefinitions) cloneGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = column.Width });
                var original = checkboxGrid.Children.OfType<Border>().FirstOrDefault();
                var label = checkboxGrid.Children.OfType<TextBlock>().FirstOrDefault(x => string.Equals(x.Tag?.ToString(), "CheckboxLabel", StringComparison.OrdinalIgnoreCase));
                if (original is { })
                {
                    var checkboxChecked = original.Tag is true;
                    var checkboxMark = original.Child as TextBlock;
                    var cloneCheckbox = new Border { Width = original.Width, Height = original.Height, CornerRadius = original.CornerRadius, BorderThickness = original.BorderThickness, BorderBrush = original.BorderBrush, Background = original.Background, Margin = original.Margin, VerticalAlignment = original.VerticalAlignment, Tag = checkboxChecked, Child = new TextBlock { Text = checkboxMark?.Text ?? "✓", Foreground = checkboxMark?.Foreground ?? Brushes.White, FontSize = checkboxMark?.FontSize ?? 18, FontWeight = checkboxMark?.FontWeight ?? FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Visibility = checkboxChecked ? Visibility.Visible : Visibility.Collapsed, Tag = "CheckboxMark" } };
                    Grid.SetColumn(cloneCheckbox, 0);
                    cloneGrid.Children.Add(cloneCheckbox);
                }
                if (label is { })
                {
                    var cloneLabel = new TextBlock { Text = label.Text, Foreground = label.Foreground, FontSize = label.FontSize, FontWeight = label.FontWeight, FontStyle = label.FontStyle, FontFamily = label.FontFamily, TextWrapping = label.TextWrapping, VerticalAlignment = label.VerticalAlignment, Tag = "CheckboxLabel", TextDecorations = label.TextDecorations };
                    Grid.SetColumn(cloneLabel, 1);
                    cloneGrid.Children.Add(cloneLabel);
                }
                return new Border { Tag = "Checkbox", Child = cloneGrid, Background = b.Background, BorderBrush = b.BorderBrush, BorderThickness = b.BorderThickness, CornerRadius = b.CornerRadius, Padding = b.Padding };
            }
            case Border b when b.Child is TextBlock t:
                return new Border { Tag = b.Tag, Child = new TextBlock { Text = t.Text, Foreground = t.Foreground, FontSize = t.FontSize, FontWeight = t.FontWeight, FontStyle = t.FontStyle, TextWrapping = t.TextWrapping, HorizontalAlignment = t.HorizontalAlignment, VerticalAlignment = t.VerticalAlignment, TextAlignment = t.TextAlignment }, Background = b.Background, BorderBrush = b.BorderBrush, BorderThickness = b.BorderThickness, CornerRadius = b.CornerRadius, Padding = b.Padding, Opacity = b.Opacity };
            case Grid g:
            {
                var cloneBadge = new Grid();
                var badgeEllipse = g.Children.OfType<Ellipse>().FirstOrDefault();
                var badgeText = g.Children.OfType<TextBlock>().FirstOrDefault();
                if (badgeEllipse is { })
                    cloneBadge.Children.Add(new Ellipse { Fill = badgeEllipse.Fill, Stroke = badgeEllipse.Stroke, StrokeThickness = badgeEllipse.StrokeThickness });
                if (badgeText is { })
                    cloneBadge.Children.Add(new TextBlock { Text = badgeText.Text, Foreground = badgeText.Foreground, FontWeight = badgeText.FontWeight, FontSize = badgeText.FontSize, HorizontalAlignment = badgeText.HorizontalAlignment, VerticalAlignment = badgeText.VerticalAlignment });
                return cloneBadge;
            }
            case Image image:
            {
                var cloneImage = new Image { Source = image.Source, Stretch = image.Stretch, Opacity = image.Opacity };
                    RenderOptions.SetBitmapScalingMode(cloneImage, RenderOptions.GetBitmapScalingMode(image));
                if (image.Effect is BlurEffect blur)
                    cloneImage.Effect = new BlurEffect { Radius = blur.Radius, KernelType = blur.KernelType, RenderingBias = blur.RenderingBias };
                return cloneImage;
            }
            default:
                return null;
        }
    }

    private void DuplicateSelected_Click(object sender, RoutedEventArgs e)
    {
        if (_selected is null) return;
        var clone = ClonePayload(_selected.Payload);
        if (clone is null) { EditorStatus.Text = LocalizationService.T("Este tipo de objeto no se puede duplicar todavía."); return; }
        var r = BoundsOf(_selected);
        var designerItem = CreateDesigner(clone, Math.Min(Math.Max(0, EditorSurface.Width - r.Width), r.X + 18), Math.Min(Math.Max(0, EditorSurface.Height - r.Height), r.Y + 18), r.Width, r.Height);
        designerItem.Opacity = _selected.Opacity; designerItem.SetRotation(_selected.RotationDegrees);
        if (_selected.IsLocked) designerItem.SetLocked(true);
        RefreshLayers(); SyncSelectedProperties();
        EditorStatus.Text = LocalizationService.T("Objeto duplicado.");
    }

    private List<DesignerItem> EditableSelection() =>
        _selectedItems.Where(x => ObjectCanvas.Children.Contains(x) && !x.IsLocked).ToList();

    private void GroupSelected_Click(object sender, RoutedEventArgs e)
    {
        var items = EditableSelection();
        if (items.Count < 2)
        {
            EditorStatus.Text = LocalizationService.T("Selecciona al menos dos objetos con Ctrl+clic para agruparlos.");
            return;
        }
        var before = items.ToDictionary(x => x, x => x.GroupId);
        var groupId = Guid.NewGuid();
        foreach (var item in items) item.GroupId = groupId;
        PushAction(() =>
        {
            foreach (var pair in before) pair.Key.GroupId = pair.Value;
            RefreshSelectionVisuals();
        }, () =>
        {
            foreach (var item in items) item.GroupId = groupId;
            RefreshSelectionVisuals();
        });
        EditorStatus.Text = LocalizationService.F("Grupo creado con {0} objetos. Al mover uno se desplaza el grupo.", items.Count);
        RefreshLayers();
    }

    private void UngroupSelected_Click(object sender, RoutedEventArgs e)
    {
        var groups = _selectedItems.Where(x => x.GroupId is not null).Select(x => x.GroupId!.Value).Distinct().ToHashSet();
        if (groups.Count == 0)
        {
            EditorStatus.Text = LocalizationService.T("La selección no pertenece a ningún grupo.");
            return;
        }
        var items = ObjectCanvas.Children.OfType<DesignerItem>().Where(x => x.GroupId is { } g && groups.Contains(g)).ToList();
        var before = items.ToDictionary(x => x, x => x.GroupId);
        foreach (var item in items) item.GroupId = null;
        PushAction(() => { foreach (var pair in before) pair.Key.GroupId = pair.Value; }, () => { foreach (var item in items) item.GroupId = null; });
        EditorStatus.Text = LocalizationService.F("{0} objeto(s) desagrupados.", items.Count);
        RefreshLayers();
    }

    private void ApplySelectionBounds(IReadOnlyDictionary<DesignerItem, Rect> targets, string status)
    {
        if (targets.Count == 0) return;
        var before = targets.Keys.ToDictionary(x => x, BoundsOf);
        _syncingGroupMove = true;
        try { foreach (var pair in targets) ApplyBoundsRaw(pair.Key, pair.Value); }
        finally { _syncingGroupMove = false; }
        var after = targets.Keys.ToDictionary(x => x, BoundsOf);
        PushAction(() => { _syncingGroupMove = true; try { foreach (var pair in before) ApplyBoundsRaw(pair.Key, pair.Value); } finally { _syncingGroupMove = false; } RefreshSelectionVisuals(); },
            () => { _syncingGroupMove = true; try { foreach (var pair in after) ApplyBoundsRaw(pair.Key, pair.Value); } finally { _syncingGroupMove = false; } RefreshSelectionVisuals(); });
        RefreshSelectionVisuals();
        SyncSelectedProperties();
        EditorStatus.Text = LocalizationService.T(status);
    }

    private void AlignSelectionLeft_Click(object sender, RoutedEventArgs e)
    {
        var items = EditableSelection();
        if (items.Count < 2) return;
        var target = items.Min(i => BoundsOf(i).Left);
        ApplySelectionBounds(items.ToDictionary(i => i, i => { var r = BoundsOf(i); return new Rect(target, r.Y, r.Width, r.Height); }), "Selección alineada a la izquierda.");
    }

    private void AlignSelectionRight_Click(object sender, RoutedEventArgs e)
    {
        var items = EditableSelection();
        if (items.Count < 2) return;
        var target = items.Max(i => BoundsOf(i).Right);
        ApplySelectionBounds(items.ToDictionary(i => i, i => { var r = BoundsOf(i); return new Rect(target - r.Width, r.Y, r.Width, r.Height); }), "Selección alineada a la derecha.");
    }
}
