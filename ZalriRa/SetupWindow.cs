/*
 * Builds the first-run window: a centred header, a section holding the permission row from
 * PermissionsSection, and a bottom row with Continue and a waiting note. Continue is enabled, and
 * the note hidden, while the microphone is granted. That state is read once at construction, then
 * tracked through Changed, and the section is stopped when the window closes.
 */
using System.Windows;
using System.Windows.Controls;

namespace ZalriRa;

/// <summary>
/// First-run gate: a permission row that updates on its own, and Continue
/// once the microphone is granted.
/// </summary>
sealed class SetupWindow : TalkWindow
{
    public SetupWindow(AppModel app) : base("Allow ZalriRa", chromeless: true)
    {
        Width = 440;
        Height = 380;

        var icon = UI.AppIcon();
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        var head = UI.VStack(6,
            icon,
            UI.Text("Allow ZalriRa", 17, FontWeights.SemiBold, color: "TextPrimary", align: TextAlignment.Center),
            UI.Text("One switch, once. ZalriRa can't reply without it.", 13,
                color: "TextSecondary", align: TextAlignment.Center));
        head.Margin = new Thickness(0, 26, 0, 0);

        var permissions = new PermissionsSection();
        var section = UI.Section(null,
            "ZalriRa listens only while you hold the key. Speech stays on this PC.", permissions.Row);
        section.Margin = new Thickness(20, 18, 20, 0);

        var waiting = UI.Text("Waiting for Microphone…", 12, color: "TextSecondary");
        waiting.VerticalAlignment = VerticalAlignment.Center;

        // Continue hands off to app.FinishSetup; as the default button it answers Enter, but only
        // while enabled.
        var go = UI.Push("Continue", app.FinishSetup, prominent: true, large: true);
        go.IsDefault = true;

        // Continue is docked right and added first, so the waiting text, as the last child, fills
        // the row to its left.
        var buttonRow = new DockPanel { Margin = new Thickness(20, 0, 20, 20), VerticalAlignment = VerticalAlignment.Bottom };
        DockPanel.SetDock(go, Dock.Right);
        buttonRow.Children.Add(go);
        buttonRow.Children.Add(waiting);

        permissions.Changed += granted =>
        {
            go.IsEnabled = granted;
            waiting.Visibility = granted ? Visibility.Collapsed : Visibility.Visible;
        };
        // The handler covers only later changes, so the starting state is read here from the
        // current grant.
        go.IsEnabled = Permissions.MicrophoneGranted;
        waiting.Visibility = go.IsEnabled ? Visibility.Collapsed : Visibility.Visible;

        // Both children share one grid cell; the row's bottom alignment places it along the page's
        // lower edge.
        var page = new Grid();
        page.Children.Add(UI.VStack(0, head, section));
        page.Children.Add(buttonRow);
        Content = page;

        Closed += delegate { permissions.Stop(); };
    }
}
