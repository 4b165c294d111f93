/*
 * Turns the hook's raw key-downs and key-ups into press events for a push-to-talk hotkey, and
 * tells the hook, key by key, whether to swallow it and what to inject. Handle folds left and
 * right keys into distinct virtual keys and keeps the set of held keys. For a modifier-only
 * hotkey, modifier changes go through Changed, which re-derives whether the hotkey key is down and
 * whether the press is plain, edit or chord; combo hotkeys are matched in HandleComboKey instead.
 * BeginPress, MarkEdit, MarkChord and EndPress carry one press through its life, raising Emitted
 * and ScheduleArm, and the app must pass each ScheduleArm id back to ArmElapsed before a
 * modifier-only press reaches HoldBegan. Win and Alt keys held in a live press are masked: their
 * key-up is swallowed and replayed after a tap of an unassigned key.
 */
namespace ZalriRa.Core;

/// <summary>
/// A raw keyboard event from the keyboard hook.
/// </summary>
/// <param name="Vk">The virtual-key code.</param>
/// <param name="ScanCode">The hardware scan code; it tells right Shift apart and flags AltGr's Ctrl.</param>
/// <param name="Up">True for key-up, false for key-down.</param>
/// <param name="Injected">True when a program synthesized the key rather than a real key press.</param>
/// <param name="Extended">True for the right-hand keys: right Ctrl, right Alt and the Windows keys.</param>
/// <param name="Time">Seconds when the key landed.</param>
public readonly record struct KeyInput(int Vk, int ScanCode, bool Up, bool Injected, bool Extended, double Time);

/// <summary>One key stroke to inject.</summary>
public readonly record struct KeyOutput(int Vk, bool Up, bool Extended);

/// <summary>
/// What the keyboard hook should do with the key that triggered it: whether to swallow it and
/// which keystrokes to inject.
/// </summary>
public sealed record HookDecision(bool Swallow, IReadOnlyList<KeyOutput> Inject)
{
    /// <summary>Swallow nothing and inject nothing; the key reaches the focused app untouched.</summary>
    public static readonly HookDecision Pass = new(false, Array.Empty<KeyOutput>());
}

/// <summary>
/// Recognizes the dictation hotkey among keys the keyboard hook forwards, in pure logic with no
/// timers and no system calls. The app owns the timer: whenever ScheduleArm is raised and its
/// delay has elapsed, it calls ArmElapsed.
///
/// Two hotkey kinds are recognized. A modifier-only hotkey is a modifier held on its own; any
/// other modifier or key puts the press out of play as a chord. A combo hotkey is a key struck
/// while exactly its modifiers are held, or exactly the modifiers of its edit form.
///
/// Keyboard auto-repeat is forwarded by the hook while a key is held, so repeats are ignored.
/// </summary>
public sealed class HotkeyMachine
{
    // An unassigned virtual key, tapped before a masked modifier's key-up.
    private const int UnassignedVk = 0xE8;

    /// <summary>
    /// How long the hotkey must be held before recording starts.
    /// </summary>
    public double ArmDelay { get; set; } = 0.18;

    /// <summary>
    /// How long the hotkey must be held before recording starts on an edit press.
    /// </summary>
    public double EditArmDelay { get; set; } = 0.30;

    /// <summary>
    /// Fires for every hotkey event the machine recognizes.
    /// </summary>
    public event Action<HotkeyEvent>? Emitted;

    /// <summary>
    /// Ask the app to call ArmElapsed with the press id after the given delay.
    /// </summary>
    public event Action<double, ulong>? ScheduleArm;

    /// <summary>
    /// Changed only through SetHotkey, which also drops any press in progress but keeps the held
    /// and masked key sets.
    /// </summary>
    public Hotkey Hotkey { get; private set; } = Hotkey.Default;

    /// <summary>
    /// True only for a right Alt hotkey whose resolved edit key is Beside; then Changed counts
    /// right Win held without left Win, and the menu key, as edit keys rather than chord keys, and
    /// Handle routes the menu key to HandleMenuKey.
    /// </summary>
    private bool BesideIsEdit =>
        Hotkey.ModifierKey == ModifierKey.RightAlt &&
        HotkeyNames.Resolved(ModifierKey.RightAlt) == EditKey.Beside;

    public void SetHotkey(Hotkey hotkey)
    {
        Hotkey = hotkey;
        // Resetting the press clears _armedFor, so an ArmElapsed still pending for the old
        // hotkey's press returns without effect.
        ResetPress();
    }

    /// <summary>
    /// Right Alt (AltGr) arrives together with a left Ctrl key-down flagged in its scan code; that
    /// Ctrl is not a real key press.
    /// </summary>
    public static bool IsAltGrCtrl(KeyInput key) => key.Vk == Vk.VK_LCONTROL && (key.ScanCode & 0x200) != 0;

    // ---- keyboard thread ----

    private readonly HashSet<int> _held = new();
    /// <summary>
    /// Win and Alt keys whose next key-up Handle swallows and replays after a tap of UnassignedVk.
    /// An entry leaves on that key-up, when MarkChord clears the set, or when the key is no longer
    /// held.
    /// </summary>
    private readonly HashSet<int> _masked = new();

    // Current press.
    private ulong _pressId;
    /// <summary>
    /// Whether the hotkey is down. Only BeginPress bumps _pressId, so the id of an earlier press
    /// never matches again.
    /// </summary>
    private bool _isDown;
    /// <summary>
    /// Time of the key that began the press; used for the Up duration and for the shortened edit
    /// arm delay.
    /// </summary>
    private double _pressStart;
    private bool _pressIsChord;      // this press does nothing
    private bool _pressIsEdit;       // the press is an edit press
    private bool _holdSent;          // .HoldBegan has been sent for this press
    private ulong _armedFor;         // non-zero: ScheduleArm was asked for this id, not yet elapsed
    private int? _comboKey;          // combo press: its main key, once struck
    private bool _menuKeyUsed;       // Beside-Edit press: the menu key was used with it

    /// <summary>
    /// Handles one key from the hook. Injected keys and AltGr's Ctrl pass untouched and never
    /// begin, continue or end a press.
    /// </summary>
    public HookDecision Handle(KeyInput key)
    {
        // Keys flagged Injected never touch _held. Strokes from a decision's Inject list that the
        // hook reports as injected therefore cannot begin a press or re-enter the masking path.
        if (key.Injected || IsAltGrCtrl(key))
        {
            return HookDecision.Pass;
        }

        var k = Normalize(key);

        // Modifier keys set the state of a modifier-only hotkey; left and right are different
        // keys.
        if (Vk.IsModifier(k))
        {
            if (key.Up)
            {
                _held.Remove(k);
                // Changed runs before the mask check, so the press ends with this key-up's time
                // even when the key-up itself is swallowed below.
                var state = Changed(key.Time);
                // The swallowed key-up is replayed last in the Inject list, after the unassigned
                // key's down and up. The focused app thus sees another key between the modifier's
                // down and up.
                if (_masked.Remove(k))
                {
                    // A masked modifier: tap an unassigned key before its key-up, so the release
                    // is not taken as a lone tap of the modifier.
                    return new HookDecision(
                        true,
                        new[]
                        {
                            new KeyOutput(UnassignedVk, false, false),
                            new KeyOutput(UnassignedVk, true, false),
                            new KeyOutput(k, true, IsExtended(k)),
                        });
                }
                return state;
            }

            // HashSet.Add returns false for a key already held, which is how auto-repeat key-downs
            // are told apart; they neither mask nor call Changed.
            var isRepeat = !_held.Add(k);
            // A Win or Alt pressed during a live press gets masked at its key-up.
            if (!isRepeat && _isDown && !_pressIsChord && IsMaskable(k))
            {
                _masked.Add(k);
            }
            if (!isRepeat)
            {
                Changed(key.Time);
            }
            return HookDecision.Pass;
        }

        // With a combo hotkey every non-modifier key goes to HandleComboKey, so the menu-key and
        // chord rules below apply only to modifier-only hotkeys.
        if (Hotkey.Combo is { } combo)
        {
            return HandleComboKey(combo, k, key);
        }

        // Beside Edit, the menu key takes part in the press.
        if (k == Vk.VK_APPS && BesideIsEdit)
        {
            return HandleMenuKey(key);
        }

        if (!key.Up)
        {
            // Escape is reported on every key-down, repeats included, whether or not a press is
            // live; during a live press it still reaches the chord check below.
            if (k == Vk.VK_ESCAPE)
            {
                Emitted?.Invoke(new HotkeyEvent.Escape());
            }

            // Any other key struck during a press, except a toggle key, makes it a chord.
            if (_isDown && !_pressIsChord && !Vk.IsToggle(k))
            {
                // There is no repeat check here, so auto-repeat of a key held since before the
                // press also turns the press into a chord.
                MarkChord();
            }
        }

        return HookDecision.Pass;
    }

    // Beside-Edit press: the menu key struck during a live press is swallowed and makes the
    // press an edit press; its key-up is swallowed as well.
    private HookDecision HandleMenuKey(KeyInput key)
    {
        if (!key.Up)
        {
            // first is false for auto-repeat, so Changed runs once per physical press of the menu
            // key; repeats are still swallowed while the key counts.
            var first = _held.Add(Vk.VK_APPS);
            if (_isDown && !_pressIsChord)
            {
                // Changed then finds VK_APPS in _held and, because BesideIsEdit holds on this
                // path, marks the press as an edit press.
                _menuKeyUsed = true;
                if (first)
                {
                    Changed(key.Time);
                }
                return new HookDecision(true, Array.Empty<KeyOutput>());
            }
            // Outside a live, non-chord press the menu key passes and keeps its ordinary use.
            return HookDecision.Pass;
        }

        _held.Remove(Vk.VK_APPS);
        // A key-up is swallowed only when the key counted in a press, either here or because it
        // was held when BeginPress ran. Changed then re-derives the state, which never removes the
        // edit mark.
        if (_menuKeyUsed)
        {
            _menuKeyUsed = false;
            Changed(key.Time);
            return new HookDecision(true, Array.Empty<KeyOutput>());
        }
        return HookDecision.Pass;
    }

    // One key of a combo hotkey. Its key-down begins a press when exactly the combo's modifiers
    // are held, its key-up ends it, and both are swallowed.
    private HookDecision HandleComboKey(KeyCombo combo, int vk, KeyInput key)
    {
        if (!key.Up && vk == Vk.VK_ESCAPE)
        {
            Emitted?.Invoke(new HotkeyEvent.Escape());
        }

        // Once struck, the combo key's repeats and its key-up are all swallowed; the key-up ends
        // the press if one is down.
        if (_comboKey == vk)
        {
            if (key.Up)
            {
                _comboKey = null;
                if (_isDown)
                {
                    EndPress(key.Time);
                }
            }
            return new HookDecision(true, Array.Empty<KeyOutput>());
        }

        if (key.Up || vk != combo.KeyCode)
        {
            return HookDecision.Pass;
        }

        // Left and right keys fold into one flag, and the match is exact. For Ctrl+Shift+Space,
        // holding Ctrl, Shift and Alt gives Ctrl|Shift|Alt, which fails the test, so the key
        // passes.
        var mods = CurrentMods();
        // The modifiers of the combo's edit form begin an edit press.
        var edit = combo.EditCombo is { } editCombo && mods == editCombo.Modifiers;
        if (mods != combo.Modifiers && !edit)
        {
            return HookDecision.Pass;
        }

        _comboKey = vk;
        // A press already down is kept as it is; the key is still claimed and swallowed.
        if (!_isDown)
        {
            BeginPress(key.Time, false, edit);
        }
        // Win or Alt keys held now are masked, so releasing them after the combo is not taken as a
        // lone tap.
        foreach (var held in _held.Where(IsMaskable))
        {
            _masked.Add(held);
        }
        return new HookDecision(true, Array.Empty<KeyOutput>());
    }

    /// <summary>Delay after the hotkey goes down has elapsed; arms the press if it is still down
    /// and the press is still the same. Called by the app after a ScheduleArm request.</summary>
    public void ArmElapsed(ulong press)
    {
        // Each guard drops a stale callback: the arm was cleared by a chord, by HoldBegan or by
        // the end of the press, the hotkey was released, or a newer press began.
        if (press != _armedFor || !_isDown || _pressId != press || _pressIsChord)
        {
            return;
        }

        SendHoldBegan();
    }

    /// <summary>
    /// Re-derives the press state of a modifier-only hotkey from the keys held. Always returns
    /// HookDecision.Pass.
    /// </summary>
    private HookDecision Changed(double time)
    {
        if (Hotkey.ModifierKey is not { } keyMod)
        {
            return HookDecision.Pass;
        }

        // down tracks the hotkey's own key, and others gathers every other held modifier as flags.
        // A held modifier whose flag is the edit flag makes edit true; any other modifier flag
        // makes chord true.
        var down = _held.Contains(HotkeyNames.VirtualKey(keyMod));
        var flag = HotkeyNames.Flag(HotkeyNames.Resolved(keyMod));
        var others = OtherModifiers(keyMod);
        var chord = (others & ~flag) != 0;             // a modifier other than the edit one
        var edit = others.HasFlag(flag);               // the edit one

        if (BesideIsEdit)
        {
            // Beside Edit, the right Win held without the left Win is no chord and makes the
            // press an edit press, as does the menu key.
            var alone = _held.Contains(Vk.VK_RWIN) && !_held.Contains(Vk.VK_LWIN);
            // Under BesideIsEdit, Mods.Win leaves the chord test only while right Win is held
            // without left Win.
            chord = (others & ~flag & ~(alone ? Mods.Win : Mods.None)) != 0;
            edit = edit || alone || _held.Contains(Vk.VK_APPS);
        }

        // Three transitions: the hotkey key goes down, it goes up, or it stays down while other
        // modifiers change. In the last case chord wins over edit, and neither mark is taken back
        // before EndPress.
        if (down && !_isDown)
        {
            BeginPress(time, chord, edit);
            if (!_pressIsChord && IsMaskable(HotkeyNames.VirtualKey(keyMod)))
            {
                _masked.Add(HotkeyNames.VirtualKey(keyMod));
            }
        }
        else if (!down && _isDown)
        {
            EndPress(time);
        }
        else if (down && _isDown && !_pressIsChord)
        {
            if (chord)
            {
                MarkChord();
            }
            else if (edit && !_pressIsEdit)
            {
                MarkEdit(time);
            }
        }

        return HookDecision.Pass;
    }

    /// <summary>
    /// Like CurrentMods but leaves out the hotkey's own key. A key of the same kind on the other
    /// side still counts, so for a right Alt hotkey a held left Alt sets Mods.Alt.
    /// </summary>
    private Mods OtherModifiers(ModifierKey key)
    {
        var mods = Mods.None;
        foreach (var h in _held)
        {
            if (h != HotkeyNames.VirtualKey(key))
            {
                mods |= h switch
                {
                    Vk.VK_LWIN or Vk.VK_RWIN => Mods.Win,
                    Vk.VK_LCONTROL or Vk.VK_RCONTROL => Mods.Ctrl,
                    Vk.VK_LMENU or Vk.VK_RMENU => Mods.Alt,
                    Vk.VK_LSHIFT or Vk.VK_RSHIFT => Mods.Shift,
                    _ => Mods.None,
                };
            }
        }
        return mods;
    }

    /// <summary>
    /// Every held modifier, left and right alike.
    /// </summary>
    private Mods CurrentMods()
    {
        var mods = Mods.None;
        foreach (var h in _held)
        {
            // Keys that are not modifiers, VK_APPS among them, add nothing.
            mods |= h switch
            {
                Vk.VK_LWIN or Vk.VK_RWIN => Mods.Win,
                Vk.VK_LCONTROL or Vk.VK_RCONTROL => Mods.Ctrl,
                Vk.VK_LMENU or Vk.VK_RMENU => Mods.Alt,
                Vk.VK_LSHIFT or Vk.VK_RSHIFT => Mods.Shift,
                _ => Mods.None,
            };
        }
        return mods;
    }

    // ---- helpers ----

    private void BeginPress(double time, bool chord, bool edit)
    {
        Log.Hotkey.Info($"Key down: edit {Bool(edit)}, chord {Bool(chord)}");
        _isDown = true;
        // Every press gets a fresh id, chord presses included, so ArmElapsed ignores callbacks
        // scheduled for an earlier press.
        _pressId++;
        _pressStart = time;
        _pressIsChord = chord;
        _pressIsEdit = edit;
        _holdSent = false;
        _armedFor = 0;

        // A chord press emits no Down and is never armed; EndPress ends it silently.
        if (chord)
        {
            return; // a chord press does nothing
        }

        Emitted?.Invoke(new HotkeyEvent.Down(_pressId));

        // When Hotkey.IsModifierOnly is false, HoldBegan follows Down at once, with no arm delay.
        if (!Hotkey.IsModifierOnly)
        {
            SendHoldBegan();
            return;
        }

        // Every Win or Alt already held gets masked at its key-up.
        foreach (var held in _held.Where(IsMaskable))
        {
            _masked.Add(held);
        }

        // A menu key held before the press began is marked used, so HandleMenuKey swallows its
        // later key-up.
        if (_held.Contains(Vk.VK_APPS))
        {
            _menuKeyUsed = true;
        }
        // With the default delays, an edit press waits 0.30 s and a plain one 0.18 s before
        // ArmElapsed can start recording.
        Arm(edit ? EditArmDelay : ArmDelay);
    }

    private void Arm(double delay)
    {
        // ArmElapsed accepts a callback only while _armedFor still equals its id.
        _armedFor = _pressId;
        ScheduleArm?.Invoke(delay, _pressId);
    }

    private void SendHoldBegan()
    {
        _holdSent = true;
        // Clearing _armedFor makes any other callback pending for this press return, so HoldBegan
        // is sent at most once per press.
        _armedFor = 0;
        Emitted?.Invoke(new HotkeyEvent.HoldBegan(_pressId, _pressIsEdit));
    }

    private void EndPress(double time)
    {
        _isDown = false;
        _armedFor = 0;
        // isEdit is captured before the field is cleared, so Up reports the mark of the press that
        // just ended.
        var isEdit = _pressIsEdit;
        _pressIsEdit = false;

        // A chord press already sent Interrupted when it became a chord, so it ends without Up.
        if (_pressIsChord)
        {
            _pressIsChord = false;
            return;
        }

        // The duration is clamped at zero: a press from 1.00 to 1.45 reports 0.45, and a key-up
        // stamped before the start reports 0.
        Emitted?.Invoke(new HotkeyEvent.Up(_pressId, Math.Max(0, time - _pressStart), isEdit));
    }

    private void MarkEdit(double time)
    {
        // Logs whole milliseconds: an edit key joining 0.25 s in logs 250 ms.
        Log.Hotkey.Info($"Edit key joined after {(int)((time - _pressStart) * 1000)} ms");
        _pressIsEdit = true;
        if (_holdSent)
        {
            // Already recording: report the edit request for this press.
            Emitted?.Invoke(new HotkeyEvent.EditRequested(_pressId));
            return;
        }
        // Re-arms on the same press id for what is left of EditArmDelay, but never less than 0.12
        // s. Joining 0.10 s in gives 0.30 - 0.10 = 0.20 s; joining 0.25 s in gives 0.12 s.
        Arm(Math.Max(EditArmDelay - (time - _pressStart), 0.12));
    }

    private void MarkChord()
    {
        _pressIsChord = true;
        _armedFor = 0;
        // With the mask cleared, the key-ups of the chord's Win and Alt keys pass unchanged.
        // Setting _armedFor to 0 stops a pending arm.
        _masked.Clear();
        Emitted?.Invoke(new HotkeyEvent.Interrupted(_pressId));
    }

    private void ResetPress()
    {
        // _pressId is kept and no event is raised, so a dropped press gets neither Up nor
        // Interrupted.
        _isDown = false;
        _pressIsChord = false;
        _pressIsEdit = false;
        _holdSent = false;
        _armedFor = 0;
        _comboKey = null;
        _menuKeyUsed = false;
    }

    /// <summary>
    /// Drop every tracked key that is no longer physically down, for keys whose key-up the hook
    /// never forwarded.
    /// </summary>
    public void ForgetReleasedKeys(Func<int, bool> isDown)
    {
        // isDown is asked once per tracked key. Only the key sets change; the press state is
        // re-derived at the next Changed.
        _held.RemoveWhere(vk => !isDown(vk));
        // A masked key stays masked only while it is still held.
        _masked.RemoveWhere(vk => !_held.Contains(vk));
    }

    /// <summary>
    /// Drop the press and every tracked key.
    /// </summary>
    public void ResetKeys()
    {
        // Both sets are cleared along with the press, so the next key-down starts with nothing
        // held.
        _held.Clear();
        _masked.Clear();
        ResetPress();
    }

    /// <summary>
    /// The Win and Alt keys, whose release gets masked when they took part in a press.
    /// </summary>
    private static bool IsMaskable(int vk) => vk is Vk.VK_LWIN or Vk.VK_RWIN or Vk.VK_LMENU or Vk.VK_RMENU;

    /// <summary>
    /// The keys injected with the extended flag: both Win keys, right Ctrl and right Alt.
    /// </summary>
    private static bool IsExtended(int vk) => vk is Vk.VK_LWIN or Vk.VK_RWIN or Vk.VK_RCONTROL or Vk.VK_RMENU;

    /// <summary>
    /// Windows reports Shift with the scan code of the left or right key, Ctrl and Alt with an
    /// extended flag; this turns them into the left or right virtual key.
    /// </summary>
    private static int Normalize(KeyInput key) => key.Vk switch
    {
        Vk.VK_SHIFT => key.ScanCode == 0x36 ? Vk.VK_RSHIFT : Vk.VK_LSHIFT,
        Vk.VK_CONTROL => key.Extended ? Vk.VK_RCONTROL : Vk.VK_LCONTROL,
        Vk.VK_MENU => key.Extended ? Vk.VK_RMENU : Vk.VK_LMENU,
        _ => key.Vk,
    };

    /// <summary>
    /// Lowercase text for the log, unlike bool.ToString, which gives True or False.
    /// </summary>
    private static string Bool(bool value) => value ? "true" : "false";
}
