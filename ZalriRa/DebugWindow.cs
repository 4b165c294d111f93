/*
 * Builds a debug window that rebuilds its whole content from the app model each time the recorded
 * draft details, memory or settings change. A top bar holds the recording and saving switches.
 * Below it, a three-column grid puts the memory pane on the left, a separator in the middle, and
 * the recorded sessions list with the details form on the right. The chosen session is kept only
 * as a Guid in _selection. Each rebuild looks that id up again, so no control references survive
 * between renders.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ZalriRa.Core;

namespace ZalriRa;

/// <summary>Debug window: shows what each recorded reply was given and made, next to what memory holds.</summary>
internal sealed class DebugWindow : TalkWindow
{
    private readonly AppModel _app;
    private readonly ContentControl _controls = new();   // survives a re-render: it holds the toggles
    private readonly ContentControl _content = new();
    /// <summary>
    /// Id of the session shown in the details form, or null. Render falls back to the first session
    /// when this is null or no longer matches any session.
    /// </summary>
    private Guid? _selection;

    public DebugWindow(AppModel app) : base("ZalriRa Debug", false, true)
    {
        _app = app;
        Width = 820; Height = 620; MinWidth = 700; MinHeight = 460;
        var root = new DockPanel();
        var top = new Border { Padding = new Thickness(16, 10, 16, 10), BorderThickness = new Thickness(0, 0, 0, 1), Child = _controls };
        top.SetResourceReference(Border.BorderBrushProperty, "Separator");
        DockPanel.SetDock(top, Dock.Top);
        root.Children.Add(top);
        root.Children.Add(_content);
        Content = root;
        // All three sources feed the same handler, so any change in any of them triggers a full
        // rebuild.
        app.DraftDetails.Changed += OnChanged;
        app.Memory.Changed += OnChanged;
        app.Settings.Changed += OnChanged;
        // Detaches the handlers on close, so the app models stop holding and re-rendering a window
        // that is gone.
        Closed += (_, _) => { app.DraftDetails.Changed -= OnChanged; app.Memory.Changed -= OnChanged; app.Settings.Changed -= OnChanged; };
        Render();
    }

    /// <summary>
    /// Queues the rebuild on the window's dispatcher, so controls are touched on the UI thread
    /// whichever thread raised the event. It also resets _selection to the first session on every
    /// change, including memory or settings changes.
    /// </summary>
    private void OnChanged() => Dispatcher.BeginInvoke(() =>
    {
        _selection = _app.DraftDetails.Sessions.FirstOrDefault()?.Id;
        Render();
    });

    /// <summary>
    /// Replaces both the switch bar and the main content. When recording is off, it shows an empty
    /// state with a Settings button and skips the grid.
    /// </summary>
    private void Render()
    {
        var settings = _app.Settings.Values;

        // The save switch is only offered while recording is on. When recording is off, null is
        // passed in its place.
        _controls.Content = UI.HStack(16,
            UI.HStack(8, UI.Switch(settings.ShowsDraftDetails, _app.SetShowsDraftDetails), UI.Text("Record each reply", 13)),
            settings.ShowsDraftDetails ? UI.HStack(8, UI.Switch(settings.SavesDraftDetails, _app.SetSavesDraftDetails), UI.Text("Save to disk", 13)) : null);

        if (!settings.ShowsDraftDetails)
        {
            _content.Content = Unavailable(UI.Glyph.Info, "Debug is off", "Turn on Record each reply to see what each draft used.",
                UI.Push("Open Settings", () => _app.Windows.ShowSettings(SettingsTab.General)));
            return;
        }

        // Column 0 is a fixed 300 for memory, column 1 sizes to the 1-pixel line, and column 2
        // takes the rest. MemoryPane sets no column, so it lands in column 0.
        var body = new Grid();
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(300) });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        body.Children.Add(MemoryPane());

        var middleLine = new System.Windows.Shapes.Rectangle { Width = 1 };
        middleLine.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, "Separator");
        Grid.SetColumn(middleLine, 1);
        body.Children.Add(middleLine);

        UIElement right;
        var sessions = _app.DraftDetails.Sessions;
        if (sessions.Count == 0) right = Unavailable(UI.Glyph.Bubble, "No reply recorded yet", $"Hold {settings.Hotkey.DisplayName} and speak.");
        else
        {
            // Picks the remembered session if it still exists, otherwise sessions[0]. Count is
            // above zero here, so the index is valid.
            var shown = sessions.FirstOrDefault(s => s.Id == _selection) ?? sessions[0];
            var list = new ListBox { Height = 120 };
            ListBoxItem? selected = null;
            foreach (var session in sessions)
            {
                var item = new ListBoxItem { Tag = session.Id, Content = SessionRow(session) };
                list.Items.Add(item);
                if (session.Id == shown.Id) selected = item;
            }
            // The selection is set before the SelectionChanged handler is attached, so this
            // initial choice does not start another Render.
            if (selected != null) list.SelectedItem = selected;
            // A click stores the new id and rebuilds everything, including this list. The new list
            // then preselects the clicked row through the lookup above.
            list.SelectionChanged += (_, _) => { if (list.SelectedItem is ListBoxItem { Tag: Guid id }) { _selection = id; Render(); } };
            var left = new DockPanel();
            DockPanel.SetDock(list, Dock.Top);
            left.Children.Add(list);
            var leftLine = new System.Windows.Shapes.Rectangle { Height = 1 };
            leftLine.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, "Separator");
            DockPanel.SetDock(leftLine, Dock.Top);
            left.Children.Add(leftLine);
            // Added last to the DockPanel with no dock set, so the details form fills the space
            // under the list and separator.
            left.Children.Add(DetailsForm(shown));
            right = left;
        }
        Grid.SetColumn(right, 2);
        body.Children.Add(right);
        _content.Content = body;
    }

    /// <summary>
    /// Two-line list row. The first line holds an icon, "Edit" or "Reply" and the field's app, with
    /// an empty string when no field was recorded. The second line holds the local short time, with
    /// " · " and the outcome appended when an outcome exists.
    /// </summary>
    private static UIElement SessionRow(DraftDetails details)
    {
        var editDraft = details.Kind == DraftDetails.DetailsKind.Edit;
        return UI.VStack(2,
            UI.HStack(5,
                UI.Symbol(editDraft ? UI.Glyph.Pencil : UI.Glyph.Bubble, 12, "TextSecondary"),
                UI.Text(editDraft ? "Edit" : "Reply", 13, FontWeights.Medium),
                UI.Text(details.Field?.App ?? "", 13, color: "TextSecondary")),
            UI.Secondary(details.Date.ToLocalTime().ToString("t") + (details.Outcome != null ? " · " + details.Outcome : ""), 11, false));
    }

    /// <summary>
    /// Builds sections in a fixed order. The summary and header sections always appear. Each later
    /// section appears only when its part of the details is non-null.
    /// </summary>
    private UIElement DetailsForm(DraftDetails details)
    {
        var sections = new List<UIElement>();

        // This summary shows fallback text instead of hiding rows, so missing conversation or
        // recipient data is visible at a glance. A card counts as sent only when it is a non-empty
        // string.
        var conversationRows = new List<UIElement>
        {
            UI.Value("Conversation", details.Conversation?.Summary ?? "Nothing recorded"),
            UI.Value("Person", details.Recipient?.Name ?? "Nobody matched"),
            details.Recipient?.Card is { Length: > 0 } card ? LongText("Memory card", card, expanded: true) : UI.Value("Memory card", "None sent"),
            details.Recipient?.How is { } how ? UI.Value("How the person was chosen", how) : null
        };
        sections.Add(UI.Section("What it knew", null, conversationRows.ToArray()));

        // Copies the full text report to the clipboard and passes the result of that write to the
        // context packer's NoteOwnChange.
        var copy = UI.Push("Copy as Text", () => _app.ContextPacker.NoteOwnChange(ClipboardTools.Write(details.Report), false));
        copy.HorizontalAlignment = HorizontalAlignment.Right;
        // Untitled header section that names the kind and gives the local timestamp to the second.
        sections.Add(UI.Section(null, null,
            UI.Value(details.Kind == DraftDetails.DetailsKind.Edit ? "Edit" : "Reply", details.Date.ToLocalTime().ToString("d MMM yyyy HH:mm:ss")),
            details.Outcome != null ? UI.Value("Outcome", details.Outcome) : null,
            copy));

        if (details.Edit is { } edit)
            sections.Add(UI.Section("Edit mode", null,
                UI.Value("You said", edit.Instruction),
                UI.Value("Changed", edit.Scope == EditRequest.EditScope.Selection ? "The selected text" : "The whole message in the field"),
                LongText($"Text it changed ({Txt.Len(edit.Target)} characters)", edit.Target)));

        // Role falls back to "No field" and is comma-joined with the Editable value as it formats
        // to a string.
        if (details.Field is { } field)
            sections.Add(UI.Section("Where", null,
                UI.Value("App", field.App),
                UI.Value("Kind", Surfaces.Title(field.Surface)),
                UI.Value("Field", string.Join(", ", field.Role ?? "No field", field.Editable)),
                field.WindowTitle is { Length: > 0 } ? UI.Value("Window title", field.WindowTitle) : null,
                field.WebHost != null ? UI.Value("Web page", field.WebHost) : null,
                field.FocusMilliseconds is { } ms ? UI.Value("Read in", $"{ms} ms") : null));

        if (details.Conversation is { } conversation)
        {
            // Live conversations get a different glyph and a green tint. All others use the
            // secondary colour.
            var live = conversation.Status == DraftDetails.ConversationStatus.Found;
            sections.Add(UI.Section("Thread or chat history", null,
                UI.HStack(8, UI.Symbol(live ? UI.Glyph.CheckCircleFill : UI.Glyph.Circle, 13, live ? "Green" : "TextSecondary"), UI.Text(conversation.Summary, 13, null, "TextPrimary", true)),
                conversation.Elements is { } elements && conversation.ReadMilliseconds is { } readMs
                    ? UI.Value("Screen read", $"{elements} elements, {conversation.Levels ?? 0} levels up, {readMs} ms") : null,
                conversation.Text != null ? LongText("What was sent", conversation.Text, expanded: true) : null));
        }

        if (details.Recipient is { } recipient)
            sections.Add(UI.Section("Recipient", null,
                UI.Value("Who", recipient.Name ?? "Not known"),
                UI.Value("How", recipient.How),
                recipient.Card != null ? LongText("Memory card sent", recipient.Card) : UI.Value("Memory card", "None")));

        if (details.Style is { } style)
        {
            var rows = new List<UIElement?>
            {
                details.UserName != null
                    ? UI.Value("Name", details.UserName + (details.SignName != null ? ", signs as " + details.SignName : "")) : null,
                UI.Value("Knobs", style.Knobs),
                UI.Value("Samples sent", $"{style.Samples.Count} ({style.LearnedCount} learned, {style.PastedCount} pasted)")
            };
            // Each style sample becomes its own collapsed block, numbered from 1.
            rows.AddRange(style.Samples.Select((sample, index) => LongText($"Sample {index + 1}", sample)));
            sections.Add(UI.Section("You and your style", null, rows.ToArray()));
        }

        if (details.Dictation is { } dictation)
            sections.Add(UI.Section("Speech", null,
                details.Speech != null ? UI.Value("Heard by", details.Speech) : null,
                LongText(details.Kind == DraftDetails.DetailsKind.Edit ? "Instruction" : "Dictation", dictation, expanded: true)));

        // The invariant culture keeps a dot as the decimal separator, so 1.26 seconds shows as
        // "1.3 s" in every locale.
        if (details.Result is { } result)
            sections.Add(UI.Section("Draft", null,
                UI.Value("Model", $"{result.Model}, {result.Seconds.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)} s"),
                LongText("What the model wrote", result.ModelText, expanded: result.FinalText == result.ModelText),
                result.FinalText != result.ModelText
                    ? LongText($"After the {(details.Field != null ? Surfaces.Title(details.Field.Surface).ToLowerInvariant() : null) ?? "message"} layout (what was inserted)", result.FinalText, expanded: true) : null,
                details.LineBreaks != null ? UI.Value("Line breaks", details.LineBreaks) : null,
                LongText("System prompt", result.SystemPrompt),
                LongText("User prompt", result.UserPrompt)));

        return UI.Form(sections.ToArray());
    }

    /// <summary>
    /// Lists each person with their open commitments and pins, then the commitments and pins that
    /// have no person. The result is wrapped in a scroll viewer because the list can outgrow the
    /// 300-wide column.
    /// </summary>
    private UIElement MemoryPane()
    {
        var memory = _app.Memory;
        var root = new StackPanel { Margin = new Thickness(14) };
        root.Children.Add(UI.Text("Memory", 13, FontWeights.SemiBold, "TextPrimary", true));
        // The hint appears only when all three collections are empty. Any single saved item hides
        // it.
        if (memory.People.Count == 0 && memory.Commitments.Count == 0 && memory.Pins.Count == 0)
        {
            var empty = UI.Secondary("Nothing saved yet. After a reply, a chip can save a person, a promise or a pin. You can also add them from Memory in the menu.", 12, true);
            empty.Margin = new Thickness(0, 6, 0, 0);
            root.Children.Add(empty);
        }
        foreach (var person in memory.People)
        {
            // Commitments marked Done are left out here and in the loose list below. Pins have no
            // done state, so all of them are shown.
            var open = memory.CommitmentsFor(person.Id).Where(c => !c.Done).ToList();
            var pins = memory.PinsFor(person.Id);
            var entry = UI.VStack(3,
                UI.Text(person.Name, 13, FontWeights.SemiBold, "TextPrimary", true),
                person.Aliases.Count > 0 ? UI.Secondary(string.Join(", ", person.Aliases), 11, true) : null,
                person.Notes.Length > 0 ? UI.Text(person.Notes, 12, null, "TextPrimary", true) : null,
                open.Count > 0 ? UI.Text("To do: " + string.Join("; ", open.Select(c => c.Text)), 11, null, "TextPrimary", true) : null,
                pins.Count > 0 ? UI.Text("Pinned: " + string.Join("; ", pins.Select(p => p.Text)), 11, null, "TextPrimary", true) : null);
            entry.Margin = new Thickness(0, 8, 0, 0);
            root.Children.Add(entry);
        }
        // Loose means PersonId is null. Commitments tied to a person were already shown under that
        // person.
        var openLoose = memory.Commitments.Where(c => c.PersonId == null && !c.Done).ToList();
        if (openLoose.Count > 0)
        {
            var commitmentsTitle = UI.Text("Commitments", 13, FontWeights.SemiBold, "TextPrimary", true);
            commitmentsTitle.Margin = new Thickness(0, 12, 0, 0);
            root.Children.Add(commitmentsTitle);
            foreach (var commitment in openLoose) root.Children.Add(UI.Text(commitment.Text, 12, null, "TextPrimary", true));
        }
        var loosePins = memory.Pins.Where(p => p.PersonId == null).ToList();
        if (loosePins.Count > 0)
        {
            var pinsTitle = UI.Text("Pins", 13, FontWeights.SemiBold, "TextPrimary", true);
            pinsTitle.Margin = new Thickness(0, 12, 0, 0);
            root.Children.Add(pinsTitle);
            foreach (var pin in loosePins) root.Children.Add(UI.Text(pin.Text, 12, null, "TextPrimary", true));
        }
        return new ScrollViewer { Content = root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    /// <summary>
    /// Collapsible block: a plain button with a chevron toggles a read-only, borderless TextBox.
    /// The TextBox lets the text be selected and copied while staying uneditable. Collapsed removes
    /// it from layout rather than just hiding it.
    /// </summary>
    private static UIElement LongText(string title, string text, bool expanded = false)
    {
        var body = new TextBox
        {
            Text = text, IsReadOnly = true, TextWrapping = TextWrapping.Wrap, BorderThickness = new Thickness(0),
            Background = Brushes.Transparent, FontSize = 12, Padding = new Thickness(0, 2, 0, 2),
            Visibility = expanded ? Visibility.Visible : Visibility.Collapsed
        };
        var chevron = UI.Symbol(expanded ? UI.Glyph.Chevron : "\uE76C", 9, "TextSecondary");
        // The button is created with an empty action, and the real toggle is attached through
        // Click just below.
        var button = UI.Plain(UI.HStack(6, chevron, UI.Text(title, 13)), () => { });
        button.HorizontalAlignment = HorizontalAlignment.Left;
        button.Click += (_, _) =>
        {
            // The next state is read from the body's current visibility, so each click flips both
            // the body and the chevron together.
            var shown = body.Visibility != Visibility.Visible;
            body.Visibility = shown ? Visibility.Visible : Visibility.Collapsed;
            chevron.Text = shown ? UI.Glyph.Chevron : "\uE76C";
        };
        return UI.VStack(4, button, body);
    }

    /// <summary>
    /// Centred empty-state panel made of a large glyph, a title, a wrapped description and an
    /// optional button. The button is centred before it is stacked.
    /// </summary>
    private static UIElement Unavailable(string glyph, string title, string description, Button? action = null)
    {
        var symbol = UI.Symbol(glyph, 30, "TextTertiary");
        symbol.HorizontalAlignment = HorizontalAlignment.Center;
        if (action != null) action.HorizontalAlignment = HorizontalAlignment.Center;
        var stack = UI.VStack(8,
            symbol,
            UI.Text(title, 15, FontWeights.SemiBold, "TextPrimary", align: TextAlignment.Center),
            UI.Text(description, 13, null, "TextSecondary", align: TextAlignment.Center),
            action);
        stack.HorizontalAlignment = HorizontalAlignment.Center;
        stack.VerticalAlignment = VerticalAlignment.Center;
        return stack;
    }
}
