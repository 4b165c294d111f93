// Tests of choosing, redacting and cleaning the text around a draft (ContextPacker, EditTarget, DraftCleaner).
using ZalriRa.Core;

namespace ZalriRa.Tests;

public class ContextTests
{
    static ContextPacker.ClipboardRead Clip(uint count, string text, params string[] formats) => new(count, text, formats);

    [Fact]
    public void Pack_prefers_selection_and_redacts_secrets()
    {
        var packer = new ContextPacker(1);
        var packed = packer.Pack("Card 4111 1111 1111 1111 please", new string('x', 200), 1, () => throw new InvalidOperationException());
        Assert.NotNull(packed);
        Assert.Equal(PackedContext.ContextSource.Selection, packed!.Source);
        Assert.Equal(1, packed.Redactions);
        Assert.DoesNotContain("4111 1111", packed.Text);
    }

    [Fact]
    public void Pack_takes_a_fresh_user_copy_but_never_our_own_draft()
    {
        var packer = new ContextPacker(1);
        const string chat = "Anna: are we still meeting on Friday for lunch?";
        var packed = packer.Pack(null, null, 2, () => Clip(2, chat));
        Assert.Equal(PackedContext.ContextSource.Clipboard, packed!.Source);

        packer.NoteOwnChange(3, restoresUserCopy: false);
        Assert.Null(packer.Pack(null, null, 3, () => Clip(3, chat)));
        Assert.Null(packer.Pack(null, null, 4, () => Clip(4, chat, "Csv")));
    }

    [Fact]
    public void Pack_ignores_a_stale_copy_and_truncates_long_text()
    {
        var now = DateTime.UtcNow;
        var packer = new ContextPacker(1) { Now = () => now };
        packer.Poll(2);
        now += TimeSpan.FromMinutes(6);
        Assert.Null(packer.Pack(null, null, 2, () => Clip(2, "Anna: are we still meeting on Friday?")));

        var made = ContextPacker.Make(string.Concat(Enumerable.Repeat("word ", 4000)), PackedContext.ContextSource.Screen);
        Assert.True(made.Truncated);
        Assert.Contains("[…]", made.Text);
    }

    [Fact]
    public void An_edit_covers_the_reply_above_a_quote_with_windows_line_ends()
    {
        Assert.Equal("Sounds good.", EditTarget.Whole("Sounds good.\r\n> lunch on Friday?")?.Text);
    }

    [Fact]
    public void Clean_strips_fence_preamble_subject_and_quotes()
    {
        Assert.Equal("Hi Anna, Friday works.", DraftCleaner.Clean("```\nSure, here's a reply:\nSubject: Lunch\n\"Hi Anna, Friday works.\"\n```"));
        Assert.Equal("\"Yes\" or \"no\"", DraftCleaner.Clean("\"Yes\" or \"no\""));
        Assert.Equal("Hi Anna, Friday works.", DraftCleaner.Clean("Sure, here's a reply:\r\n\r\nHi Anna, Friday works."));
    }
}
