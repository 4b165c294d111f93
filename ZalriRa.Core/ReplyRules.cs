/*
 * Static constants plus SameText, which runs both strings through Normalize and then compares them
 * with ordinal equality.
 */
namespace ZalriRa.Core;

public static class ReplyRules {
    public const float SpeechLevel = 0.25f;

    // a reply's text, compared with runs of whitespace (non-breaking spaces included) collapsed to
    // single spaces and trimmed at both ends; a missing text compares as empty.
    public static bool SameText(string? a, string? b) => Normalize(a) == Normalize(b);

    public static readonly TimeSpan HoldTail = TimeSpan.FromMilliseconds(500);

    public static readonly TimeSpan HandsFreeTail = TimeSpan.FromMilliseconds(250);

    internal static string Normalize(string? s) =>
        string.Join(" ", (s ?? "").Replace('\u00A0', ' ')
            .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
}
