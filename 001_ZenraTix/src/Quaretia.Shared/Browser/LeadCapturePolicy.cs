using System.Security.Cryptography;

namespace Quaretia.Shared.Browser;

/// <summary>
/// A single observation proves only that its bounded window was scanned.
/// The lead watermark advances only when the host merges adjacent or
/// overlapping observations that also cover the current enabled range.
/// </summary>
public sealed class LeadCoverageObservation
{
    /// <summary>
    /// Platform, account key and contact id default to empty strings, never null, so an unset
    /// identity reads as empty.
    /// </summary>
    public string Platform { get; set; } = string.Empty;
    public string PlatformAccountKey { get; set; } = string.Empty;
    public string ContactId { get; set; } = string.Empty;

    /// <summary>
    /// Older runtimes did not report a status; such legacy data must
    /// remain a partial watermark-only scan.
    /// </summary>
    public string Status { get; set; } = "partial";

    public string Reason { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;
    public string NextOffsetId { get; set; } = string.Empty;
    public string LastMessageId { get; set; } = string.Empty;
    /// <summary>
    /// Coverage bounds are nullable, so a scan may report neither, one or both ends of the window
    /// it covered.
    /// </summary>
    public DateTimeOffset? CoverageFromUtc { get; set; }
    public DateTimeOffset? CoverageThroughUtc { get; set; }
    public DateTimeOffset? RequestedFromUtc { get; set; }
    public DateTimeOffset? RequestedThroughUtc { get; set; }
    public bool ScanFromNewest { get; set; }
    public long Epoch { get; set; }
    /// <summary>
    /// This is non-nullable, so an unset value is DateTimeOffset.MinValue rather than null.
    /// </summary>
    public DateTimeOffset ObservedUtc { get; set; }
    public int ScannedMessages { get; set; }
    public int ReportedMessages { get; set; }
    public bool IsHistoryEnd { get; set; }
    public bool ReachedEnabledFrom { get; set; }

    /// <summary>
    /// A complete platform scan is not required to provide a continuation
    /// cursor, so unknown providers are allowed to defer immediate backfill
    /// until re-login detection instead of looping over complete history.
    /// </summary>
    public bool HistoryPaginationAvailable { get; set; }
}
