/*
 * FocusInspector: reads what has keyboard focus when a session starts, through UI Automation and
 * the foreground window, into a FocusSnapshot. The snapshot says which app and field the reply
 * goes to, whether it can be typed into, what is selected, and which surface (email, chat or
 * other) it is, from the process name or the web page's host.
 */
using System.Diagnostics;
using Interop.UIAutomationClient;
using ZalriRa.Core;
using ZalriRa.Native;

namespace ZalriRa;

/// <summary>The focused field and its app, as read at the start of a session.</summary>
internal sealed class FocusSnapshot
{
    public enum Editability { Editable, ReadOnly, Unknown }

    public IUIAutomationElement? Element { get; init; }
    public Editability Editable { get; init; } = Editability.Unknown;
    public uint? Pid { get; init; }
    public string? Process { get; init; }
    public string AppName { get; init; } = "";
    public string? Role { get; init; }
    public Surface Surface { get; init; }
    public string? SelectedText { get; init; }
    public bool IsChromium { get; init; }
    public bool IsGecko { get; init; }
    public bool IsBrowser { get; init; }
    public string? WebUrl { get; init; }
    public bool KeyboardIsHere { get; init; }
    public int ReadTries { get; init; }
    public string? WindowTitle { get; init; }
    public string Note { get; init; } = "";
    public bool IsOwnApp { get; init; }
    public bool IsSecure { get; init; }
    public bool IsTerminal { get; init; }
}

internal static class FocusInspector
{
    /// <summary>The last foreground window that wasn't ours, kept by the app's foreground hook.</summary>
    public static nint LastExternalWindow { get; set; }

    private static readonly string[] Browsers = ["chrome", "msedge", "brave", "arc", "vivaldi", "opera", "firefox"];
    private static readonly string[] Terminals = ["windowsterminal", "wt", "cmd", "powershell", "pwsh", "conhost", "openconsole", "mintty", "alacritty", "wezterm-gui"];
    private static readonly string[] EmailApps = ["outlook", "olk", "hxoutlook", "thunderbird", "mailspring"];
    private static readonly string[] ChatApps = ["slack", "teams", "ms-teams", "discord", "whatsapp", "telegram", "signal", "skype"];
    private static readonly string[] EmailHosts = ["mail.google.com", "outlook.live.com", "outlook.office.com", "outlook.office365.com", "mail.yahoo.com", "mail.proton.me", "app.fastmail.com"];
    private static readonly string[] ChatHosts = ["app.slack.com", "teams.microsoft.com", "teams.live.com", "discord.com", "web.whatsapp.com", "web.telegram.org", "messenger.com"];

    /// <summary>Reads the focus off the UI thread; null when no window is in front.</summary>
    public static Task<FocusSnapshot?> Snapshot() => Task.Run(Read);

    private static FocusSnapshot? Read()
    {
        var window = Win32.GetForegroundWindow();
        if (window == 0) return null;
        var windowPid = Win32.ProcessId(window);

        // A focus still moving (a browser waking its page tree) can give no element at first, so
        // it is read up to two more times.
        IUIAutomationElement? element = null;
        var tries = 0;
        for (; tries < 3; tries++)
        {
            try { element = Uia.Automation.GetFocusedElement(); } catch { element = null; }
            if (element is not null) break;
            Thread.Sleep(60);
        }

        try
        {
            var pid = element is null ? windowPid : (uint)element.CurrentProcessId;
            var process = ProcessName(pid);
            var className = Win32.ClassName(window);
            var isChromium = className.StartsWith("Chrome_WidgetWin", StringComparison.Ordinal);
            var isGecko = className == "MozillaWindowClass";
            var isBrowser = process is not null && Browsers.Contains(process);
            var webUrl = isBrowser && element is not null ? PageUrl(element) : null;
            var value = element is null ? null : Uia.Value(element);
            var text = element is null ? null : Uia.Text(element);
            var controlType = element?.CurrentControlType ?? 0;
            var editable = value is not null
                ? (value.CurrentIsReadOnly != 0 ? FocusSnapshot.Editability.ReadOnly : FocusSnapshot.Editability.Editable)
                : controlType == Uia.EditControlType ? FocusSnapshot.Editability.Editable
                : FocusSnapshot.Editability.Unknown;

            return new FocusSnapshot
            {
                Element = element,
                Editable = editable,
                Pid = pid == 0 ? null : pid,
                Process = process,
                AppName = AppName(pid, process),
                Role = element is null ? null : element.CurrentLocalizedControlType is { Length: > 0 } role ? role : null,
                Surface = SurfaceOf(process, Surfaces.Host(webUrl)),
                SelectedText = element is null ? null : Uia.Selection(element),
                IsChromium = isChromium,
                IsGecko = isGecko,
                IsBrowser = isBrowser,
                WebUrl = webUrl,
                KeyboardIsHere = Win32.KeyboardFocus(window) != 0,
                ReadTries = tries,
                WindowTitle = Win32.WindowTitle(window),
                Note = element is null ? "no focused element"
                    : $"control {controlType}, class {element.CurrentClassName}, framework {element.CurrentFrameworkId}, " +
                      $"value {value is not null}, text {text is not null}",
                IsOwnApp = pid == Environment.ProcessId,
                IsSecure = element is not null && element.CurrentIsPassword != 0,
                IsTerminal = (process is not null && Terminals.Contains(process))
                             || className is "ConsoleWindowClass" or "CASCADIA_HOSTING_WINDOW_CLASS",
            };
        }
        catch (Exception e)
        {
            Log.Insert.Error($"Focus read failed: {e.Message}");
            return null;
        }
    }

    /// <summary>Email and chat apps by process, and their web versions by host.</summary>
    private static Surface SurfaceOf(string? process, string? host)
    {
        bool On(string[] hosts) => host is not null && hosts.Any(h => host == h || host.EndsWith("." + h, StringComparison.Ordinal));
        if ((process is not null && EmailApps.Contains(process)) || On(EmailHosts)) return Surface.Email;
        if ((process is not null && ChatApps.Contains(process)) || On(ChatHosts)) return Surface.Chat;
        return Surface.Other;
    }

    /// <summary>A browser's page is a Document element whose value is its address; the nearest one
    /// above the field gives the page the field is in.</summary>
    private static string? PageUrl(IUIAutomationElement element)
    {
        var walker = Uia.Automation.ControlViewWalker;
        for (var current = element; current is not null; current = walker.GetParentElement(current))
        {
            if (current.CurrentControlType == Uia.DocumentControlType
                && Uia.Value(current)?.CurrentValue is { } url && Surfaces.Host(url) is not null)
                return url;
        }
        return null;
    }

    private static string? ProcessName(uint pid)
    {
        try { return System.Diagnostics.Process.GetProcessById((int)pid).ProcessName.ToLowerInvariant(); }
        catch { return null; }
    }

    /// <summary>The app's own description of itself, or else its process name.</summary>
    private static string AppName(uint pid, string? process)
    {
        try
        {
            var file = System.Diagnostics.Process.GetProcessById((int)pid).MainModule?.FileName;
            if (file is not null && FileVersionInfo.GetVersionInfo(file).FileDescription is { Length: > 0 } description)
                return description;
        }
        catch
        {
            // An elevated or exited process can't be opened; its name serves.
        }
        return process ?? "this app";
    }
}
