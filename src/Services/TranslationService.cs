/*
 * Sends recognised text to an online translation service and joins the translated pieces of its
 * array-shaped JSON reply into one string. TranslateAsync builds the query URL, posts the text as
 * a form field, turns a failing status into an HttpRequestException and hands the body to
 * ParseTranslation.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace ScreenShotPro.Services;

/// <summary>
/// Traducción en línea del texto reconocido (la imagen nunca sale del equipo).
/// El servicio responde con el formato de arrays del traductor web: [[["traducido","original",...],...],null,"origen"].
/// </summary>
public static class TranslationService
{
    /// <summary>
    /// One client is shared by all calls, and each request gives up after 20 seconds.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>Dirección del servicio de traducción; se puede apuntar a otro servidor.</summary>
    public static string Endpoint { get; set; } = "https://translate.googleapis.com/translate_a/single";

    public static async Task<string> TranslateAsync(string text, string from, string to)
    {
        // Blank or null text comes back as given, with no network call.
        if (string.IsNullOrWhiteSpace(text)) return text;
        // An empty source language becomes "auto" so the service detects it.
        var url = $"{Endpoint}?client=gtx&sl={Uri.EscapeDataString(string.IsNullOrWhiteSpace(from) ? "auto" : from)}&tl={Uri.EscapeDataString(to)}&dt=t";
        // The text goes in the POST body, so long text does not lengthen the query string.
        using var content = new FormUrlEncodedContent(new[] { new KeyValuePair<string, string>("q", text) });
        using var response = await Http.PostAsync(url, content).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException(LocalizationService.F("El servicio de traducción respondió {0}.", (int)response.StatusCode), null, response.StatusCode);
        return ParseTranslation(body);
    }

    private static string ParseTranslation(string json)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Array || root.GetArrayLength() == 0 || root[0].ValueKind != JsonValueKind.Array)
            throw new InvalidOperationException(LocalizationService.T("Respuesta de traducción no válida."));
        var result = new StringBuilder();
        // Only each segment's first item, the translated chunk, is kept, and segments of other
        // shapes are skipped; for example [["Hola ","Hello "],["mundo","world"]] yields "Hola
        // mundo".
        foreach (var segment in root[0].EnumerateArray())
        {
            if (segment.ValueKind == JsonValueKind.Array && segment.GetArrayLength() > 0 && segment[0].ValueKind == JsonValueKind.String)
                result.Append(segment[0].GetString());
        }
        return result.ToString();
    }
}
