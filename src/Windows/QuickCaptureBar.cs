/*
 * A floating toolbar offers actions on one finished capture: copy, save, export to PDF, edit, OCR,
 * read aloud, AI, barcode scan and pin. On load it localizes itself, hides buttons according to
 * settings, and places itself just below the cursor while staying inside the virtual screen. Each
 * click handler passes the stored bitmap to a service or opens a window with it. A successful
 * action then calls AfterAction, which closes the bar only if the user's settings ask for it.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using ScreenShotPro.Services;

namespace ScreenShotPro.Windows;

public partial class QuickCaptureBar : Window
{
    /// <summary>
    /// _bitmap is the image most actions use; _raw is used only when the editor opens with editable
    /// automatic marks.
    /// </summary>
    private readonly BitmapSource _bitmap;
    private readonly BitmapSource _raw;
    private readonly bool _automaticMarks;

    public QuickCaptureBar(BitmapSource bitmap, BitmapSource raw, bool automaticMarks)
    {
        InitializeComponent();
        _bitmap = bitmap;
        _raw = raw;
        _automaticMarks = automaticMarks;

        // Placement runs on Loaded, after layout, so ActualWidth and ActualHeight hold the bar's
        // measured size.
        Loaded += (_, _) =>
        {
            LocalizationService.Apply(this);

            // Both buttons are null-checked before their visibility is set; the AI button needs
            // the feature enabled and its quick-bar action switched on.
            if (AiButton is not null)
            {
                AiButton.Visibility = App.Settings.Current.AiVisualEnabled
                    && App.Settings.Current.AiVisualShowQuickBarAction
                        ? Visibility.Visible
                        : Visibility.Collapsed;
            }

            if (ReadButton is not null)
                ReadButton.Visibility = App.Settings.Current.ReadAloudShowQuickAction ? Visibility.Visible : Visibility.Collapsed;

            // The cursor position comes in physical pixels from WinForms and must be converted to
            // WPF device-independent units before it can be used for Left and Top.
            System.Drawing.Point cursor = System.Windows.Forms.Cursor.Position;
            var screen = System.Windows.Forms.Screen.FromPoint(cursor).WorkingArea;
            // Math.Max(1, …) avoids dividing by zero. For example, 2880 px over a 1920 DIP work
            // area gives a scale of 1.5, so cursor X 1500 maps to 1000 DIP.
            double scaleX = screen.Width / Math.Max(1, SystemParameters.WorkArea.Width);
            double scaleY = screen.Height / Math.Max(1, SystemParameters.WorkArea.Height);
            double dipPerPixelX = scaleX <= 0 ? 1 : 1 / scaleX;
            double dipPerPixelY = scaleY <= 0 ? 1 : 1 / scaleY;
            // The bar is centred horizontally on the cursor and sits 24 units below it.
            double left = cursor.X * dipPerPixelX - ActualWidth / 2;
            double top = cursor.Y * dipPerPixelY + 24;
            // Clamping leaves an 8-unit margin so the bar never extends past any edge of the
            // combined monitors.
            Left = Math.Clamp(left,
                SystemParameters.VirtualScreenLeft + 8,
                SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth - ActualWidth - 8);
            Top = Math.Clamp(top,
                SystemParameters.VirtualScreenTop + 8,
                SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight - ActualHeight - 8);
        };

        // Because the bar is dragged from anywhere on its surface, a left press on a non-button
        // area moves the window.
        MouseLeftButtonDown += (_, e) =>
        {
            if (e.LeftButton == MouseButtonState.Pressed) DragMove();
        };
    }

    /// <summary>
    /// Every action that completes calls this method. A cancelled save dialog, a failure, or an
    /// empty scan keeps the bar open.
    /// </summary>
    private void AfterAction()
    {
        if (App.Settings.Current.QuickBarCloseAfterAction) Close();
    }

    private void Copy_Click(object s, RoutedEventArgs e)
    {
        Clipboard.SetImage(_bitmap);
        AfterAction();
    }

    private void Save_Click(object s, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog
        {
            Filter = "PNG (*.png)|*.png|JPEG (*.jpg)|*.jpg",
            FileName = $"ScreenShot_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.png"
        };
        if (dialog.ShowDialog() == true)
        {
            ImageFileService.Save(_bitmap, dialog.FileName);
            AfterAction();
        }
    }

    private void Pdf_Click(object s, RoutedEventArgs e)
    {
        try
        {
            // The capture is exported to a PDF file, and its path goes to the post-export handler.
            // Any exception is shown as a warning, and the bar stays open.
            PdfPostExportService.Handle(PdfExportService.ExportCapture(_bitmap).Path);
            AfterAction();
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                LocalizationService.T("No se pudo guardar la captura en PDF.") + "\n\n" + ex.Message,
                "PDF · ScreenShot PRO",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    private void Edit_Click(object s, RoutedEventArgs e)
    {
        // The editor receives the unmarked raw image only when the setting is on and this capture
        // has automatic marks. Otherwise it gets the final bitmap.
        bool editableAutomaticMarks = App.Settings.Current.OpenEditorWithEditableAutomaticMarks
            && _automaticMarks;

        var editor = new EditorWindow(
            editableAutomaticMarks ? _raw : _bitmap,
            editableAutomaticMarks);

        editor.Show();
        AfterAction();
    }

    private void Ocr_Click(object s, RoutedEventArgs e)
    {
        new OcrStudioWindow(_bitmap).Show();
        AfterAction();
    }

    /// <summary>
    /// This action never calls AfterAction, so the bar stays open. Only an unsuccessful result
    /// produces a message.
    /// </summary>
    private async void Read_Click(object s, RoutedEventArgs e)
    {
        var result = await AccessibilitySpeechService.ReadCaptureAsync(_bitmap);
        if (!result.Success)
            MessageBox.Show(
                result.Message,
                LocalizationService.T("Leer captura"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
    }

    private void Ai_Click(object s, RoutedEventArgs e)
    {
        // If AI is disabled, the user can open Preferences modally. The method then returns
        // without opening the assistant.
        if (!App.Settings.Current.AiVisualEnabled)
        {
            var answer = MessageBox.Show(
                LocalizationService.T("IA Visual PRO está desactivada. ¿Quieres abrir Preferencias para configurarla?"),
                "IA Visual PRO",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            if (answer == MessageBoxResult.Yes)
                new SettingsWindow().ShowDialog();
            return;
        }

        new AiAssistantWindow(_bitmap).Show();
        AfterAction();
    }

    private void Codes_Click(object s, RoutedEventArgs e)
    {
        try
        {
            var results = BarcodeService.Read(_bitmap);
            // Finding no codes is reported as information, and the bar stays open. Exceptions from
            // the reader are shown as warnings.
            if (results.Count == 0)
            {
                MessageBox.Show(
                    LocalizationService.T("No se encontró ningún QR o código de barras."),
                    "ScreenShot PRO",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }
            new BarcodeResultWindow(results).Show();
            AfterAction();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "ScreenShot PRO", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void Pin_Click(object s, RoutedEventArgs e)
    {
        new PinWindow(_bitmap).Show();
        AfterAction();
    }

    private void Close_Click(object s, RoutedEventArgs e) => Close();
}
