/*
 * Plain mutable data carriers for lead maintenance calls: a contact snapshot with its acceptance
 * result, a confirmed test reset, a per-activity legacy receipt review with its all-scope summary,
 * and a sync review tally. The classes hold no logic. Every string starts empty and every list or
 * dictionary starts as an empty instance, so readers need no null checks unless a caller assigns
 * null.
 */
namespace Quaretia.Shared.Leads;

/// <summary>
/// One activity with its validity window; a null EffectiveToUtc leaves the window open at the end.
/// </summary>
public sealed class LeadActivityHistoryEntry
{
    public LeadActivity Activity { get; set; } = new();
    public DateTime EffectiveFromUtc { get; set; }
    public DateTime? EffectiveToUtc { get; set; }
}

public sealed class LeadFriendSnapshotRequest
{
    public string SnapshotId { get; set; } = string.Empty;
    public string Platform { get; set; } = string.Empty;
    public string TeamSelfFingerprint { get; set; } = string.Empty;
    public int TeamKeyVersion { get; set; }
    /// <summary>
    /// Starts at 1 rather than 0, the same value LeadWire.Hash treats as the default epoch when it
    /// decides whether to add team fields.
    /// </summary>
    public long Epoch { get; set; } = 1;
    public List<string> Contacts { get; set; } = [];
    public bool Complete { get; set; }
    public DateTime ObservedUtc { get; set; }
}

public sealed class LeadFriendSnapshotResult
{
    public bool Accepted { get; set; }
    public bool BaselineCreated { get; set; }
    public DateTime ObservedUtc { get; set; }
    /// <summary>
    /// Keys compare ordinally, so two keys that differ only in letter case stay separate entries.
    /// </summary>
    public Dictionary<string, string> AddedEvidenceIds { get; set; } =
        new(StringComparer.Ordinal);
    public string Reason { get; set; } = string.Empty;
}

public sealed class LeadTestResetRequest
{
    public string Confirmation { get; set; } = string.Empty;
    public long ExpectedEpoch { get; set; }
    public bool ReplayActivityHistory { get; set; }
    public string Reason { get; set; } = string.Empty;
}

public sealed class LeadTestResetResult
{
    public long Epoch { get; set; }
    public DateTime ResetUtc { get; set; }
    public DateTime FromUtc { get; set; }
    public bool ReplayActivityHistory { get; set; }
    public string Summary { get; set; } = string.Empty;
}

public sealed class LeadLegacyReviewRequest
{
    public string ActivityId { get; set; } = string.Empty;
    public bool Apply { get; set; }
    public long ExpectedMappedReceipts { get; set; }
    public long ExpectedDuplicateReceipts { get; set; }
    public string Reason { get; set; } = string.Empty;
}

public sealed class LeadLegacyReviewResult
{
    public bool AlreadyCompleted { get; set; }
    public long TotalReceipts { get; set; }
    public long MappedReceipts { get; set; }
    public long UnmappedReceipts { get; set; }
    public long DuplicateReceipts { get; set; }
    public bool Applied { get; set; }
}

/// <summary>
/// Totals across all reviewed scopes, held as independent counters; nothing in this class keeps
/// ReviewedScopes, AppliedScopes and DeferredScopes consistent with each other.
/// </summary>
public sealed class LeadLegacyReviewAllResult
{
    public long Epoch { get; set; }
    public bool Skipped { get; set; }
    public int ReviewedScopes { get; set; }
    public int AppliedScopes { get; set; }
    public int DeferredScopes { get; set; }
    public long TotalReceipts { get; set; }
    public long DuplicateReceipts { get; set; }
    public long UnmappedReceipts { get; set; }
    public int ReevaluatedReceipts { get; set; }
    public int PendingDecisions { get; set; }
    public int ReevaluationFailures { get; set; }
    public bool EpochChanged { get; set; }
    public string Summary { get; set; } = string.Empty;
}

/// <summary>
/// PendingBefore and PendingAfter are separate stored values, not a derived difference, and no
/// invariant between the counts is enforced here.
/// </summary>
public sealed class LeadSyncReviewResult
{
    public int PendingBefore { get; set; }
    public int PendingAfter { get; set; }
    public int IssuesAfter { get; set; }
    public int ConfirmedAfter { get; set; }
    public int LegacyAppliedScopes { get; set; }
    public int LegacyDeferredScopes { get; set; }
    public string Summary { get; set; } = string.Empty;
}
