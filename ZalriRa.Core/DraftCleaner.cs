/*
 * Cleans model output in a fixed order, each step working on the result of the one before. First
 * CRLF line ends become LF, and an opening code fence and its matching closing line are removed.
 * Then leading preamble, subject and blank lines are dropped, using IsPreamble and IsSubjectLine.
 * Finally one pair of wrapping quotes, bold markers and trailing spaces are removed, and blank
 * lines are collapsed.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace ZalriRa.Core;

// Tidy the raw model output into something safe to insert into a text field.
public static class DraftCleaner
{

    // Clean a raw model draft for insertion: strip code fences, a preamble line, a redundant subject: and wrapping quotes.
    public static string Clean(string raw)
    {
        var text = Txt.Trim(raw).Replace("\r\n", "\n");

        // Only a fence at the very start counts; the closing fence is removed only when it is the
        // last line.
        if (text.StartsWith("```", StringComparison.Ordinal))
        {
            var lines = text.Split('\n').ToList();
            lines.RemoveAt(0);
            if (lines.Count > 0 && lines[^1].Trim([' ', '\t']).StartsWith("```", StringComparison.Ordinal))
            {
                lines.RemoveAt(lines.Count - 1);
            }

            text = Txt.Trim(string.Join("\n", lines));
        }

        var outLines = text.Split('\n').ToList();
        // The Count > 1 guard always keeps one line, so output that is only "Sure:" is returned as
        // it is rather than emptied.
        while (outLines.Count > 1 && (IsPreamble(outLines[0]) || IsSubjectLine(outLines[0]) || outLines[0].Trim([' ', '\t']).Length == 0))
        {
            outLines.RemoveAt(0);
        }

        text = Txt.Trim(string.Join("\n", outLines));

        // Pairs are tried in turn: straight double, curly double, then single quotes. If the inner
        // text contains either quote of the pair, the text stays as it is, so "\"Yes\" or \"no\""
        // is not stripped.
        var quotes = new[] { ("\"", "\""), ("“", "”"), ("'", "'") };
        foreach (var (open, close) in quotes)
        {
            if (Txt.Len(text) > 2 && text.StartsWith(open, StringComparison.Ordinal) && text.EndsWith(close, StringComparison.Ordinal))
            {
                var inner = text.Substring(open.Length, text.Length - open.Length - close.Length);
                if (!inner.Contains(open) && !inner.Contains(close))
                {
                    text = Txt.Trim(inner);
                }
            }
        }

        // Bold markers are removed anywhere in the text, not only at its edges.
        text = text.Replace("**", "");

        text = string.Join("\n", text.Split('\n').Select(l => Regex.Replace(l, @"[ \t]+$", "")));
        text = Txt.CollapseBlankLines(text);
        return Txt.Trim(text);
    }

    // Detects a short intro line ('Here's the reply:') so it can be dropped before it is inserted.
    public static bool IsPreamble(string line)
    {
        var lowered = line.Trim([' ', '\t']).ToLowerInvariant();
        // A line qualifies only if it ends with a colon and is under 90 characters long. "Here's
        // the reply:" qualifies, but "Here is the agenda" does not, because it has no colon.
        if (!lowered.EndsWith(':') || Txt.Len(lowered) >= 90)
        {
            return false;
        }

        var markers = new[] { "here", "sure", "draft", "reply", "okay", "ok,", "ok!", "certainly", "of course" };
        return markers.Any(p => lowered.StartsWith(p, StringComparison.Ordinal));
    }

    public static bool IsSubjectLine(string line)
    {
        // Case-insensitive, so "SUBJECT: Lunch" and "Subject: Lunch" are both dropped from the
        // top.
        return line.Trim([' ', '\t']).ToLowerInvariant().StartsWith("subject:", StringComparison.Ordinal);
    }
}
