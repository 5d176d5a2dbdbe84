/*
 * Runs one sync in the chosen direction, in two phases: an analysis that counts the files to move
 * and asks the user to confirm, then the transfer itself. The analysis results are stored in the
 * `_cachedLocalToS3FileCounts`, `_cachedS3ToLocalFileCounts` and `_cachedBidirectionalFileCounts`
 * fields. The execution switch reads them back and throws `InvalidOperationException` when the
 * matching one is null, so the analysis must come first. Cancellation through
 * `_cancellationTokenSource` surfaces as `OperationCanceledException` and ends in a "Sync
 * cancelled." status. Any other exception is logged, shown in a message box and rethrown to the
 * caller.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using System.Collections.Generic;
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Microsoft.Extensions.Logging;
using S3SyncCommon;
using System.Threading.Tasks;
using System.Threading;

namespace S3SyncUI
{
    /// <summary>
    /// Dialog for configuring sync operations with unified direction-based approach
    /// </summary>
    public partial class SyncOptionsDialog : Window
    {
        #region Unified Sync Methods
        
        /// <summary>
        /// Performs unified synchronization based on the configured direction
        /// </summary>
        private async Task PerformUnifiedSync(SyncOptions options)
        {
            _logger.LogInformation($"Performing {options.SyncDirection} sync (additive only)...");

            // The try block covers both phases, so a cancellation or a failure in the analysis,
            // the confirmation or the transfer reaches the same two catch blocks below.
            try
            {
                // Check if S3 service is available
                if (_s3Service == null)
                {
                    // Without a cloud service the button text is reset and the method returns
                    // normally, leaving the progress widgets untouched and creating no sync
                    // instance.
                    this.Dispatcher.Invoke(() => this.SyncButton.Content = "Sync Now");
                    _logger.LogWarning("Cloud sync failed: Cloud service is null");
                    return;
                }
                
                // Update button text to reflect sync operation
                this.Dispatcher.Invoke(() => this.SyncButton.Content = "Cancel Sync");
                
                // Check for cancellation
                _cancellationTokenSource?.Token.ThrowIfCancellationRequested();
                
                // Pause to show cancel button state
                for (int i = 0; i < 10; i++)
                {
                    // This waits about one second in ten 100 ms steps and checks the token before
                    // each step, so a cancel during the pause stops it within roughly 100 ms. When
                    // `_cancellationTokenSource` is null, `CancellationToken.None` is used and the
                    // pause cannot be cut short.
                    _cancellationTokenSource?.Token.ThrowIfCancellationRequested();
                    // A cancelled token makes `Task.Delay` throw `TaskCanceledException`, which
                    // derives from `OperationCanceledException`, so it lands in the cancellation
                    // catch below.
                    await Task.Delay(100, _cancellationTokenSource?.Token ?? CancellationToken.None);
                }

                // Get the sync folder from options or settings
                string syncFolder = _syncSetting.SyncFolder;
                
                // If selected path is provided, use its parent directory or the selected directory itself
                if (!string.IsNullOrEmpty(options.SelectedLocalPath))
                {
                    // An existing directory is used as it is, and an existing file falls back to
                    // its containing folder. A path that exists as neither keeps the configured
                    // sync folder. For example, an existing file "C:\Photos\a.jpg" gives the
                    // folder "C:\Photos".
                    if (Directory.Exists(options.SelectedLocalPath))
                    {
                        syncFolder = options.SelectedLocalPath;
                    }
                    else if (File.Exists(options.SelectedLocalPath))
                    {
                        // `Path.GetDirectoryName` returns null for a root path such as "C:\", and
                        // then the configured sync folder is used instead.
                        syncFolder = Path.GetDirectoryName(options.SelectedLocalPath) ?? _syncSetting.SyncFolder;
                    }
                }
                
                // Apply sync settings from options
                int effectiveMaxFileSize = options.IncludeLargeFiles ? 0 : _maxFileSize;
                // The two option flags are inverted here: `IncludeLargeFiles` replaces the size
                // limit with 0, and `IncludeNonImageFiles` becomes a skip flag. Both values go
                // into the sync instance. The cloud-to-local and bidirectional analyses also
                // receive them directly, while the local-to-cloud analysis receives only the sync
                // instance and `ForceSync`.
                bool skipNonImageFiles = !options.IncludeNonImageFiles;

                // Create sync instance
                var sync = new SafeManualSync(
                    _loggerFactory.CreateLogger<SafeManualSync>(),
                    _s3Service,
                    syncFolder,
                    _removePrefix,
                    effectiveMaxFileSize,
                    skipNonImageFiles);
                
                // Handle different sync directions
                if (options.SyncDirection == SyncDirection.LocalToS3)
                {
                    // `Dispatcher.Invoke` runs the widget changes on the UI thread. The bar is
                    // indeterminate because no total is known until the analysis returns.
                    this.Dispatcher.Invoke(() => 
                    {
                        this.ProgressBar.Visibility = Visibility.Visible;
                        this.ProgressTextBlock.Visibility = Visibility.Visible;
                        this.ProgressBar.IsIndeterminate = true;
                        this.ProgressTextBlock.Text = "Analyzing local-to-cloud sync requirements...";
                    });
                    
                    // Checked again after the widgets are shown, so a cancel that arrived during
                    // the pause stops the run before the possibly long file count begins.
                    _cancellationTokenSource?.Token.ThrowIfCancellationRequested();
                    
                    // Calculate local-to-cloud sync requirements
                    var fileCounts = await GetLocalToS3FileCounts(sync, options.ForceSync, _cancellationTokenSource?.Token ?? CancellationToken.None);
                    // Cache the result for use in actual sync operation
                    _cachedLocalToS3FileCounts = fileCounts;
                    
                    // Show confirmation dialog
                    var confirmDialog = new SyncConfirmationDialog(
                        fileCounts.FilesToUpload,
                        fileCounts.TotalSizeMB,
                        fileCounts.SkippedLargeFiles,
                        _maxFileSize,
                        fileCounts.SkippedNonImageFiles);
                    
                    // Get and set preview files for the confirmation dialog
                    var previewFiles = await GetLocalToS3PreviewFiles(options, fileCounts);
                    // The preview list is built from the same counts object passed to the dialog,
                    // so the preview matches the totals the user confirms.
                    confirmDialog.SetPreviewFiles(previewFiles);
                    
                    // The analysis is finished, so the button goes back to "Sync Now" before the
                    // modal dialog opens. No later step in this method sets it to "Cancel Sync"
                    // again.
                    this.Dispatcher.Invoke(() => 
                    {
                        this.SyncButton.Content = "Sync Now";
                    });
                    
                    // Setting `Owner` ties the modal dialog to this window. `ShowDialog` blocks
                    // until the dialog closes and returns a nullable bool.
                    confirmDialog.Owner = this;
                    bool? dialogResult = confirmDialog.ShowDialog();
                    // Only an explicit true continues; false and null both count as declined. The
                    // cached counts stay in their field until the next analysis overwrites them.
                    if (dialogResult != true)
                    {
                        this.Dispatcher.Invoke(() => 
                        {
                            this.ProgressBar.Visibility = Visibility.Collapsed;
                            this.ProgressTextBlock.Visibility = Visibility.Collapsed;
                        });
                        _logger.LogInformation("Sync cancelled by user");
                        return;
                    }
                }
                
                // Handle S3-to-Local sync with confirmation dialog
                else if (options.SyncDirection == SyncDirection.S3ToLocal)
                {
                    // Same flow as the local-to-cloud branch, except that the analysis receives
                    // the options and the effective filters instead of the sync instance.
                    this.Dispatcher.Invoke(() => 
                    {
                        this.ProgressBar.Visibility = Visibility.Visible;
                        this.ProgressTextBlock.Visibility = Visibility.Visible;
                        this.ProgressBar.IsIndeterminate = true;
                        this.ProgressTextBlock.Text = "Analyzing cloud-to-local sync requirements...";
                    });
                    
                    _cancellationTokenSource?.Token.ThrowIfCancellationRequested();
                    
                    // Calculate S3-to-local sync requirements
                    var fileCounts = await GetS3ToLocalFileCounts(options, effectiveMaxFileSize, skipNonImageFiles, _cancellationTokenSource?.Token ?? CancellationToken.None);
                    // Cache the result for use in actual sync operation
                    _cachedS3ToLocalFileCounts = fileCounts;
                    
                    // Show confirmation dialog
                    var confirmDialog = new SyncConfirmationDialog(
                        fileCounts.FilesToDownload,
                        fileCounts.TotalSizeMB,
                        fileCounts.SkippedLargeFiles,
                        _maxFileSize,
                        fileCounts.SkippedNonImageFiles);
                    
                    // Get and set preview files for the confirmation dialog
                    var previewFiles = await GetS3ToLocalPreviewFiles(options, fileCounts);
                    // The preview comes from the same counts object that the confirmation dialog
                    // totals.
                    confirmDialog.SetPreviewFiles(previewFiles);
                    
                    this.Dispatcher.Invoke(() => 
                    {
                        this.SyncButton.Content = "Sync Now";
                    });
                    
                    confirmDialog.Owner = this;
                    bool? dialogResult = confirmDialog.ShowDialog();
                    // A result other than true hides the progress widgets and returns without
                    // downloading anything.
                    if (dialogResult != true)
                    {
                        this.Dispatcher.Invoke(() => 
                        {
                            this.ProgressBar.Visibility = Visibility.Collapsed;
                            this.ProgressTextBlock.Visibility = Visibility.Collapsed;
                        });
                        _logger.LogInformation("Sync cancelled by user");
                        return;
                    }
                }
                
                // Handle bidirectional sync with full calculation
                else if (options.SyncDirection == SyncDirection.Bidirectional)
                {
                    // The bidirectional analysis produces both a download list and an upload list.
                    // Both are stored in one cached object that the execution phase reads when no
                    // item is selected.
                    this.Dispatcher.Invoke(() => 
                    {
                        this.ProgressBar.Visibility = Visibility.Visible;
                        this.ProgressTextBlock.Visibility = Visibility.Visible;
                        this.ProgressBar.IsIndeterminate = true;
                        this.ProgressTextBlock.Text = "Analyzing bidirectional sync requirements...";
                    });
                    
                    _cancellationTokenSource?.Token.ThrowIfCancellationRequested();
                    
                    // Calculate bidirectional sync requirements
                    var bidirectionalCounts = await GetBidirectionalFileCounts(options, effectiveMaxFileSize, skipNonImageFiles, _cancellationTokenSource?.Token ?? CancellationToken.None);
                    _cachedBidirectionalFileCounts = bidirectionalCounts;
                    
                    // Check if there are any files to process
                    if (bidirectionalCounts.TotalFilesToProcess == 0)
                    {
                        // The message gains one clause for each nonzero skip count. For example, 3
                        // oversized files with a 50 MB limit give "No files to synchronize. 3
                        // files skipped due to size limit of 50MB."
                        string msg = "No files to synchronize.";
                        if (bidirectionalCounts.SkippedLargeFiles > 0)
                        {
                            // The limit shown is `_maxFileSize`, not the effective value, which is
                            // 0 when large files are included.
                            msg += $" {bidirectionalCounts.SkippedLargeFiles} files skipped due to size limit of {_maxFileSize}MB.";
                        }
                        if (bidirectionalCounts.SkippedNonImageFiles > 0)
                        {
                            msg += $" {bidirectionalCounts.SkippedNonImageFiles} Non-Image files skipped.";
                        }
                        
                        this.Dispatcher.Invoke(() => 
                        {
                            this.SyncButton.Content = "Sync Now";
                        });
                        
                        // The blocking message box stands in for the confirmation dialog, and the
                        // method returns before the execution phase, so the cached counts are
                        // never used for this run.
                        MessageBox.Show(msg, "Sync Information", MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }
                    
                    // Show bidirectional confirmation dialog
                    var confirmDialog = new BidirectionalSyncConfirmationDialog(bidirectionalCounts, _maxFileSize);
                    
                    // Get and set preview files for bidirectional sync (optimized for cloud preview)
                    var previewFiles = await GetCloudPreviewFiles(options, bidirectionalCounts);
                    // The preview list comes from `GetCloudPreviewFiles`, fed with the same
                    // bidirectional counts the dialog shows.
                    confirmDialog.SetPreviewFiles(previewFiles);
                    
                    this.Dispatcher.Invoke(() => 
                    {
                        this.SyncButton.Content = "Sync Now";
                    });
                    
                    confirmDialog.Owner = this;
                    _logger.LogInformation("Showing bidirectional sync confirmation dialog");
                    bool? dialogResult = confirmDialog.ShowDialog();
                    // Declining a bidirectional sync resets only the button text before returning.
                    if (dialogResult != true)
                    {
                        this.Dispatcher.Invoke(() => 
                        {
                            this.SyncButton.Content = "Sync Now";
                        });
                        _logger.LogInformation("Sync cancelled by user");
                        return;
                    }
                    _logger.LogInformation("User confirmed bidirectional sync, proceeding with execution");
                }
                
                // Switch to sync progress mode
                this.Dispatcher.Invoke(() => 
                {
                    // The bar switches to a determinate 0 to 100 scale, which matches the value
                    // 100 set when the run completes.
                    this.ProgressBar.IsIndeterminate = false;
                    this.ProgressBar.Maximum = 100;
                    this.ProgressBar.Value = 0;
                    this.ProgressTextBlock.Text = "Starting file synchronization...";
                });
                
                // Each switch case either assigns `result` or throws, which satisfies definite
                // assignment before the status text reads `result.Success`.
                S3SyncCommon.SafeSyncResult result;
                
                // Perform the actual sync based on direction
                switch (options.SyncDirection)
                {
                    
                    // A selected cloud path is checked first, so when both a cloud and a local
                    // path are set, the cloud selection decides the branch. Neither selection
                    // branch reads the cached bidirectional lists.
                    case SyncDirection.Bidirectional:
                        // Handle selected path bidirectional sync
                        if (!string.IsNullOrEmpty(options.SelectedCloudPath))
                        {
                            _logger.LogInformation($"Bidirectional sync with selected cloud item: {options.SelectedCloudPath}");
                            // The cloud-selection sync receives the sync instance, the full
                            // options and the token, and its result replaces the analysed counts
                            // for this run.
                            result = await PerformBidirectionalSyncForCloudSelection(sync, options, _cancellationTokenSource?.Token ?? CancellationToken.None);
                        }
                        else if (!string.IsNullOrEmpty(options.SelectedLocalPath))
                        {
                            _logger.LogInformation($"Bidirectional sync with selected local item: {options.SelectedLocalPath}");
                            result = await PerformBidirectionalSyncForLocalSelection(sync, options, _cancellationTokenSource?.Token ?? CancellationToken.None);
                        }
                        else
                        {
                            _logger.LogInformation("Bidirectional sync with full directory scanning");
                            this.Dispatcher.Invoke(() => 
                            {
                                this.ProgressTextBlock.Text = "Preparing bidirectional sync...";
                            });
                            
                            // Get the cached calculation results from the bidirectional sync analysis
                            var bidirectionalCounts = _cachedBidirectionalFileCounts;
                            // This guards the full-scan branch against a missing analysis, for
                            // example if the cache was cleared between the two phases.
                            if (bidirectionalCounts == null)
                            {
                                throw new InvalidOperationException("No cached bidirectional calculation result available");
                            }
                            
                            _logger.LogInformation($"Starting bidirectional sync with {bidirectionalCounts.FilesToDownloadList.Count} downloads and {bidirectionalCounts.FilesToUploadList.Count} uploads");
                            
                            // The arguments are, in order, the converted download list, the
                            // converted upload list, the token, the upload progress callback, the
                            // download progress callback and the per-file download notification.
                            result = await sync.SyncBidirectionalFromListsAsync(
                                ConvertToCommonFileToSync(bidirectionalCounts.FilesToDownloadList),
                                ConvertToCommonFileToSync(bidirectionalCounts.FilesToUploadList),
                                _cancellationTokenSource?.Token ?? CancellationToken.None,
                                UpdateUploadProgressCallback, UpdateDownloadProgressCallback, NotifyFileDownloaded);
                            
                            _logger.LogInformation($"Bidirectional sync completed with result: Success={result.Success}, FilesProcessed={result.FilesProcessed}");
                        }
                        
                        // This line is logged for all three bidirectional branches, whichever one
                        // produced the result.
                        _logger.LogInformation($"✅ Bidirectional sync completed: {result.FilesProcessed} files processed");
                        break;
                        
                    case SyncDirection.LocalToS3:
                        // Use the cached calculation result instead of calculating again
                        var calculationResult = _cachedLocalToS3FileCounts ?? throw new InvalidOperationException("No cached calculation result available");
                        _logger.LogInformation($"🔍 USING CACHED RESULT: FilesToUpload = {calculationResult.FilesToUpload}");
                        
                        // Skip sync entirely if no files need to be uploaded
                        if (calculationResult.FilesToUpload == 0)
                        {
                            // Zero pending uploads produce a successful result built here, without
                            // calling the sync instance. The completion text then reports success.
                            // `StartTime` and `EndTime` each read `DateTime.UtcNow` separately.
                            _logger.LogInformation($"📋 No files need to be uploaded - skipping sync operation");
                            result = new S3SyncCommon.SafeSyncResult
                            {
                                Direction = S3SyncCommon.SyncDirection.LocalToS3,
                                StartTime = DateTime.UtcNow,
                                EndTime = DateTime.UtcNow,
                                IsAdditiveOnly = true,
                                FilesProcessed = 0,
                                Success = true,
                                Message = "No files to upload"
                            };
                            
                            _logger.LogInformation($"🔍 EARLY RETURN: result.FilesProcessed = {result.FilesProcessed}");
                            _logger.LogInformation("🔍 EXITING LocalToS3 case - no sync needed");
                            
                            // Clear cache and exit case - no break needed
                            _cachedLocalToS3FileCounts = null;
                        }
                        else
                        {
                            _logger.LogInformation($"📋 {calculationResult.FilesToUpload} files need to be uploaded - proceeding with sync");
                            
                            // Switch progress bar to show actual progress
                            ProgressBar.IsIndeterminate = false;
                            // These widgets are set directly rather than through
                            // `Dispatcher.Invoke`, because the `ShowDialog` call above already
                            // requires this method to run on the UI thread.
                            ProgressBar.Maximum = 100;
                            ProgressBar.Value = 0;
                            ProgressTextBlock.Text = "Starting upload...";
                            
                            // Perform the actual local-to-cloud sync using the cached analysis
                            if (!string.IsNullOrEmpty(options.SelectedLocalPath))
                            {
                                // With a local selection, the cached count only decided whether to
                                // proceed. The upload itself goes through
                                // `SyncSelectedLocalItemAsync` instead of the cached list.
                                result = await SyncSelectedLocalItemAsync(sync, options, _cancellationTokenSource?.Token ?? CancellationToken.None);
                            }
                            else
                            {
                                // Without a selection, the cached upload list is converted and
                                // uploaded as it is, so files added after the analysis are not
                                // included.
                                result = await sync.SyncLocalToS3FromListAsync(
                                    ConvertToCommonFileToSync(calculationResult.FilesToUploadList),
                                    _cancellationTokenSource?.Token ?? CancellationToken.None, 
                                    UpdateUploadProgressCallback);
                            }
                            
                            _logger.LogInformation($"✅ Local-to-Cloud sync completed: {result.FilesProcessed} files uploaded");
                            // Clearing the cache after use means a later run that skips the
                            // analysis hits the null check and throws, rather than reusing stale
                            // lists.
                            _cachedLocalToS3FileCounts = null;
                        }
                        break;
                        
                    case SyncDirection.S3ToLocal:
                        // Use the cached calculation result instead of calculating again
                        var s3CalculationResult = _cachedS3ToLocalFileCounts ?? throw new InvalidOperationException("No cached calculation result available");
                        _logger.LogInformation($"🔍 USING CACHED RESULT: FilesToDownload = {s3CalculationResult.FilesToDownload}");
                        
                        // Skip sync entirely if no files need to be downloaded
                        if (s3CalculationResult.FilesToDownload == 0)
                        {
                            _logger.LogInformation($"📋 No files need to be downloaded - skipping sync operation");
                            // Zero pending downloads produce a successful result built here, so no
                            // transfer is started and the completion text reports success.
                            result = new S3SyncCommon.SafeSyncResult
                            {
                                Direction = S3SyncCommon.SyncDirection.S3ToLocal,
                                StartTime = DateTime.UtcNow,
                                EndTime = DateTime.UtcNow,
                                IsAdditiveOnly = true,
                                FilesProcessed = 0,
                                Success = true,
                                Message = "No files to download"
                            };
                            
                            _cachedS3ToLocalFileCounts = null;
                        }
                        else
                        {
                            // Switch progress bar to show actual progress
                            ProgressBar.IsIndeterminate = false;
                            ProgressBar.Maximum = 100;
                            ProgressBar.Value = 0;
                            ProgressTextBlock.Text = "Starting download...";
                            
                            // A selected cloud path is downloaded through
                            // `SyncSelectedCloudItemAsync`. Otherwise, the cached download list is
                            // used along with the download progress and notification callbacks.
                            if (!string.IsNullOrEmpty(options.SelectedCloudPath))
                            {
                                result = await SyncSelectedCloudItemAsync(sync, options, _cancellationTokenSource?.Token ?? CancellationToken.None);
                            }
                            else
                            {
                                result = await sync.SyncS3ToLocalFromListAsync(
                                    ConvertToCommonFileToSync(s3CalculationResult.FilesToDownloadList),
                                    _cancellationTokenSource?.Token ?? CancellationToken.None, UpdateDownloadProgressCallback, NotifyFileDownloaded);
                            }
                        }
                        
                        // This is logged for both the zero-download path and the transfer path,
                        // with `FilesProcessed` being 0 in the first case.
                        _logger.LogInformation($"✅ Cloud-to-Local sync completed: {result.FilesProcessed} files downloaded");
                        // The cache is cleared after both the empty path and the transfer path.
                        _cachedS3ToLocalFileCounts = null;
                        break;
                        
                    default:
                        // Any other enum value skips every analysis branch above and fails here.
                        // The general catch then shows and rethrows the `ArgumentException`.
                        throw new ArgumentException($"Unknown sync direction: {options.SyncDirection}");
                }
                
                // Only show additional messages if not cancelled
                if (!_isCancelled)
                {
                    // The final text depends on `result.Success`. When the run failed, the errors
                    // are joined with "; ", so the errors "a" and "b" read "completed with errors:
                    // a; b". When `_isCancelled` is set, the progress text is left as it was.
                    this.Dispatcher.Invoke(() => 
                    {
                        ProgressBar.Value = 100;
                        ProgressBar.IsIndeterminate = false;
                        // A result reporting failed files without throwing shows its errors.
                        ProgressTextBlock.Text = result.Success
                            ? $"{options.SyncDirection} sync completed successfully!"
                            : $"{options.SyncDirection} sync completed with errors: {string.Join("; ", result.Errors)}";
                    });
                }
            }
            catch (OperationCanceledException)
            {
                // A cancellation is not rethrown, so the caller's task completes normally. Only
                // the progress text and the bar mode change here.
                this.Dispatcher.Invoke(() => 
                {
                    ProgressBar.IsIndeterminate = false;
                    ProgressTextBlock.Text = "Sync cancelled.";
                });
                _logger.LogInformation("Sync cancelled by user");
            }
            catch (Exception ex)
            {
                // The exception is logged twice, once with its message and once with its stack
                // trace, before the user sees it.
                _logger.LogError(ex, $"Error during {options.SyncDirection} sync: {ex.Message}");
                _logger.LogError(ex, $"Stack trace: {ex.StackTrace}");
                this.Dispatcher.Invoke(() => 
                {
                    ProgressBar.IsIndeterminate = false;
                    ProgressTextBlock.Text = $"{options.SyncDirection} sync failed: {ex.Message}";
                });
                
                // The modal error box blocks until the user dismisses it, and only then is the
                // exception rethrown.
                MessageBox.Show($"An error occurred during {options.SyncDirection} sync:\n\n{ex.Message}\n\nPlease check the logs for more details.", 
                              "Sync Error", 
                              MessageBoxButton.OK, 
                              MessageBoxImage.Error);
                throw; // Re-throw to ensure the task is properly marked as faulted
            }
        }
        
        #endregion
    }
}
