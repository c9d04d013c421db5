using System.Windows;
using System.Windows.Controls;
using WpfImage = System.Windows.Controls.Image;
using WpfVisibility = System.Windows.Visibility;
using WpfWindow = System.Windows.Window;

namespace ScreenShotPro.Windows;

public partial class EditorWindow : WpfWindow
{
    private static string? GetPayloadText(System.Windows.UIElement payload) =>
        payload switch { System.Windows.Controls.TextBlock t => t.Text, System.Windows.Controls.Border b when b.Child is System.Windows.Controls.TextBlock t => t.Text, System.Windows.Controls.Border b when string.Equals(b.Tag?.ToString(), "Checkbox", StringComparison.OrdinalIgnoreCase) && b.Child is Grid checkboxGrid => checkboxGrid.Children.OfType<System.Windows.Controls.TextBlock>().FirstOrDefault(x => string.Equals(x.Tag?.ToString(), "CheckboxLabel", StringComparison.OrdinalIgnoreCase))?.Text, System.Windows.Controls.Grid g => g.Children.OfType<System.Windows.Controls.TextBlock>().FirstOrDefault()?.Text, ScreenShotPro.Controls.CalloutVisual c => c.Text, _ => null };

    private static void SetPayloadText(System.Windows.UIElement payload, string text)
    {
        switch (payload)
        {
            case System.Windows.Controls.TextBlock t: t.Text = text; break;
            case System.Windows.Controls.Border b when b.Child is System.Windows.Controls.TextBlock t: t.Text = text; break;
            case System.Windows.Controls.Border b when string.Equals(b.Tag?.ToString(), "Checkbox", StringComparison.OrdinalIgnoreCase) && b.Child is Grid checkboxGrid && checkboxGrid.Children.OfType<System.Windows.Controls.TextBlock>().FirstOrDefault(x => string.Equals(x.Tag?.ToString(), "CheckboxLabel", StringComparison.OrdinalIgnoreCase)) is { } checkboxLabel: checkboxLabel.Text = text; break;
            case System.Windows.Controls.Grid g when g.Children.OfType<System.Windows.Controls.TextBlock>().FirstOrDefault() is { } labelText: labelText.Text = text; break;
            case ScreenShotPro.Controls.CalloutVisual c: c.Text = text; c.InvalidateVisual(); break;
        }
    }

    private System.Windows.UIElement? ClonePayload(System.Windows.UIElement payload)
    {
        switch (payload)
        {
            case System.Windows.Controls.TextBlock t:
                return new System.Windows.Controls.TextBlock { Text = t.Text, Foreground = t.Foreground, Background = t.Background, FontSize = t.FontSize, FontWeight = t.FontWeight, FontStyle = t.FontStyle, TextWrapping = t.TextWrapping, Margin = t.Margin, TextAlignment = t.TextAlignment };
            case ScreenShotPro.Controls.ArrowVisual a:
                return new ScreenShotPro.Controls.ArrowVisual { Stroke = a.Stroke, Thickness = a.Thickness, DoubleHead = a.DoubleHead, Dashed = a.Dashed, HeadSize = a.HeadSize, HeadStyle = a.HeadStyle, AnimationStyle = a.AnimationStyle };
            case ScreenShotPro.Controls.LineVisual l:
                return new ScreenShotPro.Controls.LineVisual { Stroke = l.Stroke, Thickness = l.Thickness, Dashed = l.Dashed };
            case ScreenShotPro.Controls.CalloutVisual c:
                return new ScreenShotPro.Controls.CalloutVisual { Text = c.Text, Fill = c.Fill, Stroke = c.Stroke, TextBrush = c.TextBrush, StrokeThickness = c.StrokeThickness, FontSize = c.FontSize, FontFamily = c.FontFamily, FontWeight = c.FontWeight, FontStyle = c.FontStyle };
            case System.Windows.Shapes.Rectangle r:
                return new System.Windows.Shapes.Rectangle { Stroke = r.Stroke, StrokeThickness = r.StrokeThickness, Fill = r.Fill, Margin = r.Margin, RadiusX = r.RadiusX, RadiusY = r.RadiusY };
            case System.Windows.Shapes.Ellipse e:
                return new System.Windows.Shapes.Ellipse { Stroke = e.Stroke, StrokeThickness = e.StrokeThickness, Fill = e.Fill, Margin = e.Margin };
            case System.Windows.Controls.Border b when string.Equals(b.Tag?.ToString(), "Checkbox", StringComparison.OrdinalIgnoreCase) && b.Child is Grid checkboxGrid:
            {
                var cloneGrid = new Grid { Margin = checkboxGrid.Margin };
                foreach (var column in checkboxGrid.ColumnDefinitions) cloneGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = column.Width });
                var original = checkboxGrid.Children.OfType<System.Windows.Controls.Border>().FirstOrDefault();
                var label = checkboxGrid.Children.OfType<System.Windows.Controls.TextBlock>().FirstOrDefault(x => string.Equals(x.Tag?.ToString(), "CheckboxLabel", StringComparison.OrdinalIgnoreCase));
                if (original is { })
                {
                    var checkboxChecked = original.Tag is true;
                    var checkboxMark = original.Child as System.Windows.Controls.TextBlock;
                    var cloneCheckbox = new System.Windows.Controls.Border { Width = original.Width, Height = original.Height, CornerRadius = original.CornerRadius, BorderThickness = original.BorderThickness, BorderBrush = original.BorderBrush, Background = original.Background, Margin = original.Margin, VerticalAlignment = original.VerticalAlignment, Tag = checkboxChecked, Child = new System.Windows.Controls.TextBlock { Text = checkboxMark?.Text ?? "✓", Foreground = checkboxMark?.Foreground ?? System.Windows.Media.Brushes.White, FontSize = checkboxMark?.FontSize ?? 18, FontWeight = checkboxMark?.FontWeight ?? FontWeights.Bold, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center, Visibility = checkboxChecked ? WpfVisibility.Visible : WpfVisibility.Collapsed, Tag = "CheckboxMark" } };
                    Grid.SetColumn(cloneCheckbox, 0);
                    cloneGrid.Children.Add(cloneCheckbox);
                }
                if (label is { })
                {
                    var cloneLabel = new System.Windows.Controls.TextBlock { Text = label.Text, Foreground = label.Foreground, FontSize = label.FontSize, FontWeight = label.FontWeight, FontStyle = label.FontStyle, FontFamily = label.FontFamily, TextWrapping = label.TextWrapping, VerticalAlignment = label.VerticalAlignment, Tag = "CheckboxLabel", TextDecorations = label.TextDecorations };
                    Grid.SetColumn(cloneLabel, 1);
                    cloneGrid.Children.Add(cloneLabel);
                }
                return new System.Windows.Controls.Border { Tag = "Checkbox", Child = cloneGrid, Background = b.Background, BorderBrush = b.BorderBrush, BorderThickness = b.BorderThickness, CornerRadius = b.CornerRadius, Padding = b.Padding };
            }
            case System.Windows.Controls.Border b when b.Child is System.Windows.Controls.TextBlock t:
                return new System.Windows.Controls.Border { Tag = b.Tag, Child = new System.Windows.Controls.TextBlock { Text = t.Text, Foreground = t.Foreground, FontSize = t.FontSize, FontWeight = t.FontWeight, FontStyle = t.FontStyle, TextWrapping = t.TextWrapping, HorizontalAlignment = t.HorizontalAlignment, VerticalAlignment = t.VerticalAlignment, TextAlignment = t.TextAlignment }, Background = b.Background, BorderBrush = b.BorderBrush, BorderThickness = b.BorderThickness, CornerRadius = b.CornerRadius, Padding = b.Padding, Opacity = b.Opacity };
            case System.Windows.Controls.Grid g:
            {
                var cloneBadge = new System.Windows.Controls.Grid();
                var badgeEllipse = g.Children.OfType<System.Windows.Shapes.Ellipse>().FirstOrDefault();
                var badgeText = g.Children.OfType<System.Windows.Controls.TextBlock>().FirstOrDefault();
                if (badgeEllipse is { })
                    cloneBadge.Children.Add(new System.Windows.Shapes.Ellipse { Fill = badgeEllipse.Fill, Stroke = badgeEllipse.Stroke, StrokeThickness = badgeEllipse.StrokeThickness });
                if (badgeText is { })
                    cloneBadge.Children.Add(new System.Windows.Controls.TextBlock { Text = badgeText.Text, Foreground = badgeText.Foreground, FontWeight = badgeText.FontWeight, FontSize = badgeText.FontSize, HorizontalAlignment = badgeText.HorizontalAlignment, VerticalAlignment = badgeText.VerticalAlignment });
                return cloneBadge;
            }
            case System.Windows.Controls.Image image:
            {
                var cloneImage = new WpfImage { Source = image.Source, Stretch = image.Stretch, Opacity = image.Opacity };
                System.Windows.Media.RenderOptions.SetBitmapScalingMode(cloneImage, System.Windows.Media.RenderOptions.GetBitmapScalingMode(image));
                if (image.Effect is System.Windows.Media.Effects.BlurEffect blur)
                    cloneImage.Effect = new System.Windows.Media.Effects.BlurEffect { Radius = blur.Radius, KernelType = blur.KernelType, RenderingBias = blur.RenderingBias };
                return cloneImage;
            }
            default:
                return null;
        }
    }

    private void DuplicateSelected_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_selected is null) return;
        var clone = ClonePayload(_selected.Payload);
        if (clone is null) { EditorStatus.Text = ScreenShotPro.Services.LocalizationService.T("Este tipo de objeto no se puede duplicar todavía."); return; }
        var r = BoundsOf(_selected);
        var designerItem = CreateDesigner(clone, Math.Min(Math.Max(0, EditorSurface.Width - r.Width), r.X + 18), Math.Min(Math.Max(0, EditorSurface.Height - r.Height), r.Y + 18), r.Width, r.Height);
        designerItem.Opacity = _selected.Opacity; designerItem.SetRotation(_selected.RotationDegrees);
        if (_selected.IsLocked) designerItem.SetLocked(true);
        RefreshLayers(); SyncSelectedProperties();
        EditorStatus.Text = ScreenShotPro.Services.LocalizationService.T("Objeto duplicado.");
    }

    private List<ScreenShotPro.Controls.DesignerItem> EditableSelection() =>
        _selectedItems.Where(x => ObjectCanvas.Children.Contains(x) && !x.IsLocked).ToList();

    private void GroupSelected_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var items = EditableSelection();
        if (items.Count < 2)
        {
            EditorStatus.Text = ScreenShotPro.Services.LocalizationService.T("Selecciona al menos dos objetos con Ctrl+clic para agruparlos.");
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
        EditorStatus.Text = ScreenShotPro.Services.LocalizationService.F("Grupo creado con {0} objetos. Al mover uno se desplaza el grupo.", items.Count);
        RefreshLayers();
    }

    private void UngroupSelected_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var groups = _selectedItems.Where(x => x.GroupId is not null).Select(x => x.GroupId!.Value).Distinct().ToHashSet();
        if (groups.Count == 0)
        {
            EditorStatus.Text = ScreenShotPro.Services.LocalizationService.T("La selección no pertenece a ningún grupo.");
            return;
        }
        var items = ObjectCanvas.Children.OfType<ScreenShotPro.Controls.DesignerItem>().Where(x => x.GroupId is { } g && groups.Contains(g)).ToList();
        var before = items.ToDictionary(x => x, x => x.GroupId);
        foreach (var item in items) item.GroupId = null;
        PushAction(() => { foreach (var pair in before) pair.Key.GroupId = pair.Value; }, () => { foreach (var item in items) item.GroupId = null; });
        EditorStatus.Text = ScreenShotPro.Services.LocalizationService.F("{0} objeto(s) desagrupados.", items.Count);
        RefreshLayers();
    }

    private void ApplySelectionBounds(IReadOnlyDictionary<ScreenShotPro.Controls.DesignerItem, System.Windows.Rect> targets, string status)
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
        EditorStatus.Text = ScreenShotPro.Services.LocalizationService.T(status);
    }

    private void AlignSelectionLeft_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var items = EditableSelection();
        if (items.Count < 2) return;
        var target = items.Min(i => BoundsOf(i).Left);
        ApplySelectionBounds(items.ToDictionary(i => i, i => { var r = BoundsOf(i); return new System.Windows.Rect(target, r.Y, r.Width, r.Height); }), "Selección alineada a la izquierda.");
    }

    private void AlignSelectionRight_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var items = EditableSelection();
        if (items.Count < 2) return;
        var target = items.Max(i => BoundsOf(i).Right);
        ApplySelectionBounds(items.ToDictionary(i => i, i => { var r = BoundsOf(i); return new System.Windows.Rect(target - r.Width, r.Y, r.Width, r.Height); }), "Selección alineada a la derecha.");
    }
}
