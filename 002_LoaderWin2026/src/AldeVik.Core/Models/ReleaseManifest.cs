/*
 * Records describing a release manifest: environment, version, generation time and artifacts, each
 * with a download location, byte count and SHA-256 digests of its encrypted and decrypted content.
 */
namespace AldeVik.Core.Models;

public sealed record ReleaseManifest
{
    public int SchemaVersion { get; init; } = 1;
    public required string Environment { get; init; }
    public required string Version { get; init; }
    public required DateTimeOffset GeneratedAtUtc { get; init; }
    public required IReadOnlyList<ManifestArtifact> Artifacts { get; init; }
    /// <summary>
    /// Key id, algorithm and signature are all nullable, so a manifest without signing data can
    /// still be represented.
    /// </summary>
    public string? KeyId { get; init; }
    public string? SignatureAlgorithm { get; init; }
    public string? Signature { get; init; }
}

public sealed record ManifestArtifact
{
    public required string Name { get; init; }
    public required string Url { get; init; }
    public required string CiphertextSha256 { get; init; }
    public required string PlaintextSha256 { get; init; }
    public required long CiphertextBytes { get; init; }
}
