/*
 * A dialog for composing a stamp. Choosing a preset fills the text and color fields. Accept
 * validates the input, applies the uppercase and date options, stores the result in the read-only
 * properties and closes with a true dialog result.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ScreenShotPro.Services;

namespace ScreenShotPro.Windows;

public partial class StampPickerWindow : Window
{
    public string StampText { get; private set; } = "REVISADO";
    public string ColorHex { get; private set; } = "#2563EB";
    public string StampStyle { get; private set; } = "Stamp";
    public bool IncludeDate { get; private set; }
    public StampPickerWindow()
    {
        InitializeComponent();
        PresetBox.SelectedIndex = 0;
        Loaded += (_, _) =>
        {
            LocalizationService.Apply(this);
            // This runs after localization, so the text box shows the translated label of the
            // first preset.
            if (PresetBox.SelectedItem is ComboBoxItem first && first.Content != null)
                StampTextBox.Text = first.Content.ToString()!;
        };
    }
    private void PresetBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (PresetBox.SelectedItem is not ComboBoxItem item) return;
        // Tags take the form "text|color". A tag without "|" leaves both fields unchanged.
        var parts = (item.Tag?.ToString() ?? "").Split('|');
        if (parts.Length < 2) return;
        // A CUSTOM preset keeps the user's typed text and changes only the color.
        if (!parts[0].Equals("CUSTOM", StringComparison.OrdinalIgnoreCase))
            StampTextBox.Text = item.Content?.ToString() ?? parts[0];
        ColorBox.Text = parts[1];
    }
    private void Accept_Click(object sender, RoutedEventArgs e)
    {
        string text = (StampTextBox.Text ?? "").Trim();
        if (string.IsNullOrWhiteSpace(text))
        {
            MessageBox.Show(LocalizationService.T("Escribe un texto para el sello."), LocalizationService.T("Sellos"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (UppercaseBox.IsChecked == true) text = text.ToUpperInvariant();
        // The date becomes part of StampText itself. IncludeDate only records the choice.
        if (IncludeDateBox.IsChecked == true) text += " · " + DateTime.Now.ToString("dd/MM/yyyy");
        // Parsing serves only as a check. An invalid color shows a message and keeps the dialog
        // open.
        try { _ = (Color)ColorConverter.ConvertFromString(ColorBox.Text.Trim()); }
        catch { MessageBox.Show(LocalizationService.T("El color HEX no es válido."), LocalizationService.T("Sellos"), MessageBoxButton.OK, MessageBoxImage.Information); return; }
        StampText = text; ColorHex = ColorBox.Text.Trim();
        StampStyle = (StyleBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "Stamp";
        IncludeDate = IncludeDateBox.IsChecked == true; DialogResult = true; Close();
    }
}
