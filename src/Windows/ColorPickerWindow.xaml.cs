/*
 * Lets the user choose a colour as hex text, with preset swatches and ARGB sliders kept in step
 * with the text box. Typing a valid colour moves the sliders, moving a slider rewrites the text,
 * and _syncing stops each update from bouncing back. OK stores the text in SelectedHex only if it
 * parses.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ScreenShotPro.Services;

namespace ScreenShotPro.Windows;

public partial class ColorPickerWindow : Window
{
    private static readonly (string Name, string Hex)[] QuickColors =
    {
        ("Rojo", "#EF4444"), ("Amarillo", "#FACC15"), ("Verde", "#22C55E"), ("Cian", "#06B6D4"),
        ("Azul", "#2563EB"), ("Morado", "#7C3AED"), ("Negro", "#000000"), ("Blanco", "#FFFFFF")
    };

    /// <summary>
    /// Set while one control updates the other, so the change event this causes is ignored.
    /// </summary>
    private bool _syncing;

    public string SelectedHex { get; private set; }

    public ColorPickerWindow(string hex)
    {
        InitializeComponent();
        // Starts as the given value, so closing without OK leaves it unchanged.
        SelectedHex = hex ?? "";
        foreach (var (name, value) in QuickColors)
        {
            var swatch = new Button
            {
                Width = 32, Height = 32, Margin = new Thickness(0, 0, 6, 6), ToolTip = name,
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(value)),
                BorderBrush = Brushes.Gray
            };
            swatch.Click += (_, _) => HexBox.Text = value;
            SwatchPanel.Children.Add(swatch);
        }
        // An unparsable starting value shows the first preset instead.
        HexBox.Text = WatermarkService.ParseColor(hex) is not null ? hex.Trim() : "#EF4444";
        Loaded += (_, _) =>
        {
            HexBox.Focus();
            HexBox.SelectAll();
        };
    }

    private void HexBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Invalid text typed partway through is ignored, and the sliders and preview keep their
        // last values.
        if (_syncing || WatermarkService.ParseColor(HexBox.Text) is not { } color) return;
        _syncing = true;
        AlphaSlider.Value = color.A; RedSlider.Value = color.R; GreenSlider.Value = color.G; BlueSlider.Value = color.B;
        _syncing = false;
        Preview.Background = new SolidColorBrush(color);
    }

    private void Channel_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Slider events can arrive during InitializeComponent, before HexBox is set.
        if (_syncing || HexBox is null) return;
        var color = Color.FromArgb((byte)AlphaSlider.Value, (byte)RedSlider.Value, (byte)GreenSlider.Value, (byte)BlueSlider.Value);
        _syncing = true;
        // Full opacity writes #RRGGBB and anything else #AARRGGBB; for example alpha 128 with red
        // 255 gives #80FF0000.
        HexBox.Text = color.A == 255 ? $"#{color.R:X2}{color.G:X2}{color.B:X2}" : $"#{color.A:X2}{color.R:X2}{color.G:X2}{color.B:X2}";
        _syncing = false;
        Preview.Background = new SolidColorBrush(color);
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        if (WatermarkService.ParseColor(HexBox.Text) is null)
        {
            MessageBox.Show(LocalizationService.T("Introduce un color HEX válido, por ejemplo #EF4444."), Title, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        SelectedHex = HexBox.Text.Trim();
        DialogResult = true;
    }
}
