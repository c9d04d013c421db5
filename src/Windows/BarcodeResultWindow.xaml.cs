/*
 * A window that lists decoded barcode results and shows the text and format of the selected one.
 * It can copy one or all values, and it can open a value in the browser when it is an http or
 * https URL.
 */
using System.Diagnostics;
using System.Windows;
using ScreenShotPro.Services;
namespace ScreenShotPro.Windows;
public partial class BarcodeResultWindow:Window{
 private readonly IReadOnlyList<BarcodeReadResult> _items;
 /// <summary>
 /// Pre-selecting the first item makes the detail panel show a result straight away. An empty list
 /// leaves nothing selected.
 /// </summary>
 public BarcodeResultWindow(IReadOnlyList<BarcodeReadResult> items){InitializeComponent();_items=items;Loaded+=(_,__)=>LocalizationService.Apply(this);Results.ItemsSource=items;CountText.Text=LocalizationService.F("{0} resultado(s)",items.Count);Results.SelectedIndex=items.Count>0?0:-1;}
 private BarcodeReadResult? Selected=>Results.SelectedItem as BarcodeReadResult;
 private void Results_SelectionChanged(object s,System.Windows.Controls.SelectionChangedEventArgs e){var v=Selected;if(v==null){FormatText.Text=LocalizationService.T("Sin selección");ValueBox.Clear();OpenButton.IsEnabled=false;return;}FormatText.Text=v.Format;ValueBox.Text=v.Text;OpenButton.IsEnabled=IsWebUrl(v.Text);ValueBox.SelectAll();ValueBox.Focus();}
 private void Copy_Click(object s,RoutedEventArgs e){var v=Selected;if(v==null)return;Clipboard.SetText(v.Text);CountText.Text=LocalizationService.T("Valor copiado");}
 /// <summary>
 /// A single result is copied as bare text; several are copied one per line, each prefixed with its
 /// format in brackets.
 /// </summary>
 private void CopyAll_Click(object s,RoutedEventArgs e){if(_items.Count==0)return;Clipboard.SetText(string.Join(Environment.NewLine,_items.Select(x=>_items.Count==1?x.Text:"["+x.Format+"] "+x.Text)));CountText.Text=LocalizationService.T("Valores copiados");}
 /// <summary>
 /// The URL is checked again here and the user must confirm before the shell opens it.
 /// </summary>
 private void Open_Click(object s,RoutedEventArgs e){var v=Selected;if(v==null||!Uri.TryCreate(v.Text,UriKind.Absolute,out var u)||!IsWebUrl(v.Text)){MessageBox.Show(LocalizationService.T("El contenido seleccionado no es una URL web válida."));return;}if(MessageBox.Show(LocalizationService.F("¿Abrir esta dirección?\n\n{0}",u),LocalizationService.T("Seguridad"),MessageBoxButton.YesNo,MessageBoxImage.Question)==MessageBoxResult.Yes)Process.Start(new ProcessStartInfo(u.ToString()){UseShellExecute=true});}
 /// <summary>
 /// Only absolute http and https URIs pass; other schemes such as mailto or file are rejected.
 /// </summary>
 private static bool IsWebUrl(string value)=>Uri.TryCreate(value,UriKind.Absolute,out var u)&&(u.Scheme==Uri.UriSchemeHttp||u.Scheme==Uri.UriSchemeHttps);
}
