/*
 * Draws a horizontal arrow spanning the element's width at its vertical middle, with an optional
 * second head at the left end. OnRender derives head size, stroke width and brush from the
 * properties and AnimationPhase, draws the shaft, then calls DrawHead per tip. The properties are
 * plain CLR properties, so changing one does not redraw by itself.
 */
using System.Windows;
using System.Windows.Media;
namespace ScreenShotPro.Controls;
public sealed class ArrowVisual : FrameworkElement
{
    public Brush Stroke { get; set; } = Brushes.Red;
    public double Thickness { get; set; } = 5;
    public double HeadSize { get; set; } = 18;
    public bool DoubleHead { get; set; }
    public string HeadStyle { get; set; } = "Filled";
    public string AnimationStyle { get; set; } = "None";
    public bool Dashed { get; set; }
    public double AnimationPhase { get; set; }
    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        // Only the fractional part of the phase counts, so 2.3 renders like 0.3 and -0.25 like
        // 0.75.
        double phase = AnimationPhase - Math.Floor(AnimationPhase);
        // The head stays between 8 and a third of the width; at width 30 that upper bound is 10.
        double head = Math.Clamp(HeadSize, 8, Math.Max(8, ActualWidth / 3));
        double thickness = Thickness;
        Brush strokeBrush = Stroke;
        if (string.Equals(AnimationStyle, "Pulse", StringComparison.OrdinalIgnoreCase))
        {
            // The sine term ranges from 0 to 2, so the width swings from 0.78 to 1.42 times
            // Thickness, never below 1.
            thickness = Math.Max(1, Thickness * (0.78 + 0.32 * (1 + Math.Sin(phase * Math.PI * 2))));
        }
        else if (string.Equals(AnimationStyle, "Blink", StringComparison.OrdinalIgnoreCase))
        {
            // A copy is changed so the shared Stroke brush keeps its opacity.
            var blink = Stroke.CloneCurrentValue();
            blink.Opacity *= phase < .5 ? 1 : .25;
            strokeBrush = blink;
        }
        var pen = new Pen(strokeBrush, thickness) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
        // The offset slides one full 4+3 dash cycle per phase, so the dashes appear to travel.
        if (string.Equals(AnimationStyle, "Flow", StringComparison.OrdinalIgnoreCase))
            pen.DashStyle = new DashStyle(new DoubleCollection { 4, 3 }, -phase * 7);
        else if (Dashed)
            pen.DashStyle = DashStyles.Dash;
        double lineStart = DoubleHead ? head + 7 : 8;
        // The shaft always spans at least 4 units, even on a very narrow element.
        double lineEnd = Math.Max(lineStart + 4, ActualWidth - head - 7);
        double y = ActualHeight / 2;
        dc.DrawLine(pen, new Point(lineStart, y), new Point(lineEnd, y));
        DrawHead(dc, strokeBrush, new Point(ActualWidth - 7, y), false, head, pen);
        if (DoubleHead) DrawHead(dc, strokeBrush, new Point(7, y), true, head, pen);
    }
    private void DrawHead(DrawingContext dc, Brush stroke, Point tip, bool left, double head, Pen linePen)
    {
        double direction = left ? 1 : -1;
        var a = new Point(tip.X + direction * head, tip.Y - head * 0.68);
        var b = new Point(tip.X + direction * head, tip.Y + head * 0.68);
        // A null or unrecognised style falls through to the filled triangle.
        switch ((HeadStyle ?? "Filled").Trim())
        {
            case "Open":
                dc.DrawLine(linePen, tip, a);
                dc.DrawLine(linePen, tip, b);
                break;
            case "Chevron":
                // This pen carries no dash style, so the chevron stays solid on a dashed shaft.
                var chevronPen = new Pen(stroke, Math.Max(linePen.Thickness, 3)) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
                dc.DrawLine(chevronPen, tip, a);
                dc.DrawLine(chevronPen, tip, b);
                break;
            default:
                var geometry = new StreamGeometry();
                using (var geometryContext = geometry.Open())
                {
                    geometryContext.BeginFigure(tip, isFilled: true, isClosed: true);
                    geometryContext.LineTo(a, isStroked: true, isSmoothJoin: false);
                    geometryContext.LineTo(b, isStroked: true, isSmoothJoin: false);
                }
                geometry.Freeze();
                dc.DrawGeometry(stroke, null, geometry);
                break;
        }
    }
}
