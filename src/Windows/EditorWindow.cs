/*
 * Hosts the annotation editor for one captured bitmap and builds the annotation objects placed
 * over it. The constructor can add a frame, records where the unframed capture sits and sizes the
 * layered canvases to the image's pixel size. On load it restores the saved tool and zoom from
 * settings, and on close it writes them back. The color handlers all write into HexColorBox, which
 * SelectedBrush reads first, and they recolor the current selection when there is one.
 * CaptureVisualState and RestoreVisualState turn each kind of payload into a VisualState and back.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using ScreenShotPro.Controls;
using ScreenShotPro.Services;

namespace ScreenShotPro.Windows;

public partial class EditorWindow : Window
{
    /// <summary>
    /// Names are stored in settings as text and parsed back case-insensitively, so a renamed or
    /// removed member makes a saved value fail to parse and fall back to Select.
    /// </summary>
    private enum Tool { Select, Text, Memo, Arrow, ArrowHalfOval, ArrowHalfOvalDown, Line, Rectangle, Ellipse, Callout, Stamp, Step, Draw, Highlight }
    private Tool _tool = Tool.Select;
    private Polyline? _stroke;
    private Point _creationStart;
    private DesignerItem? _creationItem;
    private VisualState? _copiedStyle;
    private string? _copiedStyleFamily;
    private bool _syncingGroupMove;
    private readonly Stack<EditorAction> _undo = [];
    private readonly Stack<EditorAction> _redo = [];
    /// <summary>
    /// Keyed by item, so each designer contributes at most one starting state.
    /// </summary>
    private readonly Dictionary<DesignerItem, DesignerState> _interactionStart = [];
    private readonly HashSet<DesignerItem> _selectedItems = [];
    private BitmapSource _source;
    /// <summary>
    /// Pixel rectangle of the unframed capture inside _source. Without a frame it starts at 0,0.
    /// </summary>
    private Rect _configuredMarksArea;
    private DesignerItem? _selected;
    /// <summary>
    /// Starts at 1.
    /// </summary>
    private int _number = 1;
    private bool _syncingProperties;
    private bool _syncingLayers;
    public EditorWindow(BitmapSource source, bool insertConfiguredMarks = false)
    {
        InitializeComponent();
        // A frame is added only when the caller asks for configured marks and the AddFrame setting
        // is also on.
        var withFrame = insertConfiguredMarks && App.Settings.Current.AddFrame;
        var edited = withFrame ? WatermarkService.ApplyFrameOnly(source) : source;
        _source = edited;
        if (withFrame)
        {
            // Assumes the frame adds the same margin on each side. The width margin is reused for
            // the top, so a 800 px capture framed to 840 px gives offset 20 and the area Rect(20,
            // 20, 800, height). Max(0, …) keeps the offset from going negative if the edited image
            // is narrower.
            var offset = Math.Max(0, (edited.PixelWidth - source.PixelWidth) / 2.0);
            _configuredMarksArea = new Rect(offset, offset, source.PixelWidth, source.PixelHeight);
        }
        else
            _configuredMarksArea = new Rect(0, 0, source.PixelWidth, source.PixelHeight);
        BaseImage.Source = edited;
        // The canvases use the bitmap's pixel size rather than its DPI-scaled size, so object
        // coordinates are image pixels.
        ObjectCanvas.Width = GuideCanvas.Width = EditorSurface.Width = edited.PixelWidth;
        ObjectCanvas.Height = GuideCanvas.Height = EditorSurface.Height = edited.PixelHeight;
        Loaded += (_, _) =>
        {
            LocalizationService.Apply(this);
            var work = SystemParameters.WorkArea;
            MaxWidth = double.PositiveInfinity;
            MaxHeight = double.PositiveInfinity;
            // Only a normal (not maximized) window is resized. It fills the work area minus 12 px,
            // capped at 1460×880 and floored at the minimum size. A 1366×728 work area gives
            // 1354×716, and a 1920×1040 one gives 1460×880.
            if (WindowState == WindowState.Normal) { Width = Math.Min(1460, Math.Max(MinWidth, work.Width - 12)); Height = Math.Min(880, Math.Max(MinHeight, work.Height - 12)); }
            var s = App.Settings.Current;
            // An unknown or empty saved name fails TryParse and falls back to Select.
            _tool = s.EditorRememberLastTool && Enum.TryParse<Tool>(s.EditorLastTool, true, out var savedTool) ? savedTool : Tool.Select;
            // The saved zoom is clamped to the slider range, so an out-of-range stored value
            // cannot break the slider.
            ZoomSlider.Value = s.EditorRememberZoom ? Math.Clamp(s.EditorLastZoom, ZoomSlider.Minimum, ZoomSlider.Maximum) : 100;
            UpdateToolModeVisuals();
            SyncSelectedProperties();
            // Runs after the tool visuals and property sync, once the window is loaded.
            if (insertConfiguredMarks) InsertConfiguredMarks(false);
            // Queued on the dispatcher so the fit runs after this handler returns instead of in
            // the middle of it.
            if (s.EditorAutoFitOnOpen) Dispatcher.BeginInvoke(new Action(Fit_ClickSafe));
        };
        Closed += (_, _) =>
        {
            var s = App.Settings.Current;
            // With auto-fit on, the zoom is not stored, because opening the editor refits and
            // never reads it.
            if (s.EditorRememberZoom && !s.EditorAutoFitOnOpen) s.EditorLastZoom = ZoomSlider.Value;
            if (s.EditorRememberLastTool) s.EditorLastTool = _tool.ToString();
            // Failures to save settings are swallowed so closing the window never throws.
            try { App.Settings.Save(); } catch { }
        };
    }
    /// <summary>
    /// A parseable typed hex wins. A blank or invalid entry falls back to the ComboBox item's Tag,
    /// then to #EF4444. A fresh brush is built on each call, so objects do not share one instance.
    /// </summary>
    private Brush SelectedBrush()
    {
        var typed = HexColorBox?.Text?.Trim() ?? "";
        // An invalid typed value throws inside this try and is ignored, so control falls through
        // to the ComboBox color.
        try { if (!string.IsNullOrWhiteSpace(typed)) return new SolidColorBrush((Color)ColorConverter.ConvertFromString(typed)); } catch { }
        var hex = (ColorBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "#EF4444";
        return new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
    }
    private void KeepSelectionVisible() => RefreshSelectionVisuals();
    private void QuickColor_Click(object sender, RoutedEventArgs e)
    {
        // Only buttons whose Tag is a string take part. Other senders are ignored.
        if (sender is not Button { Tag: string hex }) return;
        // Writing the box is what makes the color current, since SelectedBrush reads the box
        // first.
        HexColorBox.Text = hex;
        if (_selected is not null) { ApplyColor_Click(sender, e); KeepSelectionVisible(); }
        else EditorStatus.Text = LocalizationService.T("Color preparado para el próximo objeto.");
    }
    private void ColorBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged can fire while InitializeComponent is still running, before HexColorBox
        // exists. The early return covers that case.
        if (HexColorBox is null) return;
        if (ColorBox.SelectedItem is ComboBoxItem item && item.Tag is not null)
            HexColorBox.Text = item.Tag.ToString();
    }
    private void UseHexColor_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The cast serves only as validation. Any exception here, including one from
            // ApplyColor_Click, shows the same invalid-HEX message.
            _ = (Color)ColorConverter.ConvertFromString(HexColorBox.Text.Trim());
            if (_selected is not null) ApplyColor_Click(sender, e);
            EditorStatus.Text = LocalizationService.T("Color HEX preparado/aplicado.");
        }
        catch { MessageBox.Show(LocalizationService.T("Introduce un color HEX válido, por ejemplo #EF4444."), LocalizationService.T("Editor"), MessageBoxButton.OK, MessageBoxImage.Information); }
    }
    private void PickEditorColor_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new ColorPickerWindow(HexColorBox.Text) { Owner = this };
        // A cancelled or closed dialog (false or null) leaves the color unchanged.
        if (dialog.ShowDialog() != true) return;
        HexColorBox.Text = dialog.SelectedHex;
        if (_selected is not null) ApplyColor_Click(sender, e);
        EditorStatus.Text = LocalizationService.T("Color seleccionado y aplicado.");
    }
    private void AddText_Click(object s, RoutedEventArgs e)
    {
        var dialog = new PromptWindow("Insertar texto", "Texto:", "", true) { Owner = this };
        if (dialog.ShowDialog() != true || string.IsNullOrWhiteSpace(dialog.Value)) return;
        var value = dialog.Value.Trim();
        Brush brush = SelectedBrush();
        var text = new TextBlock
        {
            Text = value, Foreground = brush, FontSize = 28, FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.None,
            VerticalAlignment = VerticalAlignment.Stretch, HorizontalAlignment = HorizontalAlignment.Stretch,
            TextAlignment = TextAlignment.Left
        };
        // Tag "Text" marks the payload kind. Its shape, a Border with a TextBlock child, is the
        // same as a memo's, so style capture and restore use the memo branch for it.
        var payload = new Border
        {
            Tag = "Text",
            Background = TextBackgroundBox.IsChecked == true ? new SolidColorBrush(Color.FromArgb(218, 255, 255, 255)) : Brushes.Transparent,
            BorderBrush = TextBorderBox.IsChecked == true ? brush : Brushes.Transparent,
            BorderThickness = TextBorderBox.IsChecked == true ? new Thickness(1) : new Thickness(0),
            CornerRadius = new CornerRadius(5), Padding = new Thickness(9, 6, 9, 6), Child = text
        };
        // Maximum box width: the surface width minus 60, kept between 220 and 720. Because of the
        // 220 floor, the 180 minimum in the clamp below never exceeds the maximum, so Math.Clamp
        // cannot throw.
        var width = Math.Min(720, Math.Max(220, EditorSurface.Width - 60));
        // The first measure finds the text's natural width. Short text measuring 100 px gives
        // itemWidth = clamp(130, 180, width) = 180.
        text.Measure(new Size(width - 24, double.PositiveInfinity));
        var itemWidth = Math.Clamp(text.DesiredSize.Width + 30, 180, width);
        // The second measure uses the final width minus 24, never below 120, so that
        // DesiredSize.Height reflects the real wrapping at that width.
        text.Measure(new Size(Math.Max(120, itemWidth - 24), double.PositiveInfinity));
        // Height is the text height plus 24, at least 58. The cap is 360, or the surface height
        // minus 60 when that is smaller, but never below 80.
        var itemHeight = Math.Clamp(text.DesiredSize.Height + 24, 58, Math.Min(360, Math.Max(80, EditorSurface.Height - 60)));
        AddDesigner(payload, 30, 30, itemWidth, itemHeight);
    }
    private void AddMemo_Click(object s, RoutedEventArgs e)
    {
        var dialog = new PromptWindow("Insertar memo", "Nota:", "", true) { Owner = this };
        if (dialog.ShowDialog() != true || string.IsNullOrWhiteSpace(dialog.Value)) return;
        var color = SelectedBrush();
        var text = new TextBlock
        {
            Text = dialog.Value.Trim(), Foreground = color, FontSize = 20, FontWeight = FontWeights.Normal,
            TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.None,
            VerticalAlignment = VerticalAlignment.Stretch, HorizontalAlignment = HorizontalAlignment.Stretch,
            TextAlignment = TextAlignment.Left
        };
        var memo = new Border
        {
            Tag = "Memo", Background = new SolidColorBrush(Color.FromArgb(236, 255, 247, 214)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(232, 190, 72)), BorderThickness = new Thickness(1.2),
            CornerRadius = new CornerRadius(8), Padding = new Thickness(14, 12, 14, 12), Child = text
        };
        // Memo width is 42% of the surface, kept between 300 and 440. A 1000 px surface gives 420,
        // and a 500 px surface gives 300.
        AddDesigner(memo, 45, 45, Math.Min(440, Math.Max(300, EditorSurface.Width * .42)), 190);
        EditorStatus.Text = LocalizationService.T("Memo insertado. Puedes hacerlo más grande, quitar el fondo, girarlo o editarlo desde el Inspector.");
    }
    /// <summary>
    /// CloneCurrentValue returns an independent, modifiable copy, so captured and restored styles
    /// never share (or mutate) a brush with the live element.
    /// </summary>
    private static Brush? CloneBrush(Brush? brush) => brush?.CloneCurrentValue();
    /// <summary>
    /// The first matching case wins. A Border with a TextBlock child must be tested before the
    /// plain Border case. Any unmatched payload yields an empty state with no brushes and zero
    /// sizes.
    /// </summary>
    private static VisualState CaptureVisualState(UIElement payload)
    {
        switch (payload)
        {
            case TextBlock text:
                return new VisualState(CloneBrush(text.Foreground), null, 0, false, false, text.FontSize, text.FontFamily, text.FontWeight, text.FontStyle, null, text.TextAlignment, 0, null, null);
            case ArrowVisual arrow:
                return new VisualState(CloneBrush(arrow.Stroke), null, arrow.Thickness, arrow.Dashed, arrow.DoubleHead, 0, null, FontWeights.Normal, FontStyles.Normal, null, null, arrow.HeadSize, arrow.HeadStyle, arrow.AnimationStyle);
            case LineVisual line:
                return new VisualState(CloneBrush(line.Stroke), null, line.Thickness, line.Dashed, false, 0, null, FontWeights.Normal, FontStyles.Normal, null, null, 0, null, null);
            case Shape shape:
                return new VisualState(CloneBrush(shape.Stroke), CloneBrush(shape.Fill), shape.StrokeThickness, false, false, 0, null, FontWeights.Normal, FontStyles.Normal, null, null, 0, null, null);
            case Border { Child: TextBlock memoText } memo:
                // For Border-with-text payloads, the background goes in the first brush slot and
                // the text color in the second. RestoreVisualState reads them back in the same
                // slots.
                return new VisualState(CloneBrush(memo.Background), CloneBrush(memoText.Foreground), memo.BorderThickness.Left, false, false, memoText.FontSize, memoText.FontFamily, memoText.FontWeight, memoText.FontStyle, CloneBrush(memo.BorderBrush), memoText.TextAlignment, 0, null, null);
            case Border border:
                // The border brush is stored twice, and restore takes it from the second slot
                // (Fill).
                return new VisualState(CloneBrush(border.Background), CloneBrush(border.BorderBrush), border.BorderThickness.Left, false, false, 0, null, FontWeights.Normal, FontStyles.Normal, CloneBrush(border.BorderBrush), null, 0, null, null);
            case CalloutVisual callout:
                return new VisualState(CloneBrush(callout.Stroke), CloneBrush(callout.Fill), callout.StrokeThickness, false, false, callout.FontSize, callout.FontFamily, callout.FontWeight, callout.FontStyle, null, null, 0, null, null);
            // Matches only when the grid holds both an Ellipse and a TextBlock. Otherwise the
            // default empty state is returned.
            case Grid stamp when stamp.Children.OfType<Ellipse>().FirstOrDefault() is { } circle && stamp.Children.OfType<TextBlock>().FirstOrDefault() is { } number:
                return new VisualState(CloneBrush(circle.Fill), CloneBrush(number.Foreground), circle.StrokeThickness, false, false, number.FontSize, number.FontFamily, number.FontWeight, number.FontStyle, null, null, 0, null, null);
            default:
                return new VisualState(null, null, 0, false, false, 0, null, FontWeights.Normal, FontStyles.Normal, null, null, 0, null, null);
        }
    }
    /// <summary>
    /// Null brushes, zero sizes and blank arrow strings leave the current value alone. Weight,
    /// style, thickness and the dash flags are always overwritten. A payload matching no case is
    /// left unchanged.
    /// </summary>
    private static void RestoreVisualState(UIElement payload, VisualState state)
    {
        switch (payload)
        {
            case TextBlock text:
                if (state.Primary is not null) text.Foreground = CloneBrush(state.Primary);
                if (state.FontSize > 0) text.FontSize = state.FontSize;
                if (state.FontFamily is not null) text.FontFamily = state.FontFamily;
                text.FontWeight = state.FontWeight;
                text.FontStyle = state.FontStyle;
                if (state.Alignment is { } align) text.TextAlignment = align;
                break;
            case ArrowVisual arrow:
                if (state.Primary is not null) arrow.Stroke = CloneBrush(state.Primary);
                arrow.Thickness = state.Thickness;
                arrow.Dashed = state.Dashed;
                arrow.DoubleHead = state.DoubleHead;
                if (state.ArrowHeadSize > 0) arrow.HeadSize = state.ArrowHeadSize;
                if (!string.IsNullOrWhiteSpace(state.ArrowHeadStyle)) arrow.HeadStyle = state.ArrowHeadStyle;
                if (!string.IsNullOrWhiteSpace(state.ArrowAnimationStyle)) arrow.AnimationStyle = state.ArrowAnimationStyle;
                arrow.InvalidateVisual();
                break;
            case LineVisual line:
                if (state.Primary is not null) line.Stroke = CloneBrush(state.Primary);
                line.Thickness = state.Thickness;
                line.Dashed = state.Dashed;
                line.InvalidateVisual();
                break;
            case Shape shape:
                if (state.Primary is not null) shape.Stroke = CloneBrush(state.Primary);
                // A null Fill becomes Transparent rather than clearing the property.
                shape.Fill = CloneBrush(state.Fill) ?? Brushes.Transparent;
                shape.StrokeThickness = state.Thickness;
                break;
            case Border { Child: TextBlock memoText } memo:
                // The background is always replaced, so a state captured from an element with no
                // background gives a transparent one.
                memo.Background = CloneBrush(state.Primary) ?? Brushes.Transparent;
                if (state.BorderBrush is not null) memo.BorderBrush = CloneBrush(state.BorderBrush);
                if (state.Fill is not null) memoText.Foreground = CloneBrush(state.Fill);
                if (state.FontSize > 0) memoText.FontSize = state.FontSize;
                if (state.FontFamily is not null) memoText.FontFamily = state.FontFamily;
                memoText.FontWeight = state.FontWeight;
                memoText.FontStyle = state.FontStyle;
                if (state.Alignment is { } memoAlign) memoText.TextAlignment = memoAlign;
                break;
            case Border border:
                border.Background = CloneBrush(state.Primary) ?? Brushes.Transparent;
                border.BorderBrush = CloneBrush(state.Fill);
                border.BorderThickness = new Thickness(state.Thickness);
                break;
            case CalloutVisual callout:
                if (state.Primary is not null) callout.Stroke = CloneBrush(state.Primary);
                // A missing fill defaults to white, not transparent, for callouts.
                callout.Fill = CloneBrush(state.Fill) ?? Brushes.White;
                callout.StrokeThickness = state.Thickness;
                if (state.FontSize > 0) callout.FontSize = state.FontSize;
                if (state.FontFamily is not null) callout.FontFamily = state.FontFamily;
                callout.FontWeight = state.FontWeight;
                callout.FontStyle = state.FontStyle;
                callout.InvalidateVisual();
                break;
            // Unlike capture, any Grid matches here. A missing circle or number is simply skipped.
            case Grid stamp:
                var circle = stamp.Children.OfType<Ellipse>().FirstOrDefault();
                if (circle is not null && state.Primary is not null)
                    circle.Fill = CloneBrush(state.Primary);
                var number = stamp.Children.OfType<TextBlock>().FirstOrDefault();
                if (number is not null)
                {
                    if (state.Fill is not null) number.Foreground = CloneBrush(state.Fill);
                    if (state.FontSize > 0) number.FontSize = state.FontSize;
                    if (state.FontFamily is not null) number.FontFamily = state.FontFamily;
                    number.FontWeight = state.FontWeight;
                    number.FontStyle = state.FontStyle;
                }
                break;
        }
    }
}
