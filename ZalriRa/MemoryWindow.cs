/*
 * Shows the assistant's stored memory (commitments, person cards and pins) in a window with a
 * search box, section tabs, export and wipe. Every change goes through MemoryStore; the store's
 * Changed event then makes the window rebuild its whole content through Render. Render runs the
 * current search, rebuilds the tab strip with counts, and swaps the body for the list of the
 * selected section. Row controls save their edits straight to the store, and the store's event
 * refreshes the view afterwards. Window state (query, section, selected person) lives in fields so
 * it survives each rebuild.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ZalriRa.Core;
using Application = System.Windows.Application;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using Control = System.Windows.Controls.Control;
using ListBox = System.Windows.Controls.ListBox;
using Pin = ZalriRa.Core.Pin;
using TextBox = System.Windows.Controls.TextBox;

namespace ZalriRa;

/// <summary>What ZalriRa remembers and learns about you, everything kept only on this computer.</summary>
internal sealed class MemoryWindow : TalkWindow
{
    /// <summary>
    /// Store that every read and edit goes through; its Changed event drives re-rendering.
    /// </summary>
    private readonly MemoryStore _memory;
    /// <summary>
    /// Placeholder whose content Render replaces with a freshly built tab strip each time.
    /// </summary>
    private readonly ContentControl _segments = new();
    /// <summary>
    /// Placeholder for the active section's content, rebuilt on every Render.
    /// </summary>
    private readonly ContentControl _body = new();
    /// <summary>
    /// Kept in a field so Render can disable it when there is nothing stored.
    /// </summary>
    private readonly Button _wipe;
    /// <summary>
    /// Current search text; an empty string is passed to Search as is.
    /// </summary>
    private string _query = "";
    /// <summary>
    /// Active tab; the enum default makes Commitments the first section shown.
    /// </summary>
    private Section _section;
    /// <summary>
    /// Person whose card is open in the People section, kept by id so the selection survives
    /// rebuilds; null shows the empty placeholder instead.
    /// </summary>
    private Guid? _selectedPerson;
    /// <summary>
    /// While true, a queued OnChanged call skips its render.
    /// </summary>
    private bool _suspend;

    public MemoryWindow(MemoryStore memory)
        : base("ZalriRa Memory", resizable: true)
    {
        _memory = memory;
        Width = 760;
        Height = 540;
        MinWidth = 680;
        MinHeight = 440;

        // Each keystroke stores the query and rebuilds the view, so filtering is live with no
        // submit step.
        TextBox search = UI.Field("", "Search memory", text =>
        {
            _query = text;
            Render();
        }, 200);

        DockPanel header = new() { Margin = new Thickness(12) };
        DockPanel.SetDock(search, Dock.Right);
        header.Children.Add(search);
        header.Children.Add(_segments);

        _wipe = UI.Push("Wipe All…", Wipe, destructive: true);
        Button export = UI.Push("Export…", Export);
        TextBlock footer = UI.Text($"Stored only on this PC, in {Path.Combine("%APPDATA%", "ZalriRa", "memory.json")}.",
            12, color: "TextSecondary");
        footer.VerticalAlignment = VerticalAlignment.Center;
        DockPanel footerPanel = new() { Margin = new Thickness(12) };
        StackPanel buttons = UI.HStack(8, export, _wipe);
        DockPanel.SetDock(buttons, Dock.Right);
        footerPanel.Children.Add(buttons);
        footerPanel.Children.Add(footer);

        // Nail header and footer top and bottom, body fills what's left.
        DockPanel layout = new();
        DockPanel.SetDock(header, Dock.Top);
        DockPanel.SetDock(footerPanel, Dock.Bottom);
        layout.Children.Add(header);
        layout.Children.Add(Line());
        // Line() isn't kept in a variable, so the separator just added is reached as the last
        // child to dock it.
        DockPanel.SetDock(layout.Children[^1], Dock.Top);
        layout.Children.Add(footerPanel);
        layout.Children.Add(Line());
        DockPanel.SetDock(layout.Children[^1], Dock.Bottom);
        // Added last with no dock set, so it is the child that fills the space left between the
        // separators.
        layout.Children.Add(_body);
        Content = layout;

        // The handler is removed on Closed so the store stops calling into a closed window and
        // holds no reference to it.
        memory.Changed += OnChanged;
        Closed += (_, _) => memory.Changed -= OnChanged;
        // First render, after the layout is in place and the store subscription exists.
        Render();
    }

    private void OnChanged()
    {
        // Queues the render on the window's dispatcher so it runs on the UI thread, whichever
        // thread raises Changed.
        Dispatcher.BeginInvoke(() => { if (!_suspend) Render(); });
    }

    /// <summary>
    /// Builds a 1-pixel-high bar whose fill follows the "Separator" resource, so it follows theme
    /// changes.
    /// </summary>
    private static System.Windows.Shapes.Rectangle Line()
    {
        System.Windows.Shapes.Rectangle line = new() { Height = 1 };
        line.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, "Separator");
        return line;
    }

    /// <summary>
    /// Rebuilds the tab strip and body from scratch; controls from the previous render are dropped,
    /// so row controls must not hold state that must outlive a change.
    /// </summary>
    private void Render()
    {
        MemoryStore.SearchResults results = _memory.Search(_query);
        // Tab counts come from the filtered results; the Commitments count only includes open
        // items, so 3 matches with 1 done show "Commitments (2)".
        _segments.Content = UI.Segmented(
        [
            ($"Commitments ({results.Commitments.Count(c => !c.Done)})", Section.Commitments),
            ($"People ({results.People.Count})", Section.People),
            ($"Pins ({results.Pins.Count})", Section.Pins),
        ], _section, section => { _section = section; Render(); });
        ((FrameworkElement)_segments.Content).HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        // Wipe is offered only when the unfiltered data holds something, not just the current
        // search results.
        _wipe.IsEnabled = !_memory.Data.IsEmpty;

        // Any value other than Commitments or People falls through to the pins list.
        _body.Content = _section switch
        {
            Section.Commitments => CommitmentList(results.Commitments),
            Section.People => PeoplePane(results.People),
            _ => PinList(results.Pins),
        };
    }

    /// <summary>
    /// Lists the given commitments in a scrollable stack, or a help placeholder when the list is
    /// empty, which also happens when the search matches none.
    /// </summary>
    private UIElement CommitmentList(List<Commitment> commitments)
    {
        if (commitments.Count == 0)
            return Empty(UI.Glyph.List, "No commitments",
                "When a reply promises something (“I'll send the contract Friday”), ZalriRa offers to save it here. Nothing is saved unless you click the offer.");
        StackPanel stack = new() { Margin = new Thickness(12, 6, 12, 6) };
        foreach (Commitment commitment in commitments)
            stack.Children.Add(CommitmentRow(commitment));
        return Scroll(stack);
    }

    /// <summary>
    /// Every control writes straight to the store, keyed by the commitment's id or through a copy
    /// made with "with", and the store's change event brings the rebuilt row.
    /// </summary>
    private UIElement CommitmentRow(Commitment commitment)
    {
        CheckBox done = new()
        {
            IsChecked = commitment.Done,
            VerticalAlignment = VerticalAlignment.Center,
            ToolTip = commitment.Done ? "Mark as open" : "Mark as done",
        };
        done.Checked += (_, _) => _memory.SetDone(commitment.Id, true);
        done.Unchecked += (_, _) => _memory.SetDone(commitment.Id, false);

        TextBox textBox = InlineEdit(commitment.Text, text => _memory.UpdateCommitment(commitment with { Text = text }));
        if (commitment.Done)
        {
            textBox.TextDecorations = TextDecorations.Strikethrough;
            textBox.SetResourceReference(Control.ForegroundProperty, "TextSecondary");
        }

        // Due dates are stored in UTC. The cutoff is local midnight at the start of tomorrow, in
        // UTC, so anything due today or earlier counts as overdue while still open; for example, a
        // commitment due today at 12:00 local is overdue, and one due tomorrow at 09:00 is not.
        bool overdue = commitment.Due is { } due && due < DateTime.Now.Date.AddDays(1).ToUniversalTime() && !commitment.Done;
        StackPanel details = UI.HStack(8,
            PersonPicker(commitment.PersonId, id => _memory.UpdateCommitment(commitment with { PersonId = id })),
            DueControl(commitment.Due, overdue, due => _memory.UpdateCommitment(commitment with { Due = due })));

        StackPanel content = UI.VStack(3, textBox, details);
        return RowWithDelete(UI.HStack(10, done, content), "Delete this commitment", () => _memory.DeleteCommitment(commitment.Id));
    }

    /// <summary>
    /// Without a date it shows an "Add due date" link. With one it shows the local date, which
    /// opens a calendar popup, and a clear button that passes null to the callback.
    /// </summary>
    private UIElement DueControl(DateTime? due, bool overdue, Action<DateTime?> changed)
    {
        if (due is not { } value)
        {
            // The default due time is 12:00 local tomorrow, converted to UTC before it is saved.
            Button add = UI.Link("Add due date", () => changed(DateTime.Now.Date.AddDays(1).AddHours(12).ToUniversalTime()));
            add.FontSize = 12;
            return add;
        }

        Calendar calendar = new() { SelectedDate = value.ToLocalTime().Date, DisplayDate = value.ToLocalTime().Date };
        System.Windows.Controls.Primitives.Popup popup = new() { Child = calendar, StaysOpen = false, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        Button label = UI.Plain(UI.HStack(4,
            UI.Symbol(UI.Glyph.Calendar, 12, overdue ? "Orange" : "TextSecondary"),
            UI.Text(value.ToLocalTime().ToString("d"), 12, color: "TextPrimary")), () => popup.IsOpen = true, "Change the due date");
        popup.PlacementTarget = label;
        calendar.SelectedDatesChanged += (_, _) =>
        {
            if (calendar.SelectedDate is not { } picked) return;
            popup.IsOpen = false;
            // The picked calendar date is set to 12:00 local and converted to UTC, the same form
            // the add link writes.
            changed(DateTime.SpecifyKind(picked.Date.AddHours(12), DateTimeKind.Local).ToUniversalTime());
        };

        Button clear = UI.Plain(UI.Symbol(UI.Glyph.Close, 9, "TextTertiary"), () => changed(null), "Remove the due date");
        StackPanel row = UI.HStack(4, label, clear);
        // The popup sits in the same Grid as the row, so it is part of the returned element and is
        // dropped along with it on the next render.
        Grid holder = new();
        holder.Children.Add(row);
        holder.Children.Add(popup);
        return holder;
    }

    /// <summary>
    /// Two panes: a fixed 230-pixel list of people with an Add button underneath, a divider, and
    /// the editor for the selected person filling the rest.
    /// </summary>
    private UIElement PeoplePane(List<Person> people)
    {
        ListBox list = new();
        foreach (Person person in people)
        {
            string details = Details(person);
            ListBoxItem item = new() { Tag = person.Id };
            item.Content = UI.VStack(2, UI.Text(person.Name, 13, color: "TextPrimary"),
                details.Length > 0 ? UI.Secondary(details, 11) : null);
            list.Items.Add(item);
            // The saved selection is restored before SelectionChanged is wired up, so restoring it
            // doesn't trigger another render.
            if (_selectedPerson is { } selected && person.Id == selected) list.SelectedItem = item;
        }
        list.SelectionChanged += (_, _) => { _selectedPerson = (list.SelectedItem as ListBoxItem)?.Tag as Guid?; Render(); };

        // Creates a card named "New person" and selects it, so its editor opens right away.
        Button add = UI.Plain(UI.Label("Add Person", UI.Glyph.Plus, 12, "TextPrimary", "TextSecondary"), () => { _selectedPerson = _memory.AddPerson("New person").Id; Render(); });
        add.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        add.Margin = new Thickness(8);
        DockPanel column = new();
        DockPanel.SetDock(add, Dock.Bottom);
        column.Children.Add(add);
        column.Children.Add(list);

        Grid layout = new();
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(230) });
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        layout.Children.Add(column);
        System.Windows.Shapes.Rectangle divider = new() { Width = 1 };
        divider.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, "Separator");
        Grid.SetColumn(divider, 1);
        layout.Children.Add(divider);

        // The person is looked up in the whole store, not in the filtered list, so a selected card
        // stays open even when the search hides it from the list.
        Person? selectedPerson = _selectedPerson is { } id ? _memory.Person(id) : null;
        UIElement detail = selectedPerson is not null
            ? PersonEditor(selectedPerson)
            : Empty(UI.Glyph.Person, people.Count == 0 ? "No people yet" : "Pick a person", "A person card tells ZalriRa who you're replying to: their name, emails or handles, and notes. It's used when their name or email shows up in the thread you reply to.");
        Grid.SetColumn(detail, 2);
        layout.Children.Add(detail);
        return layout;
    }

    private string Details(Person person)
    {
        List<string> parts = [];
        if (person.Aliases.FirstOrDefault() is { } first) parts.Add(first);
        int open = _memory.CommitmentsFor(person.Id).Count(c => !c.Done);
        if (open > 0) parts.Add($"{open} open");
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// Edits go into local copies of name, aliases and notes, and are only written on Save; the
    /// Save button stays enabled only while something differs and the name isn't blank.
    /// </summary>
    private UIElement PersonEditor(Person person)
    {
        string name = person.Name;
        string aliases = string.Join(", ", person.Aliases);
        string notes = person.Notes;
        // Aliases are parsed the same way as in Split and compared in order, so only reordering or
        // real edits count as a change, not extra spaces or commas.
        bool Changed() => name != person.Name || !aliases.Split(',', '\n').Select(s => s.Trim()).Where(s => s.Length > 0).SequenceEqual(person.Aliases) || notes != person.Notes;

        void Save()
        {
            if (!Changed() || Txt.IsBlank(name)) return;
            // The flag is raised around the update, then the editor renders itself right after.
            _suspend = true;
            _memory.UpdatePerson(person with { Name = name, Aliases = Split(aliases), Notes = notes });
            _suspend = false;
            Render();
        }

        Button save = UI.Push("Save", Save, prominent: true);
        // Marked as default so Enter in the single-line fields triggers Save.
        save.IsDefault = true;
        void UpdateSave() => save.IsEnabled = Changed() && !Txt.IsBlank(name);
        UpdateSave();

        TextBox nameBox = UI.FormField(name, "", text => { name = text; UpdateSave(); }, 260);
        TextBox aliasesBox = UI.FormField(aliases, "marta@company.example, @marta", text => { aliases = text; UpdateSave(); }, 260);
        TextBox notesBox = new() { Text = notes, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 70, VerticalContentAlignment = System.Windows.VerticalAlignment.Top };
        notesBox.TextChanged += (_, _) => { notes = notesBox.Text; UpdateSave(); };

        Button? merge = null;
        // Merge targets are taken when the editor is built, so the menu lists the cards that
        // existed at that render.
        List<Person> others = _memory.People.Where(p => p.Id != person.Id).ToList();
        if (others.Count > 0)
        {
            merge = UI.Push("Merge Into…", () => { }, help: "Combine this card with another one: names, emails, notes, commitments and pins move over.");
            merge.Click += (_, _) =>
            {
                ContextMenu menu = new() { PlacementTarget = merge, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
                foreach (Person other in others)
                {
                    MenuItem item = new() { Header = other.Name };
                    // Pending edits are saved first, so they go into the merge; the selection is
                    // then cleared.
                    item.Click += (_, _) => { Save(); _memory.Merge(person.Id, other.Id); _selectedPerson = null; Render(); };
                    menu.Items.Add(item);
                }
                menu.IsOpen = true;
            };
        }

        Button delete = UI.Push("Delete…", () =>
        {
            // Nothing happens unless the confirmation dialog is accepted.
            if (!Alert.Confirm($"Delete {person.Name}?", "Their commitments and pins stay in Memory, without a person.", "Delete")) return;
            _memory.DeletePerson(person.Id);
            _selectedPerson = null;
            Render();
        }, destructive: true);
        DockPanel lastRow = new();
        DockPanel.SetDock(delete, Dock.Right);
        lastRow.Children.Add(delete);
        lastRow.Children.Add(UI.HStack(8, save, merge));

        List<UIElement> sections =
        [
            UI.Section(null, "Sent with a draft only when this person is matched or picked for it. Secrets are stripped when saved.",
                UI.Row("Name", nameBox),
                UI.Row("Emails and handles", aliasesBox),
                UI.VStack(4, UI.Text("Notes", 13, color: "TextPrimary", wrap: true), notesBox))
        ];

        // Linked commitments and pins are shown here read-only; they are edited in their own
        // sections.
        List<Commitment> commitments = _memory.CommitmentsFor(person.Id);
        if (commitments.Count > 0)
            sections.Add(UI.Section("Commitments", null, commitments.Select(c => UI.Label(c.Text,
                c.Done ? UI.Glyph.CheckCircle : UI.Glyph.Circle, color: c.Done ? "TextSecondary" : "TextPrimary", iconColor: "TextSecondary")).ToArray()));
        List<Pin> pins = _memory.PinsFor(person.Id);
        if (pins.Count > 0)
            sections.Add(UI.Section("Pins", null, pins.Select(p => UI.Label(p.Text, UI.Glyph.Pin, color: "TextPrimary", iconColor: "TextSecondary")).ToArray()));
        sections.Add(UI.Section(null, null, lastRow));
        return UI.Form(sections.ToArray());
    }

    private static List<string> Split(string text) =>
        text.Split(',', '\n').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();

    /// <summary>
    /// Each pin row has an inline text editor, a person picker, the pin's thread text when present,
    /// and a delete button.
    /// </summary>
    private UIElement PinList(List<Pin> pins)
    {
        if (pins.Count == 0)
            return Empty(UI.Glyph.Pin, "No pins", "Say “note to self: …” or “pin that …” while dictating a reply, and ZalriRa offers to keep that fact here. It stays out of the message.");
        StackPanel stack = new() { Margin = new Thickness(12, 6, 12, 6) };
        foreach (Pin pin in pins)
        {
            TextBox textBox = InlineEdit(pin.Text, text => _memory.UpdatePin(pin with { Text = text }));
            StackPanel details = UI.HStack(8,
                PersonPicker(pin.PersonId, id => _memory.UpdatePin(pin with { PersonId = id })),
                pin.Thread is { } thread
                    ? UI.Text(thread, 12, color: "TextSecondary", maxWidth: 260)
                    : null);
            UIElement row = UI.HStack(10, UI.Symbol(UI.Glyph.Pin, 13, "TextSecondary"), UI.VStack(3, textBox, details));
            stack.Children.Add(RowWithDelete(row, "Delete this pin", () => _memory.DeletePin(pin.Id)));
        }
        return Scroll(stack);
    }

    /// <summary>
    /// Borderless text box that commits on Enter or when it loses focus. Blank text puts back the
    /// original, unchanged text saves nothing, and other text is trimmed and passed to save.
    /// </summary>
    private TextBox InlineEdit(string value, Action<string> save)
    {
        TextBox box = new() { Text = value, BorderThickness = new Thickness(0), Background = Brushes.Transparent, Padding = new Thickness(0), MinWidth = 300 };
        void Commit()
        {
            string trimmed = Txt.Trim(box.Text);
            if (trimmed.Length == 0) box.Text = value;
            else if (trimmed != value) save(trimmed);
        }
        box.LostKeyboardFocus += (_, _) => Commit();
        UI.OnEnter(box, Commit);
        return box;
    }

    /// <summary>
    /// The menu is built at click time from the store's current people, so it lists cards added
    /// after the row was rendered; "No person" always comes first.
    /// </summary>
    private UIElement PersonPicker(Guid? personId, Action<Guid?> changed)
    {
        string name = _memory.Person(personId)?.Name ?? "No person";
        Button button = UI.Plain(UI.Label(name, UI.Glyph.Person, 12, "TextSecondary", "TextSecondary"), () => { });
        button.Click += (_, _) =>
        {
            ContextMenu menu = new() { PlacementTarget = button, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
            MenuItem none = new() { Header = "No person" };
            none.Click += (_, _) => changed(null);
            menu.Items.Add(none);
            if (_memory.People.Count > 0)
                menu.Items.Add(new Separator { Style = (Style)Application.Current.Resources["MenuSeparator"] });
            foreach (Person person in _memory.People)
            {
                MenuItem item = new() { Header = person.Name };
                item.Click += (_, _) => changed(person.Id);
                menu.Items.Add(item);
            }
            menu.IsOpen = true;
        };
        return button;
    }

    /// <summary>
    /// Puts the delete button on the right of the content and draws a bottom border under the row;
    /// the delete action runs with no confirmation.
    /// </summary>
    private static UIElement RowWithDelete(UIElement content, string help, Action delete)
    {
        DockPanel row = new() { Margin = new Thickness(0, 5, 0, 5) };
        Button button = UI.Plain(UI.Symbol(UI.Glyph.Trash, 13, "TextSecondary"), delete, help);
        DockPanel.SetDock(button, Dock.Right);
        row.Children.Add(button);
        row.Children.Add(content);
        Border line = new() { BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(4, 2, 4, 2) };
        line.Child = row;
        line.SetResourceReference(Border.BorderBrushProperty, "Separator");
        return line;
    }

    /// <summary>
    /// Centered icon, title and wrapped help text, used when a section has nothing to show.
    /// </summary>
    private static UIElement Empty(string glyph, string title, string detail)
    {
        TextBlock icon = UI.Symbol(glyph, 28, "TextTertiary");
        icon.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        StackPanel stack = UI.VStack(8, icon,
            UI.Text(title, 13, FontWeights.SemiBold, wrap: true, align: TextAlignment.Center),
            UI.Text(detail, 12, color: "TextSecondary", wrap: true, maxWidth: 380, align: TextAlignment.Center));
        stack.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        stack.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        stack.Margin = new Thickness(24);
        return stack;
    }

    /// <summary>
    /// Vertical scrollbar appears only when the content is too tall.
    /// </summary>
    private static System.Windows.Controls.ScrollViewer Scroll(UIElement content) => new()
    {
        Content = content,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
    };

    /// <summary>
    /// Writes the store's JSON export to a path the user picks; cancelling the dialog writes
    /// nothing, and a failed write shows its message in an alert.
    /// </summary>
    private void Export()
    {
        Microsoft.Win32.SaveFileDialog dialog = new() { FileName = "ZalriRa Memory.json", Filter = "JSON|*.json" };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            File.WriteAllText(dialog.FileName, _memory.ExportJson());
            Log.Memory.Info("Memory exported");
        }
        catch (Exception ex)
        {
            Alert.Show("Couldn't export", ex.Message);
        }
    }

    /// <summary>
    /// Confirms with counts from the whole store, such as "1 person, 3 commitments and 0 pins".
    /// Clearing the selection first means the next render, started by the store's Changed event,
    /// opens no editor for a deleted card.
    /// </summary>
    private void Wipe()
    {
        static string Count(int value, string one, string many) => $"{value} {(value == 1 ? one : many)}";
        MemoryData data = _memory.Data;
        if (!Alert.Confirm("Delete everything ZalriRa remembers?",
                $"This removes {Count(data.People.Count, "person", "people")}, {Count(data.Commitments.Count, "commitment", "commitments")} and {Count(data.Pins.Count, "pin", "pins")} from this PC. It can't be undone. Export first to keep a copy.",
                "Delete Everything"))
            return;
        _selectedPerson = null;
        _memory.Wipe();
    }

    private enum Section { Commitments, People, Pins }
}
