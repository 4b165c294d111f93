/*
 * DraftInput gathers everything about one request. PromptBuilder turns it into a DraftPrompt:
 * system text, user text and a token cap. DraftGenerator also reads Edit, Surface, Style and
 * Intent directly for layout.
 */
namespace ZalriRa.Core;

/// Everything DraftGenerator.Compose needs for one request.
public sealed record DraftInput
{
    /// What the user dictated.
    public required string Intent { get; init; }

    /// <summary>
    /// Defaults to Other when the caller names no surface; Layout hands it to DraftFormatter.
    /// </summary>
    public Surface Surface { get; init; } = Surface.Other;
    public string AppName { get; init; }

    public string WindowTitle { get; init; }

    /// Display name as the account knows it.
    public string UserName { get; init; }

    /// <summary>
    /// Context, Person and Edit are null when absent. Style starts as a new profile, so it is only
    /// null if a caller sets it to null.
    /// </summary>
    public PackedContext? Context { get; init; }
    public StyleProfile Style { get; init; } = new();
    public PersonCard? Person { get; init; }

    /// When set, the draft reworks existing text.
    public EditRequest? Edit { get; init; }

    /// Short code from the dictation language, or null to leave spoken language unsaid.
    public string? SpokenLanguage { get; init; }

    /// Who the reply is for.
    public string Addressee { get; init; }

    /// The user following up on their own earlier message.
    public bool FollowingUp { get; init; }
    public string OwnAlias { get; init; }
}

/// What a request becomes on the way to the model.
public sealed record DraftPrompt(string System, string User, int MaxTokens);
