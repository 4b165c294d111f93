/*
 * Turns one DraftInput into a finished draft. Compose builds the prompt, hands it to the
 * replaceable Send delegate and cleans the reply. It rejects a reply that cleaning leaves empty,
 * then lays out and guards the text before logging and returning it. The result keeps both the
 * inserted text and the cleaned model text, so layout changes can be compared. Layout leaves a
 * selection edit as it is and otherwise formats against the intent, with the original text put
 * first for whole-field edits.
 */
namespace ZalriRa.Core;

/// The outcome of one draft, with everything needed to show it and second-guess it.
public sealed record DraftResult(
    string Text,
    string ModelText,
    DraftPrompt Prompt,
    string Model,
    double Seconds);

/// <summary>
/// Everything that happens between the launcher's "go" and text appearing in the field.
/// Holds no process state beyond the configuration it is handed.
/// </summary>
public sealed class DraftGenerator
{
    /// The model behind the API. Named in the result so a slow or silly draft is
    /// attributable to something specific.
    public const string Model = "openai/gpt-4.1-mini";

    /// <summary>
    /// Exceptions from Send, including DraftError cases, pass through unchanged.
    /// </summary>
    public async Task<DraftResult> Compose(DraftInput input, CancellationToken ct)
    {
        DraftPrompt prompt = PromptBuilder.Prompt(input);
        DateTime started = DateTime.UtcNow;

        // An empty result never reaches the screen. The launcher keeps whatever was
        // already there instead, because an empty draft would destroy text the user has
        // already written.
        string raw = await Send(prompt, ct);
        // Send may finish without honouring the token, so this stops a cancelled request before
        // any cleaning or layout work.
        ct.ThrowIfCancellationRequested();
        string modelText = DraftCleaner.Clean(raw);

        // The timing covers sending and cleaning only; layout and guarding run afterwards and are
        // not counted.
        double seconds = (DateTime.UtcNow - started).TotalSeconds;
        // The check runs on the cleaned text, so a reply that cleaning reduces to nothing fails
        // the same way as an empty one.
        if (modelText.Length == 0)
            throw new DraftError.EmptyResponse();

        string text = ReplyGuard.ForInsert(Layout(modelText, input), input.Intent);
        if (text != modelText && Txt.Len(modelText) > ReplyGuard.MaxDraftCharacters)
            Log.Draft.Info($"Draft over {ReplyGuard.MaxDraftCharacters} characters; inserted a refusal");

        // Splitting on '\n' counts a text with no newline as one line, and "a\nb" as two.
        int lines = text.Split('\n').Length;
        Log.Draft.Info($"Draft in {seconds:0.00}s, {Txt.Len(text)} chars, {lines} lines" +
                       $"{(text == modelText ? "" : " after layout")}");
        return new DraftResult(text, modelText, prompt, Model, seconds);
    }

    /// <summary>
    /// Sentence separation and paragraphing, done after cleaning. A field selection is
    /// the exception: its surroundings supply the shape, so it comes back as it is.
    /// </summary>
    public static string Layout(string text, DraftInput input)
    {
        if (input.Edit?.Scope == EditRequest.EditScope.Selection)
            return text;

        // For a whole-field edit with Original "Hi Sam" and Intent "make it warmer", the formatter
        // gets "Hi Sam\nmake it warmer".
        string matchMaterial = input.Edit is null
            ? input.Intent
            : input.Edit.Original + "\n" + input.Intent;

        return DraftFormatter.Format(
            text,
            input.Surface,
            DraftFormatter.Identity.From(input.Style),
            matchMaterial);
    }

    /// Where the prompt goes. Replaceable for tests.
    /// Defaults to a stub that refuses like a signed-out client.
    public Func<DraftPrompt, CancellationToken, Task<string>> Send { get; set; } = (_, _) => throw new DraftError.SignedOut();
}
