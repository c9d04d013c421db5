/*
 * Shows a frozen screenshot across the whole virtual screen and lets the user pick a region, then
 * hands that region back as a cropped bitmap, as a pixel rectangle, or as a request for a quick
 * action. The selection is kept in window units (DIPs). It is converted to source pixels by
 * dividing the bitmap's pixel size by the window's ActualWidth and ActualHeight. Mouse drags,
 * thumb drags, arrow-key nudges and preset choices all end in SetRect, which clamps the rectangle
 * and moves the shade bands, move thumb, badge and action bar. The selection mode and fixed size
 * are shared state that every drag path checks. They are restored from App.Settings when the
 * window loads and saved back whenever a preset or lock changes. The magnifier follows the pointer
 * the whole time, whether or not a drag is in progress.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ScreenShotPro.Services;

namespace ScreenShotPro.Windows;

/// <summary>
/// Selector de región sobre la captura: permite cancelar, seleccionar, recolocar,
/// redimensionar y ajustar fino la región, con lupa y tamaños o proporciones fijas.
/// </summary>
public partial class RegionCaptureWindow : Window
{
    /// <summary>
    /// The captured bitmap. Every pixel conversion compares its PixelWidth and PixelHeight with the
    /// window's ActualWidth and ActualHeight.
    /// </summary>
    private readonly BitmapSource _source;
    /// <summary>
    /// Anchor of the current drag, in window units, already clamped into the window.
    /// </summary>
    private Point _start;
    /// <summary>
    /// True from a left press on the empty overlay until the button is released. A mouse move that
    /// finds the button no longer pressed also clears it.
    /// </summary>
    private bool _drag;
    /// <summary>
    /// Current selection in window units, not source pixels. It is Rect.Empty when nothing is
    /// selected. Only SetRect and ClearSelection write it.
    /// </summary>
    private Rect _selectionRect;
    private enum RegionSelectionMode { Free, FixedAspect, FixedSize }
    private RegionSelectionMode _selectionMode;
    /// <summary>
    /// Width divided by height. The value 16/9 is only the starting value and the last fallback of
    /// ResolveRequestedAspectRatio. Ratio presets, the lock check box and fixed sizes overwrite it.
    /// </summary>
    private double _lockedAspectRatio = 16d / 9d;
    /// <summary>
    /// Fixed size in source pixels. The code tests HasValue together with the mode before using it,
    /// and ExitFixedSizeMode resets it to null.
    /// </summary>
    private int? _fixedPixelWidth;
    private int? _fixedPixelHeight;
    /// <summary>
    /// Guard set while code changes the preset combos or the lock check box, so that their change
    /// handlers return early instead of saving settings or switching mode again.
    /// </summary>
    private bool _updatingModeControls;

    /// <summary>
    /// Holds the cropped region for Capture and the whole source for full-screen and double-click.
    /// Quick actions set it to null and return only SelectedPixelRect.
    /// </summary>
    public BitmapSource? Result { get; private set; }
    /// <summary>
    /// Selected area in source-pixel coordinates, clamped so it lies inside the bitmap.
    /// </summary>
    public Int32Rect? SelectedPixelRect { get; private set; }
    /// <summary>
    /// Set by the capture, full-screen and quick-action paths before DialogResult is set.
    /// </summary>
    public RegionCaptureAction RequestedAction { get; private set; }
    public RegionCaptureWindow(BitmapSource source, bool showQuickTools = true)
    {
        InitializeComponent();
        // Without quick tools, the read-code and translate buttons are collapsed, so the user can
        // only capture or cancel.
        ReadCodeButton.Visibility = TranslateRegionButton.Visibility = showQuickTools ? Visibility.Visible : Visibility.Collapsed;
        _source = source;
        ExactExpander.Visibility = App.Settings.Current.RegionShowExactControls
            ? Visibility.Visible : Visibility.Collapsed;
        AspectLockCheck.IsChecked = App.Settings.Current.RegionLockAspectRatio;
        BackgroundImage.Source = source;
        // These four values cover the virtual screen in DIPs. Placement is then handed to
        // DpiService once SourceInitialized fires, which is the first point where the window has a
        // handle.
        Left = SystemParameters.VirtualScreenLeft;
        Top = SystemParameters.VirtualScreenTop;
        Width = SystemParameters.VirtualScreenWidth;
        Height = SystemParameters.VirtualScreenHeight;
        SourceInitialized += (_, _) => DpiService.PlaceOnVirtualScreen(this);
        // RestoreRegionMode runs last because it places a fixed-size frame using ActualWidth and
        // the pointer position, and both need the window laid out. Keyboard focus is taken here so
        // Escape, Enter and the arrow keys reach the window.
        Loaded += (_, _) =>
        {
            LocalizationService.Apply(this);
            Focus();
            Keyboard.Focus(this);
            UpdateResponsiveChrome();
            UpdateInitialShade();
            ApplyMagnifierSettings();
            RestoreRegionMode();
        };
        // Resizing changes the DIP-to-pixel scale and the available room, so the chrome widths and
        // the full-cover shade are recomputed.
        SizeChanged += (_, _) => { UpdateResponsiveChrome(); UpdateInitialShade(); };
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                Cancel();
            }
            else if (e.Key == Key.Enter)
            {
                // Enter typed inside an exact-size box first applies that size, switching to
                // fixed-size mode. For example, typing 800 and 600 centres an 800×600 pixel frame
                // on the current selection, which is then captured straight away.
                if ((ExactWidthBox.IsKeyboardFocusWithin || ExactHeightBox.IsKeyboardFocusWithin) &&
                    int.TryParse(ExactWidthBox.Text, out int exactWidth) &&
                    int.TryParse(ExactHeightBox.Text, out int exactHeight))
                {
                    ApplyExactSize(exactWidth, exactHeight, enterFixedMode: true);
                }

                if (HasSelection()) CaptureCurrent();
            }
            else if (HasSelection() && !ExactWidthBox.IsKeyboardFocusWithin && !ExactHeightBox.IsKeyboardFocusWithin &&
                     (e.Key is Key.Left or Key.Right or Key.Up or Key.Down))
            {
                // The step is in source pixels: 1, or 10 with Shift. Arrows are left alone while
                // an exact-size box has focus, so the text caret still moves.
                NudgeSelection(e.Key, Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? 10 : 1);
                e.Handled = true;
            }
        };
        // A double-click on the bare overlay takes the whole bitmap. Double-clicks on buttons,
        // thumbs, text boxes or combos are ignored so those controls keep working.
        MouseDoubleClick += (_, e) =>
        {
            if (FindAncestor<ButtonBase>(e.OriginalSource as DependencyObject) != null ||
                FindAncestor<Thumb>(e.OriginalSource as DependencyObject) != null ||
                FindAncestor<TextBox>(e.OriginalSource as DependencyObject) != null ||
                FindAncestor<ComboBox>(e.OriginalSource as DependencyObject) != null)
                return;

            Result = _source;
            SelectedPixelRect = new Int32Rect(0, 0, _source.PixelWidth, _source.PixelHeight);
            DialogResult = true;
            Close();
        };
    }

    /// <summary>
    /// Starts a new selection from the pointer unless the press lands on a control, on the move
    /// thumb, or inside the existing selection.
    /// </summary>
    private void Window_PreviewMouseLeftButtonDown(object s, MouseButtonEventArgs e)
    {
        DependencyObject? original = e.OriginalSource as DependencyObject;
        // Los controles del velo (botones, campos tamaño exacto, thumbs) deben
        // seguir siendo interactivos y no reiniciar el selector.
        if (FindAncestor<ButtonBase>(original) != null ||
            FindAncestor<Thumb>(original) != null ||
            FindAncestor<TextBox>(original) != null ||
            FindAncestor<ComboBox>(original) != null)
            return;
        // The move thumb covers the selection, and pressing it must start a move, not a new
        // rectangle.
        if (ReferenceEquals(e.OriginalSource, MoveThumb)) return;

        var currentPoint = ClampPoint(e.GetPosition(Root));
        // Returns without marking the event handled, so a press inside the current selection
        // leaves it in place to be moved.
        if (HasSelection() && _selectionRect.Contains(currentPoint)) return;

        Focus();
        Keyboard.Focus(this);
        _start = currentPoint;
        _drag = true;
        HideHandles();
        Selection.Visibility = SizeBadge.Visibility = Visibility.Visible;
        // SubTree capture keeps move and up events flowing to this window even while the pointer
        // is over child elements or leaves the window.
        Mouse.Capture(this, CaptureMode.SubTree);
        // In fixed-size mode there is nothing to stretch, so the preset frame is centred on the
        // pointer right away and then follows it.
        if (_selectionMode == RegionSelectionMode.FixedSize && _fixedPixelWidth.HasValue && _fixedPixelHeight.HasValue)
        {
            PositionFixedSelectionAt(_start);
        }
        else
        {
            // A zero-size rectangle at the anchor. HasSelection reports false until the drag
            // reaches 3 DIPs in both directions.
            SetRect(new Rect(_start, _start));
        }
        e.Handled = true;
    }

    private void Window_PreviewMouseMove(object s, MouseEventArgs e)
    {
        var currentPoint = ClampPoint(e.GetPosition(Root));
        // The magnifier is refreshed before the drag check, so it follows the pointer even when no
        // drag is in progress.
        UpdateMagnifier(currentPoint);
        if (!_drag) return;

        // The button is already up, which means the up event never reached this handler. The drag
        // is finished here: capture is released and the handles appear if the rectangle is big
        // enough.
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            _drag = false;
            if (Mouse.Captured != null)
                Mouse.Capture(null);
            if (HasSelection()) ShowHandles();
            return;
        }

        if (_selectionMode == RegionSelectionMode.FixedSize && _fixedPixelWidth.HasValue && _fixedPixelHeight.HasValue)
        {
            PositionFixedSelectionAt(currentPoint);
        }
        else if (_selectionMode == RegionSelectionMode.FixedAspect && _lockedAspectRatio > 0)
        {
            SetRect(RectFromPointsWithAspect(_start, currentPoint, _lockedAspectRatio));
        }
        else
        {
            SetRect(RectFromPoints(_start, currentPoint));
        }
    }

    /// <summary>
    /// Only "Large" and "Normal" are recognised. Any other stored value, including an empty one,
    /// gives the smallest size of 84.
    /// </summary>
    private void ApplyMagnifierSettings()
    {
        var settings = App.Settings.Current;
        double size = settings.RegionMagnifierSize switch
        {
            "Large" => 124,
            "Normal" => 104,
            _ => 84
        };
        MagnifierPreview.Width = MagnifierPreview.Height = size;
        MagnifierImage.Width = MagnifierImage.Height = size;
        MagnifierBadge.Width = size + 20;
        MagnifierColorRow.Visibility = Visibility.Visible;
        MagnifierColorSwatch.Visibility = settings.RegionMagnifierShowColor ? Visibility.Visible : Visibility.Collapsed;
        MagnifierRgbText.Visibility = settings.RegionMagnifierShowColor ? Visibility.Visible : Visibility.Collapsed;
        // Leaves the badge hidden. UpdateMagnifier checks the same setting on every move, so it
        // stays hidden.
        if (!settings.RegionMagnifierEnabled) MagnifierBadge.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Maps the pointer to a source pixel and crops a small odd-sized square around it for the
    /// magnified view. It then shows the colour and details and keeps the badge next to the pointer
    /// without letting it run off the window.
    /// </summary>
    private void UpdateMagnifier(Point point)
    {
        var settings = App.Settings.Current;
        if (!settings.RegionMagnifierEnabled)
        {
            MagnifierBadge.Visibility = Visibility.Collapsed;
            return;
        }

        // Example: a 3840-pixel-wide source in a 1920-DIP window gives scaleX 2, so a pointer at X
        // 100.4 maps to pixel 201. Math.Max avoids dividing by zero before layout.
        double scaleX = _source.PixelWidth / Math.Max(1, ActualWidth);
        double scaleY = _source.PixelHeight / Math.Max(1, ActualHeight);
        int px = Math.Clamp((int)Math.Round(point.X * scaleX), 0, _source.PixelWidth - 1);
        int py = Math.Clamp((int)Math.Round(point.Y * scaleY), 0, _source.PixelHeight - 1);
        // The zoom is clamped to the range 4 to 10. A preview of 104 at zoom 8 samples 13 pixels.
        // At zoom 4 it gives 26, which the next line makes 27.
        int zoom = Math.Clamp(settings.RegionMagnifierZoom, 4, 10);
        int previewSize = Math.Max(60, (int)Math.Round(MagnifierPreview.Width));
        int sampleSize = Math.Max(5, (int)Math.Round((double)previewSize / zoom));
        // An odd width keeps the sampled pixel at the exact centre of the square.
        if (sampleSize % 2 == 0) sampleSize++;
        // The sample can be no larger than the bitmap's smaller side, so the crop rectangle always
        // fits.
        sampleSize = Math.Min(sampleSize, Math.Min(_source.PixelWidth, _source.PixelHeight));
        // The sample square is shifted inward near the edges, so at a corner the pointed pixel is
        // no longer centred but the square stays full size.
        int sampleX = Math.Clamp(px - sampleSize / 2, 0, Math.Max(0, _source.PixelWidth - sampleSize));
        int sampleY = Math.Clamp(py - sampleSize / 2, 0, Math.Max(0, _source.PixelHeight - sampleSize));
        int cropWidth = Math.Min(sampleSize, _source.PixelWidth - sampleX);
        int cropHeight = Math.Min(sampleSize, _source.PixelHeight - sampleY);

        if (cropWidth > 0 && cropHeight > 0)
        {
            var crop = new CroppedBitmap(_source, new Int32Rect(sampleX, sampleY, cropWidth, cropHeight));
            crop.Freeze();
            MagnifierImage.Source = crop;
        }

        if (settings.RegionMagnifierShowColor)
        {
            var color = ReadPixelColor(px, py);
            MagnifierColorSwatch.Background = new SolidColorBrush(color);
            MagnifierColorText.Text = $"#{color.R:X2}{color.G:X2}{color.B:X2} · {zoom}×";
            MagnifierRgbText.Text = $"RGB {color.R}, {color.G}, {color.B}";
        }
        else
        {
            MagnifierColorText.Text = $"Zoom {zoom}×";
        }

        var details = new List<string>();
        if (settings.RegionMagnifierShowSelectionSize && HasSelection())
        {
            int selectedWidth = Math.Max(1, (int)Math.Round(_selectionRect.Width * scaleX));
            int selectedHeight = Math.Max(1, (int)Math.Round(_selectionRect.Height * scaleY));
            details.Add($"{selectedWidth} × {selectedHeight} px");
        }
        if (settings.RegionMagnifierShowCoordinates)
            details.Add($"X {px} · Y {py}");
        MagnifierDetailText.Text = string.Join(" · ", details);
        MagnifierDetailText.Visibility = details.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        MagnifierBadge.Visibility = Visibility.Visible;

        // Measuring with unlimited space gives the badge's real height, used below to decide
        // whether it must flip above the pointer. A height of 0 falls back to the preview height
        // plus 48.
        MagnifierBadge.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        double badgeHeight = MagnifierBadge.DesiredSize.Height > 0
            ? MagnifierBadge.DesiredSize.Height
            : MagnifierPreview.Height + 48;
        double left = point.X + 16;
        double top = point.Y + 16;
        // The badge normally sits 16 DIPs right of and below the pointer. It moves to the left or
        // above when it would cross the window edge.
        if (left + MagnifierBadge.Width > ActualWidth) left = Math.Max(0, point.X - MagnifierBadge.Width - 16);
        if (top + badgeHeight > ActualHeight) top = Math.Max(0, point.Y - badgeHeight - 16);
        Canvas.SetLeft(MagnifierBadge, left);
        Canvas.SetTop(MagnifierBadge, top);
    }

    /// <summary>
    /// Reads one pixel as opaque RGB. For the 32-bit BGR formats the bytes come in B, G, R order,
    /// so indices 2, 1 and 0 give red, green and blue. Alpha is dropped, and premultiplied values
    /// are used as stored.
    /// </summary>
    private Color ReadPixelColor(int px, int py)
    {
        try
        {
            if (_source.Format == PixelFormats.Bgra32 || _source.Format == PixelFormats.Pbgra32 || _source.Format == PixelFormats.Bgr32)
            {
                var pixel = new byte[4];
                _source.CopyPixels(new Int32Rect(px, py, 1, 1), pixel, 4, 0);
                return Color.FromRgb(pixel[2], pixel[1], pixel[0]);
            }
            if (_source.Format == PixelFormats.Bgr24)
            {
                var pixel = new byte[3];
                _source.CopyPixels(new Int32Rect(px, py, 1, 1), pixel, 3, 0);
                return Color.FromRgb(pixel[2], pixel[1], pixel[0]);
            }
            // Other formats are converted to Bgra32 on a 1×1 crop, so the same byte order can be
            // read.
            var converted = new FormatConvertedBitmap(
                new CroppedBitmap(_source, new Int32Rect(px, py, 1, 1)),
                PixelFormats.Bgra32,
                null,
                0);
            var fallback = new byte[4];
            converted.CopyPixels(fallback, 4, 0);
            return Color.FromRgb(fallback[2], fallback[1], fallback[0]);
        }
        catch
        {
            return Colors.Black;
        }
    }

    /// <summary>
    /// Finishes a drag: releases capture, builds the final rectangle for the current mode, and
    /// either keeps it with handles or discards it.
    /// </summary>
    private void Window_PreviewMouseLeftButtonUp(object s, MouseButtonEventArgs e)
    {
        if (!_drag) return;
        _drag = false;
        if (Mouse.Captured != null)
            Mouse.Capture(null);

        var endPoint = ClampPoint(e.GetPosition(Root));
        if (_selectionMode == RegionSelectionMode.FixedSize && _fixedPixelWidth.HasValue && _fixedPixelHeight.HasValue)
        {
            PositionFixedSelectionAt(endPoint);
        }
        else if (_selectionMode == RegionSelectionMode.FixedAspect && _lockedAspectRatio > 0)
        {
            SetRect(RectFromPointsWithAspect(_start, endPoint, _lockedAspectRatio));
        }
        else
        {
            SetRect(RectFromPoints(_start, endPoint));
        }

        // A plain click, or a drag under 3 DIPs in either direction, counts as no selection. The
        // overlay returns to the full shade.
        if (_selectionRect.Width < 3 || _selectionRect.Height < 3)
        {
            ClearSelection();
            return;
        }

        ShowHandles();
        e.Handled = true;
    }

    /// <summary>
    /// A right-click anywhere cancels the whole dialog.
    /// </summary>
    private void Root_Right(object s, MouseButtonEventArgs e) => Cancel();

    /// <summary>
    /// Moves the rectangle without changing its size. Both axes are clamped so it always stays
    /// fully inside the window.
    /// </summary>
    private void MoveThumb_DragDelta(object s, DragDeltaEventArgs e)
    {
        if (!HasSelection()) return;
        double newX = Math.Clamp(_selectionRect.X + e.HorizontalChange, 0, Math.Max(0, ActualWidth - _selectionRect.Width));
        double newY = Math.Clamp(_selectionRect.Y + e.VerticalChange, 0, Math.Max(0, ActualHeight - _selectionRect.Height));
        SetRect(new Rect(newX, newY, _selectionRect.Width, _selectionRect.Height));
        ShowHandles();
    }

    /// <summary>
    /// The thumb's Tag says which edges it moves, using the letters L, R, T and B, for example
    /// "TL". A missing tag acts as bottom-right. The clamps keep at least 3 DIPs of width and
    /// height, so the selection never drops below the HasSelection limit.
    /// </summary>
    private void Corner_DragDelta(object s, DragDeltaEventArgs e)
    {
        if (!HasSelection() || s is not Thumb thumb) return;
        double left = _selectionRect.Left, top = _selectionRect.Top, right = _selectionRect.Right, bottom = _selectionRect.Bottom;
        string tag = thumb.Tag?.ToString() ?? "BR";
        if (tag.Contains('L')) left = Math.Clamp(left + e.HorizontalChange, 0, right - 3);
        if (tag.Contains('R')) right = Math.Clamp(right + e.HorizontalChange, left + 3, ActualWidth);
        if (tag.Contains('T')) top = Math.Clamp(top + e.VerticalChange, 0, bottom - 3);
        if (tag.Contains('B')) bottom = Math.Clamp(bottom + e.VerticalChange, top + 3, ActualHeight);

        // Si "Proporción fija" está activa, al arrastrar un handle se ajusta la otra dimensión
        // para mantener la relación elegida (así se puede elegir 16:9, 1:1, etc. y forzarla).
        if (AspectLockCheck.IsChecked == true && _selectionRect.Height > 0)
        {
            // Uses the locked ratio, or the current rectangle's shape if that ratio is not
            // positive.
            double ratio = _lockedAspectRatio > 0 ? _lockedAspectRatio : _selectionRect.Width / _selectionRect.Height;
            double newWidth = right - left;
            double newHeight = bottom - top;
            // The axis that moved more drives the other one. At 16:9, dragging a corner to a width
            // of 320 sets the height to 180.
            if (Math.Abs(e.HorizontalChange) >= Math.Abs(e.VerticalChange))
                newHeight = newWidth / Math.Max(0.01, ratio);
            else
                newWidth = newHeight * ratio;
            // The edge opposite the dragged corner stays put. The recomputed side grows or shrinks
            // from it and is held inside the window.
            if (tag.Contains('L')) left = Math.Max(0, right - newWidth); else right = Math.Min(ActualWidth, left + newWidth);
            if (tag.Contains('T')) top = Math.Max(0, bottom - newHeight); else bottom = Math.Min(ActualHeight, top + newHeight);
        }
        // Building the rectangle from two corner points keeps its width and height non-negative.
        SetRect(new Rect(new Point(left, top), new Point(right, bottom)));
        ShowHandles();
    }

    /// <summary>
    /// The single place where the selection changes. It clamps the rectangle into the window and
    /// lays out every visual that depends on it. Example: in a 1920-DIP window, X 1800 with width
    /// 300 becomes width 120. A negative X is moved to 0 without shortening the width.
    /// </summary>
    private void SetRect(Rect rect)
    {
        _selectionRect = new Rect(
            Math.Clamp(rect.X, 0, Math.Max(0, ActualWidth)),
            Math.Clamp(rect.Y, 0, Math.Max(0, ActualHeight)),
            Math.Max(0, Math.Min(rect.Width, ActualWidth - Math.Clamp(rect.X, 0, ActualWidth))),
            Math.Max(0, Math.Min(rect.Height, ActualHeight - Math.Clamp(rect.Y, 0, ActualHeight)))
        );
        Canvas.SetLeft(Selection, _selectionRect.X);
        Canvas.SetTop(Selection, _selectionRect.Y);
        Selection.Width = _selectionRect.Width;
        Selection.Height = _selectionRect.Height;
        Selection.Visibility = Visibility.Visible;

        // The shade bands and the move thumb track the new rectangle before UpdateBadge measures
        // the action bar against it.
        UpdateShadeBands();
        Canvas.SetLeft(MoveThumb, _selectionRect.X);
        Canvas.SetTop(MoveThumb, _selectionRect.Y);
        MoveThumb.Width = _selectionRect.Width;
        MoveThumb.Height = _selectionRect.Height;
        UpdateBadge();
    }

    /// <summary>
    /// Four bands surround the selection. The top and bottom bands span the full width, while the
    /// left and right bands cover only the selection's height, so they never overlap.
    /// </summary>
    private void UpdateShadeBands()
    {
        // The single full-cover shade is used only while there is no selection. The four bands
        // replace it here.
        InitialShade.Visibility = Visibility.Collapsed;
        ShadeTop.Visibility = ShadeLeft.Visibility = ShadeRight.Visibility = ShadeBottom.Visibility = Visibility.Visible;

        Canvas.SetLeft(ShadeTop, 0);
        Canvas.SetTop(ShadeTop, 0);
        ShadeTop.Width = Math.Max(0, ActualWidth);
        ShadeTop.Height = Math.Max(0, _selectionRect.Top);

        Canvas.SetLeft(ShadeLeft, 0);
        Canvas.SetTop(ShadeLeft, _selectionRect.Top);
        ShadeLeft.Width = Math.Max(0, _selectionRect.Left);
        ShadeLeft.Height = Math.Max(0, _selectionRect.Height);

        Canvas.SetLeft(ShadeRight, _selectionRect.Right);
        Canvas.SetTop(ShadeRight, _selectionRect.Top);
        ShadeRight.Width = Math.Max(0, ActualWidth - _selectionRect.Right);
        ShadeRight.Height = Math.Max(0, _selectionRect.Height);

        Canvas.SetLeft(ShadeBottom, 0);
        Canvas.SetTop(ShadeBottom, _selectionRect.Bottom);
        ShadeBottom.Width = Math.Max(0, ActualWidth);
        ShadeBottom.Height = Math.Max(0, ActualHeight - _selectionRect.Bottom);
    }

    /// <summary>
    /// Sizes the full-cover shade to the window and re-lays the bands if a selection exists, for
    /// example after a resize.
    /// </summary>
    private void UpdateInitialShade()
    {
        Canvas.SetLeft(InitialShade, 0);
        Canvas.SetTop(InitialShade, 0);
        InitialShade.Width = Math.Max(0, ActualWidth);
        InitialShade.Height = Math.Max(0, ActualHeight);

        if (HasSelection()) UpdateShadeBands();
    }

    /// <summary>
    /// Updates the size text in source pixels and places the size badge and the action bar. The
    /// exact-size boxes are not overwritten while the user is typing in them.
    /// </summary>
    private void UpdateBadge()
    {
        if (!HasSelection()) return;
        double scaleX = _source.PixelWidth / Math.Max(1, ActualWidth);
        double scaleY = _source.PixelHeight / Math.Max(1, ActualHeight);
        int px = (int)Math.Round(_selectionRect.X * scaleX);
        int py = (int)Math.Round(_selectionRect.Y * scaleY);
        int width = (int)Math.Round(_selectionRect.Width * scaleX);
        int height = (int)Math.Round(_selectionRect.Height * scaleY);
        SizeText.Text = $"X {px} · Y {py} · {width} × {height} px";
        ActionSizeText.Text = $"{width} × {height} px";
        if (!ExactWidthBox.IsKeyboardFocusWithin) ExactWidthBox.Text = width.ToString();
        if (!ExactHeightBox.IsKeyboardFocusWithin) ExactHeightBox.Text = height.ToString();
        SizeBadge.Visibility = Visibility.Visible;
        Canvas.SetLeft(SizeBadge, Math.Max(0, _selectionRect.X));
        // The badge sits 34 DIPs above the selection and is held at the top edge when the
        // selection starts near it.
        Canvas.SetTop(SizeBadge, Math.Max(0, _selectionRect.Y - 34));

        // Barra debajo de la selección: si no cabe, se pone encima.
        double barMaxWidth = Math.Max(280, Math.Min(900, ActualWidth - 24));
        ActionBar.MaxWidth = barMaxWidth;
        ActionBar.Measure(new Size(barMaxWidth, double.PositiveInfinity));
        double barWidth = Math.Min(barMaxWidth, ActionBar.DesiredSize.Width > 0 ? ActionBar.DesiredSize.Width : 300);
        // The bar lines up with the selection's right edge and is shifted left when it would run
        // off the window. It goes 8 DIPs below the selection, or above it when there is no room.
        double barLeft = Math.Clamp(_selectionRect.Right - barWidth, 0, Math.Max(0, ActualWidth - barWidth));
        double barHeight = ActionBar.DesiredSize.Height > 0 ? ActionBar.DesiredSize.Height : 78;
        double barTop = _selectionRect.Bottom + 8;
        if (barTop + barHeight > ActualHeight) barTop = Math.Max(0, _selectionRect.Top - barHeight - 8);
        Canvas.SetLeft(ActionBar, barLeft);
        Canvas.SetTop(ActionBar, barTop);
    }

    /// <summary>
    /// In fixed-size mode the corner handles are hidden because the size cannot change, but the
    /// move thumb and action bar still appear.
    /// </summary>
    private void ShowHandles()
    {
        if (!HasSelection()) return;
        MoveThumb.Visibility = ActionBar.Visibility = Visibility.Visible;
        bool resizable = _selectionMode != RegionSelectionMode.FixedSize;
        TL.Visibility = TR.Visibility = BL.Visibility = BR.Visibility = resizable
            ? Visibility.Visible : Visibility.Collapsed;
        if (resizable)
        {
            PositionHandle(TL, _selectionRect.Left, _selectionRect.Top);
            PositionHandle(TR, _selectionRect.Right, _selectionRect.Top);
            PositionHandle(BL, _selectionRect.Left, _selectionRect.Bottom);
            PositionHandle(BR, _selectionRect.Right, _selectionRect.Bottom);
        }
        UpdateModeHint();
        UpdateBadge();
    }

    private void HideHandles()
    {
        MoveThumb.Visibility = TL.Visibility = TR.Visibility = BL.Visibility =
            BR.Visibility = ActionBar.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Puts the thumb's centre on the given corner point.
    /// </summary>
    private static void PositionHandle(Thumb thumb, double x, double y)
    {
        Canvas.SetLeft(thumb, x - thumb.Width / 2);
        Canvas.SetTop(thumb, y - thumb.Height / 2);
    }

    /// <summary>
    /// Recalcula el ancho máximo de la barra de acciones y del hint según el espacio
    /// disponible, para que nunca se salgan de pantalla en resoluciones estrechas.
    /// </summary>
    private void UpdateResponsiveChrome()
    {
        // Does nothing before the window is loaded and has a width, since the measurements would
        // be meaningless.
        if (!IsLoaded || ActualWidth <= 0) return;
        double available = Math.Max(280, ActualWidth - 24);
        ActionBar.MaxWidth = Math.Min(900, available);
        HintBar.MaxWidth = Math.Min(920, available);
        ActionBar.Measure(new Size(ActionBar.MaxWidth, double.PositiveInfinity));
        HintBar.Measure(new Size(HintBar.MaxWidth, double.PositiveInfinity));
        if (HasSelection()) UpdateBadge();
    }

    /// <summary>
    /// Saves the lock setting and switches between free and fixed-aspect mode. A fixed-size mode is
    /// left alone, because its ratio comes from the size.
    /// </summary>
    private void AspectLock_Changed(object s, RoutedEventArgs e)
    {
        if (!IsLoaded || _updatingModeControls) return;
        bool locked = AspectLockCheck.IsChecked == true;
        App.Settings.Current.RegionLockAspectRatio = locked;
        if (locked)
        {
            // The ratio comes from the ratio preset, then the current selection, then the
            // exact-size boxes, in that order.
            _lockedAspectRatio = ResolveRequestedAspectRatio();
            if (_selectionMode != RegionSelectionMode.FixedSize)
                _selectionMode = RegionSelectionMode.FixedAspect;
        }
        else if (_selectionMode != RegionSelectionMode.FixedSize)
        {
            _selectionMode = RegionSelectionMode.Free;
        }
        App.Settings.Save();
        UpdateModeHint();
        if (HasSelection()) ShowHandles();
    }

    /// <summary>
    /// Mueve la selección actual con flechas (1 px, o 10 con Mayús) sin salirse de la
    /// pantalla.
    /// </summary>
    private void NudgeSelection(Key key, int pixels)
    {
        // The step is given in source pixels and divided by the scale. With a scale of 1.5, a
        // Shift step of 10 pixels moves the rectangle 6.67 DIPs.
        double scaleX = _source.PixelWidth / Math.Max(1, ActualWidth);
        double scaleY = _source.PixelHeight / Math.Max(1, ActualHeight);
        double dx = key switch { Key.Right => pixels / scaleX, Key.Left => -pixels / scaleX, _ => 0 };
        double dy = key switch { Key.Down => pixels / scaleY, Key.Up => -pixels / scaleY, _ => 0 };
        double newX = Math.Clamp(_selectionRect.X + dx, 0, Math.Max(0, ActualWidth - _selectionRect.Width));
        double newY = Math.Clamp(_selectionRect.Y + dy, 0, Math.Max(0, ActualHeight - _selectionRect.Height));
        SetRect(new Rect(newX, newY, _selectionRect.Width, _selectionRect.Height));
        ShowHandles();
    }

    /// <summary>Aplica un tamaño exacto en píxeles, centrado en la posición actual.</summary>
    private void ApplyExact_Click(object s, RoutedEventArgs e)
    {
        // Text that does not parse as a whole number leaves everything unchanged.
        if (!int.TryParse(ExactWidthBox.Text, out int pixelWidth) ||
            !int.TryParse(ExactHeightBox.Text, out int pixelHeight)) return;

        _updatingModeControls = true;
        PresetBox.SelectedIndex = 1; // Tamaño personalizado
        _updatingModeControls = false;

        // Stored as "custom:WxH", the form RestoreRegionMode reads back. The values are saved as
        // typed, and ApplyExactSize clamps them to the bitmap.
        App.Settings.Current.RegionPreset = $"custom:{pixelWidth}x{pixelHeight}";
        App.Settings.Save();

        ApplyExactSize(pixelWidth, pixelHeight);
    }

    private void PresetBox_SelectionChanged(object s, SelectionChangedEventArgs e)
    {
        // Ignores changes made during load or while the guard is set.
        if (!IsLoaded || _updatingModeControls || PresetBox.SelectedItem is not ComboBoxItem item) return;

        string tag = item.Tag?.ToString() ?? "";
        // The "free" entry leaves fixed-size mode and clears the saved preset. Any other tag must
        // parse as WxH, and tags that do not are ignored.
        if (tag.Equals("free", StringComparison.OrdinalIgnoreCase))
        {
            ExitFixedSizeMode();
            App.Settings.Current.RegionPreset = "";
            App.Settings.Save();
            return;
        }

        if (!TryParseSizeTag(tag, out int width, out int height)) return;

        ExactWidthBox.Text = width.ToString();
        ExactHeightBox.Text = height.ToString();
        App.Settings.Current.RegionPreset = tag;
        App.Settings.Save();
        ApplyExactSize(width, height);
    }

    /// <summary>
    /// A real ratio tag such as "16:9" leaves fixed-size mode, resets the size preset, ticks the
    /// lock box under the guard and reshapes the current selection. "current", or a tag that does
    /// not parse, only refreshes the ratio when the lock is already on.
    /// </summary>
    private void RatioPresetBox_SelectionChanged(object s, SelectionChangedEventArgs e)
    {
        if (!IsLoaded || _updatingModeControls || RatioPresetBox.SelectedItem is not ComboBoxItem item) return;

        string tag = item.Tag?.ToString() ?? "current";
        // The tag is saved even when it does not parse. The later Save call writes it along with
        // the lock state.
        App.Settings.Current.RegionAspectPreset = tag;

        if (!string.Equals(tag, "current", StringComparison.OrdinalIgnoreCase) &&
            TryParseAspectTag(tag, out double ratio))
        {
            ExitFixedSizeMode(clearPresetSelection: true);
            _lockedAspectRatio = ratio;
            _selectionMode = RegionSelectionMode.FixedAspect;
            _updatingModeControls = true;
            AspectLockCheck.IsChecked = true;
            _updatingModeControls = false;
            App.Settings.Current.RegionLockAspectRatio = true;
            ApplyAspectToCurrentSelection();
        }
        else if (AspectLockCheck.IsChecked == true && _selectionMode != RegionSelectionMode.FixedSize)
        {
            _lockedAspectRatio = ResolveRequestedAspectRatio();
            _selectionMode = RegionSelectionMode.FixedAspect;
        }

        App.Settings.Save();
        UpdateModeHint();
        if (HasSelection()) ShowHandles();
    }

    /// <summary>
    /// Clamps the size to the bitmap, optionally makes it the fixed size, and centres the frame on
    /// the current selection's centre, or on the pointer when there is no selection.
    /// </summary>
    private void ApplyExactSize(int pixelWidth, int pixelHeight, bool enterFixedMode = true)
    {
        pixelWidth = Math.Clamp(pixelWidth, 1, _source.PixelWidth);
        pixelHeight = Math.Clamp(pixelHeight, 1, _source.PixelHeight);

        if (enterFixedMode)
        {
            _fixedPixelWidth = pixelWidth;
            _fixedPixelHeight = pixelHeight;
            _lockedAspectRatio = (double)pixelWidth / Math.Max(1, pixelHeight);
            _selectionMode = RegionSelectionMode.FixedSize;
        }

        Point anchor = HasSelection()
            ? new Point(_selectionRect.X + _selectionRect.Width / 2, _selectionRect.Y + _selectionRect.Height / 2)
            : ClampPoint(Mouse.GetPosition(Root));
        PositionFixedSelectionAt(anchor, pixelWidth, pixelHeight);
        ShowHandles();
    }

    /// <summary>
    /// Reads the saved ratio and size presets back into the controls and the mode. The guard,
    /// released in finally, stops the handlers from firing while items are selected. The ratio
    /// combo is set first so ResolveRequestedAspectRatio can read it.
    /// </summary>
    private void RestoreRegionMode()
    {
        _updatingModeControls = true;
        try
        {
            string ratioPreset = App.Settings.Current.RegionAspectPreset;
            if (string.IsNullOrWhiteSpace(ratioPreset)) ratioPreset = "current";
            foreach (ComboBoxItem item in RatioPresetBox.Items)
            {
                if (string.Equals(item.Tag?.ToString(), ratioPreset, StringComparison.OrdinalIgnoreCase))
                {
                    RatioPresetBox.SelectedItem = item;
                    break;
                }
            }

            string saved = App.Settings.Current.RegionPreset ?? "";
            // A custom size selects entry 1 of the size combo. A named size such as "1920x1080"
            // selects the item whose tag matches. If none matches, the combo is left as it was but
            // fixed-size mode still applies.
            if (saved.StartsWith("custom:", StringComparison.OrdinalIgnoreCase) &&
                TryParseSizeTag(saved.Substring("custom:".Length), out int cw, out int ch))
            {
                ExactWidthBox.Text = cw.ToString();
                ExactHeightBox.Text = ch.ToString();
                PresetBox.SelectedIndex = 1;
                _fixedPixelWidth = cw;
                _fixedPixelHeight = ch;
                _lockedAspectRatio = (double)cw / Math.Max(1, ch);
                _selectionMode = RegionSelectionMode.FixedSize;
            }
            else if (TryParseSizeTag(saved, out int pw, out int ph))
            {
                foreach (ComboBoxItem item in PresetBox.Items)
                {
                    if (string.Equals(item.Tag?.ToString(), saved, StringComparison.OrdinalIgnoreCase))
                    {
                        PresetBox.SelectedItem = item;
                        break;
                    }
                }
                ExactWidthBox.Text = pw.ToString();
                ExactHeightBox.Text = ph.ToString();
                _fixedPixelWidth = pw;
                _fixedPixelHeight = ph;
                _lockedAspectRatio = (double)pw / Math.Max(1, ph);
                _selectionMode = RegionSelectionMode.FixedSize;
            }
            else if (AspectLockCheck.IsChecked == true)
            {
                _lockedAspectRatio = ResolveRequestedAspectRatio();
                _selectionMode = RegionSelectionMode.FixedAspect;
            }
            else
            {
                _selectionMode = RegionSelectionMode.Free;
            }
        }
        finally
        {
            _updatingModeControls = false;
        }

        // Only fixed-size mode shows a frame straight away. The other modes wait for the user to
        // drag.
        if (_selectionMode == RegionSelectionMode.FixedSize && _fixedPixelWidth.HasValue && _fixedPixelHeight.HasValue)
        {
            // Al abrir, reposiciona el marco fijo tamaño en el puntero actual.
            PositionFixedSelectionAt(
                ClampPoint(Mouse.GetPosition(Root)),
                _fixedPixelWidth.Value,
                _fixedPixelHeight.Value);
            ShowHandles();
        }
        else
        {
            UpdateModeHint();
        }
    }

    /// <summary>
    /// Drops the fixed size and falls back to fixed-aspect mode if the lock box is ticked, or free
    /// mode if it is not. With clearPresetSelection, the size combo goes back to entry 0 and the
    /// saved preset is cleared, but the settings are not saved here.
    /// </summary>
    private void ExitFixedSizeMode(bool clearPresetSelection = false)
    {
        _fixedPixelWidth = null;
        _fixedPixelHeight = null;
        if (AspectLockCheck.IsChecked == true)
        {
            _lockedAspectRatio = ResolveRequestedAspectRatio();
            _selectionMode = RegionSelectionMode.FixedAspect;
        }
        else
        {
            _selectionMode = RegionSelectionMode.Free;
        }

        if (clearPresetSelection)
        {
            _updatingModeControls = true;
            PresetBox.SelectedIndex = 0;
            _updatingModeControls = false;
            App.Settings.Current.RegionPreset = "";
        }
        UpdateModeHint();
        if (HasSelection()) ShowHandles();
    }

    private void PositionFixedSelectionAt(Point center)
    {
        // Does nothing if the fixed size has not been set.
        if (!_fixedPixelWidth.HasValue || !_fixedPixelHeight.HasValue) return;
        PositionFixedSelectionAt(center, _fixedPixelWidth.Value, _fixedPixelHeight.Value);
    }

    /// <summary>
    /// Converts a pixel size to DIPs, caps it at the window size, and centres it on the point,
    /// shifting it inward at the edges. Example: a 2560×1440 source in a 1706.7×960 window gives a
    /// scale of 1.5, so 1920×1080 pixels becomes 1280×720 DIPs. A centre of (100, 100) then puts
    /// the frame at (0, 0).
    /// </summary>
    private void PositionFixedSelectionAt(Point center, int pixelWidth, int pixelHeight)
    {
        double scaleX = _source.PixelWidth / Math.Max(1, ActualWidth);
        double scaleY = _source.PixelHeight / Math.Max(1, ActualHeight);

        pixelWidth = Math.Clamp(pixelWidth, 1, _source.PixelWidth);
        pixelHeight = Math.Clamp(pixelHeight, 1, _source.PixelHeight);

        double targetWidth = Math.Min(ActualWidth, pixelWidth / scaleX);
        double targetHeight = Math.Min(ActualHeight, pixelHeight / scaleY);

        double left = Math.Clamp(center.X - targetWidth / 2, 0, Math.Max(0, ActualWidth - targetWidth));
        double top = Math.Clamp(center.Y - targetHeight / 2, 0, Math.Max(0, ActualHeight - targetHeight));

        SetRect(new Rect(left, top, targetWidth, targetHeight));
    }

    /// <summary>
    /// Resolves the ratio in this order: a parsable ratio preset, then the current selection's
    /// shape, then the exact-size boxes, then the stored ratio, then 16/9. The null-conditional
    /// accesses let a missing control fall through to the next source.
    /// </summary>
    private double ResolveRequestedAspectRatio()
    {
        if (RatioPresetBox?.SelectedItem is ComboBoxItem item)
        {
            string tag = item.Tag?.ToString() ?? "";
            if (TryParseAspectTag(tag, out double configured)) return configured;
        }
        if (HasSelection() && _selectionRect.Height > 0)
            return _selectionRect.Width / _selectionRect.Height;
        if (int.TryParse(ExactWidthBox?.Text, out int w) &&
            int.TryParse(ExactHeightBox?.Text, out int h) && w > 0 && h > 0)
            return (double)w / h;
        return _lockedAspectRatio > 0 ? _lockedAspectRatio : 16d / 9d;
    }

    /// <summary>
    /// Keeps the current width and centre and derives the height from the ratio. If the height is
    /// too tall it is shrunk and the width rescaled to match. Example: ratio 1 with width 800 in a
    /// 720-DIP-high window gives 720×720.
    /// </summary>
    private void ApplyAspectToCurrentSelection()
    {
        if (!HasSelection() || _lockedAspectRatio <= 0) return;
        double centerX = _selectionRect.X + _selectionRect.Width / 2;
        double centerY = _selectionRect.Y + _selectionRect.Height / 2;
        double width = _selectionRect.Width;
        double height = width / _lockedAspectRatio;
        if (height > ActualHeight)
        {
            height = ActualHeight;
            width = height * _lockedAspectRatio;
        }
        if (width > ActualWidth)
        {
            width = ActualWidth;
            height = width / _lockedAspectRatio;
        }
        double left = Math.Clamp(centerX - width / 2, 0, Math.Max(0, ActualWidth - width));
        double top = Math.Clamp(centerY - height / 2, 0, Math.Max(0, ActualHeight - height));
        SetRect(new Rect(left, top, width, height));
    }

    private void UpdateModeHint()
    {
        // Returns early if the hint text block is not there.
        if (ActionHintText == null) return;
        if (_selectionMode == RegionSelectionMode.FixedSize && _fixedPixelWidth.HasValue && _fixedPixelHeight.HasValue)
        {
            ActionHintText.Text = $"{LocalizationService.T("Tamaño fijo")} {_fixedPixelWidth} × {_fixedPixelHeight} px · {LocalizationService.T("arrastra fuera para recolocar")}";
            return;
        }
        if (_selectionMode == RegionSelectionMode.FixedAspect)
        {
            ActionHintText.Text = $"{LocalizationService.T("Proporción fija")} {FormatAspect(_lockedAspectRatio)} · {LocalizationService.T("arrastra para seleccionar")}";
            return;
        }
        ActionHintText.Text = LocalizationService.T("Modo libre") + " · " + LocalizationService.T("arrastra para seleccionar");
    }

    /// <summary>
    /// Snaps to common ratio names within 0.01, or 0.02 for 21:9. Anything else is printed with up
    /// to three decimals in the current culture, so 1.85 shows as "1.85".
    /// </summary>
    private static string FormatAspect(double ratio)
    {
        if (Math.Abs(ratio - 1.0) < 0.01) return "1:1";
        if (Math.Abs(ratio - 4.0 / 3.0) < 0.01) return "4:3";
        if (Math.Abs(ratio - 3.0 / 2.0) < 0.01) return "3:2";
        if (Math.Abs(ratio - 16.0 / 9.0) < 0.01) return "16:9";
        if (Math.Abs(ratio - 16.0 / 10.0) < 0.01) return "16:10";
        if (Math.Abs(ratio - 21.0 / 9.0) < 0.02) return "21:9";
        if (Math.Abs(ratio - 9.0 / 16.0) < 0.01) return "9:16";
        if (Math.Abs(ratio - 0.8) < 0.01) return "4:5";
        return ratio.ToString("0.###");
    }

    /// <summary>
    /// Accepts "WxH" with a lowercase x and optional spaces, so " 800 x 600 " parses. Zero,
    /// negative numbers or extra parts fail. Callers remove any "custom:" prefix first.
    /// </summary>
    private static bool TryParseSizeTag(string tag, out int width, out int height)
    {
        width = height = 0;
        if (string.IsNullOrWhiteSpace(tag) || !tag.Contains('x')) return false;
        string[] parts = tag.Split('x', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return parts.Length == 2 && int.TryParse(parts[0], out width) && width > 0 &&
               int.TryParse(parts[1], out height) && height > 0;
    }

    /// <summary>
    /// "16:9" gives 1.777…. The numbers are parsed in the current culture. "current", an empty tag,
    /// or a non-positive side returns false.
    /// </summary>
    private static bool TryParseAspectTag(string tag, out double ratio)
    {
        ratio = 0;
        if (string.IsNullOrWhiteSpace(tag) || string.Equals(tag, "current", StringComparison.OrdinalIgnoreCase))
            return false;

        string[] parts = tag.Split(':', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length != 2 ||
            !double.TryParse(parts[0], out double w) ||
            !double.TryParse(parts[1], out double h) ||
            w <= 0 || h <= 0) return false;
        ratio = w / h;
        return true;
    }

    /// <summary>
    /// Grows whichever side is too short to match the ratio, then scales both down together so the
    /// rectangle fits the room from the anchor in the drag's direction. Example: anchor (100, 100)
    /// and pointer (500, 200) at 16:9 give 400×100, and since 4 is greater than 1.78 the height
    /// becomes 225.
    /// </summary>
    private Rect RectFromPointsWithAspect(Point anchor, Point current, double ratio)
    {
        if (ratio <= 0) return RectFromPoints(anchor, current);

        double rawWidth = current.X - anchor.X;
        double rawHeight = current.Y - anchor.Y;
        double absWidth = Math.Abs(rawWidth);
        double absHeight = Math.Abs(rawHeight);
        // A movement under half a DIP on both axes gives an empty rectangle at the anchor, so the
        // ratio never divides into zero.
        if (absWidth < 0.5 && absHeight < 0.5) return new Rect(anchor, anchor);

        if (absHeight < 0.5) absHeight = absWidth / ratio;
        else if (absWidth < 0.5) absWidth = absHeight * ratio;
        else if (absWidth / absHeight > ratio) absHeight = absWidth / ratio;
        else absWidth = absHeight * ratio;

        // The room is measured toward the side the pointer moved to: the rest of the window for
        // right and down, the anchor's own coordinate for left and up.
        double maxWidth = rawWidth >= 0 ? ActualWidth - anchor.X : anchor.X;
        double maxHeight = rawHeight >= 0 ? ActualHeight - anchor.Y : anchor.Y;
        double scale = 1;
        if (absWidth > maxWidth && absWidth > 0) scale = Math.Min(scale, maxWidth / absWidth);
        if (absHeight > maxHeight && absHeight > 0) scale = Math.Min(scale, maxHeight / absHeight);
        absWidth *= Math.Max(0, scale);
        absHeight *= Math.Max(0, scale);

        double left = rawWidth >= 0 ? anchor.X : anchor.X - absWidth;
        double top = rawHeight >= 0 ? anchor.Y : anchor.Y - absHeight;
        return new Rect(left, top, absWidth, absHeight);
    }

    private void Capture_Click(object s, RoutedEventArgs e) => CaptureCurrent();

    /// <summary>
    /// Returns the whole bitmap unchanged, with a pixel rectangle that covers all of it.
    /// </summary>
    private void FullScreen_Click(object s, RoutedEventArgs e)
    {
        RequestedAction = RegionCaptureAction.Capture;
        Result = _source;
        SelectedPixelRect = new Int32Rect(0, 0, _source.PixelWidth, _source.PixelHeight);
        DialogResult = true;
        Close();
    }


    /// <summary>
    /// Quick actions only need the pixel rectangle, so no bitmap is cropped for them.
    /// </summary>
    private void ReadCode_Click(object s, RoutedEventArgs e) => CompleteQuickAction(RegionCaptureAction.Barcode);
    private void TranslateRegion_Click(object s, RoutedEventArgs e) => CompleteQuickAction(RegionCaptureAction.Translate);
    private void Cancel_Click(object s, RoutedEventArgs e) => Cancel();
    /// <summary>
    /// Crops the chosen pixels from the source and freezes the crop before it is returned. Without
    /// a valid selection nothing happens and the window stays open.
    /// </summary>
    private void CaptureCurrent()
    {
        if (!TrySetSelectedRegion()) return;
        RequestedAction = RegionCaptureAction.Capture;
        Result = new CroppedBitmap(_source, SelectedPixelRect!.Value);
        Result.Freeze();
        DialogResult = true;
        Close();
    }

    private void CompleteQuickAction(RegionCaptureAction action)
    {
        if (!TrySetSelectedRegion()) return;
        RequestedAction = action;
        Result = null;
        DialogResult = true;
        Close();
    }

    /// <summary>
    /// Converts the selection to source pixels. The origin is clamped inside the bitmap, and the
    /// size to at least 1 pixel and at most what remains to the right or below. Example: a
    /// selection at X 959.8 with width 200 at scale 2, on a 1920-pixel source, gives x 1920 clamped
    /// to 1919 and width 1.
    /// </summary>
    private bool TrySetSelectedRegion()
    {
        if (!HasSelection()) return false;
        double scaleX = _source.PixelWidth / Math.Max(1, ActualWidth);
        double scaleY = _source.PixelHeight / Math.Max(1, ActualHeight);
        int x = Math.Clamp((int)Math.Round(_selectionRect.X * scaleX), 0, _source.PixelWidth - 1);
        int y = Math.Clamp((int)Math.Round(_selectionRect.Y * scaleY), 0, _source.PixelHeight - 1);
        int width = Math.Clamp((int)Math.Round(_selectionRect.Width * scaleX), 1, _source.PixelWidth - x);
        int height = Math.Clamp((int)Math.Round(_selectionRect.Height * scaleY), 1, _source.PixelHeight - y);
        SelectedPixelRect = new Int32Rect(x, y, width, height);
        return true;
    }
    /// <summary>
    /// Releases any capture still held by a drag in progress when the window closes.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        if (Mouse.Captured != null)
            Mouse.Capture(null);
        base.OnClosed(e);
    }

    /// <summary>
    /// Setting DialogResult to false marks the dialog as cancelled.
    /// </summary>
    private void Cancel()
    {
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// Goes back to the state with no selection: one full shade, no bands, no badge and no handles.
    /// </summary>
    private void ClearSelection()
    {
        _selectionRect = Rect.Empty;
        Selection.Visibility = SizeBadge.Visibility = Visibility.Collapsed;
        InitialShade.Visibility = Visibility.Visible;
        ShadeTop.Visibility = ShadeLeft.Visibility = ShadeRight.Visibility = ShadeBottom.Visibility = Visibility.Collapsed;
        HideHandles();
    }

    /// <summary>
    /// The 3-DIP limit matches the mouse-up discard rule and the minimum size kept by the corner
    /// drags.
    /// </summary>
    private bool HasSelection() => !_selectionRect.IsEmpty && _selectionRect.Width >= 3 && _selectionRect.Height >= 3;
    /// <summary>
    /// Keeps pointer positions inside the window, so anchors and frame centres never lie outside
    /// the overlay.
    /// </summary>
    private Point ClampPoint(Point p) => new(Math.Clamp(p.X, 0, ActualWidth), Math.Clamp(p.Y, 0, ActualHeight));
    /// <summary>
    /// Normalises two corners in any order into a rectangle with non-negative size.
    /// </summary>
    private static Rect RectFromPoints(Point a, Point b) => new(new Point(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y)), new Point(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y)));
}
