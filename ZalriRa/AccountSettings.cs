/*
 * Builds the Account settings panel as a WPF tree that is thrown away and rebuilt from the app's
 * account and billing state on every change. The constructor renders once, subscribes to the
 * Account and Billing change events, and then asks the account to refresh. Each change queues a
 * Render on the dispatcher. Render lays out the subscription section, then the referral section
 * when the server has unlocked it, then the team section when signed in. Button handlers change
 * private fields (drafts, busy flags, error lines) and call Render again, so those fields are the
 * only state that survives a rebuild.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ZalriRa.Core;
using static ZalriRa.Core.ServerAPI;

namespace ZalriRa;

/// <summary>
/// The Account panel: who's signed in, what the plan is and when it renews, the gift-code
/// field, sign out / delete.
/// </summary>
internal sealed class AccountSettings
{
	public ScrollViewer Root { get; }

	private readonly AppModel app;
	private readonly StackPanel stack;

	/// <summary>
	/// Render recreates the text box each time, so the typed code lives here between rebuilds, and
	/// redeeming blocks a second submit while one is in flight.
	/// </summary>
	private string redeemDraft = "";
	private bool redeeming;
	private string? problem;

	// The team half of the panel.
	private string teamName = "";
	/// <summary>
	/// Starts at the 3-seat minimum; Start keeps it between 3 and 200.
	/// </summary>
	private int seats = 3;
	/// <summary>
	/// Filled only for a team owner, by LoadMembers and by the results of New Code and Remove.
	/// </summary>
	private List<Member> members = [];
	private string? teamProblem;
	private bool working;
	private bool copiedCode;
	private bool copiedLink;
	/// <summary>
	/// Id of the team whose members were last fetched; it starts null, so having no team triggers
	/// no fetch.
	/// </summary>
	private string? loadedTeam;
	/// <summary>
	/// Set when OnChanged skipped a render because a box was being typed in.
	/// </summary>
	private bool stale;

	public AccountSettings(AppModel app)
	{
		this.app = app;
		stack = new StackPanel { Margin = new Thickness(20, 20, 20, 4) };
		Root = new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

		Render();
		app.Account.Changed += OnChanged;
		app.Billing.Changed += OnChanged;
		// Detaching on Unloaded stops the long-lived services from calling Render on a panel that
		// is no longer shown.
		Root.Unloaded += (_, _) => { app.Account.Changed -= OnChanged; app.Billing.Changed -= OnChanged; };
		// A skipped render runs once the box loses focus; a button that takes the focus keeps its
		// press, and the render follows the button's click instead.
		Root.LostKeyboardFocus += (_, e) => { if (stale && e.NewFocus is not System.Windows.Controls.Primitives.ButtonBase) OnChanged(); };
		Root.AddHandler(System.Windows.Controls.Primitives.ButtonBase.ClickEvent, new RoutedEventHandler((_, _) => { if (stale) OnChanged(); }));

		// Refresh comes after subscribing, so its change event reaches OnChanged.
		app.Account.Refresh();
	}

	/// <summary>
	/// BeginInvoke queues the render on the UI dispatcher, whatever thread raised the event.
	/// </summary>
	private void OnChanged() => app.Dispatcher.BeginInvoke(() =>
	{
		// Same guard the others take: while the code field has focus, the render that would land on
		// the next key stroke is the one that reverts the box to what's saved. It is marked stale
		// and retried when the box loses focus.
		stale = Root.IsKeyboardFocusWithin && Keyboard().FocusedElement is TextBox;
		if (stale) return;
		Render();
	});

	private static System.Windows.Input.KeyboardDevice Keyboard() => System.Windows.Input.Keyboard.PrimaryDevice;

	private void Render()
	{
		// Clearing discards every control, so typed text survives only if its callback wrote it
		// back to a field.
		stack.Children.Clear();
		stack.Children.Add(Subscription());

		// The gate is the server's word.
		if (app.Account.IsSignedIn && app.Account.Referral is { Unlocked: true } referral)
			stack.Children.Add(Referral(referral));

		if (app.Account.IsSignedIn)
		{
			stack.Children.Add(Team());
			// For example, when the team goes from "a" to null, loadedTeam becomes null and
			// LoadMembers empties the list. The Render that LoadMembers calls comes back here with
			// matching ids, so it doesn't loop.
			if (app.Account.Team?.Id != loadedTeam) { loadedTeam = app.Account.Team?.Id; _ = LoadMembers(); }
		}
	}

	// State their terms and let them opt in.
	private UIElement Subscription()
	{
		var account = app.Account;
		var billing = app.Billing;
		var rows = new List<UIElement>();

		if (account.IsSignedIn)
		{
			rows.Add(UI.Value("Account", account.Email ?? ""));
			// A renewal line wins over a usage line when both exist.
			var detail = account.RenewalLine ?? account.UsageLine;
			rows.Add(UI.Row("Plan", UI.VStack(2, Right(UI.Text(account.PlanLine, 13, color: "TextPrimary")),
				detail != null ? Right(UI.Secondary(detail, 11, true)) : null)));

			// Business accounts get no upgrade buttons.
			if (account.Plan != Plan.Business)
			{
				var pro = UI.Push($"Pro · {AccountStore.ProPrice}", () => billing.Subscribe(annual: false), prominent: true);
				var yearly = UI.Push("Yearly", () => billing.Subscribe(annual: true));
				// Both buttons stay disabled while billing is busy; the next Billing.Changed
				// render brings them back.
				pro.IsEnabled = yearly.IsEnabled = !billing.Busy;
				// The annual one doesn't say what it saves: the page explains.
				rows.Add(UI.Row("Upgrade", UI.HStack(8, pro, yearly)));
			}

			if (account.HasBilling)
			{
				var manage = UI.Push("Manage Billing…", () => billing.Manage());
				manage.IsEnabled = !billing.Busy;
				manage.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
				rows.Add(manage);
			}

			// The redeem button follows the field as it's typed in, and the code is read at click time.
			var code = UI.Field(redeemDraft, "Gift or AppSumo code", text => redeemDraft = text, width: 200);
			var redeem = UI.Push("Redeem", Redeem);
			// This updates the button as keys are typed without a full Render, which would rebuild
			// the box under the cursor.
			code.TextChanged += (_, _) => redeem.IsEnabled = !code.Text.IsBlank() && !redeeming;
			redeem.IsEnabled = !redeemDraft.IsBlank() && !redeeming;
			UI.OnEnter(code, Redeem);
			rows.Add(UI.Row("Redeem code", UI.HStack(8, code, redeem)));

			var signOut = UI.Push("Sign Out", app.SignOut);
			var delete = UI.Push("Delete Account…", DeleteAccount, destructive: true);

			// Destructive to the far right, sign out on the left.
			var actions = new DockPanel();
			DockPanel.SetDock(delete, System.Windows.Controls.Dock.Right);
			actions.Children.Add(delete);
			signOut.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
			actions.Children.Add(signOut);
			rows.Add(actions);
		}
		else
		{
			rows.Add(UI.Value("Account", "Signed out"));
			var signIn = UI.Push("Sign In…", app.Windows.ShowSignIn);
			signIn.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
			rows.Add(signIn);
		}

		// Only one line shows, in this order: the panel's own error, then the account notice, then
		// the billing message.
		var line = problem ?? account.Notice ?? billing.Message;
		if (line != null) rows.Add(UI.Secondary(line, 12));

		return UI.Section("Account", null, rows.ToArray());
	}

	// Settled in the panel rather than by the sheet closing, which read as a dead page.
	private async void Redeem()
	{
		var code = redeemDraft;
		// Enter and the button both call here, so the flag keeps a code from being sent twice.
		if (code.IsBlank() || redeeming) return;
		redeeming = true;
		problem = null;
		var error = await app.Account.Redeem(code);
		// On failure the draft is kept so the code can be retried; on success the field empties.
		if (error != null) problem = error;
		else redeemDraft = "";
		redeeming = false;
		Render();
	}

	private async void DeleteAccount()
	{
		if (!Alert.Confirm("Delete your ZalriRa account?",
			"Any subscription is canceled now, and your account is erased. Memory and style on this PC stay.",
			destructive: "Delete Account")) return;

		var error = await app.Account.DeleteAccount();
		// On failure the panel stays, with the error in the status line.
		if (error != null) { problem = error; Render(); }
		// The account is gone: back to sign in.
		else app.Windows.ShowSignIn();
	}

	private UIElement Referral(Referral referral)
	{
		var rows = new List<UIElement>
		{
			UI.Text("Send a friend your link. They get a month of Pro, free. Once they’ve sent three replies, you get a month too.",
				13, color: "TextPrimary", wrap: true)
		};

		if (referral.Code is { } code)
		{
			var value = UI.Text(code, 13, color: "TextPrimary");
			value.FontFamily = (System.Windows.Media.FontFamily)Application.Current.Resources["MonoFont"];
			// A read-only text box lets the code be selected and copied, in the mono font.
			rows.Add(UI.Row("Your code", new TextBox
			{
				Text = code,
				IsReadOnly = true,
				Style = (Style)Application.Current.Resources["FormField"],
				FontFamily = value.FontFamily
			}));
		}
		if (referral.Link is { } link)
		{
			// Setting the flag and rendering makes the label read "Copied"; after 2000 ms the flag
			// is cleared and the panel renders again.
			var copy = UI.Push(copiedLink ? "Copied" : "Copy Link", async () =>
			{
				ClipboardTools.Write(link, false);
				copiedLink = true; Render();
				await Task.Delay(2000); copiedLink = false; Render();
			});
			// Subject and body are percent-escaped so spaces and any & or ? in the link don't
			// break the mailto query.
			var share = UI.Push("Share…", () =>
				Browser.Open($"mailto:?subject={Uri.EscapeDataString("A month of ZalriRa Pro")}&body=" +
					Uri.EscapeDataString("I use ZalriRa to answer email and messages by voice. " +
						"Here’s a free month of Pro: " + link)));
			var buttons = UI.HStack(8, copy, share);
			buttons.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
			rows.Add(buttons);
		}

		// N friends joined · M months earned
		var joined = referral.Invited == 1 ? "1 friend joined" : $"{referral.Invited} friends joined";
		var earned = referral.Earned == 1 ? "1 month earned" : $"{referral.Earned} months earned";
		return UI.Section("Give a month, get a month", $"{joined} · {earned} (up to {referral.MaxRewards})", rows.ToArray());
	}

	// ---------- Team ----------
	//
	// An owner with an active team, a member of someone else's, or anyone else starting one.

	private UIElement Team()
	{
		var team = app.Account.Team;
		var rows = new List<UIElement>();
		// An owner of an active team gets Owner, and any non-owner member gets Member, active or
		// not. An owner whose team is inactive, or someone with no team, gets Start.
		if (team != null && (team.Active || !team.IsOwner)) { if (team.IsOwner) Owner(team, rows); else Member(team, rows); }
		else Start(rows);
		if (teamProblem != null) rows.Add(UI.Secondary(teamProblem, 12));
		return UI.Section("Team", null, rows.ToArray());
	}

	// Start a team. The seat count is whatever the owner picks here.
	private void Start(List<UIElement> rows)
	{
		rows.Add(UI.Text("Put your whole team on ZalriRa: $4.99 a seat a month, for 3 seats or more. You pay for every seat, yours included.",
			13, color: "TextPrimary", wrap: true));
		rows.Add(UI.Row("Team name", UI.FormField(teamName, "Agency name", text => teamName = text, width: 260)));

		var price = UI.Text(SeatsLine(), 13, color: "TextSecondary");
		// The price text updates in place instead of a Render, so the team name box isn't rebuilt.
		// At 3 seats "−" does nothing, and at 200 "+" does nothing.
		var down = UI.Push("−", () => { if (seats > 3) { seats--; price.Text = SeatsLine(); } });
		var up = UI.Push("+", () => { if (seats < 200) { seats++; price.Text = SeatsLine(); } });
		down.Padding = up.Padding = new Thickness(8, 0, 8, 0);
		rows.Add(UI.Row("Seats", UI.HStack(8, price, UI.HStack(0, down, up))));

		// The seat count and name are read when the button is clicked.
		var start = UI.Push("Start a Team…", () => app.Billing.StartTeam(seats, teamName));
		start.IsEnabled = !app.Billing.Busy;
		start.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
		rows.Add(start);
	}

	/// <summary>
	/// Invariant culture keeps a dot decimal: 5 seats gives "5 · $24.95 a month".
	/// </summary>
	private string SeatsLine() => $"{seats} · ${(seats * 4.99).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)} a month";

	private void Owner(Core.ServerAPI.Team team, List<UIElement> rows)
	{
		// "M of N seats used".
		rows.Add(UI.Value(team.Name, $"{team.Used} of {team.Seats} seats used"));
		if (team.InviteCode is { } code)
		{
			var value = UI.Text(code, 13, color: "TextPrimary");
			value.FontFamily = (FontFamily)Application.Current.Resources["MonoFont"];
			var copy = UI.Push(copiedCode ? "Copied" : "Copy", async () =>
			{
				ClipboardTools.Write(code, false);
				copiedCode = true; Render();
				await Task.Delay(2000); copiedCode = false; Render();
			});
			// The server's returned member list replaces the local one; Run then re-renders.
			var reset = UI.Push("New Code", () => Run(async () => { members = (await app.Account.NewInviteCode()).Members; }),
				help: "The old code stops working.");
			rows.Add(UI.Row("Invite code", UI.HStack(8, value, copy, reset)));
		}

		rows.Add(UI.Secondary("Teammates sign in to ZalriRa and enter the code in Settings → Account → Redeem code. " +
			"Add seats in Manage Billing.", 12));
		foreach (var person in members)
		{
			// An empty name shows the email alone.
			var who = person.Name.Length == 0 ? person.Email : $"{person.Name}, {person.Email}";
			// The owner row has no Remove button.
			if (person.Role == "owner") rows.Add(UI.Value(who, "Owner"));
			else
			{
				// Each button captures its own member, since the foreach variable is fresh on each
				// pass.
				var remove = UI.Push("Remove", () => Run(async () => { members = (await app.Account.RemoveMember(person.Id)).Members; }));
				remove.IsEnabled = !working;
				rows.Add(UI.Row(who, remove));
			}
		}
	}

	private void Member(Core.ServerAPI.Team team, List<UIElement> rows)
	{
		rows.Add(UI.Value(team.Name, team.Active ? "Pro through your team" : "The team's plan has ended"));
		rows.Add(UI.Value("Owner", team.OwnerEmail));

		var leave = UI.Push("Leave Team…", async () =>
		{
			if (!Alert.Confirm($"Leave {team.Name}?", "Your seat frees up, and you go back to your own plan.", destructive: "Leave Team")) return;
			// A null result clears any earlier team error, and a message replaces it.
			teamProblem = await app.Account.LeaveTeam();
			Render();
		}, destructive: true);
		leave.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
		rows.Add(leave);
	}

	// Only an owner gets the member list.
	private async Task LoadMembers()
	{
		// Non-owners get an empty list and no extra render.
		if (app.Account.Team?.IsOwner != true) { members = []; return; }
		try { members = (await app.Account.TeamDetails()).Members; }
		catch (Exception error) { members = []; teamProblem = AccountStore.Message(error); }
		Render();
	}

	// Team calls go through here, so a server error shows in the panel instead of escaping.
	private async void Run(Func<Task> work)
	{
		// Remove buttons read working, so they are disabled for the duration of the call once a
		// render happens. The old error clears first, and any exception becomes the team error
		// line.
		working = true;
		teamProblem = null;
		try { await work(); }
		catch (Exception error) { teamProblem = AccountStore.Message(error); }
		working = false;
		Render();
	}

	/// <summary>
	/// Returns the same element so it can be aligned inline inside a layout call.
	/// </summary>
	private static T Right<T>(T element) where T : FrameworkElement
	{
		element.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
		return element;
	}
}
