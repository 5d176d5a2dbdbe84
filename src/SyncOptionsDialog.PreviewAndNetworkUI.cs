/*
 * Turns the file lists already worked out for a sync into preview rows for the dialog, and drives
 * the status text and progress bar for manual network copies. Each preview builder walks its
 * download and upload lists and makes every path relative to _syncSetting.SyncFolder. It picks a
 * reason by comparing on-disk write times with the listed timestamps and formats sizes through
 * FormatFileSize. The S3 builders log and rethrow failures, while the network builder logs and
 * returns whatever rows it has. Only the progress handler marshals through the Dispatcher, so the
 * other state methods touch controls directly and need the UI thread.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Extensions.Logging;
using S3SyncCommon;
using Amazon.S3;
using Amazon.S3.Model;

namespace S3SyncUI;

/// <summary>
/// Interaction logic for SyncOptionsDialog.xaml
/// </summary>
public partial class SyncOptionsDialog : Window
{
    #region File Preview Methods
    
    // Get preview files for S3-to-Local sync
    private async Task<List<FilePreviewItem>> GetS3ToLocalPreviewFiles(SyncOptions options, S3ToLocalFileCounts fileCounts)
    {
        // Stays empty, and is returned that way, when the download list is null or has no entries.
        var previewFiles = new List<FilePreviewItem>();
        
        try
        {
            // Use the file lists from fileCounts instead of re-scanning cloud
            if (fileCounts.FilesToDownloadList != null && fileCounts.FilesToDownloadList.Count > 0)
            {
                // Add all files from the FilesToDownloadList
                foreach (var file in fileCounts.FilesToDownloadList)
                {
                    // Get relative path from sync folder for display
                    string relativePath = Path.GetRelativePath(_syncSetting.SyncFolder, file.LocalPath);
                    
                    // The default reason holds when no local copy exists; an existing copy
                    // switches it to one of two update reasons.
                    string reason = "File does not exist locally";
                    if (File.Exists(file.LocalPath))
                    {
                        var fileInfo = new FileInfo(file.LocalPath);
                        // A local write time older than the cloud LastModified means the cloud
                        // copy is newer. Equal or later local times still get a row, labelled as
                        // an update, because every file in the list becomes a row here.
                        if (fileInfo.LastWriteTime < file.LastModified)
                        {
                            reason = "File is newer in cloud";
                        }
                        else
                        {
                            reason = "File will be updated";
                        }
                    }
                    
                    // SizeBytes keeps the raw count next to the formatted text, so 1536 bytes is
                    // stored as 1536 and shown as 1.5 KB.
                    previewFiles.Add(new FilePreviewItem
                    {
                        FileName = relativePath, // Use relative path for display
                        SizeText = FormatFileSize(file.Size),
                        Action = "Download",
                        Reason = reason,
                        SizeBytes = file.Size
                    });
                }
                
                // This return and the one at the end give the same list; the later one covers the
                // null or empty case.
                return previewFiles;
            }
        }
        catch (Exception ex)
        {
            // The error is logged and rethrown, so the caller sees the failure rather than a
            // partial list.
            _logger.LogError(ex, "Error getting S3-to-Local preview files");
            throw;
        }
        
        return previewFiles;
    }
    
    // Get preview files for cloud sync operations
    private async Task<List<FilePreviewItem>> GetCloudPreviewFiles(SyncOptions options, BidirectionalFileCounts fileCounts)
    {
        var previewFiles = new List<FilePreviewItem>();
        
        try
        {
            // Process all files from the FilesToDownloadList (S3 → Local - files to be downloaded)
            if (fileCounts.FilesToDownloadList != null)
            {
                // Download rows are added first and upload rows after them, so one list holds both
                // directions in that order.
                foreach (var file in fileCounts.FilesToDownloadList)
                {
                    // Get relative path from sync folder for display
                    string relativePath = Path.GetRelativePath(_syncSetting.SyncFolder, file.LocalPath);
                    
                    string reason = "File does not exist locally";
                    if (File.Exists(file.LocalPath))
                    {
                        var fileInfo = new FileInfo(file.LocalPath);
                        if (fileInfo.LastWriteTime < file.LastModified)
                        {
                            reason = "File is newer in cloud";
                        }
                        else
                        {
                            reason = "File will be updated";
                        }
                    }
                    
                    previewFiles.Add(new FilePreviewItem
                    {
                        FileName = relativePath, // Use relative path for display
                        SizeText = FormatFileSize(file.Size),
                        Action = "Download",
                        Reason = reason,
                        SizeBytes = file.Size
                    });
                }
            }
            
            // Process all files from the FilesToUploadList (Local → S3 - files to be uploaded)
            if (fileCounts.FilesToUploadList != null)
            {
                foreach (var file in fileCounts.FilesToUploadList)
                {
                    // Get relative path from sync folder for display
                    string relativePath = Path.GetRelativePath(_syncSetting.SyncFolder, file.LocalPath);
                    
                    // For uploads the known cloud object decides the reason, not a local file
                    // check: a null ExistingS3File means the file is absent in the cloud.
                    string reason = "File does not exist in cloud";
                    if (file.ExistingS3File != null)
                    {
                        var fileInfo = new FileInfo(file.LocalPath);
                        // A local copy edited after the cloud object was last modified reads as
                        // newer locally; an equal or older time is labelled as an update.
                        if (fileInfo.LastWriteTime > file.ExistingS3File.LastModified)
                        {
                            reason = "File is newer locally";
                        }
                        else
                        {
                            reason = "File will be updated";
                        }
                    }
                    
                    previewFiles.Add(new FilePreviewItem
                    {
                        FileName = relativePath, // Use relative path for display
                        SizeText = FormatFileSize(file.Size),
                        Action = "Upload",
                        Reason = reason,
                        SizeBytes = file.Size
                    });
                }
            }
        }
        catch (Exception ex)
        {
            // As in the S3-to-Local builder, the error is logged and rethrown instead of returning
            // a partial list.
            _logger.LogError(ex, "Error getting cloud preview files");
            throw;
        }
        
        return previewFiles;
    }
    
    // Get preview files for network sync operations
    private async Task<List<FilePreviewItem>> GetNetworkPreviewFiles(SyncOptions options, NetworkFileCounts fileCounts)
    {
        var previewFiles = new List<FilePreviewItem>();
        
        try
        {
            // Without a manual network sync object there is nothing to preview, so an empty list
            // returns before either list is read.
            if (_manualNetworkSync == null)
                return previewFiles;
            
            // Use the file lists from fileCounts instead of re-scanning network
            if (fileCounts.FilesToUploadList != null && fileCounts.FilesToUploadList.Count > 0)
            {
                // Process files from the FilesToUploadList
                foreach (var file in fileCounts.FilesToUploadList)
                {
                    // Each file has its own try, so a file whose paths fail is skipped with a
                    // warning and the remaining files still appear.
                    try
                    {
                        string networkPath = GetNetworkPathFromLocalPath(file.LocalPath);
                        string reason = "File does not exist in network";
                        
                        // The reason depends on whether the mapped network path exists on disk. If
                        // it does, a listed LastModified later than the network file's write time
                        // means the local copy is newer.
                        if (File.Exists(networkPath))
                        {
                            var networkFileInfo = new FileInfo(networkPath);
                            if (file.LastModified > networkFileInfo.LastWriteTime)
                            {
                                reason = "File is newer than network version";
                            }
                            else
                            {
                                reason = "File will be updated in network";
                            }
                        }
                        
                        // Get relative path from sync folder for display
                        string relativePath = Path.GetRelativePath(_syncSetting.SyncFolder, file.LocalPath);
                        
                        previewFiles.Add(new FilePreviewItem
                        {
                            FileName = relativePath, // Use relative path for display
                            SizeText = FormatFileSize(file.Size),
                            Action = "Upload",
                            Reason = reason,
                            SizeBytes = file.Size
                        });
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, $"Error processing file for preview: {file.LocalPath}");
                    }
                }
            }
            
            // Process files from the FilesToDownloadList (Network → Local)
            if (fileCounts.FilesToDownloadList != null && fileCounts.FilesToDownloadList.Count > 0)
            {
                // Network-to-local rows follow the upload rows, with the same per-file skip on
                // error.
                foreach (var file in fileCounts.FilesToDownloadList)
                {
                    try
                    {
                        string reason = "File does not exist locally";
                        
                        if (File.Exists(file.LocalPath))
                        {
                            var localFileInfo = new FileInfo(file.LocalPath);
                            // Here the listed LastModified is treated as the network side's time
                            // and compared with the local copy's write time.
                            if (file.LastModified > localFileInfo.LastWriteTime)
                            {
                                reason = "File is newer in network";
                            }
                            else
                            {
                                reason = "File will be updated locally";
                            }
                        }
                        
                        // Get relative path from sync folder for display
                        string relativePath = Path.GetRelativePath(_syncSetting.SyncFolder, file.LocalPath);
                        
                        previewFiles.Add(new FilePreviewItem
                        {
                            FileName = relativePath, // Use relative path for display
                            SizeText = FormatFileSize(file.Size),
                            Action = "Download",
                            Reason = reason,
                            SizeBytes = file.Size
                        });
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, $"Error processing file for preview: {file.LocalPath}");
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // This catch does not rethrow, so the caller gets whatever rows were collected before
            // the failure.
            _logger.LogError(ex, "Error getting network preview files");
        }
        
        return previewFiles;
    }
    
    // Helper method to format file size
    private string FormatFileSize(long bytes)
    {
        // Divides by 1024 until the value is under 1024 or the unit reaches TB, the last entry.
        // For example, 1536 gives 1.5 KB, 1048576 gives 1 MB, and 2^50 bytes stays at 1024 TB.
        string[] sizes = { "B", "KB", "MB", "GB", "TB" };
        double len = bytes;
        int order = 0;
        
        while (len >= 1024 && order < sizes.Length - 1)
        {
            order++;
            len /= 1024;
        }
        
        // The 0.## format rounds to two places and drops trailing zeros, so 1024 prints as 1 KB.
        // Zero and negative values skip the loop and print in B.
        return $"{len:0.##} {sizes[order]}";
    }

    /// <summary>
    /// Returns true for every input; the arguments only feed the log lines.
    /// </summary>
    private bool ShouldUploadNetworkFile(string localPath, string networkPath, bool forceSync)
    {
        _logger.LogInformation($"🔍 ShouldUploadNetworkFile: {Path.GetFileName(localPath)}");
        _logger.LogInformation($"   📁 Local path: {localPath}");
        _logger.LogInformation($"   📁 Network path: {networkPath}");

        // Always upload (copy) files regardless of timestamps or existence
        _logger.LogInformation("   ✅ UPLOAD: Network sync always copies files (no timestamp comparison)");
        return true;
    }

    /// <summary>
    /// Like the upload check, this returns true for every input and uses its arguments only for
    /// logging.
    /// </summary>
    private async Task<bool> ShouldDownloadNetworkFile(string networkPath, string localPath, bool forceSync)
    {
        _logger.LogInformation($"🔍 ShouldDownloadNetworkFile: {Path.GetFileName(networkPath)}");
        _logger.LogInformation($"   📁 Network path: {networkPath}");
        _logger.LogInformation($"   📁 Local path: {localPath}");

        // Always download (copy) files regardless of timestamps or existence
        _logger.LogInformation("   ✅ DOWNLOAD: Network sync always copies files (no timestamp comparison)");
        return true;
    }


    #endregion
    
    #region Manual Network UI Methods
    
    // Show NetworkCalculating UI state
    private void ShowNetworkCalculatingUI()
    {
        // Sets the bar to indeterminate because totals are unknown while scanning. Foreground is
        // left as the previous state set it.
        StatusTextBlock.Text = "Calculating files to copy...";
        ProgressTextBlock.Text = "Scanning local files...";
        ProgressBar.Visibility = Visibility.Visible;
        ProgressBar.IsIndeterminate = true;
    }
    
    // Show NetworkReady UI state
    private void ShowNetworkReadyUI()
    {
        // Clears the indeterminate mode set while calculating before hiding the bar; blue marks
        // the waiting state.
        ProgressBar.IsIndeterminate = false;
        ProgressBar.Visibility = Visibility.Collapsed;
        StatusTextBlock.Text = "Ready to copy files";
        StatusTextBlock.Foreground = System.Windows.Media.Brushes.Blue;
        ProgressTextBlock.Text = "";
    }
    
    // Show NetworkCancelled UI state
    private void ShowNetworkCancelledUI()
    {
        // Orange marks cancellation. IsIndeterminate is left as it was.
        StatusTextBlock.Text = "Network sync cancelled by user";
        StatusTextBlock.Foreground = System.Windows.Media.Brushes.Orange;
        ProgressTextBlock.Text = "";
        ProgressBar.Visibility = Visibility.Collapsed;
    }
    
    // Handle progress updates from manual network sync
    private void OnNetworkProgressUpdate((int completed, int total, string message) progress)
    {
        // Invoke runs the update on the UI thread and blocks the caller until it finishes, so
        // progress can be reported from background work.
        Dispatcher.Invoke(() =>
        {
            // Update progress bar
            if (progress.total > 0)
            {
                // Maximum is set before Value because WPF coerces Value into the current range.
                // For example, (3, 10) gives Maximum 10 and Value 3, a 30% bar, while a total of 0
                // has no scale and switches to indeterminate.
                ProgressBar.Maximum = progress.total;
                ProgressBar.Value = progress.completed;
                ProgressBar.IsIndeterminate = false;
            }
            else
            {
                ProgressBar.IsIndeterminate = true;
            }
            
            // Update progress text
            ProgressTextBlock.Text = progress.message;
        });
    }
    
    // Show NetworkComplete UI state
    private void ShowNetworkCompleteUI()
    {
        // Complete the progress bar
        ProgressBar.Value = ProgressBar.Maximum;
        // Value was just set to Maximum, so the bar reads full if it is shown again; green marks
        // success.
        ProgressBar.IsIndeterminate = false;
        ProgressBar.Visibility = Visibility.Collapsed;
        ProgressTextBlock.Text = "";
        
        StatusTextBlock.Text = "Network sync completed successfully";
        StatusTextBlock.Foreground = System.Windows.Media.Brushes.Green;
    }
    
    // Show NetworkCancelled UI state
    private void ShowNetworkCancelledState()
    {
        // Sets the same status text, orange colour and hidden bar as ShowNetworkCancelledUI.
        StatusTextBlock.Text = "Network sync cancelled by user";
        StatusTextBlock.Foreground = System.Windows.Media.Brushes.Orange;
        ProgressTextBlock.Text = "";
        ProgressBar.Visibility = Visibility.Collapsed;
    }
    
    #endregion
}
