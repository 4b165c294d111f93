/*
 * Keeps the signed-in session in memory as Current and mirrors every change to session.json
 * through Store, which writes the file (sealed when a SessionSeal is given) and raises Changed.
 * Clear deletes the file and calls OnSignedOut only when a session actually ended. Sign-in takes
 * two steps: RequestCode remembers the email and name, then ConfirmCode exchanges the code for a
 * session and redeems any code that RedeemFromLink parked. Server actions carry the token from
 * Current and fold the reply back in through Apply, UpdateEntitlement or SetTeam. Plan comes from
 * verifying the signed entitlement token, while the display lines and the quota gate read the
 * unsigned Entitlement counters.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZalriRa.Core;

/// <summary>
/// The signed-in account. A thin copy of what the ZalriRa server says — name, email, plan, and the
/// signed entitlement token (verified against the public key baked into this build). Persisted so
/// a half finished sign-in and a closed app both survive.
///
/// The UI binds straight off this (<c>Changed</c> re-renders).
/// </summary>
public sealed class AccountStore
{
    /// <summary>What the Pro plan costs, shown next to the button the user clicks.</summary>
    public const string ProPrice = "$5.99/month";

    /// <summary>A cleared quota flips this on; the host consumes it once, to mark the day instead of flooding every re-render.</summary>
    bool _referralJustUnlocked;

    /// <summary>
    /// What <c>session.json</c> holds. A plain file until a seal is handed in; after that a shell
    /// around the sealed bytes, so the existing files keep reading as they did.
    /// </summary>
    sealed record SealedFile { [JsonPropertyName("protected")] public string Protected { get; init; } = ""; }

    /// <summary>
    /// Wraps the session on its way to disk. The session is the most sensitive thing the app
    /// stores — it's the bearer token that draws against the signed-in account.
    /// </summary>
    public sealed record SessionSeal(Func<byte[], byte[]> Protect, Func<byte[], byte[]> Unprotect);

    /// <summary>
    /// Read, Write and Clear all use this one path, session.json in the given directory.
    /// </summary>
    readonly string _filePath;
    /// <summary>
    /// Null in a test build. Every server method checks it first and then returns a message,
    /// returns quietly, or throws DraftError.SignedOut, depending on the method.
    /// </summary>
    readonly ServerAPI _api;
    /// <summary>
    /// Only the Plan getter reads this, passing it with the entitlement token to
    /// SignedEntitlement.Verify.
    /// </summary>
    readonly string _publicKey;
    /// <summary>
    /// Sets the file format. With null, Write stores the session JSON plain; otherwise Write wraps
    /// it in SealedFile and Read unwraps it.
    /// </summary>
    readonly SessionSeal _seal;

    /// <summary>null when signed out.</summary>
    public Session Current { get; private set; }

    /// <summary>Where a sign-in code is waiting for its number. <see cref="IsSignedIn"/> stays false until it's confirmed.</summary>
    public string PendingEmail { get; private set; }

    /// <summary>What the last redeemed code turned on, for the UI to show.</summary>
    public string Notice { get; set; }

    /// <summary>Raised whenever the account state changes.</summary>
    public event Action Changed;

    /// <summary>
    /// A code handed in by <see cref="RedeemFromLink"/> while signed out; it's redeemed once
    /// <see cref="ConfirmCode"/> signs the account in.
    /// </summary>
    public string PendingCode { get; private set; }

    /// <summary>What's typed in the sign-in form, kept until the code is confirmed so it doesn't have to be retyped.</summary>
    string _pendingName = "";

    /// <summary>
    /// Fires when a signed-in session is cleared. Unset means "do nothing".
    /// </summary>
    public Action OnSignedOut { get; set; } = () => { };

    /// <summary>
    /// The name stamped on this copy's sync key, read fresh each time it's needed so a
    /// rename takes effect without a restart. Overridable: a test run,
    /// or a console build with nothing better to offer, lets it stand.
    /// </summary>
    public Func<string> DeviceName { get; set; } = () => Environment.MachineName;

    /// <param name="directory">Where the session file lives (the app's data folder).</param>
    /// <param name="api"><c>null</c> leaves every server call unsupported, which a unit test never makes.</param>
    /// <param name="seal">How the session file is wrapped on disk; <c>null</c> writes it plain, which a test needing the file's exact bytes wants.</param>
    public AccountStore(string directory, ServerAPI api, string publicKey = "Y46RHOkR+xAMF7BwPmVwdHMKaXkVu745+qRyWek43KY=", SessionSeal seal = null)
    {
        _filePath = Path.Combine(directory, "session.json");
        _api = api;
        _publicKey = publicKey;
        _seal = seal;
        // Loading happens once, here. Any failure, from unparsable JSON to a seal that can't open
        // the bytes, leaves the app signed out instead of throwing out of the constructor.
        try
        {
            if (File.Exists(_filePath))
            {
                Current = Read(File.ReadAllText(_filePath));
            }
        }
        catch
        {
            // An unreadable file is treated like no file. It stays on disk until the next Store
            // writes over it or Clear deletes it.
            Current = null;
        }
    }

    /// <summary>
    /// A wrapped file is the one holding <c>protected</c>; a plain one the session itself.
    /// A plain session still on disk after a seal is handed in gets wrapped on this read,
    /// so upgrading needs no migration step of its own.
    /// </summary>
    Session Read(string text)
    {
        // Parsed only to look for the wrapper's key. Text that isn't JSON throws here, and the
        // constructor's catch turns that into signed out.
        JsonDocument document = JsonDocument.Parse(text);
        try
        {
            // A sealed file reverses Write: base64-decode the protected value, unseal it, then
            // deserialize the JSON inside.
            if (document.RootElement.TryGetProperty("protected", out JsonElement sealed_))
            {
                // A sealed file can't be opened without a seal, so it reads as signed out and
                // nothing is written back.
                if (_seal == null)
                {
                    return null;
                }
                return JsonSerializer.Deserialize<Session>(_seal.Unprotect(Convert.FromBase64String(sealed_.GetString() ?? "")), Json.Options);
            }
        }
        finally
        {
            // The finally disposes the document on every path: the early returns, and a throw from
            // the base64 decode or Unprotect.
            document.Dispose();
        }

        // With no protected key present, the text is the session itself in the plain format.
        Session session = JsonSerializer.Deserialize<Session>(text, Json.Options);
        // Rewriting a plain session while a seal is present moves it onto the sealed format on
        // first load. With no seal, nothing is written back.
        if (session != null && _seal != null)
        {
            Write(session);
        }
        return session;
    }

    void Write(Session session)
    {
        // The session is serialized the same way either way, and sealing only wraps those bytes,
        // so Read recovers identical JSON.
        string json = JsonSerializer.Serialize(session, Json.Options);
        // With a seal, the file holds a single protected property: the base64 of Protect applied
        // to the UTF-8 bytes of json.
        AtomicFile.Write(_filePath, _seal == null
            ? json
            : JsonSerializer.Serialize(new SealedFile { Protected = Convert.ToBase64String(_seal.Protect(Encoding.UTF8.GetBytes(json))) }, Json.Options));
    }

    /// <summary>Whether there's a session — the only test for "should the app show the signed-in state".</summary>
    public bool IsSignedIn => Current != null;
    /// <summary>
    /// Both read through Current, so they're null when signed out and change as soon as Store swaps
    /// the session.
    /// </summary>
    public string Email => Current?.User.Email;
    public string Name => Current?.User.Name;

    /// <summary>
    /// The raw session — what a web call has to carry. <c>null</c> signed out.
    /// </summary>
    public string SessionToken => Current?.Token;

    /// <summary>What the server last said this account is on.</summary>
    public Entitlement Entitlement => Current?.Entitlement;

    /// <summary>The referral state the server last reported; null signed out.</summary>
    public ServerAPI.Referral Referral => Current?.Referral;

    /// <summary>The team this account belongs to, if any — null for someone on their own.</summary>
    public ServerAPI.Team Team => Current?.Team;

    /// <summary>The plan read off the entitlement, falling back to free when there's no session, no token, or one that doesn't verify for this user.</summary>
    public Plan Plan
    {
        get
        {
            // This is checked on every read rather than cached, so a new token from the server
            // changes the plan immediately.
            if (Current == null)
                return Plan.Free;
            // A token that verifies but names a different user id is refused as well, so a session
            // holding someone else's signed token still reads as Free.
            var payload = SignedEntitlement.Verify(Current.EntitlementToken, _publicKey);
            if (payload == null || payload.Sub != Current.User.Id)
                return Plan.Free;
            return payload.Plan;
        }
    }

    /// <summary>Pro, and not the AppSumo tier.</summary>
    public bool IsPro => Plan == Plan.Pro;

    /// <summary>Whether a Stripe subscription exists at all — so whether the billing portal has anything to show. A team member's Pro isn't billed to them.</summary>
    public bool HasBilling => Current?.Entitlement.Source == "stripe";

    /// <summary>
    /// Whether another reply may go out, judged off the last word the server said, so the
    /// fair-use screen comes up at the limit instead of one reply later.
    /// </summary>
    public Access CheckAccess(DateTime? now = null)
    {
        // Signed out yields Inactive rather than Allowed, so the caller can route to sign-in
        // instead of a limit screen.
        if (Current == null)
        {
            return new Access.Inactive();
        }

        Entitlement entitlement = Current.Entitlement;
        Plan plan = Plan;
        // Limit returns null unless a cap is both used up and not yet past its reset time, and
        // null maps to Allowed.
        FreeLimit limit = Limit(entitlement, plan, now ?? DateTime.UtcNow);
        return limit == null ? new Access.Allowed() : new Access.RanOut(limit);
    }

    /// <summary>The sentence under your name in Account: what you're on and, for a team, whose.</summary>
    public string PlanLine => Plan switch
    {
        Plan.Pro => Current?.Entitlement.Source switch
        {
            "gift" => "Pro (gift)",
            "grant" => "Pro (free month)",
            "team" => "Pro, " + (Current?.Team?.Name ?? "team") + " plan",
            _ => Current?.Entitlement.Interval == "year" ? "Pro, yearly" : "Pro",
        },
        Plan.Appsumo => "AppSumo lifetime deal",
        _ => "Free",
    };

    /// <summary>What's left of the allowance, for someone not on Pro. Pro has no ceiling to count down.</summary>
    public string UsageLine
    {
        get
        {
            // Pro gets no usage line, even when its entitlement carries limits.
            Entitlement e = Current?.Entitlement;
            if (e == null || Plan == Plan.Pro)
            {
                return null;
            }
            // Remaining months are clamped at zero, and missing usage counts as zero. For example,
            // a limit of 100 with 103 used gives 0, and no recorded usage gives 100. The result is
            // null when there is no monthly limit.
            int? monthLeft = e.Limits.Month is { } limit
                ? Math.Max(0, limit - (e.Usage.Month ?? 0))
                : null;
            // The Appsumo plan shows only the monthly count, whatever daily limit it has.
            if (Plan == Plan.Appsumo && e.Limits.Month is { } appMonth && monthLeft is { } appLeft)
            {
                return $"{appLeft} of {appMonth} left this month";
            }
            // Other non-Pro plans need both limits to get a line. For example, day 10 with 4 used
            // and month 100 with 37 used reads '6 of 10 left today · 63 of 100 left this month'.
            if (e.Limits.Day is { } dayLimit && e.Limits.Month is { } monthLimit && monthLeft is { } monthLeftNow)
            {
                int dayLeft = Math.Max(0, dayLimit - (e.Usage.Day ?? 0));
                return $"{dayLeft} of {dayLimit} left today · {monthLeftNow} of {monthLimit} left this month";
            }
            // A daily limit without a monthly one, a monthly limit without a daily one, or no
            // limits at all gives no line.
            return null;
        }
    }

    /// <summary>The billing-side line: when Pro next bills, or lapses. null when there's no date the server gave us (free, AppSumo).</summary>
    public string RenewalLine
    {
        get
        {
            // Only Pro with a RenewsAt value gets a line. RenewsAt is Unix seconds and may be
            // fractional, hence the double.
            if (Plan != Plan.Pro || Current?.Entitlement.RenewsAt is not { } seconds)
            {
                return null;
            }
            // Seconds are scaled to milliseconds, so 1700000000.5 becomes 1700000000500, then
            // shown in local time as day, abbreviated month and four-digit year.
            string when =
                DateTimeOffset.FromUnixTimeMilliseconds((long)(seconds * 1000)).LocalDateTime.ToString("d MMM yyyy", CultureInfo.CurrentCulture);
            // A grant has nothing to renew, so it always reads as an end date, whatever
            // CancelAtPeriodEnd says.
            if (Current.Entitlement.Source == "grant")
            {
                return "Pro until " + when;
            }
            // Paid Pro reads 'Ends' when cancellation at period end is flagged and 'Renews'
            // otherwise.
            return Current.Entitlement.CancelAtPeriodEnd ? "Ends " + when : "Renews " + when;
        }
    }

    /// <summary>
    /// Sends a code. null on success; otherwise the message to show. Remembers the email (and the
    /// name) until the code is confirmed.
    /// </summary>
    public async Task<string> RequestCode(string rawName, string rawEmail)
    {
        // This check comes first, so a build without a server never touches PendingEmail.
        if (_api == null)
        {
            return "This build isn't connected to a ZalriRa server.";
        }
        // Trimmed and lower-cased so that the address sent here and the one ConfirmCode later
        // verifies are the same string.
        string email = Txt.Trim(rawEmail).ToLowerInvariant();
        try
        {
            await _api.RequestCode(email);
            // Set only after the server accepted the request, so a failed send leaves any earlier
            // pending email and name in place.
            PendingEmail = email;
            _pendingName = Txt.Trim(rawName);
            return null;
        }
        catch (Exception e)
        {
            // Any failure becomes its message text, and the UI shows whatever string comes back.
            return Message(e);
        }
    }

    /// <summary>
    /// Confirms the code. null on success; otherwise the message to show.
    /// </summary>
    public async Task<string> ConfirmCode(string raw)
    {
        if (_api == null)
        {
            return "This build isn't connected to a ZalriRa server.";
        }
        // The code is checked against the email RequestCode stored; the user doesn't type it
        // again.
        string email = PendingEmail;
        if (email == null)
        {
            return "Ask for a code first.";
        }
        try
        {
            // The trimmed code goes with the name kept from RequestCode and the device name, read
            // fresh at this moment.
            var account = await _api.Verify(email, Txt.Trim(raw), _pendingName, DeviceName());
            string token = account.Token;
            // A reply without a token stores nothing and leaves PendingEmail set, so the form
            // stays on the code step.
            if (token == null)
            {
                return "The ZalriRa server didn't start a session.";
            }
            // Cleared before Store so that anything listening to Changed already sees a finished
            // sign-in.
            PendingEmail = null;
            // The session is built whole from the reply; Store writes it to disk and raises
            // Changed.
            Store(new Session { Token = token, User = account.User, Entitlement = account.Entitlement, EntitlementToken = account.EntitlementToken, Referral = account.Referral, Team = account.Team });
            Log.App.Info("Signed in");

            // A code parked by RedeemFromLink is cleared before redeeming, so it's spent at most
            // once. Its failure message is dropped because sign-in itself succeeded.
            string wanted = PendingCode;
            if (wanted != null)
            {
                PendingCode = null;
                await Redeem(wanted);
            }
            return null;
        }
        catch (Exception e)
        {
            return Message(e);
        }
    }

    /// <summary>
    /// Works local-first: the new name is stored and shown at once, then sent to the server in the
    /// background, and the server's reply replaces the session fields through Apply.
    /// </summary>
    public void Rename(string rawName)
    {
        string name = Txt.Trim(rawName);
        Session session = Current;
        // Blank or unchanged names cause no write and no server call.
        if (session == null || name.Length == 0 || name == session.User.Name)
        {
            return;
        }
        Store(session with { User = session.User with { Name = name } });
        if (_api == null)
        {
            return;
        }
        // The method returns before the server answers. Any failure in the background call is
        // swallowed, and the locally stored name stands.
        _ = Task.Run(async () =>
        {
            try
            {
                var account = await _api.Rename(name, session.Token);
                Apply(account);
            }
            catch { /* the local name is right; the next refresh resyncs */ }
        });
    }

    public void SignOut()
    {
        // The token is captured before Clear wipes Current, so the background logout can still
        // carry it while the app is already signed out locally.
        string token = Current?.Token;
        Clear();
        if (token != null && _api != null)
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    await _api.Logout(token);
                }
                catch { }
            });
        }
        Log.App.Info("Signed out");
    }

    /// <summary>On launch and when the window opens: picks up a plan change made outside the app. Quiet when offline — the last word stands until the next try.</summary>
    public async Task Refresh()
    {
        if (_api == null)
            return;
        // Nothing to refresh when signed out; this leaves PendingEmail and PendingCode as they
        // are.
        string token = Current?.Token;
        if (token == null)
        {
            return;
        }
        try
        {
            var account = await _api.Me(token);
            // Apply keeps the local session token and takes everything else from the reply.
            Apply(account);
        }
        catch (ServerError e) when (e.Status == 401)
        {
            // A 401 means the server no longer accepts this token, so the session is dropped. Any
            // other failure, including being offline, is only logged and the stored account is
            // kept.
            Clear();
        }
        catch (Exception e)
        {
            Log.App.Info("Couldn't refresh the account: " + Message(e));
        }
    }

    /// <summary>
    /// Spends a code on this account. null means it worked and <see cref="Notice"/> says what it
    /// turned on; otherwise the result says why not. The app only formats what came back.
    /// </summary>
    public async Task<string> Redeem(string raw)
    {
        string token = Current?.Token;
        // A missing server and a missing session give the same message.
        if (_api == null || token == null)
        {
            return "Sign in first.";
        }
        string code = Txt.Trim(raw);
        // A code that is blank after trimming never reaches the server.
        if (code.Length == 0)
        {
            return "Enter a code.";
        }
        try
        {
            var account = await _api.Redeem(code, token);
            Apply(account);

            // Apply has just re-derived the plan from whatever `account` said, so this is
            // what that settled on — what to say next, read once off the result.
            string notice = Current?.Entitlement.Source switch
            {
                "team" => "You're on " + (Current?.Team?.Name ?? "the team") + "'s plan.",
                "grant" => RenewalLine is { } until ? until + ". Enjoy." : "Pro is on.",
                "stripe" or "gift" => "Pro is on.",
                _ => "Code added."
            };
            // Notice is set before this second Changed so the re-render shows it; Apply already
            // raised Changed once, before Notice existed. For example, a grant with a RenewsAt
            // reads 'Pro until' plus the date and ' Enjoy.', while a grant without one falls back
            // to 'Pro is on.'
            Notice = notice;
            Changed?.Invoke();
            return null;
        }
        catch (Exception e)
        {
            return Message(e);
        }
    }

    /// <summary>
    /// Redeems a code from a link straight away when the app is already signed in; otherwise it's
    /// kept in <see cref="PendingCode"/> until the next sign-in.
    /// </summary>
    public async Task<string> RedeemFromLink(string code)
    {
        // When signed out, the code is parked and null returned as if it worked. A later parked
        // code replaces an earlier one.
        if (!IsSignedIn)
        {
            PendingCode = code;
            return null;
        }
        return await Redeem(code);
    }

    /// <summary>True the first time it's called after a referral milestone: the app reads this to put up its one window about it.</summary>
    public bool TakeReferralMilestone()
    {
        if (!_referralJustUnlocked)
        {
            return false;
        }
        // Reading clears the flag, so further calls return false until Draft sees another referral
        // milestone.
        _referralJustUnlocked = false;
        return true;
    }

    /// <summary>The team's seat list and invite code, fresh from the server.</summary>
    public async Task<ServerAPI.TeamDetails> TeamDetails()
    {
        string token = Current?.Token;
        if (_api == null || token == null)
        {
            // Unlike the actions that return a message string, the team calls throw when signed
            // out and let server errors reach the caller.
            throw new DraftError.SignedOut();
        }
        ServerAPI.TeamDetails details = await _api.TeamInfo(token);
        // The team in the reply is copied into the session, which writes the file and raises
        // Changed.
        SetTeam(details.Team);
        return details;
    }

    /// <summary>Removes a member from the owner's team and returns the team as the server now has it.</summary>
    public async Task<ServerAPI.TeamDetails> RemoveMember(string userId)
    {
        string token = Current?.Token;
        if (_api == null || token == null)
        {
            throw new DraftError.SignedOut();
        }
        // The owner's view is refreshed from the server's answer, not by removing the member
        // locally.
        ServerAPI.TeamDetails details = await _api.RemoveMember(userId, token);
        SetTeam(details.Team);
        return details;
    }

    /// <summary>A fresh code for joining the team.</summary>
    public async Task<ServerAPI.TeamDetails> NewInviteCode()
    {
        string token = Current?.Token;
        if (_api == null || token == null)
        {
            throw new DraftError.SignedOut();
        }
        // The new invite code arrives inside the returned details; the stored team is updated the
        // same way.
        ServerAPI.TeamDetails details = await _api.NewInviteCode(token);
        SetTeam(details.Team);
        return details;
    }

    /// <summary>Leave the team, then refresh so the account shows what the server says it's on now.</summary>
    public async Task<string> LeaveTeam()
    {
        string token = Current?.Token;
        if (_api == null || token == null)
        {
            return "Sign in first.";
        }
        try
        {
            // Refresh is used instead of SetTeam because leaving can change the plan too. Refresh
            // swallows its own non-401 failures, so a successful leave still returns null.
            await _api.LeaveTeam(token);
            await Refresh();
            return null;
        }
        catch (Exception e)
        {
            return Message(e);
        }
    }

    /// <summary>A team action returned the team it left — carry that into the session so the Team page reflects it without another fetch.</summary>
    void SetTeam(ServerAPI.Team team)
    {
        // A reply that lands after sign-out is dropped, so it can't bring a session back.
        Session session = Current;
        if (session == null)
        {
            return;
        }
        Store(session with { Team = team });
    }

    /// <summary>Deletes the account on the server, then drops the local session. null on success.</summary>
    public async Task<string> DeleteAccount()
    {
        string token = Current?.Token;
        if (_api == null || token == null)
        {
            // Without a server or a session this returns null, just as on success.
            return null;
        }
        try
        {
            await _api.DeleteAccount(token);
            // The local session is dropped only after the server confirmed the deletion. On
            // failure it stays, and the message is returned.
            Clear();
            return null;
        }
        catch (Exception e)
        {
            return Message(e);
        }
    }

    /// <summary>The checkout page for upgrading to Pro; the next refresh reads the new plan back.</summary>
    public async Task<Uri> CheckoutLink(bool yearly)
    {
        string token = Current?.Token;
        if (_api == null || token == null)
        {
            throw new DraftError.SignedOut();
        }
        // The interval goes to the server as 'year' or 'month'. The resulting plan change is read
        // back later by Refresh, not here.
        return await _api.Checkout(yearly ? "year" : "month", token);
    }

    /// <summary>For the browser manager, when Pro is already on: cancel, card, invoices.</summary>
    public async Task<Uri> PortalLink()
    {
        string token = Current?.Token;
        if (_api == null || token == null)
        {
            throw new DraftError.SignedOut();
        }
        // The portal URL comes straight from the server and is returned unchanged.
        return await _api.Portal(token);
    }

    /// <summary>The checkout page for a team plan with the given seats and name.</summary>
    public async Task<Uri> TeamCheckoutLink(int seats, string name)
    {
        string token = Current?.Token;
        if (_api == null || token == null)
        {
            throw new DraftError.SignedOut();
        }
        // Seats and name are passed through as given; this method does no range or blank check.
        return await _api.TeamCheckout(seats, name, token);
    }

    /// <summary>
    /// Sends a diagnostics report, with the app version, OS and the user's note, to the server.
    /// </summary>
    public async Task<string> SendDiagnostics(string os, string note, string report)
    {
        string token = Current?.Token;
        if (_api == null || token == null)
        {
            throw new DraftError.SignedOut();
        }
        // The app version is added here from AppInfo rather than taken from the caller.
        return await _api.SendDiagnostics(AppInfo.Version, os, note, report, token);
    }

    /// <summary>
    /// Asks the server to write a draft from the prompt. Throws <see cref="DraftError"/>.
    /// </summary>
    public async Task<string> Draft(DraftPrompt prompt, CancellationToken ct)
    {
        string token = Current?.Token;
        if (_api == null || token == null)
        {
            throw new DraftError.SignedOut();
        }
        try
        {
            // Each successful reply carries the current entitlement, which replaces the stored one
            // so the counters and the quota gate follow the server.
            var result = await _api.WriteDraft(prompt, token, ct);
            UpdateEntitlement(result.Entitlement);
            if (result.Milestone == "referral")
            {
                // The flag is read once by TakeReferralMilestone. The refresh runs unawaited and
                // logs its own failures.
                _referralJustUnlocked = true;
                _ = Refresh(); // pick up the extended month at once
            }
            return result.Text;
        }
        catch (ServerError e)
        {
            // Only ServerError is translated; other exception types propagate unchanged.
            throw HandleDraftFailure(e);
        }
    }

    /// <summary>
    /// Any entitlement attached to the error is stored first, so the counters on screen reflect the
    /// refusal before the DraftError is chosen by status.
    /// </summary>
    DraftError HandleDraftFailure(ServerError error)
    {
        if (error.Entitlement is { } entitlement)
        {
            UpdateEntitlement(entitlement);
        }
        switch (error.Status)
        {
            case 401:
                // Clear drops the session, raises Changed and calls OnSignedOut, since a session
                // was in place.
                Clear();
                return new DraftError.SignedOut();
            // 402 with the counters attached — that's the capacity limit. Without
            // them there's nothing for the limit wall to count down to.
            case 402 when error.Limit is { } limit && error.Entitlement is { } ent:
                // The wording uses the plan named in the error's entitlement, not the verified
                // Plan.
                return new DraftError.Limit(FreeLimitFor(limit, ent.Plan));
            case 402:
                return new DraftError.Server(error.Message);
            case 0:
                // A status of 0 is reported as a network failure rather than a server one.
                return new DraftError.Network(error.Message);
            default:
                return new DraftError.Server(error.Message);
        }
    }

    /// <summary>A fresh server word: take its user, entitlement and referral, and keep the session token.</summary>
    public void Apply(ServerAPI.Account account)
    {
        // A reply after sign-out is ignored, so a background call can't sign the user back in. The
        // local token is always kept.
        Session session = Current;
        if (session == null)
        {
            return;
        }
        Store(session with { User = account.User, Entitlement = account.Entitlement, EntitlementToken = account.EntitlementToken, Referral = account.Referral, Team = account.Team });
    }

    /// <summary>Replaces only the entitlement, keeping the rest of the session.</summary>
    void UpdateEntitlement(Entitlement entitlement)
    {
        Session session = Current;
        if (session == null)
        {
            return;
        }
        // The user, signed token, referral and team are left as they were. Only the counters and
        // display fields change.
        Store(session with { Entitlement = entitlement });
    }

    void Store(Session next)
    {
        // Memory is updated first, and Changed fires even when the write fails. The app keeps
        // working for this run, but the disk copy is left as it was.
        Current = next;
        try
        {
            Write(next);
        }
        catch (Exception e)
        {
            Log.App.Error("Couldn't save the session: " + e.Message);
        }
        Changed?.Invoke();
    }

    void Clear()
    {
        // Captured before clearing so OnSignedOut runs only when a session actually ended, not
        // when only a pending sign-in is abandoned.
        bool wasSignedIn = Current != null;
        Current = null;
        PendingEmail = null;
        // PendingCode is left alone: ConfirmCode redeems and clears it once somebody's signed in.
        try
        {
            // File.Delete doesn't throw for a missing file. Any other failure is ignored, and
            // memory is cleared regardless.
            File.Delete(_filePath);
        }
        catch
        {
        }
        Changed?.Invoke();
        if (wasSignedIn)
        {
            OnSignedOut();
        }
    }

    // ------- the quota gate -------

    /// <summary>
    /// Which limit ran out and when it gives way, judged against <paramref name="now"/>; null
    /// when neither the day's nor the month's allowance is used up.
    /// </summary>
    public static FreeLimit Limit(Entitlement e, Plan plan, DateTime now)
    {
        // Reset times are Unix seconds, so now is measured from the Unix epoch the same way and
        // taken as UTC.
        double nowSeconds = (now - DateTime.UnixEpoch).TotalSeconds;
        // A cap counts only while its reset is still ahead. For example, day limit 10, usage 10,
        // reset 1000: now 999 gives Today, but now 1000 moves on to the month check. The daily cap
        // wins when both are spent.
        if (e.Limits.Day is { } dayLimit && (e.Usage.Day ?? 0) >= dayLimit && e.ResetTimes.Day > nowSeconds)
        {
            return FreeLimitFor(new ServerError.LimitInfo { Kind = "today", Resets = e.ResetTimes.Day, Limit = dayLimit }, plan);
        }
        if (e.Limits.Month is { } monthLimit && (e.Usage.Month ?? 0) >= monthLimit && e.ResetTimes.Month > nowSeconds)
        {
            return FreeLimitFor(new ServerError.LimitInfo { Kind = "month", Resets = e.ResetTimes.Month, Limit = monthLimit }, plan);
        }
        return null;
    }

    /// <summary>The account's own copy of what a 402 says, worded for the plan.</summary>
    public static FreeLimit FreeLimitFor(ServerError.LimitInfo limit, Plan plan)
    {
        // The server's Unix seconds give a UTC DateTime, which is kept in FreeLimit and turned
        // local only for the text.
        var resets = DateTime.UnixEpoch.AddSeconds(limit.Resets);
        // Any kind other than 'today' is treated as the monthly cap.
        bool today = limit.Kind == "today";
        string scope = today ? "today" : "this month";
        // For example, Free with a daily cap of 5 gives '5 free replies today'. Pro and any other
        // plan get the fair-use wording without a number.
        string title = plan switch
        {
            Plan.Free => $"{limit.Limit} free replies {scope}",
            Plan.Appsumo => $"{limit.Limit} replies {scope}",
            _ => $"Fair-use limit reached {scope}"
        };
        DateTime local = resets.ToLocalTime();
        var culture = CultureInfo.CurrentCulture;
        // A daily reset shows only the short time; a monthly one shows the date followed by the
        // time. Both end up inside 'Resets …'.
        string when = today
            ? local.ToString("t", culture)
            : local.ToString("d MMM yyyy", culture) + " " + local.ToString("t", culture);
        return new FreeLimit(today ? FreeLimit.LimitKind.Today : FreeLimit.LimitKind.Month, resets, title, $"Resets {when}.");
    }

    /// <summary>
    /// Every user-facing failure string in this class passes through here, and it returns the
    /// exception's message unchanged.
    /// </summary>
    public static string Message(Exception error) => error.Message;

    /// <summary>What can be said before the network is involved.</summary>
    public abstract record Access
    {
        /// <summary>
        /// No cap is spent, so a draft may be requested.
        /// </summary>
        public sealed record Allowed : Access;

        /// <summary>
        /// Signed out: there's no entitlement to judge.
        /// </summary>
        public sealed record Inactive : Access;

        /// <summary>
        /// Carries the spent cap and its wording for the limit screen.
        /// </summary>
        public sealed record RanOut(FreeLimit Limit) : Access;
    }

    /// <summary>
    /// When a plan's allowance runs out: today's count or this month's, when it resets, and the
    /// wording to show.
    /// </summary>
    public sealed record FreeLimit(FreeLimit.LimitKind Kind, DateTime Resets, string Title, string Detail)
    {
        /// <summary>
        /// FreeLimitFor maps the kind string 'today' to Today and anything else to Month.
        /// </summary>
        public enum LimitKind
        {
            /// <summary>The per-day cap.</summary>
            Today,
            /// <summary>The month's allowance.</summary>
            Month,
        }
    }

    /// <summary>
    /// What the session file holds: the session token, who it is, their plan, and the server's
    /// signed statement about that plan.
    /// </summary>
    public sealed record Session
    {
        /// <summary>This copy's own handle on the account.</summary>
        [JsonPropertyName("token")] public string Token { get; init; } = "";
        /// <summary>
        /// A session file without a user field still deserializes with a non-null User, so Email
        /// and Name don't throw.
        /// </summary>
        [JsonPropertyName("user")] public ServerAPI.User User { get; init; } = new();

        /// <summary>What the server last said this account is on — used for the quota message and display. The server enforces on every draft regardless.</summary>
        [JsonPropertyName("entitlement")] public Entitlement Entitlement { get; init; } = new();

        /// <summary>The signed form of the plan claim, verified to derive <see cref="AccountStore.Plan"/>.</summary>
        [JsonPropertyName("entitlementToken")] public string EntitlementToken { get; init; } = "";

        /// <summary>The referral state the server last reported; null if it sent none.</summary>
        [JsonPropertyName("referral")] public ServerAPI.Referral Referral { get; init; }

        /// <summary>The team this account is on, if any — refreshed with every account response.</summary>
        [JsonPropertyName("team")] public ServerAPI.Team Team { get; init; }
    }
}
