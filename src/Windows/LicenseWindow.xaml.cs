/*
 * Shows either the application's license text or the third-party license text, chosen once by the
 * constructor flag, and lets the user copy it to the clipboard.
 */
using System.Windows;
using ScreenShotPro.Services;

namespace ScreenShotPro.Windows;

public partial class LicenseWindow : Window
{
    public LicenseWindow(bool thirdParty)
    {
        InitializeComponent();
        Title = thirdParty ? "Licencias de terceros" : "Licencia";
        LicenseText.Text = thirdParty ? LicenseService.ReadThirdParty() : LicenseService.ReadLicense();
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        // Copies the license text that the constructor loaded.
        Clipboard.SetText(LicenseText.Text);
        StateText.Text = LocalizationService.T("Copiado");
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
