/*
 * Immutable settings for a script cache update: the required manifest address, expected
 * environment and cache folder, plus a flag for unsigned manifests and download concurrency and
 * retry defaults.
 */
namespace AldeVik.Core.Distribution;

public sealed record ScriptCacheUpdateOptions
{
    public required Uri ManifestUri { get; init; }
    public required string ExpectedEnvironment { get; init; }
    public required string CacheDirectory { get; init; }
    public bool AllowUnsignedManifest { get; init; }
    public int MaxConcurrentDownloads { get; init; } = 6;
    public int MaxDownloadAttempts { get; init; } = 3;
    public TimeSpan DownloadRetryDelay { get; init; } = TimeSpan.FromMilliseconds(250);
}
