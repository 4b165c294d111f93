/*
 * Decides which text to paste as drafting context and prepares it. Pack tries the selection, then
 * the on-screen text, then the clipboard, and every accepted source goes through Make for
 * redaction and length capping. Using the clipboard depends on state kept between calls: Poll
 * compares the clipboard change count with the last one seen and timestamps any change that was
 * not registered through NoteOwnChange. Callers must report each of their own clipboard writes
 * before the next poll sees it, or that write will count as a user copy. The static checks reject
 * concealed, file, spreadsheet and non-chat clipboard content.
 */
using System.Text;

namespace ZalriRa.Core;

/// <summary>One redacted paste payload plus the on-screen source badge.</summary>
public sealed record PackedContext(
    PackedContext.ContextSource Source,
    string Text,
    int Redactions,
    bool Truncated)
{
    /// <summary>Label shown for the source of the context.</summary>
    public string Badge => Source switch
    {
        ContextSource.Selection => "Selection",
        ContextSource.Screen => "Conversation",
        _ => "Clipboard",
    };

    /// <summary>
    /// Any value other than Selection or Screen is labelled "Clipboard".
    /// </summary>
    public enum ContextSource { Selection, Screen, Clipboard }
}

/// <summary>Chooses and redacts the context used for a draft: the selection,
/// then the on-screen conversation, then a fresh clipboard copy the user made.
/// Clipboard writes of our own are tracked so they are never taken for a
/// user copy.</summary>
public sealed class ContextPacker
{
    public const int MaxCharacters = 12000;

    public static readonly TimeSpan ClipboardFreshness = TimeSpan.FromMinutes(5);

    public sealed record ClipboardRead(uint ChangeCount, string? Text, IReadOnlyList<string> Formats);

    public ContextPacker(uint changeCount)
    {
        // Seeding with the current count means clipboard content present at construction is never
        // treated as a fresh user copy.
        _lastSeenChange = changeCount;
    }

    /// <summary>
    /// A settable clock, used both for copy timestamps and for the freshness check.
    /// </summary>
    public Func<DateTime> Now { get; set; } = () => DateTime.UtcNow;

    /// <summary>Records a clipboard write of our own: an inserted draft or a
    /// restore of the user's copy. A polled change from either is never
    /// counted as a copy the user made.</summary>
    public void NoteOwnChange(uint changeCount, bool restoresUserCopy)
    {
        // Each list keeps only the 16 most recent counts; older entries are dropped from the
        // front.
        var list = restoresUserCopy ? _restoreChanges : _draftChanges;
        list.Add(changeCount);
        if (list.Count > 16)
        {
            list.RemoveRange(0, list.Count - 16);
        }

        // The last seen count only moves forward here, so a following Poll with this count returns
        // early.
        if (changeCount >= _lastSeenChange)
        {
            _lastSeenChange = changeCount;
        }
    }

    /// <summary>Cheap changeCount poll: records a userCopyAt for a change that
    /// was not one of our own writes.</summary>
    public void Poll(uint changeCount)
    {
        if (changeCount == _lastSeenChange)
        {
            return;
        }

        _lastSeenChange = changeCount;
        // Only the time of the latest user copy is kept. The copied text itself is read later, in
        // Pack.
        if (!_draftChanges.Contains(changeCount) && !_restoreChanges.Contains(changeCount))
        {
            _lastUserCopyAt = Now();
        }
    }

    /// <summary>Turns raw captures into the exact redacted payload pasted into
    /// the frontmost app. Selection wins, then the nearest readable
    /// conversation, then a fresh conversational clipboard, else null.
    /// A clipboard last changed by one of our own drafts yields null.</summary>
    public PackedContext? Pack(string? selection, string? screen, uint changeCount, Func<ClipboardRead> clipboard)
    {
        // Polling first lets a copy made just before this call count as fresh.
        Poll(changeCount);

        if (Normalize(selection) is { } sel && Txt.Len(sel) >= 2)
        {
            return Make(sel, PackedContext.ContextSource.Selection);
        }

        if (Normalize(screen) is { } scr && Txt.Len(scr) >= ScreenText.MinimumCharacters)
        {
            return Make(scr, PackedContext.ContextSource.Screen);
        }

        // Draft counts block the clipboard, but restore counts do not. After a restore, a user
        // copy from within the last five minutes can still be used.
        if (_lastUserCopyAt is not { } copyAt
            || Now() - copyAt > ClipboardFreshness
            || _draftChanges.Contains(changeCount))
        {
            return null;
        }

        var read = clipboard();
        // If the clipboard changed between the poll and the read, the text may belong to a
        // different copy, so nothing is returned.
        if (read.ChangeCount != changeCount)
        {
            return null;
        }

        // A single listed format rejects the whole copy, whatever its text.
        if (read.Formats.Any(IsSkippedFormat) || read.Formats.Any(IsNonConversationFormat))
        {
            return null;
        }

        if (Normalize(read.Text) is not { } clip || !LooksLikeConversation(clip))
        {
            return null;
        }

        return Make(clip, PackedContext.ContextSource.Clipboard);
    }

    /// <summary>Whether a clipboard format marks bytes that must never be read.</summary>
    public static bool IsSkippedFormat(string format) => format switch
    {
        "ExcludeClipboardContentFromMonitorProcessing"
            or "Clipboard Viewer Ignore"
            or "CanIncludeInClipboardHistory"
            or "CanUploadToCloudClipboard"
            or "ClipboardViewerIgnore"
            or "org.nspasteboard.ConcealedType"
            or "org.nspasteboard.TransientType" => true,
        _ => false,
    };

    /// <summary>Whether a clipboard format means the copy is a file list or
    /// spreadsheet, not a chat.</summary>
    public static bool IsNonConversationFormat(string format)
    {
        var f = format.ToLowerInvariant();
        return f is "filenamew"
            or "filename"
            or "filedrop"
            or "shell idlist array"
            or "biff8"
            or "biff5"
            or "biff12"
            or "csv"
            or "xml spreadsheet"
            || f.Contains("spreadsheet")
            || f.Contains("tab-separated")
            || f.StartsWith("com.microsoft.excel", StringComparison.Ordinal);
    }

    /// <summary>Whether clipboard text reads like a conversation worth drafting
    /// against rather than a file path, URL, id, or cell grid.</summary>
    public static bool LooksLikeConversation(string text)
    {
        if (Txt.Len(text) < 12)
        {
            return false;
        }

        var runes = text.EnumerateRunes().ToList();
        var letters = runes.Count(Rune.IsLetter);
        var words = text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;
        // This rejects text where letters are under a quarter of the runes: with 40 runes, 9
        // letters gives 18 < 20 and fails, while 10 letters passes. Splitting with a null
        // separator splits on any whitespace.
        if (letters * 2 < runes.Count / 2 || words < 3)
        {
            return false;
        }

        if (!text.Any(char.IsWhiteSpace) && Uri.TryCreate(text, UriKind.Absolute, out _))
        {
            return false;
        }

        var lines = text.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        // Rejects text where at least half the non-empty lines contain a tab. Four lines with two
        // tabbed gives 4 < 4, which rejects it. Max keeps the divisor at one or more.
        return lines.Count(l => l.Contains('\t')) * 2 < Math.Max(lines.Length, 1);
    }

    public static PackedContext Make(string raw, PackedContext.ContextSource source)
    {
        // Redaction runs before the length check, so the cap applies to the text that is actually
        // pasted.
        var redacted = SecretRedactor.Redact(raw);
        var text = redacted.Text;
        var truncated = false;
        if (Txt.Len(text) > MaxCharacters)
        {
            // Keeps the first 9000 and last 3000 units of text around a marker, so the output
            // stays near MaxCharacters.
            text = Txt.Prefix(text, 9000) + "\n[…]\n" + Txt.Suffix(text, 3000);
            truncated = true;
        }

        return new PackedContext(source, text, redacted.Count, truncated);
    }

    /// <summary>Unifies line endings and non-breaking spaces, trims, and
    /// collapses blank lines; an empty result becomes null.</summary>
    public static string? Normalize(string? raw)
    {
        if (raw is null)
        {
            return null;
        }

        // CRLF is replaced before lone CR so that one Windows line break does not become two
        // newlines.
        var s = raw.Replace("\r\n", "\n").Replace("\r", "\n").Replace('\u00A0', ' ');
        s = Txt.Trim(s);
        s = Txt.CollapseBlankLines(s);
        // Returning null for empty text lets Pack use a single `is { }` pattern for both missing
        // and blank input.
        return s.Length == 0 ? null : s;
    }

    /// <summary>
    /// Recent change counts of our own draft insertions; a clipboard at one of these counts is
    /// never used.
    /// </summary>
    private readonly List<uint> _draftChanges = [];
    private readonly List<uint> _restoreChanges = [];
    private uint _lastSeenChange;
    /// <summary>
    /// Null until the first change that is not our own, which keeps the clipboard path closed until
    /// then.
    /// </summary>
    private DateTime? _lastUserCopyAt;
}
