/*
 * StyleStore: the user's style profile, loaded from its JSON file and written whole after every
 * change. Learned examples come from the sent watcher; only the newest StyleProfile.MaxLearned stay.
 */
using System.Text.Json;
using ZalriRa.Core;

namespace ZalriRa;

internal sealed class StyleStore
{
    private readonly string _path;

    public StyleProfile Profile { get; private set; }

    public StyleStore(string path)
    {
        _path = path;
        Profile = Load(path) ?? new StyleProfile();
    }

    public static StyleProfile? Load(string path)
    {
        try { return File.Exists(path) ? JsonSerializer.Deserialize<StyleProfile>(File.ReadAllText(path), Json.Options) : null; }
        catch { return null; }
    }

    public void Update(Func<StyleProfile, StyleProfile> change)
    {
        Profile = change(Profile);
        AtomicFile.Write(_path, JsonSerializer.Serialize(Profile, Json.Pretty));
    }

    /// <summary>Keeps the version the user actually sent, newest last.</summary>
    public void AddLearnedExample(string text)
    {
        if (Txt.IsBlank(text)) return;
        Update(p => p with { LearnedExamples = p.LearnedExamples.Append(Txt.Trim(text)).TakeLast(StyleProfile.MaxLearned).ToList() });
    }

    /// <summary>Clears learned examples and the knobs; name and sign-off stay.</summary>
    public void Reset() =>
        Update(p => new StyleProfile { Name = p.Name, SignAs = p.SignAs, EmailSignOff = p.EmailSignOff });
}
