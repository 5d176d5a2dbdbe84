/*
 * Plans and then performs the download of S3 objects into the local sync folder, in two calls the
 * caller makes in order. PrepareSyncWithS3 lists the bucket and returns a SyncPreparationResult,
 * and ExecuteSync downloads its FilesToDownload. Preparation reads each candidate's metadata to
 * find its effective time and content type, and records that time on the FileToSync. ExecuteSync
 * stamps that time onto the local copy, so the next preparation sees the copy as up to date. The
 * logger is a static field shared by all calls. A single file's failure is collected into the
 * message, while cancellation ends either call.
 */
using System.Net.Http.Json;
using Amazon.S3.Model;
using Amazon.S3.Transfer;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace S3SyncCommon
{
    /// <summary>
    /// What a cloud-to-local run will fetch, worked out before anything is downloaded.
    /// </summary>
    public class SyncPreparationResult
    {
        public int TotalFilesToDownload => FilesToDownload.Count;
        /// <summary>
        /// Both totals are derived from the list on every read, so they always match
        /// FilesToDownload. Sizes are summed as decimal: 3 files of 1,048,576 bytes give 3 MB.
        /// </summary>
        public decimal TotalSizeInMB => FilesToDownload.Sum(f => (decimal)f.Size) / (1024 * 1024);
        /// <summary>
        /// Counters filled in by PrepareSyncWithS3. The skipped objects are not in the list or its
        /// totals.
        /// </summary>
        public int SkippedLargeFileCount { get; set; }
        public int SkippedNonImageFileCount { get; set; }
        public List<FileToSync> FilesToDownload { get; } = new List<FileToSync>();
    }

    /// <summary>
    /// The full cloud-to-local run of the main window: PrepareSyncWithS3 scans, ExecuteSync downloads.
    /// </summary>
    public static class Synchronizer
    {
        /// <summary>
        /// These are compared against the lowercased key extension, so ".JPG" matches, but ".tif"
        /// and ".svg" do not.
        /// </summary>
        private static readonly string[] ImageExtensions = { ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".tiff", ".webp" };
        /// <summary>
        /// A cloud time must be more than 2 seconds ahead of the local write time to count as
        /// newer.
        /// </summary>
        private static readonly TimeSpan Tolerance = TimeSpan.FromSeconds(2);
        /// <summary>
        /// Being static, ConfigureLogger affects every later call in the process. NullLogger
        /// discards all output until then.
        /// </summary>
        private static ILogger _logger = NullLogger.Instance;

        public static void ConfigureLogger(ILogger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Lists every object under prefix and keeps those to download: inside the sync folder once
        /// removePrefix is taken off the key, within the size limit (when above 0), images only when
        /// imageOnly, and newer in the cloud than the local copy (2-second tolerance) unless forceSync.
        /// </summary>
        public static async Task<SyncPreparationResult> PrepareSyncWithS3(SyncSetting setting, bool forceSync, string bucketName, string prefix,
            string removePrefix, TransferUtility transferUtility, int maxFileSizeMB, bool imageOnly, Action<int, int> progress,
            CancellationToken cancellationToken)
        {
            var s3Client = transferUtility.S3Client;
            var objects = new List<S3Object>();
            // Each page holds at most 1000 keys. The loop follows NextContinuationToken until none
            // is returned, so a bucket of 2,500 objects takes three requests.
            var request = new ListObjectsV2Request { BucketName = bucketName, Prefix = prefix, MaxKeys = 1000 };
            do
            {
                cancellationToken.ThrowIfCancellationRequested();
                var response = await s3Client.ListObjectsV2Async(request, cancellationToken);
                // Keys ending in "/" are folder placeholders and are dropped before anything is
                // counted.
                objects.AddRange(response.S3Objects.Where(o => !o.Key.EndsWith("/")));
                request.ContinuationToken = response.NextContinuationToken;
            } while (!string.IsNullOrEmpty(request.ContinuationToken));

            var result = new SyncPreparationResult();
            // Progress counts the listed objects, not the kept files. The listing phase reports no
            // progress.
            progress(objects.Count, 0);
            for (int i = 0; i < objects.Count; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var s3Object = objects[i];
                var localPath = GetLocalPath(setting.SyncFolder, s3Object.Key, removePrefix);
                if (localPath == null)
                {
                    _logger.LogWarning("Skipping {Key}: it resolves outside the sync folder", s3Object.Key);
                }
                else if (maxFileSizeMB > 0 && s3Object.Size > maxFileSizeMB * 1024L * 1024L)
                {
                    // The limit is computed in long arithmetic. With a limit of 50, an object of
                    // 52,428,801 bytes is skipped and one of exactly 52,428,800 is kept. A limit
                    // of 0 or less disables the check. Skipped objects cost no metadata request.
                    result.SkippedLargeFileCount++;
                }
                else
                {
                    // Costs one extra request for every object that passed the path and size
                    // tests.
                    var metadata = await s3Client.GetObjectMetadataAsync(bucketName, s3Object.Key, cancellationToken);
                    // The effective time comes from S3Service.ObjectTimeUtc, given the user
                    // metadata and LastModified. The same value drives the newer-than test and is
                    // later stamped on the downloaded file.
                    var objectTime = S3Service.ObjectTimeUtc(metadata.Metadata, s3Object.LastModified);
                    // The image test runs before the time test, so a non-image is counted as
                    // skipped even when forceSync is on.
                    if (imageOnly && !IsImageFile(s3Object.Key, metadata))
                    {
                        result.SkippedNonImageFileCount++;
                    }
                    else if (forceSync || IsNewerInCloud(objectTime, localPath))
                    {
                        result.FilesToDownload.Add(new FileToSync
                        {
                            S3Key = s3Object.Key,
                            LocalPath = localPath,
                            Size = s3Object.Size,
                            LastModified = objectTime
                        });
                    }
                }
                progress(objects.Count, i + 1);
            }
            _logger.LogInformation("Prepared sync: {Count} files ({SizeMB:F1} MB) to download, {Large} too large, {NonImage} not images",
                result.TotalFilesToDownload, result.TotalSizeInMB, result.SkippedLargeFileCount, result.SkippedNonImageFileCount);
            return result;
        }

        /// <summary>
        /// Downloads each prepared file within maxFileSizeMB, gives it the object's time, posts an audit
        /// record when auditDownload is on, and goes on past a failed file.
        /// </summary>
        public static async Task<(int downloadedCount, bool success, string message)> ExecuteSync(SyncPreparationResult prepared, SyncSetting setting,
            string bucketName, TransferUtility transferUtility, bool auditDownload, string auditUrl, HttpClient httpClient, int maxFileSizeMB,
            Action<int, int> progress, Func<string, string, Task>? onDownloaded, CancellationToken cancellationToken)
        {
            var files = prepared.FilesToDownload;
            var failures = new List<string>();
            int downloaded = 0;
            progress(files.Count, 0);
            for (int i = 0; i < files.Count; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var file = files[i];
                // The limit is checked again because the caller may pass a different maxFileSizeMB
                // from the one used in preparation. A file skipped here is neither counted as
                // downloaded nor listed as a failure.
                if (maxFileSizeMB > 0 && file.Size > maxFileSizeMB * 1024L * 1024L)
                {
                    _logger.LogInformation("Skipping {Key}: over the limit of {Limit} MB", file.S3Key, maxFileSizeMB);
                }
                else
                {
                    try
                    {
                        // Creates any missing folders along the path before the download.
                        Directory.CreateDirectory(Path.GetDirectoryName(file.LocalPath)!);
                        await transferUtility.DownloadAsync(new TransferUtilityDownloadRequest
                        {
                            BucketName = bucketName,
                            Key = file.S3Key,
                            FilePath = file.LocalPath
                        }, cancellationToken);
                        // Stamps the effective object time on the file, so the next
                        // PrepareSyncWithS3 finds the local copy within tolerance and skips it.
                        File.SetLastWriteTimeUtc(file.LocalPath, file.LastModified);
                        // The count rises before the callback and the audit run. A file whose
                        // callback throws is therefore counted as downloaded and also listed as a
                        // failure.
                        downloaded++;
                        if (onDownloaded != null)
                        {
                            await onDownloaded(file.LocalPath, file.S3Key);
                        }
                        if (auditDownload)
                        {
                            // Audit trouble goes into the same failures list and turns success
                            // false, but the file stays counted as downloaded.
                            await PostAuditAsync(httpClient, auditUrl, setting, file, failures, cancellationToken);
                        }
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        // Cancellation is kept out of this catch. It leaves ExecuteSync without
                        // returning a result, and the files already downloaded stay on disk.
                        _logger.LogError(ex, "Failed to download {Key}", file.S3Key);
                        failures.Add($"{file.S3Key} ({ex.Message})");
                    }
                }
                progress(files.Count, i + 1);
            }
            if (failures.Count == 0)
            {
                return (downloaded, true, $"{downloaded} files downloaded.");
            }
            // For example, 2 downloads and one failure give "2 files downloaded, 1 failed: key
            // (message)".
            return (downloaded, false, $"{downloaded} files downloaded, {failures.Count} failed: {string.Join("; ", failures)}");
        }

        private static async Task PostAuditAsync(HttpClient httpClient, string auditUrl, SyncSetting setting, FileToSync file,
            List<string> failures, CancellationToken cancellationToken)
        {
            // time is when the record is sent, in round-trip "o" format, not the object's own
            // time.
            var record = new
            {
                clientId = setting.ClientId,
                customerId = setting.CustomerId,
                key = file.S3Key,
                size = file.Size,
                time = DateTime.UtcNow.ToString("o")
            };
            try
            {
                using var response = await httpClient.PostAsJsonAsync(auditUrl, record, cancellationToken);
                // A non-success status becomes HttpRequestException and is recorded as a failure.
                // A timeout throws TaskCanceledException instead, which ExecuteSync does not
                // catch, so it ends the run.
                response.EnsureSuccessStatusCode();
            }
            catch (HttpRequestException ex)
            {
                _logger.LogError(ex, "Failed to send the audit record for {Key}", file.S3Key);
                failures.Add($"audit record for {file.S3Key} ({ex.Message})");
            }
        }

        /// <summary>
        /// The key with removePrefix taken off its start, under the sync folder; null when it would
        /// resolve outside it.
        /// </summary>
        private static string? GetLocalPath(string syncFolder, string key, string removePrefix)
        {
            // StartsWith here compares using the current culture. With removePrefix "photos/", the
            // key "photos/trip/a.jpg" becomes "trip/a.jpg". A key without the prefix is used
            // whole.
            var relative = !string.IsNullOrEmpty(removePrefix) && key.StartsWith(removePrefix) ? key.Substring(removePrefix.Length) : key;
            // Leading slashes are trimmed, because Path.Combine would otherwise treat the rest as
            // rooted and drop the base folder.
            relative = relative.TrimStart('/').Replace('/', Path.DirectorySeparatorChar);
            var baseFolder = Path.GetFullPath(syncFolder);
            // GetFullPath resolves ".." segments, so "../x" under C:\Sync becomes C:\x, which the
            // next check rejects.
            var fullPath = Path.GetFullPath(Path.Combine(baseFolder, relative));
            var inside = Path.GetRelativePath(baseFolder, fullPath);
            // A path is outside when its relative form climbs with ".." or is rooted, as on
            // another drive. A name like "..a" is still inside and passes. A key equal to
            // removePrefix resolves to the folder itself (".") and also passes.
            if (inside == ".." || inside.StartsWith(".." + Path.DirectorySeparatorChar) || Path.IsPathRooted(inside))
            {
                return null;
            }
            return fullPath;
        }

        private static bool IsNewerInCloud(DateTime objectTimeUtc, string localPath)
        {
            // A missing local file is always downloaded.
            if (!File.Exists(localPath))
            {
                return true;
            }
            var difference = objectTimeUtc - File.GetLastWriteTimeUtc(localPath);
            // For example, a cloud time 3 s older gives false, 1 s newer gives false, and 3 s
            // newer gives true.
            return difference.Duration() > Tolerance && difference > TimeSpan.Zero;
        }

        private static bool IsImageFile(string key, GetObjectMetadataResponse metadata)
        {
            if (ImageExtensions.Contains(Path.GetExtension(key).ToLowerInvariant()))
            {
                return true;
            }
            // Content type is consulted only when the extension is not in the list. The file
            // counts as an image if the Content-Type header or a stored "x-amz-meta-content-type"
            // value starts with "image/".
            var customType = metadata.Metadata.Keys.Contains("x-amz-meta-content-type") ? metadata.Metadata["x-amz-meta-content-type"] : null;
            return (metadata.Headers.ContentType ?? string.Empty).StartsWith("image/", StringComparison.OrdinalIgnoreCase)
                || (customType ?? string.Empty).StartsWith("image/", StringComparison.OrdinalIgnoreCase);
        }
    }
}
