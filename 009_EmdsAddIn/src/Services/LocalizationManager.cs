/*
 * Keeps the add-in's one UI language, reduced to en, es, de or pt with anything else falling back
 * to en, and applies it to the resource culture, the current thread and the default for new
 * threads. The constructor applies the starting UI language without raising events; setting
 * LanguageCode applies the new one and then raises change events for both the code and every
 * indexer lookup.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Threading;

namespace Emds.AddIn.Services;

public sealed class LocalizationManager : INotifyPropertyChanged
{
    private const string EnglishCode = "en";
    private const string SpanishCode = "es";
    private const string GermanCode = "de";
    private const string PortugueseCode = "pt";
    private string _languageCode;

    public static LocalizationManager Instance { get; } = new();

    private LocalizationManager()
    {
        _languageCode = Normalize(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName);
        ApplyCulture(_languageCode, false);
    }

    public string LanguageCode
    {
        get => _languageCode;
        set
        {
            var normalized = Normalize(value);
            // A value that normalizes to the current code, such as " ES " while es is active,
            // changes nothing and raises no event.
            if (_languageCode == normalized)
                return;

            _languageCode = normalized;
            ApplyCulture(_languageCode, true);
        }
    }

    public string this[string key] => Properties.Resources.ResourceString(key);

    public event PropertyChangedEventHandler? PropertyChanged;

    private static string Normalize(string? value) => value?.Trim().ToLowerInvariant() switch
    {
        SpanishCode => SpanishCode,
        GermanCode => GermanCode,
        PortugueseCode => PortugueseCode,
        _ => EnglishCode,
    };

    private void ApplyCulture(string languageCode, bool raiseChanged)
    {
        var culture = CultureInfo.GetCultureInfo(languageCode);
        Properties.Resources.Culture = culture;
        CultureInfo.CurrentUICulture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        Thread.CurrentThread.CurrentUICulture = culture;

        if (!raiseChanged)
            return;

        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LanguageCode)));
        // "Item[]" marks every indexed string as changed, so text bound through this[key] reloads
        // in the new language.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
    }
}
