/*
 * Previews a screenshot on a fixed-size social-media canvas and saves that canvas as an image. The
 * selected preset's Tag sets the canvas size, and the option controls set the background colour
 * and the fit mode. Saving renders the canvas at its set size.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using ScreenShotPro.Services;
namespace ScreenShotPro.Windows;
public partial class SocialTemplateWindow : Window
{
    private readonly BitmapSource _source;
    public SocialTemplateWindow(BitmapSource source)
    { InitializeComponent(); _source = source; SocialImage.Source = source; PresetList.SelectedIndex = 0; }
    private void PresetList_SelectionChanged(object s, SelectionChangedEventArgs e) => Apply();
    private void Option_Changed(object s, RoutedEventArgs e) => Apply();
    private void Apply()
    {
        if (PresetList.SelectedItem is not ListBoxItem item) return;
        // A preset Tag holds "width,height". A missing Tag falls back to 1600,900, and any other
        // shape leaves the canvas unchanged.
        var size = (item.Tag?.ToString() ?? "1600,900").Split(',');
        if (size.Length != 2) return;
        PreviewSurface.Width = double.Parse(size[0]); PreviewSurface.Height = double.Parse(size[1]);
        PreviewSurface.Background = WhiteBackground.IsChecked == true ? Brushes.White : Brushes.Black;
        SocialImage.Stretch = FitBox.IsChecked == true ? Stretch.Uniform : Stretch.UniformToFill;
    }
    private BitmapSource Render()
    {
        // Lays out pending size and stretch changes so the render matches the preview.
        PreviewSurface.UpdateLayout();
        // At 96 DPI one unit is one pixel, so a 1600×900 canvas yields a 1600×900 image.
        var bmp = new RenderTargetBitmap((int)PreviewSurface.Width, (int)PreviewSurface.Height, 96, 96, PixelFormats.Pbgra32);
        bmp.Render(PreviewSurface); bmp.Freeze(); return bmp;
    }
    private void Save_Click(object s, RoutedEventArgs e)
    {
        var d = new SaveFileDialog { Filter = "PNG|*.png|JPEG|*.jpg", FileName = $"ScreenShot_Social_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.png" };
        if (d.ShowDialog() == true) ImageFileService.Save(Render(), d.FileName);
    }
}
