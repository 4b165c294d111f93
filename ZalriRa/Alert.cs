/*
 * Three modal dialogs built the same way: a chromeless TalkWindow that sizes its height to
 * content, a padded column of icon, title, message and buttons, then ShowDialog. Ask and Confirm
 * return a flag set only by their confirming button; any other way of closing leaves it false.
 * Show offers a single OK.
 */
using System.Windows;
using System.Windows.Controls;

namespace ZalriRa;

/// <summary>
/// Modal dialogs: app icon, 15pt title, secondary message and buttons.
/// </summary>
static class Alert
{
    /// <summary>
    /// Enter presses the confirm button; Escape, the cancel button and the corner close button all
    /// return false.
    /// </summary>
    public static bool Ask(string title, string message, string confirm, string cancel)
    {
        var dialog = new TalkWindow(title, chromeless: true) { SizeToContent = SizeToContent.Height, Width = 380 };
        var answer = false;
        var ok = UI.Push(confirm, () => { answer = true; dialog.Close(); }, prominent: true);
        ok.IsDefault = true;
        var no = UI.Push(cancel, dialog.Close);
        no.IsCancel = true;
        // Cancel is added first, so the confirming button ends up rightmost.
        var buttons = UI.HStack(8, no, ok);
        buttons.HorizontalAlignment = HorizontalAlignment.Right;
        var icon = UI.AppIcon();
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        dialog.Content = new Border
        {
            Padding = new Thickness(24, 28, 20, 20),
            Child = UI.VStack(10, icon,
                UI.Text(title, 15, FontWeights.SemiBold, color: "TextPrimary", align: TextAlignment.Center),
                UI.Text(message, 12, color: "TextSecondary", align: TextAlignment.Center),
                buttons),
        };
        buttons.Margin = new Thickness(0, 14, 0, 0);
        // Blocks until the dialog closes; answer is read only after that.
        dialog.ShowDialog();
        return answer;
    }

    /// <summary>
    /// One-button notice with no result; OK and the corner close button both just close it.
    /// </summary>
    public static void Show(string title, string message)
    {
        var dialog = new TalkWindow(title, chromeless: true) { SizeToContent = SizeToContent.Height, Width = 360 };
        var ok = UI.Push("OK", dialog.Close, prominent: true);
        ok.IsDefault = true;
        ok.HorizontalAlignment = HorizontalAlignment.Right;
        var icon = UI.AppIcon();
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        dialog.Content = new Border
        {
            Padding = new Thickness(24, 28, 20, 20),
            Child = UI.VStack(10, icon,
                UI.Text(title, 15, FontWeights.SemiBold, color: "TextPrimary", align: TextAlignment.Center),
                UI.Text(message, 12, color: "TextSecondary", align: TextAlignment.Center),
                ok),
        };
        ok.Margin = new Thickness(0, 14, 0, 0);
        dialog.ShowDialog();
    }

    /// <summary>
    /// Confirmation for a destructive action: Cancel and the destructive
    /// button, with Cancel as both the default and the cancel button.
    /// </summary>
    public static bool Confirm(string title, string message, string destructive)
    {
        // With Cancel as both default and cancel, neither Enter nor Escape runs the destructive
        // action; only a click on it sets answer to true.
        var dialog = new TalkWindow(title, chromeless: true) { SizeToContent = SizeToContent.Height, Width = 380 };
        var answer = false;
        var go = UI.Push(destructive, () => { answer = true; dialog.Close(); }, destructive: true);
        var cancel = UI.Push("Cancel", dialog.Close);
        cancel.IsCancel = true;
        cancel.IsDefault = true;
        var buttons = UI.HStack(8, cancel, go);
        buttons.HorizontalAlignment = HorizontalAlignment.Right;
        buttons.Margin = new Thickness(0, 14, 0, 0);
        var icon = UI.AppIcon();
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        dialog.Content = new Border
        {
            Padding = new Thickness(24, 28, 20, 20),
            Child = UI.VStack(10, icon,
                UI.Text(title, 15, FontWeights.SemiBold, color: "TextPrimary", align: TextAlignment.Center),
                UI.Text(message, 12, color: "TextSecondary", align: TextAlignment.Center),
                buttons),
        };
        // Blocks until closed, after which the captured answer is returned.
        dialog.ShowDialog();
        return answer;
    }
}
