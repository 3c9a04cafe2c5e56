/*
 * Swaps the merged resource dictionary that holds the interface strings, and formats those strings
 * in the matching culture. SetLanguage replaces the previously merged dictionary, records Current
 * and raises LanguageChanged. Get and Culture then read from that state.
 */
using System.Globalization;
using System.Windows;

namespace LookAtThis.Services;

/// <summary>
/// Interface language, loaded from the string dictionaries.
/// </summary>
public static class LocalizationService
{
    public static readonly (string Code, string Name)[] Languages =
    [
        ("fr", "Français"),
        ("en", "English")
    ];

    public static string Current { get; private set; } = "fr";

    public static event Action? LanguageChanged;

    private static ResourceDictionary? _current;

    public static string DetectSystemLanguage()
    {
        var code = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        // A system language not listed falls back to English; German, for example, gives "en".
        return Languages.Any(l => l.Code == code) ? code : "en";
    }

    public static void SetLanguage(string code)
    {
        // An unknown code falls back to French here, whereas detection falls back to English.
        var resolved = Languages.Any(l => l.Code == code) ? code : "fr";
        var dict = new ResourceDictionary
        {
            Source = new Uri(
                $"pack://application:,,,/LookAtThis;component/Themes/Strings.{resolved}.xaml")
        };

        var merged = Application.Current.Resources.MergedDictionaries;
        // Removing the previous dictionary keeps a single strings dictionary merged, so a key
        // missing from the new language can't resolve from the old one.
        if (_current is not null)
            merged.Remove(_current);
        merged.Add(dict);
        _current = dict;
        Current = resolved;
        LanguageChanged?.Invoke();
    }

    /// <summary>A key missing from the active dictionary shows its key — a visible bug, not an empty label.</summary>
    public static string Get(string key, params object[] args)
    {
        if (Application.Current?.TryFindResource(key) is not string text)
            return key;
        if (args.Length == 0)
            return text;
        try
        {
            // If the arguments don't fit the placeholders, the unformatted text is shown.
            return string.Format(Culture, text, args);
        }
        catch (FormatException)
        {
            return text;
        }
    }

    public static CultureInfo Culture =>
        CultureInfo.GetCultureInfo(Current == "en" ? "en-US" : "fr-FR");
}
