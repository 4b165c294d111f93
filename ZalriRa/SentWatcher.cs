/*
 * SentWatcher: after a verified insert, polls the field for the version the user actually sends.
 * The last text read is kept; when the field empties or goes away (the message was sent) and that
 * text differs from the draft, OnLearn gets it. A watch ends by itself after ten minutes.
 */
namespace ZalriRa;

internal sealed class SentWatcher
{
    public enum ReadStatus { Text, Gone, Unreadable }

    public static readonly TimeSpan Interval = TimeSpan.FromSeconds(1.5);
    private static readonly TimeSpan Longest = TimeSpan.FromMinutes(10);

    private readonly object _gate = new();
    private Func<(ReadStatus status, string text)>? _read;
    private string _draft = "";
    private string _last = "";
    private DateTime _started;

    public Action<string> OnLearn { get; set; } = _ => { };

    public bool IsWatching { get { lock (_gate) return _read is not null; } }

    public void Watch(Func<(ReadStatus status, string text)> read, string draft, DateTime at)
    {
        lock (_gate) { _read = read; _draft = draft.Replace("\r\n", "\n"); _last = _draft; _started = at; }
    }

    public void Tick(DateTime now)
    {
        Func<(ReadStatus, string)>? read;
        lock (_gate) read = _read;
        if (read is null) return;
        var (status, text) = read();
        lock (_gate)
        {
            if (_read is null) return;
            if (status == ReadStatus.Text && text.Trim().Length > 0) _last = text;
            else if (status != ReadStatus.Unreadable)
            {
                Learn();
                return;
            }
            if (now - _started > Longest) _read = null;
        }
    }

    /// <summary>A new reply starts: read once more and decide with what was seen.</summary>
    public void FinishNow(DateTime now)
    {
        Tick(now);
        Stop();
    }

    public void Stop() { lock (_gate) _read = null; }

    private void Learn()
    {
        _read = null;
        if (_last.Trim() != _draft.Trim()) OnLearn(_last.Trim());
    }
}
