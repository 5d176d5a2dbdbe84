/*
 * Modal confirmation for a two-way sync. The constructor fills the summary texts from
 * BidirectionalFileCounts, and SetPreviewFiles can supply rows for a FilePreviewDialog. The
 * buttons set DialogResult, so ShowDialog returns true only after Continue.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace S3SyncUI
{
    /// <summary>
    /// Confirms a two-way sync: what will be downloaded, what uploaded, and what is skipped.
    /// </summary>
    public partial class BidirectionalSyncConfirmationDialog : Window
    {
        private List<FilePreviewItem>? _previewFiles;

        public BidirectionalSyncConfirmationDialog(BidirectionalFileCounts counts, int maxFileSizeMB)
        {
            InitializeComponent();

            DownloadText.Text = $"Files to download: {counts.FilesToDownload:N0} ({counts.DownloadSizeMB:F1} MB)";
            UploadText.Text = $"Files to upload: {counts.FilesToUpload:N0} ({counts.UploadSizeMB:F1} MB)";
            TotalText.Text = $"Total: {counts.TotalFilesToProcess:N0} files ({counts.TotalSizeMB:F1} MB)";
            // The skip lines are only ever made visible here, and only when their count is above
            // zero.
            if (counts.SkippedLargeFiles > 0)
            {
                SkippedLargeFilesText.Text = $"Large Files will be skipped (size limit {maxFileSizeMB}MB): {counts.SkippedLargeFiles:N0}";
                SkippedLargeFilesText.Visibility = Visibility.Visible;
            }
            if (counts.SkippedNonImageFiles > 0)
            {
                SkippedNonImageFilesText.Text = $"{counts.SkippedNonImageFiles:N0} Non-Image Files will be skipped";
                SkippedNonImageFilesText.Visibility = Visibility.Visible;
            }
        }

        public void SetPreviewFiles(List<FilePreviewItem>? previewFiles)
        {
            _previewFiles = previewFiles;
            // The preview button shows only for a non-empty list. For null, the comparison is
            // false, so the button is collapsed.
            PreviewFilesButton.Visibility = previewFiles?.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void PreviewFilesButton_Click(object sender, RoutedEventArgs e)
        {
            if (_previewFiles == null || _previewFiles.Count == 0)
            {
                return;
            }
            var filePreviewDialog = new FilePreviewDialog { Owner = this };
            // Totals are recomputed from the rows: 3 rows of 524,288 bytes give 1.5 MB. The
            // skipped counts are passed as 0, so the preview shows no skip lines.
            var totalSizeMB = _previewFiles.Sum(f => f.SizeBytes) / (1024.0 * 1024.0);
            filePreviewDialog.SetFileList(_previewFiles, "Bidirectional Sync Preview", _previewFiles.Count, (decimal)totalSizeMB, 0, 0);
            filePreviewDialog.ShowDialog();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void ContinueButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }
    }
}
