/*
 * Translates interface text written in Spanish into the selected language and rewrites the text of
 * WPF windows in place. Initialize picks a language code, either from configuration or from the OS
 * UI culture, and sets the default thread UI culture to match. T looks up a Spanish key and F
 * formats the translated result. Apply walks a window's item collections and logical tree. It
 * records each control's first-seen text in a weak table, so a later re-apply after a language
 * change translates from the Spanish original and not from an already translated string.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;

namespace ScreenShotPro.Services;

public static partial class LocalizationService
{
    /// <summary>
    /// Until Initialize runs, "es" makes T return its input unchanged.
    /// </summary>
    private static string _language = "es";
    /// <summary>
    /// Holds original texts per control; ConditionalWeakTable does not keep its keys alive, so
    /// closed windows can still be collected.
    /// </summary>
    private static readonly ConditionalWeakTable<object, OriginalTexts> Originals = new();
    /// <summary>
    /// Each value array is indexed by T: 0 en, 1 fr, 2 de, 3 pt, 4 it; slot 0 also serves as the
    /// English fallback for the other languages.
    /// </summary>
    private static readonly Dictionary<string, string[]> Map;

    public static string CurrentLanguage => _language;

    public static void Initialize(string? configuredLanguage)
    {
        // A blank setting counts as "auto". A culture name containing "valencia" becomes "va";
        // otherwise the two-letter code is used, so "fr-CA" gives "fr". Unlisted codes fall back
        // to "en".
        var requested = string.IsNullOrWhiteSpace(configuredLanguage) ? "auto" : configuredLanguage.Trim().ToLowerInvariant();
        if (requested == "auto")
            requested = CultureInfo.CurrentUICulture.Name.ToLowerInvariant().Contains("valencia", StringComparison.Ordinal) ? "va" : CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.ToLowerInvariant();

        _language = requested switch
        {
            "es" => "es",
            "en" => "en",
            "eu" => "eu",
            "fr" => "fr",
            "de" => "de",
            "pt" => "pt",
            "it" => "it",
            "ca" => "ca",
            "gl" => "gl",
            "va" => "va",
            "ca-es-valencia" => "va",
            "ja" => "ja",
            "zh" => "zh",
            "zh-hans" => "zh",
            "zh-cn" => "zh",
            _ => "en"
        };

        try
        {
            // Expands short codes to full culture names for resource lookup, e.g. "zh" becomes
            // "zh-CN".
            var resourceLang = _language switch
            {
                "ca" => "ca-ES",
                "eu" => "eu-ES",
                "gl" => "gl-ES",
                "va" => "ca-ES-valencia",
                "ja" => "ja-JP",
                "zh" => "zh-CN",
                _ => _language
            };
            // If the culture cannot be created, the catch keeps the previous UI culture, but
            // _language stays changed.
            CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.GetCultureInfo(resourceLang);
        }
        catch { }
    }

    public static string T(string spanish)
    {
        if (_language == "es") return spanish;
        
        // Los nuevos idiomas usan diccionarios planos (Spanish Key)
        if (_language is "ca" or "eu" or "gl" or "va" or "ja" or "zh")
        {
            // The lookup order is the extra table, then the English slot of Map, then the Spanish
            // text itself.
            if (ExtraLocalization.TryGet(spanish, _language, out var extra)) return extra;
            
            if (Map.TryGetValue(spanish, out var enOnly) && enOnly.Length > 0) return enOnly[0];
            return spanish;
        }

        if (!Map.TryGetValue(spanish, out var values)) return spanish;
        var idx = _language switch
        {
            "en" => 0,
            "fr" => 1,
            "de" => 2,
            "pt" => 3,
            "it" => 4,
            _ => -1
        };
        // An entry shorter than the index falls back to Spanish; for example, a two-element array
        // asked for "de" (index 2) returns the key.
        return idx >= 0 && idx < values.Length ? values[idx] : spanish;
    }

    /// <summary>
    /// The format string is translated first, so translations must keep the same placeholders.
    /// Values are formatted with CurrentCulture, not the UI culture.
    /// </summary>
    public static string F(string spanishFormat, params object[] args)
        => string.Format(CultureInfo.CurrentCulture, T(spanishFormat), args);

    public static void Apply(Window window)
    {
        // ??= stores the title only once, so repeated calls always translate the original.
        var original = Originals.GetOrCreateValue(window);
        original.Title ??= window.Title;
        window.Title = T(original.Title);
        // Reference equality tracks instances; an object reached both through Items and through
        // the logical tree is translated only once.
        var visited = new HashSet<object>(ReferenceEqualityComparer.Instance);
        ApplyObject(window, visited);
    }

    public static void ApplyAllOpenWindows()
    {
        foreach (Window window in Application.Current.Windows)
        {
            Apply(window);
        }
    }

    private static void ApplyObject(object? obj, HashSet<object> visited)
    {
        // Stops on null and on objects already handled in this pass.
        if (obj is null || !visited.Add(obj))
            return;

        var original = Originals.GetOrCreateValue(obj);
        switch (obj)
        {
            // Only plain-string content is rewritten; element content falls through and is reached
            // as a logical child below.
            case TextBlock tb when !string.IsNullOrWhiteSpace(tb.Text):
                original.Text ??= tb.Text;
                tb.Text = TranslateDecorated(original.Text);
                break;
            case Button button when button.Content is string buttonText:
                original.Content ??= buttonText;
                button.Content = TranslateDecorated(original.Content);
                break;
            case CheckBox check when check.Content is string checkText:
                original.Content ??= checkText;
                check.Content = TranslateDecorated(original.Content);
                break;
            case RadioButton radio when radio.Content is string radioText:
                original.Content ??= radioText;
                radio.Content = TranslateDecorated(original.Content);
                break;
            case GroupBox group when group.Header is string groupText:
                original.Header ??= groupText;
                group.Header = TranslateDecorated(original.Header);
                break;
            case MenuItem menu when menu.Header is string menuText:
                original.Header ??= menuText;
                menu.Header = TranslateDecorated(original.Header);
                break;
            case ComboBoxItem combo when combo.Content is string comboText:
                original.Content ??= comboText;
                combo.Content = TranslateDecorated(original.Content);
                break;
            case TabItem tab when tab.Header is string tabText:
                original.Header ??= tabText;
                tab.Header = TranslateDecorated(original.Header);
                break;
            case Expander ex when ex.Header is string exText:
                original.Header ??= exText;
                ex.Header = TranslateDecorated(original.Header);
                break;
            case Label label when label.Content is string labelText:
                original.Content ??= labelText;
                label.Content = TranslateDecorated(original.Content);
                break;
        }

        // Any FrameworkElement can carry a tooltip, so this check runs in addition to the content
        // cases.
        if (obj is FrameworkElement fe && fe.ToolTip is string tooltip && !string.IsNullOrWhiteSpace(tooltip))
        {
            original.ToolTip ??= tooltip;
            fe.ToolTip = TranslateDecorated(original.ToolTip);
        }

        if (obj is ItemsControl items)
            foreach (var item in items.Items)
                ApplyObject(item, visited);

        if (obj is DependencyObject dependencyObject)
            foreach (var child in LogicalTreeHelper.GetChildren(dependencyObject).OfType<object>())
                ApplyObject(child, visited);
    }

    private static string TranslateDecorated(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return text!;
        var trimmed = text.Trim();
        // Replace keeps the surrounding whitespace: "  X " becomes "  " + T("X") + " ".
        if (Map.ContainsKey(trimmed) || ExtraLocalization.Contains(trimmed)) return text.Replace(trimmed, T(trimmed));
        var space = trimmed.IndexOf(' ');
        // Handles a short prefix of one to three characters before the first space, e.g. "+ Nuevo"
        // with the space at index 1 keeps "+ " and translates "Nuevo". Leading whitespace from the
        // input is dropped in this branch.
        if (space > 0 && space < 4)
        {
            var prefix = trimmed[..(space + 1)];
            var body = trimmed[(space + 1)..].TrimStart();
            if (Map.ContainsKey(body) || ExtraLocalization.Contains(body)) return prefix + T(body);
        }
        return text;
    }
}
