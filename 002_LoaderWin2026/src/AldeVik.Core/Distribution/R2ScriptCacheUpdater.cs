using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text.Encodings.Web;
using System.Text.Json;
using AldeVik.Core.Integrity;
using AldeVik.Core.Models;

namespace AldeVik.Core.Distribution;

public sealed record ScriptCacheUpdateResult(
    string ReleaseId,
    int ArtifactCount,
    bool Updated,
    string CacheDirectory,
    string? LastKnownGoodDirectory);

/// <summary>
/// Downloads and verifies a release before atomically replacing the local cache.
/// </summary>
public sealed class R2ScriptCacheUpdater
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _httpClient;

    public R2ScriptCacheUpdater(HttpClient httpClient)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
    }

    public async Task<ScriptCacheUpdateResult> UpdateAsync(
        ScriptCacheUpdateOptions options,
        CancellationToken cancellationToken = default)
    {
        ValidateOptions(options);
        Uri manifestRequestUri = AddCacheKey(
            options.ManifestUri,
            "check",
            DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                .ToString(CultureInfo.InvariantCulture));
        byte[] manifestBytes = await DownloadBytesAsync(
            manifestRequestUri,
            options,
            cancellationToken);
        ReleaseManifest manifest = DeserializeManifest(manifestBytes, options);
        ValidateManifest(manifest, options);

        string cacheDirectory = Path.GetFullPath(options.CacheDirectory);
        string? parentDirectory = Path.GetDirectoryName(cacheDirectory);
        if (parentDirectory is null)
        {
            throw new InvalidOperationException("Script cache directory has no parent.");
        }

        Directory.CreateDirectory(parentDirectory);
        if (await IsCurrentCacheValidAsync(cacheDirectory, manifest, cancellationToken))
        {
            string lastKnownGoodPath = GetLastKnownGoodDirectory(cacheDirectory);
            return new ScriptCacheUpdateResult(
                manifest.Version,
                manifest.Artifacts.Count,
                false,
                cacheDirectory,
                Directory.Exists(lastKnownGoodPath) ? lastKnownGoodPath : null);
        }

        string stagingDirectory = Path.Combine(
            parentDirectory,
            $".{Path.GetFileName(cacheDirectory)}.download-{Guid.NewGuid():N}");
        Directory.CreateDirectory(stagingDirectory);

        try
        {
            ParallelOptions downloadOptions = new()
            {
                CancellationToken = cancellationToken,
                MaxDegreeOfParallelism = options.MaxConcurrentDownloads,
            };
            await Parallel.ForEachAsync(
                manifest.Artifacts,
                downloadOptions,
                async (artifact, token) =>
                {
                    Uri artifactUri = AddCacheKey(
                        new Uri(options.ManifestUri, artifact.Url),
                        "release",
                        manifest.Version);
                    byte[]? ciphertextBytes = await ReadCachedArtifactAsync(
                        cacheDirectory,
                        artifact,
                        token);
                    ciphertextBytes ??= await ReadCachedArtifactAsync(
                        GetLastKnownGoodDirectory(cacheDirectory),
                        artifact,
                        token);
                    ciphertextBytes ??= await DownloadBytesAsync(artifactUri, options, token);
                    ValidateArtifact(ciphertextBytes, artifact);
                    await File.WriteAllBytesAsync(
                        Path.Combine(stagingDirectory, artifact.Url),
                        ciphertextBytes,
                        token);
                });

            await File.WriteAllBytesAsync(
                Path.Combine(stagingDirectory, "manifest.json"),
                manifestBytes,
                cancellationToken);

            string? lastKnownGoodDirectory = SwapCacheDirectory(stagingDirectory, cacheDirectory);
            return new ScriptCacheUpdateResult(
                manifest.Version,
                manifest.Artifacts.Count,
                true,
                cacheDirectory,
                lastKnownGoodDirectory);
        }
        finally
        {
            if (Directory.Exists(stagingDirectory))
            {
                Directory.Delete(stagingDirectory, recursive: true);
            }
        }
    }

    private async Task<byte[]> DownloadBytesAsync(
        Uri uri,
        ScriptCacheUpdateOptions options,
        CancellationToken cancellationToken)
    {
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                using HttpRequestMessage request = new(HttpMethod.Get, uri);
                request.Version = HttpVersion.Version11;
                request.VersionPolicy = HttpVersionPolicy.RequestVersionOrHigher;
                request.Headers.Accept.ParseAdd("application/json, application/octet-stream");
                request.Headers.AcceptEncoding.Clear();
                request.Headers.AcceptEncoding.Add(new StringWithQualityHeaderValue("identity"));
                request.Headers.CacheControl = new CacheControlHeaderValue
                {
                    NoStore = true,
                    NoCache = true,
                    MaxAge = TimeSpan.Zero,
                    MustRevalidate = true,
                };

                using HttpResponseMessage response = await _httpClient.SendAsync(
                    request,
                    HttpCompletionOption.ResponseHeadersRead,
                    cancellationToken);
                if (response.IsSuccessStatusCode)
                {
                    return await response.Content.ReadAsByteArrayAsync(cancellationToken);
                }

                if (!IsTransient(response.StatusCode) || attempt >= options.MaxDownloadAttempts)
                {
                    throw new HttpRequestException(
                        $"Script download failed with {(int)response.StatusCode}.",
                        null,
                        response.StatusCode);
                }
            }
            catch (HttpRequestException exception) when (
                exception.StatusCode is null && attempt < options.MaxDownloadAttempts)
            {
                // Retry only transport failures and transient server responses.
            }

            await Task.Delay(options.DownloadRetryDelay, cancellationToken);
        }
    }

    private static bool IsTransient(HttpStatusCode status)
    {
        return status is HttpStatusCode.RequestTimeout
            or HttpStatusCode.TooManyRequests
            || (int)status >= 500;
    }

    private static async Task<byte[]?> ReadCachedArtifactAsync(
        string directory,
        ManifestArtifact artifact,
        CancellationToken cancellationToken)
    {
        string path = Path.Combine(directory, artifact.Url);
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            byte[] ciphertextBytes = await File.ReadAllBytesAsync(path, cancellationToken);
            ValidateArtifact(ciphertextBytes, artifact);
            return ciphertextBytes;
        }
        catch (Exception exception) when (
            exception is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static ReleaseManifest DeserializeManifest(
        byte[] manifestBytes,
        ScriptCacheUpdateOptions options)
    {
        try
        {
            return JsonSerializer.Deserialize<ReleaseManifest>(manifestBytes, JsonOptions)
                ?? throw new InvalidDataException("R2 script manifest is empty.");
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException(
                $"R2 script manifest is invalid: {options.ManifestUri}",
                exception);
        }
    }

    private static void ValidateOptions(ScriptCacheUpdateOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        if (!options.ManifestUri.IsAbsoluteUri
            || options.ManifestUri.Scheme != Uri.UriSchemeHttps)
        {
            throw new ArgumentException(
                "Script manifest URI must be an absolute HTTPS URI.",
                nameof(options));
        }
        if (string.IsNullOrWhiteSpace(options.ExpectedEnvironment))
        {
            throw new ArgumentException(
                "Expected script environment cannot be empty.",
                nameof(options));
        }
        if (string.IsNullOrWhiteSpace(options.CacheDirectory))
        {
            throw new ArgumentException(
                "Script cache directory cannot be empty.",
                nameof(options));
        }
        if (options.MaxConcurrentDownloads is < 1 or > 16)
        {
            throw new ArgumentOutOfRangeException(
                nameof(options),
                "Concurrent script downloads must be between 1 and 16.");
        }
        if (options.MaxDownloadAttempts is < 1 or > 5)
        {
            throw new ArgumentOutOfRangeException(
                nameof(options),
                "Download attempts must be between 1 and 5.");
        }
        if (options.DownloadRetryDelay < TimeSpan.Zero
            || options.DownloadRetryDelay > TimeSpan.FromSeconds(5))
        {
            throw new ArgumentOutOfRangeException(
                nameof(options),
                "Download retry delay must be between zero and five seconds.");
        }
    }

    private static void ValidateManifest(
        ReleaseManifest manifest,
        ScriptCacheUpdateOptions options)
    {
        if (manifest.SchemaVersion != 1)
        {
            throw new InvalidDataException(
                $"Unsupported script manifest schema: {manifest.SchemaVersion}.");
        }
        if (!string.Equals(
            manifest.Environment,
            options.ExpectedEnvironment,
            StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(
                $"Expected {options.ExpectedEnvironment} script manifest, received {manifest.Environment}.");
        }
        if (string.IsNullOrWhiteSpace(manifest.Version) || manifest.Artifacts.Count == 0)
        {
            throw new InvalidDataException(
                "Script manifest release ID or artifact list is empty.");
        }
        if (!options.AllowUnsignedManifest)
        {
            throw new InvalidDataException(
                "Signed manifest verification is required but has not been configured for this client.");
        }

        EnsureUnique(manifest.Artifacts.Select(static item => item.Name), "artifact name");
        EnsureUnique(manifest.Artifacts.Select(static item => item.Url), "artifact URL");
        foreach (ManifestArtifact artifact in manifest.Artifacts)
        {
            if (string.IsNullOrWhiteSpace(artifact.Name))
            {
                throw new InvalidDataException(
                    "Script manifest contains an empty artifact name.");
            }
            if (string.IsNullOrWhiteSpace(artifact.Url)
                || !string.Equals(
                    Path.GetFileName(artifact.Url),
                    artifact.Url,
                    StringComparison.Ordinal)
                || !artifact.Url.EndsWith(".script", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Unsafe script artifact URL: " + artifact.Url);
            }
            if (artifact.CiphertextBytes <= 0
                || !IsSha256(artifact.CiphertextSha256)
                || !IsSha256(artifact.PlaintextSha256))
            {
                throw new InvalidDataException(
                    "Invalid hash or length metadata for " + artifact.Name + ".");
            }
        }
    }

    private static async Task<bool> IsCurrentCacheValidAsync(
        string cacheDirectory,
        ReleaseManifest remoteManifest,
        CancellationToken cancellationToken)
    {
        string manifestPath = Path.Combine(cacheDirectory, "manifest.json");
        if (!File.Exists(manifestPath))
        {
            return false;
        }

        try
        {
            await using FileStream stream = File.OpenRead(manifestPath);
            ReleaseManifest? cachedManifest = await JsonSerializer.DeserializeAsync<ReleaseManifest>(
                stream,
                JsonOptions,
                cancellationToken);
            if (cachedManifest is null || !string.Equals(
                cachedManifest.Version,
                remoteManifest.Version,
                StringComparison.Ordinal))
            {
                return false;
            }
            foreach (ManifestArtifact artifact in remoteManifest.Artifacts)
            {
                string artifactPath = Path.Combine(cacheDirectory, artifact.Url);
                if (!File.Exists(artifactPath))
                {
                    return false;
                }
                byte[] ciphertextBytes = await File.ReadAllBytesAsync(
                    artifactPath,
                    cancellationToken);
                ValidateArtifact(ciphertextBytes, artifact);
            }
            return true;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            return false;
        }
    }

    private static void ValidateArtifact(byte[] ciphertextBytes, ManifestArtifact artifact)
    {
        if (ciphertextBytes.Length != artifact.CiphertextBytes)
        {
            throw new InvalidDataException(
                $"Ciphertext length mismatch for {artifact.Name}: expected {artifact.CiphertextBytes}, received {ciphertextBytes.LongLength}.");
        }
        if (!string.Equals(
            Sha256Hasher.ComputeHex(ciphertextBytes),
            artifact.CiphertextSha256,
            StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(
                "Ciphertext SHA-256 mismatch for " + artifact.Name + ".");
        }

        string ciphertext = System.Text.Encoding.UTF8.GetString(ciphertextBytes);
        string plaintext;
        try
        {
            plaintext = Cryptography.LegacyDesCipher.DecryptFromBase64(ciphertext);
        }
        catch (Exception exception) when (
            exception is FormatException or System.Security.Cryptography.CryptographicException)
        {
            throw new InvalidDataException(
                "Legacy DES validation failed for " + artifact.Name + ".",
                exception);
        }

        if (!string.Equals(
            Sha256Hasher.ComputeHex(plaintext),
            artifact.PlaintextSha256,
            StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(
                "Plaintext SHA-256 mismatch for " + artifact.Name + ".");
        }
    }

    private static string? SwapCacheDirectory(string stagingDirectory, string cacheDirectory)
    {
        if (!Directory.Exists(cacheDirectory))
        {
            Directory.Move(stagingDirectory, cacheDirectory);
            return null;
        }

        string lastKnownGoodDirectory = GetLastKnownGoodDirectory(cacheDirectory);
        string backupDirectory = $"{lastKnownGoodDirectory}.previous-{Guid.NewGuid():N}";
        bool previousOfficialMovedAside = false;
        bool currentMovedAside = false;

        try
        {
            if (Directory.Exists(lastKnownGoodDirectory))
            {
                Directory.Move(lastKnownGoodDirectory, backupDirectory);
                previousOfficialMovedAside = true;
            }

            Directory.Move(cacheDirectory, lastKnownGoodDirectory);
            currentMovedAside = true;
            Directory.Move(stagingDirectory, cacheDirectory);
            if (previousOfficialMovedAside && Directory.Exists(backupDirectory))
            {
                Directory.Delete(backupDirectory, recursive: true);
            }

            return lastKnownGoodDirectory;
        }
        catch
        {
            if (currentMovedAside
                && !Directory.Exists(cacheDirectory)
                && Directory.Exists(lastKnownGoodDirectory))
            {
                Directory.Move(lastKnownGoodDirectory, cacheDirectory);
            }
            if (previousOfficialMovedAside && Directory.Exists(backupDirectory))
            {
                if (Directory.Exists(lastKnownGoodDirectory))
                {
                    Directory.Delete(lastKnownGoodDirectory, recursive: true);
                }
                Directory.Move(backupDirectory, lastKnownGoodDirectory);
            }
            throw;
        }
    }

    private static string GetLastKnownGoodDirectory(string cacheDirectory)
    {
        return cacheDirectory + ".last-known-good";
    }

    private static Uri AddCacheKey(Uri uri, string name, string value)
    {
        UriBuilder builder = new(uri);
        string segment = Uri.EscapeDataString(name) + "=" + Uri.EscapeDataString(value);
        builder.Query = string.IsNullOrWhiteSpace(builder.Query)
            ? segment
            : builder.Query.TrimStart('?') + "&" + segment;
        return builder.Uri;
    }

    private static void EnsureUnique(IEnumerable<string> values, string description)
    {
        string[] duplicates = values
            .GroupBy(static value => value, StringComparer.OrdinalIgnoreCase)
            .Where(static group => group.Count() > 1)
            .Select(static group => group.Key)
            .ToArray();
        if (duplicates.Length > 0)
        {
            throw new InvalidDataException(
                "Duplicate " + description + ": " + string.Join(", ", duplicates));
        }
    }

    private static bool IsSha256(string value)
    {
        return value.Length == 64 && value.All(Uri.IsHexDigit);
    }
}
