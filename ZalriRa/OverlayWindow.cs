/*
 * A borderless, transparent, top-most WPF window that shows the overlay view and does not take
 * focus. Once its native handle exists, it adds the no-activate and tool-window extended styles,
 * drops the app-window style, and hooks messages so that mouse clicks do not activate it. Place
 * picks the monitor under the cursor, caps the view's width to that monitor's work area, and sets
 * Left and Top in device-independent units. It runs again whenever the window's size changes.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using static ZalriRa.Native.Win32;

namespace ZalriRa;

/// <summary>
/// The overlay: a top-most, non-activating window floated to the bottom-centre of
/// the monitor the cursor is on, above the taskbar. Never takes focus.
/// </summary>
internal sealed class OverlayWindow : Window
{
    private readonly OverlayModel _model;
    private readonly OverlayView _view;
    private IntPtr _hwnd;
    private const double SideMargin = 28;
    private const double BottomMargin = 36; // clears the taskbar
    private const long ExStyleTopmost = 0x00000008;
    private const long ExStyleAppWindow = 0x00040000;

    public OverlayWindow(OverlayModel model)
    {
        _model = model;
        _view = new OverlayView(model);

        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = System.Windows.Media.Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.WidthAndHeight;
        Focusable = false;
        Content = _view.Root;

        // A non-activating, top-most tool window kept off the taskbar.
        SourceInitialized += (_, _) =>
        {
            // The handle exists only from SourceInitialized onward, so the styles are set here,
            // before the window first appears; Place skips SetWindowPos while _hwnd is still zero.
            _hwnd = new WindowInteropHelper(this).Handle;
            long exStyle = GetWindowLongPtr(_hwnd, GWL_EXSTYLE);
            exStyle |= WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW | ExStyleTopmost;
            // Clearing the app-window style keeps the taskbar from listing this top-level window.
            exStyle &= ~ExStyleAppWindow;
            SetWindowLongPtr(_hwnd, GWL_EXSTYLE, (IntPtr)exStyle);
            System.Windows.Interop.HwndSource.FromHwnd(_hwnd)?.AddHook(WndProc);
        };
        // Content size changes with each render, so re-placing on every size change keeps the
        // window centred, with its bottom edge fixed.
        SizeChanged += (_, _) => Place();
    }

    private static IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        const int WM_MOUSEACTIVATE = 0x0021;
        const int MA_NOACTIVATE = 3;
        if (msg == WM_MOUSEACTIVATE)
        {
            // Genuinely non-activating: clicking the buttons must not pull focus away from the
            // window being dictated into.
            handled = true;
            return (IntPtr)MA_NOACTIVATE;
        }
        // Any other message returns zero with handled left false, so WPF processes it normally.
        return IntPtr.Zero;
    }

    /// <summary>Redraw against the current phase and model.</summary>
    public void Render() => _view.Render();

    /// <summary>Float near the bottom-centre of the monitor the cursor is on, above the taskbar.</summary>
    public void Place()
    {
        GetCursorPos(out var cursor);
        IntPtr monitor = MonitorFromPoint(cursor, MONITOR_DEFAULTTONEAREST);
        var info = new MonitorInfo { cbSize = Marshal.SizeOf<MonitorInfo>() };
        if (!GetMonitorInfo(monitor, ref info)) return;

        GetDpiForMonitor(monitor, 0, out uint dpiX, out _);
        // Work-area values are physical pixels, and dividing by dpiX/96 gives WPF units; at 144
        // dpi the scale is 1.5, so a 2880-pixel area is 1920 units wide. A reported dpi of zero
        // falls back to 1.
        double dpi = dpiX == 0 ? 1.0 : dpiX / 96.0;
        var work = info.rcWork;             // work area excludes the taskbar

        // Constrain wrapping width to the monitor so the content never overhangs
        double maxWidth = Math.Max(220, work.Width / dpi - SideMargin * 2);
        _view.MaxWidth = maxWidth;
        // UpdateLayout measures the view again with the new MaxWidth, so ActualWidth and
        // ActualHeight below are current.
        UpdateLayout();
        double width = ActualWidth;
        double height = ActualHeight;

        double left = work.Left / dpi + (work.Width / dpi - width) / 2;
        // The window is centred, then kept 28 units inside each side: for a 1920-wide area at 0
        // and a 400-wide window, left = 760, which lies within 28 to 1492.
        left = Math.Min(Math.Max(left, work.Left / dpi + SideMargin), work.Right / dpi - SideMargin - width);
        // The bottom edge lands 36 - 18 = 18 units above the work area's bottom: with a bottom of
        // 1080 and a height of 100, top = 962.
        double top = work.Bottom / dpi - BottomMargin - height + OverlayView.ShadowMargin;

        Left = Math.Round(left);
        Top = Math.Round(top);
        // This re-asserts the top-most z-order on every placement, without moving, resizing or
        // activating the window.
        if (_hwnd != IntPtr.Zero)
            SetWindowPos(_hwnd, HwndTopmost, 0, 0, 0, 0, SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE);
    }
}
