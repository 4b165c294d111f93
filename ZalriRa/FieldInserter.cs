/*
 * FieldInserter: types a draft into the focused field by pasting it through the clipboard, then
 * reads the field back to confirm it arrived, and puts the user's clipboard back. It also copies
 * and moves the selection for edits, and rewrites an edit's original text in place. Every
 * clipboard write of its own is reported through OnClipboardWrite, so the context packer doesn't
 * take it for a copy of the user's. It runs on the UI thread, which the clipboard needs.
 */
using Interop.UIAutomationClient;
using ZalriRa.Core;
using ZalriRa.Native;

namespace ZalriRa;

internal sealed class FieldInserter
{
    public abstract record Outcome
    {
        /// <summary>Pasted; Verified when the field was read back holding the text.</summary>
        public sealed record Inserted(bool Verified) : Outcome;
        public sealed record NeedsTarget(PendingReason Reason) : Outcome;
        public sealed record Refused(string Reason) : Outcome;
        public sealed record Failed(string Reason) : Outcome;
    }

    public enum PendingReason
    {
        /// <summary>Pasted, but the field read back without the text.</summary>
        Unconfirmed,
        /// <summary>No window held the keyboard.</summary>
        NoField,
        /// <summary>Another app came to the front since the session started.</summary>
        OtherApp,
        /// <summary>The insert would have typed over a selection that must stay.</summary>
        SelectionKept,
        /// <summary>The text to replace is no longer where the edit found it.</summary>
        TargetChanged,
    }

    /// <summary>Line breaks sent with the last insert, how many the field shows more than before
    /// (null when unreadable), and whether an HTML copy went with it.</summary>
    public sealed record LineBreaks(int Expected, int? Found, bool Rich);

    public LineBreaks? LastLineBreaks { get; private set; }

    /// <summary>Called with the clipboard's change count after each write of ours, and whether
    /// that write put the user's own copy back.</summary>
    public Action<uint, bool>? OnClipboardWrite { get; set; }

    private const int VK_V = 0x56, VK_C = 0x43, VK_Z = 0x5A, VK_LEFT = 0x25, VK_RIGHT = 0x27;

    public async Task<Outcome> Insert(string text, uint? expectedPid, bool protectSelection)
    {
        LastLineBreaks = null;
        var window = Win32.GetForegroundWindow();
        if (window == 0 || Win32.KeyboardFocus(window) == 0) return new Outcome.NeedsTarget(PendingReason.NoField);
        var pid = ProcessOf(window);
        if (pid == Environment.ProcessId) return new Outcome.NeedsTarget(PendingReason.NoField);
        if (expectedPid is { } expected && pid != expected) return new Outcome.NeedsTarget(PendingReason.OtherApp);

        var field = Focused(pid);
        if (field is not null && field.CurrentIsPassword != 0)
            return new Outcome.Refused("ZalriRa doesn't type into password fields.");
        if (protectSelection && field is not null && Uia.Selection(field) is not null)
            return new Outcome.NeedsTarget(PendingReason.SelectionKept);

        return await Paste(text, window, field);
    }

    public async Task<Outcome> Replace(string original, string text, EditRequest.EditScope scope, uint? pid)
    {
        var window = Win32.GetForegroundWindow();
        var focusPid = ProcessOf(window);
        if (pid is { } expected && focusPid != expected) return new Outcome.NeedsTarget(PendingReason.OtherApp);
        if (Focused(focusPid) is not { } field) return new Outcome.NeedsTarget(PendingReason.NoField);

        if (scope == EditRequest.EditScope.Selection)
        {
            // The selection must still be the text the edit was made from.
            if (Uia.Selection(field) is not { } selected || !ReplyRules.SameText(selected.Replace("\r\n", "\n"), original))
                return new Outcome.NeedsTarget(PendingReason.TargetChanged);
        }
        else
        {
            // The whole message is selected by finding it in the field, so a quote or signature
            // below it stays. The original's line breaks are \n; the field may report \r\n or \r.
            var current = Read(field) ?? "";
            var breaks = current.Contains("\r\n") ? "\r\n" : current.Contains('\r') ? "\r" : "\n";
            var range = Uia.Text(field)?.DocumentRange.FindText(original.Replace("\n", breaks), 0, 0);
            if (range is null) return new Outcome.NeedsTarget(PendingReason.TargetChanged);
            range.Select();
        }
        return await Paste(text, window, field);
    }

    /// <summary>The selection, copied through the clipboard, or null when nothing was selected.</summary>
    public async Task<string?> CopySelection()
    {
        var saved = ClipboardTools.Read();
        var before = ClipboardTools.ChangeCount;
        Chord(VK_C);
        for (var waited = 0; waited < 400 && ClipboardTools.ChangeCount == before; waited += 20)
            await Task.Delay(20);
        var after = ClipboardTools.ChangeCount;
        if (after == before) return null;
        // The app's copy was made for us, so it counts as our change and not the user's.
        OnClipboardWrite?.Invoke(after, false);
        var copied = ClipboardTools.Read().Text;
        Restore(saved);
        return Txt.IsBlank(copied) ? null : copied;
    }

    /// <summary>Extends the selection backward from the caret by this many characters.</summary>
    public Task SelectBackward(int chars)
    {
        var strokes = new List<Win32.Input> { Win32.Key(Vk.VK_SHIFT, false) };
        for (var i = 0; i < chars; i++)
            strokes.AddRange([Win32.Key(VK_LEFT, false, true), Win32.Key(VK_LEFT, true, true)]);
        strokes.Add(Win32.Key(Vk.VK_SHIFT, true));
        Win32.Send([.. strokes]);
        return Task.CompletedTask;
    }

    /// <summary>Drops a backward selection, leaving the caret at its end.</summary>
    public void CollapseSelectionToEnd() => Win32.Send([Win32.Key(VK_RIGHT, false, true), Win32.Key(VK_RIGHT, true, true)]);

    public void PostUndo() => Chord(VK_Z);

    private async Task<Outcome> Paste(string text, nint window, IUIAutomationElement? field)
    {
        var readBefore = Read(field);
        var saved = ClipboardTools.Read();
        var className = Win32.ClassName(window);
        // Web editors keep line breaks from an HTML copy better than from plain text.
        var rich = text.Contains('\n') && (className.StartsWith("Chrome_WidgetWin", StringComparison.Ordinal) || className == "MozillaWindowClass");
        OnClipboardWrite?.Invoke(ClipboardTools.Write(text, transient: true, html: rich), false);

        if (!Chord(VK_V))
            return new Outcome.Failed("Windows blocked the keystrokes. If the app runs as administrator, run ZalriRa the same way.");
        await Task.Delay(250);
        var readAfter = Read(field);
        Restore(saved);

        var expected = text.Count(c => c == '\n');
        LastLineBreaks = new LineBreaks(expected,
            readBefore is null || readAfter is null ? null : Math.Max(0, Breaks(readAfter) - Breaks(readBefore)), rich);

        if (readAfter is null) return new Outcome.Inserted(Verified: false);
        var normalised = readAfter.Replace("\r\n", "\n").Replace('\r', '\n');
        return normalised.Contains(text.Replace("\r\n", "\n").Trim(), StringComparison.Ordinal)
            ? new Outcome.Inserted(Verified: true)
            : new Outcome.NeedsTarget(PendingReason.Unconfirmed);
    }

    private static int Breaks(string text) => text.Replace("\r\n", "\n").Count(c => c is '\n' or '\r');

    private static string? Read(IUIAutomationElement? field)
    {
        try { return field is null ? null : Uia.FieldText(field); }
        catch { return null; }
    }

    /// <summary>The focused element's process, read as FocusInspector records it (a hosted app's
    /// own, not its frame's), else the window's.</summary>
    private static uint ProcessOf(nint window)
    {
        try { return Uia.Automation.GetFocusedElement() is { } element ? (uint)element.CurrentProcessId : Win32.ProcessId(window); }
        catch { return Win32.ProcessId(window); }
    }

    /// <summary>The focused element when it belongs to this process.</summary>
    private static IUIAutomationElement? Focused(uint pid)
    {
        try
        {
            var element = Uia.Automation.GetFocusedElement();
            return element is not null && element.CurrentProcessId == pid ? element : null;
        }
        catch { return null; }
    }

    /// <summary>Puts the user's copied text back after our own write.</summary>
    private void Restore(ContextPacker.ClipboardRead saved)
    {
        if (saved.Text is { } text) OnClipboardWrite?.Invoke(ClipboardTools.Write(text), true);
    }

    /// <summary>Ctrl plus one key.</summary>
    private static bool Chord(int vk) => Win32.Send([
        Win32.Key(Vk.VK_CONTROL, false), Win32.Key(vk, false), Win32.Key(vk, true), Win32.Key(Vk.VK_CONTROL, true)]);
}
