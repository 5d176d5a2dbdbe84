/*
 * Runs the dialog's local-to-network copy and its local and cloud item pickers, and defines the
 * types that carry sync options and planned file counts. PerformNetworkSyncToNetwork scans first
 * through GetNetworkFileCounts and stores the result in _cachedNetworkFileCounts. It then shows a
 * preview in a confirmation dialog and, only after the user confirms, passes that stored upload
 * list to _manualNetworkSync, sending progress back to the window's controls. The two click
 * handlers open SubFolderFileBrowserDialog in cloud or local mode and keep the chosen path and
 * name in fields. In bidirectional mode, choosing one side clears the other. The count classes
 * hold per-direction totals and the FileToSync lists that decide which files are copied.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using Microsoft.Extensions.Logging;
using S3SyncForWindows;

namespace S3SyncUI
{
    // Dialog classes for sync options
    public partial class SyncOptionsDialog : Window
    {

        /// <summary>
        /// The null check on _manualNetworkSync sits before the try block, so its
        /// InvalidOperationException goes to the caller instead of the error message box below.
        /// Every later failure is caught here and reported in the window.
        /// </summary>
        private async Task PerformNetworkSyncToNetwork(SyncOptions options)
        {
            if (_manualNetworkSync == null)
            {
                throw new InvalidOperationException("Network sync is not available. Please enable network mapping in settings.");
            }

            try
            {
                _logger.LogInformation("Performing Local-to-Network sync (one-way only)...");

                // Update UI to show calculation in progress
                Dispatcher.Invoke(() =>
                {
                    StatusTextBlock.Text = "Calculating files to copy...";
                    ProgressTextBlock.Text = "Scanning local files...";
                    ProgressBar.Visibility = Visibility.Visible;
                    ProgressBar.IsIndeterminate = true;
                });

                // Check for cancellation
                _cancellationTokenSource?.Token.ThrowIfCancellationRequested();

                // First, calculate file counts
                NetworkFileCounts fileCounts = await GetNetworkFileCounts(options);

                // Cache the calculation result for use by sync method
                _cachedNetworkFileCounts = fileCounts;

                // Update UI to show calculation complete
                Dispatcher.Invoke(() =>
                {
                    ProgressBar.IsIndeterminate = false;
                    ProgressBar.Visibility = Visibility.Hidden;
                    StatusTextBlock.Text = "Ready to copy files";
                    StatusTextBlock.Foreground = System.Windows.Media.Brushes.Blue;
                    ProgressTextBlock.Text = "";
                });

                // Show file-by-file preview dialog
                var confirmDialog = new NetworkSyncConfirmationDialog(fileCounts);

                // Get preview files for the dialog
                var previewFiles = await GetNetworkPreviewFiles(options, fileCounts);
                // The preview list must be set before ShowDialog, because ShowDialog blocks until
                // the dialog closes.
                confirmDialog.SetPreviewFiles(previewFiles);
                // Setting Owner keeps the modal confirmation dialog tied to this window and above
                // it.
                confirmDialog.Owner = this;
                bool? confirmResult = confirmDialog.ShowDialog();

                // Only an explicit true continues. A result of false, or null when the dialog
                // closes without a result, leaves every file uncopied and resets the status line.
                if (confirmResult != true)
                {
                    Dispatcher.Invoke(() =>
                    {
                        StatusTextBlock.Text = "Network sync cancelled by user";
                        StatusTextBlock.Foreground = System.Windows.Media.Brushes.Orange;
                        ProgressTextBlock.Text = "";
                        ProgressBar.Visibility = Visibility.Hidden;
                    });
                    _logger.LogInformation("Network sync cancelled by user");
                    return;
                }

                // Create progress handler for local-to-network sync
                var progress = new Progress<(int current, int total, string message)>(report =>
                {
                    // Dispatcher.Invoke runs the control updates on the UI thread, whatever thread
                    // raises the report.
                    Dispatcher.Invoke(() =>
                    {
                        // A total of zero or less switches the bar to indeterminate instead of
                        // setting Maximum to zero. For example, the report (3, 10, "...") sets
                        // Maximum to 10 and Value to 3.
                        if (report.total > 0)
                        {
                            ProgressBar.Maximum = report.total;
                            ProgressBar.Value = report.current;
                            ProgressBar.IsIndeterminate = false;
                        }
                        else
                        {
                            ProgressBar.IsIndeterminate = true;
                        }
                        ProgressTextBlock.Text = report.message;
                    });
                });

                // Use custom sync method with specific file list
                if (_cachedNetworkFileCounts == null)
                {
                    // If GetNetworkFileCounts returned null, this guard throws. The general catch
                    // below then reports it as "completed with errors".
                    throw new InvalidOperationException("No cached network calculation result available");
                }
                // Only the LocalPath of each planned file is passed, so the copy uses the list
                // fixed before confirmation, with no rescan. ForceSync becomes the overwrite flag.
                // Without a token source, CancellationToken.None makes the copy uncancellable.
                await _manualNetworkSync.SyncLocalToNetworkFromListAsync(
                    _cachedNetworkFileCounts.FilesToUploadList.Select(f => f.LocalPath).ToList(), // List of specific files to sync
                    options.ForceSync,    // Overwrite existing files
                    progress,             // Progress reporting
                    _cancellationTokenSource?.Token ?? System.Threading.CancellationToken.None
                );

                _logger.LogInformation("Network sync completed successfully");
                Dispatcher.Invoke(() =>
                {
                    ProgressBar.Value = ProgressBar.Maximum;
                    ProgressBar.IsIndeterminate = false;
                    ProgressBar.Visibility = Visibility.Hidden;
                    ProgressTextBlock.Text = "";
                    StatusTextBlock.Text = "Network sync completed successfully";
                    StatusTextBlock.Foreground = System.Windows.Media.Brushes.Green;
                });

                // The counts shown come from the earlier scan, not from what the copy reported.
                // For example, an UploadSizeMB of 12.345 is shown as "12.35" by the F2 format.
                MessageBox.Show($"Network sync completed successfully!\n\nFiles copied: {_cachedNetworkFileCounts.FilesToUpload}\nTotal size: {_cachedNetworkFileCounts.UploadSizeMB:F2} MB",
                    "Network Sync Complete", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (OperationCanceledException)
            {
                // This catches cancellation from the check before the scan and from any awaited
                // step that honours the token, including the copy itself, even though the log text
                // mentions only the calculation.
                _logger.LogInformation("Network sync was cancelled during calculation");
                Dispatcher.Invoke(() =>
                {
                    StatusTextBlock.Text = "Network sync cancelled by user";
                    StatusTextBlock.Foreground = System.Windows.Media.Brushes.Orange;
                    ProgressTextBlock.Text = "";
                    ProgressBar.Visibility = Visibility.Hidden;
                });
            }
            catch (Exception ex)
            {
                // Every other failure ends here, including the missing-cache guard. The status
                // text says "completed with errors" even if no file was copied.
                _logger.LogError(ex, "Error during network sync");
                Dispatcher.Invoke(() =>
                {
                    // The bar is filled to Maximum before it is hidden, the same as on success.
                    ProgressBar.Value = ProgressBar.Maximum;
                    ProgressBar.IsIndeterminate = false;
                    ProgressBar.Visibility = Visibility.Hidden;
                    ProgressTextBlock.Text = "";
                    StatusTextBlock.Text = $"Network sync completed with errors: {ex.Message}";
                    StatusTextBlock.Foreground = System.Windows.Media.Brushes.Orange;
                });

                MessageBox.Show($"Network sync completed with errors:\n\n{ex.Message}\n\nPlease check the logs for more details.",
                    "Network Sync Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// The handler is async void but awaits nothing. The try/catch keeps any exception from the
        /// browser dialog inside this method, where it is logged and shown, so it does not escape
        /// the event handler.
        /// </summary>
        private async void SelectCloudButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var selectedDirection = GetSelectedDirection();
                // The cloud picker is refused only for LocalToS3. Bidirectional and S3ToLocal both
                // allow it.
                if (selectedDirection == SyncDirection.LocalToS3)
                {
                    MessageBox.Show("Cloud selection is not available for Local-to-Cloud sync. Please select a local folder or file instead.",
                        "Selection Not Available", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // Browsing the bucket needs _s3Service. The local picker passes null for the
                // service instead.
                if (_s3Service == null)
                {
                    MessageBox.Show("Cloud service is not available. Please configure cloud settings first.",
                        "Cloud Service Not Available", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // The final argument is true here and false in the local picker. Bucket and prefix
                // are passed in both cases.
                var dialog = new SubFolderFileBrowserDialog(_loggerFactory.CreateLogger<SubFolderFileBrowserDialog>(), _s3Service, _syncSetting.SyncFolder, _bucketName, _prefix, true);
                dialog.Owner = this;
                bool? result = dialog.ShowDialog();

                // A false or null dialog result leaves both the previous selection and its label
                // unchanged.
                if (result == true)
                {
                    _selectedCloudPath = dialog.SelectedPath;
                    _selectedCloudItemName = dialog.SelectedItemName;

                    // An empty item name still stores the path, but the label keeps its previous
                    // text.
                    if (!string.IsNullOrEmpty(_selectedCloudItemName))
                    {
                        SelectedCloudTextBlock.Text = $"☁️ {_selectedCloudItemName}";
                        SelectedCloudTextBlock.Foreground = System.Windows.Media.Brushes.Blue;
                    }

                    // If cloud is selected in bidirectional mode, clear local selection
                    if (selectedDirection == SyncDirection.Bidirectional && !string.IsNullOrEmpty(_selectedLocalPath))
                    {
                        // Only bidirectional mode enforces a single selected side. In the one-way
                        // modes, an earlier local selection stays in place.
                        _selectedLocalPath = null;
                        _selectedLocalItemName = null;
                        SelectedLocalTextBlock.Text = "No local item selected";
                        SelectedLocalTextBlock.Foreground = System.Windows.Media.Brushes.Gray;
                    }

                    _logger.LogInformation($"Selected cloud item: {_selectedCloudPath}");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error opening cloud folder browser");
                MessageBox.Show($"Error opening cloud browser: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// This mirrors SelectCloudButton_Click for the local side. It needs no cloud service, so
        /// there is no service check.
        /// </summary>
        private async void SelectLocalButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var selectedDirection = GetSelectedDirection();
                // The local picker is refused only for S3ToLocal.
                if (selectedDirection == SyncDirection.S3ToLocal)
                {
                    MessageBox.Show("Local selection is not available for Cloud-to-Local sync. Please select a cloud folder or file instead.",
                        "Selection Not Available", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                var dialog = new SubFolderFileBrowserDialog(_loggerFactory.CreateLogger<SubFolderFileBrowserDialog>(), null, _syncSetting.SyncFolder, _bucketName, _prefix, false);
                dialog.Owner = this;
                bool? result = dialog.ShowDialog();

                if (result == true)
                {
                    _selectedLocalPath = dialog.SelectedPath;
                    _selectedLocalItemName = dialog.SelectedItemName;

                    // As in the cloud picker, an empty name updates the path fields but not the
                    // label.
                    if (!string.IsNullOrEmpty(_selectedLocalItemName))
                    {
                        SelectedLocalTextBlock.Text = $"📁 {_selectedLocalItemName}";
                        SelectedLocalTextBlock.Foreground = System.Windows.Media.Brushes.Blue;
                    }

                    // If local is selected in bidirectional mode, clear cloud selection
                    if (selectedDirection == SyncDirection.Bidirectional && !string.IsNullOrEmpty(_selectedCloudPath))
                    {
                        // This clears the cloud side so that a bidirectional run starts from the
                        // local item only.
                        _selectedCloudPath = null;
                        _selectedCloudItemName = null;
                        SelectedCloudTextBlock.Text = "No cloud item selected";
                        SelectedCloudTextBlock.Foreground = System.Windows.Media.Brushes.Gray;
                    }

                    _logger.LogInformation($"Selected local item: {_selectedLocalPath}");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error opening local folder browser");
                MessageBox.Show($"Error opening folder browser: {ex.Message}", "Error", 
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }

    // Data classes to hold file counts and sync options
    public class NetworkFileCounts
    {
        /// <summary>
        /// The counts are filled by the scan. PerformNetworkSyncToNetwork reads FilesToUpload,
        /// UploadSizeMB and FilesToUploadList from this object.
        /// </summary>
        public int FilesToUpload { get; set; }
        public int FilesToDownload { get; set; }
        public int TotalFiles { get; set; }
        /// <summary>
        /// Sizes are stored as decimal megabytes and rounded only when displayed.
        /// </summary>
        public decimal UploadSizeMB { get; set; }
        public decimal DownloadSizeMB { get; set; }
        public decimal TotalSizeMB { get; set; }
        /// <summary>
        /// The list starts empty rather than null, so the Select over it in the copy step works
        /// when nothing is planned.
        /// </summary>
        public List<FileToSync> FilesToUploadList { get; set; } = new List<FileToSync>();
        public List<FileToSync> FilesToDownloadList { get; set; } = new List<FileToSync>();
    }

    /// <summary>
    /// Unlike NetworkFileCounts, the totals here are derived rather than stored. For example, 4
    /// downloads and 6 uploads give a TotalFilesToProcess of 10.
    /// </summary>
    public class BidirectionalFileCounts
    {
        public int FilesToDownload { get; set; }
        public int FilesToUpload { get; set; }
        public int TotalFilesToProcess => FilesToDownload + FilesToUpload;
        public decimal DownloadSizeMB { get; set; }
        public decimal UploadSizeMB { get; set; }
        /// <summary>
        /// TotalSizeMB is computed on every read, so it always matches the two directional sizes.
        /// </summary>
        public decimal TotalSizeMB => DownloadSizeMB + UploadSizeMB;
        /// <summary>
        /// These counts record files left out by the size and type filters that SyncOptions can
        /// switch off.
        /// </summary>
        public int SkippedLargeFiles { get; set; }
        public int SkippedNonImageFiles { get; set; }
        public List<FileToSync> FilesToDownloadList { get; set; } = new List<FileToSync>();
        public List<FileToSync> FilesToUploadList { get; set; } = new List<FileToSync>();
    }

    /// <summary>
    /// SyncOptions carries the user's choices into the sync methods. ForceSync is passed on as the
    /// overwrite flag for network copies.
    /// </summary>
    public class SyncOptions
    {
        public SyncType SyncType { get; set; }
        public SyncDirection SyncDirection { get; set; }
        public bool ForceSync { get; set; }
        public bool IncludeLargeFiles { get; set; }
        public bool IncludeNonImageFiles { get; set; }
        /// <summary>
        /// The selected paths come from the picker fields. At most one of the local and cloud
        /// selections is kept when the direction is bidirectional.
        /// </summary>
        public string SelectedLocalPath { get; set; }
        public string SelectedCloudPath { get; set; }
        public string SelectedNetworkPath { get; set; }
    }

    /// <summary>
    /// SyncDirection decides which picker is allowed: LocalToS3 blocks the cloud picker and
    /// S3ToLocal blocks the local picker.
    /// </summary>
    public enum SyncDirection
    {
        Bidirectional,
        LocalToS3,
        S3ToLocal
    }

    public enum SyncType
    {
        CloudLocal,
        LocalNetwork
    }

    /// <summary>
    /// FileToSync pairs a bucket key with a local path. Only LocalPath is used by the network copy
    /// in this file.
    /// </summary>
    public class FileToSync
    {
        public string S3Key { get; set; } = string.Empty;
        public string LocalPath { get; set; } = string.Empty;
        public long Size { get; set; }
        public DateTime LastModified { get; set; }
        /// <summary>
        /// ExistingS3File is nullable, so a file with no matching object in the bucket leaves it
        /// null.
        /// </summary>
        public S3FileInfo? ExistingS3File { get; set; }
    }

    /// <summary>
    /// S3FileInfo describes an object already in the bucket, which FileToSync can reference.
    /// </summary>
    public class S3FileInfo
    {
        public string Key { get; set; } = string.Empty;
        public long Size { get; set; }
        public DateTime LastModified { get; set; }
        /// <summary>
        /// Metadata starts as an empty dictionary, so lookups need no null check.
        /// </summary>
        public Dictionary<string, string> Metadata { get; set; } = new Dictionary<string, string>();
    }

    /// <summary>
    /// LocalToS3FileCounts holds the one-way upload plan: TotalSizeMB covers only the files in
    /// FilesToUploadList, and skipped files are counted separately.
    /// </summary>
    public class LocalToS3FileCounts
    {
        public int FilesToUpload { get; set; }
        public decimal TotalSizeMB { get; set; }
        public int SkippedLargeFiles { get; set; }
        public int SkippedNonImageFiles { get; set; }
        public List<FileToSync> FilesToUploadList { get; set; } = new List<FileToSync>();
    }

    /// <summary>
    /// S3ToLocalFileCounts mirrors LocalToS3FileCounts for downloads, with lists that start empty
    /// rather than null.
    /// </summary>
    public class S3ToLocalFileCounts
    {
        public int FilesToDownload { get; set; }
        public decimal TotalSizeMB { get; set; }
        public int SkippedLargeFiles { get; set; }
        public int SkippedNonImageFiles { get; set; }
        public List<FileToSync> FilesToDownloadList { get; set; } = new List<FileToSync>();
    }
}
