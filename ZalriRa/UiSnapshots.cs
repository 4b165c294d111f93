/*
 * Writes PNG images of each window, each settings tab and each overlay bubble state, once with the
 * light theme forced and once with dark. Run builds its own AppModel, adds sample memory when the
 * store is empty, then in each theme pass walks the windows through Save and the bubble states
 * through Overlays. Both paths end in Render, which paints a backdrop and the element into a
 * visual and encodes it at twice its size. Windows are really shown and laid out, but placed far
 * off screen.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ZalriRa.Core;

namespace ZalriRa;

/// <summary>
/// Renders every surface to a PNG so the UI can be checked without a screen grab. The snapshots are
/// the fastest way to see what a change did to the layering, the borders and the scroll panes.
/// </summary>
internal static class UiSnapshots
{
    /// <summary>Writes every surface to <paramref name="folder"/>, light and dark.</summary>
    public static void Run(App app, string folder)
    {
        Directory.CreateDirectory(folder);
        // A model of its own on the app's dispatcher; every window below reads from it.
        var model = new AppModel(app.Dispatcher);

        // Sample data, if the store is empty.
        var memory = model.Memory;
        // The sample goes into the store itself, and only when it holds nothing, so existing data
        // is pictured as it is.
        if (memory.Data.IsEmpty)
        {
            // The person's Id links the two commitments and the pin to that person. One commitment
            // is due tomorrow and one has no date.
            var marta = memory.AddPerson("Marta Silva", new[] { "marta@events.example" }, "Runs events in Lisbon. Prefers mornings.");
            memory.AddCommitment("Send the contract", DateTime.UtcNow.AddDays(1), marta.Id);
            memory.AddCommitment("Book the venue", null, marta.Id);
            memory.AddPin("Budget is 20k", marta.Id,
                "Re: Offsite");
        }

        foreach (var dark in new[] { false, true })
        {
            // The theme is forced before any window of this pass is created.
            ThemeManager.Force(dark);
            var suffix = dark ? "dark" : "light";

            Save(new OnboardingWindow(model, new GuideSession(), () => { }), folder, $"welcome-{suffix}");
            Save(new SetupWindow(model), folder, $"allow-{suffix}");

            // The reply page first, then the edit page on the same window.
            var howTo = new HowToWindow(model.Settings, () => { });
            // With keep set, the window stays open so Show(1) can switch it to the second page,
            // and the next Save then closes it.
            Save(howTo, folder, $"howto-reply-{suffix}", keep: true);
            howTo.Show(1);
            Save(howTo, folder, $"howto-edit-{suffix}");

            // A fresh window per enum value, so a new tab gets a snapshot with no change here. The
            // files are named like settings-account-dark.
            foreach (SettingsTab tab in Enum.GetValues<SettingsTab>())
            {
                var settings = new SettingsWindow(model);
                settings.Select(tab);
                Save(settings, folder, $"settings-{tab.ToString().ToLowerInvariant()}-{suffix}");
            }

            Save(new MemoryWindow(memory), folder, $"memory-{suffix}");
            Save(new DiagnosticsWindow(model), folder, $"diagnostics-{suffix}");

            Overlays(model, folder, suffix);
        }
    }

    /// <summary>
    /// Each bubble state with a short transcript. The PNG is the bubble at its real size.
    /// </summary>
    private static void Overlays(AppModel model, string folder, string suffix)
    {
        var overlay = model.Overlay;
        var observable = overlay.Model;

        void Shot(string name, Action setup, OverlayPhase phase)
        {
            // Reset clears the previous shot's values; otherwise, for example, IsEditing from
            // listening-edit would still be set in drafting.
            observable.Reset();
            setup();
            overlay.Show(phase);
            // Find the bubble's window among the app's windows.
            var window = Application.Current.Windows.OfType<OverlayWindow>().First();
            window.UpdateLayout();
            Render((FrameworkElement)window.Content,
                Path.Combine(folder, $"bubble-{name}-{suffix}.png"), transparent: true);
            overlay.Hide(0);
        }

        // Each shot is written as bubble-<name>-<suffix>.png.
        Shot("listening", () => { }, OverlayPhase.Listening);
        Shot("listening-edit", () => { observable.IsEditing = true; observable.EditTarget = "Whole message"; }, OverlayPhase.Listening);
        Shot("drafting", () =>
        {
            observable.Transcript = "tell her Thursday works but not before 3, I'll send the deck tonight";
            observable.ContextBadge = "Conversation";
            observable.PersonBadge = "Marta Silva";
            observable.PersonChoices = new List<PersonChoice> { new PersonChoice(Guid.NewGuid(), "Marta Silva") };
        }, OverlayPhase.Drafting);
        Shot("inserted", () => observable.Offers = new List<SaveOffer>
        {
            new() { Kind = new SaveOffer.CommitmentOffer("Send the deck", DateTime.UtcNow.AddDays(1), null) },
            new() { Kind = new SaveOffer.PersonOffer("Marta Silva", "marta@events.example") },
        }, OverlayPhase.Inserted);
        Shot("edited", () =>
        {
            observable.EditedOriginal = "hey";
            observable.InsertedNote = "Edited. Ctrl+Z undoes it.";
        }, OverlayPhase.Inserted);
        Shot("pending", () => observable.PendingDraft =
            "Hi Marta,\n\nThursday works, just not before 3. I'll send the deck tonight.\n\nBest,\nSam",
            OverlayPhase.Pending);
        Shot("limit", () =>
        {
            observable.LimitTitle = "5 free replies today";
            observable.LimitDetail = "Resets 01:00.";
        }, OverlayPhase.Limit);
        Shot("message", () => observable.Message = new OverlayMessage(OverlayMessage.MessageKind.Notice,
            "Let ZalriRa work with Google Chrome?",
            "Google Chrome only shows its text boxes to helper apps you allow. Click Allow once, and ZalriRa can read the email you're answering, keep your lines and edit your text.",
            new OverlayAction.AllowBrowserAccess()), OverlayPhase.Message);
        Shot("error", () => observable.Message = new OverlayMessage(OverlayMessage.MessageKind.Error,
            "ZalriRa can't hear you",
            "Turn on “Let desktop apps access your microphone” in Windows Settings → Privacy & security → Microphone.",
            new OverlayAction.FixPermission(Permission.Microphone)), OverlayPhase.Message);
    }

    /// <summary>Positions a window off any visible screen, shows it, renders it, and (unless kept) closes it.</summary>
    private static void Save(Window window, string folder, string name, bool keep = false)
    {
        // Manual placement far off screen, and no activation, so the run does not take focus or
        // flash windows.
        window.WindowStartupLocation = WindowStartupLocation.Manual;
        window.Left = -30_000;
        window.Top = -30_000;
        window.ShowActivated = false;

        // A window kept open by an earlier Save is already visible and is not shown a second time.
        if (!window.IsVisible)
            window.Show();

        window.UpdateLayout();
        // Invoking an empty action at ApplicationIdle priority returns only after the dispatcher
        // has handled higher-priority work such as layout and render, so the window is settled
        // when it is captured.
        Application.Current.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);

        // The theme's window background is painted behind the content, since the content itself
        // may not paint it.
        Render((FrameworkElement)window.Content,
            Path.Combine(folder, $"{name}.png"), transparent: false, background: ThemeManager.Brush("WindowBackground"));

        if (!keep) window.Close();
    }

    private static void Render(FrameworkElement element, string path, bool transparent,
        System.Windows.Media.Brush? background = null)
    {
        element.UpdateLayout();
        // Sizes are rounded up and kept at least 1, so 380.4 becomes 381 and 0 becomes 1, because
        // a bitmap cannot be zero-sized.
        var width = Math.Max(1, (int)Math.Ceiling(element.ActualWidth));
        var height = Math.Max(1, (int)Math.Ceiling(element.ActualHeight));

        var drawing = new DrawingVisual();
        using (var context = drawing.RenderOpen())
        {
            if (transparent)
            {
                // A flat backdrop in the theme's colour behind the bubble.
                context.DrawRectangle(new SolidColorBrush(ThemeManager.IsDark
                    ? System.Windows.Media.Color.FromRgb(42, 46, 54)
                    : System.Windows.Media.Color.FromRgb(217, 222, 230)),
                    null, new System.Windows.Rect(0, 0, width, height));
            }
            else if (background is not null)
            {
                context.DrawRectangle(background, null, new System.Windows.Rect(0, 0, width, height));
            }

            // With Stretch None and an absolute Viewbox anchored top-left, the element is copied
            // at 1:1 instead of being scaled to fit.
            context.DrawRectangle(new VisualBrush(element) { Stretch = Stretch.None, AlignmentX = AlignmentX.Left, AlignmentY = AlignmentY.Top, ViewboxUnits = BrushMappingMode.Absolute, Viewbox = new System.Windows.Rect(0, 0, width, height) },
                null, new System.Windows.Rect(0, 0, width, height));
        }

        // Doubling the pixel size at 192 DPI renders at 2x, so a 400×300 element gives an 800×600
        // PNG.
        var bitmap = new RenderTargetBitmap(width * 2, height * 2, 192, 192, PixelFormats.Pbgra32);
        bitmap.Render(drawing);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        // File.Create overwrites any image of the same name from an earlier run.
        using var file = File.Create(path);
        encoder.Save(file);
    }
}
