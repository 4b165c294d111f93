/*
 * The app's log: one channel per area, each line stamped with the time and the area, appended to
 * the log file once the app sets FilePath. Writing never throws.
 */
namespace ZalriRa.Core;

public sealed class Log
{
    public static readonly Log App = new("app"), Context = new("context"), Draft = new("draft"),
        Hotkey = new("hotkey"), Insert = new("insert"), Memory = new("memory"), Speech = new("speech");

    /// <summary>The file lines are appended to; null writes nowhere.</summary>
    public static string? FilePath { get; set; }

    static readonly object Gate = new();
    readonly string _area;

    Log(string area) => _area = area;

    public void Info(string message) => Write("info", message);

    public void Error(string message) => Write("error", message);

    void Write(string level, string message)
    {
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{_area}] {level}: {message}";
        System.Diagnostics.Debug.WriteLine(line);
        if (FilePath is not { } path) return;
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
                File.AppendAllText(path, line + Environment.NewLine);
            }
        }
        catch { }
    }
}
