/*
 * Runs a manual transfer over lists built elsewhere, where each FileToSync already carries its S3
 * key and its local path. Every public entry point creates one SafeSyncResult with NewResult,
 * hands it to UploadAsync or DownloadAsync, which both funnel into TransferAsync, and closes it
 * with Finish. Every file's outcome therefore lands in that one result. A bidirectional run
 * downloads first and then uploads into the same result. SyncFolder, MaxFileSizeMB and
 * SkipNonImageFiles are only stored here; no filtering by size or type happens in this class.
 */
using Microsoft.Extensions.Logging;
using S3SyncUI.Services;

namespace S3SyncCommon
{
    /// <summary>
    /// Transfers the files the dialog listed, additive only: nothing is deleted on either side. A file
    /// that fails goes into Errors and the rest go on; cancellation, through the token or thrown by a
    /// progress callback, ends the run and reaches the caller.
    /// </summary>
    public class SafeManualSync
    {
        private readonly ILogger<SafeManualSync> _logger;
        private readonly IS3Service _s3Service;
        /// <summary>
        /// Chooses the log level for each successful file: Information when true, Debug otherwise.
        /// Failures are always logged as errors.
        /// </summary>
        private readonly bool _verbose;

        public string SyncFolder { get; }
        public int MaxFileSizeMB { get; }
        public bool SkipNonImageFiles { get; }

        /// <param name="removePrefix">Not needed here: the listed files carry their keys and paths.</param>
        public SafeManualSync(ILogger<SafeManualSync> logger, IS3Service s3Service, string syncFolder, string removePrefix,
            int maxFileSizeMB, bool skipNonImageFiles, bool verbose = true)
        {
            _logger = logger;
            _s3Service = s3Service;
            SyncFolder = syncFolder;
            MaxFileSizeMB = maxFileSizeMB;
            SkipNonImageFiles = skipNonImageFiles;
            _verbose = verbose;
        }

        public async Task<SafeSyncResult> SyncLocalToS3FromListAsync(List<FileToSync> files, CancellationToken cancellationToken, Action<int, int> progress)
        {
            var result = NewResult(SyncDirection.LocalToS3, files.Count);
            await UploadAsync(files, result, cancellationToken, progress);
            // FilesProcessed counts successes only. So 10 listed files with 2 failures give "8 of
            // 10 files uploaded, 2 failed".
            return Finish(result, $"{result.FilesProcessed} of {files.Count} files uploaded");
        }

        public async Task<SafeSyncResult> SyncS3ToLocalFromListAsync(List<FileToSync> files, CancellationToken cancellationToken,
            Action<int, int> progress, Func<string, string, Task> onDownloaded)
        {
            var result = NewResult(SyncDirection.S3ToLocal, files.Count);
            await DownloadAsync(files, result, cancellationToken, progress, onDownloaded);
            return Finish(result, $"{result.FilesProcessed} of {files.Count} files downloaded");
        }

        public async Task<SafeSyncResult> SyncBidirectionalFromListsAsync(List<FileToSync> filesToDownload, List<FileToSync> filesToUpload,
            CancellationToken cancellationToken, Action<int, int> uploadProgress, Action<int, int> downloadProgress,
            Func<string, string, Task> onDownloaded)
        {
            // FilesToProcess is the sum of both lists. The message instead uses the per-list
            // counts that TransferAsync returns, because FilesProcessed mixes both directions.
            var result = NewResult(SyncDirection.Bidirectional, filesToDownload.Count + filesToUpload.Count);
            // All downloads finish before any upload starts. Cancellation during the downloads
            // means no upload is tried at all.
            var downloaded = await DownloadAsync(filesToDownload, result, cancellationToken, downloadProgress, onDownloaded);
            var uploaded = await UploadAsync(filesToUpload, result, cancellationToken, uploadProgress);
            return Finish(result, $"{downloaded} files downloaded, {uploaded} files uploaded");
        }

        private static SafeSyncResult NewResult(SyncDirection direction, int filesToProcess) => new SafeSyncResult
        {
            Direction = direction,
            StartTime = DateTime.UtcNow,
            IsAdditiveOnly = true,
            FilesToProcess = filesToProcess
        };

        private static SafeSyncResult Finish(SafeSyncResult result, string message)
        {
            result.EndTime = DateTime.UtcNow;
            // Success is false if even one file failed. An empty list gives Success true and, for
            // example, "0 of 0 files uploaded".
            result.Success = result.Errors.Count == 0;
            result.Message = result.Success ? message : $"{message}, {result.Errors.Count} failed";
            return result;
        }

        private Task<int> UploadAsync(List<FileToSync> files, SafeSyncResult result, CancellationToken cancellationToken, Action<int, int> progress)
        {
            return TransferAsync(files, result, cancellationToken, progress, "upload",
                file => _s3Service.PutObjectAsync(file.LocalPath, file.S3Key));
        }

        private Task<int> DownloadAsync(List<FileToSync> files, SafeSyncResult result, CancellationToken cancellationToken,
            Action<int, int> progress, Func<string, string, Task> onDownloaded)
        {
            // A download counts as done only once onDownloaded has also completed. If the callback
            // throws, the file is recorded as failed although it is already on disk.
            return TransferAsync(files, result, cancellationToken, progress, "download", async file =>
            {
                await _s3Service.DownloadFileAsync(file.S3Key, file.LocalPath);
                await onDownloaded(file.LocalPath, file.S3Key);
            });
        }

        private async Task<int> TransferAsync(List<FileToSync> files, SafeSyncResult result, CancellationToken cancellationToken,
            Action<int, int> progress, string verb, Func<FileToSync, Task> transfer)
        {
            int done = 0;
            // Reports (total, 0) before the first file and (total, i+1) after each file, failed or
            // not. The last call is therefore (total, total) unless the run is cancelled.
            progress(files.Count, 0);
            for (int i = 0; i < files.Count; i++)
            {
                // The token is checked only between files. Neither transfer call is given the
                // token, so a transfer that has started runs to its end.
                cancellationToken.ThrowIfCancellationRequested();
                var file = files[i];
                try
                {
                    await transfer(file);
                    done++;
                    // In a bidirectional run, result.FilesProcessed accumulates across both lists,
                    // while done counts only this list.
                    result.FilesProcessed++;
                    _logger.Log(_verbose ? LogLevel.Information : LogLevel.Debug, "{Verb} done: {Key}", verb, file.S3Key);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // OperationCanceledException is kept out of this catch. A cancellation thrown
                    // by a transfer or by onDownloaded therefore ends the whole run instead of
                    // being logged as one file's failure.
                    _logger.LogError(ex, "Failed to {Verb} {Key}", verb, file.S3Key);
                    result.Errors.Add($"Failed to {verb} {file.S3Key}: {ex.Message}");
                }
                progress(files.Count, i + 1);
            }
            return done;
        }
    }
}
