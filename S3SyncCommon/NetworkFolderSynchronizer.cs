/*
 * Copies one file into the network folder with a bounded retry loop whose settings are read from
 * the shared NetworkSyncConfig on every call. Each try creates the destination folder, overwrites
 * any existing file and copies over the source's last-write time, so both copies then carry the
 * same timestamp. Only IO and access errors are retried. Any other exception, and cancellation,
 * leave at once.
 */
using Microsoft.Extensions.Logging;

namespace S3SyncCommon
{
    /// <summary>
    /// Copies files into the network folder, retrying a failed copy as the config says.
    /// </summary>
    public class NetworkFolderSynchronizer
    {
        private readonly NetworkSyncConfig _config;
        private readonly ILogger<NetworkFolderSynchronizer> _logger;

        public NetworkFolderSynchronizer(NetworkSyncConfig config, ILogger<NetworkFolderSynchronizer> logger)
        {
            _config = config;
            _logger = logger;
        }

        /// <summary>
        /// Copies source to destination, creating its folder. A copy that still fails after the
        /// configured retries throws IOException.
        /// </summary>
        public async Task CopyFileAsync(string sourcePath, string destinationPath, CancellationToken cancellationToken)
        {
            // This is the total number of tries, not of retries. With EnableRetry on and
            // RetryAttempts 3 it is 4. A negative RetryAttempts counts as 0, so there is always at
            // least one try. With EnableRetry off, RetryAttempts is ignored.
            int attempts = _config.EnableRetry ? 1 + Math.Max(0, _config.RetryAttempts) : 1;
            for (int attempt = 1; ; attempt++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);
                    File.Copy(sourcePath, destinationPath, true);
                    File.SetLastWriteTimeUtc(destinationPath, File.GetLastWriteTimeUtc(sourcePath));
                    return;
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    _logger.LogWarning(ex, "Copy of {Source} to {Destination} failed (attempt {Attempt} of {Attempts})", sourcePath, destinationPath, attempt, attempts);
                    if (attempt >= attempts)
                    {
                        throw new IOException($"Could not copy {sourcePath} to {destinationPath} after {attempts} attempts: {ex.Message}", ex);
                    }
                }
                // This is reached only after a caught failure that was not the last try.
                // Cancelling the token ends the wait by throwing instead of retrying.
                await Task.Delay(TimeSpan.FromSeconds(_config.RetryDelaySeconds), cancellationToken);
            }
        }
    }
}
