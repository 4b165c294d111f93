/*
 * Hosts the settings window: a row of tab buttons across the top and a page area below, with
 * SettingsTabs supplying each tab's caption, glyph and page size. Select rebuilds the whole tab
 * row and a fresh page object on every switch, then resizes the window from the tab's size plus
 * the toolbar height. Whenever the window is activated while the Account tab is showing, account
 * data is refreshed.
 */
using System.Windows;
using System.Windows.Controls;
using ZalriRa.Core;

namespace ZalriRa;

internal static class SettingsTabs
{
    /// <summary>
    /// Any value without its own case falls to the Permissions entry, here and in the two switches
    /// below.
    /// </summary>
    public static string Title(this SettingsTab tab) => tab switch
    {
        SettingsTab.General => "General",
        SettingsTab.Account => "Account",
        SettingsTab.More => "More",
        SettingsTab.Style => "Style",
        _ => "Permissions",
    };

    public static string Symbol(this SettingsTab tab) => tab switch
    {
        SettingsTab.General => UI.Glyph.Gear,
        SettingsTab.Account => UI.Glyph.Person,
        SettingsTab.More => UI.Glyph.More,
        SettingsTab.Style => UI.Glyph.Font,
        _ => UI.Glyph.Shield,
    };

    /// <summary>
    /// This is the size of the page area; Select adds the toolbar height and 32 more to get the
    /// window height.
    /// </summary>
    public static Size Size(this SettingsTab tab) => tab switch
    {
        SettingsTab.General => new Size(520, 430),
        SettingsTab.Account => new Size(560, 640),
        SettingsTab.More => new Size(520, 520),
        SettingsTab.Style => new Size(580, 560),
        _ => new Size(520, 230),
    };
}

/// <summary>One window, five tabs along its top.</summary>
internal sealed class SettingsWindow : TalkWindow
{
    /// <summary>
    /// Used both for the bar's height and in the window-height calculation in Select.
    /// </summary>
    private const double ToolbarHeight = 64;

    private readonly AppModel _app;
    private readonly StackPanel _tabs = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
    private readonly ContentControl _page = new();
    private SettingsTab _tab;
    /// <summary>The permissions page's section while that page is showing; stopped on leaving it.</summary>
    private PermissionsSection? _permissions;

    public SettingsWindow(AppModel app) : base("General", false, false)
    {
        _app = app;
        ResizeMode = ResizeMode.CanMinimize;

        var bar = new Border { Height = ToolbarHeight, BorderThickness = new Thickness(0, 0, 0, 1), Child = _tabs };
        bar.SetResourceReference(Border.BorderBrushProperty, "Separator");
        bar.SetResourceReference(Border.BackgroundProperty, "CardBackground");

        var content = new DockPanel();
        DockPanel.SetDock(bar, Dock.Top);
        content.Children.Add(bar);
        content.Children.Add(_page);

        Content = content;
        Select(SettingsTab.General);

        // Refresh runs only when the Account page is the one showing.
        Activated += (_, _) => { if (_tab == SettingsTab.Account) _app.Account.Refresh(); };
        Closed += (_, _) => _permissions?.Stop();
    }

    public void Select(SettingsTab tab)
    {
        _tab = tab;
        Title = tab.Title();

        _tabs.Children.Clear();
        // Tabs follow the enum's declaration order; the selected one gets accent colours and the
        // Quaternary background.
        foreach (var item in Enum.GetValues<SettingsTab>())
        {
            var selected = item == tab;
            var icon = UI.Symbol(item.Symbol(), 18, selected ? "Accent" : "TextSecondary");
            icon.HorizontalAlignment = HorizontalAlignment.Center;
            var caption = UI.Text(item.Title(), 11, null, selected ? "Accent" : "TextSecondary", false);
            caption.HorizontalAlignment = HorizontalAlignment.Center;

            var cell = new Border
            {
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(10, 6, 10, 4),
                Margin = new Thickness(2, 0, 2, 0),
                MinWidth = 64,
                Child = UI.VStack(3, icon, caption),
                VerticalAlignment = VerticalAlignment.Center,
            };
            if (selected) cell.SetResourceReference(Border.BackgroundProperty, "Quaternary");

            // Copied into a local so each click handler selects its own tab.
            var target = item;
            _tabs.Children.Add(UI.Plain(cell, () => Select(target)));
        }

        // A new page object is built on every switch, so no page state carries over between
        // visits; the permissions section of the page being left stops polling.
        _permissions?.Stop();
        _page.Content = tab switch
        {
            SettingsTab.General => new GeneralSettings(_app).Root,
            SettingsTab.Account => new AccountSettings(_app).Root,
            SettingsTab.More => new MoreSettings(_app).Root,
            SettingsTab.Style => new StyleSettings(_app).Root,
            _ => PermissionsPage(),
        };
        var size = tab.Size();
        Width = size.Width;
        // For example, Account gives a width of 560 and a height of 640 + 64 + 32 = 736.
        Height = size.Height + ToolbarHeight + 32;
    }

    private UIElement PermissionsPage()
    {
        var permissions = _permissions = new PermissionsSection();

        return UI.Form(UI.Section(null, "ZalriRa never sends a message. It reads the screen only while you hold the key.",
            permissions.Row));
    }
}
