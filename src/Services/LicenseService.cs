/*
 * Supplies the attribution and license constants and reads the license and third-party notice
 * texts. Each text is read from a Docs folder next to the executable. If the file is absent or
 * unreadable, built-in text is returned instead.
 */
using System.IO;
using System.Text;

namespace ScreenShotPro.Services;

public static class LicenseService
{
    public const string Attribution = "Creado por autor.example · @autor_ejemplo";
    public const string LicenseName = "Creative Commons Atribución-NoComercial-SinDerivadas 3.0 España · CC BY-NC-ND 3.0 ES";
    public const string LicenseUrl = "https://creativecommons.org/licenses/by-nc-nd/3.0/es/";
    public const string ProjectUrl = "https://www.autor.example/blog/screenshot-el-capturador-portable-para-windows-10-11/";
    public const string AuthorUrl = "https://www.autor.example/";
    public const string LinkedInUrl = "https://www.linkedin.com/in/autor-ejemplo/";
    /// <summary>
    /// This is resolved against the application's base directory rather than the working directory,
    /// so it does not depend on how the program was launched.
    /// </summary>
    public static string LicenseFilePath => Path.Combine(AppContext.BaseDirectory, "Docs", "LICENCIA_SCREENSHOT_PRO.txt");
    public static string ThirdPartyFilePath => Path.Combine(AppContext.BaseDirectory, "Docs", "THIRD_PARTY_NOTICES.txt");

    public static string ReadLicense()
    {
        // Every exception is swallowed, so a missing file and a failed read both fall through to
        // the built-in text and callers always receive a string.
        try { if (File.Exists(LicenseFilePath)) return File.ReadAllText(LicenseFilePath, Encoding.UTF8); } catch { }
        return "ScreenShot PRO\n\nCreative Commons Atribución-NoComercial-SinDerivadas 3.0 España · CC BY-NC-ND 3.0 ES\n\nCreado por autor.example · @autor_ejemplo\n\nhttps://creativecommons.org/licenses/by-nc-nd/3.0/es/";
    }

    public static string ReadThirdParty()
    {
        try { if (File.Exists(ThirdPartyFilePath)) return File.ReadAllText(ThirdPartyFilePath, Encoding.UTF8); } catch { }
        // This fallback lists the same components as the notices file is expected to hold.
        return "ZXing.Net · Apache-2.0\nSystem.Speech · MIT\nWindows OCR / UI Automation · Microsoft Windows SDK";
    }
}
