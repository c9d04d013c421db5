namespace ScreenShotPro.Services;

/// <summary>Lo que pide el selector de región al cerrarse: capturar, leer códigos o traducir el texto de la zona.</summary>
public enum RegionCaptureAction { Capture, Barcode, Translate }
