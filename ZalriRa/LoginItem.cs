using Microsoft.Win32;
using ZalriRa.Core;

namespace ZalriRa;

/// <summary>
/// Whether the app starts when Windows does, via the classic per-user Run key, which needs no elevation
/// and no shortcut to be right. The toggle in Settings is the source of truth; the key is a copy of it.
/// </summary>
internal static class LoginItem
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string Name = "ZalriRa";

    /// <summary>Quoted so a folder with a space in it still starts; the switch rides along.</summary>
    private static string Command => $"\"{Environment.ProcessPath}\" --background";

    public static bool IsOn
    {
        get
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(RunKey);
                // Counts as on only when the value exists and is a non-empty string. A missing
                // key, a value of another type or any read error all read as off.
                return key?.GetValue(Name) is string { Length: > 0 };
            }
            catch { return false; }
        }
    }

    /// <summary>
    /// Returns null on success, or else the error text so the caller can show it.
    /// </summary>
    public static string? Set(bool on)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey);
            // Turning it off when it is already off is no error, because a missing value is not
            // thrown on.
            if (on) key.SetValue(Name, Command);
            else key.DeleteValue(Name, throwOnMissingValue: false);
            Log.App.Info($"Open at login {(on ? "on" : "off")}");
            return null;
        }
        catch (Exception error)
        {
            Log.App.Error($"Open at login not changed: {error.Message}");
            return error.Message;
        }
    }

    /// <summary>After an update, the path in the key still names the old file; point it at this one.</summary>
    public static void Refresh()
    {
        // If the path has not changed, the rewrite just stores the same command again.
        if (IsOn) Set(true);
    }

    /// <summary>
    /// Asked once, right after setup: the reason to have it on is that the reply key only works while the
    /// app is running, and most people never think of opening a tray app before they need it. Only while
    /// setup is done, and only the first time.
    /// </summary>
    public static async void AskOnceIfNeeded(SettingsStore settings)
    {
        // When it is already on, this returns without setting the asked flag.
        if (!settings.Values.HasCompletedSetup || settings.Values.HasAskedOpenAtLogin || IsOn)
            return;

        // The flag is stored before the delay and the prompt, so quitting during the wait, or
        // answering "Not Now", still uses up the one time.
        settings.Update(s => s.HasAskedOpenAtLogin = true);
        await Task.Delay(TimeSpan.FromSeconds(4));

        var yes = Alert.Ask("Open ZalriRa when Windows starts?",
            "Then the reply key always works, without opening ZalriRa first. It stays in the system tray. You can change this in Settings → General.",
            "Open at Login", "Not Now");
        if (yes) Set(true);
    }
}

/// <summary>
/// <c>zalrira://</c> links, registered for the current user and pointed at this copy of the app.
/// </summary>
internal static class UrlScheme
{
    public static void Register()
    {
        try
        {
            using var root = Registry.CurrentUser.CreateSubKey(@"Software\Classes\zalrira");
            // The empty name sets the key's default value. The empty "URL Protocol" value is what
            // marks the key as a URL scheme handler for Windows.
            root.SetValue("", "URL:ZalriRa");
            root.SetValue("URL Protocol", "");
            using (var icon = root.CreateSubKey("DefaultIcon"))
                icon.SetValue("", $"\"{Environment.ProcessPath}\",0");
            using var command = root.CreateSubKey(@"shell\open\command");
            command.SetValue("", $"\"{Environment.ProcessPath}\" \"%1\"");
        }
        catch (Exception error)
        {
            Log.App.Error($"Couldn't register zalrira:// links: {error.Message}");
        }
    }

    public static void Unregister()
    {
        // Removes the whole tree. A missing key and any error are both ignored.
        try { Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\zalrira", throwOnMissingSubKey: false); }
        catch { }
    }
}
