/*
 * Lets the user pick a rectangle on a bitmap shown at its pixel size and returns that region as a
 * new bitmap. Mouse drags, the move, corner and edge thumbs, the typed X/Y/width/height fields and
 * the arrow keys each build a candidate Rect and pass it to SetRect. SetRect clamps it to the
 * canvas, stores it in _selection and redraws the frame, dim strips, size badge and fields. A
 * ratio picked in the combo box limits the drag, corner, edge and typed paths until it is set back
 * to free. Crop (button or Enter) rounds _selection to whole pixels, stores the cut in Result and
 * closes with DialogResult true; Escape and Cancel close with false.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using ScreenShotPro.Services;

namespace ScreenShotPro.Windows;

public partial class CropWindow : Window
{
    private readonly BitmapSource _source;
    private Point _start;
    private bool _dragging;
    /// <summary>
    /// Current selection in Root coordinates. Because Root is sized to PixelWidth × PixelHeight,
    /// these numbers are used directly as source pixel coordinates when cropping.
    /// </summary>
    private Rect _selection;
    /// <summary>
    /// Width divided by height, or null for a free selection. It only shapes later edits, not the
    /// selection already on screen.
    /// </summary>
    private double? _aspectRatio;
    /// <summary>
    /// Re-entry guard for UpdateExactFields: while it is true, further calls return without writing
    /// the boxes.
    /// </summary>
    private bool _syncFields;
    /// <summary>
    /// Assigned only in Crop_Click, so it holds a bitmap only after the dialog closed with
    /// DialogResult true.
    /// </summary>
    public BitmapSource Result { get; private set; } = null!;

    public CropWindow(BitmapSource source)
    {
        InitializeComponent(); _source = source;
        SourceImage.Source = source;
        // Sizing Root and the image to the pixel dimensions gives a 1:1 mapping between canvas
        // coordinates and source pixels.
        Root.Width = SourceImage.Width = source.PixelWidth;
        Root.Height = SourceImage.Height = source.PixelHeight;
        // Starts with the whole image selected; initial=true leaves the status text as it is.
        Loaded += (_, _) => FullImageSelection(true);
    }
    private void Root_Down(object s, MouseButtonEventArgs e)
    {
        // Presses on a Button, or where FindAncestor<Thumb> returns a result, are left to those
        // controls so handle drags don't start a new selection.
        if (e.OriginalSource is Button || FindAncestor<Thumb>(e.OriginalSource as DependencyObject) != null) return;
        var p = Clamp(e.GetPosition(Root));
        // A press inside the current selection starts no new drag; moving is done through
        // MoveThumb, which covers the selection.
        if (HasSelection() && _selection.Contains(p)) return;
        // Capturing the mouse keeps Move and Up events coming when the pointer leaves Root. The
        // selection starts as a zero-size rect, which HasSelection treats as empty.
        _start = p; _dragging = true; HideHandles(); Root.CaptureMouse(); SetRect(new Rect(_start, _start)); e.Handled = true;
    }
    private void Root_Move(object s, MouseEventArgs e)
    {
        if (!_dragging) return;
        SetRect(BuildDragRect(_start, Clamp(e.GetPosition(Root))));
    }
    private void Root_Up(object s, MouseButtonEventArgs e)
    {
        if (!_dragging) return; _dragging = false; Root.ReleaseMouseCapture(); SetRect(BuildDragRect(_start, Clamp(e.GetPosition(Root))));
        // A release that leaves less than 2 units in either direction (a plain click) drops the
        // selection.
        if (_selection.Width < 2 || _selection.Height < 2) ClearSelection(); else ShowHandles();
    }

    private Rect BuildDragRect(Point start, Point end)
    {
        // With no ratio, or a ratio of zero or less, the two points are simply normalised into a
        // rect.
        if (_aspectRatio is not { } ratio || ratio <= 0) return RectFromPoints(start, end);
        double signX = end.X >= start.X ? 1 : -1, signY = end.Y >= start.Y ? 1 : -1;
        double width = Math.Abs(end.X - start.X), height = Math.Abs(end.Y - start.Y);
        // A zero extent on either axis returns early, which avoids dividing by zero below.
        if (width <= 0 || height <= 0) return new Rect(start, start);
        // Shrinks the longer side to match the ratio. Example: ratio 16/9, start (100,100), end
        // (500,200) gives 400×100; 4 > 1.78, so width becomes 177.8.
        if (width / height > ratio) width = height * ratio; else height = width / ratio;
        // Limits each side to the room left between start and the canvas edge in the drag
        // direction.
        width = Math.Min(width, signX > 0 ? Root.Width - start.X : start.X);
        height = Math.Min(height, signY > 0 ? Root.Height - start.Y : start.Y);
        // Fits to the ratio again after the limits, since clipping one side can break it; 1e-9
        // guards a zero height.
        if (width / Math.Max(1e-9, height) > ratio) width = height * ratio; else height = width / ratio;
        return RectFromPoints(start, new Point(start.X + signX * width, start.Y + signY * height));
    }

    private void MoveThumb_DragDelta(object s, DragDeltaEventArgs e)
    {
        if (!HasSelection()) return;
        // Keeps the whole rect inside the canvas; Math.Max(0, …) keeps the upper bound from going
        // negative if the selection is as wide as the canvas.
        var x = Math.Clamp(_selection.X + e.HorizontalChange, 0, Math.Max(0, Root.Width - _selection.Width));
        var y = Math.Clamp(_selection.Y + e.VerticalChange, 0, Math.Max(0, Root.Height - _selection.Height));
        SetRect(new Rect(x, y, _selection.Width, _selection.Height)); ShowHandles();
    }
    private void Corner_DragDelta(object s, DragDeltaEventArgs e)
    {
        if (!HasSelection() || s is not Thumb t) return;
        var tag = t.Tag?.ToString() ?? "BR";
        // The corner opposite the dragged thumb stays fixed. A missing or unknown Tag is treated
        // as the bottom-right handle.
        var anchor = tag switch { "TL" => new Point(_selection.Right, _selection.Bottom), "TR" => new Point(_selection.Left, _selection.Bottom), "BL" => new Point(_selection.Right, _selection.Top), _ => new Point(_selection.Left, _selection.Top) };
        var moving = tag switch { "TL" => new Point(_selection.Left + e.HorizontalChange, _selection.Top + e.VerticalChange), "TR" => new Point(_selection.Right + e.HorizontalChange, _selection.Top + e.VerticalChange), "BL" => new Point(_selection.Left + e.HorizontalChange, _selection.Bottom + e.VerticalChange), _ => new Point(_selection.Right + e.HorizontalChange, _selection.Bottom + e.VerticalChange) };
        moving = Clamp(moving);
        var rect = _aspectRatio is { } ratio ? BuildCornerAspectRect(anchor, moving, ratio) : RectFromPoints(anchor, moving);
        // Results under 2 units are ignored, so the previous selection stays; the handles are
        // still repositioned.
        if (rect.Width >= 2 && rect.Height >= 2) SetRect(rect);
        ShowHandles();
    }
    /// <summary>
    /// Unlike BuildDragRect, this grows the shorter side to the ratio and then scales both sides by
    /// one factor to fit. Example: ratio 1, anchor (0,0), moving (300,100), canvas 200×200 gives
    /// 300×300, scale = 200/300, result 200×200.
    /// </summary>
    private Rect BuildCornerAspectRect(Point anchor, Point moving, double ratio)
    {
        double signX = moving.X >= anchor.X ? 1 : -1, signY = moving.Y >= anchor.Y ? 1 : -1;
        double width = Math.Abs(moving.X - anchor.X), height = Math.Abs(moving.Y - anchor.Y);
        if (width / Math.Max(1e-9, height) > ratio) height = width / ratio; else width = height * ratio;
        double maxWidth = signX > 0 ? Root.Width - anchor.X : anchor.X;
        double maxHeight = signY > 0 ? Root.Height - anchor.Y : anchor.Y;
        double scale = Math.Min(1, Math.Min(maxWidth / Math.Max(1e-9, width), maxHeight / Math.Max(1e-9, height)));
        width *= scale; height *= scale;
        return RectFromPoints(anchor, new Point(anchor.X + signX * width, anchor.Y + signY * height));
    }
    private void Edge_DragDelta(object s, DragDeltaEventArgs e)
    {
        if (!HasSelection() || s is not Thumb t) return;
        double left = _selection.Left, top = _selection.Top, right = _selection.Right, bottom = _selection.Bottom;
        switch (t.Tag?.ToString())
        {
            // Each edge stays at least 2 units from the opposite edge and inside the canvas.
            case "L": left = Math.Clamp(left + e.HorizontalChange, 0, right - 2); break;
            case "R": right = Math.Clamp(right + e.HorizontalChange, left + 2, Root.Width); break;
            case "T": top = Math.Clamp(top + e.VerticalChange, 0, bottom - 2); break;
            case "B": bottom = Math.Clamp(bottom + e.VerticalChange, top + 2, Root.Height); break;
        }
        var rect = new Rect(new Point(left, top), new Point(right, bottom));
        // With a ratio, the dragged axis sets the other dimension, which is centred on the old
        // centre and clamped into the canvas. For L and T the far edge (Right or Bottom) stays in
        // place.
        if (_aspectRatio is { } ratio)
        {
            double cx = rect.X + rect.Width / 2;
            double cy = rect.Y + rect.Height / 2;
            if (t.Tag?.ToString() is "L" or "R")
            {
                // Height is capped at the canvas height and width is recomputed from it, so a wide
                // drag can yield a narrower rect than dragged.
                double h = Math.Min(rect.Width / ratio, Root.Height), w = h * ratio;
                rect = new Rect(t.Tag?.ToString() == "L" ? rect.Right - w : rect.X, Math.Clamp(cy - h / 2, 0, Math.Max(0, Root.Height - h)), w, h);
            }
            else
            {
                double w = Math.Min(rect.Height * ratio, Root.Width), h = w / ratio;
                rect = new Rect(Math.Clamp(cx - w / 2, 0, Math.Max(0, Root.Width - w)), t.Tag?.ToString() == "T" ? rect.Bottom - h : rect.Y, w, h);
            }
        }
        SetRect(rect);
        ShowHandles();
    }
    private void SetRect(Rect r)
    {
        // Moves the origin into the canvas and trims the size so the rect never extends past it;
        // negative sizes become 0. Callers show the handles themselves afterwards.
        var x = Math.Clamp(r.X, 0, Root.Width); var y = Math.Clamp(r.Y, 0, Root.Height);
        _selection = new Rect(x, y, Math.Max(0, Math.Min(r.Width, Root.Width - x)), Math.Max(0, Math.Min(r.Height, Root.Height - y)));
        Canvas.SetLeft(Selection, _selection.X); Canvas.SetTop(Selection, _selection.Y);
        Selection.Width = _selection.Width; Selection.Height = _selection.Height; Selection.Visibility = Visibility.Visible;
        // MoveThumb covers the whole selection, so a drag anywhere inside moves it.
        Canvas.SetLeft(MoveThumb, _selection.X); Canvas.SetTop(MoveThumb, _selection.Y); MoveThumb.Width = _selection.Width; MoveThumb.Height = _selection.Height;
        UpdateDimOverlay();
        UpdateBadge();
        UpdateExactFields();
    }

    /// <summary>
    /// Positions a darkening overlay with a true rectangular hole around the selection,
    /// so it is obvious which part of the image will be kept.
    /// </summary>
    private void UpdateDimOverlay()
    {
        // A selection under 2 units, such as the zero-size rect at the start of a drag, hides all
        // four strips.
        if (!HasSelection())
        {
            SetDimVisibility(Visibility.Collapsed);
            return;
        }
        SetDimVisibility(Visibility.Visible);
        // Top strip (full width above the selection)
        SetCanvasRect(DimTop, 0, 0, Root.Width, _selection.Top);
        // Bottom strip (full width below the selection)
        SetCanvasRect(DimBottom, 0, _selection.Bottom, Root.Width, Math.Max(0, Root.Height - _selection.Bottom));
        // Left strip (between top and bottom strips)
        SetCanvasRect(DimLeft, 0, _selection.Top, _selection.Left, _selection.Height);
        // Right strip (between top and bottom strips)
        SetCanvasRect(DimRight, _selection.Right, _selection.Top, Math.Max(0, Root.Width - _selection.Right), _selection.Height);
    }
    private static void SetCanvasRect(Rectangle r, double x, double y, double w, double h)
    {
        Canvas.SetLeft(r, x); Canvas.SetTop(r, y);
        // Negative sizes are clamped because WPF rejects a negative Width or Height.
        r.Width = Math.Max(0, w); r.Height = Math.Max(0, h);
    }
    private void SetDimVisibility(Visibility v)
    {
        DimTop.Visibility = DimBottom.Visibility = DimLeft.Visibility = DimRight.Visibility = v;
    }
    private void UpdateBadge()
    {
        if (!HasSelection()) return;
        SizeText.Text = $"{(int)Math.Round(_selection.Width)} × {(int)Math.Round(_selection.Height)} px";
        SizeBadge.Visibility = Visibility.Visible;
        Canvas.SetLeft(SizeBadge, Math.Max(0, _selection.X));
        // The badge sits 34 above the selection when the top is at least 36 down. Otherwise it
        // goes 6 below the bottom, capped at Root.Height - 30: with Y=10, Bottom=500 and height
        // 510 it lands at 480.
        Canvas.SetTop(SizeBadge, _selection.Y >= 36 ? _selection.Y - 34 : Math.Min(Root.Height - 30, _selection.Bottom + 6));
        StatusText.Text = $"Selección: {(int)Math.Round(_selection.X)}, {(int)Math.Round(_selection.Y)} · {(int)Math.Round(_selection.Width)} × {(int)Math.Round(_selection.Height)} px";
    }

    private void UpdateExactFields()
    {
        // Writes rounded values only, so typed decimals are replaced by whole numbers after any
        // change.
        if (_syncFields || !HasSelection()) return;
        _syncFields = true;
        XBox.Text = ((int)Math.Round(_selection.X)).ToString();
        YBox.Text = ((int)Math.Round(_selection.Y)).ToString();
        WidthBox.Text = ((int)Math.Round(_selection.Width)).ToString();
        HeightBox.Text = ((int)Math.Round(_selection.Height)).ToString();
        _syncFields = false;
    }

    private void ShowHandles()
    {
        MoveThumb.Visibility = TL.Visibility = TR.Visibility = BL.Visibility = BR.Visibility = T.Visibility = B.Visibility = L.Visibility = R.Visibility = Visibility.Visible;
        // Puts four handles on the corners and four on the edge midpoints; Position centres each
        // thumb on its point using the thumb's own size.
        Position(TL, _selection.Left, _selection.Top); Position(TR, _selection.Right, _selection.Top); Position(BL, _selection.Left, _selection.Bottom); Position(BR, _selection.Right, _selection.Bottom);
        Position(T, _selection.Left + _selection.Width / 2, _selection.Top); Position(B, _selection.Left + _selection.Width / 2, _selection.Bottom);
        Position(L, _selection.Left, _selection.Top + _selection.Height / 2); Position(R, _selection.Right, _selection.Top + _selection.Height / 2);
        UpdateBadge();
    }
    private void HideHandles()
    {
        MoveThumb.Visibility = TL.Visibility = TR.Visibility = BL.Visibility = BR.Visibility = T.Visibility = B.Visibility = L.Visibility = R.Visibility = Visibility.Collapsed;
    }
    private static void Position(Thumb t, double x, double y) { Canvas.SetLeft(t, x - t.Width / 2); Canvas.SetTop(t, y - t.Height / 2); }
    /// <summary>
    /// The 2-unit minimum matches the thresholds used in Root_Up, Corner_DragDelta and
    /// ApplyExact_Click.
    /// </summary>
    private bool HasSelection() => !_selection.IsEmpty && _selection.Width >= 2 && _selection.Height >= 2;
    private Point Clamp(Point p) => new(Math.Clamp(p.X, 0, Root.Width), Math.Clamp(p.Y, 0, Root.Height));
    /// <summary>
    /// Normalises any two opposite corners into a rect with positive size.
    /// </summary>
    private static Rect RectFromPoints(Point a, Point b) => new(new Point(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y)), new Point(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y)));

    private void Aspect_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Reads the Tag of the chosen item; a missing or unknown Tag means free. A4 is portrait,
        // 210/297 < 1, so it gives a taller than wide frame.
        _aspectRatio = ((AspectBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "Free") switch
        {
            "1:1" => 1.0,
            "4:3" => 4.0 / 3.0,
            "16:9" => 16.0 / 9.0,
            "3:2" => 3.0 / 2.0,
            "A4" => 210.0 / 297.0,
            _ => (double?)null
        };
    }

    private void FullImage_Click(object sender, RoutedEventArgs e) => FullImageSelection();
    private void FullImageSelection(bool initial = false)
    {
        SetRect(new Rect(0, 0, Root.Width, Root.Height));
        ShowHandles();
        if (!initial) StatusText.Text = LocalizationService.T("Se conservará toda la imagen.");
    }
    private void Clear_Click(object sender, RoutedEventArgs e) => ClearSelection();

    private void ApplyExact_Click(object sender, RoutedEventArgs e)
    {
        // Parsing uses the current culture; one bad field aborts without changing the selection.
        if (!double.TryParse(XBox.Text, out var x) || !double.TryParse(YBox.Text, out var y) || !double.TryParse(WidthBox.Text, out var w) || !double.TryParse(HeightBox.Text, out var h))
        {
            StatusText.Text = LocalizationService.T("Introduce coordenadas y tamaño válidos.");
            return;
        }
        // X and Y stay at least 1 unit inside the canvas; width and height get a minimum of 2, and
        // SetRect trims anything that still overflows.
        x = Math.Clamp(x, 0, Math.Max(0, Root.Width - 1));
        y = Math.Clamp(y, 0, Math.Max(0, Root.Height - 1));
        w = Math.Clamp(w, 2, Math.Max(2, Root.Width - x));
        h = Math.Clamp(h, 2, Math.Max(2, Root.Height - y));
        // With a ratio, width leads. Example: ratio 1, y=0, canvas height 100, w=300 gives h=100
        // and then w=100.
        if (_aspectRatio is { } ratio) { h = Math.Min(Root.Height - y, w / ratio); w = h * ratio; }
        SetRect(new Rect(x, y, w, h));
        ShowHandles();
    }

    private void Crop_Click(object s, RoutedEventArgs e)
    {
        if (!HasSelection()) { StatusText.Text = LocalizationService.T("Selecciona primero una zona."); return; }
        // Rounding and clamping keep the Int32Rect within the source bounds, as CroppedBitmap
        // needs, with at least 1 pixel per side.
        var x = Math.Clamp((int)Math.Round(_selection.X), 0, _source.PixelWidth - 1);
        var y = Math.Clamp((int)Math.Round(_selection.Y), 0, _source.PixelHeight - 1);
        var w = Math.Clamp((int)Math.Round(_selection.Width), 1, _source.PixelWidth - x);
        var h = Math.Clamp((int)Math.Round(_selection.Height), 1, _source.PixelHeight - y);
        var crop = new CroppedBitmap(_source, new Int32Rect(x, y, w, h));
        // Freezing makes the result immutable so it can be shared across threads.
        crop.Freeze();
        Result = crop;
        DialogResult = true;
        Close();
    }
    private void Cancel_Click(object s, RoutedEventArgs e) { DialogResult = false; Close(); }

    private void Window_PreviewKeyDown(object s, KeyEventArgs e)
    {
        // Escape and Enter are handled before the TextBox check so they work while typing. Enter
        // crops the current selection, not typed values that were not applied.
        if (e.Key == Key.Escape) { DialogResult = false; Close(); return; }
        if (e.Key == Key.Enter) { Crop_Click(this, new RoutedEventArgs()); return; }
        // Other keys in a TextBox go to the box, so Delete and the arrows edit text there.
        if (e.OriginalSource is TextBox) return;
        if (e.Key == Key.Delete) { ClearSelection(); return; }
        if (!HasSelection()) return;
        // Shift moves the selection by 10 units instead of 1.
        var step = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? 10 : 1;
        double dx = e.Key == Key.Left ? -step : e.Key == Key.Right ? step : 0;
        double dy = e.Key == Key.Up ? -step : e.Key == Key.Down ? step : 0;
        if (dx == 0 && dy == 0) return;
        var x = Math.Clamp(_selection.X + dx, 0, Math.Max(0, Root.Width - _selection.Width));
        var y = Math.Clamp(_selection.Y + dy, 0, Math.Max(0, Root.Height - _selection.Height));
        // Marking the event handled stops the arrow keys from also moving focus.
        SetRect(new Rect(x, y, _selection.Width, _selection.Height)); ShowHandles(); e.Handled = true;
    }

    private void ClearSelection()
    {
        // Rect.Empty makes HasSelection false, so later handlers and the overlay treat the window
        // as having no selection.
        _selection = Rect.Empty; Selection.Visibility = SizeBadge.Visibility = Visibility.Collapsed; HideHandles();
        SetDimVisibility(Visibility.Collapsed);
        // The boxes are emptied directly because UpdateExactFields does nothing without a
        // selection.
        XBox.Text = YBox.Text = WidthBox.Text = HeightBox.Text = "";
        StatusText.Text = LocalizationService.T("Arrastra sobre la imagen para elegir qué quieres conservar.");
    }
}
