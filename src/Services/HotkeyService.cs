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
        if (single == null) return false;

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
}
