/*
 * Builds a mock chat card: an incoming message, a composer field with a blinking caret, and a
 * strip holding the dictation pill, which is shown listening and then processing. The constructor
 * only assembles the visual tree. Update(t) is the only driver: from the loop time in seconds and
 * the edit flag it recomputes the pill's visibility, the caret blink, the heard words, the field
 * text and the bar heights. Nothing carries over between calls, so any time can be rendered in any
 * order.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using ZalriRa.Core;

namespace ZalriRa;

// Looping sub-scene for the onboarding cards: a mock chat composer where the
// dictation bubble listens, processes, and the reply is written into the
// field. The edit variant rewrites a draft that is already in the field.

internal sealed class Demo
{
    public FrameworkElement Element { get; }

    /// <summary>
    /// Fixed per instance; it picks the spoken phrase, the final text, the "Editing…" or
    /// "Drafting…" label and whether the Edit badge is built.
    /// </summary>
    private readonly bool _edit;

    // `Before` is the draft already in the field when the edit demo starts;
    // the flagship demo writes it from scratch.
    private const string Before = "Yes, Thursday at 3 works.";
    private const string Incoming = "Are you free Thursday at 3?";
    private string Spoken => _edit ? "make it warmer" : "say yes, Thursday works";
    /// <summary>
    /// In the flagship demo After equals Before, so the field fills from empty to the reply; in the
    /// edit demo Before is replaced by the longer rewrite.
    /// </summary>
    private string After => _edit ? "Yes! Thursday at 3 works great. Can\u2019t wait." : Before;

    // Timeline (seconds): speech heard 1.15–2.7 → processing 3–3.5 →
    // text written 3.5–4.4.
    private readonly TextBlock _field;
    private readonly Rectangle _caret;
    private readonly Border _bubble;
    private readonly StackPanel _bubbleContent;
    private readonly TextBlock _words;
    /// <summary>
    /// Five level bars whose heights Update recomputes on every call; their shared parent is the
    /// fixed-width panel built below.
    /// </summary>
    private readonly Rectangle[] _bars;
    private readonly FrameworkElement _spinner;
    private readonly TextBlock _drafting;

    public Demo(bool edit)
    {
        _edit = edit;

        var incoming = new Border
        {
            CornerRadius = new CornerRadius(12),
            Background = new SolidColorBrush(ThemeManager.IsDark
                ? Color.FromArgb(26, 255, 255, 255) : Color.FromArgb(18, 0, 0, 0)),
            Padding = new Thickness(10, 6, 10, 6),
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = UI.Text(Incoming, 12, color: "TextPrimary"),
        };

        _field = UI.Text(" ", 12, color: "TextPrimary");
        _caret = new Rectangle { Width = 1.5, Height = 14, Margin = new Thickness(1, 0, 0, 0) };
        _caret.SetResourceReference(Shape.FillProperty, "Accent");
        var writingLine = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        writingLine.Children.Add(_field);
        writingLine.Children.Add(_caret);
        var writingField = new Border
        {
            CornerRadius = new CornerRadius(7),
            Height = 28,
            Padding = new Thickness(9, 0, 9, 0),
            BorderThickness = new Thickness(1.5),
            BorderBrush = new SolidColorBrush(Color.FromArgb(140, 0, 122, 255)),
            Child = writingLine,
        };
        writingField.SetResourceReference(Border.BackgroundProperty, "FieldBackground");

        // The same dictation bubble the real overlay shows while
        // transcribing — the demo fast-forwards what the live app shows.
        _bars = Enumerable.Range(0, 5).Select(i => new Rectangle
        {
            Width = 2.5, Height = 4, RadiusX = 1.25, RadiusY = 1.25,
            Margin = new Thickness(i == 0 ? 0 : 2, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        }).ToArray();
        foreach (var b in _bars) b.SetResourceReference(Shape.FillProperty, "Accent");
        var bars = new StackPanel { Orientation = Orientation.Horizontal, Width = 22, Height = 16 };
        foreach (var b in _bars) bars.Children.Add(b);
        _words = UI.Text("Listening…", 11, color: "TextSecondary");
        _spinner = OverlayView.Spinner(12);
        _drafting = UI.Text(edit ? "Editing…" : "Drafting…", 11, color: "TextSecondary");
        _bubbleContent = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };

        // The badge is added before the bars, so it sits at the pill's left edge and stays visible
        // in both phases.
        if (edit)
        {
            var tag = new Border
            {
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(6, 2, 6, 2),
                Margin = new Thickness(0, 0, 7, 0),
                Child = UI.HStack(3,
                    UI.Symbol(UI.Glyph.Pencil, 9, "OnAccent"),
                    UI.Text("Edit", 10, FontWeights.SemiBold, "OnAccent")),
            };
            tag.SetResourceReference(Border.BackgroundProperty, "Accent");
            _bubbleContent.Children.Add(tag);
        }

        // This order fixes the left-to-right layout. Update shows either bars and words
        // (listening) or spinner and label (processing), never both at once.
        _bubbleContent.Children.Add(bars);
        _bubbleContent.Children.Add(_spinner);
        _bubbleContent.Children.Add(_words);
        _bubbleContent.Children.Add(_drafting);
        _words.Margin = new Thickness(7, 0, 0, 0);
        _drafting.Margin = new Thickness(7, 0, 0, 0);

        _bubble = new Border
        {
            CornerRadius = new CornerRadius(14),
            Height = 28,
            Padding = new Thickness(12, 0, 12, 0),
            HorizontalAlignment = HorizontalAlignment.Center,
            BorderThickness = new Thickness(0.75),
            Child = _bubbleContent,
        };
        _bubble.SetResourceReference(Border.BackgroundProperty, "MenuBackground");
        _bubble.SetResourceReference(Border.BorderBrushProperty, "CardBorder");
        _bubble.Effect = new System.Windows.Media.Effects.DropShadowEffect
        {
            BlurRadius = 6, ShadowDepth = 2, Direction = 270, Opacity = 0.12,
        };

        // Fixed-height host so the card doesn't jump when the pill appears.
        var strip = new Grid { Height = 30 };
        strip.Children.Add(_bubble);

        // A mock chat window: the incoming message, the composer field and
        // the strip the pill appears in.
        var panel = new Border
        {
            CornerRadius = new CornerRadius(14),
            Width = 344,
            Padding = new Thickness(14),
            HorizontalAlignment = HorizontalAlignment.Center,
            BorderThickness = new Thickness(1),
            Child = UI.VStack(10, incoming, writingField, strip),
        };
        panel.SetResourceReference(Border.BackgroundProperty, "CardBackground");
        panel.SetResourceReference(Border.BorderBrushProperty, "CardBorder");
        Element = panel;

        // Renders the t = 0 frame so the card has a defined look before the first tick arrives.
        Update(0);
    }

    public void Update(double t)
    {
        var pressed = DemoClock.IsPressed(t);
        // The bubble stays up for half a second after the shortcut is
        // released, showing the spinner while the text is processed.
        var bubbleVisible = t is >= 3 and < 3.5;
        // Hidden rather than Collapsed keeps the pill measured in its strip while it is not shown.
        _bubble.Visibility = pressed || bubbleVisible ? Visibility.Visible : Visibility.Hidden;
        // The caret is on during the first half of each second: t = 1.3 gives (int)2.6 = 2, even,
        // so it is shown; t = 1.7 gives 3, odd, so it is hidden.
        _caret.Opacity = (int)(t * 2) % 2 == 0 ? 1 : 0;

        // The spoken phrase is revealed character by character over the 1.15–2.7 s window.
        var heard = Prefix(Spoken, DemoClock.Progress(t, 1.15, 2.7));
        var progress = DemoClock.Progress(t, 3.5, 4.4);
        // Edit demo: the existing draft stays in the field until the rewrite
        // starts, then the new text is written in its place.
        var shown = _edit ? (progress > 0 ? Prefix(After, progress) : Before) : Prefix(After, progress);
        _field.Text = shown.Length == 0 ? " " : shown;

        var processing = bubbleVisible;
        foreach (var b in _bars) b.Visibility = processing ? Visibility.Collapsed : Visibility.Visible;
        ((FrameworkElement)_bars[0].Parent).Visibility = processing ? Visibility.Collapsed : Visibility.Visible;
        _spinner.Visibility = processing ? Visibility.Visible : Visibility.Collapsed;
        _drafting.Visibility = processing ? Visibility.Visible : Visibility.Collapsed;
        _words.Visibility = processing ? Visibility.Collapsed : Visibility.Visible;
        _words.Text = heard.Length == 0 ? "Listening…" : heard;
        // Switches the resource key each frame: the placeholder uses the secondary colour, and
        // recognised words use the primary one.
        _words.SetResourceReference(TextBlock.ForegroundProperty,
            heard.Length == 0 ? "TextSecondary" : "TextPrimary");

        // An envelope that makes the middle bar tallest and the outer bars shortest.
        var levels = new[] { 0.5, 0.8, 1.0, 0.8, 0.5 };
        for (int i = 0; i < _bars.Length; i++)
        {
            double w = (Math.Sin(t * 11 + i * 1.3) + 1) / 2;
            // Each bar runs from 3 + 12·level·0.35 to 3 + 12·level: the middle bar swings between
            // 7.2 and 15, and the outer bars between 5.1 and 9. All of these fit the 16-pixel-high
            // bar panel.
            _bars[i].Height = 3 + 12 * levels[i] * (0.35 + 0.65 * w);
        }
    }

    /// <summary>
    /// Takes the leading share of characters. For the 25-character Before at p = 0.5, 12.5 rounds
    /// to even, giving 12 and "Yes, Thursda".
    /// </summary>
    private static string Prefix(string text, double p) =>
        text[..(int)Math.Round(text.Length * p)];
}
