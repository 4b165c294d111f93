/*
 * Turns one sent message into save cards and applies the card the user accepts. Offers finds a
 * commitment in the draft or intent that is not already open, takes a counterpart from a recipient
 * in the packed context or else from the partner, and turns it into an alias card for a known
 * person or a new-person card; a pin comes from the intent. Keys of returned cards go into a set
 * held by the instance, so later calls on the same instance skip them. Accept writes the chosen
 * card to MemoryStore.
 */
namespace ZalriRa.Core;

/// <summary>
/// Confirm-Save: after a draft is committed, re-detect the memory signals and
/// OFFER to file them — commitments, new people, aliases, pins. Nothing is ever
/// filed silently; decline changes nothing.
/// </summary>
public sealed class ConfirmSaveFlow
{
	public MemoryStore Memory { get; }

	// Per-app-run memory of what has been offered, so a Draft that is revisited
	// doesn't re-offer the same card. In-memory only.
	private readonly HashSet<string> _offered = new();

	public ConfirmSaveFlow(MemoryStore memory) => Memory = memory;

	/// <summary>
	/// The save cards for this sent message. The user's own words (intent and
	/// draft, never the texted context) drive commitment/pin detection; the
	/// conversation partner and a recipient in the packed context drive person + alias detection.
	/// <paramref name="context"/> is the pack used to build the draft; when null,
	/// recipient detection is skipped.
	/// </summary>
	public List<SaveOffer> Offers(string intent, string draft, PackedContext context, Person person, string thread, string ownName = null, string partner = null)
	{
		var list = new List<SaveOffer>();
		var now = Memory.Now();

		// Commitment — the draft first (its date phrase), the ask as fallback.
		var found = MemoryDetector.Commitment(draft, now) ?? MemoryDetector.Commitment(intent, now);
		// Only open commitments block a card, compared case-insensitively: an open "Send the deck"
		// suppresses "send the deck", but a finished one does not.
		if (found != null
			&& !Memory.Data.Commitments.Any(c => !c.Done && string.Equals(
				c.Text, found.Text, StringComparison.OrdinalIgnoreCase)))
			list.Add(new SaveOffer { Kind = new SaveOffer.CommitmentOffer(found.Text, found.Due, person?.Id) });

		// The conversation partner — resolved outside the expensive draft pack,
		// so it exists even when packing is refused.
		var sender = partner is null || (ownName is not null && MemoryStore.Fold(partner) == MemoryStore.Fold(ownName))
			? null : new MemoryDetector.Sender(partner, null);

		// A `To:` addressed to someone else — the thing outbound scanning skipped.
		MemoryDetector.Sender addressed = null;
		// Empty when ownName is null or empty, so Recipient then has no own names to exclude.
		var own = new[] { ownName }.Where(n => !string.IsNullOrEmpty(n)).ToList();
		if (context != null && MemoryDetector.Recipient(context.Text, own) is { } rcpt)
			addressed = new MemoryDetector.Sender(rcpt.Name, rcpt.Email);

		// A recipient found in the context wins over the partner. The partner is dropped when Fold
		// gives it the same value as ownName.
		var evidence = addressed ?? sender;
		if (evidence is not null)
		{
			// Partner-derived evidence carries no email, so only a context recipient can produce
			// an alias card. PersonMatcher must also match the evidence name to this person, so an
			// address found under another name is not attached to them.
			if (person is not null)
			{
				// A known person: the counterpart's address may deserve to be one
				// of their aliases, so the next thread with that address resolves
				// without the fuzzy matcher.
				if (evidence.Email is { } addr
					&& !person.Aliases.Any(a => string.Equals(a, addr, StringComparison.OrdinalIgnoreCase))
					&& PersonMatcher.Match(evidence.Name, new[] { person }) is not null)
					list.Add(new SaveOffer { Kind = new SaveOffer.AliasOffer(addr, person.Id, person.FirstName) });
			}
			else if (!Memory.Data.People.Any(p => string.Equals(
				p.Name, evidence.Name, StringComparison.OrdinalIgnoreCase)))
				list.Add(new SaveOffer { Kind = new SaveOffer.PersonOffer(evidence.Name, evidence.Email) });
		}

		if (MemoryDetector.Pin(intent) is { } what)
			list.Add(new SaveOffer { Kind = new SaveOffer.PinOffer(what, person?.Id, thread) });

		// One card per commitment / person / alias / pin per app run: a Draft that is
		// appended to re-packs, and nobody wants the same card back each rehearse.
		list = list.Where(o => !_offered.Contains(o.Key)).ToList();
		// Keys are recorded only after filtering, so repeating a call with the same signals
		// returns an empty list.
		foreach (var o in list) _offered.Add(o.Key);
		return list;
	}

	/// <summary>Accept a card: perform the save. For a person, pass the link for
	/// any commitment/pin the same compose produced — the new record doesn't
	/// exist yet to be nominated. Returns the new person's id (so the caller's
	/// state can follow) or null.</summary>
	public Guid? Accept(SaveOffer offer, Guid? linking = null)
	{
		// Stays null for every kind except a new person.
		Guid? made = null;
		switch (offer.Kind)
		{
			case SaveOffer.CommitmentOffer c:
				// The card's own person link wins. linking is used only when the card has none.
				Memory.AddCommitment(c.Text, c.Due, c.PersonId ?? linking);
				break;
			case SaveOffer.PersonOffer p:
				// A null email gives the new person an empty alias list.
				made = Memory.AddPerson(p.Name, p.Email is null ? [] : [p.Email]).Id;
				break;
			case SaveOffer.AliasOffer a:
				Memory.AddAlias(a.Email, a.PersonId);
				break;
			case SaveOffer.PinOffer p:
				Memory.AddPin(p.Text, p.PersonId ?? linking, p.Thread);
				break;
		}
		// The kind is taken from the type name: CommitmentOffer is logged as "commitment".
		Log.Memory.Info($"Saved {offer.Kind.GetType().Name.Replace("Offer", "").ToLowerInvariant()} after confirm");
		return made;
	}
}
