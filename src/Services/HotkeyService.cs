namespace ScreenShotPro.Services;

/// <summary>
/// Atajos de teclado como texto ("RCTRL+SHIFT+P"): modificadores en orden fijo y una sola tecla.
/// RCTRL y LCTRL distinguen el Ctrl derecho o izquierdo; CTRL vale cualquiera de los dos.
/// </summary>
public static class HotkeyService
{
    public static readonly string[] ModifierOrder = { "CTRL", "RCTRL", "LCTRL", "ALT", "SHIFT", "WIN" };

    public static string NormalizeChord(string? text, string fallback)
        => TryParse(text, out var modifiers, out var key) ? string.Join("+", modifiers.Append(key)) : fallback;

    /// <summary>Separa un atajo en sus modificadores (en el orden de <see cref="ModifierOrder"/>) y su tecla.</summary>
    public static bool TryParse(string? text, out IReadOnlyList<string> modifiers, out string key)
    {
        modifiers = Array.Empty<string>();
        key = "";
        if (string.IsNullOrWhiteSpace(text)) return false;

        var found = new HashSet<string>();
        string? single = null;
        foreach (var raw in text.Split('+'))
        {
            var part = raw.Trim().ToUpperInvariant();
            if (ModifierOrder.Contains(part)) { found.Add(part); continue; }
            if (single != null || !IsKey(part)) return false;
            single = part;
        }
        // Una letra o un número solos se escribirían en cualquier parte: solo PRINTSCREEN y las F valen sin modificador.
        if (single == null || found.Count == 0 && single.Length == 1) return false;

        modifiers = ModifierOrder.Where(found.Contains).ToArray();
        key = single;
        return true;
    }

    private static bool IsKey(string part)
    {
        if (part.Length == 1) return part[0] is >= 'A' and <= 'Z' or >= '0' and <= '9';
        if (part == "PRINTSCREEN") return true;
        return part.Length is 2 or 3 && part[0] == 'F' && int.TryParse(part[1..], out var n) && n is >= 1 and <= 24 && part[1] != '0';
    }

    /// <summary>
    /// ¿Las teclas pulsadas forman exactamente este atajo? <paramref name="pressedModifiers"/> usa LCTRL/RCTRL para cada Ctrl
    /// y ALT, SHIFT, WIN para los demás; un modificador pulsado que el atajo no lleva impide la coincidencia.
    /// </summary>
    public static bool Matches(string chord, IReadOnlySet<string> pressedModifiers, string key)
    {
        if (!TryParse(chord, out var modifiers, out var chordKey) || chordKey != key) return false;
        bool left = pressedModifiers.Contains("LCTRL"), right = pressedModifiers.Contains("RCTRL");
        bool ctrlOk = modifiers.Contains("RCTRL") ? right && (!left || modifiers.Contains("LCTRL") || modifiers.Contains("CTRL"))
            : modifiers.Contains("LCTRL") ? left && (!right || modifiers.Contains("CTRL"))
            : modifiers.Contains("CTRL") ? left || right
            : !left && !right;
        return ctrlOk && new[] { "ALT", "SHIFT", "WIN" }.All(m => modifiers.Contains(m) == pressedModifiers.Contains(m));
    }

    /// <summary>Nombre de tecla de un código virtual de Windows, o null si no puede formar parte de un atajo.</summary>
    public static string? KeyName(int virtualKey) => virtualKey switch
    {
        >= 0x41 and <= 0x5A or >= 0x30 and <= 0x39 => ((char)virtualKey).ToString(),
        >= 0x70 and <= 0x87 => "F" + (virtualKey - 0x6F),
        0x2C => "PRINTSCREEN",
        _ => null
    };
}
