/*
 * Builds the style form, with the name and sign-off fields, the length, tone and formality knobs,
 * and the learned-examples section. Each edit is written at once through style.Update as a record
 * copy made with `with`. The fields and knobs start from a profile snapshot taken once at
 * construction. Only the learned section rereads the profile, and it rebuilds after Clear.
 */
using System.Windows;
using System.Windows.Controls;
using ZalriRa.Core;
using HorizontalAlignment = System.Windows.HorizontalAlignment;

namespace ZalriRa;

internal sealed class StyleSettings
{
    public ScrollViewer Root { get; }

    public StyleSettings(AppModel app)
    {
        var style = app.Style;
        // The snapshot is read once, so the initial values below do not track later changes until
        // the page is rebuilt.
        var profile = style.Profile;
        var learned = new ContentControl();

        void RenderLearned()
        {
            // The profile is reread on each render so the count reflects edits made since the page
            // opened.
            var p = style.Profile;
            learned.Content = UI.Section(null, "If you change a draft before sending, ZalriRa keeps your wording on this PC.",
                UI.Toggle("Learn from my edits", p.LearnFromEdits, on =>
                    style.Update(x => x with { LearnFromEdits = on })),
                p.LearnedExamples.Count > 0
                    ? UI.Row("Learned examples", UI.HStack(8,
                        UI.Text($"{p.LearnedExamples.Count} of {StyleProfile.MaxLearned}", 13, color: "TextPrimary"),
                        UI.Push("Clear", () => { style.Update(x => x with { LearnedExamples = Array.Empty<string>() }); RenderLearned(); })))
                    : null);
        }
        RenderLearned();

        Root = UI.Form(
            UI.Section("You", "Drafts spell your name this way. With a sign-off, every email ends with it.",
                UI.Row("Your name", UI.FormField(profile.Name, StyleProfile.SystemFullName(), text =>
                    style.Update(p => p with { Name = text }), 260)),
                UI.Row("Sign emails as", UI.FormField(profile.SignAs, StyleProfile.FirstName(profile.ResolvedName), text =>
                    style.Update(p => p with { SignAs = text }), 260)),
                UI.Row("Email sign-off", UI.FormField(profile.EmailSignOff, "Only when you say one", text =>
                    style.Update(p => p with { EmailSignOff = text }), 260))),
            UI.Section("Knobs", null,
                UI.Row("Length", UI.Segmented<StyleLength>(Enum.GetValues<StyleLength>()
                    .Select(v => (StyleTitles.Title(v), v)), profile.Length, v =>
                    style.Update(p => p with { Length = v }))),
                UI.Row("Tone", UI.Segmented<StyleTone>(Enum.GetValues<StyleTone>()
                    .Select(v => (StyleTitles.Title(v), v)), profile.Tone, v =>
                    style.Update(p => p with { Tone = v }))),
                UI.Row("Formality", UI.Segmented<StyleFormality>(Enum.GetValues<StyleFormality>()
                    .Select(v => (StyleTitles.Title(v), v)), profile.Formality, v =>
                    style.Update(p => p with { Formality = v })))),
            learned);
    }
}

/// <summary>A rounded gradient tile with a white glyph.</summary>
internal static class SettingsIcon
{
    /// <summary>
    /// The gradient runs at 90 degrees from a lighter tint to the given color. The tint adds 30 to
    /// each channel and caps it at 255, so (255, 149, 0) becomes (255, 179, 30).
    /// </summary>
    public static Border Make(string glyph, System.Windows.Media.Color color)
    {
        var symbol = UI.Symbol(glyph, 12, "OnAccent");
        symbol.HorizontalAlignment = HorizontalAlignment.Center;
        return new Border
        {
            Width = 22, Height = 22, CornerRadius = new CornerRadius(5),
            Background = new System.Windows.Media.LinearGradientBrush(
                System.Windows.Media.Color.FromArgb(255, (byte)Math.Min(255, color.R + 30), (byte)Math.Min(255, color.G + 30), (byte)Math.Min(255, color.B + 30)),
                color, 90),
            Child = symbol
        };
    }
}
