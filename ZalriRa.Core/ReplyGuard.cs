/*
 * Sits between the model and the text field. A draft within MaxDraftCharacters passes through
 * unchanged; a longer one is replaced by a fixed refusal in the dictation's language. LanguageCode
 * finds that language by first comparing hits in a Slovenian and a Croatian word set. Failing
 * that, it asks LanguageDetector and maps the answer through ReplyLanguage.CodeMatching. Refusals
 * is keyed by the same shipped codes, with English as the fallback.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ZalriRa.Core;

// Replaces a message ZalriRa should not have produced before it reaches the field.
public static class ReplyGuard
{

    public const int MaxSpeechSeconds = 30;

    // The longest draft that may be inserted into the field.
    public const int MaxDraftCharacters = 1200;

    // What goes in the field: the draft, unless it ran past MaxDraftCharacters, when a refusal in the spoken language goes in instead.
    public static string ForInsert(string text, string spoken)
    {
        // The bound is inclusive: a draft of exactly 1200 by Txt.Len is inserted, and 1201 gets
        // the refusal.
        return Txt.Len(text) <= MaxDraftCharacters ? text : RefusalMatching(spoken);
    }

    // The refusal for the language the dictation was spoken in.
    public static string RefusalMatching(string spoken)
    {
        return RefusalForLanguage(LanguageCode(spoken));
    }

    // The refusal in the given language, English when there is none for it.
    public static string RefusalForLanguage(string code)
    {
        // An unlisted code falls back to English: "ja" returns the Japanese refusal, while "xx"
        // returns the "en" one.
        return Refusals.TryGetValue(code, out var refusal) ? refusal : Refusals["en"];
    }

    // Guesses the language code of the text: a small word list tells Slovenian from Croatian, the detector handles the rest.
    public static string LanguageCode(string text)
    {
        var trimmed = Txt.Trim(text);
        // Empty or whitespace-only text is reported as English without calling the detector.
        if (trimmed.Length == 0)
        {
            return "en";
        }

        // Distinct words are counted once each, so "lahko jutri lahko" scores 2 Slovenian hits,
        // not 3.
        var words = new HashSet<string>(LetterWords(trimmed));
        var slovenian = words.Count(SlovenianWords.Contains);
        var croatian = words.Count(CroatianWords.Contains);
        // Each language needs strictly more hits than the other; Slovenian also needs at least
        // one. A tie such as 0–0, or 1–1 for "bok lahko", falls through to the detector.
        if (slovenian > croatian && slovenian > 0)
        {
            return "sl";
        }

        if (croatian > slovenian)
        {
            return "hr";
        }

        // A detector result that CodeMatching does not map to a shipped code becomes "en".
        return ReplyLanguage.CodeMatching(LanguageDetector.Detect(trimmed)) ?? "en";
    }

    // The lower-cased runs of letters in the text.
    static IEnumerable<string> LetterWords(string text)
    {
        // Letters are judged by char.IsLetter, so accented letters such as "š" stay inside a word.
        // Digits, apostrophes and punctuation end a word: "Može li?" yields "može" and "li".
        var current = new StringBuilder();
        foreach (var c in text.ToLowerInvariant())
        {
            if (char.IsLetter(c))
            {
                current.Append(c);
            }
            else if (current.Length > 0)
            {
                yield return current.ToString();
                current.Clear();
            }
        }

        if (current.Length > 0)
        {
            yield return current.ToString();
        }
    }

    /// <summary>
    /// Matched exactly against the lower-cased words from LetterWords; there is no stemming, so
    /// only these exact forms count.
    /// </summary>
    static readonly HashSet<string> SlovenianWords = new() { "živjo", "lahko", "jutri", "zdaj", "tudi", "vendar", "prosim", "bom", "boš", "bomo", "boste", "nisem", "pozdravljeni", "pozdravljen", "seveda", "besed", "besede", "podneb", "sprememb" };

    static readonly HashSet<string> CroatianWords = new() { "bok", "sutra", "sada", "molim", "može", "možeš", "riječi", "riječ", "tisuće", "lijepo", "također", "jer" };

    /// <summary>
    /// Holds one refusal for each code in ReplyLanguage.Shipped. The "en" entry must remain,
    /// because RefusalForLanguage falls back to it.
    /// </summary>
    static readonly Dictionary<string, string> Refusals = new()
    {
        ["en"] = "ZalriRa is for short replies, not long documents or code.",
        ["sl"] = "ZalriRa je za kratke odgovore, ne za dolge dokumente ali kodo.",
        ["hr"] = "ZalriRa je za kratke odgovore, ne za duge dokumente ili kod.",
        ["de"] = "ZalriRa ist für kurze Antworten da, nicht für lange Dokumente oder Code.",
        ["it"] = "ZalriRa è per risposte brevi, non per documenti lunghi o codice.",
        ["fr"] = "ZalriRa sert aux réponses courtes, pas aux longs documents ni au code.",
        ["es"] = "ZalriRa es para respuestas cortas, no para documentos largos ni código.",
        ["pt"] = "O ZalriRa é para respostas curtas, não para documentos longos nem código.",
        ["nl"] = "ZalriRa is voor korte antwoorden, niet voor lange documenten of code.",
        ["pl"] = "ZalriRa służy do krótkich odpowiedzi, nie do długich dokumentów ani kodu.",
        ["cs"] = "ZalriRa je na krátké odpovědi, ne na dlouhé dokumenty ani kód.",
        ["sk"] = "ZalriRa je na krátke odpovede, nie na dlhé dokumenty ani kód.",
        ["hu"] = "A ZalriRa rövid válaszokra való, nem hosszú dokumentumokra vagy kódra.",
        ["ro"] = "ZalriRa este pentru răspunsuri scurte, nu pentru documente lungi sau cod.",
        ["sv"] = "ZalriRa är till för korta svar, inte långa dokument eller kod.",
        ["da"] = "ZalriRa er til korte svar, ikke lange dokumenter eller kode.",
        ["no"] = "ZalriRa er for korte svar, ikke lange dokumenter eller kode.",
        ["fi"] = "ZalriRa on lyhyitä vastauksia varten, ei pitkiä asiakirjoja tai koodia.",
        ["el"] = "Το ZalriRa είναι για σύντομες απαντήσεις, όχι για μεγάλα κείμενα ή κώδικα.",
        ["tr"] = "ZalriRa kısa yanıtlar içindir, uzun belgeler veya kod için değil.",
        ["uk"] = "ZalriRa — для коротких відповідей, не для довгих документів чи коду.",
        ["ru"] = "ZalriRa для коротких ответов, не для длинных документов или кода.",
        ["ar"] = "ZalriRa للردود القصيرة، وليس للمستندات الطويلة أو الكود.",
        ["he"] = "ZalriRa מיועד לתשובות קצרות, לא למסמכים ארוכים או לקוד.",
        ["hi"] = "ZalriRa छोटे जवाबों के लिए है, लंबे दस्तावेज़ या कोड के लिए नहीं।",
        ["ja"] = "ZalriRaは短い返信のためのもので、長い文書やコードのためではありません。",
        ["ko"] = "ZalriRa는 짧은 답장을 위한 것이며, 긴 문서나 코드를 위한 것이 아닙니다.",
        ["zh"] = "ZalriRa 只用于简短回复，不用于长文或代码。"
    };
}
