// Tests of the drafting job: DraftGenerator.Compose with a model-like answer, as it cleans, lays
// out and guards the draft (DraftCleaner, DraftFormatter, ReplyGuard).
using ZalriRa.Core;

namespace ZalriRa.Tests;

public class DraftTests
{
    static DraftGenerator Answering(string text) => new() { Send = (_, _) => Task.FromResult(text) };

    static readonly DraftInput Email = new()
    {
        Intent = "tell Marta I'll send the deck tomorrow",
        Surface = Surface.Email,
        AppName = "Mail",
        UserName = "Jona Rudd",
        Style = new StyleProfile { Name = "Jona Rudd", EmailSignOff = "Best regards" },
    };

    [Fact]
    public async Task An_email_loses_its_preamble_and_is_laid_out_with_the_users_name_and_sign_off()
    {
        var signed = await Answering("Here's a reply:\n\nHi Marta, I'll send the deck tomorrow. Cheers, Jonah").Compose(Email, default);
        Assert.Equal("Hi Marta,\n\nI'll send the deck tomorrow.\n\nCheers,\nJona", signed.Text);

        var unsigned = await Answering("Hi Marta, I'll send the deck tomorrow.").Compose(Email, default);
        Assert.Equal("Hi Marta,\n\nI'll send the deck tomorrow.\n\nBest regards,\nJona", unsigned.Text);
    }

    [Fact]
    public async Task An_empty_answer_is_an_error_and_a_long_document_gets_the_refusal()
    {
        await Assert.ThrowsAsync<DraftError.EmptyResponse>(() => Answering(" \n ").Compose(Email, default));

        var essay = string.Concat(Enumerable.Repeat("The climate is changing quickly. ", 60));
        var draft = await Answering(essay).Compose(Email with { Intent = "write a long essay about the climate" }, default);
        Assert.Equal(ReplyGuard.RefusalForLanguage("en"), draft.Text);
    }

    [Fact]
    public void A_reply_matches_its_copy_with_spaces_folded_and_not_a_missing_copy()
    {
        Assert.True(ReplyRules.SameText("Hi\u00A0 Marta ", "Hi Marta"));
        Assert.False(ReplyRules.SameText(null, "Hi Marta"));
    }
}
