/*
 * Helpers for the settings window: one maps a quick-output position name to a pixel offset, and
 * one starts an AI provider test for a chosen provider tag.
 */
using System.Windows;

namespace ScreenShotPro.Windows;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Returns 0 on an axis when the position is centred on it, otherwise 18: "TopCenter" gives (0,
    /// 18), "MiddleLeft" gives (18, 0), and "Center" gives (0, 0).
    /// </summary>
    internal static (int X, int Y) QuickOutputOffset(string pos)
        => (pos.EndsWith("Center", StringComparison.OrdinalIgnoreCase) || pos.Equals("Center", StringComparison.OrdinalIgnoreCase) ? 0 : 18,
            pos.StartsWith("Middle", StringComparison.OrdinalIgnoreCase) || pos.Equals("Center", StringComparison.OrdinalIgnoreCase) ? 0 : 18);
    private async void TestAiProvider_Click(object sender, RoutedEventArgs e)
        => await TestAiProviderAsync((sender as FrameworkElement)?.Tag?.ToString() ?? SelectedTag(AiProviderBox, "Ollama"));
}
