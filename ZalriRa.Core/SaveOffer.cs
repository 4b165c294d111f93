/*
 * Each offer wraps exactly one OfferKind variant. Title and Key both pattern-match on that
 * variant, one to build the button text and the other to build the dismissal key. Id gets a new
 * Guid for each constructed offer, so two offers built from the same content differ by Id but
 * share a Key. An OfferKind subtype that the switches don't match gets an empty Title and an empty
 * Key.
 */
namespace ZalriRa.Core;

/// <summary>
/// One thing the app noticed in a completed answer that's worth keeping -- shown as a "Save ‘…’" line beneath that answer and
/// saved only if the analyst clicks it. Nothing is ever written from one of these on its own; an offer is a *suggestion*.
///
/// <para>Four kinds: a commitment, possibly with a due date; a person whose name isn't in memory yet; an address to add to a
/// person already saved; and a pin of the analyst's own text. <see cref="Key"/> is what a dismissal is recorded against.</para>
/// </summary>
public sealed record SaveOffer
{
    /// <summary>Minted fresh for each thought; used as the offer's identity wherever it's displayed.</summary>
    public Guid Id { get; } = Guid.NewGuid();

    /// <summary>
    /// Key folds letter case differently per kind. Commitment, person and pin text is lowercased
    /// and an alias's person Guid is uppercased, but an alias's Email keeps its case, so addresses
    /// differing only in case give different keys. A person's key ignores Email entirely. A
    /// commitment's title adds MemoryStore.ShortDate of Due only when Due has a value.
    /// </summary>
    public required OfferKind Kind { get; init; }

    /// <summary>
    /// What the button says. Prose through <see cref="Txt.Prefix"/> rather than <c>[..n]</c>: the text is model-generated and
    /// could, in principle, be shorter than the cut.
    /// </summary>
    public string Title => Kind switch
    {
        CommitmentOffer c when c.Due is { } due => "Save “" + Short(c.Text) + "” · " + MemoryStore.ShortDate(due),
        CommitmentOffer c => "Save “" + Short(c.Text) + "”",
        PersonOffer p => "Save " + p.Name + " as a person",
        AliasOffer a => "Add " + a.Email + " to " + a.PersonName,
        PinOffer pn => "Pin “" + Short(pn.Text) + "”",
        _ => "",
    };

    /// <summary>
    /// What this thought is dismissible under: a textually identical offer gets the same key, so a thought dismissed once
    /// can stay dismissed. A person's key is their name, whatever the address.
    /// </summary>
    public string Key => Kind switch
    {
        CommitmentOffer c => $"c:{c.Text.ToLowerInvariant()}",
        PersonOffer p => $"p:{p.Name.ToLowerInvariant()}",
        AliasOffer a => $"a:{a.PersonId.ToString().ToUpperInvariant()}:{a.Email}",
        PinOffer n => $"n:{n.Text.ToLowerInvariant()}",
        _ => "",
    };

    /// <summary>
    /// Text whose Txt.Len is 38 or less is kept whole. Longer text is cut with Txt.Prefix to 36 and
    /// gets an ellipsis, so text of length 50 becomes its first 36 plus "…".
    /// </summary>
    private static string Short(string text) => Txt.Len(text) <= 38 ? text : Txt.Prefix(text, 36) + "…";

    /// <summary>What an answer can turn into.</summary>
    public abstract record OfferKind;

    /// <summary>Something the answer committed to, optionally by a date and for a person.</summary>
    public sealed record CommitmentOffer(string Text, DateTime? Due, Guid? PersonId) : OfferKind;

    /// <summary>A person this thread is plainly about, whose name isn't in memory yet.</summary>
    public sealed record PersonOffer(string Name, string Email) : OfferKind;

    /// <summary>
    /// An address to add to a person already saved, named by that person's saved name.
    /// </summary>
    public sealed record AliasOffer(string Email, Guid PersonId, string PersonName) : OfferKind;

    /// <summary>
    /// The analyst's own text to pin, with <see cref="PersonId"/>/<see cref="Thread"/> carrying where it came from.
    /// </summary>
    public sealed record PinOffer(string Text, Guid? PersonId, string Thread) : OfferKind;
}
