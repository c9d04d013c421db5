/*
 * A window that sends one captured image and a typed prompt to an AI vision service and shows the
 * reply. The Loaded handler fills the preview and options from the shared settings. Analyze_Click
 * checks that the feature is enabled and configured, and that the user accepts any cloud send. It
 * then copies the option checkboxes back into those settings and awaits the analysis while SetBusy
 * locks the inputs. Settings_Click reruns the Loaded handler after the preferences dialog closes,
 * so the window picks up any changed settings.
 */
using System.Windows;
using System.Windows.Media.Imaging;
using ScreenShotPro.Services;

namespace ScreenShotPro.Windows;

public partial class AiAssistantWindow : Window
{
    /// <summary>
    /// The capture being analysed, fixed at construction; both the preview and every analysis
    /// request use this same bitmap.
    /// </summary>
    private readonly BitmapSource _bitmap;

    public AiAssistantWindow(BitmapSource bitmap)
    {
        InitializeComponent();
        _bitmap = bitmap;
        // The filling of controls waits for Loaded rather than running here in the constructor.
        Loaded += AiAssistantWindow_Loaded;
    }

    /// <summary>
    /// Settings_Click also calls this handler, so it must stay safe to run more than once; each run
    /// resets the prompt and the checkboxes from settings.
    /// </summary>
    private void AiAssistantWindow_Loaded(object sender, RoutedEventArgs e)
    {
        LocalizationService.Apply(this);
        PreviewImage.Source = _bitmap;
        // A 1920-by-1080 capture shows as "1920 × 1080 px".
        ImageInfoText.Text = $"{_bitmap.PixelWidth} × {_bitmap.PixelHeight} px";

        var settings = App.Settings.Current;
        ProviderText.Text = "Proveedor activo: " + AiVisionService.GetProviderDisplayName(settings.AiVisualProvider, settings);
        SummaryText.Text = "Analiza la captura actual con apoyo visual y, si quieres, con OCR como contexto extra.";
        // A blank or whitespace-only saved default prompt falls back to the built-in explanation
        // prompt.
        PromptBox.Text = string.IsNullOrWhiteSpace(settings.AiVisualDefaultPrompt) ? "Explica qué muestra esta captura y destaca la información más útil." : settings.AiVisualDefaultPrompt;
        IncludeImageBox.IsChecked = settings.AiVisualIncludeImage;
        IncludeOcrBox.IsChecked = settings.AiVisualIncludeOcrContext;
        AskCloudBox.IsChecked = settings.AiVisualAskBeforeCloudSend;

        // There are three states: disabled wins over everything, then an enabled but unconfigured
        // provider, and otherwise ready.
        StatusText.Text = !settings.AiVisualEnabled
            ? "IA Visual PRO está desactivada. Actívala en Preferencias."
            : AiVisionService.IsConfigured(settings)
                ? "Listo para consultar la captura."
                : "Falta completar la configuración del proveedor seleccionado en Preferencias.";
    }

    /// <summary>
    /// Every exception is caught inside this async void handler, so no failure escapes to the
    /// dispatcher.
    /// </summary>
    private async void Analyze_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var settings = App.Settings.Current;

            if (!settings.AiVisualEnabled)
            {
                MessageBox.Show("Activa IA Visual PRO en Preferencias antes de usar esta función.", "IA Visual PRO", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (!AiVisionService.IsConfigured(settings))
            {
                MessageBox.Show("La configuración del proveedor IA no está completa. Revisa las claves, URL o modelo en Preferencias.", "IA Visual PRO", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The checkbox choices are written into the shared settings object before the cloud
            // checks, so the ask-before-send test just below uses the box as currently ticked.
            settings.AiVisualIncludeImage = IncludeImageBox.IsChecked == true;
            settings.AiVisualIncludeOcrContext = IncludeOcrBox.IsChecked == true;
            settings.AiVisualAskBeforeCloudSend = AskCloudBox.IsChecked == true;

            // For cloud providers, the one-time privacy confirmation from Preferences is required
            // first. The per-send Yes/No prompt comes after it and only appears when asking is
            // enabled. Answering No returns before anything is sent.
            if (AiVisionService.IsCloudProvider(settings.AiVisualProvider, settings))
            {
                if (!settings.AiVisualCloudPrivacyConfirmed)
                {
                    MessageBox.Show("Antes de usar un proveedor cloud debes confirmar en Preferencias que aceptas enviar la captura fuera del equipo.", "IA Visual PRO", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                if (settings.AiVisualAskBeforeCloudSend)
                {
                    var answer = MessageBox.Show("La captura se enviará al proveedor cloud configurado para su análisis.\n\n¿Quieres continuar?",
                        "IA Visual PRO", MessageBoxButton.YesNo, MessageBoxImage.Question);
                    if (answer != MessageBoxResult.Yes)
                        return;
                }
            }

            SetBusy(true, "Consultando la captura con IA…");
            // Only the bitmap and the prompt text are passed here; a null prompt becomes an empty
            // string.
            var response = await AiVisionService.AnalyzeAsync(_bitmap, PromptBox.Text ?? string.Empty);
            ResponseBox.Text = response.ResponseText;
            ResponseMetaText.Text = $"{response.Provider} · {response.Model}";
            StatusText.Text = response.UsedOcr && !string.IsNullOrWhiteSpace(response.OcrText)
                ? "Respuesta generada. Se ha incluido OCR como contexto adicional."
                : "Respuesta generada correctamente.";
        }
        catch (Exception ex)
        {
            StatusText.Text = "La consulta IA no se pudo completar.";
            MessageBox.Show(ex.Message, "IA Visual PRO", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            // This also runs after the early returns above. Passing a null message leaves whatever
            // status text was last set, whether success or failure.
            SetBusy(false, null);
        }
    }

    /// <summary>
    /// The Busy flag shows the progress bar and disables the prompt, response and option controls.
    /// A blank message keeps the current status text.
    /// </summary>
    private void SetBusy(bool busy, string? message)
    {
        BusyBar.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        StatusText.Text = string.IsNullOrWhiteSpace(message) ? StatusText.Text : message;
        PromptBox.IsEnabled = !busy;
        ResponseBox.IsEnabled = !busy;
        IncludeImageBox.IsEnabled = !busy;
        IncludeOcrBox.IsEnabled = !busy;
        AskCloudBox.IsEnabled = !busy;
    }

    private void CopyResponse_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(ResponseBox.Text))
        {
            MessageBox.Show("Todavía no hay respuesta para copiar.", "IA Visual PRO", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        Clipboard.SetText(ResponseBox.Text);
        StatusText.Text = "Respuesta copiada al portapapeles.";
    }

    /// <summary>
    /// Each preset replaces the whole prompt text, discarding anything the user typed.
    /// </summary>
    private void PresetExplain_Click(object sender, RoutedEventArgs e)
    {
        PromptBox.Text = "Explica con claridad qué muestra esta captura, cuál es su contexto y qué información importante debería tener en cuenta el usuario.";
    }

    private void PresetSummarize_Click(object sender, RoutedEventArgs e)
    {
        PromptBox.Text = "Resume esta captura en puntos claros y breves, destacando los datos, mensajes o elementos más relevantes.";
    }

    private void PresetError_Click(object sender, RoutedEventArgs e)
    {
        PromptBox.Text = "Analiza esta captura como si fuera una incidencia técnica: explica el error, su posible causa y qué pasos prácticos seguir para resolverlo.";
    }

    private void PresetExtract_Click(object sender, RoutedEventArgs e)
    {
        PromptBox.Text = "Extrae la información útil visible en la captura en formato estructurado, separando títulos, campos, valores, tablas o datos importantes.";
    }

    private void PresetTranslate_Click(object sender, RoutedEventArgs e)
    {
        PromptBox.Text = "Si hay texto en otro idioma, tradúcelo al español y explica brevemente el significado general de la captura.";
    }

    private void Settings_Click(object sender, RoutedEventArgs e)
    {
        var prompt = PromptBox.Text;
        // ShowDialog blocks until the preferences window closes, so the refresh below sees the
        // saved values.
        new SettingsWindow { Owner = this }.ShowDialog();
        // The Loaded handler reruns so the provider name, status and checkboxes reflect the new
        // settings.
        AiAssistantWindow_Loaded(this, new RoutedEventArgs());
        // The prompt is restored because the rerun above overwrites it with the default.
        PromptBox.Text = prompt;
    }
}
