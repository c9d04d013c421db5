using System.Windows;
using System.Windows.Media;

namespace ScreenShotPro.Windows;

public partial class EditorWindow
{
    private sealed partial record DesignerState;

    private sealed record VisualState(Brush? Primary, Brush? Fill, double Thickness, bool Dashed, bool DoubleHead, double FontSize, FontFamily FontFamily, FontWeight FontWeight, FontStyle FontStyle, Brush? BorderBrush = null, TextAlignment? Alignment = null, double ArrowHeadSize = 0, string? ArrowHeadStyle = null, string? ArrowAnimationStyle = null);
}
