/*
 * Shows a summary of a pending sync and asks the user to continue or cancel. The summary gives the
 * file count, the total megabytes, and the counts of files skipped for size or type. The choice is
 * reported through UserConfirmed and DialogResult. An optional preview list, given through
 * SetPreviewFiles after construction, enables a button that opens FilePreviewDialog with those
 * files.
 */
using System;
using System.Windows;
using System.Linq;
using System.Collections.Generic;

namespace S3SyncUI
{
    public partial class SyncConfirmationDialog : Window
    {
        /// <summary>
        /// True only after Continue or OK is clicked; stays false on Cancel or when the window is
        /// closed.
        /// </summary>
        public bool UserConfirmed { get; private set; }
        private List<FilePreviewItem>? _previewFiles;

        /// <summary>
        /// Each skip line is shown only when its count is positive. With zero files, the dialog
        /// becomes a notice with one OK button, which still runs ContinueButton_Click and so sets
        /// UserConfirmed true.
        /// </summary>
        public SyncConfirmationDialog(int totalFiles, decimal totalSizeMB, int skippedLargeFiles, int sizeLimit, int skippedNonImageFiles)
        {
            InitializeComponent();
            
            TotalFilesText.Text = $"Total files to sync: {totalFiles:N0}";
            TotalSizeText.Text = $"Total size: {totalSizeMB:F1} MB";
            
            if (skippedLargeFiles > 0)
            {
                SkippedLargeFilesText.Text = $"Large Files will be skipped (size limit {sizeLimit}MB): {skippedLargeFiles:N0}";
                SkippedLargeFilesText.Visibility = Visibility.Visible;
            }
            else
            {
                SkippedLargeFilesText.Visibility = Visibility.Collapsed;
            }
            
            if (skippedNonImageFiles > 0)
            {
                SkippedNonImageFilesText.Text = $"{skippedNonImageFiles:N0} Non-Image Files will be skipped";
                SkippedNonImageFilesText.Visibility = Visibility.Visible;
            }
            else
            {
                SkippedNonImageFilesText.Visibility = Visibility.Collapsed;
            }
            
            if (totalFiles == 0)
            {
                ConfirmationText.Text = "No files to synchronize.";
                CancelButton.Visibility = Visibility.Collapsed;
                ContinueButton.Content = "OK";
            }
        }

        private void ContinueButton_Click(object sender, RoutedEventArgs e)
        {
            UserConfirmed = true;
            DialogResult = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            UserConfirmed = false;
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Keeps the list for the preview button, which is shown only for a non-empty list; null or
        /// an empty list hides it.
        /// </summary>
        public void SetPreviewFiles(List<FilePreviewItem>? previewFiles)
        {
            _previewFiles = previewFiles;
            
            // Show/hide preview button based on whether we have preview data
            if (previewFiles == null || previewFiles.Count == 0)
            {
                PreviewFilesButton.Visibility = Visibility.Collapsed;
            }
            else
            {
                PreviewFilesButton.Visibility = Visibility.Visible;
            }
        }

        private void PreviewFilesButton_Click(object sender, RoutedEventArgs e)
        {
            if (_previewFiles == null || _previewFiles.Count == 0)
            {
                MessageBox.Show("No file details available for preview.", "Preview Not Available", 
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Show file preview using the file list dialog
            var filePreviewDialog = new FilePreviewDialog();
            // Sums byte sizes into megabytes, e.g. files of 1,048,576 and 524,288 bytes give 1.5
            // MB; the two skipped counts are passed as zero.
            var totalSizeMB = _previewFiles.Sum(f => f.SizeBytes) / (1024.0 * 1024.0);
            filePreviewDialog.SetFileList(_previewFiles, "Sync Preview", _previewFiles.Count, (decimal)totalSizeMB, 0, 0);
            // Makes this window the owner of the preview; ShowDialog then blocks until the preview
            // closes, leaving this dialog's result unchanged.
            filePreviewDialog.Owner = this;
            filePreviewDialog.ShowDialog();
        }
    }
}
