using System;
using System.Diagnostics;
using System.Windows;
using ScreenShotPro.Services;
namespace ScreenShotPro.Windows;
public partial class AboutWindow:Window{
    public AboutWindow(){InitializeComponent();Loaded+=(_,__)=>AdaptToWorkArea();}
    private void AdaptToWorkArea(){var wa=SystemParameters.WorkArea;MaxWidth=double.PositiveInfinity;MaxHeight=double.PositiveInfinity;MinWidth=Math.Min(680.0,Math.Max(560.0,wa.Width));MinHeight=Math.Min(560.0,Math.Max(420.0,wa.Height));if(WindowState==WindowState.Normal){Width=Math.Min(760.0,Math.Max(MinWidth,wa.Width-30.0));Height=Math.Min(640.0,Math.Max(MinHeight,wa.Height-30.0));}}
    private void License_Click(object sender,RoutedEventArgs e) => new LicenseWindow(false){Owner=this}.ShowDialog();
    private void ThirdParty_Click(object sender,RoutedEventArgs e) => new LicenseWindow(true){Owner=this}.ShowDialog();
    private void CopyLicense_Click(object sender,RoutedEventArgs e){Clipboard.SetText(LicenseService.ReadLicense());MessageBox.Show(LocalizationService.T("Licencia copiada al portapapeles."),LocalizationService.T("Licencia"),MessageBoxButton.OK,MessageBoxImage.Information);}
    private void CopyAttribution_Click(object sender,RoutedEventArgs e){Clipboard.SetText("Creado por syvania.es · @nordarex");MessageBox.Show(LocalizationService.T("Atribución copiada al portapapeles."),LocalizationService.T("Licencia"),MessageBoxButton.OK,MessageBoxImage.Information);}
    private void Project_Click(object sender,RoutedEventArgs e)=>OpenUrl("https://www.syvania.es/blog/screenshot-el-capturador-portable-para-windows-10-11/");private void Author_Click(object sender,RoutedEventArgs e)=>OpenUrl("https://www.syvania.es/");private void LinkedIn_Click(object sender,RoutedEventArgs e)=>OpenUrl("https://www.linkedin.com/in/nordarex/");
    private static void OpenUrl(string url){try{Process.Start(new ProcessStartInfo(url){UseShellExecute=true});}catch(Exception ex){MessageBox.Show(LocalizationService.T("No se pudo abrir el enlace.")+"\n"+ex.Message,LocalizationService.T("Acerca de ScreenShot PRO"),MessageBoxButton.OK,MessageBoxImage.Warning);}}
    private async void Update_Click(object sender,RoutedEventArgs e){try{var (latest,available)=await UpdateService.CheckAsync();if(latest==null){MessageBox.Show(LocalizationService.T("No se pudo identificar la versión publicada en syvania.es."),LocalizationService.T("Actualizaciones"));return;}if(available){MessageBox.Show(LocalizationService.F("Hay una versión más reciente publicada: {0}",latest),LocalizationService.T("Actualizaciones"),MessageBoxButton.OK,MessageBoxImage.Information);}else{var current=typeof(AboutWindow).Assembly.GetName().Version;MessageBox.Show(LocalizationService.F("Tu versión {0} está al día. Versión publicada detectada: {1}",new object?[]{$"{current?.Major}.{current?.Minor}.{current?.Build}",latest}),LocalizationService.T("Actualizaciones"),MessageBoxButton.OK,MessageBoxImage.Information);}}catch(Exception ex){MessageBox.Show(LocalizationService.T("No se pudo comprobar la actualización.\n")+ex.Message,LocalizationService.T("Actualizaciones"),MessageBoxButton.OK,MessageBoxImage.Warning);}}
}
