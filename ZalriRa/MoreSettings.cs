/*
 * Builds the secondary settings form, with conversation reading, browser access, pause, a
 * developer-only debug section, a confirmed style reset and the version and update check. Most
 * toggles write straight to settings, but browser access is read from and written to
 * BrowserAccess. The debug section rebuilds itself when its main toggle changes.
 */
using System.Windows;
using System.Windows.Controls;
using ZalriRa.Core;
using HorizontalAlignment = System.Windows.HorizontalAlignment;

namespace ZalriRa;

internal sealed class MoreSettings
{
    public ScrollViewer Root { get; }

    public MoreSettings(AppModel app)
    {
        var settings = app.Settings;
        var debugSection = new ContentControl();

        // The disk toggle and the open-window button exist only while ShowsDraftDetails is on, so
        // the section is rebuilt after that toggle changes.
        void RenderDebug()
        {
            debugSection.Content = UI.Section(null, null,
                UI.Toggle("Debug window", settings.Values.ShowsDraftDetails, on =>
                {
                    app.SetShowsDraftDetails(on);
                    RenderDebug();
                }),
                settings.Values.ShowsDraftDetails
                    ? UI.Toggle("Save details to disk", settings.Values.SavesDraftDetails, app.SetSavesDraftDetails)
                    : null,
                settings.Values.ShowsDraftDetails
                    ? Left(UI.Push("Open Debug Window", () => app.Windows.ShowDraftDetails()))
                    : null);
        }
        RenderDebug();

        Root = UI.Form(
            UI.Section(null, null,
                UI.Toggle("Use the conversation on screen", settings.Values.ReadsConversation,
                    on => settings.Update(s => s.ReadsConversation = on)),
                UI.Toggle("Work with Chrome, Edge, Brave and Arc", BrowserAccess.IsAllowed, on =>
                {
                    if (on) BrowserAccess.Allow();
                    else BrowserAccess.Disallow();
                }),
                UI.Toggle("Pause ZalriRa", settings.Values.Paused, on => settings.Update(s => s.Paused = on))),
            Build.IsDeveloper ? debugSection : null,
            UI.Section(null, null, Left(UI.Push("Reset Style…", () =>
            {
                // The style is reset only if the confirmation returns true.
                if (Alert.Confirm("Reset your style?", "Clears learned examples and the knobs. Name and sign-off stay.", "Reset Style"))
                    app.Style.Reset();
            }, destructive: true))),
            UI.Section(null, "ZalriRa updates itself from updates.example.",
                UI.Value("Version", AppInfo.Version),
                Left(UI.Push("Check for Updates…", app.Updates.CheckNow))));
    }

    /// <summary>
    /// Returns the same element after setting its alignment, so it can wrap a control inline.
    /// </summary>
    private static T Left<T>(T element) where T : FrameworkElement
    {
        element.HorizontalAlignment = HorizontalAlignment.Left;
        return element;
    }
}
