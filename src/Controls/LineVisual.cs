/*
 * Draws a horizontal line, solid or dashed, with round caps across the middle of its box.
 */
using System.Windows;
using System.Windows.Media;
namespace ScreenShotPro.Controls;
public sealed class LineVisual : FrameworkElement
{
    public Brush Stroke { get; set; } = Brushes.Red;
    public double Thickness { get; set; } = 5;
    public bool Dashed { get; set; }
    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        var pen = new Pen(Stroke, Thickness) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        if (Dashed) pen.DashStyle = DashStyles.Dash;
        // The inset keeps the round caps inside the box, so a thickness of 5 gives 4.5. It never
        // exceeds half the width, so the two ends cannot cross.
        double y = ActualHeight / 2, inset = Math.Min(Thickness / 2 + 2, ActualWidth / 2);
        // Transparent hit area so that a thin line is easy to grab.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, ActualWidth, ActualHeight));
        dc.DrawLine(pen, new Point(inset, y), new Point(ActualWidth - inset, y));
    }
}
