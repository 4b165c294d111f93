/*
 * Builds the capsule's WPF visual tree from an OverlayModel and rebuilds it on each Render call.
 * Render chooses a row builder from the model's Phase. Each builder reads model values and
 * assembles text, badges, buttons and offer chips through the UI helpers. Most buttons take the
 * model's callback delegate at build time, so a callback assigned later only takes effect after
 * the next Render. Fitting and Measure size and truncate text against maximum widths. Shake and
 * Spinner attach the row animations.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using ZalriRa.Core;
using Txt = ZalriRa.Core.Txt;

namespace ZalriRa;

/// <summary>
/// Builds the capsule's contents for whichever phase the model is in.
/// </summary>
sealed class OverlayView
{
	/// <summary>
	/// The same 18 sets the outer margin and the shadow blur radius, which leaves room around the
	/// glass for the shadow. It is also the size of the close button.
	/// </summary>
	public const double ShadowMargin = 18;

	private readonly OverlayModel _model;
	private readonly Border _glass;
	private readonly ContentControl _content;
	/// <summary>
	/// Holds the meter built by the latest ListeningRow and is null when any other phase is
	/// showing.
	/// </summary>
	private LevelBars? _bars;

	/// <summary>The outer element, with room around the glass for its shadow.</summary>
	public Grid Root { get; }

	/// <summary>Half of the glass's height, capped at 22.</summary>
	public double CornerRadius { get; private set; } = 22;

	/// <summary>The widest the glass may grow.</summary>
	public double MaxWidth { get; set; } = 1200;

	public OverlayView(OverlayModel model)
	{
		_model = model;
		_content = new ContentControl();

		_glass = new Border
		{
			Padding = new Thickness(24, 12, 24, 12),
			MinHeight = 48,
			MinWidth = 180,
			BorderThickness = new Thickness(1),
			Child = _content,
		};
		_glass.Effect = new DropShadowEffect
		{
			BlurRadius = ShadowMargin, ShadowDepth = 3,
			Direction = 270, Opacity = 0.28,
		};

		// The glass is the grid's only child, so the grid is the glass plus an 18-unit margin on
		// every side.
		Root = new Grid { Margin = new Thickness(ShadowMargin) };
		Root.Children.Add(_glass);
		// A pill while short, rounded corners once it grows taller.
		_glass.SizeChanged += (_, e) =>
		{
			// The radius is half the new height, capped at 22. A glass at its 48-unit minimum
			// height gives min(24, 22) = 22.
			CornerRadius = Math.Min(e.NewSize.Height / 2.0, 22);
			_glass.CornerRadius = new CornerRadius(CornerRadius);
		};
	}

	public void Render()
	{
		// The meter is dropped first so that a phase without a ListeningRow leaves _bars null.
		_bars = null;
		_glass.MaxWidth = MaxWidth;

		// New brushes are made on every render, so a theme change shows up the next time Render
		// runs.
		bool dark = ThemeManager.IsDark;
		_glass.Background = new LinearGradientBrush(
			dark ? Color.FromArgb(240, 58, 58, 60) : Color.FromArgb(242, 252, 252, 253),
			dark ? Color.FromArgb(240, 44, 44, 46) : Color.FromArgb(242, 241, 241, 244),
			90);
		_glass.BorderBrush = new SolidColorBrush(dark ? Color.FromArgb(46, 255, 255, 255) : Color.FromArgb(31, 0, 0, 0));

		// The Message phase shows a row only when the model holds a message. Without one, and for
		// any phase not listed, the content is set to null and the glass is empty.
		_content.Content = _model.Phase switch
		{
			OverlayPhase.Listening                        => ListeningRow(),
			OverlayPhase.Transcribing or OverlayPhase.Drafting => DraftingRow(),
			OverlayPhase.Inserted                         => InsertedRow(),
			OverlayPhase.Pending                          => PendingCard(),
			OverlayPhase.Message when _model.Message is { } message => MessageRow(message),
			OverlayPhase.Limit                            => LimitRow(),
			_ => null,
		};
	}

	private UIElement ListeningRow()
	{
		// The meter reads Level through a lambda, so it always sees the model's current value and
		// not a value copied at build time.
		_bars = new LevelBars(() => _model.Level);
		bool isEmpty = _model.Transcript.Length == 0;
		string idle = _model.IsEditing ? "Say how to change it…" : "Listening…";
		// With no transcript yet, the idle prompt is shown; in hands-free mode the prompt also
		// tells the user to tap the hotkey to finish. Once words arrive, the transcript replaces
		// the prompt.
		string word = isEmpty ? (_model.HandsFree ? $"{idle} tap {_model.HotkeyName} to finish" : idle) : _model.Transcript;
		// Only a real transcript is head-truncated, so its newest words stay visible. The idle
		// prompt uses secondary text instead.
		var spoken = Fitting(word, 13, maxWidth: 340, headTruncation: !isEmpty, secondary: isEmpty);
		spoken.MinWidth = 96;

		return UI.HStack(10,
			_model.IsEditing ? EditTag() : null,
			_bars.Element,
			spoken,
			Badges(),
			CloseButton());
	}

	/// <summary>The accent "Edit" tag shown while a spoken edit is under way.</summary>
	private static Border EditTag()
	{
		var content = UI.HStack(4,
			UI.Symbol(UI.Glyph.Pencil, 10, "OnAccent"),
			UI.Text("Edit", 11, FontWeights.SemiBold, "OnAccent", false));
		var tag = new Border
		{
			CornerRadius = new CornerRadius(9),
			Padding = new Thickness(7, 3, 7, 3),
			Child = content,
		};
		tag.ToolTip = "Edit mode: what you say changes the text in the field.";
		tag.SetResourceReference(Border.BackgroundProperty, "Accent");
		return tag;
	}

	private UIElement DraftingRow()
	{
		// Transcribing wins over editing. The "Editing…" title appears only in the Drafting phase
		// while an edit is under way.
		string title = _model.Phase == OverlayPhase.Transcribing ? "Got it…"
			: _model.IsEditing ? "Editing…" : "Drafting reply…";
		var text = UI.VStack(2,
			Fitting(title, 13, FontWeights.Medium, maxWidth: 280),
			_model.Transcript.Length > 0 ? Fitting("“" + _model.Transcript + "”", 12, lines: 2, maxWidth: 300, secondary: true) : null);

		return UI.HStack(10, _model.IsEditing ? EditTag() : null, Spinner(16), text, Badges(), CloseButton());
	}

	private UIElement InsertedRow()
	{
		// Undo and Copy Original appear only when EditedOriginal is set. The close button appears
		// only when there are offers or an edit to dismiss.
		var children = new List<UIElement?>
		{
			UI.Symbol(UI.Glyph.CheckCircleFill, 15, "Green"),
			Fitting(_model.InsertedNote ?? "Inserted. Review it, then press Send.", 13, lines: 2, maxWidth: 340),
			_model.EditedOriginal is null ? null : Small(UI.Push("Undo", _model.OnUndoEdit, help: "Put the original text back (the same as Ctrl+Z in the app)")),
			_model.EditedOriginal is null ? null : Small(UI.Push("Copy Original", _model.OnCopyOriginal, help: "Copy the text as it was before the edit")),
			_model.ShowsDetailsButton ? DetailsButton() : null,
			(_model.Offers.Count > 0 || _model.EditedOriginal is not null) ? Margined(CloseButton(), 8) : null,
		};

		var row = UI.HStack(8, children.ToArray());
		// Without save offers the single row is the whole result. The chip panel below is built
		// only when there are offers.
		if (_model.Offers.Count == 0) return row;

		// One or two chips sit side by side. Three or more are stacked vertically so the capsule
		// does not grow too wide.
		Panel chips = _model.Offers.Count <= 2
			? new StackPanel { Orientation = Orientation.Horizontal }
			: new StackPanel();
		foreach (var offer in _model.Offers)
		{
			var chip = Chip(offer);
			var stack = chips as StackPanel;
			// Every chip except the first gets a 6-unit gap: on the left side when the panel is
			// horizontal, on the top when it is vertical.
			chip.Margin = stack?.Orientation == Orientation.Horizontal
				? new Thickness(chips.Children.Count == 0 ? 0 : 6, 0, 0, 0)
				: new Thickness(0, chips.Children.Count == 0 ? 0 : 6, 0, 0);
			// Stretch would hand it the whole width; it is as compact as its content.
			chip.HorizontalAlignment = HorizontalAlignment.Left;
			chips.Children.Add(chip);
		}
		return UI.VStack(8, row, chips);
	}

	private FrameworkElement Chip(SaveOffer offer)
	{
		// Whether the offer is saved is checked against SavedOffers each time the chip is built.
		// Marking an offer saved therefore needs a new Render to change its glyph, title and
		// colour.
		bool Saved() => _model.SavedOffers.Contains(offer.Id);
		string Glyph() => Saved() ? UI.Glyph.Check : offer.Kind switch
		{
			SaveOffer.CommitmentOffer => UI.Glyph.List,
			SaveOffer.PersonOffer => UI.Glyph.PersonAdd,
			SaveOffer.AliasOffer => UI.Glyph.At,
			_ => UI.Glyph.Pin,
		};
		string Title() => Saved() ? "Saved to Memory" : ChipTitle(offer.Title);
		var content = UI.HStack(5,
			UI.Symbol(Glyph(), 11, Saved() ? "Green" : "TextPrimary"),
			UI.Text(Title(), 12, FontWeights.Medium, Saved() ? "Green" : "TextPrimary", false));
		var chip = new Border
		{
			CornerRadius = new CornerRadius(11),
			Padding = new Thickness(9, 4, 9, 4),
			Child = content,
		};
		chip.SetResourceReference(Border.BackgroundProperty, "Quaternary");
		// The click reads _model.OnAcceptOffer when it fires, not when the chip is built, so the
		// chip always calls the handler assigned at that moment.
		var button = UI.Plain(chip, () => _model.OnAcceptOffer(offer),
			Saved() ? "Saved. Edit or delete it in Memory." : "Save to Memory. Ignore it and nothing is stored.");
		// A saved chip is disabled, so clicking it again cannot call OnAcceptOffer a second time.
		button.IsEnabled = !Saved();
		if (Saved()) button.Opacity = 1;
		return button;
	}

	/// <summary>A title can be a whole sentence (a hard rule); one line fits the orb.</summary>
	private static string ChipTitle(string title) =>
		Txt.Len(title) <= 56 ? title : Txt.Prefix(title, 54) + "…";

	private UIElement PendingCard()
	{
		// The close buttons are added first and docked right. Because LastChildFill is true, the
		// note added after them fills the width that remains.
		var content = new DockPanel { LastChildFill = true };

		var closeButtons = UI.HStack(8, _model.ShowsDetailsButton ? DetailsButton() : null, CloseButton());
		DockPanel.SetDock(closeButtons, Dock.Right);
		content.Children.Add(closeButtons);

		content.Children.Add(UI.HStack(8, UI.Symbol(UI.Glyph.Cursor, 13, "Accent"),
			Fitting(_model.PendingNote ?? $"Draft ready. Click into the reply box, then tap {_model.HotkeyName}.",
				13, FontWeights.Medium, lines: 2, maxWidth: 320)));

		var actions = UI.HStack(8,
			Small(UI.Push("Insert", _model.OnInsertPending, prominent: true)),
			Small(UI.Push("Copy", _model.OnCopyPending)));
		var card = UI.VStack(8, content,
			_model.PendingDraft is null ? null : Fitting(_model.PendingDraft, 12, lines: 3, maxWidth: 380, secondary: true),
			actions);
		// A fixed width keeps the card the same size whatever the length of the note and the draft
		// preview.
		card.Width = 440;
		card.Margin = new Thickness(0, 4, 0, 4);
		return card;
	}

	private UIElement LimitRow()
	{
		var text = UI.VStack(2,
			Fitting(_model.LimitTitle ?? "Free replies are used up", 13, FontWeights.Medium, lines: 2, maxWidth: 260),
			_model.LimitDetail is null ? null : Fitting(_model.LimitDetail, 12, lines: 2, maxWidth: 260, secondary: true));
		// The same Subscribe instance supplies the button's title and is the action passed to
		// OnAction.
		var upgrade = new OverlayAction.Subscribe();
		return UI.HStack(10, text, Small(UI.Push(upgrade.Title, () => _model.OnAction(upgrade), prominent: true)), CloseButton());
	}

	private UIElement MessageRow(OverlayMessage message)
	{
		// Only Warning messages get the orange icon. Every other kind gets the secondary-coloured
		// icon.
		var icon = message.Kind == OverlayMessage.MessageKind.Warning ? UI.Symbol(UI.Glyph.Warning, 15, "Orange") : UI.Symbol(UI.Glyph.Info, 15, "TextSecondary");
		var text = UI.VStack(2,
			Fitting(message.Title, 13, FontWeights.Medium, lines: 2, maxWidth: 280),
			message.Detail is null ? null : Fitting(message.Detail, 12, lines: 4, maxWidth: 280, secondary: true));
		var row = UI.HStack(10, icon, text,
			message.Action is { } action ? Small(UI.Push(action.Title, () => _model.OnAction(action), prominent: true)) : null,
			_model.ShowsDetailsButton ? DetailsButton() : null,
			CloseButton());

		// The row shakes only when the message's action is AllowBrowserAccess. Other actions show
		// the same button without moving.
		if (message.Action is OverlayAction.AllowBrowserAccess)
			Shake(row);

		return row;
	}

	/// <summary>A short horizontal shake of the row, as a single RenderTransform.</summary>
	private static void Shake(FrameworkElement element)
	{
		var transform = new TranslateTransform();
		element.RenderTransform = transform;
		// The shake waits 150 ms, then runs for 500 ms. Its 13 key frames, for steps 0 to 12, are
		// spread evenly over that time.
		var animation = new DoubleAnimationUsingKeyFrames
		{
			BeginTime = TimeSpan.FromMilliseconds(150), Duration = TimeSpan.FromMilliseconds(500),
		};
		const int Steps = 12;
		for (int step = 0; step <= Steps; step++)
		{
			double progress = (double)step / Steps;
			// The offset is three full sine waves whose size shrinks from 8 to 5.6 units. At step
			// 3, progress is 0.25, and 8 × sin(1.5π) × 0.925 gives −7.4. Steps 0 and 12 both give
			// 0, so the row ends where it started.
			var offset = 8.0 * Math.Sin(progress * Math.PI * 6.0) * (1.0 - progress * 0.3);
			animation.KeyFrames.Add(new LinearDoubleKeyFrame(offset, KeyTime.FromPercent(progress)));
		}
		transform.BeginAnimation(TranslateTransform.XProperty, animation);
	}

	/// <summary>The edit/context/person badges, each with its own tap and hover.</summary>
	private FrameworkElement? Badges()
	{
		var panel = new StackPanel { Orientation = Orientation.Horizontal };
		// Every badge after the first gets a 6-unit left margin.
		void Add(UIElement element)
		{
			if (element is FrameworkElement framework && panel.Children.Count > 0)
				framework.Margin = new Thickness(6, 0, 0, 0);
			panel.Children.Add(element);
		}

		// Not editable: a plain status tag.
		if (_model.EditTarget is { } editing)
		{
			var tag = UI.Badge(editing, UI.Glyph.Cursor);
			tag.ToolTip = "Edit mode changes this text";
			Add(tag);
		}

		if (_model.ContextBadge is { } context)
		{
			var badge = UI.Badge(_model.ContextEnabled ? context : "No context", UI.Glyph.Quote, dimmed: !_model.ContextEnabled);
			Add(UI.Plain(badge, _model.OnToggleContext,
				_model.ContextEnabled ? $"Using your {context.ToLowerInvariant()} as the thread. Click to leave it out." : $"Click to use your {context.ToLowerInvariant()} again."));
		}

		// When there are people to choose from, the person badge is a button whose click opens the
		// picker menu; its own action does nothing. With no choices but a picked person, it is a
		// plain tag that cannot be clicked.
		if (_model.PersonChoices.Count > 0)
		{
			var badge = UI.Badge(_model.PersonBadge ?? "Who?", UI.Glyph.Person, dimmed: _model.PersonBadge is null);
			var button = UI.Plain(badge, () => { },
				_model.PersonBadge is { } who
					? $"Using your notes about {who}. Click to pick someone else."
					: "Pick who this reply is to, to use your notes about them.");
			button.Click += (_, _) => ShowPersonMenu(button);
			Add(button);
		}
		else if (_model.PersonBadge is { } who)
		{
			Add(UI.Badge(who, UI.Glyph.Person));
		}

		// When there is nothing to show, the method returns null instead of an empty panel.
		return panel.Children.Count == 0 ? null : panel;
	}

	/// <summary>
	/// A menu of everyone you have saved, and the way to clear the current pick.
	/// </summary>
	private void ShowPersonMenu(Button anchor)
	{
		var menu = new ContextMenu { PlacementTarget = anchor, Placement = System.Windows.Controls.Primitives.PlacementMode.Top };
		foreach (var choice in _model.PersonChoices)
		{
			var item = new MenuItem { Header = choice.Name };
			// Each menu item passes that person's Id to OnPickPerson.
			item.Click += (_, _) => _model.OnPickPerson(choice.Id);
			menu.Items.Add(item);
		}
		// The clearing item, which sends null, is added only when someone is already picked.
		if (_model.PersonBadge is not null)
		{
			menu.Items.Add(new Separator { Style = (Style)Application.Current.Resources["MenuSeparator"] });
			var none = new MenuItem { Header = "No Person Card" };
			none.Click += (_, _) => _model.OnPickPerson(null);
			menu.Items.Add(none);
		}
		menu.IsOpen = true;
	}

	private Button DetailsButton() =>
		UI.Plain(UI.Symbol(UI.Glyph.Info, 14, "TextSecondary"), _model.OnShowDetails, "Draft Details: what this draft was built from");

	private Button CloseButton()
	{
		var glyph = UI.Symbol(UI.Glyph.Close, 8, "TextSecondary");
		glyph.FontWeight = FontWeights.Bold;
		glyph.HorizontalAlignment = HorizontalAlignment.Center;
		// A radius of 9 is half the 18-unit width and height, so the ring is drawn as a circle.
		var ring = new Border
		{
			Width = ShadowMargin, Height = ShadowMargin, CornerRadius = new CornerRadius(9),
			Child = glyph,
		};
		ring.SetResourceReference(Border.BackgroundProperty, "Quaternary");
		return UI.Plain(ring, _model.OnCancel, "Cancel (Esc)");
	}

	/// <summary>Secondary actions sit well below the main text, so they render at a compact size.</summary>
	private static T Small<T>(T button) where T : Button
	{
		button.MinHeight = 22;
		button.FontSize = 12;
		button.Padding = new Thickness(9, 0, 9, 0);
		return button;
	}

	private static T Margined<T>(T element, double gap) where T : FrameworkElement
	{
		element.Margin = new Thickness(gap, 0, 0, 0);
		return element;
	}

	/// <summary>
	/// Head-truncates to fit when single line (the start of a transcript is what's already
	/// surer than the tail); wraps when multiline so a limit message can fit its two lines
	/// instead of crowding onto one.
	/// </summary>
	private static TextBlock Fitting(string text, double size = 13, FontWeight? weight = null, int lines = 1,
		double maxWidth = 320, bool headTruncation = false, bool secondary = false)
	{
		string shown = text;
		// Head truncation applies only to single-line text, only when asked for, and only when the
		// full text is wider than maxWidth.
		if (lines == 1 && headTruncation && Measure(text, size) > maxWidth)
		{
			// Leading characters are dropped one at a time until the ellipsis plus the rest fits.
			// If nothing fits, count reaches the text length and only the ellipsis is shown.
			int count = 0;
			while (count < text.Length && Measure("…" + text[count..], size) > maxWidth) count++;
			shown = "…" + text[count..];
		}
		var block = UI.Text(shown, size, weight, secondary ? "TextSecondary" : "TextPrimary", lines > 1, maxWidth, TextAlignment.Left);
		block.HorizontalAlignment = HorizontalAlignment.Left;
		block.VerticalAlignment = VerticalAlignment.Center;
		// The height cap is the ceiling of size × 1.36 × lines. For 12-point text on two lines
		// that is ceil(32.64), which is 33.
		if (lines > 1)
		{
			// Without a cap, wrapping can overrun the line count and overlap the content
			// below; ellipsising at the exact line box is better than either.
			block.MaxHeight = Math.Ceiling(size * 1.36 * lines);
			block.TextTrimming = TextTrimming.CharacterEllipsis;
			// Text wider than a single line gets a width fixed at maxWidth, so it wraps at the
			// full allowed width.
			if (Measure(text, size) > maxWidth)
				block.Width = maxWidth;
		}
		return block;
	}

	/// <summary>
	/// The measurement uses the app's UiFont resource and counts trailing spaces, so text ending in
	/// a space is not measured too narrow.
	/// </summary>
	private static double Measure(string text, double size) => new FormattedText(
		text, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
		new Typeface((FontFamily)Application.Current.Resources["UiFont"], FontStyles.Normal, FontWeights.Normal, FontStretches.Normal),
		size, Brushes.Black, 1.0).WidthIncludingTrailingWhitespace;

	/// <summary>A rotating arc in the secondary text colour.</summary>
	public static FrameworkElement Spinner(double size = 16)
	{
		var path = new System.Windows.Shapes.Path
		{
			Width = size, Height = size,
			StrokeThickness = 2,
			StrokeStartLineCap = PenLineCap.Round,
			StrokeEndLineCap = PenLineCap.Round,
			Data = Geometry.Parse("M 8,1 A 7,7 0 1 1 1,8"),
			Stretch = Stretch.Uniform,
			RenderTransformOrigin = new Point(0.5, 0.5),
		};
		path.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "TextSecondary");

		// The render origin is the centre of the path, so the arc turns in place. It goes from 0
		// to 360 degrees every 0.9 seconds and repeats forever.
		var rotation = new RotateTransform();
		path.RenderTransform = rotation;
		var spin = new DoubleAnimation(0, 360, TimeSpan.FromSeconds(0.9))
		{
			RepeatBehavior = RepeatBehavior.Forever,
		};
		rotation.BeginAnimation(RotateTransform.AngleProperty, spin);

		return path;
	}
}
