/*
 * Checks that FormatForReading turns raw OCR line breaks into readable paragraphs while keeping
 * structural lines separate. Lines builds the expected text with Environment.NewLine, while the
 * inputs use \n.
 */
using ScreenShotPro.Services;

namespace ScreenShotPro.Tests;

public class OcrTextLayoutServiceTests
{
    private static string Lines(params string[] lines) => string.Join(Environment.NewLine, lines);

    [Fact]
    public void Joins_wrapped_lines_into_one_paragraph_and_rejoins_hyphenated_words()
    {
        // Four newlines in a row collapse to one empty line between paragraphs, and pala- plus bra
        // join into one word.
        var text = "Esta frase larga se corta a mitad de la\nlínea y sigue con una pala-\nbra partida en dos.\n\n\n\nOtra idea va en su propio párrafo aparte.";

        Assert.Equal(
            Lines("Esta frase larga se corta a mitad de la línea y sigue con una palabra partida en dos.",
                  "",
                  "Otra idea va en su propio párrafo aparte."),
            OcrTextLayoutService.FormatForReading(text));
    }

    [Fact]
    public void Keeps_headings_bullets_and_table_rows_on_their_own_lines()
    {
        // The heading, the bullets and the table row stay on their own lines. The table row's runs
        // of spaces shrink to one space, and Total: is set off by an empty line.
        var text = "RESUMEN\nprimer punto del texto que\ncontinúa aquí.\n• uno\n• dos\n2024   Ventas   1.200\nTotal:";

        Assert.Equal(
            Lines("RESUMEN", "primer punto del texto que continúa aquí.", "• uno", "• dos", "2024 Ventas 1.200", "", "Total:"),
            OcrTextLayoutService.FormatForReading(text));
    }

    [Fact]
    public void Leaves_a_capital_after_a_trailing_hyphen_apart()
    {
        // When the next line starts with a capital, the hyphen stays and the lines are joined with
        // a space.
        Assert.Equal("el equipo de diseño- UX sigue aquí.", OcrTextLayoutService.FormatForReading("el equipo de diseño-\nUX sigue aquí."));
    }
}
