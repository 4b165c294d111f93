/*
 * The records MemoryStore keeps: people, commitments to them and pinned facts, all held in one
 * MemoryData object that is written to the memory file as JSON. Each record gets a fresh id when
 * made; MemoryStore replaces records with modified copies, so they are immutable.
 */
using System.Text.Json.Serialization;

namespace ZalriRa.Core;

/// <summary>Everything remembered, as written to the memory file.</summary>
public sealed class MemoryData
{
    public List<Person> People { get; set; } = [];
    public List<Commitment> Commitments { get; set; } = [];
    public List<Pin> Pins { get; set; } = [];

    /// <summary>No people, commitments or pins.</summary>
    [JsonIgnore] public bool IsEmpty => People.Count == 0 && Commitments.Count == 0 && Pins.Count == 0;
}

/// <summary>Someone the user writes to: a name, other names and addresses they go by, and notes.</summary>
public sealed record Person
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Name { get; init; } = "";
    public List<string> Aliases { get; init; } = [];
    public string Notes { get; init; } = "";
    public DateTime CreatedAt { get; init; }
    public DateTime UpdatedAt { get; init; }

    /// <summary>The first word of the name.</summary>
    [JsonIgnore] public string FirstName => Name.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";

    /// <summary>Same card content: id, name, aliases in order and notes; the timestamps are left out.</summary>
    public bool SameAs(Person other) =>
        Id == other.Id && Name == other.Name && Notes == other.Notes && Aliases.SequenceEqual(other.Aliases);
}

/// <summary>Something the user promised, optionally due at a time and linked to a person.</summary>
public sealed record Commitment
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Text { get; init; } = "";
    public DateTime? Due { get; init; }
    public Guid? PersonId { get; init; }
    public bool Done { get; init; }
    public DateTime CreatedAt { get; init; }
}

/// <summary>A fact worth keeping, optionally linked to a person and a conversation thread.</summary>
public sealed record Pin
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Text { get; init; } = "";
    public Guid? PersonId { get; init; }
    public string? Thread { get; init; }
    public DateTime CreatedAt { get; init; }
}
