/*
 * Lays out a committed draft for the surface it goes to. Format trims the draft and corrects a
 * recognised signature name to the identity's spelling. It then parses the result into Parts and
 * hands them to Email or Chat; any other surface gets the name-corrected text unchanged. Email
 * rebuilds the draft as a greeting line, a body split into paragraphs, and a closing with a
 * signature. Chat cuts a greeting or closing only when the raw dictation shows the author never
 * said it. Sentences and Paragraphs do the body splitting, and MakeClosingPattern builds the regex
 * that closing recognition depends on.
 */
using System.Text.RegularExpressions;

namespace ZalriRa.Core;

/// <summary>
/// DraftFormatter — the purely mechanical storytelling layer.
///
/// After the resolver has decided *what* the user meant, this layer decides how
/// the result *looks* for the surface it will land on: paragraph breaks, where
/// the greeting sits, where the sign-off and signature go, how a chat reply
/// reads. No model, no network and no randomness here — every rule is
/// deterministic, which keeps the pass fast and its output reproducible.
///
/// Spans are UTF-16 offsets, as <c>Regex</c> reports them, so they slice C#
/// strings directly.
/// </summary>
public static partial class DraftFormatter
{
    // MARK: - Entry point

    /// <summary>
    /// Storytelling pass over the resolver's committed text: it only knows how
    /// to lay the words out, never what the words say.
    ///
    /// <paramref name="draft"/> is the committed text and
    /// <paramref name="dictation"/> the raw clean pass — the chat rules read
    /// it to tell whether the author actually spoke the greeting or the closing.
    /// </summary>
    public static string Format(string draft, Surface surface, Identity identity, string dictation)
    {
        // A draft that trims to nothing is returned as it is, for every surface, before any Parts
        // are built.
        var text = Txt.Trim(draft);
        if (text.Length == 0) return text;

        // Identity first, against the raw text: it works off the whole tail, so
        // it never sees what greeting/closing stripping is about to remove.
        var fixedText = new Parts(text, identity).FixingName(identity);

        // The text is parsed a second time because FixingName can change the name's length, which
        // shifts every span found by the first Parts. The fresh Parts gives Email and Chat offsets
        // that index fixedText.
        var parts = new Parts(fixedText, identity);

        return surface switch
        {
            Surface.Email => Email(parts, identity),
            Surface.Chat => Chat(parts, identity, dictation),
            _ => fixedText,
        };
    }

    /// <summary>
    /// An email is greeting, body, closing, each in its own paragraph; a missing
    /// closing is filled in from the identity's sign-off when there is a body.
    /// </summary>
    public static string Email(Parts parts, Identity identity)
    {
        var pieces = new List<string>();
        if (parts.GreetingLine is { } greeting) pieces.Add(greeting);
        var body = Paragraphs(parts.Body);
        if (body.Length > 0) pieces.Add(body);
        // A spoken closing keeps its written name, already corrected by FixingName, and falls back
        // to SignName only when no name followed it. With no closing, the identity's SignOff is
        // added only when there is a body, so an email that is only a greeting gets no signature.
        if (parts.ClosingLine is { } closing)
            pieces.Add(closing + "\n" + (parts.NameText ?? identity.SignName));
        else if (identity.SignOff is { } signOff && body.Length > 0)
            pieces.Add(WithComma(signOff) + "\n" + identity.SignName);
        // Missing pieces are never added to the list, so a missing greeting or an empty body
        // leaves no empty gap between the blank-line separators.
        return string.Join("\n\n", pieces);
    }

    /// <summary>
    /// Splits a long, breathless body into shorter paragraphs at sentence
    /// boundaries. Short bodies, bodies of fewer than four sentences and
    /// anything already broken pass through untouched. A new paragraph starts
    /// once the current one holds at least two sentences and the next would
    /// take it past 260 characters.
    /// </summary>
    public static string Paragraphs(string body)
    {
        // Text that already has a line break is taken as laid out by the author, and nothing of
        // 320 or fewer (as measured by Txt.Len) is split.
        if (body.Contains('\n') || Txt.Len(body) <= 320) return body;
        var sentences = Sentences(body);
        if (sentences.Count < 4) return body;

        var paragraphs = new List<List<string>> { new() };
        var chars = 0;
        foreach (var sentence in sentences)
        {
            // Example: sentences of 120, 100 and 80 characters. After two of them chars is 222,
            // and 222 + 80 = 302 is over 260, so the third starts a new paragraph. Every paragraph
            // but the last therefore holds at least two sentences, while the last may hold only
            // one.
            if (paragraphs[^1].Count >= 2 && chars + Txt.Len(sentence) > 260)
            {
                paragraphs.Add(new List<string>());
                chars = 0;
            }
            paragraphs[^1].Add(sentence);
            // The extra one counts the space that string.Join puts between sentences.
            chars += Txt.Len(sentence) + 1;
        }
        return string.Join("\n\n", paragraphs.Select(g => string.Join(" ", g)));
    }

    /// <summary>
    /// Splits a run of text into sentences at <see cref="SentenceEnd"/> boundaries,
    /// except after a known abbreviation, so "Dr. Smith" does not start a new
    /// sentence.
    /// </summary>
    public static List<string> Sentences(string text)
    {
        var result = new List<string>();
        var start = 0;
        foreach (Match match in SentenceEnd.Matches(text))
        {
            var candidate = text[start..match.Index];
            var tail = candidate.Split(' ').LastOrDefault() ?? "";
            // After an abbreviation, start is left where it was, so the next candidate reaches
            // back over it. For "Dr. Smith came. Then", the boundary after "Dr." is skipped and
            // "Dr. Smith came." comes out as one sentence. The tail is the last space-separated
            // word, dot included.
            if (Abbreviations.Contains(tail)) continue;
            var trimmed = Txt.Trim(candidate);
            if (trimmed.Length > 0) result.Add(trimmed);
            // The next sentence begins after the matched whitespace, so no sentence starts with a
            // space.
            start = match.Index + match.Length;
        }
        // Whatever follows the last accepted boundary becomes the final sentence, including any
        // run that was held back by abbreviations.
        var rest = Txt.Trim(text[start..]);
        if (rest.Length > 0) result.Add(rest);
        return result;
    }

    /// <summary>
    /// A chat reply is conversational, so <c>Greeting, Hey. Let me know if…</c>
    /// loses its greeting and reads as a direct reply, and drops the "Best,
    /// You" closing a chat line has no room for.
    /// </summary>
    public static string Chat(Parts parts, Identity identity, string dictation)
    {
        // Only strip what the author did not actually say. The raw dictation is
        // read instead of the draft, because a correction may have rewritten the
        // greeting or the closing into words the author never spoke.
        var spoken = Fold(dictation);
        // A greeting is dropped only when one was parsed and no greeting word occurs as a whole
        // word in the folded dictation. A closing is dropped only when MentionsClosing finds
        // neither a closing phrase nor one of the user's names in it.
        var dropGreeting = parts.Greeting is { } && !ContainsWord(GreetingWords, spoken);
        var dropClosing = parts.ClosingStart is { } && !MentionsClosing(spoken, identity);
        if (!dropGreeting && !dropClosing) return parts.Text;

        // Example: the draft "Hi Ana, can you call? Best, Marko" dictated as "can you call". Start
        // falls after "Hi Ana," and end falls at "Best". The trimmed body "can you call?" is then
        // capitalised because the greeting went.
        var start = dropGreeting ? parts.Greeting!.Value.End : 0;
        var end = dropClosing ? parts.ClosingStart!.Value : parts.Text.Length;
        // If the spans overlap, or the cut leaves nothing, the full text is returned, so a reply
        // made only of a greeting and a closing is never emptied.
        if (start >= end) return parts.Text;
        var body = Txt.Trim(parts.Text[start..end]);
        if (dropGreeting) body = CapitalizingFirst(body);
        return body.Length == 0 ? parts.Text : body;
    }

    /// <summary>
    /// True when the dictation holds any strong or weak closing phrase, or the SignName or the
    /// first name of FullName as a whole word. Names that fold to under two characters are ignored,
    /// so a single letter cannot count as a mention.
    /// </summary>
    private static bool MentionsClosing(string spoken, Identity identity)
    {
        if (ContainsWord(StrongClosings.Concat(WeakClosings), spoken)) return true;
        return ContainsWord(
            new[] { identity.SignName, FirstName(identity.FullName) }
                .Select(Fold)
                .Where(n => Txt.Len(n) >= 2),
            spoken);
    }

    /// <summary>
    /// A closing phrase at the start of a sentence or a line, then its
    /// punctuation, an optional dash and an optional capitalized name of up to
    /// three words (initials allowed, as in <c>H. G. Wells</c>), running to the
    /// end of the text. <see cref="UserName"/> is the gate that decides whose
    /// name it is.
    /// </summary>
    private static Regex MakeClosingPattern()
    {
        // The phrases are tried longest first, so "Best Regards" is captured whole as the phrase
        // instead of "Best" with "Regards" read as a capitalised name.
        var alternation = string.Join(
            "|", StrongClosings.Concat(WeakClosings).OrderByDescending(Txt.Len).Select(Regex.Escape));
        // A capitalized word, then up to two more, each optionally after a dot.
        const string namePart = @"\p{Lu}[\p{L}\p{M}'’-]*(?:\.?[ \t]+\p{Lu}[\p{L}\p{M}'’-]*){0,2}";
        // Group 1 is the case-insensitive phrase, group 2 its optional punctuation and group 3 the
        // optional name. The name may sit on the next line or after a dash. Because of the
        // trailing $, only a final mark and whitespace may follow. Without Multiline, ^ is only
        // the start of the input, and the newline lookbehind covers the start of later lines.
        return new Regex(
            @"(?:^|(?<=[.!?…])|(?<=\n))[ \t]*((?i:" + alternation + @"))[ \t]*([,.!]?)[ \t]*" +
            @"(?:\n[ \t]*)?(?:[-–—][ \t]*)?" +
            $"({namePart})?" +
            @"[ \t]*[.!]?\s*$",
            RegexOptions.CultureInvariant);
    }

    // MARK: - Greetings

    /// <summary>
    /// Where the greeting is: one ended by a comma or an exclamation, or else
    /// one standing alone on the first line.
    /// </summary>
    public static Span? Greeting(string text)
    {
        // The form ended by a comma or exclamation is tried first, and its span includes that
        // mark. The alone-on-a-line form is tried only if the first fails, and it stops before the
        // newline. Both forms are anchored to the start of the text.
        var match = GreetingPattern.Match(text);
        if (match.Success) return new Span(match.Index, match.Index + match.Length);
        match = GreetingLinePattern.Match(text);
        if (match.Success) return new Span(match.Index, match.Index + match.Length);
        return null;
    }
}
