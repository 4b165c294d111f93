/*
 * Guesses the language of a short text and answers its ISO 639-1 code: by script for the
 * languages that have their own, and by the most frequent common words for those in Latin script.
 * Answers "en" when nothing stands out.
 */
namespace ZalriRa.Core;

public static class LanguageDetector
{
    static readonly (string Code, string[] Words)[] Latin =
    [
        ("en", ["the", "a", "and", "is", "you", "to", "of", "it", "that", "for", "are", "thanks", "with"]),
        ("de", ["der", "die", "und", "ist", "nicht", "ich", "sie", "das", "mit", "danke", "wir", "auch"]),
        ("fr", ["le", "la", "et", "est", "je", "vous", "les", "pas", "merci", "une", "pour", "des"]),
        ("es", ["el", "la", "y", "es", "que", "no", "gracias", "por", "los", "una", "para", "pero"]),
        ("it", ["il", "che", "è", "e", "non", "grazie", "sono", "per", "una", "della", "ciao", "anche"]),
        ("pt", ["o", "que", "não", "é", "obrigado", "uma", "para", "com", "você", "os", "mas", "está"]),
        ("nl", ["de", "het", "een", "en", "is", "niet", "ik", "dank", "je", "van", "wij", "ook"]),
        ("pl", ["i", "nie", "jest", "się", "to", "dziękuję", "że", "na", "jak", "czy", "mam", "też"]),
        ("cs", ["a", "je", "se", "že", "na", "děkuji", "není", "jsem", "to", "ale", "také", "jak"]),
        ("sk", ["a", "je", "sa", "že", "na", "ďakujem", "nie", "som", "to", "ale", "tiež", "ako"]),
        ("hu", ["a", "az", "és", "nem", "hogy", "köszönöm", "van", "is", "egy", "de", "meg", "vagy"]),
        ("ro", ["și", "este", "nu", "că", "mulțumesc", "pe", "cu", "o", "un", "pentru", "sunt", "dar"]),
        ("sv", ["och", "är", "att", "det", "inte", "jag", "tack", "en", "som", "på", "med", "för"]),
        ("da", ["og", "er", "at", "det", "ikke", "jeg", "tak", "en", "som", "på", "med", "har"]),
        ("no", ["og", "er", "at", "det", "ikke", "jeg", "takk", "en", "som", "på", "med", "har"]),
        ("fi", ["ja", "on", "ei", "että", "kiitos", "se", "minä", "sinä", "mutta", "kanssa", "olen", "tämä"]),
        ("tr", ["ve", "bir", "bu", "değil", "teşekkürler", "ne", "için", "çok", "ama", "ben", "sen", "var"]),
        ("sl", ["in", "je", "da", "ne", "hvala", "sem", "lahko", "kaj", "pa", "tudi", "zelo", "bom"]),
        ("hr", ["i", "je", "da", "ne", "hvala", "sam", "može", "što", "ali", "također", "jako", "bit"]),
    ];

    /// <summary>
    /// Script ranges win over word counts: the first character that falls in any range below
    /// decides, so "Hello Привет" answers "ru". Empty or all-punctuation text finds no words and
    /// answers "en".
    /// </summary>
    public static string Detect(string text)
    {
        foreach (var c in text)
        {
            switch (c)
            {
                case >= '\u0370' and <= '\u03FF': return "el";
                case >= '\u0590' and <= '\u05FF': return "he";
                case >= '\u0600' and <= '\u06FF': return "ar";
                case >= '\u0900' and <= '\u097F': return "hi";
                // Kana is tested here before Han below, so text mixing kanji and kana answers
                // "ja", and only Han without kana reaches "zh".
                case >= '\u3040' and <= '\u30FF': return "ja";
                case >= '\uAC00' and <= '\uD7AF': return "ko";
                case >= '\u0400' and <= '\u04FF':
                    // Any Ukrainian-only letter anywhere in the text makes it "uk", even if it
                    // appears after the first Cyrillic letter.
                    return text.IndexOfAny(['і', 'ї', 'є', 'ґ', 'І', 'Ї', 'Є', 'Ґ']) >= 0 ? "uk" : "ru";
            }
        }
        if (text.Any(c => c is >= '\u4E00' and <= '\u9FFF')) return "zh";

        // The separators are every distinct non-letter character in the text, so each word is a
        // run of letters, and "don't" splits into "don" and "t".
        var words = text.ToLowerInvariant()
            .Split(text.Where(c => !char.IsLetter(c)).Distinct().ToArray(), StringSplitOptions.RemoveEmptyEntries);
        // Starting at zero hits means a language needs at least one common word to beat "en".
        var best = ("en", 0);
        foreach (var (code, common) in Latin)
        {
            // A repeated word counts each time it appears.
            var hits = words.Count(common.Contains);
            // The strict comparison keeps the earlier table entry on a tie: "det er" gets two hits
            // for both "da" and "no", so the result is "da".
            if (hits > best.Item2) best = (code, hits);
        }
        return best.Item1;
    }
}
