/*
 * Writes text to a uniquely named temporary file beside the destination, then moves it over the
 * destination, so the target is replaced in one move rather than written piecemeal.
 */
namespace AldeVik.Core.Storage;

public static class AtomicFileCache
{
    public static async Task WriteAllTextAsync(string destinationPath, string content, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationPath);
        ArgumentNullException.ThrowIfNull(content);

        var fullPath = Path.GetFullPath(destinationPath);
        var directory = Path.GetDirectoryName(fullPath)
            ?? throw new InvalidOperationException("Destination path has no directory.");
        Directory.CreateDirectory(directory);

        // Using the same directory keeps the temporary file on the target's volume, and the GUID
        // keeps concurrent writers from sharing a temporary name.
        var temporaryPath = Path.Combine(directory, $".{Path.GetFileName(fullPath)}.{Guid.NewGuid():N}.tmp");
        try
        {
            await File.WriteAllTextAsync(temporaryPath, content, cancellationToken);
            File.Move(temporaryPath, fullPath, true);
        }
        finally
        {
            // This matters after a failed write or a cancellation; a successful move leaves no
            // temporary file behind.
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }
}
