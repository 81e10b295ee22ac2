/*
 * Immutable description of one built script artifact: its name and file name, SHA-256 digests and
 * sizes of its forms, and its required and missing contracts.
 */
namespace AldeVik.Core.Models;

public sealed record ScriptArtifactRecord
{
    public required string Name { get; init; }
    public required string FileName { get; init; }
    public required string SourceSha256 { get; init; }
    public required string PlaintextSha256 { get; init; }
    public required string CiphertextSha256 { get; init; }
    public required long PlaintextBytes { get; init; }
    public required long CiphertextBytes { get; init; }
    public required IReadOnlyList<string> RequiredContracts { get; init; }
    public required IReadOnlyList<string> MissingContracts { get; init; }
}
