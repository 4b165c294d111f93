/*
 * BrowserAccess: Chromium browsers show their pages' text boxes to UI Automation only while Windows
 * says a screen reader is running. Allowing turns that system flag on (and keeps it on at each
 * start); the choice is stored in settings. Prime reads a Chromium window's page once in the
 * background, so its tree is built by the time a session reads the focus.
 */
using ZalriRa.Core;
using ZalriRa.Native;

namespace ZalriRa;

internal static class BrowserAccess
{
    private static SettingsStore? _settings;

    public static bool IsAllowed => _settings?.Values.BrowserAccessAllowed == true;

    public static void Start(SettingsStore settings)
    {
        _settings = settings;
        if (IsAllowed) TurnOnScreenReaderFlag();
    }

    public static void Allow()
    {
        _settings?.Update(s => s.BrowserAccessAllowed = true);
        TurnOnScreenReaderFlag();
        Prime(FocusInspector.LastExternalWindow);
    }

    /// <summary>Stops priming and asking. The system flag is left on, since a real screen reader
    /// may rely on it too.</summary>
    public static void Disallow() => _settings?.Update(s => s.BrowserAccessAllowed = false);

    /// <summary>A Chromium browser whose page couldn't be read, before access was allowed.</summary>
    public static bool ShouldAsk(FocusSnapshot target) =>
        !IsAllowed && target is { IsChromium: true, IsBrowser: true, WebUrl: null, IsOwnApp: false };

    /// <summary>Asks a Chromium window for its page in the background, once access is allowed.</summary>
    public static void Prime(nint hwnd)
    {
        if (!IsAllowed || hwnd == 0 || !Win32.ClassName(hwnd).StartsWith("Chrome_WidgetWin", StringComparison.Ordinal)) return;
        Task.Run(() =>
        {
            try
            {
                var window = Uia.Automation.ElementFromHandle(hwnd);
                var document = Uia.Automation.CreatePropertyCondition(30003, Uia.DocumentControlType);
                window.FindFirst(Interop.UIAutomationClient.TreeScope.TreeScope_Descendants, document);
            }
            catch (Exception e)
            {
                Log.Insert.Info($"Browser prime failed: {e.Message}");
            }
        });
    }

    /// <summary>Turns the system screen-reader flag on and tells running apps it changed.</summary>
    private static void TurnOnScreenReaderFlag() =>
        Win32.SystemParametersInfo(Win32.SPI_SETSCREENREADER, 1, 0, Win32.SPIF_SENDCHANGE);
}
