/*
 * Finds the span of a field's value that a replacement should cover. The span ends at the earlier
 * of a quote boundary and a signature delimiter, with surrounding whitespace left out.
 */
using System.Text.RegularExpressions;

namespace ZalriRa.Core;

public static class EditTarget
{
    /// <summary>
    /// Where the text being replaced begins after everything that was never part of it: the reply quote,
    /// the signature, and the surrounding white space. Offsets exist on every control type, while indexed
    /// selection support does not, so locating the replaced text is the portable path -- and one
    /// inaccurate search then paints a replacement string over the wrong characters.
    /// </summary>
    public static (string Text, int Start, int Length)? Whole(string value)
    {
        var cuts = new[] { ScreenText.QuoteStart(value), SignatureStart(value) }
            .Where(c => c is not null).Select(c => c!.Value).ToList();
        var end = cuts.Count > 0 ? cuts.Min() : value.Length;
        var before = value[..end];

        var text = Txt.Trim(before);
        if (text.Length == 0) return null;

        // For "Thanks!\n\n-- \nBye" the delimiter is at 9 and the trimmed text gives Start 0,
        // Length 7. Start is an offset into value because before is a prefix of it.
        var start = before.IndexOf(text, StringComparison.Ordinal);
        return (text, start, text.Length);
    }

    /// <summary>The signature marker put above a signature -- a delimiter line of two dashes,
    /// an optional space and nothing else. "--" in free text is never alone on its line, which is
    /// what keeps this from mistaking a separator for anything else.</summary>
    public static int? SignatureStart(string value)
    {
        var match = SignatureDelimiter.Match(value);
        return match.Success ? match.Index : null;
    }

    /// <summary>
    /// A line holding only two dashes and an optional space, with a trailing \r allowed so that
    /// \r\n text still matches.
    /// </summary>
    static readonly Regex SignatureDelimiter = new(@"^-- ?\r?$", RegexOptions.Multiline | RegexOptions.CultureInvariant);
}
