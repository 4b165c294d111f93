/*
 * Describes a rework of existing text. Scope decides whether DraftGenerator.Layout reformats the
 * result: a selection comes back unformatted, while a whole field is formatted.
 */
namespace ZalriRa.Core;

/// <summary>
/// An instruction to rework existing text rather than reply to a conversation.
/// Carried on <see cref="DraftInput.Edit"/>; null means an ordinary draft.
/// </summary>
public sealed record EditRequest
{
    public enum EditScope
    {
        /// A field selection.
        Selection,

        /// A whole field.
        WholeField
    }

    public const int MaxCharacters = 8_000;

    /// <summary>
    /// For a whole-field edit, Layout puts this text before the intent when matching the layout.
    /// </summary>
    public required string Original { get; init; }
    public required EditScope Scope { get; init; }

    /// Text around a selection, as orientation.
    public string Surrounding { get; init; }

    /// Whether the original came back through the clipboard.
    public bool ViaClipboard { get; init; }
}
