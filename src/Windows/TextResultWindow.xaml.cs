/*
 * Shows a titled block of text and lets the user copy it to the clipboard. It can also replace the
 * text with a translation between the languages picked in two combo boxes, reporting each step in
 * a status line.
 */
using System.Windows;
using System.Windows.Controls;
using ScreenShotPro.Services;

namespace ScreenShotPro.Windows;

public partial class TextResultWindow : Window
{
    public TextResultWindow(string title, string text)
    {
        InitializeComponent();
        Title = title;
        ResultBox.Text = text;
    }

    private void Copy_Click(object s, RoutedEventArgs e)
    {
        Clipboard.SetText(ResultBox.Text);
        StateText.Text = LocalizationService.T("Copiado");
    }

    private async void Translate_Click(object s, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(ResultBox.Text)) return;
        // Language codes come from the selected items' Tag values, falling back to "es" and "en"
        // when no item is selected.
        var from = (SourceLanguageBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "es";
        var to = (LanguageBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "en";
        // Matching languages stop here without calling the translation service.
        if (from == to)
        {
            StateText.Text = LocalizationService.T("Mismo idioma");
            return;
        }

        StateText.Text = LocalizationService.T("Traduciendo…");
        try
        {
            // The box is overwritten only on success; on failure the original text stays and the
            // error appears in a warning dialog.
            ResultBox.Text = await TranslationService.TranslateAsync(ResultBox.Text, from, to);
            StateText.Text = LocalizationService.T("Traducido");
        }
        catch (Exception ex)
        {
            StateText.Text = LocalizationService.T("No disponible");
            MessageBox.Show(ex.Message, "Traducción", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
