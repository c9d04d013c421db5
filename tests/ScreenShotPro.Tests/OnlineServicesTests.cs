/*
 * Runs TranslationService and UpdateService against LocalHttpServer by pointing their static
 * endpoint properties at its URL. Each test then checks both what was sent and how the reply was
 * read.
 */
using System.Net.Http;
using ScreenShotPro.Services;

namespace ScreenShotPro.Tests;

public class OnlineServicesTests
{
    [Fact]
    public async Task Translation_sends_text_and_languages_and_joins_the_translated_segments()
    {
        // The reply is a nested array whose first element lists segments, each with its translated
        // text first. Those texts are joined in order.
        using var server = new LocalHttpServer(200, """[[["Hola ","Hello ",null,null,1],["mundo","world",null,null,1]],null,"en"]""");
        TranslationService.Endpoint = server.Url;

        var translated = await TranslationService.TranslateAsync("Hello world", "en", "es");

        Assert.Equal("Hola mundo", translated);
        Assert.Contains("sl=en", server.RequestQuery);
        Assert.Contains("tl=es", server.RequestQuery);
        // The text is sent form-encoded in the body, with the space turned into a plus sign, while
        // the languages go in the query.
        Assert.Equal("q=Hello+world", server.RequestBody);
    }

    [Fact]
    public async Task Translation_server_error_surfaces_as_an_exception()
    {
        using var server = new LocalHttpServer(503, "busy");
        TranslationService.Endpoint = server.Url;

        await Assert.ThrowsAsync<HttpRequestException>(() => TranslationService.TranslateAsync("Hello", "en", "es"));
    }

    /// <summary>
    /// The version comes from the project's heading or the line below it, not from the other
    /// version numbers on the page. A page with no version gives (null, false).
    /// </summary>
    [Theory]
    [InlineData("<p>.NET versión 8.0</p><h2>ScreenShot PRO</h2><p>Versión 5.28.0 · descarga portable</p><p>Windows 11 versión 24.2</p>", "5.28.0", true)]
    [InlineData("<p>Windows 11 versión 24.2</p><h2>ScreenShot PRO 5.27.0</h2><p>Versión 5.26 anterior</p>", "5.27.0", false)]
    [InlineData("<p>Página en mantenimiento</p>", null, false)]
    public async Task Update_check_compares_the_published_version_with_this_one(string page, string? latest, bool available)
    {
        using var server = new LocalHttpServer(200, page);
        UpdateService.ProjectPageUrl = server.Url;

        Assert.Equal((latest, available), await UpdateService.CheckAsync());
    }
}
