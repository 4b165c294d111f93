/*
 * Keeps an installed copy current through Velopack's UpdateManager, against a feed URL that is
 * fixed once per process. Start checks at once and then on a six-hour timer, while CheckNow runs
 * the same check with alerts. A check downloads any newer release into _ready. InstallWhenIdle
 * then installs it straight away if the isQuiet callback agrees, or asks again each minute until
 * it does. Status and the Changed event report each check that runs, and _checking stops checks
 * from overlapping.
 */
using System.Reflection;
using System.Windows;
using System.Windows.Threading;
using ZalriRa.Core;
using Velopack;

namespace ZalriRa;

/// <summary>
/// Finds and installs updates from the feed.
///
/// Velopack does the installing: it reads the release feed, downloads the new version, and restarts
/// into it.
///
/// Once an update is downloaded it installs the next time ZalriRa is idle, restarting on its own. When the
/// check was asked for from the menu, the user can choose to restart right away instead.
///
/// The feed comes from the build's `UpdateFeed` assembly metadata, falling back to the default feed.
/// </summary>
internal sealed class UpdateController
{
    /// <summary>The feed, taken from the build's UpdateFeed setting (assembly metadata "UpdateFeed").
    /// Loopback addresses are allowed so a developer can test against a local server; anything else that
    /// isn't https falls back to the default feed rather than breaking every installed copy.</summary>
    public static string FeedUrl { get; } = BuiltFeed();

    /// <summary>
    /// Used when the UpdateFeed metadata is missing, is not an absolute URI, or is neither https
    /// nor loopback.
    /// </summary>
    public const string DefaultFeedUrl = "https://updates.example/windows";

    private static string BuiltFeed()
    {
        // The first UpdateFeed metadata entry wins; with none, configured is null.
        var configured = typeof(UpdateController).Assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "UpdateFeed")?.Value;
        // TryCreate fails on null, so a build without the metadata falls through. An absolute http
        // URL on another host is also rejected unless ServerAPI.IsLoopback accepts it.
        if (Uri.TryCreate(configured, UriKind.Absolute, out var uri)
            && (uri.Scheme == "https" || ServerAPI.IsLoopback(uri)))
            return configured!;
        return DefaultFeedUrl;
    }

    /// <summary>
    /// Asked before each idle install attempt.
    /// </summary>
    private readonly Func<bool> _isQuiet;
    /// <summary>
    /// Periodic re-check, started only by Start.
    /// </summary>
    private readonly DispatcherTimer _checkTimer = new() { Interval = TimeSpan.FromHours(6) };
    /// <summary>
    /// While an update waits and the app is busy, this timer asks _isQuiet again every 60 seconds.
    /// </summary>
    private readonly DispatcherTimer _idleTimer = new() { Interval = TimeSpan.FromSeconds(60) };
    private UpdateManager? _manager;
    /// <summary>
    /// Null until a check finishes downloading an update.
    /// </summary>
    private UpdateInfo? _ready;
    private bool _checking;

    /// <summary>Shown under Check for Updates: the result of the last check, or whether a downloaded
    /// update is waiting to install when ZalriRa is idle.</summary>
    public string? Status { get; private set; }

    /// <summary>Fired when Status changes, so an open About window can refresh.</summary>
    public event Action? Changed;

    public UpdateController(Func<bool> isQuiet)
    {
        _isQuiet = isQuiet;
        // DispatcherTimer ticks run on the dispatcher of the thread that created the controller.
        _checkTimer.Tick += async (_, _) => await Check(false);
        _idleTimer.Tick += (_, _) => InstallWhenIdle();
    }

    /// <summary>False for `dotnet run` dev builds: Velopack has nothing to install there.</summary>
    public bool IsInstalled
    {
        // Any exception counts as not installed, including one from constructing UpdateManager.
        get { try { return Manager.IsInstalled; } catch { return false; } }
    }

    /// <summary>
    /// If the constructor throws, _manager stays null and the next access tries again.
    /// </summary>
    private UpdateManager Manager =>
        _manager ??= new UpdateManager(FeedUrl);

    /// <summary>Start checking: once at launch, then every six hours.</summary>
    public void Start()
    {
        // In a copy that is not installed, neither timer starts and no check ever runs.
        if (!IsInstalled)
        {
            Log.App.Info("Updates: not an installed copy (developer build); not checking");
            return;
        }
        _checkTimer.Start();
        // The task is discarded because Check catches its own exceptions.
        _ = Check(false);
    }

    /// <summary>Check right now. From the menu. Says why when there's nothing to do.</summary>
    public async void CheckNow()
    {
        if (!IsInstalled)
        {
            Status = "Updates work in the installed copy of ZalriRa.";
            Changed?.Invoke();
            Alert.Show("Check for Updates", Status);
            return;
        }
        await Check(true);
    }

    private async Task Check(bool userAsked)
    {
        // A check requested while another runs returns here, before the try, so there is no alert,
        // no Status change and no Changed.
        if (_checking) return;
        _checking = true;
        try
        {
            Log.App.Info("Update feed " + FeedUrl);
            // A null result means the feed has nothing newer.
            var info = await Manager.CheckForUpdatesAsync();
            if (info == null)
            {
                Log.App.Info("No update in the feed");
                Status = "ZalriRa " + AppInfo.DisplayVersion + " is the newest version.";
                if (userAsked) Alert.Show("You're up to date", Status);
                return;
            }
            Log.App.Info($"Update available: {info.TargetFullRelease.Version}");
            // Download failures land in the same catch and are reported with the connection
            // message.
            await Manager.DownloadUpdatesAsync(info);
            _ready = info;
            Status = $"ZalriRa {info.TargetFullRelease.Version} is ready. It installs when ZalriRa isn't busy.";
            Log.App.Info($"Update {info.TargetFullRelease.Version} downloaded; installing when ZalriRa is idle");
            // Only a check asked for by the user offers an immediate restart; declining falls back
            // to the idle path, as automatic checks do.
            if (userAsked)
            {
                if (Alert.Ask("Update ready", $"ZalriRa {info.TargetFullRelease.Version} is downloaded. Restart ZalriRa now to install it?",
                    "Restart Now", "Later"))
                    Install();
                else
                    InstallWhenIdle();
            }
            else InstallWhenIdle();
        }
        catch (Exception e)
        {
            // No network, no feed: stay quiet and try again later.
            Log.App.Error("Update check failed: " + e.Message);
            // Status changes even when an automatic check fails silently; an update already held
            // in _ready is kept.
            Status = "Couldn't check for updates. Check your connection.";
            if (userAsked) Alert.Show("Couldn't check for updates", "Check your connection, then try again.");
        }
        finally
        {
            // Runs on every path that entered the try, including the early return when there is no
            // update.
            _checking = false;
            Changed?.Invoke();
        }
    }

    /// <summary>While an update waits, install it as soon as ZalriRa is quiet; otherwise look again
    /// every minute.</summary>
    private void InstallWhenIdle()
    {
        // Stopping first resets the wait, so the next poll is a full minute away. A call with
        // nothing ready leaves the timer off.
        _idleTimer.Stop();
        if (_ready == null) return;
        // Example: if the app is busy when the download ends and goes quiet 2.5 minutes later, the
        // third tick installs.
        if (_isQuiet()) { Install(); return; }
        _idleTimer.Start();
    }

    /// <summary>No real window is open: ZalriRa is in the tray and only listening or working the
    /// microphone. The status-light overlay doesn't count.</summary>
    public static bool NoWindowOpen() =>
        !Application.Current.Windows.OfType<Window>()
            .Any(w => w.IsVisible && w is not OverlayWindow && w is not ListeningDebugWindow
                      && w.ShowInTaskbar);

    /// <summary>Applies the update and restarts into the new version, started with --background.</summary>
    private void Install()
    {
        if (_ready == null) return;
        Log.App.Info("Installing the update now");
        try
        {
            // The restarted process receives --background.
            Manager.ApplyUpdatesAndRestart(_ready.TargetFullRelease, new[] { "--background" });
        }
        catch (Exception e)
        {
            // After a failed install the app keeps running, and _ready stays set.
            Log.App.Error("Update install failed: " + e.Message);
        }
    }
}
