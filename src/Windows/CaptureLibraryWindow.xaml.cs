/*
 * Browses the capture library: the filter controls build a query, the list shows its results, and
 * the details panel edits the selected capture. The Loaded handler fills the source list and then
 * clears _loading, so filter events fired during setup do not run a query early. Every later
 * filter change, save or delete calls Reload, which also refreshes the totals in the status text.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using ScreenShotPro.Models;
using ScreenShotPro.Services;

namespace ScreenShotPro.Windows;

/// <summary>Biblioteca de Capturas: búsqueda y filtros, favoritas, etiquetas y notas, OCR indexado, estadísticas y borrado.</summary>
public partial class CaptureLibraryWindow : Window
{
    /// <summary>
    /// Stays true until the source list is filled, and Reload does nothing while it is set.
    /// </summary>
    private bool _loading = true;

    public CaptureLibraryWindow()
    {
        InitializeComponent();
        Loaded += (_, _) =>
        {
            // The empty Tag means no source filter.
            SourceBox.Items.Add(new ComboBoxItem { Content = LocalizationService.T("Todos los orígenes"), Tag = "" });
            foreach (var source in CaptureLibraryService.GetSources())
                SourceBox.Items.Add(new ComboBoxItem { Content = LocalizationService.T(source), Tag = source });
            SourceBox.SelectedIndex = 0;
            _loading = false;
            Reload();
        };
    }

    private void Reload()
    {
        if (_loading) return;
        // The period tag is a day count, and 0 or an unparsable value means no date limit; with 7
        // days the start is today minus 6, so today is one of the seven.
        int days = int.TryParse(SettingsWindow.SelectedTag(PeriodBox, ""), out var d) ? d : 0;
        // The size tag holds two numbers joined by a hyphen, and any other form leaves both bounds
        // at 0.
        var size = SettingsWindow.SelectedTag(SizeBox, "").Split('-');
        long min = size.Length == 2 && long.TryParse(size[0], out var lo) ? lo : 0;
        long max = size.Length == 2 && long.TryParse(size[1], out var hi) ? hi : 0;
        // An empty sort tag falls back to "DateDesc".
        var query = new CaptureLibraryQuery(
            SearchBox.Text, days <= 0 ? null : DateTime.Today.AddDays(1 - days), null,
            SettingsWindow.SelectedTag(TypeBox, ""), SettingsWindow.SelectedTag(SourceBox, ""), min, max, FavoritesBox.IsChecked == true,
            string.IsNullOrEmpty(SettingsWindow.SelectedTag(SortBox, "")) ? "DateDesc" : SettingsWindow.SelectedTag(SortBox, ""), 2000);
        try
        {
            ItemsList.ItemsSource = CaptureLibraryService.Query(query);
            var (count, bytes) = CaptureLibraryService.GetStats();
            var (png, jpeg, gif, other) = CaptureLibraryService.GetTypeStats();
            // The last figure counts the rows now listed, while the others come from the two stats
            // calls.
            StatsText.Text = LocalizationService.F("{0} capturas · {1:0.#} MB · PNG {2} · JPEG {3} · GIF {4} · otros {5} · mostrando {6}",
                count, bytes / 1024d / 1024d, png, jpeg, gif, other, ((IReadOnlyList<CaptureLibraryItem>)ItemsList.ItemsSource).Count);
            // With the library turned off, the existing entries still show, and a notice is put
            // before the figures.
            if (!App.Settings.Current.CaptureLibraryEnabled)
                StatsText.Text = LocalizationService.T("La Biblioteca está desactivada en Preferencias: las nuevas capturas no se añaden.") + " " + StatsText.Text;
        }
        catch (Exception ex)
        {
            DiagnosticLog.Write("No se pudo consultar la Biblioteca.", ex);
            StatsText.Text = LocalizationService.T("No se pudo abrir la Biblioteca.") + " " + ex.Message;
        }
    }

    private void Filter_Changed(object sender, RoutedEventArgs e) => Reload();

    private CaptureLibraryItem? Selected => ItemsList.SelectedItem as CaptureLibraryItem;

    private void ItemsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var item = Selected;
        DetailsPanel.IsEnabled = item is not null;
        // With nothing selected, the panel is disabled and the preview and text fields are
        // cleared.
        if (item is null) { PreviewImage.Source = null; InfoText.Text = TagsBox.Text = NotesBox.Text = OcrBox.Text = ""; return; }
        PreviewImage.Source = new LibraryThumbnailConverter().Convert(CaptureLibraryService.ResolvePath(item), typeof(BitmapSource), "320", System.Globalization.CultureInfo.CurrentCulture) as BitmapSource;
        InfoText.Text = $"{item.FileName}\n{item.DateText} · {LocalizationService.T(item.Source)}\n{item.InfoLine}";
        FavoriteBox.IsChecked = item.Favorite;
        TagsBox.Text = item.Tags;
        NotesBox.Text = item.Notes;
        OcrBox.Text = item.OcrText;
    }

    private void SaveData_Click(object sender, RoutedEventArgs e)
    {
        if (Selected is not { } item) return;
        CaptureLibraryService.UpdateMetadata(item.Id, TagsBox.Text.Trim(), NotesBox.Text.Trim(), FavoriteBox.IsChecked == true);
        // The favourite box also applies to every other selected item, while tags and notes go
        // only to the focused one.
        var favorites = ItemsList.SelectedItems.OfType<CaptureLibraryItem>().Select(x => x.Id).Where(id => id != item.Id).ToList();
        if (favorites.Count > 0) CaptureLibraryService.SetFavorite(favorites, FavoriteBox.IsChecked == true);
        Reload();
    }

    private async void IndexOcr_Click(object sender, RoutedEventArgs e)
    {
        if (Selected is not { } item || LoadImage(item) is not { } image) return;
        StatsText.Text = LocalizationService.T("Analizando la captura con OCR…");
        // Recognition is awaited, and its text is stored for search and shown in the OCR box.
        var text = await OcrService.RecognizeAsync(image);
        CaptureLibraryService.UpdateOcrText(item.Id, text);
        OcrBox.Text = text;
        StatsText.Text = LocalizationService.T("OCR indexado: ya puedes buscar por el texto reconocido.");
    }

    private static BitmapSource? LoadImage(CaptureLibraryItem item)
    {
        var path = CaptureLibraryService.ResolvePath(item);
        // A missing file shows a message and returns null, and the callers then stop.
        if (!File.Exists(path)) { MessageBox.Show(LocalizationService.T("El archivo de la captura ya no existe."), "ScreenShot PRO"); return null; }
        return PdfExportService.LoadBitmap(path);
    }

    private void OpenEditor_Click(object sender, RoutedEventArgs e)
    {
        if (Selected is { } item && LoadImage(item) is { } image) new EditorWindow(image).Show();
    }

    private void ShowFile_Click(object sender, RoutedEventArgs e)
    {
        if (Selected is not { } item) return;
        // Explorer's /select switch opens the folder with the file highlighted, and the quotes
        // keep paths with spaces intact.
        Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{CaptureLibraryService.ResolvePath(item)}\"") { UseShellExecute = true });
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        var items = ItemsList.SelectedItems.OfType<CaptureLibraryItem>().ToList();
        if (items.Count == 0) return;
        // Yes removes the entries and their files, No removes only the entries, and Cancel does
        // nothing.
        var answer = MessageBox.Show(LocalizationService.F("Quitar {0} captura(s) de la Biblioteca. ¿Borrar también sus archivos del disco?", items.Count),
            LocalizationService.T("Eliminar"), MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        if (answer == MessageBoxResult.Cancel) return;
        CaptureLibraryService.DeleteMany(items, deleteFiles: answer == MessageBoxResult.Yes);
        Reload();
    }
}
