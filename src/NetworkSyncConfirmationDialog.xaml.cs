/*
 * Shows a summary of a pending network sync and reports the user's choice as a true or false
 * dialog result. SetFileCounts fills the copy, download and total rows and hides any copy or
 * download row whose count is zero. SetPreviewFiles stores an optional file list and shows the
 * preview button only when that list has entries. The preview button opens a FilePreviewDialog
 * owned by this window with that list and its combined size.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using WpfApplication = System.Windows.Application;
using WpfButton = System.Windows.Controls.Button;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfMessageBox = System.Windows.MessageBox;

namespace S3SyncUI;

public partial class NetworkSyncConfirmationDialog : Window
{
    /// <summary>
    /// Stays null until SetPreviewFiles is called; the preview handler checks it again before use.
    /// </summary>
    private System.Collections.Generic.List<FilePreviewItem>? _previewFiles;
    /// <summary>
    /// Leaves the text blocks at their XAML defaults until SetFileCounts is called.
    /// </summary>
    public NetworkSyncConfirmationDialog()
    {
        InitializeComponent();
    }

    public NetworkSyncConfirmationDialog(NetworkFileCounts fileCounts)
    {
        InitializeComponent();
        SetFileCounts(fileCounts);
    }

    public void SetFileCounts(NetworkFileCounts fileCounts)
    {
        // Set upload information
        if (fileCounts.FilesToUpload > 0)
        {
            // Sizes use F2, so an upload of 12.345 MB shows as "(12.35 MB)".
            UploadFilesText.Text = $"Files to copy: {fileCounts.FilesToUpload}";
            UploadSizeText.Text = $"({fileCounts.UploadSizeMB:F2} MB)";
            UploadFilesText.Visibility = System.Windows.Visibility.Visible;
            UploadSizeText.Visibility = System.Windows.Visibility.Visible;
        }
        else
        {
            // Counts of zero or less collapse both the label and the size text, so no empty row is
            // shown.
            UploadFilesText.Visibility = System.Windows.Visibility.Collapsed;
            UploadSizeText.Visibility = System.Windows.Visibility.Collapsed;
        }

        // Set download information  
        if (fileCounts.FilesToDownload > 0)
        {
            DownloadFilesText.Text = $"Files to download: {fileCounts.FilesToDownload}";
            DownloadSizeText.Text = $"({fileCounts.DownloadSizeMB:F2} MB)";
            DownloadFilesText.Visibility = System.Windows.Visibility.Visible;
            DownloadSizeText.Visibility = System.Windows.Visibility.Visible;
        }
        else
        {
            DownloadFilesText.Visibility = System.Windows.Visibility.Collapsed;
            DownloadSizeText.Visibility = System.Windows.Visibility.Collapsed;
        }

        // Set total information
        TotalFilesText.Text = $"Total files: {fileCounts.TotalFiles}";
        // The total rows are always shown, even when both counts are zero.
        TotalSizeText.Text = $"({fileCounts.TotalSizeMB:F2} MB)";
    }

    private void CancelButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void ContinueButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }

    public void SetPreviewFiles(List<FilePreviewItem>? previewFiles)
    {
        _previewFiles = previewFiles;
        // A null list and an empty list both hide the button.
        if (previewFiles?.Count > 0)
        {
            PreviewFilesButton.Visibility = System.Windows.Visibility.Visible;
        }
        else
        {
            PreviewFilesButton.Visibility = System.Windows.Visibility.Collapsed;
        }
    }

    private void PreviewFilesButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_previewFiles == null || _previewFiles.Count == 0)
        {
            WpfMessageBox.Show("No file details available for preview.", "Preview Not Available", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var filePreviewDialog = new FilePreviewDialog();
        // Converts the summed bytes to MB; for example, a total of 3,145,728 bytes gives 3.0.
        var totalSizeMB = _previewFiles.Sum(f => f.SizeBytes) / (1024.0 * 1024.0);
        filePreviewDialog.SetFileList(_previewFiles, "Network Sync Preview", _previewFiles.Count, (decimal)totalSizeMB, 0, 0);
        // Making this window the owner keeps the preview on top of it, and ShowDialog blocks until
        // the preview closes.
        filePreviewDialog.Owner = this;
        filePreviewDialog.ShowDialog();
    }
}
