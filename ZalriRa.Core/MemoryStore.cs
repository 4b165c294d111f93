/*
 * Holds all remembered people, commitments and pins in one MemoryData object. That object is
 * loaded from a JSON file at construction and rewritten whole after changes. Mutating methods edit
 * Data's lists, replacing records with modified copies through with-expressions, then call Save,
 * which writes the file atomically and raises Changed. Incoming text passes through Clean first.
 * Updates compare the cleaned record with the stored one, so an edit that changes nothing writes
 * nothing. The read properties return freshly sorted copies, and Search, Card and Match build on
 * them, Match through PersonMatcher.
 */
using System.Globalization;
using System.Text.Json;

namespace ZalriRa.Core;

/// <summary>Everything ZalriRa remembers, held in memory and written to its JSON file.</summary>
public sealed class MemoryStore
{
    /// <summary>
    /// Replaced wholesale only by Wipe; every other method edits its lists in place or reassigns
    /// Data.Commitments and Data.Pins.
    /// </summary>
    public MemoryData Data { get; private set; }
    public string FilePath { get; }

    /// <summary>Fires after every change that's written to disk, for observers that hold their own copy of memory.</summary>
    public event Action? Changed;

    // Injectable clock. Every new date comes from here, because "due today" is decided by the user's local
    // calendar day, and a fixed clock is the only way to check that boundary without touching the machine.
    public Func<DateTime> Now { get; set; } = () => DateTime.UtcNow;

    public MemoryStore(string filePath)
    {
        FilePath = filePath;
        // Load returns null both for a missing file and for any read or parse error, so either
        // case starts with empty memory; an unreadable file is logged and copied aside first.
        Data = Load(filePath) ?? new MemoryData();
    }

    static MemoryData? Load(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            return JsonSerializer.Deserialize<MemoryData>(File.ReadAllText(path), Json.Options);
        }
        catch (Exception ex)
        {
            // The copy keeps what the file held, since the next save replaces it.
            Log.Memory.Error("Couldn't read memory, starting empty: " + ex.Message);
            try { File.Copy(path, path + ".unreadable", overwrite: true); } catch { }
            return null;
        }
    }

    // ----- Reading -----

    public List<Person> People => Data.People.OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase).ToList();

    /// <summary>Open first, then soon, then later, then done — and done ones sink to the bottom.</summary>
    public List<Commitment> Commitments
    {
        get
        {
            // Sorts a copy, so the stored list keeps its insertion order.
            var c = Data.Commitments.ToList();
            c.Sort((a, b) =>
            {
                // Traced: with A due Monday, B due Friday, undated C created yesterday, undated D
                // created today and E done, the order is A, B, D, C, E. Done items are then
                // ordered among themselves by the same date rules.
                if (a.Done != b.Done) return a.Done ? 1 : -1;
                if (a.Due is DateTime da && b.Due is DateTime db && da != db) return da.CompareTo(db);
                if (a.Due != null && b.Due == null) return -1;   // a dated item comes before an undated one
                if (a.Due == null && b.Due != null) return 1;
                return b.CreatedAt.CompareTo(a.CreatedAt);
            });
            return c;
        }
    }

    /// <summary>
    /// Newest pin first.
    /// </summary>
    public List<Pin> Pins => Data.Pins.OrderByDescending(p => p.CreatedAt).ToList();

    /// <summary>Open items due before end of today — this is what the menu shows beside the ring.</summary>
    ///
    /// <remarks>The one place local time becomes a date: the end of today is local midnight, turned back into
    /// UTC so it can be compared with the stored dates.</remarks>
    public int DueCount
    {
        get
        {
            // Example: at UTC+2 and 23:30 local time, the end of today is the coming local
            // midnight, which is 22:00 UTC. An item due at 22:30 UTC falls on tomorrow locally and
            // isn't counted, while anything overdue is.
            var endOfToday = Now().ToLocalTime().Date.AddDays(1).ToUniversalTime();
            return Data.Commitments.Count(c => !c.Done && c.Due is DateTime d && d < endOfToday);
        }
    }

    // ----- Queries the drafting engine uses -----

    public Person? Person(Guid? id) => id is Guid guid ? Data.People.FirstOrDefault(p => p.Id == guid) : null;

    /// <summary>
    /// Filters the sorted Commitments view, so a person's items keep the open-first, earliest-due
    /// order; items with a null PersonId never match.
    /// </summary>
    public List<Commitment> CommitmentsFor(Guid personId) =>
        Commitments.Where(c => c.PersonId is Guid id && id == personId).ToList();

    public List<Pin> PinsFor(Guid personId) =>
        Pins.Where(p => p.PersonId is Guid id && id == personId).ToList();

    // ----- People -----

    public Person AddPerson(string name, IEnumerable<string>? aliases = null, string notes = "")
    {
        // Name, aliases and notes are cleaned before storing, so the same redaction and trimming
        // apply as on every update.
        var person = new Person
        {
            Name = Clean(name), Aliases = CleanAliases(aliases ?? []), Notes = Clean(notes),
            CreatedAt = Now(), UpdatedAt = Now()
        };
        Data.People.Add(person);
        Save();
        return person;
    }

    public void UpdatePerson(Person person)
    {
        var i = Data.People.FindIndex(p => p.Id == person.Id);
        if (i < 0) return;
        // The incoming card is compared in its cleaned form, so differences that Clean and
        // CleanAliases erase, such as surrounding whitespace or a repeated alias, are gone before
        // SameAs sees them; UpdatedAt is stamped only when a real difference remains.
        var updated = person with
        {
            Name = Clean(person.Name), Aliases = CleanAliases(person.Aliases), Notes = Clean(person.Notes)
        };
        // Saving a card the user hasn't changed shouldn't rewrite the file or call itself a change
        if (updated.SameAs(Data.People[i])) return;
        Data.People[i] = updated with { UpdatedAt = Now() };
        Save();
    }

    public void AddAlias(string alias, Guid personId)
    {
        // An unknown id does nothing. The raw alias is appended and left to UpdatePerson, whose
        // CleanAliases trims and redacts it, then drops it if it's empty or repeats an existing
        // alias ignoring case.
        if (Person(personId) is not { } p) return;
        UpdatePerson(p with { Aliases = p.Aliases.Append(alias).ToList() });
    }

    public void DeletePerson(Guid id)
    {
        // Linked commitments and pins are kept but unlinked by setting PersonId to null, so
        // deleting a person loses none of them; Save runs even when no person had that id.
        Data.People.RemoveAll(p => p.Id == id);
        Data.Commitments = Data.Commitments.Select(c => c.PersonId == id ? c with { PersonId = null } : c).ToList();
        Data.Pins = Data.Pins.Select(p => p.PersonId == id ? p with { PersonId = null } : p).ToList();
        Save();
    }

    /// <summary>Move everything linked to one person onto another — the fix for two cards of the same person.
    /// The source's name and aliases survive as aliases of the target, so the next message still finds them.</summary>
    public void Merge(Guid sourceId, Guid targetId)
    {
        // Equal ids, or either person missing, leave everything unchanged.
        if (sourceId == targetId || Person(sourceId) is not { } source || Person(targetId) is not { } target) return;
        // Example: merging source "Ross G." with alias "Rossy" into target "Ross Geller" with no
        // aliases gives the target the aliases "Ross G." and "Rossy", still subject to
        // deduplication in UpdatePerson.
        var aliases = target.Aliases.Concat([source.Name]).Concat(source.Aliases).ToList();
        var notes = target.Notes;
        // Notes are joined with a newline only when both sides have text; empty source notes leave
        // the target's notes untouched.
        if (source.Notes.Length > 0) notes = notes.Length == 0 ? source.Notes : notes + "\n" + source.Notes;

        // The source card is removed before its links are repointed. The target value read earlier
        // still carries the target's id, so UpdatePerson finds the stored card and saves the
        // enlarged aliases and notes.
        Data.People.RemoveAll(p => p.Id == sourceId);
        Data.Commitments = Data.Commitments.Select(c => c.PersonId == sourceId ? c with { PersonId = targetId } : c).ToList();
        Data.Pins = Data.Pins.Select(p => p.PersonId == sourceId ? p with { PersonId = targetId } : p).ToList();
        UpdatePerson(target with { Aliases = aliases, Notes = notes });
        // Needed even when UpdatePerson finds nothing to change and returns early, because the
        // removal and relinking above must still reach the file.
        Save();
    }

    // ----- Commitments -----

    public Commitment AddCommitment(string text, DateTime? due = null, Guid? personId = null)
    {
        // Only the text is cleaned; the due date and person link are stored exactly as given.
        var c = new Commitment { Text = Clean(text), Due = due, PersonId = personId, CreatedAt = Now() };
        Data.Commitments.Add(c);
        Save();
        return c;
    }

    public void UpdateCommitment(Commitment commitment)
    {
        var i = Data.Commitments.FindIndex(c => c.Id == commitment.Id);
        if (i < 0) return;
        // Record equality against the stored copy skips the write when the cleaned commitment
        // matches what's already there.
        var updated = commitment with { Text = Clean(commitment.Text) };
        if (updated == Data.Commitments[i]) return;
        Data.Commitments[i] = updated;
        Save();
    }

    public void SetDone(Guid id, bool done)
    {
        var i = Data.Commitments.FindIndex(c => c.Id == id);
        // Returns without saving for an unknown id, or when the flag already has the requested
        // value.
        if (i < 0 || Data.Commitments[i].Done == done) return;
        Data.Commitments[i] = Data.Commitments[i] with { Done = done };
        Save();
    }

    public void DeleteCommitment(Guid id) { Data.Commitments.RemoveAll(c => c.Id == id); Save(); }

    // ----- Pins -----

    public Pin AddPin(string text, Guid? personId = null, string? thread = null)
    {
        // A given thread is cleaned and stored as null if it cleans to empty, so a blank thread is
        // never kept as an empty string.
        var cleanThread = thread == null ? null : Clean(thread);
        var p = new Pin { Text = Clean(text), PersonId = personId,
                          Thread = string.IsNullOrEmpty(cleanThread) ? null : cleanThread, CreatedAt = Now() };
        Data.Pins.Add(p);
        Save();
        return p;
    }

    public void UpdatePin(Pin pin)
    {
        var i = Data.Pins.FindIndex(p => p.Id == pin.Id);
        if (i < 0) return;
        // Same thread rule as AddPin, applied before the equality check so a thread that cleans to
        // empty compares as null.
        var cleanThread = pin.Thread == null ? null : Clean(pin.Thread);
        var updated = pin with { Text = Clean(pin.Text),
                                 Thread = string.IsNullOrEmpty(cleanThread) ? null : cleanThread };
        if (updated == Data.Pins[i]) return;
        Data.Pins[i] = updated;
        Save();
    }

    public void DeletePin(Guid id) { Data.Pins.RemoveAll(p => p.Id == id); Save(); }

    // ----- Search -----

    /// <summary>Match on accent-folded text (so a search for "jose" finds "José"), and pull in whatever links
    /// to a matching name, since a commitment doesn't repeat the name it's about.</summary>
    public SearchResults Search(string query)
    {
        // A query that trims and folds to nothing returns the full sorted lists.
        var needle = Fold(Txt.Trim(query));
        if (needle.Length == 0)
            return new SearchResults(People, Commitments, Pins);

        // Each non-null field is folded and searched ordinally for the folded needle; folding both
        // sides is what lets accented and plain spellings meet.
        bool Has(params string?[] fields) => fields.Any(f => f != null && Fold(f).Contains(needle, StringComparison.Ordinal));

        // People are matched on the raw list, then picked out of the sorted People view so results
        // keep name order. Commitments and pins also match through their linked person's name.
        var matched = Data.People.Where(p => Has([p.Name, p.Notes, .. p.Aliases])).Select(p => p.Id).ToHashSet();
        return new SearchResults(
            People.Where(p => matched.Contains(p.Id)).ToList(),
            Commitments.Where(c => Has(c.Text, Person(c.PersonId)?.Name)).ToList(),
            Pins.Where(p => Has(p.Text, p.Thread, Person(p.PersonId)?.Name)).ToList());
    }

    // ----- Whole-file operations -----

    public string ExportJson() => JsonSerializer.Serialize(Data, Json.Pretty);

    public void Wipe()
    {
        Data = new MemoryData();
        // A failed delete is ignored; memory is empty either way.
        try { File.Delete(FilePath); } catch { }
        Log.Memory.Info("Memory wiped");
        Changed?.Invoke();   // no Save() — there's nothing left to write, and Save would bring the file back
    }

    // ----- Derived views -----

    public Person? Match(string text) => PersonMatcher.Match(text, Data.People);

    /// <summary>
    /// Lists only open commitments, each with its due date appended in ShortDate form when it has
    /// one, and pin texts newest first.
    /// </summary>
    public PersonCard Card(Person person) => new()
    {
        Name = person.Name,
        Notes = person.Notes,
        Commitments = CommitmentsFor(person.Id).Where(c => !c.Done)
                          .Select(c => c.Due is DateTime d ? c.Text + " (due " + ShortDate(d) + ")" : c.Text).ToList(),
        Pins = PinsFor(person.Id).Select(p => p.Text).ToList()
    };

    /// <summary>
    /// Converts to local time first so a UTC due date shows the user's calendar day; the format
    /// gives an abbreviated weekday, the day number and an abbreviated month in the current
    /// culture.
    /// </summary>
    public static string ShortDate(DateTime date) => date.ToLocalTime().ToString("ddd d MMM", CultureInfo.CurrentCulture);

    // ----- Private -----

    string Clean(string text)
    {
        // Trims, then runs SecretRedactor.Redact and keeps only its Text, so every stored string
        // passes through both steps.
        var redacted = SecretRedactor.Redact(Txt.Trim(text));
        return redacted.Text;
    }

    List<string> CleanAliases(IEnumerable<string> aliases)
    {
        // Duplicates are judged after cleaning and invariant lowercasing. The first spelling of
        // each is kept, and aliases that clean to empty are dropped.
        var seen = new HashSet<string>();
        return aliases.Select(Clean)
            .Where(a => a.Length > 0 && seen.Add(a.ToLowerInvariant()))
            .ToList();
    }

    void Save()
    {
        // A failed write is logged rather than thrown, and Changed still fires, so observers
        // follow the in-memory state even when the file lags behind it.
        try { AtomicFile.Write(FilePath, JsonSerializer.Serialize(Data, Json.Pretty)); }
        catch (Exception ex) { Log.Memory.Error("Couldn't save memory: " + ex.Message); }
        Changed?.Invoke();
    }

    /// <summary>Accents and case stripped — "José" and "jose" match, "Müller" and "muller" match.</summary>
    public static string Fold(string text) => Txt.FoldDiacritics(text).ToLowerInvariant();

    /// <summary>
    /// Lists built by Search, in the same orders as the People, Commitments and Pins views.
    /// </summary>
    public sealed record SearchResults(List<Person> People, List<Commitment> Commitments, List<Pin> Pins);
}
