/*
 * Builds the Send Diagnostics window: a note from the user and a Send button that uploads the
 * note, this PC's Windows version and the end of the log file through the account. The answer
 * is the report's id, shown so the user can quote it, or the error that stopped the upload.
 */
using System.IO;
using System.Windows;
using ZalriRa.Core;

namespace ZalriRa;

/// <summary>Sends a note with the recent log to ZalriRa's support.</summary>
sealed class DiagnosticsWindow : TalkWindow
{
    /// <summary>How much of the log's end goes into a report.</summary>
    private const int ReportChars = 200_000;

    public DiagnosticsWindow(AppModel app) : base("Send Diagnostics")
    {
        Width = 460;
        Height = 340;

        string note = "";
        var status = UI.Secondary("The report holds your note, your Windows version and ZalriRa's recent log.");
        var field = UI.FormField("", "What went wrong?", text => note = text, 400);
        field.AcceptsReturn = true;
        field.TextWrapping = TextWrapping.Wrap;
        field.Height = 120;

        System.Windows.Controls.Button send = null!;
        send = UI.Push("Send", async () =>
        {
            send.IsEnabled = false;
            status.Text = "Sending…";
            try
            {
                var id = await app.Account.SendDiagnostics(Diagnostics.OsVersion, note, RecentLog());
                status.Text = $"Sent. Report ID: {id}";
            }
            catch (Exception error)
            {
                status.Text = $"Couldn't send: {error.Message}";
                send.IsEnabled = true;
            }
        }, true, true);
        send.HorizontalAlignment = HorizontalAlignment.Right;

        var page = UI.VStack(14, UI.Text("Send Diagnostics", 17, FontWeights.SemiBold), field, status, send);
        page.Margin = new Thickness(24);
        Content = page;
    }

    /// <summary>The end of the log file, or empty when there is none.</summary>
    private static string RecentLog()
    {
        try
        {
            if (Log.FilePath is not { } path || !File.Exists(path)) return "";
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            stream.Seek(Math.Max(0, stream.Length - ReportChars), SeekOrigin.Begin);
            return new StreamReader(stream).ReadToEnd();
        }
        catch (IOException) { return ""; }
    }
}
