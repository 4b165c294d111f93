using System.Text.Json.Serialization;

namespace ZalriRa.Core;

/// <summary>
/// The user's effective plan and usage state.
/// </summary>
public sealed record Entitlement
{
    /// <summary>Whether the subscription ends at the current period.</summary>
    [JsonPropertyName("cancelAtPeriodEnd")] public bool CancelAtPeriodEnd { get; init; }

    /// <summary>The subscription cadence (<c>month</c> or <c>year</c>).</summary>
    [JsonPropertyName("interval")] public string Interval { get; init; }

    /// <summary>The per-period action limits.</summary>
    [JsonPropertyName("limits")] public Counts Limits { get; init; } = new();

    /// <summary>The effective plan.</summary>
    [JsonPropertyName("plan")] public Plan Plan { get; init; }

    /// <summary>The renewal time, or <c>null</c> on the free plan.</summary>
    [JsonPropertyName("renewsAt")] public double? RenewsAt { get; init; }

    /// <summary>The next reset times.</summary>
    [JsonPropertyName("resets")] public Resets ResetTimes { get; init; } = new();

    /// <summary>Where the plan came from.</summary>
    [JsonPropertyName("source")] public string Source { get; init; } = "free";

    /// <summary>The current-period usage.</summary>
    [JsonPropertyName("usage")] public Counts Usage { get; init; } = new();

    /// <summary>Nothing known yet: free, zero usage, default limits.</summary>
    public static readonly Entitlement SignedOut = new()
    {
        Plan   = Plan.Free,
        Source = "free",
        Limits = new Counts { Day = 5, Month = 20 },
        Usage  = new Counts { Day = 0, Month = 0 },
    };

    /// <summary>
    /// A count of actions, `null` standing for no limit.
    /// </summary>
    public sealed record Counts
    {
        /// <summary>The daily count.</summary>
        [JsonPropertyName("day")] public int? Day { get; init; }

        /// <summary>The monthly count.</summary>
        [JsonPropertyName("month")] public int? Month { get; init; }
    }

    /// <summary>
    /// The next reset times, epoch milliseconds.
    /// </summary>
    public sealed record Resets
    {
        /// <summary>The next daily reset.</summary>
        [JsonPropertyName("day")] public double Day { get; init; }

        /// <summary>The next monthly reset.</summary>
        [JsonPropertyName("month")] public double Month { get; init; }
    }
}
