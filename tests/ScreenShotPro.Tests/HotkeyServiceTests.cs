using ScreenShotPro.Services;

namespace ScreenShotPro.Tests;

public class HotkeyServiceTests
{
    [Theory]
    [InlineData("p+rctrl", "RCTRL+P")]
    [InlineData(" shift + Alt + ctrl + s ", "CTRL+ALT+SHIFT+S")]
    [InlineData("win+shift+F12", "SHIFT+WIN+F12")]
    [InlineData("alt+printscreen", "ALT+PRINTSCREEN")]
    [InlineData("lctrl+7", "LCTRL+7")]
    public void Orders_modifiers_and_upper_cases_a_valid_chord(string typed, string expected)
        => Assert.Equal(expected, HotkeyService.NormalizeChord(typed, "FALLBACK"));

    [Theory]
    [InlineData("")]
    [InlineData("   ")]
    [InlineData("CTRL+A+B")]
    [InlineData("CTRL+SHIFT")]
    [InlineData("CTRL+ENTER")]
    [InlineData("CTRL+F25")]
    [InlineData("CTRL+F0")]
    public void Falls_back_for_an_empty_text_two_keys_or_an_unknown_key(string typed)
        => Assert.Equal("RCTRL+P", HotkeyService.NormalizeChord(typed, "RCTRL+P"));
}
