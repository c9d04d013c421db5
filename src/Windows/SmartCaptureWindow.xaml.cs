/*
 * Shows a full-screen frozen screenshot and highlights the screen element under the cursor, so the
 * user can crop to it. Each cursor move asks SmartElementService for the stack of candidate
 * targets at that point. Tab, Shift+Tab or the mouse wheel then step through those candidates.
 * Enter or a left click crops the source bitmap to the chosen target and closes the dialog with
 * true. Escape or a right click closes it with false.
 */
using System.Media;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using ScreenShotPro.Services;

namespace ScreenShotPro.Windows;

public partial class SmartCaptureWindow : Window
{
    [StructLayout(LayoutKind.Sequential)] private struct POINT { public int X, Y; }
    [DllImport("user32.dll")] private static extern bool GetCursorPos(out POINT lpPoint);
    private readonly BitmapSource _source;
    private IReadOnlyList<SmartCaptureTarget> _candidates = Array.Empty<SmartCaptureTarget>();
    private SmartCaptureTarget? _target;
    private int _candidateIndex;
    /// <summary>
    /// Starts at int.MinValue so the first cursor position never matches the cached one.
    /// </summary>
    private int _lastScreenX = int.MinValue, _lastScreenY = int.MinValue;
    public BitmapSource? Result { get; private set; }
    public Int32Rect? SelectedPixelRect { get; private set; }
    public SmartCaptureWindow(BitmapSource source)
    {
        InitializeComponent(); _source = source; BackgroundImage.Source = source;
        Left = SystemParameters.VirtualScreenLeft; Top = SystemParameters.VirtualScreenTop;
        Width = SystemParameters.VirtualScreenWidth; Height = SystemParameters.VirtualScreenHeight;
        SourceInitialized += (_, _) => DpiService.PlaceOnVirtualScreen(this);
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) Cancel();
            else if (e.Key == Key.Enter) { AcceptCurrent(); e.Handled = true; }
            else if (e.Key == Key.Tab) { CycleCandidate(Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? -1 : 1); e.Handled = true; }
        };
        // The first lookup is queued on the dispatcher rather than run inline, so it happens after
        // the Loaded handlers have finished.
        Loaded += (_, _) => { LocalizationService.Apply(this); Dispatcher.BeginInvoke(new Action(UpdateTargetFromCursor)); };
    }
    private void Root_MouseMove(object sender, MouseEventArgs e) => UpdateTargetFromCursor();

    private void UpdateTargetFromCursor()
    {
        if (!GetCursorPos(out POINT p)) return;
        // Skips a repeat lookup while the cursor stays still, but only once a target exists; with
        // no target, each move retries.
        if (p.X == _lastScreenX && p.Y == _lastScreenY && _target != null) return;
        _lastScreenX = p.X; _lastScreenY = p.Y;
        _candidates = SmartElementService.FindTargetsAt(p.X, p.Y, App.Settings.Current.SmartCapturePreferControls);
        _candidateIndex = 0;
        _target = _candidates.FirstOrDefault();
        UpdateHighlight();
    }

    private void Root_MouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Scrolling the wheel up (positive delta) steps back through the candidates, and scrolling
        // down steps forward.
        CycleCandidate(e.Delta > 0 ? -1 : 1);
        e.Handled = true;
    }

    private void CycleCandidate(int direction)
    {
        if (_candidates.Count <= 1) return;
        // C# % keeps the sign of the dividend, so stepping back from index 0 of 3 gives -1, which
        // the next line wraps to 2.
        _candidateIndex = (_candidateIndex + direction) % _candidates.Count;
        if (_candidateIndex < 0) _candidateIndex += _candidates.Count;
        _target = _candidates[_candidateIndex];
        UpdateHighlight();
    }
    private void UpdateHighlight()
    {
        if (_target == null) { Highlight.Visibility = Badge.Visibility = Visibility.Collapsed; return; }
        // Ratios of source pixels to window units. A 3840-pixel-wide capture shown in a 1920-unit
        // window gives sx = 2, so a target at screen pixel 1000 is drawn at 500.
        double sx = _source.PixelWidth / Math.Max(1, ActualWidth), sy = _source.PixelHeight / Math.Max(1, ActualHeight);
        var bounds = System.Windows.Forms.SystemInformation.VirtualScreen;
        // Target coordinates are screen pixels, so subtracting the virtual-screen origin makes
        // them relative to the bitmap even when monitors sit left of or above the primary one.
        double x = (_target.X - bounds.Left) / sx, y = (_target.Y - bounds.Top) / sy;
        double w = _target.Width / sx, h = _target.Height / sy;
        Canvas.SetLeft(Highlight, x); Canvas.SetTop(Highlight, y); Highlight.Width = w; Highlight.Height = h;
        Highlight.Visibility = Visibility.Visible;
        TargetText.Text = string.IsNullOrWhiteSpace(_target.Label) ? LocalizationService.T("Elemento de Windows") : _target.Label;
        string index = _candidates.Count > 1 ? $" · {_candidateIndex + 1}/{_candidates.Count}" : "";
        TargetSize.Text = $"{_target.Width} × {_target.Height} px · {LocalizationService.T(_target.IsChild ? "control" : "ventana")} · {_target.Source}{index}";
        // Measuring first makes DesiredSize valid, so the badge can be kept inside the window's
        // right edge.
        Badge.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        double bx = Math.Clamp(x, 0, Math.Max(0, ActualWidth - Badge.DesiredSize.Width));
        // The badge goes 42 units above the highlight when there is room, otherwise 6 below it,
        // capped 42 above the window bottom.
        double by = y > 44 ? y - 42 : Math.Min(ActualHeight - 42, y + h + 6);
        Canvas.SetLeft(Badge, bx); Canvas.SetTop(Badge, Math.Max(0, by)); Badge.Visibility = Visibility.Visible;
    }
    /// <summary>
    /// Refreshes the target first so the click accepts what is under the pointer right now.
    /// </summary>
    private void Root_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) { UpdateTargetFromCursor(); AcceptCurrent(); e.Handled = true; }
    private void AcceptCurrent()
    {
        if (_target == null) { SystemSounds.Beep.Play(); return; }
        var bounds = System.Windows.Forms.SystemInformation.VirtualScreen;
        // Clamping keeps the crop rectangle inside the bitmap, with at least one pixel per side.
        // In a 1920-wide source, x = 1900 with width 100 becomes width 20.
        int x = Math.Clamp(_target.X - bounds.Left, 0, _source.PixelWidth - 1);
        int y = Math.Clamp(_target.Y - bounds.Top, 0, _source.PixelHeight - 1);
        int w = Math.Clamp(_target.Width, 1, _source.PixelWidth - x);
        int h = Math.Clamp(_target.Height, 1, _source.PixelHeight - y);
        SelectedPixelRect = new Int32Rect(x, y, w, h);
        Result = new CroppedBitmap(_source, SelectedPixelRect.Value); Result.Freeze();
        DialogResult = true; Close();
    }
    private void Root_MouseRightButtonDown(object sender, MouseButtonEventArgs e) => Cancel();
    private void Cancel() { DialogResult = false; Close(); }
}
