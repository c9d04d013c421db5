/*
 * Draws an on-screen ruler whose ticks mark device pixels, or mm, cm or inches derived from the
 * monitor's reported DPI, and lets the user fix two points A and B to measure between them.
 * Positions are kept in device pixels, with -1 meaning unset, and converted to and from WPF
 * logical units by multiplying or dividing by AxisScale, the DPI scale of the active axis. Draw
 * rebuilds every tick and label on the Ticks canvas and then refreshes the A/B markers, so
 * orientation, unit and size changes all funnel through it. Preferences are read from
 * App.Settings.Current when the window loads, written back as controls change, and saved when it
 * closes.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using ScreenShotPro.Services;

namespace ScreenShotPro.Windows
{
    public partial class RulerWindow : Window
    {
        /// <summary>
        /// True when the ruler measures along Y; this switches AxisScale and AxisDpi to their Y
        /// values and makes every drawing helper lay out vertically.
        /// </summary>
        private bool _vertical;
        /// <summary>
        /// Device-pixel offset under the pointer while follow mode is on, or -1 when the pointer is
        /// outside the ruler or follow mode is off.
        /// </summary>
        private int _hoverPx = -1;
        /// <summary>
        /// Device-pixel offset of the first fixed point, or -1 when none is set.
        /// </summary>
        private int _pointA = -1;
        /// <summary>
        /// Device-pixel offset of the second fixed point; it is only set while A exists, and -1
        /// otherwise.
        /// </summary>
        private int _pointB = -1;
        /// <summary>
        /// When true, header dragging is ignored and the resize grip is removed.
        /// </summary>
        private bool _locked;
        /// <summary>
        /// One of px, mm, cm or in; FormatDistance treats any other value as px.
        /// </summary>
        private string _unit = "px";

        public RulerWindow()
        {
            InitializeComponent();
            // Settings are applied here rather than earlier because Draw, UpdatePointerVisuals and
            // the unit handler all return early until IsLoaded is true; persist: false keeps
            // restoring from writing the same values straight back.
            Loaded += (_, _) =>
            {
                var settings = App.Settings.Current;
                Topmost = settings.RulerTopMost;
                TopMostButton.IsChecked = Topmost;
                TopMostMenu.IsChecked = Topmost;
                FollowPointerButton.IsChecked = settings.RulerFollowPointer;
                FollowPointerMenu.IsChecked = settings.RulerFollowPointer;
                SetLocked(settings.RulerLocked, persist: false);
                // A missing or unknown stored unit falls back to px, so the formatting and tick
                // code only ever sees the four supported tags.
                _unit = settings.RulerUnit is "px" or "mm" or "cm" or "in" ? settings.RulerUnit : "px";
                SelectUnit(_unit);
                // The comparison ignores case, and any value other than Vertical restores a
                // horizontal ruler.
                SetVertical(string.Equals(settings.RulerOrientation, "Vertical", StringComparison.OrdinalIgnoreCase), persist: false);
                LocalizationService.Apply(this);
                Draw();
                UpdatePointerVisuals();
            };
            Closing += (_, _) => PersistPreferences();
        }

        /// <summary>
        /// Returns the Tag of the selected ComboBoxItem as text, or the fallback when nothing is
        /// selected or the item has no tag.
        /// </summary>
        private static string SelectedTag(ComboBox box, string fallback)
            => (box.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? fallback;

        /// <summary>
        /// Matches items by Tag ignoring case; if no item matches, the first item is selected
        /// instead.
        /// </summary>
        private void SelectUnit(string unit)
        {
            foreach (var item in UnitBox.Items.OfType<ComboBoxItem>())
            {
                if (string.Equals(item.Tag?.ToString(), unit, StringComparison.OrdinalIgnoreCase))
                {
                    UnitBox.SelectedItem = item;
                    return;
                }
            }
            UnitBox.SelectedIndex = 0;
        }

        private void UnitBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores changes raised before the window has loaded or while the selection is
            // cleared.
            if (!IsLoaded || UnitBox.SelectedItem == null) return;
            _unit = SelectedTag(UnitBox, "px");
            App.Settings.Current.RulerUnit = _unit;
            Draw();
            UpdatePointerVisuals();
            UpdateHoverText();
        }

        /// <summary>
        /// Stored A/B points are not cleared here, so after a switch the same device-pixel offsets
        /// are reinterpreted along the new axis.
        /// </summary>
        private void SetVertical(bool vertical, bool persist = true)
        {
            _vertical = vertical;
            if (_vertical)
            {
                // Vertical keeps the current height but at least 560 and fixes the width at 430;
                // for example, coming from the 160-high horizontal shape gives a height of 560.
                double height = Math.Max(Height, 560);
                Width = 430;
                Height = height;
                MinWidth = 390;
                MinHeight = 360;
                // The measure, copy, DPI and cursor pills are hidden in vertical mode; the cursor
                // pill is not re-shown when returning to horizontal, since UpdateHoverText shows
                // it on the next hover.
                MeasurePill.Visibility = Visibility.Collapsed;
                CopyMeasureButton.Visibility = Visibility.Collapsed;
                DpiPill.Visibility = Visibility.Collapsed;
                CursorPill.Visibility = Visibility.Collapsed;
            }
            else
            {
                // Horizontal keeps the current width but at least 820 and fixes the height at 160.
                double width = Math.Max(Width, 820);
                Height = 160;
                Width = width;
                MinWidth = 620;
                MinHeight = 138;
                MeasurePill.Visibility = Visibility.Visible;
                CopyMeasureButton.Visibility = Visibility.Visible;
                DpiPill.Visibility = Visibility.Visible;
            }
            if (persist) App.Settings.Current.RulerOrientation = _vertical ? "Vertical" : "Horizontal";
            Draw();
            UpdatePointerVisuals();
        }

        private void Horizontal_Click(object s, RoutedEventArgs e) => SetVertical(false);
        private void Vertical_Click(object s, RoutedEventArgs e) => SetVertical(true);

        private void FollowPointer_Click(object s, RoutedEventArgs e)
        {
            // The clicked control is taken as the source of truth and the other one mirrors it;
            // the button's nullable IsChecked counts only true as enabled.
            bool enabled = s == FollowPointerMenu ? FollowPointerMenu.IsChecked : FollowPointerButton.IsChecked == true;
            FollowPointerButton.IsChecked = enabled;
            FollowPointerMenu.IsChecked = enabled;
            App.Settings.Current.RulerFollowPointer = enabled;
            // Turning follow mode off clears the hover state so no stale cursor line or readout
            // stays visible.
            if (!enabled)
            {
                _hoverPx = -1;
                HoverLine.Visibility = Visibility.Collapsed;
                CursorPill.Visibility = Visibility.Collapsed;
            }
            RulerHint.Text = enabled
                ? LocalizationService.T("Seguimiento activo · clic fija A/B · flechas ajustan el último punto")
                : LocalizationService.T("Clic: fija A/B · Flechas: ±1 · Shift+Flechas: ±10 · H/V orientación · L bloquear · D copiar distancia");
        }

        private void Lock_Click(object s, RoutedEventArgs e)
        {
            // Same pattern as follow mode: the clicked control decides, and SetLocked then syncs
            // both controls.
            bool locked = s == LockMenu ? LockMenu.IsChecked : LockButton.IsChecked == true;
            SetLocked(locked);
        }

        /// <summary>
        /// Syncs both lock controls and the tooltip, and removes resizing while locked; dragging is
        /// blocked separately in the header handler.
        /// </summary>
        private void SetLocked(bool value, bool persist = true)
        {
            _locked = value;
            LockButton.IsChecked = value;
            LockMenu.IsChecked = value;
            LockButton.ToolTip = value
                ? LocalizationService.T("Desbloquear posición y tamaño")
                : LocalizationService.T("Bloquear posición y tamaño");
            // NoResize also removes the resize grip; unlocking restores the grip.
            ResizeMode = value ? ResizeMode.NoResize : ResizeMode.CanResizeWithGrip;
            if (persist) App.Settings.Current.RulerLocked = value;
        }

        private void CopyMeasure_Click(object s, RoutedEventArgs e)
        {
            // Copies the full ruler length in device pixels, for example a 600-unit-wide ruler at
            // 125% scale copies 750 px.
            int px = (int)Math.Round((_vertical ? Ticks.ActualHeight : Ticks.ActualWidth) * AxisScale());
            string text = FormatDistanceWithPixels(px);
            Clipboard.SetText(text);
            RulerHint.Text = LocalizationService.F("Medida copiada: {0}", text);
        }

        private void CopyDistance_Click(object s, RoutedEventArgs e)
        {
            // Both points must be set; the absolute difference means the result does not depend on
            // which point lies further along.
            if (_pointA < 0 || _pointB < 0)
            {
                RulerHint.Text = LocalizationService.T("Fija primero los puntos A y B.");
                return;
            }
            int distance = Math.Abs(_pointB - _pointA);
            string text = FormatDistanceWithPixels(distance);
            Clipboard.SetText(text);
            RulerHint.Text = LocalizationService.F("Distancia A–B copiada: {0}", text);
        }

        private void ResetPointer_Click(object s, RoutedEventArgs e)
        {
            // Clearing both to -1 hides both lines and the range band on the next refresh.
            _pointA = -1;
            _pointB = -1;
            UpdatePointerVisuals();
            RulerHint.Text = LocalizationService.T("Medición A–B reiniciada.");
        }

        private void TopMost_Click(object s, RoutedEventArgs e)
        {
            // Menu variant: the menu's check state drives Topmost and the button is synced to
            // match.
            Topmost = TopMostMenu.IsChecked;
            TopMostButton.IsChecked = Topmost;
            App.Settings.Current.RulerTopMost = Topmost;
        }

        private void TopMostButton_Click(object s, RoutedEventArgs e)
        {
            // Button variant: only a checked state of true enables Topmost, and the menu is synced
            // to match.
            Topmost = TopMostButton.IsChecked == true;
            TopMostMenu.IsChecked = Topmost;
            App.Settings.Current.RulerTopMost = Topmost;
        }

        private void Close_Click(object s, RoutedEventArgs e) => Close();
        private void Window_SizeChanged(object s, SizeChangedEventArgs e) => Draw();
        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Drags start only on a single press, and not when the press came from a button inside
            // the header, so header buttons still receive their clicks.
            if (_locked) return;
            if (e.ClickCount != 1 || e.LeftButton != MouseButtonState.Pressed) return;
            if (e.OriginalSource is DependencyObject src && FindAncestor<ButtonBase>(src) != null) return;
            // DragMove needs the left button to be down, which the checks above ensure.
            DragMove();
        }
        private void RulerSurface_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Positions are taken relative to Ticks so they share the coordinate space of the tick
            // lines.
            var pos = e.GetPosition(Ticks);
            SetMeasurePointFromLogical(_vertical ? pos.Y : pos.X);
            // Marking the event handled stops parent handlers from also processing the click.
            e.Handled = true;
        }

        private void RulerSurface_MouseMove(object sender, MouseEventArgs e)
        {
            // Hover tracking runs only while follow mode is on and after load.
            if (FollowPointerButton.IsChecked != true || !IsLoaded) return;
            var pos = e.GetPosition(Ticks);
            if (!InsideTicks(pos))
            {
                _hoverPx = -1;
                HoverLine.Visibility = Visibility.Collapsed;
                CursorPill.Visibility = Visibility.Collapsed;
                return;
            }
            double logical = _vertical ? pos.Y : pos.X;
            // Converts the logical position to device pixels; for example X = 200 at 150% scale
            // gives a hover value of 300.
            _hoverPx = Math.Max(0, (int)Math.Round(logical * AxisScale()));
            PositionLine(HoverLine, logical);
            HoverLine.Visibility = Visibility.Visible;
            UpdateHoverText();
        }

        private void UpdateHoverText()
        {
            // The cursor readout is only shown in horizontal mode and while a hover value exists.
            if (_hoverPx < 0 || _vertical)
            {
                CursorPill.Visibility = Visibility.Collapsed;
                return;
            }
            CursorText.Text = $"Cursor: {FormatDistanceWithPixels(_hoverPx)}";
            CursorPill.Visibility = Visibility.Visible;
        }


        private void RulerSurface_MouseLeave(object sender, MouseEventArgs e)
        {
            _hoverPx = -1;
            HoverLine.Visibility = Visibility.Collapsed;
            CursorPill.Visibility = Visibility.Collapsed;
        }



        /// <summary>
        /// Bounds are inclusive, so the exact far edge still counts as inside.
        /// </summary>
        private bool InsideTicks(Point p)
            => p.X >= 0 && p.Y >= 0 && p.X <= Ticks.ActualWidth && p.Y <= Ticks.ActualHeight;

        /// <summary>
        /// The DPI scale of the active axis, 1.0 at 96 DPI; logical units times this value give
        /// device pixels.
        /// </summary>
        private double AxisScale()
        {
            var dpi = VisualTreeHelper.GetDpi(this);
            return _vertical ? dpi.DpiScaleY : dpi.DpiScaleX;
        }

        /// <summary>
        /// Pixels per inch of the active axis, used to turn device pixels into physical units.
        /// </summary>
        private double AxisDpi()
        {
            var dpi = VisualTreeHelper.GetDpi(this);
            return _vertical ? dpi.PixelsPerInchY : dpi.PixelsPerInchX;
        }

        /// <summary>
        /// Converts device pixels to inches by dividing by the axis DPI, then to the unit; for
        /// example 96 px at 96 DPI is 1 in, 25.4 mm or 2.54 cm. The Math.Max guard avoids dividing
        /// by zero.
        /// </summary>
        private string FormatDistance(int px)
        {
            if (_unit == "px") return $"{px} px";
            double inches = px / Math.Max(1, AxisDpi());
            return _unit switch
            {
                "mm" => $"{inches * 25.4:0.##} mm",
                "cm" => $"{inches * 2.54:0.###} cm",
                "in" => $"{inches:0.###} in",
                _ => $"{px} px"
            };
        }

        /// <summary>
        /// In px mode only the pixel count is shown; otherwise the pixel count comes first,
        /// followed by the converted value.
        /// </summary>
        private string FormatDistanceWithPixels(int px)
            => _unit == "px" ? $"{px} px" : $"{px} px · {FormatDistance(px)}";

        /// <summary>
        /// Turns a logical click position into a device-pixel point, clamped to the ruler's current
        /// length.
        /// </summary>
        private void SetMeasurePointFromLogical(double logical)
        {
            double length = _vertical ? Ticks.ActualHeight : Ticks.ActualWidth;
            if (length <= 0) return;
            int px = Math.Max(0, (int)Math.Round(Math.Clamp(logical, 0, length) * AxisScale()));
            // Two-click cycle: the first click, or any click once both points are set, starts a
            // new A and clears B; the click after that sets B. A third click therefore restarts
            // the measurement.
            if (_pointA < 0 || _pointB >= 0)
            {
                _pointA = px;
                _pointB = -1;
                RulerHint.Text = LocalizationService.F("A fijado en {0}. Haz un segundo clic para fijar B.", FormatDistanceWithPixels(_pointA));
            }
            else
            {
                _pointB = px;
                RulerHint.Text = LocalizationService.F("B fijado en {0} · distancia {1}.", FormatDistanceWithPixels(_pointB), FormatDistanceWithPixels(Math.Abs(_pointB - _pointA)));
            }
            UpdatePointerVisuals();
        }

        private void UpdatePointerVisuals()
        {
            // Returns before load, when the marker lines cannot yet be positioned.
            if (!IsLoaded || PointALine == null) return;
            SetLineForPoint(PointALine, _pointA);
            SetLineForPoint(PointBLine, _pointB);
            if (_pointA >= 0 && _pointB >= 0)
            {
                int d = Math.Abs(_pointB - _pointA);
                PointerText.Text = $"A:{FormatDistance(_pointA)} · B:{FormatDistance(_pointB)} · Δ:{FormatDistance(d)}";
                ShowRangeBand(_pointA, _pointB);
            }
            else
            {
                // With only A set, the readout shows A and dashes for B and the difference.
                PointerText.Text = _pointA >= 0 ? "A:" + FormatDistance(_pointA) + " · B:— · Δ:—" : "A:— · B:— · Δ:—";
                RangeBand.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Converts a device-pixel point back to logical units, hiding the line for unset points.
        /// </summary>
        private void SetLineForPoint(Line line, int pixel)
        {
            if (pixel < 0) { line.Visibility = Visibility.Collapsed; return; }
            // The 0.0001 floor avoids dividing by zero if the reported scale is zero.
            double l = pixel / Math.Max(0.0001, AxisScale());
            double length = _vertical ? Ticks.ActualHeight : Ticks.ActualWidth;
            // Clamping keeps a point beyond the current length, for example after the window
            // shrinks, drawn at the ruler's end.
            PositionLine(line, Math.Clamp(l, 0, Math.Max(0, length)));
            line.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Shades the span between A and B across the full cross-axis depth of the ruler.
        /// </summary>
        private void ShowRangeBand(int a, int b)
        {
            double scale = Math.Max(0.0001, AxisScale());
            double start = Math.Min(a, b) / scale;
            double end = Math.Max(a, b) / scale;
            if (_vertical)
            {
                Canvas.SetLeft(RangeBand, 0);
                Canvas.SetTop(RangeBand, start);
                RangeBand.Width = Math.Max(0, Ticks.ActualWidth);
                // The band is at least 1 logical unit long so it stays visible when A and B
                // coincide.
                RangeBand.Height = Math.Max(1, end - start);
            }
            else
            {
                Canvas.SetLeft(RangeBand, start);
                Canvas.SetTop(RangeBand, 0);
                RangeBand.Width = Math.Max(1, end - start);
                RangeBand.Height = Math.Max(0, Ticks.ActualHeight);
            }
            RangeBand.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// The marker spans the ruler's full cross-axis depth at the given logical position.
        /// </summary>
        private void PositionLine(Line line, double logical)
        {
            if (_vertical)
            {
                line.X1 = 0;
                line.X2 = Math.Max(0, Ticks.ActualWidth);
                line.Y1 = line.Y2 = logical;
            }
            else
            {
                line.Y1 = 0;
                line.Y2 = Math.Max(0, Ticks.ActualHeight);
                line.X1 = line.X2 = logical;
            }
        }

        /// <summary>
        /// Escape closes the window, H and V switch orientation, L toggles the lock and D copies
        /// the A–B distance; any other key is only used for nudging a point.
        /// </summary>
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Close();
                e.Handled = true;
                return;
            }
            if (e.Key == Key.H)
            {
                SetVertical(false);
                e.Handled = true;
                return;
            }
            if (e.Key == Key.V)
            {
                SetVertical(true);
                e.Handled = true;
                return;
            }
            if (e.Key == Key.L)
            {
                SetLocked(!_locked);
                e.Handled = true;
                return;
            }
            if (e.Key == Key.D)
            {
                CopyDistance_Click(this, new RoutedEventArgs());
                e.Handled = true;
                return;
            }
            // Arrow keys move B when it is set, otherwise A; with neither set, keys are ignored.
            bool adjustingB = _pointB >= 0;
            int point = adjustingB ? _pointB : _pointA;
            if (point < 0) return;
            // Shift moves by 10 device pixels, otherwise by 1; for example A = 100 with
            // Shift+Right becomes 110.
            int delta = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? 10 : 1;
            switch (e.Key)
            {
                case Key.Left:
                case Key.Up:
                    // Left and Up both decrease the point in either orientation, floored at 0.
                    point = Math.Max(0, point - delta);
                    break;
                case Key.Right:
                case Key.Down:
                    // The upper limit is the ruler length in device pixels, so a point cannot move
                    // past the end.
                    int length = (int)Math.Round((_vertical ? Ticks.ActualHeight : Ticks.ActualWidth) * AxisScale());
                    point = Math.Min(Math.Max(0, length), point + delta);
                    break;
                default:
                    return;
            }
            if (adjustingB) _pointB = point; else _pointA = point;
            UpdatePointerVisuals();
            e.Handled = true;
        }

        /// <summary>
        /// Rebuilds the ruler from scratch: readouts first, then ticks and labels, then the A/B
        /// markers.
        /// </summary>
        private void Draw()
        {
            if (!IsLoaded || Ticks == null) return;
            // Every tick and label is removed so nothing from an earlier size, unit or orientation
            // remains.
            Ticks.Children.Clear();

            double scale = AxisScale();
            double logicalLength = _vertical ? Ticks.ActualHeight : Ticks.ActualWidth;
            double physicalLength = Math.Max(0, logicalLength * scale);
            int px = (int)Math.Round(physicalLength);
            MeasureText.Text = FormatDistanceWithPixels(px);
            var dpi = VisualTreeHelper.GetDpi(this);
            DpiText.Text = $"{AxisDpi():0} DPI · {(_vertical ? dpi.DpiScaleY : dpi.DpiScaleX) * 100.0:0}%";
            ScaleText.Text = _unit == "px"
                ? "Escala real en píxeles"
                : $"Unidad: {_unit} · calculada con {AxisDpi():0} DPI";

            // The readouts above are still refreshed when the ruler has no length; only the ticks
            // are skipped.
            if (physicalLength <= 0 || scale <= 0) return;
            // Fallback brushes are used when the theme resources cannot be found.
            var brush = TryFindResource("TextPrimaryBrush") as Brush ?? Brushes.Black;
            var accent = TryFindResource("AccentBrush") as Brush ?? Brushes.MediumPurple;
            var muted = TryFindResource("TextSecondaryBrush") as Brush ?? Brushes.DimGray;

            if (_unit == "px")
                DrawPixelTicks(physicalLength, scale, brush, accent, muted);
            else
                DrawPhysicalTicks(physicalLength, scale, brush, accent, muted);

            UpdatePointerVisuals();
        }

        /// <summary>
        /// Places a tick every 5 device pixels: every 100 a long accent tick, every 50 a medium
        /// tick with a label, every 10 a short full-opacity tick, the rest shorter and faded.
        /// Dividing by scale puts each tick on its device pixel, for example pixel 100 at 150%
        /// lands at logical 66.67.
        /// </summary>
        private void DrawPixelTicks(double pixelLength, double scale, Brush tickBrush, Brush majorBrush, Brush mutedBrush)
        {
            int total = (int)Math.Ceiling(pixelLength);
            for (int px = 0; px <= total; px += 5)
            {
                double pos = px / scale;
                bool major = px % 100 == 0;
                bool medium = px % 50 == 0;
                bool small = px % 10 == 0;

                AddTick(pos,
                    major ? 34 : medium ? 27 : small ? 18 : 10,
                    major ? majorBrush : tickBrush,
                    major ? 1.9 : medium ? 1.45 : 1,
                    opacity: small ? 1 : 0.58);

                if (medium)
                    AddLabel(pos, px.ToString(CultureInfo.InvariantCulture), mutedBrush);
            }
        }

        /// <summary>
        /// Places ticks at physical steps converted through the axis DPI: 1 mm for mm with long
        /// labelled ticks every 10 mm, 0.1 cm for cm with labels every 1 cm, and 1/8 in for inches
        /// with labels every inch and medium ticks every half inch.
        /// </summary>
        private void DrawPhysicalTicks(double pixelLength, double scale, Brush tickBrush, Brush majorBrush, Brush mutedBrush)
        {
            double dpi = AxisDpi();
            double pixelsPerUnit;
            double valueStep;
            int secondaryEvery;
            int mediumEvery;

            if (_unit == "mm")
            {
                // Device pixels per millimetre; at 96 DPI this is about 3.78.
                pixelsPerUnit = dpi / 25.4;
                valueStep = 1;
                secondaryEvery = 10;
                mediumEvery = 5;
            }
            else if (_unit == "cm")
            {
                pixelsPerUnit = dpi / 2.54;
                valueStep = 0.1;
                secondaryEvery = 10;
                mediumEvery = 5;
            }
            else
            {
                pixelsPerUnit = dpi;
                valueStep = 0.125; // 1/8 in
                secondaryEvery = 8;
                mediumEvery = 4;
            }

            int index = 0;
            while (true)
            {
                // Each value is computed from the index rather than by repeated addition, so
                // rounding error does not build up along the ruler.
                double value = index * valueStep;
                double px = value * pixelsPerUnit;
                // The extra 1 px of tolerance keeps a tick that falls on the ruler's end from
                // being lost to rounding.
                if (px > pixelLength + 1) break;
                double pos = px / scale;
                // Index 0 is always major, so the zero position gets a long tick and a label.
                bool major = index % secondaryEvery == 0;
                bool medium = index % mediumEvery == 0;
                AddTick(pos,
                    major ? 34 : medium ? 25 : 13,
                    major ? majorBrush : tickBrush,
                    major ? 1.9 : medium ? 1.4 : 1,
                    opacity: major || medium ? 1 : 0.62);

                if (major)
                {
                    // Labels use invariant formatting: whole millimetres, one decimal for
                    // centimetres, up to two for inches.
                    string label = _unit == "mm"
                        ? value.ToString("0", CultureInfo.InvariantCulture)
                        : _unit == "cm"
                            ? value.ToString("0.#", CultureInfo.InvariantCulture)
                            : value.ToString("0.##", CultureInfo.InvariantCulture);
                    AddLabel(pos, label, mutedBrush);
                }
                index++;
                if (index > 10000) break; // guardia absoluta contra saltos exagerados
            }
        }

        /// <summary>
        /// Each tick starts at the ruler's edge, at 0 on the cross axis, and reaches inward by the
        /// given length.
        /// </summary>
        private void AddTick(double pos, double length, Brush brush, double thickness, double opacity)
        {
            var line = new Line
            {
                Stroke = brush,
                StrokeThickness = thickness,
                Opacity = opacity
            };
            if (_vertical)
            {
                line.X1 = 0;
                line.X2 = length;
                line.Y1 = pos;
                line.Y2 = pos;
            }
            else
            {
                line.Y1 = 0;
                line.Y2 = length;
                line.X1 = pos;
                line.X2 = pos;
            }
            Ticks.Children.Add(line);
        }

        private void AddLabel(double pos, string textValue, Brush brush)
        {
            var tb = new TextBlock
            {
                Text = textValue,
                FontFamily = new FontFamily("Consolas"),
                FontSize = 10,
                Foreground = brush,
                IsHitTestVisible = false
            };
            // Labels sit just past the longest 34-unit tick, and in vertical mode are shifted up 7
            // units so the text sits around its tick.
            if (_vertical)
            {
                Canvas.SetLeft(tb, 38);
                Canvas.SetTop(tb, pos - 7);
            }
            else
            {
                Canvas.SetLeft(tb, pos + 3);
                Canvas.SetTop(tb, 35);
            }
            Ticks.Children.Add(tb);
        }

        /// <summary>
        /// Writes the whole current state into the settings object before saving, so values changed
        /// with persist: false are stored as well.
        /// </summary>
        private void PersistPreferences()
        {
            var settings = App.Settings.Current;
            settings.RulerFollowPointer = FollowPointerButton.IsChecked == true;
            settings.RulerLocked = _locked;
            settings.RulerTopMost = Topmost;
            settings.RulerOrientation = _vertical ? "Vertical" : "Horizontal";
            settings.RulerUnit = _unit;
            // Any exception from saving is ignored, so closing the window goes ahead regardless.
            try { App.Settings.Save(); } catch { }
        }
    }
}
