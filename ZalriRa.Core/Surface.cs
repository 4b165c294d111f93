/*
 * The kind of field a draft goes into, and what each kind means for the prompt, the debug views
 * and the logs.
 */
namespace ZalriRa.Core;

public enum Surface { Other, Email, Chat }

public static class Surfaces
{
    /// <summary>The name the logs use: "other", "email" or "chat".</summary>
    public static string RawValue(Surface surface) => surface.ToString().ToLowerInvariant();

    /// <summary>The name a person reads.</summary>
    public static string Title(Surface surface) => surface switch
    {
        Surface.Email => "Email",
        Surface.Chat => "Chat",
        _ => "Message",
    };

    /// <summary>How a message on this surface is written, for the prompt.</summary>
    public static string Guidance(Surface surface) => surface switch
    {
        Surface.Email => "an email. Write it as an email: greeting, short paragraphs, and a closing.",
        Surface.Chat => "a chat message. Keep it conversational: no subject, no sign-off, usually no greeting.",
        _ => "a text field. Write plain text that fits it.",
    };

    /// <summary>The host of a web address, without "www.", or null when there is none.</summary>
    public static string? Host(string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Host.Length > 0
            ? (uri.Host.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? uri.Host[4..] : uri.Host)
            : null;
}
