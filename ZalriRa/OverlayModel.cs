/*
 * Holds the state the floating overlay reads when it draws, plus the callbacks its controls
 * invoke. Callers set properties and then call Notify, which raises Changed for any listener.
 * Reset clears the values kept for one run but leaves Phase, HotkeyName, ShowsDetailsButton and
 * every callback as they were. Reset does not raise Changed, so a caller that resets must also
 * call Notify.
 */
using ZalriRa.Core;

namespace ZalriRa;

/// <summary>The one mutable state the floating orb renders from.</summary>
sealed class OverlayModel
{
	/// <summary>
	/// Because the field is volatile, each read of Level returns the most recently written value,
	/// even when the write and the read happen on different threads and no lock is taken.
	/// </summary>
	private volatile float _level;
	public float Level { get => _level; set { _level = value; } }

	public OverlayPhase Phase { get; set; }
	public string Transcript { get; set; } = "";
	public string HotkeyName { get; set; } = "Right Alt";
	public bool HandsFree { get; set; }
	public string? ContextBadge { get; set; }
	public bool ContextEnabled { get; set; } = true;
	public string? PersonBadge { get; set; }
	public List<PersonChoice> PersonChoices { get; set; } = new();
	public OverlayMessage? Message { get; set; }
	public List<SaveOffer> Offers { get; set; } = new();
	public HashSet<Guid> SavedOffers { get; set; } = new();
	public string? PendingDraft { get; set; }
	public string? PendingNote { get; set; }
	public string? InsertedNote { get; set; }
	public bool IsEditing { get; set; }
	public string? EditTarget { get; set; }
	public string? EditedOriginal { get; set; }
	public bool ShowsDetailsButton { get; set; }
	public string? LimitTitle { get; set; }
	public string? LimitDetail { get; set; }

	/// <summary>
	/// Each callback starts as an empty delegate, so the view can call it before anything is
	/// assigned; with no real handler the call simply does nothing.
	/// </summary>
	public Action OnToggleContext { get; set; } = delegate { };
	public Action<Guid?> OnPickPerson { get; set; } = delegate { };
	public Action<SaveOffer> OnAcceptOffer { get; set; } = delegate { };
	public Action OnCancel { get; set; } = delegate { };
	public Action<OverlayAction> OnAction { get; set; } = delegate { };
	public Action OnInsertPending { get; set; } = delegate { };
	public Action OnCopyPending { get; set; } = delegate { };
	public Action OnUndoEdit { get; set; } = delegate { };
	public Action OnCopyOriginal { get; set; } = delegate { };
	public Action OnShowDetails { get; set; } = delegate { };

	public event Action? Changed;
	/// <summary>
	/// The null-conditional call makes Notify a no-op when nothing has subscribed to Changed.
	/// </summary>
	public void Notify() => Changed?.Invoke();

	/// <summary>A fresh cycle: everything per-run goes back to rest.</summary>
	public void Reset()
	{
		// New empty lists and a new empty set are created here rather than cleared in place. Any
		// list reference taken before the reset therefore keeps its old contents.
		_level = 0; Transcript = ""; HandsFree = false;
		ContextBadge = null; ContextEnabled = true; PersonBadge = null; PersonChoices = new();
		Message = null; PendingDraft = null; PendingNote = null; InsertedNote = null; Offers = new();
		SavedOffers = new(); IsEditing = false; EditTarget = null; EditedOriginal = null;
		LimitTitle = null; LimitDetail = null;
	}
}
