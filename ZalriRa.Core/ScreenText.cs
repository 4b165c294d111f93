/*
 * Judges whether text read from an accessibility tree is usable, finds where quoted replies begin,
 * and cuts two runs of text to a shared character budget. IsEnough and LooksLikeOtherConversations
 * rely on ConversationStats to spot message headers. OwnText and EditTarget both reach the one
 * quote pattern through QuoteStart. Trimmed packs its result into a Conversation record, and
 * nothing here holds mutable state.
 */
using System.Text.RegularExpressions;

namespace ZalriRa.Core;

/// <summary>
/// What the shim hands over when the account offers an accessibility API, and what the source chooser
/// has to work out about it before anyone is asked. A conversation read this way is at once fuller than a
/// rendered one -- the view frequently clips it -- and not trustworthy on its own: it describes one
/// client's pane and may be genuinely enormous. So it is an input to the chooser, not an answer.
/// </summary>
public static class ScreenText
{
    public const int MaxCharacters = 10_000;
    public const int MinimumCharacters = 120;
    public const int EnoughCharacters = 1500;

    /// <summary>Per-node cap. A single rich-text cell can run to tens of thousands of characters, and a
    /// hundred of those would already dwarf the conversation being read, let alone exhaust the budget.</summary>
    public const int NodeBudget = 3000;

    /// <summary>
    /// How long a read of the accessibility tree may take.
    /// </summary>
    public static readonly TimeSpan TimeBudget = TimeSpan.FromMilliseconds(800);

    public static bool IsEnough(IEnumerable<string> parts)
    {
        var list = parts.ToList();
        // The parts are materialized once because they are summed and joined, and under 120
        // characters the text is rejected before any message is counted.
        if (list.Sum(Txt.Len) < MinimumCharacters) return false;

        // Two or more messages are enough. Text with no message boundaries at all is enough only
        // when there is plenty of it; a single message is not.
        var messages = ConversationStats.MessageCount(string.Join("\n", list.Where(p => p.Length > 0)));
        // With 800 characters and one header run the count is 1, so the result is false. With
        // 2,000 characters and no header it is true, and with 1,000 and no header it is false.
        return messages >= 2 || (messages == 0 && list.Sum(Txt.Len) >= EnoughCharacters);
    }


    /// <summary>
    /// A tree that read messages is organised: its own text is thousands of characters, alternating with
    /// time stamps and age labels, along whichever axis the reader cared to walk. A list of conversations
    /// reads short on any axis there is -- a few previews and one row of user names, for anyone. Backing
    /// out of the conversation leaves such a tree behind, and the member count would come from it.
    /// </summary>
    public static bool LooksLikeOtherConversations(string text)
    {
        var lines = text.Split('\n').Select(l => l.Trim(' ', '\t')).Where(l => l.Length > 0).ToList();
        if (lines.Count < 5) return false;

        var headers = lines.Count(l => Txt.Len(l) <= 90 && ConversationStats.LooksLikeHeader(l));
        var rest = lines.Count - headers;
        // Headers must outnumber the other lines more than two to one. Six headers with two other
        // lines gives true (4 < 6), while six with three gives false.
        return headers >= 5 && rest * 2 < headers;
    }

    public static bool QuotesAMessage(string text) => QuoteMarkers.IsMatch(text);

    /// <summary>
    /// Every alternative is anchored at a line start: an attribution ending in a verb of writing
    /// and a colon within 240 characters, an original-message banner between dashes, a from-style
    /// header holding an @, or a line opening with &gt; and a non-space.
    /// </summary>
    static readonly Regex QuoteMarkers = new(
        @"(?im)^(?:.{0,240}\b(?:wrote|writes|schrieb|a écrit|escribió|escreveu|ha scritto|scrisse|schreef|skrev|kirjoitti|napisal|napisala|napisao|napsal|napísal|pisze|napisał|napisała|írta|написал|написала|έγραψε|yazdı)\s*:\s*$|-{2,}\s*original message\s*-{2,}|(?:from|von|de|od|da|van|från):\s.+@.+$|>\s?\S)",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Everything from the first quote-shaped boundary — a reply's attribution header or a quoted line
    /// — down is the person being answered, and summarizing that is the same mistake as a rendered
    /// pane handing over its clipped history.
    /// </summary>
    public static string OwnText(string text)
    {
        // With no boundary the whole text is kept, and a text that opens with a quote yields an
        // empty string.
        if (QuoteStart(text) is not { } start) return text;
        return text[..start];
    }

    /// <summary>
    /// The first quote-shaped boundary, where everything below is the person being answered rather
    /// than the conversation's own tail. One definition, so that the member summary and the edit
    /// offer can never disagree about where a conversation ends.
    /// </summary>
    public static int? QuoteStart(string text)
    {
        // In multiline mode .NET's `$` matches only before \n, so each \r\n becomes a same-length
        // space and \n, which leaves every line start in place, and the index found still points
        // into the original text.
        var location = QuoteMarkers.Match(text.Replace("\r\n", " \n"));
        if (!location.Success) return null;

        return Math.Min(location.Index, text.Length);
    }

    /// <summary>
    /// Joins two runs of text, each cut to its share of <see cref="MaxCharacters"/>.
    /// </summary>
    public static Conversation Trimmed(string before, string after, int nodes)
    {
        var beforeLength = Txt.Len(before);
        var afterLength = Txt.Len(after);

        // When nothing follows, what came before may use the whole budget; otherwise it is capped
        // at 7,500 characters and what follows gets the rest.
        var ownBudget = after.Length == 0 ? MaxCharacters : 7_500;
        // With before at 9,000 and after at 4,000, before is cut to 7,500 with a marker at its
        // start. That leaves 2,500 for after, which is cut with a marker at its end.
        var counterpartBudget = MaxCharacters - Math.Min(beforeLength, ownBudget);

        var own = beforeLength > ownBudget ? "[…]\n" + Txt.Suffix(before, ownBudget) : before;
        var counterpart = afterLength > counterpartBudget ? Txt.Prefix(after, counterpartBudget) + "\n[…]" : after;

        // Empty pieces are dropped so that no stray newline appears, and Truncated is set when
        // either side was cut; the markers are not counted against the budget.
        return new(string.Join("\n", new[] { own, counterpart }.Where(s => s.Length > 0)),
            beforeLength > ownBudget || afterLength > counterpartBudget, nodes);
    }

    public sealed record Conversation(string Text, bool Truncated, int Nodes)
    {
        public int Levels { get; init; }
    }
}
