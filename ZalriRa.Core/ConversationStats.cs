/*
 * Counts messages in plain text by treating each run of consecutive boundary lines as one message
 * start. A boundary line is a short header-shaped line or a reply attribution. LooksLikeHeader
 * combines the three header patterns and is also used by ScreenText.
 */
using System.Text.RegularExpressions;

namespace ZalriRa.Core;

/// <summary>
/// How many messages a conversation holds, read off text rather than layout: a run of header-shaped
/// lines (a time, a date or a relative age) or a reply attribution line opens a message.
/// </summary>
public static class ConversationStats
{
    public static int MessageCount(string text)
    {
        var messages = 0;
        var afterBoundary = false;
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim(' ', '\t');

            // A quoted reply begins out of its own attribution line, and the attribution is what
            // identifies the message.
            var boundary = QuotedReply.IsMatch(line) || line.Length > 0 && Txt.Len(line) <= 90 && LooksLikeHeader(line);

            // A run of boundaries counts once: name, 10:42, Yesterday, hi, 11:03, ok counts 10:42
            // and Yesterday as one start and 11:03 as a second, giving 2. A blank line ends a run.
            if (boundary && !afterBoundary) messages++;
            afterBoundary = boundary;
        }
        return messages;
    }

    public static bool LooksLikeHeader(string line) => Time.IsMatch(line) || Date.IsMatch(line) || Relative.IsMatch(line);

    /// <summary>
    /// An hour from 0 to 23 and two-digit minutes, split by a colon or dot, with an optional am/pm
    /// suffix. It must not sit inside a longer run of digits, colons or dots.
    /// </summary>
    static readonly Regex Time = new(@"(?<![\d:.])(?:[01]?\d|2[0-3])[:.][0-5]\d(?![\d:.])(?:\s?[AaPp]\.?[Mm]\.?)?",
        RegexOptions.CultureInvariant);
    static readonly Regex Date = new(@"(?i)\b(?:jan|feb|mar|apr|may|maj|jun|jul|aug|avg|sep|sept|oct|okt|nov|dec)[a-z]*\.?\s+\d{1,2}\b|\b\d{1,2}\.?\s+(?:jan|feb|mar|apr|may|maj|jun|jul|aug|avg|sep|sept|oct|okt|nov|dec)[a-z]*\b|\b\d{1,2}[./]\d{1,2}[./]\d{2,4}\b",
        RegexOptions.CultureInvariant);
    static readonly Regex Relative = new(@"(?i)\b\d+\s+(?:minutes?|mins?|hours?|hrs?|days?|weeks?|min|ur|uri|dni|dan)\s+(?:ago|nazaj)\b|\b(?:yesterday|včeraj|pred\s+\d+\s+\w+)\b",
        RegexOptions.CultureInvariant);

    static readonly Regex QuotedReply = new(@"(?im)^.{0,240}\b(?:wrote|napisal|napisala|schrieb|a écrit|escribió)\s*:\s*$",
        RegexOptions.CultureInvariant);
}
