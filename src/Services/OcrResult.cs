/*
 * Immutable records carrying OCR output: language identity, run statistics, and per-word or
 * per-line detail.
 */
namespace ScreenShotPro.Services
{
    public sealed record OcrLanguageInfo(string Tag, string DisplayName);

    public sealed record OcrProResult(
        string Text,
        string LanguageTag,
        string LanguageName,
        string PassName,
        int WordCount,
        int LineCount,
        long ElapsedMilliseconds
    );

    /// <summary>
    /// Lines defaults to null, so a result can be built without any line data.
    /// </summary>
    public sealed record OcrDetailedResult(string Text, IReadOnlyList<OcrWordInfo> Words, IReadOnlyList<OcrLineInfo>? Lines = null);
}
