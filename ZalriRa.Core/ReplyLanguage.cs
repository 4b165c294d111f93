/*
 * Holds the fixed list of shipped reply languages and converts between raw codes, locale
 * identifiers and English names. CodeMatching is the common normaliser. PreferredIdentifier,
 * LanguageOf and ReplyGuard's detector fallback all pass codes through it. Chinese variants
 * therefore collapse to zh, and the Norwegian codes to no, before any lookup.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ZalriRa.Core;

// One language ZalriRa writes a reply in.
public sealed record ReplyLanguage(string Code, string Name)
{

    /// <summary>
    /// Names are listed in Shipped order, "English, Slovenian, Croatian, …, Chinese", and this text
    /// is embedded in the prompt language rules.
    /// </summary>
    public static string Names => string.Join(", ", Shipped.Select(l => l.Name));

    /// <summary>
    /// The list order sets the order of Names, and each code appears once, so the FirstOrDefault
    /// lookups are unambiguous.
    /// </summary>
    public static readonly IReadOnlyList<ReplyLanguage> Shipped =
    [
        new ReplyLanguage("en", "English"), new ReplyLanguage("sl", "Slovenian"), new ReplyLanguage("hr", "Croatian"),
        new ReplyLanguage("de", "German"), new ReplyLanguage("it", "Italian"), new ReplyLanguage("fr", "French"), new ReplyLanguage("es", "Spanish"),
        new ReplyLanguage("pt", "Portuguese"), new ReplyLanguage("nl", "Dutch"), new ReplyLanguage("pl", "Polish"), new ReplyLanguage("cs", "Czech"),
        new ReplyLanguage("sk", "Slovak"), new ReplyLanguage("hu", "Hungarian"), new ReplyLanguage("ro", "Romanian"),
        new ReplyLanguage("sv", "Swedish"), new ReplyLanguage("da", "Danish"), new ReplyLanguage("no", "Norwegian"), new ReplyLanguage("fi", "Finnish"),
        new ReplyLanguage("el", "Greek"), new ReplyLanguage("tr", "Turkish"), new ReplyLanguage("uk", "Ukrainian"), new ReplyLanguage("ru", "Russian"),
        new ReplyLanguage("ar", "Arabic"), new ReplyLanguage("he", "Hebrew"), new ReplyLanguage("hi", "Hindi"),
        new ReplyLanguage("ja", "Japanese"), new ReplyLanguage("ko", "Korean"), new ReplyLanguage("zh", "Chinese")
    ];

    // Maps a raw language code to a shipped one: any Chinese variant to zh, the Norwegian codes to no; null when it isn't shipped.
    public static string? CodeMatching(string raw)
    {
        // Matching is case-insensitive: "zh-TW" and "ZH" give zh, and "NB" gives no. Other input
        // must equal a code exactly, so "en-US" gives null.
        var value = raw.ToLowerInvariant();
        if (value.StartsWith("zh", StringComparison.Ordinal))
        {
            return "zh";
        }

        if (value == "nb" || value == "nn" || value == "no")
        {
            return "no";
        }
        return Shipped.FirstOrDefault(l => l.Code == value)?.Code;
    }

    // The full locale identifier for a language code; the code itself when there is no mapping for it.
    public static string PreferredIdentifier(string code)
    {
        // Codes are normalised first, so "nn" becomes "no" and then "nb-NO". An unknown code such
        // as "xx" comes back lower-cased as it is.
        var key = CodeMatching(code) ?? code.ToLowerInvariant();
        return new Dictionary<string, string>
        {
            ["en"] = "en-US", ["de"] = "de-DE", ["fr"] = "fr-FR", ["es"] = "es-ES", ["pt"] = "pt-PT", ["it"] = "it-IT",
            ["nl"] = "nl-NL", ["pl"] = "pl-PL", ["cs"] = "cs-CZ", ["sk"] = "sk-SK", ["hu"] = "hu-HU", ["ro"] = "ro-RO",
            ["sv"] = "sv-SE", ["da"] = "da-DK", ["no"] = "nb-NO", ["fi"] = "fi-FI", ["el"] = "el-GR", ["tr"] = "tr-TR",
            ["uk"] = "uk-UA", ["ru"] = "ru-RU", ["ar"] = "ar-SA", ["he"] = "he-IL", ["hi"] = "hi-IN",
            ["hr"] = "hr-HR", ["ja"] = "ja-JP", ["ko"] = "ko-KR", ["zh"] = "zh-CN", ["sl"] = "sl-SI"
        }.TryGetValue(key, out var locale) ? locale : key;
    }

    // Reduces a locale identifier to the language code the rest of the program uses.
    public static string LanguageOf(string localeId)
    {
        // Only the part before the first '-' or '_' is used: "pt_BR" gives "pt", and "zh-Hant-TW"
        // gives "zh". An empty first part gives "en", and an unshipped code such as "eu" is
        // returned as it is.
        var code = localeId.Split(['-', '_'])[0].ToLowerInvariant();
        return code.Length == 0 ? "en" : CodeMatching(code) ?? code;
    }

    // The English name of a language code: the shipped name, else the culture's, else the code itself.
    public static string EnglishName(string code)
    {
        // This lookup is case-sensitive, so "EN" misses the shipped list and is passed to
        // CultureInfo.
        var shipped = Shipped.FirstOrDefault(l => l.Code == code);
        if (shipped is not null)
        {
            return shipped.Name;
        }

        try
        {
            // GetCultureInfo throws for names it does not recognise, and the catch then returns
            // the code itself.
            return CultureInfo.GetCultureInfo(code).EnglishName;
        }
        catch
        {
            return code;
        }
    }
}
