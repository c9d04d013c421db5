/*
 * Shows a countdown as text and a filling progress bar, localized and moved near the work area's
 * bottom-right once loaded.
 */
using System.Windows;
using ScreenShotPro.Services;

namespace ScreenShotPro.Windows;

public partial class CountdownOverlayWindow : Window
{
    private int _initialSeconds;

    public CountdownOverlayWindow()
    {
        InitializeComponent();
        Loaded += (_, __) =>
        {
            LocalizationService.Apply(this);
            PositionNearWorkArea();
        };
    }

    public void SetSeconds(int seconds)
    {
        seconds = Math.Max(1, seconds);
        // The first call or a larger value resets the scale; starting at 3, calls with 3, 2, 1
        // give progress 1, 2, 3.
        if (_initialSeconds <= 0 || seconds > _initialSeconds)
        {
            _initialSeconds = seconds;
            CountProgress.Maximum = Math.Max(1, _initialSeconds);
        }

        CountText.Text = seconds.ToString();
        CountProgress.Value = Math.Clamp(_initialSeconds - seconds + 1, 0, _initialSeconds);
    }

    private void PositionNearWorkArea()
    {
        var wa = SystemParameters.WorkArea;
        // Sits 24 px inside the right and bottom edges, but never nearer than 12 px to the left or
        // top.
        Left = Math.Max(wa.Left + 12, wa.Right - Width - 24);
        Top = Math.Max(wa.Top + 12, wa.Bottom - Height - 24);
    }
}
