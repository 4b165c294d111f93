/*
 * Shows the app in the notification area and builds its menu. The constructor creates the
 * NotifyIcon and an invisible off-screen WPF window that owns the menu, then draws the first icon.
 * Refresh redraws the icon only when the glyph, the badge count or the taskbar theme has changed,
 * and it always updates the tooltip. A left or right click rebuilds a WPF ContextMenu from the
 * current AppModel state, and Dispose hides and releases the icon and closes the host window.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using ZalriRa.Core;

using Icon = System.Drawing.Icon;

namespace ZalriRa;

/// <summary>
/// The system-tray presence, and the core of a menu-bar app: with no main window, every action that
/// the menu provides must live here or be unreachable.
/// </summary>
internal sealed class Tray : IDisposable
{
    private readonly AppModel _app;
    private readonly System.Windows.Forms.NotifyIcon _icon;
    private readonly Window _host; // owner of the menu
    /// <summary>
    /// The icon on display. It is kept so it can be disposed once it is replaced, since each Draw
    /// makes a new icon handle.
    /// </summary>
    private Icon? _current;
    private string _drawn = ""; // the state the current icon shows, so Refresh() is cheap

    public Tray(AppModel app)
    {
        _app = app;

        _icon = new System.Windows.Forms.NotifyIcon { Visible = true };
        // Both mouse buttons open the same menu.
        _icon.MouseUp += (_, e) => { if (e.Button is System.Windows.Forms.MouseButtons.Left or System.Windows.Forms.MouseButtons.Right) ShowMenu(); };

        _host = new Window
        {
            WindowStyle = WindowStyle.None, ShowInTaskbar = false, // an owner that never shows, so the menu closes with it
            Width = 1, Height = 1, Left = -10_000, Top = -10_000,
            AllowsTransparency = true, Background = System.Windows.Media.Brushes.Transparent,
            ShowActivated = false,
        };
        // Showing the window gives it a handle, which ShowMenu needs for SetForegroundWindow.
        _host.Show();

        Refresh();
    }

    /// <summary>Redraw the tray icon to reflect current state. Call after changing it.</summary>
    public void Refresh()
    {
        // Only redraw when something visible changed.
        var glyph = _app.TraySymbol;
        // With NeedsAttention true and 3 items due, due is 0, so the icon shows no badge.
        var due = _app.NeedsAttention ? 0 : _app.Memory.DueCount; // the badge loses to the warning
        var dark = ThemeManager.TaskbarIsDark();
        // The key joins all three inputs, so a change in any one of them causes a redraw.
        var state = $"{glyph}:{due}:{dark}";
        if (state != _drawn)
        {
            _drawn = state;
            // The old icon is disposed only after the new one is assigned, so NotifyIcon is never
            // left showing a disposed icon.
            var previous = _current;
            _current = Draw(glyph, due, dark);
            _icon.Icon = _current;
            previous?.Dispose();
        }

        var tooltip = $"ZalriRa — {_app.StatusLine}";
        // A 70-character tooltip keeps its first 62 characters plus the ellipsis, which makes 63.
        _icon.Text = tooltip.Length <= 63 ? tooltip : tooltip[..62] + "…"; // NotifyIcon's text cap
    }

    /// <summary>
    /// Draws the glyph in the taskbar's ink colour, with the due count drawn into the right margin.
    /// </summary>
    private static Icon Draw(string glyph, int due, bool dark)
    {
        var drawing = new System.Windows.Media.DrawingVisual();
        // White ink on a dark taskbar, near-black otherwise.
        var ink = dark ? System.Windows.Media.Brushes.White : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x1C, 0x1C, 0x1E));
        using (var paint = drawing.RenderOpen())
        {
            var face = new System.Windows.Media.Typeface(new System.Windows.Media.FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
            var glyphText = new System.Windows.Media.FormattedText(glyph, System.Globalization.CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight, face, emSize: due > 0 ? 20 : 24, ink, pixelsPerDip: 1);
            // With a badge, the glyph sits at the left edge. Without one, it is centred, so a
            // glyph 20 wide starts at 6.
            var left = due > 0 ? 0.0 : (32 - glyphText.Width) / 2;
            paint.DrawText(glyphText, new System.Windows.Point(left, (32 - glyphText.Height) / 2));

            if (due > 0)
            {
                // Counts above 9 show as "9+" so the badge fits in the margin.
                var digits = due > 9 ? "9+" : due.ToString(System.Globalization.CultureInfo.InvariantCulture);
                var badge = new System.Windows.Media.FormattedText(digits, System.Globalization.CultureInfo.InvariantCulture,
                    FlowDirection.LeftToRight,
                    new System.Windows.Media.Typeface(new System.Windows.Media.FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal),
                    emSize: 15, ink, pixelsPerDip: 1);
                // The badge is right-aligned to the 32-pixel edge and centred vertically.
                paint.DrawText(badge, new System.Windows.Point(32 - badge.Width, (32 - badge.Height) / 2));
            }
        }

        // 2x: 16 logical px is 32 device px at 200%, and a downscaled 16 blurs into the taskbar.
        var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(32, 32, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        bitmap.Render(drawing);
        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
        using var png = new MemoryStream();
        encoder.Save(png);
        png.Position = 0;
        // The image goes through PNG into a System.Drawing Bitmap because NotifyIcon takes a
        // System.Drawing Icon; GetHicon creates a handle that FromHandle doesn't own, so the icon
        // returned is an owned copy and that handle is destroyed here.
        using var image = new Bitmap(png);
        var handle = image.GetHicon();
        using var borrowed = Icon.FromHandle(handle);
        var owned = (Icon)borrowed.Clone();
        Native.Win32.DestroyIcon(handle);
        return owned;
    }

    /// <summary>
    /// Opens the menu at the cursor. Rebuilt on every click so the state lines and check marks are current.
    /// </summary>
    private void ShowMenu()
    {
        // The model is refreshed first so the status line, counts and checks below are read fresh.
        _app.Refresh();

        ContextMenu? menu = null;
        // An item is enabled only when it has an action, and IsChecked is set only when check is
        // given.
        void Item(string title, Action? action, bool enabled = true, bool? check = null)
        {
            var item = new MenuItem { Header = title, IsEnabled = enabled && action != null };
            if (check is { } on)
                item.IsChecked = on;
            if (action != null)
                item.Click += (_, _) => action();
            if (!enabled && action == null)
                item.IsEnabled = false;
            menu!.Items.Add(item);
        }
        void Separator() => menu!.Items.Add(new Separator { Style = (System.Windows.Style)System.Windows.Application.Current.Resources["MenuSeparator"] });
        // Disabled, action-less lines serve for the status and the version.
        void Note(string title) => Item(title, null, enabled: false);

        menu = new ContextMenu();

        Note(_app.StatusLine);

        // Signed out, the menu offers only sign-in, the version and Quit.
        if (!_app.Account.IsSignedIn)
        {
            Item("Sign In…", _app.Windows.ShowSignIn);
            Separator();
            Note("ZalriRa " + AppInfo.DisplayVersion);
            Item("Quit ZalriRa", _app.Quit);
        }
        else
        {
            if (!Permissions.MicrophoneGranted)
                Item("Allow Permissions…", _app.Windows.ShowSetup);

            Separator();

            if (_app.LastDraft is not null)
                Item("Copy Last Draft", _app.CopyLastDraft);

            // The check mark mirrors the Paused setting, and clicking it flips that setting
            // through TogglePause.
            Item("Pause", TogglePause, check: _app.Settings.Values.Paused);
            Separator();

            var dueCount = _app.Memory.DueCount;
            // The due count from the same store as the icon badge appears in the title.
            Item(dueCount > 0 ? $"Memory ({dueCount} due)…" : "Memory…", _app.Windows.ShowMemory);

            if (_app.ShowsDebugWindow)
                Item("Debug Window…", _app.Windows.ShowDraftDetails);

            Item("How to Use", _app.Windows.ShowGuide);

            // Only once there's something to give.
            if (_app.Account.Referral?.Unlocked == true)
                Item("Give a Month, Get a Month…", OpenReferralTab);

            Separator();
            Item("Check for Updates…", _app.Updates.CheckNow);
            Item("Send Diagnostics…", _app.Windows.ShowDiagnostics);
            Item("Settings…", OpenSettings);
            Separator();
            Note("ZalriRa " + AppInfo.DisplayVersion);
            Item("Quit ZalriRa", _app.Quit);
        }

        // Foreground the host first, as with any tray menu on Windows.
        Native.Win32.SetForegroundWindow(new System.Windows.Interop.WindowInteropHelper(_host).Handle);

        menu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint; // at the cursor
        // Opening it is the last step, after all items are added and the host is in the
        // foreground.
        menu.IsOpen = true;
    }

    private void TogglePause() => _app.Settings.Update(s => s.Paused = !s.Paused);

    private void OpenSettings() => _app.Windows.ShowSettings();

    private void OpenReferralTab() => _app.Windows.ShowSettings(SettingsTab.Account);

    public void Dispose()
    {
        // The icon is hidden and disposed, then the last drawn icon is released, and the host
        // window is closed.
        _icon.Visible = false;
        _icon.Dispose();
        _current?.Dispose();
        _host.Close();
    }
}
