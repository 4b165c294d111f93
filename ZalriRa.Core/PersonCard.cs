/*
 * Holds what the account knows about a recipient and renders it as labelled lines for a prompt.
 * Empty parts are left out, notes are cut to MaxNotes and each list is cut to MaxItems.
 */
namespace ZalriRa.Core;

/// <summary>
/// What the account knows about the person being written to.
/// </summary>
public sealed record PersonCard
{
    public const int MaxNotes = 1_500;
    public const int MaxItems = 5;

    public required string Name { get; init; }

    /// No notes is a valid card; a person known only as a name is the common case early on.
    public string Notes { get; init; } = "";

    public IReadOnlyList<string> Commitments { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Pins { get; init; } = Array.Empty<string>();

    /// The card as labelled lines.
    public string Rendered
    {
        get
        {
            // For Name "Ana", no notes and one commitment "send deck", the result is "Name:
            // Ana\nMy open commitments to them: send deck". Items beyond the first five are
            // dropped.
            var lines = new List<string> { "Name: " + Name };
            if (Notes.Length > 0) lines.Add("Notes: " + Txt.Prefix(Notes, MaxNotes));
            if (Commitments.Count > 0) lines.Add("My open commitments to them: " + string.Join("; ", Commitments.Take(MaxItems)));
            if (Pins.Count > 0) lines.Add("Pinned facts: " + string.Join("; ", Pins.Take(MaxItems)));
            return string.Join("\n", lines);
        }
    }
}
