/*
 * Builds the two how-to popups: how to get a reply (hold the hotkey, say what to answer, let go)
 * and how to edit text (select it, hold the edit hotkey, say what to change). Show switches the
 * open window between the pages; Next leads from the first to the second, and Got it hands off
 * to the close callback. Each page shows its looping demo card and the hotkey's keyboard diagram
 * above the steps, driven by one timer while the window is open.
 */
using System.Windows;
using System.Windows.Threading;
using ZalriRa.Core;
using ZalriRa.Native;

namespace ZalriRa;

/// <summary>A two-page introduction to replying and editing with the hotkey.</summary>
sealed class HowToWindow : TalkWindow
{
    private readonly SettingsStore _settings;
    private readonly Action _onClose;
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(33) };
    private DateTime _started;
    private Demo? _demo;
    private KeyRow? _keys;

    public HowToWindow(SettingsStore settings, Action onClose) : base("How to use ZalriRa", chromeless: true)
    {
        _settings = settings;
        _onClose = onClose;
        SizeToContent = SizeToContent.Height;
        Show(0);
        _timer.Tick += (_, _) => Tick();
        _timer.Start();
        Closed += (_, _) => _timer.Stop();
    }

    /// <summary>Loops the page's demo and lights the diagram's keys held now or by the demo.</summary>
    private void Tick()
    {
        var t = (DateTime.UtcNow - _started).TotalSeconds % DemoClock.Loop;
        _demo?.Update(t);
        _keys?.Update(OnboardingKeys.PressedSpots(Enumerable.Range(1, 254).Where(Win32.IsDown)), DemoClock.IsPressed(t));
    }

    /// <summary>Shows page 0 (reply) or page 1 (edit) in this window.</summary>
    public void Show(int page)
    {
        var hotkey = _settings.Values.Hotkey;
        var (title, steps) = page == 0
            ? ("Reply to a conversation", new[]
            {
                "Open the conversation and click into the reply field.",
                $"Hold {hotkey.DisplayName} and say what the reply should say.",
                "Let go. ZalriRa writes the reply and types it into the field.",
            })
            : ("Edit text you wrote", new[]
            {
                "Select the text you want to change.",
                $"Hold {hotkey.EditDisplayName ?? hotkey.DisplayName} and say how to change it.",
                "Let go. ZalriRa replaces the selection with the new text.",
            });

        var list = UI.VStack(10, steps.Select((step, i) => (UIElement)UI.Text($"{i + 1}.  {step}", 13)).ToArray());
        var next = page == 0 ? UI.Push("Next", () => Show(1), prominent: true, large: true) : UI.Push("Got it", _onClose, prominent: true, large: true);
        next.IsDefault = true;
        next.HorizontalAlignment = HorizontalAlignment.Right;

        _started = DateTime.UtcNow;
        _demo = new Demo(edit: page == 1);
        _keys = new KeyRow(hotkey, edit: page == 1);
        _keys.Element.HorizontalAlignment = HorizontalAlignment.Center;
        Width = Math.Max(420, Math.Max(_keys.Element.Width, _demo.Element.Width) + 48);

        var pageContent = UI.VStack(18,
            UI.Text(title, 17, FontWeights.SemiBold),
            _demo.Element,
            _keys.Element,
            list,
            next);
        pageContent.Margin = new Thickness(24);
        Content = pageContent;
    }
}
