/*
 * Turns one hotkey event and the controller's current phase into a single command, without side
 * effects. The controller maps its state to a Phase record and calls CommandFor, passing the ID of
 * any press it has already consumed. It then carries out the returned Command. Tap versus hold is
 * judged from the event's recorded hold time against TapThreshold, so the same inputs always give
 * the same command.
 */
namespace ZalriRa.Core;

/// Pure dictation-trigger decision logic: given the current phase and a
/// hotkey event, what should the controller DO?
///
/// The trigger rules — hold-to-talk, tap-to-latch, hands-free stop,
/// edit mode, interrupt — live here without side effects so they can be
/// unit-tested on their own. The controller keeps all the side effects;
/// this file only answers "what would you do?".
///
/// The controller maps its own state onto a Phase, asks CommandFor, and
/// performs the returned Command.
public static class TriggerLogic
{
    /// A release sooner than this many seconds after the press counts as a
    /// tap; a longer one is a hold (push-to-talk).
    public const double TapThreshold = 0.4;

    /// Where the pipeline stands. The listening mode and the press that
    /// started listening are carried by the Listening case.
    /// `Busy` covers the transient transcribing/pasting states; CommandFor
    /// decides nothing for it.
    public abstract record Phase
    {
        public sealed record Idle : Phase;
        public sealed record Listening(ListenMode Mode, ulong? Press) : Phase;
        /// <summary>
        /// In CommandFor, an Escape event is the only input that matches Busy, giving Cancel; every
        /// other event in Busy falls through to Nothing.
        /// </summary>
        public sealed record Busy : Phase;
        /// <summary>
        /// CommandFor accepts only HoldBegan, short Up taps and Escape in Pending; anything else
        /// there yields Nothing.
        /// </summary>
        public sealed record Pending : Phase;
        /// <summary>
        /// These are shared instances. The records have no members, so any new Idle() compares
        /// equal to IdlePhase by value.
        /// </summary>
        public static readonly Phase IdlePhase = new Idle();
        public static readonly Phase BusyPhase = new Busy();
        public static readonly Phase PendingPhase = new Pending();
    }

    /// What to do about an event. Press-tagged variants carry the press ID
    /// of the event that caused them.
    public abstract record Command
    {
        public sealed record None : Command;   // Nothing
        /// <summary>
        /// This single None instance is returned for dropped events and for any event/phase pair
        /// that no arm matches.
        /// </summary>
        public static readonly Command Nothing = new None();
        public sealed record StartHold(ulong Press, bool Edit = false) : Command;       // start recording while held
        public sealed record StartHandsFree(ulong Press, bool Edit = false) : Command;  // start recording, stop on next tap
        public sealed record SwitchToHandsFree : Command;  // a hold became a latch
        public sealed record SwitchToEdit : Command;       // enter edit mode
        /// <summary>
        /// Finish carries the press from a hands-free Down event. A push-to-talk release passes
        /// null.
        /// </summary>
        public sealed record Finish(ulong? Press) : Command;  // stop + transcribe (Press = tap-to-finish)
        public sealed record Cancel : Command;                 // discard audio, back to idle
        public sealed record InsertPending(ulong Press) : Command;  // snippet-insert tap
    }

    /// The pure state machine. Every decision flows through here; the
    /// controller just performs the result. Tap-vs-hold is decided from the
    /// event's recorded hold time, so the result is a pure function of its
    /// inputs.
    public static Command CommandFor(HotkeyEvent hotkeyEvent, Phase phase, ulong? consumedPress)
    {
        // An event belonging to a press that was already consumed — drop it.
        if (hotkeyEvent.PressId is { } pressId && pressId == consumedPress)
        {
            // For example, with consumedPress 7, an event whose PressId is 7 is dropped. An event
            // with a null PressId, or a null consumedPress, skips this check.
            return Command.Nothing;
        }

        // Arms are tried top to bottom and the first match wins. The Edit-true Pending arm must
        // stay above the general Pending tap arm, or edit taps would insert a snippet instead.
        // Traced: Up with HeldFor 0.25 in Pending gives StartHandsFree(press, true) if Edit is
        // set, else InsertPending. HeldFor exactly 0.4 is not below TapThreshold, so in Pending or
        // Idle it matches no tap arm and yields Nothing. In a Hold listening phase, the same 0.4
        // release of the starting press yields Finish(null).
        return (hotkeyEvent, phase) switch
        {
            // Escape cancels in any phase.
            (HotkeyEvent.Escape, _) => new Command.Cancel(),

            // Hands-free latched: the next press stops and transcribes.
            (HotkeyEvent.Down(var press), Phase.Listening { Mode: ListenMode.HandsFree }) =>
                new Command.Finish(press),

            // A hold began while pending or idle: start hold recording.
            (HotkeyEvent.HoldBegan(var press, var edit), Phase.Pending) => new Command.StartHold(press, edit),

            // A tap while pending: latch into edit hands-free, or insert a snippet.
            (HotkeyEvent.Up { Press: var press, HeldFor: var heldFor, Edit: true }, Phase.Pending)
                when heldFor < TapThreshold => new Command.StartHandsFree(press, true),
            (HotkeyEvent.Up { Press: var press, HeldFor: var heldFor }, Phase.Pending)
                when heldFor < TapThreshold => new Command.InsertPending(press),

            (HotkeyEvent.HoldBegan(var press, var edit), Phase.Idle) => new Command.StartHold(press, edit),

            // Release of the press that started a hold: a tap latches,
            // a longer hold ends push-to-talk.
            (HotkeyEvent.Up { Press: var press, HeldFor: var heldFor }, Phase.Listening { Mode: ListenMode.Hold } listening)
                when press == listening.Press =>
                heldFor < TapThreshold
                    ? new Command.SwitchToHandsFree()
                    : new Command.Finish(null),          // push-to-talk end

            // A tap while idle: tap-to-latch.
            (HotkeyEvent.Up { Press: var press, HeldFor: var heldFor, Edit: var edit }, Phase.Idle)
                when heldFor < TapThreshold => new Command.StartHandsFree(press, edit),

            // Interrupted while holding the press that started listening.
            (HotkeyEvent.Interrupted(var press), Phase.Listening { Mode: ListenMode.Hold } listening)
                when press == listening.Press => new Command.Cancel(),

            // Edit requested while holding the press that started listening.
            (HotkeyEvent.EditRequested(var press), Phase.Listening { Mode: ListenMode.Hold } listening)
                when press == listening.Press => new Command.SwitchToEdit(),

            _ => Command.Nothing,
        };
    }
}
