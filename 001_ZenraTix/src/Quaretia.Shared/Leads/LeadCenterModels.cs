/*
 * Defines the capture metadata stored as JSON and the pending-capture row returned by the store.
 */
namespace Quaretia.Shared.Leads;

/// <summary>
/// The store's SQL reads the projection version, source message key and event type from this
/// object's serialized JSON.
/// </summary>
public sealed class LeadCaptureMetadata
{
    public int ProjectionVersion { get; set; }
    public LeadUploadItem Event { get; set; } = new();
    public string UserDisplayName { get; set; } = string.Empty;
    public string ActivityName { get; set; } = string.Empty;
    public string Keyword { get; set; } = string.Empty;
    public string SourceMessageKey { get; set; } = string.Empty;
    public string DisplayReason { get; set; } = string.Empty;
}

/// <summary>
/// One capture row as returned by the pending and repair listings.
/// </summary>
public sealed record LeadPendingCapture(
    string Receipt,
    string EncryptedObservation,
    LeadCaptureMetadata Metadata,
    string State,
    string Reason);
