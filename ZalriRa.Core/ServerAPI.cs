/*
 * Wraps every call to the drafting service's HTTP API in one private Send method. Each public
 * method picks a verb, a path under BaseUrl, an optional anonymous JSON body and an optional
 * bearer token, and Send returns the decoded reply or throws a ServerError. Sign-in starts with
 * RequestCode and Verify, which send no token; the Account that Verify returns carries the token
 * the other calls take. Billing and team checkout replies are links that pass through StripeUrl
 * before being returned. The nested records mirror the server's JSON, with string defaults so
 * missing fields read as empty rather than null.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZalriRa.Core;

/// <summary>
/// The ZalriRa server, spoken to over HTTPS.
/// </summary>
public sealed class ServerAPI
{
    /// <summary>
    /// Live falls back to this when the environment variable is unset, and trims and checks it the
    /// same way as a configured value.
    /// </summary>
    public const string DefaultBaseUrl = "https://api.service.example";
    public const string BaseUrlEnv = "ZALRIRA_API_URL";

    /// <summary>
    /// One client per instance is shared by every request; Send disposes each request and response
    /// but never the client.
    /// </summary>
    private readonly HttpClient _http;

    public Uri BaseUrl { get; }

    public ServerAPI(Uri baseUrl, HttpMessageHandler? handler = null)
    {
        BaseUrl = baseUrl;
        // Passing a handler replaces the default network stack, while the timeout and User-Agent
        // below still apply.
        _http = handler is null ? new HttpClient() : new HttpClient(handler);
        // After 30 seconds without an answer, SendAsync throws TaskCanceledException while the
        // caller's token stays untouched, and Send reports that as the timeout message.
        _http.Timeout = TimeSpan.FromSeconds(30);
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("ZalriRa-Windows/" + AppInfo.Version);
    }

    /// <summary>
    /// The live server: the ZALRIRA_API_URL environment variable, else the production
    /// URL. null when a configured address can't carry an account.
    /// </summary>
    public static ServerAPI? Live(Func<string, string?>? environment = null)
    {
        environment ??= Environment.GetEnvironmentVariable;
        // Surrounding whitespace is trimmed before parsing.
        var raw = (environment(BaseUrlEnv) ?? DefaultBaseUrl).Trim();
        if (!Uri.TryCreate(raw, UriKind.Absolute, out var url)) return null;
        return url.Scheme == "https" || IsLoopback(url)
            ? new ServerAPI(url)
            : null;
    }

    /// <summary>The local server is plain http — accepted for it alone.</summary>
    public static bool IsLoopback(Uri url) =>
        url.Scheme == "http" && url.Host is "127.0.0.1" or "localhost";

    /// <summary>
    /// No token is sent because the caller isn't signed in yet; the body holds only the address.
    /// </summary>
    public Task RequestCode(string email, CancellationToken ct = default) =>
        Send<Empty>(HttpMethod.Post, "/v1/auth/code", new { email }, null, ct);

    /// <summary>
    /// Also sent without a token; the returned Account's Token is what later calls pass as token.
    /// </summary>
    public Task<Account> Verify(string email, string code, string name, string device,
        CancellationToken ct = default) =>
        Send<Account>(HttpMethod.Post, "/v1/auth/verify",
            new { email, code, name, device }, null, ct);

    /// <summary>Send a diagnostics report with the user's note; returns the report's id.</summary>
    public async Task<string> SendDiagnostics(string appVersion, string os,
        string note, string report, string token, CancellationToken ct = default)
    {
        var sent = await Send<Sent>(HttpMethod.Post, "/v1/diagnostics",
            new { appVersion, os, note, report }, token, ct);
        // Only the id is kept from the reply.
        return sent.Id;
    }

    public Task<Account> Me(string token, CancellationToken ct = default) =>
        Send<Account>(HttpMethod.Get, "/v1/me", null, token, ct);

    /// <summary>Change the name the team sees.</summary>
    public Task<Account> Rename(string name, string token, CancellationToken ct = default) =>
        Send<Account>(HttpMethod.Patch, "/v1/me", new { name }, token, ct);

    public Task Logout(string token, CancellationToken ct = default) =>
        Send<Empty>(HttpMethod.Post, "/v1/auth/logout", null, token, ct);

    /// <summary>
    /// Delete the account and everything on the server tied to it.
    /// </summary>
    public Task DeleteAccount(string token, CancellationToken ct = default) =>
        Send<Empty>(HttpMethod.Delete, "/v1/account", null, token, ct);

    public async Task<Uri> Checkout(string interval, string token, CancellationToken ct = default)
    {
        var link = await Send<Link>(HttpMethod.Post, "/v1/billing/checkout", new { interval }, token, ct);
        // The link is checked before it is returned, so a non-Stripe URL surfaces as a ServerError
        // with code bad_link rather than as a Uri.
        return StripeUrl(link.Url);
    }

    public async Task<Uri> Portal(string token, CancellationToken ct = default)
    {
        var link = await Send<Link>(HttpMethod.Post, "/v1/billing/portal", null, token, ct);
        return StripeUrl(link.Url);
    }

    /// <summary>A seat-based team subscription, opened in the browser.</summary>
    public async Task<Uri> TeamCheckout(int seats, string name, string token, CancellationToken ct = default)
    {
        // Seats and team name go up together, and the reply link is checked by StripeUrl like the
        // other billing calls.
        var link = await Send<Link>(HttpMethod.Post, "/v1/team/checkout",
            new { seats, name }, token, ct);
        return StripeUrl(link.Url);
    }

    /// <summary>The caller's team — empty when they aren't on one.</summary>
    public Task<TeamDetails> TeamInfo(string token, CancellationToken ct = default) =>
        Send<TeamDetails>(HttpMethod.Get, "/v1/team", null, token, ct);

    /// <summary>
    /// Answers with TeamDetails, the same shape TeamInfo returns.
    /// </summary>
    public Task<TeamDetails> RemoveMember(string userId, string token, CancellationToken ct = default) =>
        Send<TeamDetails>(HttpMethod.Post, "/v1/team/remove", new { userId }, token, ct);

    /// <summary>New invite link, for when the old one has been shared too far.</summary>
    public Task<TeamDetails> NewInviteCode(string token, CancellationToken ct = default) =>
        Send<TeamDetails>(HttpMethod.Post, "/v1/team/invite", null, token, ct);

    public Task LeaveTeam(string token, CancellationToken ct = default) =>
        Send<Empty>(HttpMethod.Post, "/v1/team/leave", null, token, ct);

    /// <summary>
    /// Returns a full Account rather than an empty reply.
    /// </summary>
    public Task<Account> Redeem(string code, string token, CancellationToken ct = default) =>
        Send<Account>(HttpMethod.Post, "/v1/codes/redeem", new { code }, token, ct);

    /// <summary>
    /// The prompt's three fields are sent under the keys system, user and maxTokens.
    /// </summary>
    public Task<Draft> WriteDraft(DraftPrompt prompt, string token, CancellationToken ct = default) =>
        Send<Draft>(HttpMethod.Post, "/v1/draft",
            new { system = prompt.System, user = prompt.User, maxTokens = prompt.MaxTokens },
            token, ct);

    /// <summary>The server hands back a URL to open in the browser — only a genuine
    /// Stripe address is ever accepted.</summary>
    public static Uri StripeUrl(string raw)
    {
        // The host must be stripe.com itself or end in .stripe.com, dot included:
        // checkout.stripe.com passes, while notstripe.com and stripe.com.example fail, as does any
        // http link.
        if (!Uri.TryCreate(raw, UriKind.Absolute, out var url)
            || url.Scheme != "https"
            || (url.Host != "stripe.com" && !url.Host.EndsWith(".stripe.com", StringComparison.Ordinal)))
            throw new ServerError(502, "bad_link", "The payment link didn't look right.", null, null);

        return url;
    }

    private async Task<T> Send<T>(HttpMethod method, string path, object? body,
        string? token, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(method, new Uri(BaseUrl, path));
        // A null token means no Authorization header at all.
        if (token is not null)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // Serializing as object writes the anonymous type's runtime properties; a null body sends
        // no content.
        if (body is not null)
            request.Content = new StringContent(JsonSerializer.Serialize<object>(body, Json.Options), Encoding.UTF8, "application/json");

        HttpResponseMessage response;
        string text;
        try
        {
            response = await _http.SendAsync(request, ct).ConfigureAwait(false);
            text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw; // the caller cancelled — that's not the person being offline
        }
        catch (TaskCanceledException)
        {
            throw new ServerError(0, "offline", "The ZalriRa server took too long to answer.", null, null);
        }
        catch (HttpRequestException error)
        {
            // Status 0 marks that no HTTP response arrived; the wording depends on the socket
            // error.
            throw new ServerError(0, "offline", OfflineMessage(error), null, null);
        }

        var status = (int)response.StatusCode;
        // The body text is already read, so the response can be released before any status or JSON
        // handling.
        response.Dispose();

        // Any status outside 200 to 299 becomes the error that ServerError.Decode builds from the
        // status and body.
        if (status < 200 || status >= 300)
            throw ServerError.Decode(status, text);

        // For Empty the body is never parsed, so an empty or non-JSON success body is accepted.
        if (typeof(T) == typeof(Empty))
            return default!;

        try
        {
            // A body of JSON null deserializes to null and is turned into a JsonException, so it
            // lands in the same bad_response error, carrying the real status such as 200.
            return JsonSerializer.Deserialize<T>(text, Json.Options)
                   ?? throw new JsonException("The response was empty.");
        }
        catch (JsonException)
        {
            throw new ServerError(status, "bad_response", "The ZalriRa server sent something unexpected.", null, null);
        }
    }

    /// <summary>
    /// What "couldn't reach the server" should actually say. A person with no
    /// connection shouldn't be told the server is down — it can look fine from here.
    /// </summary>
    private static string OfflineMessage(HttpRequestException error)
    {
        // No network, an unresolvable host or a temporary DNS failure all read as the person being
        // offline.
        if (error.InnerException is System.Net.Sockets.SocketException socket
            && socket.SocketErrorCode is System.Net.Sockets.SocketError.NetworkDown
                or System.Net.Sockets.SocketError.NetworkUnreachable
                or System.Net.Sockets.SocketError.HostNotFound
                or System.Net.Sockets.SocketError.TryAgain)
            return "You appear to be offline.";

        // A socket timeout gets the same wording as the client timeout.
        if (error.InnerException is System.Net.Sockets.SocketException timeout
            && timeout.SocketErrorCode == System.Net.Sockets.SocketError.TimedOut)
            return "The ZalriRa server took too long to answer.";

        // Anything else ends here, such as a refused connection or an inner error that isn't a
        // socket error.
        return "Couldn't reach the ZalriRa server.";
    }

    /// <summary>Who a signed-in person is.</summary>
    public sealed record User
    {
        /// <summary>
        /// Empty-string defaults make missing JSON fields read as empty rather than null.
        /// </summary>
        [JsonPropertyName("email")] public string Email { get; init; } = "";
        [JsonPropertyName("id")] public string Id { get; init; } = "";
        [JsonPropertyName("name")] public string Name { get; init; } = "";
    }

    /// <summary>Who you are, where you stand, and your account's own key.</summary>
    public sealed record Account
    {
        /// <summary>
        /// The bearer token passed to every signed-in call.
        /// </summary>
        [JsonPropertyName("token")] public string Token { get; init; } = "";
        [JsonPropertyName("user")] public User User { get; init; } = new User();
        [JsonPropertyName("entitlement")] public Entitlement Entitlement { get; init; } = new Entitlement();
        [JsonPropertyName("entitlementToken")] public string EntitlementToken { get; init; } = "";

        /// <summary>Your friend sign-up code — null when there is none.</summary>
        [JsonPropertyName("referral")]
        public Referral? Referral { get; init; }

        /// <summary>The team you're on — null when you aren't on one.</summary>
        [JsonPropertyName("team")] public Team? Team { get; init; }
    }

    /// <summary>Your friend code and where it has got you.</summary>
    public sealed record Referral
    {
        [JsonPropertyName("code")] public string Code { get; init; }
        [JsonPropertyName("earned")] public int Earned { get; init; }
        [JsonPropertyName("invited")] public int Invited { get; init; }
        [JsonPropertyName("link")] public string Link { get; init; }
        [JsonPropertyName("maxRewards")] public int MaxRewards { get; init; }
        [JsonPropertyName("repliesToUnlock")] public int RepliesToUnlock { get; init; }
        [JsonPropertyName("unlocked")] public bool Unlocked { get; init; }
    }

    /// <summary>Your team, as the server sees it — seats, invite code and your role.</summary>
    public sealed record Team
    {
        [JsonPropertyName("active")] public bool Active { get; init; }
        [JsonPropertyName("id")] public string Id { get; init; } = "";
        [JsonPropertyName("inviteCode")] public string InviteCode { get; init; } = "";
        [JsonPropertyName("name")] public string Name { get; init; } = "";
        [JsonPropertyName("ownerEmail")] public string OwnerEmail { get; init; } = "";
        /// <summary>
        /// Defaults to member, so a reply without a role never counts as owner.
        /// </summary>
        [JsonPropertyName("role")] public string Role { get; init; } = "member";
        [JsonPropertyName("seats")] public int Seats { get; init; }
        [JsonPropertyName("used")] public int Used { get; init; }

        /// <summary>
        /// Computed from Role and kept out of JSON in both directions.
        /// </summary>
        [JsonIgnore]
        public bool IsOwner => Role == "owner";
    }

    /// <summary>One person on a team and their role within it.</summary>
    public sealed record Member
    {
        [JsonPropertyName("email")] public string Email { get; init; } = "";
        [JsonPropertyName("id")] public string Id { get; init; } = "";
        [JsonPropertyName("name")] public string Name { get; init; } = "";
        [JsonPropertyName("role")] public string Role { get; init; } = "";
    }

    /// <summary>A team and everyone on it, the way team info comes back.</summary>
    public sealed record TeamDetails
    {
        [JsonPropertyName("team")] public Team? Team { get; init; }
        /// <summary>
        /// Starts empty, so a reply without members gives an empty list rather than null.
        /// </summary>
        [JsonPropertyName("members")] public List<Member> Members { get; init; } = new();
    }

    public sealed record Draft
    {
        [JsonPropertyName("text")] public string Text { get; init; } = "";
        [JsonPropertyName("entitlement")] public Entitlement Entitlement { get; init; } = new Entitlement();
        /// <summary>
        /// Null when the reply has no milestone field.
        /// </summary>
        [JsonPropertyName("milestone")] public string? Milestone { get; init; }
    }

    /// <summary>
    /// Shared reply shape for the checkout, portal and team checkout calls; only url is read.
    /// </summary>
    private sealed record Link(
        [property: JsonPropertyName("url")] string Url);

    private sealed record Sent([property: JsonPropertyName("id")] string Id);

    /// <summary>
    /// Marker type that Send checks for, returning default without reading the body.
    /// </summary>
    private sealed record Empty;
}
