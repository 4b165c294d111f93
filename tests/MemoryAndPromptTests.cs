// Tests of the memory store, the prompt, the settings file and the saved draft details as the app joins them.
using ZalriRa.Core;

namespace ZalriRa.Tests;

public class MemoryAndPromptTests
{
    static string TempFile(string name) => Path.Combine(Directory.CreateTempSubdirectory("zalrira").FullName, name);

    [Fact]
    public void Memory_keeps_people_commitments_and_pins_across_a_reload()
    {
        var path = TempFile("memory.json");
        var store = new MemoryStore(path);
        var anna = store.AddPerson("Anna Novak", ["Ani"]);
        store.AddCommitment("Send the contract", DateTime.UtcNow.AddDays(1), anna.Id);
        store.AddPin("Budget is 20k", anna.Id);

        var reloaded = new MemoryStore(path);
        Assert.Equal("Anna Novak", reloaded.Match("Hi Ani, about Friday")?.Name);
        Assert.Single(reloaded.CommitmentsFor(anna.Id));
        Assert.Single(reloaded.PinsFor(anna.Id));

        var broken = File.ReadAllText(path)[..40];
        File.WriteAllText(path, broken);
        new MemoryStore(path).AddPin("Budget moved");
        Assert.Equal(broken, File.ReadAllText(path + ".unreadable"));
    }

    [Fact]
    public void Memory_orders_open_dated_commitments_before_undated_and_done()
    {
        var store = new MemoryStore(TempFile("memory.json"));
        var done = store.AddCommitment("Old one", DateTime.UtcNow.AddDays(-1));
        store.SetDone(done.Id, true);
        store.AddCommitment("Someday");
        store.AddCommitment("Friday", DateTime.UtcNow.AddDays(3));
        Assert.Equal(["Friday", "Someday", "Old one"], store.Commitments.Select(c => c.Text));
    }

    [Fact]
    public void Memory_names_match_in_any_letter_case()
    {
        var store = new MemoryStore(TempFile("memory.json"));
        var marta = store.AddPerson("Marta Silva");
        store.AddCommitment("Send the deck", null, marta.Id);
        Assert.Single(store.Search("marta").Commitments);
        Assert.Equal("Marta Silva", store.Match("thanks marta silva")?.Name);

        var thread = ContextPacker.Make("From: Dan Reyes <dan@example.com>\nTo: ana kovač\n\nLunch on Friday?", PackedContext.ContextSource.Screen);
        var offers = new ConfirmSaveFlow(store).Offers("say yes", "Sure.", thread, null, "t", ownName: "Ana Kovač");
        Assert.DoesNotContain(offers, o => o.Kind is SaveOffer.PersonOffer { Name: "ana kovač" });
    }

    [Fact]
    public void Dates_resolve_against_today()
    {
        var wednesday = new DateTime(2026, 12, 23, 9, 0, 0);
        Assert.Equal(new DateTime(2026, 12, 24), DateDetector.FirstMatch("I'll do it tomorrow", wednesday)?.Date.ToLocalTime().Date);
        Assert.Equal(new DateTime(2026, 12, 25), DateDetector.FirstMatch("see you next Friday", wednesday)?.Date.ToLocalTime().Date);
        Assert.Equal(new DateTime(2027, 1, 1), DateDetector.FirstMatch("see you next Friday", wednesday.AddDays(2))?.Date.ToLocalTime().Date);
        Assert.Null(DateDetector.FirstMatch("she read 3 novels", wednesday));
        Assert.Null(DateDetector.FirstMatch("see you next weekend", wednesday));
    }

    [Fact]
    public void A_reply_offers_its_commitment_and_new_person_once_and_saves_them_linked()
    {
        var store = new MemoryStore(TempFile("memory.json"));
        var flow = new ConfirmSaveFlow(store);
        var thread = ContextPacker.Make("Marta Silva: can you send the deck?", PackedContext.ContextSource.Screen);
        SaveOffer[] Offers() => [.. flow.Offers("say I'll send it tomorrow", "Sure, I'll send the deck tomorrow.", thread, null, "t", "Jona Rudd", "Marta Silva")];

        var offers = Offers();
        var person = Assert.Single(offers, o => o.Kind is SaveOffer.PersonOffer { Name: "Marta Silva" });
        var commitment = Assert.Single(offers, o => o.Kind is SaveOffer.CommitmentOffer { Text: "Send the deck" });
        var marta = flow.Accept(person);
        flow.Accept(commitment, marta);

        Assert.Equal(marta, Assert.Single(store.Commitments).PersonId);
        Assert.Equal("Marta Silva", Assert.Single(store.People).Name);
        Assert.Empty(Offers());
    }

    [Fact]
    public void Prompt_carries_dictation_and_context()
    {
        var context = ContextPacker.Make("Anna: can we move lunch to Friday?", PackedContext.ContextSource.Screen);
        var prompt = PromptBuilder.Prompt(new DraftInput
        {
            Intent = "say yes, Friday works",
            Surface = Surface.Chat,
            AppName = "Chat",
            WindowTitle = "Anna",
            UserName = "Jona Rudd",
            Context = context,
        });
        Assert.Contains("say yes, Friday works", prompt.User);
        Assert.Contains("move lunch to Friday", prompt.User);
        Assert.False(string.IsNullOrWhiteSpace(prompt.System));
    }

    [Fact]
    public void Settings_survive_a_reload_and_a_broken_file_gives_defaults()
    {
        var path = TempFile("settings.json");
        new SettingsStore(path).Update(s => s.Paused = true);
        Assert.True(new SettingsStore(path).Values.Paused);

        File.WriteAllText(path, "{ not json");
        Assert.False(new SettingsStore(path).Values.Paused);
    }

    [Fact]
    public void Draft_details_keep_one_line_per_session_across_updates()
    {
        var path = TempFile("details.jsonl");
        var store = new DraftDetailsStore(path);
        var details = new DraftDetails();
        store.Record(details, toDisk: true);
        store.Update(details.Id, true, d => d with { Outcome = "sent" });

        var reloaded = new DraftDetailsStore(path);
        reloaded.LoadSaved();
        Assert.Equal("sent", Assert.Single(reloaded.Sessions).Outcome);
    }
}
