/*
 * Runs one voice session at a time, from hotkey to inserted reply or rewritten text, as a state
 * machine held in _phase. Handle asks TriggerLogic for a command; Begin resets the session, runs
 * the sign-in, access, blocker and model checks, opens the mic and starts a focus read whose
 * follow-up, AfterStart, can end the session, prepare an edit, or gather context and match a
 * Memory person. FinishListening moves to Busy, and Finish waits for that startup work, stops the
 * mic after a short tail, transcribes, builds a DraftInput and hands it to DraftAndInsert, which
 * composes and then calls Insert or Replace. Each outcome ends as Inserted, as Pending with a
 * recovery Insert and a two-minute timeout, or as an overlay message. The _work token, cancelled
 * by Cancel, Begin and Retry, is checked after every await so that stale work drops its result,
 * and _record gathers debug details until CommitRecord stores them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Interop.UIAutomationClient;
using ZalriRa.Core;
using ZalriRa.Native;

namespace ZalriRa;

/// <summary>
/// One pass from the hotkey to an inserted reply or edit.
/// <para>
/// The focus read and the microphone start on the key press; the transcript
/// and the draft follow once listening ends.
/// </para>
/// </summary>
internal sealed class ReplyLoop
{
    /// <summary>
    /// Every service comes from here. The properties below read through it on each access rather
    /// than caching their own copies.
    /// </summary>
    private readonly AppModel _app;

    private SettingsStore Settings => _app.Settings;
    private AccountStore Account => _app.Account;
    private CaptureOverlay Overlay => _app.Overlay;
    private OverlayModel Model => _app.Overlay.Model;

    /// <summary>What the state machine is in now. Idle between sessions.</summary>
    private TriggerLogic.Phase _phase = TriggerLogic.Phase.IdlePhase;
    /// <summary>
    /// Tests the phase's type, the same test Handle and Cancel use.
    /// </summary>
    public bool IsIdle => _phase is TriggerLogic.Phase.Idle;

    /// <summary>
    /// Called with every composed draft, whether a reply, an edit or a retry, just before it is
    /// inserted or replaced. The default does nothing, so callers need not set it.
    /// </summary>
    public Action<string> OnDraft { get; set; } = _ => { };

    /// <summary>
    /// After a verified insert it watches the field for the version actually sent. Wire routes what
    /// it learns to the style profile, and _listeningDebug shows the inputs found while listening.
    /// </summary>
    private readonly SentWatcher _sentWatcher = new();
    private readonly ListeningDebug _listeningDebug = new();

    /// <summary>
    /// Polls the sent watcher at SentWatcher.Interval. It is started by Insert and stopped by Begin
    /// or by its own tick once the watch has ended.
    /// </summary>
    private readonly DispatcherTimer _sentTimer;

    // The press that finished listening or inserted a pending draft, so the
    // trigger logic can tell its release from a new press.
    private ulong? _consumedPress;

    /// <summary>
    /// The focus snapshot taken at the key press. AfterStart sets it when the read completes, so it
    /// stays null until then, and also when nothing had focus.
    /// </summary>
    private FocusSnapshot? _target;
    /// <summary>
    /// The conversation or selection packed for the drafter; null when nothing usable was found.
    /// </summary>
    private PackedContext? _packedContext;
    /// <summary>
    /// The Memory person whose card goes into the reply. Once _personPicked is set by a tap in the
    /// overlay, MatchPerson no longer overwrites _personId, and a null id then means the user chose
    /// no card.
    /// </summary>
    private Guid? _personId;
    private bool _personPicked;
    /// <summary>
    /// The chat partner's name from the window title; only set on Chat surfaces.
    /// </summary>
    private string? _partner;
    /// <summary>
    /// The person created by an accepted Memory offer. It is passed to each later Accept in the
    /// same session so those offers build on it.
    /// </summary>
    private Guid? _savedPersonId;
    /// <summary>
    /// Cancelled by Cancel, Begin and Retry. Each async step compares its token after awaiting, so
    /// work from an abandoned session changes nothing.
    /// </summary>
    private CancellationTokenSource? _work;

    /// <summary>Ends listening once a recording reaches the cap.</summary>
    private DispatcherTimer? _speechCap;

    // The last input and draft, for Retry and the Memory offers.
    private DraftInput? _lastInput;
    /// <summary>
    /// Set once a draft is composed and cleared by Begin; SaveOffers returns nothing without it.
    /// </summary>
    private string? _lastDraft;

    /// <summary>The last insert, so the next edit can select it back.</summary>
    private (string Text, uint Pid, DateTime At)? _lastTyped;

    /// <summary>
    /// The 120-second timer started by ShowPending; ClearPendingTimeout stops it and drops it.
    /// </summary>
    private DispatcherTimer? _pendingTimeout;

    /// <summary>
    /// Set by Begin for the edit hotkey, or by SwitchToEdit partway through listening. _editRequest
    /// is filled by PrepareEdit, either in AfterStart or late in Finish.
    /// </summary>
    private bool _editing;
    private EditRequest? _editRequest;

    /// <summary>The session's details for the debug window; null when it's off.</summary>
    private DraftDetails? _record;

    /// <summary>
    /// The id of the last committed debug record. UpdateLastRecord writes later facts to it, and
    /// Retry copies it.
    /// </summary>
    private Guid? _lastRecordId;

    /// <summary>
    /// Who the packed thread addresses, as found by MemoryDetector; stays null when there is no
    /// context.
    /// </summary>
    private MemoryDetector.Addressed? _addressed;

    /// <summary>
    /// _confirmFlow is assigned here although it is declared further down. Wire comes last, after
    /// the timer and fields exist, because its handlers use them.
    /// </summary>
    public ReplyLoop(AppModel app)
    {
        _app = app;
        _confirmFlow = new ConfirmSaveFlow(app.Memory);
        _sentTimer = new DispatcherTimer { Interval = SentWatcher.Interval };
        // The handler runs on the dispatcher and moves only the watcher's read to the thread pool.
        // The second check stops the timer when that tick itself ended the watch.
        _sentTimer.Tick += async (_, _) =>
        {
            if (!_sentWatcher.IsWatching)
            {
                _sentTimer.Stop();
                return;
            }
            await Task.Run(() => _sentWatcher.Tick(DateTime.UtcNow));
            if (!_sentWatcher.IsWatching)
                _sentTimer.Stop();
        };
        Wire();
    }

    private string HotkeyName => Settings.Values.Hotkey.DisplayName;
    /// <summary>
    /// Falls back to the main hotkey's name when the edit hotkey has no display name of its own.
    /// </summary>
    private string EditHotkeyName => Settings.Values.Hotkey.EditDisplayName ?? HotkeyName;

    /// <summary>The work started with listening, which finishing waits for.</summary>
    private Task _starting = Task.CompletedTask;

    /// <summary>
    /// Called for every hotkey event. TriggerLogic decides what the event means in the current
    /// phase, and this method only carries out the command it returns.
    /// </summary>
    public void Handle(HotkeyEvent hotkeyEvent)
    {
        // An Esc outside a session, with nothing on screen, isn't ours.
        if (hotkeyEvent is HotkeyEvent.Escape && _phase is TriggerLogic.Phase.Idle && !Overlay.IsVisible) return;

        // The consumed press is passed along so that TriggerLogic can tell the release of a press
        // that finished listening or inserted a draft apart from a fresh press.
        var command = TriggerLogic.CommandFor(hotkeyEvent, _phase, _consumedPress);
        Log.Hotkey.Info($"Event {hotkeyEvent} in {_phase} → {command}");

        switch (command)
        {
            case TriggerLogic.Command.StartHold hold:
                Begin(ListenMode.Hold, hold.Press, hold.Edit);
                break;
            case TriggerLogic.Command.StartHandsFree handsFree:
                Begin(ListenMode.HandsFree, handsFree.Press, handsFree.Edit);
                break;
            case TriggerLogic.Command.SwitchToHandsFree:
                // Only the phase and the overlay change. The recording and the speech cap keep
                // running, and the new Listening phase carries no press.
                _phase = new TriggerLogic.Phase.Listening(ListenMode.HandsFree, null);
                Model.HandsFree = true;
                Overlay.RefreshLayout();
                break;
            case TriggerLogic.Command.SwitchToEdit:
                SwitchToEdit();
                break;
            case TriggerLogic.Command.Finish f:
                // Only a finish that carries a press records it as consumed.
                if (f.Press is ulong pressed) _consumedPress = pressed;
                FinishListening();
                break;
            case TriggerLogic.Command.Cancel:
                Cancel();
                break;
            case TriggerLogic.Command.InsertPending p:
                _consumedPress = p.Press;
                InsertPending();
                break;
        }
    }

    /// <summary>Quit mid-session must not leave the mic open.</summary>
    public void Shutdown()
    {
        _sentWatcher.Stop();
        Cancel();
    }

    /// <summary>
    /// Can be called in any phase. It closes the debug record before tearing down, because the
    /// record's outcome depends on the phase it was cancelled in.
    /// </summary>
    public void Cancel()
    {
        if (_phase is not TriggerLogic.Phase.Idle)
            Log.App.Info($"Cancelled ({_phase})");

        // An open record is committed as cancelled. A pending draft's record was already committed
        // by ShowPending, so dismissing it updates that last record instead.
        if (_record is not null)
            CommitRecord("Cancelled");
        else if (_phase is TriggerLogic.Phase.Pending)
            UpdateLastRecord(d => d with { Outcome = "Dismissed without inserting" });

        _work?.Cancel();
        _work = null;
        DisarmSpeechCap();
        _app.Speech.Cancel();
        ClearPendingTimeout();
        _phase = TriggerLogic.Phase.IdlePhase;
        Overlay.Hide(0);
        _listeningDebug.Hide();
    }

    /// <summary>
    /// Starts a session from a press. The reset comes before every check so that a refused start
    /// leaves no state from the last session behind.
    /// </summary>
    private void Begin(ListenMode mode, ulong press, bool edit)
    {
        // A new recording ends the watch on the last reply's field.
        _sentWatcher.FinishNow(DateTime.UtcNow);
        _sentTimer.Stop();
        _work?.Cancel();
        DisarmSpeechCap();
        _app.Speech.Cancel();
        ClearPendingTimeout();
        Model.Reset();
        Model.HotkeyName = HotkeyName;
        Model.ShowsDetailsButton = _app.ShowsDebugWindow;
        _target = null;
        _packedContext = null;
        _personId = null;
        _personPicked = false;
        _partner = null;
        _savedPersonId = null;
        _lastDraft = null;
        _editing = edit;
        _editRequest = null;
        _record = null;
        _addressed = null;
        _listeningDebug.Hide();

        // The checks run in order: sign-in, free or trial access, the blockers, then the speech
        // model. Each one that fails leaves the phase Idle before anything is shown.
        if (!Account.IsSignedIn)
        {
            _phase = TriggerLogic.Phase.IdlePhase;
            _app.Windows.ShowSignIn();
            return;
        }

        // Free time or the trial may have run out.
        if (Account.CheckAccess() is AccountStore.Access.RanOut ran)
        {
            _phase = TriggerLogic.Phase.IdlePhase;
            ShowLimit(ran.Limit);
            return;
        }

        if (Blocker() is { } blocker)
        {
            _phase = TriggerLogic.Phase.IdlePhase;
            Present(blocker);
            return;
        }

        var whisper = LocalWhisper.Shared;
        // A non-null message means the Whisper model isn't ready for the chosen language.
        // EnsureReady is called before the notice, which offers the General settings tab.
        if (whisper.NotReadyMessage(Settings.Values.SpeechLanguageEnglishName) is { } notReady)
        {
            whisper.EnsureReady();
            _phase = TriggerLogic.Phase.IdlePhase;
            Present(new OverlayMessage(
                OverlayMessage.MessageKind.Notice,
                notReady,
                null,
                new OverlayAction.OpenSettings(SettingsTab.General)));
            return;
        }

        // The debug record exists only while the debug window is on. Every Record method returns
        // early when it is null.
        if (_app.ShowsDebugWindow)
            _record = new DraftDetails { Kind = edit ? DraftDetails.DetailsKind.Edit : DraftDetails.DetailsKind.Reply };

        // The Listening phase keeps the starting press so TriggerLogic can recognise its release.
        _phase = new TriggerLogic.Phase.Listening(mode, press);
        Model.HandsFree = mode == ListenMode.HandsFree;
        Model.IsEditing = edit;
        Overlay.Show(OverlayPhase.Listening);
        RefreshListeningDebug();
        Log.App.Info($"Listening ({(mode == ListenMode.Hold ? "hold" : "hands-free")}, {(edit ? "edit" : "reply")})");

        _work = new CancellationTokenSource();
        var token = _work.Token;

        // Started but not awaited, before the mic opens, so the focus read overlaps the recording.
        // AfterStart takes its result.
        var snapshot = TimedSnapshot();

        try
        {
            _app.Speech.Microphone = Settings.Values.Microphone;
            _app.Speech.Start();
            ArmSpeechCap();
        }
        catch (Exception ex)
        {
            Log.Speech.Error("Listening failed: " + ex.Message);
            _app.Speech.Cancel();
            _phase = TriggerLogic.Phase.IdlePhase;
            Present(new OverlayMessage(
                OverlayMessage.MessageKind.Error,
                "Couldn't start listening",
                ex.Message,
                new OverlayAction.OpenSettings(SettingsTab.General)));
            return;
        }

        // Stored so the end of the hold can wait out whatever is still in
        // flight.
        _starting = AfterStart(snapshot, token);
    }

    /// <summary>
    /// Runs once the focus read completes. It stops right away if the session was cancelled or
    /// restarted meanwhile, so that a stale snapshot never lands in _target. It then checks browser
    /// access, a refusal and edit preparation, each of which can close the mic and end the session,
    /// before gathering context.
    /// </summary>
    private async Task AfterStart(Task<(FocusSnapshot? target, int milliseconds)> snapshot, CancellationToken token)
    {
        var (target, milliseconds) = await snapshot;
        if (token.IsCancellationRequested) return;

        _target = target;
        RecordField(target, milliseconds);

        if (target is not null)
        {
            Log.Insert.Info($"Target {target.Process ?? "?"} role {target.Role ?? "none"} " +
                            $"{target.Editable}, surface {Surfaces.RawValue(target.Surface)}");
            Log.Insert.Info(
                $"Target detail: element {target.Element is not null}, " +
                $"selection {Txt.Len(target.SelectedText)} chars, " +
                $"chromium {target.IsChromium}, gecko {target.IsGecko}, " +
                $"url known {target.WebUrl is not null}, keyboard here {target.KeyboardIsHere}, " +
                $"extra reads {target.ReadTries}, window {target.WindowTitle is not null}");
            Log.Insert.Info($"Target UIA: {target.Note}");
            // Logs at most the last two title segments, split on hyphen, pipe and both dash forms,
            // trimmed, leaving out empty segments, any segment with '@' and any longer than 24
            // characters. For example, "Project notes - Team chat - App" logs "Team chat / App".
            var titleEnd = target.WindowTitle is null ? "no title"
                : string.Join(" / ", target.WindowTitle.Split('-', '|', '–', '—')
                    .Select(s => s.Trim())
                    .Where(s => s.Length > 0 && !s.Contains('@') && Txt.Len(s) <= 24)
                    .TakeLast(2));
            Log.Insert.Info($"Target app {target.AppName}, title ends {titleEnd}, title length {Txt.Len(target.WindowTitle)}");
        }

        // The mic is already open, so asking ends the session.
        if (target is not null && BrowserAccess.ShouldAsk(target))
        {
            DisarmSpeechCap();
            _app.Speech.Cancel();
            _phase = TriggerLogic.Phase.IdlePhase;
            Present(BrowserAccessQuestion(target.AppName));
            return;
        }

        if (target is not null && Refusal(target) is { } refusal)
        {
            DisarmSpeechCap();
            _app.Speech.Cancel();
            _phase = TriggerLogic.Phase.IdlePhase;
            Present(refusal);
            return;
        }

        // Edit preparation runs while the mic is still recording. It can move the selection and
        // use the clipboard, and a problem it returns ends the session unless it was already
        // cancelled.
        if (_editing && await PrepareEdit(target) is { } problem)
        {
            if (token.IsCancellationRequested) return;
            DisarmSpeechCap();
            _app.Speech.Cancel();
            _phase = TriggerLogic.Phase.IdlePhase;
            Present(problem);
            return;
        }

        // The edit path awaited, so this is checked again before context is read.
        if (token.IsCancellationRequested) return;
        await GatherContext(target, token);
    }

    /// <summary>Reads what has focus, and how long that took.</summary>
    private static async Task<(FocusSnapshot? target, int milliseconds)> TimedSnapshot()
    {
        var started = DateTime.UtcNow;
        var target = await FocusInspector.Snapshot();
        var milliseconds = (int)(DateTime.UtcNow - started).TotalMilliseconds;
        Log.Insert.Info($"Focus read in {milliseconds} ms");
        return (target, milliseconds);
    }

    /// <summary>
    /// Reads the screen conversation, then lets the context packer choose among the selection, that
    /// conversation and the clipboard. It is also called from Finish when a reply switches to edit.
    /// </summary>
    private async Task GatherContext(FocusSnapshot? target, CancellationToken token)
    {
        var read = await ReadConversation(target);
        if (token.IsCancellationRequested) return;

        // The selection is offered as context only for replies, because in edit mode it is the
        // text to rewrite. The clipboard's change count and a reader are passed so the packer can
        // decide on copied text itself.
        var packed = _app.ContextPacker.Pack(
            _editing ? null : target?.SelectedText, read.Conversation?.Text,
            ClipboardTools.ChangeCount, ClipboardTools.Read);

        _packedContext = packed;
        // With no context the badge is cleared and ContextEnabled is left as Model.Reset set it. A
        // packed context turns the toggle on.
        if (packed is null)
        {
            Log.Context.Info($"No context: selection {Txt.Len(target?.SelectedText)} chars, " +
                             $"screen {Txt.Len(read.Conversation?.Text)} chars, " +
                             $"reads conversation {Settings.Values.ReadsConversation}");
            Model.ContextBadge = null;
        }
        else
        {
            Log.Context.Info($"Context from {packed.Source}: {Txt.Len(packed.Text)} chars, " +
                             $"{packed.Redactions} redactions, about {ConversationStats.MessageCount(packed.Text)} messages");
            Model.ContextBadge = packed.Badge;
            Model.ContextEnabled = true;
        }

        RecordConversation(read, packed);
        // Person matching needs the packed text, because the addressed recipient is read from it,
        // so it comes after packing.
        MatchPerson(target, packed);
        Overlay.RefreshLayout();
        RefreshListeningDebug();
    }

    /// <summary>
    /// Finds whose Memory card the reply uses: the person the thread
    /// addresses, the chat partner, or a name in the window title.
    /// </summary>
    private void MatchPerson(FocusSnapshot? target, PackedContext? context)
    {
        var surface = target?.Surface ?? Surface.Other;
        // A partner is taken from the window title only on Chat surfaces.
        _partner = surface == Surface.Chat ? MemoryDetector.DirectMessagePartner(target?.WindowTitle) : null;
        // The user's own names are passed so that the thread's recipient is someone other than the
        // user.
        _addressed = context is null
            ? null
            : MemoryDetector.Recipient(context.Text, OwnNames());
        var matched = PersonForReply(surface, target?.WindowTitle);

        // Until the user taps a choice, the current thread decides.
        if (!_personPicked) _personId = matched?.Id;
        // The badge shows the card's name, or else the addressed name. After the user has picked,
        // a missing card shows no name, since the user chose that.
        Model.PersonBadge = _app.Memory.Person(_personId)?.Name
            ?? (_personPicked ? null : _addressed?.Name);
        // The list of people to pick from is offered whenever any hint of a recipient exists, or
        // when the app is known as email or chat.
        if (matched is not null || _addressed is not null || context is not null || _partner is not null || surface != Surface.Other)
            Model.PersonChoices = _app.Memory.People.Select(p => new PersonChoice(p.Id, p.Name)).ToList();
        if (matched is not null)
            Log.Memory.Info($"Person card matched ({_app.Memory.CommitmentsFor(matched.Id).Count} commitments)");
        if (_addressed is not null)
            Log.Memory.Info($"Reply is {(_addressed.FollowingUp ? "a follow-up to the other person" : "to the last message's author")}");
        RecordRecipient(matched?.Name, surface);
    }

    /// <summary>
    /// The person the reply is to: the one the thread addresses first, then
    /// the chat partner, then a match in the window title.
    /// </summary>
    private Person? PersonForReply(Surface surface, string? title)
    {
        if (_addressed is not null)
        {
            // The addressed name and email go to Match as one newline-joined string, with missing
            // parts dropped.
            var explicitValue = string.Join("\n", new[] { _addressed.Name, _addressed.Email }.Where(s => s is not null));
            if (_app.Memory.Match(explicitValue) is { } known)
                return known;
        }
        if (_partner is not null && (_app.Memory.Match(_partner) is { } matched))
        {
            return matched;
        }

        // Window titles are matched only for surfaces known as email or chat.
        if (surface == Surface.Other || title is null) return null;
        return _app.Memory.Match(title);
    }

    /// <summary>Who the reply is written for, as in the opening greeting.</summary>
    private string? ReplyAddressee => _personPicked
        ? _app.Memory.Person(_personId)?.Name ?? _addressed?.Name
        : _addressed?.Name;

    /// <summary>Every name the user writes under, for spotting themselves on a thread.</summary>
    private List<string> OwnNames()
    {
        // Blank names are dropped; names repeated across the profile fields stay in the list.
        var profile = _app.Style.Profile;
        return new[] { profile.Name, profile.ResolvedName, profile.ResolvedSignName }
            .Where(n => !Txt.IsBlank(n))
            .Select(n => n!)
            .ToList();
    }

    /// <summary>
    /// Applies only while listening and not already editing. The edit target is not read here;
    /// Finish prepares it after the transcript, because _editRequest is still null.
    /// </summary>
    private void SwitchToEdit()
    {
        if (_phase is not TriggerLogic.Phase.Listening || _editing) return;
        _editing = true;
        Model.IsEditing = true;
        if (_record is not null)
            _record = _record with { Kind = DraftDetails.DetailsKind.Edit };
        Log.App.Info("Switched to edit mode");
        Overlay.RefreshLayout();
    }

    /// <summary>
    /// Everything an edit needs before its mic closes, or the reason it can
    /// not.
    /// </summary>
    private async Task<OverlayMessage?> PrepareEdit(FocusSnapshot? target)
    {
        Log.App.Info($"Edit: target {target is not null}, element {target?.Element is not null}, " +
                     $"editability {target?.Editable.ToString() ?? "none"}");

        // The keyboard is in another app's field that has no element to read.
        if (target?.Element is null && target is { KeyboardIsHere: true, IsOwnApp: false })
        {
            var tooMuch = new OverlayMessage(
                OverlayMessage.MessageKind.Notice,
                "That's too much text to edit by voice",
                $"Select the part you want to change, then hold {EditHotkeyName}.",
                null);

            // Copy the selection through the clipboard instead.
            if (await _app.Inserter.CopySelection() is { } copied)
            {
                Log.App.Info($"Edit target via clipboard: selection, {Txt.Len(copied)} chars");
                // Every path caps the text to edit at ReplyGuard.MaxDraftCharacters and asks for a
                // smaller selection beyond that.
                if (Txt.Len(copied) > ReplyGuard.MaxDraftCharacters)
                    return tooMuch;

                _editRequest = new EditRequest { Original = copied, Scope = EditRequest.EditScope.Selection, ViaClipboard = true };
                return null;
            }

            // Nothing selected: select the last reply back and check that the
            // field still holds it.
            if (_lastTyped is { } typed && typed.Pid == target.Pid
                && DateTime.UtcNow - typed.At < TimeSpan.FromMinutes(15)
                && Txt.Len(typed.Text) <= ReplyGuard.MaxDraftCharacters)
            {
                // Selects backward by the length with CRLF folded to LF. For example,
                // "Hi\r\nthanks" has 10 characters and selects back 9.
                await _app.Inserter.SelectBackward(typed.Text.Replace("\r\n", "\n").Length);
                // The selection is accepted only if copying it gives back the same text, so a
                // field edited since the insert is not rewritten blindly.
                if (await _app.Inserter.CopySelection() is { } recopied
                    && ReplyRules.SameText(recopied, typed.Text))
                {
                    Log.App.Info($"Edit target: the last reply, selected back and checked ({Txt.Len(typed.Text)} chars)");
                    _editRequest = new EditRequest { Original = typed.Text, Scope = EditRequest.EditScope.Selection, ViaClipboard = true };
                    return null;
                }

                // No match: drop the selection again.
                _app.Inserter.CollapseSelectionToEnd();
                Log.App.Info("Edit: selecting back didn't match the last reply; left the text as it was");
            }

            Log.App.Info("Edit: nothing selected and no reply of ZalriRa's to change");
            return new OverlayMessage(
                OverlayMessage.MessageKind.Notice,
                "Select the text you want to change",
                $"Then hold {EditHotkeyName} and say how to change it.",
                null);
        }

        // Element path. It needs a focused element that reports itself as editable.
        if (target is null || target.Element is null || target.Editable != FocusSnapshot.Editability.Editable)
            return new OverlayMessage(
                OverlayMessage.MessageKind.Notice,
                "Click into the text you want to change",
                $"Edit mode ({EditHotkeyName}) rewrites the selected text, or the whole message in a text field.",
                null);

        var element = target.Element;
        // The field's text is read off the UI thread with every line ending normalised to LF. It
        // stays null when the field can't be read.
        var fieldText = await Task.Run(() => Uia.FieldText(element))
            is { } text ? text.Replace("\r\n", "\n").Replace('\r', '\n') : null;

        var tooLong = new OverlayMessage(
            OverlayMessage.MessageKind.Notice,
            "That's too much text to edit by voice",
            $"Select the part you want to change, then hold {EditHotkeyName}.",
            null);

        // A non-blank selection wins over the whole field. Its field text, capped to the first
        // 8000 characters, is kept as surroundings.
        if (target.SelectedText is { } selection && !Txt.IsBlank(selection))
        {
            if (Txt.Len(selection) > ReplyGuard.MaxDraftCharacters) return tooLong;

            _editRequest = new EditRequest
            {
                Original = selection.Replace("\r\n", "\n").Replace('\r', '\n'),
                Scope = EditRequest.EditScope.Selection,
                // So the drafter composes for where the text sits in its message.
                Surrounding = fieldText is null ? null : Txt.Prefix(fieldText, EditRequest.MaxCharacters),
            };
        }
        else if (fieldText is not null && EditTarget.Whole(fieldText) is { } whole)
        {
            if (Txt.Len(whole.Text) > ReplyGuard.MaxDraftCharacters) return tooLong;

            _editRequest = new EditRequest
            {
                Original = whole.Text,
                Scope = EditRequest.EditScope.WholeField,
            };
        }
        else
        {
            return new OverlayMessage(
                OverlayMessage.MessageKind.Notice,
                "There's no text here to change",
                $"Write or insert a message first, or select the part to change, then hold {EditHotkeyName}.",
                null);
        }

        Log.App.Info($"Edit target: {(_editRequest.Scope == EditRequest.EditScope.Selection ? "selection" : "whole field")}, {Txt.Len(_editRequest.Original)} chars");
        // Shows the edit's scope in the overlay and in the listening debug view.
        Model.EditTarget = _editRequest.Scope == EditRequest.EditScope.Selection ? "Selection" : "Whole message";
        Overlay.RefreshLayout();
        RefreshListeningDebug();
        return null;
    }

    /// <summary>
    /// Only ends a Listening phase. Moving to Busy before any async work means a second finish, a
    /// cap tick or an interruption returns here without doing anything.
    /// </summary>
    private void FinishListening()
    {
        if (_phase is not TriggerLogic.Phase.Listening listening) return;

        DisarmSpeechCap();
        _listeningDebug.Hide();
        _phase = TriggerLogic.Phase.BusyPhase;

        Overlay.Show(OverlayPhase.Transcribing);
        // The startup task and token are captured now, because a new Begin would replace both
        // fields.
        var starting = _starting;
        var token = _work?.Token ?? CancellationToken.None;
        _ = Finish(listening.Mode, starting, token);
    }

    /// <summary>
    /// Turns the recording into a draft. Every await is followed by a token check, and failures
    /// other than cancellation become an overlay message with Retry.
    /// </summary>
    private async Task Finish(ListenMode mode, Task starting, CancellationToken token)
    {
        try
        {
            // A short tail keeps the last syllable; hold and hands-free each
            // have their own length.
            await starting; // the focus read and context started with listening
            // The phase check catches a Cancel that ran while the startup work was awaited.
            if (token.IsCancellationRequested || _phase is not TriggerLogic.Phase.Busy) return;

            await Task.Delay(mode == ListenMode.Hold ? ReplyRules.HoldTail : ReplyRules.HandsFreeTail, token);

            // The peak level is read right after stopping, for the no-speech message below.
            var buffer = _app.Speech.Stop();
            var peak = _app.Speech.PeakLevel;
            string transcript;
            try
            {
                // The names from NameHints are passed with the language code so they are spelled
                // as the user stores them.
                transcript = await LocalWhisper.Shared.Transcribe(
                    buffer, Settings.Values.SpeechLanguageCode, NameHints(), token, false);
            }
            catch (OperationCanceledException) { return; }
            catch (Exception ex)
            {
                if (token.IsCancellationRequested) return;
                Log.Speech.Error("Whisper failed: " + ex.Message);
                _phase = TriggerLogic.Phase.IdlePhase;
                Present(new OverlayMessage(
                    OverlayMessage.MessageKind.Error,
                    "Couldn't transcribe that",
                    ex.Message,
                    new OverlayAction.OpenSettings(SettingsTab.General)));
                return;
            }

            if (token.IsCancellationRequested) return;
            transcript = Txt.Trim(transcript);

            Log.Speech.Info($"Heard {Txt.Len(transcript)} chars from {_app.Speech.Duration:0.0}s of audio, peak level {peak:0.00}");
            if (_record is not null)
                _record = _record with { Dictation = transcript, Speech = SpeechSummary() };

            // A transcript under two characters counts as nothing heard, and the recording's peak
            // chooses the message.
            if (Txt.Len(transcript) < 2)
            {
                _phase = TriggerLogic.Phase.IdlePhase;
                Present(NothingHeard(peak));
                return;
            }

            Model.Transcript = transcript;
            Overlay.Show(OverlayPhase.Drafting);

            // Edit mode waits for its target here; plain replies already have context started.
            if (_editing)
            {
                // A late prepare happens when the switch to edit came after AfterStart, or before
                // AfterStart reached it. Its problem ends the session unless it was cancelled
                // meanwhile.
                if (_editRequest is null
                    && await PrepareEdit(_target) is { } late)
                {
                    if (!token.IsCancellationRequested)
                    {
                        _phase = TriggerLogic.Phase.IdlePhase;
                        Present(late);
                    }
                    return;
                }

                // A selection packed as context before the switch is the edit's target now.
                if (_packedContext?.Source == PackedContext.ContextSource.Selection)
                    await GatherContext(_target, token);
                if (token.IsCancellationRequested) return;
            }

            // The window title is sent only for email and chat surfaces.
            var surface = _target?.Surface ?? Surface.Other;
            var input = new DraftInput
            {
                Intent = transcript,
                Surface = surface,
                AppName = _target?.AppName,
                WindowTitle = surface == Surface.Other ? null : _target?.WindowTitle,
                UserName = _app.Style.Profile.ResolvedName,
                Context = Model.ContextEnabled ? _packedContext : null,
                Style = _app.Style.Profile,
                Person = _app.Memory.Person(_personId) is { } matchedPerson ? _app.Memory.Card(matchedPerson) : null,
                Edit = _editing ? _editRequest : null,
                SpokenLanguage = Settings.Values.SpeechLanguageEnglishName,
                // The drafter greets the person the user is actually writing to.
                Addressee = ReplyAddressee,
                FollowingUp = _addressed?.FollowingUp ?? false,
                OwnAlias = _addressed?.AppearedAs,
            };
            // Kept for Retry and the Memory offers.
            _lastInput = input;
            RecordInput(input);

            await DraftAndInsert(input, token);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            Log.App.Error("Reply failed: " + ex.Message);
            if (token.IsCancellationRequested) return;
            _phase = TriggerLogic.Phase.IdlePhase;
            Present(new OverlayMessage(
                OverlayMessage.MessageKind.Error,
                "Couldn't draft a reply",
                ex.Message,
                new OverlayAction.Retry()));
        }
    }

    /// <summary>
    /// Names Whisper should spell right: the user's own and everyone in
    /// Memory, each once, at most 50.
    /// </summary>
    private List<string> NameHints()
    {
        var profile = _app.Style.Profile;
        var seen = new HashSet<string>();
        return new[] { profile.ResolvedName, profile.ResolvedSignName }
            .Concat(_app.Memory.People.Select(p => p.Name))
            .Where(n => n.Length > 0 && seen.Add(n))
            .Take(50)
            .ToList();
    }

    /// <summary>The conversation around the focused field, or why it wasn't read.</summary>
    private async Task<ConversationRead> ReadConversation(FocusSnapshot? target)
    {
        if (!Settings.Values.ReadsConversation)
            return new ConversationRead(
                Skipped: DraftDetails.ConversationStatus.Off,
                Note: "Not read: “Use the conversation on screen” is off in Settings → More.");

        if (target is not { Element: { } element, IsSecure: false, IsOwnApp: false })
            return new ConversationRead(
                Skipped: DraftDetails.ConversationStatus.Skipped,
                Note: "Not read: no text field had focus.");

        if (target.Surface == Surface.Other)
            return new ConversationRead(
                Skipped: DraftDetails.ConversationStatus.Skipped,
                Note: $"Not read: ZalriRa reads the screen only in email and chat apps, and it doesn't know {target.AppName} as one.");

        // In reply mode, a selection of two or more characters is the context, so the screen isn't
        // read.
        if (!_editing && Txt.Len(target.SelectedText) >= 2)
            return new ConversationRead(
                Skipped: DraftDetails.ConversationStatus.Skipped,
                Note: "Not read: your selection was the context.");

        // A browser field without a known web address is not read.
        if (target.IsBrowser && target.WebUrl is null)
            return new ConversationRead(
                Skipped: DraftDetails.ConversationStatus.Skipped,
                Note: "Not read: the focused field isn't in a web page.");

        var started = DateTime.UtcNow;
        var conversation = await Task.Run<ScreenText.Conversation?>(() =>
        {
            try
            {
                return ScreenReader.Conversation(element);
            }
            catch
            {
                return null;
            }
        });
        var milliseconds = (int)(DateTime.UtcNow - started).TotalMilliseconds;
        Log.Context.Info($"Read conversation: {Txt.Len(conversation?.Text)} chars from {conversation?.Nodes ?? 0} elements, {conversation?.Levels ?? 0} levels up, in {milliseconds} ms");
        return new ConversationRead(conversation, milliseconds);
    }

    /// <summary>
    /// Composes the draft and routes it. Access is checked again here because Retry calls this
    /// without going through Begin.
    /// </summary>
    private async Task DraftAndInsert(DraftInput input, CancellationToken token)
    {
        switch (Account.CheckAccess())
        {
            case AccountStore.Access.RanOut ran:
                if (token.IsCancellationRequested) return;
                _phase = TriggerLogic.Phase.IdlePhase;
                ShowLimit(ran.Limit);
                return;
            // An inactive account shows the signed-out refusal when it applies and returns without
            // composing.
            case AccountStore.Access.Inactive:
                if (SubscriptionRefusal() is { } refused && !token.IsCancellationRequested)
                {
                    _phase = TriggerLogic.Phase.IdlePhase;
                    Present(refused);
                }
                return;
        }

        DraftResult result;
        try
        {
            result = await _app.Generator.Compose(input, token);
        }
        catch (OperationCanceledException) { return; }
        catch (DraftError error)
        {
            if (token.IsCancellationRequested) return;
            Log.Draft.Error("Draft failed: " + error.Title);
            _phase = TriggerLogic.Phase.IdlePhase;
            // A limit error shows the limit screen. Other draft errors get the action ActionFor
            // picks for them.
            if (error is DraftError.Limit d)
                ShowLimit(d.Info);
            else
                Present(new OverlayMessage(
                    OverlayMessage.MessageKind.Error,
                    error.Title, error.Detail,
                    ActionFor(error)));
            return;
        }
        catch (Exception ex)
        {
            // Anything else that escapes the generator mustn't leave the
            // overlay stranded on "Drafting" or kill the app.
            if (token.IsCancellationRequested) return;
            _phase = TriggerLogic.Phase.IdlePhase;
            Present(new OverlayMessage(
                OverlayMessage.MessageKind.Error,
                input.Edit is null ? "Couldn't draft a reply" : "Couldn't edit the text",
                ex.Message,
                new OverlayAction.Retry()));
            return;
        }

        if (token.IsCancellationRequested) return;
        // The model's raw text and the final text are recorded separately, along with both
        // prompts.
        if (_record is not null)
            _record = _record with
            {
                Result = new DraftDetails.ResultInfo
                {
                    Model = result.Model,
                    Seconds = result.Seconds,
                    ModelText = result.ModelText,
                    FinalText = result.Text,
                    SystemPrompt = result.Prompt.System,
                    UserPrompt = result.Prompt.User,
                },
            };

        var draft = result.Text;
        // OnDraft and _lastDraft are set before inserting, so they hold the draft even when the
        // insert later fails.
        OnDraft(draft);
        _lastDraft = draft;

        if (input.Edit is not null)
        {
            await Replace(input.Edit, draft, token);
            return;
        }

        // When the selection was the context, the insert must not overwrite it.
        var protect = input.Context?.Source == PackedContext.ContextSource.Selection
                      && _target?.Editable == FocusSnapshot.Editability.Editable;
        // The expected process comes from the focus read, and is null when nothing had focus.
        await Insert(draft, _target?.Pid, protect, token);
    }

    /// <summary>
    /// Pastes the draft, then shows the honest result. An unconfirmed insert,
    /// or one with nothing in focus, keeps the draft on screen with an Insert
    /// button rather than closing. A confirmed insert also learns the version
    /// that was sent, since people edit drafts right up to sending.
    /// </summary>
    private async Task Insert(string draft, uint? expectedPid, bool protectSelection, CancellationToken token)
    {
        var outcome = await _app.Inserter.Insert(draft, expectedPid, protectSelection);
        if (token.IsCancellationRequested) return;
        Log.Insert.Info($"Insert outcome: {outcome}");
        NoteTyped(draft, outcome, expectedPid ?? _target?.Pid);
        RecordLineBreaks();

        switch (outcome)
        {
            case FieldInserter.Outcome.Inserted { Verified: false }:
                ShowPending(draft, PendingNote(FieldInserter.PendingReason.Unconfirmed));
                break;
            case FieldInserter.Outcome.Inserted:
                ShowInserted();
                // The sent version is learned only when the user allows it and the target was an
                // editable element that the watcher can read again.
                if (_app.Style.Profile.LearnFromEdits
                    && _target is { Element: { } element, Editable: FocusSnapshot.Editability.Editable })
                {
                    // The watcher polls the element through ReadWatched, starting from the
                    // inserted draft and the time of insert.
                    _sentWatcher.Watch(() => ReadWatched(element), draft, DateTime.UtcNow);
                    _sentTimer.Start();
                }
                break;
            case FieldInserter.Outcome.NeedsTarget target:
                ShowPending(draft, PendingNote(target.Reason));
                break;
            case FieldInserter.Outcome.Refused refused:
                ShowPending(draft, refused.Reason);
                break;
            case FieldInserter.Outcome.Failed failed:
                ShowPending(draft, failed.Reason);
                break;
        }
    }

    /// <summary>What the send watcher sees: the field, reachable or not, and what is in it now.</summary>
    private static (SentWatcher.ReadStatus status, string text) ReadWatched(IUIAutomationElement element)
    {
        try
        {
            var value = Uia.FieldText(element);
            return value is null
                ? (SentWatcher.ReadStatus.Unreadable, "")
                : (SentWatcher.ReadStatus.Text, value.Replace("\r\n", "\n").Replace('\r', '\n'));
        }
        catch (COMException e) when (e.HResult == unchecked((int)0x80040201))
        {
            return (SentWatcher.ReadStatus.Gone, "");
        }
        catch
        {
            return (SentWatcher.ReadStatus.Unreadable, "");
        }
    }

    /// <summary>
    /// Writes the rewrite over the target and shows the original with an
    /// inline Undo. A selection copied through the clipboard is pasted over.
    /// </summary>
    private async Task Replace(EditRequest edit, string text, CancellationToken token)
    {
        FieldInserter.Outcome outcome;
        if (edit.ViaClipboard)
        {
            // The selection is still selected, so a paste replaces it.
            outcome = await _app.Inserter.Insert(text, _target?.Pid, false);
        }
        else
        {
            outcome = await _app.Inserter.Replace(edit.Original, text, edit.Scope, _target?.Pid);
        }

        // A clipboard edit that pasted but couldn't be confirmed counts as inserted.
        if (edit.ViaClipboard
            && outcome is FieldInserter.Outcome.NeedsTarget { Reason: FieldInserter.PendingReason.Unconfirmed })
            outcome = new FieldInserter.Outcome.Inserted(Verified: true);

        // Noted before the token check, so the record of what was typed survives a cancel that
        // arrives during the write.
        NoteTyped(text, outcome, _target?.Pid);
        if (token.IsCancellationRequested) return;
        Log.Insert.Info($"Edit outcome: {outcome}");
        RecordLineBreaks();

        switch (outcome)
        {
            case FieldInserter.Outcome.Inserted { Verified: false }:
                ShowPending(text, "If the edit isn't in the field, click it and press Insert.");
                break;
            case FieldInserter.Outcome.Inserted:
                ShowEdited(edit);
                break;
            case FieldInserter.Outcome.NeedsTarget:
                ShowPending(text, $"Edit ready. Select the text it replaces, then tap {HotkeyName}.");
                break;
            case FieldInserter.Outcome.Refused refused:
                ShowPending(text, refused.Reason);
                break;
            case FieldInserter.Outcome.Failed failed:
                ShowPending(text, failed.Reason);
                break;
        }
    }

    /// <summary>Remembered after an insert so the next edit can select it back out of the app.</summary>
    private void NoteTyped(string text, FieldInserter.Outcome outcome, uint? pid)
    {
        if (pid is not { } p) return;
        var inserted = outcome is FieldInserter.Outcome.Inserted
                       || (outcome is FieldInserter.Outcome.NeedsTarget { Reason: FieldInserter.PendingReason.Unconfirmed });
        if (inserted)
            _lastTyped = (text, p, DateTime.UtcNow);
    }

    /// <summary>
    /// NoField gives no note, and ShowPending's record then says no text field had focus. Any
    /// reason other than NoField and Unconfirmed gets the click-then-tap hint.
    /// </summary>
    private string? PendingNote(FieldInserter.PendingReason reason) => reason switch
    {
        FieldInserter.PendingReason.NoField => null,
        FieldInserter.PendingReason.Unconfirmed =>
            // Firefox with accessibility services blocked shows no element.
            _target is { IsGecko: true, Element: null }
                ? "If it isn't in the field, untick Firefox Settings → Privacy & Security → Prevent accessibility services, then press Insert."
                : "If the reply isn't in the field, click it and press Insert.",
        _ => $"Draft ready. Click where the reply goes so your selection stays, then tap {HotkeyName}.",
    };

    /// <summary>
    /// Ends the session as inserted. It runs straight after an insert, and also after a recovery
    /// insert from Pending, when the record is already committed.
    /// </summary>
    private void ShowInserted()
    {
        _phase = TriggerLogic.Phase.IdlePhase;
        ClearPendingTimeout();
        Model.PendingDraft = null;
        Model.PendingNote = null;
        Model.Offers = SaveOffers();

        // A referral milestone adds a note under "Inserted".
        var gift = Account.TakeReferralMilestone();
        if (gift)
            Model.InsertedNote = "That’s 20 replies. Give a friend a month of Pro: Settings → Account.";

        Overlay.Show(OverlayPhase.Inserted);
        // With no offers the overlay hides after 1.8 seconds, or 6 with the referral note. With
        // offers it stays 9 seconds so they can be tapped.
        Overlay.Hide(Model.Offers.Count == 0 ? (gift ? 6 : 1.8) : 9);
        if (Model.Offers.Count > 0) Log.Memory.Info($"Offered {Model.Offers.Count} memory saves");
        // After a recovery insert the record was committed when Pending began, so the outcome is
        // added to that last record.
        if (_record is not null)
            CommitRecord("Inserted");
        else
            UpdateLastRecord(d => d with { Outcome = "Inserted after you picked the field" });
    }

    /// <summary>
    /// Edits offer no Memory saves. The original is kept on the model for the Undo and Copy
    /// buttons, and the overlay hides after 8 seconds.
    /// </summary>
    private void ShowEdited(EditRequest edit)
    {
        _phase = TriggerLogic.Phase.IdlePhase;
        ClearPendingTimeout();
        Model.PendingDraft = null;
        Model.PendingNote = null;
        Model.Offers = [];
        Model.EditedOriginal = edit.Original;
        Model.InsertedNote = "Edited. Ctrl+Z undoes it.";
        Overlay.Show(OverlayPhase.Inserted);
        Overlay.Hide(8);
        CommitRecord(edit.Scope == EditRequest.EditScope.Selection ? "Replaced the selection" : "Replaced the message");
    }

    /// <summary>
    /// Clears the original first, so a second tap does nothing.
    /// </summary>
    private void UndoEdit()
    {
        if (Model.EditedOriginal is not { } original) return;
        Model.EditedOriginal = null;

        // Undoing into another app would press Ctrl+Z somewhere unrelated.
        if (_target?.Pid is { } pid && Win32.ProcessId(Win32.GetForegroundWindow()) == pid)
        {
            _app.Inserter.PostUndo();
            UpdateLastRecord(d => d with { Outcome = "Replaced, then undone" });
            Present(new OverlayMessage(
                OverlayMessage.MessageKind.Notice,
                "Undone",
                "The text is back the way it was.",
                null));
        }
        else
        {
            CopyToClipboard(original);
            Present(new OverlayMessage(
                OverlayMessage.MessageKind.Notice,
                "Copied the original",
                $"{_target?.AppName ?? "The app"} isn't in front any more, so the original text is on your clipboard.",
                null));
        }
    }

    private void CopyOriginal()
    {
        if (Model.EditedOriginal is not { } original) return;
        CopyToClipboard(original);
        Present(new OverlayMessage(
            OverlayMessage.MessageKind.Notice,
            "Copied the original text",
            null,
            null));
    }

    /// <summary>
    /// Offers exist only for replies that produced a draft. The window title is cleaned by
    /// PromptBuilder and dropped for surfaces not known as email or chat.
    /// </summary>
    private List<SaveOffer> SaveOffers()
    {
        if (_lastInput is not { Edit: null } input || _lastDraft is not { } draft)
            return [];

        var windowTitle = _target?.Surface == Surface.Other
            ? null
            : _target?.WindowTitle is { } title ? PromptBuilder.WindowTitle(title) : null;

        return _confirmFlow.Offers(
            input.Intent,
            draft,
            input.Context,
            _app.Memory.Person(_personId),
            windowTitle,
            _app.Style.Profile.ResolvedName,
            _partner);
    }

    /// <summary>
    /// Offers that are not on screen, or already saved, are ignored. The overlay hides after 1.4
    /// seconds once every offer is saved, and after 6 seconds otherwise.
    /// </summary>
    private void AcceptOffer(SaveOffer offer)
    {
        if (!Model.Offers.Contains(offer) || Model.SavedOffers.Contains(offer.Id)) return;
        if (_confirmFlow.Accept(offer, _savedPersonId) is { } newPerson)
            _savedPersonId = newPerson;
        Model.SavedOffers.Add(offer.Id);
        Overlay.RefreshLayout();
        Overlay.Hide(Model.SavedOffers.Count == Model.Offers.Count ? 1.4 : 6);
    }

    /// <summary>Chosen before the insert, so the reply packs that card.</summary>
    private void PickPerson(Guid? id)
    {
        // A null id means the user chose no card. The badge then shows no name.
        _personId = id;
        _personPicked = true;
        Model.PersonBadge = _app.Memory.Person(id)?.Name;
        Overlay.RefreshLayout();
        RefreshListeningDebug();
    }

    private readonly ConfirmSaveFlow _confirmFlow;

    /// <summary>
    /// Holds the draft on screen with the Insert and Copy buttons and commits the debug record as
    /// waiting, with the note or the no-field fallback.
    /// </summary>
    private void ShowPending(string draft, string? note)
    {
        _phase = TriggerLogic.Phase.PendingPhase;
        Model.PendingDraft = draft;
        Model.PendingNote = note;
        Overlay.Show(OverlayPhase.Pending);

        // Nobody touches it for two minutes and it goes away.
        ClearPendingTimeout();
        _pendingTimeout = new DispatcherTimer { Interval = TimeSpan.FromSeconds(120) };
        // The tick cancels only if the session is still Pending by then.
        _pendingTimeout.Tick += (_, _) =>
        {
            ClearPendingTimeout();
            if (_phase is TriggerLogic.Phase.Pending) Cancel();
        };
        _pendingTimeout.Start();
        CommitRecord("Waiting: " + (note ?? "no text field had focus"));
    }

    /// <summary>The recovery Insert: paste the held draft where the cursor is.</summary>
    private void InsertPending()
    {
        if (_phase is not TriggerLogic.Phase.Pending || Model.PendingDraft is not { } draft) return;
        _phase = TriggerLogic.Phase.BusyPhase;
        _ = InsertPendingNow(draft);
    }

    private async Task InsertPendingNow(string draft)
    {
        // The draft goes wherever focus is now, with no expected process and no selection
        // protection. The process used for NoteTyped is the foreground window's.
        var outcome = await _app.Inserter.Insert(draft, null, false);
        Log.Insert.Info($"Pending insert outcome: {outcome}");
        NoteTyped(draft, outcome, Win32.ProcessId(Win32.GetForegroundWindow()));

        switch (outcome)
        {
            // Only a verified insert closes the draft. An unverified one stays Pending with a
            // hint, and NoteTyped has still remembered it.
            case FieldInserter.Outcome.Inserted { Verified: true }:
                UpdateLastRecord(d => d with { LineBreaks = LineBreaksSummary() });
                ShowInserted();
                break;
            case FieldInserter.Outcome.Inserted:
                _phase = TriggerLogic.Phase.PendingPhase;
                Model.PendingNote = "If the reply isn't in the field, click it and press Insert.";
                Overlay.RefreshLayout();
                break;
            case FieldInserter.Outcome.NeedsTarget:
                _phase = TriggerLogic.Phase.PendingPhase;
                Model.PendingNote = $"Click into a text field first, then tap {HotkeyName}.";
                Overlay.RefreshLayout();
                break;
            case FieldInserter.Outcome.Refused refused:
                _phase = TriggerLogic.Phase.PendingPhase;
                Model.PendingNote = refused.Reason;
                Overlay.RefreshLayout();
                break;
            case FieldInserter.Outcome.Failed failed:
                _phase = TriggerLogic.Phase.PendingPhase;
                Model.PendingNote = failed.Reason;
                Overlay.RefreshLayout();
                break;
        }
    }

    private void CopyPending()
    {
        if (Model.PendingDraft is not { } draft) return;
        CopyToClipboard(draft);
        ClearPendingTimeout();
        _phase = TriggerLogic.Phase.IdlePhase;
        Model.PendingDraft = null;
        UpdateLastRecord(d => d with { Outcome = "Copied instead of inserted" });
        Present(new OverlayMessage(
            OverlayMessage.MessageKind.Notice,
            "Copied the draft",
            "Paste it wherever you need it.",
            null));
    }

    /// <summary>
    /// The write is reported to the context packer as its own change, the same way the inserter's
    /// clipboard writes are reported in Wire.
    /// </summary>
    private void CopyToClipboard(string text)
    {
        var change = ClipboardTools.Write(text, false, false);
        _app.ContextPacker.NoteOwnChange(change, false);
    }

    /// <summary>Drafts the last input again, without listening.</summary>
    private void Retry()
    {
        if (_lastInput is not { } input)
        {
            Cancel();
            return;
        }

        _work?.Cancel();
        _phase = TriggerLogic.Phase.BusyPhase;
        Model.Message = null;
        Model.Transcript = input.Intent;
        // The new debug record copies the last one under a new id and date, with its result,
        // outcome and line breaks cleared.
        if (_app.ShowsDebugWindow
            && _app.DraftDetails.Sessions.FirstOrDefault(s => s.Id == _lastRecordId) is { } previous)
            _record = previous with
                { Id = Guid.NewGuid(), Date = DateTime.UtcNow, Result = null, Outcome = null, LineBreaks = null };
        Overlay.Show(OverlayPhase.Drafting);

        _work = new CancellationTokenSource();
        _ = DraftAndInsert(input, _work.Token);
    }

    /// <summary>
    /// A pending draft keeps the overlay up, so it can still be inserted after the details are
    /// looked at.
    /// </summary>
    private void ShowDetails()
    {
        if (_phase is not TriggerLogic.Phase.Pending)
            Overlay.Hide(0);
        _app.Windows.ShowDraftDetails();
    }

    // The Record methods fill the debug record from what the session already
    // has; they read nothing of their own.
    private void RecordField(FocusSnapshot? target, int milliseconds)
    {
        if (_record is null || target is null) return;
        var editable = target.Editable switch
        {
            FocusSnapshot.Editability.Editable => "editable",
            FocusSnapshot.Editability.ReadOnly => "read-only",
            _ => "editability unknown",
        };
        _record = _record with
        {
            Field = new DraftDetails.FieldInfo
            {
                App = target.AppName,
                BundleId = target.Process,
                Surface = target.Surface,
                Role = target.Role,
                Editable = editable,
                WindowTitle = target.WindowTitle is { } title ? PromptBuilder.WindowTitle(title) : null,
                WebHost = Surfaces.Host(target.WebUrl),
                FocusMilliseconds = milliseconds,
            },
        };
    }

    /// <summary>
    /// A packed context is recorded as read. A skipped read keeps its reason and adds that nothing
    /// was copied either. Anything else, a read that packed nothing, is recorded as too small.
    /// </summary>
    private void RecordConversation(ConversationRead read, PackedContext? packed)
    {
        if (_record is null) return;
        var info = packed is not null
            ? new DraftDetails.ConversationInfo
            {
                Status = DraftDetails.ConversationStatus.Found,
                Note = "",
                Source = packed.Source switch
                {
                    PackedContext.ContextSource.Selection => "your selection",
                    PackedContext.ContextSource.Screen => "read from the screen",
                    _ => "text you copied",
                },
                Characters = Txt.Len(packed.Text),
                Messages = ConversationStats.MessageCount(packed.Text),
                Truncated = packed.Truncated,
                Redactions = packed.Redactions,
                Text = packed.Text,
            }
            : read.Skipped is { } skipped && read.Note is { } note
                ? new DraftDetails.ConversationInfo
                {
                    Status = skipped,
                    Note = note + " Nothing copied recently either, so no thread was sent.",
                }
                : new DraftDetails.ConversationInfo
                {
                    Status = DraftDetails.ConversationStatus.TooLittle,
                    Note = $"Read the screen but found less than {ScreenText.MinimumCharacters} characters around the field, so no thread was sent.",
                };

        // The read's timing and element counts are added in every case.
        _record = _record with
        {
            Conversation = info with { ReadMilliseconds = read.Milliseconds, Elements = read.Conversation?.Nodes, Levels = read.Conversation?.Levels },
        };
    }

    /// <summary>
    /// Describes how the recipient was found. The addressed recipient comes first, then a Memory
    /// match, then the chat partner, then why nothing was looked for or found.
    /// </summary>
    private void RecordRecipient(string? matched, Surface surface)
    {
        if (_record is null) return;
        var how = _addressed is not null
            ? (_addressed.FollowingUp
                ? $"The last message is yours, so this follows up with {_addressed.Name} from the To field."
                : $"The last message is from {_addressed.Name}.")
              + (_addressed.AppearedAs is { } alias
                ? $" You appear in the thread as {alias}."
                : "") + (matched is null ? "" : $" Memory card: {matched}.")
            : matched is not null ? $"Matched your Memory card for {matched} in the window title or thread"
            : _partner is not null ? "Chat partner from the window title; no Memory card for them"
            : surface == Surface.Other ? "Not looked for: ZalriRa doesn't know this app as email or chat"
            : "Not found in the window title, the thread or Memory";
        // With an addressed recipient, the matched card's name wins over the addressed name;
        // without one, the card's name wins over the partner.
        var name = _addressed is not null ? matched ?? _addressed.Name : matched ?? _partner;
        _record = _record with { Recipient = new DraftDetails.RecipientInfo { Name = name, How = how } };
    }

    /// <summary>Records the final input: style, names, who was picked, how it's edited.</summary>
    private void RecordInput(DraftInput input)
    {
        if (_record is null) return;
        var samples = StyleEngine.ChosenSamples(input.Style);
        var learned = Math.Min(samples.Count, input.Style.LearnedExamples.Count);
        _record = _record with
        {
            Style = new DraftDetails.StyleInfo
            {
                Knobs = $"Length {StyleTitles.Title(input.Style.Length)} · Tone {StyleTitles.Title(input.Style.Tone)} · Formality {StyleTitles.Title(input.Style.Formality)}",
                Samples = samples,
                LearnedCount = learned,
                PastedCount = samples.Count - learned,
            },
            UserName = input.UserName,
            SignName = input.Style.ResolvedSignName,
        };

        // An automatic match adds its card to the recipient MatchPerson recorded. A picked card,
        // or one with no recipient recorded, replaces the entry with the picked person.
        if (input.Person is { } picked)
        {
            if (!_personPicked && _record.Recipient is not null)
                _record = _record with { Recipient = _record.Recipient with { Card = picked.Rendered } };
            else
                _record = _record with
                { Recipient = new DraftDetails.RecipientInfo { Name = picked.Name, How = "Picked by you in the overlay", Card = picked.Rendered } };
        }
        else if (_personPicked)
        {
            _record = _record with { Recipient = new DraftDetails.RecipientInfo { How = "You chose No Person Card" } };
        }

        var composed = input.Context is not null || _record.Conversation?.Status != DraftDetails.ConversationStatus.Found;
        if (_record.Conversation is not null)
            _record = _record with { Conversation = _record.Conversation with { Sent = composed } };

        // An edit input marks the record as an edit, with the spoken instruction and the original
        // text.
        if (input.Edit is { } edit)
            _record = _record with
            {
                Kind = DraftDetails.DetailsKind.Edit,
                Edit = new DraftDetails.EditInfo { Scope = edit.Scope, Instruction = input.Intent, Target = edit.Original },
            };
    }

    private void RecordLineBreaks()
    {
        if (_record is not null) _record = _record with { LineBreaks = LineBreaksSummary() };
    }

    /// <summary>What went out against what the field shows back, one line for both windows.</summary>
    private string? LineBreaksSummary()
    {
        if (_app.Inserter.LastLineBreaks is not { } lb) return null;
        if (lb.Expected <= 0) return "None in this text";
        var rich = lb.Rich ? " (pasted with an HTML copy for the web editor)" : "";
        return lb.Found is not { } found
            ? $"{lb.Expected} sent{rich}; the app's text couldn't be read back to check"
            : $"{found} of {lb.Expected} arrived in the field{rich}";
    }

    private string SpeechSummary() => $"This PC (Whisper, {LocalWhisper.Shared.Engine ?? "?"}), {_app.Speech.Duration:0.0} s";

    /// <summary>
    /// Stores the record with its outcome and clears it, so that any later fact goes through
    /// UpdateLastRecord to the stored record.
    /// </summary>
    private void CommitRecord(string outcome)
    {
        if (_record is not { } record) return;
        record = record with { Outcome = outcome };
        _app.DraftDetails.Record(record, _app.SavesDebugDetails);
        _lastRecordId = record.Id;
        _record = null;
    }

    /// <summary>Later facts, like a manual insert succeeding after the fact, land on the last session.</summary>
    private void UpdateLastRecord(Func<DraftDetails, DraftDetails> change)
    {
        // Does nothing while the debug window is off or before any record was committed.
        if (!_app.ShowsDebugWindow || _lastRecordId is not { } id) return;
        _app.DraftDetails.Update(id, _app.SavesDebugDetails, change);
    }

    /// <summary>Why drafting can't start while signed out; null when signed in.</summary>
    private OverlayMessage? SubscriptionRefusal()
    {
        if (Account.IsSignedIn) return null;
        var signedOut = new DraftError.SignedOut();
        return new OverlayMessage(
            OverlayMessage.MessageKind.Error,
            signedOut.Title,
            signedOut.Detail,
            new OverlayAction.SignIn());
    }

    /// <summary>
    /// Commits the record under the limit's title and switches the overlay to its Limit phase;
    /// nothing here sets a time to hide it.
    /// </summary>
    private void ShowLimit(AccountStore.FreeLimit limit)
    {
        Log.App.Info($"Free cap: {limit.Title}");
        CommitRecord(limit.Title);
        Model.LimitTitle = limit.Title;
        Model.LimitDetail = limit.Detail;
        Model.Message = null;
        Overlay.Show(OverlayPhase.Limit);
    }

    /// <summary>What stops a hotkey from recording at all; null lets the session start.</summary>
    private OverlayMessage? Blocker()
    {
        if (Settings.Values.Paused)
            return new OverlayMessage(
                OverlayMessage.MessageKind.Notice,
                "ZalriRa is paused", null,
                new OverlayAction.Resume());

        // Debug audio skips the microphone permission check and counts as granted.
        var microphone = SpeechCapture.UsesDebugAudio ? SpeechCapture.MicrophoneAccess.Granted : SpeechCapture.Access();
        switch (microphone)
        {
            case SpeechCapture.MicrophoneAccess.Denied:
                // A denied microphone also opens the setup window.
                _app.Windows.ShowSetup();
                return new OverlayMessage(
                    OverlayMessage.MessageKind.Error,
                    "ZalriRa can't hear you",
                    "Turn on “Let desktop apps access your microphone” in Windows Settings → Privacy & security → Microphone.",
                    new OverlayAction.FixPermission(Permission.Microphone));

            case SpeechCapture.MicrophoneAccess.NoDevice:
                return new OverlayMessage(
                    OverlayMessage.MessageKind.Error,
                    "ZalriRa can't hear you",
                    "No microphone is connected. Plug one in, or pick another in Settings → General.",
                    new OverlayAction.OpenSettings(SettingsTab.General));

        }

        return SubscriptionRefusal();
    }

    /// <summary>A soft peak means the hotkey fired but the mic heard the room, not the user.</summary>
    private OverlayMessage NothingHeard(float peak)
    {
        if (peak < ReplyRules.SpeechLevel)
            return new OverlayMessage(
                OverlayMessage.MessageKind.Notice,
                "Didn't hear anything",
                $"Hold {(_editing ? EditHotkeyName : HotkeyName)} while you speak. If you did, check the input in Windows Settings → System → Sound.",
                null);

        return new OverlayMessage(
            OverlayMessage.MessageKind.Notice,
            "Didn't catch that",
            $"Hold {(_editing ? EditHotkeyName : HotkeyName)} and speak again. ZalriRa listens in the language you picked.",
            null);
    }

    /// <summary>
    /// Terminals are checked before password fields, so a terminal never gets the password message.
    /// </summary>
    private static OverlayMessage? Refusal(FocusSnapshot target)
    {
        if (target.IsTerminal)
            return new OverlayMessage(
                OverlayMessage.MessageKind.Notice,
                "ZalriRa doesn't type into terminals",
                "Click into a message field in another app.",
                null);

        if (target.IsSecure)
            return new OverlayMessage(
                OverlayMessage.MessageKind.Notice,
                "That's a password field",
                "Click into the message you're replying to.",
                null);

        return null;
    }

    /// <summary>
    /// Signed-out errors lead to sign-in, limit errors to subscribing, and all other errors to
    /// Retry.
    /// </summary>
    private static OverlayAction ActionFor(DraftError error) => error switch
    {
        DraftError.SignedOut => new OverlayAction.SignIn(),
        DraftError.Limit => new OverlayAction.Subscribe(),
        _ => new OverlayAction.Retry(),
    };

    /// <summary>The debug window was turned on or off.</summary>
    public void DebugWindowSettingChanged() => RefreshListeningDebug();

    /// <summary>While listening with the debug window on, shows who the reply is to,
    /// the thread and the other inputs found so far.</summary>
    private void RefreshListeningDebug()
    {
        if (!_app.ShowsDebugWindow || _phase is not TriggerLogic.Phase.Listening)
        {
            _listeningDebug.Hide();
            return;
        }
        _listeningDebug.Show(DebugPerson, DebugThread, DebugOther);
    }

    private string DebugPerson
    {
        get
        {
            var person = _app.Memory.Person(_personId);
            if (_addressed is not null)
            {
                // The line says whether the reply follows up or writes to the addressed person,
                // with the email when known and the alias the user appears under.
                var message = _addressed.FollowingUp ? $"Follow-up to {_addressed.Name}" : $"Writing to {_addressed.Name}";
                var sender = _addressed.Email is not null ? $" <{_addressed.Email}>" : "";
                var appeared = _addressed.AppearedAs is not null ? $"\nIn this thread you appear as {_addressed.AppearedAs}." : "";
                return person is not null
                    ? $"{message}{sender}\nPerson card: {person.Name}{appeared}"
                    : $"{message}{sender}\nNo person card{appeared}";
            }

            return person is not null ? $"Person card: {person.Name}"
                : _partner ?? "No person";
        }
    }

    private string DebugThread
    {
        get
        {
            // With context switched off, the packed text is still previewed, so the user sees what
            // was left out.
            if (!Model.ContextEnabled)
            {
                var preview = _packedContext?.Text;
                return preview is { Length: > 0 }
                    ? "Context is off, so this thread will not be packed.\n\n" + preview
                    : "Context is off. No thread will be packed.";
            }
            if (_packedContext is not { } packed)
                return _record?.Conversation?.Note is { Length: > 0 } note ? note : "Reading…";
            return PromptBuilder.Origin(packed) + "\n\n" + packed.Text;
        }
    }

    private string DebugOther
    {
        get
        {
            List<string> rows = [];
            if (_target?.AppName is { Length: > 0 } appName) rows.Add("App: " + appName);
            if (_target?.WindowTitle is { Length: > 0 } title) rows.Add("Window: " + title);
            rows.Add("Surface: " + Surfaces.RawValue(_target?.Surface ?? Surface.Other));

            var profile = _app.Style.Profile;
            rows.Add($"I am {profile.ResolvedName}.");
            rows.Add($"Length {StyleTitles.Title(profile.Length)} · Tone {StyleTitles.Title(profile.Tone)} · Formality {StyleTitles.Title(profile.Formality)}");
            // While editing, the text being edited is shown under its scope.
            if (_editRequest is { } edit)
                rows.Add((edit.Scope == EditRequest.EditScope.Selection ? "Selection" : "Whole message") + " being edited:\n" + edit.Original);
            if (_app.Memory.Person(_personId) is { } matched)
                rows.Add(_app.Memory.Card(matched).Rendered);

            return string.Join("\n", rows);
        }
    }

    private static OverlayMessage BrowserAccessQuestion(string appName) => new(
        OverlayMessage.MessageKind.Notice,
        $"Let ZalriRa work with {appName}?",
        $"{appName} only shows its text boxes to helper apps you allow. Click Allow once, and ZalriRa can read the email you're answering, keep your lines and edit your text.",
        new OverlayAction.AllowBrowserAccess());

    /// <summary>
    /// Every message commits the open debug record under its title, so later outcomes go to the
    /// stored record. The browser question stays 20 seconds; a notice stays 2.4 seconds, or 4 with
    /// an action; an error stays 12.
    /// </summary>
    private void Present(OverlayMessage message)
    {
        _listeningDebug.Hide();
        Log.App.Info($"Overlay message: {message.Title}");
        CommitRecord(message.Title);
        Model.Message = message;
        Overlay.Show(OverlayPhase.Message);

        // Leaves time to read the question and click Allow.
        if (message.Action is OverlayAction.AllowBrowserAccess)
        {
            Overlay.Hide(20);
            return;
        }

        Overlay.Hide(message.Kind == OverlayMessage.MessageKind.Notice
            ? (message.Action is null ? 2.4 : 4) : 12);
    }

    private void ClearPendingTimeout()
    {
        _pendingTimeout?.Stop();
        _pendingTimeout = null;
    }

    /// <summary>Listening stops by itself after 30 seconds.</summary>
    private void ArmSpeechCap()
    {
        // Replaces any earlier cap timer. On its tick it finishes only a session that is still
        // listening, so a cap armed for an earlier session does nothing later.
        _speechCap?.Stop();
        _speechCap = new DispatcherTimer { Interval = TimeSpan.FromSeconds(ReplyGuard.MaxSpeechSeconds) };
        _speechCap.Tick += (_, _) =>
        {
            _speechCap?.Stop();
            if (_phase is not TriggerLogic.Phase.Listening) return;
            Log.Speech.Info($"Speech cap reached ({ReplyGuard.MaxSpeechSeconds}s)");
            FinishListening();
        };
        _speechCap.Start();
    }

    private void DisarmSpeechCap()
    {
        _speechCap?.Stop();
        _speechCap = null;
    }

    private void Wire()
    {
        // The overlay's level meter moves only while listening.
        _app.Speech.Level += level =>
        {
            if (_phase is TriggerLogic.Phase.Listening) Model.Level = level;
        };
        // BeginInvoke runs FinishListening on the UI dispatcher, where the phase is read and
        // changed.
        _app.Speech.Interrupted += () =>
            System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(FinishListening));

        _app.Inserter.OnClipboardWrite = (change, restores) => _app.ContextPacker.NoteOwnChange(change, restores);

        // Each learned example is added to the style profile on the UI dispatcher.
        _sentWatcher.OnLearn = text =>
            System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() => _app.Style.AddLearnedExample(text)));

        // Toggling context changes only what Finish sends; the packed context itself is kept.
        Model.OnToggleContext = () =>
        {
            Model.ContextEnabled = !Model.ContextEnabled;
            Overlay.RefreshLayout();
            RefreshListeningDebug();
        };
        Model.OnPickPerson = PickPerson;
        Model.OnAcceptOffer = AcceptOffer;
        Model.OnCancel = Cancel;
        Model.OnInsertPending = InsertPending;
        Model.OnCopyPending = CopyPending;
        Model.OnUndoEdit = UndoEdit;
        Model.OnCopyOriginal = CopyOriginal;
        Model.OnShowDetails = ShowDetails;
        Model.OnAction = action =>
        {
            switch (action)
            {
                case OverlayAction.OpenSettings o:
                    Cancel();
                    _app.Windows.ShowSettings(o.Tab);
                    break;
                case OverlayAction.FixPermission:
                    // Fixing the permission keeps a pending draft and cancels anything else.
                    if (_phase is not TriggerLogic.Phase.Pending) Cancel();
                    _app.Windows.ShowSetup();
                    Permissions.OpenMicrophoneSettings();
                    break;
                case OverlayAction.Retry:
                    Retry();
                    break;
                case OverlayAction.Resume:
                    Settings.Update(s => s.Paused = false);
                    Present(new OverlayMessage(
                        OverlayMessage.MessageKind.Notice,
                        "ZalriRa is back on",
                        $"Hold {HotkeyName} to reply.",
                        null));
                    break;
                case OverlayAction.AllowBrowserAccess:
                    // After allowing, the session is not restarted; the notice asks for the hotkey
                    // again.
                    BrowserAccess.Allow();
                    Present(new OverlayMessage(
                        OverlayMessage.MessageKind.Notice,
                        "Done. Give it two seconds, then hold " + HotkeyName + " again.",
                        null,
                        null));
                    break;
                case OverlayAction.SignIn:
                    Cancel();
                    _app.Windows.ShowSignIn();
                    break;
                case OverlayAction.Subscribe:
                    // The overlay hides before billing opens, and any message from billing is
                    // shown afterwards.
                    Overlay.Hide(0);
                    _ = Subscribe();
                    break;
            }
        };
    }

    /// <summary>
    /// Any message billing leaves after subscribing is shown as a notice.
    /// </summary>
    private async Task Subscribe()
    {
        await _app.Billing.Subscribe(false);
        if (_app.Billing.Message is { } message)
            Present(new OverlayMessage(OverlayMessage.MessageKind.Notice, message, null, null));
    }

    /// <summary>The conversation read from the screen, or why it was skipped.</summary>
    private sealed record ConversationRead(
        ScreenText.Conversation? Conversation = null,
        int? Milliseconds = null,
        DraftDetails.ConversationStatus? Skipped = null,
        string? Note = null);
}
