/*
 * Decode turns a failed HTTP answer's status and raw body text into a ServerError exception that
 * callers can throw. It reads the body as the small Body record. It then copies the stable code,
 * prose message and optional limit and entitlement into the exception. Whatever the body lacks
 * falls back to values built from the status alone, so every decode yields a code and a message
 * even when the body is empty, JSON null or not JSON.
 */
using System.Text.Json.Serialization;

namespace ZalriRa.Core;

/// <summary>
/// An error the ZalriRa server answered with. The server states itself; the app states what didn't happen in doing it.
/// </summary>
public sealed class ServerError : Exception
{
    /// <summary>The HTTP status the server answered with.</summary>
    public int Status { get; }

    /// <summary>
    /// A stable code the app can branch on -- the app never parses server prose. When the body carries none, it is
    /// <c>http_</c> followed by the status.
    /// </summary>
    public string Code { get; }

    /// <summary>
    /// The limit that was hit, when the server sent one.
    /// </summary>
    public LimitInfo? Limit { get; }

    /// <summary>
    /// What the analyst can reach, when the server sent it.
    /// </summary>
    public Entitlement? Entitlement { get; }

    public ServerError(
        int status,
        string code,
        string message,
        LimitInfo? limit = null,
        Entitlement? entitlement = null)
        : base(message)
    {
        Status = status;
        Code = code;
        Limit = limit;
        Entitlement = entitlement;
    }

    /// <summary>
    /// When the body's limit object omits "kind", the initializer leaves Kind as "today". Resets
    /// may be fractional seconds, while Limit is a whole number.
    /// </summary>
    public sealed record LimitInfo
    {
        /// <summary>
        /// Which window the limit belongs to; <c>"today"</c> when the server doesn't say.
        /// </summary>
        [JsonPropertyName("kind")] public string Kind { get; init; } = "today";

        /// <summary>Seconds until the window resets.</summary>
        [JsonPropertyName("resets")] public double Resets { get; init; }

        /// <summary>The ceiling that was hit.</summary>
        [JsonPropertyName("limit")] public int Limit { get; init; }
    }

    /// <summary>
    /// The body every non-2xx answer carries. Kept deliberately small: <c>error</c> is the stable code a client branches
    /// on, <c>message</c> is plain prose (allowed to change), and the rest ride along only when they mean something.
    /// </summary>
    private sealed record Body
    {
        [JsonPropertyName("error")] public string? Error { get; init; }
        [JsonPropertyName("message")] public string? Message { get; init; }
        [JsonPropertyName("limit")] public LimitInfo? Limit { get; init; }
        [JsonPropertyName("entitlement")] public Entitlement? Entitlement { get; init; }
    }

    /// <summary>
    /// For status 502 with an HTML page, deserialization throws and body stays null. The result
    /// then has Code "http_502", the message "The ZalriRa server returned 502." and no limit or
    /// entitlement. A body of {} or the literal null gives the same result.
    /// </summary>
    public static ServerError Decode(int status, string text)
    {
        Body? body = null;

        try { body = System.Text.Json.JsonSerializer.Deserialize<Body>(text, Json.Options); }
        catch { /* not JSON at all -- a proxy's HTML page, say. Fall through to the status code. */ }

        // Each field falls back on its own, so a body with an error code but no message keeps its
        // code and gets the generic status message.
        return new ServerError(
            status,
            body?.Error ?? $"http_{status}",
            body?.Message ?? $"The ZalriRa server returned {status}.",
            body?.Limit,
            body?.Entitlement);
    }

}
