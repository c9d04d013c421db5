/*
 * Wraps one element in a box that can be dragged, resized from four corner thumbs and rotated from
 * a top thumb, all positioned through Canvas.Left/Top. Selection and lock state only change what
 * Refresh shows; the editor decides selection in reply to SelectRequested. Body drags and thumb
 * drags raise InteractionStarted at the start and InteractionCompleted at the end, and body drags
 * report each step through Moved. Dragging and rotating need the parent to be an IInputElement,
 * because pointer positions are read in its coordinates.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace ScreenShotPro.Controls;

/// <summary>
/// Caja movible, redimensionable y giratoria que envuelve un objeto de anotación (Payload) en el lienzo del Editor PRO.
/// El editor escucha sus eventos para la selección, los grupos, las guías magnéticas y deshacer.
/// </summary>
public sealed class DesignerItem : ContentControl
{
    /// <summary>
    /// Lower bound for both sides after a corner resize.
    /// </summary>
    private const double MinSize = 8;
    private readonly Rectangle _outline;
    private readonly Thumb[] _handles;
    private readonly Thumb _rotateHandle;
    private readonly RotateTransform _rotation = new();
    /// <summary>
    /// Last pointer position in parent coordinates during a body drag; it is null when no drag is
    /// in progress, which MouseMove and MouseLeftButtonUp test.
    /// </summary>
    private Point? _dragOrigin;

    public DesignerItem(UIElement payload)
    {
        Payload = payload;
        // Resize_DragDelta and Rotate_DragDelta assume that rotation happens about the centre when
        // they compute corners and the pivot.
        RenderTransformOrigin = new Point(0.5, 0.5);
        RenderTransform = _rotation;
        Focusable = false;

        var root = new Grid { Background = Brushes.Transparent };
        root.Children.Add(payload);
        // The negative margin draws the dashed outline just outside the content, and it ignores
        // hit tests so that clicks reach the content.
        _outline = new Rectangle
        {
            Stroke = new SolidColorBrush(Color.FromRgb(124, 58, 237)), StrokeThickness = 1.2, StrokeDashArray = new DoubleCollection { 4, 2 },
            IsHitTestVisible = false, Margin = new Thickness(-3), Visibility = Visibility.Collapsed
        };
        root.Children.Add(_outline);

        _handles = new[] { MakeHandle("TL", HorizontalAlignment.Left, VerticalAlignment.Top, Cursors.SizeNWSE),
                           MakeHandle("TR", HorizontalAlignment.Right, VerticalAlignment.Top, Cursors.SizeNESW),
                           MakeHandle("BL", HorizontalAlignment.Left, VerticalAlignment.Bottom, Cursors.SizeNESW),
                           MakeHandle("BR", HorizontalAlignment.Right, VerticalAlignment.Bottom, Cursors.SizeNWSE) };
        foreach (var handle in _handles)
        {
            handle.DragDelta += Resize_DragDelta;
            root.Children.Add(handle);
        }
        _rotateHandle = MakeHandle("R", HorizontalAlignment.Center, VerticalAlignment.Top, Cursors.Hand);
        _rotateHandle.Margin = new Thickness(0, -30, 0, 0);
        _rotateHandle.DragDelta += Rotate_DragDelta;
        root.Children.Add(_rotateHandle);
        Content = root;

        MouseLeftButtonDown += Item_MouseLeftButtonDown;
        MouseMove += Item_MouseMove;
        MouseLeftButtonUp += Item_MouseLeftButtonUp;
    }

    /// <summary>Pulsación sobre el objeto; el argumento indica Ctrl (añadir a la selección).</summary>
    public event Action<DesignerItem, bool>? SelectRequested;
    /// <summary>Empieza un movimiento, un cambio de tamaño o un giro.</summary>
    public event Action<DesignerItem>? InteractionStarted;
    /// <summary>El objeto se ha movido este desplazamiento (para mover su grupo y ajustar a las guías).</summary>
    public event Action<DesignerItem, double, double>? Moved;
    /// <summary>Termina la interacción: es un paso de deshacer.</summary>
    public event Action<DesignerItem>? InteractionCompleted;

    public UIElement Payload { get; }
    public bool IsLocked { get; private set; }
    public double RotationDegrees => _rotation.Angle;
    public Guid? GroupId { get; set; }
    public bool IsSelected { get; private set; }
    public bool IsPrimarySelection { get; private set; }

    public void SetLocked(bool locked)
    {
        IsLocked = locked;
        Refresh();
    }

    public void SetRotation(double degrees)
    {
        // Folds any angle into (-180, 180]: 350 becomes -10, -190 becomes 170, and both 180 and
        // -180 end as 180.
        var normalized = degrees % 360;
        if (normalized > 180) normalized -= 360;
        if (normalized <= -180) normalized += 360;
        _rotation.Angle = normalized;
    }

    public void SetSelection(bool selected, bool primary)
    {
        IsSelected = selected;
        // Only a selected item can be primary, so handles never show on an unselected one.
        IsPrimarySelection = selected && primary;
        Refresh();
    }

    public void Refresh()
    {
        _outline.Visibility = IsSelected ? Visibility.Visible : Visibility.Collapsed;
        _outline.Stroke = new SolidColorBrush(IsLocked ? Color.FromRgb(148, 163, 184) : Color.FromRgb(124, 58, 237));
        // Handles show only on the primary, unlocked item; other selected items get only the
        // outline, which is grey when locked.
        var handles = IsPrimarySelection && !IsLocked ? Visibility.Visible : Visibility.Collapsed;
        foreach (var handle in _handles) handle.Visibility = handles;
        _rotateHandle.Visibility = handles;
        Payload.InvalidateVisual();
        InvalidateMeasure();
    }

    private Thumb MakeHandle(string tag, HorizontalAlignment h, VerticalAlignment v, Cursor cursor)
    {
        var thumb = new Thumb
        {
            Tag = tag, Width = 10, Height = 10, HorizontalAlignment = h, VerticalAlignment = v, Cursor = cursor,
            Margin = new Thickness(h == HorizontalAlignment.Left ? -8 : 0, v == VerticalAlignment.Top ? -8 : 0, h == HorizontalAlignment.Right ? -8 : 0, v == VerticalAlignment.Bottom ? -8 : 0),
            Background = Brushes.White, BorderBrush = new SolidColorBrush(Color.FromRgb(124, 58, 237)), BorderThickness = new Thickness(1.5),
            Visibility = Visibility.Collapsed
        };
        // Marking these routed events handled stops them from bubbling further up the tree.
        thumb.DragStarted += (_, e) => { InteractionStarted?.Invoke(this); e.Handled = true; };
        thumb.DragCompleted += (_, e) => { InteractionCompleted?.Invoke(this); e.Handled = true; };
        return thumb;
    }

    private void Item_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Presses on a thumb are left to the thumb's own drag logic, so they neither select the
        // item nor start a body move.
        if (e.OriginalSource is DependencyObject source && FindAncestor<Thumb>(source) != null) return;
        SelectRequested?.Invoke(this, Keyboard.Modifiers.HasFlag(ModifierKeys.Control));
        e.Handled = true;
        // A locked item can still be selected, but it is not moved.
        if (IsLocked || Parent is not IInputElement canvas) return;
        _dragOrigin = e.GetPosition(canvas);
        // Capturing the mouse keeps move and up events arriving even when the pointer leaves the
        // item.
        CaptureMouse();
        InteractionStarted?.Invoke(this);
    }

    private void Item_MouseMove(object sender, MouseEventArgs e)
    {
        if (_dragOrigin is not Point origin || e.LeftButton != MouseButtonState.Pressed || Parent is not IInputElement canvas) return;
        var now = e.GetPosition(canvas);
        double dx = now.X - origin.X, dy = now.Y - origin.Y;
        // Jitter below 0.01 on both axes is ignored.
        if (Math.Abs(dx) < 0.01 && Math.Abs(dy) < 0.01) return;
        Canvas.SetLeft(this, Canvas.GetLeft(this) + dx);
        Canvas.SetTop(this, Canvas.GetTop(this) + dy);
        // The origin advances on every step, so Moved carries the delta since the previous event,
        // not since the press.
        _dragOrigin = now;
        Moved?.Invoke(this, dx, dy);
    }

    private void Item_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Only ends a drag that this item started; a release after a thumb drag or after a locked
        // press does nothing.
        if (_dragOrigin == null) return;
        _dragOrigin = null;
        ReleaseMouseCapture();
        InteractionCompleted?.Invoke(this);
        e.Handled = true;
    }

    private void Resize_DragDelta(object sender, DragDeltaEventArgs e)
    {
        if (IsLocked || sender is not Thumb { Tag: string corner }) return;
        // El cambio llega en coordenadas del objeto girado: se pasa al lienzo para mover la esquina correcta.
        double left = Canvas.GetLeft(this), top = Canvas.GetTop(this), width = ActualWidth, height = ActualHeight;
        double dx = e.HorizontalChange, dy = e.VerticalChange;
        // Tags name the corner: left corners (TL, BL) lose width as the pointer moves right, and
        // top corners (TL, TR) lose height as it moves down.
        double newWidth = corner.EndsWith('L') ? width - dx : width + dx;
        double newHeight = corner.StartsWith('T') ? height - dy : height + dy;
        newWidth = Math.Max(MinSize, newWidth);
        newHeight = Math.Max(MinSize, newHeight);
        // La esquina opuesta se queda donde está en pantalla, también con el objeto girado (gira sobre su centro).
        bool anchorRight = corner.EndsWith('L'), anchorBottom = corner.StartsWith('T');
        // Gives the position of the fixed corner for a box at (l, t) of size w x h: its centre
        // plus the rotated centre-to-corner vector. Subtracting the result for the new size at the
        // origin from the result for the old box gives the new left/top. For example, an unrotated
        // 100x50 box at (0,0) dragged from TL by dx 10 gets width 90, anchor (100,50) and offset
        // (90,50), so left becomes 10.
        Point Anchor(double l, double t, double w, double h)
            => new Point(l + w / 2, t + h / 2) + _rotation.Value.Transform(new Vector((anchorRight ? w : 0) - w / 2, (anchorBottom ? h : 0) - h / 2));
        var anchor = Anchor(left, top, width, height);
        var offset = Anchor(0, 0, newWidth, newHeight);
        Canvas.SetLeft(this, anchor.X - offset.X);
        Canvas.SetTop(this, anchor.Y - offset.Y);
        Width = newWidth;
        Height = newHeight;
        Refresh();
    }

    private void Rotate_DragDelta(object sender, DragDeltaEventArgs e)
    {
        if (IsLocked || Parent is not IInputElement canvas) return;
        var mouse = Mouse.GetPosition(canvas);
        // The pivot is the unrotated centre, which rotation leaves in place.
        var centre = new Point(Canvas.GetLeft(this) + ActualWidth / 2, Canvas.GetTop(this) + ActualHeight / 2);
        // Adding 90 makes a pointer straight above the centre give 0, since atan2(-1, 0) is -90
        // degrees.
        var angle = Math.Atan2(mouse.Y - centre.Y, mouse.X - centre.X) * 180 / Math.PI + 90;
        // Shift snaps the angle to 15-degree steps, so 37 rounds to 30.
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) angle = Math.Round(angle / 15) * 15;
        SetRotation(angle);
    }
}
