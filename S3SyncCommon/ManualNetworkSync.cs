using Microsoft.Extensions.Logging;

namespace S3SyncCommon
{
    /// <summary>
    /// The dialog's local-to-network copy: each local file goes to the same relative path under the
    /// network folder.
    /// </summary>
    public class ManualNetworkSync
    {
        private readonly NetworkFolderSynchronizer _synchronizer;
        private readonly string _localFolder;
        private readonly string _networkFolder;
        private readonly ILogger<ManualNetworkSync> _logger;

        public ManualNetworkSync(NetworkFolderSynchronizer synchronizer, string localFolder, string networkFolder, ILogger<ManualNetworkSync> logger)
        {
            _synchronizer = synchronizer;
            _localFolder = localFolder;
            _networkFolder = networkFolder;
            _logger = logger;
        }

        /// <summary>
        /// The selected file, every file under the selected folder, or every file under the local
        /// folder when nothing is selected.
        /// </summary>
        public Task<List<string>> GetLocalFiles(string? selectedPath)
        {
            var root = string.IsNullOrEmpty(selectedPath) ? _localFolder : selectedPath;
            if (File.Exists(root))
            {
                return Task.FromResult(new List<string> { root });
            }
            if (!Directory.Exists(root))
            {
                _logger.LogWarning("Local path does not exist: {Path}", root);
                return Task.FromResult(new List<string>());
            }
            return Task.FromResult(Directory.GetFiles(root, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal).ToList());
        }

        /// <summary>
        /// Copies each listed file, reporting progress per file. Without overwrite, a network copy of
        /// the same size and time is left as it is. Files that still fail after the retries are reported
        /// by one IOException once the rest are done.
        /// </summary>
        public async Task SyncLocalToNetworkFromListAsync(List<string> localFiles, bool overwrite,
            IProgress<(int current, int total, string message)> progress, CancellationToken cancellationToken)
        {
            var failures = new List<string>();
            for (int i = 0; i < localFiles.Count; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var localPath = localFiles[i];
                var relativePath = Path.GetRelativePath(_localFolder, localPath);
                var networkPath = Path.Combine(_networkFolder, relativePath);
                try
                {
                    if (overwrite || !IsSameFile(localPath, networkPath))
                    {
                        await _synchronizer.CopyFileAsync(localPath, networkPath, cancellationToken);
                    }
                }
                catch (IOException ex)
                {
                    _logger.LogError(ex, "Failed to copy {LocalPath} to the network folder", localPath);
                    failures.Add(ex.Message);
                }
                progress.Report((i + 1, localFiles.Count, $"{i + 1} / {localFiles.Count} files copied - {relativePath}"));
            }
            if (failures.Count > 0)
            {
                throw new IOException($"{failures.Count} of {localFiles.Count} files were not copied. {string.Join(" ", failures)}");
            }
        }

        /// <summary>
        /// Copies a file just downloaded into the sync folder to its place under the network folder.
        /// </summary>
        public async Task CopyFileToNetwork(string localPath, string s3Key)
        {
            var networkPath = Path.Combine(_networkFolder, Path.GetRelativePath(_localFolder, localPath));
            await _synchronizer.CopyFileAsync(localPath, networkPath, CancellationToken.None);
            _logger.LogInformation("Copied {Key} to {NetworkPath}", s3Key, networkPath);
        }

        private static bool IsSameFile(string localPath, string networkPath)
        {
            var local = new FileInfo(localPath);
            var network = new FileInfo(networkPath);
            return network.Exists && network.Length == local.Length && network.LastWriteTimeUtc == local.LastWriteTimeUtc;
        }
    }
}
