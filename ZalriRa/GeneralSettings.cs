/*
 * Builds the everyday settings form, with the spoken language, the microphone, the local speech
 * model's status, opening at login and the reply and edit hotkeys. Each dynamic section has its
 * own container that is rebuilt from the current settings and stored problem messages whenever
 * something changes. The model status row also rebuilds when LocalWhisper.Shared raises Changed.
 * Choosing a key combination starts recording mode, which hooks the window's PreviewKeyDown until
 * a shortcut is captured or cancelled. Unloading the form unsubscribes from the model and unhooks
 * the key handler.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZalriRa.Core;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;

namespace ZalriRa;

/// <summary>The everyday controls, as a scrolling form.</summary>
internal sealed class GeneralSettings
{
    private readonly AppModel _app;
    /// <summary>
    /// True between StartRecording and StopRecording; RenderHotkeys reads it to relabel and disable
    /// the Change button or show the capture prompt.
    /// </summary>
    private bool _recording;
    /// <summary>
    /// Error text from ApplyHotkey or from a rejected capture, shown under the reply rows; cleared
    /// when the picker changes or recording starts, but not by StopRecording.
    /// </summary>
    private string? _problem;
    /// <summary>
    /// Result of ApplyEditKey; when set it is shown instead of the hotkey registry's
    /// EditRegistrationError.
    /// </summary>
    private string? _editProblem;
    private string? _loginProblem;
    /// <summary>
    /// The window whose PreviewKeyDown was hooked, kept so StopRecording unhooks that same window.
    /// </summary>
    private Window? _recordingWindow;
    /// <summary>
    /// Placed once in the form, so RenderWhisper replaces only its children and the row keeps its
    /// position.
    /// </summary>
    private readonly StackPanel _whisper = new();
    private readonly ContentControl _hotkeys = new();

    public ScrollViewer Root { get; }

    public GeneralSettings(AppModel app)
    {
        _app = app;

        // A saved locale that matches nothing falls back to choices[0], so this list needs at
        // least one entry.
        var choices = SpeechChoice.Available();
        var language = UI.Picker(SpeechChoice.Options(choices),
            SpeechChoice.Matching(app.Settings.Values.SpeechLocale, choices)?.Id ?? choices[0].Id,
            id =>
            {
                // A null or unchanged id returns early, so re-selecting the current language does
                // not prepare speech again.
                if (id is null || id == app.Settings.Values.SpeechLocale) return;
                app.Settings.Update(s => { s.SpeechLocale = id; s.HasChosenSpeechLanguage = true; });
                // The status row is rendered after PrepareSpeech so it reflects the new language's
                // name and model state.
                app.PrepareSpeech();
                RenderWhisper();
            });

        // The empty id means the system default device and is always the first entry.
        var microphones = new List<(string Title, string Id)> { ("Windows default", "") };
        microphones.AddRange(SpeechCapture.Microphones().Select(m => (m, m)));
        // A saved microphone missing from the list, such as an unplugged device, shows as the
        // default entry.
        var mic = UI.Picker(microphones,
            microphones.Any(m => m.Id == app.Settings.Values.Microphone) ? app.Settings.Values.Microphone : "",
            name => app.Settings.Update(s => s.Microphone = name));

        RenderWhisper();
        LocalWhisper.Shared.Changed += OnWhisper;

        var loginSection = new StackPanel();
        // Rebuilds the whole login section, and the toggle handler calls it again so the toggle is
        // redrawn from LoginItem.IsOn rather than from the click.
        void RenderLogin()
        {
            loginSection.Children.Clear();
            loginSection.Children.Add(UI.Section(null, "Keeps the reply key working after you restart your PC.",
                UI.Toggle("Open ZalriRa at login", LoginItem.IsOn, on =>
                {
                    // Set returns error text or null, and the value is kept so the rerender can
                    // show it.
                    _loginProblem = LoginItem.Set(on);
                    // Marked as asked whether or not Set reported a problem.
                    app.Settings.Update(s => s.HasAskedOpenAtLogin = true);
                    RenderLogin();
                }),
                _loginProblem is not null ? Problem(_loginProblem) : null));
        }
        RenderLogin();

        RenderHotkeys();

        Root = UI.Form(
            UI.Section(null, "The language you speak. Speech stays on this PC.",
                UI.Row("Language", language), _whisper, UI.Row("Microphone", mic)),
            loginSection, _hotkeys);

        // Without this, a closed page would keep receiving model changes and captured key presses.
        Root.Unloaded += (_, _) => { LocalWhisper.Shared.Changed -= OnWhisper; StopRecording(); };
    }

    /// <summary>
    /// BeginInvoke queues RenderWhisper on the dispatcher, so the controls are touched on their own
    /// thread without blocking the caller.
    /// </summary>
    private void OnWhisper() => _app.Dispatcher.BeginInvoke(new Action(RenderWhisper));

    private static UIElement Problem(string text) =>
        UI.HStack(6, UI.Symbol(UI.Glyph.Warning, 12, "Orange"),
            UI.Text(text, 12, color: "Orange", wrap: true, align: TextAlignment.Left));

    private void RenderWhisper()
    {
        _whisper.Children.Clear();
        var whisper = LocalWhisper.Shared;
        string name = _app.Settings.Values.SpeechLanguageEnglishName;
        UIElement row;
        switch (whisper.State)
        {
            case LocalWhisper.WhisperState.NotDownloaded:
                row = UI.Row($"{name} runs on this PC. It needs a one-time {LocalWhisper.DownloadSize} download.",
                    UI.Push("Download", () => whisper.EnsureReady()));
                break;
            // Progress is a fraction scaled by 100; for 0.429 the bar sits at 42.9 and the text
            // shows 42% because the int cast truncates.
            case LocalWhisper.WhisperState.Downloading d:
                row = UI.VStack(6,
                    new ProgressBar { Value = d.Progress * 100, Maximum = 100 },
                    UI.Secondary($"Downloading {name}… {(int)(d.Progress * 100)}% of {LocalWhisper.DownloadSize}", 12, true));
                break;
            // Both states share the spinner row, since neither needs user action.
            case LocalWhisper.WhisperState.Downloaded or LocalWhisper.WhisperState.Loading:
                row = UI.Row($"Getting {name} ready on this PC…", OverlayView.Spinner(14));
                break;
            case LocalWhisper.WhisperState.Ready:
                row = UI.HStack(6,
                    UI.Symbol(UI.Glyph.CheckCircleFill, 13, "TextSecondary"), UI.Secondary($"{name} is ready. It runs on this PC.", 13, true));
                break;
            // Every other state gets the retry row, which calls EnsureReady again.
            default:
                row = UI.Row($"{name} couldn't download. Check your connection.",
                    UI.Push("Try Again", () => whisper.EnsureReady()));
                break;
        }
        // When the row is a Grid whose first child is a TextBlock, that label takes the secondary
        // color as a resource reference so it follows theme changes.
        if (row is Grid { Children: [TextBlock help, ..] }) help.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondary");
        _whisper.Children.Add(row);
    }

    /// <summary>
    /// Rebuilds the whole hotkey section from settings and the three state fields, and every change
    /// handler here calls it afterwards.
    /// </summary>
    private void RenderHotkeys()
    {
        var h = _app.Settings.Values.Hotkey;
        // A hotkey with no single modifier selects the "combo" entry.
        string mod = h.ModifierKey?.ToString() ?? "combo";
        var picker = UI.Picker(new[]
        {
            (HotkeyNames.DisplayName(ModifierKey.Control), ModifierKey.Control.ToString()),
            (HotkeyNames.DisplayName(ModifierKey.RightAlt), ModifierKey.RightAlt.ToString()),
            ("Key combination…", "combo")
        }, mod, value =>
        {
            _problem = null;
            // Choosing the combination only starts recording; the saved hotkey stays unchanged
            // until a key is captured.
            if (value == "combo") { StartRecording(); return; }
            StopRecording();
            // The picker values are the enum members' ToString results, so Enum.Parse turns them
            // back into the same members.
            _problem = _app.ApplyHotkey(Hotkey.Modifier(Enum.Parse<ModifierKey>(value)));
            RenderHotkeys();
        });

        var rows = new List<UIElement> { UI.Row("Reply hotkey", picker) };

        var combo = h.Combo;
        if (combo is not null)
        {
            var label = UI.Text(combo.DisplayString, 13, color: "TextPrimary");
            label.FontFamily = (System.Windows.Media.FontFamily)System.Windows.Application.Current.Resources["MonoFont"];
            // While recording, the existing shortcut stays visible but its button is disabled and
            // relabelled.
            var change = UI.Push(_recording ? "Press the shortcut…" : "Change…", StartRecording);
            change.IsEnabled = !_recording;
            rows.Add(UI.Row("Shortcut", UI.HStack(8, label, change)));
        }
        else if (_recording)
        {
            rows.Add(UI.Row("Shortcut", UI.Text("Press the shortcut… (Esc cancels)", 13, color: "TextSecondary")));
        }
        if (_problem is not null) rows.Add(Problem(_problem));

        // The edit choices depend on the current reply hotkey, and an empty list hides the edit
        // picker.
        var editChoices = HotkeyNames.Available(h);
        if (editChoices.Count > 0)
        {
            rows.Add(UI.Row("Edit: hold it with",
                UI.Picker(editChoices.Select(c => (HotkeyNames.DisplayName(c), c)),
                    CurrentEditKey(h, editChoices), edit =>
                    {
                        _editProblem = _app.ApplyEditKey(edit);
                        RenderHotkeys();
                    })));
        }
        if (_editProblem is { } editProblem) rows.Add(Problem(editProblem));
        else if (_app.Hotkeys.EditRegistrationError is { } registrationError) rows.Add(Problem(registrationError));
        var editName = h.EditDisplayName;
        // With no edit key name there is no footer at all.
        string? footer = editName is null
            ? null
            : $"Hold {h.DisplayName} to reply. Hold {editName} to change text that's already in the box.";
        _hotkeys.Content = UI.Section(null, footer, rows.ToArray());
    }

    /// <summary>
    /// A modifier hotkey maps straight through Resolved. For a combo it picks the first choice
    /// whose flag the edit combo adds to the reply combo, so reply Ctrl+Space and edit
    /// Ctrl+Shift+Space pick the choice whose flag is Shift. Otherwise it falls back to choices[0],
    /// which the caller guarantees exists.
    /// </summary>
    private static EditKey CurrentEditKey(Hotkey hotkey, List<EditKey> choices)
    {
        if (hotkey.ModifierKey is { } modifier) return HotkeyNames.Resolved(modifier);
        var edit = hotkey.Combo?.EditCombo;
        return edit is null
            ? choices[0]
            : choices.FirstOrDefault(c => edit.Modifiers.HasFlag(HotkeyNames.Flag(c)) && !hotkey.Combo!.Modifiers.HasFlag(HotkeyNames.Flag(c)), choices[0]);
    }

    // MARK: Combination capture

    private void StartRecording()
    {
        // Unhooking first keeps OnRecordKey from being attached twice when recording restarts.
        StopRecording();
        _problem = null;
        _recording = true;
        // GetWindow returns null if the form is not in a window; recording is then flagged but no
        // keys arrive.
        _recordingWindow = Window.GetWindow(Root);
        if (_recordingWindow is not null) _recordingWindow.PreviewKeyDown += OnRecordKey;
        RenderHotkeys();
    }

    private void StopRecording()
    {
        if (_recordingWindow is not null) _recordingWindow.PreviewKeyDown -= OnRecordKey;
        _recordingWindow = null;
        _recording = false;
    }

    private void OnRecordKey(object sender, KeyEventArgs e)
    {
        // Every key is swallowed while recording, so controls in the window do not react to the
        // presses.
        e.Handled = true;
        // Alt combinations arrive as Key.System with the real key in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        // Pressing a modifier alone keeps waiting for a non-modifier key while the modifiers are
        // held.
        if (key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt or Key.LeftShift or Key.RightShift
            or Key.LWin or Key.RWin)
        {
            return;
        }

        var mods = Mods.None;
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) mods |= Mods.Ctrl;
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Alt)) mods |= Mods.Alt;
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) mods |= Mods.Shift;
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Windows)) mods |= Mods.Win;

        // Only a bare Esc cancels; Esc with a modifier goes on to be tested as a shortcut.
        if (key == Key.Escape && mods == Mods.None) { StopRecording(); RenderHotkeys(); return; }

        var combo = new KeyCombo(KeyInterop.VirtualKeyFromKey(key), mods);
        // A rejected combo leaves recording on, so the next press can be tried.
        if (!combo.IsAcceptable)
        {
            _problem = "Use Ctrl, Alt or Win with a key (or a function key) so the shortcut can't swallow normal typing.";
            RenderHotkeys();
            return;
        }
        // The key hook is removed before applying, so the hotkey is applied once.
        StopRecording();
        _problem = _app.ApplyHotkey(Hotkey.FromCombo(combo));
        RenderHotkeys();
    }
}
