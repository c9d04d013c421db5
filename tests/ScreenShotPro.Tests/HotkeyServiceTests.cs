/*
 * Tests HotkeyService's static helpers. NormalizeChord turns typed text into a canonical chord or
 * returns the fallback, Matches compares a stored chord with the pressed modifiers and key, and
 * KeyName maps virtual-key codes to key names.
 */
using ScreenShotPro.Services;

namespace ScreenShotPro.Tests;

public class HotkeyServiceTests
{
    /// <summary>
    /// Spaces are trimmed and letters are upper-cased. Modifiers come out in the order CTRL, ALT,
    /// SHIFT, WIN before the single key, with LCTRL or RCTRL taking CTRL's place.
    /// </summary>
    [Theory]
    [InlineData("p+rctrl", "RCTRL+P")]
    [InlineData(" shift + Alt + ctrl + s ", "CTRL+ALT+SHIFT+S")]
    [InlineData("win+shift+F12", "SHIFT+WIN+F12")]
    [InlineData("alt+printscreen", "ALT+PRINTSCREEN")]
    [InlineData("lctrl+7", "LCTRL+7")]
    [InlineData("f9", "F9")]
    public void Orders_modifiers_and_upper_cases_a_valid_chord(string typed, string expected)
        => Assert.Equal(expected, HotkeyService.NormalizeChord(typed, "FALLBACK"));

    /// <summary>
    /// A chord needs exactly one known key. A plain letter also needs a modifier, while a function
    /// key such as F9 may stand alone.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("CTRL+A+B")]
    [InlineData("CTRL+SHIFT")]
    [InlineData("CTRL+F25")]
    [InlineData("r")]
    public void Falls_back_for_an_empty_text_two_keys_an_unknown_key_or_a_letter_without_modifier(string typed)
        => Assert.Equal("RCTRL+P", HotkeyService.NormalizeChord(typed, "RCTRL+P"));

    /// <summary>
    /// A plain CTRL accepts the control key of either side, but RCTRL needs the right one. Any
    /// extra or missing modifier fails the match.
    /// </summary>
    [Theory]
    [InlineData("RCTRL+P", "RCTRL", "P", true)]
    [InlineData("RCTRL+P", "LCTRL", "P", false)]
    [InlineData("CTRL+SHIFT+W", "LCTRL,SHIFT", "W", true)]
    [InlineData("CTRL+SHIFT+W", "RCTRL,SHIFT", "W", true)]
    [InlineData("CTRL+SHIFT+W", "LCTRL", "W", false)]
    [InlineData("RCTRL+P", "RCTRL,SHIFT", "P", false)]
    [InlineData("PRINTSCREEN", "", "PRINTSCREEN", true)]
    [InlineData("PRINTSCREEN", "ALT", "PRINTSCREEN", false)]
    [InlineData("ALT+PRINTSCREEN", "ALT", "PRINTSCREEN", true)]
    [InlineData("RCTRL+P", "RCTRL", "O", false)]
    public void A_pressed_chord_matches_only_with_exactly_its_modifiers(string chord, string pressed, string key, bool expected)
    {
        // RemoveEmptyEntries turns an empty string into an empty set, which is the case of a key
        // pressed with no modifier.
        var modifiers = pressed.Split(',', StringSplitOptions.RemoveEmptyEntries).ToHashSet();
        Assert.Equal(expected, HotkeyService.Matches(chord, modifiers, key));
    }

    [Theory]
    [InlineData(0x50, "P")]
    [InlineData(0x7B, "F12")]
    [InlineData(0x2C, "PRINTSCREEN")]
    [InlineData(0x0D, null)]
    public void Names_the_keys_a_chord_can_use(int virtualKey, string? expected)
        => Assert.Equal(expected, HotkeyService.KeyName(virtualKey));
}
