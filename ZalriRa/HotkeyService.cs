/*
 * Listens to every key on the machine through a low-level keyboard hook on a dedicated STA
 * background thread with its own message loop, and feeds each key to a HotkeyMachine whose
 * decision can inject keys and swallow the original. The machine is only driven from the hook
 * thread: hotkey changes travel through pendingHotkey plus a posted message, and arm delays run on
 * thread-pool timers that post back a message. Machine events are queued to the UI dispatcher. The
 * hook is reinstalled every 30 seconds and after unlock or resume, and Dispose posts WM_QUIT so
 * the loop ends and unhooks.
 */
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Threading;
using Microsoft.Win32;
using ZalriRa.Core;
using ZalriRa.Native;

namespace ZalriRa;

/// <summary>Owns the hook thread and applies events to the UI.</summary>
internal sealed class HotkeyService : IDisposable
{
    private readonly Dispatcher _ui;

    public event Action<HotkeyEvent>? Event;
    public string? RegistrationError { get; private set; }
    public string? EditRegistrationError { get; private set; }
    public Hotkey Hotkey { get; private set; } = Hotkey.Default;

    public HotkeyService(Dispatcher ui)
    {
        _ui = ui;
        // The machine emits on the hook thread; BeginInvoke queues the event to the UI without
        // making the hook callback wait for it.
        machine.Emitted += e => _ui.BeginInvoke(() => Event?.Invoke(e));
        // Arming waits on a timer, never on the hook thread; when it elapses it is
        // reported back to the hook thread as a message.
        machine.ScheduleArm += (delay, press) =>
        {
            // Declared before assignment so the callback can remove and dispose its own timer;
            // keeping it in the list holds it reachable and lets Dispose cancel arms still
            // pending.
            Timer? t = null;
            t = new Timer(_ =>
            {
                // The press value travels as wParam and comes back to ArmElapsed as a ulong.
                PostThreadMessage(_threadId, WmArm, (nint)press, 0);
                lock (timers)
                    timers.Remove(t!);
                t!.Dispose();
            }, null, TimeSpan.FromSeconds(delay), Timeout.InfiniteTimeSpan);
            lock (timers)
                timers.Add(t);
        };
    }

    private Thread? thread;
    /// <summary>
    /// Written by Run on the hook thread; zero until then, which Dispose checks before posting.
    /// </summary>
    private uint _threadId;
    private nint _hook;
    private readonly HotkeyMachine machine = new();
    /// <summary>
    /// Set once the hook is installed and the first hotkey applied; Start waits on it for at most 5
    /// seconds.
    /// </summary>
    private readonly ManualResetEventSlim ready = new();
    private readonly List<Timer> timers = [];

    // Keeps the hook delegate alive so the GC can't collect it out from under us.
    private Win32.HookProc? _proc;

    /// <summary>
    /// Thread messages in the WM_APP range, so they can't clash with system messages; 0x0012 is
    /// WM_QUIT, which makes GetMessage return 0.
    /// </summary>
    private const uint WmArm = 0x8001;
    private const uint WmSetHotkey = 0x8002;
    private const uint WmRehook = 0x8003;
    private const uint WmQuit = 0x0012;

    private const int TestHotkeyId = 21569;

    public bool SetHotkey(Hotkey hotkey)
    {
        // Cleared on every call so a message from an earlier attempt doesn't linger after a
        // successful save.
        RegistrationError = null;
        EditRegistrationError = null;
        KeyCombo? combo = hotkey.Combo;
        if (combo is not null)
        {
            // Only hotkeys with a combo are probed; a null combo skips both checks and is always
            // accepted.
            if (!Available(combo))
            {
                RegistrationError = $"{combo.DisplayString} is already used by another app. Pick a different shortcut.";
                return false;
            }
            // Edit mode is a bonus shortcut; losing it to another app must not make the
            // dictation hotkey look unsaved.
            if (combo.EditCombo is { } editCombo && !Available(editCombo))
                EditRegistrationError = $"{editCombo.DisplayString} is used by another app, so edit mode has no shortcut. Pick a different one to get it back.";
        }

        // Hotkey changes at once on the calling thread, while the machine's copy changes only on
        // the hook thread; if the loop hasn't started yet, Run applies pendingHotkey itself.
        Hotkey = hotkey;
        pendingHotkey = hotkey;
        PostThreadMessage(_threadId, WmSetHotkey, 0, 0);
        return true;
    }

    /// <summary>Re-checks the edit-mode shortcut without losing the dictation hotkey — another
    /// app may have released the chord since it was taken.</summary>
    public void RefreshEditKey() => SetHotkey(Hotkey);

    /// <summary>Briefly registers the combo as a system hotkey and releases it again. A combo
    /// another app already holds can't be registered, so saving it is refused.</summary>
    private static bool Available(KeyCombo combo)
    {
        // Each Mods flag maps to its Win32 bit, so Ctrl+Shift gives MOD_NOREPEAT | MOD_CONTROL |
        // MOD_SHIFT.
        uint modifiers = Win32.MOD_NOREPEAT;
        if (combo.Modifiers.HasFlag(Mods.Ctrl)) modifiers |= Win32.MOD_CONTROL;
        if (combo.Modifiers.HasFlag(Mods.Shift)) modifiers |= Win32.MOD_SHIFT;
        if (combo.Modifiers.HasFlag(Mods.Alt)) modifiers |= Win32.MOD_ALT;
        if (combo.Modifiers.HasFlag(Mods.Win)) modifiers |= Win32.MOD_WIN;

        // Any registration failure counts as the combo being taken.
        if (!Win32.RegisterHotKey(0, TestHotkeyId, modifiers, (uint)combo.KeyCode))
            return false;
        // Released right away so the probe itself never holds the chord.
        Win32.UnregisterHotKey(0, TestHotkeyId);
        return true;
    }

    [DllImport("user32.dll")] private static extern int GetMessage(out Msg msg, nint hwnd, uint min, uint max);
    [DllImport("user32.dll")] private static extern bool PeekMessage(out Msg msg, nint hwnd, uint min, uint max, uint remove);
    [DllImport("user32.dll")] private static extern bool TranslateMessage(ref Msg msg);
    [DllImport("user32.dll")] private static extern nint DispatchMessage(ref Msg msg);
    [DllImport("user32.dll")] private static extern bool PostThreadMessage(uint thread, uint msg, nint wParam, nint lParam);
    [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();

    /// <summary>
    /// Field order matches the Win32 MSG layout that GetMessage fills.
    /// </summary>
    private struct Msg
    {
        public nint hwnd;
        public uint message;
        public nint wParam;
        public nint lParam;
        public uint time;
        public Win32.Point pt;
    }

    public void Start(Hotkey hotkey)
    {
        Hotkey = hotkey;
        pendingHotkey = hotkey;
        thread = new Thread(Run) { IsBackground = true, Name = "ZalriRa hotkey", Priority = ThreadPriority.AboveNormal };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // The wait is bounded; if it times out, Start goes on and the log line below may report
        // the hook as failed.
        ready.Wait(TimeSpan.FromSeconds(5));

        // Windows silently drops low-level hooks whose thread stalls too long, and the
        // keyboard just stops reporting. Reinstall every 30 seconds, and also after session
        // switches and power resume.
        rehookTimer = new Timer(_ => Rehook(), null, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30));
        SystemEvents.SessionSwitch += OnSessionSwitch;
        SystemEvents.PowerModeChanged += OnPowerModeChanged;

        Log.Hotkey.Info($"Hotkey service started: {hotkey.DisplayName}, hook {(_hook != 0 ? "on" : "failed")}");
    }

    /// <summary>Unhooks and rehooks on the hook thread.</summary>
    private void Rehook() =>
        PostThreadMessage(_threadId, WmRehook, 0, 0);

    private void OnSessionSwitch(object? sender, SessionSwitchEventArgs e)
    {
        // Only unlock and reconnect trigger a rehook; locking or disconnecting does not.
        if (e.Reason is SessionSwitchReason.SessionUnlock
            or SessionSwitchReason.ConsoleConnect or SessionSwitchReason.RemoteConnect)
            Rehook();
    }

    private void OnPowerModeChanged(object? sender, PowerModeChangedEventArgs e)
    {
        if (e.Mode == PowerModes.Resume)
            Rehook();
    }

    private Timer? rehookTimer;
    private Hotkey? pendingHotkey;

    private void Run()
    {
        _threadId = GetCurrentThreadId();
        // PostThreadMessage fails for a thread that has no queue yet, so the queue is forced into
        // existence before anything can post here.
        PeekMessage(out _, 0, 0, 0, 0); // create the thread's message queue
        _proc = Hook;
        // Thread id 0 with this module's handle installs a global hook, and its callbacks arrive
        // on this thread through the loop below.
        _hook = Win32.SetWindowsHookEx(Win32.WH_KEYBOARD_LL, _proc, Win32.GetModuleHandle(null), 0);
        ApplyPendingHotkey();
        ready.Set();

        // GetMessage returns 0 on WM_QUIT and -1 on error; the > 0 test ends the loop in both
        // cases.
        while (GetMessage(out Msg msg, 0, 0, 0) > 0)
        {
            switch (msg.message)
            {
                case WmArm:
                    machine.ArmElapsed((ulong)msg.wParam);
                    break;
                case WmSetHotkey:
                    ApplyPendingHotkey();
                    break;
                case WmRehook:
                    // The new hook goes in before the old one comes out, so keys are never
                    // unhooked in between; if installing fails, the old hook stays.
                    var fresh = Win32.SetWindowsHookEx(Win32.WH_KEYBOARD_LL, _proc!, Win32.GetModuleHandle(null), 0);
                    if (fresh != 0)
                    {
                        if (_hook != 0) Win32.UnhookWindowsHookEx(_hook);
                        _hook = fresh;
                    }
                    else
                        Log.Hotkey.Error($"Couldn't reinstall the keyboard hook ({Marshal.GetLastWin32Error()})");
                    break;
                default:
                    TranslateMessage(ref msg);
                    DispatchMessage(ref msg);
                    break;
            }
        }
        if (_hook != 0) Win32.UnhookWindowsHookEx(_hook);
        _hook = 0;
    }

    private void ApplyPendingHotkey()
    {
        // Taking and clearing the field in one step means several queued WmSetHotkey messages
        // apply the latest hotkey only once, and a hotkey saved meanwhile is never cleared unapplied.
        if (Interlocked.Exchange(ref pendingHotkey, null) is { } h)
        {
            machine.SetHotkey(h);
        }
    }

    private nint Hook(int code, nint wParam, nint lParam)
    {
        // Windows requires negative codes to be passed on untouched.
        if (code < 0)
            return Win32.CallNextHookEx(_hook, code, wParam, lParam);

        var data = Marshal.PtrToStructure<Win32.KbdLlHook>(lParam);
        // With the switch off, any injected key counts as injected; with it on, only keys tagged
        // with OwnInputTag do, and other injected keys are handled like physical ones.
        bool injected = (data.flags & Win32.LLKHF_INJECTED) != 0
                        && (!AcceptInjected || data.dwExtraInfo == Win32.OwnInputTag);
        bool extended = (data.flags & Win32.LLKHF_EXTENDED) != 0;
        bool isUp = (data.flags & Win32.LLKHF_UP) != 0;

        // A physical press of the hotkey's modifier key resyncs the latched keys with the
        // keyboard state, healing key-ups that were lost.
        if (!injected && !isUp
            && Hotkey.ModifierKey is { } modifier && (int)data.vkCode == HotkeyNames.VirtualKey(modifier))
            machine.ForgetReleasedKeys(Win32.IsDown);

        HookDecision decision;
        try
        {
            // The hook time is in milliseconds and the machine takes seconds, so 1500 becomes 1.5.
            decision = machine.Handle(new KeyInput(
                (int)data.vkCode, (int)data.scanCode, isUp, injected, extended, data.time / 1000.0));
        }
        catch (Exception e)
        {
            // An unhandled exception would swallow the key and leave the hook running in a
            // broken state for everything on the machine. Fail open instead.
            Log.Hotkey.Error($"Key handling failed: {e.Message}");
            return Win32.CallNextHookEx(_hook, code, wParam, lParam);
        }

        if (decision.Inject.Count > 0)
            Win32.Send([.. decision.Inject.Select(k => Win32.Key(k.Vk, k.Up, k.Extended))]);

        // A nonzero return blocks the key from every other app; otherwise it continues down the
        // hook chain.
        if (decision.Swallow) return 1;
        return Win32.CallNextHookEx(_hook, code, wParam, lParam);
    }

    /// <summary>
    /// Read once, when the type is initialised.
    /// </summary>
    private static readonly bool AcceptInjected = Build.Switch("ZALRIRA_ACCEPT_INJECTED") == "1";

    public void Dispose()
    {
        // The rehook timer and system events go first so no new rehook is posted while the hook
        // thread shuts down; the thread itself unhooks after WM_QUIT.
        rehookTimer?.Dispose();
        SystemEvents.SessionSwitch -= OnSessionSwitch;
        SystemEvents.PowerModeChanged -= OnPowerModeChanged;
        if (_threadId != 0) PostThreadMessage(_threadId, WmQuit, 0, 0);
        lock (timers)
        {
            foreach (var t in timers) t.Dispose();
            timers.Clear();
        }
    }
}
