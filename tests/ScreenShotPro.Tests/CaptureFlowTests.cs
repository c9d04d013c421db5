/*
 * Checks capture history naming and trimming, PDF file naming and voice command resolution. Each
 * test instance gets its own temporary folder, which Dispose deletes, so the history tests never
 * see each other's files.
 */
using ScreenShotPro.Services;

namespace ScreenShotPro.Tests;

public sealed class CaptureFlowTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "ssp-history-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_folder)) Directory.Delete(_folder, recursive: true);
    }

    [Fact]
    public void History_keeps_the_newest_captures_up_to_the_limit()
    {
        var history = new CaptureHistoryService(_folder);
        var start = new DateTime(2026, 3, 1, 10, 0, 0);
        var paths = new List<string>();
        for (int i = 0; i < 5; i++)
        {
            var path = history.NextPath(start.AddSeconds(i));
            File.WriteAllText(path, "png");
            // The write times are set one second apart, so the files' ages differ by a fixed step
            // and not by how fast they were written.
            File.SetLastWriteTimeUtc(path, start.AddSeconds(i));
            paths.Add(path);
        }

        // Of five captures, Trim(3) should keep the last three, and List should return them newest
        // first.
        history.Trim(3);

        Assert.Equal(new[] { paths[4], paths[3], paths[2] }, history.List());
    }

    [Fact]
    public void Two_captures_in_the_same_instant_get_their_own_files()
    {
        var history = new CaptureHistoryService(_folder);
        var now = new DateTime(2026, 3, 1, 10, 0, 0);
        var first = history.NextPath(now);
        File.WriteAllText(first, "png");

        // The first path now exists on disk, so the same timestamp must yield a different name.
        Assert.NotEqual(first, history.NextPath(now));
    }

    /// <summary>
    /// With 1 March 2026, {yyyyMMdd} expands to 20260301. The dot in v1.2 must not be taken for an
    /// extension, and a name that already ends in .pdf gets no second one.
    /// </summary>
    [Theory]
    [InlineData("Informe v1.2 {yyyyMMdd}", "Informe v1.2 20260301.pdf")]
    [InlineData("Informe.pdf", "Informe.pdf")]
    public void Pdf_file_name_keeps_its_dots_and_ends_in_one_pdf_extension(string pattern, string expected)
        => Assert.Equal(expected, PdfExportService.EnsurePdfExtension(PdfExportService.ExpandPattern(pattern, new DateTime(2026, 3, 1), "")));

    /// <summary>
    /// Matching the configured phrase ignores case, accents and a trailing period. A natural
    /// command such as Captura monitor applies only when natural is true, and unrelated speech
    /// gives None.
    /// </summary>
    [Theory]
    [InlineData("captura la región", "Captura la region.", false, VoiceCommand.Capture)]
    [InlineData("Captura monitor", "captura la pantalla ahora", true, VoiceCommand.CaptureMonitor)]
    [InlineData("describe la captura", "captura la pantalla ahora", false, VoiceCommand.None)]
    [InlineData("abre el navegador", "captura la pantalla ahora", true, VoiceCommand.None)]
    public void Voice_resolves_the_phrase_and_natural_commands_only_when_enabled(string heard, string phrase, bool natural, VoiceCommand expected)
        => Assert.Equal(expected, VoiceCommandService.Resolve(heard, phrase, natural));
}
