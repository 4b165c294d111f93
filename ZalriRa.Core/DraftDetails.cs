/*
 * Holds the audit record of one AI run as an immutable record with nested records for the field,
 * the conversation read, the recipient, the style, the edit and the model result, each under a
 * fixed JSON key. The computed Report and ConversationInfo.Summary properties are excluded from
 * JSON and rebuilt from the stored fields on every read. Report walks the sections in a fixed
 * order, skips any section whose data is null, and joins everything with newlines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace ZalriRa.Core;

/// <summary>
/// Everything ZalriRa knows about one run — the audit artifact.
///
/// Every run leaves behind exactly what it read, what it sent and what came
/// back, so a wrong draft can be traced to the step that caused it.
///
/// Serialised with camelCase keys.
/// </summary>
public sealed record DraftDetails
{
    /// <summary>
    /// What kind of run this was.
    ///
    /// <b>Reply</b> — ZalriRa wrote a reply.
    /// <b>Edit</b> — ZalriRa changed the words in the place that was
    /// already there.
    /// </summary>
    public enum DetailsKind
    {
        /// <summary>
        /// Kind defaults to Reply, and Report's heading says "edit" only for Edit, otherwise
        /// "draft".
        /// </summary>
        Reply,
        Edit
    }

    /// <summary>The single word for what happened when the conversation was read.</summary>
    public enum ConversationStatus
    {
        /// <summary>
        /// Only Found yields a counted summary line; every other status makes Summary return Note
        /// as it stands.
        /// </summary>
        Found,
        TooLittle,
        Off,
        Skipped
    }

    public sealed record FieldInfo
    {
        // ---- "Where did you see this?" ----
        // Which app and field the run happened in.

        [JsonPropertyName("app")] public string App { get; init; } = "";
        /// <summary>
        /// Report shows "?" in its place when this is null.
        /// </summary>
        [JsonPropertyName("bundleID")] public string? BundleId { get; init; }
        [JsonPropertyName("surface")] public Surface Surface { get; init; }
        /// <summary>Role of the field, or absent.</summary>
        [JsonPropertyName("role")] public string? Role { get; init; }
        [JsonPropertyName("windowTitle")] public string? WindowTitle { get; init; }
        [JsonPropertyName("webHost")] public string? WebHost { get; init; }
        /// <summary>
        /// Printed verbatim after the role in Report's Field line, with no check for the empty
        /// default.
        /// </summary>
        [JsonPropertyName("editable")] public string Editable { get; init; } = "";
        /// <summary>How long the field had been focused at read time.</summary>
        [JsonPropertyName("focusMilliseconds")] public int? FocusMilliseconds { get; init; }

    }

    // ---- "What did you read?" ----
    // Present even when the user switched reading off.

    public sealed record ConversationInfo
    {
        /// <summary>Turns <see cref="DraftDetails.ConversationStatus"/> and the
        /// counts into one line of words. Anything but a found conversation
        /// shows its note.</summary>
        [JsonIgnore]
        public string Summary
        {
            // Example: Found, 3 messages, 1200 characters, no source, truncated, 1 redaction, sent
            // gives "Found: about 3 messages · 1200 characters · trimmed to the part nearest your
            // reply · 1 secret removed".
            get
            {
                if (Status != ConversationStatus.Found)
                {
                    // The counts are ignored here, and an empty Note yields an empty summary line.
                    return Note;
                }
                var parts = new List<string>();
                // A zero message count is left out, but the character count is always shown, even
                // when zero.
                if (Messages > 0)
                {
                    parts.Add($"about {Messages} {(Messages == 1 ? "message" : "messages")}");
                }
                parts.Add($"{Characters} characters");
                if (Source != null)
                {
                    parts.Add(Source);
                }
                if (Truncated)
                {
                    parts.Add("trimmed to the part nearest your reply");
                }
                if (Redactions > 0)
                {
                    parts.Add($"{Redactions} secret{(Redactions == 1 ? "" : "s")} removed");
                }
                // Sent defaults to true, so the "switched off" suffix appears only when a run
                // explicitly sets it false.
                return "Found: " + string.Join(" · ", parts) + (Sent ? "" : " · switched off, not sent");
            }
        }

        [JsonPropertyName("status")] public ConversationStatus Status { get; init; }
        [JsonPropertyName("note")] public string Note { get; init; } = "";
        /// <summary>The whole reading, exactly as it was sent.</summary>
        [JsonPropertyName("text")] public string? Text { get; init; }
        [JsonPropertyName("characters")] public int Characters { get; init; }
        /// <summary>Number of messages recognised in the reading.</summary>
        [JsonPropertyName("messages")] public int Messages { get; init; }
        [JsonPropertyName("levels")] public int? Levels { get; init; }
        [JsonPropertyName("elements")] public int? Elements { get; init; }
        [JsonPropertyName("redactions")] public int Redactions { get; init; }
        /// <summary>Where the reading came from, or absent.</summary>
        [JsonPropertyName("source")] public string? Source { get; init; }
        [JsonPropertyName("truncated")] public bool Truncated { get; init; }
        [JsonPropertyName("readMilliseconds")] public int? ReadMilliseconds { get; init; }
        /// <summary>
        /// The initializer also applies when JSON lacks the "sent" key, so older records read back
        /// as sent.
        /// </summary>
        [JsonPropertyName("sent")] public bool Sent { get; init; } = true;

    }

    public sealed record RecipientInfo
    {
        [JsonPropertyName("name")] public string? Name { get; init; }
        /// <summary>
        /// How defaults to empty, and Report joins Name and How with " · ", dropping Name when it
        /// is null.
        /// </summary>
        [JsonPropertyName("how")] public string How { get; init; } = "";
        [JsonPropertyName("card")] public string? Card { get; init; }
    }

    // ---- "What style did you use?" ----

    public sealed record StyleInfo
    {
        [JsonPropertyName("knobs")] public string Knobs { get; init; } = "";
        /// <summary>The whole exemplar block, exactly as sent.</summary>
        [JsonPropertyName("samples")] public List<string> Samples { get; init; } = new();
        /// <summary>
        /// Report prints these counts beside Samples.Count without checking that they add up to it.
        /// </summary>
        [JsonPropertyName("learnedCount")] public int LearnedCount { get; init; }
        [JsonPropertyName("pastedCount")] public int PastedCount { get; init; }

    }

    // ---- EDITING: the words ZalriRa picked up and put back changed ----

    public sealed record EditInfo
    {
        [JsonPropertyName("instruction")] public string Instruction { get; init; } = "";
        /// <summary>Selection or the whole message.</summary>
        [JsonPropertyName("scope")] public EditRequest.EditScope Scope { get; init; }

        /// <summary>The text that was changed.</summary>
        [JsonPropertyName("target")] public string Target { get; init; } = "";

    }

    // ---- "What did you make of it?" ----

    public sealed record ResultInfo
    {
        [JsonPropertyName("model")] public string Model { get; init; } = "";
        [JsonPropertyName("seconds")] public double Seconds { get; init; }
        /// <summary>The prompts, exactly as sent.</summary>
        [JsonPropertyName("systemPrompt")] public string SystemPrompt { get; init; } = "";
        [JsonPropertyName("userPrompt")] public string UserPrompt { get; init; } = "";
        /// <summary>As the model returned it.</summary>
        [JsonPropertyName("modelText")] public string ModelText { get; init; } = "";
        /// <summary>After layout.
        /// Equal to <see cref="ModelText"/> unless layout changed it — the two
        /// are kept apart because that is exactly where a wrong draft can be
        /// blamed on the wrong thing.</summary>
        [JsonPropertyName("finalText")] public string FinalText { get; init; } = "";

    }

    // ---- the record ----

    [JsonPropertyName("id")] public Guid Id { get; init; } = Guid.NewGuid();
    [JsonPropertyName("kind")] public DetailsKind Kind { get; init; } = DetailsKind.Reply;
    /// <summary>
    /// Stored in UTC; Report converts it to local time only for display.
    /// </summary>
    [JsonPropertyName("date")] public DateTime Date { get; init; } = DateTime.UtcNow;
    [JsonPropertyName("outcome")] public string? Outcome { get; init; }
    [JsonPropertyName("edit")] public EditInfo? Edit { get; init; }
    [JsonPropertyName("field")] public FieldInfo? Field { get; init; }
    [JsonPropertyName("conversation")] public ConversationInfo? Conversation { get; init; }
    /// <summary>
    /// Shown only as a parenthetical on the SPEECH heading, and only when Dictation is present.
    /// </summary>
    [JsonPropertyName("speech")] public string? Speech { get; init; }
    /// <summary>How line breaks were handled in the draft.</summary>
    [JsonPropertyName("lineBreaks")] public string? LineBreaks { get; init; }

    // ---- "Who did you write this for?" ----

    [JsonPropertyName("recipient")] public RecipientInfo? Recipient { get; init; }
    /// <summary>
    /// UserName and SignName appear only inside the STYLE section, so they are hidden when Style is
    /// null, and SignName is shown only alongside a UserName.
    /// </summary>
    [JsonPropertyName("userName")] public string? UserName { get; init; }
    [JsonPropertyName("signName")] public string? SignName { get; init; }
    [JsonPropertyName("style")] public StyleInfo? Style { get; init; }
    [JsonPropertyName("result")] public ResultInfo? Result { get; init; }

    /// <summary>
    /// The whole report as the user would copy it from the History pane.
    /// </summary>
    [JsonIgnore]
    public string Report
    {
        get
        {
            var lines = new List<string>();
            // A custom pattern fixes the layout, so only the month abbreviation follows the
            // current culture.
            var when = Date.ToLocalTime().ToString("d MMM yyyy HH:mm:ss",
                System.Globalization.CultureInfo.CurrentCulture);
            lines.Add($"ZalriRa {(Kind == DetailsKind.Edit ? "edit" : "draft")} · {when}");
            if (Outcome != null)
            {
                lines.Add($"Outcome: {Outcome}");
            }

            if (Edit != null)
            {
                // Each section starts with an empty entry, which the final newline join turns into
                // a blank line between sections.
                lines.Add("");
                lines.Add($"EDIT ({(Edit.Scope == EditRequest.EditScope.Selection ? "selected text" : "whole message")})");
                lines.Add($"Instruction: {Edit.Instruction}");
                // The label and the target are one entry joined by an embedded newline, so the
                // target starts on its own line.
                lines.Add($"Text changed:\n{Edit.Target}");
            }

            if (Field != null)
            {
                lines.Add("");
                lines.Add("WHERE");
                lines.Add($"App: {Field.App} ({Field.BundleId ?? "?"}), {Surfaces.Title(Field.Surface)}");
                lines.Add($"Field: {Field.Role ?? "none"}, {Field.Editable}");
                if (Field.WindowTitle != null) lines.Add($"Window title: {Field.WindowTitle}");
                if (Field.WebHost != null) lines.Add($"Web page: {Field.WebHost}");
            }

            if (Conversation != null)
            {
                lines.Add("");
                lines.Add("CONVERSATION");
                lines.Add(Conversation.Summary);
                if (Conversation.Text != null) lines.Add(Conversation.Text);
            }

            if (Recipient != null)
            {
                lines.Add("");
                lines.Add("RECIPIENT");
                // The filter removes a null Name so no leading separator appears; How is non-null
                // by default.
                lines.Add(string.Join(" · ", new[] { Recipient.Name, Recipient.How }.Where(s => s != null)));
                if (Recipient.Card != null) lines.Add(Recipient.Card);
            }

            if (Style != null)
            {
                lines.Add("");
                lines.Add("STYLE");
                if (UserName != null)
                    lines.Add($"You: {UserName}" + (SignName != null ? $", signs as {SignName}" : ""));
                lines.Add(Style.Knobs);
                // Each sample follows on its own entry below, prefixed by a "---" separator line
                // so that multi-line samples stay distinguishable.
                lines.Add($"{Style.Samples.Count} samples sent ({Style.LearnedCount} learned, {Style.PastedCount} pasted)");
                foreach (var s in Style.Samples) { lines.Add("---\n" + s); }
            }

            // This section depends on Dictation, not on Speech, so Speech alone prints nothing.
            if (Dictation != null)
            {
                lines.Add("");
                lines.Add("SPEECH" + (Speech != null ? $" ({Speech})" : ""));
                lines.Add(Dictation);
            }

            if (Result != null)
            {
                lines.Add("");
                // Invariant culture with one decimal gives a dot separator everywhere, so 2.36
                // seconds prints as "2.4".
                lines.Add($"DRAFT ({Result.Model}, {Result.Seconds.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)} s)");
                lines.Add(Result.ModelText);
                if (Result.FinalText != Result.ModelText) lines.Add("After layout:\n" + Result.FinalText);
                // Line break handling appears only inside the draft section, so it is dropped when
                // Result is null.
                if (LineBreaks != null) lines.Add("Line breaks: " + LineBreaks);
                lines.Add("");
                // The prompts come last so the draft text stays near the top of the copied report.
                lines.Add("SYSTEM PROMPT\n" + Result.SystemPrompt);
                lines.Add("");
                lines.Add("USER PROMPT\n" + Result.UserPrompt);
            }

            // The lines are joined with "\n" only, so there is no trailing newline and no
            // platform-specific line ending.
            return string.Join("\n", lines);
        }
    }

    // ---- "What did you hear?" ----

    [JsonPropertyName("dictation")] public string? Dictation { get; init; }
}
