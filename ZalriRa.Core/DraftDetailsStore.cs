/*
 * Keeps up to five recent session records in memory, newest first, and can mirror them into a file
 * of one JSON record per line, capped at 100 lines. Record and Update change the list, call Save
 * when toDisk is set, and then raise Changed. Save rereads the whole file, drops lines holding the
 * session's id marker, appends the new line and rewrites the file. LoadSaved fills the list only
 * when it is empty.
 */
using System.Text.Json;

namespace ZalriRa.Core;

/// <summary>
/// The couple of dictation sessions we keep around for the detail panel: how long each of
/// them took, what every pass fixed and the words the engine taught itself.
///
/// <para/>Up to <see cref="KeptInMemory"/> sessions are held in <see cref="Sessions"/>, newest
/// first. A session is written to disk only when the caller passes <c>toDisk:</c>. The file
/// holds one JSON record per line, at most <see cref="KeptOnDisk"/> of them, and a newer copy
/// of a session replaces its older line.
///
/// <para/>After a restart <see cref="LoadSaved"/> picks the newest sessions by date (later lines
/// win a tie). <see cref="Clear"/> empties the list in memory; <see cref="DeleteSavedFile"/>
/// removes the file.
/// </summary>
public sealed class DraftDetailsStore
{
    public const int KeptInMemory = 5;
    public const int KeptOnDisk   = 100;

    public bool          HasSavedFile { get; private set; }
    public List<DraftDetails> Sessions { get; private set; } = new();
    public string        FilePath     { get; }

    public event Action? Changed;

    public DraftDetailsStore(string filePath)
    {
        FilePath      = filePath;
        // After construction, only Save sets this to true and only DeleteSavedFile sets it to
        // false.
        HasSavedFile  = File.Exists(filePath);
    }

    // ---------- tracking

    /// <summary>Remember a session. <paramref name="toDisk"/> also writes it to the saved file.</summary>
    public void Record(DraftDetails details, bool toDisk)
    {
        // Dropping any entry with the same Id first means re-recording a session moves it to the
        // front instead of adding a duplicate.
        Sessions.RemoveAll(s => s.Id == details.Id);
        Sessions.Insert(0, details);
        // This trims the oldest entries from the end: with six sessions, RemoveRange(5, 1) drops
        // the last one.
        if (Sessions.Count > KeptInMemory) Sessions.RemoveRange(KeptInMemory, Sessions.Count - KeptInMemory);
        if (toDisk) Save(details);
        Changed?.Invoke();
    }

    /// <summary>Replace a session with an updated copy.</summary>
    public void Update(Guid id, bool toDisk, Func<DraftDetails, DraftDetails> change)
    {
        var i = Sessions.FindIndex(s => s.Id == id);
        // An id not in memory, such as after Clear or once pushed out of the five, is ignored
        // without saving or raising Changed.
        if (i < 0) return;
        Sessions[i] = change(Sessions[i]);
        if (toDisk) Save(Sessions[i]);
        Changed?.Invoke();
    }

    /// <summary>Forget every session held in memory.</summary>
    public void Clear()
    {
        Sessions = new();
        Changed?.Invoke();
    }

    /// <summary>After a restart: the newest saved sessions, if nothing is held in memory yet.</summary>
    public void LoadSaved()
    {
        if (Sessions.Count > 0 || !File.Exists(FilePath)) return;
        try
        {
            var parsed = File.ReadAllLines(FilePath)
                             .Where(l => l.Length > 0)
                             .Select((line, index) => (details: TryParse(line), index))
                             .Where(x => x.details is not null)
                             .ToList();
            Sessions = parsed
                .OrderByDescending(x => x.details!.Date)
                .ThenByDescending(x => x.index)
                .Take(KeptInMemory)
                .Select(x => x.details!)
                .ToList();
            Changed?.Invoke();
        }
        catch { /* a bad file is just ignored */ }
    }

    static DraftDetails? TryParse(string line)
    {
        // An unparsable line becomes null and is filtered out, so one bad line doesn't lose the
        // others.
        try   { return JsonSerializer.Deserialize<DraftDetails>(line, Json.Options); }
        catch { return null; }
    }

    public void DeleteSavedFile()
    {
        try { File.Delete(FilePath); } catch { }
        HasSavedFile = false;
    }

    // ---------- disk persistence

    /// <summary>
    /// Re-writes the whole saved file with the session's line replaced, keeping at most
    /// <see cref="KeptOnDisk"/> lines.
    /// </summary>
    void Save(DraftDetails details)
    {
        try
        {
            var line   = JsonSerializer.Serialize(details, Json.Options);
            var marker = "\"id\":\"" + details.Id.ToString("D") + "\"";

            var lines = File.Exists(FilePath)
                ? File.ReadAllLines(FilePath).Where(l => l.Length > 0).ToList()
                : new List<string>();

            lines.RemoveAll(l => l.Contains(marker, StringComparison.Ordinal));   // drop any older copy
            lines.Add(line);
            // New lines are appended, so the oldest sit at the front: with 101 lines,
            // RemoveRange(0, 1) drops the first.
            if (lines.Count > KeptOnDisk) lines.RemoveRange(0, lines.Count - KeptOnDisk);

            AtomicFile.Write(FilePath, string.Join("\n", lines) + "\n");
            HasSavedFile = true;
        }
        catch { Log.App.Error("Couldn't save draft details"); }
    }
}
