using System.Diagnostics;
using ZalriRa.Core;

namespace ZalriRa;

/// <summary>
/// Opens the checkout and the customer portal in the browser. <see cref="Handle"/> is the way back:
/// a Stripe page handing the user over to the app.
/// </summary>
internal sealed class Billing(AccountStore account)
{
    public bool Busy { get; private set; }

    /// <summary>Line for the settings window after a payment or a portal visit.</summary>
    public string? Message { get; set; }

    public event Action? Changed;

    public Task Subscribe(bool annual) => Open(() => account.CheckoutLink(annual));

    public Task StartTeam(int seats, string name) => Open(() => account.TeamCheckoutLink(seats, name));

    public Task Manage() => Open(account.PortalLink);

    /// <summary>True for a <c>zalrira://billing/&lt;outcome&gt;</c> link; clicking either one also fetches the
    /// account again, so the pro features turn on without a trip through the tray.</summary>
    public async Task<bool> Handle(Uri url)
    {
        if (url.Scheme != "zalrira" || url.Host != "billing")
            return false;

        await account.Refresh();

        var page = url.AbsolutePath.Trim('/').Split('/').LastOrDefault() ?? "";
        Message = page switch
        {
            "done" when account.IsPro => "Pro is on. Thank you.",
            "done" => "Payment received. Pro turns on in a moment.",
            "canceled" => "Checkout canceled. No charge made.",
            _ => null,
        };
        Changed?.Invoke();

        if (page == "done" && !account.IsPro)
        {
            // Up to five more refreshes, two seconds apart, so about ten seconds in all, stopping
            // as soon as IsPro turns true. If it never does, the "Payment received" line stays.
            for (var i = 0; i < 5 && !account.IsPro; i++)
            {
                await Task.Delay(TimeSpan.FromSeconds(2));
                await account.Refresh();
            }
            if (account.IsPro) Message = "Pro is on. Thank you.";
            Changed?.Invoke();
        }
        return true;
    }

    /// <summary>
    /// The link comes as a delegate so that no request is made until the sign-in check has passed.
    /// </summary>
    private async Task Open(Func<Task<Uri>> link)
    {
        if (!account.IsSignedIn)
        {
            Message = "Sign in first.";
            Changed?.Invoke();
            return;
        }

        // Busy is raised and any old message cleared before the await, and Changed lets the window
        // reflect that while the link is fetched.
        Busy = true;
        Message = null;
        Changed?.Invoke();

        try
        {
            Browser.Open((await link()).ToString());
        }
        catch (Exception error)
        {
            // A failed link request turns into the visible message. The finally block below clears
            // Busy on both paths.
            Message = AccountStore.Message(error);
        }
        finally
        {
            Busy = false;
            Changed?.Invoke();
        }
    }
}

/// <summary>
/// Opens the default browser.
/// </summary>
internal static class Browser
{
    public static void Open(string url)
    {
        // UseShellExecute lets the shell pick the handler, so the same call serves web links and
        // ms-settings: pages. Failures are only logged, and the caller sees no exception.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception error) { Log.App.Error($"Couldn't open the browser: {error.Message}"); }
    }
}
