using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Extensions.Logging;
using S3SyncCommon;

namespace S3SyncUI;

public partial class SyncOptionsDialog : Window
{
    /// <summary>
    /// Uploads the selected local file or folder. Nothing is deleted on either side, and a file is
    /// queued only when ShouldUploadFile says so, with options.ForceSync passed through. A failed
    /// single upload is logged and skipped, so FilesProcessed counts successful uploads only.
    /// </summary>
    private async Task<SafeSyncResult> SyncSelectedLocalItemAsync(SafeManualSync safeSync, SyncOptions options, CancellationToken cancellationToken)
    {
        _logger.LogInformation("Starting sync for selected local item: " + options.SelectedLocalPath);

        var result = new SafeSyncResult
        {
            Direction = S3SyncCommon.SyncDirection.LocalToS3,
            StartTime = DateTime.UtcNow,
            IsAdditiveOnly = true // Always ensure additive-only behavior
        };

        int uploadedCount = 0;
        try
        {
            // Get files to upload from the selected local item
            var localFiles = await GetLocalFilesFromSelectedItemAsync(options.SelectedLocalPath);
            _logger.LogInformation($"Found {localFiles.Count} files in selected local item: {options.SelectedLocalPath}");

            // Get corresponding S3 files for comparison
            List<S3FileInfo> s3Files;
            // File.Exists is false for a folder and also for a path that no longer exists, so a
            // vanished selection takes the folder branch.
            if (File.Exists(options.SelectedLocalPath))
            {
                // Selected local item is a file - get corresponding S3 file
                s3Files = await GetS3FilesForLocalFiles(localFiles, cancellationToken);
                _logger.LogInformation($"Found {s3Files.Count} corresponding S3 files for selected local files");
            }
            else
            {
                // Selected local item is a folder - get S3 files for that folder
                s3Files = await GetS3FilesForSelectedFolderAsync(options.SelectedLocalPath, cancellationToken);
                _logger.LogInformation($"Found {s3Files.Count} S3 files in selected folder");
            }

            // Build upload list
            var filesToUpload = new List<FileToSync>();
            _logger.LogInformation($"📋 Starting file evaluation for {localFiles.Count} local files");
            _logger.LogInformation($"🔧 Force sync: {options.ForceSync}");
            _logger.LogInformation($"📁 S3 files count: {s3Files.Count}");

            foreach (var localFile in localFiles)
            {
                // Cancellation is checked per file so a large folder can be stopped before any
                // upload starts. The OperationCanceledException is caught below and leaves
                // FilesProcessed at 0.
                cancellationToken.ThrowIfCancellationRequested();

                var s3Key = GetS3Key(localFile);

                var shouldUpload = ShouldUploadFile(localFile, s3Key, s3Files, options.ForceSync);

                if (shouldUpload)
                {
                    // Size and time are read at queue time, so a file changed between evaluation
                    // and upload carries the earlier values.
                    var fileInfo = new FileInfo(localFile);
                    filesToUpload.Add(new FileToSync
                    {
                        S3Key = s3Key,
                        LocalPath = localFile,
                        Size = fileInfo.Length,
                        LastModified = fileInfo.LastWriteTimeUtc
                    });
                }
            }

            // Execute uploads with progress tracking
            for (int i = 0; i < filesToUpload.Count; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var file = filesToUpload[i];

                // Update progress on UI thread
                Dispatcher.Invoke(() =>
                {
                    // This runs only when filesToUpload is non-empty, so the division never has a
                    // zero count.
                    ProgressBar.Value = ((double)(i + 1) / filesToUpload.Count) * 100;
                    ProgressTextBlock.Text = $"{i + 1} / {filesToUpload.Count} files uploaded";
                });

                // A per-file catch keeps one bad file from ending the batch. Its error goes into
                // result.Errors, so the run does not report success.
                try
                {
                    await _s3Service.PutObjectAsync(file.LocalPath, file.S3Key);
                    uploadedCount++;
                    _logger.LogInformation("✅ Uploaded: " + file.S3Key);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "❌ Failed to upload: " + file.S3Key);
                    result.Errors.Add($"Failed to upload {file.S3Key}: {ex.Message}");
                    // Continue with other files
                }
            }

            result.FilesProcessed = uploadedCount; // Only count successfully uploaded files
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("Upload cancelled by user");
            // Uploads that already finished before cancellation are still counted.
            result.FilesProcessed = uploadedCount;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during selected local item sync");
            result.FilesProcessed = 0;
            result.Errors.Add(ex.Message);
        }
        finally
        {
            result.EndTime = DateTime.UtcNow;
        }

        // Success depends only on result.Errors, which failed uploads and a caught exception add
        // to, so it is true even after a cancel.
        result.Success = result.Errors.Count == 0;
        result.Message = $"Selected local item sync completed: {result.FilesProcessed} files uploaded";

        return result;
    }

    private async Task<List<S3FileInfo>> GetS3FilesFromSelectedItemAsync(string selectedCloudPath, CancellationToken cancellationToken)
    {
        // Convert cloud path to S3 prefix
        return await GetS3FilesForPath(selectedCloudPath, cancellationToken);
    }

    /// <summary>
    /// Works out what a cloud-to-local sync would download, without downloading anything. Any
    /// exception is logged and an empty or partly filled counts object is returned instead of being
    /// thrown.
    /// </summary>
    private async Task<S3ToLocalFileCounts> GetS3ToLocalFileCounts(SyncOptions options, int effectiveMaxFileSize, bool effectiveImageOnly, CancellationToken cancellationToken)
    {
        var counts = new S3ToLocalFileCounts();

        try
        {
            // Get S3 files for the selected cloud item, or all S3 files when nothing is selected
            List<S3FileInfo> s3Files;
            // An empty or null SelectedCloudPath means the whole bucket is compared against the
            // whole local sync folder.
            if (!string.IsNullOrEmpty(options.SelectedCloudPath))
            {
                s3Files = await GetS3FilesFromSelectedItemAsync(options.SelectedCloudPath, cancellationToken);
                _logger.LogInformation($"Found {s3Files.Count} S3 files in selected item: {options.SelectedCloudPath}");
            }
            else
            {
                s3Files = await GetS3FilesForPath(string.Empty, cancellationToken);
                _logger.LogInformation($"Found {s3Files.Count} S3 files");
            }

            // Get local files for the selected cloud item
            List<string> localFiles;
            if (!string.IsNullOrEmpty(options.SelectedCloudPath))
            {
                // Only get local files that correspond to the selected cloud item
                localFiles = await GetLocalFilesForSelectedCloudItemAsync(options.SelectedCloudPath);
                _logger.LogInformation($"Found {localFiles.Count} corresponding local files");
            }
            else
            {
                // Get all local files for comparison
                localFiles = await GetAllLocalFilesAsync();
                _logger.LogInformation($"Found {localFiles.Count} local files");
            }

            // Build download list
            var filesToDownload = new List<FileToSync>();
            int skippedLarge = 0;
            int skippedNonImage = 0;

            _logger.LogInformation($"📋 Starting file evaluation for {s3Files.Count} S3 files during calculation phase");
            _logger.LogInformation($"🔧 Force sync: {options.ForceSync}");
            _logger.LogInformation($"📁 Local files count: {localFiles.Count}");

            foreach (var s3File in s3Files)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var localPath = GetLocalPath(s3File.Key);
                // IncludeLargeFiles passes 0 as the size limit, and the last argument is true when
                // non-image files are to be excluded. The effectiveMaxFileSize and
                // effectiveImageOnly parameters are not used here.
                var shouldDownload = ShouldDownloadFile(s3File, localPath, localFiles, options.ForceSync, options.IncludeLargeFiles ? 0 : _maxFileSize, !options.IncludeNonImageFiles);

                if (shouldDownload)
                {
                    filesToDownload.Add(new FileToSync
                    {
                        S3Key = s3File.Key,
                        LocalPath = localPath,
                        Size = s3File.Size,
                        LastModified = s3File.LastModified
                    });
                }
                else if (!options.IncludeLargeFiles && _maxFileSize > 0 && s3File.Size > _maxFileSize * 1024L * 1024L)
                    skippedLarge++;
                else if (!options.IncludeNonImageFiles && !IsImageFile(s3File))
                    skippedNonImage++;
            }

            counts.FilesToDownload = filesToDownload.Count;
            // Sizes are summed in MB as decimal, so 3 files of 1,048,576 bytes each give 3.0.
            counts.TotalSizeMB = filesToDownload.Sum(f => (decimal)f.Size / (1024 * 1024));
            counts.SkippedLargeFiles = skippedLarge;
            counts.SkippedNonImageFiles = skippedNonImage;
            counts.FilesToDownloadList = filesToDownload;

            _logger.LogInformation($"📊 CALCULATION PHASE SUMMARY:");
            _logger.LogInformation($"   📁 Total S3 files found: {s3Files.Count}");
            _logger.LogInformation($"   ✅ Files to download: {counts.FilesToDownload}");
            _logger.LogInformation($"   ❌ Files to skip: {s3Files.Count - counts.FilesToDownload}");
            // When s3Files is empty this is 0 * 100.0 / 0, which is NaN in double arithmetic, so
            // it is logged rather than thrown.
            _logger.LogInformation($"   📈 Download rate: {(counts.FilesToDownload * 100.0 / s3Files.Count):F1}%");
            _logger.LogInformation($"   📦 Total size: {counts.TotalSizeMB:F1} MB");
            _logger.LogInformation($"   🚫 Large files skipped: {counts.SkippedLargeFiles}");
            _logger.LogInformation($"   🚫 Non-image files skipped: {counts.SkippedNonImageFiles}");

            _logger.LogInformation($"S3-to-Local preparation: {counts.FilesToDownload} files to download, {counts.TotalSizeMB:F1} MB, {counts.SkippedLargeFiles} large files skipped, {counts.SkippedNonImageFiles} non-image files skipped");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during S3-to-Local file counting");
        }

        return counts;
    }

    /// <summary>
    /// Runs a download of the selected cloud item first, then an upload of the matching local path.
    /// Errors from both halves are merged into result.Errors.
    /// </summary>
    private async Task<SafeSyncResult> PerformBidirectionalSyncForCloudSelection(SafeManualSync safeSync, SyncOptions options, CancellationToken cancellationToken)
    {
        var result = new SafeSyncResult
        {
            StartTime = DateTime.UtcNow,
            IsAdditiveOnly = true // Always ensure additive-only behavior
        };

        try
        {
            // The file lists read here are only counted for the log. Each half queries S3 and the
            // disk again.
            _logger.LogInformation("Starting TRUE bidirectional sync for selected cloud item: " + options.SelectedCloudPath);

            // Get files from S3 and local
            var s3Files = await GetS3FilesFromSelectedItemAsync(options.SelectedCloudPath, cancellationToken);
            var localFiles = await GetLocalFilesForSelectedCloudItemAsync(options.SelectedCloudPath);

            _logger.LogInformation($"Found {s3Files.Count} S3 files and {localFiles.Count} local files for bidirectional sync");

            int totalFilesProcessed = 0;

            // Download files from cloud that don't exist locally
            _logger.LogInformation("Phase 1: Downloading files from cloud to local...");
            // Downloading first means files just written locally are then seen by the upload pass.
            // Whether they are uploaded back is up to ShouldUploadFile.
            var downloadResult = await SyncSelectedCloudItemAsync(safeSync, options, cancellationToken);
            totalFilesProcessed += downloadResult.FilesProcessed;
            result.Errors.AddRange(downloadResult.Errors);

            // Upload files from local that don't exist in cloud
            _logger.LogInformation("Phase 2: Uploading files from local to cloud...");

            // Convert cloud path to local path for upload
            string localPathForUpload;
            // A trailing slash marks a folder prefix. Only that folder is uploaded; if it does not
            // exist locally, there is nothing to upload.
            if (options.SelectedCloudPath.EndsWith("/"))
            {
                // It's a folder - convert to local folder path
                localPathForUpload = GetLocalPath(options.SelectedCloudPath.TrimEnd('/'));
            }
            else
            {
                // It's a file - convert to local file path
                localPathForUpload = GetLocalPath(options.SelectedCloudPath);
            }

            // Create sync options for local-to-cloud sync
            var uploadOptions = new SyncOptions
            {
                SyncDirection = options.SyncDirection,
                ForceSync = options.ForceSync,
                SelectedLocalPath = localPathForUpload,
                SelectedCloudPath = null // Important: clear this for upload
            };

            var uploadResult = await SyncSelectedLocalItemAsync(safeSync, uploadOptions, cancellationToken);
            totalFilesProcessed += uploadResult.FilesProcessed;
            result.Errors.AddRange(uploadResult.Errors);

            result.FilesProcessed = totalFilesProcessed;
            result.Success = result.Errors.Count == 0;
            result.Message = $"Bidirectional sync completed: {totalFilesProcessed} files processed ({downloadResult.FilesProcessed} downloaded, {uploadResult.FilesProcessed} uploaded)";
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("Bidirectional sync was cancelled");
            result.Success = false;
            result.Message = "Sync was cancelled by user";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during bidirectional sync");
            result.Success = false;
            result.Message = $"Sync failed: {ex.Message}";
            result.Errors.Add(ex.Message);
        }
        finally
        {
            result.EndTime = DateTime.UtcNow;
        }

        return result;
    }

    /// <summary>
    /// Mirror of the cloud-selection flow: it uploads the selected local item first, then downloads
    /// the matching cloud file or prefix.
    /// </summary>
    private async Task<SafeSyncResult> PerformBidirectionalSyncForLocalSelection(SafeManualSync safeSync, SyncOptions options, CancellationToken cancellationToken)
    {
        var result = new SafeSyncResult
        {
            StartTime = DateTime.UtcNow,
            IsAdditiveOnly = true // Always ensure additive-only behavior
        };

        try
        {
            _logger.LogInformation("Starting TRUE bidirectional sync for selected local item: " + options.SelectedLocalPath);

            // Get files from S3 and local
            var localFiles = await GetLocalFilesFromSelectedItemAsync(options.SelectedLocalPath);
            List<S3FileInfo> s3Files;

            // A single file is matched by its exact key. A missing object gives an empty list, not
            // null.
            if (File.Exists(options.SelectedLocalPath))
            {
                // Selected local item is a file - get corresponding S3 file
                var s3Key = GetS3Key(options.SelectedLocalPath);
                var specificS3File = await GetSpecificS3File(s3Key, cancellationToken);
                s3Files = specificS3File != null ? new List<S3FileInfo> { specificS3File } : new List<S3FileInfo>();
            }
            else
            {
                // Selected local item is a folder - get all corresponding S3 files
                s3Files = await GetS3FilesForSelectedFolderAsync(options.SelectedLocalPath, cancellationToken);
            }

            _logger.LogInformation($"Found {localFiles.Count} local files and {s3Files.Count} S3 files for bidirectional sync");

            int totalFilesProcessed = 0;

            // Upload files from local that don't exist in cloud
            _logger.LogInformation("Phase 1: Uploading files from local to cloud...");
            // The caller's options are passed on unchanged, so SelectedCloudPath should not steer
            // the upload half.
            var uploadResult = await SyncSelectedLocalItemAsync(safeSync, options, cancellationToken);
            totalFilesProcessed += uploadResult.FilesProcessed;
            result.Errors.AddRange(uploadResult.Errors);

            // Download files from cloud that don't exist locally
            _logger.LogInformation("Phase 2: Downloading files from cloud to local...");

            // Convert local path to cloud path for download
            string selectedCloudPath;
            if (File.Exists(options.SelectedLocalPath))
            {
                // Single file - convert to S3 key
                selectedCloudPath = GetS3Key(options.SelectedLocalPath);
            }
            else
            {
                // Folder - convert to S3 prefix, the same one compared above
                selectedCloudPath = GetS3PrefixForLocalFolder(options.SelectedLocalPath);
            }

            // Create sync options for cloud-to-local sync
            var downloadOptions = new SyncOptions
            {
                SyncDirection = options.SyncDirection,
                ForceSync = options.ForceSync,
                SelectedCloudPath = selectedCloudPath,
                SelectedLocalPath = null // Important: clear this for download
            };

            var downloadResult = await SyncSelectedCloudItemAsync(safeSync, downloadOptions, cancellationToken);
            totalFilesProcessed += downloadResult.FilesProcessed;
            result.Errors.AddRange(downloadResult.Errors);

            result.FilesProcessed = totalFilesProcessed;
            result.Success = result.Errors.Count == 0;
            result.Message = $"Bidirectional sync completed: {totalFilesProcessed} files processed ({uploadResult.FilesProcessed} uploaded, {downloadResult.FilesProcessed} downloaded)";
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("Bidirectional sync was cancelled");
            result.Success = false;
            result.Message = "Sync was cancelled by user";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during bidirectional sync");
            result.Success = false;
            result.Message = $"Sync failed: {ex.Message}";
            result.Errors.Add(ex.Message);
        }
        finally
        {
            result.EndTime = DateTime.UtcNow;
        }

        return result;
    }
}
