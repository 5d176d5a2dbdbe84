/*
 * Lets the user choose between a cloud/local sync and a local-to-network sync, pick a direction
 * and filters, then runs the sync from the window while showing progress and allowing
 * cancellation. The constructor copies the configuration into fields and hides controls that do
 * not apply. It builds a ManualNetworkSync and a SyncOrchestrator only when their dependencies
 * exist, and starts connecting the download tracking client in the background. SyncButton_Click
 * reads the controls into a SyncOptions and dispatches through PerformSync. Cancellation is shared
 * through _isCancelled and _cancellationTokenSource, which the progress callbacks and download
 * loops check. After each download, NotifyFileDownloaded informs the tracking service, or copies
 * the file to the network folder directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.Logging;
using S3SyncCommon;
using S3SyncUI.Services;
using S3SyncForWindows;

namespace S3SyncUI
{
    public partial class SyncOptionsDialog : Window
    {
        private readonly ILogger<SyncOptionsDialog> _logger;
        private readonly ILoggerFactory _loggerFactory;
        private readonly IS3Service _s3Service;
        private readonly SyncSetting _syncSetting;
        private readonly string _bucketName;
        private readonly string _prefix;
        private readonly string _removePrefix;
        /// <summary>
        /// Size limit in MB, as shown in the large-files description; a value of 0 or less is
        /// displayed as no limit.
        /// </summary>
        private readonly int _maxFileSize;
        /// <summary>
        /// Passed only to the orchestrator; the non-image checkbox is seeded from
        /// imageOnlyFromResponse instead.
        /// </summary>
        private readonly bool _imageOnly;
        private readonly bool _ignoreSize;
        private readonly bool _ignoreTimestamp;
        private readonly bool _manualSyncEnabled;
        /// <summary>
        /// A new source is created for each sync run in SyncButton_Click and cancelled from
        /// CancelButton_Click; the download loop observes it through its token.
        /// </summary>
        private System.Threading.CancellationTokenSource? _cancellationTokenSource;
        /// <summary>
        /// Set by CancelButton_Click and read by the progress callbacks, which throw when it is
        /// true; the finally block of SyncButton_Click clears it.
        /// </summary>
        private bool _isCancelled = false;
        /// <summary>
        /// Snapshot shown in the cancellation message; it is updated by the download progress
        /// callback and after each successful download in SyncSelectedCloudItemAsync.
        /// </summary>
        private int _filesDownloadedBeforeCancel = 0;
        private string _selectedLocalPath;
        private string? _selectedCloudPath;
        private string? _selectedLocalItemName;
        private string? _selectedCloudItemName;
        /// <summary>
        /// Stays null when network mapping is unavailable, which also disables the direct-copy
        /// fallback in NotifyFileDownloaded.
        /// </summary>
        private readonly ManualNetworkSync? _manualNetworkSync;
        private string? _selectedNetworkPath;
        private string? _selectedNetworkItemName;
        private NetworkFileCounts? _cachedNetworkFileCounts;
        /// <summary>
        /// Assigned on a thread-pool thread, so it can still be null when the first downloads
        /// finish; callers use null-conditional access.
        /// </summary>
        private DownloadTrackingClient? _downloadTrackingClient;
        private LocalToS3FileCounts? _cachedLocalToS3FileCounts;
        private S3ToLocalFileCounts? _cachedS3ToLocalFileCounts;
        private BidirectionalFileCounts? _cachedBidirectionalFileCounts;
        private SyncOrchestrator? _syncOrchestrator;

        public SyncOptionsDialog(
            ILogger<SyncOptionsDialog> logger,
            ILoggerFactory loggerFactory,
            IS3Service s3Service,
            SyncSetting syncSetting,
            string bucketName,
            string prefix,
            string removePrefix,
            int maxFileSize,
            bool imageOnly,
            bool ignoreTimestamp = false,
            bool ignoreSize = false,
            bool manualSyncEnabled = true,
            bool imageOnlyFromResponse = false,
            NetworkFolderSynchronizer? networkSync = null)
        {
            // Must run first, because every following statement touches named controls that exist
            // only after the XAML is loaded.
            InitializeComponent();
            
            _logger = logger;
            _loggerFactory = loggerFactory;
            _s3Service = s3Service;
            _syncSetting = syncSetting;
            _bucketName = bucketName;
            _prefix = prefix;
            _removePrefix = removePrefix;
            _maxFileSize = maxFileSize;
            _imageOnly = imageOnly;
            _ignoreSize = ignoreSize;
            _ignoreTimestamp = ignoreTimestamp;
            _manualSyncEnabled = manualSyncEnabled;

            // Hide sync button if manual sync is disabled
            SyncButton.Visibility = _manualSyncEnabled ? Visibility.Visible : Visibility.Collapsed;

            // Initialize manual network sync if available and enabled
            if (networkSync != null && syncSetting.NetworkMappingEnabled && !string.IsNullOrEmpty(syncSetting.NetworkFolder))
            {
                // Requires a synchronizer, the mapping flag and a non-empty network folder
                // together; if any is missing, the field stays null and the Network tab is hidden.
                _manualNetworkSync = new ManualNetworkSync(
                    networkSync,
                    syncSetting.SyncFolder,
                    syncSetting.NetworkFolder,
                    _loggerFactory.CreateLogger<ManualNetworkSync>());
            }
            else
            {
                // Hide Network tab if not available or not enabled
                NetworkTab.Visibility = Visibility.Collapsed;
            }

            // Set initial checkbox states from config
            ForceSyncCheckBox.IsChecked = ignoreTimestamp;
            // Only the initial state comes from the config; GetSelectedOptions reads the checkbox,
            // so the user's change is what the sync uses.
            IncludeLargeFilesCheckBox.IsChecked = ignoreSize;
            // For example, imageOnlyFromResponse true means the image filter is active, so
            // "include non-image files" starts unchecked.
            IncludeNonImageFilesCheckBox.IsChecked = !imageOnlyFromResponse; // Invert the logic

            // Update the description to show the actual max file size
            if (_maxFileSize > 0)
            {
                // For example, _maxFileSize 50 gives "Include files larger than 50 MB (current
                // limit: 50 MB)".
                LargeFilesDescription.Text = $"Include files larger than {_maxFileSize} MB (current limit: {_maxFileSize} MB)";
            }
            else
            {
                LargeFilesDescription.Text = "Include files larger than size limit (no size limit currently set)";
            }

            // Add event handlers for sync direction changes
            BidirectionalRadio.Checked += SyncDirectionRadio_Checked;
            // All three cloud direction radios share one handler.
            LocalToS3Radio.Checked += SyncDirectionRadio_Checked;
            S3ToLocalRadio.Checked += SyncDirectionRadio_Checked;
            
            // Add event handlers for network sync direction changes
            LocalToNetworkRadio.Checked += NetworkSyncDirectionRadio_Checked;

            // Update selection button states based on available cloud items
            UpdateSelectionButtonStates();
            UpdateForceSyncCheckBoxState();
            UpdateNetworkSelectionButtonStates();

            // Initialize sync orchestrator (only if s3Service is available)
            if (_s3Service != null)
            {
                // The orchestrator receives the constructor values, not the later checkbox state,
                // and is left null when no S3 service was supplied.
                _syncOrchestrator = new SyncOrchestrator(
                    _loggerFactory.CreateLogger<SyncOrchestrator>(),
                    _loggerFactory,
                    _s3Service,
                    _syncSetting.SyncFolder,
                    _bucketName,
                    _prefix,
                    _removePrefix,
                    _maxFileSize,
                    _imageOnly,
                    _ignoreSize,
                    _ignoreTimestamp,
                    networkSync);
            }

            // Initialize download tracking client (non-blocking)
            Task.Run(async () => {
                // Runs on the thread pool so the connection wait of up to 5000 ms does not block
                // the window; the method catches its own exceptions, so the unobserved task does
                // not fault.
                await InitializeDownloadTrackingClient();
            });

            // Add cleanup when dialog closes
            this.Closing += SyncOptionsDialog_Closing;
        }

        /// <summary>
        /// The null-conditional call skips disposal when background initialization has not yet
        /// assigned the client.
        /// </summary>
        private void SyncOptionsDialog_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            // Clean up download tracking client
            _downloadTrackingClient?.Dispose();
        }

        private async Task InitializeDownloadTrackingClient()
        {
            try
            {
                // Constructed with a fixed name string; the field is assigned before connecting,
                // so it can be non-null but unconnected.
                _downloadTrackingClient = new DownloadTrackingClient(
                    _loggerFactory.CreateLogger<DownloadTrackingClient>(),
                    "S3SyncDownloadTracking");

                // Try to connect with a short timeout
                var connected = await _downloadTrackingClient.Connect(5000);
                // When not connected, NotifyFileDownloaded later sees IsConnected false and takes
                // the direct network-copy path.
                if (connected)
                {
                    _logger.LogInformation("Connected to download tracking service");
                }
                else
                {
                    _logger.LogWarning("Could not connect to download tracking service - will use fallback network copy");
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged; the dialog keeps working without the tracking service.
                _logger.LogError(ex, "Error initializing download tracking client");
            }
        }

        /// <summary>
        /// Tries the tracking service first and falls back to copying the file to the network
        /// folder. For example, with no client yet, notifiedService stays false and, if
        /// _manualNetworkSync exists, CopyFileToNetwork runs; with no network sync configured,
        /// nothing further happens.
        /// </summary>
        private async Task NotifyFileDownloaded(string localPath, string s3Key)
        {
            bool notifiedService = false;
            
            // Try to notify the Windows Service first
            try
            {
                // Comparing with true treats both a null client and a disconnected one as not
                // connected.
                if (_downloadTrackingClient?.IsConnected == true)
                {
                    // The service's boolean reply decides whether the fallback copy is still
                    // needed.
                    notifiedService = await _downloadTrackingClient.MarkFileAsDownloaded(localPath);
                }
            }
            catch (Exception ex)
            {
                // The exception is swallowed and notifiedService stays false, so the fallback copy
                // still runs.
                _logger.LogWarning("Could not notify Service: " + ex.Message);
            }
            
            // Fallback: If Windows Service is unavailable or notification failed, copy directly to network
            if (!notifiedService && _manualNetworkSync != null)
            {
                _logger.LogInformation("Service unavailable, copying to network directly");
                try
                {
                    // Copy failures are logged and not rethrown, so the file still counts as
                    // downloaded in the caller.
                    await _manualNetworkSync.CopyFileToNetwork(localPath, s3Key);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to copy file to network: " + localPath);
                }
            }
        }

        /// <summary>
        /// A disabled SyncButton signals a running sync, because SyncButton_Click disables it for
        /// the whole run.
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // If sync is not in progress, just close the dialog
            if (SyncButton.IsEnabled == false)
            {
                _logger.LogInformation("User requested cancellation of sync operation");
                // Both signals are needed: the token stops the per-file loops, and the flag makes
                // the progress callbacks throw.
                _cancellationTokenSource?.Cancel();
                _isCancelled = true;
                
                // Update UI to show cancellation in progress
                StatusTextBlock.Text = "Cancelling sync operation...";
                StatusTextBlock.Foreground = System.Windows.Media.Brushes.Orange;
                CancelButton.Content = "Cancelling...";
                // Disabled to block repeated cancel clicks; the finally block in SyncButton_Click
                // re-enables it and restores the text.
                CancelButton.IsEnabled = false;
                
                // Show cancellation message
                var message = _filesDownloadedBeforeCancel > 0 
                    ? $"Sync operation cancelled.\n\nFiles already downloaded: {_filesDownloadedBeforeCancel}\n\nAny files that were already processed have been saved."
                    : "Sync operation cancelled.\n\nNo files were downloaded before cancellation.";
                    
                // Modal, using the count at the moment of clicking; for example, after 3 completed
                // downloads the message reports 3.
                MessageBox.Show(message, "Sync Cancelled", MessageBoxButton.OK, MessageBoxImage.Information);
                
                // Don't close the dialog - let the sync operation handle its own completion
            }
            else
            {
                // Sync not in progress, safe to close
                DialogResult = false;
            // Closes with a false DialogResult so the caller of ShowDialog sees the dialog as
            // dismissed.
            Close();
            }
        }

        private void ContinueButton_Click(object sender, RoutedEventArgs e)
        {
            // A true DialogResult tells the caller of ShowDialog to proceed.
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// An async void event handler, so every exception must be handled here; none can reach the
        /// caller.
        /// </summary>
        private async void SyncButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Check if we're already in the process of cancelling
                if (_isCancelled)
                {
                    // Leaves without touching the token source or buttons while a cancellation is
                    // still pending.
                    StatusTextBlock.Text = "Please wait for cancellation to complete...";
                    StatusTextBlock.Foreground = System.Windows.Media.Brushes.Orange;
                    return;
                }

                // Reset cancellation state for new sync
                _isCancelled = false;
                _filesDownloadedBeforeCancel = 0;
                // A fresh source per run, so a token cancelled in an earlier run does not stop
                // this one.
                _cancellationTokenSource = new System.Threading.CancellationTokenSource();

                // Disable UI during sync
                SyncButton.IsEnabled = false;
                SyncButton.Content = "Syncing...";
                CancelButton.Content = "Cancel"; // Reset button text
                CancelButton.IsEnabled = true;
                ProgressBar.Visibility = Visibility.Visible;
                StatusTextBlock.Text = "Preparing sync...";
                
                _logger.LogInformation("Starting sync operation...");
                
                // Get selected options
                var options = GetSelectedOptions();
                
                // Perform the sync
                await PerformSync(options);
            }
            catch (Exception ex)
            {
                // The handler runs on the UI thread, so Invoke executes the update synchronously.
                _logger.LogError(ex, "Error during sync operation");
                Dispatcher.Invoke(() =>
                {
                    StatusTextBlock.Text = $"Sync failed: {ex.Message}";
                    StatusTextBlock.Foreground = System.Windows.Media.Brushes.Red;
                });
            }
            finally
            {
                // Re-enable UI
                _isCancelled = false;
                // Runs after success, failure or cancellation, returning every control to its idle
                // state.
                SyncButton.IsEnabled = true;
                SyncButton.Content = "Start Sync";
                CancelButton.Content = "Cancel"; // Reset button text
                CancelButton.IsEnabled = true;
                ProgressBar.Visibility = Visibility.Collapsed;
                ProgressBar.IsIndeterminate = false; // Reset indeterminate state
                StatusTextBlock.Text = "Ready to sync";
                StatusTextBlock.Foreground = System.Windows.Media.Brushes.Blue;
                ProgressTextBlock.Text = "";
            }
        }

        /// <summary>
        /// Reads the controls at click time. For example, on the Network tab ForceSync is always
        /// false and the direction is LocalToS3, whatever the cloud checkboxes show.
        /// </summary>
        private SyncOptions GetSelectedOptions()
        {
            // Check which tab is selected
            bool isNetworkTab = SyncTypeTabControl.SelectedItem == NetworkTab;
            
            return new SyncOptions
            {
                SyncType = isNetworkTab ? SyncType.LocalNetwork : SyncType.CloudLocal,
                SyncDirection = isNetworkTab ? GetSelectedNetworkDirection() : GetSelectedDirection(),
                ForceSync = !isNetworkTab && ForceSyncCheckBox.IsChecked == true,
                IncludeLargeFiles = IncludeLargeFilesCheckBox.IsChecked == true,
                IncludeNonImageFiles = IncludeNonImageFilesCheckBox.IsChecked == true,
                SelectedLocalPath = _selectedLocalPath,
                SelectedCloudPath = _selectedCloudPath,
                SelectedNetworkPath = _selectedNetworkPath
            };
        }

        /// <summary>
        /// Checks the radios in a fixed order and returns the first one checked; Bidirectional is
        /// returned when none is checked.
        /// </summary>
        private SyncDirection GetSelectedDirection()
        {
            if (BidirectionalRadio.IsChecked == true)
                return SyncDirection.Bidirectional;
            if (LocalToS3Radio.IsChecked == true)
                return SyncDirection.LocalToS3;
            if (S3ToLocalRadio.IsChecked == true)
                return SyncDirection.S3ToLocal;
            return SyncDirection.Bidirectional; // Default fallback
        }
        
        /// <summary>
        /// LocalToS3 stands for the local-to-network direction here.
        /// </summary>
        private SyncDirection GetSelectedNetworkDirection()
        {
            // Network sync only supports local-to-network
            return SyncDirection.LocalToS3; // Reuse existing enum value
        }

        /// <summary>
        /// Only the selected tab decides the route; the direction is carried inside the options.
        /// </summary>
        private async Task PerformSync(SyncOptions options)
        {
            if (options.SyncType == SyncType.LocalNetwork)
            {
                await PerformNetworkSyncToNetwork(options);
            }
            else
            {
                await PerformUnifiedSync(options);
            }
        }

        /// <summary>
        /// Throwing OperationCanceledException aborts the caller's loop from inside the callback.
        /// Invoke moves the UI update onto the dispatcher thread whichever thread reports.
        /// </summary>
        private void UpdateUploadProgressCallback(int total, int progress)
        {
            // Check for cancellation
            if (_isCancelled)
            {
                throw new OperationCanceledException("Sync was cancelled by user");
            }

            Dispatcher.Invoke(() =>
            {
                // A progress of 0 marks the first report, which sets the bar's maximum; for
                // example, total 20 and progress 5 shows "5 / 20 files uploaded".
                if (progress == 0)
                {
                    // Initial call - set the maximum
                    ProgressBar.Maximum = total;
                    ProgressBar.Value = 0;
                    ProgressTextBlock.Text = $"0 / {total} files uploaded";
                }
                else
                {
                    // Progress update
                    ProgressBar.Value = progress;
                    ProgressTextBlock.Text = $"{progress} / {total} files uploaded";
                }
            });
        }

        private void UpdateDownloadProgressCallback(int total, int progress)
        {
            // Check for cancellation
            if (_isCancelled)
            {
                throw new OperationCanceledException("Sync was cancelled by user");
            }

            // Recorded before the UI update, so the cancellation message reflects the last
            // reported count even if the update is still queued.
            _filesDownloadedBeforeCancel = progress;

            Dispatcher.Invoke(() =>
            {
                if (progress == 0)
                {
                    // Initial call - set the maximum
                    ProgressBar.Maximum = total;
                    ProgressBar.Value = 0;
                    ProgressTextBlock.Text = $"0 / {total} files downloaded";
                }
                else
                {
                    // Progress update
                    ProgressBar.Value = progress;
                    ProgressTextBlock.Text = $"{progress} / {total} files downloaded";
                }
            });
        }

        /// <summary>
        /// The first report shows currentFile as given; later reports show only its name, so
        /// "C:\photos\a.jpg" becomes "a.jpg".
        /// </summary>
        private void UpdateDetailedFileProgressCallback(int total, int progress, string currentFile)
        {
            // Check for cancellation
            if (_isCancelled)
            {
                throw new OperationCanceledException("Sync was cancelled by user");
            }

            Dispatcher.Invoke(() =>
            {
                if (progress == 0)
                {
                    // Initial call - set the maximum
                    ProgressBar.Maximum = total;
                    ProgressBar.Value = 0;
                    ProgressTextBlock.Text = $"0 / {total} files - {currentFile}";
                }
                else
                {
                    // Progress update
                    ProgressBar.Value = progress;
                    var fileName = Path.GetFileName(currentFile);
                    ProgressTextBlock.Text = $"{progress} / {total} files - {fileName}";
                }
            });
        }

        /// <summary>
        /// Sync files from a specifically selected cloud item (file or folder)
        /// </summary>
        private async Task<SafeSyncResult> SyncSelectedCloudItemAsync(
            SafeManualSync safeSync, 
            SyncOptions options, 
            CancellationToken cancellationToken)
        {
            // Additive-only S3-to-local sync in two passes: it first evaluates each S3 file, then
            // downloads the chosen ones, collecting per-file errors instead of stopping.
            _logger.LogInformation($"Starting sync for selected cloud item: {options.SelectedCloudPath}");

            var result = new SafeSyncResult
            {
                Direction = S3SyncCommon.SyncDirection.S3ToLocal,
                StartTime = DateTime.UtcNow,
                IsAdditiveOnly = true
            };

            try
            {
                // Get files from the selected cloud item
                var s3Files = await GetS3FilesFromSelectedItemAsync(options.SelectedCloudPath, cancellationToken);
                _logger.LogInformation($"Found {s3Files.Count} files in selected cloud item: {options.SelectedCloudPath}");
                
                // Get corresponding local files
                var localFiles = await GetLocalFilesForSelectedCloudItemAsync(options.SelectedCloudPath);
                _logger.LogInformation($"Found {localFiles.Count} corresponding local files");
                
                var filesToDownload = new List<FileToSync>();
                
                // DETAILED FILE EVALUATION LOGGING
                _logger.LogInformation($"📋 Starting file evaluation for {s3Files.Count} S3 files");
                _logger.LogInformation($"🔧 Force sync: {options.ForceSync}");
                _logger.LogInformation($"📁 Local files count: {localFiles.Count}");
                
                // Analyze each S3 file
                foreach (var s3File in s3Files)
                {
                    // Cancellation is checked per file even during evaluation, since the listing
                    // can be long.
                    cancellationToken.ThrowIfCancellationRequested();
                    
                    var localPath = GetLocalPath(s3File.Key);
                    // Passes 0 as the size limit when large files are included and inverts the
                    // non-image checkbox into an image-only flag.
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
                }
                
                // Counts only the files chosen for download, not every S3 file found.
                result.FilesToProcess = filesToDownload.Count;
                
                // SUMMARY LOGGING
                _logger.LogInformation($"📊 EVALUATION SUMMARY:");
                _logger.LogInformation($"   📁 Total S3 files found: {s3Files.Count}");
                _logger.LogInformation($"   ✅ Files to download: {filesToDownload.Count}");
                _logger.LogInformation($"   ❌ Files to skip: {s3Files.Count - filesToDownload.Count}");
                // Uses floating-point division, so an empty listing produces NaN here rather than
                // an exception.
                _logger.LogInformation($"   📈 Download rate: {(filesToDownload.Count * 100.0 / s3Files.Count):F1}%");

                // The lambda below captures i, but Dispatcher.Invoke runs synchronously, so it
                // sees the current value.
                for (int i = 0; i < filesToDownload.Count; i++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    
                    var file = filesToDownload[i];
                    
                    // Update progress UI
                    Dispatcher.Invoke(() =>
                    {
                        // Expressed as a percentage; for example, the 3rd of 12 files gives 25.
                        ProgressBar.Value = ((i + 1) * 100.0) / filesToDownload.Count;
                        ProgressTextBlock.Text = $"{i + 1} / {filesToDownload.Count} files downloaded";
                        StatusTextBlock.Text = $"Downloading: {Path.GetFileName(file.S3Key)}";
                    });
                    
                    try
                    {
                        // Ensure the local directory exists
                        var localDir = Path.GetDirectoryName(file.LocalPath);
                        // Creates missing folders for nested keys before downloading, so the
                        // target path exists.
                        if (!string.IsNullOrEmpty(localDir) && !Directory.Exists(localDir))
                        {
                            Directory.CreateDirectory(localDir);
                        }
                        
                        // Download the file from S3
                        await _s3Service.DownloadFileAsync(file.S3Key, file.LocalPath);
                        
                        // Counters advance only after a successful download, so the cancellation
                        // message counts finished files only.
                        result.FilesProcessed++;
                        _filesDownloadedBeforeCancel = result.FilesProcessed;
                        
                        // Notify Windows Service about the downloaded file to avoid marking it as modified
                        await NotifyFileDownloaded(file.LocalPath, file.S3Key);
                        
                        _logger.LogInformation($"✅ Downloaded: {file.S3Key}");
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, $"Error downloading file {file.S3Key}");
                        // The failure is recorded and the loop moves on to the next file.
                        result.Errors.Add($"Failed to download {file.S3Key}: {ex.Message}");
                    }
                }

                // Any per-file error marks the run unsuccessful; for example, 10 files with 1
                // failure shows "Sync completed with errors" in orange.
                result.Success = result.Errors.Count == 0;
                result.Message = $"Selected cloud item sync completed: {result.FilesProcessed} files downloaded";

                // Update final progress
                Dispatcher.Invoke(() =>
                {
                    ProgressBar.Value = 100;
                    ProgressTextBlock.Text = $"Completed: {result.FilesProcessed} files downloaded";
                    StatusTextBlock.Text = result.Success ? "Sync completed successfully!" : "Sync completed with errors";
                    StatusTextBlock.Foreground = result.Success ? 
                        System.Windows.Media.Brushes.Green : System.Windows.Media.Brushes.Orange;
                });
            }
            catch (OperationCanceledException)
            {
                // Raised by ThrowIfCancellationRequested; the result is returned with Success
                // false instead of being rethrown.
                _logger.LogInformation("Selected cloud item sync was cancelled");
                result.Success = false;
                result.Message = "Sync was cancelled by user";
                
                // Update UI to reflect cancellation
                Dispatcher.Invoke(() =>
                {
                    ProgressTextBlock.Text = "Sync cancelled";
                    StatusTextBlock.Text = "Sync was cancelled by user";
                    StatusTextBlock.Foreground = System.Windows.Media.Brushes.Orange;
                });
            }
            catch (Exception ex)
            {
                // Catches failures outside the per-file try, such as listing errors, and records
                // them in the result.
                _logger.LogError(ex, "Error during selected cloud item sync");
                result.Success = false;
                result.Message = $"Sync failed: {ex.Message}";
                result.Errors.Add(ex.Message);
                
                // Update UI to reflect error
                Dispatcher.Invoke(() =>
                {
                    ProgressTextBlock.Text = "Sync failed";
                    StatusTextBlock.Text = $"Sync failed: {ex.Message}";
                    StatusTextBlock.Foreground = System.Windows.Media.Brushes.Red;
                });
            }
            finally
            {
                // Set in finally, so every path returns an end time.
                result.EndTime = DateTime.UtcNow;
            }

            return result;
        }
    }
}
