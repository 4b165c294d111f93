/*
 * ListeningDebug: while listening with the debug window on, a small window beside the overlay shows
 * who the reply is to, the thread and the other inputs found so far. Show creates it on first use.
 */
using System.Windows;
using System.Windows.Controls;

namespace ZalriRa;

/// <summary>
/// Keeps at most one debug window alive. Show builds it on first use, refills its rows each time
/// and shows it only when hidden. Hide keeps the instance for reuse, while a window the user closes
/// is forgotten, so the next Show builds a new one. The window sits at the top right of the work
/// area, stays on top and is not activated when shown.
/// </summary>
internal sealed class ListeningDebug
{
    private ListeningDebugWindow? _window;

    public void Show(string person, string thread, string other)
    {
        if (_window is null)
        {
            _window = new ListeningDebugWindow();
            // A closed WPF window can't be shown again, so dropping the reference here makes the
            // next Show create a fresh window instead of reusing a dead one.
            _window.Closed += (_, _) => _window = null;
        }
        // Filling the rows before showing means the first paint already has the current values.
        _window.Render(person, thread, other);
        if (!_window.IsVisible) _window.Show();
    }

    /// <summary>
    /// Only hides, so the same window, with its last contents, comes back on the next Show.
    /// </summary>
    public void Hide() => _window?.Hide();
}

internal sealed class ListeningDebugWindow : Window
{
    private readonly StackPanel _rows = new() { Margin = new Thickness(12) };

    public ListeningDebugWindow()
    {
        Title = "ZalriRa: while listening";
        Width = 380; Height = 520;
        // ShowActivated false keeps the foreground window and its keyboard focus where they were
        // when this window appears.
        Topmost = true; ShowActivated = false; ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.Manual;
        // Manual placement from Width: with the 380-wide window, its right edge lands 16 units
        // inside the work area's right edge.
        Left = SystemParameters.WorkArea.Right - Width - 16;
        Top = SystemParameters.WorkArea.Top + 16;
        SetResourceReference(BackgroundProperty, "WindowBackground");
        Content = new ScrollViewer { Content = _rows };
    }

    public void Render(string person, string thread, string other)
    {
        // Cleared first so each call replaces the rows instead of appending; the panel always ends
        // with six children, a heading and a body for each of the three inputs.
        _rows.Children.Clear();
        foreach (var (title, text) in new[] { ("To", person), ("Thread", thread), ("Other inputs", other) })
        {
            var heading = new TextBlock { Text = title, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 8, 0, 2) };
            heading.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimary");
            var body = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap };
            body.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondary");
            _rows.Children.Add(heading);
            _rows.Children.Add(body);
        }
    }
}
