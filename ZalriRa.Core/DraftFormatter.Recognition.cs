/*
 * Recognises the pieces of a draft. Closing scans for the earliest candidate that passes the
 * strong or weak test, and UserName decides whether a dictated name is the user's and which
 * spelling answers it. Sounds, Fold and Distance supply the loose comparison UserName relies on,
 * so names are always compared folded: lowercased invariantly with whitespace and punctuation cut
 * from both edges. The word lists at the end feed the greeting and closing regexes, built once in
 * static fields, and Chat reuses the same lists through ContainsWord to check what was spoken.
 */
using System.Text.RegularExpressions;

namespace ZalriRa.Core;

public static partial class DraftFormatter
{
    // MARK: - Recognition

    /// <summary>
    /// Where the closing starts: the earliest stretch of the draft that is
    /// recognisably one. A closing is recognised by either of two facts:
    ///
    /// <list type="bullet">
    /// <item>a <b>strong</b> phrase — "best regards" is not what anyone writes
    ///       before a request — with or without a name after it; or</item>
    /// <item>a <b>weak</b> phrase — "thanks" opens plenty of requests — followed
    ///       by a name <see cref="UserName"/> recognises as the user's.</item>
    /// </list>
    ///
    /// "Thanks, can you send it over?" therefore stays in the message.
    /// Mid-sentence phrases never qualify ("thanks to …") — a closing has to
    /// start a sentence or a line and run to the end of the text.
    ///
    /// <paramref name="floor"/> excludes everything before the greeting: the
    /// two are never the same phrase.
    /// </summary>
    public static ClosingMatch? Closing(string text, Identity identity, int? floor = null)
    {
        // Each round matches against the rest of the text from search, so the match's offsets are
        // relative and matchStart is added back to make them offsets into text.
        var search = 0;
        while (search <= text.Length)
        {
            var remainder = text[search..];
            var match = ClosingPattern.Match(remainder);
            if (!match.Success) return null;
            var matchStart = search;

            // Always advance past this candidate so the next search does not
            // find it again.
            search = matchStart + match.Index + Math.Max(match.Length, 1);

            if (!match.Groups[1].Success) continue;
            var start = matchStart + match.Groups[1].Index;
            // A candidate that starts inside the greeting is skipped rather than ending the
            // search, and later candidates are still tried.
            if (floor is { } f && start < f) continue;

            var phrase = match.Groups[1].Value;
            Span? name = match.Groups[3].Success
                ? new Span(matchStart + match.Groups[3].Index, matchStart + match.Groups[3].Index + match.Groups[3].Length)
                : null;

            // A weak closing is only a closing when a name follows it and the
            // name is recognised as the user's.
            if (WeakClosings.Contains(Fold(phrase)))
            {
                // A weak phrase with no name after it, or with a name UserName rejects, is treated
                // as content, and the scan goes on.
                if (name == null) continue;
                if (UserName(text[name.Value.Start..name.Value.End], identity) == null) continue;
            }

            // Group 2 can match nothing, which gives "" for a closing spoken without a mark.
            var punctuation = match.Groups[2].Success ? match.Groups[2].Value : "";
            return new ClosingMatch(start, phrase, punctuation, name);
        }
        return null;
    }

    /// <summary>
    /// The user's spelling of a dictated name, or <c>null</c> if the name is not
    /// recognisably theirs. "My name is Fgum" is Fgum's business, not a
    /// signature to fix, and no match means the closing it came with is text to
    /// send rather than a sign-off.
    /// </summary>
    public static string? UserName(string candidate, Identity identity)
    {
        var heard = Fold(candidate);
        var identityName = Fold(identity.FullName);

        // A name of two or more words is recognised by its first word against
        // the first word of the full name, and answered with the full name.
        var identityParts = identityName.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var heardParts = heard.Split(' ', StringSplitOptions.RemoveEmptyEntries);

        // A name of two or more words compares only its first word, and the answer is always the
        // full name. With FullName "Ana Kovač", the heard "Anna Kovac" passes Sounds("anna",
        // "ana") and returns "Ana Kovač". A one-word FullName never matches a two-word name.
        if (heardParts.Length >= 2)
        {
            if (identityParts.Length < 2 || !Sounds(heardParts[0], identityParts[0])) return null;
            return identity.FullName;
        }

        // A candidate that is only whitespace or punctuation folds to nothing and is rejected.
        if (heardParts.Length == 0) return null;
        var heardFirst = heardParts[0];

        // A single word is checked against both the SignName and the first word of FullName, and
        // either match is answered with SignName.
        foreach (var name in new[] { identity.SignName, FirstName(identity.FullName) })
        {
            if (!Sounds(heardFirst, Fold(name))) continue;
            return identity.SignName;
        }
        return null;
    }

    /// <summary>
    /// Whether <paramref name="heard"/> sounds like <paramref name="name"/>:
    /// equal, the same with up to two letters more on the end, or — for names
    /// of three letters or more — within one edit. Both must start with the
    /// same letter. Unrelated first words stay out: "He" and "Ask" must not
    /// count as "Hugo" and "Asim".
    /// </summary>
    public static bool Sounds(string heard, string name)
    {
        if (heard.Length == 0 || name.Length == 0) return false;
        if (heard == name) return true;
        // The length guard rejects a word much shorter than the name. For "he" against "hugo", 2
        // is under 4 - 1, so the result is false.
        if (heard[0] != name[0] || Txt.Len(heard) < Txt.Len(name) - 1) return false;
        // The heard word may be the name with up to two extra letters on the end: "janez" counts
        // as "jan".
        if (heard.StartsWith(name, StringComparison.Ordinal) && Txt.Len(heard) - Txt.Len(name) <= 2) return true;
        // The one-edit rule applies only to names of three or more letters, so a two-letter name
        // cannot turn into another one by a single change. "ask" against "asim" is two edits apart
        // and fails.
        return Txt.Len(name) >= 3 && Distance(heard, name) <= 1;
    }

    public static string FirstName(string name) => StyleProfile.FirstName(name);

    /// <summary>Lowercase with the edges cut — "Anna," → "anna".</summary>
    public static string Fold(string text)
    {
        var start = 0;
        var end = text.Length;
        var lower = text.ToLowerInvariant();
        // char.IsPunctuation removes commas, dots, quotes and dashes at both edges. Inner
        // characters stay, so "Anna-Marie," folds to "anna-marie".
        while (start < end && (char.IsWhiteSpace(lower[start]) || char.IsPunctuation(lower[start])))
            start++;
        while (end > start && (char.IsWhiteSpace(lower[end - 1]) || char.IsPunctuation(lower[end - 1])))
            end--;
        return lower[start..end];
    }

    /// <summary>Levenshtein distance — two-row, names are short.</summary>
    public static int Distance(string a, string b)
    {
        if (a.Length == 0) return b.Length;
        if (b.Length == 0) return a.Length;

        // The single row holds the distances from a's first i - 1 characters to every prefix of b.
        // diagonal saves the old previous[j - 1] before it is overwritten. Distance("anna", "ana")
        // returns 1.
        var previous = Enumerable.Range(0, b.Length + 1).ToArray();
        for (var i = 1; i <= a.Length; i++)
        {
            var diagonal = previous[0];
            previous[0] = i;
            for (var j = 1; j <= b.Length; j++)
            {
                var upper = previous[j];
                previous[j] = a[i - 1] == b[j - 1]
                    ? diagonal
                    : Math.Min(Math.Min(diagonal, upper), previous[j - 1]) + 1;
                diagonal = upper;
            }
        }
        return previous[b.Length];
    }

    /// <summary>
    /// Whether the dictation says any of <paramref name="phrases"/> as a whole
    /// phrase — not as part of a longer word, like the middle of "sendthanks".
    /// </summary>
    private static bool ContainsWord(IEnumerable<string> phrases, string folded)
    {
        // The lookarounds require no letter or digit on either side, so "hi" does not match inside
        // "this". Each phrase is folded first, like the text it is searched in.
        return phrases.Any(phrase =>
            Regex.IsMatch(
                folded,
                @"(?<![\p{L}\p{N}])" + Regex.Escape(Fold(phrase)) + @"(?![\p{L}\p{N}])"
            ));
    }

    // MARK: - Small helpers

    public static string CapitalizingFirst(string text) =>
        text.Length > 0 && char.IsLower(text[0]) ? Txt.CapitalizeFirst(text) : text;

    /// <summary>
    /// Only a lowercase first letter is changed; text starting with an uppercase letter, digit or
    /// symbol is returned as it is.
    /// </summary>
    public static string WithComma(string signOff)
    {
        var trimmed = Txt.Trim(signOff);
        if (trimmed.Length == 0) return trimmed;
        // A sign-off that already ends in ",", "!" or "." is kept, so "Cheers!" stays and "Best"
        // becomes "Best,". A blank sign-off stays empty.
        return ",!.".Contains(trimmed[^1]) ? trimmed : trimmed + ",";
    }

    // MARK: - Patterns

    // Titles with their dot, capitalized names or hand-off words after a greeting word.
    private const string GreetingTail =
        @"(?:[ \t]+(?:(?i:mr|mrs|ms|dr|prof|g|ga)\.|\p{Lu}[^\s,!?.:;]*|(?i:there|all|everyone|team|guys|folks|both|vsi|vsem|gospod|gospa))){0,4}?";

    // Whitespace after a sentence terminator, allowing closing quotes and
    // brackets in between.
    private static readonly Regex SentenceEnd = new(
        @"(?<=[.!?…][""”’')\]]*)\s+(?=\S)",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Entries are matched case-insensitively with their trailing dot, because the word Sentences
    /// checks still ends in the dot that closed it.
    /// </summary>
    private static readonly HashSet<string> Abbreviations = new(StringComparer.OrdinalIgnoreCase)
    {
        "mr.", "mrs.", "ms.", "dr.", "prof.", "st.",
        "vs.", "etc.", "e.g.", "i.e.", "approx.", "no.", "jr.", "sr.", "g.", "ga.",
    };

    /// <summary>
    /// The greeting words and phrases a dictation may open with, in English,
    /// Slovene and a few other languages.
    /// </summary>
    public static readonly string[] GreetingWords =
    {
        "hi", "hey", "hello", "dear", "good morning", "good afternoon", "good evening", "morning",
        "hiya", "greetings", "hi there", "hey there",
        "živjo", "zivjo", "zdravo", "pozdravljeni", "pozdravljen", "pozdravljena",
        "spoštovani", "spoštovana", "spoštovane", "dragi", "draga", "hej",
        "ciao", "hallo", "hola", "bonjour", "dobro jutro", "dober dan", "dober večer",
    };

    /// <summary>
    /// Strong closing phrases — almost never genuine content in a dictated
    /// letter, so they count as a closing without a name after them.
    /// </summary>
    public static readonly string[] StrongClosings =
    {
        "best regards", "kind regards", "warm regards", "warmest regards", "regards",
        "best wishes", "all the best", "best", "cheers", "sincerely",
        "yours sincerely", "yours truly", "yours faithfully", "warmly",
        "with thanks", "thanks and best regards", "thank you and best regards",
        "many thanks and best regards",
        // Slovene
        "lp", "lep pozdrav", "lepo pozdravljeni", "lepe pozdrave",
        "hvala in lep pozdrav", "hvala in lp", "s spoštovanjem", "pozdrav",
        "lp in hvala",
        // German / Spanish / French
        "liebe grüße", "viele grüße", "mit freundlichen grüßen",
        "saludos", "cordialement",
    };

    /// <summary>
    /// Weak closings — only treated as a closing when the name continuation
    /// also matches (so "thanks" mid-sentence stays as content).
    /// </summary>
    public static readonly string[] WeakClosings =
    {
        "thanks", "thank you", "thanks again", "thank you again", "many thanks",
        "thanks so much", "talk soon", "speak soon", "take care",
        "hvala", "hvala lepa", "najlepša hvala", "se slišiva", "se vidiva",
    };

    /// <summary>
    /// The phrases are sorted longest first, so a longer greeting phrase is tried before a shorter
    /// word it begins with.
    /// </summary>
    private static readonly string GreetingAlternation = string.Join("|",
        GreetingWords.OrderByDescending(Txt.Len).Select(Regex.Escape));

    // A greeting word or phrase at the start, then up to four titles, names or
    // hand-off words, ended by a comma or an exclamation.
    private static readonly Regex GreetingPattern = new(
        @"^[ \t]*(?i:" + GreetingAlternation + @")(?=[\s,!])" + GreetingTail + @"[ \t]*[,!]",
        RegexOptions.CultureInvariant);

    // A greeting with no comma or exclamation, alone on the first line: it
    // must be followed by a newline, so a greeting-shaped first word at the
    // end of the text is not mistaken for one.
    private static readonly Regex GreetingLinePattern = new(
        @"^[ \t]*(?i:" + GreetingAlternation + @")" + GreetingTail + @"[ \t]*(?=\n)",
        RegexOptions.CultureInvariant);

    // Built once from both closing lists; see MakeClosingPattern.
    private static readonly Regex ClosingPattern = MakeClosingPattern();
}
