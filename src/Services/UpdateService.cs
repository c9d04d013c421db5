using System.Net.Http;
using System.Text.RegularExpressions;

namespace ScreenShotPro.Services;

/// <summary>Compara la versión publicada en la página del proyecto con la versión que se está ejecutando.</summary>
public static partial class UpdateService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>Página del proyecto donde se publica la versión; se puede apuntar a otro servidor.</summary>
    public static string ProjectPageUrl { get; set; } = "https://www.syvania.es/blog/screenshot-el-capturador-portable-para-windows-10-11/";

    public static async Task<(string? latest, bool available)> CheckAsync()
    {
        var page = await Http.GetStringAsync(ProjectPageUrl).ConfigureAwait(false);
        // La primera versión que sigue a "ScreenShot PRO": otras versiones de la página (.NET, Windows) no cuentan.
        var match = PublishedVersion().Match(page);
        if (!match.Success || !Version.TryParse(match.Groups[1].Value, out var latest)) return (null, false);

        var current = typeof(UpdateService).Assembly.GetName().Version ?? new Version(0, 0);
        return (latest.ToString(), Normalize(latest) > Normalize(current));
    }

    private static Version Normalize(Version v) => new(v.Major, v.Minor, Math.Max(0, v.Build));

    [GeneratedRegex(@"ScreenShot PRO.*?(\d+\.\d+(?:\.\d+)?)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Singleline)]
    private static partial Regex PublishedVersion();
}
