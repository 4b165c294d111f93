/*
 * STAND-IN for the drafting service: the routes ServerAPI calls, answered from memory, in the JSON
 * shapes ServerAPI's records and ServerError.Decode read. Sign-in codes go to the given writer
 * instead of an email. Every account is on the free plan: no payment can be taken here, no
 * entitlement token is signed, and no team or redeemable code exists. Drafts are not written by a
 * model; the reply is the user's dictation from the prompt (an edit's <text>), tidied into a
 * sentence, and each one counts toward the free plan's day and month allowance.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using ZalriRa.Core;

namespace ZalriRa.Stubs;

/// <summary>
/// Serves the JSON routes on a local HttpListener. The constructor starts listening, and a
/// background loop hands each request to its own task until Dispose closes the listener, which ends
/// the loop. Answer reads the body and the Bearer token, runs Route under one lock so the code,
/// user and session maps are never changed by two requests at once, and writes the Reply as JSON; a
/// body that isn't JSON gets a 400. Only the two sign-in routes work without a session. A code is
/// replaced by the next request for the same email and removed once verified, and each verify
/// issues a new token. Draft counts reset when Roll sees a new UTC day or month.
/// </summary>
public sealed class DraftServer : IDisposable
{
    /// <summary>The free plan's allowance, as the app assumes before it hears from a server.</summary>
    static readonly int DayLimit = Entitlement.SignedOut.Limits.Day ?? 5, MonthLimit = Entitlement.SignedOut.Limits.Month ?? 20;

    sealed class User
    {
        public required string Id, Email;
        public string Name = "";
        public DateTime UsageDay, UsageMonth;
        public int Day, Month;
    }

    readonly HttpListener _listener = new();
    readonly TextWriter _mail;
    readonly object _gate = new();
    readonly Dictionary<string, string> _codes = new();
    readonly Dictionary<string, User> _users = new();
    readonly Dictionary<string, User> _sessions = new();
    readonly List<JsonNode?> _reports = new();

    public string Url { get; }

    public DraftServer(int port, TextWriter mail)
    {
        Url = $"http://localhost:{port}/";
        _mail = mail;
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Task.Run(Serve);
    }

    public void Dispose() => _listener.Close();

    async Task Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            _ = Task.Run(() => Answer(context));
        }
    }

    /// <summary>An answer: its status and its JSON body.</summary>
    sealed record Reply(int Status, object Body);

    static Reply Ok(object body) => new(200, body);

    /// <summary>The error body ServerError.Decode reads; limit and entitlement ride along for a 402.</summary>
    static Reply Error(int status, string code, string message,
        ServerError.LimitInfo? limit = null, Entitlement? entitlement = null) =>
        new(status, new { error = code, message, limit, entitlement });

    static readonly Reply Unauthorized = Error(401, "unauthorized", "Your session has ended. Sign in again.");
    static readonly Reply NoPayment = Error(503, "payment_unavailable", "Payment is not available here.");
    static readonly Reply NoTeam = Error(404, "no_team", "You aren't on a team.");

    void Answer(HttpListenerContext context)
    {
        var request = context.Request;
        Reply reply;
        try
        {
            var text = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
            var body = text.Length > 0 ? JsonNode.Parse(text) : null;
            var auth = request.Headers["Authorization"] ?? "";
            var token = auth.StartsWith("Bearer ") ? auth["Bearer ".Length..] : "";
            lock (_gate) reply = Route(request.HttpMethod, request.Url!.AbsolutePath, body, token);
        }
        catch (JsonException)
        {
            reply = Error(400, "bad_request", "The request body isn't JSON.");
        }
        var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(reply.Body, Json.Options));
        context.Response.StatusCode = reply.Status;
        context.Response.ContentType = "application/json";
        context.Response.OutputStream.Write(bytes);
        context.Response.Close();
    }

    static string Text(JsonNode? body, string key) => body?[key]?.GetValue<string>() ?? "";

    Reply Route(string method, string path, JsonNode? body, string token)
    {
        switch (method, path)
        {
            case ("POST", "/v1/auth/code"): return RequestCode(Text(body, "email"));
            case ("POST", "/v1/auth/verify"): return Verify(Text(body, "email"), Text(body, "code"), Text(body, "name"));
        }
        if (!_sessions.TryGetValue(token, out var user)) return Unauthorized;
        switch (method, path)
        {
            case ("GET", "/v1/me"): return Ok(AccountOf(user, token));
            case ("PATCH", "/v1/me"):
                user.Name = Text(body, "name").Trim();
                return Ok(AccountOf(user, token));
            case ("POST", "/v1/auth/logout"):
                _sessions.Remove(token);
                return Ok(new { });
            case ("DELETE", "/v1/account"):
                _users.Remove(user.Email);
                foreach (var ended in _sessions.Where(s => s.Value == user).Select(s => s.Key).ToList()) _sessions.Remove(ended);
                return Ok(new { });
            case ("POST", "/v1/draft"): return Draft(user, Text(body, "user"), body?["maxTokens"]?.GetValue<int>() ?? 0);
            case ("POST", "/v1/billing/checkout" or "/v1/billing/portal" or "/v1/team/checkout"): return NoPayment;
            case ("GET", "/v1/team"): return Ok(new ServerAPI.TeamDetails());
            case ("POST", "/v1/team/remove" or "/v1/team/invite" or "/v1/team/leave"): return NoTeam;
            case ("POST", "/v1/codes/redeem"): return Error(404, "unknown_code", "That code doesn't exist.");
            case ("POST", "/v1/diagnostics"):
                _reports.Add(body?.DeepClone());
                return Ok(new { id = $"report-{_reports.Count}" });
            default: return Error(404, "not_found", $"No route {method} {path}.");
        }
    }

    static readonly Regex EmailShape = new(@"^[^@\s]+@[^@\s]+\.[^@\s]+$");

    Reply RequestCode(string email)
    {
        if (!EmailShape.IsMatch(email)) return Error(400, "invalid_email", "Enter a valid email address.");
        var code = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
        _codes[email] = code;
        _mail.WriteLine($"Sign-in code for {email}: {code}");
        return Ok(new { });
    }

    Reply Verify(string email, string code, string name)
    {
        if (!_codes.TryGetValue(email, out var sent) || sent != code)
            return Error(400, "bad_code", "That code isn't right. Check the latest email.");
        _codes.Remove(email);
        if (!_users.TryGetValue(email, out var user))
            _users[email] = user = new User { Id = Guid.NewGuid().ToString("N"), Email = email, Name = name.Trim() };
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        _sessions[token] = user;
        return Ok(AccountOf(user, token));
    }

    Reply Draft(User user, string prompt, int maxTokens)
    {
        var entitlement = EntitlementOf(user);
        if (user.Day >= DayLimit || user.Month >= MonthLimit)
        {
            var (kind, limit, resets) = user.Day >= DayLimit
                ? ("today", DayLimit, entitlement.ResetTimes.Day)
                : ("month", MonthLimit, entitlement.ResetTimes.Month);
            return Error(402, "limit", "You've used the free plan's drafts for now.",
                new ServerError.LimitInfo { Kind = kind, Limit = limit, Resets = resets }, entitlement);
        }
        user.Day++;
        user.Month++;
        return Ok(new ServerAPI.Draft { Text = Written(prompt, maxTokens), Entitlement = EntitlementOf(user) });
    }

    /// <summary>The dictation in the prompt, or for an edit the text being edited, as a sentence,
    /// cut to about maxTokens words.</summary>
    static string Written(string prompt, int maxTokens)
    {
        var match = Regex.Match(prompt, @"<dictation>\s*(.*?)\s*</dictation>", RegexOptions.Singleline);
        if (!match.Success) match = Regex.Match(prompt, @"<text>\s*(.*?)\s*</text>", RegexOptions.Singleline);
        var said = match.Success ? match.Groups[1].Value : prompt.Trim().Split('\n')[^1];
        var words = said.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (maxTokens > 0) words = words.Take(maxTokens).ToArray();
        var text = string.Join(' ', words);
        if (text.Length == 0) return "";
        text = char.ToUpperInvariant(text[0]) + text[1..];
        return ".!?".Contains(text[^1]) ? text : text + ".";
    }

    static double Seconds(DateTime utc) => (utc - DateTime.UnixEpoch).TotalSeconds;

    /// <summary>Starts a new day's or month's count once the old one has passed.</summary>
    static void Roll(User user)
    {
        var today = DateTime.UtcNow.Date;
        var month = new DateTime(today.Year, today.Month, 1);
        if (user.UsageDay != today) (user.UsageDay, user.Day) = (today, 0);
        if (user.UsageMonth != month) (user.UsageMonth, user.Month) = (month, 0);
    }

    static Entitlement EntitlementOf(User user)
    {
        Roll(user);
        return Entitlement.SignedOut with
        {
            Usage = new Entitlement.Counts { Day = user.Day, Month = user.Month },
            ResetTimes = new Entitlement.Resets { Day = Seconds(user.UsageDay.AddDays(1)), Month = Seconds(user.UsageMonth.AddMonths(1)) },
        };
    }

    ServerAPI.Account AccountOf(User user, string token) => new()
    {
        Token = token,
        User = new ServerAPI.User { Id = user.Id, Email = user.Email, Name = user.Name },
        Entitlement = EntitlementOf(user),
    };
}
