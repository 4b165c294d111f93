/*
 * Pulls three kinds of memory out of raw text: a promise the user makes, with any named date cut
 * out and kept as its due date, an explicit pinned note, and the person a message or turn
 * concerns. Commitment and Pin each run one regex over the text and tidy what it captured.
 * FindSender tries its evidence in a fixed order (a From: line, any Name <address> pair, a chat
 * header on the first line, then a sign-off) and rejects the greeted name, closings and the user's
 * own name. Recipient first splits an email view into turns at each To: line and learns more of
 * the user's names from them. It falls back to FindSender only when those turns settle nothing.
 */
using System.Text.RegularExpressions;

namespace ZalriRa.Core;

/// <summary>
/// Decides what is worth storing, straight from the text at hand.
///
/// A promise comes out with or without a date: when one is named, it is cut out of the text and
/// kept as the due date. Alongside that, this finds who a turn concerns and what was pinned.
/// </summary>
public static class MemoryDetector
{
    private const string NameWord = "[\\p{Lu}][\\p{L}'’\\-]+";

    /// <summary>
    /// The lookbehind stops a match inside a word, so "Delhi will" is not read as "i will"; the
    /// capture runs up to 140 characters and stops at sentence or clause punctuation or a newline,
    /// so "let me check the numbers; thanks" gives "check the numbers".
    /// </summary>
    private static readonly Regex Promise = new(
        @"(?i)(?<![\p{L}])(?:i['’]ll|i will|i['’]m going to|i am going to|we['’]ll|we will|let me)\s+([^.!?\n;]{3,140})",
        RegexOptions.CultureInvariant);

    private static readonly string[] NotCommitments = { "be ", "think", "see ", "probably", "maybe", "try ", "talk to you", "have a ", "know" };

    /// <summary>
    /// Anchored at the end, so one pass removes at most one dangling word; the word is optional, so
    /// a pass also eats trailing spaces and commas.
    /// </summary>
    private static readonly Regex TrailingFiller = new(
        @"(?i)[\s,]+(?:by|on|before|until|till|this|next|at|for you|myself|then|too|as well|asap)?[\s,]*$",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Due is null when the promise named no date.
    /// </summary>
    public sealed record Detected(string Text, DateTime? Due);

    /// <summary>
    /// Returns the first match that survives the filters, or null; a later match is tried only when
    /// an earlier one is rejected. A given now of unspecified kind is treated as UTC by
    /// ToLocalTime.
    /// </summary>
    public static Detected? Commitment(string text, DateTime? now = null)
    {
        var reference = (now ?? DateTime.UtcNow).ToLocalTime();

        foreach (Match m in Promise.Matches(text))
        {
            var body = Txt.Trim(m.Groups[1].Value);
            var lowered = body.ToLowerInvariant();
            if (NotCommitments.Any(n => lowered.StartsWith(n, StringComparison.Ordinal))) continue;

            DateTime? due = null;
            var date = DateDetector.FirstMatch(body, reference);
            // The date's index and length refer to body itself, which is why detection runs on
            // body rather than on the whole text: if "Friday" is found in "send the report by
            // Friday", the body becomes "send the report by " for the filler passes.
            if (date is not null) { due = date.Date; body = body.Remove(date.Index, date.Length); }

            // Three passes peel up to three words from the end: "finish it before this" loses
            // "this" on the first pass and "before" on the second.
            for (var i = 0; i < 3; i++) body = TrailingFiller.Replace(body, "");
            // A date cut from the middle leaves a double space, collapsed here once before the
            // edges are cleared of punctuation.
            body = TrimPunctuation(body.Replace("  ", " "));

            if (body.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length < 2 && due is null) continue;
            if (Txt.Len(body) < 3) continue;

            return new Detected(Txt.CapitalizeFirst(body), due);
        }
        return null;
    }

    /// <summary>
    /// Only the two ends are stripped of whitespace and Unicode punctuation; inner punctuation
    /// stays, and text made only of punctuation comes back empty.
    /// </summary>
    private static string TrimPunctuation(string text)
    {
        var start = 0;
        var end = text.Length;
        while (start < end && (char.IsWhiteSpace(text[start]) || char.IsPunctuation(text[start]))) start++;
        while (end > start && (char.IsWhiteSpace(text[end - 1]) || char.IsPunctuation(text[end - 1]))) end--;
        return text[start..end];
    }

    /// <summary>
    /// Email is null when the name came from a chat header, a sign-off or a bare name line.
    /// </summary>
    public sealed record Sender(string Name, string? Email);

    /// <summary>Any name carrying an email wins over a chat header or a sign-off; the name a greeting addresses is never the sender.</summary>
    public static Sender? FindSender(string context, string? excluding = null)
    {
        var transcript = context.Replace("\r\n", "\n");
        string? addressee = null;

        // The greeted name is only worked out when no own name is passed; with excluding set, a
        // greeted name can still be returned.
        if (excluding is null)
        {
            var greeted = GreetingPattern.Match(transcript);
            if (greeted.Success) addressee = greeted.Groups[1].Value.ToLowerInvariant();
        }

        var ownName = excluding is null ? "" : MemoryStore.Fold(excluding).Trim(' ', '\t');
        var ownFirst = ownName.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";

        bool Usable(string name)
        {
            var first = (name.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "").ToLowerInvariant();
            var folded = MemoryStore.Fold(name);
            // A candidate equal to your whole folded name is rejected, and a lone first name equal
            // to your first is rejected only when your own name has more than one word: with
            // excluding "Ana Novak", "Ana" is dropped but "Ana Kos" passes.
            if (ownName.Length > 0 && (folded == ownName || (ownName.Contains(' ') && !folded.Contains(' ') && folded == ownFirst))) return false;
            // The candidate's first word is compared with the greeted name, so "Hi Mark" blocks
            // "Mark Lee"; closings are matched as whole names, so a signature of just "Best" is
            // never a sender.
            return first.Length > 0 && first != addressee && !Closings.Contains(name.ToLowerInvariant());
        }

        // The From: line must carry an address; without a display name, a name is built from the
        // address, and if none can be built this step is passed over.
        var from = FromLine.Match(transcript);
        if (from.Success)
        {
            var email = from.Groups[2].Value;
            var display = from.Groups[1].Success ? from.Groups[1].Value.Trim(' ', '\t') : "";
            var name = display.Length == 0 ? NameFromEmail(email) : display;
            if (name is not null && Usable(name)) return new Sender(name, email.ToLowerInvariant());
        }

        // Pairs are tried in the order they appear, and the first usable one wins.
        foreach (Match m in DisplayEmail.Matches(transcript))
        {
            var name = m.Groups[1].Value;
            if (Usable(name)) return new Sender(name, m.Groups[2].Value.ToLowerInvariant());
        }

        // A chat header counts only on the first non-empty line, as in "Maja Horvat 10:42" or
        // "Maja [9.05".
        var firstLine = transcript.Split('\n', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        if (firstLine is not null)
        {
            var chat = ChatHeader.Match(firstLine);
            if (chat.Success && Usable(chat.Groups[1].Value)) return new Sender(chat.Groups[1].Value, null);
        }

        var signed = SignOff(transcript);
        if (signed is not null && Usable(signed)) return new Sender(signed, null);

        return null;
    }

    /// <summary>
    /// FollowingUp is true when the person was reached through a To: field or an earlier turn
    /// rather than being the newest sender; AppearedAs holds the last sender taken as another of
    /// your names.
    /// </summary>
    public sealed record Addressed(string Name, string? Email, bool FollowingUp, string? AppearedAs);

    /// <summary>
    /// Who THIS turn concerns — the one who wrote last, because that is who is waiting.
    ///
    /// Most threads write back and forth: the newest thing in the clipboard is yours, and the sender
    /// is the person you have been reading alongside you. The first answer to an email, though, can
    /// be yours and your name at the top — and then everything that follows is a reply to you, and
    /// naming the sender files a turn to your own address. The turn names itself, not the thread it
    /// is part of.
    /// </summary>
    public static Addressed? Recipient(string context, IReadOnlyList<string> ownNames)
    {
        var turns = MailTurns(context);
        // A copy, so names learned below never reach the caller's list.
        var known = ownNames.ToList();
        string? appearedAs = null;

        // You can sign each turn with a different name — a short one to one person, the full one to
        // another — and if the conversation ever names one of yours in the To: of a turn, then the
        // name that turn came from is yours too.
        foreach (var mailTurn in turns)
        {
            // A turn addressed only to your names is skipped; a turn addressed to someone else was
            // sent by you, so its sender name and address join the known list.
            if (ToNames(mailTurn.To, ownNames).Count == 0) continue;
            var from = mailTurn.From;
            if (from is null || IsUser(from.Name, ownNames)) continue;

            appearedAs = from.Name;
            known.Add(from.Name);
            if (from.Email is not null) known.Add(from.Email);
        }

        if (turns.Count > 0)
        {
            var last = turns[^1];
            // If your last turn names anyone who is not you, you wrote last and this is a
            // follow-up to them.
            var named = ToNames(last.To, known).FirstOrDefault();
            if (named is not null)
            {
                var name = FullerName(named, turns, known);
                return new Addressed(name, EmailMatching(name, turns), true, appearedAs);
            }
            // Otherwise someone else wrote last and is waiting, so FollowingUp is false.
            if (last.From is { } from && !IsUser(from.Name, known)) return new Addressed(from.Name, from.Email, false, appearedAs);

            // Earlier turns are walked newest first with the same two tests, and either result
            // counts as a follow-up.
            foreach (var earlier in turns.Take(turns.Count - 1).Reverse())
            {
                var fromNamed = ToNames(earlier.To, known).FirstOrDefault();
                if (fromNamed is not null)
                {
                    var name = FullerName(fromNamed, turns, known);
                    return new Addressed(name, EmailMatching(name, turns), true, appearedAs);
                }
                if (earlier.From is { } f && !IsUser(f.Name, known)) return new Addressed(f.Name, f.Email, true, appearedAs);
            }
        }

        // Without turns, or when they settle nothing, plain sender detection runs with your names
        // excluded.
        var found = SenderExcluding(context, known);
        return found is not null && !IsUser(found.Name, known)
            ? new Addressed(found.Name, found.Email, false, appearedAs)
            : null;
    }

    private static Sender? SenderExcluding(string context, List<string> ownNames)
    {
        // FindSender can exclude only one name, so the longest is passed and the IsUser check
        // afterwards covers the rest.
        var excluding = ownNames.OrderByDescending(Txt.Len).FirstOrDefault();
        var found = FindSender(context, excluding);
        return found is not null && !IsUser(found.Name, ownNames) ? found : null;
    }

    /// <summary>
    /// You under one of your own names — the fold already collapses raw, punctuated and dashed
    /// forms onto one place, and the first name of a full name you go by counts as you too.
    /// </summary>
    public static bool IsUser(string name, IEnumerable<string> ownNames)
    {
        var candidate = MemoryStore.Fold(Txt.Trim(name));
        if (candidate.Length == 0) return false;
        // "me" and "myself" always mean you.
        if (candidate is "me" or "myself") return true;
        foreach (var own in ownNames)
        {
            var folded = MemoryStore.Fold(Txt.Trim(own));
            if (folded.Length == 0) continue;
            if (candidate == folded) return true;
            var first = folded.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
            // The first word of one of your names counts as you only when it has at least two
            // characters, so own "Ana Novak" makes "Ana" you, while own "A Novak" does not make
            // "A" you.
            if (Txt.Len(first) >= 2 && candidate == first) return true;
        }
        return false;
    }

    /// <summary>
    /// Matched against whole lowercased text, never against part of a line.
    /// </summary>
    private static readonly HashSet<string> Closings = new()
    {
        "thanks", "thank you", "thx", "best", "best regards", "regards", "kind regards", "warm regards",
        "cheers", "lp", "lep pozdrav", "hvala", "s spoštovanjem", "lg", "viele grüße", "sent from my iphone",
    };

    /// <summary>
    /// One to three capitalised words directly before an address in angle brackets.
    /// </summary>
    private static readonly Regex DisplayEmail = new(
        @"([\p{Lu}][\p{L}'’\-]+(?:\s+[\p{Lu}][\p{L}'’\-]+){0,2})\s*<([^<>\s@]+@[^<>\s@]+\.[^<>\s@]+)>",
        RegexOptions.CultureInvariant);
    /// <summary>
    /// The whole line must be From: with an optional quoted name and an address, angle brackets
    /// optional; the name cannot hold @, so a bare address leaves group 1 unmatched.
    /// </summary>
    private static readonly Regex FromLine = new(
        @"(?im)^\s*from:\s*(?:""?([^""<\n@]+?)""?\s+)?<?([^<>\s@]+@[^<>\s@]+\.[^<>\s@]+)>?\s*$",
        RegexOptions.CultureInvariant);
    /// <summary>
    /// A name, one to four spaces, an optional bracket, then a time such as 9:05 or 10.42.
    /// </summary>
    private static readonly Regex ChatHeader = new(
        @"^([\p{Lu}][\p{L}'’\-]+(?:\s+[\p{Lu}][\p{L}'’\-]+){0,2})\s{1,4}\[?\d{1,2}[:.]\d{2}",
        RegexOptions.CultureInvariant);
    /// <summary>
    /// Only the first capitalised word after a greeting at the start of a line is captured.
    /// </summary>
    private static readonly Regex GreetingPattern = new(
        @"(?im)^\s*(?:hi|hey|hello|dear|morning|zdravo|živjo|pozdravljen[ia]?|hallo|ciao)\s+([\p{Lu}][\p{L}'’\-]+)",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// To keeps the raw text of the To: field; From is the nearest person line above it.
    /// </summary>
    private sealed record MailTurn(Sender? From, string? To);

    private static readonly Regex ToLine = new(@"(?i)^to:?\s+(\S.*)$", RegexOptions.CultureInvariant);
    private static readonly Regex WholeName = new(
        @"^[\p{Lu}][\p{L}'’\-]+(?:\s+[\p{Lu}][\p{L}'’\-]+){0,2}$",
        RegexOptions.CultureInvariant);
    private static readonly Regex DirectMessageTitle = new(
        @"^([\p{Lu}][\p{L}'’\-]+(?:\s+[\p{Lu}][\p{L}'’\-]+){0,2})\s+\(DM\)\s+[-–—|]",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Every message the email reader has shown, as it reads top to bottom: a person line above a
    /// "To:" line is a message from that person to whoever that names, so the last one along is
    /// what is waiting.
    /// </summary>
    private static List<MailTurn> MailTurns(string context)
    {
        var lines = context.Replace("\r\n", "\n").Split('\n');
        var turns = new List<MailTurn>();
        for (var i = 0; i < lines.Length; i++)
        {
            var line = lines[i].Trim(' ', '\t');
            var to = ToField(line);
            // Each To: line starts a turn, and the sender is looked for in the lines above it.
            if (to is not null) turns.Add(new MailTurn(SenderAbove(i, lines), to));
        }
        return turns;
    }

    private static string? ToField(string line)
    {
        // Lines longer than 80 characters are never read as a To: field.
        if (Txt.Len(line) > 80) return null;
        var m = ToLine.Match(line);
        if (!m.Success) return null;
        var value = Txt.Trim(m.Groups[1].Value);
        return value.Length == 0 ? null : value;
    }

    private static List<string> ToNames(string? field, IReadOnlyList<string> ownNames)
    {
        if (field is null) return new();
        // A part is dropped when it is you whole or by its first word, so "Ana Kos" is dropped
        // when one of your names is "Ana Novak".
        return field.Split(',')
            .Select(Txt.Trim)
            .Where(part => part.Length > 0 && !IsUser(part, ownNames) &&
                           !IsUser(part.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? part, ownNames))
            .ToList();
    }

    private static Sender? SenderAbove(int index, string[] lines)
    {
        var seen = 0;
        // At most 12 lines back are examined, blank ones included; other To: lines and header-like
        // lines are stepped over, and the first person line wins.
        for (var i = index - 1; i >= 0 && seen < 12; i--)
        {
            var line = lines[i].Trim(' ', '\t');
            seen++;
            if (line.Length == 0) continue;
            if (ToField(line) is not null || ConversationStats.LooksLikeHeader(line)) continue;
            if (PersonLine(line) is { } person) return person;
        }
        return null;
    }

    private static Sender? PersonLine(string line)
    {
        var pair = DisplayEmail.Match(line);
        if (pair.Success)
        {
            var email = pair.Groups[2].Value;
            var name = pair.Groups[1].Value.Trim(' ', '\t');
            var shown = name.Length == 0 ? NameFromEmail(email) : name;
            if (shown is not null) return new Sender(shown, email.ToLowerInvariant());
        }
        // Without a name and address pair, the whole line must be one to three capitalised words
        // and not a closing.
        if (!WholeName.IsMatch(line) || Closings.Contains(line.ToLowerInvariant())) return null;
        return new Sender(line, null);
    }

    /// <summary>The To: line is shorter than the sign-off it answers, but it should display the same name.</summary>
    private static string FullerName(string to, List<MailTurn> turns, List<string> ownNames)
    {
        // The newest sender who is not you and whose full name or first word folds to the To: text
        // gives the display name, so To "Ana" with a turn from "Ana Kos" becomes "Ana Kos";
        // otherwise the To: text stays.
        var folded = MemoryStore.Fold(to);
        foreach (var mailTurn in turns.AsEnumerable().Reverse())
        {
            var from = mailTurn.From;
            if (from is null || IsUser(from.Name, ownNames)) continue;
            var name = MemoryStore.Fold(from.Name);
            var first = name.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
            if (name == folded || first == folded) return from.Name;
        }
        return to;
    }

    private static string? EmailMatching(string name, List<MailTurn> turns)
    {
        // The address comes from the newest turn whose sender folds to the same name; a person
        // only ever named in To: fields gets none.
        var folded = MemoryStore.Fold(name);
        foreach (var turn in turns.AsEnumerable().Reverse())
        {
            var from = turn.From;
            if (from is not null && MemoryStore.Fold(from.Name) == folded) return from.Email;
        }
        return null;
    }

    /// <summary>The other party named in a direct-message window title, "Name (DM) – …"; any other title gives nothing.</summary>
    public static string? DirectMessagePartner(string? title)
    {
        if (title is null) return null;
        // "Maja Horvat (DM) – Team chat" gives "Maja Horvat".
        var m = DirectMessageTitle.Match(title);
        return m.Success ? m.Groups[1].Value : null;
    }

    public static string? SignOff(string text)
    {
        // Only the last non-empty line is examined.
        var lines = text.Split('\n').Select(l => l.Trim(' ', '\t')).Where(l => l.Length > 0).ToList();
        if (lines.Count == 0) return null;
        // Leading and trailing dashes and tildes are dropped, so "— Ana" becomes "Ana".
        var last = lines[^1].Trim('-', '–', '—', '~', ' ');

        var comma = last.IndexOf(',');
        // "Best, Ana" becomes "Ana" when the text before the comma is a closing.
        if (comma >= 0 && Closings.Contains(last[..comma].ToLowerInvariant().Trim(' ', '\t')))
            last = last[(comma + 1)..].Trim(' ', '\t');
        else if (lines.Count < 2)
        {
            // On a single line, only the one to three words after a sentence end are kept, so "See
            // you then. Ana" gives "Ana"; a single line without such an ending gives nothing.
            var tail = SignOffTail.Match(last);
            if (!tail.Success) return null;
            last = last[(tail.Index + tail.Length)..];
        }

        // Longest closings are tried first, so "Best regards Ana" loses "best regards" rather than
        // just "best".
        foreach (var closing in Closings.OrderByDescending(Txt.Len))
        {
            if (last.ToLowerInvariant().StartsWith(closing + " ", StringComparison.Ordinal))
            {
                last = last[(closing.Length + 1)..];
                break;
            }
        }

        var words = last.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // The result must be one to three words and at most 32 characters, each word capitalised
        // and made of letters, apostrophes, hyphens or periods: "J. Smith" passes, "ana" does not.
        if (words.Length < 1 || words.Length > 3 || Txt.Len(last) > 32) return null;
        if (!words.All(w => char.IsUpper(w[0]) && w.All(c => char.IsLetter(c) || "'’-.".Contains(c))))
            return null;
        return last;
    }

    public static string? NameFromEmail(string email)
    {
        var local = email.Split('@').FirstOrDefault();
        if (local is null) return null;
        // Parts with non-letters or a single letter are dropped: "a.kos" gives "Kos", "j.smith2"
        // gives nothing, and more than three parts also give nothing.
        var parts = local.Split('.', '-', '_').Where(p => p.All(char.IsLetter) && p.Length > 1).ToList();
        if (parts.Count < 1 || parts.Count > 3) return null;
        return string.Join(" ", parts.Select(p => p.Substring(0, 1).ToUpperInvariant() + p[1..].ToLowerInvariant()));
    }

    /// <summary>An explicit bookmark, asked for in so many words — unlike a commitment.</summary>
    public static string? Pin(string intent)
    {
        // "note to self: call the bank." gives "Call the bank"; "pin this" works the same way.
        var m = PinPhrase.Match(intent);
        if (!m.Success) return null;
        var text = TrimPunctuation(m.Groups[1].Value);
        return Txt.Len(text) < 3 ? null : Txt.CapitalizeFirst(text);
    }

    /// <summary>
    /// The lazy capture stops at the first sentence mark followed by whitespace or the end, so the
    /// dot in "v1.2" does not cut it short.
    /// </summary>
    private static readonly Regex PinPhrase = new(
        @"(?i)(?:note to self|pin (?:that|this))[:,]?\s+(.{3,200}?)\s*(?:[.!?](?:\s|$)|$)",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// The lookahead requires that only one to three space-separated tokens remain after the mark.
    /// </summary>
    private static readonly Regex SignOffTail = new(
        @"[.!?]\s+(?=\S+(?:\s\S+){0,2}$)",
        RegexOptions.CultureInvariant);
}
