/*
 * Builds WPF elements in code for settings panes and dialogs, each factory returning a configured
 * control that can be nested in the next. Fonts and colors come from application resources by key,
 * and most brushes are attached through Bind as dynamic resource references, so those elements
 * follow later changes to the resources. Small pieces such as Text, Switch, Picker and fields feed
 * into Row, which pairs a label with a trailing control. Rows go into Section cards, and Sections
 * go into a scrolling Form. HStack and VStack space children by adding to each child's existing
 * margin. Value-change callbacks are attached after the initial state is set, so only later
 * changes reach them.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace ZalriRa;

/// <summary>Factories for the recurring pieces of the native UI: type that reads like WinUI text, buttons, fields, rows, cards.</summary>
internal static class UI
{
    /// <summary>
    /// Reads the brush once, at call time, so unlike Bind the result does not follow later changes
    /// to the resource. A resource under this key that is not a Brush makes the cast throw.
    /// </summary>
    public static Brush Res(string name) => (Brush)Application.Current.Resources[name];

    /// <summary>
    /// color is a resource key, not a color value. With wrap on, text breaks into lines and is never
    /// trimmed. With wrap off, it stays on one line and is cut with an ellipsis once maxWidth or
    /// the available space runs out.
    /// </summary>
    public static TextBlock Text(string text, double size = 13, FontWeight? weight = null,
        string color = "TextPrimary", bool wrap = true, double maxWidth = double.PositiveInfinity,
        TextAlignment align = TextAlignment.Left) =>
        new TextBlock
        {
            Text = text, FontSize = size, FontWeight = weight ?? FontWeights.Normal,
            FontFamily = (FontFamily)Application.Current.Resources["UiFont"],
            TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
            TextTrimming = wrap ? TextTrimming.None : TextTrimming.CharacterEllipsis,
            MaxWidth = maxWidth, TextAlignment = align,
        }.Bind(TextBlock.ForegroundProperty, color);

    public static TextBlock Secondary(string text, double size = 12, bool wrap = true) =>
        Text(text, size, null, "TextSecondary", wrap);

    /// <summary>Segoe Fluent Icons glyph as a brushed TextBlock.</summary>
    public static TextBlock Symbol(string glyph, double size = 13, string brush = "TextSecondary") =>
        new TextBlock
        {
            Text = glyph, FontFamily = (FontFamily)Application.Current.Resources["SymbolFont"], FontSize = size,
            VerticalAlignment = VerticalAlignment.Center,
        }.Bind(TextBlock.ForegroundProperty, brush);

    /// <summary>A glyph followed by a single line of text.</summary>
    public static StackPanel Label(string title, string glyph, double size = 13, string color = "TextPrimary",
        string iconColor = "TextSecondary") =>
        HStack(6, Symbol(glyph, size, iconColor), Text(title, size, null, color, false));

    /// <summary>
    /// Glyph strings for the SymbolFont resource, passed to Symbol, Label and Badge.
    /// </summary>
    public static class Glyph
    {
        public const string Pencil = "\uE70F";
        public const string Check = "\uE73E";
        public const string CheckCircle = "\uE930";
        public const string CheckCircleFill = "\uEC61";
        public const string Info = "\uE946";
        public const string Warning = "\uE7BA";
        public const string Close = "\uE711";
        public const string Quote = "\uE8BD";
        public const string Person = "\uE77B";
        public const string PersonAdd = "\uE8FA";
        public const string Pin = "\uE718";
        public const string Calendar = "\uE787";
        public const string Trash = "\uE74D";
        public const string Plus = "\uE710";
        public const string Gear = "\uE713";
        public const string More = "\uE712";
        public const string Font = "\uE8D2";
        public const string Shield = "\uEA18";
        public const string Mic = "\uE720";
        public const string Cursor = "\uE8AC";
        public const string List = "\uE9D5";
        public const string At = "\uE910";
        public const string Bubble = "\uE8F2";
        public const string Pause = "\uE769";
        public const string Reply = "\uE97A";
        public const string Chevron = "\uE70D";
        public const string Search = "\uE721";
        public const string Circle         = "\uEA3A";
        public const string NoQuote        = "\uE8BD";
        public const string Link           = "\uE71B";
        public const string Copy           = "\uE8C8";
    }

    /// <summary>App icon.</summary>
    public static Image AppIcon(double size = 64) => new()
    {
        Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Assets/AppIcon256.png")),
        Width = size, Height = size,
    };

    /// <summary>Small rounded pill with a glyph.</summary>
    public static Border Badge(string text, string glyph, bool dimmed = false) =>
        new Border
        {
            CornerRadius = new CornerRadius(9),
            Padding = new Thickness(7, 3, 7, 3),
            Child = UI.HStack(4,
                Symbol(glyph, 10, dimmed ? "TextTertiary" : "TextSecondary"),
                Text(text, 11, FontWeights.Medium, dimmed ? "TextTertiary" : "TextSecondary", false, 120)),
        }.Bind(Border.BackgroundProperty, "Quaternary");

    /// <summary>A row of controls: label on the left, aligned trailing on the right. Every pane is built
    /// from these so the columns never drift out of alignment.</summary>
    public static Grid Row(string label, UIElement trailing, string? caption = null)
    {
        // Two columns: the label sizes to its content, and the trailing control gets all the
        // remaining width.
        var g = new Grid { MinHeight = 22 };
        g.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        g.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        // With a caption, the label becomes a stack of a 13-point title over an 11-point secondary
        // line, 1 apart; without one, it is just the title.
        UIElement left = caption != null ? VStack(1, Text(label, 13), Secondary(caption, 11)) : Text(label, 13);
        if (left is FrameworkElement le) le.VerticalAlignment = VerticalAlignment.Center;
        g.Children.Add(left);
        // Only a FrameworkElement trailing is positioned and added to the grid.
        if (trailing is FrameworkElement fe)
        {
            // Stretch, the default, becomes Right so the control sits at the right edge. An
            // explicit Left, Center or Right from the caller is kept.
            fe.HorizontalAlignment = fe.HorizontalAlignment == HorizontalAlignment.Stretch
                ? HorizontalAlignment.Right : fe.HorizontalAlignment;
            fe.VerticalAlignment = VerticalAlignment.Center;
            // Replaces any margin the caller set, giving a fixed 16 gap from the label column.
            fe.Margin = new Thickness(16, 0, 0, 0);
            Grid.SetColumn(fe, 1);
            g.Children.Add(fe);
        }
        return g;
    }

    /// <summary>
    /// Read-only row: the value is right-aligned in the secondary brush.
    /// </summary>
    public static Grid Value(string label, string value) =>
        Row(label, UI.Text(value, 13, color: "TextSecondary", align: TextAlignment.Right)
           .With(t => t.HorizontalAlignment = HorizontalAlignment.Right));

    /// <summary>
    /// changed receives the new state on each later flip, never the initial isOn.
    /// </summary>
    public static Grid Toggle(string title, bool isOn, Action<bool> changed) =>
        Row(title, Switch(isOn, changed));

    /// <summary>Plain button used as a clickable tile.</summary>
    public static Button Plain(UIElement content, Action action, string? help = null)
    {
        var b = new Button { Content = content, Style = (Style)Application.Current.Resources["PlainButton"], ToolTip = help };
        b.Click += (_, _) => action();
        return b;
    }

    /// <summary>A titled block inside a pane: semibold header, a rounded card of rows, optional caption.</summary>
    public static StackPanel Section(string? header, string? footer, params UIElement?[] rows)
    {
        // The 16 below separates consecutive sections.
        var outer = new StackPanel { Margin = new Thickness(0, 0, 0, 16) };
        // The header is indented 10 to line up with the 10 of horizontal padding each row gets
        // inside the card.
        if (header != null)
            outer.Children.Add(Text(header, 13, FontWeights.SemiBold).With(t => t.Margin = new Thickness(10, 0, 0, 6)));

        var panel = new StackPanel();
        // first stays true until a non-null row is added; it decides both where separators go and
        // whether a card is drawn at all.
        var first = true;
        foreach (var row in rows)
        {
            // Null rows are skipped, so callers can pass conditional rows inline. For example,
            // rows (a, null, b) give a, separator, b.
            if (row == null) continue;
            // A 1-high separator goes before every row except the first, so separators only ever
            // sit between rows.
            if (!first) panel.Children.Add(new System.Windows.Shapes.Rectangle
            {
                Height = 1, Margin = new Thickness(0, 0, 0, 0),
            }.Bind(System.Windows.Shapes.Rectangle.FillProperty, "Separator"));
            var cell = new Border { Child = row, Padding = new Thickness(10, 7, 10, 7) };
            panel.Children.Add(cell);
            first = false;
        }
        // With no non-null rows, no card is added; the header and footer still appear.
        if (!first)
            outer.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(0.75),
                Child = panel,
                Padding = new Thickness(0, 1, 0, 1),
            }.Bind(Border.BackgroundProperty, "CardBackground")
             .Bind(Border.BorderBrushProperty, "CardBorder"));

        if (footer != null)
            outer.Children.Add(Secondary(footer, 12).With(t => t.Margin = new Thickness(10, 6, 10, 0)));
        return outer;
    }

    /// <summary>
    /// For a ready-made footer such as formatted text. The (string?)null cast selects the string
    /// overload, which builds the section without a footer; this TextBlock is then appended with
    /// the same inset the string footer gets, replacing its own margin. Being generic, this overload
    /// takes no bare null footer, which therefore goes to the string overload.
    /// </summary>
    public static StackPanel Section<T>(string? header, T footer, params UIElement?[] rows) where T : TextBlock
    {
        var s = Section(header, (string?)null, rows);
        footer.Margin = new Thickness(10, 6, 10, 0);
        s.Children.Add(footer);
        return s;
    }

    /// <summary>A native form pane: page margins, a column of sections, vertical scrolling. The standard
    /// body for a settings window, so every pane lays out identically.</summary>
    public static ScrollViewer Form(params UIElement?[] sections)
    {
        // The bottom margin is small because each section already carries 16 below it.
        var page = new StackPanel { Margin = new Thickness(20, 20, 20, 4) };
        foreach (var s in sections) if (s != null) page.Children.Add(s);
        // With horizontal scrolling disabled, content is held to the viewport width, so wrapping
        // text wraps instead of widening the page.
        return new ScrollViewer
        {
            Content = page,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
    }

    /// <summary>Compact push button. `prominent` = accent fill; `large` gives a match-height submit button.</summary>
    public static Button Push(string title, Action action, bool prominent = false, bool large = false,
        bool destructive = false, string? help = null)
    {
        // A destructive title becomes a red TextBlock; otherwise the plain string is rendered by
        // the button style.
        var button = new Button
        {
            Content = destructive ? Text(title, 13, null, "Red", false) : title,
            Style = (Style)Application.Current.Resources[prominent ? "ProminentButton" : "PushButton"],
            ToolTip = help,
        };
        // A large button gets a minimum height of 30 and 16 of side padding.
        if (large)
        {
            button.MinHeight = 30;
            button.Padding = new Thickness(16, 0, 16, 0);
        }
        button.Click += (_, _) => action();
        return button;
    }

    public static Button Link(string title, Action action, string? help = null)
    {
        var b = new Button { Content = title, Style = (Style)Application.Current.Resources["LinkButton"], ToolTip = help };
        b.Click += (_, _) => action();
        return b;
    }

    public static ToggleButton Switch(bool isOn, Action<bool> changed)
    {
        // IsChecked is set before Checked and Unchecked are subscribed, so building the switch
        // never calls changed.
        var toggle = new ToggleButton { IsChecked = isOn, Style = (Style)Application.Current.Resources["Switch"], VerticalAlignment = VerticalAlignment.Center };
        toggle.Checked += (_, _) => changed(true);
        toggle.Unchecked += (_, _) => changed(false);
        return toggle;
    }

    /// <summary>WinUI-style combo box: rounded control, hairline border, hover/focus accent. Replaces the system
    /// default, which reads as Windows 95 next to the switches and fields.</summary>
    public static ComboBox Picker<T>(IEnumerable<(string Title, T Value)> choices, T selected, Action<T> changed,
        IEqualityComparer<T>? comparer = null)
    {
        // The comparer is used only to find the initially selected item.
        comparer ??= EqualityComparer<T>.Default;
        var box = new ComboBox { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right };
        foreach (var (title, value) in choices)
        {
            // A null value with a title that starts with a dash marks a disabled header item. Only
            // leading dashes and spaces are trimmed from its text, and it gets no Tag.
            if (value is null && title.StartsWith("—", StringComparison.Ordinal))
            {
                // A section header in the list ("— Group —"): greyed and unselectable, ahead of its items.
                box.Items.Add(new ComboBoxItem
                {
                    Content = Text(title.TrimStart('—', ' '), 11, FontWeights.SemiBold, "TextSecondary"),
                    IsEnabled = false,
                });
                continue;
            }
            // Tag carries the value so the selection handler can recover it.
            var item = new ComboBoxItem { Content = title, Tag = value };
            box.Items.Add(item);
            // Only the first matching item is selected, so duplicate values select the earliest
            // one. If nothing matches, the box starts with no selection.
            if (comparer.Equals(value, selected) && box.SelectedItem == null) box.SelectedItem = item;
        }
        // Subscribed after the initial selection, so construction does not call changed.
        box.SelectionChanged += (_, _) =>
        {
            // The pattern requires a non-null T in Tag, so header items and null values never
            // reach changed.
            if (box.SelectedItem is ComboBoxItem { Tag: T chosen }) changed(chosen);
        };
        return box;
    }

    /// <summary>Segmented control for a small fixed set of choices.</summary>
    public static Border Segmented<T>(IEnumerable<(string Title, T Value)> choices, T selected, Action<T> changed)
    {
        // A fresh group name keeps separate segmented controls in one window from unchecking each
        // other.
        var group = Guid.NewGuid().ToString();
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var (title, value) in choices)
        {
            var button = new RadioButton
            {
                Content = title, GroupName = group, IsChecked = Equals(value, selected),
                Style = (Style)Application.Current.Resources["Segment"],
            };
            // Only Checked is handled: picking a segment reports its value, and the segment that
            // loses its check reports nothing.
            button.Checked += (_, _) => changed(value);
            panel.Children.Add(button);
        }
        return new Border
        {
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Right,
            Child = panel,
        }.Bind(Border.BackgroundProperty, "Quaternary");
    }

    /// <summary>Bordered text input, right-aligned, for settings rows. Bordered fields open a visible well
    /// inside the row and the whole form reads as a list of inputs; the well appears on hover and focus only.</summary>
    public static TextBox FormField(string text, string prompt, Action<string>? changed = null, double width = 260)
    {
        // The prompt is kept in Tag rather than shown as text. Inside a Row, the explicit Stretch
        // is turned into Right, so the field sizes to its content between 120 and width.
        var box = new TextBox { Text = text, Tag = prompt, Style = (Style)Application.Current.Resources["FormField"], MinWidth = 120, MaxWidth = width, HorizontalAlignment = HorizontalAlignment.Stretch };
        // Fires on every edit; the initial text does not raise it, because the handler is attached
        // afterward.
        if (changed != null) box.TextChanged += (_, _) => changed(box.Text);
        return box;
    }

    public static TextBox Field(string text, string prompt, Action<string>? changed = null, double width = 200)
    {
        // A fixed width and the default TextBox style, unlike FormField.
        var box = new TextBox { Text = text, Tag = prompt, Width = width };
        if (changed != null) box.TextChanged += (_, _) => changed(box.Text);
        return box;
    }

    public static StackPanel HStack(double spacing, params UIElement?[] children)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        var first = true;
        foreach (var child in children)
        {
            if (child == null) continue;
            if (child is FrameworkElement fe)
            {
                // Stretch children are centered vertically in the row; explicit vertical
                // alignments are kept.
                fe.VerticalAlignment = fe.VerticalAlignment == VerticalAlignment.Stretch ? VerticalAlignment.Center : fe.VerticalAlignment;
                // Spacing is added to the child's own left margin: spacing 6 over an existing left
                // margin of 2 gives 8. Because the child is changed in place, putting the same
                // element into another stack adds the spacing again.
                if (!first) fe.Margin = new Thickness(spacing + fe.Margin.Left, fe.Margin.Top, fe.Margin.Right, fe.Margin.Bottom);
            }
            panel.Children.Add(child);
            first = false;
        }
        return panel;
    }

    public static StackPanel VStack(double spacing, params UIElement?[] children)
    {
        var panel = new StackPanel { Orientation = Orientation.Vertical };
        var first = true;
        foreach (var child in children)
        {
            if (child == null) continue;
            // Only the top margin grows; alignment is left alone.
            if (!first && child is FrameworkElement fe)
                fe.Margin = new Thickness(fe.Margin.Left, spacing + fe.Margin.Top, fe.Margin.Right, fe.Margin.Bottom);
            panel.Children.Add(child);
            first = false;
        }
        return panel;
    }

    /// <summary>Wires Enter on any single-line editable (TextBox or ComboBox) to run the action.</summary>
    public static void OnEnter(UIElement element, Action action)
    {
        element.KeyDown += (_, e) =>
        {
            // Handled is set before the action runs, so later KeyDown handlers for this event do
            // not also react to Enter.
            if (e.Key == Key.Return) { e.Handled = true; action(); }
        };
    }
}

internal static class FluentExtensions
{
    /// <summary>
    /// Runs apply on the item and returns that same item, so setup can continue inside an
    /// expression chain.
    /// </summary>
    public static T With<T>(this T item, Action<T> apply) { apply(item); return item; }

    public static T Bind<T>(this T element, DependencyProperty property, string resourceKey) where T : FrameworkElement
    {
        // A dynamic resource reference: the property re-resolves whenever the resource under
        // resourceKey changes.
        element.SetResourceReference(property, resourceKey);
        return element;
    }
}
