/*
 * Owns one lazily created overlay window and the model it renders from. Show sets the phase,
 * renders, shows and positions the window, and Hide clears it either at once or after a delay. A
 * generation counter, raised by every Show, lets a pending delayed hide tell whether a newer Show
 * has come since it was scheduled.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace ZalriRa;

/// <summary>The single shared overlay window.</summary>
internal sealed class CaptureOverlay
{
    public bool IsVisible => _window?.IsVisible ?? false;

    public void Show(OverlayPhase phase)
    {
        _hideTimer?.Stop();
        _generation++;
        Model.Phase = phase;
        OverlayWindow window = Ensure();
        // Render runs before Show and Place runs last, so placement measures the content for the
        // new phase.
        window.Render();
        if (!window.IsVisible) window.Show();
        window.Place();
    }

    /// <summary>Redraws position and content while visible, for posture height and monitor changes.</summary>
    public void RefreshLayout()
    {
        OverlayWindow? window = _window;
        if (window is null || !window.IsVisible) return;
        window.Render();
        window.Place();
    }

    public void Hide(double after = 0)
    {
        _hideTimer?.Stop();
        // Example: Hide(3) captures generation 5; if Show runs within 3 seconds the counter
        // becomes 6 and the tick does nothing.
        int expected = _generation;
        if (after <= 0) { HideNow(); return; }

        _hideTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(after) };
        _hideTimer.Tick += (_, _) => { _hideTimer?.Stop(); if (_generation == expected) HideNow(); };
        _hideTimer.Start();
    }

    private void HideNow()
    {
        _window?.Hide();
        Model.Phase = OverlayPhase.Hidden;
        // The model is reset on every hide, whether it is immediate or delayed.
        Model.Reset();
    }

    private OverlayWindow Ensure()
    {
        if (_window is not null) return _window;
        // The theme handler is added only here, on first creation, so it is registered once for
        // the life of this overlay.
        _window = new OverlayWindow(Model);
        // Palette resources can be replaced at runtime; a window caches a resolved brush and does not re-resolve.
        ThemeManager.Changed += () => { if (_window.IsVisible) _window.Render(); };
        return _window;
    }

    public OverlayModel Model { get; } = new();
    private OverlayWindow? _window;
    private DispatcherTimer? _hideTimer;
    private int _generation;
}
