/*
 * The user's writing style: the name drafts spell, the signing name and sign-off for emails, the
 * length, tone and formality knobs, and examples learned from the user's own edits. StyleEngine
 * turns a profile into the prompt's style section; StyleTitles names the knobs' values.
 */
using System.Text.Json.Serialization;

namespace ZalriRa.Core;

public enum StyleLength { Shorter, Balanced, Longer }

public enum StyleTone { Warm, Neutral, Direct }

public enum StyleFormality { Casual, Balanced, Formal }

public sealed record StyleProfile
{
    /// <summary>How many learned examples are kept; the oldest goes first.</summary>
    public const int MaxLearned = 10;

    /// <summary>The user's full name as the system knows it; the app sets it at startup.</summary>
    public static Func<string> SystemFullName { get; set; } = () => Environment.UserName;

    /// <summary>Empty for the system's name.</summary>
    public string Name { get; init; } = "";

    /// <summary>Empty for the first name of <see cref="ResolvedName"/>.</summary>
    public string SignAs { get; init; } = "";

    /// <summary>Empty for none.</summary>
    public string EmailSignOff { get; init; } = "";

    public StyleLength Length { get; init; } = StyleLength.Balanced;
    public StyleTone Tone { get; init; } = StyleTone.Neutral;
    public StyleFormality Formality { get; init; } = StyleFormality.Balanced;
    public bool LearnFromEdits { get; init; } = true;

    /// <summary>Sent versions of drafts the user changed, oldest first.</summary>
    public IReadOnlyList<string> LearnedExamples { get; init; } = [];

    [JsonIgnore] public string ResolvedName => Txt.IsBlank(Name) ? Txt.Trim(SystemFullName()) : Txt.Trim(Name);

    [JsonIgnore] public string ResolvedSignName => Txt.IsBlank(SignAs) ? FirstName(ResolvedName) : Txt.Trim(SignAs);

    [JsonIgnore] public string? ResolvedSignOff => Txt.IsBlank(EmailSignOff) ? null : Txt.Trim(EmailSignOff);

    /// <summary>The first word of a name.</summary>
    public static string FirstName(string name) =>
        name.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
}

public static class StyleTitles
{
    public static string Title(StyleLength value) => value switch
    {
        StyleLength.Shorter => "Shorter", StyleLength.Longer => "Longer", _ => "Balanced",
    };

    public static string Title(StyleTone value) => value switch
    {
        StyleTone.Warm => "Warm", StyleTone.Direct => "Direct", _ => "Neutral",
    };

    public static string Title(StyleFormality value) => value switch
    {
        StyleFormality.Casual => "Casual", StyleFormality.Formal => "Formal", _ => "Balanced",
    };
}

public static class StyleEngine
{
    /// <summary>How many examples a prompt carries.</summary>
    public const int MaxSamples = 5;

    /// <summary>The newest learned examples, newest first.</summary>
    public static List<string> ChosenSamples(StyleProfile style) =>
        style.LearnedExamples.Reverse().Where(s => !Txt.IsBlank(s)).Take(MaxSamples).ToList();

    /// <summary>The style rules for the system prompt, or null when every knob is at its middle and
    /// there is no example.</summary>
    public static string? SystemSection(StyleProfile style)
    {
        var rules = new List<string>();
        if (style.Length == StyleLength.Shorter) rules.Add("Keep it shorter than usual: say only what's needed.");
        if (style.Length == StyleLength.Longer) rules.Add("Write a little more fully than usual.");
        if (style.Tone == StyleTone.Warm) rules.Add("Sound warm and friendly.");
        if (style.Tone == StyleTone.Direct) rules.Add("Be direct and to the point.");
        if (style.Formality == StyleFormality.Casual) rules.Add("Write casually.");
        if (style.Formality == StyleFormality.Formal) rules.Add("Write formally.");
        var samples = ChosenSamples(style);
        if (rules.Count == 0 && samples.Count == 0) return null;

        var text = "My style:";
        if (rules.Count > 0) text += "\n" + string.Join("\n", rules);
        if (samples.Count > 0)
            text += "\nMessages I wrote myself; match their voice, not their content:\n"
                + string.Join("\n", samples.Select(s => "<example>\n" + s + "\n</example>"));
        return text;
    }
}
