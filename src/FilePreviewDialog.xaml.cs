/*
 * Read-only window for a sync preview. FilePreviewItem rows become the list's items, and
 * SetFileList, called before showing, sets the title, rows and totals. The totals come from the
 * caller, not from the rows.
 */
using System.Collections.Generic;
using System.Windows;

namespace S3SyncUI
{
    /// <summary>
    /// One row of a sync preview.
    /// </summary>
    public class FilePreviewItem
    {
        public string FileName { get; set; } = string.Empty;
        public string SizeText { get; set; } = string.Empty;
        public string Action { get; set; } = string.Empty;
        public string Reason { get; set; } = string.Empty;
        /// <summary>
        /// SizeBytes is the number used for sums. SizeText is for display only and is never parsed.
        /// </summary>
        public long SizeBytes { get; set; }
    }

    /// <summary>
    /// Lists the files a sync will transfer, with the totals below.
    /// </summary>
    public partial class FilePreviewDialog : Window
    {
        public FilePreviewDialog()
        {
            InitializeComponent();
        }

        public void SetFileList(List<FilePreviewItem> files, string title, int fileCount, decimal totalSizeMB, int skippedLarge, int skippedNonImage)
        {
            Title = title;
            TitleText.Text = title;
            // The list is bound by reference. Later changes the caller makes to it do not appear,
            // because a List raises no change notifications.
            FilesListView.ItemsSource = files;
            TotalsText.Text = $"{fileCount:N0} files, {totalSizeMB:F2} MB";
            SkippedLargeFilesText.Text = $"Large files skipped: {skippedLarge:N0}";
            // Each skip line is shown or collapsed on every call, so calling again with zero
            // counts hides lines shown earlier.
            SkippedLargeFilesText.Visibility = skippedLarge > 0 ? Visibility.Visible : Visibility.Collapsed;
            SkippedNonImageFilesText.Text = $"Non-image files skipped: {skippedNonImage:N0}";
            SkippedNonImageFilesText.Visibility = skippedNonImage > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
