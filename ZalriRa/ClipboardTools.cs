/*
 * ClipboardTools: the Windows clipboard as the context packer and the inserter use it. Every write
 * answers the clipboard's change count after it, so the caller can report it as its own change.
 */
using System.Runtime.InteropServices;
using System.Windows;
using ZalriRa.Core;

namespace ZalriRa;

internal static class ClipboardTools
{
    [DllImport("user32.dll")] private static extern uint GetClipboardSequenceNumber();

    public static uint ChangeCount => GetClipboardSequenceNumber();

    /// <summary>Puts text on the clipboard. A transient write is kept out of clipboard history and
    /// cloud sync; html adds an HTML copy so web editors keep the line breaks.</summary>
    public static uint Write(string text, bool transient = false, bool html = false)
    {
        var data = new DataObject();
        data.SetData(DataFormats.UnicodeText, text);
        if (html) data.SetData(DataFormats.Html, HtmlFragment(text));
        if (transient)
        {
            data.SetData("ExcludeClipboardContentFromMonitorProcessing", new MemoryStream(new byte[4]));
            data.SetData("CanIncludeInClipboardHistory", new MemoryStream(new byte[4]));
            data.SetData("CanUploadToCloudClipboard", new MemoryStream(new byte[4]));
        }
        for (var attempt = 0; attempt < 5; attempt++)
        {
            try { Clipboard.SetDataObject(data, true); break; }
            catch (COMException) { Thread.Sleep(30); }
        }
        return ChangeCount;
    }

    /// <summary>What is on the clipboard now, with every format it offers.</summary>
    public static ContextPacker.ClipboardRead Read()
    {
        var count = ChangeCount;
        try
        {
            var data = Clipboard.GetDataObject();
            var formats = data?.GetFormats(false) ?? [];
            // Concealed copies (password managers) are never read.
            var text = formats.Any(ContextPacker.IsSkippedFormat) || data?.GetDataPresent(DataFormats.UnicodeText) != true
                ? null : data.GetData(DataFormats.UnicodeText) as string;
            return new ContextPacker.ClipboardRead(count, text, formats);
        }
        catch (COMException)
        {
            return new ContextPacker.ClipboardRead(count, null, []);
        }
    }

    /// <summary>The CF_HTML envelope around text turned into paragraphs and line breaks.</summary>
    public static string HtmlFragment(string text)
    {
        var body = string.Join("", text.Replace("\r\n", "\n").Split("\n\n")
            .Select(p => "<p>" + System.Net.WebUtility.HtmlEncode(p).Replace("\n", "<br>") + "</p>"));
        const string header = "Version:0.9\r\nStartHTML:{0:D10}\r\nEndHTML:{1:D10}\r\nStartFragment:{2:D10}\r\nEndFragment:{3:D10}\r\n";
        const string start = "<html><body><!--StartFragment-->", end = "<!--EndFragment--></body></html>";
        int headerLength = string.Format(header, 0, 0, 0, 0).Length;
        int fragmentStart = headerLength + System.Text.Encoding.UTF8.GetByteCount(start);
        int fragmentEnd = fragmentStart + System.Text.Encoding.UTF8.GetByteCount(body);
        int htmlEnd = fragmentEnd + System.Text.Encoding.UTF8.GetByteCount(end);
        return string.Format(header, headerLength, htmlEnd, fragmentStart, fragmentEnd) + start + body + end;
    }
}
