/*
 * Draws a speech-bubble callout: a rounded box with a triangular tail below it, then wrapped text
 * inside the box. All geometry is recomputed from ActualWidth and ActualHeight on each render. The
 * auto-properties do not call InvalidateVisual, so setting them after layout does not redraw by
 * itself.
 */
using System.Windows;
using System.Windows.Media;

namespace ScreenShotPro.Controls;

public sealed class CalloutVisual : FrameworkElement
{
    public string Text { get; set; } = "Texto";
    public Brush Fill { get; set; } = new SolidColorBrush(Color.FromArgb(235, 255, 255, 255));
    public Brush Stroke { get; set; } = Brushes.Red;
    public Brush TextBrush { get; set; } = Brushes.Black;
    public double StrokeThickness { get; set; } = 3;
    public double FontSize { get; set; } = 22;
    public FontFamily FontFamily { get; set; } = new("Segoe UI");
    public FontWeight FontWeight { get; set; } = FontWeights.SemiBold;
    public FontStyle FontStyle { get; set; } = FontStyles.Normal;
    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        // The tail is 20% of the height, held between 14 and 24. For example, height 100 gives 20,
        // and height 50 gives 14.
        double tailLength = Math.Min(24, Math.Max(14, ActualHeight * .2));
        // The box is inset 2 px to leave room for the stroke, and it stops above the tail's
        // length.
        var box = new Rect(2, 2, Math.Max(1, ActualWidth - 4), Math.Max(1, ActualHeight - tailLength - 4));
        var pen = new Pen(Stroke, StrokeThickness) { LineJoin = PenLineJoin.Round };
        dc.DrawRoundedRectangle(Fill, pen, box, 12, 12);
        // The tail sits at 28% of the width, so width 200 gives 56. Math.Max keeps the upper bound
        // at least 24 so Math.Clamp does not throw on narrow controls.
        double tailX = Math.Clamp(ActualWidth * .28, 24, Math.Max(24, ActualWidth - 48));
        var tail = new StreamGeometry();
        using (var context = tail.Open())
        {
            // Starting one pixel above the box bottom overlaps the tail with the box so no gap
            // shows.
            double bottom = box.Bottom - 1;
            context.BeginFigure(new Point(tailX - 12, bottom), true, true);
            context.LineTo(new Point(tailX + 12, bottom), true, false);
            // The tip is held 2 px above the control's bottom edge.
            context.LineTo(new Point(tailX - 2, Math.Min(ActualHeight - 2, bottom + tailLength)), true, false);
        }
        tail.Freeze();
        dc.DrawGeometry(Fill, pen, tail);
        var dpi = VisualTreeHelper.GetDpi(this);
        // Null Text renders as empty. The text is limited to the box minus its padding and ends in
        // an ellipsis when it overflows.
        var formatted = new FormattedText(Text ?? string.Empty, System.Globalization.CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight, new Typeface(FontFamily, FontStyle, FontWeight, FontStretches.Normal), FontSize, TextBrush, dpi.PixelsPerDip)
        { MaxTextWidth = Math.Max(1, box.Width - 24), MaxTextHeight = Math.Max(1, box.Height - 18), Trimming = TextTrimming.CharacterEllipsis };
        dc.DrawText(formatted, new Point(box.Left + 12, box.Top + 9));
    }
}
