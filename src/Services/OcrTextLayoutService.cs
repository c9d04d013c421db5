/*
 * Reflows OCR text into readable paragraphs. Lines are trimmed and their inner whitespace
 * collapsed. Consecutive ordinary lines are joined into one paragraph, and a blank input line ends
 * the paragraph and leaves one empty separator line. Bullets, headings and table-like rows stay on
 * their own lines. The private helpers and generated regexes only classify or normalise single
 * lines for FormatForReading.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace ScreenShotPro.Services;

public static partial class OcrTextLayoutService
{
    public static string FormatForReading(string text)
    {
        // A null input yields an empty string, while whitespace-only input is returned unchanged.
        if (string.IsNullOrWhiteSpace(text)) return text ?? string.Empty;
        var lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        var output = new List<string>();
        var paragraph = new StringBuilder();

        void FlushParagraph()
        {
            var value = NormalizeInlineSpaces(paragraph.ToString()).Trim();
            paragraph.Clear();
            if (value.Length == 0) return;
            output.Add(value);
        }

        foreach (var rawLine in lines)
        {
            var line = NormalizeInlineSpaces(rawLine).Trim();
            if (line.Length == 0)
            {
                FlushParagraph();
                AddParagraphBreak(output);
                continue;
            }

            // The table check uses rawLine because normalising collapses the three-space gaps that
            // TableGap looks for.
            bool structuralLine = IsBullet(line) || IsHeading(line) || LooksLikeTableRow(rawLine);
            if (structuralLine)
            {
                FlushParagraph();
                // A heading directly after text gets one empty line before it, which separates it
                // from the preceding block.
                if (output.Count > 0 && output[^1].Length != 0 && IsHeading(line)) AddParagraphBreak(output);
                output.Add(line);
                continue;
            }

            if (paragraph.Length == 0)
            {
                paragraph.Append(line);
                continue;
            }

            // Rejoin a word separated by a hyphenated line break, but keep real hyphenated words otherwise.
            if (paragraph[^1] == '-' && line.Length > 0 && char.IsLower(line[0]))
            {
                // Drops the trailing hyphen before appending, so "inter-" followed by "national"
                // becomes "international".
                paragraph.Length--;
                paragraph.Append(line);
            }
            else
            {
                paragraph.Append(' ').Append(line);
            }
        }

        FlushParagraph();
        // Skips empty entries at the start or after another empty entry, and the loop below trims
        // trailing ones. The result has no leading, doubled or trailing blank lines.
        var cleaned = new List<string>(output.Count);
        foreach (var item in output)
        {
            if (item.Length == 0 && (cleaned.Count == 0 || cleaned[^1].Length == 0)) continue;
            cleaned.Add(item);
        }
        while (cleaned.Count > 0 && cleaned[^1].Length == 0) cleaned.RemoveAt(cleaned.Count - 1);
        return string.Join(Environment.NewLine, cleaned);
    }

    private static void AddParagraphBreak(List<string> output)
    {
        if (output.Count > 0 && output[^1].Length != 0) output.Add(string.Empty);
    }

    private static string NormalizeInlineSpaces(string value) => InlineWhitespace().Replace(value.Replace('\t', ' '), " ");
    private static bool IsBullet(string line) => BulletPrefix().IsMatch(line);
    private static bool LooksLikeTableRow(string raw) => TableGap().IsMatch(raw) && raw.Trim().Length >= 5;

    /// <summary>
    /// A line is a heading if it is all capitals with at least three uppercase letters (e.g.
    /// "SUMMARY"). It also counts if it ends with a colon within ten words, or is up to seven
    /// words, starts uppercase and has no sentence-ending punctuation.
    /// </summary>
    private static bool IsHeading(string line)
    {
        if (line.Length > 90) return false;
        int letters = line.Count(char.IsLetter);
        if (letters < 3) return false;
        int uppercase = line.Count(char.IsUpper);
        int lowercase = line.Count(char.IsLower);
        if (uppercase >= 3 && lowercase == 0) return true;
        if (line.EndsWith(':') && line.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length <= 10) return true;
        return line.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length <= 7 &&
               !SentenceEnd().IsMatch(line) &&
               char.IsUpper(line[0]);
    }

    [GeneratedRegex(@"\s+", RegexOptions.CultureInvariant)]
    private static partial Regex InlineWhitespace();
    /// <summary>
    /// Matches "•", "-", "*" or dash markers, "12." or "3)" numbering, or a single-letter "a)"
    /// marker, followed by whitespace.
    /// </summary>
    [GeneratedRegex(@"^(?:[•●▪◦\-–—*]|\d+[.)]|[A-Za-z][.)])\s+", RegexOptions.CultureInvariant)]
    private static partial Regex BulletPrefix();
    [GeneratedRegex(@"\S\s{3,}\S", RegexOptions.CultureInvariant)]
    private static partial Regex TableGap();
    /// <summary>
    /// Final punctuation may be followed by closing quotes or a bracket, as in "done.)".
    /// </summary>
    [GeneratedRegex(@"[.!?…][""'»”’)]*$", RegexOptions.CultureInvariant)]
    private static partial Regex SentenceEnd();
}
