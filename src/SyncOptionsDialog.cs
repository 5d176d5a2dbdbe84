using System;
using System.IO;
using System.Windows;
using System.Windows.Media.Animation;
using Microsoft.Extensions.Logging;
using S3SyncCommon;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace S3SyncUI;

/// <summary>
/// Dialog for configuring sync options and selecting local/cloud subfolders or files
/// Combines visual browsing with advanced sync options in a single interface
/// </summary>
public partial class SyncOptionsDialog : Window
{
    /// <summary>
    /// Gets the S3 key for a local file
    /// </summary>
    private string GetS3Key(string localFilePath)
    {
        string relativePath;
        
        // Check if we're dealing with a specific file selection
        if (!string.IsNullOrEmpty(_selectedLocalPath))
        {
            // All three branches compute the same path relative to the sync folder, so the key
            // never depends on what was selected.
            if (File.Exists(_selectedLocalPath))
            {
                // Single file case: _selectedLocalPath is the actual file path
                // localFilePath is the same file, so use it directly
                relativePath = Path.GetRelativePath(_syncSetting.SyncFolder, localFilePath);
            }
            else
            {
                // Folder selection case: _selectedLocalPath is a folder
                // localFilePath is a file within that folder
                relativePath = Path.GetRelativePath(_syncSetting.SyncFolder, localFilePath);
            }
        }
        else
        {
            // Root level case: _selectedLocalPath is null or empty
            relativePath = Path.GetRelativePath(_syncSetting.SyncFolder, localFilePath);
        }
        
        // Path.Combine uses the platform separator, so backslashes are swapped for '/' to form a
        // cloud key. For example, prefix "photos" and relative "a\b.jpg" give "photos/a/b.jpg".
        var s3Key = Path.Combine(_prefix, relativePath).Replace('\\', '/');
        return s3Key;
    }

    /// <summary>
    /// Determines if a file should be uploaded
    /// </summary>
    private bool ShouldUploadFile(string localFilePath, string s3Key, List<S3FileInfo> s3Files, bool forceSync)
    {
        _logger.LogInformation($"🔍 Evaluating file: {localFilePath}");
        _logger.LogInformation($"   📁 S3 key: {s3Key}");
        
        // Check if file exists in S3
        var existingS3File = s3Files.FirstOrDefault(f => f.Key == s3Key);
        
        if (existingS3File == null)
        {
            _logger.LogInformation($"   ✅ MISSING FILE: Uploading (file doesn't exist in S3)");
            return true;
        }

        // Force sync is checked only after the missing-file check, so a file absent from the cloud
        // is logged as missing even when force is on. Either way the result is an upload.
        if (forceSync)
        {
            _logger.LogInformation($"   ✅ FORCE SYNC: Uploading (force sync enabled)");
            return true;
        }

        // Compare modification times - convert both to UTC for accurate comparison
        var localInfo = new FileInfo(localFilePath);
        _logger.LogInformation($"   📅 Local modified: {localInfo.LastWriteTimeUtc:yyyy-MM-dd HH:mm:ss}");
        _logger.LogInformation($"   📊 Local size: {localInfo.Length:N0} bytes");
        _logger.LogInformation($"   📅 S3 modified: {existingS3File.LastModified:yyyy-MM-dd HH:mm:ss}");
        _logger.LogInformation($"   📊 S3 size: {existingS3File.Size:N0} bytes");
        
        // Get original timestamp from metadata if available, otherwise use S3 LastModified
        var s3Timestamp = existingS3File.LastModified.ToUniversalTime();
        // Prefers the original local modification time stored in object metadata over
        // LastModified, since LastModified records when the upload happened rather than when the
        // file was edited locally. Without it, every uploaded file would look newer in the cloud
        // than locally.
        if (existingS3File.Metadata.ContainsKey("x-amz-meta-original-lastmodified") &&
            DateTime.TryParse(existingS3File.Metadata["x-amz-meta-original-lastmodified"], null, System.Globalization.DateTimeStyles.RoundtripKind, out var originalTimestamp))
        {
            s3Timestamp = originalTimestamp.ToUniversalTime();
            _logger.LogInformation($"   📅 S3 timestamp (from metadata): {s3Timestamp:yyyy-MM-dd HH:mm:ss} (UTC)");
        }
        else
        {
            _logger.LogInformation($"   📅 S3 timestamp (from object): {s3Timestamp:yyyy-MM-dd HH:mm:ss} (UTC)");
        }
        
        var localTimestamp = localInfo.LastWriteTimeUtc;
        _logger.LogInformation($"   📅 Local timestamp (UTC): {localTimestamp:yyyy-MM-dd HH:mm:ss}");
        
        // Add tolerance for timestamp comparison (FAT32 has 2-second precision)
        var tolerance = TimeSpan.FromSeconds(2);
        var timeDifference = localTimestamp - s3Timestamp;
        
        // Duration() is the absolute difference, so a gap of up to 2 seconds in either direction
        // counts as equal. For example, local 10:00:03 against cloud 10:00:01 gives 2 seconds and
        // is skipped. This keeps file systems that round times to 2 seconds from causing endless
        // re-uploads.
        if (timeDifference.Duration() <= tolerance)
        {
            _logger.LogInformation($"   ⚖️ EQUAL TIMESTAMPS: Not uploading (timestamps within {tolerance.TotalSeconds} second tolerance)");
            return false;
        }
        
        // This is reached only when the gap is over 2 seconds, so there is no tie left to break.
        // Local newer means upload and cloud newer means skip.
        var shouldUpload = localTimestamp > s3Timestamp;
        
        if (shouldUpload)
        {
            _logger.LogInformation($"   ✅ NEWER VERSION: Uploading (local file is newer by {timeDifference})");
        }
        else
        {
            _logger.LogInformation($"   ❌ SKIP: Not uploading (S3 file is newer by {Math.Abs(timeDifference.TotalSeconds):F1} seconds)");
        }
        
        return shouldUpload;
    }

    /// <summary>
    /// Gets the local path for an S3 key
    /// </summary>
    private string GetLocalPath(string s3Key)
    {
        // Remove prefix from S3 key to get relative path
        var relativePath = s3Key;
        // Strips the prefix and any leading '/' so the rest of the key maps below the sync folder.
        // A key without the prefix is used whole as the relative path. The match is a plain string
        // test, so "ab/x" also counts as starting with "a".
        if (s3Key.StartsWith(_prefix))
        {
            relativePath = s3Key.Substring(_prefix.Length).TrimStart('/');
        }
        
        var localPath = Path.Combine(_syncSetting.SyncFolder, relativePath);
        // The key comes from the cloud listing and could hold ".." segments or a rooted path.
        // Throwing here keeps a download from writing outside the sync folder.
        if (!IsWithinFolder(_syncSetting.SyncFolder, localPath))
        {
            throw new InvalidOperationException($"S3 key '{s3Key}' resolves to a path outside the sync folder");
        }
        return localPath;
    }

    /// <summary>
    /// Checks whether a path resolves to a location inside the given base folder
    /// </summary>
    private static bool IsWithinFolder(string baseFolder, string path)
    {
        // An empty base folder is treated as the current directory. Both paths are made full
        // before comparison so that "." and ".." segments are resolved first.
        var baseFullPath = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder);
        var fullPath = Path.GetFullPath(path);
        var relative = Path.GetRelativePath(baseFullPath, fullPath);
        // Any path that climbs out of the base (exactly "..", or starting with "..\" or "../") is
        // outside. A result that is still rooted means another drive or root. A name like "..foo"
        // stays inside because only ".." followed by a separator is tested.
        return !(relative == ".." ||
                 relative.StartsWith(".." + Path.DirectorySeparatorChar) ||
                 relative.StartsWith(".." + Path.AltDirectorySeparatorChar) ||
                 Path.IsPathRooted(relative));
    }

    /// <summary>
    /// Determines if an S3 file should be downloaded
    /// </summary>
    private bool ShouldDownloadFile(S3FileInfo s3File, string localPath, List<string> localFiles, bool forceSync, int maxFileSizeMB = 0, bool imageOnly = false)
    {
        _logger.LogInformation($"🔍 Evaluating file: {s3File.Key}");
        _logger.LogInformation($"   📁 Local path: {localPath}");
        _logger.LogInformation($"   📊 S3 size: {s3File.Size:N0} bytes");
        
        // Filter by file size if specified
        if (maxFileSizeMB > 0)
        {
            // Uses long multiplication so that large megabyte limits cannot overflow int. For
            // example, 100 MB becomes 104,857,600 bytes. A limit of 0 or less turns the size
            // filter off.
            var maxSizeBytes = maxFileSizeMB * 1024L * 1024L;
            if (s3File.Size > maxSizeBytes)
            {
                var fileSizeMB = (decimal)s3File.Size / (1024 * 1024);
                _logger.LogInformation($"   ❌ SKIP: File size {fileSizeMB:F1}MB exceeds limit {maxFileSizeMB}MB");
                return false;
            }
        }
        
        // Filter by file type if image-only mode is enabled
        if (imageOnly && !IsImageFile(s3File))
        {
            _logger.LogInformation($"   ❌ SKIP: Non-image file (image-only mode enabled)");
            return false;
        }

        // The size and image filters run before force sync, so forcing never brings down a file
        // that the filters exclude.
        if (forceSync)
        {
            _logger.LogInformation($"   ✅ FORCE SYNC: Downloading (force sync enabled)");
            return true;
        }

        // Get original timestamp from metadata if available, otherwise use S3 LastModified
        var s3Timestamp = s3File.LastModified;
        // Reads the time of the original local edit if it is stored and parseable. RoundtripKind
        // keeps the UTC or offset kind from the stored string. Otherwise the object's LastModified
        // is converted to UTC so both sides compare in UTC.
        if (s3File.Metadata.TryGetValue("x-amz-meta-original-lastmodified", out var originalTimestampStr) &&
            DateTime.TryParse(originalTimestampStr, null, System.Globalization.DateTimeStyles.RoundtripKind, out var originalTimestamp))
        {
            s3Timestamp = originalTimestamp;
            _logger.LogInformation($"   📅 S3 timestamp (from metadata): {s3Timestamp:yyyy-MM-dd HH:mm:ss} (UTC)");
        }
        else
        {
            s3Timestamp = s3File.LastModified.ToUniversalTime();
            _logger.LogInformation($"   📅 S3 timestamp (from object, converted to UTC): {s3Timestamp:yyyy-MM-dd HH:mm:ss} (UTC)");
        }

        // Check if local file exists
        if (!File.Exists(localPath))
        {
            _logger.LogInformation($"   ✅ MISSING FILE: Downloading (file doesn't exist locally)");
            return true;
        }

        // Compare modification times in UTC
        var localInfo = new FileInfo(localPath);
        _logger.LogInformation($"   📅 Local modified: {localInfo.LastWriteTime:yyyy-MM-dd HH:mm:ss}");
        _logger.LogInformation($"   📊 Local size: {localInfo.Length:N0} bytes");
        
        var localTimestamp = localInfo.LastWriteTimeUtc;
        _logger.LogInformation($"   📅 Final comparison - S3: {s3Timestamp:yyyy-MM-dd HH:mm:ss} (UTC)");
        _logger.LogInformation($"   📅 Final comparison - Local: {localTimestamp:yyyy-MM-dd HH:mm:ss} (UTC)");
        
        // Add tolerance for timestamp comparison (FAT32 has 2-second precision)
        var tolerance = TimeSpan.FromSeconds(2);
        // The sign is cloud minus local, the opposite of the upload check. A positive value means
        // the cloud copy is newer.
        var timeDifference = s3Timestamp - localTimestamp;
        
        if (timeDifference.Duration() <= tolerance)
        {
            _logger.LogInformation($"   ⚖️ EQUAL TIMESTAMPS: Not downloading (timestamps within {tolerance.TotalSeconds} second tolerance)");
            return false;
        }
        
        var shouldDownload = s3Timestamp > localTimestamp;
        
        if (shouldDownload)
        {
            _logger.LogInformation($"   ✅ NEWER VERSION: Downloading (S3 file is newer by {timeDifference})");
        }
        else
        {
            _logger.LogInformation($"   ❌ SKIP: Not downloading (local file is newer by {Math.Abs(timeDifference.TotalSeconds):F1} seconds)");
        }
        
        return shouldDownload;
    }
    private bool IsImageFile(string filePath)
    {
        var extension = Path.GetExtension(filePath).ToLowerInvariant();
        return extension == ".jpg" || extension == ".jpeg" || extension == ".png" || 
               extension == ".gif" || extension == ".bmp" || extension == ".tiff" || 
               extension == ".webp";
    }

    /// <summary>
    /// The extension is checked first. Files without an image extension are still accepted when the
    /// standard or custom content-type metadata starts with "image/". Metadata is null-checked
    /// here, unlike in ShouldDownloadFile.
    /// </summary>
    private bool IsImageFile(S3FileInfo s3File)
    {
        // Check by file extension first
        var extension = Path.GetExtension(s3File.Key).ToLowerInvariant();
        if (extension == ".jpg" || extension == ".jpeg" || extension == ".png" || 
            extension == ".gif" || extension == ".bmp" || extension == ".tiff" || extension == ".webp")
        {
            return true;
        }

        // Check metadata for Content-Type
        if (s3File.Metadata != null)
        {
            if (s3File.Metadata.ContainsKey("Content-Type"))
            {
                var contentType = s3File.Metadata["Content-Type"].ToLowerInvariant();
                if (contentType.StartsWith("image/"))
                    return true;
            }
            
            // Check for custom metadata
            if (s3File.Metadata.ContainsKey("x-amz-meta-content-type"))
            {
                var contentType = s3File.Metadata["x-amz-meta-content-type"].ToLowerInvariant();
                if (contentType.StartsWith("image/"))
                    return true;
            }
        }

        return false;
    }

    private void ClearSelectionButton_Click(object sender, RoutedEventArgs e)
    {
        ClearSelections();
    }

    private void ClearSelections()
    {
        _selectedLocalPath = null;
        _selectedCloudPath = null;
        _selectedLocalItemName = null;
        _selectedCloudItemName = null;
        
        SelectedLocalTextBlock.Text = "No local item selected";
        SelectedLocalTextBlock.Foreground = System.Windows.Media.Brushes.Gray;
        SelectedCloudTextBlock.Text = "No cloud item selected";
        SelectedCloudTextBlock.Foreground = System.Windows.Media.Brushes.Gray;
        
        _logger.LogInformation("Cleared all subfolder/file selections");
    }
    
    private void ClearNetworkSelections()
    {
        _selectedLocalPath = null;
        _selectedNetworkPath = null;
        _selectedLocalItemName = null;
        _selectedNetworkItemName = null;
        
        SelectedLocalNetworkTextBlock.Text = "No local item selected";
        SelectedLocalNetworkTextBlock.Foreground = System.Windows.Media.Brushes.Gray;
        SelectedNetworkTextBlock.Text = "No network item selected";
        SelectedNetworkTextBlock.Foreground = System.Windows.Media.Brushes.Gray;
        
        _logger.LogInformation("Cleared all network subfolder/file selections");
    }

    /// <summary>
    /// A direction change clears both selections first. A selection made for one direction would
    /// then never be applied to another.
    /// </summary>
    private void SyncDirectionRadio_Checked(object sender, RoutedEventArgs e)
    {
        // Clear selection when sync direction changes
        ClearSelections();
        
        // Update button states based on selected sync direction
        UpdateSelectionButtonStates();
        
        // Update force sync checkbox state
        UpdateForceSyncCheckBoxState();
    }


    private void UpdateSelectionButtonStates()
    {
        var selectedDirection = GetSelectedDirection();
        
        switch (selectedDirection)
        {
            case SyncDirection.LocalToS3:
                // Only allow local selection (upload only)
                SelectLocalButton.IsEnabled = true;
                SelectCloudButton.IsEnabled = false;
                SelectLocalButton.ToolTip = "Select a local folder or file to upload";
                SelectCloudButton.ToolTip = "Cloud selection not available for Local-to-Cloud sync";
                break;
                
            case SyncDirection.S3ToLocal:
                // Only allow cloud selection (download only)
                SelectLocalButton.IsEnabled = false;
                SelectCloudButton.IsEnabled = true;
                SelectLocalButton.ToolTip = "Local selection not available for Cloud-to-Local sync";
                SelectCloudButton.ToolTip = "Select a cloud folder or file to download";
                break;
                
            case SyncDirection.Bidirectional:
                // Allow both local and cloud selections
                SelectLocalButton.IsEnabled = true;
                SelectCloudButton.IsEnabled = true;
                SelectLocalButton.ToolTip = "Select a local folder or file (will clear cloud selection)";
                SelectCloudButton.ToolTip = "Select a cloud folder or file (will clear local selection)";
                break;
        }
    }
    
    private void UpdateForceSyncCheckBoxState()
    {
        var selectedDirection = GetSelectedDirection();
        
        switch (selectedDirection)
        {
            // Bidirectional turns off force and also unchecks it. A value left checked from
            // another direction would otherwise still be read when syncing.
            case SyncDirection.Bidirectional:
                // Disable force sync for bidirectional sync since it would sync all files
                ForceSyncCheckBox.IsEnabled = false;
                ForceSyncCheckBox.IsChecked = false;
                ForceSyncCheckBox.ToolTip = "Force sync is not available for bidirectional sync (would sync all files)";
                break;
                
            // Unlike the bidirectional case, this leaves IsChecked as it was.
            default:
                // Enable force sync for local-to-cloud and cloud-to-local
                ForceSyncCheckBox.IsEnabled = true;
                ForceSyncCheckBox.ToolTip = "Re-sync all files regardless of modification time";
                break;
        }
    }

    private void NetworkSyncDirectionRadio_Checked(object sender, RoutedEventArgs e)
    {
        // Clear selection when sync direction changes
        ClearNetworkSelections();
        
        // Update button states based on selected sync direction
        UpdateNetworkSelectionButtonStates();
    }
    
    private void SelectLocalNetworkButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var selectedDirection = GetSelectedNetworkDirection();
            if (selectedDirection == SyncDirection.S3ToLocal)
            {
                MessageBox.Show("Local selection is not available for Network-to-Local sync. Please select a network folder or file instead.", 
                    "Selection Not Available", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // 🔒 CRITICAL: For Local-to-Network sync, we don't need cloud files
            // Only local files should be shown since the dialog is designed for browsing local files
            var localBrowserLogger = _loggerFactory.CreateLogger<SubFolderFileBrowserDialog>();
            var localBrowserDialog = new SubFolderFileBrowserDialog(localBrowserLogger, null, _syncSetting.SyncFolder, _bucketName, _prefix, false);
            localBrowserDialog.Owner = this;
            
            var result = localBrowserDialog.ShowDialog();
            
            if (result == true)
            {
                _selectedLocalPath = localBrowserDialog.SelectedPath;
                _selectedLocalItemName = localBrowserDialog.SelectedItemName; // Store display name
                
                // Update the text blocks for visual feedback
                if (!string.IsNullOrEmpty(_selectedLocalItemName))
                {
                    SelectedLocalNetworkTextBlock.Text = $"📁 {_selectedLocalItemName}";
                    SelectedLocalNetworkTextBlock.Foreground = System.Windows.Media.Brushes.Blue;
                }
                
                // IMPORTANT: Clear network selection when selecting local in bidirectional mode
                if (selectedDirection == SyncDirection.Bidirectional && !string.IsNullOrEmpty(_selectedNetworkPath))
                {
                    _selectedNetworkPath = null;
                    _selectedNetworkItemName = null;
                    SelectedNetworkTextBlock.Text = "No network item selected";
                    SelectedNetworkTextBlock.Foreground = System.Windows.Media.Brushes.Gray;
                }
                
                _logger.LogInformation($"Selected local item for network sync: {_selectedLocalPath}");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error opening local folder browser for network sync");
            MessageBox.Show($"Error opening folder browser: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
    
    private void SelectNetworkButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var selectedDirection = GetSelectedNetworkDirection();
            if (selectedDirection == SyncDirection.LocalToS3)
            {
                MessageBox.Show("Network selection is not available for Local-to-Network sync. Please select a local folder or file instead.", 
                    "Selection Not Available", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Create a generic network browser dialog for NetworkFolder only
            var networkBrowserLogger = _loggerFactory.CreateLogger<NetworkFolderBrowserDialog>();
            var networkBrowserDialog = new NetworkFolderBrowserDialog(networkBrowserLogger, _syncSetting.NetworkFolder);
            
            networkBrowserDialog.Owner = this;
            
            var result = networkBrowserDialog.ShowDialog();
            
            if (result == true)
            {
                _selectedNetworkPath = networkBrowserDialog.SelectedPath;
                _selectedNetworkItemName = networkBrowserDialog.SelectedItemName; // Store display name
                
                // Update the text blocks for visual feedback
                if (!string.IsNullOrEmpty(_selectedNetworkItemName))
                {
                    SelectedNetworkTextBlock.Text = $"📁 {_selectedNetworkItemName}";
                    SelectedNetworkTextBlock.Foreground = System.Windows.Media.Brushes.Blue;
                }
                
                // IMPORTANT: Clear local selection when selecting network in bidirectional mode
                if (selectedDirection == SyncDirection.Bidirectional && !string.IsNullOrEmpty(_selectedLocalPath))
                {
                    _selectedLocalPath = null;
                    _selectedLocalItemName = null;
                    SelectedLocalNetworkTextBlock.Text = "No local item selected";
                    SelectedLocalNetworkTextBlock.Foreground = System.Windows.Media.Brushes.Gray;
                }
                
                _logger.LogInformation($"Selected network item: {_selectedNetworkPath}");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error opening network folder browser");
            MessageBox.Show($"Error opening network folder browser: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
    
    /// <summary>
    /// This resets the paths, text and gray color as ClearNetworkSelections does.
    /// </summary>
    private void ClearNetworkSelectionButton_Click(object sender, RoutedEventArgs e)
    {
        _selectedLocalPath = null;
        _selectedNetworkPath = null;
        _selectedLocalItemName = null;
        _selectedNetworkItemName = null;
        
        SelectedLocalNetworkTextBlock.Text = "No local item selected";
        SelectedLocalNetworkTextBlock.Foreground = System.Windows.Media.Brushes.Gray;
        SelectedNetworkTextBlock.Text = "No network item selected";
        SelectedNetworkTextBlock.Foreground = System.Windows.Media.Brushes.Gray;
    }

    private void UpdateNetworkSelectionButtonStates()
    {
        var selectedDirection = GetSelectedNetworkDirection();
        
        switch (selectedDirection)
        {
            case SyncDirection.LocalToS3:
                // Only allow local selection (upload only)
                SelectLocalNetworkButton.IsEnabled = true;
                SelectNetworkButton.IsEnabled = false;
                SelectLocalNetworkButton.ToolTip = "Select a local folder or file to upload to network";
                SelectNetworkButton.ToolTip = "Network selection not available for Local-to-Network sync";
                break;
                
            case SyncDirection.S3ToLocal:
                // Only allow network selection (download only)
                SelectLocalNetworkButton.IsEnabled = false;
                SelectNetworkButton.IsEnabled = true;
                SelectLocalNetworkButton.ToolTip = "Local selection not available for Network-to-Local sync";
                SelectNetworkButton.ToolTip = "Select a network folder or file to download";
                break;
                
            case SyncDirection.Bidirectional:
                // Allow both local and network selections
                SelectLocalNetworkButton.IsEnabled = true;
                SelectNetworkButton.IsEnabled = true;
                SelectLocalNetworkButton.ToolTip = "Select a local folder or file (will clear network selection)";
                SelectNetworkButton.ToolTip = "Select a network folder or file (will clear local selection)";
                break;
        }
    }

    /// <summary>
    /// Converts UI FileToSync list to common FileToSync list
    /// </summary>
    private List<S3SyncCommon.FileToSync> ConvertToCommonFileToSync(List<S3SyncUI.FileToSync> uiFiles)
    {
        // Only the key, size and LastModified of the existing cloud file are copied, so its
        // metadata is not carried into the common type.
        return uiFiles.Select(ui => new S3SyncCommon.FileToSync
        {
            S3Key = ui.S3Key,
            LocalPath = ui.LocalPath,
            Size = ui.Size,
            LastModified = ui.LastModified,
            ExistingS3File = ui.ExistingS3File != null ? new S3SyncCommon.S3FileInfo
            {
                Key = ui.ExistingS3File.Key,
                Size = ui.ExistingS3File.Size,
                LastModified = ui.ExistingS3File.LastModified
            } : null
        }).ToList();
    }

    /// <summary>
    /// Calculates timestamp-based file counts for cloud sync
    /// </summary>
    private async Task<BidirectionalFileCounts> CalculateCloudFileCounts(SyncOptions options)
    {
        // A size limit of 0 means no limit for the helpers below. Including large files therefore
        // turns the limit off.
        int maxFileSizeMB = options.IncludeLargeFiles ? 0 : _maxFileSize;
        bool excludeNonImageFiles = !options.IncludeNonImageFiles;
        
        switch (options.SyncDirection)
        {
            case SyncDirection.Bidirectional:
                return await GetBidirectionalFileCounts(options, maxFileSizeMB, excludeNonImageFiles, 
                    _cancellationTokenSource?.Token ?? CancellationToken.None);
                    
            case SyncDirection.LocalToS3:
                // For local to cloud, a SafeManualSync carries the size and image filters
                var countingSync = new SafeManualSync(
                    _loggerFactory.CreateLogger<S3SyncCommon.SafeManualSync>(),
                    _s3Service, _syncSetting.SyncFolder, _removePrefix, maxFileSizeMB, excludeNonImageFiles, verbose: false);
                
                var localToS3Counts = await GetLocalToS3FileCounts(countingSync, options.ForceSync,
                    _cancellationTokenSource?.Token ?? CancellationToken.None);
                
                return new BidirectionalFileCounts
                {
                    FilesToUpload = localToS3Counts.FilesToUpload,
                    FilesToDownload = 0,
                    SkippedLargeFiles = localToS3Counts.SkippedLargeFiles,
                    SkippedNonImageFiles = localToS3Counts.SkippedNonImageFiles
                };
                
            case SyncDirection.S3ToLocal:
                var s3ToLocalCounts = await GetS3ToLocalFileCounts(options, maxFileSizeMB, excludeNonImageFiles,
                    _cancellationTokenSource?.Token ?? CancellationToken.None);
                
                return new BidirectionalFileCounts
                {
                    FilesToUpload = 0,
                    FilesToDownload = s3ToLocalCounts.FilesToDownload,
                    SkippedLargeFiles = s3ToLocalCounts.SkippedLargeFiles,
                    SkippedNonImageFiles = s3ToLocalCounts.SkippedNonImageFiles
                };
                
            default:
                throw new ArgumentException($"Unknown sync direction: {options.SyncDirection}");
        }
    }

    /// <summary>
    /// Gets network path from local path for manual network sync
    /// </summary>
    private string GetNetworkPathFromLocalPath(string localPath)
    {
        // Returns an empty string, not a path, when no network sync object exists, so callers must
        // check for it.
        if (_manualNetworkSync == null) return string.Empty;
        
        var relativePath = Path.GetRelativePath(_syncSetting.SyncFolder, localPath);
        return Path.Combine(_syncSetting.NetworkFolder, relativePath);
    }

    /// <summary>
    /// Gets local path from network path for manual network sync
    /// </summary>
    private string GetLocalPathFromNetworkPath(string networkPath)
    {
        if (_manualNetworkSync == null) return string.Empty;
        
        var relativePath = Path.GetRelativePath(_syncSetting.NetworkFolder, networkPath);
        return Path.Combine(_syncSetting.SyncFolder, relativePath);
    }

    /// <summary>
    /// Gets file preview items for Local to S3 sync
    /// </summary>
    private async Task<List<FilePreviewItem>> GetLocalToS3PreviewFiles(SyncOptions options, LocalToS3FileCounts fileCounts)
    {
        var fileItems = new List<FilePreviewItem>();
        
        try
        {
            if (fileCounts.FilesToUploadList != null && fileCounts.FilesToUploadList.Count > 0)
            {
                foreach (var file in fileCounts.FilesToUploadList)
                {
                    var fileInfo = new FileInfo(file.LocalPath);
                    var reason = "File does not exist in cloud";
                    
                    if (file.ExistingS3File != null)
                    {
                        // This uses local time against the cloud LastModified, not the metadata
                        // time. It affects only the reason shown, not which files are listed.
                        if (fileInfo.LastWriteTime > file.ExistingS3File.LastModified)
                        {
                            reason = "File is newer locally";
                        }
                        else
                        {
                            reason = "File will be updated";
                        }
                    }
                    
                    fileItems.Add(new FilePreviewItem
                    {
                        FileName = Path.GetRelativePath(_syncSetting.SyncFolder, file.LocalPath),
                        SizeText = FormatFileSize(fileInfo.Length),
                        Action = "Upload",
                        Reason = reason,
                        SizeBytes = fileInfo.Length
                    });
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting Local-to-S3 preview files");
            // Logs and rethrows, so the caller gets the original exception and no partial list.
            throw;
        }

        return fileItems;
    }

    /// <summary>
    /// The selected file itself, or every file under the selected folder.
    /// </summary>
    private Task<List<string>> GetLocalFilesFromSelectedItemAsync(string localPath)
    {
        if (File.Exists(localPath))
            return Task.FromResult(new List<string> { localPath });
        return Task.FromResult(Directory.Exists(localPath)
            ? Directory.GetFiles(localPath, "*", SearchOption.AllDirectories).ToList()
            : new List<string>());
    }

    /// <summary>
    /// The local files that the selected cloud key or prefix maps to.
    /// </summary>
    private Task<List<string>> GetLocalFilesForSelectedCloudItemAsync(string cloudPath)
    {
        return GetLocalFilesFromSelectedItemAsync(GetLocalPath(cloudPath));
    }

    private Task<List<string>> GetAllLocalFilesAsync()
    {
        return GetLocalFilesFromSelectedItemAsync(_syncSetting.SyncFolder);
    }

    /// <summary>
    /// The cloud prefix of a local folder. Backslashes become '/' and a trailing '/' is added, so
    /// "Photos\2020" under the sync folder becomes _prefix + "Photos/2020/"; without that slash the
    /// prefix would also match a sibling such as "Photos/2020b". The sync folder itself gives "",
    /// which lists everything under the prefix.
    /// </summary>
    private string GetS3PrefixForLocalFolder(string localFolder)
    {
        var relativePath = Path.GetRelativePath(_syncSetting.SyncFolder, localFolder);
        return relativePath == "." ? "" : _prefix + relativePath.Replace("\\", "/") + "/";
    }

    /// <summary>
    /// The cloud files under the prefix of a local folder.
    /// </summary>
    private Task<List<S3FileInfo>> GetS3FilesForSelectedFolderAsync(string localFolder, CancellationToken cancellationToken)
    {
        return GetS3FilesForPath(GetS3PrefixForLocalFolder(localFolder), cancellationToken);
    }

    /// <summary>
    /// What a local-to-cloud sync of uploadPath (a file or folder) would upload, compared against the
    /// cloud as SyncSelectedLocalItemAsync compares it: files over the SafeManualSync's size limit
    /// and, when it skips them, non-images are counted and left out; the rest are kept when
    /// ShouldUploadFile says so. Without uploadPath it is the SafeManualSync's folder, or the selected
    /// file when that folder was taken from it, since the run then uploads that file alone.
    /// </summary>
    private async Task<LocalToS3FileCounts> GetLocalToS3FileCounts(SafeManualSync safeSync, bool forceSync, CancellationToken cancellationToken, string? uploadPath = null)
    {
        uploadPath ??= File.Exists(_selectedLocalPath) && Path.GetDirectoryName(_selectedLocalPath) == safeSync.SyncFolder
            ? _selectedLocalPath
            : safeSync.SyncFolder;
        var counts = new LocalToS3FileCounts();
        var localFiles = await GetLocalFilesFromSelectedItemAsync(uploadPath);
        var s3Files = File.Exists(uploadPath)
            ? await GetS3FilesForLocalFiles(localFiles, cancellationToken)
            : Path.GetFullPath(uploadPath) == Path.GetFullPath(_syncSetting.SyncFolder)
                ? await GetS3FilesForPath(string.Empty, cancellationToken)
                : await GetS3FilesForSelectedFolderAsync(uploadPath, cancellationToken);

        foreach (var localFile in localFiles)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var fileInfo = new FileInfo(localFile);
            if (safeSync.MaxFileSizeMB > 0 && fileInfo.Length > safeSync.MaxFileSizeMB * 1024L * 1024L)
            {
                counts.SkippedLargeFiles++;
                continue;
            }
            if (safeSync.SkipNonImageFiles && !IsImageFile(localFile))
            {
                counts.SkippedNonImageFiles++;
                continue;
            }
            var s3Key = GetS3Key(localFile);
            if (ShouldUploadFile(localFile, s3Key, s3Files, forceSync))
            {
                counts.FilesToUploadList.Add(new FileToSync
                {
                    S3Key = s3Key,
                    LocalPath = localFile,
                    Size = fileInfo.Length,
                    LastModified = fileInfo.LastWriteTimeUtc,
                    ExistingS3File = s3Files.FirstOrDefault(f => f.Key == s3Key)
                });
            }
        }

        counts.FilesToUpload = counts.FilesToUploadList.Count;
        counts.TotalSizeMB = counts.FilesToUploadList.Sum(f => (decimal)f.Size) / (1024 * 1024);
        return counts;
    }

    /// <summary>
    /// Both lists of a bidirectional sync, each of what PerformUnifiedSync's run of the same selection
    /// moves. A cloud selection (which wins) downloads as selected and uploads its local counterpart,
    /// as PerformBidirectionalSyncForCloudSelection does; a local selection uploads itself and
    /// downloads its key or prefix in the options copied as PerformBidirectionalSyncForLocalSelection
    /// copies them. With no selection both sides cover the whole sync folder.
    /// </summary>
    private async Task<BidirectionalFileCounts> GetBidirectionalFileCounts(SyncOptions options, int maxFileSizeMB, bool excludeNonImageFiles, CancellationToken cancellationToken)
    {
        var uploadPath = _syncSetting.SyncFolder;
        var downloadOptions = options;
        if (!string.IsNullOrEmpty(options.SelectedCloudPath))
        {
            uploadPath = GetLocalPath(options.SelectedCloudPath.TrimEnd('/'));
        }
        else if (!string.IsNullOrEmpty(options.SelectedLocalPath))
        {
            uploadPath = options.SelectedLocalPath;
            downloadOptions = new SyncOptions
            {
                SyncDirection = options.SyncDirection,
                ForceSync = options.ForceSync,
                SelectedCloudPath = File.Exists(options.SelectedLocalPath)
                    ? GetS3Key(options.SelectedLocalPath)
                    : GetS3PrefixForLocalFolder(options.SelectedLocalPath)
            };
        }

        var downloads = await GetS3ToLocalFileCounts(downloadOptions, maxFileSizeMB, excludeNonImageFiles, cancellationToken);
        var uploadSync = new SafeManualSync(_loggerFactory.CreateLogger<SafeManualSync>(), _s3Service, _syncSetting.SyncFolder, _removePrefix,
            maxFileSizeMB, excludeNonImageFiles, verbose: false);
        var uploads = await GetLocalToS3FileCounts(uploadSync, options.ForceSync, cancellationToken, uploadPath);

        return new BidirectionalFileCounts
        {
            FilesToDownload = downloads.FilesToDownload,
            FilesToUpload = uploads.FilesToUpload,
            DownloadSizeMB = downloads.TotalSizeMB,
            UploadSizeMB = uploads.TotalSizeMB,
            SkippedLargeFiles = downloads.SkippedLargeFiles + uploads.SkippedLargeFiles,
            SkippedNonImageFiles = downloads.SkippedNonImageFiles + uploads.SkippedNonImageFiles,
            FilesToDownloadList = downloads.FilesToDownloadList,
            FilesToUploadList = uploads.FilesToUploadList
        };
    }
}
