/*
 * Builds the microphone status row as a grid holding an icon, a description and a status control.
 * A DispatcherTimer checks SpeechCapture.Access every second until Stop is called. The status
 * control is rebuilt and Changed is raised only when the access state changes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace ZalriRa;

/// <summary>The microphone status row on the permissions page; polls at 1Hz while shown.</summary>
internal sealed class PermissionsSection
{
    public UIElement Row { get; }
    public event Action<bool>? Changed;

    private readonly ContentControl _status = new();
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Null until the first Refresh, so the first check always renders and raises Changed.
    /// </summary>
    private SpeechCapture.MicrophoneAccess? _last;

    public PermissionsSection()
    {
        var text = UI.VStack(1,
            UI.Text("Microphone", 13, color: "TextPrimary", wrap: true, align: TextAlignment.Left),
            UI.Secondary("Hears you while you hold the key.", 11, true));

        // The icon and status columns size to their content, and the text column takes the
        // remaining width.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var icon = SettingsIcon.Make(UI.Glyph.Mic, System.Windows.Media.Color.FromRgb(255, 149, 0));
        icon.Margin = new Thickness(0, 0, 10, 0);
        grid.Children.Add(icon);
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);
        Grid.SetColumn(_status, 2);
        _status.Margin = new Thickness(12, 0, 0, 0);
        _status.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(_status);
        Row = grid;

        // Checking at once avoids an empty status for the first second.
        Refresh();
        _timer.Tick += (_, _) => Refresh();
        _timer.Start();
    }

    /// <summary>Stop polling once the page's off-screen.</summary>
    public void Stop() => _timer.Stop();

    private void Refresh()
    {
        var access = SpeechCapture.Access();
        bool granted = access == SpeechCapture.MicrophoneAccess.Granted;
        // The access itself is compared, so a move between two denied reasons rebuilds the button.
        if (access == _last) return;
        _last = access;
        if (granted)
        {
            _status.Content = UI.Symbol(UI.Glyph.CheckCircleFill, 16, "Green");
        }
        else
        {
            // A missing device opens sound settings, and any other denial opens the microphone
            // privacy page.
            _status.Content = UI.Push(access == SpeechCapture.MicrophoneAccess.NoDevice ? "Sound Settings…" : "Open Settings…",
                () => Browser.Open(access == SpeechCapture.MicrophoneAccess.NoDevice
                    ? "ms-settings:sound"
                    : "ms-settings:privacy-microphone"), prominent: true);
        }
        // The event is raised on the dispatcher thread, because DispatcherTimer ticks run there.
        Changed?.Invoke(granted);
    }
}
