/*
 * Lets the user browse either a local directory tree or an S3 bucket under a prefix, and pick one
 * folder or file, returning its full path or key. The constructor fixes the mode and the starting
 * location. Each navigation or Back press then changes _currentPath, records it in _pathHistory
 * and calls LoadContent, which clears the selection and refills the folder and file lists from
 * disk or from paged S3 listings. Selecting an entry only stages it: SelectedPath is set, and the
 * dialog closes with DialogResult true, only through the Confirm button.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Amazon.S3;
using Amazon.S3.Model;
using Microsoft.Extensions.Logging;
using S3SyncUI.Services;

namespace S3SyncUI
{
    /// <summary>
    /// Interaction logic for SubFolderFileBrowserDialog.xaml
    /// Used for subfolder and single file selection
    /// </summary>
    public partial class SubFolderFileBrowserDialog : Window
    {
        private readonly ILogger<SubFolderFileBrowserDialog> _logger;
        private readonly IS3Service _s3Service;
        /// <summary>
        /// _isCloudMode chooses which of _basePath and _prefix becomes the start location, and only
        /// the cloud listing reads _bucketName.
        /// </summary>
        private readonly string _basePath;
        private readonly string _bucketName;
        private readonly string _prefix;
        private readonly bool _isCloudMode;
        
        /// <summary>
        /// Stack of visited locations: after each navigation or Back, its last entry equals
        /// _currentPath, and its first entry is the start location, which Back never removes.
        /// </summary>
        private readonly List<string> _pathHistory = new List<string>();
        private string _currentPath = "";
        /// <summary>
        /// Full path or key of the staged entry; LoadContent resets it to null on every reload, so
        /// a staged selection never survives navigation.
        /// </summary>
        private string? _selectedItem;
        /// <summary>
        /// Incremented at the start of every cloud load; a load keeps its own number and fills the
        /// lists only if no newer load began while it awaited S3.
        /// </summary>
        private int _cloudLoadCount;

        /// <summary>
        /// Set only by ConfirmButton_Click, so it stays null after Cancel or after closing the
        /// window.
        /// </summary>
        public string? SelectedPath { get; private set; }
        /// <summary>
        /// Updated on each selection and cleared on each reload, so after Cancel it can still hold
        /// the last staged name.
        /// </summary>
        public string? SelectedItemName { get; private set; }

        public SubFolderFileBrowserDialog(ILogger<SubFolderFileBrowserDialog> logger, IS3Service s3Service, 
            string basePath, string bucketName, string prefix, bool isCloudMode)
        {
            // Must run before LoadContent, which writes to the named controls created here.
            InitializeComponent();
            _logger = logger;
            _s3Service = s3Service;
            _basePath = basePath;
            _bucketName = bucketName;
            _prefix = prefix;
            _isCloudMode = isCloudMode;
            
            // In cloud mode the location is an S3 key prefix; otherwise it is a file system path.
            _currentPath = isCloudMode ? prefix : basePath;
            _pathHistory.Add(_currentPath);
            
            // LoadContent is async void, so the constructor returns before a cloud listing
            // finishes and the lists fill in later.
            LoadContent();
        }

        /// <summary>
        /// Shared entry point for every reload: it resets the staged selection and the Confirm
        /// button, then dispatches by mode. Exceptions are caught here because, as an async void
        /// method, no caller awaits it.
        /// </summary>
        private async void LoadContent()
        {
            try
            {
                CurrentPathTextBlock.Text = $"Current Path: {_currentPath}";
                SelectedItemTextBlock.Text = "None selected";
                _selectedItem = null;
                SelectedItemName = null;
                ConfirmButton.IsEnabled = false;

                if (_isCloudMode)
                {
                    await LoadCloudContent();
                }
                else
                {
                    LoadLocalContent();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error loading content");
                MessageBox.Show($"Error loading content: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Lists the immediate subdirectories and files of _currentPath, each sorted by name; a
        /// missing directory leaves both lists empty with only a logged warning.
        /// </summary>
        private void LoadLocalContent()
        {
            FoldersListBox.Items.Clear();
            FilesListBox.Items.Clear();
            
            if (!Directory.Exists(_currentPath))
            {
                _logger.LogWarning("Directory does not exist: {Path}", _currentPath);
                return;
            }

            try
            {
                // Load folders
                var folders = Directory.GetDirectories(_currentPath)
                    .OrderBy(d => Path.GetFileName(d))
                    .Select(d => new FolderItem
                    {
                        Name = Path.GetFileName(d),
                        FullPath = d
                    });
                
                foreach (var folder in folders)
                {
                    FoldersListBox.Items.Add(folder);
                }

                // Load files
                var files = Directory.GetFiles(_currentPath)
                    .OrderBy(f => Path.GetFileName(f))
                    .Select(f => new FileItem
                    {
                        Name = Path.GetFileName(f),
                        FullPath = f,
                        Size = new FileInfo(f).Length,
                        SizeText = FormatFileSize(new FileInfo(f).Length)
                    });
                
                // The Select is deferred, so FileInfo lengths are read while this loop runs; a
                // file removed after GetFiles throws here and is reported by the catch below.
                foreach (var file in files)
                {
                    FilesListBox.Items.Add(file);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error loading local content from {Path}", _currentPath);
                MessageBox.Show($"Error loading content: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Lists one level of the bucket under _currentPath. The S3 client comes from reading a
        /// private instance field named "_s3Client" on the service by reflection; if that field is
        /// missing or is not an IAmazonS3, the method returns with both lists empty and no message.
        /// </summary>
        private async Task LoadCloudContent()
        {
            var load = ++_cloudLoadCount;
            FoldersListBox.Items.Clear();
            FilesListBox.Items.Clear();

            if (_s3Service == null)
            {
                _logger.LogWarning("S3Service is null, cannot load cloud content");
                return;
            }

            try
            {
                // Use reflection to access the S3 client
                var s3ClientField = _s3Service.GetType().GetField("_s3Client", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                var s3Client = s3ClientField?.GetValue(_s3Service) as IAmazonS3;
                
                if (s3Client != null)
                {
                    // List objects directly from S3 to get both folders and files
                    var folders = new HashSet<string>();
                    var files = new List<FileItem>();
                    
                    var searchPrefix = _currentPath;
                    // Without the trailing slash, prefix "photos" would also match "photos2/..."
                    // and the Substring offsets below would be off by one. The bucket root stays "".
                    if (searchPrefix.Length > 0 && !searchPrefix.EndsWith("/"))
                    {
                        searchPrefix += "/";
                    }

                    // With Delimiter "/", S3 returns keys directly under the prefix in S3Objects
                    // and rolls deeper keys into CommonPrefixes, one per subfolder; MaxKeys caps
                    // each page at 1000, and the loop below pages until no continuation token
                    // remains.
                    var listRequest = new ListObjectsV2Request
                    {
                        BucketName = _bucketName,
                        Prefix = searchPrefix,
                        Delimiter = "/", // This will help us identify "folders"
                        MaxKeys = 1000
                    };

                    do
                    {
                        var listResponse = await s3Client.ListObjectsV2Async(listRequest);
                        
                        // Add folders from CommonPrefixes
                        foreach (var commonPrefix in listResponse.CommonPrefixes)
                        {
                            // Example: searchPrefix "photos/" and common prefix "photos/trips/"
                            // give folder name "trips"; the HashSet drops a name that repeats
                            // across pages.
                            var folderName = commonPrefix.Substring(searchPrefix.Length).TrimEnd('/');
                            if (!string.IsNullOrEmpty(folderName))
                            {
                                folders.Add(folderName);
                            }
                        }

                        // Process objects (files) - only direct children, not in subfolders
                        foreach (var obj in listResponse.S3Objects.Where(o => !o.Key.EndsWith("/")))
                        {
                            // Keys ending in "/" are folder placeholder objects and were filtered
                            // out above; a key equal to searchPrefix itself yields an empty name
                            // and is skipped below.
                            var fileName = obj.Key.Substring(searchPrefix.Length);
                            
                            // Only include direct children files (no "/" in the remaining path)
                            if (!string.IsNullOrEmpty(fileName) && !fileName.Contains("/"))
                            {
                                files.Add(new FileItem
                                {
                                    Name = fileName,
                                    FullPath = obj.Key,
                                    Size = obj.Size,
                                    SizeText = FormatFileSize(obj.Size)
                                });
                            }
                        }

                        // A null or empty NextContinuationToken ends the loop; otherwise the same
                        // request is resent with the token to fetch the next page.
                        listRequest.ContinuationToken = listResponse.NextContinuationToken;
                    }
                    while (!string.IsNullOrEmpty(listRequest.ContinuationToken));

                    // A later navigation started its own load while this one awaited; that load
                    // fills the lists.
                    if (load != _cloudLoadCount) return;

                    // Add folders to UI (sorted)
                    foreach (var folder in folders.OrderBy(f => f))
                    {
                        // FullPath is the whole prefix with a trailing slash, e.g.
                        // "photos/trips/", which NavigateToFolder then uses unchanged as the next
                        // _currentPath.
                        FoldersListBox.Items.Add(new FolderItem
                        {
                            Name = folder,
                            FullPath = searchPrefix + folder + "/"
                        });
                    }

                    // Add files to UI (sorted)
                    foreach (var file in files.OrderBy(f => f.Name))
                    {
                        FilesListBox.Items.Add(file);
                    }
                    return;
                }
            }
            catch (Exception ex)
            {
                // Items are added only after every page has been read, so a failure during
                // reflection, listing or paging leaves both lists empty rather than partly filled.
                _logger.LogError(ex, "Error loading cloud content from {Path}", _currentPath);
                MessageBox.Show($"Error loading cloud content: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Stages the folder without navigating; when a reload clears the list, SelectedItem is
        /// null and the pattern match fails, so the staged state is left to LoadContent.
        /// </summary>
        private void FoldersListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (FoldersListBox.SelectedItem is FolderItem folder)
            {
                _selectedItem = folder.FullPath;
                SelectedItemName = folder.Name;
                SelectedItemTextBlock.Text = $"📁 {folder.Name}";
                ConfirmButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Same staging as for folders, with the formatted size added to the label.
        /// </summary>
        private void FilesListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (FilesListBox.SelectedItem is FileItem file)
            {
                _selectedItem = file.FullPath;
                SelectedItemName = file.Name;
                SelectedItemTextBlock.Text = $"📄 {file.Name} ({file.SizeText})";
                ConfirmButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Opens the folder instead of staging it; the reload then clears the selection made by the
        /// preceding single click.
        /// </summary>
        private void FoldersListBox_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (FoldersListBox.SelectedItem is FolderItem folder)
            {
                NavigateToFolder(folder.FullPath);
            }
        }

        /// <summary>
        /// Only stages the file, as a single click does; confirming still needs the Confirm button.
        /// </summary>
        private void FilesListBox_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (FilesListBox.SelectedItem is FileItem file)
            {
                _selectedItem = file.FullPath;
                SelectedItemName = file.Name;
                SelectedItemTextBlock.Text = $"📄 {file.Name} ({file.SizeText})";
                ConfirmButton.IsEnabled = true;
            }
        }


        /// <summary>
        /// Appends "/" so the path matches the form of the folder prefixes built in
        /// LoadCloudContent; the new location is pushed onto the history, and Back is enabled once
        /// there are two or more entries.
        /// </summary>
        private void NavigateToFolder(string folderPath)
        {
            // Ensure the path ends with a separator for proper navigation
            if (!folderPath.EndsWith("/"))
            {
                folderPath += "/";
            }
            
            _currentPath = folderPath;
            _pathHistory.Add(_currentPath);
            BackButton.IsEnabled = _pathHistory.Count > 1;
            LoadContent();
        }


        /// <summary>
        /// Pops the current location and reloads the previous one while keeping the start entry,
        /// e.g. history [root, a/, a/b/] becomes [root, a/] and loads "a/".
        /// </summary>
        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            if (_pathHistory.Count > 1)
            {
                _pathHistory.RemoveAt(_pathHistory.Count - 1);
                _currentPath = _pathHistory[^1]; // Get last item
                BackButton.IsEnabled = _pathHistory.Count > 1;
                LoadContent();
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // SelectedPath stays null, so the caller sees no choice.
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Copies the staged entry to SelectedPath and closes with DialogResult true; does nothing
        /// when nothing is staged.
        /// </summary>
        private void ConfirmButton_Click(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrEmpty(_selectedItem))
            {
                SelectedPath = _selectedItem;
                DialogResult = true;
                Close();
            }
        }

        /// <summary>
        /// Uses the largest binary unit that keeps the value at or above 1 and shows one decimal:
        /// 1023 stays "1023 B", 1536 gives "1.5 KB" and 5,242,880 gives "5.0 MB".
        /// </summary>
        private string FormatFileSize(long bytes)
        {
            if (bytes < 1024) return $"{bytes} B";
            if (bytes < 1024 * 1024) return $"{(bytes / 1024.0):F1} KB";
            if (bytes < 1024 * 1024 * 1024) return $"{(bytes / (1024.0 * 1024.0)):F1} MB";
            return $"{(bytes / (1024.0 * 1024.0 * 1024.0)):F1} GB";
        }
    }

    /// <summary>
    /// Folder entry shown in FoldersListBox; FullPath is a directory path locally or a prefix
    /// ending in "/" in cloud mode.
    /// </summary>
    public class FolderItem
    {
        public string Name { get; set; } = string.Empty;
        public string FullPath { get; set; } = string.Empty;
    }

    /// <summary>
    /// File entry; FullPath is the file path or S3 key, Size is the byte length, and SizeText is
    /// its FormatFileSize form for display.
    /// </summary>
    public class FileItem
    {
        public string Name { get; set; } = string.Empty;
        public string FullPath { get; set; } = string.Empty;
        public long Size { get; set; }
        public string SizeText { get; set; } = string.Empty;
    }
}
