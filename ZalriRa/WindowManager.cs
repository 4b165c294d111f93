/*
 * Opens each app window on demand and keeps at most one of each kind in a field, handing back the
 * open one instead of building another. Most entry points first call RequireAccount, which opens
 * the first-run guide as the sign-in path and stops the call when no one is signed in. Reuse hooks
 * each new window's Closed event to clear its field, so the next request builds a fresh window.
 * The guide and the how-to popups manage their own fields instead.
 */
using System;
using System.Windows;
using static ZalriRa.Native.Win32;
namespace ZalriRa;
/// <summary>Creates ZalriRa windows on demand and brings the existing one forward.</summary>
internal sealed class WindowManager
{
    private readonly AppModel _app;
    private OnboardingWindow? _guide;
    private SetupWindow? _setup;
    private SettingsWindow? _settings;
    private MemoryWindow? _memory;
    private DebugWindow? _debug;
    private DiagnosticsWindow? _diagnostics;
    private HowToWindow? _howTo;
    public WindowManager(AppModel app) => _app = app;
    /// <summary>Whether the person signed in can use ZalriRa; opens their account window if not.</summary>
    private bool RequireAccount()
    {
        if (_app.Account.IsSignedIn) return true;
        ShowSignIn();
        return false;
    }
    /// <summary>Close every window tied to a signed-in person, ahead of signing them out.</summary>
    public void CloseAccountWindows()
    {
        Window?[] open = { _settings, _memory, _debug, _diagnostics, _howTo, _setup };
        foreach (Window? window in open) window?.Close();
    }
    public void ShowDiagnostics()
    {
        if (!RequireAccount()) return;
        _diagnostics = Reuse(_diagnostics, () => new DiagnosticsWindow(_app), _ => _diagnostics = null);
        _diagnostics.Present();
    }
    public void ShowMemory()
    {
        if (!RequireAccount()) return;
        _memory = Reuse(_memory, () => new MemoryWindow(_app.Memory), _ => _memory = null);
        _memory.Present();
    }
    /// <summary>The pipeline's captured data; developer tooling only, so it is not reachable in a release build.</summary>
    public void ShowDraftDetails()
    {
        // Build.IsDeveloper is tested first, so in other builds the call returns without opening
        // the sign-in guide either.
        if (!Build.IsDeveloper || !RequireAccount()) return;
        _debug = Reuse(_debug, () => new DebugWindow(_app), _ => _debug = null);
        _debug.Present();
    }
    /// <summary>Concepts shown as findable screens rather than in the notifications strip.</summary>
    public void ShowGuide()
    {
        if (RequireAccount()) ShowHowToPopups();
    }
    /// <summary>A quick introduction built from small popups.</summary>
    public void ShowHowToPopups()
    {
        // Unlike Reuse, an open how-to is closed and replaced on every call, so each call shows a
        // newly built window.
        _howTo?.Close();
        _howTo = new HowToWindow(_app.Settings, () => _howTo?.Close());
        _howTo.Closed += (_, _) => _howTo = null;
        _howTo.Present();
    }
    /// <summary>Sign in is the start of this same guide rather than a window of its own.</summary>
    public void ShowSignIn() => ShowFirstRun();
    /// <summary>Walks a new person through the guide before ZalriRa starts.</summary>
    public void ShowFirstRun()
    {
        bool signedIn = _app.Account.IsSignedIn;
        var session = new GuideSession
        {
            AsksSignIn = !signedIn,
            AsksName = !signedIn || string.IsNullOrWhiteSpace(_app.Account.Name),
            AsksLanguage = !_app.Settings.Values.HasChosenSpeechLanguage,
            IsWelcome = !_app.Settings.Values.HasSeenGuide,
        };
        // A signed-in person with a name and a chosen language would leave all three false; the
        // language step is then forced on so the guide still asks something.
        if (!session.AsksName && !session.AsksSignIn && !session.AsksLanguage) session.AsksLanguage = true;
        // An open guide is only brought forward, and the session built above is dropped.
        if (_guide is not null) { _guide.Activate(); return; }
        var finished = false;
        // finished is set before Close, so the Closed handler below sees true and skips
        // GuideWasClosed; FinishGuide(true) runs after the close.
        _guide = new OnboardingWindow(_app, session, () => { finished = true; _guide?.Close(); _app.FinishGuide(true); });
        _guide.Closed += (_, _) =>
        {
            _guide = null;
            // Closing without finishing counts as leaving: the guide only returns on request.
            if (!finished) _app.GuideWasClosed();
        };
        _guide.Present();
    }
    public void CloseGuide() => _guide?.Close();
    public void ShowSetup()
    {
        // There is no account check here, so setup can open before anyone signs in.
        _setup = Reuse(_setup, () => new SetupWindow(_app), _ => _setup = null);
        _setup.Present();
    }
    public void CloseSetup() => _setup?.Close();
    public void ShowSettings(SettingsTab? tab = null)
    {
        if (!RequireAccount()) return;
        _settings = Reuse(_settings, () => new SettingsWindow(_app), _ => _settings = null);
        // The tab is applied to a reused window too, so asking for a tab switches an already open
        // settings window.
        if (tab is { } chosen) _settings.Select(chosen);
        _settings.Present();
    }
    /// <summary>The window already showing, otherwise a new one whose closing frees the slot again.</summary>
    private static T Reuse<T>(T? existing, Func<T> make, Action<T?> closed) where T : Window
    {
        if (existing is not null) return existing;
        T window = make();
        // The callers ignore the window argument and only clear their own field.
        window.Closed += (_, _) => closed(window);
        return window;
    }
}
