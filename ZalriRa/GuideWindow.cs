/*
 * Builds the first-run form that gathers a name, an emailed sign-in code and a speech language,
 * with a GuideSession choosing which of those sections appear. SpeechChoice ranks the shipped
 * languages so that those matching the PC's UI culture, formatting culture and installed keyboard
 * languages come first, and turns them into picker rows separated by headings. OnboardingWindow
 * rebuilds all of its content through Render whenever the step changes or an error appears, while
 * Update only refreshes the Continue button's enabled state and caption. Submit runs a two-stage
 * flow, requesting a code and then confirming it, before Finish writes the settings and calls the
 * completion callback.
 */
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using ZalriRa.Core;

namespace ZalriRa;

/// <summary>One pass of the guide. Every step is optional.</summary>
internal sealed class GuideSession
{
    /// <summary>
    /// Clearing a flag hides that section of the form and skips its checks in Locked and Finish;
    /// IsWelcome only switches the title and subtitle text.
    /// </summary>
    public bool AsksName = true;
    public bool AsksSignIn = true;
    public bool AsksLanguage = true;
    public bool IsWelcome = true;
}

/// <summary>A speech language the user can pick, with the PC's own languages marked as preferred.</summary>
internal sealed record SpeechChoice(string Id, string Name, bool Preferred)
{
    public static List<SpeechChoice> Available()
    {
        // Holds base language codes in the order they were first found, so a language's index here
        // is its rank.
        var preferred = new List<string>();

        void Prefer(string tag)
        {
            if (string.IsNullOrEmpty(tag)) return;
            var language = ReplyLanguage.LanguageOf(tag);
            // Duplicates are skipped so a language keeps the first position it was seen at, and
            // earlier sources rank higher.
            if (!preferred.Contains(language)) preferred.Add(language);
        }

        int Rank(string id)
        {
            var index = preferred.IndexOf(ReplyLanguage.LanguageOf(id));
            // Every unlisted language shares rank preferred.Count, which sorts after all preferred
            // ones and makes Preferred false below.
            return index >= 0 ? index : preferred.Count;
        }

        // The call order sets priority: UI culture first, then formatting culture, then keyboard
        // layouts.
        Prefer(CultureInfo.CurrentUICulture.Name);
        Prefer(CultureInfo.CurrentCulture.Name);
        // Reading installed input languages can throw; any failure just leaves the culture-based
        // entries.
        try
        {
            foreach (System.Windows.Forms.InputLanguage input in System.Windows.Forms.InputLanguage.InstalledInputLanguages)
                Prefer(input.Culture.Name);
        }
        catch
        {
        }

        return ReplyLanguage.Shipped
            .Select(l =>
            {
                var id = ReplyLanguage.PreferredIdentifier(l.Code);
                string name;
                // Culture lookup can fail for an identifier the runtime doesn't recognise, in
                // which case the shipped name is shown instead.
                try { name = CultureInfo.GetCultureInfo(id).DisplayName; }
                catch { name = l.Name; }
                return new SpeechChoice(id, name, Rank(id) < preferred.Count);
            })
            .OrderBy(c => Rank(c.Id))
            .ThenBy(c => c.Name, StringComparer.CurrentCulture)
            .ToList();
    }

    /// <summary>
    /// Tries an exact, case-insensitive identifier match first and then the first choice with the
    /// same base language, returning null when neither matches.
    /// </summary>
    public static SpeechChoice Matching(string identifier, List<SpeechChoice> choices) =>
        choices.FirstOrDefault(c => string.Equals(c.Id, identifier, StringComparison.OrdinalIgnoreCase))
        ?? choices.FirstOrDefault(c => ReplyLanguage.LanguageOf(c.Id) == ReplyLanguage.LanguageOf(identifier));

    /// <summary>
    /// Produces (label, id) rows for the picker. With no preferred languages it is a flat list in
    /// ranked order; otherwise preferred languages appear twice, once under each heading. With 2
    /// preferred out of 10 choices, that gives 1 + 2 + 1 + 10 = 14 rows.
    /// </summary>
    public static List<(string, string)> Options(List<SpeechChoice> choices)
    {
        var preferred = choices.Where(c => c.Preferred).ToList();
        var options = new List<(string, string)>();

        if (preferred.Count == 0)
        {
            options.AddRange(choices.Select(c => (c.Name, c.Id)));
            return options;
        }

        // Heading rows carry a null id, and the picker callback in Render returns early on null,
        // so a heading can't become the language.
        options.Add(("— Your PC’s languages", null));
        options.AddRange(preferred.Select(c => (c.Name, c.Id)));
        options.Add(("— All languages", null));
        options.AddRange(choices.OrderBy(c => c.Name, StringComparer.CurrentCulture).Select(c => (c.Name, c.Id)));
        return options;
    }
}

/// <summary>Your name, your account, and your language in a single form.</summary>
internal sealed class OnboardingWindow : TalkWindow
{
    private readonly AppModel _app;
    private readonly GuideSession _session;
    private readonly Action _onDone;
    private string _name = "";
    private string _email = "";
    private string _code = "";
    /// <summary>
    /// _codeSent switches the sign-in section from email entry to code entry; _sending blocks a
    /// second Submit while a request is running.
    /// </summary>
    private bool _codeSent;
    private bool _sending;
    /// <summary>
    /// Error text shown beside the button; null hides it.
    /// </summary>
    private string _problem;
    private string _languageCode = "";
    private readonly List<SpeechChoice> _choices = SpeechChoice.Available();
    private bool _openAtLogin = true;
    private TextBox _focusTarget;
    private Button _continue;

    public OnboardingWindow(AppModel app, GuideSession session, Action onDone) : base("ZalriRa", true, false)
    {
        _app = app;
        _session = session;
        _onDone = onDone;

        Width = 440;
        SizeToContent = SizeToContent.Height;

        _name = app.Account.Name ?? "";
        _email = app.Account.Email ?? "";

        // A saved locale is used only once the user has actually chosen one; otherwise the
        // top-ranked choice wins, and "en-US" only when there are no choices.
        var saved = app.Settings.Values.HasChosenSpeechLanguage
            ? SpeechChoice.Matching(app.Settings.Values.SpeechLocale, _choices) : null;
        _languageCode = (saved ?? _choices.FirstOrDefault())?.Id ?? "en-US";

        Render();
        // Render's own Focus call runs before the window is shown, so focus is applied again once
        // it has loaded.
        Loaded += (_, _) => _focusTarget?.Focus();

        // Unsubscribing on Closed stops the shared LocalWhisper instance from calling back into a
        // closed window.
        LocalWhisper.Shared.Changed += OnWhisper;
        Closed += (_, _) => LocalWhisper.Shared.Changed -= OnWhisper;
    }

    private void OnWhisper()
    {
        // Marshalled onto the window's dispatcher before any controls are touched.
        Dispatcher.BeginInvoke(() =>
        {
            // Skipping the rebuild while any of this window's boxes has keyboard focus avoids
            // replacing the box the user is typing in; the footnote then waits for the next change.
            if (_session.AsksLanguage && !(System.Windows.Input.Keyboard.FocusedElement is TextBox typing && IsAncestorOf(typing))) Render();
        });
    }

    private bool NeedsCode => _session.AsksSignIn && !_app.Account.IsSignedIn;

    /// <summary>
    /// Shows "Checking…" while a code is being verified and "Sending…" while one is requested;
    /// otherwise "Email Me a Code" before a code is sent, else "Continue".
    /// </summary>
    private string ButtonTitle => _sending ? (_codeSent ? "Checking…" : "Sending…")
        : NeedsCode && !_codeSent ? "Email Me a Code" : "Continue";

    private bool Locked
    {
        get
        {
            if (_session.AsksName && Txt.IsBlank(_name)) return true;
            if (_session.AsksLanguage && _languageCode.Length == 0) return true;

            // Before a code is sent only the email is required; afterwards only the code is.
            if (NeedsCode) return _codeSent ? Txt.IsBlank(_code) : Txt.IsBlank(_email);
            return false;
        }
    }

    private void Render()
    {
        // Reset so that the ??= assignments below pick the first field needing input in this pass.
        _focusTarget = null;

        var artwork = UI.AppIcon(64);
        artwork.HorizontalAlignment = HorizontalAlignment.Center;

        var title = UI.Text(_session.IsWelcome ? "Welcome to ZalriRa" : "Sign In", 17, FontWeights.SemiBold, "TextPrimary");
        title.TextAlignment = TextAlignment.Center;
        var subtitle = UI.Text(_session.IsWelcome ? "Reply to anything by voice." : "Sign in to keep replying.", 13, null, "TextSecondary");
        subtitle.TextAlignment = TextAlignment.Center;

        var header = UI.VStack(6, artwork, title, subtitle);
        header.Margin = new Thickness(0, 26, 0, 0);

        var form = new List<UIElement>();

        if (_session.AsksName)
        {
            var box = UI.FormField(_name, "Your name", t => { _name = t; Update(); }, 260);
            // The name box takes focus only when empty, so a prefilled name lets focus move on to
            // the sign-in field.
            _focusTarget ??= Txt.IsBlank(_name) ? box : null;
            form.Add(UI.Section(null, null, UI.Row("Name", box)));
        }

        if (_session.AsksSignIn)
        {
            if (_codeSent)
            {
                var change = UI.Link("Change", ChangeEmail);
                var code = UI.FormField(_code, "6 digits", t => { _code = t; Update(); }, 260);
                _focusTarget ??= code;
                form.Add(UI.Section(null, "Check your email. The code works for 10 minutes.",
                    UI.Row("Email", UI.HStack(8, UI.Text(Txt.Trim(_email), 13, null, "TextPrimary", false), change)),
                    UI.Row("Code", code)));
            }
            else
            {
                var box = UI.FormField(_email, "you@example.com", t => { _email = t; Update(); }, 260);
                _focusTarget ??= box;
                form.Add(UI.Section(null, "We’ll email you a 6-digit code.",
                    UI.Row("Email", box)));
            }
        }

        if (_session.AsksLanguage)
        {
            // Picking a language saves it and calls PrepareSpeech straight away, before Continue;
            // Finish later marks the choice as made.
            var picker = UI.Picker(SpeechChoice.Options(_choices), _languageCode, id =>
            {
                if (id == null) return;
                _languageCode = id;
                _app.Settings.Update(s => s.SpeechLocale = id);
                _app.PrepareSpeech();
            });

            var language = ReplyLanguage.EnglishName(ReplyLanguage.LanguageOf(_languageCode));
            // The footnote depends on the download state, which is why OnWhisper re-renders.
            var footnote = LocalWhisper.Shared.IsDownloaded
                ? "Speech stays on this PC."
                : $"{language} downloads once ({LocalWhisper.DownloadSize}) and runs on this PC. Speech stays on this PC.";

            form.Add(UI.Section(null, footnote, UI.Row("Language", picker)));

            // Language is the last piece, so open at login rides along at the
            // end rather than becoming a screen of its own.
            form.Add(UI.Section(null, "So the reply key always works. It stays in the system tray.", UI.Toggle("Open ZalriRa when Windows starts", _openAtLogin, on => _openAtLogin = on)));
        }

        var fields = new StackPanel { Margin = new Thickness(20, 18, 20, 0) };
        foreach (var item in form) fields.Children.Add(item);

        // The button is recreated on each Render, so _continue must be reassigned here for Update
        // to reach the current one.
        _continue = UI.Push(ButtonTitle, Submit, prominent: true, large: true);
        _continue.IsDefault = true;

        var bar = new DockPanel { Margin = new Thickness(20, 4, 20, 20), LastChildFill = true };
        DockPanel.SetDock(_continue, Dock.Right);
        bar.Children.Add(_continue);
        if (_problem != null)
        {
            var problem = UI.Text(_problem, 12, null, "Red");
            problem.Margin = new Thickness(0, 0, 10, 0);
            problem.VerticalAlignment = VerticalAlignment.Center;
            bar.Children.Add(problem);
        }
        else bar.Children.Add(new Border());

        Update();

        var root = UI.VStack(0, header, fields, bar);
        // Enter calls Submit directly; its Locked and _sending checks make repeated presses
        // harmless.
        root.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) { e.Handled = true; Submit(); } };

        Content = root;
        _focusTarget?.Focus();
    }

    private void Update()
    {
        if (_continue == null) return;
        _continue.IsEnabled = !Locked && !_sending;
        _continue.Content = ButtonTitle;
    }

    /// <summary>
    /// Goes back to the email stage, discarding the entered code and any error.
    /// </summary>
    private void ChangeEmail()
    {
        _codeSent = false;
        _code = "";
        _problem = null;
        Render();
    }

    private async void Submit()
    {
        if (Locked || _sending) return;

        // Without a pending sign-in there is nothing to send, so the form finishes at once.
        if (!NeedsCode) { Finish(); return; }

        _sending = true;
        _problem = null;
        // Disables the button and shows the busy caption for the duration of the request.
        Update();

        if (_codeSent)
        {
            // A non-null result is an error message; the stage stays the same so the user can
            // correct the code and retry.
            var error = await _app.Account.ConfirmCode(_code);
            _sending = false;
            if (error != null) { _problem = error; Render(); return; }
            Finish();
            return;
        }

        // The name is sent along with the email when the code is requested.
        var fail = await _app.Account.RequestCode(_name, _email);
        _sending = false;
        if (fail != null) { _problem = fail; Render(); return; }

        _codeSent = true;
        Render();
    }

    /// <summary>
    /// Open-at-login and language are written only when the language section was shown, and the
    /// name only when asked; _onDone runs last, after everything is saved.
    /// </summary>
    private void Finish()
    {
        _problem = null;
        if (_session.AsksLanguage)
        {
            LoginItem.Set(_openAtLogin);
            _app.Settings.Update(s => s.HasAskedOpenAtLogin = true);
        }
        if (_session.AsksName) _app.Account.Rename(_name);
        if (_session.AsksLanguage && _languageCode.Length > 0)
            _app.Settings.Update(s => { s.SpeechLocale = _languageCode; s.HasChosenSpeechLanguage = true; });
        _onDone();
    }
}
