/*
 * Draws the onboarding shortcut diagram and probes the keyboard layout. KeyRow takes the key
 * cluster for a hotkey, crops it to the rows near the highlighted keys, and places one Keycap per
 * key on a canvas sized to their bounding box. On each Update it lights a cap when that key is
 * physically held, or when the demo is "down" and the key is emphasized. Keycap redraws only on a
 * state change. KeyboardLayouts asks Win32 whether the foreground layout types common symbols with
 * Ctrl+Alt, which also decides the right Alt key's label.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using ZalriRa.Core;
using ZalriRa.Native;

namespace ZalriRa;

/// <summary>A row of keycaps for the onboarding shortcut diagram. The layout
/// model itself (columns, rows, which keys each step highlights) lives in
/// <c>OnboardingKeyboard</c> in ZalriRa.Core.</summary>
internal sealed class KeyRow
{
    /// <summary>
    /// Pixels per key unit; the X, Y, W and H of each drawn key are in key units.
    /// </summary>
    private const double Scale = 44;
    public FrameworkElement Element { get; }

    /// <summary>
    /// Pairs each layout entry with its cap, so Update can test the key's spot and emphasis
    /// directly.
    /// </summary>
    private readonly List<(OnboardingKeyDraw Draw, Keycap Cap)> _caps = new();

    public KeyRow(Hotkey hotkey, bool edit)
    {
        // The keyboard shows the real modifier name ("Alt Gr" on an AltGr
        // layout).
        OnboardingKeyboard.RightAltLabel = KeyboardLayouts.HasAltGr() ? "Alt Gr" : "Alt";

        // Show the rows from one row above the topmost highlighted key
        // downwards; anything further up is cropped.
        var all = OnboardingKeyboard.Cluster(hotkey, edit);
        // The topmost emphasized row sets the anchor, and 0 is used when nothing is emphasized.
        // Example: a highest highlighted key at Y = 3 keeps every key with Y ≥ 1.8, so a row at Y
        // = 2 stays and a row at Y = 1 is cropped.
        double anchorY = all.Where(k => k.Emphasized).Select(k => k.Y).DefaultIfEmpty(0).Min();
        var cluster = all.Where(k => k.Y >= anchorY - 1.2).ToList();

        // Shifts the kept keys so the top-left key sits at canvas (0, 0); a span of X 0–6.5 gives
        // a width of 6.5 × 44 = 286 px.
        double minX = cluster.Min(k => k.X), minY = cluster.Min(k => k.Y);
        var canvas = new Canvas
        {
            Width  = (cluster.Max(k => k.X + k.W) - minX) * Scale,
            Height = (cluster.Max(k => k.Y + k.H) - minY) * Scale,
        };
        foreach (var k in cluster)
        {
            var cap = new Keycap(k, Scale) { Opacity = k.Opacity };
            Canvas.SetLeft(cap, (k.X - minX) * Scale);
            Canvas.SetTop(cap, (k.Y - minY) * Scale);
            canvas.Children.Add(cap);
            _caps.Add((k, cap));
        }
        Element = canvas;
    }

    public void Update(HashSet<KeySpot> held, bool demoDown)
    {
        // Called repeatedly; Keycap ignores calls that don't change its state, so this loop is
        // cheap.
        foreach (var (draw, cap) in _caps)
        {
            // Real input wins; the animation lights the instruction's own keys.
            cap.SetPressed(held.Contains(draw.Spot) || (demoDown && draw.Emphasized));
        }
    }
}

// A tactile plastic keycap. Depth is faked with a second rounded plate shifted
// down and a soft shadow: raised resting, pressed = the face sinks to meet the
// base, the rim closes down and the accent glows through.
internal sealed class Keycap : Grid
{
    private readonly Border _face;
    private readonly Border _base;
    private readonly TextBlock _legend;
    private readonly bool _emphasized;
    private bool? _pressed;

    public Keycap(OnboardingKeyDraw key, double unit)
    {
        _emphasized = key.Emphasized;
        // Positions step by whole units, so shrinking each cap by 5 px leaves a 5 px gap between
        // neighbours; a 1-unit key at 44 is 39 px.
        Width = key.W * unit - 5;
        Height = key.H * unit - 5;
        var radius = new CornerRadius(unit * 0.16);

        // The shadowed lower plate — what the face sinks onto when pressed.
        _base = new Border
        {
            CornerRadius = radius,
            Margin = new Thickness(0, 2, 0, -2),
            Background = new SolidColorBrush(
                ThemeManager.IsDark ? Color.FromArgb(140, 0, 0, 0) : Color.FromRgb(0xBD, 0xBD, 0xBD)),
        };

        // Unnamed keys other than Space get the small corner legend.
        var compositionKey = !key.Spot.IsNamed && key.Spot != KeySpot.Space;
        // At unit 44 the sizes are 9.68 for corner legends, 10.56 for multi-character labels and
        // 14.08 for single characters.
        _legend = new TextBlock
        {
            Text = key.Label,
            FontFamily = (FontFamily)Application.Current.Resources["UiFont"],
            FontSize = unit * (compositionKey ? 0.22 : key.Label.Length > 1 ? 0.24 : 0.32),
            // Composition keys carry a small legend at the bottom-left edge;
            // the others centre theirs.
            FontWeight = compositionKey ? FontWeights.Medium : FontWeights.Normal,
            HorizontalAlignment = compositionKey ? HorizontalAlignment.Left : HorizontalAlignment.Center,
            VerticalAlignment = compositionKey ? VerticalAlignment.Bottom : VerticalAlignment.Center,
            Margin = compositionKey ? new Thickness(unit * 0.12, 0, 0, unit * 0.08) : new Thickness(0),
        };
        if (key.Spot == KeySpot.WinLeft)
        {
            // The Windows logo from the symbol font.
            _legend.FontFamily = (FontFamily)Application.Current.Resources["SymbolFont"];
            _legend.Text = "\uE782";
            _legend.FontSize = unit * 0.26;
        }

        _face = new Border
        {
            CornerRadius = radius,
            BorderThickness = new Thickness(key.Emphasized ? 1.5 : 0.75),
            Child = _legend,
            Effect = new DropShadowEffect
            {
                BlurRadius = 2, ShadowDepth = 1, Direction = 270,
                Opacity = ThemeManager.IsDark ? 0.35 : 0.1,
            },
        };

        // The base is added first, so the face draws over it.
        Children.Add(_base);
        Children.Add(_face);
        // Because _pressed starts as null, this first call is not skipped and applies the resting
        // look.
        SetPressed(false);
    }

    public void SetPressed(bool pressed)
    {
        // The brushes are rebuilt only on a real change, not on every Update call.
        if (_pressed == pressed) return;
        _pressed = pressed;
        bool dark = ThemeManager.IsDark;
        var accent = ThemeManager.Color("Accent");

        _face.RenderTransform = new TranslateTransform(0, pressed ? 1.5 : 0);
        // The face moves down 1.5 while the base's offset shrinks from 2 to 0.5, closing the
        // visible rim.
        _base.Margin = new Thickness(0, pressed ? 0.5 : 2, 0, pressed ? -0.5 : -2);

        // The lighter top colour adds 25, 25 and 10, capped at 255: an accent of (0,122,255) gives
        // (25,147,255) fading down to the accent.
        _face.Background = pressed
            ? new LinearGradientBrush(Color.FromArgb(255, (byte)Math.Min(255, accent.R + 25), (byte)Math.Min(255, accent.G + 25), (byte)Math.Min(255, accent.B + 10)), accent, 90)
            : dark
                ? new LinearGradientBrush(Color.FromRgb(0x45, 0x45, 0x45), Color.FromRgb(0x36, 0x36, 0x36), 90)
                : new LinearGradientBrush(Colors.White, Color.FromRgb(0xF6, 0xF6, 0xF6), 90);
        _face.BorderBrush = _emphasized
            // Resting: the "my shortcut" hue. Pressed: the fill IS the colour,
            // so the border drops out.
            ? new SolidColorBrush(pressed
                ? Colors.Transparent
                : Color.FromArgb(230, accent.R, accent.G, accent.B))
            : new SolidColorBrush(dark
                ? Color.FromArgb(26, 255, 255, 255)
                : Color.FromArgb(26, 0, 0, 0));
        _legend.Foreground = pressed
            ? Brushes.White
            : _emphasized
                ? new SolidColorBrush(accent)
                : new SolidColorBrush(dark
                    ? Color.FromArgb(191, 255, 255, 255)
                    : Color.FromArgb(191, 0, 0, 0));
    }
}

/// <summary>Keyboard-layout probing for onboarding: whether the active layout
/// uses AltGr, and the layout's identifier.</summary>
internal static class KeyboardLayouts
{
    /// <summary>Whether the foreground window's keyboard layout needs
    /// Ctrl+Alt (AltGr) to type any of a handful of common symbols.</summary>
    public static bool HasAltGr()
    {
        // The foreground window's thread decides the layout; if that yields no handle, the calling
        // thread's layout is used.
        var layout = Win32.GetKeyboardLayout(Win32.GetWindowThreadProcessId(Win32.GetForegroundWindow(), out _));
        if (layout == IntPtr.Zero) layout = Win32.GetKeyboardLayout(0);
        // Modifier bits: 2 = Ctrl, 4 = Alt; both set means AltGr.
        foreach (var c in "@€[]{}\\|~")
        {
            // The low byte is the virtual key and the high byte the shift state; -1 means the
            // character can't be typed on this layout, so it is skipped.
            short scan = Win32.VkKeyScanEx(c, layout);
            if (scan == -1) continue;
            int mods = (scan >> 8) & 0xFF;
            // Masking with 6 also accepts Shift+Ctrl+Alt (7), which still requires AltGr.
            if ((mods & 6) == 6) return true;
        }
        return false;
    }

    /// <summary>The active layout's identifier, or "?" if it can't be
    /// read.</summary>
    public static string CurrentName()
    {
        // Layout identifiers are eight hex digits plus a terminator, which fits in 16.
        var sb = new System.Text.StringBuilder(16);
        return Win32.GetKeyboardLayoutName(sb) ? sb.ToString() : "?";
    }
}
