/*
 * Holds the values the formatter passes between its steps. Identity carries the user's full name,
 * signing name and optional sign-off. ClosingMatch is what recognition returns, and Parts keeps
 * one draft taken apart into a greeting span, the closing start, the closing phrase, its
 * punctuation and the name span. Parts does all its matching in the constructor and derives
 * GreetingLine, Body, ClosingLine and NameText from Text on each read, so its spans are only valid
 * against that Text. FixingName returns a new string, and offsets into that string need a new
 * Parts.
 */
namespace ZalriRa.Core;

public static partial class DraftFormatter
{
    // MARK: - Identity

    public sealed record Identity(
        string FullName,
        string SignName,
        string? SignOff = null)
    {
        /// <summary>
        /// A null ResolvedSignOff leaves SignOff null, and Email then adds no closing of its own.
        /// </summary>
        public static Identity From(StyleProfile style) => new(
            style.ResolvedName,
            style.ResolvedSignName,
            style.ResolvedSignOff
        );
    }

    // MARK: - Parts

    /// <summary>A span of UTF-16 offsets into a string.</summary>
    public readonly record struct Span(int Start, int End)
    {
        /// <summary>
        /// End is exclusive: Span(3, 8) covers five characters.
        /// </summary>
        public int Length => End - Start;
    }

    /// <summary>
    /// A draft, taken apart and stitched back together: where the greeting is,
    /// where the closing starts, and the closing's phrase, punctuation and name,
    /// kept separate so each can be laid out on its own.
    /// </summary>
    public sealed class Parts
    {
        public string Text { get; }
        public Span? Greeting { get; }
        /// <summary>
        /// The offset in Text where the closing phrase begins. It is never before the greeting's
        /// end.
        /// </summary>
        public int? ClosingStart { get; }

        /// <summary>"Thanks" in "Thanks, &lt;name&gt;."</summary>
        public string? ClosingPhrase { get; }

        /// <summary>The punctuation right after the closing phrase: ",", "." or "!", or empty.</summary>
        public string ClosingPunctuation { get; } = "";

        /// <summary>The name after the closing phrase, as in "Thanks, &lt;name&gt;."</summary>
        public Span? Name { get; }

        public Parts(string text, Identity identity)
        {
            Text = text;
            Greeting = DraftFormatter.Greeting(text);

            // If there is no greeting, the closing can start at the beginning
            // of the text — otherwise a dictation that is only a closing and a
            // name would lose its closing match.
            if (DraftFormatter.Closing(text, identity, Greeting?.End) is { } match)
            {
                // When no closing is recognised, these stay null and the punctuation stays empty.
                ClosingStart = match.Start;
                ClosingPhrase = match.Phrase;
                ClosingPunctuation = match.Punctuation;
                Name = match.Name;
            }
        }

        /// <summary>
        /// The greeting onto a line of its own, as a letter wants it. A comma is
        /// added unless the greeting already ends in a comma or an exclamation.
        /// </summary>
        public string? GreetingLine
        {
            get
            {
                if (Greeting is not { } greeting) return null;
                // Only spaces and tabs are trimmed. The line form "Hi Ana" becomes "Hi Ana,",
                // while "Hey!" stays as it is.
                var line = Text[greeting.Start..greeting.End].Trim(' ', '\t');
                return line.EndsWith(',') || line.EndsWith('!') ? line : line + ",";
            }
        }

        /// <summary>The message, without the greeting and without the closing.</summary>
        public string Body
        {
            get
            {
                // The body runs from the greeting's end to the closing's start, and overlapping
                // spans give an empty body.
                var start = Greeting is { End: var g } ? g : 0;
                var end = ClosingStart ?? Text.Length;
                if (start >= end) return "";
                var body = Txt.Trim(Text[start..end]);
                // The body is capitalised only after a cut greeting, because it then begins
                // mid-sentence: "Hi Ana, can you" gives "Can you".
                return Greeting != null ? CapitalizingFirst(body) : body;
            }
        }

        /// <summary>
        /// The sign-off phrase onto a line of its own: "thanks" → "Thanks," —
        /// written capitalized and ended with a comma, or with "!" when that was
        /// spoken.
        /// </summary>
        public string? ClosingLine =>
            ClosingPhrase is not { } phrase ? null : CapitalizingFirst(phrase) + (ClosingPunctuation == "!" ? "!" : ",");

        /// <summary>
        /// The name exactly as it was written, capitalization and all — swapping
        /// identities must not decide how the user writes their own name.
        /// </summary>
        public string? NameText => Name is not { } name ? null : Text[name.Start..name.End];

        /// <summary>
        /// Returns <see cref="Text"/> with the dictated name replaced by the one
        /// in the identity box, so the whole draft agrees on spelling. A name
        /// that is not recognisably the user's is left alone.
        /// </summary>
        public string FixingName(Identity identity)
        {
            // Text is returned unchanged when there is no name, when UserName does not recognise
            // it, or when the spelling already matches. Otherwise the identity's spelling is
            // spliced into the name span: "Thanks, Anna" with SignName "Ana" becomes "Thanks,
            // Ana".
            if (Name is not { } name) return Text;
            var heard = Text[name.Start..name.End];
            var spelling = DraftFormatter.UserName(heard, identity);
            if (spelling == null || spelling == heard) return Text;
            return Text[..name.Start] + spelling + Text[name.End..];
        }
    }

    /// <summary>A closing found in a draft: where it starts, its phrase, punctuation and name.</summary>
    public sealed record ClosingMatch(
        int Start,
        string Phrase,
        string Punctuation,
        Span? Name
    );
}
